// Stand-in for the game's resources as Unity's Resources.Load gives them: the vanilla prefabs the
// plug-in borrows, built here with the hierarchy and components of the game's.
using System;
using System.Collections.Generic;
using Photon.Pun;

namespace UnityEngine;

public static class Resources
{
    /// <summary>Host side: paths a game update removed.</summary>
    public static readonly HashSet<string> Removed = new();
    private static readonly Dictionary<string, GameObject> loaded = new();
    private static GameObject holder;

    public static T Load<T>(string path) where T : Object
    {
        if (Removed.Contains(path)) return null;
        if (!loaded.TryGetValue(path, out GameObject go))
        {
            // Only these five paths exist, each built in code on its first load and then cached;
            // Unity finds any asset placed under a Resources folder.
            go = path switch
            {
                "Enemies/Enemy - Valuable Thrower" => Enemy("Enemy - Valuable Thrower", typeof(EnemyValuableThrowerAnim)),
                "Enemies/Enemy - Bang" => Enemy("Enemy - Bang", typeof(EnemyBangAnim)),
                "Enemies/Enemy - Bowtie" => Enemy("Enemy - Bowtie", typeof(EnemyBowtieAnim)),
                "Enemies/Enemy - Beamer" => Enemy("Enemy - Beamer", typeof(EnemyBeamerAnim)),
                "Valuables/03 Medium/Valuable Manor Vase" => Vase(),
                _ => null,
            };
            if (go) loaded[path] = go;
        }
        // Any T other than GameObject or Object comes back null from this cast; Unity also loads
        // textures, materials and other asset types by path.
        return go as T;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        if (!holder)
        {
            // prefabs stay out of play under an inactive holder that no scene unloads
            holder = new GameObject("Resources");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        var go = new GameObject(name) { layer = parent ? parent.layer : 0 };
        go.transform.SetParent(parent ? parent.transform : holder.transform, false);
        return go;
    }

    private static GameObject Enemy(string name, Type anim)
    {
        GameObject root = Child(null, name), enable = Child(root, "Enable"), controller = Child(enable, "Controller");
        EnemyParent parent = root.AddComponent<EnemyParent>();
        Enemy enemy = controller.AddComponent<Enemy>();
        EnemyHealth health = controller.AddComponent<EnemyHealth>();
        controller.AddComponent<EnemyStateSpawn>();
        controller.AddComponent<PhotonView>();
        if (anim == typeof(EnemyValuableThrowerAnim)) controller.AddComponent<EnemyValuableThrower>();
        EnemyNavMeshAgent agent = controller.AddComponent<EnemyNavMeshAgent>();

        GameObject body = Child(enable, "Rigidbody");
        body.layer = LayerMask.NameToLayer("Enemy");
        body.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        EnemyRigidbody erb = body.AddComponent<EnemyRigidbody>();
        Rigidbody rb = body.AddComponent<Rigidbody>();
        rb.mass = 5f;
        body.AddComponent<PhysGrabObjectImpactDetector>();
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        EnemyGrounded grounded = body.AddComponent<EnemyGrounded>();
        CapsuleCollider capsule = Child(body, "Collider").AddComponent<CapsuleCollider>();
        capsule.radius = 0.3f;
        capsule.height = 1f;

        GameObject visuals = Child(enable, "Visuals");
        visuals.AddComponent<Animator>();
        Component a = visuals.AddComponent(anim);
        Child(visuals, "Vision Transform");
        Child(visuals, "Mesh").AddComponent<MeshRenderer>();
        Child(Child(root, "Particles"), "Dust").AddComponent<ParticleSystem>();
        Child(root, "Plane").AddComponent<MeshRenderer>();

        parent.enemyName = name[8..];
        parent.difficulty = EnemyParent.Difficulty.Difficulty1;
        parent.Enable = enable;
        parent.Enemy = enemy;
        parent.SpawnedTimeMin = parent.SpawnedTimeMax = 200f;
        parent.DespawnedTimeMin = parent.DespawnedTimeMax = 100f;
        enemy.EnemyParent = parent;
        enemy.NavMeshAgent = agent;
        enemy.Rigidbody = erb;
        enemy.Health = health;
        enemy.Grounded = grounded;
        enemy.HasRigidbody = enemy.HasHealth = enemy.HasGrounded = true;
        erb.enemy = enemy;
        erb.rb = rb;
        erb.physGrabObject = grab;
        erb.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        erb.grabForceNeeded.amount = 0.5f;
        erb.grabTimeNeeded = 0.5f;
        health.health = 150;

        // the borrowed sounds
        foreach (var f in a.GetType().GetFields())
            if (f.FieldType == typeof(Sound))
                f.SetValue(a, new Sound { Sounds = new[] { AudioClip.Create(f.Name, 441, 1, 44100, false) } });
        return root;
    }

    private static GameObject Vase()
    {
        GameObject root = Child(null, "Valuable Manor Vase");
        Child(root, "Mesh").AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Hurtable")) { name = "Manor Vase" } };
        return root;
    }
}
