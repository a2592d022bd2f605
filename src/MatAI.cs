/*
 * Runs an enemy whose decisions are made only on the master client. Each frame a state machine
 * (Spawn, Hunt, Attack, Opening, Stunned, RunDown) picks targets, steers the NavMesh agent,
 * strikes players or bites valuables, and drains a wind value; when the wind reaches zero the doll
 * pauses and rewinds. Hurt hooks move a damaged shell into Opening, and Split then shrinks it one
 * size and spawns a child that shares its familyId, so the family count decides whether a lethal
 * hit drops the reward. Other clients get state, wind, key and size through RPCs that only the
 * master may send, and they advance their own copy of the wind in Animate. LateUpdate on every
 * client copies the rigidbody pose to the visuals and poses the model parts that Awake collected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Matriochka
{
    /// <summary>
    /// Brain of "La Matriochka", the clockwork enemy.
    ///
    /// Three sizes (large / medium / small). Splitting shrinks this shell and spawns a child as an
    /// independent Enemy through REPOLib.Modules.Enemies.SpawnEnemy: own health, sight and
    /// grabbable body. A wind-up spring drives its pace; a player holding the key on its back
    /// drains it, and once empty the doll stops and rewinds. The smallest size also bites valuables.
    /// </summary>
    public class MatAI : MonoBehaviour
    {
        /// <summary>
        /// These values travel as ints in MatStateRPC, so the order of the members must be the same
        /// on every client.
        /// </summary>
        public enum State { Spawn, Hunt, Attack, Opening, Stunned, RunDown }

        /// <summary>
        /// Registry of every live instance, shared across all dolls. Awake adds to it and OnDestroy
        /// removes from it, and Existing and FamilyAlive purge destroyed entries before they scan
        /// it.
        /// </summary>
        internal static readonly List<MatAI> All = new List<MatAI>();

        Enemy enemy;
        PhotonView photonView;
        EnemyHealth health;
        EnemyRigidbody erb;
        CapsuleCollider capsule;
        Transform visuals, model, particles;
        /// <summary>
        /// Filled in Awake, but only with transforms whose names appear in ModelLayout.Parts.
        /// restPos keeps each part's local position from that moment, so Animate can offset the top
        /// shell from its rest pose instead of adding to its last offset.
        /// </summary>
        readonly Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
        readonly Dictionary<string, Vector3> restPos = new Dictionary<string, Vector3>();
        /// <summary>
        /// Holds one face renderer per size index; ApplySize enables only the renderer whose index
        /// equals size.
        /// </summary>
        Renderer[] faces = new Renderer[3];
        bool ready;

        /// <summary>
        /// The master changes this through SetState. Clients change it only through MatStateRPC,
        /// which calls ApplyState.
        /// </summary>
        public State state = State.Spawn;
        public int size;
        public bool isChild;
        /// <summary>
        /// ApplyState sets this to true, so each state's case runs its one-time entry block on the
        /// first frame and then clears the flag.
        /// </summary>
        bool stateImpulse = true;
        /// <summary>
        /// stateTimer is a countdown that each state arms for itself. stateTime counts up from zero
        /// after every state change and is also advanced on clients in Animate.
        /// </summary>
        float stateTimer;
        float stateTime;

        PlayerAvatar targetPlayer;
        PhysGrabObject targetItem;
        bool keyHeld;
        /// <summary>
        /// Shared by a doll and every shell split from it. Awake seeds it with ViewID * 100,
        /// OnSpawn reseeds a main doll, and InitAsChild copies the parent's value.
        /// </summary>
        internal int familyId;
        /// <summary>
        /// All three count down by dt. retargetTimer limits PickTarget to once every 0.5 s while
        /// hunting, and pathTimer limits SetDestination to once every 0.3 s.
        /// </summary>
        float attackCooldown, retargetTimer, pathTimer;

        float lastGroundY;
        bool hitDone, fellInPit, destroying;
        bool hasSpawned;
        /// <summary>
        /// These fields hold the prefab's grab and impact values, captured in Awake. ApplyHandling
        /// restores them whenever the shell is the large size or one-hand handling is off.
        /// </summary>
        GrabForce bigGrabForce;
        float bigGrabTime;
        int[] bigImpact;
        bool bigImpactHurt;
        /// <summary>
        /// A single GrabForce asset shared by every instance. It is created lazily the first time a
        /// smaller shell needs it.
        /// </summary>
        static GrabForce oneHand;
        /// <summary>
        /// Set when the component is disabled before its first OnSpawn. ChildAppear waits for this
        /// flag before it moves a new child.
        /// </summary>
        internal bool initialDespawnSeen;

        // ---------------- wind ----------------
        float wind = 1f;
        /// <summary>
        /// Incremented on each main-doll spawn, so successive families from the same view get
        /// different ids.
        /// </summary>
        int spawnCount;
        float itemChase;
        PhysGrabObject ignoreItem;
        /// <summary>
        /// Two Time.time deadlines: before ignoreItemUntil the abandoned item is skipped, and
        /// before keyIgnoreUntil key grabs are not counted. holdUsed adds up the seconds the key
        /// has been held during RunDown.
        /// </summary>
        float ignoreItemUntil, holdUsed, keyIgnoreUntil;
        float phase;
        /// <summary>
        /// keyAngle is the key's drawn rotation. rollAcc adds up horizontal distance until the next
        /// rolling sound.
        /// </summary>
        float keyAngle, rollAcc;
        float roll, pitch;
        float bodySpeed;
        float tickTimer;
        Vector3 lastPos;
        /// <summary>
        /// A static window shared by all instances and set just before a scripted spawn. When
        /// OnSpawn finds Time.time still inside it, it clears the window and leaves the doll where
        /// it was put.
        /// </summary>
        internal static float SkipTeleportUntil;
        /// <summary>
        /// The first laugh comes 6 s into hunting; after that the gap is chosen at random between 7
        /// and 14 s.
        /// </summary>
        float laughTimer = 6f;

        /// <summary>
        /// For this many seconds at the start of RunDown the wind neither drains nor refills. The
        /// master logic, ClientWind and Animate all use this same constant.
        /// </summary>
        const float RunDownPause = 0.6f;
        float unreachT;
        float ignorePlayerUntil;
        PlayerAvatar ignorePlayer;
        /// <summary>
        /// -1 means the mask is not built yet; Perceives builds it once and every instance then
        /// shares it.
        /// </summary>
        static int losMask = -1;
        Vector3 lastKnown, wanderPoint;
        float wanderTimer;
        /// <summary>
        /// -1 while the tracked player is perceived. Otherwise it holds the Time.time at which
        /// sight was lost.
        /// </summary>
        float lostSince = -1f;
        PlayerAvatar tracked;
        /// <summary>
        /// The prefab's reward flag. OnSpawn restores it for a new main doll after BeforeHurt or
        /// InitAsChild has changed it.
        /// </summary>
        bool baseSpawnValuable = true;
        /// <summary>
        /// PitCheck does nothing for these many seconds. Spawn, teleport and child placement reset
        /// it, so a drop into place does not count as a fall into a pit.
        /// </summary>
        float pitGrace = 2f;

        /// <summary>The first live Matriochka that is not a child, if any.</summary>
        internal static MatAI Existing()
        {
            // Destroyed Unity objects compare equal to null, so this purge drops shells that were
            // destroyed without running OnDestroy cleanup in time.
            All.RemoveAll(a => a == null);
            foreach (MatAI a in All) if (!a.isChild) return a;
            return null;
        }

        static bool MP => GameManager.Multiplayer();
        static bool Master => SemiFunc.IsMasterClientOrSingleplayer();
        /// <summary>
        /// The height for the current size. The clamp keeps the index inside Plugin.Heights even if
        /// size was set to an out-of-range value.
        /// </summary>
        float H => Plugin.Heights[Mathf.Clamp(size, 0, 2)];

        void Awake()
        {
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            // Awake expects a layout in which this object's parent holds children named Rigidbody
            // and Visuals, and that parent's own parent holds Particles.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            Transform col = erb.transform.Find("Collider");
            capsule = col ? col.GetComponent<CapsuleCollider>() : null;
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("MatModel") : null;
            particles = root.parent.Find("Particles");

            // The true argument includes inactive children, so parts that are hidden at Awake are
            // still collected.
            if (model)
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true))
                    if (Array.IndexOf(ModelLayout.Parts, tr.name) >= 0)
                    {
                        parts[tr.name] = tr;
                        restPos[tr.name] = tr.localPosition;
                    }

            for (int i = 0; i < 3; i++)
                if (parts.TryGetValue("face" + i, out Transform f)) faces[i] = f.GetComponent<Renderer>();

            // The key is drawn 1.7 times its modelled size; KeyGrabbed's radius is sized to cover
            // it.
            if (parts.TryGetValue("key", out Transform key)) key.localScale = Vector3.one * 1.7f;

            MatImpact imp = erb.GetComponent<MatImpact>();
            // Links the impact component on the rigidbody back to this brain, so heavy hits reach
            // HeavyHit.
            if (imp) imp.ai = this;

            EnemyStateSpawn spw = GetComponent<EnemyStateSpawn>();
            // The stock spawn event calls OnSpawn, which resets the shell and places it in the
            // level.
            if (spw) spw.OnSpawn.AddListener(OnSpawn);

            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }

            // Animate indexes parts["top"] and parts["key"] without checking, and every per-frame
            // method returns early while ready is false.
            ready = model && erb && capsule && parts.ContainsKey("top") && parts.ContainsKey("key") && faces[2];
            if (!ready) Plugin.Log.LogError("MatAI: hierarchy incomplete, behaviour disabled.");
            // The id is a ViewID times 100, which leaves room for OnSpawn to add a per-spawn
            // counter below 100. Without a PhotonView the instance id is used instead.
            familyId = photonView ? photonView.ViewID * 100 : GetInstanceID();
            // The prefab's reward flag, grab force, grab time and impact settings are captured
            // before the first ApplySize, because size 0 restores exactly these values.
            if (health) baseSpawnValuable = health.spawnValuable;
            if (erb) { bigGrabForce = erb.grabForceNeeded; bigGrabTime = erb.grabTimeNeeded; }
            if (health) bigImpact = new[] { health.impactLightDamage, health.impactMediumDamage, health.impactHeavyDamage };
            if (health) bigImpactHurt = health.impactHurt;
            // Registers the instance before ApplySize runs, so the family count already includes
            // it.
            All.Add(this);

            // Every instance starts at the large size; a child is shrunk later in InitAsChild.
            ApplySize(0);
        }

        void OnDestroy()
        {
            All.Remove(this);
            // A child is also taken out of EnemyDirector's enemiesSpawned list when it is
            // destroyed; main dolls are left in that list.
            if (isChild && EnemyDirector.instance && enemy && enemy.EnemyParent)
                EnemyDirector.instance.enemiesSpawned.Remove(enemy.EnemyParent);
        }

        void OnEnable()
        {
            if (erb)
            {
                lastPos = erb.transform.position;
                lastGroundY = erb.transform.position.y;
            }
        }

        void OnDisable()
        {
            // The first disable before any OnSpawn is treated as the initial despawn. It is only
            // recorded for ChildAppear.
            if (!hasSpawned) { initialDespawnSeen = true; return; }
            // Once spawned, a child that is disabled on the master hands its parent object to
            // Util.DestroyLater with a 0.2 s delay. The destroying flag, which OnDeath also sets,
            // keeps this from being scheduled twice.
            if (Master && isChild && !destroying && enemy && enemy.EnemyParent)
            {
                destroying = true;
                Util.DestroyLater(enemy.EnemyParent.gameObject, 0.2f);
            }
        }

        void ApplySize(int s)
        {
            // Clamped to the three sizes, so calling Split on the smallest shell cannot go past
            // index 2.
            size = Mathf.Clamp(s, 0, 2);
            float h = H;

            if (model) model.localScale = Vector3.one * h;
            if (capsule)
            {
                capsule.direction = 1;
                capsule.radius = 0.26f * h;
                capsule.height = h;
                // The capsule's bottom sits RigidbodyHeight below the rigidbody origin, and the
                // capsule is h tall. For example, with h = 1 it spans from -RigidbodyHeight to
                // -RigidbodyHeight + 1.
                capsule.center = new Vector3(0, -PrefabBuilder.RigidbodyHeight + h * 0.5f, 0);
            }
            // The centre of mass is placed 32% of the height above the feet, low in the body.
            if (erb && erb.rb) erb.rb.centerOfMass = new Vector3(0, -PrefabBuilder.RigidbodyHeight + h * 0.32f, 0);
            for (int i = 0; i < 3; i++) if (faces[i]) faces[i].enabled = i == size;

            ApplyHandling();
            // Only the master sets health. Current health is refilled to the full value for the
            // new size, so a shell that has just split starts fresh.
            if (Master && health) { health.health = Plugin.CfgHealth[size].Value; health.healthCurrent = health.health; }
        }

        void ApplyHandling()
        {
            // Handling counts as light only for the medium and small sizes, and only when the
            // one-hand option is on; the large size always keeps the prefab's values.
            bool light = size > 0 && Plugin.CfgOneHand.Value;
            if (erb)
            {
                // The asset is created once with the one-hand amount 0.1, and its hide flag keeps
                // it from being unloaded as an unused asset.
                if (light && !oneHand) { oneHand = ScriptableObject.CreateInstance<GrabForce>(); oneHand.name = "Grab Force - Matriochka 1 Player"; oneHand.amount = 0.1f; oneHand.hideFlags = HideFlags.DontUnloadUnusedAsset; }
                erb.grabForceNeeded = light ? oneHand : bigGrabForce;
                erb.grabTimeNeeded = light ? 0.1f : bigGrabTime;
            }
            if (health && bigImpact != null)
            {
                // A value of -1 selects the stored prefab values. Otherwise the configured slam
                // damage sets the medium tier and scales the other two. For example, 20 gives
                // light 10, medium 20 and heavy 32.
                int d = size == 0 || !light ? -1 : Plugin.CfgSlamDamage[size].Value;
                health.impactLightDamage = d < 0 ? bigImpact[0] : Mathf.RoundToInt(d * 0.5f);
                health.impactMediumDamage = d < 0 ? bigImpact[1] : d;
                health.impactHeavyDamage = d < 0 ? bigImpact[2] : Mathf.RoundToInt(d * 1.6f);
                // Light shells always take impact damage; otherwise the prefab's setting applies.
                health.impactHurt = light || bigImpactHurt;
            }
        }

        // ============================================================
        //  Per frame
        // ============================================================

        void Update()
        {
            if (!ready) return;
            // A dead child stays a moment before it is removed, and does nothing meanwhile.
            if (Master && (!health || !health.dead)) MasterLogic(Time.deltaTime);
        }

        void LateUpdate()
        {
            if (!ready) return;
            // The visuals follow the rigidbody's position and its yaw only. Pitch and roll are
            // drawn by Animate, so physical tumbling does not show directly.
            visuals.position = erb.transform.position;
            visuals.rotation = Quaternion.Euler(0, erb.transform.eulerAngles.y, 0);
            Animate(Time.deltaTime);
        }

        void FixedUpdate()
        {
            // Only the master applies forces. Uprighting is skipped while the body is kinematic or
            // stunned, so a stunned doll can tumble freely.
            if (!ready || !Master || !erb.rb || erb.rb.isKinematic || enemy.IsStunned()) return;
            // Damped uprighting: a clockwork toy keeps its body level.
            Rigidbody rb = erb.rb;
            // Crossing the body's up with world up gives a torque axis that grows with the sine of
            // the tilt. Subtracting 8 times the horizontal angular velocity damps the wobble and
            // leaves yaw spin alone.
            Vector3 torque = Vector3.Cross(rb.transform.up, Vector3.up) * 50f
                - new Vector3(rb.angularVelocity.x, 0, rb.angularVelocity.z) * 8f;
            rb.AddTorque(torque, ForceMode.Acceleration);
        }

        // ============================================================
        //  Brain (master only)
        // ============================================================

        void MasterLogic(float dt)
        {
            stateTime += dt;
            if (attackCooldown > 0) attackCooldown -= dt;

            // An outside stun forces Stunned. Opening is left running, so a split that has begun
            // still completes.
            if (enemy.IsStunned() && state != State.Stunned && state != State.Opening) SetState(State.Stunned);

            // The wind is updated before the switch, so a spring that empties this frame is
            // already in RunDown when the switch runs. PitCheck can kill the shell before any
            // behaviour runs.
            WindTick(dt);
            PitCheck();
            Face(dt);

            switch (state)
            {
                case State.Spawn:
                    // After spawning, the doll stands still for 1 s before it hunts.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 1.0f; }
                    Halt();
                    if ((stateTimer -= dt) <= 0) SetState(State.Hunt);
                    break;

                case State.Hunt:
                    // Entering Hunt zeroes retargetTimer, so a target is picked on the very first
                    // hunting frame.
                    if (stateImpulse) { stateImpulse = false; retargetTimer = 0; }
                    if ((retargetTimer -= dt) <= 0)
                    {
                        retargetTimer = 0.5f;
                        PickTarget();
                    }

                    if ((laughTimer -= dt) <= 0f)
                    {
                        laughTimer = UnityEngine.Random.Range(7f, 14f);
                        Rpc("MatLaughRPC");
                    }

                    if (targetItem)
                    {
                        // Chasing one item for more than 6 s in total abandons it for 15 s, and a
                        // new target is picked at once.
                        if ((itemChase += dt) > 6f)
                        {
                            ignoreItem = targetItem;
                            ignoreItemUntil = Time.time + 15f;
                            targetItem = null;
                            itemChase = 0f;
                            retargetTimer = 0;
                        }
                    }

                    if (targetItem)
                    {
                        GoTo(targetItem.midPoint, dt);
                        // The distance is measured from the body's mid-height: the rigidbody
                        // origin lowered by RigidbodyHeight - H/2. The bite range is 0.45 + 0.26H
                        // + 0.25; for example, H = 0.5 gives 0.83 m.
                        if (Vector3.Distance(targetItem.midPoint, erb.transform.position + Vector3.down * (PrefabBuilder.RigidbodyHeight - H * 0.5f))
                            < 0.45f + 0.26f * H + 0.25f && attackCooldown <= 0 && !keyHeld) Bite(targetItem);
                    }
                    else if (ValidPlayer(targetPlayer) && !Track(targetPlayer))
                    {
                        Plugin.Log.LogInfo($"[Matriochka] (size {size}) Lost {targetPlayer.playerName} (hidden): gives up.");
                        targetPlayer = null;
                        SyncState();
                        retargetTimer = 0;
                    }
                    else if (ValidPlayer(targetPlayer) && Lost)
                    {
                        // Sight is lost but still inside the search window, so the doll heads to
                        // the last place it perceived the player.
                        GoTo(lastKnown, dt);
                    }
                    else if (ValidPlayer(targetPlayer))
                    {
                        GoTo(targetPlayer.transform.position, dt);
                        float dist = Flat(targetPlayer.transform.position - erb.transform.position).magnitude;
                        // Attack starts within a flat 0.35 + 0.26H + 0.35, but the reach test
                        // allows a wider 0.35 + 0.26H + 1.0; both must pass, the cooldown must be
                        // over and the key must not be held.
                        bool reach = Reach.CanStrike(StrikeOrigin, targetPlayer, 0.35f + 0.26f * H + 1.0f);
                        if (dist < 0.35f + 0.26f * H + 0.35f && reach && attackCooldown <= 0 && !keyHeld) SetState(State.Attack);
                        // unreachT grows only while the player is nearer than
                        // Reach.UnreachableNear but cannot be struck. Past Reach.UnreachableTime
                        // that player is ignored for 8 s.
                        if (dist < Reach.UnreachableNear && !reach) unreachT += dt; else unreachT = 0f;
                        if (unreachT > Reach.UnreachableTime)
                        {
                            unreachT = 0f;
                            ignorePlayer = targetPlayer;
                            ignorePlayerUntil = Time.time + 8f;
                            targetPlayer = null;
                            SyncState();
                            retargetTimer = 0;
                        }
                    }
                    else
                    {
                        // With no valid target, the doll walks between level points.
                        Wander(dt);
                    }
                    break;

                case State.Attack:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // The attack lasts 0.5 s and opens with a flat lunge towards the player at
                        // 2.5 + size m/s.
                        stateTimer = 0.5f;
                        hitDone = false;
                        if (erb.rb && ValidPlayer(targetPlayer))
                            erb.rb.AddForce(Flat(targetPlayer.transform.position - erb.transform.position).normalized * (2.5f + size), ForceMode.VelocityChange);
                    }
                    stateTimer -= dt;
                    // The hit is checked once, when the timer passes 0.3, which is 0.2 s into the
                    // 0.5 s attack.
                    if (!hitDone && stateTimer <= 0.3f) { hitDone = true; HitPlayer(); }
                    if (stateTimer <= 0)
                    {
                        // Cooldown is shorter for smaller sizes: 1.6 s, 1.1 s and 0.7 s.
                        attackCooldown = size == 0 ? 1.6f : size == 1 ? 1.1f : 0.7f;
                        SetState(State.Hunt);
                    }
                    break;

                case State.Opening:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // The opening lasts CfgOpenTime while the doll stands still; when it runs
                        // out, Split is called.
                        stateTimer = Plugin.CfgOpenTime.Value;
                        Rpc("MatLaughRPC");
                    }
                    Halt();
                    if ((stateTimer -= dt) <= 0) Split();
                    break;

                case State.Stunned:
                    if (stateImpulse) stateImpulse = false;
                    // The doll leaves the stun only when the enemy no longer reports being
                    // stunned.
                    if (!enemy.IsStunned()) SetState(State.Hunt);
                    break;

                case State.RunDown:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        holdUsed = 0;
                        Rpc("MatRunDownRPC");
                    }
                    Halt();
                    if (stateTime >= RunDownPause)        // short pause before the spring works again
                    {
                        // While the key stays held, the wind keeps draining and holdUsed adds up;
                        // at CfgKeyHoldMax the doll breaks free. Otherwise it refills at
                        // 1/CfgRewind per second, so a CfgRewind of 4 takes 4 s from empty to
                        // full, then Hunt resumes.
                        if (keyHeld)
                        {
                            wind = Mathf.Max(0f, wind - dt / Plugin.CfgUnwind.Value);
                            if ((holdUsed += dt) >= Plugin.CfgKeyHoldMax.Value) BreakFree();
                        }
                        else if ((wind += dt / Plugin.CfgRewind.Value) >= 1f)
                        {
                            wind = 1f;
                            SetState(State.Hunt);
                        }
                    }
                    break;
            }
        }

        // ---------------- wind ----------------

        float SpeedFactor => wind >= 0.25f ? 1f : Mathf.Lerp(0.4f, 1f, wind / 0.25f); // full pace above 25%

        void WindTick(float dt)
        {
            // With the wind-up option off, the spring is pinned full and the key never counts as
            // held.
            if (!Plugin.CfgWindUp.Value) { wind = 1f; keyHeld = false; return; }
            bool held = KeyGrabbed();
            // Clients are told only when the held flag flips; they drain the wind themselves
            // between updates.
            if (held != keyHeld) { keyHeld = held; SyncWind(); }
            if (state != State.Hunt && state != State.Attack) return;
            // The drain rate is 1/CfgSpring[size] per second, or 1/CfgUnwind while the key is
            // held. For example, a spring of 60 lasts 60 s from full. Attack drains too, but
            // RunDown is only entered on a Hunt frame.
            wind = Mathf.Max(0f, wind - dt / (keyHeld ? Plugin.CfgUnwind.Value : Plugin.CfgSpring[size].Value));
            if (wind <= 0f && state == State.Hunt) SetState(State.RunDown);
        }

        /// A player's grab on the body close to the clockwork key and on its back side.
        bool KeyGrabbed()
        {
            // Grabs are not counted during the cooldown after a break-free, while stunned, or
            // without a grab object or a key part.
            if (Time.time < keyIgnoreUntil || enemy.IsStunned() || !erb.physGrabObject
                || !parts.TryGetValue("key", out Transform key)) return false;
            PhysGrabObject pg = erb.physGrabObject;
            // For example, H = 1 gives a radius of 0.32 m around the key's world position.
            float radius = 0.12f + 0.2f * H;                 // covers the key's drawn size at any shell size
            // The back is the flattened opposite of visuals.forward; the visuals take their yaw
            // from the rigidbody each LateUpdate.
            Vector3 back = Flat(-visuals.forward);
            foreach (PhysGrabber g in pg.playerGrabbing)
            {
                if (!g) continue;
                // Converts each grabber's stored local grab point to world space on the grabbed
                // object.
                Vector3 p = pg.transform.TransformPoint(g.localGrabPosition);
                if (Vector3.Distance(p, key.position) <= radius)
                {
                    // The grab must also lie behind the body centre horizontally, so a grab that
                    // only reaches the key from the front is refused.
                    if (Vector3.Dot(Flat(p - erb.transform.position), back) > 0) return true;
                }
            }
            return false;
        }

        void BreakFree()
        {
            // For CfgKeyCooldown seconds KeyGrabbed ignores grabs, so the key cannot be seized
            // again at once.
            keyIgnoreUntil = Time.time + Plugin.CfgKeyCooldown.Value;
            keyHeld = false;
            Plugin.Log.LogInfo($"[Matriochka] (size {size}) Key held {holdUsed:0.0} s: shakes everyone off.");
            // A failing release is only logged, so the hop, the reset and the sync below still
            // run.
            try { erb.GrabRelease(true, 1f); }
            catch (Exception e) { Plugin.Log.LogWarning("[Matriochka] GrabRelease: " + e.Message); }
            if (erb.rb) erb.rb.AddForce(Vector3.up * 2f, ForceMode.VelocityChange);
            holdUsed = 0;
            SyncWind();
            Rpc("MatSnapRPC");
        }

        /// <summary>
        /// Resets the spring on the local side only. Callers on each side do the same: Split,
        /// InitAsChild, MatSizeRPC and OnSpawn.
        /// </summary>
        void FullSpring()
        {
            wind = 1f;
            keyHeld = false;
            holdUsed = 0;
            keyIgnoreUntil = 0;
        }

        /// <summary>
        /// Repeats the master's drain and refill rates so a client's wind moves smoothly between
        /// syncs. It never changes state; MatStateRPC and MatWindRPC overwrite the value whenever
        /// they arrive.
        /// </summary>
        void ClientWind(float dt)
        {
            if (!Plugin.CfgWindUp.Value) { wind = 1f; return; }
            if (state == State.Hunt || state == State.Attack)
            {
                wind = Mathf.Max(0f, wind - dt / (keyHeld ? Plugin.CfgUnwind.Value : Plugin.CfgSpring[Mathf.Clamp(size, 0, 2)].Value));
            }
            else if (state == State.RunDown && stateTime >= RunDownPause)   // pause does not wind
            {
                wind = keyHeld ? Mathf.Max(0f, wind - dt / Plugin.CfgUnwind.Value)
                               : Mathf.Min(1f, wind + dt / Plugin.CfgRewind.Value);
            }
        }

        // ============================================================
        //  Sensing and movement
        // ============================================================

        void GoTo(Vector3 p, float dt)
        {
            // The destination is sent at most once every 0.3 s, while the speed override is
            // applied every frame.
            if ((pathTimer -= dt) <= 0)
            {
                pathTimer = 0.3f;
                enemy.NavMeshAgent.SetDestination(p);
            }
            // Speed is scaled by SpeedFactor. For example, wind 0.125 gives Lerp(0.4, 1, 0.5) =
            // 0.7 of the configured speed.
            float run = Plugin.CfgSpeed[size].Value * SpeedFactor;
            enemy.NavMeshAgent.OverrideAgent(run, run * 4, 0.4f);
        }

        void Halt() { enemy.NavMeshAgent.Stop(0.2f); }

        void Face(float dt)
        {
            // No turning happens while the doll stands still in those states, or while the key is
            // held.
            if (state == State.Stunned || state == State.Opening || state == State.Spawn
                || state == State.RunDown || keyHeld) return;
            Vector3 dir = Vector3.zero;
            if (state == State.Attack && ValidPlayer(targetPlayer))
                dir = targetPlayer.transform.position - erb.transform.position;
            else
            {
                Vector3 v = enemy.NavMeshAgent.AgentVelocity;
                // Agent velocities under 0.2 m/s (0.04 squared) are ignored, so jitter does not
                // spin the body.
                if (v.sqrMagnitude > 0.04f) dir = v;
            }
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f) return;
            // 1 - exp(-6 dt) is a frame-rate-independent fraction: at 60 fps about 10% of the
            // remaining angle is turned each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 1f - Mathf.Exp(-6f * dt));
        }

        /// True if the Matriochka perceives the player right now: very close (unless crawling), or
        /// in sight range (shorter for crouching and crawling) with no level geometry in between.
        bool Perceives(PlayerAvatar p)
        {
            if (!ValidPlayer(p)) return false;
            // Built once from the vision-obstruct mask minus players, physics objects and enemies,
            // so only level geometry blocks sight.
            if (losMask == -1) losMask = (int)SemiFunc.LayerMaskGetVisionObstruct()
                & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");
            // The eye point is 0.45H above the rigidbody origin; the aim point is lower for
            // crouching and crawling players, and the tumble body is used while tumbling.
            Vector3 from = erb.transform.position + Vector3.up * (0.45f * H);
            Vector3 to = p.tumble != null && p.tumble.isTumbling ? p.tumble.transform.position
                : p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : p.isCrouching ? 0.6f : 1.1f);
            float dist = Vector3.Distance(from, to);
            // Within 2 m a player is perceived without a ray test unless crawling; a crawling
            // player needs the full sight check.
            if (dist < 2f && !p.isCrawling) return true;
            // For example, CfgSight 20 gives 20 m standing, 10 m crouching and 5 m crawling.
            float sight = Plugin.CfgSight.Value * (p.isCrawling ? 0.25f : p.isCrouching ? 0.5f : 1f);
            return dist <= sight && !Physics.Linecast(from, to, losMask, QueryTriggerInteraction.Ignore);
        }

        bool Lost => lostSince >= 0f;

        /// <summary>
        /// Keeps one player's memory. Switching to another player resets the lost timer and seeds
        /// lastKnown from that player's current position.
        /// </summary>
        bool Track(PlayerAvatar p)
        {
            if (p != tracked)
            {
                tracked = p;
                lostSince = -1f;
                if (p) lastKnown = p.transform.position;
            }
            if (Perceives(p))
            {
                lastKnown = p.transform.position;
                lostSince = -1f;
                return true;
            }
            if (lostSince < 0f) lostSince = Time.time;
            float lost = Time.time - lostSince;
            // For CfgLoseSight seconds after sight is lost the player still counts as tracked.
            // After that, for CfgSearch more seconds, it counts only while the doll is at least
            // 1.2 m from lastKnown. For example, 3 and 5 give at most 8 s, and reaching the spot
            // ends it early.
            if (lost < Plugin.CfgLoseSight.Value) return true;
            return Flat(lastKnown - erb.transform.position).magnitude >= 1.2f
                && lost < Plugin.CfgLoseSight.Value + Plugin.CfgSearch.Value;
        }

        /// Hunting nobody: amble to random spots on the level until something leads it elsewhere.
        void Wander(float dt)
        {
            // A new point is chosen every 20 s, or on arrival within 1.2 m.
            if ((wanderTimer -= dt) <= 0f || Flat(wanderPoint - erb.transform.position).magnitude < 1.2f)
            {
                wanderTimer = 20f;
                // Defaults to the current position, so if all ten random tries fail the doll stays
                // put until the next pick.
                wanderPoint = erb.transform.position;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (pts != null && pts.Count > 0)
                    for (int i = 0; i < 10; i++)
                    {
                        LevelPoint lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                        // Truck points and points within 6 m are rejected.
                        if (lp && !lp.Truck && Vector3.Distance(lp.transform.position, erb.transform.position) > 6f)
                        {
                            wanderPoint = lp.transform.position;
                            break;
                        }
                    }
            }
            GoTo(wanderPoint, dt);
        }

        Vector3 StrikeOrigin => erb.transform.position + Vector3.up * (0.3f * H);


        /// Every size hunts players; the smallest one also goes for valuables in range.
        void PickTarget()
        {
            Vector3 here = erb.transform.position;
            targetItem = null;
            // Only the smallest size looks for valuables. range shrinks to each closer find, so
            // the nearest active one within CfgItemRange wins.
            if (size == 2 && ValuableDirector.instance && ValuableDirector.instance.valuableList != null)
            {
                float range = Plugin.CfgItemRange.Value;
                foreach (ValuableObject v in ValuableDirector.instance.valuableList)
                    if (v && v.gameObject.activeInHierarchy && v.physGrabObject)
                    {
                        float d = Vector3.Distance(v.physGrabObject.midPoint, here);
                        // an item it gave up on is ignored for a while, so it does not loop back
                        if (v.physGrabObject == ignoreItem && Time.time < ignoreItemUntil) continue;
                        if (d < range) { range = d; targetItem = v.physGrabObject; }
                    }
            }

            PlayerAvatar best = null;
            float bd = float.MaxValue;
            // Picks the nearest perceived valid player and skips the one ignored after being
            // unreachable.
            foreach (PlayerAvatar a in SemiFunc.PlayerGetList())
            {
                if (!ValidPlayer(a)) continue;
                if (a == ignorePlayer && Time.time < ignorePlayerUntil) continue;
                float d = Vector3.Distance(a.transform.position, here);
                if (d < bd && Perceives(a)) { bd = d; best = a; }
            }
            // Nobody in sight: keep the current target while it is still being tracked.
            if (!best && targetPlayer && Track(targetPlayer)) best = targetPlayer;
            // Clients are synced only when the chosen player actually changes.
            if (best != targetPlayer)
            {
                targetPlayer = best;
                SyncState();
            }
        }

        void HitPlayer()
        {
            PlayerAvatar p = targetPlayer;
            if (!ValidPlayer(p)) return;
            Vector3 d = p.transform.position - erb.transform.position;
            // At the moment of the hit, the flat range 0.35 + 0.26H + 0.8 and the reach test are
            // checked again, so a player who stepped away is missed.
            if (Flat(d).magnitude > 0.35f + 0.26f * H + 0.8f) return;
            if (!Reach.CanStrike(StrikeOrigin, p, 0.35f + 0.26f * H + 1.4f)) return;
            int dmg = Plugin.CfgDamage[size].Value;
            // A configured damage of 0 skips the hurt call but still applies the knockback.
            if (dmg > 0) p.playerHealth.HurtOther(dmg, p.transform.position + Vector3.up, false, SemiFunc.EnemyGetIndex(enemy), false);
            // Flat knockback is 2 + 2(2 - size): 6 for large, 4 for medium, 2 for small, plus 1.5
            // upward.
            p.ForceImpulse(Flat(d).normalized * (2f + 2f * (2 - size)) + Vector3.up * 1.5f);
            // In multiplayer the sound goes to all clients, this one included; in single player
            // the handler is called directly. Pitch rises with the size index.
            if (MP) photonView.RPC("MatBonkRPC", RpcTarget.All, p.transform.position + Vector3.up * 0.8f, 1.0f + 0.35f * size);
            else MatBonkRPC(p.transform.position + Vector3.up * 0.8f, 1.0f + 0.35f * size);
        }

        void Bite(PhysGrabObject item)
        {
            // Biting sets a 0.7 s cooldown and resets the chase timer, so an item it keeps biting
            // is not abandoned after 6 s.
            attackCooldown = 0.7f;
            itemChase = 0f;
            PhysGrabObjectImpactDetector detector = item.impactDetector ? item.impactDetector : item.GetComponent<PhysGrabObjectImpactDetector>();
            // Uses the item's impact detector, from the field or looked up on the object, to break
            // it lightly at its midpoint.
            if (detector) detector.BreakLight(item.midPoint, true);
            if (item.rb) item.rb.AddForce((UnityEngine.Random.insideUnitSphere + Vector3.up) * 1.2f, ForceMode.VelocityChange);
            // The item is knocked upward at random, and the doll lunges 2 m/s towards it.
            if (erb.rb) erb.rb.AddForce(Flat(item.midPoint - erb.transform.position).normalized * 2f, ForceMode.VelocityChange);
            if (MP) photonView.RPC("MatBonkRPC", RpcTarget.All, item.midPoint, 1.9f);
            else MatBonkRPC(item.midPoint, 1.9f);
        }

        // ============================================================
        //  Damage and splitting (master only)
        // ============================================================

        /// Just before a shell takes damage.
        internal void BeforeHurt(int damage)
        {
            // Dead or healthless shells are skipped, so the reward flag changes only for a live
            // shell.
            if (!health || health.dead) { return; }
            // For example, with 10 health and 12 damage the hit is lethal. FamilyAlive counts this
            // shell too, so a result of 1 or less means no sibling remains.
            if (health.healthCurrent - damage <= 0)
            {
                // A lethal hit only drops the reward if this was the last living shell of the family.
                health.spawnValuable = FamilyAlive() <= 1;
            }
        }

        /// Just after a shell took damage: a shell still alive below the split threshold starts Opening.
        internal void AfterHurt()
        {
            // A lethal hit never starts Opening; death handling takes over instead.
            if (!health || health.dead || health.healthCurrent <= 0) { return; }
            // For example, with 300 health and CfgSplitAt 0.5, dropping below 150 opens the shell.
            // The smallest size never opens.
            if (size < 2 && state != State.Opening && health.healthCurrent < Plugin.CfgHealth[size].Value * Plugin.CfgSplitAt.Value)
                SetState(State.Opening);
        }

        /// Shells of this family still alive (this one included).
        int FamilyAlive()
        {
            int n = 0;
            All.RemoveAll(a => a == null);
            foreach (MatAI m in All)
                if (m.familyId == familyId && m.isActiveAndEnabled && m.health && !m.health.dead) n++;
            return n;
        }

        /// Master only: shrinks this shell and spawns a smaller child beside it. Children of a doll stay children.
        void Split()
        {
            if (health.dead) return;
            // old keeps the size before shrinking; the debris and the spawn offset below use the
            // old size.
            int old = size, s = size + 1;
            Vector3 pos = erb.transform.position;
            // The child is placed to the body's right, and the parent is pushed the opposite way
            // at the end.
            Vector3 side = Flat(erb.transform.right).normalized;
            // The parent shrinks in place. ApplySize also refills its health for the smaller size
            // on the master.
            ApplySize(s);
            FullSpring();
            // shells = true makes other clients spawn the debris too; they also refill their own
            // spring.
            if (MP) photonView.RPC("MatSizeRPC", RpcTarget.Others, s, isChild, true, old);
            Shells(old, pos, erb.transform.eulerAngles.y);
            Plugin.Log.LogInfo($"[Matriochka] Split: size {old} -> 2 x size {s}");

            float oldH = Plugin.Heights[old];
            Vector3 body = pos + Vector3.down * PrefabBuilder.RigidbodyHeight;
            // The child spawns 0.3 * oldH + 0.3 to the right of the feet, snapped to the NavMesh
            // within 1.5 m, or at the feet if no point is found.
            Vector3 at = body + side * (0.3f * oldH + 0.3f);
            if (NavMesh.SamplePosition(at, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) at = hit.position;
            else at = body;

            try
            {
                // Opens the skip window so the child's OnSpawn does not move it to a quiet point.
                SkipTeleportUntil = Time.time + 5f;
                List<EnemyParent> kids = REPOLib.Modules.Enemies.SpawnEnemy(Plugin.Setup, at, transform.rotation, false);
                if (kids != null)
                    foreach (EnemyParent ep in kids)
                    {
                        MatAI child = ep ? ep.GetComponentInChildren<MatAI>(true) : null;
                        if (child)
                        {
                            // The child joins this family at the new size before it appears, and
                            // ChildAppear then moves it to the split point.
                            child.InitAsChild(s, familyId);
                            Plugin.Instance.StartCoroutine(ChildAppear(ep, child, at));
                        }
                    }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Matriochka] Child spawn failed: " + e);
            }

            // The parent is pushed away from the child's side and up, so the two bodies separate.
            if (erb.rb) erb.rb.AddForce(-side * 2.5f + Vector3.up * 1.5f, ForceMode.VelocityChange);
            // Split ends the Opening state; the smaller parent goes straight back to hunting.
            SetState(State.Hunt);
        }

        /// Waits for the freshly spawned child's initial despawn (at most 5 s), then spawns it
        /// if needed and moves it to the split point.
        static IEnumerator ChildAppear(EnemyParent ep, MatAI child, Vector3 pos)
        {
            float t0 = Time.time;
            while (ep && child && !child.initialDespawnSeen && Time.time - t0 < 5f) yield return null;
            // One extra frame passes before the checks below.
            yield return null;
            if (!ep || !child) yield break;
            // A child still unspawned is spawned inside the skip window, so OnSpawn leaves it in
            // place and this coroutine then places it.
            if (!ep.Spawned)
            {
                SkipTeleportUntil = Time.time + 5f;
                ep.Spawn();
            }
            if (child.enemy) child.enemy.EnemyTeleported(pos);
            // Grace is reset after the teleport, so the drop into place is not read as a pit fall.
            child.pitGrace = 2f;
        }

        internal void InitAsChild(int s, int family)
        {
            isChild = true;
            familyId = family;
            FullSpring();
            // A child's reward flag starts off; BeforeHurt turns it on only if the child dies as
            // the last living shell of the family.
            if (health) health.spawnValuable = false;
            ApplySize(s);
            // shells = false, because the parent's split has already made the debris on every
            // client.
            if (MP) photonView.RPC("MatSizeRPC", RpcTarget.Others, s, true, false, s);
        }

        [PunRPC]
        void MatSizeRPC(int s, bool child, bool shells, int old, PhotonMessageInfo info = default)
        {
            // Returns early unless SemiFunc.MasterOnlyRPC accepts the sender; every RPC handler
            // below starts with the same check.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            isChild = child;
            ApplySize(s);
            FullSpring();
            if (shells && erb) Shells(old, erb.transform.position, erb.transform.eulerAngles.y);
        }

        void Shells(int oldSize, Vector3 bodyPos, float yaw)
        {
            // The pop plays even when no meshes exist; its pitch rises with the old size.
            Sounds.Play(Sounds.Pop, bodyPos, 1f, 1f + 0.2f * oldSize);
            if (PrefabBuilder.TopMesh == null) return;

            float oldH = Plugin.Heights[Mathf.Clamp(oldSize, 0, 2)];
            Vector3 feet = bodyPos + Vector3.down * PrefabBuilder.RigidbodyHeight;
            Quaternion rot = Quaternion.Euler(0, yaw, 0);

            // The bottom half stays at the feet with no velocity. The top is thrown backward with
            // a random sideways part and 3.2 upward, spinning.
            MatShell.Create(PrefabBuilder.BottomMesh, PrefabBuilder.BottomMats, feet, rot, oldH,
                            Vector3.zero, Vector3.zero);

            Vector3 vel = rot * new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, -1f) * 1.4f + Vector3.up * 3.2f;
            // The top starts ModelLayout.Split * oldH above the feet.
            MatShell.Create(PrefabBuilder.TopMesh, PrefabBuilder.TopMats, feet + Vector3.up * (ModelLayout.Split * oldH), rot, oldH,
                            vel, new Vector3(-260f, UnityEngine.Random.Range(-90f, 90f), 0f));
        }

        // ============================================================
        //  External calls
        // ============================================================

        /// Called by MatImpact for every heavyweight hit to the live shell (master only).
        internal void HeavyHit(PhysGrabObject by, float speed)
        {
            if (!Master || !health || health.dead) return;
            // Damage is mass times speed times the factor, rounded. For example, 2 kg at 5 m/s
            // with factor 1 gives 10.
            int dmg = Mathf.RoundToInt(by.rb.mass * speed * Plugin.CfgImpactFactor.Value);
            if (dmg <= 0) return;
            Plugin.Log.LogInfo($"[Matriochka] Heavy impact: {by.name} {by.rb.mass:0.0} kg at {speed:0.0} m/s -> {dmg} damage");
            // The hurt direction points flat from the hitter towards the body.
            health.Hurt(dmg, Flat(erb.transform.position - by.transform.position).normalized);
        }

        /// Body-level pit detector. Master only; overrides every other state.
        void PitCheck()
        {
            if (!erb.rb || fellInPit) return;
            // During grace the current height keeps becoming the baseline, so a fall is measured
            // only from after the grace ends.
            if (pitGrace > 0f) { pitGrace -= Time.deltaTime; lastGroundY = erb.transform.position.y; return; }
            // Missing grounding data counts as supported, so only a body that reports being
            // ungrounded can trigger this.
            bool supported = !enemy.HasGrounded || !enemy.Grounded || enemy.Grounded.grounded;
            float nowY = erb.transform.position.y;
            // Being held by any player also counts as support.
            if (supported || erb.physGrabObject.playerGrabbing.Count > 0) { lastGroundY = nowY; return; }
            // Dropping more than CfgPitFall below the last supported height while falling faster
            // than 4 m/s hurts the shell for 99999, once, as fellInPit stays set until OnSpawn.
            if (nowY < lastGroundY - Plugin.CfgPitFall.Value && erb.rb.velocity.y < -4f)
            {
                fellInPit = true;
                Plugin.Log.LogInfo("[Matriochka] Fell into a pit: destroyed whole.");
                health.Hurt(99999, Vector3.down);
            }
        }

        // ============================================================
        //  Network (all through here so joiners can read sizes, wind and state)
        // ============================================================

        void SetState(State s)
        {
            // Asking for the current state does nothing, which is why OnSpawn restarts Spawn by
            // hand.
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        void SyncState()
        {
            // Sends the state, the target's ViewID (or -1) and the wind together, so one message
            // gives a client the whole snapshot.
            if (MP) photonView.RPC("MatStateRPC", RpcTarget.Others, (int)state,
                                   targetPlayer ? targetPlayer.photonView.ViewID : -1, wind);
        }

        /// Broadcast the clock's state (only when it changes: key grabbed, released or shaken off).
        void SyncWind()
        {
            if (MP) photonView.RPC("MatWindRPC", RpcTarget.Others, wind, keyHeld);
        }

        [PunRPC]
        void MatWindRPC(float w, bool held, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            wind = w;
            keyHeld = held;
        }

        [PunRPC]
        void MatStateRPC(int s, int playerID, float w, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The master's wind replaces the client's drifting copy, and the target is looked up
            // again from its view id.
            wind = w;
            targetPlayer = null;
            if (playerID >= 0)
            {
                PhotonView v = PhotonView.Find(playerID);
                if (v) targetPlayer = v.GetComponent<PlayerAvatar>();
            }
            // Applied only on change, so a resend of the current state does not restart a client's
            // timers or sounds.
            if (s != (int)state) ApplyState((State)s);
        }

        void ApplyState(State s)
        {
            State oldState = state;
            state = s;
            // Resets the entry flag and both timers, so the new state's case runs its entry block
            // with fresh times.
            stateImpulse = true;
            stateTimer = 0;
            stateTime = 0f;
            // On the master, only changes into Spawn, Opening, Stunned or RunDown are logged.
            if (Master && s != State.Hunt && s != State.Attack)
                Plugin.Log.LogInfo($"[Matriochka] (size {size}) {oldState} -> {s}");
            Vector3 p = erb ? erb.transform.position : transform.position;
            // ApplyState runs on both the master and the clients, so the stun sounds play on every
            // machine.
            if (s == State.Stunned) Sounds.Play(Sounds.Stun, p, 0.8f, 1f);
            if (oldState == State.Stunned && s == State.Hunt) Sounds.Play(Sounds.StunOutro, p, 0.7f, 1f);
        }

        void Rpc(string name)
        {
            // In multiplayer the RPC goes to every client including this one. In single player
            // only these three names are dispatched directly; any other name is dropped.
            if (MP) photonView.RPC(name, RpcTarget.All);
            else if (name == "MatLaughRPC") MatLaughRPC(default);
            else if (name == "MatRunDownRPC") MatRunDownRPC(default);
            else if (name == "MatSnapRPC") MatSnapRPC(default);
        }

        [PunRPC]
        void MatRunDownRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // The pitch rises with the size index.
            Sounds.Play(Sounds.RunDown, erb.transform.position, 0.9f, 1.0f + 0.25f * size);
        }

        [PunRPC]
        void MatSnapRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Clears the held flag on every client, together with the snap sound.
            keyHeld = false;
            Sounds.Play(Sounds.Snap, erb.transform.position, 1f, 1.0f + 0.2f * size);
        }

        [PunRPC]
        void MatLaughRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Below 25% wind the laugh drops in pitch; wind 0 gives 0.72 of normal.
            float wp = wind >= 0.25f ? 1f : Mathf.Lerp(0.72f, 1f, wind / 0.25f);
            Sounds.Play(size == 2 ? Sounds.LaughSmall : Sounds.Laugh, erb.transform.position, 1f,
                        (size == 1 ? 1.15f : 1f) * wp);
        }

        [PunRPC]
        void MatBonkRPC(Vector3 pos, float pitch, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Sounds.Play(Sounds.Bonk, pos, 0.9f, pitch);
        }

        // ============================================================
        //  Spawn / death
        // ============================================================

        /// Spawn hook: resets the shell; on the master a main doll starts a fresh family at full
        /// size, then enters the level (straight away after a split or bring, else at a quiet
        /// point, else through the stock spawn).
        void OnSpawn()
        {
            // Resets the movement and ground baselines, so Animate and PitCheck do not read the
            // spawn jump as motion or a fall.
            if (erb) { lastPos = erb.transform.position; lastGroundY = erb.transform.position.y; }
            hasSpawned = true;
            pitGrace = 2f;
            FullSpring();
            // Non-master clients stop after resetting their own spring; placement is decided by
            // the master.
            if (!Master) return;
            fellInPit = false;

            if (!isChild)
            {
                // A fresh main doll: new family, back to the largest size.
                familyId = photonView.ViewID * 100 + (++spawnCount % 100);
                if (health) health.spawnValuable = baseSpawnValuable;
                ApplySize(0);
                if (MP) photonView.RPC("MatSizeRPC", RpcTarget.Others, 0, false, false, 0);
            }

            // Placement tries three things in order: stay put inside the skip window, teleport to
            // a quiet point, then the stock spawn.
            bool spawned = Time.time < SkipTeleportUntil;
            if (spawned) SkipTeleportUntil = 0f;

            if (!spawned && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 quiet))
            {
                enemy.EnemyTeleported(quiet);
                spawned = true;
            }

            if (!spawned)
            {
                spawned = SemiFunc.EnemySpawn(enemy);
            }

            // If every placement fails, targets and state are left unchanged.
            if (!spawned) return;

            if (!isChild) Plugin.Log.LogInfo("[Matriochka] Spawned at " + erb.transform.position);
            targetPlayer = null;
            targetItem = null;
            // Already in Spawn: its entry is restarted by hand, because SetState ignores a request
            // for the current state.
            if (state == State.Spawn) { stateImpulse = true; stateTimer = 0f; stateTime = 0f; }
            else SetState(State.Spawn);
        }

        /// Debug helper: brings this doll to a position (master only).
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent ep = enemy.EnemyParent;
            // A doll not yet spawned is spawned inside the skip window first, so OnSpawn leaves it
            // where this call puts it.
            if (ep && !ep.Spawned) { SkipTeleportUntil = Time.time + 5f; ep.Spawn(); }
            enemy.EnemyTeleported(pos);
            // The pit grace is reset and the state returns to Spawn, so the doll pauses 1 s after
            // being brought.
            pitGrace = 2f;
            SetState(State.Spawn);
        }

        void OnHurt()
        {
            // The pitch rises with the size index.
            Sounds.Play(Sounds.Hurt, erb.transform.position, 0.6f, 1.2f + 0.2f * size);
        }

        void OnDeath()
        {
            Vector3 p = erb.transform.position;
            Sounds.Play(Sounds.Death, p, 0.9f, 1.0f + 0.25f * size);
            Sounds.Play(Sounds.DeathSpark, p, 0.7f, 1f);
            // Debris of the current size is thrown, and every particle system under Particles,
            // inactive ones included, plays at the body.
            Shells(size, p, erb.transform.eulerAngles.y);
            if (particles)
            {
                particles.position = p;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }

            // Cleanup is up to the master.
            if (Master)
            {
                if (isChild)
                {
                    // Marks the child as destroying, so OnDisable does not schedule a second
                    // destroy.
                    destroying = true;
                    // dying child still counts as "someone alive" for the stock despawn check until it is actually despawned
                    if (health && health.spawnValuable)
                        enemy.EnemyParent.Despawn();
                    // The child's parent object is destroyed 1 s later.
                    Util.DestroyLater(enemy.EnemyParent.gameObject, 1f);
                }
                else enemy.EnemyParent.Despawn();
            }
        }

        // ============================================================
        //  Helpers
        // ============================================================

        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        /// <summary>
        /// Rejects null, disabled and dead players.
        /// </summary>
        static bool ValidPlayer(PlayerAvatar p) { return p != null && !p.isDisabled && !p.deadSet; }
        /// <summary>
        /// Moves c towards t by 1 - exp(-s dt) of the gap. For example, s = 14 at 60 fps covers
        /// about 21% per frame.
        /// </summary>
        static float Damp(float c, float t, float s, float dt) { return Mathf.Lerp(c, t, 1f - Mathf.Exp(-s * dt)); }

        // ============================================================
        //  Model animation: rolling gait, state poses, top shell and key.
        //  Clients also advance their local clock here.
        // ============================================================

        void Animate(float dt)
        {
            // Frames with zero dt are skipped, which avoids dividing by zero below.
            if (dt <= 0) return;
            // MasterLogic does not run on clients, so they advance stateTime and the wind here.
            if (!Master) { stateTime += dt; ClientWind(dt); }

            Vector3 pos = erb.transform.position;
            // Horizontal distance moved since the last frame.
            float move = Flat(pos - lastPos).magnitude;
            lastPos = pos;
            if (move / dt > 15f) move = 0;          // teleport / spawn sync, not real speed

            // The measured speed is smoothed, so the gait does not flicker frame to frame.
            bodySpeed = Damp(bodySpeed, move / dt, 8f, dt);

            float h = H;
            // Gait strength from 0 to 1, reaching full at 60% of the configured speed; the +0.1
            // keeps the divisor above zero.
            float mv = Mathf.Clamp01(bodySpeed / (Plugin.CfgSpeed[size].Value * 0.6f + 0.1f));
            // Phase advances by π every 0.45h metres, so the roll sine completes one period every
            // 0.9h metres.
            phase += move / (0.45f * h) * Mathf.PI;

            KeyAnimate(move, h, dt, pos);

            rollAcc += move;
            if (rollAcc > 0.45f * h && state != State.Stunned)   // same ticks per metre at every size
            {
                rollAcc = 0f;
                // Larger shells roll louder, and smaller ones roll higher-pitched.
                Sounds.Play(Sounds.Roll, pos, 0.25f + 0.1f * (2 - size), 1f + 0.3f * size);
            }

            // When moving, the doll rolls up to ±13° in step with the phase and leans forward up
            // to 6°.
            float targetRoll = 13f * mv * Mathf.Sin(phase);
            float targetPitch = 6f * mv;
            float y = 0f, tilt = 0f;                             // top-shell lift and tilt (Opening)
            // The body bobs up to 3% of its height on every half step.
            float bob = 0.03f * h * mv * Mathf.Abs(Mathf.Sin(phase));

            switch (state)
            {
                case State.Attack:
                    // The swipe rises and falls over 0.5 s and peaks 0.25 s in.
                    float swipe = Mathf.Sin(Mathf.PI * Mathf.Clamp01(stateTime / 0.5f));
                    targetPitch = 30f * swipe;                   // open-jaw swipe (visual t = 0.5 s)
                    break;
                case State.Opening:                              // the shell rips open: smash, heave, split
                    // t reaches 1 at the end of the open time, when the top has risen 0.06 and
                    // tilted back 18°, while fast shaking runs throughout.
                    float t = Mathf.Clamp01(stateTime / Mathf.Max(0.1f, Plugin.CfgOpenTime.Value));
                    targetRoll = 5f * Mathf.Sin(stateTime * 55f);
                    targetPitch = 3f * Mathf.Sin(stateTime * 47f);
                    y = 0.06f * t;
                    tilt = -18f * t;
                    break;
                case State.Stunned:
                    targetRoll = 9f * Mathf.Sin(stateTime * 9f);
                    targetPitch = 6f * Mathf.Sin(stateTime * 7f);
                    break;
                case State.Spawn:
                    // The wobble fades to zero over the first second.
                    targetRoll = 8f * Mathf.Sin(stateTime * 12f) * (1f - Mathf.Clamp01(stateTime));
                    break;
                case State.RunDown:
                    // Over the pause, stand eases from 0° to 12° of forward tip.
                    float stand = 12f * Mathf.SmoothStep(0f, 1f, stateTime / RunDownPause);
                    if (stateTime < RunDownPause)                   // freezes and tips forward on the spot
                    {
                        targetPitch = stand;
                        targetRoll = 0f;
                    }
                    else if (keyHeld)                               // rocking while the key is held
                    {
                        targetPitch = 10f + 2f * Mathf.Sin(stateTime * 23f);
                        targetRoll = 4f * Mathf.Sin(stateTime * 31f);
                    }
                    else                                            // rewinding, straightening up as it fills
                    {
                        // The forward tip shrinks as the spring fills; wind 0.5 gives about 6°.
                        targetPitch = 12f * (1f - wind) + 1.2f * Mathf.Sin(stateTime * 50f);
                        targetRoll = 0.8f * Mathf.Sin(stateTime * 43f);
                    }
                    break;
            }

            // Outside RunDown, a held key adds a small fast shiver to the roll.
            if (keyHeld && state != State.RunDown) targetRoll += 3f * Mathf.Sin(stateTime * 29f);
            roll = Damp(roll, targetRoll, 14f, dt);
            pitch = Damp(pitch, targetPitch, 14f, dt);
            // The model's offset and pose are recomputed from scratch each frame, and the top is
            // offset from its rest pose.
            model.localRotation = Quaternion.Euler(pitch, 0, roll);
            model.localPosition = new Vector3(0, -PrefabBuilder.RigidbodyHeight + bob, 0);
            Transform top = parts["top"];
            top.localPosition = restPos["top"] + new Vector3(0, y, 0);
            top.localRotation = Quaternion.Euler(tilt, 0, 0);
            parts["key"].localRotation = Quaternion.Euler(0, 0, keyAngle);
        }

        /// The rear winding key. Held with spring left, it spins backwards fast and ticks quickly;
        /// held with the spring empty, it twitches and ticks slowly. Rewinding after the run-down
        /// pause it spins forward and ticks. Otherwise it turns with motion and time, slowing as
        /// the spring nears empty.
        void KeyAnimate(float dist, float h, float dt, Vector3 p)
        {
            // A rate of 0 means no ticking. Idle turning, in the last branch, is 300° per body
            // height travelled plus 40° per second, scaled down linearly below 25% wind.
            float rate = 0f, tickPitch = 1f;
            // Held with spring left: the key spins backward at 900° per second, with a tick every
            // 0.06 s.
            if (keyHeld && wind > 0.001f) { keyAngle -= 900f * dt; rate = 0.06f; tickPitch = 0.8f; }
            else if (keyHeld)            // caught and helpless: twitching at a steady nervous rate
            {
                // The angle swings back and forth around where it is, with little net drift.
                keyAngle += 9f * Mathf.Sin(Time.time * 40f) * dt * 40f;
                rate = 0.35f;
                tickPitch = 0.7f;
            }
            else if (state == State.RunDown)
            {
                // During the pause the key stays still and silent; after it, the key spins forward
                // at 720° per second with a tick every 0.09 s.
                if (stateTime >= RunDownPause) { keyAngle += 720f * dt; rate = 0.09f; }
            }
            else keyAngle += (dist / h * 300f + dt * 40f) * Mathf.Clamp01(wind / 0.25f);

            // Ticks play only when a rate is set, so ordinary motion turns the key without
            // ticking.
            if (rate > 0f && (tickTimer -= dt) <= 0f)
            {
                tickTimer = rate;
                // Larger shells tick louder, smaller ones higher-pitched, scaled by the branch's
                // tick pitch.
                Sounds.Play(Sounds.Tick, p, 0.35f + 0.1f * (2 - size), tickPitch * (1f + 0.3f * size));
            }
        }
    }
}
