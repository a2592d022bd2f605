/*
 * Clones a stock enemy prefab under a persistent holder and strips its original behaviour,
 * animator and visual children, keeping only the vision transform. It then retunes the prefab's
 * parent timings, health, rigidbody, collider and particle colours, builds a new model and
 * attaches MatAI and MatImpact. The model comes from an embedded binary mesh file, which
 * LoadMeshes parses into named parts. Those parts are placed through the ModelLayout parent and
 * pivot tables and share three materials cut from one embedded atlas. BuildModel also fills the
 * static TopMesh, BottomMesh, TopMats, BottomMats and Materials fields, so those stay empty until
 * Build has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Matriochka;

/// <summary>
/// Turns the "Valuable Thrower" prefab ("Rugrat") into the Matriochka enemy:
/// the Rugrat's behaviour, animation and visuals are removed, a new model is built
/// under Visuals and the Matriochka's own behaviour scripts are added.
/// </summary>
internal static class PrefabBuilder
{
    /// <summary>Height of the Rigidbody pivot above the floor.</summary>
    internal const float RigidbodyHeight = 0.5f;

    // ---- shared mesh data, captured when the prefab is built ----
    internal static Mesh TopMesh, BottomMesh;
    /// <summary>
    /// Each entry indexes Materials. They are copied from the "top" and "bottom" parts at the end
    /// of BuildModel.
    /// </summary>
    internal static int[] TopMats, BottomMats;          // material index per sub-mesh
    /// <summary>
    /// The order matches the array MakeMaterials returns, and the per-sub-mesh material ids read
    /// from the mesh data index into it.
    /// </summary>
    internal static Material[] Materials;               // [lacquer, brass, inner]

    /// <summary>Builds and returns a fresh prefab copy.</summary>
    public static GameObject Build()
    {
        // A null result stops the build with an exception rather than producing a half-converted
        // enemy.
        GameObject src = Resource.Load<GameObject>("Enemies/Enemy - Valuable Thrower");
        if (src == null)
            throw new Exception("Vanilla prefab 'Enemies/Enemy - Valuable Thrower' not found");

        // Parent under our persistent holder so Instantiate() works any time.
        GameObject go = UnityEngine.Object.Instantiate(src, Plugin.Holder.transform);
        go.name = "Enemy - Matriochka";

        // If "Enable" itself is missing, enable is null and the Find on the next line throws
        // before the check below; only the three children are checked explicitly.
        Transform enable     = go.transform.Find("Enable");
        Transform controller = enable.Find("Controller");
        Transform rbTr       = enable.Find("Rigidbody");
        Transform visuals    = enable.Find("Visuals");
        if (controller == null || rbTr == null || visuals == null)
            throw new Exception("Unexpected Rugrat hierarchy (game update?)");

        // Sounds are gathered before anything is destroyed. CollectSounds logs its failures
        // instead of throwing, so the build continues without them.
        CollectSounds();

        // ------------------------------------------------------------
        // Remove everything that doesn't belong to the Matryoshka.
        // ------------------------------------------------------------
        Kill(controller.GetComponent<EnemyValuableThrower>());
        Kill(visuals.GetComponent<EnemyValuableThrowerAnim>());
        // Everything is driven from code instead of the Rugrat's Animator.
        Kill(visuals.GetComponent<Animator>());

        // Children are collected first and destroyed after the loop, because destroying them while
        // enumerating the transform would change the collection being walked.
        Transform vision = visuals.Find("Vision Transform");
        var dispose = new List<GameObject>();
        foreach (Transform child in visuals)
            if (child != vision) dispose.Add(child.gameObject);
        // The top-level Plane is removed too, when present.
        Transform plane = go.transform.Find("Plane");
        if (plane) dispose.Add(plane.gameObject);
        // DestroyImmediate removes the children at once, before BuildModel adds the new model
        // under Visuals in this same call.
        foreach (var d in dispose) UnityEngine.Object.DestroyImmediate(d);

        // ------------------------------------------------------------
        // EnemyParent: timings, difficulty
        // ------------------------------------------------------------
        var parent = go.GetComponent<EnemyParent>();
        parent.enemyName          = "Matriochka";
        parent.enemyNameLocalized = null;
        // Configured difficulty minus one, clamped to the game's range.
        parent.difficulty         = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
        //   Spawned   : 4 - 6 min
        //   Despawned : 1.5 - 2.5 min
        parent.SpawnedTimeMin   = 240f; parent.SpawnedTimeMax   = 360f;
        parent.DespawnedTimeMin = 90f;  parent.DespawnedTimeMax = 150f;

        // ------------------------------------------------------------
        // Controller: type and health
        // ------------------------------------------------------------
        controller.GetComponent<Enemy>().Type = EnemyType.Medium;
        EnemyHealth health = controller.GetComponent<EnemyHealth>();
        // Health is taken from the first CfgHealth entry, so a config change affects only prefabs
        // built afterwards.
        health.health           = Plugin.CfgHealth[0].Value;
        health.objectHurtStun   = false;   // getting hit by an object never stuns us
        health.spawnValuable    = true;

        // ------------------------------------------------------------
        // Rigidbody: movement speeds, warp distances and turn rates.
        // ------------------------------------------------------------
        EnemyRigidbody erb = rbTr.GetComponent<EnemyRigidbody>();
        // Idle and chase values are equal, so the body moves, warps and turns the same way in both
        // states.
        erb.positionSpeedIdle    = 6f;   erb.positionSpeedChase    = 6f;
        erb.distanceWarpIdle     = 1.5f; erb.distanceWarpChase     = 1.5f;
        erb.rotationSpeedIdle    = 0.6f; erb.rotationSpeedChase    = 0.6f;

        // The collider child's transform is reset so the capsule's size and centre are measured in
        // the rigidbody's own space.
        Transform col = rbTr.Find("Collider");
        if (col)
        {
            col.localScale = Vector3.one;
            col.localPosition = Vector3.zero;
            col.localRotation = Quaternion.identity;
            var cap = col.GetComponent<CapsuleCollider>();
            if (cap)
            {
                // Worked example with Heights[0] = 1: the radius is 0.26, the height 1 and centre
                // y = -0.5 + 0.5 = 0. The capsule then spans -0.5 to 0.5 around the pivot, and its
                // bottom sits at the floor 0.5 below.
                cap.direction = 1;              // Y
                cap.radius    = 0.26f * Plugin.Heights[0];
                cap.height    = Plugin.Heights[0];
                // the capsule's bottom rests on the floor, below the raised pivot
                cap.center    = new Vector3(0f, -RigidbodyHeight + Plugin.Heights[0] * .5f, 0f);
            }
            else Plugin.Log.LogError("Matriochka: Rugrat collider is not a capsule.");
        }

        // Centre of mass child, a little below the pivot.
        var com = new GameObject("Center of Mass").transform;
        // With worldPositionStays false, the local position below is relative to the rigidbody.
        // The object carries only its name and position.
        com.SetParent(rbTr, false);
        com.localPosition = new Vector3(0f, -0.25f, 0f);

        // ------------------------------------------------------------
        // Dust particles, given grey colours
        // ------------------------------------------------------------
        Transform particles = go.transform.Find("Particles");
        // A prefab without Particles is skipped silently; inactive systems are included.
        if (particles)
            foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
            {
                // main is a struct handle, but assigning startColor through the copy still writes
                // to the particle system; each particle picks a colour between the two greys.
                var m = ps.main;
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.55f, 0.57f, 0.60f), new Color(0.25f, 0.26f, 0.29f));
            }

        // ------------------------------------------------------------
        // Replace the model.
        // ------------------------------------------------------------
        Transform model = BuildModel(visuals);
        // The hurt effects need a mesh parent, and the old visuals no longer exist, so the new
        // model takes that role.
        health.meshParent = model;

        // The pivot is 0.5 above the floor, so a local y of 0.8 puts the eye 1.3 above the floor.
        if (vision)
        {
            // Vision point above the pivot, a little forward of the body.
            vision.localPosition = new Vector3(0f, 1.3f - RigidbodyHeight, 0.2f);
            vision.localRotation = Quaternion.identity;
        }

        // ------------------------------------------------------------
        // Behaviour scripts
        // ------------------------------------------------------------
        controller.gameObject.AddComponent<MatAI>();
        rbTr.gameObject.AddComponent<MatImpact>();

        return go;
    }

    private static void Kill(Component c) { if (c != null) UnityEngine.Object.DestroyImmediate(c); }

    /// <summary>First component of type <typeparamref name="T"/> on a loaded prefab
    /// (children included), or null when the prefab is missing.</summary>
    private static T AnimOf<T>(string path) where T : Component
    {
        GameObject pf = Resource.Load<GameObject>(path);
        // Passing true includes inactive children; a missing prefab yields null rather than
        // throwing.
        return pf ? pf.GetComponentInChildren<T>(true) : null;
    }

    /// <summary>Makes our own sounds and borrows stock SFX from vanilla enemy prefabs.</summary>
    private static void CollectSounds()
    {
        // An exception in any step aborts every later step, leaving the following Sounds fields
        // unset.
        try
        {
            // Each call takes a name, an audio type, three numbers and one or more embedded clip
            // file names.
            Sounds.Laugh      = Sounds.Make("Laugh",      AudioManager.AudioType.Default, 0.75f, 1f, .04f, "laugh_1.wav", "laugh_2.wav");
            Sounds.LaughSmall = Sounds.Make("LaughSmall", AudioManager.AudioType.Default, 0.5f,  1f, .08f, "laugh_small.wav");
            Sounds.Roll       = Sounds.Make("Roll",       AudioManager.AudioType.Default, 0.35f, 1f, .10f, "roll_1.wav", "roll_2.wav", "roll_3.wav");
            Sounds.Pop        = Sounds.Make("Pop",        AudioManager.AudioType.Default, 0.85f, 1f, .05f, "pop.wav");
            Sounds.Bonk       = Sounds.Make("Bonk",       AudioManager.AudioType.Default, 0.80f, 1f, .06f, "bonk.wav");
            Sounds.Tick       = Sounds.Make("Tick",       AudioManager.AudioType.Default, 0.40f, 1f, .08f, "tick_1.wav", "tick_2.wav");
            Sounds.RunDown    = Sounds.Make("RunDown",    AudioManager.AudioType.Default, 0.80f, 1f, .03f, "rundown.wav");
            Sounds.Snap       = Sounds.Make("Snap",       AudioManager.AudioType.Default, 0.85f, 1f, .05f, "snap.wav");

            // Borrowed sounds stay unset when their prefab or component cannot be found.
            var bang = AnimOf<EnemyBangAnim>("Enemies/Enemy - Bang");
            if (bang)
            {
                Sounds.Hurt  = bang.soundImpactMedium;
                Sounds.Death = bang.soundDeathSFX;
                Sounds.Break = bang.soundImpactLight;
            }
            var bowtie = AnimOf<EnemyBowtieAnim>("Enemies/Enemy - Bowtie");
            if (bowtie) Sounds.DeathSpark = bowtie.despawnSparkSound;
            var beamer = AnimOf<EnemyBeamerAnim>("Enemies/Enemy - Beamer");
            if (beamer) { Sounds.Stun = beamer.soundStunIntro; Sounds.StunOutro = beamer.soundStunOutro; }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not prepare sounds: {e.Message}"); }
    }

    // ================================================================
    // Model
    // ================================================================

    /// <summary>A part's mesh and the material index of each of its sub-meshes.</summary>
    internal struct Part { public Mesh Mesh; public int[] MatIds; }

    private static Transform BuildModel(Transform vis)
    {
        // Materials must be assigned before the loop, because MakePart reads the array for every
        // part.
        Dictionary<string, Part> parts = LoadMeshes(Resource.Embedded("Matriochka.matrio.mesh"));
        Materials = MakeMaterials();

        var model = new GameObject("MatModel").transform;
        model.SetParent(vis, false);
        // lower the model by the pivot height so its base rests on the floor
        model.localPosition = new Vector3(0f, -RigidbodyHeight, 0f);

        // This maps part names to built transforms. A child looks up its parent here, so
        // ModelLayout must list each parent before its children, or made[parent] throws;
        // parts[part] likewise throws if the mesh file lacks that name.
        var made = new Dictionary<string, Transform>();
        for (int i = 0; i < ModelLayout.Parts.Length; i++)
        {
            string part = ModelLayout.Parts[i], parent = ModelLayout.Parents[i];
            Transform up = string.IsNullOrEmpty(parent) ? model : made[parent];
            // Pivots are absolute, so a child's local position is its pivot minus its parent's.
            // For example, a parent at (0, 1, 0) and a child at (0, 1.4, 0) give the child a local
            // position of (0, 0.4, 0).
            Vector3 ppiv = string.IsNullOrEmpty(parent)
                ? Vector3.zero : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, parent)];
            made[part] = MakePart(part, parts[part], Materials, up, ModelLayout.Pivots[i] - ppiv);
        }

        // The mesh file must contain parts named "top" and "bottom", or these lookups throw.
        TopMesh = parts["top"].Mesh;            TopMats    = parts["top"].MatIds;
        BottomMesh = parts["bottom"].Mesh;      BottomMats = parts["bottom"].MatIds;
        return model;
    }

    private static Transform MakePart(string name, Part p, Material[] mats, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var ms = new Material[p.MatIds.Length];
        // Out-of-range ids are clamped to the nearest material. With three materials, id 5 uses
        // index 2 and id -1 uses index 0.
        for (int i = 0; i < ms.Length; i++) ms[i] = mats[Mathf.Clamp(p.MatIds[i], 0, mats.Length - 1)];
        mr.sharedMaterials = ms;
        return go.transform;
    }

    private static Material[] MakeMaterials()
    {
        // LoadImage replaces the 2×2 placeholder with the PNG's own size and pixels.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
        tex.LoadImage(Resource.Embedded("Matriochka.atlas.png"), markNonReadable: false);
        tex.name = "Matriochka Atlas";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        // The mipmaps are rebuilt, then the CPU copy is released, so the texture cannot be read
        // back afterwards.
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        // This flag keeps the atlas from being unloaded when no scene object references it, since
        // the materials are reused by later builds.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Borrow the shader from a Valuable's own material, falling back to Standard.
        Material baseMat = null;
        var valuable = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
        if (valuable)
        {
            var any = valuable.GetComponentInChildren<MeshRenderer>(true);
            if (any) baseMat = any.sharedMaterial;
        }
        // Without the vase material, new materials fall back to the Standard shader.
        Shader shader = baseMat ? baseMat.shader
                                : Shader.Find("Standard");

        Material Make(string n, float gloss, float metal, Color emission)
        {
            // Copying baseMat keeps its shader and all other properties; only the ones set below
            // change.
            var m = baseMat ? new Material(baseMat) : new Material(shader);
            m.name = n;
            m.mainTexture = tex;
            m.color = Color.white;
            // Each property is set only when the shader declares it, so a borrowed non-Standard
            // shader still works.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic",   metal);
            // All three calls pass black, so each material takes the else branch and has emission
            // switched off.
            if (emission.maxColorComponent > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            }
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
        return new[]
        {
            Make("Matriochka Lacquer", 0.86f, 0.30f, Color.black),
            Make("Matriochka Brass",   0.75f, 0.90f, Color.black),
            Make("Matriochka Inner",   0.20f, 0.00f, Color.black),
        };
    }

    private static Dictionary<string, Part> LoadMeshes(byte[] data)
    {
        var parts = new Dictionary<string, Part>();
        using var r = new BinaryReader(new MemoryStream(data));
        // Layout: four magic chars, a part count, then for each part a name, vertex data and
        // sub-meshes. ReadChars decodes as UTF-8 by default.
        if (new string(r.ReadChars(4)) != "FMSH") throw new Exception("Bad mesh data");
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            // The name is stored as an int32 byte length followed by UTF-8 bytes.
            string nm = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
            int vc = r.ReadInt32();
            var v = new Vector3[vc]; var nr = new Vector3[vc]; var uv = new Vector2[vc];
            // Positions, normals and UVs are three separate blocks of vc entries each, in that
            // order; reading them in another order would misalign every later value.
            for (int j = 0; j < vc; j++) v[j]  = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int j = 0; j < vc; j++) nr[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int j = 0; j < vc; j++) uv[j] = new Vector2(r.ReadSingle(), r.ReadSingle());
            // Each sub-mesh is stored as a material id, an index count and that many int32
            // indices.
            int sm = r.ReadInt32();
            var mesh = new Mesh { name = "Matriochka " + nm, vertices = v, normals = nr, uv = uv };
            // subMeshCount must be set before SetTriangles addresses sub-mesh s.
            mesh.subMeshCount = sm;
            var ids = new int[sm];
            for (int s = 0; s < sm; s++)
            {
                ids[s] = r.ReadInt32();
                int ic = r.ReadInt32();
                var idx = new int[ic];
                for (int j = 0; j < ic; j++) idx[j] = r.ReadInt32();
                mesh.SetTriangles(idx, s);
            }
            // Tangents are computed from the normals and UVs already assigned above.
            mesh.RecalculateBounds(); mesh.RecalculateTangents();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A duplicate part name replaces the earlier entry.
            parts[nm] = new Part { Mesh = mesh, MatIds = ids };
        }
        return parts;
    }
}
