// Stand-in for Unity's physics queries and bodies. Colliders are tested as world-aligned boxes;
// bodies keep their velocities but are not integrated: the host moves falling bodies.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    // the named layers the game uses, by index
    private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy" };
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    public static int NameToLayer(string name) => Array.IndexOf(names, name);

    public static int GetMask(params string[] layers)
    {
        int mask = 0;
        foreach (string l in layers) if (NameToLayer(l) >= 0) mask |= 1 << NameToLayer(l);
        return mask;
    }
}

public struct RaycastHit
{
    public Collider collider;
}

public class Collision
{
    public Rigidbody rigidbody;
    public Vector3 relativeVelocity;
}

public class Rigidbody : Component
{
    public Vector3 velocity, angularVelocity, centerOfMass;
    public float mass = 1f;
    public bool isKinematic;

    /// <summary>
    /// Changes velocity at once, even when isKinematic is set, and scales Force and Acceleration by
    /// Time.deltaTime; Unity ignores forces on a kinematic body and applies the others in its next
    /// physics step over the fixed timestep.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocity += Change(force, mode);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);

    private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
    {
        ForceMode.Force => f / mass * Time.deltaTime,
        ForceMode.Acceleration => f * Time.deltaTime,
        ForceMode.Impulse => f / mass,
        _ => f,
    };
}

public abstract class Collider : Behaviour
{
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    internal abstract (Vector3 min, Vector3 max) Box();

    internal (Vector3, Vector3) WorldBox(Vector3 center, Vector3 size)
    {
        Vector3 c = transform.TransformPoint(center), s = transform.lossyScale;
        Vector3 half = new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)) * 0.5f;
        return (c - half, c + half);
    }
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    internal override (Vector3, Vector3) Box() => WorldBox(center, size);
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;

    internal override (Vector3, Vector3) Box()
    {
        float d = radius * 2f, h = Mathf.Max(height, d);
        return WorldBox(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
    }
}

public static class Physics
{
    public static Vector3 gravity = new(0, -9.81f, 0);
    public static bool queriesHitBackfaces;

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
    {
        int n = 0;
        foreach (RaycastHit hit in Cast(origin, direction.normalized, maxDistance, layerMask, triggers))
            if (n < results.Length) results[n++] = hit;
        return n;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers)
    {
        Vector3 d = end - start;
        return Cast(start, d.normalized, d.magnitude, layerMask, triggers).Count > 0;
    }

    private static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float length, int mask, QueryTriggerInteraction triggers)
    {
        var hits = new List<RaycastHit>();
        foreach (GameObject go in GameObject.all.ToArray())
        {
            if ((mask & 1 << go.layer) == 0 || !go.activeInHierarchy) continue;
            foreach (Component c in go.components)
                if (c is Collider col && col.enabled && !(col.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                    && Enter(o, dir, col.Box(), out float t) && t <= length)
                    hits.Add(new RaycastHit { collider = col });
        }
        return hits;
    }

    // slab test; a ray starting inside a box only hits it with queriesHitBackfaces
    private static bool Enter(Vector3 o, Vector3 d, (Vector3 min, Vector3 max) box, out float t)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(dd[i]) < 1e-8f)
            {
                if (oo[i] < lo[i] || oo[i] > hi[i]) { t = 0; return false; }
                continue;
            }
            float a = (lo[i] - oo[i]) / dd[i], b = (hi[i] - oo[i]) / dd[i];
            near = MathF.Max(near, MathF.Min(a, b));
            far = MathF.Min(far, MathF.Max(a, b));
        }
        t = near >= 0 ? near : 0;
        return near <= far && far >= 0 && (near >= 0 || queriesHitBackfaces);
    }
}
