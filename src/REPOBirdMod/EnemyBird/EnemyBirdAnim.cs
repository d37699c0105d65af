/*
 * Turns the bird's idle breaks into animator triggers. On the master client or in single player,
 * while the bird is Idle, a countdown starting at zero calls IdleBreakerSet on the first Idle
 * frame, then again each time a random 3 to 8 s delay runs out. Any client whose bird has
 * idleBreakerTrigger set fires IdleBreak once and clears the flag.
 */
using UnityEngine;

namespace REPOBirdMod;

public class EnemyBirdAnim : MonoBehaviour
{
    private EnemyBird enemyBird;
    private Animator animator;

    // SOUNDS ----
    [Space]
    public Sound hurtSound;
    public Sound deathSound;

    internal float soundHurtPauseTimer;

    // IDLE BREAKER ----
    private float idleBreakerTimer;

    private void Awake()
    {
        enemyBird = GetComponent<EnemyBird>();
        animator = GetComponent<Animator>();
    }

    private void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && enemyBird.currentState == EnemyBird.State.Idle)
        {
            idleBreakerTimer -= Time.deltaTime;

            if (idleBreakerTimer <= 0)
            {
                idleBreakerTimer = Random.Range(3f, 8f);

                enemyBird.IdleBreakerSet();
            }
        }

        if (enemyBird.idleBreakerTrigger)
        {
            animator.SetTrigger("IdleBreak");

            enemyBird.idleBreakerTrigger = false;
        }
    }

    public void OnSpawn()
    {
        animator.SetTrigger("Spawn");
    }
}
