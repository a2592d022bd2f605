/*
 * Drives a doll through its hunting behaviour in a scripted world. Each test resets the scene with
 * World.Fresh, then places the player singleton and a doll. It advances simulated time with
 * Engine.Run, Engine.Step or World.RunUntil, then checks the doll's target, state, body position,
 * the player's health, played sounds and the model's pose. Unless moved, the player stands at (0,
 * 0, -25), so dolls placed at smaller negative z sit in front of it along z. Distances go through
 * Flat so that height differences, such as a shelf or the body's hover, do not count.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Matriochka.Tests;

public class HuntTests
{
    /// <summary>
    /// Drops the height so distances and headings measure only ground movement.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    [Fact]
    public void APlayerInTheOpenIsChased()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        MatAI doll = World.Doll(new Vector3(0f, 0f, -15f));
        // Half a second lets sensing pick up the player 10 m away; the doll then moves straight
        // towards -z at the size-0 speed from the config, to two decimals.
        Engine.Run(0.5f);
        Assert.Same(player, World.Target(doll));
        Vector3 v = doll.GetComponent<EnemyNavMeshAgent>().AgentVelocity;
        Assert.Equal(Plugin.CfgSpeed[0].Value, v.magnitude, 2);
        // A dot product above 0.99 allows only about 8 degrees of drift from the straight line to
        // the player.
        Assert.True(Vector3.Dot(v.normalized, Vector3.back) > 0.99f);
        float before = Vector3.Distance(Flat(World.Body(doll).position), Flat(player.transform.position));
        Engine.Run(2f);
        // The gap must shrink by more than 2.5 m in 2 s, so an average closing speed at or below
        // 1.25 m/s fails.
        Assert.True(Vector3.Distance(Flat(World.Body(doll).position), Flat(player.transform.position)) < before - 2.5f);
    }

    [Fact]
    public void AWallHidesPlayersButOneStandingCloseIsFelt()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        player.transform.position = new Vector3(0f, 0f, -20f);
        // The 0.2 m thick wall at z -15.8 stands between the doll at -15 and the player at -20, so
        // a full second of sensing finds nobody.
        World.Box("Wall", new Vector3(0f, 1.5f, -15.8f), new Vector3(6f, 3f, 0.2f));
        MatAI doll = World.Doll(new Vector3(0f, 0f, -15f));
        Engine.Run(1f);
        Assert.Null(World.Target(doll));

        World.Fresh();
        player = PlayerAvatar.instance;
        player.transform.position = new Vector3(0f, 0f, -16.3f);
        player.isCrawling = true;
        World.Box("Wall", new Vector3(0f, 1.5f, -15.7f), new Vector3(6f, 3f, 0.2f));
        doll = World.Doll(new Vector3(0f, 0f, -15f));
        // Checked before any frame runs; here the wall at -15.7 separates a player only 1.3 m from
        // the doll.
        Assert.Null(World.Target(doll));
        player.isCrawling = false;
        // Standing up, the player behind the wall is picked up within half a second, which sight
        // through a wall alone would not explain.
        Engine.Run(0.5f);
        Assert.Same(player, World.Target(doll));
    }

    [Fact]
    public void ACrouchingPlayerIsSeenHalfAsFar()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        player.transform.position = new Vector3(0f, 0f, -27f);
        player.isCrouching = true;
        // The crouching player is 12 m away and is not picked up in 0.6 s; standing at the same
        // spot it is, so the standing range reaches 12 m and the crouched range does not.
        MatAI doll = World.Doll(new Vector3(0f, 0f, -15f));
        Engine.Run(0.6f);
        Assert.Null(World.Target(doll));
        player.isCrouching = false;
        Engine.Run(0.6f);
        Assert.Same(player, World.Target(doll));
    }

    [Fact]
    public void AHiddenPlayerIsSearchedAtTheLastKnownSpotThenGivenUp()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        MatAI doll = World.Doll(new Vector3(0f, 0f, -15f));
        Engine.Run(0.5f);
        // The spot where the doll last saw the player, used for the final distance check.
        Vector3 known = player.transform.position;
        player.transform.position = new Vector3(28f, 0f, -25f);
        // For 3.8 s after the player vanishes the doll keeps the target and logs no give-up, so
        // losing sight does not drop the target at once.
        Engine.Run(3.8f);
        Assert.Same(player, World.Target(doll));
        Assert.DoesNotContain("gives up", World.Logged);
        // Within a further 3 s the target is dropped with the hidden-player message, and the body
        // by then stands within 1.2 m of the last known spot.
        Assert.True(World.RunUntil(() => World.Target(doll) == null, 3f));
        Assert.Contains("Lost Player (hidden): gives up.", World.Logged);
        Assert.True(Vector3.Distance(Flat(World.Body(doll).position), Flat(known)) < 1.2f);

        // with no search time it gives up after LoseSightTime, far from the spot
        World.Fresh();
        Plugin.CfgSearch.Value = 0f;
        player = PlayerAvatar.instance;
        doll = World.Doll(new Vector3(0f, 0f, -10f));
        Engine.Run(0.5f);
        player.transform.position = new Vector3(28f, 0f, -25f);
        Engine.Run(3.8f);
        Assert.Same(player, World.Target(doll));
        // The target goes between 3.8 and 4.3 s after the player vanished, which brackets the
        // lose-sight time when search time is 0.
        Engine.Run(0.5f);
        Assert.Null(World.Target(doll));
        Assert.Contains("gives up", World.Logged);
    }

    [Fact]
    public void WithNobodySeenItWandersToFarLevelPoints()
    {
        World.Fresh();
        // A disabled player gives the doll nobody to sense, so it roams.
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(1f, 0f, 1f));
        Vector3 start = Flat(World.Body(doll).position);
        Engine.Run(3f);
        Vector3 now = Flat(World.Body(doll).position), heading = (now - start).normalized;
        // After 3 s it has moved over 3 m, and its heading lines up within about 2.5 degrees with
        // a non-truck level point more than 6 m from its start.
        Assert.True(Vector3.Distance(now, start) > 3f);
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints, p => !p.Truck
            && Vector3.Distance(Flat(p.transform.position), start) > 6f
            && Vector3.Dot((Flat(p.transform.position) - start).normalized, heading) > 0.999f);
    }

    [Fact]
    public void APlayerInReachIsStruckThenTheAttackCoolsDown()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        MatAI doll = World.Doll(new Vector3(0f, 0f, -20f));
        // Starting 5 m from the player, the doll must close in and enter Attack within 6 s.
        Assert.True(World.RunUntil(() => doll.state == MatAI.State.Attack, 6f));
        // The strike lands inside the first 0.24 s of the attack: health drops from 100 by exactly
        // the size-0 configured damage and the bonk plays.
        Engine.Run(0.24f);
        Assert.Equal(100 - Plugin.CfgDamage[0].Value, player.playerHealth.health);
        Assert.Contains(Sounds.Bonk, Sound.Played);
        // knocked back away from the doll and up
        Assert.True(player.rb.velocity.y > 1f && Vector3.Dot(Flat(player.rb.velocity), Vector3.back) > 5f);

        // Back in Hunt within 1 s of the strike; the time at that moment starts the cooldown
        // measurement.
        Assert.True(World.RunUntil(() => doll.state == MatAI.State.Hunt, 1f));
        float ended = Time.time;
        Assert.True(World.RunUntil(() => doll.state == MatAI.State.Attack, 3f));
        // With the player still in reach, the next attack begins 1.58 to 1.7 s after Hunt resumed,
        // which pins the cooldown.
        Assert.InRange(Time.time - ended, 1.58f, 1.7f);

        // a player who steps out of the hit window takes nothing
        player.transform.position += Vector3.back * 3f;
        // The second attack is under way when the player steps 3 m back, so health stays at one
        // hit's worth of loss.
        Engine.Run(0.5f);
        Assert.Equal(100 - Plugin.CfgDamage[0].Value, player.playerHealth.health);
    }

    [Fact]
    public void APlayerThatCannotBeStruckIsLeftForAWhile()
    {
        World.Fresh();
        PlayerAvatar player = PlayerAvatar.instance;
        // on a high shelf above the doll's reach
        player.transform.position = new Vector3(0f, 3f, -20f);
        MatAI doll = World.Doll(new Vector3(0f, 0f, -18f));
        Engine.Run(0.5f);
        // The player 3 m up on a shelf is first taken as target, then dropped within 4 s.
        Assert.Same(player, World.Target(doll));
        Assert.True(World.RunUntil(() => World.Target(doll) == null, 4f));
        // For 7.5 s after the drop it is not retaken and within the next second it is, so the
        // pause ends between 7.5 and 8.5 s.
        Engine.Run(7.5f);
        Assert.Null(World.Target(doll));
        Engine.Run(1f);
        Assert.Same(player, World.Target(doll));
    }

    [Fact]
    public void OnlyHeavyUnheldGrabbablesAndTheWorldBlockTheBeam()
    {
        World.Fresh();
        Vector3 a = new(0f, 1f, 0f), b = new(0f, 1f, 4f);
        // Reach.Solid tells whether something blocks the segment from a to b; with nothing between
        // them it is false.
        Assert.False(Reach.Solid(a, b));
        GameObject wall = World.Box("Wall", new Vector3(0f, 1f, 2f), new Vector3(2f, 2f, 0.2f));
        Assert.True(Reach.Solid(a, b));
        // Each blocker is switched off before the next case so the checks do not stack.
        wall.SetActive(false);

        // The Safe valuable, created with 8 against the cup's 2, blocks the segment on its own,
        // unless the predicate excludes its grab object.
        ValuableObject heavy = ValuableObject.Create("Safe", new Vector3(0f, 1f, 2f), 8f);
        Assert.True(Reach.Solid(a, b));
        Assert.False(Reach.Solid(a, b, g => g == heavy.physGrabObject));
        // While the player holds it, the same object no longer blocks, with no predicate passed.
        PlayerAvatar.instance.GetComponent<PhysGrabber>().Grab(heavy.physGrabObject, heavy.transform.position);
        Assert.False(Reach.Solid(a, b));
        heavy.gameObject.SetActive(false);
        ValuableObject.Create("Cup", new Vector3(0f, 1f, 2f), 2f);
        // With a null predicate, the cup at the same spot still leaves the segment clear.
        Assert.False(Reach.Solid(a, b, null));

        // colliders of a player and of an enemy body, on a layer the beam tests
        var blockers = new List<Transform> { PlayerAvatar.instance.transform, World.Body(World.Doll(new Vector3(10f, 0f, 10f))) };
        foreach (Transform owner in blockers)
        {
            GameObject part = World.Box("Part", new Vector3(0f, 1f, 3f), Vector3.one);
            part.layer = LayerMask.NameToLayer("PhysGrabObject");
            // Passing true keeps the part at (0, 1, 3) on the segment while it becomes a child of
            // the player or of the doll's body; in both cases it does not block.
            part.transform.SetParent(owner, true);
            Assert.False(Reach.Solid(a, b));
            part.SetActive(false);
        }
    }

    /// <summary>
    /// Maps Unity's 0 to 360 degree Euler angles to -180 to 180 so that small tilts either way
    /// compare as small signed numbers; 350 becomes -10.
    /// </summary>
    private static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

    [Fact]
    public void TheModelFollowsTheBodyAndAnimatesByState()
    {
        World.Fresh();
        MatAI doll = World.Doll(new Vector3(0f, 0f, -12f));
        Transform visuals = doll.transform.parent.Find("Visuals"), model = visuals.Find("MatModel"), key = model.Find("bottom/key");
        float minRoll = 0f, maxRoll = 0f;
        Quaternion keyBefore = key.localRotation;
        // 75 single frames of hunting, recording the model's roll extremes to show it sways both
        // ways.
        for (int i = 0; i < 75; i++)
        {
            Engine.Step();
            float roll = Signed(model.localRotation.eulerAngles.z);
            minRoll = Mathf.Min(minRoll, roll);
            maxRoll = Mathf.Max(maxRoll, roll);
        }
        // The visuals follow the physics body exactly, the model pitches forward 4 to 8 degrees,
        // the roll swings past 5 degrees each way, and the key's z rotation has changed.
        Assert.Equal(World.Body(doll).position, visuals.position);
        Assert.InRange(Signed(model.localRotation.eulerAngles.x), 4f, 8f);
        Assert.True(minRoll < -5f && maxRoll > 5f);
        Assert.NotEqual(keyBefore.eulerAngles.z, key.localRotation.eulerAngles.z, 1);

        Assert.True(World.RunUntil(() => doll.state == MatAI.State.Attack, 9f));
        // 0.26 s into an attack the model pitches past 15 degrees, further than while hunting.
        Engine.Run(0.26f);
        Assert.True(Signed(model.localRotation.eulerAngles.x) > 15f);
    }

    [Fact]
    public void AStunnedDollTumblesThenHuntsAgain()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        Enemy enemy = doll.GetComponent<Enemy>();
        Rigidbody rb = World.Body(doll).GetComponent<Rigidbody>();
        // The body is made airborne and tilted 30 degrees about x, so the stun has a tilt to undo.
        enemy.Grounded.grounded = false;
        rb.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
        Vector3 at = doll.transform.position;
        // A 0.5 s stun: at 0.3 s the doll is Stunned, its controller has not moved, the stun sound
        // has played and the body does not spin.
        enemy.Stun(0.5f);
        Engine.Run(0.3f);
        Assert.Equal(MatAI.State.Stunned, doll.state);
        Assert.Equal(at, doll.transform.position);
        Assert.Contains(Sounds.Stun, Sound.Played);
        Assert.Equal(Vector3.zero, rb.angularVelocity);
        // At 0.6 s the stun is over: the doll hunts again, the outro plays, and the body spins
        // about negative x, against its 30 degree tilt.
        Engine.Run(0.3f);
        Assert.Equal(MatAI.State.Hunt, doll.state);
        Assert.Contains(Sounds.StunOutro, Sound.Played);
        Assert.True(rb.angularVelocity.x < -0.1f);
    }
}
