using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameHost;
using Mimic;
using Photon.Pun;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mimic.Tests;

// The plug-in as the host loads it (once per run), a fresh level per test, and the lines
// the plug-in and the host print.
static class Game
{
    internal static readonly List<string> Log = new();
    internal static Level Level;

    static Game()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "mimic-tests-" + Environment.ProcessId);
        ManualLogSource.Listener = Log.Add;
        Host.Print = Log.Add;
        PhotonNetwork.InRoom = true;
        Host.WatchRpcs();
        Host.LoadPlugins(typeof(Plugin).Assembly);
    }

    internal static void Load() { }

    // Settings back to their defaults (debug log on), then the level starts; the Mimic is built anew.
    internal static Level NewLevel(EnemySetup[] vanilla, params (string name, Vector3 at)[] players)
    {
        Level?.Unload();
        foreach (var e in Chainloader.PluginInfos[Plugin.Guid].Instance.Config) e.Value.BoxedValue = e.Value.DefaultValue;
        Plugin.DebugLog.Value = true;
        typeof(MimicBuilder).GetField("_built", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        MimicBuilder.Setup = null;
        UnityEngine.Random.InitState(3);
        Log.Clear();
        Level = new Level(vanilla);
        foreach (var (name, at) in players) Level.Player(name, at, local: name == "Alice");
        return Level.Start();
    }

    internal static Level NewLevel(params (string, Vector3)[] players) =>
        NewLevel(new[] { Assets.Runner, Assets.Robe, Assets.Banger }, players);

    internal static bool Logged(string part) => Log.Any(l => l.Contains(part));

    internal static readonly (string, Vector3)[] Three = { ("Alice", new Vector3(6, 0, 6)), ("Bob", new Vector3(34, 0, 34)), ("Cara", new Vector3(8, 0, 10)) };

    internal static PlayerAvatar Player(string name) => Level.Players.First(p => p.playerName == name);

    internal static MimicController Spawn(Vector3 at) =>
        Level.Spawn(MimicBuilder.Setup, at).GetComponentInChildren<MimicController>(true);

    // Runs frames until the condition holds (at most the given time).
    internal static void Until(Func<bool> done, float seconds = 60f)
    {
        for (float t = 0f; t < seconds && !done(); t += 0.1f) Host.Frames(0.1f);
        Assert.True(done(), "not reached; log:\n" + string.Join("\n", Log.TakeLast(15)));
    }

    internal static void Until(string logged, float seconds = 60f) => Until(() => Logged(logged), seconds);
}
