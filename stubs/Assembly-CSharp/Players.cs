// Stand-in for the game's own player and level classes (Assembly-CSharp.dll): SemiFunc's
// helpers (players, level points, enemy spawn and roam points, springs), the player avatar
// with health, voice chat, tumble and visuals (arms, eyes, talk animation, cosmetics), grab
// objects and the grabber, the item info line, level points and rooms. Plain behaviour,
// written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum CosmeticType { HEAD, FACE, EMOTE, UNIQUE, RIGHT_ARM, LEFT_ARM, BOTTOM }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.All.ToList();
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);

    // Puts a spawning enemy on the level point furthest from the players.
    public static bool EnemySpawn(Enemy enemy)
    {
        var point = LevelPointGetFurthestFromPlayer(enemy.transform.position, 0f);
        if (point == null) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    public static bool EnemyRoamPoint(Enemy enemy, ref Vector3 position)
    {
        var points = LevelPointGetWithinDistance(enemy.transform.position, 3f, 20f);
        if (points.Count == 0) return false;
        position = points[Random.Range(0, points.Count)].transform.position;
        return true;
    }

    public static List<LevelPoint> LevelPointsGetAll() =>
        Resources.FindObjectsOfTypeAll<LevelPoint>().Where(p => p.gameObject.activeInHierarchy).ToList();

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance) =>
        LevelPointsGetAll().Where(p =>
        {
            float d = Vector3.Distance(p.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        }).ToList();

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        var players = PlayerAvatar.All.Where(p => !p.isDisabled).ToList();
        return LevelPointsGetAll()
            .Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => players.Count == 0 ? 0f : players.Min(a => Vector3.Distance(a.transform.position, p.transform.position)))
            .FirstOrDefault();
    }

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask, PhysGrabObject ignore) =>
        Resources.FindObjectsOfTypeAll<PhysGrabObject>()
            .Where(o => o != ignore && o.gameObject.activeInHierarchy && Vector3.Distance(o.transform.position, position) <= range).ToList();

    // A damped spring from the last value towards the target.
    public static Quaternion SpringQuaternionGet(SpringQuaternion s, Quaternion target, float deltaTime)
    {
        if (!s.setup) { s.setup = true; s.last = target; s.velocity = Vector3.zero; }
        int steps = Mathf.Max(1, (int)(deltaTime * s.speed * 4f) + 1);
        float dt = deltaTime / steps;
        for (int i = 0; i < steps; i++)
        {
            var d = target * Quaternion.Inverse(s.last);
            if (d.w < 0f) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
            var offset = new Vector3(d.x, d.y, d.z) * 2f * Mathf.Rad2Deg;
            s.velocity += (offset * s.speed * s.speed - s.velocity * 2f * s.damping * s.speed) * dt;
            float angle = s.velocity.magnitude * dt;
            if (angle > 1e-5f) s.last = Quaternion.AngleAxis(angle, s.velocity) * s.last;
        }
        return s.last;
    }

    public static float SpringFloatGet(SpringFloat s, float target, float deltaTime)
    {
        if (!s.setup) { s.setup = true; s.last = target; s.velocity = 0f; }
        int steps = Mathf.Max(1, (int)(deltaTime * s.speed * 4f) + 1);
        float dt = deltaTime / steps;
        for (int i = 0; i < steps; i++)
        {
            s.velocity += ((target - s.last) * s.speed * s.speed - s.velocity * 2f * s.damping * s.speed) * dt;
            s.last += s.velocity * dt;
        }
        return s.last;
    }

    // The direction turned towards forward until it lies within maxAngle of it.
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle)
    {
        float angle = Vector3.Angle(forward, direction);
        if (angle <= maxAngle) return direction;
        return Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(forward, direction), maxAngle / angle) * forward.normalized * direction.magnitude;
    }
}

[System.Serializable]
public class SpringQuaternion
{
    public float speed = 10f, damping = 0.5f;
    internal bool setup;
    internal Quaternion last;
    internal Vector3 velocity;
}

[System.Serializable]
public class SpringFloat
{
    public float speed = 10f, damping = 0.5f;
    internal bool setup;
    internal float last, velocity;
}

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();
    public string playerName;
    public bool isDisabled, isLocal, isCrawling, isCrouching, isGrounded = true, isSprinting, isMoving, isTumbling, isSliding;
    public Vector3 rbVelocityRaw;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerTumble tumble;
    public PlayerAvatarVisuals playerAvatarVisuals;

    void Awake()
    {
        All.Add(this);
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        voiceChat = GetComponentInChildren<PlayerVoiceChat>(true);
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
        tumble = GetComponentInChildren<PlayerTumble>(true);
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
    }

    void OnDestroy() => All.Remove(this);
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public Gradient healthMaterialColor = new Gradient();

    // At zero the player dies and its avatar is disabled.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHelmet = false)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().isDisabled = true;
    }

    // Damage to another client's player; one process here, so applied at once.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHelmet = false) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByHelmet);
}

