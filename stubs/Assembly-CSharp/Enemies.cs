// Stand-in for the game's own enemy classes (Assembly-CSharp.dll): the enemy director and
// its lists, enemy setups and prefab references, the level generator's enemy spawn, and the
// parts of an enemy: EnemyParent (spawn and despawn timers), Enemy, its health, navigation
// (straight lines on the ground plane), rigidbody, spawn, stun, roam and investigate states,
// and the explosion particle script. Plain behaviour, written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class RarityPreset : ScriptableObject { }
public class ExplosionPreset : ScriptableObject { }
public class GrabForce : ScriptableObject { public float amount; }

[System.Serializable]
public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab { get; set; }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int runsPlayed;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>(), enemyListCurrent = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int amount = 3, totalAmount, enemyListIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }

    // The level's enemies: every setup is a candidate, `amount` of them are drawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList = new List<EnemySetup>();
        enemyList.AddRange(enemiesDifficulty1);
        enemyList.AddRange(enemiesDifficulty2);
        enemyList.AddRange(enemiesDifficulty3);
        enemyListCurrent = new List<EnemySetup>();
        for (int i = 0; i < amount && enemyList.Count > 0; i++) enemyListCurrent.Add(enemyList[Random.Range(0, enemyList.Count)]);
        totalAmount = enemyListCurrent.Count;
        enemyListIndex = 0;
    }

    // The next enemy to place, in turn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemySetup GetEnemy()
    {
        if (enemyListCurrent.Count == 0) return null;
        return enemyListCurrent[enemyListIndex++ % enemyListCurrent.Count];
    }
}

public class LevelGenerator : MonoBehaviour
{
    // Places the setup's prefabs; the enemy spawns on its first frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (var r in enemySetup.spawnObjects)
        {
            var go = Instantiate(r.Prefab, position, Quaternion.identity);
            var parent = go.GetComponent<EnemyParent>();
            if (parent != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
        }
    }
}

public enum EnemyState { Spawn, Roaming, Investigate, Stunned, Despawn }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public bool Spawned;
    public float DespawnedTimer;
    float spawnedTimer, spawnedPause;

    public Enemy Enemy => GetComponentInChildren<Enemy>(true);

    void Update()
    {
        if (!Spawned)
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
            return;
        }
        if (spawnedPause > 0f) spawnedPause -= Time.deltaTime;
        else if ((spawnedTimer -= Time.deltaTime) <= 0f) Despawn();
    }

    void Spawn()
    {
        Spawned = true;
        spawnedTimer = Random.Range(120f, 300f);
        var e = Enemy;
        e.gameObject.SetActive(true);
        e.CurrentState = EnemyState.Spawn;
        if (e.Health != null) e.Health.healthCurrent = e.Health.health;
        e.StateSpawn?.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(60f, 240f);
        var e = Enemy;
        e.CurrentState = EnemyState.Despawn;
        e.gameObject.SetActive(false);
    }

    public void DespawnedTimerSet(float time, bool min)
    {
        DespawnedTimer = min ? Mathf.Min(DespawnedTimer, time) : time;
    }

    public void SpawnedTimerSet(float time) => spawnedTimer = time;
    public void SpawnedTimerPause(float time) => spawnedPause = time;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyHealth Health;
    public EnemyStateSpawn StateSpawn;
    public PhotonView PhotonView;
    public EnemyState CurrentState;
    public int VisionMask = Physics.DefaultRaycastLayers;
    public bool SightingStinger = true, EnemyNearMusic = true;

    void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Health = GetComponent<EnemyHealth>();
        StateSpawn = GetComponent<EnemyStateSpawn>();
        PhotonView = GetComponent<PhotonView>();
    }

    public bool IsStunned()
    {
        var s = GetComponent<EnemyStateStunned>();
        return s != null && s.stunTimer > 0f;
    }

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        NavMeshAgent?.ResetPath();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool spawnValuable;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();
    public List<Material> instancedMaterials = new List<Material>();

    void Awake() { healthCurrent = health; }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (healthCurrent <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        onDeath.Invoke();
        GetComponentInParent<EnemyParent>().Despawn();
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public GrabForce grabForceNeeded;
    public float grabTimeNeeded = 0.5f, grabTimeMax = 3f, grabStrengthTime;
    public bool hasShakeRelease = true, grabStun, grabOverride, stunFromFall, grabbed;

    void Awake()
    {
        enemy = GetComponentInParent<Enemy>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 2f;
    Vector3 destination;
    bool hasPath;
    float stopTimer, overrideTimer, overrideSpeed;

    public void SetDestination(Vector3 target) { destination = new Vector3(target.x, 0f, target.z); hasPath = true; }
    public void ResetPath() => hasPath = false;
    public bool HasPath() => hasPath;
    public void Stop(float time) { stopTimer = time; hasPath = false; }
    public void OverrideAgent(float speed, float acceleration, float time) { overrideSpeed = speed; overrideTimer = time; }
    public bool OnNavmesh(Vector3 position, float range, bool checkPit) => UnityEngine.AI.NavMesh.SamplePosition(position, out _, range, UnityEngine.AI.NavMesh.AllAreas);

    void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        if ((stopTimer -= dt) > 0f || !hasPath) return;
        var to = destination - transform.position;
        to.y = 0f;
        float step = (overrideTimer > 0f ? overrideSpeed : speed) * dt;
        if (to.magnitude <= step) { transform.position = destination; hasPath = false; return; }
        transform.position += to.normalized * step;
        transform.rotation = Quaternion.LookRotation(to);
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new UnityEvent(); }
public class EnemyStateInvestigate : MonoBehaviour { public bool OnlyEvent; }

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) => stunTimer = time;
    void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

// The vanilla enemies' wandering from level point to level point.
public class EnemyStateRoaming : MonoBehaviour
{
    void Update()
    {
        var e = GetComponent<Enemy>();
        var target = Vector3.zero;
        if (!e.NavMeshAgent.HasPath() && SemiFunc.EnemyRoamPoint(e, ref target)) e.NavMeshAgent.SetDestination(target);
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    public GameObject explosionPrefab;

    // Shows the explosion prefab at the spot, scaled by size.
    public GameObject Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticle = false, bool disableSound = false, float shakeMultiplier = 1f)
    {
        if (explosionPrefab == null) return null;
        var go = Instantiate(explosionPrefab, position, Quaternion.identity);
        go.transform.localScale = Vector3.one * size;
        return go;
    }
}
