// Stand-in for the host game's classes as the mod uses them: the enemy director and setups, the
// enemy chassis (parent, enemy, rigidbody, navigation agent, health, state events), the players, and
// the SemiFunc helpers. Each does the plain version of its job, driven by the engine stand-in's frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();
    public int enemyListIndex, totalAmount;
    /// <summary>Host: holds idle enemies in place (off unless set).</summary>
    public bool spawnIdlePause;
    /// <summary>Host: the enemies spawned, in order (their index is SemiFunc.EnemyGetIndex).</summary>
    public readonly List<EnemyParent> enemiesSpawned = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    /// <summary>Draws totalAmount setups from the tier lists by their rarity; spawning starts at slot 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        var pool = enemiesDifficulty1.Concat(enemiesDifficulty2).Concat(enemiesDifficulty3).Where(s => s && s.rarityPreset).ToList();
        for (int i = 0; i < totalAmount && pool.Count > 0; i++)
        {
            float roll = Random.Range(0f, pool.Sum(s => s.rarityPreset.chance));
            enemyList.Add(pool.FirstOrDefault(s => (roll -= s.rarityPreset.chance) <= 0f) ?? pool.Last());
        }
        enemyListIndex = 0;
    }

    /// <summary>Host: instantiates the spawn objects of every setup not yet spawned.</summary>
    public void SpawnEnemies()
    {
        for (; enemyListIndex < enemyList.Count; enemyListIndex++)
            foreach (var r in enemyList[enemyListIndex].spawnObjects)
                enemiesSpawned.Add(Instantiate(r.Prefab).GetComponent<EnemyParent>());
    }
}

public class PrefabRef
{
    public PrefabRef(GameObject prefab) { Prefab = prefab; }
    public GameObject Prefab { get; }
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax, runsPlayed;
}

public enum EnemyState { None, Spawn, Roaming, Investigate, Chase, Stunned, Despawn }

/// <summary>The spawn cycle: out for SpawnedTimer, then despawned and hidden, then back.</summary>
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public object enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax, SpawnedTimer, DespawnedTimer;
    public bool forceLeave;
    public GameObject EnableObject;
    public Enemy Enemy;
    bool spawned;

    void Start() => Spawn();

    void Update()
    {
        if (spawned)
        {
            if (SpawnedTimer > 0f && (SpawnedTimer -= Time.deltaTime) <= 0f) Enemy.CurrentState = EnemyState.Despawn;
        }
        else if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }

    void Spawn()
    {
        spawned = true;
        EnableObject.SetActive(true);
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        Enemy.CurrentState = EnemyState.Spawn;
        if (Enemy.Health) Enemy.Health.Restore();
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        spawned = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyState CurrentState;
    public int StuckCount;
    /// <summary>Host: when the enemy last said it chases (the game breaks blocked doors then).</summary>
    public float ChaseTimerSetAt = -1f;
    float stunTimer;

    public bool IsStunned() => stunTimer > 0f;
    /// <summary>Host: a stun of some seconds, as the game's weapons give.</summary>
    public void Stun(float seconds) => stunTimer = seconds;
    public void SetChaseTimer() => ChaseTimerSetAt = Time.time;
    void Update() => stunTimer -= Time.deltaTime;
}

/// <summary>The enemy's physical body: it follows the enemy each frame.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Collider playerCollision;
    public bool gravity, stunFromFall = true, grabStun;
    public float notMovingTimer, rotationSpeedIdle = 1f, rotationSpeedChase = 2f;
    public UnityEvent onGrabbed = new(), onTouchPlayer = new(), onTouchPlayerGrabbedObject = new(), onTouchPhysObject = new();
    /// <summary>Host: the last follow override (seconds left, speed).</summary>
    public float followOverrideTime, followOverrideSpeed;

    /// <summary>
    /// The lerp argument is ignored in this stub. Time and speed are only stored for the host to
    /// read, and Update does not use the speed to move the body.
    /// </summary>
    public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
    {
        followOverrideTime = time;
        followOverrideSpeed = speed;
    }

    void Update()
    {
        var target = enemy.transform.position;
        notMovingTimer = (target - transform.position).magnitude < 0.1f * Time.deltaTime ? notMovingTimer + Time.deltaTime : 0f;
        followOverrideTime -= Time.deltaTime;
        transform.position = target;
        float turn = enemy.CurrentState == EnemyState.Chase ? rotationSpeedChase : rotationSpeedIdle;
        transform.rotation = Quaternion.Slerp(transform.rotation, enemy.transform.rotation, Time.deltaTime * turn * 5f);
    }
}

