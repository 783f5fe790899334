/*
 * Tests that the plug-in, run inside the test host, writes its config file, patches the game's
 * enemy and item-info methods, builds the mimic enemy from a vanilla base and feeds mod enemies
 * into spawning. Each test starts from Game.Load or Game.NewLevel, then sets Plugin config values
 * and reads back the log, the director's lists or the prefab's components. Config values and
 * MimicBuilder's static state outlive one call, so the Rebuild and Reload helpers reset them
 * before building or binding again. Sibling is a second plug-in that binds a TestAlwaysSpawn entry
 * and creates an enemy setup named Enemy - Zuender.
 */
using System.Reflection;
using BepInEx;
using GameHost;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Mimic.Tests;

// The plug-in builds and loads in its host.
public class LoadingTests
{
    /// <summary>
    /// Name and position pairs from Game.Three, passed to each Game.NewLevel call here.
    /// </summary>
    static readonly (string, Vector3)[] Three = Game.Three;

    [Fact]
    public void Loading_binds_the_config_and_patches_the_game()
    {
        Game.Load();
        // The file is named after Plugin.Guid in the BepInEx config folder; reading its text
        // checks that the section and defaults reached disk, not only the bound entries in memory.
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        Assert.Contains("[Sprengling]", cfg);
        Assert.Contains("NormalTime = 60", cfg);
        Assert.Contains("TestOnlyModEnemies = False", cfg);
        // Each of these five game methods must list the plug-in's Harmony id among its patch
        // owners.
        foreach (var m in new MethodBase[] { AccessTools.Method(typeof(EnemyDirector), "Awake"), AccessTools.Method(typeof(EnemyDirector), "AmountSetup"),
            AccessTools.Method(typeof(EnemyDirector), "GetEnemy"), AccessTools.Method(typeof(LevelGenerator), "EnemySpawn"), AccessTools.Method(typeof(ItemInfoUI), "ItemInfoText") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners);
    }

    [Fact]
    public void Building_clones_and_strips_the_base_and_registers_the_mimic()
    {
        Game.NewLevel(Three);
        // The mimic is taken as the last registered enemy, so building must register it after any
        // other enemy registered in this level.
        var setup = Enemies.RegisteredEnemies.Last();
        var prefab = setup.spawnObjects[0].Prefab;
        Assert.Equal("Enemy - Mimic", setup.name);
        // No BaseEnemy value is set in this test, and the log must name Enemy - Runner as the base
        // the prefab was cloned from.
        Assert.True(Game.Logged("auf Grundlage von „Enemy - Runner“"));
        Assert.NotNull(prefab.GetComponentInChildren<MimicController>(true));
        Assert.NotNull(prefab.GetComponent<MimicRespawn>());
        Assert.NotNull(prefab.GetComponentInChildren<MimicController>(true).rauch.explosionPrefab);
        // Passing true includes inactive children, so these checks show the base's roaming state
        // and object swap are gone from the whole prefab, not only from active objects.
        Assert.Null(prefab.GetComponentInChildren<EnemyStateRoaming>(true));
        Assert.Null(prefab.GetComponentInChildren<GameEventObjectSwap>(true));
        Assert.Equal(120, prefab.GetComponentInChildren<EnemyHealth>(true).health);
        Assert.Equal("Mimic", prefab.GetComponent<EnemyParent>().enemyName);
        Assert.Equal(EnemyParent.Difficulty.Difficulty3, prefab.GetComponent<EnemyParent>().difficulty);
        // A Difficulty3 setup must sit in the director's difficulty-3 list to be picked for that
        // tier.
        Assert.Contains(setup, Game.Level.Director.enemiesDifficulty3);

        // The recorder is started for player 1, then a new EnemyDirector is created as on the next
        // level and a tenth of a second of frames runs before the returned value is checked.
        var voice = StimmRekorder.Starten(Game.Level.Players[1]);
        var next = new GameObject("Next level").AddComponent<EnemyDirector>();
        Host.Frames(0.1f);
        Assert.False(voice);
        // Destroying the extra director keeps it out of the host for the following tests.
        UnityEngine.Object.Destroy(next.gameObject);
    }

    [Fact]
    public void Test_spawning_adds_the_mod_enemies_and_swaps_the_picks()
    {
        Game.NewLevel(Three);
        // Loading Sibling's assembly runs its Awake, which binds TestAlwaysSpawn and creates the
        // Enemy - Zuender setup that must show up among the spawned enemies.
        Host.LoadPlugins(typeof(Sibling).Assembly);
        Plugin.TestAlwaysSpawn.Value = true;
        Game.Level.SpawnEnemies();
        var names = Game.Level.Director.enemyListCurrent.Select(s => s.name).ToList();
        Assert.Contains("Enemy - Mimic", names);
        Assert.Contains("Enemy - Zuender", names);
        Assert.True(Game.Logged("[Test] Spiel spawnt „Enemy - Mimic“."));

        // With TestOnlyModEnemies on, a second spawn must fill the current list only with names
        // from TestSpawn.ModGegner.
        Plugin.TestOnlyModEnemies.Value = true;
        Game.Level.SpawnEnemies();
        Assert.All(Game.Level.Director.enemyListCurrent, s => Assert.Contains(s.name, TestSpawn.ModGegner));
    }

    [Fact]
    public void Item_info_shows_the_copied_players_name()
    {
        Game.NewLevel(Three);
        // A ListenTime of 1 second lets the 4 seconds of frames below pass well after it, so the
        // mimic has copied a player by the second ItemInfoText call.
        Plugin.ListenTime.Value = 1f;
        var mimic = Game.Level.Spawn(MimicBuilder.Setup, new Vector3(20, 0, 36));
        var grab = mimic.GetComponentInChildren<PhysGrabObject>();
        // Setting the grabbed object directly makes the mimic the held object that the
        // ItemInfoText patch looks at.
        PhysGrabber.instance.grabbedPhysGrabObject = grab;
        // Before the listen time is over, the patch passes the text and the enemy flag through
        // unchanged.
        Game.Level.ItemInfo.ItemInfoText("Monster", true);
        Assert.Equal(("Monster", true), (Game.Level.ItemInfo.text, Game.Level.ItemInfo.enemyText));

        Host.Frames(4f);
        Game.Level.ItemInfo.ItemInfoText("Monster", true);
        // After it, the text becomes the copied player's name and the enemy flag is cleared.
        Assert.Equal(("Bob", false), (Game.Level.ItemInfo.text, Game.Level.ItemInfo.enemyText));
    }

    [Fact]
    public void Base_enemy_follows_the_words_in_order_and_needs_an_explosion_template()
    {
        Game.NewLevel(Three);
        // The words are tried in order: "Ghost" matches no vanilla enemy, then "robe" matches
        // Enemy - Robe despite its lower case.
        Plugin.BaseEnemy.Value = "Ghost, robe";
        Rebuild();
        Assert.True(Game.Logged("auf Grundlage von „Enemy - Robe“"));

        Plugin.BaseEnemy.Value = "Ghost";
        Rebuild();
        // With no word matching, building logs the failure and leaves Setup null.
        Assert.True(Game.Logged("Kein passender Vanilla-Gegner"));
        Assert.Null(MimicBuilder.Setup);

        // A level holding only the Runner and Robe setups has no explosion template, which the
        // mimic needs, so building is called off even though a base enemy exists.
        Game.NewLevel(new[] { Assets.Runner, Assets.Robe }, Three);
        Assert.True(Game.Logged("Keine Explosions-Vorlage im Spiel gefunden – Mimic deaktiviert."));
        Assert.Null(MimicBuilder.Setup);
    }

    /// <summary>
    /// EnsureBuilt builds only while the private static _built flag is false, so the flag and Setup
    /// are cleared through reflection to force a fresh build from the current config.
    /// </summary>
    static void Rebuild()
    {
        typeof(MimicBuilder).GetField("_built", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        MimicBuilder.Setup = null;
        MimicBuilder.EnsureBuilt(Game.Level.Director);
    }

    [Fact]
    public void Old_defaults_are_reset_once_and_user_values_stay()
    {
        Game.Load();
        var path = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        // Old values written by hand: AttackSpeed 4.4, EscapeDistance 22, GiveUpTime 8,
        // WatchDistance 5, WatchMaxDistance 10 and Range 2.
        File.WriteAllText(path, "[Bewegung]\nAttackSpeed = 4.4\n[Ablauf]\nEscapeDistance = 22\nGiveUpTime = 8\n[Tarnen]\nWatchDistance = 5\nWatchMaxDistance = 10\n[Angriff]\nRange = 2\n");
        Reload();
        // Five of them come back reset (4.4 to 3.7, 22 to 16, 8 to 5, 5 to 4.5, 10 to 8), while
        // Range keeps 2.
        Assert.Equal((3.7f, 16f, 5f, 4.5f, 8f, 2f), (Plugin.AttackSpeed.Value, Plugin.EscapeDistance.Value, Plugin.GiveUpTime.Value,
            Plugin.WatchDistance.Value, Plugin.WatchMaxDistance.Value, Plugin.AttackRange.Value));
        // The reset value is also written back into the file, not only held in memory.
        Assert.Contains("AttackSpeed = 3.7", File.ReadAllText(path));

        // A value set afterwards, 4.2 here, is kept on the next load.
        File.WriteAllText(path, File.ReadAllText(path).Replace("AttackSpeed = 3.7", "AttackSpeed = 4.2"));
        Reload();
        Assert.Equal(4.2f, Plugin.AttackSpeed.Value);
    }

    /// <summary>
    /// Removing every patch under the plug-in's id first means loading the assembly again starts
    /// from an unpatched game and rebinds the config from the file.
    /// </summary>
    static void Reload()
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Host.LoadPlugins(typeof(Plugin).Assembly);
    }

    [Fact]
    public void GetEnemy_swaps_each_pick_for_the_mod_enemies_in_turn()
    {
        Game.NewLevel(Three);
        var other = ScriptableObject.CreateInstance<EnemySetup>();
        other.name = "Enemy - Zuender";
        var d = Game.Level.Director;
        // Two vanilla setups (Runner, Robe) alternate with two mod setups (the mimic, Zuender),
        // one per GetEnemy call.
        d.enemyListCurrent = new List<EnemySetup> { Assets.Runner, MimicBuilder.Setup, Assets.Robe, other };
        Plugin.TestOnlyModEnemies.Value = true;
        // GetEnemy is called four times, once for each entry in the list.
        var picks = Enumerable.Range(0, 4).Select(_ => d.GetEnemy().name).ToList();
        // Picks 1 and 3 are already mod enemies and come back as they are; the vanilla picks 0 and
        // 2 are swapped for mod enemies, and the two swaps give different ones.
        Assert.NotEqual(picks[0], picks[2]);
        Assert.Equal("Enemy - Mimic", picks[1]);
        Assert.Equal("Enemy - Zuender", picks[3]);
        Assert.All(picks, p => Assert.Contains(p, TestSpawn.ModGegner));
    }
}

// The sibling plug-in of the collection, in test mode, with its enemy in the game.
[BepInPlugin("pellera.zuender", "Zuender", "1.0")]
public class Sibling : BaseUnityPlugin
{
    void Awake()
    {
        Config.Bind("Test", "TestAlwaysSpawn", true, "test mode");
        ScriptableObject.CreateInstance<EnemySetup>().name = "Enemy - Zuender";
    }
}
