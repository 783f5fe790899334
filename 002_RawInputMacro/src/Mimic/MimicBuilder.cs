/*
 * Builds a new enemy once per process by cloning a vanilla enemy prefab from the director's
 * difficulty lists and registering the clone through REPOLib. EnsureBuilt gathers all setups,
 * takes an explosion template from any enemy, and picks the base prefab named by the BaseEnemy
 * setting. It clones that prefab under a hidden persistent holder, strips the base enemy's
 * behaviour, visuals and sound with Ausraeumen, and removes its event decoration with
 * EventDekoWeg. It then attaches MimicController, MimicRespawn and a fresh ParticleScriptExplosion
 * to the clone. The resulting EnemySetup is published in Setup only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MEC;
using Photon.Pun;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Audio;

namespace Mimic;

internal static class MimicBuilder
{
    internal const string EnemyName = "Mimic";
    /// <summary>
    /// Used both as the clone's GameObject name and as the name of the new EnemySetup.
    /// </summary>
    internal const string PrefabName = "Enemy - Mimic";

    /// <summary>
    /// Set as soon as the vanilla lists are non-empty, so a build that fails after that point is
    /// not retried.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// Stays null unless EnsureBuilt reaches registration.
    /// </summary>
    internal static EnemySetup? Setup;
    /// <summary>
    /// Inactive parent kept across scene loads; a clone placed under it is inactive in the
    /// hierarchy, so its scripts do not start running.
    /// </summary>
    private static GameObject? _holder;

    // KI-Bausteine des Vorbilds, die in jedem Fall entfernt werden.
    private static readonly HashSet<string> Entfernen = new()
    {
        "EnemyStateRoaming", "EnemyStateChase", "EnemyStateChaseBegin",
        "EnemyStateChaseEnd", "EnemyStateChaseSlow", "EnemyStateSneak",
        "EnemyStateLookUnder", "EnemyHeadController"
    };

    // Diese Bausteine bleiben immer erhalten.
    private static readonly HashSet<string> Behalten = new()
    {
        "Enemy", "EnemyParent", "EnemyNavMeshAgent", "EnemyVision",
        "EnemyPlayerDistance", "EnemyOnScreen", "EnemyPlayerRoom",
        "EnemyRigidbody", "EnemyAttackStuckPhysObject", "EnemyStateSpawn",
        "EnemyStateDespawn", "EnemyStateStunned", "EnemyStateInvestigate",
        "EnemyGrounded", "EnemyJump", "EnemyHealth", "EnemyPitCheck"
    };

    /// <summary>Baut Prefab und Gegner-Eintrag; läuft, sobald die Gegner aufgesetzt sind.</summary>
    internal static void EnsureBuilt(EnemyDirector director)
    {
        if (_built) return;

        // Aus allen Stufen eine Liste
        var alle = new List<EnemySetup>();
        // Null lists and null entries are skipped, so a director with nothing filled in yields an
        // empty list.
        foreach (var liste in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
            if (liste != null) alle.AddRange(liste.Where(s => s != null)!);

        // Returning before _built is set lets a later call retry once the director's lists are
        // filled.
        if (alle.Count == 0)
        {
            Plugin.Log.LogWarning("Keine Vanilla-Gegner gefunden – Mimic wird später gebaut.");
            return;
        }
        _built = true;
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Vanilla-Gegner: " + string.Join(", ", alle.Select(s => s.name)));

        // Zunächst die Explosions-Vorlage sichern (von irgendeinem Gegner).
        ParticleScriptExplosion? vorlage = null;
        // Searches every loaded prefab of every setup, inactive children included; the first
        // template found ends both loops.
        foreach (var s in alle)
        {
            foreach (var p in Prefabs(s)) { vorlage = p.GetComponentInChildren<ParticleScriptExplosion>(true); if (vorlage != null) break; }
            if (vorlage != null) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Explosion von „{s.name}“."); break; }
        }
        // _built is already true here, so a missing template disables the enemy until the process
        // restarts.
        if (vorlage == null)
        {
            Plugin.Log.LogError("Keine Explosions-Vorlage im Spiel gefunden – Mimic deaktiviert.");
            return;
        }

        // Vanilla-Gegner als Grundlage wählen
        EnemySetup? quelle = null;
        GameObject? quellePrefab = null;
        // BaseEnemy is a comma-separated preference list tried in order; with "a, b" every setup
        // is checked for "a" before any is checked for "b", and empty entries are dropped.
        foreach (var wunsch in Plugin.BaseEnemy.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            foreach (var s in alle)
            {
                // Case-insensitive substring match on the setup name; the prefab must also carry
                // EnemyParent on its root.
                if (s.name.IndexOf(wunsch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var kandidat = Prefabs(s).FirstOrDefault(p => p.GetComponent<EnemyParent>() != null);
                if (kandidat != null) { quelle = s; quellePrefab = kandidat; break; }
            }
            if (quellePrefab != null) break;
        }
        if (quellePrefab == null || quelle == null)
        {
            Plugin.Log.LogError("Kein passender Vanilla-Gegner als Grundlage gefunden (Einstellung BaseEnemy).");
            return;
        }
        Plugin.Log.LogInfo($"Mimic wird auf Grundlage von „{quellePrefab.name}“ gebaut.");

        // An einem versteckten, unzerstörbaren Ort duplizieren.
        _holder = new GameObject("MimicPrefabHalter");
        // The holder is deactivated before the clone is created so the clone never becomes active.
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);

        // Only the clone is changed below; the vanilla prefab keeps all its components.
        var prefab = UnityEngine.Object.Instantiate(quellePrefab, _holder.transform);
        prefab.name = PrefabName;

        var kern = prefab.GetComponentInChildren<Enemy>(true);
        var parent = prefab.GetComponent<EnemyParent>();
        var health = prefab.GetComponentInChildren<EnemyHealth>(true);
        var rigid = prefab.GetComponentInChildren<EnemyRigidbody>(true);
        // EnemyParent is not checked here because the candidate was chosen for having it on its
        // root.
        if (kern == null || health == null || rigid == null)
        {
            Plugin.Log.LogError("Vorbild hat nicht alle nötigen Bausteine (Enemy/EnemyHealth/EnemyRigidbody).");
            return;
        }

        // Ausgangs-Mixer für Töne (aus dem Vorbild, ohne die Originale zu kopieren)
        var mixer = prefab.GetComponentsInChildren<AudioSource>(true)
            .Select(a => a.outputAudioMixerGroup)
            .FirstOrDefault(g => g != null);
        // The hierarchy is dumped before stripping so the log shows the base enemy's original
        // components; the mixer group above is read for the same reason.
        if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Aufbau Vorbild:\n" + Aufbau(prefab.transform, 0));

        // Ursprüngliche KI-Bausteine entfernen, unsichtbar und stumm machen.
        Ausraeumen(prefab);

        // Grundwerte
        health.health = Mathf.Max(1, Plugin.Health.Value);
        health.spawnValuable = true;

        // The controller sits on the object holding Enemy and is given the rigidbody's original
        // grab settings and mass before anything changes them; mass falls back to 3 when there is
        // no Rigidbody.
        var mimic = kern.gameObject.AddComponent<MimicController>();
        mimic.enemy = kern;
        mimic.koerper = rigid.transform;
        mimic.griffNormal = rigid.grabForceNeeded;
        mimic.griffZeitNormal = rigid.grabTimeNeeded;
        mimic.griffMaxNormal = rigid.grabTimeMax;
        mimic.schuettelnNormal = rigid.hasShakeRelease;
        var rb = rigid.GetComponent<Rigidbody>();
        mimic.masseNormal = rb != null ? rb.mass : 3f;
        EventDekoWeg(prefab, EnemyName); // Das Vorbild kann Event-Deko tragen.

        prefab.AddComponent<MimicRespawn>();

        mimic.mixerVorlage = mixer;

        // Besonderheit: die Explosion (vom Originalprefab gesichert).
        var explosion = kern.gameObject.AddComponent<ParticleScriptExplosion>();
        // Copies the preset and prefab references from the template; the template component stays
        // on its own prefab.
        explosion.explosionPreset = vorlage.explosionPreset;
        explosion.explosionPrefab = vorlage.explosionPrefab;
        mimic.rauch = explosion;

        // Maße des Körpers ermitteln.
        {
            // Bottom height and centre of the body are stored on the controller; the second output
            // is discarded.
            MimicAussehen.Grenzen(rigid.transform, out var boden, out _, out var mitte);
            mimic.bodenY = boden;
            mimic.mitte = mitte;
        }

        // Keine Sichtungs- oder Nähe-Musik.
        kern.SightingStinger = false;
        kern.EnemyNearMusic = false;

        // Anzeige im Menü
        parent.enemyName = EnemyName;
        parent.enemyNameLocalized = null;
        // The 1–3 setting maps to enum indices 0–2; a setting of 0 becomes 0 and 5 becomes 2.
        parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.Difficulty.Value - 1, 0, 2);

        // Reaktion bei Geräuschen als einziges Verhalten stehen lassen.
        var untersuchen = prefab.GetComponentInChildren<EnemyStateInvestigate>(true);
        if (untersuchen != null) untersuchen.OnlyEvent = true;

        // EnemySetup: dieselbe Rarität wie der Vorbild
        var neuerSetup = ScriptableObject.CreateInstance<EnemySetup>();
        neuerSetup.name = PrefabName;
        neuerSetup.rarityPreset = quelle.rarityPreset;
        neuerSetup.levelsCompletedCondition = false;
        neuerSetup.runsPlayed = 0;
        // Left empty because the prefab reaches REPOLib through the EnemyContent below.
        neuerSetup.spawnObjects = new List<PrefabRef>();

        var inhalt = ScriptableObject.CreateInstance<EnemyContent>();
        // The private fields _setup and _spawnObjects are written by reflection because they are
        // filled directly rather than through a setter.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(inhalt, neuerSetup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(inhalt, new List<GameObject> { prefab });

        Enemies.RegisterEnemy(inhalt);
        Setup = neuerSetup;
        Plugin.Log.LogInfo($"Gegner „{EnemyName}“ registriert (Stufe {Plugin.Difficulty.Value}, Leben {health.health}).");
    }

    #region helpers

    /// <summary>
    /// Yields only prefabs that resolve to non-null; a reference whose Prefab access throws is
    /// treated as not loaded and skipped.
    /// </summary>
    private static IEnumerable<GameObject> Prefabs(EnemySetup s)
    {
        if (s.spawnObjects == null) yield break;
        foreach (var o in s.spawnObjects)
        {
            GameObject? p = null;
            try { p = o?.Prefab; } catch (Exception) { /* nicht geladen */ }
            if (p != null) yield return p;
        }
    }

    private static void Ausraeumen(GameObject prefab)
    {
        var entfernt = new List<string>();
        // Three passes give a component that could not be destroyed in an earlier pass another
        // chance.
        for (int runde = 0; runde < 3; runde++)
        {
            foreach (var c in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                var name = c.GetType().Name;
                // Only the game's own scripts are considered; scripts from other assemblies stay.
                if (c.GetType().Assembly.GetName().Name != "Assembly-CSharp") continue;
                // Checked before the removal rules so that, for example, EnemyHealth survives the
                // StartsWith("Enemy") rule.
                if (Behalten.Contains(name)) continue;

                // Examples: EnemyStateChase goes by the list, EnemyHeadController by name as well,
                // HurtCollider by exact match, while ParticleScriptExplosion is exempt from the
                // Particle rule.
                bool weg = Entfernen.Contains(name)
                    || name.StartsWith("Enemy") || name.EndsWith("Anim") || name.Contains("Animation")
                    || name.StartsWith("AnimNoise")
                    || (name.Contains("Particle") && !name.StartsWith("ParticleScriptExplosion"))
                    || name == "HurtCollider" || name.Contains("Sound") || name.Contains("Eye") || name.Contains("Head");

                if (weg)
                {
                    // A name can be added more than once across passes or objects; the log below
                    // applies Distinct.
                    try { UnityEngine.Object.DestroyImmediate(c); entfernt.Add(name); }
                    catch (Exception) { }
                }
            }
        }

        // Animators are destroyed outright, while renderers, lights, particle autoplay and audio
        // are only switched off, leaving those components in place.
        foreach (var a in prefab.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(a);
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var l in prefab.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var m = ps.main; m.playOnAwake = false;
        }
        foreach (var a in prefab.GetComponentsInChildren<AudioSource>(true))
        {
            a.playOnAwake = false;
            a.mute = true;
        }

        if (Plugin.DebugLog.Value)
            Plugin.Log.LogInfo("Entfernt: " + string.Join(", ", entfernt.Distinct()));
    }

    /// <summary>
    /// Spieler tragen einen Gegner nur, wenn sich der Gegenstand "greifen" lässt.
    /// Wir geben dem Mimic bewusst eine Griffkraft von 0, damit er sich unabhängig von
    /// der Spieler-Stärke stets tragen lässt.
    /// </summary>
    private static void Greifbar(EnemyRigidbody rb, string name)
    {
        // Sets the required grab force to 0 with a new GrabForce asset and loosens the other grab
        // limits; any exception is logged as a warning and the remaining steps are skipped.
        try
        {
            // A value of -1 in this log line marks a missing GrabForce or Rigidbody.
            var vorher = $"Griffkraft {(rb.grabForceNeeded != null ? rb.grabForceNeeded.amount : -1f):0.##}, Zeit {rb.grabTimeNeeded:0.##}, Max {rb.grabTimeMax:0.##}, Masse {(rb.GetComponent<Rigidbody>() != null ? rb.GetComponent<Rigidbody>().mass : -1f):0.##}";

            var kraft = ScriptableObject.CreateInstance<GrabForce>();
            kraft.name = name + " Griffkraft";
            kraft.amount = 0f;
            rb.grabForceNeeded = kraft;

            rb.grabTimeNeeded = 0.15f;
            rb.grabTimeMax = 600f;              // bleibt greifbar, egal wie lange
            rb.hasShakeRelease = false;
            rb.grabStun = true;
            rb.grabOverride = true;
            // Keeps the existing value if it is already above 0.5.
            rb.grabStrengthTime = Mathf.Max(rb.grabStrengthTime, 0.5f);
            rb.stunFromFall = true;

            // leichter machen, damit das Tragen weniger an den Kräften zerrt
            var rbr = rb.GetComponent<Rigidbody>();
            // Caps the mass at 1.6: a mass of 3 becomes 1.6, while a mass of 1.2 stays.
            if (rbr != null) rbr.mass = Mathf.Min(rbr.mass, 1.6f);

            Plugin.Log.LogInfo($"[{name}] Greifbar gemacht (vorher: {vorher}).");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[{name}] Greifbar machen fehlgeschlagen: {e.Message}"); }
    }

    /// <summary>
    /// Entfernt die Event-Deko des Grundgegners: die Objekte der Event-Tauscher
    /// samt Tauscher sowie alle Teile mit Kürbis- oder Halloween-Namen.
    /// </summary>
    private static void EventDekoWeg(GameObject prefab, string name)
    {
        var entfernt = new List<string>();
        try
        {
            // Each swap's activation objects inside the prefab are destroyed, then the swap
            // component itself.
            foreach (var swap in prefab.GetComponentsInChildren<GameEventObjectSwap>(true))
            {
                if (swap == null) continue;
                if (swap.eventSwaps != null)
                {
                    foreach (var config in swap.eventSwaps)
                    {
                        if (config == null || config.objectsToActivate == null)
                            continue;
                        foreach (var deko in config.objectsToActivate)
                        {
                            // Objects outside the prefab's hierarchy are left alone even if a swap
                            // references them.
                            if (deko != null && deko.transform.IsChildOf(prefab.transform))
                            {
                                entfernt.Add(deko.name);
                                UnityEngine.Object.DestroyImmediate(deko);
                            }
                        }
                    }
                }
                UnityEngine.Object.DestroyImmediate(swap);
            }

            // The array is captured before any destruction; children of a destroyed object then
            // compare equal to null and are skipped by the check below.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == prefab.transform) continue;
                var n = t.name.ToLowerInvariant();
                if (n.Contains("pumpkin") || n.Contains("halloween") || n.Contains("kürbis"))
                {
                    entfernt.Add(t.name);
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[{name}] Event-Deko entfernen: {e.Message}"); }
        // Logs "keine" when nothing was removed; this line also runs after an exception.
        Plugin.Log.LogInfo($"[{name}] Event-Deko des Grundgegners entfernt: {(entfernt.Count > 0 ? string.Join(", ", entfernt) : "keine")}");
    }

    /// <summary>
    /// Returns an indented dump with two spaces per level and each object's component type names;
    /// recursion stops below depth 6, and null components are skipped.
    /// </summary>
    private static string Aufbau(Transform t, int tiefe)
    {
        var s = new StringBuilder();
        s.Append(new string(' ', tiefe * 2)).Append(t.name)
         .Append(" [").Append(string.Join(", ", t.GetComponents<Component>()
             .Where(c => c != null).Select(c => c.GetType().Name))).AppendLine("]");
        if (tiefe < 6) foreach (Transform k in t) s.Append(Aufbau(k, tiefe + 1));
        return s.ToString();
    }

    #endregion
}
