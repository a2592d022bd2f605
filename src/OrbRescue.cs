using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Matriochka;

//keeps the enemy's valuable spawn point off pits: while the enemy is over a void, the spawn
//transform is moved to solid floor near the last safe position.
internal class OrbRescue : MonoBehaviour
{
    /// <summary>
    /// Seconds between floor checks; the spot still follows the body every frame.
    /// </summary>
    private const float CheckEvery = 0.1f;
    private const float SpotHeight = 0.6f;

    private Enemy enemy;
    private Transform spot;
    private Vector3 safeFloor;
    private Vector3 rescue;
    private bool haveSafe;
    private bool overVoid;
    private bool warned;
    private float timer;

    internal static void Attach(Enemy e)
    {
        if (!e || e.GetComponent<OrbRescue>()) return;
        e.gameObject.AddComponent<OrbRescue>().enemy = e;
    }

    private Transform Body => enemy.CenterTransform ? enemy.CenterTransform
        : enemy.HasRigidbody && enemy.Rigidbody ? enemy.Rigidbody.transform : enemy.transform;

    private void OnEnable()
    {
        // Reset so a re-enabled enemy doesn't reuse an old safe floor.
        haveSafe = false;
        overVoid = false;
        timer = 0.0f;
    }

    //logs where the orb goes when the enemy was killed over a pit
    private void OnDisable()
    {
        if (!overVoid || !enemy || !enemy.HasHealth || !enemy.Health || !enemy.Health.dead ||
            !SemiFunc.IsMasterClientOrSingleplayer()) return;
        Plugin.Log.LogInfo("[Matriochka] Killed over a pit: its orb appears on the edge, at " + rescue.ToString("F1"));
    }

    //Back to normal when the enemy is gone, so nothing is left pointing at a destroyed object.
    private void OnDestroy()
    {
        // Cleared only when it is still ours, so a spot set by something else is kept.
        if (enemy && spot && enemy.CustomValuableSpawnTransform == spot) enemy.CustomValuableSpawnTransform = null;
        if (spot) Destroy(spot.gameObject);
    }

    private void LateUpdate()
    {
        if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        //once it's dead, the spot stays where it was last set
        if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

        if (!spot) spot = new GameObject("Matriochka orb spot").transform;
        if (enemy.CustomValuableSpawnTransform != spot)
        {
            if (enemy.CustomValuableSpawnTransform && !warned)
            {
                warned = true;
                Plugin.Log.LogInfo("[Matriochka] Orb spot already set by something else: left alone.");
            }
            // Another spot is never replaced; the warning above is logged once.
            if (enemy.CustomValuableSpawnTransform) return;
            enemy.CustomValuableSpawnTransform = spot;
        }

        var pos = Body.position;
        if ((timer -= Time.deltaTime) <= 0.0f)
        {
            timer = CheckEvery;
            var was = overVoid;
            if (OverFloor(pos, out var walkable))
            {
                safeFloor = walkable;
                haveSafe = true;
                overVoid = false;
            }
            else
                overVoid = haveSafe && pos.y < safeFloor.y + 1.5f;
            // Worked out only on entering the void, so the spot stays fixed while the enemy is
            // over the pit.
            if (overVoid && !was) rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
        }
        spot.position = overVoid ? rescue : pos;
    }

    //Moves a floor point away from the nearest navmesh edge, if a floor spot is found there.
    private static Vector3 AwayFromEdge(Vector3 f)
    {
        // With no edge within 1.2, the floor point is used as it is.
        if (!NavMesh.FindClosestEdge(f, out var edge, NavMesh.AllAreas) || edge.distance > 1.2f) return f;
        var away = edge.normal;
        away.y = 0.0f;
        // A near-vertical normal gives no sideways direction.
        if (away.sqrMagnitude < 0.01f) return f;
        // A candidate must lie on navmesh, within SpotHeight in height, and more than 0.9 from the
        // edge; otherwise f is kept.
        away.Normalize();
        //the normal's sign depends on which side of the edge the point is on, so try both
        foreach (var sign in new[] {1.0f, -1.0f})
            if (NavMesh.SamplePosition(edge.position + away * (1.2f * sign), out var onFloor, 0.5f, NavMesh.AllAreas) &&
                Mathf.Abs(onFloor.position.y - f.y) < SpotHeight && (onFloor.position - edge.position).magnitude > 0.9f)
                return onFloor.position;
        return f;
    }

    //NavMesh only: raycasts pass straight through floors with holes.
    private static bool OverFloor(Vector3 p, out Vector3 floor)
    {
        floor = p;
        if (!NavMesh.SamplePosition(p, out var hit, 2.5f, NavMesh.AllAreas)) return false;
        var delta = hit.position - p;
        var near = new Vector2(delta.x, delta.z).magnitude <= 0.75f && delta.y <= 0.5f && delta.y >= -2.5f;
        if (near) floor = hit.position;
        return near;
    }
}
