using UnityEngine;

namespace Matriochka;

//passes heavy, fast physics hits on to the doll's AI
public class MatImpact : MonoBehaviour
{
    internal MatAI ai;
    /// <summary>
    /// Seconds left before another hit can count.
    /// </summary>
    private float cooldown;

    private void Update()
    {
        if (cooldown > 0.0f) cooldown -= Time.deltaTime;
    }

    private void OnCollisionEnter(Collision c)
    {
        // Only the master client or singleplayer judges hits, so a crash is handled once and not
        // again on each client.
        if (!ai || cooldown > 0.0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        var other = c.rigidbody;
        //players, enemies and static bodies don't count
        if (other == null || other.isKinematic || other.GetComponent<PlayerAvatar>() ||
            other.GetComponent<EnemyRigidbody>()) return;
        var obj = other.GetComponent<PhysGrabObject>();
        if (obj == null) return;

        var mass = other.mass;
        var impact = c.relativeVelocity.magnitude;

        // Both limits must be met: a heavy but slow push, or a fast light object, does nothing.
        if (mass < Plugin.CfgImpactMass.Value || impact < Plugin.CfgImpactSpeed.Value) return;

        //one crash touches many times at once: count it as one hit
        cooldown = 0.3f;
        ai.HeavyHit(obj, impact);
    }
}
