// The host's part of the game and its loader, on the stand-ins: loads plug-ins as the
// BepInEx loader does, holds the game's assets (vanilla enemies, one of them with an
// explosion), builds a level (floor, wall, rooms, level points, players with voice and
// visuals, enemy director, level generator, item info line) and runs frames, printing
// what happens: the plug-in's log, RPCs, sounds, damage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GameHost
{
    public static class Host
    {
        public static Action<string> Print = Console.WriteLine;

        // As the loader does: each [BepInPlugin] class on its own GameObject (Awake runs), listed in the Chainloader.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            // Plug-ins are taken in the order GetTypes returns them, with no check of
            // BepInDependency, BepInProcess or incompatibility attributes; the BepInEx chainloader
            // uses those attributes to order and filter plug-ins before it creates them.
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)) && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                // Each plug-in gets its own GameObject named after its GUID here. The BepInEx 5
                // chainloader adds every plug-in as a component of one shared manager GameObject,
                // so code that looks at sibling components or at the plug-in's GameObject sees a
                // different layout here.
                var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(type);
                // A second class with the same GUID overwrites the earlier entry here, and both
                // instances stay alive. The chainloader loads only one plug-in per GUID.
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
                loaded.Add(plugin);
            }
            return loaded;
        }

        // A setting of a loaded plug-in, as a configuration manager sets it.
        public static void Set(string guid, string key, object value) =>
            Chainloader.PluginInfos[guid].Instance.Config.First(e => e.Key.Key == key).Value.BoxedValue = value;

        static readonly Dictionary<AudioSource, bool> playing = new Dictionary<AudioSource, bool>();
        static readonly Dictionary<object, int> health = new Dictionary<object, int>();

        // Runs frames for the given time; prints sounds that start and health that changes.
        public static void Frames(float seconds, float step = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step)
            {
                Time.Advance(step);
                foreach (var p in SemiFunc.PlayerGetList())
                    if (p.voiceChat.isTalking && !p.voiceChat.audioSource.isPlaying) p.voiceChat.isTalking = false;
                foreach (var a in Resources.FindObjectsOfTypeAll<AudioSource>())
                {
                    bool now = a.isPlaying && a.gameObject.activeInHierarchy;
                    if (now && !(playing.TryGetValue(a, out bool was) && was))
                        Print($"[{Time.time,6:0.0}] sound: {a.name} plays \"{a.clip.name}\" ({a.clip.length:0.0} s, volume {a.volume:0.00})");
                    playing[a] = now;
                }
                foreach (var p in SemiFunc.PlayerGetList()) Watch(p, p.playerName, p.playerHealth.health);
                foreach (var e in Resources.FindObjectsOfTypeAll<EnemyHealth>().Where(e => e.gameObject.activeInHierarchy))
                    Watch(e, e.GetComponentInParent<EnemyParent>().name, e.healthCurrent);
            }
        }

        // The player speaks into voice chat: a voice-like tone for the given time.
        public static void Talk(PlayerAvatar p, float seconds)
        {
            int rate = AudioSettings.outputSampleRate, n = (int)(seconds * rate);
            var samples = new float[n];
            for (int i = 0; i < n; i++)
                samples[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * 170f * i / rate) * (0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 3f * i / rate));
            var clip = AudioClip.Create(p.playerName + " voice", n, 1, rate, false);
            clip.SetData(samples, 0);
            p.voiceChat.audioSource.clip = clip;
            p.voiceChat.audioSource.Play();
            p.voiceChat.isTalking = true;
            Print($"[{Time.time,6:0.0}] host: {p.playerName} talks for {seconds:0.0} s");
        }

        static void Watch(object who, string name, int now)
        {
            if (health.TryGetValue(who, out int was) && was != now) Print($"[{Time.time,6:0.0}] health: {name} {was} -> {now}");
            health[who] = now;
        }

        // Every RPC sent, printed (the stand-in network only calls them here).
        public static void WatchRpcs()
        {
            var h = new Harmony("host.rpcs");
            h.Patch(AccessTools.Method(typeof(PhotonView), nameof(PhotonView.RPC)), prefix: new HarmonyMethod(typeof(Host), nameof(Rpc)));
        }
        static void Rpc(PhotonView __instance, string methodName, RpcTarget target, object[] parameters)
        {
            var state = __instance.GetComponents<MonoBehaviour>().Select(m => m.GetType().GetField("zustand")).FirstOrDefault(f => f != null);
            Print(methodName == "ZustandRPC" && state != null
                ? $"[{Time.time,6:0.0}] state -> {Enum.ToObject(state.FieldType, parameters[0])}"
                : $"[{Time.time,6:0.0}] RPC {methodName}({string.Join(", ", parameters)}) -> {target}");
        }
    }

    // On the explosion effect: reports where it shows.
    public class Effect : MonoBehaviour
    {
        void Start() => Host.Print($"[{Time.time,6:0.0}] effect: explosion at {transform.position}, size {transform.localScale.x:0.0}");
    }

    // The game's assets: vanilla enemies (the third carries an explosion) and the explosion effect.
    public static class Assets
    {
        static GameObject holder;
        public static EnemySetup Runner, Robe, Banger;
        public static GameObject Explosion;

        static Assets()
        {
            holder = new GameObject("Assets");
            holder.SetActive(false);
            Explosion = new GameObject("Explosion Effect");
            Explosion.transform.SetParent(holder.transform, false);
            Explosion.AddComponent<Effect>();
            Runner = Enemy("Runner", EnemyParent.Difficulty.Difficulty1, false);
            Robe = Enemy("Robe", EnemyParent.Difficulty.Difficulty2, false);
            Banger = Enemy("Banger", EnemyParent.Difficulty.Difficulty2, true);
        }

        static EnemySetup Enemy(string name, EnemyParent.Difficulty difficulty, bool explosion)
        {
            var root = new GameObject("Enemy - " + name);
            root.transform.SetParent(holder.transform, false);
            var parent = root.AddComponent<EnemyParent>();
            parent.enemyName = name;
            parent.difficulty = difficulty;
            var e = Child(root.transform, "Enemy", Vector3.zero).gameObject;
            e.AddComponent<Enemy>();
            e.AddComponent<PhotonView>();
            e.AddComponent<EnemyNavMeshAgent>();
            e.AddComponent<EnemyHealth>();
            e.AddComponent<EnemyStateSpawn>();
            e.AddComponent<EnemyStateStunned>();
            e.AddComponent<EnemyStateInvestigate>();
            e.AddComponent<EnemyStateRoaming>();
            var body = Child(e.transform, "Rigidbody", Vector3.up).gameObject;
            body.AddComponent<Rigidbody>().mass = 3f;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 2f;
            body.AddComponent<EnemyRigidbody>().grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
            body.AddComponent<PhysGrabObject>();
            Child(body.transform, "Mesh", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
            var pumpkin = Child(body.transform, "Pumpkin Hat", Vector3.up).gameObject;
            pumpkin.SetActive(false);
            e.AddComponent<GameEventObjectSwap>().eventSwaps.Add(new GameEventObjectSwap.EventSwap { objectsToActivate = { pumpkin } });
            Child(e.transform, "Sound", Vector3.up).gameObject.AddComponent<AudioSource>();
            if (explosion)
            {
                var x = Child(e.transform, "Explosion", Vector3.up).gameObject.AddComponent<ParticleScriptExplosion>();
                x.explosionPreset = ScriptableObject.CreateInstance<ExplosionPreset>();
                x.explosionPrefab = Explosion;
            }
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = root.name;
            setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
            setup.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/" + root.name, Prefab = root });
            return setup;
        }

        internal static Transform Child(Transform parent, string name, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = position;
            return t;
        }
    }

    public class Level
    {
        public readonly GameObject Root = new GameObject("Level");
        public readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
        public readonly EnemyDirector Director;
        public readonly LevelGenerator Generator;
        public readonly ItemInfoUI ItemInfo;
        public readonly List<LevelPoint> Points = new List<LevelPoint>();

        // A 40 x 40 m level: a west room and an east room, whose south part is walled off but for a gap
        // at x = 24, 16 < z < 24; level points every 8 m.
        public Level(params EnemySetup[] vanilla)
        {
            Root.SetActive(false);
            Box("Floor", new Vector3(20f, -0.5f, 20f), new Vector3(60f, 1f, 60f), false);
            Box("Wall", new Vector3(24f, 1.5f, 8f), new Vector3(0.5f, 3f, 16f), false);
            Box("Wall", new Vector3(32f, 1.5f, 24f), new Vector3(16f, 3f, 0.5f), false);
            var west = Box("Room West", new Vector3(12f, 1.5f, 20f), new Vector3(24f, 3f, 40f), true).gameObject.AddComponent<RoomVolume>();
            var east = Box("Room East", new Vector3(32f, 1.5f, 20f), new Vector3(16f, 3f, 40f), true).gameObject.AddComponent<RoomVolume>();
            for (int x = 4; x < 40; x += 8)
                for (int z = 4; z < 40; z += 8)
                {
                    var lp = Assets.Child(Root.transform, $"Level Point {x},{z}", new Vector3(x, 0f, z)).gameObject.AddComponent<LevelPoint>();
                    lp.Room = x < 24 ? west : east;
                    lp.inStartRoom = x == 4 && z == 4;
                    Points.Add(lp);
                }
            var game = Assets.Child(Root.transform, "Game", Vector3.zero).gameObject;
            Director = game.AddComponent<EnemyDirector>();
            Generator = game.AddComponent<LevelGenerator>();
            ItemInfo = game.AddComponent<ItemInfoUI>();
            foreach (var s in vanilla)
            {
                var d = s.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty;
                (d == EnemyParent.Difficulty.Difficulty1 ? Director.enemiesDifficulty1 : d == EnemyParent.Difficulty.Difficulty2 ? Director.enemiesDifficulty2 : Director.enemiesDifficulty3).Add(s);
            }
        }

        Collider Box(string name, Vector3 center, Vector3 size, bool trigger)
        {
            var box = Assets.Child(Root.transform, name, center).gameObject.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // The scene starts: Awake runs (the enemy director's included).
        public Level Start()
        {
            Root.SetActive(true);
            return this;
        }

        public PlayerAvatar Player(string name, Vector3 position, bool local = false)
        {
            var root = Assets.Child(Root.transform, "Player " + name, position).gameObject;
            root.SetActive(false);
            var p = root.AddComponent<PlayerAvatar>();
            p.playerName = name;
            p.isLocal = local;
            root.AddComponent<PhotonView>();
            root.AddComponent<PlayerHealth>();
            root.AddComponent<RoomVolumeCheck>();
            root.AddComponent<Rigidbody>().isKinematic = true;
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.radius = 0.3f;
            capsule.height = 1.8f;
            var vision = Assets.Child(root.transform, "Vision", Vector3.up * 1.5f);
            vision.gameObject.AddComponent<PlayerVisionTarget>().VisionTransform = vision;
            var voice = Assets.Child(root.transform, "Voice", Vector3.up * 1.6f).gameObject;
            voice.AddComponent<PlayerVoiceChat>().audioSource = voice.AddComponent<AudioSource>();
            Assets.Child(root.transform, "Tumble", Vector3.zero).gameObject.AddComponent<PlayerTumble>().playerAvatar = p;
            Visuals(root.transform, Players.Count);
            if (local) root.AddComponent<PhysGrabber>();
            root.SetActive(true);
            Players.Add(p);
            return p;
        }

        // The player model: lean, tilt and leg twist, body top, head with jaw and eyes, arms, health bar.
        static void Visuals(Transform player, int colour)
        {
            var v = Assets.Child(player, "Visuals", Vector3.zero);
            var vis = v.gameObject.AddComponent<PlayerAvatarVisuals>();
            var anim = v.gameObject.AddComponent<Animator>();
            anim.parameters = new[] { "Moving", "Crouching", "Crawling", "Jumping", "Falling", "Sprinting", "Grabbing", "Turning", "Tumbling", "TumblingMove", "Sliding" }
                .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool })
                .Concat(new[] { "JumpingImpulse", "SprintingImpulse" }.Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Trigger })).ToArray();
            var skin = Skin(new Color(0.2f + 0.2f * colour, 0.5f, 0.8f - 0.2f * colour));
            vis.leanTransform = Assets.Child(v, "Lean", Vector3.zero);
            vis.tiltTransform = Assets.Child(vis.leanTransform, "Tilt", Vector3.zero);
            vis.legTwistTransform = Assets.Child(vis.tiltTransform, "Leg Twist", Vector3.zero);
            Mesh(Assets.Child(vis.legTwistTransform, "Legs", Vector3.up * 0.4f), skin);
            vis.bodyTopUpTransform = Assets.Child(vis.tiltTransform, "Body Top", Vector3.up * 0.8f);
            vis.bodyTopSideTransform = Assets.Child(vis.bodyTopUpTransform, "Body Top Side", Vector3.zero);
            Mesh(Assets.Child(vis.bodyTopSideTransform, "Body Mesh", Vector3.up * 0.3f), skin);
            vis.headUpTransform = Assets.Child(vis.bodyTopSideTransform, "Head Up", Vector3.up * 0.7f);
            vis.headSideTransform = Assets.Child(vis.headUpTransform, "Head Side", Vector3.zero);
            vis.headLookAtTransform = Assets.Child(vis.headSideTransform, "Head Look", Vector3.zero);
            Mesh(Assets.Child(vis.headLookAtTransform, "Head Mesh", Vector3.zero), skin);
            var jaw = Assets.Child(vis.headLookAtTransform, "Jaw", new Vector3(0f, -0.1f, 0.1f));
            vis.playerAvatarTalkAnimation = v.gameObject.AddComponent<PlayerAvatarTalkAnimation>();
            vis.playerAvatarTalkAnimation.objectToRotate = jaw.gameObject;
            vis.playerEyes = v.gameObject.AddComponent<PlayerEyes>();
            var eye = new Material(Shader.Find("Standard")) { name = "Eye" };
            eye.SetColor("_EmissionColor", Color.white);
            vis.playerEyes.eyeLeft = Mesh(Assets.Child(vis.headLookAtTransform, "Eye L", new Vector3(-0.1f, 0.05f, 0.15f)), eye);
            vis.playerEyes.eyeRight = Mesh(Assets.Child(vis.headLookAtTransform, "Eye R", new Vector3(0.1f, 0.05f, 0.15f)), eye);
            vis.playerAvatarRightArm = v.gameObject.AddComponent<PlayerAvatarRightArm>();
            vis.playerAvatarRightArm.rightArmTransform = Assets.Child(vis.bodyTopSideTransform, "Arm R", new Vector3(0.3f, 0.5f, 0f));
            vis.playerAvatarRightArm.basePose = new Vector3(0f, 0f, -10f);
            vis.playerAvatarRightArm.grabberPose = new Vector3(-70f, 0f, 0f);
            vis.playerAvatarRightArm.poseSpeed = 4f;
            Mesh(Assets.Child(vis.playerAvatarRightArm.rightArmTransform, "Hand R", Vector3.down * 0.4f), skin);
            var left = v.gameObject.AddComponent<PlayerAvatarLeftArm>();
            left.leftArmTransform = Assets.Child(vis.bodyTopSideTransform, "Arm L", new Vector3(-0.3f, 0.5f, 0f));
            left.basePose = new Vector3(0f, 0f, 10f);
            left.poseSpring = new SpringQuaternion();
            vis.playerCosmetics = v.gameObject.AddComponent<PlayerCosmetics>();
            var bar = new Material(Shader.Find("Standard")) { name = "Health" };
            bar.SetFloat("_OffsetX", 0f);
            bar.SetColor("_AlbedoColor", Color.white);
            Mesh(Assets.Child(vis.bodyTopSideTransform, "mesh_health", new Vector3(0f, 0.3f, 0.2f)), bar);
            vis.bodySpring = new SpringQuaternion { speed = 15f };
            vis.leanSpring = new SpringQuaternion();
            vis.tiltSpring = new SpringQuaternion();
            vis.legTwistSpring = new SpringQuaternion();
            vis.lookSideSpring = new SpringQuaternion();
            vis.lookUpSpring = new SpringFloat();
        }

        static Material Skin(Color c)
        {
            var m = new Material(Shader.Find("Standard")) { name = "Player Body" };
            m.SetColor("_AlbedoColor", c);
            m.SetColor("_ColorOverlay", Color.black);
            m.SetFloat("_ColorOverlayAmount", 0f);
            return m;
        }

        static Transform Mesh(Transform t, Material m)
        {
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = m;
            return t;
        }

        // The game's level start: the director picks the enemies, the generator places them.
        public void SpawnEnemies()
        {
            Director.AmountSetup();
            for (int i = 0; i < Director.totalAmount; i++)
            {
                var setup = Director.GetEnemy();
                if (setup != null) Generator.EnemySpawn(setup, Points[(i * 7 + 12) % Points.Count].transform.position);
            }
        }

        public EnemyParent Spawn(EnemySetup setup, Vector3 position)
        {
            Generator.EnemySpawn(setup, position);
            return Director.enemiesSpawned.Last();
        }

        // Leaves the level: the scene and the enemies in it go.
        public void Unload()
        {
            foreach (var e in Director.enemiesSpawned) if (e) UnityEngine.Object.Destroy(e.gameObject);
            UnityEngine.Object.Destroy(Root);
            Time.Advance(0.02f);
        }
    }
}
