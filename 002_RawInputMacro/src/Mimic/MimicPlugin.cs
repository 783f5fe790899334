/*
 * Registers the enemy mod's settings with BepInEx and applies its Harmony patches to the game's
 * enemy and item-info code. Awake binds every setting, switches old saved defaults to new ones
 * just once, and then patches the whole assembly, so every patch can read the settings through the
 * static fields. Each time an EnemyDirector wakes, the mod enemy is built and the voice recordings
 * are cleared. In test mode, the AmountSetup and GetEnemy patches add the mod enemies to the
 * level's lists on the host, or replace each enemy the game picks. The item-info patch shows a
 * disguised mimic as the player it copies.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Mimic;

/// <summary>
/// BepInEx loads this component only when the declared dependency is present, and its Awake then
/// runs the binding and patching below.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "pellera.mimic";
    public const string Name = "Mimic";
    public const string Version = "0.8.0";

    /// <summary>
    /// Assigned first thing in Awake, before PatchAll, so every patch body and test helper below
    /// can log through it.
    /// </summary>
    internal static ManualLogSource Log;

    // Ablauf
    internal static ConfigEntry<float> MorphTime;
    internal static ConfigEntry<float> EscapeDistance;
    internal static ConfigEntry<float> GiveUpTime;
    internal static ConfigEntry<float> RePretendTime;

    // Tarnen
    internal static ConfigEntry<float> WatchDistance;
    internal static ConfigEntry<float> WatchMaxDistance;
    internal static ConfigEntry<float> ActionsPerMinute;
    internal static ConfigEntry<int> FakeCharacterMaxPlayers;
    internal static ConfigEntry<bool> FakeCharacter;
    internal static ConfigEntry<bool> CopyDeadPlayers;
    internal static ConfigEntry<bool> Tells;
    internal static ConfigEntry<bool> LureCalls;
    internal static ConfigEntry<bool> HelpCarry;
    internal static ConfigEntry<bool> AvoidOriginal;
    internal static ConfigEntry<float> DeadCopyTime;
    // Sprengling
    internal static ConfigEntry<float> ExplodeChance;
    internal static ConfigEntry<float> WaitDistance;
    internal static ConfigEntry<float> WaitTime;
    internal static ConfigEntry<float> FuseTime;
    internal static ConfigEntry<float> ExplosionRadius;
    internal static ConfigEntry<float> ExplosionSize;
    internal static ConfigEntry<float> FuseSoundVolume;
    internal static ConfigEntry<int> ExplosionDamage;
    internal static ConfigEntry<int> ExplosionEnemyDamage;
    internal static ConfigEntry<float> RespawnTime;
    internal static ConfigEntry<float> ListenTimeRepeat;
    internal static ConfigEntry<float> MonsterHideDistance;
    internal static ConfigEntry<bool> HideFromMonsters;
    internal static ConfigEntry<float> TongueRange;
    internal static ConfigEntry<bool> MatchPlayerSpeed;
    internal static ConfigEntry<float> ListenTime;
    internal static ConfigEntry<float> PretendTime;

    // Bewegung & Angriff
    internal static ConfigEntry<float> PretendSpeed;
    internal static ConfigEntry<float> AttackSpeed;
    internal static ConfigEntry<float> AttackRange;
    internal static ConfigEntry<float> AttackCooldown;
    internal static ConfigEntry<bool> TongueAttack;

    // Stimme
    internal static ConfigEntry<float> VoiceMinPause;
    internal static ConfigEntry<float> VoiceMaxPause;
    internal static ConfigEntry<float> VoiceVolume;
    internal static ConfigEntry<float> MorphSoundVolume;

    // Gegner
    internal static ConfigEntry<int> KnifeDamage;
    internal static ConfigEntry<int> Health;
    internal static ConfigEntry<int> Difficulty;
    internal static ConfigEntry<string> BaseEnemy;
    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<bool> TestAlwaysSpawn;
    internal static ConfigEntry<bool> TestOnlyModEnemies;

    private void Awake()
    {
        Log = Logger;

        // Each Bind reads the section and key from the config file, or creates them with the
        // default and description when they are missing.
        ListenTime = Config.Bind("Ablauf", "ListenTime", 60f, "Sekunden, die er unsichtbar die Stimme eines Spielers mithört.");

        // The saved key is "NormalTime", not the field name. Renaming the key would leave values
        // saved under the old key unread.
        PretendTime = Config.Bind("Ablauf", "NormalTime", 60f,
            "Sekunden, die er einen Spieler begleitet, bevor er das Messer zieht. Zählt nur, solange er den Spieler sieht.");

        // The key "MorphSeconds" also differs from the field name. Saved files are matched by the
        // key.
        MorphTime = Config.Bind("Ablauf", "MorphSeconds", 10f,
            "So lange (Sekunden) verwandelt er sich, nachdem die normale Zeit abgelaufen ist. Danach greift er an.");

        EscapeDistance = Config.Bind("Ablauf", "EscapeDistance", 16f,
            "Ist der nächste Spieler weiter weg, gibt er die Jagd auf und tarnt sich wieder.");

        GiveUpTime = Config.Bind("Ablauf", "GiveUpTime", 5f,
            "Sekunden ohne Sichtkontakt zu irgendeinem Spieler, bis er sich wieder tarnt.");

        RePretendTime = Config.Bind("Ablauf", "RePretendTime", 30f,
            "Nicht mehr verwendet (seit 0.6.0 zieht er sich nach einer abgebrochenen Jagd zurück und sucht sich unsichtbar den nächsten Spieler).");

        PretendSpeed = Config.Bind("Bewegung", "PretendSpeed", 2.6f, "Gehtempo, solange er sich als Spieler ausgibt.");

        AttackSpeed = Config.Bind("Bewegung", "AttackSpeed", 3.7f,
            "Tempo beim Angriff mit dem Messer (Spieler: gehen ~2,4, rennen ~4,6 m/s – etwas langsamer als Rennen, damit man entkommen kann).");

        MorphSoundVolume = Config.Bind("Stimme", "MorphSoundVolume", 0.8f, "Lautstärke des Geräuschs beim Verwandeln (0–1).");

        // Alte Vorgaben einmalig auf die neuen umstellen; der Eintrag merkt sich, dass es geschehen ist.
        var umgestellt = Config.Bind("Erweitert", "DefaultsMigrated", false, "Intern: alte Vorgaben wurden schon auf die neuen umgestellt.");
        // Each switch applies only while the flag is still false, and only to a value that still
        // equals the old default. Example: a saved AttackSpeed of 4.4 becomes 3.7, while a user's
        // 4.0 is kept.
        if (!umgestellt.Value && Mathf.Approximately(AttackSpeed.Value, 4.4f))
        {
            AttackSpeed.Value = 3.7f;
        }
        if (!umgestellt.Value && Mathf.Approximately(EscapeDistance.Value, 22f))
        {
            EscapeDistance.Value = 16f;
        }
        if (!umgestellt.Value && Mathf.Approximately(GiveUpTime.Value, 8f))
        {
            GiveUpTime.Value = 5f;
        }

        // The Angriff section binds its settings after the first switch block. Only AttackSpeed,
        // EscapeDistance and GiveUpTime need to be bound before that block.
        AttackRange = Config.Bind("Angriff", "Range", 1.7f, "Reichweite des Messers (Meter).");

        AttackCooldown = Config.Bind("Angriff", "Cooldown", 1.1f, "Sekunden zwischen zwei Stichen.");

        TongueAttack = Config.Bind("Angriff", "TongueAttack", true, "Angriff mit langer Zunge aus dem aufgerissenen Maul (statt Messer).");
        TongueRange  = Config.Bind("Angriff", "TongueRange", 2.6f, "Reichweite der Zunge (Meter).");
        // The key "Damage" is also used under "Sprengling" for ExplosionDamage. The two values
        // stay apart only because their sections differ.
        KnifeDamage  = Config.Bind("Angriff", "Damage", 35, "Schaden pro Stich (Spieler haben 100 Leben).");

        VoiceMinPause = Config.Bind("Stimme", "MinPause", 4f, "Mindestpause zwischen zwei abgespielten Aufnahmen.");

        VoiceMaxPause = Config.Bind("Stimme", "MaxPause", 10f, "Höchstpause zwischen zwei abgespielten Aufnahmen.");

        VoiceVolume = Config.Bind("Stimme", "Volume", 1f, "Lautstärke der nachgemachten Stimme (0–1).");

        Health = Config.Bind("Gegner", "Health", 120, "Lebenspunkte.");

        Difficulty = Config.Bind("Gegner", "Difficulty", 3, "Gegnerstufe 1–3.");

        // The default holds four names separated by commas, although the description speaks of one
        // enemy.
        BaseEnemy = Config.Bind("Erweitert", "BaseEnemy", "Runner,Robe,SlowWalker,Animal",
            "Vanilla-Gegner, dessen Körper (Physik, Navigation) als Grundlage dient.");

        DebugLog = Config.Bind("Erweitert", "DebugLog", false, "Ausführliche Meldungen im BepInEx-Log (zur Fehlersuche).");

        WatchDistance = Config.Bind("Tarnen", "WatchDistance", 4.5f,
            "Hat er einen Spieler gesehen, bleibt er stehen und schaut ihn an. Folgt er ihm, bleibt er auf diesem Abstand stehen.");

        WatchMaxDistance = Config.Bind("Tarnen", "WatchMaxDistance", 8f, "Ab diesem Abstand geht er dem beobachteten Spieler nach.");

        // Alte Vorgabe (5 / 10 m) einmalig aufholen.
        if (!umgestellt.Value && Mathf.Approximately(WatchDistance.Value, 5f))
        {
            WatchDistance.Value = 4.5f;
        }
        if (!umgestellt.Value && Mathf.Approximately(WatchMaxDistance.Value, 10f))
        {
            WatchMaxDistance.Value = 8f;
        }
        // The flag is set after every switch check, including the watch ones. From the next start
        // none of the checks run. Setting it earlier would skip the checks that follow.
        umgestellt.Value = true;

        ActionsPerMinute = Config.Bind("Tarnen", "ActionsPerMinute", 5f,
            "Wie oft er im Schnitt pro Minute etwas Spielertypisches macht (ducken, springen, aufheben, ein paar Schritte). Zeitpunkte sind zufällig, manchmal macht er länger nichts.");

        CopyDeadPlayers = Config.Bind("Tarnen", "CopyDeadPlayers", true,
            "Macht bevorzugt tote Spieler nach (Stimmen aller Mitspieler werden dafür von Anfang an im Arbeitsspeicher aufgenommen).");

        DeadCopyTime = Config.Bind("Tarnen", "DeadCopyTime", 150f,
            "Normale Zeit (Sekunden), wenn er einen toten Spieler nachmacht – länger, weil er erst Vertrauen gewinnen muss.");

        AvoidOriginal = Config.Bind("Tarnen", "AvoidOriginal", true, "Ab 2 Spielern: geht dem Spieler, den er nachmacht, aus dem Weg und begleitet die anderen.");

        Tells = Config.Bind("Tarnen", "Tells", true, "Kleine Fehler als Hinweis: ab und zu blitzen die Augen rot, der Kopf zuckt oder die Stimme klingt kurz verzerrt.");

        LureCalls = Config.Bind("Tarnen", "LureCalls", true, "Lockrufe: Findet er niemanden, spielt er ab und zu einen aufgenommenen Satz ab, damit jemand nachschauen kommt.");

        HelpCarry = Config.Bind("Tarnen", "HelpCarry", true, "Hilft scheinbar mit: trägt Wertsachen ein Stück (ohne Greifstrahl) und wirft sie manchmal weg.");

        // Defaults to off, so FakeCharacterMaxPlayers has no effect unless this is turned on.
        FakeCharacter = Config.Bind("Tarnen", "FakeCharacter", false,
            "Fremder Charakter bei wenigen Spielern ein/aus (vorerst aus: er kopiert immer einen echten Spieler).");

        FakeCharacterMaxPlayers = Config.Bind("Tarnen", "FakeCharacterMaxPlayers", 2,
            "Bei so wenigen Spielern (oder weniger) kopiert er keinen Mitspieler, sondern erscheint als zufälliger fremder Spieler (Farbe, Kosmetik, Name).");

        // Sprengling
        ExplodeChance = Config.Bind("Sprengling", "ExplodeChance", 0.5f,
            "Wahrscheinlichkeit (0–1), dass er beim Auftauchen ein Sprengling ist: statt sich zu verwandeln und zu beißen, geht er nach der normalen Zeit an einen Spieler heran, wartet kurz, zischt und explodiert. 0 = nur Beißer, 1 = nur Sprenglinge.");

        WaitDistance = Config.Bind("Sprengling", "WaitDistance", 1.8f,
            "Abstand (m), in dem der Sprengling neben dem Spieler stehen bleibt.");

        WaitTime = Config.Bind("Sprengling", "WaitTime", 2.5f,
            "So lange (s, ±30 %) steht er unauffällig daneben, bevor er zündet.");

        FuseTime = Config.Bind("Sprengling", "FuseTime", 1.5f,
            "Zischen und Glühen bis zur Explosion (s). In der Zeit kann man ihn packen und wegwerfen.");

        ExplosionDamage = Config.Bind("Sprengling", "Damage", 120,
            "Schaden der Explosion an Spielern in der Mitte (am Rand ca. ein Drittel).");

        ExplosionEnemyDamage = Config.Bind("Sprengling", "EnemyDamage", 150, "Schaden der Explosion an anderen Gegnern.");

        ExplosionRadius = Config.Bind("Sprengling", "Radius", 4.5f, "Radius der Explosion (m).");

        ExplosionSize = Config.Bind("Sprengling", "Size", 1.6f, "Größe des Explosionseffekts (Vergleich: kleine Granate ca. 1).");

        FuseSoundVolume = Config.Bind("Sprengling", "FuseSoundVolume", 0.8f, "Lautstärke des Zischens (0–1).");

        RespawnTime = Config.Bind("Ablauf", "RespawnTime", 30f,
            "Nach Explosion oder Tod taucht er spätestens nach so vielen Sekunden wieder (unsichtbar) auf und lauscht dann. 0 = Wartezeit des Spiels (oft 1–4 Minuten).");

        ListenTimeRepeat = Config.Bind("Ablauf", "ListenTimeRepeat", 15f,
            "Lauschzeit, wenn er die Stimme des Spielers schon kennt (oder im Einzelspieler).");

        HideFromMonsters = Config.Bind("Tarnen", "HideFromMonsters", true,
            "Wie ein Spieler: kommt ein anderes Monster nahe, versteckt er sich (unter Betten, Tischen …), am liebsten nahe bei seinem Spieler. Countdown steht so lange.");

        MonsterHideDistance = Config.Bind("Tarnen", "MonsterHideDistance", 10f,
            "Ab diesem Abstand (m) zu einem anderen Monster versteckt er sich.");

        MatchPlayerSpeed = Config.Bind("Bewegung", "MatchPlayerSpeed", true,
            "Geht genauso schnell wie echte Spieler (wird im Spiel gemessen) – passt die Beinanimation an.");

        TestAlwaysSpawn = Config.Bind("Test", "TestAlwaysSpawn", false, "NUR ZUM TESTEN: Gegner kommt in jedem Level mit Gegnern garantiert vor (nur Host).");

        TestOnlyModEnemies = Config.Bind("Test", "TestOnlyModEnemies", false, "NUR ZUM TESTEN: Alle normalen Gegner werden entfernt, es kommt nur der Mimic (nur Host).");

        // Scans this assembly for every HarmonyPatch class below and applies it. This runs last,
        // so the patch bodies find all the settings and Log already bound.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        Log.LogInfo($"Mimic {Version} geladen. Hinweis: Sprachaufnahmen bleiben nur im Arbeitsspeicher und werden je Level gelöscht.");
    }
}

/// <summary>
/// The prefix runs before the game's own EnemyDirector.Awake each time a director wakes.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "Awake")]
internal static class EnemyDirectorAwakePatch
{
    [HarmonyPrefix]
    private static void Prefix(EnemyDirector __instance)
    {
        // The build is wrapped so that an exception is logged instead of escaping into the game's
        // Awake.
        try
        {
            MimicBuilder.EnsureBuilt(__instance);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Mimic konnte nicht gebaut werden: {e}");
        }

        // This sits outside the try, so the recordings are cleared for each director even when the
        // build throws.
        StimmRekorder.AllesLoeschen();
    }
}

/// Nur zum Testen: Erzwungener Spawn und Ersetzung
internal static class TestSpawn
{
    /// Alle Gegner der Sammlung (Mimic + Zündler)
    internal static readonly string[] ModGegner = { "Enemy - Zuender", "Enemy - Mimic" };

    /// <summary>
    /// A round-robin position shared by every call of GegnerErsetzen. It is static and is never
    /// reset between levels.
    /// </summary>
    private static int naechster;

    /// <summary>
    /// A null setup counts as no mod enemy. Setups are matched only by name against ModGegner.
    /// </summary>
    private static bool IstModGegner(EnemySetup s)
    {
        return s != null && System.Linq.Enumerable.Contains(ModGegner, s.name);
    }

    /// <summary>
    /// Looks up the other plugin by its id and returns the boolean value of its
    /// Test/TestAlwaysSpawn entry. A missing plugin, a missing entry, a non-boolean value or any
    /// exception all give false.
    /// </summary>
    private static bool AndererModWillTest()
    {
        try
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("pellera.zuender", out var info) && info.Instance != null)
            {
                foreach (var e in info.Instance.Config)
                {
                    if (e.Key.Section == "Test" && e.Key.Key == "TestAlwaysSpawn" && e.Value.BoxedValue is bool b)
                    {
                        return b;
                    }
                }
            }
        }
        catch (System.Exception)
        {
        }
        return false;
    }

    /// Alle Gegner der Sammlung, die im Spiel geladen sind (auch vom anderen Mod)
    internal static System.Collections.Generic.List<EnemySetup> AlleModSetups()
    {
        // The own setup comes first, when it has been built. Setups of the other plugin join only
        // while that plugin is in test mode too.
        var ergebnis = new System.Collections.Generic.List<EnemySetup>();

        if (MimicBuilder.Setup != null)
        {
            ergebnis.Add(MimicBuilder.Setup);
        }

        // Fremde Gegner der Sammlung: nur wenn der andere Mod auch im Testmodus ist
        try
        {
            if (!AndererModWillTest())
            {
                return ergebnis;
            }

            // FindObjectsOfTypeAll also returns loaded assets and inactive objects, not only those
            // in the scene. The name check then skips any name already in the result, so the own
            // setup is never added twice.
            var alle = Resources.FindObjectsOfTypeAll<EnemySetup>();
            foreach (var s in alle)
            {
                if (s != null && System.Linq.Enumerable.Contains(ModGegner, s.name)
                    && !System.Linq.Enumerable.Any(ergebnis, x => x.name == s.name))
                {
                    ergebnis.Add(s);
                }
            }
        }
        catch (System.Exception e)
        {
            // A failed search keeps whatever was gathered before the exception.
            Plugin.Log.LogWarning("[Test] Suche nach Mod-Gegnern fehlgeschlagen: " + e.Message);
        }
        return ergebnis;
    }

    /// <summary>
    /// Runs after AmountSetup. It stops at the first failing guard, in this order: a director
    /// exists, this is the host, a test flag is on, both lists exist, the level has enemies, and
    /// some mod setup was found.
    /// </summary>
    internal static void Eintragen()
    {
        var director = EnemyDirector.instance;
        if (director == null)
        {
            Plugin.Log.LogInfo("[Test] Kein EnemyDirector – nichts geändert.");
            return;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        if (!Plugin.TestAlwaysSpawn.Value && !Plugin.TestOnlyModEnemies.Value)
        {
            return;
        }

        if (director.enemyListCurrent == null || director.enemyList == null)
        {
            Plugin.Log.LogInfo("[Test] Gegnerlisten fehlen – nichts geändert.");
            return;
        }

        // Level ohne Gegner: nichts hinzufügen.
        if (director.enemyListCurrent.Count == 0 && director.totalAmount <= 0)
        {
            Plugin.Log.LogInfo("[Test] Level ohne Gegner – nichts geändert.");
            return;
        }

        var setups = AlleModSetups();
        if (setups.Count == 0)
        {
            Plugin.Log.LogWarning("[Test] Kein Mod-Gegner gefunden (eigenes Setup fehlt).");
            return;
        }

        // Both lists lose every non-mod entry, including null ones. Only the count removed from
        // the current list is logged.
        if (Plugin.TestOnlyModEnemies.Value)
        {
            // Nur Mod-Gegner zulassen: alle normalen entfernen
            int geloescht = director.enemyListCurrent.RemoveAll(e => !IstModGegner(e));
            director.enemyList.RemoveAll(e => !IstModGegner(e));

            if (geloescht > 0)
            {
                Plugin.Log.LogInfo($"[Test] {geloescht} normale Gegner entfernt.");
            }
        }

        // A setup is added to each list only when no entry of the same name is there yet, so
        // running this again does not duplicate it.
        foreach (var setup in setups)
        {
            if (!System.Linq.Enumerable.Any(director.enemyListCurrent, e => e != null && e.name == setup.name))
            {
                director.enemyListCurrent.Add(setup);
            }

            if (!System.Linq.Enumerable.Any(director.enemyList, e => e != null && e.name == setup.name))
            {
                director.enemyList.Add(setup);
            }
        }

        // In only-mod mode the amount is the size of the current list. Otherwise it is at least
        // one more than before. Example: totalAmount 5 with 4 entries gives max(6, 4) = 6, and
        // totalAmount 2 with 4 entries gives 4.
        director.totalAmount = Plugin.TestOnlyModEnemies.Value ? director.enemyListCurrent.Count
            : System.Math.Max(director.totalAmount + 1, director.enemyListCurrent.Count);
        director.enemyListIndex = 0;

        Plugin.Log.LogInfo($"[Test] ({Plugin.Name}) Gegner in diesem Level ({director.totalAmount}): "
                          + string.Join(", ", System.Linq.Enumerable.Select(director.enemyListCurrent, e => e != null ? e.name : "?")));
    }

    /// <summary>
    /// Replaces the enemy GetEnemy returned only in only-mod mode, only on the host, and only when
    /// the result is not already a mod enemy.
    /// </summary>
    internal static void GegnerErsetzen(ref EnemySetup __result)
    {
        if (!Plugin.TestOnlyModEnemies.Value || IstModGegner(__result))
        {
            return;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Bevorzugt Mod-Gegner aus der Liste, die das Spiel für dieses Level hat
        var director = EnemyDirector.instance;
        // A missing director or list makes the null-conditional chain yield null, and the code
        // below then falls back to AlleModSetups.
        var erlaubt = director?.enemyListCurrent?.Where(IstModGegner).ToList();

        if (erlaubt == null || erlaubt.Count == 0)
        {
            erlaubt = AlleModSetups();
        }

        if (erlaubt.Count == 0)
        {
            return;
        }

        // The old name is taken before the result is overwritten, so the log shows both names.
        string alt = __result != null ? __result.name : "?";
        // Cycles through the allowed setups. Example: with two allowed setups, positions 0, 1 and
        // 2 pick the first, the second and the first again.
        __result = erlaubt[naechster++ % erlaubt.Count];
        Plugin.Log.LogInfo("[Test] „" + alt + "“ durch „" + __result.name + "“ ersetzt.");
    }
}

/// <summary>
/// The postfix logs on every AmountSetup call, even when no test flag is on, and then calls
/// Eintragen, which checks the flags itself.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
internal static class AmountSetupPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Sichtbarkeit im Log: jedes Level zeigt, ob der Postfix überhaupt läuft.
        Plugin.Log.LogInfo("[Test] AmountSetup-Postfix läuft.");
        // Any exception from Eintragen is logged here and does not reach the game's AmountSetup
        // caller.
        try
        {
            TestSpawn.Eintragen();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[Test] Eintragen fehlgeschlagen: " + e);
        }
    }
}

/// <summary>
/// __result is taken by ref, so a replacement made in GegnerErsetzen becomes the value GetEnemy
/// returns.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "GetEnemy")]
internal static class GetEnemyPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref EnemySetup __result)
    {
        try
        {
            TestSpawn.GegnerErsetzen(ref __result);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[Test] GegnerErsetzen fehlgeschlagen: " + e);
        }
    }
}

/// Nur zum Testen: Welcher Gegner im Level tatsächlich zugewiesen wird
[HarmonyPatch(typeof(LevelGenerator), "EnemySpawn")]
internal static class EnemySpawnLogPatch
{
    /// <summary>
    /// Only logs, and only while a test flag is on. The spawn argument is left unchanged.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(EnemySetup enemySetup)
    {
        if (Plugin.TestAlwaysSpawn.Value || Plugin.TestOnlyModEnemies.Value)
        {
            Plugin.Log.LogInfo("[Test] Spiel spawnt „" + (enemySetup != null ? enemySetup.name : "?") + "“.");
        }
    }
}

/// Hält oder betrachtet man einen getarnten Mimic, zeigt die Info-Anzeige statt eines
/// Gegnerhinweises den Namen des Spielers, den er nachmacht.
[HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
internal static class NamensPatch
{
    /// <summary>
    /// The parameters are by ref, so changing them changes the text and the flag the original
    /// ItemInfoText receives.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(ref string message, ref bool enemy)
    {
        if (!enemy)
        {
            return;
        }

        var grabber = PhysGrabber.instance;
        if (grabber == null)
        {
            return;
        }

        // The grabbed object is asked first, and the one being looked at only when
        // MimicController.Von gives null for it.
        var c = MimicController.Von(grabber.grabbedPhysGrabObject)
                ?? MimicController.Von(grabber.currentlyLookingAtPhysGrabObject);
        if (c == null || !c.Getarnt || string.IsNullOrEmpty(c.SpielerName))
        {
            return;
        }

        // Clearing enemy makes the info show the copied player's name as a non-enemy message.
        message = c.SpielerName;
        enemy = false;
    }
}
