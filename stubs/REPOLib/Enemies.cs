// Stand-in for REPOLib, the modding library through which plug-ins add enemies: an
// EnemyContent carries a setup and its prefabs; RegisterEnemy gives the setup prefab
// references and puts it into the difficulty list of the game's enemy director.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup = null;
        [SerializeField] List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static IReadOnlyList<EnemySetup> RegisteredEnemies => registered;
        static readonly List<EnemySetup> registered = new List<EnemySetup>();

        public static void RegisterEnemy(Objects.Sdk.EnemyContent content)
        {
            var setup = content.Setup;
            foreach (var prefab in content.SpawnObjects)
                setup.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/" + prefab.name, Prefab = prefab });
            registered.Add(setup);
            foreach (var director in Resources.FindObjectsOfTypeAll<EnemyDirector>())
            {
                var parent = content.SpawnObjects.Count > 0 ? content.SpawnObjects[0].GetComponent<EnemyParent>() : null;
                var difficulty = parent != null ? parent.difficulty : EnemyParent.Difficulty.Difficulty1;
                (difficulty == EnemyParent.Difficulty.Difficulty3 ? director.enemiesDifficulty3
                    : difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty1).Add(setup);
            }
        }
    }
}
