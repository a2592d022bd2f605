using System;
using System.IO;
using System.Reflection;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Matriochka.Tests;

// the host: the game boots once with the plug-in loaded as BepInEx does; each test starts on a fresh scene
internal static class World
{
    internal static readonly StringWriter Log = new();

    static World()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg"), "[Spawn]\nDifficultyTier = 7\n\n[Sizes]\nLargeHealth = 250\n");
        Console.SetOut(Log);
        var game = new GameObject("Game");
        UnityEngine.Object.DontDestroyOnLoad(game);
        game.AddComponent<EnemyDirector>();
        game.AddComponent<Plugin>();
    }

    /// <summary>A fresh single-player scene with default settings, and a generated level unless told otherwise.</summary>
    internal static LevelGenerator Fresh(bool level = true)
    {
        Engine.LoadScene();
        UnityEngine.Random.InitState(1);
        EnemyDirector.instance.enemyList.Clear();
        GameManager.gameMode = 0;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        LocalizationSettings.SelectedLocale = null;
        Plugin.CfgSpawnChance.Value = 0;
        Plugin.CfgPoolWeight.Value = 100;
        Plugin.CfgDebugSpawn.Value = false;
        Plugin.CfgDebugSpawnKey.Value = KeyCode.F7;
        Plugin.CfgWindUp.Value = true;
        Plugin.CfgOneHand.Value = true;
        Lang.Cfg.Value = "Auto";
        Plugin.CfgSearch.Value = 6f;
        // one frame without a level, so the plug-in forgets the last one
        Engine.Step();
        Log.GetStringBuilder().Clear();
        Sound.Played.Clear();
        PhotonView.Sent.Clear();
        if (!level) return null;
        LevelGenerator generator = LevelGenerator.Lay();
        generator.Generate();
        return generator;
    }

    /// <summary>A doll spawned at a point as the plug-in spawns one, run until it hunts.</summary>
    internal static MatAI Doll(Vector3 at)
    {
        MatAI.SkipTeleportUntil = Time.time + 5f;
        EnemyParent parent = Enemies.SpawnEnemy(Plugin.Setup, at, Quaternion.identity, false)[0];
        Engine.Run(2.1f);
        return parent.GetComponentInChildren<MatAI>(true);
    }

    /// <summary>A doll split from large down to <paramref name="size"/>.</summary>
    internal static MatAI Sized(Vector3 at, int size)
    {
        MatAI doll = Doll(at);
        for (int i = 0; i < size; i++)
        {
            EnemyHealth health = doll.GetComponent<EnemyHealth>();
            health.Hurt(health.healthCurrent - health.health / 4, Vector3.back);
            Engine.Run(1.2f);
        }
        return doll;
    }

    internal static Transform Body(MatAI doll) => doll.transform.parent.Find("Rigidbody");
    internal static string Logged => Log.ToString();
    internal static PlayerAvatar Target(MatAI doll) => Field<PlayerAvatar>(doll, "targetPlayer");
    internal static T Field<T>(MatAI doll, string name) => (T)typeof(MatAI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(doll);

    /// <summary>Frames until the condition holds, at most <paramref name="seconds"/>.</summary>
    internal static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            Engine.Step();
        }
        return done();
    }

    internal static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
}
