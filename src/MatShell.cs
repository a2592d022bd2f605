using UnityEngine;

namespace Matriochka;

//a dropped shell: not a physics object, it falls to the floor, settles, then shrinks away.
public class MatShell : MonoBehaviour
{
    private Vector3 vel;
    private Vector3 spin;
    private float t;
    private float floorY;
    private float scale;
    private bool resting;

    internal static void Create(Mesh mesh, int[] matIds, Vector3 pos, Quaternion rot,
        float scale, Vector3 vel, Vector3 spin)
    {
        var go = new GameObject("Matriochka Shell");
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = Vector3.one * scale;

        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var mats = new Material[matIds.Length];
        for (var i = 0; i < mats.Length; i++)
            mats[i] = PrefabBuilder.Materials[Mathf.Clamp(matIds[i], 0, PrefabBuilder.Materials.Length - 1)];
        mr.sharedMaterials = mats;

        var shell = go.AddComponent<MatShell>();
        shell.vel = vel;
        shell.spin = spin;
        shell.scale = scale;
        // A falling shell starts at the split height (ModelLayout.Split, 0.52) above its floor;
        // at scale 2 spawned at y 3, it lands near y 1.96. A still shell is already on the floor.
        shell.floorY = pos.y - (vel == Vector3.zero ? 0.0f : ModelLayout.Split * scale);
        // A shell made with zero velocity never falls; it only waits and shrinks.
        shell.resting = vel == Vector3.zero;
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        if (!resting)
        {
            vel += Physics.gravity * dt;
            transform.position += vel * dt;
            // Spin is in degrees per second, as Quaternion.Euler takes degrees.
            transform.rotation = Quaternion.Euler(spin * dt) * transform.rotation;
            //on reaching the floor it stops and lies on its side
            if (transform.position.y <= floorY + 0.05f * scale && vel.y < 0.0f)
            {
                // Snapped to 0.05 × scale above the floor so it rests there rather than sinking
                // through it.
                transform.position = new Vector3(transform.position.x, floorY + 0.05f * scale,
                    transform.position.z);
                resting = true;
                transform.rotation = Quaternion.Euler(Random.Range(80.0f, 100.0f), transform.eulerAngles.y, 0.0f);
            }
        }
        //after six seconds it shrinks away over two more
        if (t > 6.0f)
        {
            // k falls from 1 to 0 between t = 6 and t = 8; at t = 7 the shell is half size.
            var k = 1.0f - Mathf.Clamp01((t - 6.0f) / 2.0f);
            transform.localScale = Vector3.one * scale * k;
            if (k <= 0.0f) Destroy(gameObject);
        }
    }
}
