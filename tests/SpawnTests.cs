/*
 * Checks how a doll enters a level: the enemy director's weighted draw, a bonus doll after a grace
 * period, the debug key, and the quiet-point search that places dolls. Tests drive time with
 * Engine.Run and keys with Input.Press, and read outcomes from the log, MatAI.Existing and
 * MatAI.All. Points replaces the level's path points so that TryQuietPoint can be checked on exact
 * layouts. A pool weight change is undone, because it edits the director's shared list.
 */
using System.Collections.Generic;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Matriochka.Tests;

public class SpawnTests
{
    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    [Fact]
    public void TheDirectorDrawsTheDollByWeightUnlessPoolWeightIsZero()
    {
        World.Fresh();
        EnemyDirector director = EnemyDirector.instance;
        int drawn = 0;
        // 600 draws; with the doll one of two equal weights in its tier, about 300 are expected,
        // and 250 to 350 leaves room for random spread.
        for (int i = 0; i < 600; i++)
        {
            director.AmountSetup();
            if (director.enemyList.Contains(Plugin.Setup)) drawn++;
        }
        // one of two equal weights in its tier
        Assert.InRange(drawn, 250, 350);

        // Weight 0 takes the setup out of the difficulty 3 list, with a log line, so no draw picks
        // it.
        Plugin.CfgPoolWeight.Value = 0;
        try
        {
            for (int i = 0; i < 100; i++)
            {
                director.AmountSetup();
                Assert.DoesNotContain(Plugin.Setup, director.enemyList);
            }
            Assert.Contains("Removed from the regular monster picks", World.Logged);
        }
        finally
        {
            // Puts the setup back into the shared list for later tests.
            director.enemiesDifficulty3.Add(Plugin.Setup);
        }
    }

    [Fact]
    public void TheBonusDollSpawnsOnceAtAQuietPointAfterTheGrace()
    {
        World.Fresh();
        Plugin.CfgSpawnChance.Value = 100;
        // With chance 100, nothing spawns by 3.9 s and the doll exists by 5.2 s, which brackets
        // the grace period.
        Engine.Run(3.9f);
        Assert.Null(MatAI.Existing());
        Engine.Run(1.3f);
        Assert.Contains("Level Matriochka spawned at", World.Logged);
        MatAI doll = MatAI.Existing();
        Vector3 at = World.Body(doll).position;
        // It stands at least 15 m from the player, on a non-truck path point.
        Assert.True(Vector3.Distance(Flat(at), Flat(PlayerAvatar.instance.transform.position)) >= 15f);
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck && Vector3.Distance(Flat(p.transform.position), Flat(at)) < 0.01f);
        Engine.Run(5f);
        // Five more seconds bring no second bonus doll.
        Assert.Single(MatAI.All);

