/*
 * Decides on the host when trees fall and when fallen trunks are cut up, and mirrors the result on
 * every peer. A chop or cut starts in RequestChop or RequestCutTrunk. On a client it goes to peer
 * 1 as an RPC, and on the host it goes straight to ServerChop or ServerCutTrunk, which check
 * range, subtract health and fell or break. A felling reaches each machine through Take, which
 * removes the standing tree, topples a FallingTree and stores the in-game felling time. Republish
 * turns those times into growth stages and a fresh TreeLedger, drops fully regrown trees and
 * raises CellsChanged. The host loads its store once the session runs, autosaves it and replays
 * the ledger and trunks to each joining peer.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Felling, between the host and everyone else.
///
/// <para>The <b>host</b> decides when a tree dies: it keeps the health, checks
/// your swing is close enough, and tells everyone once the tree goes. That
/// stops a modified client felling the whole valley by calling an RPC, and it
/// means there is no race over a tree two people hit together — one of them
/// got there first.</para>
///
/// <para>The <b>fall</b> is decided by the host and told once. The host sends the
/// direction and the clock <i>at the moment of the fall</i>. Each machine then
/// topples its own <see cref="FallingTree"/> from them.</para>
///
/// <para><b>The wound is kept by the host alone</b>
/// (<see cref="ServerChop(TreeId,float,Vector3)"/>). Nobody else is told how
/// many swings are left before it goes, and a wound left alone long enough is
/// forgotten.</para>
///
/// <para><b>The ledger</b> — which trees are cut — is the host&apos;s
/// <b>and it is persisted</b>, together with the fallen trunks, and replayed to
/// every peer that joins (<see cref="SendExistingTo"/>). A cut tree grows back
/// over time; once it is grown it leaves the ledger.</para>
///
/// <para><b>A log in flight is saved too.</b> <see cref="RecordOf"/> records it
/// lying flat along its lean, since a trunk can be in flight when the forest is
/// written.</para>
/// </summary>
public sealed partial class FellField : Node
{
    public const string NodeName = "Felling";
    /// <summary>
    /// Reach in metres from the swing origin. ServerChop measures it to the tree's position,
    /// squared, and ServerCutTrunk measures it to the nearest point on the trunk's axis.
    /// </summary>
    public const float ChopRange = 4.5f;
    /// <summary>The largest blow one client chop or cut may carry; a real swing or round is far below it.</summary>
    private const float MaxDamagePerRequest = 2000f;
    /// <summary>
    /// Measured on the engine tick clock, not the in-game clock. The sweep runs only every 30 s, so
    /// a wound can outlive this by up to that much.
    /// </summary>
    private const double WoundForgetSeconds = 180d;
    /// <summary>
    /// Beyond this count CullFallen breaks trunks from the front of _fallen, so the oldest go
    /// first.
    /// </summary>
    public const int MaxFallenTrunks = 48;
    /// <summary>
    /// Republish cadence; this timer also runs on clients, so their regrowth advances without host
    /// messages.
    /// </summary>
    private const double GrowthCheckSeconds = 5d;
    private const double AutosaveInterval = 60d;

    /// <summary>
    /// Host-only wounds keyed by packed TreeId; a tree with no entry is at full health.
    /// </summary>
    private readonly Dictionary<long, Wound> _wounds = new Dictionary<long, Wound>();
    /// <summary>
    /// In-game second each cut tree fell, keyed by packed id. It is the source for the ledger, the
    /// save and the join replay. Entries leave once the tree is grown.
    /// </summary>
    private readonly Dictionary<long, double> _felledAt = new Dictionary<long, double>();
    /// <summary>
    /// Last growth stage reported per tree, so Republish reports only stage changes.
    /// </summary>
    private readonly Dictionary<long, TreeGrowth> _published = new Dictionary<long, TreeGrowth>();
    /// <summary>
    /// Replaced wholesale by Republish, each time with a higher _version.
    /// </summary>
    private TreeLedger _ledger = TreeLedger.Empty;
    /// <summary>
    /// Trunks this peer spawned or restored, in the order added.
    /// </summary>
    private readonly List<FallingTree> _fallen = new List<FallingTree>();
    private readonly RandomNumberGenerator _rng = new RandomNumberGenerator();
    private double _saveIn = AutosaveInterval;
    private double _growthIn = GrowthCheckSeconds;
    /// <summary>
    /// Wound sweep timer, reset to the same 30 s in _Process.
    /// </summary>
    private double _sweepIn = 30d;
    private int _version;
    /// <summary>
    /// Set the first time Load runs on the host, and never cleared; it gates autosave and the wound
    /// sweep.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Stays null on clients and in worlds without a preset, which makes Save do nothing.
    /// </summary>
    private TreeStore _store;

    public static event Action<IReadOnlyList<TreeId>> CellsChanged;

    public static FellField Current { get; private set; }

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    public TreeLedger Ledger => _ledger;

    public int FelledCount => _felledAt.Count;

    public int WoundedCount => _wounds.Count;

    public IReadOnlyList<FallingTree> Fallen => _fallen;

    /// <summary>
    /// Linear search returning the first live trunk with this id; freed trunks still in the list
    /// are skipped.
    /// </summary>
    public FallingTree FallenTrunk(TreeId id)
    {
        foreach (FallingTree trunk in _fallen)
        {
            if (trunk.Id == id && IsInstanceValid(trunk))
                return trunk;
        }
        return null;
    }

    public override void _Ready()
    {
        // Set before anything else runs, so other nodes can reach the field through Current.
        Current = this;
        _rng.Randomize();
    }

    public override void _ExitTree()
    {
        // Saves before releasing Current, and clears it only if no newer field has replaced it.
        Save();
        if (Current == this)
            Current = null;
    }

    public override void _Notification(int what)
    {
        // Saves when the window is asked to close.
        if (what == NotificationWMCloseRequest)
            Save();
    }

    public void Save()
    {
        if (_store == null)
            return;
        _store.Capture(_felledAt, CaptureTrunks());
        _store.Save();
    }

    /// <summary>
    /// In-game clock used for felling times and growth; it reads 0 when no TimeManager exists.
    /// </summary>
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0d;

    /// <summary>
    /// Runs once, on the host only. _started is set before the preset check, so a world without a
    /// preset is never retried and never gets a store.
    /// </summary>
    public void Load()
    {
        if (_started || !IsAuthority)
            return;
        _started = true;
        if (Session.WorldPresetId == null)
            return;

        string path = App.UserPaths.World(Session.WorldPresetId, Session.WorldSeed);
        _store = TreeStore.LoadFrom(path, Now());
        foreach (var (packed, felledAt) in _store.Felled)
            _felledAt[packed] = felledAt;

        // Counted before Republish, which may drop trees that regrew while the world was not
        // running.
        int restored = _felledAt.Count;
        Republish(true);

        WorldRuntime world = WorldRuntime.Current;
        if (world != null)
        {
            foreach (long packed in _felledAt.Keys)
            {
                TreeId id = TreeId.FromPacked(packed);
                // Only trees the new ledger reports as stumps lose their standing instance here.
                if (_ledger.IsStump(id))
                    RemoveStanding(world, id);
            }
            foreach (TrunkRecord record in _store.Trunks)
                RestoreTrunk(world, record);
        }

        if (restored > 0 || _store.TrunkCount > 0)
        {
            GD.Print($"[trees] restored {restored} cut tree(s) ({_felledAt.Count} still stumps or regrowing) "
                + $"and {_fallen.Count} of {_store.TrunkCount} fallen trunk(s) from disk");
        }
    }

    /// <summary>
    /// Ignores duplicates by id. The lookup passes no ledger, so a cell whose tree is already cut
    /// still resolves its placement.
    /// </summary>
    private void RestoreTrunk(WorldRuntime world, TrunkRecord record)
    {
        if (FallenTrunk(record.Id) != null)
            return;
        if (!TreeIndex.At(world.Surface, record.Id, 1f, out TreePlacement placement, null))
        {
            GD.PushWarning($"[trees] saved trunk {record.Id} names a cell with no tree; dropping it");
            return;
        }
        // A saved scale of zero or less keeps the placement's own scale.
        if (record.Scale > 0f)
            placement.Scale = record.Scale;

        FallingTree trunk = FallingTree.Restore(placement, record.Position, record.Rotation, record.Health);
        world.AddChild(trunk);
        _fallen.Add(trunk);
    }

    /// <summary>
    /// Trunks already freed, or cut down to zero health, are left out of saves and replays.
    /// </summary>
    private List<TrunkRecord> CaptureTrunks()
    {
        var records = new List<TrunkRecord>(_fallen.Count);
        foreach (FallingTree trunk in _fallen)
        {
            if (IsInstanceValid(trunk) && trunk.Health > 0f)
                records.Add(RecordOf(trunk));
        }
        return records;
    }

    /// <summary>
    /// A settled trunk is recorded at its rest pose; a trunk still falling is recorded laid flat,
    /// as below.
    /// </summary>
    public static TrunkRecord RecordOf(FallingTree trunk)
    {
        TreePlacement placement = trunk.Placement;
        if (trunk.Settled)
            return new TrunkRecord(trunk.Id, trunk.RestPosition, trunk.RestRotation, trunk.Health, placement.Scale);

        // Still falling: record it lying flat along its lean.
        Vector3 along = trunk.IsInsideTree() ? trunk.GlobalTransform.Basis.Y : Vector3.Zero;
        along.Y = 0f;
        // Under 0.1 m of horizontal lean, the fall yaw gives the direction instead. For example,
        // yaw 0 gives (0, 0, -1).
        if (along.LengthSquared() < 0.01f)
            along = new Vector3(-Mathf.Sin(trunk.FellYaw), 0f, -Mathf.Cos(trunk.FellYaw));
        along = along.Normalized();

        // Columns are X = along × up, Y = along, Z = up, so the trunk's long Y axis lies along the
        // ground.
        Basis lying = new Basis(along.Cross(Vector3.Up), along, Vector3.Up);
        // Raised by half the base diameter, so the log rests on the ground at its stump instead of
        // sinking into it.
        Vector3 position = placement.Position + Vector3.Up * (trunk.BaseDiameter * 0.5f);
        return new TrunkRecord(trunk.Id, position, lying.GetRotationQuaternion().Normalized(), trunk.Health, placement.Scale);
    }

    public override void _Process(double delta)
    {
        if (Session.Runtime == null)
            return;
        // The host loads lazily, once the session is Running and a runtime exists.
        if (!_started && IsAuthority && Session.State == GameSession.SessionState.Running)
            Load();

        _growthIn -= delta;
        if (_growthIn <= 0d)
        {
            _growthIn = GrowthCheckSeconds;
            // Growth checks run on every peer but are skipped while nothing is cut.
            if (_felledAt.Count > 0)
                Republish(false);
        }

        if (!IsAuthority || !_started)
            return;

        _saveIn -= delta;
        if (_saveIn <= 0d)
        {
            _saveIn = AutosaveInterval;
            Save();
        }

        // The sweep countdown pauses while no wounds exist, so a first wound waits for whatever
        // time was left on it.
        if (_wounds.Count == 0)
            return;
        _sweepIn -= delta;
        if (_sweepIn > 0d)
            return;
        _sweepIn = 30d;
        ForgetOldWounds();
    }

    /// <summary>
    /// Returns the wound's remaining health, or full health from the tree's height when untouched;
    /// on clients it is always full health.
    /// </summary>
    public float HealthOf(TreePlacement tree)
    {
        if (!_wounds.TryGetValue(tree.Id.Packed, out Wound wound))
            return TreeProfiles.HealthOf(tree.Height);
        return wound.Remaining;
    }

    public bool IsFelled(TreeId id) => _ledger.IsStump(id);

    /// <summary>
    /// The host applies the chop directly; a client sends it to peer 1 and learns the outcome only
    /// from TreeFelled.
    /// </summary>
    public void RequestChop(TreeId id, float damage, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerChop(id, damage, from);
            return;
        }
        RpcId(1, MethodName.SubmitChop, id.Packed, damage, from);
    }

    public void RequestCutTrunk(TreeId id, float damage, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerCutTrunk(id, damage, from);
            return;
        }
        RpcId(1, MethodName.SubmitCutTrunk, id.Packed, damage, from);
    }

    /// <summary>
    /// Returns true only when this blow fells the tree. A refused or non-lethal blow returns false.
    /// </summary>
    public bool ServerChop(TreeId id, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f || IsFelled(id))
            return false;
        WorldRuntime world = WorldRuntime.Current;
        if (world == null)
            return false;
        if (!TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, _ledger))
            return false;
        // Squared compare: 4.5 m reach allows a squared distance up to 20.25.
        if (tree.Position.DistanceSquaredTo(from) > ChopRange * ChopRange)
            return false;

        // Example: health 100 hit for 30 leaves a wound of 70. Each hit rewrites the wound's time,
        // so steady chopping keeps it alive.
        float remaining = HealthOf(tree) - damage;
        if (remaining > 0f)
        {
            _wounds[id.Packed] = new Wound(remaining, Time.GetTicksMsec() / 1000d);
            return false;
        }
        ServerFell(tree, FellDirectionFrom(tree, from));
        return true;
    }

    /// <summary>
    /// Yaw of the horizontal vector from swinger to tree, in the (-sin, -cos) convention RecordOf
    /// also uses, so the tree falls away from the swinger. Standing within 0.1 m of the trunk gives
    /// a random yaw. Up to ±0.12 rad of jitter is added either way.
    /// </summary>
    private float FellDirectionFrom(TreePlacement tree, Vector3 from)
    {
        Vector2 away = new Vector2(tree.Position.X - from.X, tree.Position.Z - from.Z);
        float yaw = away.LengthSquared() < 0.01f
            ? _rng.RandfRange(-Mathf.Pi, Mathf.Pi)
            : Mathf.Atan2(-away.X, -away.Y);
        return yaw + _rng.RandfRange(-0.12f, 0.12f);
    }

    public void ServerFell(TreePlacement tree, float fellYaw)
    {
        if (!IsAuthority)
            return;
        // A felled tree needs no wound; a new tree in the same cell starts at full health.
        _wounds.Remove(tree.Id.Packed);

        FallingTree previous = FallenTrunk(tree.Id);
        // An old trunk from an earlier felling of this cell is cut up first, with its logs, so two
        // trunks never share an id.
        if (previous != null)
            ServerBreakTrunk(previous);

        double felledAt = Now();
        // One time value goes to every peer, so all of them age the regrowth from the same
        // instant. Rpc does not run TreeFelled on the host, so the host calls Take itself.
        Rpc(MethodName.TreeFelled, tree.Id.Packed, fellYaw, felledAt);
        Take(tree.Id, felledAt, fellYaw);

        float stem = TreeStemMesh.StemLength(tree);
        float diameter = TreeStemMesh.StemBaseDiameter(tree);
        GD.Print($"[trees] felled {tree.DisplayName} {tree.Id} ({tree.Height:0.0} m tall, stem {stem:0.0} m x {diameter * 100f:0} cm)");
        CullFallen();
    }

    /// <summary>
    /// Only the host's copy of trunk health drops; clients never see partial damage.
    /// </summary>
    public bool ServerCutTrunk(TreeId id, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f)
            return false;
        FallingTree trunk = FallenTrunk(id);
        if (trunk == null)
            return false;
        if (DistanceToTrunk(trunk, from) > ChopRange)
            return false;

        trunk.Health -= damage;
        if (trunk.Health > 0f)
            return false;
        ServerBreakTrunk(trunk);
        return true;
    }

    public void ServerBreakTrunk(FallingTree trunk)
    {
        if (!IsAuthority)
            return;

        TreePlacement tree = trunk.Placement;
        // Logs spread evenly along the trunk: 3 logs sit at t = 1/6, 1/2 and 5/6, and a single log
        // sits at the middle.
        int logs = TreeProfiles.LogsFrom(tree.Height);
        for (int i = 0; i < logs; i++)
        {
            float t = logs == 1 ? 0.5f : (i + 0.5f) / logs;
            DropField.Current?.ServerSpawn(new ItemStack("wood_log", 1, 1f, -1),
                trunk.PointAlong(t) + Vector3.Up * 0.3f, Vector3.Up * 0.4f, Vector3.Zero);
        }
        // The youngest stage also gives fibre.
        if (tree.Stage == default)
        {
            DropField.Current?.ServerSpawn(new ItemStack("plant_fibre", 2, 1f, -1),
                trunk.PointAlong(0.5f) + Vector3.Up * 0.3f, Vector3.Up * 0.5f, Vector3.Zero);
        }

        GD.Print($"[trees] cut up {tree.DisplayName} {trunk.Id} ({tree.Height:0.0} m) — {logs} log(s)");
        // Only the host spawns loot; peers just remove their copy of the trunk.
        Rpc(MethodName.TrunkBroken, trunk.Id.Packed);
        BreakLocal(trunk);
    }

    public void TrunkStruck(FallingTree trunk, Node other, float damage, Vector3 pointVelocity)
    {
        if (!IsAuthority || damage <= 0f)
            return;

        // The knockback is the hit point's velocity, capped at 12.
        Vector3 shove = pointVelocity.LimitLength(12f);
        switch (other)
        {
            case Animal animal when !animal.Record.IsDead:
                GD.Print($"[trees] {trunk.Id} lands on {animal.Record.Species.DisplayName} " + $"for {damage:0.#}");
                AnimalField.Current?.ServerDamage(animal.Record.Id, damage, Quarry.None, shove, default);
                return;
            case PlayerController player:
                long peerId = player.GetMultiplayerAuthority();
                GD.Print($"[trees] {trunk.Id} lands on peer {peerId} for {damage:0.#}");
                // Rpc skips the sender, so the host also calls the method itself; each receiver
                // ignores it unless the peer id is its own.
                Rpc(MethodName.TrunkStruckPlayer, peerId, damage, shove);
                TrunkStruckPlayer(peerId, damage, shove);
                return;
            case BuildPiece piece:
                GD.Print($"[trees] {trunk.Id} lands on {piece.ItemId} for {damage:0.#}");
                BuildField.Current?.ServerDamagePiece(piece.PieceId, damage, trunk.GlobalPosition);
                return;
            case DroppedItem item:
                // Loose items are only pushed, scaled by their mass, and take no damage.
                item.ApplyCentralImpulse(shove * item.Mass * 0.5f);
                return;
        }

        // Covers colliders that are children of an animal rather than the Animal node itself; any
        // other body is ignored.
        Animal owner = other.GetOwnerOrNull<Animal>();
        if (owner != null)
        {
            AnimalRecord record = owner.Record;
            if (record != null && !record.IsDead)
                AnimalField.Current?.ServerDamage(owner.Record.Id, damage, Quarry.None, shove, default);
        }
    }

    /// <summary>
    /// Distance to the closest point on the segment from butt (t = 0) to tip (t = 1). A point
    /// beyond the tip clamps to t = 1, and a zero-length trunk measures from the butt.
    /// </summary>
    private static float DistanceToTrunk(FallingTree trunk, Vector3 from)
    {
        Vector3 butt = trunk.PointAlong(0f);
        Vector3 span = trunk.PointAlong(1f) - butt;
        float lengthSquared = span.LengthSquared();
        float t = lengthSquared < 0.0001f ? 0f : Mathf.Clamp((from - butt).Dot(span) / lengthSquared, 0f, 1f);
        return from.DistanceTo(butt + span * t);
    }

    /// <summary>
    /// The whole ledger goes in one RPC as two parallel arrays, then each live trunk in its own
    /// RPC.
    /// </summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority)
            return;

        if (_felledAt.Count > 0)
        {
            long[] packed = new long[_felledAt.Count];
            double[] felledAt = new double[_felledAt.Count];
            int i = 0;
            foreach (var (id, at) in _felledAt)
            {
                packed[i] = id;
                felledAt[i] = at;
                i++;
            }
            RpcId(peerId, MethodName.LedgerReplay, packed, felledAt);
        }

        foreach (TrunkRecord record in CaptureTrunks())
            RpcId(peerId, MethodName.TrunkRestored, record.Id.Packed, record.Position, record.Rotation, record.Health, record.Scale);
    }

    /// <summary>
    /// AnyPeer lets any client call this; the host keeps only finite damage from a sender whose
    /// body it knows, with the damage capped at MaxDamagePerRequest.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitChop(long packed, float damage, Vector3 from)
    {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
            ServerChop(TreeId.FromPacked(packed), Mathf.Min(damage, MaxDamagePerRequest), from);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkStruckPlayer(long peerId, float damage, Vector3 shove)
    {
        // A sender id of 0 marks the host's own direct call; any remote call must come from the
        // host.
        if (Multiplayer.GetRemoteSenderId() != 0 && !FromHost())
            return;
        if (peerId != NetworkService.Instance.LocalPeerId)
            return;

        PlayerController body = Session.LocalClient?.Body;
        if (body != null && shove.LengthSquared() > 0.01f)
            Session.LocalClient.Vitals?.RecordHit(body.GlobalPosition + Vector3.Up * 1.6f, shove);
        Session.LocalClient?.Vitals?.TakeHit(damage);
        Session.LocalClient?.Body?.ApplyKnockback(shove.LimitLength(12f));
        GD.Print($"[trees] a falling tree hits you for {damage:0}");
    }

    /// <summary>
    /// Applies the same sender, reach and damage checks as SubmitChop.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCutTrunk(long packed, float damage, Vector3 from)
    {
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
            ServerCutTrunk(TreeId.FromPacked(packed), Mathf.Min(damage, MaxDamagePerRequest), from);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkBroken(long packed)
    {
        // Only the host may order a trunk removed; an unknown id is ignored.
        if (!FromHost())
            return;
        FallingTree trunk = FallenTrunk(TreeId.FromPacked(packed));
        if (trunk != null)
            BreakLocal(trunk);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TreeFelled(long packed, float fellYaw, double felledAt)
    {
        // Uses the host's felling time, not the local clock.
        if (FromHost())
            Take(TreeId.FromPacked(packed), felledAt, fellYaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LedgerReplay(long[] packed, double[] felledAt)
    {
        // Arrays of different lengths are refused whole; entries are merged over any already
        // known.
        if (!FromHost() || packed.Length != felledAt.Length)
            return;
        for (int i = 0; i < packed.Length; i++)
            _felledAt[packed[i]] = felledAt[i];
        Republish(true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TrunkRestored(long packed, Vector3 position, Quaternion rotation, float health, float scale)
    {
        // Dropped unless it comes from the host, or when no world exists to hold the trunk.
        if (!FromHost())
            return;
        WorldRuntime world = WorldRuntime.Current;
        if (world == null)
            return;
        RestoreTrunk(world, new TrunkRecord(TreeId.FromPacked(packed), position, rotation, health, scale));
    }

    /// <summary>
    /// Repeats for a tree already cut do nothing. Without a world, the felling time is still stored
    /// so the ledger stays right.
    /// </summary>
    private void Take(TreeId id, double felledAt, float fellYaw)
    {
        if (IsFelled(id))
            return;

        WorldRuntime world = WorldRuntime.Current;
        if (world != null && TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, _ledger))
        {
            world.Trees?.RemoveTree(tree);
            world.Trunks?.Remove(id);
            Topple(world, tree, fellYaw);
        }
        _felledAt[id.Packed] = felledAt;
        // The id is always reported changed, even if its stage matches one published before.
        Republish(true, id);
    }

    /// <summary>
    /// Passes no ledger, so the placement is found even though the cell is recorded as cut.
    /// </summary>
    private static void RemoveStanding(WorldRuntime world, TreeId id)
    {
        world.Trunks?.Remove(id);
        if (TreeIndex.At(world.Surface, id, 1f, out TreePlacement tree, null))
            world.Trees?.RemoveTree(tree);
    }

    /// <summary>
    /// Example: a tree whose age (now minus felledAt) reaches the Grown stage is reported once,
    /// then removed from both maps, so the ledger built after it no longer holds it. With force, a
    /// new ledger is built even when no stage moved.
    /// </summary>
    private void Republish(bool force, TreeId? also = null)
    {
        double now = Now();
        List<TreeId> changed = also.HasValue ? new List<TreeId> { also.Value } : null;
        List<long> grown = null;

        foreach (var (packed, felledAt) in _felledAt)
        {
            TreeGrowth growth = TreeLifecycle.GrowthAt(now - felledAt);
            if (!_published.TryGetValue(packed, out TreeGrowth was) || was != growth)
            {
                _published[packed] = growth;
                TreeId id = TreeId.FromPacked(packed);
                // Skips the id already seeded from also, so it is not listed twice.
                if (also != id)
                    (changed ??= new List<TreeId>()).Add(id);
            }
            if (growth == TreeGrowth.Grown)
                (grown ??= new List<long>()).Add(packed);
        }

        if (grown != null)
        {
            foreach (long packed in grown)
            {
                _felledAt.Remove(packed);
                _published.Remove(packed);
            }
        }

        if (!force && changed == null)
            return;

        _ledger = new TreeLedger(_felledAt, now, ++_version);
        if (changed != null)
            CellsChanged?.Invoke(changed);
    }

    private void Topple(WorldRuntime world, TreePlacement tree, float fellYaw)
    {
        FallingTree trunk = FallingTree.Create(tree, fellYaw);
        world.AddChild(trunk);
        trunk.Kick(fellYaw);
        // The creak sounds near the base, 15% along the trunk.
        Sfx.Play(SfxCue.TreeCreak, trunk.PointAlong(0.15f), 0f);
        _fallen.Add(trunk);
    }

    private void CullFallen()
    {
        _fallen.RemoveAll(trunk => !IsInstanceValid(trunk));
        // Only the host trims. If breaking did not shrink the list, the head is removed directly
        // so every pass makes progress.
        while (IsAuthority && _fallen.Count > MaxFallenTrunks)
        {
            int before = _fallen.Count;
            ServerBreakTrunk(_fallen[0]);
            if (_fallen.Count >= before)
                _fallen.RemoveAt(0);
        }
    }

    private void BreakLocal(FallingTree trunk)
    {
        // Trunks not in the list, or already freed, are left alone; the sound plays only if the
        // trunk is in the scene.
        if (!_fallen.Remove(trunk) || !IsInstanceValid(trunk))
            return;
        if (trunk.IsInsideTree())
            Sfx.Play(SfxCue.PieceBreak, trunk.PointAlong(0.5f), 0f);
        trunk.QueueFree();
    }

    private void ForgetOldWounds()
    {
        // Same tick clock that ServerChop stamps wounds with.
        double now = Time.GetTicksMsec() / 1000d;
        List<long> stale = null;
        // Stale ids are collected first, since a dictionary cannot be changed while it is being
        // enumerated.
        foreach (var (packed, wound) in _wounds)
        {
            if (now - wound.At >= WoundForgetSeconds)
                (stale ??= new List<long>()).Add(packed);
        }
        if (stale == null)
            return;
        foreach (long packed in stale)
            _wounds.Remove(packed);
    }

    /// <summary>
    /// Peer 1 is the host; a direct local call reports sender 0 and so is not counted as coming
    /// from the host.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>
    /// Remaining health and the tick-clock second of the last non-lethal hit.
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
