// Stand-in for Unity's Transform: hierarchy, local and world placement.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public Transform root => parentTransform is null ? this : parentTransform.root;

    public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    /// <summary>
    /// Scales by lossyScale and then applies a single rotation, which agrees with Unity's matrix
    /// only while no rotated child sits under a non-uniformly scaled parent; lossyScale here is
    /// likewise a plain product of local scales.
    /// </summary>
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        Attach(p);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
    }

    // re-parents without keeping the world placement or calling scripts
    internal void Attach(Transform p)
    {
        parentTransform?.children.Remove(this);
        parentTransform = p;
        p?.children.Add(this);
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t.children.Find(c => c.name == part && !c.destroyed);
            if (t is null) return null;
        }
        return t;
    }

    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}
