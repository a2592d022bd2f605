// Stand-in for Unity's NavMesh: flat floor areas that the host lays; a gap between them is a pit.
using System.Collections.Generic;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position, normal;
    public float distance;
    public bool hit;
}

public static class NavMesh
{
    public const int AllAreas = -1;
    internal static readonly List<(Vector3 min, Vector3 max)> areas = new();

    /// <summary>Host side: a walkable rectangle at height <paramref name="center"/>.y.</summary>
    public static void AddArea(Vector3 center, Vector2 size)
    {
        var half = new Vector3(size.x * 0.5f, 0, size.y * 0.5f);
        areas.Add((center - half, center + half));
    }

    /// <summary>
    /// areaMask is ignored here and in FindClosestEdge, unlike Unity, which only searches the areas
    /// in the mask.
    /// </summary>
    public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        float best = maxDistance;
        foreach (var (min, max) in areas)
        {
            var p = new Vector3(Mathf.Clamp(source.x, min.x, max.x), min.y, Mathf.Clamp(source.z, min.z, max.z));
            float d = Vector3.Distance(p, source);
            if (d <= best) { best = d; hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true }; }
        }
        return hit.hit;
    }

    // the nearest border of the area under the point; the normal points into the area
    public static bool FindClosestEdge(Vector3 source, out NavMeshHit hit, int areaMask)
    {
        hit = default;
        if (!SamplePosition(source, out NavMeshHit on, float.MaxValue, areaMask)) return false;
        foreach (var (min, max) in areas)
        {
            Vector3 p = on.position;
            if (p.x < min.x || p.x > max.x || p.z < min.z || p.z > max.z) continue;
            (float d, Vector3 edge, Vector3 normal)[] sides =
            {
                (p.x - min.x, new Vector3(min.x, p.y, p.z), Vector3.right),
                (max.x - p.x, new Vector3(max.x, p.y, p.z), -Vector3.right),
                (p.z - min.z, new Vector3(p.x, p.y, min.z), Vector3.forward),
                (max.z - p.z, new Vector3(p.x, p.y, max.z), Vector3.back),
            };
            var near = sides[0];
            foreach (var s in sides) if (s.d < near.d) near = s;
            hit = new NavMeshHit { position = near.edge, normal = near.normal, distance = Vector3.Distance(source, near.edge), hit = true };
            return true;
        }
        return false;
    }
}
