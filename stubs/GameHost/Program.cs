// The example host: loads the plug-in as BepInEx does, sets up a level with three players
// and the vanilla enemies, lets the game place its enemies (the Mimic among them through
// the test setting) and runs the level, printing what happens. A second level runs the
// Mimic as an exploder. Start: dotnet run --project stubs/GameHost
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        const string Guid = "pellera.mimic";

        public static void Main()
        {
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            Host.Print = line => { Console.WriteLine(line); lines.Add(line); };
            ManualLogSource.Listener = line => Host.Print($"[{Time.time,6:0.0}] {line}");
            PhotonNetwork.InRoom = true;
            UnityEngine.Random.InitState(7);
            Host.WatchRpcs();
            Host.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Mimic.dll")));
            foreach (var (key, value) in new (string, object)[] { ("DebugLog", true), ("TestAlwaysSpawn", true), ("ListenTime", 12f),
                ("NormalTime", 25f), ("MorphSeconds", 3f), ("ExplodeChance", 0f), ("RespawnTime", 20f) })
                Host.Set(Guid, key, value);

            // Level 1: the Mimic as a biter.
            var level = new Level(Assets.Runner, Assets.Robe, Assets.Banger);
            level.Director.amount = 1;
            var alice = level.Player("Alice", new Vector3(6f, 0f, 6f), local: true);
            var bob = level.Player("Bob", new Vector3(34f, 0f, 34f));
            var cara = level.Player("Cara", new Vector3(8f, 0f, 10f));
            level.Start();
            level.SpawnEnemies();
            var mimic = level.Director.enemiesSpawned.First(e => e.name.StartsWith("Enemy - Mimic"));
            var monster = level.Director.enemiesSpawned.First(e => e != mimic);
            Say("the other monster leaves for now");
            monster.Despawn();
            monster.DespawnedTimerSet(9999f, false);

            Until("Lauscht jetzt Bob");
            Host.Talk(bob, 3f);
            Host.Frames(5f);
            Host.Talk(bob, 2f);
            Until("state -> Tarnen");

            Say("Alice looks at the disguised Mimic");
            PhysGrabber.instance.currentlyLookingAtPhysGrabObject = mimic.GetComponentInChildren<PhysGrabObject>();
            level.ItemInfo.ItemInfoText("Monster!", true);
            Say($"item info shows \"{level.ItemInfo.text}\"{(level.ItemInfo.enemyText ? " as an enemy hint" : "")}");
            PhysGrabber.instance.currentlyLookingAtPhysGrabObject = null;

            Host.Frames(2f);
            Say("a monster comes near");
            monster.DespawnedTimerSet(0f, false);
            Host.Frames(0.2f);
            monster.Enemy.EnemyTeleported(mimic.Enemy.transform.position + new Vector3(6f, 0f, 0f));
            Host.Frames(3f);
            monster.Despawn();
            monster.DespawnedTimerSet(9999f, false);
            Say("the monster is gone");

            Until("Sieht Cara");
            Say("Cara crawls up to it");
            cara.isCrawling = true;
            cara.transform.position = mimic.Enemy.transform.position + (cara.transform.position - mimic.Enemy.transform.position).normalized * 3f;
            Host.Frames(3f);
            var model = Resources.FindObjectsOfTypeAll<Animator>().First(a => a.gameObject.name == "MimicAussehen");
            Say($"its model stands at {model.transform.position} by its body at {mimic.Enemy.transform.position}, crawling: {model.GetBool("Crawling")}");
            cara.isCrawling = false;
            Host.Talk(cara, 2f);
            Until("Sticht");
            Say("Alice and Cara run away");
            alice.transform.position = new Vector3(36f, 0f, 36f);
            cara.transform.position = new Vector3(36f, 0f, 32f);
            Until("state -> Tarnen");
            Say("Alice and Cara come back");
            alice.transform.position = new Vector3(6f, 0f, 6f);
            cara.transform.position = new Vector3(8f, 0f, 10f);
            Until("Sieht ");
            Say("Alice stuns the Mimic and hits it");
            mimic.Enemy.GetComponent<EnemyStateStunned>().Set(2f);
            Host.Frames(0.5f);
            mimic.Enemy.Health.Hurt(30, Vector3.forward);
            Host.Frames(5f);
            Say("Alice and Cara fight back");
            mimic.Enemy.Health.Hurt(200, Vector3.forward);
            Until("state -> Lauschen");

            // Level 2: the Mimic as an exploder; a new level clears the recorded voices.
            level.Unload();
            Host.Set(Guid, "ExplodeChance", 1f);
            level = new Level(Assets.Runner, Assets.Robe, Assets.Banger);
            level.Director.amount = 1;
            alice = level.Player("Alice", new Vector3(6f, 0f, 6f), local: true);
            bob = level.Player("Bob", new Vector3(34f, 0f, 34f));
            level.Player("Cara", new Vector3(8f, 0f, 10f));
            level.Start();
            level.SpawnEnemies();
            mimic = level.Director.enemiesSpawned.First(e => e.name.StartsWith("Enemy - Mimic"));
            monster = level.Director.enemiesSpawned.First(e => e != mimic);
            Say("the other monster leaves for now");
            monster.Despawn();
            monster.DespawnedTimerSet(9999f, false);
            Until("Lauscht jetzt");
            Host.Talk(bob, 3f);
            Until("Nach der Explosion entfernt");
            Host.Frames(25f);
        }

        static readonly List<string> lines = new List<string>();

        // Runs frames until a printed line holds the text (two minutes at most, then says so).
        static void Until(string text)
        {
            int from = lines.Count;
            for (float t = 0f; t < 120f; t += 0.1f)
            {
                if (lines.Skip(from).Any(l => l.Contains(text))) return;
                Host.Frames(0.1f);
            }
            Say($"gave up waiting for \"{text}\" after 120 s");
        }

        static void Say(string what) => Host.Print($"[{Time.time,6:0.0}] host: {what}");
    }
}