public class PlayerVoiceChat : MonoBehaviour
{
    public bool isTalking;
    public AudioSource audioSource;
}

public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public void TumbleRequest(bool isTumbling, bool playerInput) => playerAvatar.isTumbling = isTumbling;
    public void TumbleForce(Vector3 force)
    {
        var rb = playerAvatar.GetComponent<Rigidbody>();
        if (rb != null) rb.velocity += force;
    }
}

public class RoomVolume : MonoBehaviour { }

// The rooms whose volume holds the player.
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    void Update()
    {
        CurrentRooms = Resources.FindObjectsOfTypeAll<RoomVolume>().Where(r =>
        {
            var c = r.GetComponent<Collider>();
            return c != null && r.gameObject.activeInHierarchy && Vector3.Distance(c.ClosestPoint(transform.position), transform.position) < 0.01f;
        }).ToList();
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck, inStartRoom;
    public RoomVolume Room;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform leanTransform, tiltTransform, legTwistTransform, headLookAtTransform, headUpTransform, bodyTopUpTransform, headSideTransform, bodyTopSideTransform;
    public SpringQuaternion bodySpring, leanSpring, tiltSpring, legTwistSpring, lookSideSpring;
    public SpringFloat lookUpSpring;
    public PlayerAvatarTalkAnimation playerAvatarTalkAnimation;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public PlayerEyes playerEyes;
    public PlayerCosmetics playerCosmetics;
}

public class PlayerAvatarTalkAnimation : MonoBehaviour { public GameObject objectToRotate; }

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Vector3 basePose, grabberPose;
    public float poseSpeed;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose;
    public SpringQuaternion poseSpring;
}

public class PlayerEyes : MonoBehaviour { public Transform eyeLeft, eyeRight, pupilLeft, pupilRight; }

public class PlayerCosmetics : MonoBehaviour
{
    [System.Serializable]
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public bool resetTransform;
        public List<Transform> baseMeshes = new List<Transform>(), baseMeshParents = new List<Transform>();
    }
    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
}

public class CosmeticAsset : ScriptableObject
{
    public enum Status { APPROVED, HIDDEN }
    public string assetName;
    public SemiFunc.CosmeticType type;
    public PrefabRef prefab;
    public Status status;
}

public class CosmeticTypeAsset : ScriptableObject { public bool meshSwitch; }
public class PlayerColor : ScriptableObject { public Color color; }

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<CosmeticTypeAsset> cosmeticTypeAssets = new List<CosmeticTypeAsset>();
    public List<PlayerColor> colors = new List<PlayerColor>();
    void Awake() { instance = this; }
}

public class Cosmetic : MonoBehaviour
{
    public CosmeticAsset cosmeticAsset;
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = new List<Transform>();
}

public class PlayerMaterial : MonoBehaviour
{
    public enum TintType { NONE, BASIC }
    public Cosmetic cosmetic;
    public SemiFunc.CosmeticType cosmeticType;
    public Material material;
    public TintType tintType = TintType.BASIC;
    public bool tintFresnel;

    public void Setup()
    {
        var r = GetComponent<Renderer>();
        if (r != null) material = r.sharedMaterial;
    }

    // Tints the material with the player colour at colorIndex.
    public void ColorSet(int albedoProperty, int fresnelProperty, int emissionProperty, int colorIndex)
    {
        var color = MetaManager.instance.colors[colorIndex].color;
        if (tintType != TintType.NONE) material.SetColor(albedoProperty, color);
        if (tintFresnel) material.SetColor(fresnelProperty, color);
    }
}

public class SemiIconMaker : MonoBehaviour { }

public class GameEventObjectSwap : MonoBehaviour
{
    [System.Serializable]
    public class EventSwap
    {
        public List<GameObject> objectsToActivate = new List<GameObject>(), objectsToDeactivate = new List<GameObject>();
    }
    public List<EventSwap> eventSwaps = new List<EventSwap>();
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PhysGrabObject grabbedPhysGrabObject, currentlyLookingAtPhysGrabObject;
    float greenUntil;
    void Awake() { instance = this; }
    public void OverrideColorToGreen(float time) => greenUntil = Time.time + time;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool isEnemy, isPlayer, isValuable, grabbed;
    public EnemyRigidbody enemyRigidbody;
    public Rigidbody rb;
    public float massOriginal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        enemyRigidbody = GetComponent<EnemyRigidbody>();
        isEnemy = enemyRigidbody != null;
    }
}

public class PhysGrabCart : MonoBehaviour { }

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string text = "";
    public bool enemyText;
    void Awake() { instance = this; }

    // Shows the line about the held or looked-at object; enemy lines are hints.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(string message, bool enemy = false)
    {
        text = message;
        enemyText = enemy;
    }
}
