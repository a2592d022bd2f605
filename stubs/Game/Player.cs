// Stand-in for the game's players and grabbing: avatar, health, tumble, the grab beam and
// grabbable objects with their impact detector.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new();
    public string playerName;
    public bool isLocal, isDisabled, deadSet, isCrouching, isCrawling;
    public PhotonView photonView;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public Camera localCamera;
    public Vector3 clientCameraPosition;
    public Rigidbody rb;

    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);

    public void ForceImpulse(Vector3 force) => rb.AddForce(force, ForceMode.Impulse);

    /// <summary>Host side: a player standing at <paramref name="position"/>.</summary>
    public static PlayerAvatar Create(string name, Vector3 position, bool local)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = position;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.3f;
        PlayerAvatar p = go.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.isLocal = local;
        p.photonView = go.AddComponent<PhotonView>();
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.playerHealth.avatar = p;
        p.rb = go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabber>();
        if (local) instance = p;
        return p;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    internal PlayerAvatar avatar;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool overrideGodMode)
    {
        health = System.Math.Max(0, health - damage);
        if (health == 0) avatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
}

// a player's grab beam
public class PhysGrabber : MonoBehaviour
{
    public Vector3 localGrabPosition;
    private PhysGrabObject grabbedPhysGrabObject;

    /// <summary>Host side: grabs <paramref name="target"/> at the world point <paramref name="point"/>.</summary>
    public void Grab(PhysGrabObject target, Vector3 point)
    {
        Release();
        grabbedPhysGrabObject = target;
        localGrabPosition = target.transform.InverseTransformPoint(point);
        target.playerGrabbing.Add(this);
    }

    /// <summary>Host side: lets go.</summary>
    public void Release()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public Vector3 midPoint => transform.position;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>Host side: the object, held, is slammed (0 light, 1 medium, 2 heavy); an enemy that
    /// is hurt by impacts takes its damage for that strength.</summary>
    public void Slam(int strength)
    {
        EnemyRigidbody body = GetComponent<EnemyRigidbody>();
        EnemyHealth h = body ? body.enemy.Health : null;
        if (h && h.impactHurt && GetComponent<PhysGrabObject>().playerGrabbing.Count > 0)
            h.Hurt(strength == 0 ? h.impactLightDamage : strength == 1 ? h.impactMediumDamage : h.impactHeavyDamage, Vector3.down);
    }


    // a light break takes a little of a valuable's value
    public void BreakLight(Vector3 contactPoint, bool loseValue)
    {
        ValuableObject v = GetComponent<ValuableObject>();
        if (loseValue && v) v.dollarValueCurrent *= 0.97f;
    }
}
