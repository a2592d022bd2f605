using UnityEngine;

namespace Matriochka;

/// <summary>The line-of-sight and reach test every watcher shares.</summary>
internal static class Reach
{
    /// <summary>
    /// A single shared buffer: hits beyond 32 are dropped, and calls must stay on the main thread.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[32];

    // Grabbable objects lighter than this never block the beam.
    internal const float HeavyMass = 4f;

    internal const float UnreachableNear = 3f;
    internal const float UnreachableTime = 3f;

    private static int mask;
    /// <summary>
    /// 0 means "not yet computed", so the mask is resolved on first use.
    /// </summary>
    private static int Mask => mask != 0 ? mask
        : mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                                   "PhysGrabObjectHinge", "StaticGrabObject");

    // ---- essentials ----

    /// <summary>Where the player's head is: the tumble body while tumbling, the
    /// local camera for the local player, the replicated camera position for
    /// anyone else, and a height above the feet as a last resort.</summary>
    internal static Vector3 Eye(PlayerAvatar p)
    {
        if (p.tumble && p.tumble.isTumbling)
            return p.tumble.transform.position + Vector3.up * 0.2f;

        if (p.isLocal)
        {
            if (Camera.main) return Camera.main.transform.position;
            if (p.localCamera) return p.localCamera.transform.position;
        }
        else if (p.clientCameraPosition != Vector3.zero)
            return p.clientCameraPosition;

        return p.transform.position + Vector3.up * (p.isCrouching ? 0.9f : 1.5f);
    }

    /// <summary>The points tested on a player: the eye, the middle of the body
    /// and just above the feet.</summary>
    internal static Vector3[] Points(PlayerAvatar p)
    {
        // Feet sit 0.2 below the tumble body, mirroring the eye 0.2 above it.
        Vector3 feet = p.tumble && p.tumble.isTumbling
            ? p.tumble.transform.position - Vector3.up * 0.2f
            : p.transform.position;
        Vector3 eye = Eye(p);
        // implausible view point: below the feet or too far off them
        if (eye.y < feet.y + 0.3f || (eye - feet).magnitude > 3f)
            eye = feet + Vector3.up * 1.5f;
        // pts is one shared array that the next call overwrites, so callers must not keep the
        // result.
        pts[0] = eye;
        // With the eye 1.5 above the feet, the middle point sits 0.825 up.
        pts[1] = Vector3.Lerp(feet, eye, .55f);
        pts[2] = feet + Vector3.up * .25f;
        return pts;
    }

    private static readonly Vector3[] pts = new Vector3[3];

    /// <summary>Does anything solid block the beam from <paramref name="a"/> to
    /// <paramref name="b"/>: the world, or a heavy, unheld grabbable object.</summary>
    internal static bool Solid(Vector3 a, Vector3 b, System.Func<PhysGrabObject, bool> ignore = null)
    {
        Vector3 d = b - a;
        float len = d.magnitude;
        // Points closer than 2 cm count as clear.
        if (len < 0.02f) return false;

        bool was = Physics.queriesHitBackfaces;
        // Backface hits let a beam starting inside a mesh collider still register it. The finally
        // block restores the global setting even if the cast throws.
        Physics.queriesHitBackfaces = true;
        int n;
        try { n = Physics.RaycastNonAlloc(a, d / len, hits, len, Mask, QueryTriggerInteraction.Ignore); }
        finally { Physics.queriesHitBackfaces = was; }

        // RaycastNonAlloc results are unsorted, so every hit is checked. Any single blocker is
        // enough.
        for (int i = 0; i < n; i++)
        {
            Collider c = hits[i].collider;
            if (!c) continue;
            // Enemy bodies and players never block the beam.
            if (c.GetComponentInParent<EnemyRigidbody>()) continue;
            if (c.GetComponentInParent<PlayerAvatar>()) continue;
            PhysGrabObject grab = c.GetComponentInParent<PhysGrabObject>();
            if (!grab && c.attachedRigidbody && !c.attachedRigidbody.isKinematic)
                continue;                                     // a loose, moving body
            // A tumbling player's body is no veil.
            if (grab && grab.GetComponent<PlayerTumble>()) continue;
            // Only heavy objects count as furniture.
            if (grab && (!grab.rb || grab.rb.mass < HeavyMass)) continue;
            // Nothing that is being held counts.
            if (grab && grab.playerGrabbing.Count > 0) continue;
            // And the caller's own exceptions.
            if (grab && ignore != null && ignore(grab)) continue;
            return true;
        }
        return false;
    }

    /// <summary>Is there a line of sight to him: any one beam gets through.</summary>
    internal static bool Sees(Vector3 from, PlayerAvatar p, System.Func<PhysGrabObject, bool> ignore = null)
    {
        Vector3[] c = Points(p);
        for (int i = 0; i < c.Length; i++)
            if (!Solid(from, c[i], ignore)) return true;
        return false;
    }

    /// <summary>Can a point of him within <paramref name="range"/> be reached by a
    /// clear beam.</summary>
    internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range, System.Func<PhysGrabObject, bool> ignore = null)
    {
        Vector3[] c = Points(p);
        for (int i = 0; i < c.Length; i++)
            if ((c[i] - from).magnitude <= range && !Solid(from, c[i], ignore)) return true;
        return false;
    }
}