/// <summary>Moves its enemy straight toward the destination at the current speed (the level is open floor).</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f, DefaultAcceleration = 8f;
    public Vector3 AgentVelocity;
    Vector3? destination;
    float overrideSpeed, overrideTimer, stopTimer;

    /// <summary>
    /// Acceleration is ignored in this stub, so a new speed applies from the next frame rather than
    /// building up.
    /// </summary>
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }
    public void SetDestination(Vector3 target) => destination = target;
    public void Stop(float time)
    {
        stopTimer = time;
        AgentVelocity = Vector3.zero;
    }
    public void ResetPath() => destination = null;
    public void Warp(Vector3 position) => transform.position = position;

    void Update()
    {
        overrideTimer -= Time.deltaTime;
        stopTimer -= Time.deltaTime;
        AgentVelocity = Vector3.zero;
        if (stopTimer > 0f || destination == null || Time.deltaTime <= 0f) return;
        var to = destination.Value - transform.position;
        to.y = 0f;
        // The step is a straight line over flat ground toward the destination, with no path round
        // obstacles and no acceleration, where a Unity NavMeshAgent plans a path on the navmesh
        // and speeds up gradually.
        float step = Mathf.Min(to.magnitude, (overrideTimer > 0f ? overrideSpeed : DefaultSpeed) * Time.deltaTime);
        if (step <= 0f) return;
        AgentVelocity = to.normalized * (step / Time.deltaTime);
        transform.position += to.normalized * step;
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }
public class EnemyVision : MonoBehaviour { public UnityEvent onVisionTriggered = new(); }
public class EnemyStateInvestigate : MonoBehaviour { public UnityEvent onInvestigateTriggered = new(); }

/// <summary>The game's hurt flow, and the red flash on the materials it lists.</summary>
public class EnemyHealth : MonoBehaviour
{
    /// <summary>His full health; what is left is healthCurrent, restored whenever he spawns.</summary>
    public int health = 100, healthCurrent;
    public bool impactHurt;
    public int impactLightDamage, impactMediumDamage, impactHeavyDamage;
    public Transform meshParent;
    public List<Material> instancedMaterials = new();
    public UnityEvent onHurt = new(), onDeathStart = new(), onDeath = new(), onObjectHurt = new();
    public PlayerAvatar onObjectHurtPlayer;
    bool dead;
    float flash;

    public void Hurt(int damage, Vector3 direction)
    {
        if (dead) return;
        healthCurrent -= damage;
        flash = 1f;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeathStart.Invoke();
        onDeath.Invoke();
    }

    internal void Restore()
    {
        healthCurrent = health;
        dead = false;
    }

    /// <summary>Host: an object thrown by a player hits the enemy.</summary>
    public void ObjectHurt(PlayerAvatar thrower, int damage, Vector3 direction)
    {
        onObjectHurtPlayer = thrower;
        onObjectHurt.Invoke();
        Hurt(damage, direction);
    }

    void Update()
    {
        flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
        foreach (var m in instancedMaterials) if (m) m.SetFloat("_ColorOverlayAmount", flash);
    }
}

