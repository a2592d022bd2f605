// Stand-in for the game's enemy classes: the parent's spawn cycle, health, body, nav agent, spawn
// state, ground check and the vanilla behaviour and animation components.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyGrounded Grounded;
    public bool HasRigidbody, HasHealth, HasGrounded;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    private float stunTimer;

    /// <summary>Host side: a stun of <paramref name="time"/> seconds.</summary>
    public void Stun(float time) => stunTimer = time;
    public bool IsStunned() => stunTimer > 0f;
    private void Update() => stunTimer -= Time.deltaTime;

    public void EnemyTeleported(Vector3 position)
    {
        if (HasRigidbody) Rigidbody.transform.position = position + Rigidbody.transform.position - transform.position;
        transform.position = position;
    }
}

// despawns once on Start, then spawns and despawns on its timers
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName, enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public GameObject Enable;
    public Enemy Enemy;
    public bool Spawned = true;
    private float timer;

    private void Start()
    {
        Despawn();
        timer = 1f;
    }

    private void Update()
    {
        if ((timer -= Time.deltaTime) > 0f) return;
        if (Spawned) Despawn();
        else Spawn();
    }

    public void Spawn()
    {
        Spawned = true;
        timer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        Enable.SetActive(true);
        Enemy.Health.healthCurrent = Enemy.Health.health;
        Enemy.Health.dead = false;
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        EnemyHealth health = Enemy.Health;
        if (Spawned && health.dead && health.spawnValuable)
        {
            Transform spot = Enemy.CustomValuableSpawnTransform;
            ValuableObject.Create("Enemy Valuable " + difficulty, spot ? spot.position : Enemy.Rigidbody.transform.position, 1f);
        }
        Spawned = false;
        timer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        Enable.SetActive(false);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, spawnValuable = true, objectHurtStun = true, impactHurt;
    public int impactLightDamage = 10, impactMediumDamage = 20, impactHeavyDamage = 40;
    public Transform meshParent;
    public UnityEvent onHurt = new(), onDeath = new();

    private void Awake() => healthCurrent = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent -= _damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        healthCurrent = 0;
        dead = true;
        onDeath.Invoke();
    }
}

// the body follows the controller while grounded
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    private Vector3 offset;

    private void Awake() => offset = transform.position - enemy.transform.position;

    private void Update()
    {
        if (!enemy.Grounded.grounded) return;
        transform.SetPositionAndRotation(enemy.transform.position + offset, enemy.transform.rotation);
    }

    public void GrabRelease(bool effects, float time)
    {
        foreach (PhysGrabber g in physGrabObject.playerGrabbing.ToArray()) g.Release();
    }
}

// walks the controller straight toward its destination; a stun holds it
public class EnemyNavMeshAgent : MonoBehaviour
{
    private const float DefaultSpeed = 2f;
    public Vector3 AgentVelocity;
    private Vector3 destination;
    private bool moving;
    private float speed, overrideTimer, stopTimer;

    public void SetDestination(Vector3 position) { destination = position; moving = true; }
    public void OverrideAgent(float speed, float acceleration, float time) { this.speed = speed; overrideTimer = time; }
    public void Stop(float time) { stopTimer = time; moving = false; }

    private void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        AgentVelocity = Vector3.zero;
        if ((stopTimer -= dt) > 0f || !moving || GetComponent<Enemy>().IsStunned()) return;
        Vector3 to = destination - transform.position;
        to.y = 0f;
        float step = (overrideTimer > 0f ? speed : DefaultSpeed) * dt;
        Vector3 move = to.magnitude <= step ? to : to.normalized * step;
        transform.position += move;
        AgentVelocity = move / dt;
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new();
}

public class EnemyGrounded : MonoBehaviour
{
    public bool grounded = true;
}

public class EnemyValuableThrower : MonoBehaviour { }
public class EnemyValuableThrowerAnim : MonoBehaviour { }

public class EnemyBangAnim : MonoBehaviour
{
    public Sound soundImpactMedium, soundDeathSFX, soundImpactLight;
}

public class EnemyBowtieAnim : MonoBehaviour
{
    public Sound despawnSparkSound;
}

public class EnemyBeamerAnim : MonoBehaviour
{
    public Sound soundStunIntro, soundStunOutro;
}
