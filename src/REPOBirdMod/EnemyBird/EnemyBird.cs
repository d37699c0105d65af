/*
 * Drives a networked bird enemy as a state machine. The master client, or the single player, runs
 * the per-frame helpers and one state handler each frame, while other clients only update body
 * rotation, head look-at and peck proximity from replicated data. Every state change goes through
 * UpdateState, which sets stateImpulse so the new handler runs its entry block once, and
 * broadcasts the new state by RPC. The chosen player is broadcast separately by
 * UpdatePlayerTargetRPC. Off-navmesh states steer this transform directly and return through
 * moveBackPosition, a navmesh point that is refreshed periodically.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace REPOBirdMod;

public class EnemyBird : MonoBehaviour
{
    /// <summary>
    /// Used to send UpdateStateRPC, UpdatePlayerTargetRPC and IdleBreakerSetRPC; it is fetched in
    /// Awake, so no RPC can be sent before then.
    /// </summary>
    private PhotonView photonView;

    // STATE ----
    public State currentState = State.Spawn;
    /// <summary>
    /// True on the first frame of a state; each handler runs its entry block while it is set and
    /// clears it there. StateLeave clears it only after it finds a destination, so its entry block
    /// repeats each frame until then.
    /// </summary>
    private bool stateImpulse;

    /// <summary>
    /// General countdown for the current state. UpdateState sets it to 0, and each entry block then
    /// gives it that state's own duration.
    /// </summary>
    public float stateTimer;
    /// <summary>
    /// Secondary interval timer that spaces out the ground raycasts in StateFlyBackToNavmesh to one
    /// every 0.25 s.
    /// </summary>
    private float stateTicker;

    // UTILITY ----
    private Vector3 targetPosition;
    /// <summary>
    /// How far ahead of the player's facing the approach point sits, in world units.
    /// TargetPositionLogic drops it when that point has no floor under it.
    /// </summary>
    private float targetForwardOffset = 1.5f;

    /// <summary>
    /// pitCheckTimer limits the floor raycast in TargetPositionLogic to one every 0.1 s, and
    /// pitCheck keeps the last result between raycasts.
    /// </summary>
    private float pitCheckTimer;
    private bool pitCheck;

    /// <summary>
    /// Navmesh goal shared by StateInvestigate, which receives it from OnInvestigate, and
    /// StateLeave, which picks it itself.
    /// </summary>
    private Vector3 agentDestination;

    /// <summary>
    /// Cached result of VisionBlocked. The raycast is redone only when visionTimer, decremented in
    /// TimerLogic, has run out, so several calls in one frame cost one raycast.
    /// </summary>
    private bool visionPrevious;
    private float visionTimer;

    /// <summary>
    /// Last known point on the navmesh with ground below it. States that leave the navmesh head
    /// back to it, and FlyBackConditionLogic compares the body height against it.
    /// </summary>
    private Vector3 moveBackPosition;
    private float moveBackTimer;

    /// <summary>
    /// Accumulated seconds spent approaching a player. When it reaches targetedPlayerTimeMax (120),
    /// LeaveCheck reports that the bird should leave.
    /// </summary>
    private float targetedPlayerTime;
    private float targetedPlayerTimeMax = 120;

    // ANIMATIONS ----
    public Transform followOffsetTransform;

    /// <summary>
    /// The body rotation is sprung toward bodyTargetTransform every frame on every machine, so the
    /// visible body lags behind its target orientation.
    /// </summary>
    [Space]
    public SpringQuaternion bodySpring;
    public Transform bodyTransform;
    public Transform bodyTargetTransform;

    [Space]
    public EnemyBirdAnim anim;

    // COMPONENT REFERENCES ----
    public Enemy enemy;

    /// <summary>
    /// Feather particles play at the body centre on death, and flesh particles play every frame of
    /// the Transform state.
    /// </summary>
    public ParticleSystem featherParticles;
    public ParticleSystem fleshParticles;

    // PLAYER CHASE ----
    private PlayerAvatar playerTarget;

    /// <summary>
    /// Seconds spent in the three chase states. It resets to 0 in any other state, and ChaseStop
    /// ends a chase at 10 s, or at 20 s for a peck chase.
    /// </summary>
    private float chaseTimer;

    // HEAD & BODY LOOK AT ----
    [Space]
    private Quaternion rotationTarget;

    /// <summary>
    /// Spring that turns this transform toward rotationTarget in RotationLogic.
    /// </summary>
    public SpringQuaternion rotationSpring;

    [Space]
    public SpringQuaternion headLookAtSpring;
    /// <summary>
    /// headLookAtTarget is the neutral pose and direction reference. headLookAtSource is the
    /// transform that is actually rotated.
    /// </summary>
    public Transform headLookAtTarget;
    public Transform headLookAtSource;

    // PECK ATTACK ----
    public bool peckCheck;
    public bool peckChase;

    // MISC ----
    internal bool idleBreakerTrigger;

    /// <summary>
    /// Blocks AnnoyingJump for 1 s after entering any GoToPlayer state. TimerLogic decrements it
    /// every frame, so it keeps going negative when unused.
    /// </summary>
    private float annoyingJumpPauseTimer;

    // DUCK BUCKET ----
    private bool duckBucketActive;
    /// <summary>
    /// While duckBucketActive is set, DuckBucketLogic reapplies short-lived slowdowns every frame
    /// until duckBucketTimer runs out.
    /// </summary>
    private float duckBucketTimer;

    private void Awake()
    {
        // Both components are expected on the same GameObject; the rest of the class uses them
        // without null checks.
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        // Runs before the authority check, so body and head animation also update on non-master
        // clients.
        bodyTransform.rotation = SemiFunc.SpringQuaternionGet(bodySpring, bodyTargetTransform.rotation);

        HeadLookAtLogic();
        // Peck proximity is also evaluated on every machine, using the replicated peckChase,
        // currentState and playerTarget.
        PeckCheckLogic();

        // From here on only the authoritative machine runs the simulation; other clients just
        // follow state through UpdateStateRPC.
        if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient)
            return;

        if (!LevelGenerator.Instance.Generated)
            return;

        // Stun and the parent's leave state take priority over the current state. UpdateState does
        // nothing when the state is already current, so calling it every frame of a stun is
        // harmless.
        if (enemy.IsStunned())
            UpdateState(State.Stun);
        else if (enemy.CurrentState == EnemyState.Leave)
            UpdateState(State.Despawn);

        // If the target is lost, a transformed bird must first de-transform, while a bird that is
        // only approaching can go straight back to Idle.
        if (!playerTarget)
        {
            if (currentState is State.ChaseNavmesh or State.ChaseTowards or State.ChaseMoveBack or State.Transform)
                UpdateState(State.DeTransform);
            else if (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder)
                UpdateState(State.Idle);
        }

        // The helpers run before the state handler, so the handler sees this frame's timers,
        // targetPosition, gravity and offset. FlyBackConditionLogic may still switch the state
        // before the switch below.
        RotationLogic();
        TimerLogic();
        GravityLogic();
        TargetPositionLogic();
        FollowOffsetLogic();
        FlyBackConditionLogic();
        DuckBucketLogic();

        // Because UpdateState changes currentState at once, a handler that is switched to earlier
        // in this frame already runs its entry block in the same frame.
        switch (currentState)
        {
            case State.Spawn:
                StateSpawn();
                break;

            case State.Idle:
                StateIdle();
                break;

            case State.Roam:
                StateRoam();
                break;

            case State.Investigate:
                StateInvestigate();
                break;

            case State.Notice:
                StateNotice();
                break;

            case State.GoToPlayer:
                StateGoToPlayer();
                break;

            case State.GoToPlayerUnder:
                StateGoToPlayerUnder();
                break;

            case State.GoToPlayerOver:
                StateGoToPlayerOver();
                break;

            case State.MoveBackToNavmesh:
                StateMoveBackToNavmesh();
                break;

            case State.FlyBackToNavmesh:
                StateFlyBackToNavmesh();
                break;

            case State.FlyBackToNavmeshStop:
                StateFlyBackToNavmeshStop();
                break;

            case State.AttackStart:
                StateAttackStart();
                break;

            case State.Transform:
                StateTransform();
                break;

            case State.ChaseNavmesh:
                StateChaseNavmesh();
                break;

            case State.ChaseTowards:
                StateChaseTowards();
                break;

            case State.ChaseMoveBack:
                StateChaseMoveBack();
                break;

            case State.DeTransform:
                StateDeTransform();
                break;

            case State.Stun:
                StateStun();
                break;

            case State.Leave:
                StateLeave();
                break;

            case State.Despawn:
                StateDespawn();
                break;

            case State.PeckStart:
                StatePeckStart();
                break;

            case State.Peck:
                StatePeck();
                break;
        }
    }

    private void StateSpawn()
    {
        if (stateImpulse)
        {
            // Moves the agent onto the body's current position and clears any old path, so
            // navigation starts from where the body actually is.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
            enemy.NavMeshAgent.ResetPath();

            stateImpulse = false;

            // The bird waits 2 s after spawning before it becomes Idle.
            stateTimer = 2;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.Idle);
    }

    private void StateIdle()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            // Idle lasts a random 2 to 5 s before roaming.
            stateTimer = Random.Range(2f, 5f);

            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
            enemy.NavMeshAgent.ResetPath();
        }

        // While the spawn idle pause is active, the countdown and LeaveCheck are both skipped.
        if (SemiFunc.EnemySpawnIdlePause())
            return;

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.Roam);

        LeaveCheck();
    }

    private void StateRoam()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            stateTimer = 5;

            playerTarget = null;

            bool foundDestination = false;
            // First looks for a level point 10 to 25 units away, then falls back to any point
            // within 0 to 999.
            LevelPoint levelPointTarget = SemiFunc.LevelPointGet(transform.position, 10, 25);

            if (!levelPointTarget)
                levelPointTarget = SemiFunc.LevelPointGet(transform.position, 0, 999);

            if (levelPointTarget)
            {
                // The random offset within 3 units spreads destinations around the point. The
                // sample must find navmesh within 5 units, and a floor must lie within 5 units
                // below it.
                if (NavMesh.SamplePosition(levelPointTarget.transform.position + Random.insideUnitSphere * 3, out NavMeshHit navMeshHit, 5, -1))
                {
                    if (Physics.Raycast(navMeshHit.position, Vector3.down, 5, LayerMask.GetMask("Default")))
                    {
                        enemy.NavMeshAgent.SetDestination(navMeshHit.position);

                        foundDestination = true;
                    }
                }
            }

            // stateImpulse is already cleared, so next frame the movement branch runs. It returns
            // to Idle once the timer runs out or the agent reports no path.
            if (!foundDestination)
            {
                return;
            }

            enemy.Rigidbody.notMovingTimer = 0;
        }
        else
        {
            SemiFunc.EnemyCartJump(enemy);
            MoveBackPosition();

            // The 5 s timer only counts while the body has not moved for over 2 s. A bird that
            // keeps moving therefore roams until its path ends, and a stuck one gives up after
            // about 7 s.
            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            if (stateTimer <= 0 || !enemy.NavMeshAgent.HasPath())
            {
                SemiFunc.EnemyCartJumpReset(enemy);
                UpdateState(State.Idle);
            }
        }

        LeaveCheck();
    }

    private void StateInvestigate()
    {
        if (stateImpulse)
        {
            // notMovingTimer is reset on entry so that the stuck countdown measures only this
            // state.
            stateTimer = 5;

            enemy.Rigidbody.notMovingTimer = 0;

            stateImpulse = false;
        }
        else
        {
            // The destination is reapplied every frame because OnInvestigate can replace
            // agentDestination while this state is already active.
            enemy.NavMeshAgent.SetDestination(agentDestination);
            SemiFunc.EnemyCartJump(enemy);
            MoveBackPosition();

            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            if (stateTimer <= 0 || !enemy.NavMeshAgent.HasPath())
            {
                SemiFunc.EnemyCartJumpReset(enemy);
                UpdateState(State.Idle);
            }
        }

        LeaveCheck();
    }

    private void StateNotice()
    {
        if (stateImpulse)
        {
            enemy.NavMeshAgent.ResetPath();
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);

            stateImpulse = false;

            // One-second reaction pause before approaching the player that was seen.
            stateTimer = 1;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.GoToPlayer);
    }

    private void StateGoToPlayer()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            // Gives up after 5 s unless OnVision keeps resetting the timer to 2 while the player
            // stays visible.
            stateTimer = 5;

            annoyingJumpPauseTimer = 1;
        }

        enemy.NavMeshAgent.SetDestination(targetPosition);

        stateTimer -= Time.deltaTime;

        SemiFunc.EnemyCartJump(enemy);
        MoveBackPosition();

        // Keeps the enemy's vision in its standing mode during the approach.
        enemy.Vision.StandOverride();

        // Returns to Idle when the timer expires or the target is gone or disabled.
        if ((stateTimer <= 0 && playerTarget) || !playerTarget || playerTarget.isDisabled)
            UpdateState(State.Idle);
        else
        {
            // An off-navmesh approach is considered only when the agent cannot reach the target
            // and has come within 2 units of the point it reports as its current point, meaning it
            // has gone as far as it can.
            if (!enemy.NavMeshAgent.CanReach(targetPosition, 1) && Vector3.Distance(enemy.Rigidbody.transform.position, enemy.NavMeshAgent.GetPoint()) < 2)
            {
                // The target must be in clear sight and more than 0.5 units from any navmesh. A
                // crawling player at roughly the same height, within 0.3, leads to going under; a
                // player standing higher leads to going over.
                if (!VisionBlocked() && !NavMesh.SamplePosition(targetPosition, out NavMeshHit _, 0.5f, -1))
                {
                    if (playerTarget.isCrawling && Mathf.Abs(targetPosition.y - enemy.Rigidbody.transform.position.y) < 0.3f && !enemy.Jump.jumping)
                    {
                        UpdateState(State.GoToPlayerUnder);
                        return;
                    }

                    if (targetPosition.y > enemy.Rigidbody.transform.position.y)
                    {
                        UpdateState(State.GoToPlayerOver);
                        return;
                    }
                }
            }

            AnnoyingJump();

            LeaveCheck();
        }
    }

    private void StateGoToPlayerUnder()
    {
        if (stateImpulse)
        {
            stateTimer = 2;
            stateImpulse = false;

            annoyingJumpPauseTimer = 1;
        }

        // The agent is disabled, and the transform is slid straight at targetPosition at half the
        // agent's default speed.
        enemy.NavMeshAgent.Disable();
        transform.position = Vector3.MoveTowards(transform.position, targetPosition, enemy.NavMeshAgent.DefaultSpeed * 0.5f * Time.deltaTime);

        SemiFunc.EnemyCartJump(enemy);

        enemy.Vision.StandOverride();

        // Once the target point is back on the navmesh, the bird returns to the navmesh before it
        // resumes GoToPlayer.
        if (NavMesh.SamplePosition(targetPosition, out NavMeshHit _, 0.5f, -1))
        {
            UpdateState(State.MoveBackToNavmesh);
        }
        else if (VisionBlocked() || !playerTarget || playerTarget.isDisabled)
        {
            // Losing sight or the player starts a 2 s grace period; each frame with clear sight
            // resets it in the else branch below.
            stateTimer -= Time.deltaTime;

            if (stateTimer <= 0)
                UpdateState(State.MoveBackToNavmesh);
        }
        else
            stateTimer = 2;

        // LeaveCheck(false) only reports the leave condition. The bird goes back to the navmesh
        // first instead of leaving from an off-navmesh spot.
        if (LeaveCheck(false))
            UpdateState(State.MoveBackToNavmesh);
    }

    private void StateGoToPlayerOver()
    {
        if (stateImpulse)
        {
            stateTimer = 2;
            stateImpulse = false;

            annoyingJumpPauseTimer = 1;
        }

        enemy.NavMeshAgent.Disable();
        transform.position = Vector3.MoveTowards(transform.position, targetPosition, enemy.NavMeshAgent.DefaultSpeed * 0.5f * Time.deltaTime);

        SemiFunc.EnemyCartJump(enemy);

        enemy.Vision.StandOverride();

        // A player head more than 1.5 units above the body calls for a stuck jump toward it. The
        // transform is then put at most 2 units from the body toward targetPosition, so the follow
        // point stays near the body.
        if (playerTarget.PlayerVisionTarget.VisionTransform.position.y > enemy.Rigidbody.transform.position.y + 1.5f)
        {
            if (!enemy.Jump.jumping)
            {
                Vector3 direction = (playerTarget.PlayerVisionTarget.VisionTransform.position - enemy.Rigidbody.transform.position).normalized;

                enemy.Jump.StuckTrigger(direction);

                transform.position = enemy.Rigidbody.transform.position;
                transform.position = Vector3.MoveTowards(transform.position, targetPosition, 2);
            }
        }
        else
            AnnoyingJump();

        if (NavMesh.SamplePosition(targetPosition, out NavMeshHit _, 0.5f, -1))
        {
            UpdateState(State.MoveBackToNavmesh);
        }
        else if (VisionBlocked() || !playerTarget || playerTarget.isDisabled)
        {
            stateTimer -= Time.deltaTime;

            // Unlike going under, being unable to move for more than 1 s also ends the
            // over-approach early.
            if (stateTimer <= 0 || enemy.Rigidbody.notMovingTimer > 1)
                UpdateState(State.MoveBackToNavmesh);
        }
        else
            stateTimer = 2;

        if (LeaveCheck(false))
            UpdateState(State.MoveBackToNavmesh);
    }

    private void StateMoveBackToNavmesh()
    {
        if (stateImpulse)
        {
            // The bird has 30 s to reach the navmesh; otherwise it is despawned.
            stateTimer = 30;

            stateImpulse = false;
        }

        enemy.NavMeshAgent.Disable();

        // The transform is not moved during a jump, which keeps it from drifting away while the
        // body is airborne.
        if (!enemy.Jump.jumping)
            transform.position = Vector3.MoveTowards(transform.position, moveBackPosition, enemy.NavMeshAgent.DefaultSpeed * Time.deltaTime);

        SemiFunc.EnemyCartJump(enemy);

        enemy.Vision.StandOverride();

        // A follow point more than 2 units ahead of the body, or a body stuck for over 2 s,
        // triggers a stuck jump toward moveBackPosition. The follow point is then reset to 2 units
        // ahead of the body in that direction.
        if ((Vector3.Distance(transform.position, enemy.Rigidbody.transform.position) > 2 || enemy.Rigidbody.notMovingTimer > 2) && !enemy.Jump.jumping)
        {
            Vector3 direction = (moveBackPosition - enemy.Rigidbody.transform.position).normalized;

            enemy.Jump.StuckTrigger(direction);

            transform.position = enemy.Rigidbody.transform.position;
            transform.position += direction * 2;
        }

        stateTimer -= Time.deltaTime;

        // Arriving within 0.5 units, or standing anywhere within 0.5 of navmesh, is enough to
        // resume the approach.
        if (Vector3.Distance(enemy.Rigidbody.transform.position, moveBackPosition) <= 0.5f || NavMesh.SamplePosition(enemy.Rigidbody.transform.position, out NavMeshHit _, 0.5f, -1))
        {
            UpdateState(State.GoToPlayer);
        }
        else if (stateTimer <= 0)
        {
            // The spawned timer is set to 0 before despawning on timeout.
            enemy.EnemyParent.SpawnedTimerSet(0);
            UpdateState(State.Despawn);
        }
    }

    private void StateFlyBackToNavmesh()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            stateTimer = 30;

            stateTicker = 0;
        }

        enemy.NavMeshAgent.Disable();

        // The bird rises toward a point 0.5 above moveBackPosition at a slow 0.75 units per
        // second. FollowOffsetLogic raises the visual offset at the same time.
        transform.position = Vector3.MoveTowards(transform.position, moveBackPosition + Vector3.up * 0.5f, 0.75f * Time.deltaTime);

        enemy.Rigidbody.OverrideFollowPosition();
        enemy.Rigidbody.OverrideFollowRotation();

        // The follow point is snapped back to the body if the two drift more than 2 units apart.
        if (Vector3.Distance(enemy.Rigidbody.transform.position, transform.position) > 2)
            transform.position = enemy.Rigidbody.transform.position;

        if (stateTicker <= 0)
        {
            stateTicker = 0.25f;

            // Both the body and a point 0.5 ahead of it must have floor within 5 units below. The
            // second hit overwrites raycastHit, so the navmesh sample uses the floor ahead.
            if (Physics.Raycast(enemy.Rigidbody.transform.position, Vector3.down, out RaycastHit raycastHit, 5, LayerMask.GetMask("Default"))
                && Physics.Raycast(enemy.Rigidbody.transform.position + enemy.Rigidbody.transform.forward * 0.5f, Vector3.down, out raycastHit, 5, LayerMask.GetMask("Default")))
                if (NavMesh.SamplePosition(raycastHit.point, out NavMeshHit navMeshHit, 0.5f, -1))
                {
                    // The landing point found becomes the new moveBackPosition, which the Stop
                    // state warps the agent onto.
                    moveBackPosition = navMeshHit.position;

                    UpdateState(State.FlyBackToNavmeshStop);
                    return;
                }
        }
        else
            stateTicker -= Time.deltaTime;

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.Despawn);
    }

    private void StateFlyBackToNavmeshStop()
    {
        if (stateImpulse)
        {
            // The agent, the follow point and the moveBackPosition all start at the same landing
            // point before the 1 s settle into Idle.
            enemy.NavMeshAgent.Warp(moveBackPosition);
            enemy.NavMeshAgent.ResetPath();

            transform.position = moveBackPosition;

            stateTimer = 1;

            stateImpulse = false;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.Idle);
    }

    private void StateAttackStart()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            // Half-second wind-up before a full transform. The grab is released first so the bird
            // is free to fly.
            stateTimer = 0.5f;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
        {
            enemy.Rigidbody.GrabRelease();
            UpdateState(State.Transform);
        }
    }

    private void StatePeckStart()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            // Same half-second wind-up and grab release, but leading to a peck instead of a
            // transform.
            stateTimer = 0.5f;
        }

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
        {
            enemy.Rigidbody.GrabRelease();
            UpdateState(State.Peck);
        }
    }

    private void StateTransform()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            stateTimer = 1.4f;
        }

        enemy.NavMeshAgent.Disable();

        // For 1.4 s the bird only rises, at 1 unit per second toward the player's vision height,
        // so it climbs at most about 1.4 units.
        Vector3 target = new(transform.position.x, playerTarget.PlayerVisionTarget.VisionTransform.position.y, transform.position.z);

        transform.position = Vector3.MoveTowards(transform.position, target, Time.deltaTime);

        stateTimer -= Time.deltaTime;

        fleshParticles.transform.position = enemy.CenterTransform.position;
        // The flesh particles are moved to the body centre and played again every frame of the
        // transform.
        fleshParticles.Play();

        if (stateTimer <= 0)
            UpdateState(State.ChaseNavmesh);
    }

    private void StatePeck()
    {
        if (stateImpulse)
        {
            stateImpulse = false;

            stateTimer = 1.4f;
        }

        enemy.NavMeshAgent.Disable();

        Vector3 target = new(transform.position.x, playerTarget.PlayerVisionTarget.VisionTransform.position.y, transform.position.z);

        transform.position = Vector3.MoveTowards(transform.position, target, Time.deltaTime);

        stateTimer -= Time.deltaTime;

        if (stateTimer <= 0)
            UpdateState(State.ChaseNavmesh);

        // Set every frame, which marks the ChaseNavmesh that follows as a peck chase.
        peckChase = true;
    }

    private void StateChaseNavmesh()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
        }

        // A peck chase paths to the offset point in front of the player with stopping distance 0.8
        // and agent override (5, 5). A full chase paths to the player's own position with stopping
        // distance 0.5 and override (10, 10).
        if (peckChase)
        {
            GetComponent<NavMeshAgent>().stoppingDistance = 0.8f;
            enemy.NavMeshAgent.OverrideAgent(5f, 5f);
            enemy.NavMeshAgent.SetDestination(targetPosition);
        }
        else
        {
            GetComponent<NavMeshAgent>().stoppingDistance = 0.5f;
            enemy.NavMeshAgent.OverrideAgent(10f, 10f);
            enemy.NavMeshAgent.SetDestination(playerTarget.transform.position);
        }

        // With clear sight the bird flies straight at the player. Otherwise it keeps pathing,
        // refreshing moveBackPosition and checking the chase time limit.
        if (!VisionBlocked())
            UpdateState(State.ChaseTowards);
        else
        {
            MoveBackPosition();
            ChaseStop();
        }
    }

    private void StateChaseTowards()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
        }

        if (VisionBlocked())
            UpdateState(State.ChaseMoveBack);
        else
        {
            enemy.NavMeshAgent.Disable();

            // Flies directly at a point 0.31 below the player's camera at 5 units per second.
            transform.position = Vector3.MoveTowards(transform.position, playerTarget.localCamera.transform.position + Vector3.down * 0.31f, 5 * Time.deltaTime);

            ChaseStop();
        }
    }

    private void StateChaseMoveBack()
    {
        if (stateImpulse)
        {
            // On entry the return point becomes the navmesh point under the body if one is found
            // within 5 units; otherwise the last stored moveBackPosition is kept.
            if (Physics.Raycast(enemy.Rigidbody.transform.position, Vector3.down, out RaycastHit raycastHit, 5, LayerMask.GetMask("Default"))
                && NavMesh.SamplePosition(raycastHit.point, out NavMeshHit navMeshHit, 0.5f, -1))
            {
                moveBackPosition = navMeshHit.position;
            }

            stateImpulse = false;
            stateTimer = 10;
        }

        enemy.NavMeshAgent.Disable();

        transform.position = Vector3.MoveTowards(transform.position, moveBackPosition, 5 * Time.deltaTime);

        // The follow point snaps back to the body when it runs more than 2 units ahead or the body
        // is stuck for over 2 s.
        if (Vector3.Distance(transform.position, enemy.Rigidbody.transform.position) > 2 || enemy.Rigidbody.notMovingTimer > 2)
            transform.position = enemy.Rigidbody.transform.position;

        stateTimer -= Time.deltaTime;

        // Returns to path-based chasing once the body is within 1 unit of the return point or near
        // any navmesh.
        if (Vector3.Distance(enemy.Rigidbody.transform.position, moveBackPosition) <= 1f || NavMesh.SamplePosition(enemy.Rigidbody.transform.position, out NavMeshHit _, 0.5f, -1))
            UpdateState(State.ChaseNavmesh);
        else
            ChaseStop();
    }

    private void StateDeTransform()
    {
        if (stateImpulse)
        {
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
            enemy.NavMeshAgent.ResetPath();

            stateImpulse = false;

            stateTimer = 2;
        }

        stateTimer -= Time.deltaTime;

        // After a 2 s pause the bird walks back to the navmesh through MoveBackToNavmesh, using
        // the last stored moveBackPosition.
        if (stateTimer <= 0)
            UpdateState(State.MoveBackToNavmesh);
    }

    private void StateStun()
    {
        // Nothing happens until the stun ends. Update keeps this state while enemy.IsStunned() is
        // true.
        if (enemy.IsStunned())
            return;

        PlayerAvatar closestPlayer = null;
        float closestDistance = 999;

        // Finds the nearest active player strictly within 10 units. With players at 4 and 7 units,
        // the one at 4 wins; with none in range the bird goes back to Idle.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (!player || player.isDisabled)
                continue;

            float distance = Vector3.Distance(transform.position, player.transform.position);

            if (distance < 10 && distance < closestDistance)
            {
                closestDistance = distance;
                closestPlayer = player;
            }
        }

        if (closestPlayer)
        {
            // The player that last triggered vision is preferred over the nearest one, but only
            // when someone is in range at all.
            if (enemy.Vision.onVisionTriggeredPlayer)
                playerTarget = enemy.Vision.onVisionTriggeredPlayer;
            else
                playerTarget = closestPlayer;

            if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All,
                playerTarget.photonView.ViewID);

            // A stun followed by a player nearby always ends in a full transform attack.
            UpdateState(State.AttackStart);
        }
        else
            UpdateState(State.Idle);
    }

    private void StateLeave()
    {
        if (stateImpulse)
        {
            stateTimer = 5;

            bool foundDestination = false;
            // Prefers a level point 30 to 50 units from players, then falls back to the point
            // furthest from players.
            LevelPoint levelPointTarget = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30, 50, false);

            if (!levelPointTarget)
                levelPointTarget = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5);

            if (levelPointTarget)
            {
                if (NavMesh.SamplePosition(levelPointTarget.transform.position + Random.insideUnitSphere * 1f, out NavMeshHit navMeshHit, 5, -1))
                    if (Physics.Raycast(navMeshHit.position, Vector3.down, 5, LayerMask.GetMask("Default")))
                    {
                        agentDestination = navMeshHit.position;
                        foundDestination = true;
                    }
            }

            // Without a destination, stateImpulse stays set, so the search and EnemyLeaveStart run
            // again next frame and the 5 s timer restarts.
            if (foundDestination)
            {
                enemy.NavMeshAgent.SetDestination(agentDestination);
                enemy.Rigidbody.notMovingTimer = 0;
                stateImpulse = false;
            }

            SemiFunc.EnemyLeaveStart(enemy);
        }
        else
        {
            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            SemiFunc.EnemyCartJump(enemy);

            // Leaving ends within 1 unit of the destination, or after 5 s of being stuck once
            // notMovingTimer exceeds 2 s.
            if (Vector3.Distance(transform.position, agentDestination) < 1f || stateTimer <= 0)
            {
                SemiFunc.EnemyCartJumpReset(enemy);
                UpdateState(State.Idle);
            }
        }
    }

    private void StateDespawn()
    {
        if (stateImpulse)
        {
            // Only resets navigation once. The state never leaves itself, so the bird stays here
            // from then on.
            enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
            enemy.NavMeshAgent.ResetPath();

            stateImpulse = false;
        }
    }

    public void OnInvestigate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Investigation can only start or retarget from calm states; an active approach or chase
        // ignores it.
        if (currentState is State.Idle or State.Roam or State.Investigate)
        {
            agentDestination = enemy.StateInvestigate.onInvestigateTriggeredPosition;
            UpdateState(State.Investigate);
        }
    }

    public void OnVision()
    {
        // Sight only starts an approach from calm states and when not mid-jump. The target is
        // broadcast before the state change, so clients know the player when Notice arrives.
        if ((currentState is State.Idle or State.Roam or State.Investigate or State.Leave) && !enemy.Jump.jumping)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                playerTarget = enemy.Vision.onVisionTriggeredPlayer;

                if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All,
                    playerTarget.photonView.ViewID);

                UpdateState(State.Notice);
            }
        }
        else if (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder)
            stateTimer = 2;
    }

    public void OnHurt()
    {
        // The hurt sound plays on every machine that receives this call, whatever the state.
        anim.soundHurtPauseTimer = 0.5f;

        anim.hurtSound.Play(enemy.CenterTransform.position);

        // Getting hurt while approaching, or during a peck chase, escalates to a full transform
        // attack. peckChase is cleared so the chase uses full-chase settings.
        if (!enemy.IsStunned() && playerTarget && (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder ||
            (currentState == State.ChaseNavmesh && peckChase)))
        {
            UpdateState(State.AttackStart);
            peckChase = false;
        }
    }

    public void OnDeath()
    {
        // Both camera effects use the same arguments except the last one, 0.5 for the shake and
        // 0.05 for the impact.
        GameDirector.instance.CameraShake.ShakeDistance(3, 3, 10, enemy.CenterTransform.position, 0.5f);
        GameDirector.instance.CameraImpact.ShakeDistance(3, 3, 10, enemy.CenterTransform.position, 0.05f);

        featherParticles.transform.position = enemy.CenterTransform.position;
        featherParticles.Play();

        anim.deathSound.Play(enemy.CenterTransform.position);

        // Only the authoritative machine despawns the parent; effects and sound play everywhere.
        if (SemiFunc.IsMasterClientOrSingleplayer())
            enemy.EnemyParent.Despawn();
    }

    public void OnGrabbed()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Grabs are ignored once attacking, chasing, stunned or despawning. From any other state,
        // the grabbing player becomes the peck target.
        if (currentState == State.Peck || currentState == State.PeckStart ||
            currentState == State.AttackStart || currentState == State.Transform ||
            currentState == State.ChaseNavmesh || currentState == State.ChaseTowards ||
            currentState == State.ChaseMoveBack || currentState == State.DeTransform ||
            currentState == State.Stun || currentState == State.Despawn)
            return;

        playerTarget = enemy.Rigidbody.onGrabbedPlayerAvatar;

        if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All,
            playerTarget.photonView.ViewID);

        UpdateState(State.PeckStart);
    }

    public void OnObjectHurt()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Returns when no player caused the hurt, or when an attack or chase is already running. A
        // peck chase is the exception and is upgraded to a full attack.
        if (!enemy.Health.onObjectHurtPlayer ||
            (currentState is State.AttackStart or State.Transform or State.ChaseNavmesh or State.ChaseTowards or State.ChaseMoveBack or 
            State.DeTransform or State.Stun or State.Despawn) &&
            !(currentState == State.ChaseNavmesh && peckChase))
            return;

        playerTarget = enemy.Health.onObjectHurtPlayer;

        if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All,
            playerTarget.photonView.ViewID);

        peckChase = false;

        UpdateState(State.AttackStart);
    }

    private void UpdateState(State _state)
    {
        // Re-entering the current state is a no-op, so its entry block is not re-run and
        // stateTimer is not reset.
        if (currentState == _state)
            return;

        currentState = _state;
        stateImpulse = true;
        // stateImpulse and stateTimer are set only on this machine. Clients receive just the state
        // value through the RPC.
        stateTimer = 0;

        if (GameManager.Multiplayer())
            photonView.RPC("UpdateStateRPC", RpcTarget.All, currentState);
        else UpdateStateRPC(currentState);
    }

    public void OnSpawn()
    {
        // UpdateState ignores Spawn when the bird is already in Spawn, so the spawn entry block
        // does not re-run in that case.
        if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.EnemySpawn(enemy))
            UpdateState(State.Spawn);
    }

    public void TargetPositionLogic()
    {
        if (playerTarget && (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder or State.ChaseNavmesh))
        {
            // The local variable shadows the field and holds the raw goal for this frame before
            // smoothing.
            Vector3 targetPosition = playerTarget.transform.position + playerTarget.transform.forward * targetForwardOffset;

            if (pitCheckTimer <= 0)
            {
                pitCheckTimer = 0.1f;

                // pitCheck is true when nothing in the Default layer lies within 4 units down from
                // 1 unit above the offset point, for example past a ledge. The player's own
                // position is then used instead.
                pitCheck = !Physics.Raycast(targetPosition + Vector3.up, Vector3.down, 4, LayerMask.GetMask("Default"));
            }
            else
                pitCheckTimer -= Time.deltaTime;

            if (pitCheck)
                targetPosition = playerTarget.transform.position;

            // Smoothed with factor 20·dt. At 60 frames per second that is about 0.33, so the
            // stored point covers about a third of the remaining gap each frame.
            this.targetPosition = Vector3.Lerp(this.targetPosition, targetPosition, 20f * Time.deltaTime);
        }
    }

    private void AnnoyingJump()
    {
        // A jump only starts when not already jumping, the pause has elapsed, the player's head is
        // above the body, and more than 2 s have passed since the last stun.
        if (!enemy.Jump.jumping && annoyingJumpPauseTimer <= 0 && playerTarget.PlayerVisionTarget.VisionTransform.position.y > enemy.Rigidbody.transform.position.y &&
            enemy.Rigidbody.timeSinceStun > 2)
        {
            Vector3 headPosition = playerTarget.localCamera.transform.position + playerTarget.localCamera.transform.forward;

            float jumpHeight = headPosition.y - enemy.CenterTransform.position.y;

            // The jump triggers only while the bird is off-screen for that player, the point 1
            // unit in front of the player's camera is more than 1 unit above the bird's centre,
            // and the player is standing still.
            if (!enemy.OnScreen.GetOnScreen(playerTarget) && jumpHeight > 1 && !playerTarget.isMoving)
                enemy.Jump.StuckTrigger(targetPosition - enemy.Vision.VisionTransform.position);
        }
    }

    private void RotationLogic()
    {
        // `&&` binds looser than the `is` pattern, so this reads as "has target and is in an
        // approach state".
        if (playerTarget && currentState is State.Notice or State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder)
        {
            // While approaching, the bird faces the player when it is still with clear sight and
            // the player is also still, or while it is jumping. Otherwise it faces its direction
            // of travel. Both keep yaw only.
            if ((!VisionBlocked() && !playerTarget.isMoving &&
                enemy.Rigidbody.velocity.magnitude < 0.5f) || enemy.Jump.jumping)
            {
                rotationTarget = Quaternion.LookRotation(playerTarget.transform.position - enemy.Rigidbody.transform.position);
                rotationTarget.eulerAngles = new Vector3(0, rotationTarget.eulerAngles.y, 0);
            }
            else if (enemy.Rigidbody.velocity.magnitude > 0.1f)
            {
                rotationTarget = Quaternion.LookRotation(enemy.Rigidbody.velocity.normalized);
                rotationTarget.eulerAngles = new Vector3(0, rotationTarget.eulerAngles.y, 0);
            }
        }
        else if (playerTarget && currentState is State.ChaseNavmesh or State.ChaseTowards or State.Transform)
        {
            // During chase and transform the full rotation toward the player is kept, including
            // pitch.
            rotationTarget = Quaternion.LookRotation(playerTarget.transform.position - enemy.Rigidbody.transform.position);
        }
        else if (enemy.Rigidbody.velocity.magnitude > 0.1f)
        {
            rotationTarget = Quaternion.LookRotation(enemy.Rigidbody.velocity.normalized);

            // ChaseMoveBack keeps the pitch of its velocity, so the bird tilts along its flight
            // path back to the navmesh.
            if (currentState != State.ChaseMoveBack)
                rotationTarget.eulerAngles = new Vector3(0, rotationTarget.eulerAngles.y, 0);
        }

        // When no branch applies, rotationTarget keeps its last value and the spring keeps holding
        // it.
        transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget);
    }

    private void GravityLogic()
    {
        // Gravity is off in every state where the bird flies or hovers, and on in all others.
        if (currentState == State.ChaseNavmesh || currentState == State.ChaseTowards || currentState == State.ChaseMoveBack ||
            currentState == State.Transform || currentState == State.FlyBackToNavmesh || currentState == State.Peck)
            enemy.Rigidbody.gravity = false;
        else enemy.Rigidbody.gravity = true;
    }

    private void MoveBackPosition()
    {
        if (moveBackTimer <= 0)
        {
            moveBackTimer = 0.1f;

            // The point is updated only when this transform is within 0.5 units of navmesh and has
            // Default-layer ground within 2 units below it. Otherwise the previous point is kept.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit navMeshHit, 0.5f, -1) &&
                Physics.Raycast(transform.position, Vector3.down, 2, LayerMask.GetMask("Default")))
                moveBackPosition = navMeshHit.position;
        }
    }

    private bool VisionBlocked()
    {
        if (visionTimer <= 0)
        {
            visionTimer = 0.25f;

            // Requires playerTarget to be set whenever the cache refreshes.
            Vector3 headPosition = playerTarget.PlayerVisionTarget.VisionTransform.position;
            Vector3 direction = headPosition - enemy.CenterTransform.position;

            // Trigger colliders are ignored, so only solid Default-layer geometry between the
            // bird's centre and the player's head counts as blocking.
            visionPrevious = Physics.Raycast(enemy.CenterTransform.position, direction, direction.magnitude, LayerMask.GetMask("Default"),
                QueryTriggerInteraction.Ignore);
        }

        return visionPrevious;
    }

    private void TimerLogic()
    {
        visionTimer -= Time.deltaTime;
        moveBackTimer -= Time.deltaTime;

        annoyingJumpPauseTimer -= Time.deltaTime;

        if (currentState is State.ChaseNavmesh or State.ChaseTowards or State.ChaseMoveBack)
            chaseTimer += Time.deltaTime;
        else chaseTimer = 0;

        // Spawning clears the pursuit time, so a fresh spawn starts with the full 120 s budget.
        if (currentState == State.Spawn)
            targetedPlayerTime = 0;

        if (currentState is State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder)
            targetedPlayerTime += Time.deltaTime;
        else
        {
            // Pursuit time grows 1:1 while approaching and decays five times faster otherwise,
            // floored at 0. After the full 120 s it takes 24 s of not approaching to clear it.
            targetedPlayerTime -= 5 * Time.deltaTime;

            targetedPlayerTime = Mathf.Max(0f, targetedPlayerTime);
        }
    }

    private void HeadLookAtLogic()
    {
        bool lookAtPlayer = false;

        // The head tracks the player only in the noticing and approach states; otherwise it
        // springs back to the neutral pose.
        if (currentState is State.Notice or State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder)
            if (playerTarget && !playerTarget.isDisabled)
                lookAtPlayer = true;

        if (lookAtPlayer)
        {
            Vector3 direction = playerTarget.PlayerVisionTarget.VisionTransform.position - headLookAtTarget.position;
            // The direction is clamped relative to the neutral forward, which keeps the head from
            // turning beyond SemiFunc's limit.
            direction = SemiFunc.ClampDirection(direction, headLookAtTarget.forward);

            headLookAtSource.rotation = SemiFunc.SpringQuaternionGet(headLookAtSpring, Quaternion.LookRotation(direction));
        }
        else
            headLookAtSource.rotation = SemiFunc.SpringQuaternionGet(headLookAtSpring, headLookAtTarget.rotation);
    }

    private bool LeaveCheck(bool _setLeave = true)
    {
        // Leaving is forced either by SemiFunc.EnemyForceLeave or by the pursuit budget running
        // out.
        if (SemiFunc.EnemyForceLeave(enemy) || targetedPlayerTime >= targetedPlayerTimeMax)
        {
            if (_setLeave)
                UpdateState(State.Leave);

            return true;
        }

        return false;
    }

    public void IdleBreakerSet()
    {
        // Sets the flag on all machines in multiplayer, or directly in single-player.
        if (SemiFunc.IsMultiplayer()) photonView.RPC("IdleBreakerSetRPC", RpcTarget.All);
        else IdleBreakerSetRPC();
    }

    private void ChaseStop()
    {
        // A normal chase ends after 10 s and a peck chase after 20 s; either ends at once when the
        // target is gone or disabled. Both reset the stopping distance that ChaseNavmesh set.
        if (!peckChase && ((chaseTimer >= 10 && playerTarget) || !playerTarget ||
            playerTarget.isDisabled))
        {
            UpdateState(State.DeTransform);
            GetComponent<NavMeshAgent>().stoppingDistance = 0;
        }
        else if (peckChase && ((chaseTimer >= 20 && playerTarget) || !playerTarget ||
            playerTarget.isDisabled))
        {
            UpdateState(State.DeTransform);
            GetComponent<NavMeshAgent>().stoppingDistance = 0;
            peckChase = false;
        }
    }

    private void FollowOffsetLogic()
    {
        // In the floating states the visual offset rises smoothly to 0.75 units.
        // FlyBackToNavmeshStop snaps it to zero at once for the landing, and every other state
        // eases it back down.
        if (currentState == State.ChaseNavmesh || currentState == State.ChaseMoveBack || currentState == State.FlyBackToNavmesh)
            followOffsetTransform.localPosition = Vector3.Lerp(followOffsetTransform.localPosition, Vector3.up * 0.75f, 5 * Time.deltaTime);
        else if (currentState == State.FlyBackToNavmeshStop)
            followOffsetTransform.localPosition = Vector3.zero;
        else followOffsetTransform.localPosition = Vector3.Lerp(followOffsetTransform.localPosition, Vector3.zero, 10 * Time.deltaTime);
    }

    private void FlyBackConditionLogic()
    {
        // All listed states share the height condition. For example, a moveBackPosition.y of 10
        // and a body y of 5.5 give -4.5, which is below -4, so the bird flies back.
        if (currentState is State.Idle or State.Roam or State.Investigate or State.Notice or
                State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder or State.MoveBackToNavmesh &&
            enemy.Rigidbody.transform.position.y - moveBackPosition.y < -4)

            UpdateState(State.FlyBackToNavmesh); // Then, fly back to navmesh!
    }

    private void PeckCheckLogic()
    {
        if (peckChase && (currentState is State.Peck or State.ChaseTowards || currentState == State.ChaseNavmesh))
        {
            // Inside 1.5 units horizontally and 1 unit vertically of the player's head, peckCheck
            // is set and the body's velocity is zeroed so it holds position.
            if (Vector2.Distance(new Vector2(enemy.Rigidbody.transform.position.x, enemy.Rigidbody.transform.position.z),
                new Vector2(playerTarget.PlayerVisionTarget.VisionTransform.position.x, playerTarget.PlayerVisionTarget.VisionTransform.position.z)) < 1.5f &&
                Mathf.Abs(enemy.Rigidbody.transform.position.y - playerTarget.PlayerVisionTarget.VisionTransform.position.y) < 1f)
            {
                peckCheck = true;
                enemy.Rigidbody.velocity = Vector3.zero;
            }
            else peckCheck = false;
        }
        else
            peckCheck = false;
    }
    
    private void DuckBucketLogic()
    {
        if (duckBucketActive)
        {
            // Each override lasts 0.25 s and is reapplied every frame, so the effects persist as
            // long as the bucket stays active.
            enemy.Vision.DisableVision(0.25f);
            enemy.EnemyParent.SpawnedTimerPause(0.25f);            
            enemy.NavMeshAgent.OverrideAgent(0.5f, 0.5f, 0.25f);
            enemy.Jump.GapJumpOverride(0.25f, 1f, 1f);
            enemy.Jump.StuckJumpOverride(0.25f, 1f, 1f);
            enemy.Jump.SurfaceJumpOverride(0.25f, 1f, 1f);

            // The check comes before the decrement, so the effect lasts one frame past the timer
            // reaching zero.
            if (duckBucketTimer <= 0)
                duckBucketActive = false;

            duckBucketTimer -= Time.deltaTime;
        }
    }

    public void DuckBucketActive()
    {
        // Only calm and approach states accept the bucket. Calling this repeatedly keeps resetting
        // the timer to 0.25 s, which extends the effect.
        if (currentState is State.Idle or State.Roam or State.Investigate or State.Notice or
                State.GoToPlayer or State.GoToPlayerOver or State.GoToPlayerUnder or State.MoveBackToNavmesh or State.Leave)
        {
            duckBucketActive = true;
            duckBucketTimer = 0.25f;
        }
    }

    [PunRPC]
    private void UpdateStateRPC(State _state, PhotonMessageInfo _info = default)
    {
        // Only the master's messages are accepted.
        if (!SemiFunc.MasterOnlyRPC(_info)) return;

        currentState = _state;

        // Spawn is the only state with a client-side effect here, triggering the spawn animation.
        if (currentState == State.Spawn)
            anim.OnSpawn();
    }

    [PunRPC]
    private void UpdatePlayerTargetRPC(int _photonViewID, PhotonMessageInfo _info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(_info)) return;

        // Finds the player by photon view ID. With no match, the previous target is kept.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player.photonView.ViewID == _photonViewID)
            {
                playerTarget = player;
                break;
            }
        }
    }

    [PunRPC]
    private void IdleBreakerSetRPC(PhotonMessageInfo _info = default)
    {
        // Only the master may set the flag.
        if (SemiFunc.MasterOnlyRPC(_info))
            idleBreakerTrigger = true;
    }

    /// <summary>
    /// The state is sent over the network as this enum, so every machine relies on the same member
    /// order.
    /// </summary>
    public enum State
    {
        Spawn,
        Idle,
        Roam,
        Investigate,
        Notice,
        GoToPlayer,
        GoToPlayerOver,
        GoToPlayerUnder,
        FlyBackToNavmesh,
        FlyBackToNavmeshStop,
        MoveBackToNavmesh,
        AttackStart,
        Transform,
        ChaseNavmesh,
        ChaseTowards,
        ChaseMoveBack,
        DeTransform,
        Leave,
        Stun,
        Despawn,
        PeckStart,
        Peck
    }
}
