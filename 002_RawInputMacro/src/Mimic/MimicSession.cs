/*
 * Keeps one persistent object alive for the whole game and polls three things every frame. It
 * reloads the configuration when the file's last write time changes, logs voice recorder counters,
 * and watches the LevelGenerator instance to detect a new level. On a new level it clears the
 * voice bank and lets the host roll once whether to spawn the creature on a navmesh spot. Clients
 * request voices from the host once three seconds have passed and generation has finished.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Extensions;
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Mimic;

// Runtime glue: the config file watcher and the per-level spawn roll
class MimicSession : MonoBehaviour
{
    internal static MimicSession Instance { get; private set; }

    ConfigFile config;

    internal static void Create(ConfigFile config)
    {
        var go = new GameObject("Mimic.Session")
        {
            // Hidden, unsaved and kept when unused assets are unloaded
            hideFlags = HideFlags.HideAndDontSave
        };
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<MimicSession>();
        Instance.config = config;
        // Seeding the time here stops the first check from reloading an unchanged file.
        Instance.configWriteTime = Instance.ReadWriteTime();
    }

    // Config reload watcher
    DateTime configWriteTime;
    float nextConfigCheck;

    /// <summary>
    /// A new LevelGenerator instance id marks a new level.
    /// </summary>
    int levelId = 0;
    bool spawnRolled = false;
    int loggedClips = 0;
    /// <summary>
    /// Starting at 0 makes the first summary log on the first frame.
    /// </summary>
    float voiceReportAt = 0f;
    /// <summary>
    /// A value of -1 means no voice request is pending.
    /// </summary>
    float voiceRequestAt = -1f;

    void Update()
    {
        ConfigTick();
        VoiceDiagnostics();

        var gen = LevelGenerator.Instance;
        // A missing generator counts as id 0, so losing the generator also resets the level state.
        int id = gen ? gen.GetInstanceID() : 0;
        if (id != levelId)
        {
            levelId = id;
            VoiceBank.Clear();
            voiceRequestAt = Time.time + 3f;
            spawnRolled = false;
        }
        SpawnTick(gen);

        // Fires only once per level, because it resets to -1 until the next level change sets a
        // new time. It also waits for generation to finish if that takes longer than 3 s.
        if (voiceRequestAt >= 0f && Time.time >= voiceRequestAt && gen && gen.Generated)
        {
            voiceRequestAt = -1f;
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                VoiceBank.RequestAll();   // clients request from the host
        }
    }

    void SpawnTick(LevelGenerator gen)
    {
        if (spawnRolled || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        bool ok = gen && gen.Generated && SemiFunc.RunIsLevel()
                  && !SemiFunc.RunIsShop() && !SemiFunc.RunIsArena();
        if (!ok || !Plugin.Setup)
            return;
        // Set before the roll so that a failed roll, a missing spot or a failed spawn is not
        // retried in the same level.
        spawnRolled = true;

        // Roll the spawn chance unless OnlyMimic is set
        if (!Plugin.OnlyMimic.Value && UnityEngine.Random.value >= Plugin.SpawnChance.Value)
        {
            Plugin.Log.LogInfo($"No mimic in this level (SpawnChance {Plugin.SpawnChance.Value:0.##}).");
            return;
        }

        Plugin.Log.LogInfo("A mimic will hide in this level.");
        Vector3? spot = Spots.FindSpot(false, false);
        if (spot == null)
        {
            Plugin.Log.LogWarning("Mimic: no spot on the navmesh to spawn it.");
            return;
        }

        List<EnemyParent> spawned = Enemies.SpawnEnemy(Plugin.Setup, spot.Value, Quaternion.identity, true);
        if (spawned == null || spawned.Count == 0)
            Plugin.Log.LogWarning("Mimic: REPOLib couldn't spawn it.");
    }

    DateTime ReadWriteTime()
    {
        // Any error while reading the time yields the default value.
        try { return File.GetLastWriteTimeUtc(config.ConfigFilePath); } catch { return default; }
    }

    void ConfigTick()
    {
        // Unscaled time keeps the once-per-second check running while the game's time scale is 0.
        if (config == null || Time.unscaledTime < nextConfigCheck)
            return;
        nextConfigCheck = Time.unscaledTime + 1f;
        DateTime ts = ReadWriteTime();
        if (ts == configWriteTime)
            return;
        configWriteTime = ts;
        try
        {
            config.Reload();
            // Voice recorder settings are reapplied only after the new values have been loaded.
            VoiceRecorder.RefreshSettings();
            Plugin.Log.LogInfo("Config reloaded.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Config reload failed (file mid-save?): {e.Message}");
            configWriteTime = default;   // retry
        }
    }

    void VoiceDiagnostics()
    {
        int recorded = VoiceRecorder.RecordedCount;
        if (recorded != loggedClips)
        {
            loggedClips = recorded;
            Plugin.Log.LogInfo($"Recorded voice clip #{recorded} ({VoiceRecorder.LastClipSeconds:0.0} s).");
        }
        if (Time.unscaledTime >= voiceReportAt)
        {
            voiceReportAt = Time.unscaledTime + 60f;
            Plugin.Log.LogInfo($"Voice: {VoiceRecorder.FrameCount} mic frames ({VoiceRecorder.ActiveFrameCount} active), {recorded} clips recorded, noise {VoiceRecorder.NoiseFloor:0.0000}, peak {VoiceRecorder.PeakRms:0.0000}, open segment {VoiceRecorder.OpenSegmentSeconds:0.0} s.");
            // Resetting here makes each summary report the peak since the previous summary.
            VoiceRecorder.PeakRms = 0f;
        }
    }
}
