// Stand-in for R.E.P.O.'s own game classes (global namespace): a plain replacement, not the game, with only the members
// that REPOBirdMod and its example host call. The host sets what the game's own systems would decide (stuns, sightings,
// noises, grabs, the order to leave); what a player would see or hear goes to Debug.Log.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public enum EnemyState
{
    None,
    Leave
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public float stunTimer;

    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyParent EnemyParent;
    public EnemyVision Vision = new();
    public EnemyJump Jump = new();
    public EnemyHealth Health = new();
    public EnemyStateInvestigate StateInvestigate = new();
    public EnemyOnScreen OnScreen = new();

    private void Awake() => Jump.enemy = OnScreen.enemy = this;

    private void Update() => stunTimer -= Time.deltaTime;

    public bool IsStunned() => stunTimer > 0;
}

// Walks the enemy's own object straight toward the navmesh point nearest its destination, unless the enemy is stunned.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3;

    private Vector3? destination;
    private float overrideSpeed, overrideTimer;
    private bool disabled;

    public void Warp(Vector3 position) => transform.position = position;

    public void ResetPath() => destination = null;

    public void SetDestination(Vector3 position)
    {
        if (UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit hit, 1000, -1))
            destination = hit.position;
    }

    public bool HasPath() => destination is Vector3 point &&
        Vector3.Distance(transform.position, point) > Mathf.Max(GetComponent<UnityEngine.AI.NavMeshAgent>().stoppingDistance, 0.05f);

    public Vector3 GetPoint() => destination ?? transform.position;

    public bool CanReach(Vector3 target, float range) => Vector3.Distance(GetPoint(), target) <= range;

    public void Disable() => disabled = true;

    public void OverrideAgent(float speed, float acceleration, float time = 0.1f)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    private void Update()
    {
        overrideTimer -= Time.deltaTime;

        if (!disabled && HasPath() && !GetComponent<Enemy>().IsStunned())
            transform.position = Vector3.MoveTowards(transform.position, destination.Value, (overrideTimer > 0 ? overrideSpeed : DefaultSpeed) * Time.deltaTime);

        disabled = false;
    }
}

// The enemy's physical body: pulled toward its follow point, falling while gravity is on and nothing is under it.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Transform follow;
    public float followSpeed = 10;

    public Vector3 velocity;
    public float notMovingTimer;
    public float timeSinceStun;
    public bool gravity = true;
    public PlayerAvatar onGrabbedPlayerAvatar;

    // The stand-in's follow is always firm, so there is nothing to override.
    public void OverrideFollowPosition()
    {
    }

    public void OverrideFollowRotation()
    {
    }

    public void GrabRelease()
    {
        onGrabbedPlayerAvatar = null;
        Debug.Log("grab released");
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        Vector3 position = transform.position, goal = follow.position, next;

        timeSinceStun = enemy.IsStunned() ? 0 : timeSinceStun + deltaTime;

        if (enemy.Jump.jumping || gravity)
        {
            velocity.y -= 9.81f * deltaTime;
            next = enemy.Jump.jumping ? position + velocity * deltaTime
                : Vector3.MoveTowards(position, new Vector3(goal.x, position.y, goal.z), followSpeed * deltaTime) + Vector3.up * (velocity.y * deltaTime);
        }
        else
            next = Vector3.MoveTowards(position, goal, followSpeed * deltaTime);

        // The highest box under the body, up to a step of 0.3 m, carries it; the sides of boxes do not stop it.
        Vector3 step = new(next.x, position.y + 0.3f, next.z);

        if (Physics.Raycast(step, Vector3.down, out RaycastHit ground, 1000, LayerMask.GetMask("Default")) && next.y <= ground.point.y)
        {
            next.y = ground.point.y;
            enemy.Jump.jumping = false;
        }

        velocity = (next - position) * (1 / deltaTime);
        notMovingTimer = velocity.magnitude < 0.1f ? notMovingTimer + deltaTime : 0;

        transform.position = next;
        transform.rotation = enemy.transform.rotation;
    }
}

public class EnemyVision
{
    public PlayerAvatar onVisionTriggeredPlayer;
    public Transform VisionTransform;

    private float disabledUntil;

    public bool VisionDisabled => Time.time < disabledUntil;

    // The stand-in's vision has one height.
    public void StandOverride()
    {
    }

    public void DisableVision(float time) => disabledUntil = Time.time + time;
}

public class EnemyJump
{
    internal Enemy enemy;
    public bool jumping;

