/*
 * Tests the Matriochka doll's damage rules through the stub engine. Each fact resets the world
 * with World.Fresh, builds dolls, then hurts them or throws rigidbodies at them. It then advances
 * time with Engine.Step, Engine.Run or World.RunUntil and checks doll state, spawned objects and
 * the lines in World.Logged. Splitting, opening, orb drops, impact damage, pit deaths and the orb
 * spawn spot are covered, often in two scenes separated by a second World.Fresh. Objects are
 * counted with FindObjectsOfType, which in the stub sees only components on active objects, so
 * destroyed dolls, shells and orbs drop out of the counts.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Matriochka.Tests;

public class DamageTests
{
    /// <summary>
    /// Drops the height so that the distance checks below compare positions on the floor plane
    /// only.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
    private static MatAI[] Dolls() => Object.FindObjectsOfType<MatAI>();
    private static MatShell[] Shells() => Object.FindObjectsOfType<MatShell>();
    /// <summary>
    /// Only orbs whose names start with Enemy Valuable count, so the Crate grabbables made by
    /// ValuableObject.Create in the impact test are never taken for dropped orbs.
    /// </summary>
    private static ValuableObject[] Orbs() => Object.FindObjectsOfType<ValuableObject>().Where(v => v.name.StartsWith("Enemy Valuable")).ToArray();

    // a large doll split into a medium one and its medium child
    private static (MatAI main, MatAI child) Split()
    {
        PlayerAvatar.instance.isDisabled = true;
        // Single throws unless exactly one other doll is found, so World.Sized with size 1 must
        // already have the split child in the scene when it returns.
        MatAI doll = World.Sized(new Vector3(0f, 0f, 0f), 1);
        return (doll, Dolls().Single(d => d != doll));
    }

    [Fact]
    public void BelowTheThresholdADollOpensAndSplits()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        EnemyHealth health = doll.GetComponent<EnemyHealth>();
        // A fresh doll has 250 health, as the impact test shows. Taking 120 leaves 130 and it
        // keeps hunting, while 10 more leaves 120 and it starts opening, so the opening threshold
        // lies between those two values.
        health.Hurt(120, Vector3.back);
        Engine.Step();
        Assert.Equal(MatAI.State.Hunt, doll.state);
        health.Hurt(10, Vector3.back);
        Engine.Step();
        Assert.Equal(MatAI.State.Opening, doll.state);
        // The laugh must already be logged in the same step as the switch to Opening.
        Assert.Contains(Sounds.Laugh, Sound.Played);
        doll.GetComponent<Enemy>().Stun(2f);
        // A 2 s stun does not cut the opening short: the doll is still Opening at 0.7 s and has
        // split by 0.9 s, so the split lands between those times.
        Engine.Run(0.7f);
        Assert.Equal(MatAI.State.Opening, doll.state);
        Engine.Run(0.2f);

        Assert.Contains("Split: size 0 -> 2 x size 1", World.Logged);
        // The opened doll itself becomes the size 1 doll and is refilled to the configured health
        // for that size instead of keeping its 120.
        Assert.Equal((1, Plugin.CfgHealth[1].Value), (doll.size, health.healthCurrent));
        Assert.Equal(2, Shells().Length);
        Assert.All(Shells(), s => Assert.True(Vector3.Distance(Flat(s.transform.position), Flat(World.Body(doll).position)) < 1.5f));
        // The child appears only after a further 0.3 s. It shares the main doll's size and family
        // id but spawns no valuable of its own.
        Engine.Run(0.3f);
        MatAI child = Dolls().Single(d => d != doll);
        Assert.True(child.isChild);
        Assert.Equal((1, doll.familyId, false), (child.size, child.familyId, child.GetComponent<EnemyHealth>().spawnValuable));
        Assert.True(Vector3.Distance(Flat(World.Body(child).position), Flat(World.Body(doll).position)) < 1.5f);
    }

    [Fact]
    public void KilledWhileOpeningItDoesNotSplitAndTheSmallestNeverOpens()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        // 130 is the total that started the opening in the first fact. The 500 that follows kills
        // the doll mid-opening, and 1.5 s runs well past the 0.9 s a split needed there.
        doll.GetComponent<EnemyHealth>().Hurt(130, Vector3.back);
        Engine.Step();
        doll.GetComponent<EnemyHealth>().Hurt(500, Vector3.back);
        Engine.Run(1.5f);
        Assert.DoesNotContain("Split", World.Logged);
        Assert.Empty(Dolls());

        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI medium = World.Sized(new Vector3(0f, 0f, 0f), 2);
        Assert.Equal(2, medium.size);
        EnemyHealth small = medium.GetComponent<EnemyHealth>();
        // Leaves exactly 1 health, far below the 120 that opened a fresh doll, yet the size 2 doll
        // keeps hunting.
        small.Hurt(small.healthCurrent - 1, Vector3.back);
        Engine.Step();
        Assert.Equal(MatAI.State.Hunt, medium.state);
    }

    [Fact]
    public void OnlyTheLastDollOfAFamilyDropsTheOrb()
    {
        World.Fresh();
        (MatAI main, MatAI child) = Split();
        EnemyParent mainParent = main.GetComponentInParent<EnemyParent>(), childParent = child.GetComponentInParent<EnemyParent>();
        Assert.Contains(childParent, EnemyDirector.instance.enemiesSpawned);
        MatShell top = Shells().OrderBy(s => s.transform.position.y).Last();

        // With the child still alive, the main doll's death removes its parent but drops no orb.
        main.GetComponent<EnemyHealth>().Hurt(999, Vector3.back);
        Engine.Step();
        Assert.False(mainParent.Spawned);
        Assert.Empty(Orbs());

        Vector3 at = World.Body(child).position;
        child.GetComponent<EnemyHealth>().Hurt(999, Vector3.back);
        Engine.Step();
        // The family's last doll drops the one orb, within 0.1 m of where its body stood before
        // the hit.
        Assert.Single(Orbs());
        Assert.True(Vector3.Distance(Orbs()[0].transform.position, at) < 0.1f);
        Engine.Run(0.9f);
        // Assert.True goes through the stub's bool conversion, which reads false once the object
        // is destroyed. The parent lasts past 0.9 s and is gone by 1.1 s.
        Assert.True(childParent);
        Engine.Run(0.2f);
        Assert.False(childParent);
        // Compared by ReferenceEquals because the stub's == treats any two destroyed or null
        // objects as equal, which would let the destroyed parent match other dead entries.
        Assert.DoesNotContain(EnemyDirector.instance.enemiesSpawned, p => ReferenceEquals(p, childParent));

        // the shells lie on the floor, then shrink away
        Assert.InRange(top.transform.position.y, 0f, 0.2f);
        Engine.Run(7f);
        Assert.Empty(Shells());

        // a child killed first drops nothing and, dead, no longer hits the player it was swinging at
        World.Fresh();
        (main, child) = Split();
        // The 3 s stun on the main doll leaves the child as the one to go for the player, who is
        // placed 1 m to its right.
        main.GetComponent<Enemy>().Stun(3f);
        PlayerAvatar.instance.isDisabled = false;
        PlayerAvatar.instance.transform.position = World.Body(child).position + Vector3.right;
        Assert.True(World.RunUntil(() => child.state == MatAI.State.Attack, 2f));
        child.GetComponent<EnemyHealth>().Hurt(999, Vector3.back);
        // 0.95 s after the kill there is still no orb and the player keeps all 100 health, so the
        // swing that was under way never lands.
        Engine.Run(0.95f);
        Assert.Equal((0, 100), (Orbs().Length, PlayerAvatar.instance.playerHealth.health));
    }

    [Fact]
    public void HeavyFastGrabbablesHurtItAndNothingElseDoes()
    {
        World.Fresh();
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        GameObject body = World.Body(doll).gameObject;
        EnemyHealth health = doll.GetComponent<EnemyHealth>();
        Rigidbody Grabbable(float mass) => ValuableObject.Create("Crate", new Vector3(0f, 0.5f, 2f), mass).GetComponent<Rigidbody>();
        void Hit(Rigidbody rb, float speed) => Engine.Collide(body, new Collision { rigidbody = rb, relativeVelocity = Vector3.forward * speed });

        // None of these six hits may take any of the 250 health. 2 kg at 10 m/s and 8 kg at 3 m/s
        // fall short. The player's body, another doll's body, a kinematic 8 kg crate and a bare 8
        // kg Rigidbody with no grabbable all deal nothing.
        Hit(Grabbable(2f), 10f);
        Hit(Grabbable(8f), 3f);
        Hit(PlayerAvatar.instance.rb, 10f);
        Hit(World.Body(World.Doll(new Vector3(10f, 0f, 10f))).GetComponent<Rigidbody>(), 10f);
        Rigidbody still = Grabbable(8f);
        still.isKinematic = true;
        Hit(still, 10f);
        var loose = new GameObject("Loose").AddComponent<Rigidbody>();
        loose.mass = 8f;
        Hit(loose, 10f);
        Assert.Equal(250, health.healthCurrent);

        // 8 kg at 10 m/s logs 320 damage, that is 4 x 8 x 10, which is more than the 250 left and
        // kills the doll.
        Hit(Grabbable(8f), 10f);
        Assert.Contains("Heavy impact: Crate 8.0 kg at 10.0 m/s -> 320 damage", World.Logged);
        Assert.True(health.dead);

        World.Fresh();
        doll = World.Doll(new Vector3(0f, 0f, 0f));
        body = World.Body(doll).gameObject;
        health = doll.GetComponent<EnemyHealth>();
        Rigidbody crate = Grabbable(3f);
        // 3 kg at 5 m/s gives 4 x 3 x 5 = 60 by the same rule. The second, immediate hit is
        // ignored and the third, 0.32 s later, counts again, so health falls by only 120.
        Hit(crate, 5f);
        Hit(crate, 5f);
        Engine.Run(0.32f);
        Hit(crate, 5f);
        Assert.Equal(250 - 2 * 60, health.healthCurrent);
    }

    [Fact]
    public void AnUnheldDollFallingIntoAPitDiesWhole()
    {
        World.Fresh();
        // Turned on because the F7 press below is expected to log a debug teleport.
        Plugin.CfgDebugSpawn.Value = true;
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        Transform body = World.Body(doll);
        Enemy enemy = doll.GetComponent<Enemy>();
        Rigidbody rb = body.GetComponent<Rigidbody>();
        // Drops the body 7 m at 5 m/s downward while it is ungrounded, checks that it survives 0.1
        // s, then grounds it again. Each call must be covered by the exemption named beside it.
        void Fall()
        {
            enemy.Grounded.grounded = false;
            body.position += Vector3.down * 7f;
            rb.velocity = Vector3.down * 5f;
            Engine.Run(0.1f);
            Assert.False(doll.GetComponent<EnemyHealth>().dead);
            enemy.Grounded.grounded = true;
            Engine.Step();
        }
        // within 2 s of the spawn
        Fall();
        Engine.Run(2f);
        // Held by the player's grabber, the doll survives the fall even though more than 2 s have
        // passed since it spawned.
        PlayerAvatar.instance.GetComponent<PhysGrabber>().Grab(rb.GetComponent<PhysGrabObject>(), body.position);
        Fall();
        PlayerAvatar.instance.GetComponent<PhysGrabber>().Release();
        // within 2 s of a teleport
        Engine.Run(1f);
        Input.Press(KeyCode.F7);
        Engine.Step();
        Assert.Contains("[Debug] Matriochka brought to", World.Logged);
        Fall();
        Engine.Run(2f);

        // Now more than 2 s after the teleport, not held and long past its spawn, the doll dies
        // after one step from a 6.5 m drop, and whole, with no split following.
        enemy.Grounded.grounded = false;
        body.position += Vector3.down * 6.5f;
        rb.velocity = Vector3.down * 5f;
        Engine.Step();
        Assert.Contains("Fell into a pit: destroyed whole.", World.Logged);
        Assert.True(doll.GetComponent<EnemyHealth>().dead);
        Engine.Run(1f);
        Assert.DoesNotContain("Split", World.Logged);
    }

    [Fact]
    public void TheOrbSpotFollowsTheBodyAndLeavesAPitForTheFloor()
    {
        World.Fresh(false);
        // The floors span x from -10 to 10 and from 12 to 18, leaving a 2 m gap between x 10 and
        // 12 with no walkable area.
        NavMesh.AddArea(Vector3.zero, new Vector2(20f, 20f));
        NavMesh.AddArea(new Vector3(15f, 0f, 0f), new Vector2(6f, 20f));
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        Enemy enemy = doll.GetComponent<Enemy>();
        Transform body = World.Body(doll);
        // Stub Vector3 equality only allows a squared difference under 1e-10, so the spot must sit
        // on the body itself, here and after the teleport.
        Assert.Equal(body.position, enemy.CustomValuableSpawnTransform.position);
        enemy.EnemyTeleported(new Vector3(9f, 0f, 0f));
        Engine.Run(0.2f);
        Assert.Equal(body.position, enemy.CustomValuableSpawnTransform.position);

        // over the gap between x 10 and 12, the spot moves onto the floor, clear of the edge
        enemy.Grounded.grounded = false;
        // From (11, -0.5, 0) both floors are equally near: (10, 0, 0) and (12, 0, 0) each lie
        // about 1.12 away, yet the spot must end on the left floor.
        body.position = new Vector3(11f, -0.5f, 0f);
        Engine.Run(0.2f);
        Vector3 spot = enemy.CustomValuableSpawnTransform.position;
        // The spot must lie at least 0.9 m inside the edge at x 10 and no more than 3 m from it,
        // 0.6 above the floor height of 0.
        Assert.True(spot.x <= 10f - 0.9f && spot.x > 7f);
        Assert.Equal(0.6f, spot.y, 3);

        doll.GetComponent<EnemyHealth>().Hurt(999, Vector3.back);
        Engine.Step();
        Assert.Contains("Killed over a pit: its orb appears on the edge", World.Logged);
        // The orb appears exactly on the spot that was found while the body hung over the gap.
        Assert.Equal(spot, Orbs().Single().transform.position);

        World.Fresh();
        doll = World.Doll(new Vector3(0f, 0f, 0f));
        enemy = doll.GetComponent<Enemy>();
        Transform other = new GameObject("Other spot").transform;
        // A spot assigned by other code must survive 0.5 s untouched, and a log line must say that
        // it was left alone.
        enemy.CustomValuableSpawnTransform = other;
        Engine.Run(0.5f);
        Assert.Same(other, enemy.CustomValuableSpawnTransform);
        Assert.Contains("Orb spot already set by something else: left alone.", World.Logged);
    }
}
