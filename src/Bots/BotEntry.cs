/*
 * Holds all per-NPC state: identity, the PlayerSession whose body it reads, the current goal and
 * stance, and many timers, caches and sub-controllers that other bot code reads and writes each
 * tick. Body is resolved from the session on every access. Vitals and Inventory cache child-node
 * lookups against the body instance they were taken from. Both caches are replaced together when
 * the body reference changes, and each is looked up again on its own if its cached node is freed.
 * Order turns the goal into text, adding the body's position only while the body is a live Godot
 * object.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Bots;

/// <summary>Everything we manage about one NPC: the session, the current order, and the per-bot state the
/// brains need. `Goal` starts idle.</summary>
public sealed class BotEntry
{
    public required string BotId { get; init; }
    public required long PeerId { get; init; }
    public required PlayerSession Session { get; init; }
    public string KitId { get; set; } = BotCatalog.DefaultKit;
    public BotGoal Goal { get; set; } = BotGoal.MakeIdle();
    public BotStance Stance { get; set; } = BotStance.Defensive;
    public bool Persist { get; set; }
    /// <summary>
    /// When Body is null or already freed, Describe receives a null position, so the text is built
    /// without a location instead of reading GlobalPosition from a dead node.
    /// </summary>
    public string Order => Goal.Describe(Body is not null && GodotObject.IsInstanceValid(Body) ? Body.GlobalPosition : null);

    public PlayerController? Body
    {
        get
        {
            // The as-cast returns null when Body3D is unset or is some other node type, so every
            // caller must handle a null Body.
            return Session.Body3D as PlayerController;
        }
    }

    /// <summary>Cached child lookups so the bot tick doesn't <c>GetNodeOrNull&lt;T&gt;("Vitals")</c> per bot per frame.
    /// Invalidates when the body instance changes (respawn).</summary>
    private PlayerController? _cachedForBody;
    private PlayerVitals? _cachedVitals;
    private PlayerInventory? _cachedInventory;

    public PlayerVitals? Vitals
    {
        get
        {
            // The steps run in order: bail out on a missing or freed body, refresh both caches if
            // the body instance changed, then re-fetch only Vitals if its node was freed. After a
            // respawn the new PlayerController fails ReferenceEquals, so both caches are rebuilt
            // from it.
            var b = Body;
            if (b is null || !GodotObject.IsInstanceValid(b)) return null;
            if (!ReferenceEquals(_cachedForBody, b)) RefreshBodyCache(b);
            if (_cachedVitals is null || !GodotObject.IsInstanceValid(_cachedVitals))
                _cachedVitals = b.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
            // If the body has no Vitals child, the cache stays null, so the null check above
            // triggers a fresh GetNodeOrNull on every access.
            return _cachedVitals;
        }
    }

    public PlayerInventory? Inventory
    {
        get
        {
            var b = Body;
            // Same sequence as Vitals. Checking validity before ReferenceEquals means a freed body
            // returns null here and never reaches RefreshBodyCache.
            if (b is null || !GodotObject.IsInstanceValid(b)) return null;
            if (!ReferenceEquals(_cachedForBody, b)) RefreshBodyCache(b);
            if (_cachedInventory is null || !GodotObject.IsInstanceValid(_cachedInventory))
                _cachedInventory = b.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            // If the body has no Inventory child, this stays null and the lookup repeats on each
            // access.
            return _cachedInventory;
        }
    }

    /// <summary>
    /// Both caches are overwritten together, so neither can keep a node that belongs to an earlier
    /// body once _cachedForBody points at the new one.
    /// </summary>
    private void RefreshBodyCache(PlayerController body)
    {
        _cachedForBody = body;
        _cachedVitals = body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        _cachedInventory = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
    }

    public BotNavigator Navigator { get; } = new BotNavigator();
    public BotSimTier Tier { get; set; }
    public BotSteerResult? LastSteer { get; set; }
    public float ThinkAccum { get; set; }
    public float WalkAccum { get; set; }
    public float CoarseAccum { get; set; }
    public Vector3? ActiveGoalPoint { get; set; }
    public AvoidState Avoid { get; } = new AvoidState();
    public int StrafeSign { get; set; } = 1;
    public Temper Temper { get; } = new Temper();
    public TrailFollower Trail { get; } = new TrailFollower();
    /// <summary>
    /// Starts at float.MaxValue, so the first real distance compared against it is always smaller.
    /// </summary>
    public float WorkClosest { get; set; } = float.MaxValue;
    public long SpottedKey { get; set; } = -1; // -1 = nothing
    public BotEyes Eyes { get; } = new();
    public double SpottedAt { get; set; } = -100d;
    public BotResourceKind GatherAnyCycle { get; set; } = BotResourceKind.Wood;
    public int ComboStep { get; set; }
    public long LastAttackerPeer { get; set; }
    public int LastAttackerAnimal { get; set; }
    public double LastHurtAt { get; set; }
    public Vector3? LootPoint { get; set; }
    public double LootUntil { get; set; }
    public Vector3? HuntRoamPoint { get; set; }
    public Vector3? WorkSpot { get; set; }
    public bool RestSitting { get; set; }
    public float WorkSettle { get; set; }
    public float AttackCooldown { get; set; }
    public float ReloadTimer { get; set; }
    public float RecoilBloom { get; set; }
    public float ReflexCooldown { get; set; }
    public float StrafeTimer { get; set; }
    public long LosTargetKey { get; set; }
    public double LosCheckedAt { get; set; } = -100d;
    public bool LosCached { get; set; }
    public float Intelligence { get; set; } = 0.5f;
    /// <summary>Small typed readings derived from <see cref="Intelligence"/>.</summary>
    public Wits Wits => new(Intelligence);
    public string? CombatTargetLabel { get; set; }
    public bool HadCombatTarget { get; set; }
    public bool HasOperatorOrder { get; set; }
    public float GatherCooldown { get; set; }
    public float GatherRescanTimer { get; set; }
    public Vector3? GatherNodePos { get; set; }
    public BotGatherNodeKind GatherNodeKind { get; set; }
    public long GatherNodeId { get; set; }
    public int GatherNodePiece { get; set; }
    public TreeId GatherTreeId { get; set; }
    public Vector3? CachedLzOrigin { get; set; }
    public Vector3? CachedLzPoint { get; set; }
    public bool FreeWillEnabled { get; set; }
    public BotFreeWillAction FreeWillAction { get; set; }
    public float FreeWillThinkTimer { get; set; }
    public float ChatterTimer { get; set; } = 20f;
    public float CalloutCooldown { get; set; }
    public ulong FreeWillSinceMs { get; set; }
    public Vector3? ProgressAnchor { get; set; }
    public float NoProgressFor { get; set; }
    public float ProgressLoad { get; set; }
    public BotFreeWillAction GaveUpOn { get; set; }
    public ulong GaveUpUntilMs { get; set; }
    public BotRide? Ride { get; set; }
    public ulong RideCheckAtMs { get; set; }
    public Dictionary<long, ulong> RideShunned { get; } = new();
    public BotCraftStep CraftPlan { get; set; } = BotCraftStep.Nothing;
    public string CraftSignature { get; set; } = "";
    public ulong CraftSignatureAtMs { get; set; }
    /// <summary>
    /// The default is an empty HashSet. The setter can swap in any read-only set, and this class
    /// never changes the set's contents itself.
    /// </summary>
    public IReadOnlySet<string> CraftKeep {
        get;
        set;
    } = new HashSet<string>();
    /// <summary>
    /// Unlike CraftKeep, this dictionary is get-only: callers add and remove entries but cannot
    /// replace the instance.
    /// </summary>
    public Dictionary<string, ulong> CraftShunned { get; } = new();
    public int CraftRepeats { get; set; }
    /// <summary>
    /// Get-only like the other dictionaries here, so the same instance lives as long as the entry
    /// and is cleared only by the code that uses it.
    /// </summary>
    public Dictionary<long, double> Uncatchable { get; } = new();
    public float CombatScanTimer { get; set; }
    public long ChaseTarget { get; set; }
    public float ChaseClosest { get; set; }
    public double ChaseGainedAt { get; set; }
    public BotPsychTracker Psych { get; } = new BotPsychTracker();
    public float PsychEvalTimer { get; set; }
    public float PsychAccum { get; set; }
    public BotVitalsReaction PsychReaction { get; set; } = BotVitalsReaction.ComposedDefault;
    public Vector3? PsychThreatPos { get; set; }
    public float PsychNearestThreat { get; set; } = float.MaxValue;
    /// <summary>
    /// The four vehicle controllers are created once per entry and never replaced, so any state
    /// they hold carries over between rides.
    /// </summary>
    public BotVehicleControl VehicleControl { get; } = new BotVehicleControl();
    public BotVehicleController VehiclePilot { get; } = new BotVehicleController();
    public BotHeliPilot HeliPilot { get; } = new BotHeliPilot();
    public BotJetPilot JetPilot { get; } = new BotJetPilot();
    public string ProfileId { get; set; } = BotCatalog.DefaultProfile;
    public double RespawnAt { get; set; }
    public float VitalBubbleTimer { get; set; } = 4f;
    public BotBubbleKind LastBubbleKind { get; set; }
    public float BubbleCooldown { get; set; }
    public float PeerOrderCooldown { get; set; }
    public float ConvoCooldown { get; set; }
    public BotBubbleKind PendingBubbleKind { get; set; }
    public float PendingBubbleDelay { get; set; }
    public float PendingBubbleDuration { get; set; } = 3f;
}