public class PhysGrabObject : MonoBehaviour { public List<PhysGrabber> playerGrabbing = new(); }
public class PhysGrabber : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class LevelPoint : MonoBehaviour { }
public class EnemyRobe : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName = "Player";
    public bool isDisabled, deadSet, isCrawling, isTumbling;
    public FlashlightController flashlightController;
    public Camera localCamera;
    public Vector3 LastNavmeshPosition;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;

    // A crawling player may be under something, off the navmesh; the last standing spot is kept.
    void Update()
    {
        if (!isCrawling) LastNavmeshPosition = transform.position;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;
    /// <summary>Host: the enemy index given with the last hurt.</summary>
    public int lastEnemyIndex = -1;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        // hurtPosition and savingGrace are ignored in this stub, so the full damage comes off and
        // health stops at zero.
        if (playerAvatar.isDisabled) return;
        health = Mathf.Max(0, health - damage);
        lastEnemyIndex = enemyIndex;
        if (health == 0) playerAvatar.isDisabled = playerAvatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    /// <summary>Host: the last force and torque the player was tumbled with.</summary>
    public Vector3 lastForce, lastTorque;
    float timer;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        playerAvatar.isTumbling = isTumbling;
        timer = isTumbling ? Mathf.Max(timer, 1f) : 0f;
    }
    public void TumbleOverrideTime(float time) => timer = time;
    public void TumbleForce(Vector3 force) => lastForce = force;
    public void TumbleTorque(Vector3 torque) => lastTorque = torque;

    void Update()
    {
        if (playerAvatar.isTumbling && (timer -= Time.deltaTime) <= 0f) playerAvatar.isTumbling = false;
    }
}

public class FlashlightController : MonoBehaviour
{
    public bool LightActive;
    public Light spotlight;
    void Update() => spotlight.enabled = LightActive;
}

public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public class CameraShake : MonoBehaviour
{
    /// <summary>Host: how many shakes were asked for, and where the last one was.</summary>
    public int shakes;
    public Vector3 lastPosition;

    /// <summary>
    /// Strength, the distance range and time are ignored in this stub, and no camera moves. The
    /// call only counts the shake and keeps its position.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        shakes++;
        lastPosition = position;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    public CameraShake CameraShake;
    void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    void Awake() => Instance = this;
}

[Serializable]
public class SpringQuaternion
{
    public float damping = 0.5f, speed = 10f;
    internal Quaternion current;
    internal bool started;
}

public static class SemiFunc
{
    /// <summary>Host: when the do-not-look effect last showed.</summary>
    public static float DoNotLookShownAt = -1f;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !PhotonNetwork.InRoom || info.Sender != null && info.Sender.IsMasterClient;
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject");
    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && EnemyDirector.instance.spawnIdlePause;
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;
    /// <summary>
    /// None of the effect flags are used in this stub and nothing is drawn. The call only records
    /// the time it was made.
    /// </summary>
    public static void DoNotLookEffect(GameObject source, bool vignette, bool zoom, bool saturation, bool contrast, bool shake, bool glitch) =>
        DoNotLookShownAt = Time.time;

    // A crawling player with something solid just above them, within a few metres of the enemy.
    public static bool EnemyLookUnderCondition(Enemy enemy, float stateTimer, float stateTimerMin, PlayerAvatar player)
    {
        if (stateTimer < stateTimerMin || !player.isCrawling || Vector3.Distance(enemy.transform.position, player.transform.position) > 5f)
            return false;
        return Physics.RaycastNonAlloc(player.transform.position + Vector3.up * 0.1f, Vector3.up, new RaycastHit[4], 1.5f,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) > 0;
    }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var points = Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None)
            .Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance).ToList();
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }

    // Moves the enemy to a level point at least 10 m from every player.
    public static bool EnemySpawn(Enemy enemy)
    {
        var players = GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
        var points = Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None)
            .Where(p => players.All(pl => !pl || Vector3.Distance(pl.transform.position, p.transform.position) >= 10f)).ToList();
        if (points.Count == 0) return false;
        var at = points[Random.Range(0, points.Count)].transform.position;
        enemy.NavMeshAgent.Warp(at);
        if (enemy.Rigidbody) enemy.Rigidbody.transform.position = at;
        return true;
    }

    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime = -1f)
    {
        if (!spring.started)
        {
            spring.started = true;
            return spring.current = target;
        }
        float dt = deltaTime < 0f ? Time.deltaTime : deltaTime;
        // damping is never read in this stub. The rotation eases toward the target exponentially
        // at speed, so it never overshoots.
        return spring.current = Quaternion.Slerp(spring.current, target, 1f - (float)Math.Exp(-spring.speed * dt));
    }
}
