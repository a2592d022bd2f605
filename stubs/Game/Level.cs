// Stand-in for the game's level: the generator with its path points and a truck point, and the
// valuables. Lay and Generate are the host's part, shared by the example and the tests.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();

    private void Awake() => Instance = this;

    /// <summary>Host side: a flat 60 x 60 m floor, a truck point at (0, 0, -25), a grid of level
    /// points 20 m apart, the local player at the truck and three valuables.</summary>
    public static LevelGenerator Lay()
    {
        NavMesh.AddArea(Vector3.zero, new Vector2(60f, 60f));
        new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        LevelGenerator level = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        level.AddPoint(new Vector3(0f, 0f, -25f), true);
        for (int x = -20; x <= 20; x += 20)
            for (int z = -20; z <= 20; z += 20) level.AddPoint(new Vector3(x, 0f, z), false);
        PlayerAvatar.Create("Player", new Vector3(0f, 0f, -25f), true);
        for (int i = 0; i < 3; i++) ValuableObject.Create("Valuable " + i, new Vector3(-10f + 10f * i, 0.2f, 10f), 1f);
        return level;
    }

    private void AddPoint(Vector3 position, bool truck)
    {
        LevelPoint p = new GameObject(truck ? "Truck Point" : "Level Point").AddComponent<LevelPoint>();
        p.transform.position = position;
        p.Truck = truck;
        LevelPathPoints.Add(p);
    }

    /// <summary>Host side: the director's picks enter the level at level points, then it is generated.</summary>
    public void Generate()
    {
        foreach (EnemySetup setup in EnemyDirector.instance.enemyList)
            EnemyDirector.instance.Spawn(setup, LevelPathPoints[Random.Range(1, LevelPathPoints.Count)].transform.position, Quaternion.identity);
        EnemyDirector.instance.enemyList.Clear();
        Generated = true;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public float dollarValueCurrent = 1000f;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Add(this);
    }

    /// <summary>Host side: a grabbable valuable of <paramref name="mass"/> kg.</summary>
    public static ValuableObject Create(string name, Vector3 position, float mass)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<PhysGrabObject>();
        return go.AddComponent<ValuableObject>();
    }
}
