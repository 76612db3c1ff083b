/*
 * Keeps the felled-tree state of a world in step across peers. Chops, rams and blasts wear down a
 * standing tree's health until it falls. The falling trunk can then be shoved, cut into log, resin
 * and fibre drops, or land on animals, players, build pieces and loose items. Clients forward
 * their requests to peer 1, which checks them and decides. The host broadcasts each change as a
 * reliable RPC, streams the poses of moving trunks as unreliable snapshots, and replays its whole
 * state to a peer that joins. Every change to `_felledAt` or `_stages` goes through `Republish`,
 * which rebuilds the `TreeLedger` that `IsFelled` and the `TreeIndex.At` lookups read. On the
 * host, `Load` fills the maps from the store before it takes down standing trees and lays the
 * saved trunks back.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Foliage;

/// The things that happen to standing trees: they are chopped, they fall, they lie where they
/// fell until they are cut up, and their stumps grow back over in-game time. The host owns the
/// ledger of felled cells and regrowth stages, tells every peer about it, and saves it together
/// with the trunks still lying on the ground.
public sealed partial class FellField : Node
{
    /// <summary>
    /// Set in `_Ready` and cleared in `_ExitTree` only while it still points at this node, so a
    /// newer instance that became ready first is not cleared.
    /// </summary>
    public static FellField? Current { get; private set; }
    public const string NodeName = "Felling";
    /// <summary>
    /// Compared squared in `ServerChop` (4.5² = 20.25) and compared directly against the distance
    /// to the trunk axis in `ServerCutTrunk`.
    /// </summary>
    public const float ChopRange = 4.5f;
    /// <summary>
    /// Enforced by `CullFallen` after each fell on the host; past this count the oldest trunk in
    /// `_fallen` is broken into drops.
    /// </summary>
    public const int MaxFallenTrunks = 48;

    /// The largest blow one client chop or cut may carry; a real swing or round is far below it.
    private const float MaxDamagePerRequest = 2000f;

    /// Cells whose felled state changed, raised at the end of `Republish` after the new ledger
    /// has been published.
    public static event System.Action<IReadOnlyList<TreeId>>? CellsChanged;

    /// Damage a standing tree has taken without falling. Never persisted, and forgotten after
    /// `WoundForgetSeconds`.
    private readonly Dictionary<long, Wound> _wounds = new();

    /// Felled cell ids and the in-game time each was felled at.
    private readonly Dictionary<long, double> _felledAt = new();

    /// Cells whose tree has been regrown to a given stage.
    private readonly Dictionary<long, TreeStage> _stages = new();

    /// <summary>
    /// Rebuilt only by `Republish`. `IsFelled` and the tree lookups read this rather than
    /// `_felledAt`, so a change to the maps is not visible to them until `Republish` has run.
    /// </summary>
    private TreeLedger _ledger = TreeLedger.Empty;

    /// The growth last published for each felled cell, so only cells whose growth changed are
    /// reported.
    private readonly Dictionary<long, TreeGrowth> _published = new();
    /// <summary>
    /// Incremented each time a new ledger is built and passed into it.
    /// </summary>
    private int _version;

    /// <summary>
    /// Trunks in the order they fell, oldest first; `CullFallen` relies on this order to pick which
    /// one to break.
    /// </summary>
    private readonly List<FallingTree> _fallen = new();
    private readonly RandomNumberGenerator _rng = new();
    /// <summary>
    /// Seconds until the next autosave; afterwards it resets to `AutosaveInterval` and counts down
    /// only on the host after `Load`.
    /// </summary>
    private double _saveIn    = AutosaveStagger.First(AutosaveInterval, 6); // staggered against the other autosaves
    /// <summary>
    /// Seconds until the next growth pass. This timer runs on every peer, so clients also see
    /// stumps grow back between host messages.
    /// </summary>
    private double _growthIn  = GrowthCheckSeconds;
    /// <summary>
    /// Seconds until the next stale-wound sweep; it counts down only while wounds exist and then
    /// resets to 30.
    /// </summary>
    private double _sweepIn = 30.0;
    /// <summary>
    /// Starts at zero, so the first ground check happens on the first host frame after `Load`.
    /// </summary>
    private double _groundCheckTimer;

    private const double GrowthCheckSeconds = 5.0;

    private const double AutosaveInterval = 60.0;

    /// <summary>
    /// Measured in real seconds from `Time.GetTicksMsec`, not on the in-game clock that regrowth
    /// uses.
    /// </summary>
    private const double WoundForgetSeconds = 180.0;

    /// <summary>
    /// At 0.05 s this allows at most 20 snapshots per second, each carrying every trunk still in
    /// motion.
    /// </summary>
    private const double TrunkSnapshotInterval = 0.05; // seconds between fall-transform broadcasts node-wide

    /// <summary>
    /// Reused by `GetFoci` so the half-second ground check does not allocate; callers must not keep
    /// the returned list.
    /// </summary>
    private readonly List<Vector3> _scratchFoci = [];
    private double _trunkSnapshotIn;
    /// <summary>
    /// Parallel buffers for one `TrunkSnapshot`: entry i of the ids and positions matches entries
    /// 4i to 4i+3 of the rotations.
    /// </summary>
    private readonly List<long>    _snapIds       = new();
    private readonly List<Vector3> _snapPositions = new();
    private readonly List<float>   _snapRotations = new();

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;
    public TreeLedger Ledger => _ledger;

    /// How many cells are felled and not yet grown back.
    public int FelledCount => _felledAt.Count;
    /// How many cells hold a regrowth stage.
    public int StageCount => _stages.Count;
    /// The regrowth stages themselves, by cell id.
    public IReadOnlyDictionary<long, TreeStage> Stages => _stages;
    public int WoundedCount => _wounds.Count;
    public IReadOnlyList<FallingTree> Fallen => _fallen;

    /// The fallen trunk of a tree, or `null`.
    public FallingTree? FallenTrunk(TreeId id)
    {
        // Linear scan. Freed trunks still in the list are skipped, and the first valid match wins.
        foreach (FallingTree trunk in _fallen)
            if (trunk.Id == id && GodotObject.IsInstanceValid(trunk))
                return trunk;
        return null;
    }

    public override void _Ready()
    {
        Current = this;
        // Seeds the generator so fell directions and scatter differ from run to run.
        _rng.Randomize();
    }

    public override void _ExitTree()
    {
        // The save runs before `Current` is cleared, so the last state is written as the node
        // leaves the tree.
        Save();
        if (ReferenceEquals(Current, this)) Current = null;
    }

    public override void _Notification(int what)
    {
        // A window close request saves too, apart from the exit save.
        if (what == NotificationWMCloseRequest) Save();
    }

    /// Write the felled cells, the regrowth stages and the lying trunks to the store.
    public void Save()
    {
        // `_store` is set only by `Load` on the host with a world preset, so clients and
        // preset-less sessions never write.
        if (_store is null) return;
        // Trunks are captured fresh at each save; `CaptureTrunks` leaves out broken and freed
        // ones.
        _store.Capture(_felledAt, _stages, CaptureTrunks());
        _store.Save();
    }

    /// The world's in-game clock, which is what regrowth is measured against.
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    // ---- persistence --------------------------------------------------------------------------------

    private TreeStore? _store;
    private bool _started;

    public void Load()
    {
        // Runs once. `_started` is also what lets `_Process` begin the host-only work.
        if (_started || !IsAuthority) return;
        // Set before the preset check, so `_Process` does not retry a session without a preset
        // every frame; such a session keeps no store and never saves.
        _started = true;
        if (Session.WorldPresetId is null) return;

        string folder = UserPaths.World(Session.WorldPresetId, Session.WorldSeed);
        _store = TreeStore.LoadFrom(folder);

        foreach (KeyValuePair<long, double> pair in _store.Felled)
            _felledAt[pair.Key] = pair.Value;
        foreach (KeyValuePair<long, TreeStage> pair in _store.Stages)
            _stages[pair.Key] = pair.Value;
        // Counted before `Republish`, which may drop cells that grew back while the world was
        // closed; the log line reports both counts.
        int restored = _felledAt.Count;

        // Must come before the loop below. The loop asks the new ledger, not `_felledAt`, whether
        // a cell is a stump, and by then grown-back cells are already gone from `_felledAt`.
        Republish(force: true);

        // Trees already standing at cells that are stumps now are taken down, and the saved
        // trunks are laid back where they fell.
        WorldRuntime? world = WorldRuntime.Current;
        if (world is not null)
        {
            foreach (KeyValuePair<long, double> pair in _felledAt)
            {
                TreeId id = TreeId.FromPacked(pair.Key);
                // Only cells the ledger calls stumps lose their standing tree and trunk.
                if (_ledger.IsStump(id)) RemoveStanding(world, id);
            }
            // `RestoreTrunk` skips records whose cell has no tree and cells that already have a
            // trunk.
            foreach (TrunkRecord record in _store.Trunks)
                RestoreTrunk(world, record);
        }

        if (restored > 0 || _store.TrunkCount > 0)
        {
            GD.Print($"[trees] restored {restored} cut tree(s) ({_felledAt.Count} still stumps or regrowing) "
                     + $"and {_fallen.Count} of {_store.TrunkCount} fallen trunk(s) from disk");
        }
    }

    /// Put one saved trunk back on the ground.
    private void RestoreTrunk(WorldRuntime world, TrunkRecord record)
    {
        // One trunk per cell: a record for a cell that already has one, as after a repeated
        // `TrunkRestored`, is ignored.
        if (FallenTrunk(record.Id) is not null) return;
        // Looked up with no ledger, so the tree is still found even though its cell is a stump in
        // the current ledger.
        if (!TreeIndex.At(world.Surface, record.Id, 1.0f, out TreePlacement placement, null))
        {
            GD.PrintErr($"[trees] saved trunk {record.Id} names a cell with no tree; dropping it");
            return;
        }
        // A positive saved scale overrides the one the index gives; zero or less keeps the index's
        // scale.
        if (record.Scale > 0f) placement = placement with { Scale = record.Scale };

        FallingTree trunk = FallingTree.Restore(placement, record.Position, record.Rotation, record.Health);
        // Clients make the trunk a puppet, as in `Topple`, because the host drives trunk motion
        // through `TrunkSnapshot` and `TrunkSettled`.
        if (!IsAuthority) trunk.MakePuppet();
        world.AddChild(trunk);
        _fallen.Add(trunk);
    }

    /// Every trunk still lying on the ground with health left.
    private List<TrunkRecord> CaptureTrunks()
    {
        var records = new List<TrunkRecord>(_fallen.Count);
        foreach (FallingTree trunk in _fallen)
        {
            // Freed trunks and trunks with no health left are neither saved nor sent to joining
            // peers.
            if (!GodotObject.IsInstanceValid(trunk) || trunk.Health <= 0f) continue;
            records.Add(RecordOf(trunk));
        }
        return records;
    }

    /// Where a trunk lies: a settled one at its rest, one still falling laid flat along its lean
    /// at its own base, so a save taken mid-fall does not leave it in the air.
    public static TrunkRecord RecordOf(FallingTree trunk)
    {
        var p = trunk.Placement;
        // A settled trunk already has its resting pose.
        if (trunk.Settled)
            return new TrunkRecord(trunk.Id, trunk.RestPosition, trunk.RestRotation, trunk.Health, p.Scale);

        // `GlobalTransform` is only valid in the tree; otherwise fall back to the fell direction.
        Vector3 lean = trunk.IsInsideTree() ? trunk.GlobalTransform.Basis.Y : Vector3.Zero;
        // Flattens the trunk's up axis onto the ground plane, which gives the way its top is
        // leaning.
        lean.Y = 0;
        // Below a length of 0.1 (squared 0.01), or outside the tree, the fell yaw decides instead.
        // Yaw 0 gives (0, 0, -1); yaw π/2 gives (-1, 0, 0).
        if (lean.LengthSquared() < 0.01f)
            lean = new Vector3(-Mathf.Sin(trunk.FellYaw), 0, -Mathf.Cos(trunk.FellYaw));
        lean = lean.Normalized();

        // Basis columns: X is the cross product, Y runs along the lean, and Z points straight up,
        // so the trunk lies flat, pointing the way it was falling.
        var basis = new Basis(lean.Cross(Vector3.Up), lean, Vector3.Up);
        // Raised from the stump position by half the base diameter, so the lying trunk rests on
        // the ground rather than in it.
        Vector3 at = p.Position + Vector3.Up * (trunk.BaseDiameter * 0.5f);
        return new TrunkRecord(trunk.Id, at, basis.GetRotationQuaternion().Normalized(), trunk.Health, p.Scale);
    }

    // ---- the clock ----------------------------------------------------------------------------------

    public override void _Process(double delta)
    {
        // Nothing runs until the session has a runtime.
        if (Session.Runtime is null) return;

        // The host starts persistence lazily, on the first frame in which the session is running.
        if (!_started && IsAuthority && Session.State == GameSession.SessionState.Running) Load();

        // Growth is checked every 5 s on every peer. With no felled cells nothing can change, so
        // the pass is skipped.
        _growthIn -= delta;
        if (_growthIn <= 0)
        {
            _growthIn = GrowthCheckSeconds;
            if (_felledAt.Count > 0) Republish(force: false);
        }

        // Everything below runs only on the host, and only after `Load`.
        if (!IsAuthority || !_started) return;

        _groundCheckTimer -= delta;
        if (_groundCheckTimer <= 0)
        {
            // The ground check runs every half second.
            _groundCheckTimer = 0.5;
            CheckFallenTrunkSettlement();
        }

        // Settle messages go out every frame, so each newly settled trunk is announced once, right
        // after it comes to rest.
        BroadcastSettledTrunks();
        StreamFallingTrunks(delta);

        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            // Autosaves run inside a `SafeFile.BackgroundWrites` scope; the exit and close-request
            // saves do not.
            using (SafeFile.BackgroundWrites())
            {
                Save();
            }
        }

        // With no wounds, the sweep timer stays paused.
        if (_wounds.Count == 0) return;
        _sweepIn -= delta;
        if (_sweepIn <= 0)
        {
            _sweepIn = 30;
            ForgetOldWounds();
        }
    }

    // ---- the ledger ---------------------------------------------------------------------------------

    /// Current health of a standing tree: what its wound left, or else its full health.
    public float HealthOf(TreePlacement tree)
        => !_wounds.TryGetValue(tree.Id.Packed, out Wound wound)
            ? TreeProfiles.HealthOf(tree)
            : wound.Remaining;

    /// <summary>
    /// Reads the ledger, so a cell counts as felled only after `Republish` has run for it.
    /// </summary>
    public bool IsFelled(TreeId id) => _ledger.IsStump(id);

    // ---- requests from this peer --------------------------------------------------------------------

    public void RequestChop(TreeId id, float damage, Vector3 from)
    {
        // The host acts at once as peer 1. A client sends the same arguments to peer 1, which
        // checks them in `SubmitChop`.
        if (IsAuthority)
        {
            ServerChop(id, damage, from, 1);
            return;
        }
        RpcId(1, MethodName.SubmitChop, id.Packed, damage, from);
    }

    public void RequestCutTrunk(TreeId id, float damage, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerCutTrunk(id, damage, from, 1);
            return;
        }
        RpcId(1, MethodName.SubmitCutTrunk, id.Packed, damage, from);
    }

    public void RequestShoveTrunk(TreeId id, Vector3 hitPoint, Vector3 impulse)
    {
        if (IsAuthority)
        {
            ServerShoveTrunk(id, hitPoint, impulse);
            return;
        }
        RpcId(1, MethodName.SubmitShoveTrunk, id.Packed, hitPoint, impulse);
    }

    public void RequestRam(TreeId id, float damage, Vector3 at)
    {
        if (IsAuthority)
        {
            ServerRam(id, damage, at);
            return;
        }
        RpcId(1, MethodName.SubmitRam, id.Packed, damage, at);
    }

    // ---- authority ----------------------------------------------------------------------------------

    /// One chop at a standing tree; true when it fells it.
    public bool ServerChop(TreeId id, float damage, Vector3 from, long peer = 0)
    {
        // Felled cells and non-positive damage are rejected before any lookup.
        if (!IsAuthority || damage <= 0f || IsFelled(id)) return false;
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null) return false;
        if (!TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, _ledger)) return false;
        // Range is measured in 3D from the tree's base. A striker 5 m away (25 > 20.25) is
        // refused.
        if (tree.Position.DistanceSquaredTo(from) > ChopRange * ChopRange) return false;

        // Health comes from an open wound if there is one, otherwise from the tree's full health.
        float remaining = HealthOf(tree) - damage;
        // Every accepted blow is counted and, with chopping wielded, grants chop experience
        // whether or not the tree falls; only the felling blow also grants `fell`.
        Session.OfficialStats?.Chopped(peer);
        bool skilled = Session.Skills?.Wields(peer, "chopping") ?? false;
        // Saplings always rate as tier 1; other trees rate by their mesh's tier.
        float challenge = SkillField.Challenge(tree.Stage == TreeStage.Sapling ? 1 : TreeProfiles.TierOf(tree.MeshIndex));
        if (skilled) Session.Skills?.Grant(peer, "woodcutting", "chop", challenge);

        if (remaining > 0f)
        {
            // The wound is restamped at each blow, so the 180 s forgetting window restarts from
            // the latest hit.
            _wounds[id.Packed] = new Wound(remaining, Time.GetTicksMsec() / 1000.0);
            return false;
        }

        if (skilled) Session.Skills?.Grant(peer, "woodcutting", "fell", challenge);
        ServerFell(tree, FellDirectionFrom(tree, from));
        return true;
    }

    /// Every standing tree whose base is within `radius` of `centre` on the ground plane.
    public void TreesWithin(Vector3 centre, float radius, List<TreePlacement> into)
    {
        if (!IsAuthority) return;
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null) return;

        // One stack buffer, handed to every lookup in the loop.
        Span<float> scratch = stackalloc float[15];
        // Scans a square of 5 m cells around the centre, then filters by true distance. A radius
        // of 12 gives a reach of 3, a 7 by 7 block of 49 cells.
        int reach = Mathf.CeilToInt(radius / 5f);
        TreeId centreCell = TreeIndex.CellOf((float)centre.X, (float)centre.Z);
        for (int dz = -reach; dz <= reach; dz++)
        {
            for (int dx = -reach; dx <= reach; dx++)
            {
                // Each cell is looked up with the current ledger. The caller's list is appended to
                // and never cleared.
                if (!TreeIndex.At(world.Surface, new TreeId(centreCell.Cx + dx, centreCell.Cz + dz), 1f, scratch, out TreePlacement tree, _ledger))
                    continue;
                // Distance is taken on the ground plane only; height is ignored.
                if (new Vector2(tree.Position.X - centre.X, tree.Position.Z - centre.Z).LengthSquared() <= radius * radius)
                    into.Add(tree);
            }
        }
    }

    /// Damage to a standing tree from something other than an axe; true when it fells it.
    public bool ServerBlastTree(TreePlacement tree, float damage, Vector3 from)
    {
        // Unlike `ServerChop`, there is no range check, stat or skill grant here; the caller has
        // already chosen the tree and the damage.
        if (!IsAuthority || damage <= 0f || IsFelled(tree.Id)) return false;
        float remaining = HealthOf(tree) - damage;
        if (remaining > 0f)
        {
            _wounds[tree.Id.Packed] = new Wound(remaining, Time.GetTicksMsec() / 1000.0);
            return false;
        }
        ServerFell(tree, FellDirectionFrom(tree, from));
        return true;
    }

    public bool ServerRam(TreeId id, float damage, Vector3 at)
    {
        // Non-finite damage or position is refused here, since clients reach this method through
        // `SubmitRam`.
        if (!IsAuthority || !float.IsFinite(damage) || !at.IsFinite()) return false;
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null || !TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, _ledger)) return false;

        var foot = new Vector2(tree.Position.X, tree.Position.Z);
        // The hit must be within 4 m of the base horizontally and no more than 2 m above the top
        // of the tree.
        if (foot.DistanceTo(new Vector2(at.X, at.Z)) > 4 || at.Y > tree.Position.Y + tree.Height + 2)
            return false;

        // Capped at twice the tree's full health, so one ram can fell any unwounded tree but
        // carries no more than that.
        damage = Mathf.Min(damage, TreeProfiles.HealthOf(tree) * 2f);
        GD.Print($"[trees] {tree.DisplayName} {tree.Id} rammed for {damage:0}");
        return ServerBlastTree(tree, damage, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRam(long packed, float damage, Vector3 at)
    {
        if (IsAuthority) ServerRam(TreeId.FromPacked(packed), damage, at);
    }

    /// Damage to a lying trunk from something other than an axe; true when it breaks it.
    public bool ServerBlastTrunk(FallingTree trunk, float damage)
    {
        // Health is lowered on the trunk itself; lying trunks keep no wound record.
        if (!IsAuthority || damage <= 0f || !GodotObject.IsInstanceValid(trunk)) return false;
        trunk.Health -= damage;
        if (trunk.Health > 0f) return false;
        ServerBreakTrunk(trunk);
        return true;
    }

    /// Away from whoever struck the tree, with a little scatter; any direction if they stand on it.
    private float FellDirectionFrom(TreePlacement tree, Vector3 from)
    {
        // `away` points from the striker to the tree in X and Z. A striker at (0, 0, 5) and a tree
        // at the origin give yaw 0, which `RecordOf` reads as a fall toward -Z, away from the
        // striker.
        var away = new Vector2(tree.Position.X - from.X, tree.Position.Z - from.Z);
        // Closer than 0.1 m, any direction is chosen; then up to 0.12 rad (about 7°) of scatter is
        // added either way.
        return (float)((away.LengthSquared() < 0.01f ? _rng.RandfRange(-Mathf.Pi, Mathf.Pi) : Mathf.Atan2(-away.X, -away.Y))
                       + _rng.RandfRange(-0.12f, 0.12f));
    }

    public void ServerFell(TreePlacement tree, float fellYaw)
    {
        if (!IsAuthority) return;
        // Drops the wound, so it does not linger after the tree has fallen.
        _wounds.Remove(tree.Id.Packed);
        FallingTree? previous = FallenTrunk(tree.Id);
        // One trunk per cell: an older trunk from the same cell is broken into drops first.
        if (previous is not null) ServerBreakTrunk(previous);

        double felledAt = Now();
        // The RPC is not called locally, so the host applies the fell itself with the same time
        // and yaw that clients receive.
        Rpc(MethodName.TreeFelled, tree.Id.Packed, fellYaw, felledAt);
        Take(tree.Id, felledAt, fellYaw);

        float stem = TreeStemMesh.StemLength(tree);
        float diameter = TreeStemMesh.StemBaseDiameter(tree);
        GD.Print($"[trees] felled {tree.DisplayName} {tree.Id} ({tree.Height:0.0} m tall, stem {stem:0.0} m x {diameter * 100f:0} cm)");
        // Culling runs after `Take` has added the new trunk, so the new trunk counts toward the
        // cap.
        CullFallen();
    }

    /// One cut at a lying trunk; true when it breaks it into logs.
    public bool ServerCutTrunk(TreeId id, float damage, Vector3 from, long peer = 0)
    {
        if (!IsAuthority || damage <= 0f) return false;
        FallingTree? trunk = FallenTrunk(id);
        if (trunk is null) return false;
        // Range is measured to the nearest point on the trunk's axis, so a long trunk can be cut
        // anywhere along it.
        if (DistanceToTrunk(trunk, from) > ChopRange) return false;

        trunk.Health -= damage;
        Session.OfficialStats?.Chopped(peer);
        bool skilled = Session.Skills?.Wields(peer, "chopping") ?? false;
        // Lying trunks grant a fixed challenge of 1, unlike standing trees.
        if (skilled) Session.Skills?.Grant(peer, "woodcutting", "chop", 1f);
        if (trunk.Health > 0f) return false;

        if (skilled) Session.Skills?.Grant(peer, "woodcutting", "buck", 1f);
        ServerBreakTrunk(trunk);
        return true;
    }

    /// Break a trunk into its logs, resin and fibre, and take it away everywhere.
    public void ServerBreakTrunk(FallingTree trunk)
    {
        if (!IsAuthority) return;

        // The log count depends only on the tree's height; the wood type depends on mesh and
        // stage.
        int logs = TreeProfiles.LogsFrom(trunk.Placement.Height);
        string wood = TreeProfiles.WoodOf(trunk.Placement.MeshIndex, trunk.Placement.Stage);
        for (int i = 0; i < logs; i++)
        {
            // Logs sit at the centres of equal segments along the trunk. Four logs land at 0.125,
            // 0.375, 0.625 and 0.875 of its length; one log lands mid-trunk.
            float along = logs == 1 ? 0.5f : (i + 0.5f) / logs;
            DropField.Current?.ServerSpawn(new ItemStack(wood, 1, 1f, -1, FireMode.Single, null),
                trunk.PointAlong(along) + Vector3.Up * 0.3f, Vector3.Up * 0.4f, Vector3.Zero);
        }

        // Any resin drops as one stack near the root.
        int resin = TreeProfiles.ResinFrom(trunk.Placement.MeshIndex, trunk.Placement.Stage, logs);
        if (resin > 0)
        {
            DropField.Current?.ServerSpawn(new ItemStack("resin", resin, 1f, -1, FireMode.Single, null),
                trunk.PointAlong(0.1f) + Vector3.Up * 0.3f, Vector3.Up * 0.5f, Vector3.Zero);
        }

        // Saplings also drop two plant fibre at mid-trunk.
        if (trunk.Placement.Stage == TreeStage.Sapling)
        {
            DropField.Current?.ServerSpawn(new ItemStack("plant_fibre", 2, 1f, -1, FireMode.Single, null),
                trunk.PointAlong(0.5f) + Vector3.Up * 0.3f, Vector3.Up * 0.5f, Vector3.Zero);
        }

        GD.Print($"[trees] cut up {trunk.Placement.DisplayName} {trunk.Id} ({trunk.Placement.Height:0.0} m) — {logs} {wood}"
                 + (resin > 0 ? $" + {resin} resin" : ""));
        // Clients break their copy on `TrunkBroken`; the host breaks its own directly.
        Rpc(MethodName.TrunkBroken, trunk.Id.Packed);
        BreakLocal(trunk);
    }

    /// A falling trunk has hit something: animals, players and build pieces take the damage,
    /// loose items get pushed.
    public void TrunkStruck(FallingTree trunk, Node other, float damage, Vector3 pointVelocity)
    {
        if (!IsAuthority || damage <= 0f) return;
        // Knockback and push are capped at a length of 12, however fast the trunk was moving.
        Vector3 shove = pointVelocity.LimitLength(12);

        switch (other)
        {
            // A dead animal matches no case here and goes on to the owner check below.
            case Animal animal when !animal.Record.IsDead:
                GD.Print($"[trees] {trunk.Id} lands on {animal.Record.Species.DisplayName} "
                         + $"for {damage:0.#}");
                AnimalField.Current?.ServerDamage(animal.Record.Id, damage, Quarry.None, shove, HitZone.Body);
                return;
            case PlayerController player:
                long peer = player.GetMultiplayerAuthority();
                GD.Print($"[trees] {trunk.Id} lands on peer {peer} for {damage:0.#}");
                // Sent to all peers and also run here; `TrunkStruckPlayer` acts only on the struck
                // player's own peer.
                Rpc(MethodName.TrunkStruckPlayer, peer, damage, shove);
                TrunkStruckPlayer(peer, damage, shove);
                return;
            case BuildPiece piece:
                GD.Print($"[trees] {trunk.Id} lands on {piece.ItemId} for {damage:0.#}");
                BuildField.Current?.ServerDamagePiece(piece.PieceId, damage, 0);
                return;
            case DroppedItem item:
                // Loose items take no damage; they are pushed with an impulse scaled by half their
                // mass.
                item.ApplyCentralImpulse(shove * item.Mass * 0.5f);
                return;
        }

        // A collider that belongs to an animal is traced to its owning `Animal`, so a hit on it
        // still damages a living animal.
        Animal? owner = other.GetOwnerOrNull<Animal>();
        if (owner is not null && owner.Record is { IsDead: false })
            AnimalField.Current?.ServerDamage(owner.Record.Id, damage, Quarry.None, shove, HitZone.Body);
    }

    public void TrunkStruckBuildPiece(FallingTree trunk, int pieceId, float damage)
    {
        if (!IsAuthority) return;
        BuildField? build = BuildField.Current;
        if (build is null) return;

        // The log names the piece by its item id; an unknown id prints as its number.
        string what = build.TryGetRecord(pieceId, out BuildRecord record) ? record.ItemId : $"#{pieceId}";
        GD.Print($"[trees] {trunk.Id} lands on {what} for {damage:0.#}");
        build.ServerDamagePiece(pieceId, damage, 0);
    }

    /// Distance from a point to the trunk's axis, root to tip.
    private static float DistanceToTrunk(FallingTree trunk, Vector3 from)
    {
        // Projects the point onto the root-to-tip segment and clamps. Root (0, 0, 0), tip (10, 0,
        // 0) and point (12, 1, 0) give t = 1.2, clamped to 1, so the distance is to the tip, about
        // 2.24.
        Vector3 root = trunk.PointAlong(0f);
        Vector3 axis = trunk.PointAlong(1f) - root;
        float lengthSquared = (float)axis.LengthSquared();
        // A near zero-length axis uses the root alone, which avoids a divide by zero.
        float t = (float)(lengthSquared < 0.0001f ? 0.0 : Mathf.Clamp((from - root).Dot(axis) / lengthSquared, 0.0, 1.0));
        return (float)from.DistanceTo(root + axis * t);
    }

    public void ServerGrowTree(TreeId id, TreeStage stage)
    {
        if (!IsAuthority) return;
        // A staged cell leaves the felled set. Dropping its published growth means a later fell is
        // tracked from scratch.
        _stages[id.Packed] = stage;
        _felledAt.Remove(id.Packed);
        _published.Remove(id.Packed);
        // Clients apply the same change in `TreeStageChanged`. The host then republishes with this
        // cell reported as changed.
        Rpc(MethodName.TreeStageChanged, id.Packed, (byte)stage);
        Republish(force: true, id);
    }

    /// Bring a peer that just joined up to date: felled cells, regrowth stages and lying trunks.
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;

        // Felled cells go as two parallel arrays, index for index; `LedgerReplay` checks that
        // their lengths match.
        if (_felledAt.Count > 0)
        {
            var packed = new long[_felledAt.Count];
            var felledAt = new double[_felledAt.Count];
            int i = 0;
            foreach (var (cell, at) in _felledAt)
            {
                packed[i] = cell;
                felledAt[i] = at;
                i++;
            }
            RpcId(peerId, MethodName.LedgerReplay, packed, felledAt);
        }

        if (_stages.Count > 0)
        {
            var packed = new long[_stages.Count];
            var stages = new byte[_stages.Count];
            int i = 0;
            foreach (var (cell, stage) in _stages)
            {
                packed[i] = cell;
                stages[i] = (byte)stage;
                i++;
            }
            RpcId(peerId, MethodName.StagesReplay, packed, stages);
        }

        // Trunks go one message each, with their current health; `RestoreTrunk` on the client
        // skips any trunk it already has.
        foreach (TrunkRecord record in CaptureTrunks())
            RpcId(peerId, MethodName.TrunkRestored, record.Id.Packed, record.Position, record.Rotation, record.Health, record.Scale);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitChop(long packed, float damage, Vector3 from)
    {
        // The host checks the claimed striking point against the sender's body, and `ServerChop`
        // then checks it against the tree, so both ends of the swing are bounded.
        long peer = Multiplayer.GetRemoteSenderId();
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(peer, out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= PlayerHitField.RoundReach)
            ServerChop(TreeId.FromPacked(packed), Mathf.Min(damage, MaxDamagePerRequest), from, peer);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkStruckPlayer(long peerId, float damage, Vector3 shove)
    {
        // A local call has sender 0 and passes; a remote call must come from the host.
        if (Multiplayer.GetRemoteSenderId() != 0 && !FromHost()) return;
        // Broadcast to everyone, but applied only by the struck player.
        if (peerId != NetworkService.Instance.LocalPeerId) return;

        PlayerController? body = Session.LocalClient?.Body;
        // Very small shoves record no hit direction; the hit is placed 1.6 m above the body's
        // origin.
        if (body is not null && shove.LengthSquared() > 0.01f)
            Session.LocalClient!.Vitals?.RecordHit(body.GlobalPosition + Vector3.Up * 1.6f, shove);
        Session.LocalClient?.Vitals?.TakeHit(damage, "Falling Tree", null);
        Session.LocalClient?.Body?.ApplyKnockback(shove.LimitLength(12));
        GD.Print($"[trees] a falling tree hits you for {damage:0}");
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCutTrunk(long packed, float damage, Vector3 from)
    {
        long peer = Multiplayer.GetRemoteSenderId();
        // The same sender, body and reach checks as `SubmitChop`.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(peer, out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= PlayerHitField.RoundReach)
            ServerCutTrunk(TreeId.FromPacked(packed), Mathf.Min(damage, MaxDamagePerRequest), from, peer);
    }

    public bool ServerShoveTrunk(TreeId id, Vector3 hitPoint, Vector3 impulse)
    {
        if (!IsAuthority || !hitPoint.IsFinite() || !impulse.IsFinite()) return false;
        FallingTree? trunk = FallenTrunk(id);
        if (trunk is null || !GodotObject.IsInstanceValid(trunk)) return false;
        // The shove point must lie within the base diameter plus 1.5 m of the trunk's axis.
        if (DistanceToTrunk(trunk, hitPoint) > trunk.BaseDiameter + 1.5f) return false;

        float max = FallingTree.MaxShoveImpulse((float)trunk.Mass);
        // An impulse that is too strong keeps its direction but is cut to the trunk's mass-based
        // maximum.
        if (impulse.LengthSquared() > max * max) impulse = impulse.Normalized() * max;
        // A settled trunk is woken, and every peer told, before the shove is applied.
        if (trunk.Settled) ServerAwakenTrunk(trunk);
        trunk.ApplyShove(hitPoint, impulse);
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitShoveTrunk(long packed, Vector3 hitPoint, Vector3 impulse)
    {
        if (IsAuthority) ServerShoveTrunk(TreeId.FromPacked(packed), hitPoint, impulse);
    }

    // ---- from the host ------------------------------------------------------------------------------

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkBroken(long packed)
    {
        // Only peer 1 may break trunks; an id with no trunk here is ignored.
        if (!FromHost()) return;
        FallingTree? trunk = FallenTrunk(TreeId.FromPacked(packed));
        if (trunk is not null) BreakLocal(trunk);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TreeFelled(long packed, float fellYaw, double felledAt)
    {
        // `Take` ignores a cell that is already felled, so a repeated message does nothing.
        if (FromHost()) Take(TreeId.FromPacked(packed), felledAt, fellYaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LedgerReplay(long[] packed, double[] felledAt)
    {
        // Arrays of unequal length are dropped whole. Entries are merged into what the client
        // already holds; they do not replace it.
        if (!FromHost() || packed.Length != felledAt.Length) return;
        for (int i = 0; i < packed.Length; i++)
            _felledAt[packed[i]] = felledAt[i];
        Republish(force: true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TreeStageChanged(long packed, byte stageByte)
    {
        if (!FromHost()) return;
        // Mirrors `ServerGrowTree` on the host.
        _stages[packed] = (TreeStage)stageByte;
        _felledAt.Remove(packed);
        _published.Remove(packed);
        Republish(force: true, TreeId.FromPacked(packed));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StagesReplay(long[] packed, byte[] stages)
    {
        if (!FromHost() || packed.Length != stages.Length) return;
        for (int i = 0; i < packed.Length; i++)
        {
            // Each staged cell leaves the felled set, the same as in `TreeStageChanged`.
            _stages[packed[i]] = (TreeStage)stages[i];
            _felledAt.Remove(packed[i]);
            _published.Remove(packed[i]);
        }
        Republish(force: true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkSettled(long packed, Vector3 position, Quaternion rotation)
    {
        if (!FromHost()) return;
        FallingTree? trunk = FallenTrunk(TreeId.FromPacked(packed));
        // A trunk the client does not have is ignored.
        trunk?.SettleAt(position, rotation);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkRestored(long packed, Vector3 position, Quaternion rotation, float health, float scale)
    {
        if (!FromHost()) return;
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null) return;
        RestoreTrunk(world, new TrunkRecord(TreeId.FromPacked(packed), position, rotation, health, scale));
    }

    public void ServerAwakenTrunk(FallingTree trunk)
    {
        // Only settled trunks are woken, so repeated calls send nothing more.
        if (!IsAuthority || !trunk.Settled) return;
        trunk.Awaken();
        Rpc(MethodName.TrunkAwakened, trunk.Id.Packed);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkAwakened(long packed)
    {
        if (!FromHost()) return;
        FallingTree? trunk = FallenTrunk(TreeId.FromPacked(packed));
        trunk?.Awaken();
    }

    // ---- settling -----------------------------------------------------------------------------------

    /// Where the players are: the local body if there is one, otherwise every remote body.
    private List<Vector3> GetFoci()
    {
        _scratchFoci.Clear();
        // A peer with its own body uses only that body; one without a body uses every remote body.
        PlayerController? body = Session.LocalClient?.Body;
        if (body is not null && GodotObject.IsInstanceValid(body))
        {
            _scratchFoci.Add(body.GlobalPosition);
            return _scratchFoci;
        }
        foreach (Node3D remote in Session.Bodies.Values)
            if (GodotObject.IsInstanceValid(remote))
                _scratchFoci.Add(remote.GlobalPosition);
        return _scratchFoci;
    }

    /// Wake settled trunks within 60 m of a player whose ground no longer holds them.
    private void CheckFallenTrunkSettlement()
    {
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null || !IsAuthority) return;
        List<Vector3> foci = GetFoci();
        if (foci.Count == 0) return;

        foreach (FallingTree trunk in _fallen)
        {
            if (!GodotObject.IsInstanceValid(trunk) || !trunk.Settled) continue;
            Vector3 at = trunk.GlobalPosition;
            bool near = false;
            foreach (Vector3 focus in foci)
            {
                // 3600 is 60 m squared.
                if (at.DistanceSquaredTo(focus) <= 3600)
                {
                    near = true;
                    break;
                }
            }
            // Only trunks near a player get the ground query.
            if (near && trunk.NeedsGroundSettlement(world)) ServerAwakenTrunk(trunk);
        }
    }

    /// The ground changed inside `area`: wake settled trunks lying over it that need to resettle.
    public void Invalidate(Rect2 area)
    {
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null) return;

        foreach (FallingTree trunk in _fallen)
        {
            if (!GodotObject.IsInstanceValid(trunk) || !trunk.Settled) continue;
            var at = new Vector2(trunk.GlobalPosition.X, trunk.GlobalPosition.Z);
            // The area is widened on each side by the trunk's stem length plus 2 m, because the
            // trunk's position is only one point of a long body. Area (10, 10, 4, 4) with a 10 m
            // stem becomes (-2, -2, 28, 28).
            float margin = trunk.StemLength + 2f;
            var reach = new Rect2(area.Position.X - margin, area.Position.Y - margin,
                                  area.Size.X + margin * 2f, area.Size.Y + margin * 2f);
            if (!reach.HasPoint(at) || !trunk.NeedsGroundSettlement(world)) continue;
            // Clients wake their own copy without a message; the host wakes it and tells everyone.
            if (IsAuthority) ServerAwakenTrunk(trunk);
            else trunk.Awaken();
        }
    }

    // ---- applying the ledger ------------------------------------------------------------------------

    private void Take(TreeId id, double felledAt, float fellYaw)
    {
        // Guards against duplicate fells: once the ledger shows a stump, a second call does
        // nothing.
        if (IsFelled(id)) return;
        WorldRuntime? world = WorldRuntime.Current;
        // The tree is looked up before the ledger changes, while it still stands.
        if (world is not null && TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, _ledger))
        {
            world.Trees?.RemoveTree(tree);
            world.Trunks?.Remove(id);
            Topple(world, tree, fellYaw);
        }
        // Any regrowth stage is cleared, so the cell is a plain stump again, timed from
        // `felledAt`.
        _stages.Remove(id.Packed);
        _felledAt[id.Packed] = felledAt;
        // Forced, so `IsFelled` is already true on return, with this cell listed as changed.
        Republish(force: true, id);
    }

    private static void RemoveStanding(WorldRuntime world, TreeId id)
    {
        // The trunk is removed even when no tree is found at the cell.
        world.Trunks?.Remove(id);
        if (TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, null))
            world.Trees?.RemoveTree(tree);
    }

    /// Bring every felled cell's growth up to the clock, drop the ones that have grown back, and
    /// publish a new ledger when anything changed or when forced.
    private void Republish(bool force, TreeId? also = null)
    {
        double now = Now();
        // `also` is always reported, even when its growth is unchanged.
        List<TreeId>? changed = also is TreeId first ? new List<TreeId> { first } : null;
        List<long>? grown = null;

        foreach (var (packed, felledAt) in _felledAt)
        {
            // Growth depends only on how long ago, on the in-game clock, the cell was felled.
            TreeGrowth growth = TreeLifecycle.GrowthAt(now - felledAt);
            if (!_published.TryGetValue(packed, out TreeGrowth was) || was != growth)
            {
                // A cell's first publish, as after loading or a replay, raises no note; a note
                // comes only when growth advances to sapling or beyond. The note is placed at the
                // centre of the 5 m cell.
                if (_published.ContainsKey(packed) && growth > was && growth >= TreeGrowth.Sapling)
                {
                    TreeId cell = TreeId.FromPacked(packed);
                    Homecoming.Note(new Vector3((cell.Cx + 0.5f) * 5f, 0, (cell.Cz + 0.5f) * 5f),
                        growth == TreeGrowth.Grown ? "A felled tree has grown back" : "A stump has sprouted again",
                        null, false, null);
                }
                _published[packed] = growth;
                TreeId id = TreeId.FromPacked(packed);
                // Keeps `also` from being listed twice.
                if (also != id) (changed ??= new List<TreeId>()).Add(id);
            }
            // Grown cells are collected here and removed after the loop, since the dictionary
            // cannot change while it is being enumerated.
            if (growth == TreeGrowth.Grown) (grown ??= new List<long>()).Add(packed);
        }

        if (grown is not null)
        {
            foreach (long packed in grown)
            {
                _felledAt.Remove(packed);
                _published.Remove(packed);
            }
        }

        // An unforced pass with nothing new keeps the old ledger and version.
        if (!force && changed is null) return;
        _ledger = new TreeLedger(_felledAt, _stages, now, ++_version);
        // Listeners are told only after the new ledger is in place.
        if (changed is not null) CellsChanged?.Invoke(changed);
    }

    private void Topple(WorldRuntime world, TreePlacement tree, float fellYaw)
    {
        // Clients make their trunk a puppet; the host simulates it.
        FallingTree trunk = FallingTree.Create(tree, fellYaw);
        if (!IsAuthority) trunk.MakePuppet();
        world.AddChild(trunk);
        trunk.Kick(fellYaw);
        Sfx.Play(SfxCue.TreeCreak, trunk.PointAlong(0.15f), 0f);

        float radius = trunk.TrunkRadius;
        // Wood chips burst at the base, 0.6 m up, in a box sized by the trunk radius.
        DebrisFX.Break(DebrisFX.Material.Wood, tree.Position + Vector3.Up * 0.6f, new Vector3(radius, 0.25f, radius), null, 0.8f);
        if (tree.HasLeaves || tree.HasNeedles)
        {
            // Foliage scatters over a fifth of the stem length, near the top of the tree.
            float spread = trunk.StemLength * 0.2f;
            DebrisFX.Spawn(tree.HasNeedles ? DebrisFX.Material.Needles : DebrisFX.Material.Leaves,
                trunk.PointAlong(0.85f), Vector3.Up, 1.5f, 1f, new Vector3(spread, spread * 0.6f, spread), 2.5f);
        }
        _fallen.Add(trunk);
    }

    // ---- trunks in motion ---------------------------------------------------------------------------

    private void StreamFallingTrunks(double delta)
    {
        _trunkSnapshotIn -= delta;
        // Broadcasts at most once per `TrunkSnapshotInterval`; on the frames between, this does
        // nothing.
        if (_trunkSnapshotIn > 0) return;
        _trunkSnapshotIn = TrunkSnapshotInterval;

        _snapIds.Clear();
        _snapPositions.Clear();
        _snapRotations.Clear();
        foreach (FallingTree trunk in _fallen)
        {
            // Only moving trunks in the scene are sent; settled ones are announced once through
            // `TrunkSettled`.
            if (trunk.Settled || !GodotObject.IsInstanceValid(trunk) || !trunk.IsInsideTree()) continue;
            _snapIds.Add(trunk.Id.Packed);
            _snapPositions.Add(trunk.GlobalPosition);
            Quaternion rotation = trunk.GlobalTransform.Basis.GetRotationQuaternion().Normalized();
            // Four floats per trunk, flattened to fit the RPC's float array.
            _snapRotations.AddRange([(float)rotation.X, (float)rotation.Y, (float)rotation.Z, (float)rotation.W]);
        }

        if (_snapIds.Count > 0)
            Rpc(MethodName.TrunkSnapshot, _snapIds.ToArray(), _snapPositions.ToArray(), _snapRotations.ToArray());
    }

    /// <summary>
    /// Unreliable but ordered, so a lost snapshot is simply replaced by the next one.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void TrunkSnapshot(long[] packed, Vector3[] positions, float[] rotations)
    {
        // The lengths must match: n ids, n positions and 4n rotation floats.
        if (!FromHost() || packed.Length != positions.Length || packed.Length * 4 != rotations.Length) return;
        for (int i = 0; i < packed.Length; i++)
        {
            FallingTree? trunk = FallenTrunk(TreeId.FromPacked(packed[i]));
            trunk?.Follow(positions[i], new Quaternion(rotations[i * 4], rotations[i * 4 + 1], rotations[i * 4 + 2], rotations[i * 4 + 3]));
        }
    }

    private void BroadcastSettledTrunks()
    {
        foreach (FallingTree trunk in _fallen)
        {
            // `JustSettled` is cleared as the message is sent, so each settle is announced once.
            if (!trunk.JustSettled || !GodotObject.IsInstanceValid(trunk)) continue;
            trunk.JustSettled = false;
            Rpc(MethodName.TrunkSettled, trunk.Id.Packed, trunk.RestPosition, trunk.RestRotation);
        }
    }

    /// Drop freed trunks, and break the oldest while there are more than `MaxFallenTrunks`.
    private void CullFallen()
    {
        // Freed trunks are pruned first, so they do not count toward the cap.
        _fallen.RemoveAll(trunk => !GodotObject.IsInstanceValid(trunk));
        // Breaking `_fallen[0]` removes it through `BreakLocal`; if the list did not shrink, the
        // entry is removed here, so the loop always ends. With 49 trunks, the oldest one is
        // broken.
        while (IsAuthority && _fallen.Count > MaxFallenTrunks)
        {
            int before = _fallen.Count;
            ServerBreakTrunk(_fallen[0]);
            if (_fallen.Count >= before) _fallen.RemoveAt(0);
        }
    }

    private void BreakLocal(FallingTree trunk)
    {
        // `Remove` returns false for a trunk that is already gone, so the effects and the free
        // happen once.
        if (!_fallen.Remove(trunk) || !GodotObject.IsInstanceValid(trunk)) return;
        if (trunk.IsInsideTree())
        {
            Sfx.Play(SfxCue.PieceBreak, trunk.PointAlong(0.5f), 0f);
            Vector3 root = trunk.PointAlong(0f);
            Vector3 tip = trunk.PointAlong(1f);
            // The debris box spans half the root-to-tip distance on each axis, plus the trunk
            // radius.
            Vector3 extent = ((tip - root) * 0.5f).Abs() + Vector3.One * trunk.TrunkRadius;
            DebrisFX.Break(DebrisFX.Material.Wood, (root + tip) * 0.5f, extent, new Color(0.42f, 0.32f, 0.22f), 1.2f);
        }
        trunk.QueueFree();
    }

    private void ForgetOldWounds()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        List<long>? stale = null;
        foreach (var (packed, wound) in _wounds)
            if (now - wound.At >= WoundForgetSeconds)
                (stale ??= new List<long>()).Add(packed);
        if (stale is null) return;
        foreach (long packed in stale)
            _wounds.Remove(packed);
    }

    /// <summary>
    /// Peer 1 is the server in Godot's high-level multiplayer.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>
    /// A standing tree's health after its last blow, and when that blow landed, in real seconds
    /// since the engine started.
    /// </summary>
    private readonly struct Wound
    {
        public readonly float Remaining;
        public readonly double At;

        public Wound(float remaining, double at)
        {
            Remaining = remaining;
            At = at;
        }
    }
}
