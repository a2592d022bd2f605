// Stand-in for the REPOLib library: enemy content, registration with the director and spawning.
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        // the setup's prefabs go into the network pool, the setup into the director's list for its tier
        public static void RegisterEnemy(EnemyContent content)
        {
            EnemySetup setup = content.Setup;
            foreach (GameObject prefab in content.SpawnObjects)
            {
                setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, Prefab = prefab });
                PhotonNetwork.prefabs[prefab.name] = prefab;
            }
            EnemyDirector d = EnemyDirector.instance;
            EnemyParent parent = content.SpawnObjects[0].GetComponent<EnemyParent>();
            (parent.difficulty switch
            {
                EnemyParent.Difficulty.Difficulty1 => d.enemiesDifficulty1,
                EnemyParent.Difficulty.Difficulty2 => d.enemiesDifficulty2,
                _ => d.enemiesDifficulty3,
            }).Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true) =>
            EnemyDirector.instance.Spawn(enemySetup, position, rotation);
    }
}
