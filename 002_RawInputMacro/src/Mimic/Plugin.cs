/*
 * Plugin entry point: when loaded it binds every configuration entry into static fields, which
 * MimicController reads at runtime for timing, distances, damage and feature switches, and then
 * applies all Harmony patches in the assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace Mimic
{
    /// <summary>
    /// The dependency attribute makes BepInEx load REPOLib before this plugin.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(REPOLib.MyPluginInfo.PLUGIN_GUID)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID when patching.
        /// </summary>
        public const string PluginGuid = "pridalix.mimic";
        public const string PluginName = "Mimic";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set in Awake; MimicController's debug and warning output goes through it.
        /// </summary>
        public static ManualLogSource Log=null!;
        /// <summary>
        /// Every entry stays null until Awake binds it, so reading one earlier throws.
        /// </summary>
        public static ConfigEntry<bool> DebugLog=null!;
        public static ConfigEntry<float> SpawnChanceMultiplayer=null!, SpawnChanceSingle=null!;
        public static ConfigEntry<float> DiscoverDelay=null!, CheckInterval=null!;
        public static ConfigEntry<float> ListenTime=null!, ListenTimeRepeat=null!, MorphTime=null!, PretendTime=null!, FuseTime=null!;
        public static ConfigEntry<float> ExplodeChance=null!, ExplosionRadius=null!, ExplosionSize=null!;
        public static ConfigEntry<int> ExplosionDamage=null!, ExplosionEnemyDamage=null!;
        public static ConfigEntry<bool> SameSignalAsPlayer=null!;
        public static ConfigEntry<float> SignalRange=null!, SignalStrengthPercent=null!;
        public static ConfigEntry<float> PretendSpeed=null!, WatchDistance=null!, WatchMaxDistance=null!;
        public static ConfigEntry<bool> AvoidOriginal=null!;
        public static ConfigEntry<float> EscapeDistance=null!, GiveUpTime=null!, AttackRange=null!, AttackSpeed=null!, AttackCooldown=null!;
        public static ConfigEntry<int> KnifeDamage=null!;
        public static ConfigEntry<float> DeadCopyTime=null!;
        public static ConfigEntry<bool> CopyDeadPlayers=null!;
        public static ConfigEntry<float> VoiceChance=null!, VoiceVolume=null!, VoiceMinPause=null!, VoiceMaxPause=null!;
        public static ConfigEntry<bool> MatchPlayerSpeed=null!, DistortSpeech=null!;
        public static ConfigEntry<bool> FakeCharacter=null!;
        public static ConfigEntry<int> FakeCharacterMaxPlayers=null!;
        public static ConfigEntry<bool> Tells=null!, LureCalls=null!;
        public static ConfigEntry<bool> TongueAttack=null!;
        public static ConfigEntry<bool> AlphaFade=null!;
        public static ConfigEntry<bool> FreezeRigidbodies=null!;
        public static ConfigEntry<float> TongueRange=null!, TongueTime=null!;
        public static ConfigEntry<bool> Fuse=null!, FuseFlash=null!, FuseSound=null!;
        public static ConfigEntry<float> FuseSoundVolume=null!, ExplosionVolume=null!, ActionsPerMinute=null!, WaitTime=null!, WaitDistance=null!;
        public static ConfigEntry<bool> ShowNameTag=null!, MapMarker=null!;
        public static ConfigEntry<bool> FakeEnemyHealth=null!, DisableEyes=null!;
        public static ConfigEntry<bool> DashImmediately=null!;
        public static ConfigEntry<bool> HelpCarry=null!;
        public static ConfigEntry<bool> ChainExplosion=null!;
        public static ConfigEntry<float> ChainChance=null!, ChainDelay=null!;
        public static ConfigEntry<bool> HideFromMonsters=null!;
        public static ConfigEntry<bool> DeadBodyAppears=null!;
        public static ConfigEntry<float> DeadBodyMaterial=null!;
        public static ConfigEntry<bool> HitFlash=null!;
        public static ConfigEntry<bool> CrawlTrail=null!;
        public static ConfigEntry<float> MonsterHideDistance=null!;

        /// <summary>
        /// Static handle to the loaded plugin, set first thing in Awake.
        /// </summary>
        internal static Plugin Instance = null!;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Gates all of MimicController's Log output; warnings are always written.
            DebugLog = Config.Bind("Debug","DebugLog",true,"Viel in die Konsole schreiben (Mimic).");
            // The same key is reused in two sections; BepInEx identifies entries by section and
            // key together, so these stay separate.
            SpawnChanceMultiplayer = Config.Bind("Spawning (Mehrspieler)","SpawnChance",0.5f,"Wahrscheinlichkeit pro Spawn-Versuch im Mehrspieler (wie wahrscheinl. ist es, dass es UNTER den Gegnern überhaupt einen Mimic gibt).");
            SpawnChanceSingle = Config.Bind("Spawning (Einzelspieler)","SpawnChance",0.7f,"Wahrscheinlichkeit im Einzelspieler.");
            DiscoverDelay = Config.Bind("Spawning","DiscoverDelay",25f,"Alte-REPOLib-Eintrag: erste Chance erst nach dieser Zeit im neuen Level.");
            CheckInterval = Config.Bind("Spawning","CheckInterval",0.25f,"“Kurz nach dem Start!”: so oft versuchen, einen zu sein, in den ersten Sekunden des Levels. REPOLibs eingebaute Entscheidung dauert mindestens 60 Sekunden – das ist die, die zählt.");
            // ZLauschen uses the first value for a new voice and min(first, repeat) for a known
            // one or in singleplayer.
            ListenTime = Config.Bind("Verhalten","ListenTime",15f,"Erstes Anhören.");
            ListenTimeRepeat = Config.Bind("Verhalten","ListenTimeRepeat",3f,"Jede weitere Runde nach demselben Spieler.");
            // MimicController enforces at least 0.5 s and sends this duration with the morph RPC.
            MorphTime = Config.Bind("Verhalten","MorphTime",300f,"Nach so vielen Sekunden ist es egal, ob der Spieler noch in der Nähe ist: er verwandelt sich und greift an. 300 s = Weg ist weg. (Vorher 0,8 s – zu Recht unbemerkt von allen.)");
            // Default disguise length for a living copy; the countdown pauses while the companion
            // is out of sight.
            PretendTime = Config.Bind("Verhalten","PretendTime",450f,"Wenie lange er spätestens weitermacht. Wenn in dieser Zeit kein „Spieler“ mehr da ist, zieht er sich zurück.");
            // ZZuenden uses at least 0.3 s; a chain reaction delay replaces it.
            FuseTime = Config.Bind("Verhalten","FuseTime",1.5f,"Kurze Ankündigung vor der Explosion (rot glühen).");
            // Clamped to 0..1 and rolled once per appearance.
            ExplodeChance = Config.Bind("Sprengling","ExplosionChance",0.5f,"Wahrscheinlichkeit, dass ein Mimic diesmal ein Sprengling ist.");
            // At least 0.5 m is used. Player damage falls to 35% and enemy damage to 40% at the
            // edge.
            ExplosionRadius = Config.Bind("Sprengling","ExplosionRadius",5f,"Radius, in dem Spieler Schaden bekommen.");
            // Full damage at the blast centre, rounded after falloff.
            ExplosionDamage = Config.Bind("Sprengling","ExplosionDamage",500,"Maximaler Schaden an Spielern.");
            // Scaled by the 1 → 0.4 falloff from each enemy's closest collider point.
            ExplosionEnemyDamage = Config.Bind("Sprengling","ExplosionEnemyDamage",45,"Schaden an anderen Gegnern im Umkreis.");
            // Also sizes the rigidbody push: 6 × this value, clamped to 2–12.
            ExplosionSize = Config.Bind("Sprengling","ExplosionSize",2.0f,"Größe des Explosionseffekts.");
            SameSignalAsPlayer = Config.Bind("Sprengling","SameSignalAsPlayer",false,"Senden und hören mit der Stärke, die im Spiel DEINEM Signal zugewiesen ist – wie jede andere Person.");
            SignalRange = Config.Bind("Sprengling","SignalRange",50f,"Praktische Gleichstellung: genauso weit wie der Spieler sie hören würde.");
            SignalStrengthPercent = Config.Bind("Sprengling","SignalStrengthPercent",100f,"Eigene Signalstärke (%) im Mimic-Modus.");
            // Used for walking unless MatchPlayerSpeed takes the model's walking speed; running
            // uses at least 1.6 times it.
            PretendSpeed = Config.Bind("Verhalten","PretendSpeed",3f,"Gehtempo beim Hinterherfolgen.");
            // Lower bound of the follow hysteresis; watching stops within it and the stand point
            // is 0.8 times it from the player.
            WatchDistance = Config.Bind("Verhalten","WatchDistance",7f,"Bleibt so weit hinter seinem Spieler. Sichtbarkeit kommt zusätzlich.");
            // Upper bound: following starts beyond it, and running beyond it plus 5 m.
            WatchMaxDistance = Config.Bind("Verhalten","WatchMaxDistance",15f,"Folgt er dem Spieler unbewusst weiter, als er zurückblickt, dreht er sich um, weil es ihm zu seltsam wird.");
            // Only affects copies of a living real player while another living player exists.
            AvoidOriginal = Config.Bind("Verhalten","AvoidOriginal",true,"Nicht im Nacken des echten Spielers stehenbleiben; bei nahem Original weicht er seitlich aus (eigene Sicht dabei mitzählen).");
            // Compared with the nearest living player's distance during the attack.
            EscapeDistance = Config.Bind("Angriff","EscapeDistance",17f,"Entkommt der Spieler weiter weg, gibt der Mimic auf.");
            GiveUpTime = Config.Bind("Angriff","GiveUpTime",25f,"Sieht er ihn so lange nicht mehr, gibt er auf.");
            // Stab reach, measured horizontally; crouching or crawling targets add 1 m.
            AttackRange = Config.Bind("Angriff","AttackRange",2.5f,"Angriffsabstand.");
            AttackSpeed = Config.Bind("Angriff","AttackSpeed",5f,"Angriffstempo.");
            AttackCooldown = Config.Bind("Angriff","AttackCooldown",2.6f,"Pause zwischen Stichen.");
            // Applied once per stab on the host.
            KnifeDamage = Config.Bind("Angriff","KnifeDamage",80,"Schaden pro Stich.");
            // Disguise length used instead of PretendTime when the copied player is dead.
            DeadCopyTime = Config.Bind("Verhalten","DeadCopyTime",900f,"Harter Höchstwert (aufgeräumt). Kopie endet VORHER, sobald die Leiche weg ist. Sollte 15 Min übersteigen.");
            // Enables the 70% chance of copying a dead player and starts voice recorders for
            // non-local players on spawn.
            CopyDeadPlayers = Config.Bind("Verhalten","CopyDeadPlayers",false,"(zunächst aus) Sobald ein Spieler tot ist, sind einige Mimics massenhaft er. Selten nehmen sie auch den Platz eines Toten mit ein.");
            VoiceChance = Config.Bind("Stimme","VoiceChance",0.003f,"Wie oft die Stimme des Original-Spielers zu hören ist.");
            // Clamped to 0..1 for the mimic's voice source.
            VoiceVolume = Config.Bind("Stimme","VoiceVolume",0.3f,"Lautstärke.");
            // The random pause between idle lines is drawn between the min and max values.
            VoiceMinPause = Config.Bind("Stimme","VoiceMinPause",10f,"Stille mindestens so lange zwischen nebenbei gesagten Sätzen.");
            VoiceMaxPause = Config.Bind("Stimme","VoiceMaxPause",38f,"Stille höchstens so lange.");
            MatchPlayerSpeed = Config.Bind("Verhalten","MatchPlayerSpeed",false,"(zunächst aus) Gleiches Tempo wie der Spieler beim Folgen; Angriff bleibt schneller.");
            DistortSpeech = Config.Bind("Stimme","DistortSpeech",true,"Stimme leicht verzerren (höher oder tiefer) und leiser als das Original.");
            // Combined with FakeCharacterMaxPlayers when a player is chosen in Spawn.
            FakeCharacter = Config.Bind("Mehrspielervariation","FakeCharacter",true,"(zunächst aus) Einmal im Level taucht stattdessen ein „fremder Spieler“ auf: der Mimic bekommt einen zufälligen Namen, ein zufälliges Modell und Stimme.");
            // A stranger is possible when the living player count is at most this value.
            FakeCharacterMaxPlayers = Config.Bind("Mehrspielervariation","FakeCharacterMaxPlayers",2,"Wie viele Spieler müssen im Level sein, damit so ein „fremder“ überhaupt erscheinen kann");
            // Enables the odd voice pitch on about 12% of lines and is passed to the model.
            Tells = Config.Bind("Erkennbarkeit","Tells",true,"(zunächst aus) Macht Geräusche und Glitzern, damit man ihn mit Erfahrung identifizieren kann. Das ist eine gute Mechanik für Spieler, die alles über das Spiel wissen wollen.");
            // Lure lines come every 25 to 50 s while searching, only if a player is within 30 m.
            LureCalls = Config.Bind("Verhalten","LureCalls",true,"(zunächst aus) Manchmal echot er von weit weg den Namen eines anderen Spielers – „schau mal, da lang“. Ganz selten ist dort auch wirklich etwas.");
            // Switches the stab effect to the tongue and lets TongueRange raise the attack reach.
            TongueAttack = Config.Bind("Verhalten","TongueAttack",true,"(zunächst aus) früher/weiter, schnallt das Messer hat. Achtung: wer zweimal natürlich stichen lässt, verliert den Schwung.");
            // Only raises reach when larger than AttackRange.
            TongueRange = Config.Bind("Verhalten","TongueRange",8.5f,"Reichweite der Zunge.");
            TongueTime = Config.Bind("Verhalten","TongueTime",0.22f,"wie lange der Stoß dauert.");
            Fuse = Config.Bind("Signal und Geschwindigkeit","Fuse",false,"Zündung.");
            FuseFlash = Config.Bind("Signal und Geschwindigkeit","FuseFlash",false,"Blitz.");
            FuseSound = Config.Bind("Signal und Geschwindigkeit","FuseSound",false,"Zischen und das Knacken vor der Explosion (künstlich, langsam aufsteigend).");
            // Clamped to 0..1 for the hiss source.
            FuseSoundVolume = Config.Bind("Signal und Geschwindigkeit","FuseSoundVolume",0.85f,"Lautstärke des Zischens.");
            ExplosionVolume = Config.Bind("Signal und Geschwindigkeit","ExplosionVolume",1.6f,"Knall-Lautstärke");
            // Mean idle actions per minute, at least 0.5; each interval is clamped to 1.2–40 s.
            ActionsPerMinute = Config.Bind("Signal und Geschwindigkeit","ActionsPerMinute",3f,"Gemächliches Ducken, Hingucken, kurzes Aufheben, ein paar Schritte – aber ganz selten, damit man es ihm anmerkt. Standard: ein paar pro Minute.");
            // Multiplied by a random 0.7–1.35 before the Sprengling ignites.
            WaitTime = Config.Bind("Signal und Geschwindigkeit","WaitTime",4.5f,"Kurz daneben stehen, bevor er zündet.");
            // At least 0.8 m is used, with 0.3 m added as tolerance.
            WaitDistance = Config.Bind("Signal und Geschwindigkeit","WaitDistance",1.6f,"Wie nah er ran muss, um zu warten und dann zu zünden.");
            ShowNameTag = Config.Bind("Erkennbarkeit","ShowNameTag",true,"Zeigt den Namen des Spielers über dem getarnten Mimic – gehört damit zur Tarnung.");
            MapMarker = Config.Bind("Erkennbarkeit","MapMarker",false,"(zunächst aus) Markiert auf der Karte (roter Kreis), wo ein getarnter Mimic steht. Kartenmarkierungen sind sehr stark – bewusst aus dem Live-Spiel gelassen.");
            FakeEnemyHealth = Config.Bind("Erkennbarkeit","FakeEnemyHealth",true,"Gibt dem Mimic Leben wie einem normalen Gegner. Die richtige Zahl sieht, wer im verwandelten Modus Tool Inspection Mode nutzt – wie bei jedem anderen Gegner.");
            DisableEyes = Config.Bind("Erkennbarkeit","DisableEyes",false,"Schaltet Augen und vom Mesh eingebaute Mimic-Beleuchtung als strikte Erkennung ab.");
            AlphaFade = Config.Bind("Erkennbarkeit","AlphaFade",false,"Im getarnten Zustand bis auf wenige Prozent durchsichtig werden. Das verdeckt aber sehr viel im Mesh, daher standardmäßig aus.");
            FreezeRigidbodies = Config.Bind("Stabilität","FreezeRigidbodies",true,"Kinematisches Gegnermesh lässt sich so meist nicht hochsprengen ohne Steuerprobleme.");
            // Allows the loot-carrying idle action, rolled in 18% of actions.
            HelpCarry = Config.Bind("Verhalten","HelpCarry",true,"(zunächst aus) Manchmal nimmt er beim Folgen kurz einen herumliegenden, nicht verdächtigen Gegenstand mit.");
            DashImmediately = Config.Bind("Verhalten","DashImmediately",true,"Im Rennmodus sofort schneller.");
            // Bound here; the chain code in SchadenMachen does not read this entry.
            ChainExplosion = Config.Bind("Sprengling","ChainExplosion",true,"Explosion nahe anderer Mimic-Sprenglinge löst eine kurze Kettenreaktion aus.");
            ChainChance = Config.Bind("Sprengling","ChainChance",0.7f,"Chance einzeln in der Zündphase zu reagieren.");
            ChainDelay = Config.Bind("Sprengling","ChainDelay",0.5f,"Sekunden bis die Kettenreaktion startet.");
            DeadBodyAppears = Config.Bind("Verhalten","DeadBodyAppears",true,"Startet er im Körper eines Toten, taucht dieser Tote erst dann wieder auf, wenn der Mimic stirbt bzw. despawnsolange der Mimic noch da ist, ist der Tote auch nicht verfügbar.");
            DeadBodyMaterial = Config.Bind("Verhalten","DeadBodyMaterial",0f,"(0.0 -> dron, 1.0 -> Schwarz, sonst halb-halb. Wird nur bei copyde Gelegenheit benutzt)");
            HitFlash = Config.Bind("Verhalten","HitFlash",true,"wird einmal kurz rot, wenn er vor dem Enttarnen Treffer kassiert.");
            CrawlTrail = Config.Bind("Verhalten","CrawlTrail",true,"Er folgt nach, wenn der Spieler sich versteckt.");
            // Search radius for monsters; it grows by 5 m while the mimic is hidden.
            MonsterHideDistance = Config.Bind("Verhalten","MonsterHideDistance",7f,"ist auch in Räumen zu hören – Türen machen es ihm leichter. Benutzt den Versteckfinder vom MimicMod.");
            // Turning it off ends any hiding in progress and skips monster scans.
            HideFromMonsters = Config.Bind("Monster","HideFromMonsters",true,"Entdeckt er ein anderes Monster in Itemnähe, geht er in Deckung.");

            // PatchAll applies every Harmony patch class declared in this assembly.
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo($"{PluginName} {PluginVersion} geladen.");
        }
    }
}