    // A short jump along the direction; the body lands where it comes down.
    public void StuckTrigger(Vector3 direction)
    {
        jumping = true;
        enemy.Rigidbody.velocity = direction.normalized * 3 + Vector3.up * 3;
    }

    // The stand-in's jump has one size, so the jump overrides change nothing.
    public void GapJumpOverride(float time, float speed, float height)
    {
    }

    public void StuckJumpOverride(float time, float speed, float height)
    {
    }

    public void SurfaceJumpOverride(float time, float speed, float height)
    {
    }
}

// Keeps the enemy spawned until its spawned timer runs out (paused while SpawnedTimerPause lasts), then despawns it.
public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public float SpawnedTimer = 300;
    public float SpawnedTimerPaused;
    public bool forceLeave;

    public void SpawnedTimerSet(float time) => SpawnedTimer = time;

    public void SpawnedTimerPause(float time) => SpawnedTimerPaused = time;

    public void Despawn()
    {
        Spawned = false;
        Debug.Log("despawn");
    }

    private void Update()
    {
        if (SpawnedTimerPaused > 0)
            SpawnedTimerPaused -= Time.deltaTime;
        else if (Spawned && (SpawnedTimer -= Time.deltaTime) <= 0)
            Despawn();
    }
}

public class EnemyHealth
{
    public PlayerAvatar onObjectHurtPlayer;
}

public class EnemyStateInvestigate
{
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyOnScreen
{
    internal Enemy enemy;

    // On screen when the enemy is within about 50 degrees of where the player's camera looks.
    public bool GetOnScreen(PlayerAvatar player)
    {
        Transform camera = player.localCamera.transform;
        Vector3 toEnemy = (enemy.CenterTransform.position - camera.position).normalized, forward = camera.forward;

        return toEnemy.x * forward.x + toEnemy.y * forward.y + toEnemy.z * forward.z > 0.65f;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isDisabled;
    public bool isCrawling;
    public bool isMoving;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget = new();
    public Camera localCamera;
}

public class PlayerVisionTarget
{
    public Transform VisionTransform;
}

// A spring's settings; the stand-in's springs are stiff and reach their target at once.
public class SpringQuaternion
{
}

public class LevelPoint : MonoBehaviour
{
}

public class LevelGenerator
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPoints = new();
}

public class GameManager
{
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}

public class GameDirector
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new();
    public CameraShake CameraShake = new() { name = "camera shake" };
    public CameraShake CameraImpact = new() { name = "camera impact" };
}

public class CameraShake
{
    public string name;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        Debug.Log($"{name} {strength} at {position}");
}

public class Sound
{
    public string name;

    public void Play(Vector3 position) => Debug.Log($"sound {name} at {position}");
}

public static class SemiFunc
{
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target) => target;

    // The stand-in leaves the direction as it is: the head may look anywhere.
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward) => direction;

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.SenderIsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static bool EnemySpawn(Enemy enemy) => enemy.EnemyParent.Spawned = true;

    public static bool EnemySpawnIdlePause() => false;

    public static bool EnemyForceLeave(Enemy enemy) => enemy.EnemyParent.forceLeave;

    public static void EnemyLeaveStart(Enemy enemy) => enemy.EnemyParent.forceLeave = false;

    // There are no carts in the stand-in's levels.
    public static void EnemyCartJump(Enemy enemy)
    {
    }

    public static void EnemyCartJumpReset(Enemy enemy)
    {
    }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        Pick(point => Within(Vector3.Distance(point.transform.position, position), minDistance, maxDistance));

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly) =>
        Pick(point => Within(PlayerDistance(point), minDistance, maxDistance));

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        LevelGenerator.Instance.LevelPoints.Where(point => Vector3.Distance(point.transform.position, position) >= minDistance)
            .OrderByDescending(PlayerDistance).FirstOrDefault();

    private static bool Within(float distance, float min, float max) => distance >= min && distance <= max;

    private static float PlayerDistance(LevelPoint point) =>
        PlayerGetList().Select(player => Vector3.Distance(player.transform.position, point.transform.position)).DefaultIfEmpty(999).Min();

    private static LevelPoint Pick(System.Func<LevelPoint, bool> fits)
    {
        List<LevelPoint> points = LevelGenerator.Instance.LevelPoints.Where(fits).ToList();

        return points.Count == 0 ? null : points[(int)Random.Range(0, points.Count)];
    }
}
