/*
 * Tests the doll's wind-up spring, its back key and its inner dolls inside a simulated world. Each
 * test resets with World.Fresh, disables the player, changes any Plugin setting before spawning
 * the doll, then advances time with Engine.Run. It then checks the doll's state, speed, grab and
 * health values, played sounds and log lines.
 */
using UnityEngine;
using Xunit;

namespace Matriochka.Tests;

public class WindTests
{
    /// <summary>
    /// Zero means the doll is standing still.
    /// </summary>
    private static float Speed(MatAI doll) => doll.GetComponent<EnemyNavMeshAgent>().AgentVelocity.magnitude;

    [Fact]
    public void TheSpringRunsDownSlowsAndRewinds()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        // After 14 s the doll still moves at the first configured speed.
        Engine.Run(14f);
        Assert.Equal(Plugin.CfgSpeed[0].Value, Speed(doll), 0.001f);
        // This starts above any expected speed and keeps the last positive Hunt speed before
        // RunDown, which must lie between 0.59 and 0.7.
        float slowest = 9f;
        // This polls for up to 6.2 s and is true once the doll enters RunDown.
        Assert.True(World.RunUntil(() =>
        {
            if (doll.state == MatAI.State.Hunt && Speed(doll) > 0f) slowest = Speed(doll);
            return doll.state == MatAI.State.RunDown;
        }, 6.2f));
        Assert.InRange(slowest, 0.59f, 0.7f);
        Assert.Contains(Sounds.RunDown, Sound.Played);
        // The rewind ends between 3.5 and 3.7 s into RunDown, with the doll motionless until then.
        Engine.Run(3.5f);
        Assert.Equal((MatAI.State.RunDown, 0f), (doll.state, Speed(doll)));
        Engine.Run(0.2f);
        Assert.Equal(MatAI.State.Hunt, doll.state);

        World.Fresh();
        // With wind-up off, 25 s never leaves Hunt.
        Plugin.CfgWindUp.Value = false;
        PlayerAvatar.instance.isDisabled = true;
        doll = World.Doll(new Vector3(0f, 0f, 0f));
        Engine.Run(25f);
        Assert.Equal(MatAI.State.Hunt, doll.state);
    }

    [Fact]
    public void HoldingTheKeyFromBehindDrainsTheSpringUntilItShakesFree()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        Transform key = doll.transform.parent.Find("Visuals/MatModel/bottom/key");
        PhysGrabObject body = World.Body(doll).GetComponent<PhysGrabObject>();
        PhysGrabber hand = PlayerAvatar.instance.GetComponent<PhysGrabber>();

        // A grab at the key's position counts as holding the key, and the spring runs down between
        // 1.4 and 1.55 s.
        hand.Grab(body, key.position);
        Engine.Run(1.4f);
        Assert.Equal(MatAI.State.Hunt, doll.state);
        Engine.Run(0.15f);
        Assert.Equal(MatAI.State.RunDown, doll.state);

        // held, it does not rewind until KeyHoldMax, then everyone is shaken off
        Engine.Run(8.5f);
        Assert.Equal(MatAI.State.RunDown, doll.state);
        Assert.Contains(body.playerGrabbing, g => g == hand);
        // The shake-off releases every grabber, throws the body up at 2 or more and plays the snap
        // sound.
        Engine.Run(0.2f);
        Assert.Contains("Key held 8.0 s: shakes everyone off.", World.Logged);
        Assert.Empty(body.playerGrabbing);
        Assert.True(body.rb.velocity.y >= 2f);
        Assert.Contains(Sounds.Snap, Sound.Played);

        // during the cooldown the key ignores grabs: it rewinds all the same
        hand.Grab(body, key.position);
        // 3.2 s later the doll is back in Hunt despite the renewed grab.
        Engine.Run(3.2f);
        Assert.Equal(MatAI.State.Hunt, doll.state);

        // in front of the body the key does not count
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        doll = World.Doll(new Vector3(0f, 0f, 0f));
        key = doll.transform.parent.Find("Visuals/MatModel/bottom/key");
        hand = PlayerAvatar.instance.GetComponent<PhysGrabber>();
        // Offsetting the grab point 0.42 along the Visuals forward axis puts it in front of the
        // body.
        hand.Grab(World.Body(doll).GetComponent<PhysGrabObject>(), key.position + doll.transform.parent.Find("Visuals").forward * 0.42f);
        Engine.Run(2f);
        Assert.Equal(MatAI.State.Hunt, doll.state);
    }

    [Fact]
    public void InnerDollsAreCarriedAndSlammedByHand()
    {
        World.Fresh();
        PlayerAvatar.instance.isDisabled = true;
        MatAI doll = World.Doll(new Vector3(0f, 0f, 0f));
        EnemyRigidbody erb = World.Body(doll).GetComponent<EnemyRigidbody>();
        EnemyHealth health = doll.GetComponent<EnemyHealth>();
        // These are the baseline grab thresholds and impact damages, with impactHurt off.
        Assert.Equal((0.5f, 0.5f, 10, 20, 40, false), (erb.grabForceNeeded.amount, erb.grabTimeNeeded,
            health.impactLightDamage, health.impactMediumDamage, health.impactHeavyDamage, health.impactHurt));

        PlayerAvatar.instance.GetComponent<PhysGrabber>().Grab(erb.physGrabObject, erb.transform.position);
        foreach (int size in new[] { 1, 2 })
        {
            EnemyHealth h = health;
            // This leaves a quarter of maximum health, after which grabbing must need only 0.1
            // force and time.
            h.Hurt(h.healthCurrent - h.health / 4, Vector3.back);
            Engine.Run(1.2f);
            int d = size == 1 ? Plugin.CfgSlamDamage[1].Value : Plugin.CfgSlamDamage[2].Value;
            Assert.Equal((0.1f, 0.1f), (erb.grabForceNeeded.amount, erb.grabTimeNeeded));
            // Setting health to a known value lets each slam's damage be measured.
            h.healthCurrent = 999;
            var detector = erb.GetComponent<PhysGrabObjectImpactDetector>();
            detector.Slam(0);
            // Integer division gives half of d, so d = 15 costs 7.
            Assert.Equal(999 - d / 2, h.healthCurrent);
            detector.Slam(1);
            detector.Slam(2);
            // For example, d = 10 costs 5 + 10 + round(16.0) = 31, leaving 968.
            Assert.Equal(999 - d / 2 - d - Mathf.RoundToInt(d * 1.6f), h.healthCurrent);
            h.healthCurrent = h.health;
        }
        // killed small and spawned again, it is the large doll that impacts do not hurt
        health.Hurt(health.healthCurrent, Vector3.back);
        doll.GetComponentInParent<EnemyParent>().Spawn();
        Assert.Equal((0, false), (doll.size, health.impactHurt));

        World.Fresh();
        // With one-hand carrying off, a size 2 doll keeps the baseline values.
        Plugin.CfgOneHand.Value = false;
        PlayerAvatar.instance.isDisabled = true;
        doll = World.Sized(new Vector3(0f, 0f, 0f), 2);
        erb = World.Body(doll).GetComponent<EnemyRigidbody>();
        health = doll.GetComponent<EnemyHealth>();
        Assert.Equal((0.5f, 0.5f, 10, 20, 40, false), (erb.grabForceNeeded.amount, erb.grabTimeNeeded,
            health.impactLightDamage, health.impactMediumDamage, health.impactHeavyDamage, health.impactHurt));
    }
}