        World.Fresh();
        // With the chance left at its setting, the test expects a failed roll and no doll.
        Engine.Run(6f);
        Assert.Contains("Not in this level (roll", World.Logged);
        Assert.Null(MatAI.Existing());
    }

    [Fact]
    public void NoBonusDollBesideAnotherOrOnAClient()
    {
        World.Fresh();
        // A doll already in the level keeps the bonus doll away even at chance 100.
        World.Doll(new Vector3(20f, 0f, 20f));
        Plugin.CfgSpawnChance.Value = 100;
        Engine.Run(6f);
        Assert.Single(MatAI.All);
        Assert.DoesNotContain("Level Matriochka spawned", World.Logged);

        World.Fresh();
        Plugin.CfgSpawnChance.Value = 100;
        GameManager.gameMode = 1;
        // Actor 2 as master makes this a client, which spawns no bonus doll.
        PhotonNetwork.MasterClient = new Player { ActorNumber = 2 };
        Engine.Run(6f);
        // the level is marked done: back as host, it stays without a bonus doll
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        Engine.Run(6f);
        Assert.Null(MatAI.Existing());
    }

    [Fact]
    public void TheDebugKeySpawnsTheDollAheadThenBringsIt()
    {
        World.Fresh();
        Plugin.CfgDebugSpawn.Value = true;
        // The key is set to F8, so the F7 press below does nothing.
        Plugin.CfgDebugSpawnKey.Value = KeyCode.F8;
        Transform player = PlayerAvatar.instance.transform;
        Engine.Run(1f);
        Input.Press(KeyCode.F7);
        Engine.Step();
        Assert.Null(MatAI.Existing());
        Input.Press(KeyCode.F8);
        Engine.Step();
        // The doll appears 4 m in front of the player at (0, 0, -25), at height 0.2, turned to
        // face the player.
        Assert.Contains("[Debug] Matriochka spawned at (0.00, 0.20, -21.00)", World.Logged);
        MatAI doll = MatAI.Existing();
        Assert.True(Vector3.Distance(doll.transform.forward, Vector3.back) < 0.01f);

        Engine.Run(1.5f);
        // The player moves to (10, 0, 0), facing +x. A second press moves the same doll 4 m ahead
        // to (14, 0.2, 0) and resets it to Spawn, with its body 0.5 m above that point.
        player.position = new Vector3(10f, 0f, 0f);
        player.rotation = Quaternion.Euler(0f, 90f, 0f);
        Input.Press(KeyCode.F8);
        Engine.Step();
        Assert.Contains("[Debug] Matriochka brought to (14.00, 0.20, 0.00)", World.Logged);
        Assert.Single(MatAI.All);
        Assert.Equal(MatAI.State.Spawn, doll.state);
        Assert.True(Vector3.Distance(World.Body(doll).position, new Vector3(14f, 0.7f, 0f)) < 0.01f);
    }

    [Fact]
    public void TheDebugKeyWorksOnlyForTheHostInALevel()
    {
        World.Fresh(false);
        Plugin.CfgDebugSpawn.Value = true;
        Engine.Run(1f);
        Input.Press(KeyCode.F7);
        Engine.Step();
        // World.Fresh(false) gives no level, so the press is refused with a log line; here F7 is
        // pressed with the key left at its setting.
        Assert.Contains("Spawn key only works inside a level", World.Logged);

        World.Fresh();
        Plugin.CfgDebugSpawn.Value = true;
        GameManager.gameMode = 1;
        PhotonNetwork.MasterClient = new Player { ActorNumber = 2 };
        Engine.Run(1f);
        Input.Press(KeyCode.F7);
        Engine.Step();
        // A client is refused and nothing spawns.
        Assert.Contains("Only the host can spawn the Matriochka", World.Logged);
        Assert.Null(MatAI.Existing());
    }

    [Fact]
    public void ASpawnStartsAFreshFamilyAtAQuietPoint()
    {
        LevelGenerator level = World.Fresh();
        // Putting the setup into the director's list lets level generation spawn it. After 1.1 s
        // the doll is size 0 with 250 health, in Spawn and at least 15 m from the player, and a
        // second later it hunts.
        EnemyDirector.instance.enemyList.Add(Plugin.Setup);
        level.Generate();
        Engine.Run(1.1f);
        MatAI doll = MatAI.Existing();
        EnemyHealth health = doll.GetComponent<EnemyHealth>();
        Assert.Contains("[Matriochka] Spawned at", World.Logged);
        Assert.Equal((MatAI.State.Spawn, 0, 250), (doll.state, doll.size, health.healthCurrent));
        Assert.True(Vector3.Distance(World.Body(doll).position, PlayerAvatar.instance.transform.position) >= 15f);
        Engine.Run(1f);
        Assert.Equal(MatAI.State.Hunt, doll.state);

        // a split makes it medium; after a despawn and a respawn it is a new, large family
        int family = doll.familyId;
        // 130 damage from 250 leaves 120 and makes it size 1.
        health.Hurt(130, Vector3.back);
        Engine.Run(1f);
        Assert.Equal(1, doll.size);
        EnemyParent parent = doll.GetComponentInParent<EnemyParent>();
        // Despawn then Spawn reuses the same objects but resets size, health and state and gives a
        // new family id.
        parent.Despawn();
        parent.Spawn();
        Assert.Equal((0, 250, MatAI.State.Spawn), (doll.size, health.healthCurrent, doll.state));
        Assert.NotEqual(family, doll.familyId);
    }

    /// <summary>
    /// Replaces the level's path points with new ones at the given positions, each marked as a
    /// truck point or not.
    /// </summary>
    private static void Points(params (Vector3 at, bool truck)[] points)
    {
        List<LevelPoint> list = LevelGenerator.Instance.LevelPathPoints;
        list.Clear();
        foreach (var (at, truck) in points)
        {
            LevelPoint p = new GameObject("Point").AddComponent<LevelPoint>();
            p.transform.position = at;
            p.Truck = truck;
            list.Add(p);
        }
    }

    [Fact]
    public void QuietPointsAvoidTheTruckPlayersAndTheRange()
    {
        World.Fresh();
        Points((new Vector3(0f, 0f, 20f), true));
        // With only a truck point, no quiet point is found.
        Assert.False(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out _));

        // From (1, 0, 0), with range 10 to 40, the points lie 4, 29 and 61 m away, so only (30, 0,
        // 0) fits. Twenty tries rule out a lucky random pick, and the result is raised 0.1 m.
        Points((new Vector3(5f, 0f, 0f), false), (new Vector3(30f, 0f, 0f), false), (new Vector3(-60f, 0f, 0f), false));
        for (int i = 0; i < 20; i++)
        {
            Assert.True(Plugin.TryQuietPoint(new Vector3(1f, 0f, 0f), 10f, 40f, out Vector3 pos));
            Assert.Equal(new Vector3(30f, 0.1f, 0f), pos);
        }

        // near the player at (0, 0, -25): taken only when nothing else is found
        Points((new Vector3(0f, 0f, -20f), false), (new Vector3(20f, 0f, 20f), false));
        for (int i = 0; i < 20; i++)
        {
            Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 pos));
            Assert.Equal(new Vector3(20f, 0.1f, 20f), pos);
        }
        Points((new Vector3(0f, 0f, -20f), false));
        Assert.True(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 near));
        Assert.Equal(new Vector3(0f, 0.1f, -20f), near);

        // With no points at all, nothing is found.
        Points();
        Assert.False(Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out _));
    }
}
