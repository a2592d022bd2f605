// Stand-in for the game's enemy director: the three difficulty lists with a few vanilla setups,
// the draw by rarity, and the spawned enemies. Also EnemySetup, RarityPreset, PrefabRef, GrabForce.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();
    public List<EnemyParent> enemiesSpawned = new();

    private void Awake()
    {
        instance = this;
        enemiesDifficulty1.Add(Vanilla("Enemy - Valuable Thrower"));
        enemiesDifficulty2.Add(Vanilla("Enemy - Bang"));
        enemiesDifficulty2.Add(Vanilla("Enemy - Bowtie"));
        enemiesDifficulty3.Add(Vanilla("Enemy - Beamer"));
    }

    private static EnemySetup Vanilla(string name)
    {
        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = name;
        setup.spawnObjects.Add(new PrefabRef { PrefabName = "Enemies/" + name, Prefab = Resources.Load<GameObject>("Enemies/" + name) });
        setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        return setup;
    }

    // one pick per difficulty, weighted by rarity
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (List<EnemySetup> list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            float total = 0f;
            foreach (EnemySetup s in list) total += s.rarityPreset.chance;
            float roll = Random.Range(0f, total);
            foreach (EnemySetup s in list)
                if ((roll -= s.rarityPreset.chance) <= 0f) { enemyList.Add(s); break; }
        }
    }

    internal List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation)
    {
        var spawned = new List<EnemyParent>();
        foreach (PrefabRef p in setup.spawnObjects)
        {
            GameObject go = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(p.PrefabName, position, rotation)
                : Instantiate(p.Prefab, position, rotation);
            spawned.Add(go.GetComponent<EnemyParent>());
        }
        enemiesSpawned.AddRange(spawned);
        return spawned;
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Enabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}

public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class GrabForce : ScriptableObject
{
    public float amount;
}
