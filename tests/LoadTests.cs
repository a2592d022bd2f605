/*
 * Checks what the plugin builds when it loads: the enemy prefab, its parts, stats driven by the
 * config file, and its registration with the enemy director. It also checks how loading copes with
 * missing resources and bad data. A static constructor patches Resource.Embedded with Harmony, so
 * the WAV tests can feed bytes built by Wave to Wav.Load through the files table. The test for a
 * failed load saves the plugin's static state and restores it afterwards, along with one set of
 * Harmony patches, so later tests see the first load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Matriochka.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingBuildsAndRegistersThePrefab()
    {
        World.Fresh(false);
        GameObject prefab = Plugin.Prefab;
        Assert.Equal("Enemy - Matriochka", prefab.name);
        Assert.Same(Plugin.Holder.transform, prefab.transform.parent);
        // An inactive holder keeps the template's components from updating, and HideAndDontSave
        // keeps it out of the hierarchy and out of saved scenes.
        Assert.False(Plugin.Holder.activeSelf);
        Assert.Equal(HideFlags.HideAndDontSave, Plugin.Holder.hideFlags);

        Transform controller = prefab.transform.Find("Enable/Controller");
        Transform visuals = prefab.transform.Find("Enable/Visuals");
        Transform model = visuals.Find("MatModel");
        foreach (string part in new[] { "top/face0", "top/face1", "top/face2" }) Assert.NotNull(model.Find("bottom/" + part));
        Assert.NotNull(model.Find("bottom/key"));
        Assert.Equal(3, PrefabBuilder.Materials.Length);
        Assert.Contains(PrefabBuilder.Materials[2], model.Find("bottom").GetComponent<MeshRenderer>().sharedMaterials);
        Assert.NotNull(controller.GetComponent<MatAI>());
        Assert.NotNull(prefab.transform.Find("Enable/Rigidbody").GetComponent<MatImpact>());
        // Building needs the vanilla Valuable Thrower resource, as the failure test shows, yet its
        // thrower component and animator parts are absent from the result.
        Assert.Null(controller.GetComponent<EnemyValuableThrower>());
        Assert.Null(visuals.GetComponent<Animator>());
        Assert.Null(visuals.GetComponent<EnemyValuableThrowerAnim>());
        Assert.Equal(new[] { "Vision Transform", "MatModel" }, Names(visuals));
        Assert.Null(prefab.transform.Find("Plane"));
        Assert.NotNull(Sounds.Laugh.Sounds[1]);
        // The stun sound is the Beamer's own stun intro object, reused by reference.
        Assert.Same(Sounds.Stun, Resources.Load<GameObject>("Enemies/Enemy - Beamer").GetComponentInChildren<EnemyBeamerAnim>(true).soundStunIntro);

        // from the cfg file: LargeHealth = 250, and DifficultyTier = 7 kept to its highest, 3
        Assert.Equal(250, controller.GetComponent<EnemyHealth>().health);
        EnemyParent parent = prefab.GetComponent<EnemyParent>();
        Assert.Equal(EnemyParent.Difficulty.Difficulty3, parent.difficulty);
        Assert.Equal(240f, parent.SpawnedTimeMin);

        // The setup is registered in the difficulty 3 list under the prefab's name, with rarity
        // chance 100, and spawns the built prefab.
        EnemySetup setup = EnemyDirector.instance.enemiesDifficulty3.Find(s => s.name == "Enemy - Matriochka");
        Assert.Same(Plugin.Setup, setup);
        Assert.Equal(100f, setup.rarityPreset.chance);
        Assert.Same(prefab, setup.spawnObjects[0].Prefab);
    }

    [Fact]
    public void AMissingVanillaPrefabIsLoggedAndThePluginStillLoads()
    {
        World.Fresh(false);
        (Plugin instance, EnemySetup setup, GameObject prefab) = (Plugin.Instance, Plugin.Setup, Plugin.Prefab);
        // Making this resource path unavailable makes the second load fail part way.
        Resources.Removed.Add("Enemies/Enemy - Valuable Thrower");
        Plugin.Setup = null;
        try
        {
            // Adding a second Plugin component loads again; the failure is logged and Setup stays
            // null rather than an exception reaching the test.
            new GameObject("Second loader").AddComponent<Plugin>();
            Assert.Contains("Failed to build/register the Matriochka", World.Logged);
            Assert.Null(Plugin.Setup);
        }
        finally
        {
            Resources.Removed.Clear();
            // the second load patched again: back to one set of patches
            var harmony = new Harmony(Plugin.GUID);
            harmony.UnpatchAll(Plugin.GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);
            (Plugin.Instance, Plugin.Setup, Plugin.Prefab) = (instance, setup, prefab);
        }
    }

    /// <summary>
    /// Child names in hierarchy order, for the exact-children check.
    /// </summary>
    private static List<string> Names(Transform t)
    {
        var names = new List<string>();
        foreach (Transform c in t) names.Add(c.name);
        return names;
    }

    // wav files handed to Wav.Load in place of the embedded ones
    private static readonly Dictionary<string, byte[]> files = new();
    /// <summary>
    /// Harmony prefix: a name found in files sets the result and returns false, which skips the
    /// real Embedded; otherwise it returns true and the embedded resource is read.
    /// </summary>
    private static bool Embedded(string name, ref byte[] __result) => !files.TryGetValue(name, out __result);

    /// <summary>
    /// A static constructor runs once before the class is first used, so the patch is applied a
    /// single time.
    /// </summary>
    static LoadTests()
    {
        new Harmony("tests.wav").Patch(AccessTools.Method(typeof(Resource), nameof(Resource.Embedded)),
            prefix: new HarmonyMethod(typeof(LoadTests), nameof(Embedded)));
    }

    /// <summary>
    /// Writes a fixed header whose 16-byte PCM fmt chunk declares 2 channels at 8000 Hz, 32000
    /// bytes per second and 4-byte frames. It then appends the given chunks, each followed by a
    /// zero byte when its length is odd, as RIFF requires.
    /// </summary>
    private static byte[] Wave(int bits, params (string id, byte[] body)[] chunks)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(Encoding.ASCII.GetBytes("RIFFxxxxWAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(8000); w.Write(32000); w.Write((short)4); w.Write((short)bits);
        foreach (var (id, body) in chunks)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(body.Length);
            w.Write(body);
            if (body.Length % 2 == 1) w.Write((byte)0);
        }
        return s.ToArray();
    }

    [Fact]
    public void WavSkipsOddChunksAndRefusesWhatItCannotRead()
    {
        World.Fresh(false);
        byte[] samples = { 0, 0x40, 0, 0xC0, 0, 0x20, 0, 0 };
        // A 3-byte LIST chunk, padded to 4, sits before data, so the reader must step over it and
        // its pad byte.
        files["t.odd"] = Wave(16, ("LIST", new byte[3]), ("data", samples));
        AudioClip clip = Wav.Load("t.odd", "odd");
        // 8 data bytes spread over 2 channels of 2 bytes each give 2 frames at 8000 Hz.
        Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
        var data = new float[4];
        clip.GetData(data, 0);
        Assert.Equal(new[] { 0.5f, -0.5f, 0.25f, 0f }, data);

        // An 8-bit header and a file with no data chunk each throw with their own message.
        files["t.8bit"] = Wave(8, ("data", samples));
        Assert.Equal("only 16-bit PCM", Assert.Throws<Exception>(() => Wav.Load("t.8bit", "x")).Message);
        files["t.nodata"] = Wave(16, ("LIST", new byte[4]));
        Assert.Equal("no data chunk", Assert.Throws<Exception>(() => Wav.Load("t.nodata", "x")).Message);
    }

    [Fact]
    public void ASoundKeepsItsGoodClipsWhenAFileIsMissing()
    {
        World.Fresh(false);
        // One loadable file and one missing file: the sound keeps the single clip that loaded and
        // logs the missing one with its resource name.
        Sound s = Sounds.Make("Test", AudioManager.AudioType.Default, 1f, 1f, 0f, "pop.wav", "missing.wav");
        Assert.Single(s.Sounds);
        Assert.Contains("Sound missing.wav: Embedded resource missing: Matriochka.missing.wav", World.Logged);
    }

    [Fact]
    public void MeshDataWithBadMagicIsRefused()
    {
        // LoadMeshes is private, so it is reached by reflection, and Invoke wraps its exception in
        // TargetInvocationException; the check therefore reads InnerException.
        MethodInfo load = typeof(PrefabBuilder).GetMethod("LoadMeshes", BindingFlags.NonPublic | BindingFlags.Static);
        var e = Assert.Throws<TargetInvocationException>(() => load.Invoke(null, new object[] { Encoding.ASCII.GetBytes("OBJ\0\0\0\0\0") }));
        Assert.Equal("Bad mesh data", e.InnerException.Message);
    }
}
