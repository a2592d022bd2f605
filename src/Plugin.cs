/*
 * Loads the mod under BepInEx: it binds every setting, applies all Harmony patches in the
 * assembly, then builds the enemy prefab and registers it with REPOLib as an EnemySetup with a
 * rarity weight. The static config entries, Instance, Setup and Prefab are shared with the rest of
 * the mod, so BindConfig has to run before the registration that reads them. Each frame, Update
 * tries at most one bonus spawn per generated level on the host and handles the host-only debug
 * spawn key. A separate prefix on the enemy director strips the setup from the three difficulty
 * lists when its pool weight is 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace Matriochka;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "zenmelia.repo.matriochka";
    public const string NAME = "Matriochka";
    public const string VERSION = "1.1.1";

    /// <summary>
    /// Spacing between a spawn point and every active player.
    /// </summary>
    internal const float MinPlayerDistance = 15f;

    /// <summary>
    /// Set in Awake; Util.DestroyLater runs its coroutines on this component and does nothing while
    /// it is unset.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<int> CfgPoolWeight;
    internal static ConfigEntry<int> CfgSpawnChance;
    internal static ConfigEntry<int> CfgDifficulty;
    /// <summary>
    /// Per-size arrays are indexed 0 = large, 1 = medium, 2 = small, the same order as the names
    /// array in BindConfig.
    /// </summary>
    internal static ConfigEntry<int>[] CfgHealth = new ConfigEntry<int>[3];
    internal static ConfigEntry<int>[] CfgDamage = new ConfigEntry<int>[3];
    /// <summary>
    /// Only indices 1 and 2 are bound, since the large doll has no hand-slam entry; index 0 stays
    /// null.
    /// </summary>
    internal static ConfigEntry<int>[] CfgSlamDamage = new ConfigEntry<int>[3];
    internal static ConfigEntry<bool> CfgOneHand;
    /// <summary>
    /// Same size order as the config arrays; these values are not configurable.
    /// </summary>
    internal static readonly float[] Heights = { 1.6f, 1.0f, 0.55f };
    internal static ConfigEntry<bool> CfgWindUp;
    internal static ConfigEntry<float>[] CfgSpring = new ConfigEntry<float>[3];
    internal static ConfigEntry<float> CfgRewind;
    internal static ConfigEntry<float> CfgUnwind;
    internal static ConfigEntry<float> CfgKeyHoldMax;
    internal static ConfigEntry<float> CfgKeyCooldown;
    internal static ConfigEntry<float>[] CfgSpeed = new ConfigEntry<float>[3];
    internal static ConfigEntry<float> CfgSight;
    internal static ConfigEntry<float> CfgLoseSight;
    internal static ConfigEntry<float> CfgSearch;
    internal static ConfigEntry<float> CfgSplitAt;
    internal static ConfigEntry<float> CfgOpenTime;
    internal static ConfigEntry<float> CfgImpactMass;
    internal static ConfigEntry<float> CfgImpactSpeed;
    internal static ConfigEntry<float> CfgImpactFactor;
    internal static ConfigEntry<float> CfgPitFall;
    internal static ConfigEntry<float> CfgItemRange;
    internal static ConfigEntry<bool> CfgDebugSpawn;
    internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

    internal static EnemySetup Setup;
    internal static GameObject Prefab;
    /// <summary>
    /// Created on first use by the Holder property.
    /// </summary>
    private static GameObject holder;
    private Harmony harmony;

    /// <summary>
    /// Order matters: config is bound before the patches and the registration, because Register
    /// reads CfgPoolWeight.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        BindConfig();

        harmony = new Harmony(GUID);
        harmony.PatchAll(typeof(Plugin).Assembly);

        // A build or registration failure is logged instead of thrown, so the plugin stays loaded
        // with its patches active. The spawn ticks return early while Setup is null.
        try
        {
            Prefab = PrefabBuilder.Build();
            Register();
            Log.LogInfo($"{NAME} v{VERSION} loaded: enemy prefab built and registered with REPOLib.");
        }
        catch (Exception e)
        {
            Log.LogError("Failed to build/register the Matriochka: " + e);
        }
    }

    private void BindConfig()
    {
        // Config.Bind returns the value already stored in the config file if there is one. BepInEx
        // clamps stored values into the AcceptableValueRange.
        CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
            new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.", new AcceptableValueRange<int>(0, 100)));
        CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
            new ConfigDescription("Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.", new AcceptableValueRange<int>(0, 300)));
        CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", 2,
            new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.", new AcceptableValueRange<int>(1, 3)));

        int[] healthDefaults = { 300, 100, 30 };
        int[] damageDefaults = { 25, 15, 5 };
        float[] speedDefaults = { 1.5f, 3.0f, 5.0f };
        string[] names = { "Large", "Medium", "Small" };
        // Produces keys such as LargeHealth, MediumSpeed and SmallDamage under the Sizes section.
        for (int i = 0; i < 3; i++)
        {
            CfgHealth[i] = Config.Bind("Sizes", names[i] + "Health", healthDefaults[i],
                new ConfigDescription(names[i] + " doll hit points.", new AcceptableValueRange<int>(5, 3000)));
            CfgSpeed[i] = Config.Bind("Sizes", names[i] + "Speed", speedDefaults[i],
                new ConfigDescription(names[i] + " doll speed (m/s).", new AcceptableValueRange<float>(0.5f, 10f)));
            CfgDamage[i] = Config.Bind("Sizes", names[i] + "Damage", damageDefaults[i],
                new ConfigDescription(names[i] + " doll damage per hit.", new AcceptableValueRange<int>(0, 100)));
        }

        CfgSplitAt = Config.Bind("Division", "SplitBelow", 0.5f,
            new ConfigDescription("Splits into two smaller dolls when health drops below this fraction (large -> 2 medium -> 4 small).", new AcceptableValueRange<float>(0.05f, 0.95f)));
        CfgOpenTime = Config.Bind("Division", "OpeningTime", 0.8f,
            new ConfigDescription("Seconds it spends opening before splitting: kill it during that window and it does not split.", new AcceptableValueRange<float>(0f, 5f)));
        CfgSight = Config.Bind("Hunt", "SightRange", 20f,
            new ConfigDescription("The dolls see players this far (m) with a clear line of sight; half as far when they crouch, a quarter when they crawl. Within 2 m they feel them (not crawling). Nobody in sight: they roam.", new AcceptableValueRange<float>(5f, 100f)));
        CfgLoseSight = Config.Bind("Hunt", "LoseSightTime", 4f,
            new ConfigDescription("Like the vanilla monsters, a doll does not know where a hidden player is: unseen this long (s), it goes to where it last saw them...", new AcceptableValueRange<float>(1f, 60f)));
        CfgSearch = Config.Bind("Hunt", "SearchTime", 6f,
            new ConfigDescription("...and gives up on arriving there, or after searching this much longer (s).", new AcceptableValueRange<float>(0f, 60f)));
        CfgItemRange = Config.Bind("Division", "SmallItemRange", 15f,
            new ConfigDescription("Small dolls go for valuables within this range first (each hit breaks a little of the item).", new AcceptableValueRange<float>(1f, 60f)));

        CfgImpactMass = Config.Bind("Counterplay", "HeavyImpactMinMass", 3f,
            new ConfigDescription("Objects at least this heavy (kg)...", new AcceptableValueRange<float>(0.1f, 30f)));
        CfgImpactSpeed = Config.Bind("Counterplay", "HeavyImpactMinSpeed", 5f,
            new ConfigDescription("...hitting it at least this fast (m/s) deal mass x speed x factor damage.", new AcceptableValueRange<float>(0.5f, 30f)));
        CfgImpactFactor = Config.Bind("Counterplay", "HeavyImpactFactor", 4f,
            new ConfigDescription("Damage factor of heavy impacts (8 kg at 10 m/s with factor 4 = 320: a one-shot on the large doll).", new AcceptableValueRange<float>(0f, 50f)));

        CfgWindUp = Config.Bind("WindUp", "Enabled", true,
            "Its spring runs down: it slows, stops, then rewinds itself standing still. Players can grab its key with the beam to unwind it and keep it from rewinding.");
        float[] springDefaults = { 20f, 15f, 10f };
        for (int i = 0; i < 3; i++)
        {
            CfgSpring[i] = Config.Bind("WindUp", names[i] + "Spring", springDefaults[i],
                new ConfigDescription(names[i] + " doll: seconds of chasing on a full spring (it slows down over the last quarter, to 40% speed).", new AcceptableValueRange<float>(3f, 300f)));
        }
        CfgRewind = Config.Bind("WindUp", "RewindTime", 3f,
            new ConfigDescription("Once run down it freezes 0.6 s, then rewinds itself for this many seconds, standing still and harmless.", new AcceptableValueRange<float>(0.5f, 30f)));
        CfgUnwind = Config.Bind("WindUp", "UnwindTime", 1.5f,
            new ConfigDescription("Seconds of holding its key with the beam to unwind a full spring.", new AcceptableValueRange<float>(0.1f, 30f)));
        CfgKeyHoldMax = Config.Bind("WindUp", "KeyHoldMax", 8f,
            new ConfigDescription("Holding the key keeps a run-down doll from rewinding, up to this many seconds per stop; then its spring jerks the key free and it shakes everyone off.", new AcceptableValueRange<float>(0f, 120f)));
        CfgKeyCooldown = Config.Bind("WindUp", "KeyCooldown", 8f,
            new ConfigDescription("After it shook you off, its key cannot be held for this many seconds.", new AcceptableValueRange<float>(0f, 120f)));
        CfgOneHand = Config.Bind("Counterplay", "InnerDollsByHand", true,
            "Medium and small dolls are carried by a single player (like a gnome): grabbing one stuns it, and slamming it into the floor, a wall or furniture breaks it. The large doll still needs 2 players.");
        CfgSlamDamage[1] = Config.Bind("Counterplay", "MediumSlamDamage", 30,
            new ConfigDescription("Medium doll held by hand: damage of a medium slam (a light knock deals half, a hard slam 1.6 x). 100 HP: 2 slams open it.", new AcceptableValueRange<int>(0, 1000)));
        CfgSlamDamage[2] = Config.Bind("Counterplay", "SmallSlamDamage", 20,
            new ConfigDescription("Small doll held by hand: damage of a medium slam (a light knock deals half, a hard slam 1.6 x). 30 HP: 2 slams, or 1 hard slam, break it.", new AcceptableValueRange<int>(0, 1000)));
        CfgPitFall = Config.Bind("Counterplay", "PitFallDistance", 6f,
            new ConfigDescription("A doll falling more than this (m) is destroyed whole, without splitting.", new AcceptableValueRange<float>(2f, 100f)));
        Lang.Bind(Config);
        CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false, "Host only: the key brings the Matriochka 4 m in front of you (or spawns it).");
        CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F7, "Debug spawn key.");
    }

    /// <summary>
    /// Builds the EnemySetup, RarityPreset and EnemyContent assets at runtime.
    /// DontUnloadUnusedAsset keeps Unity from unloading them, since no scene references them.
    /// </summary>
    private static void Register()
    {
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - Matriochka";
        Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.status = EnemySetup.Status.Enabled;
        Setup.spawnObjects = new List<PrefabRef>();
        Setup.levelsCompletedCondition = false;
        Setup.levelsCompletedMin = 0;
        Setup.levelsCompletedMax = 10;

        RarityPreset rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Matriochka Rarity";
        // The chance never drops below 1, so with weight 0 the setup still registers with chance
        // 1. DirectorExcludePatch then removes it from the draw lists.
        rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
        rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.rarityPreset = rarity;

        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = NAME;
        content.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Writes the content's fields by name through reflection. If a field is not found,
        // AccessTools.Field returns null and SetValue throws, which Awake catches and logs.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
        Enemies.RegisterEnemy(content);
    }

    /// <summary>
    /// Lazily creates an inactive, hidden container that survives scene loads. Objects placed under
    /// it stay inactive in the hierarchy, so they do not run until moved out or copied.
    /// </summary>
    internal static GameObject Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("MatriochkaPrefabHolder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(holder);
            }
            return holder;
        }
    }

    /// <summary>
    /// Lang.Tick runs every frame after the two spawn checks.
    /// </summary>
    private void Update()
    {
        BonusSpawnTick();
        DebugKeyTick();
        Lang.Tick();
    }

    /// <summary>
    /// The level already dealt with. Setting it stops every later bonus attempt until
    /// LevelGenerator.Instance is a different object.
    /// </summary>
    private LevelGenerator handledLevel;
    private float nextSpawnTry;
    private bool rolled;
    private float lastDebugSpawn = -10f;
    /// <summary>
    /// A value of -1 means the current level has not yet been seen as generated; otherwise it holds
    /// the Time.time when it was.
    /// </summary>
    private float levelReadyTime = -1f;

    // Optional extra spawn per level, on top of the normal draw, only if no copy is present yet.
    private void BonusSpawnTick()
    {
        if (Setup == null) return;
        LevelGenerator level = LevelGenerator.Instance;
        // Resetting here makes the next generated level start its own wait.
        if (level == null || !level.Generated) { levelReadyTime = -1f; return; }
        if (level == handledLevel) return;
        try
        {
            // Clients and non-level scenes mark the level handled at once, so only the host rolls.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) { handledLevel = level; return; }
            // The monsters materialize off visibility, possibly several seconds after Generated.
            if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
            float wait = Time.time - levelReadyTime;
            // Waits 4 s after the level is first seen ready, then tries at most once per second.
            // For example, if ready at t=10, the first try is at t≥14 and the next at t≥15.
            if (wait < 4f || Time.time < nextSpawnTry) return;
            nextSpawnTry = Time.time + 1f;
            // A copy already present, for example from the normal draw, means no bonus for this
            // level.
            if (MatAI.Existing() != null) { handledLevel = level; return; }
            // The bonus chance is rolled ONCE per level (holding the slot open while it waits for
            // a valid point) so it does not compound on every retry.
            if (!rolled)
            {
                rolled = true;
                // The integer Random.Range excludes its maximum, so the roll is 0 to 99. With a
                // chance of 25, rolls 0–24 spawn, which gives 25%. A chance of 0 never spawns and
                // 100 always does.
                int roll = UnityEngine.Random.Range(0, 100);
                if (roll >= CfgSpawnChance.Value) { handledLevel = level; Log.LogInfo($"[Matriochka] Not in this level (roll {roll} >= {CfgSpawnChance.Value})."); return; }
            }
            // Valid point: outside the truck, preferably at least 15 m from every player.
            if (!TryQuietPoint(Vector3.zero, 0f, 999f, out Vector3 point))
            {
                // Keeps retrying once per second until 29 s after the level became ready, then
                // gives up for this level without spawning.
                if (wait < 29f) return;
                handledLevel = level;
                return;
            }
            // Marked handled before spawning, so the spawn is not repeated even if SpawnEnemy
            // throws.
            handledLevel = level;
            MatAI.SkipTeleportUntil = Time.time + 5f;
            Enemies.SpawnEnemy(Setup, point, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0), false);
            Log.LogInfo($"[Matriochka] Level Matriochka spawned at {point}.");
        }
        catch (Exception e)
        {
            // Marking the level handled on error stops a failing spawn from being retried every
            // frame.
            handledLevel = level;
            Log.LogError("[Matriochka] Level spawn failed: " + e);
        }
    }

    // A level path point at least 'minD' m away (and at least MinPlayerDistance from anyone), outside the truck.
    internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
    {
        pos = Vector3.zero;
        List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0) return false;
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        for (int attempt = 0; attempt < 60; attempt++)
        {
            LevelPoint lp = points[UnityEngine.Random.Range(0, points.Count)];
            if (!lp || lp.Truck) continue;
            Vector3 p = lp.transform.position;
            // An origin of exactly Vector3.zero skips the band check, whatever minD and maxD are.
            if (from != Vector3.zero)
            {
                float d = Vector3.Distance(from, p);
                if (d < minD || d > maxD) continue;
            }
            bool clear = true;
            if (players != null)
                foreach (PlayerAvatar pl in players)
                    if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance) { clear = false; break; }
            // Lifted 0.1 m so the spawn does not start inside the floor.
            if (clear || attempt >= 45) { pos = p + Vector3.up * 0.1f; return true; }
        }
        return false;
    }

    private void DebugKeyTick()
    {
        if (!CfgDebugSpawn.Value || Setup == null) return;
        if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
        // Uses unscaled time, so the 0.75 s key debounce also works when the time scale is
        // changed.
        if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
        lastDebugSpawn = Time.unscaledTime;
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Log.LogInfo("[Debug] Only the host can spawn the Matriochka.");
                return;
            }
            if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null)
            {
                Log.LogInfo("[Debug] Spawn key only works inside a level.");
                return;
            }
            Transform player = PlayerAvatar.instance.transform;
            // Flattening the facing onto the horizontal plane keeps the spawn point level with the
            // player even when looking up or down.
            Vector3 forward = Vector3.ProjectOnPlane(player.forward, Vector3.up).normalized;
            Vector3 point = player.position + forward * 4f + Vector3.up * 0.2f;
            MatAI existing = MatAI.Existing();
            // Moves an existing doll instead of spawning a second one.
            if (existing != null)
            {
                existing.DebugBring(point);
                Log.LogInfo($"[Debug] Matriochka brought to {point}.");
                return;
            }
            MatAI.SkipTeleportUntil = Time.time + 5f;
            // Rotates the doll to face back toward the player.
            Enemies.SpawnEnemy(Setup, point, Quaternion.LookRotation(-forward), false);
            // Marks this level as handled, so the bonus tick will not add another copy after a
            // debug spawn.
            handledLevel = LevelGenerator.Instance;
            Log.LogInfo($"[Debug] Matriochka spawned at {point}.");
        }
        catch (Exception e)
        {
            Log.LogError("[Debug] Spawn failed: " + e);
        }
    }
}

// With PoolWeight 0, keeps it out of the regular monster picks.
[HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
internal static class DirectorExcludePatch
{
    /// <summary>
    /// Runs before the director fills its enemy amounts. It only acts when the pool weight is 0,
    /// the case where Register still gave the rarity a chance of 1.
    /// </summary>
    static void Prefix(EnemyDirector __instance)
    {
        if (Plugin.CfgPoolWeight.Value > 0) return;
        if (Plugin.Setup == null) return;
        int removed = Strip(__instance.enemiesDifficulty1) + Strip(__instance.enemiesDifficulty2) + Strip(__instance.enemiesDifficulty3);
        if (removed > 0) Plugin.Log.LogInfo("[Matriochka] Removed from the regular monster picks (spawns as one extra per level).");
    }
    private static int Strip(List<EnemySetup> list)
    {
        if (list == null) return 0;
        // Matches by reference or by the asset name set in Register, so a copy of the setup with
        // that name is removed too. RemoveAll returns the count removed.
        return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == "Enemy - Matriochka"));
    }
}
