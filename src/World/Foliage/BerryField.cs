using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Berry bushes, wherever they grow — streamed, shared, and remembered
/// by where they stand.
/// </summary>
/// <remarks>
/// <para>
/// <b>Streaming.</b> Scattered only inside the near area
/// (<see cref="BerryBushes"/>), and only once the field carries
/// buildings.
/// </para>
/// <para>
/// <b>Ripe or spent, shared by the time.</b> Pick a bush, it has fruit
/// back in 48 in-game hours — on every peer. Authority keeps the ledger.
/// <i>Until grown, nothing shows</i> — a picked bush is simply not back
/// yet.
/// </para>
/// <para>
/// <b>Persisted by where they grow.</b> The picked-ledger goes to
/// <c>berries.json</c> with the times of picking and is re-read when the
/// field loads, under the world's folder from <see cref="UserPaths"/>.
/// </para>
/// </remarks>
public sealed partial class BerryField : Node
{
    public const string NodeName = "Berries";
    public const float StreamRadius = 90.0f;
    private const float RestreamDistance = 18.0f;

    public static BerryField? Current { get; private set; }

    /// <summary>The live session. Required.</summary>
    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    public Node3D? Target { get; set; }
    public int StandingCount => _standing.Count;
    /// <summary>Ledger entries — picked and not yet regrown.</summary>
    public int PickedCount => _picked.Count;

    /// <summary>In-game seconds, if the clock is up.</summary>
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
    /// <summary>
    /// 48 in-game hours, 48 × 3600 = 172800 seconds.
    /// </summary>
    private static double RegrowSeconds => 172800.0;

    // ────────────────────────────────────────────────────────────
    // State — id → time picked
    // ────────────────────────────────────────────────────────────

    private readonly Dictionary<long, double> _picked = new();
    /// <summary>
    /// Bushes built on this peer, keyed by packed id; a picked bush stays here with its berries
    /// hidden.
    /// </summary>
    private readonly Dictionary<long, Node3D> _standing = new();
    /// <summary>
    /// Shared buffer for BerryBushes.Near, reused by Restream and Reachable; each clears it first.
    /// </summary>
    private readonly List<BerryPlacement> _scratch = new();

    /// <summary>Is this bush grown away?</summary>
    public bool IsPicked(BerryId id) =>
        _picked.TryGetValue(id.Packed, out double at) && Now() - at < RegrowSeconds;

    /// <summary>
    /// Starts far away so the first frame with buildings always streams.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, float.MaxValue, float.MaxValue);
    private bool _loaded;
    private double _pruneIn;

    /// <summary>
    /// Reads <c>berries.json</c> for this world, once — authority only;
    /// idempotent.
    /// </summary>
    public void Load()
    {
        // Only the authority reads the file; other peers learn picked bushes through BushPicked.
        if (_loaded || !IsAuthority)
            return;
        _loaded = true;

        // Without this store Save does nothing, so peers never write a ledger.
        _store = BerryStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach ((long packed, double at) in _store.Picked)
            _picked[packed] = at;
        if (_picked.Count > 0)
            GD.Print($"[berries] this world remembers {_picked.Count} picked bush(es)");
    }

    public override void _Ready() => Current = this;

    public override void _ExitTree()
    {
        // Saves on leaving the tree so picks since the last capture reach the disk.
        Save();
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    /// <summary>
    /// Writes the ledger to disk — only where a store was loaded, which
    /// is the authority.
    /// </summary>
    public void Save()
    {
        if (_store == null)
            return;
        _store.Capture(_picked);
        _store.Save();
    }

    // ────────────────────────────────────────────────────────────
    // Relay — a late joiner learns what is already missing
    // ────────────────────────────────────────────────────────────

    /// <summary>Tells a late joiner which bushes are picked — authority, when one connects.</summary>
    public void SendExistingTo(long peerId)
    {
        // Sends each entry's original time, so the joiner's regrowth ends when the authority's
        // does.
        double now = Now();
        foreach ((long packed, double at) in _picked)
            if (now - at < RegrowSeconds)
                RpcId(peerId, MethodName.BushPicked, packed, at);
    }

    public override void _Process(double delta)
    {
        if (Target is not { } target || !GodotObject.IsInstanceValid(target))
            return;
        // The buildings settle between frames on first boot: wait for them
        // before scattering.
        if (WorldRuntime.Current is not { Field.Civil: { BuildingsReady: true } })
            return;

        // Regrown bushes are checked every 5 seconds even while the target stands still.
        _pruneIn -= delta;
        if (_pruneIn <= 0.0)
        {
            _pruneIn = 5.0;
            PruneLedger();
        }

        Vector3 p = target.GlobalPosition;
        // Restreams only after the target moves 18 m; checking a squared distance avoids a square
        // root.
        if (p.DistanceSquaredTo(_lastStreamAt) < RestreamDistance * RestreamDistance)
            return;
        _lastStreamAt = p;
        // Pruning first means bushes built in this pass already count healed entries as ripe.
        PruneLedger();
        Restream(p);
    }

    /// <summary>Drops ledger entries the world has healed — they are ripe again.</summary>
    private void PruneLedger()
    {
        if (_picked.Count == 0)
            return;
        double now = Now();
        List<long>? done = null;
        foreach ((long packed, double at) in _picked)
            if (now - at >= RegrowSeconds)
                (done ??= new()).Add(packed);
        if (done == null)
            return;
        foreach (long packed in done)
        {
            // The return report, in words — where it was found matters.
            (int cx, int cy) = new BerryId(packed).Cell;
            // Cells are 26 m wide; the note marks the cell's centre, not the bush itself.
            Homecoming.Note(
                new Vector3((cx + 0.5f) * 26.0f, 0.0f, (cy + 0.5f) * 26.0f),
                "A berry bush has fruit again",
                at: _picked[packed] + RegrowSeconds);
            // Entries are removed after the loop over _picked ends, since a dictionary cannot
            // change while it is enumerated.
            _picked.Remove(packed);
            SetBerries(packed, true);
        }
    }

    // ────────────────────────────────────────────────────────────
    // Streaming
    // ────────────────────────────────────────────────────────────

    /// <summary>The ground changed under <paramref name="area"/>: the bushes standing there are
    /// built again on it.</summary>
    public void Invalidate(Rect2 area)
    {
        List<long>? stale = null;
        foreach ((long packed, Node3D node) in _standing)
            if (area.HasPoint(new Vector2(node.Position.X, node.Position.Z)))
                (stale ??= new()).Add(packed);
        if (stale == null)
            return;
        foreach (long packed in stale)
        {
            _standing[packed].QueueFree();
            _standing.Remove(packed);
        }
        Restream(_lastStreamAt);
    }

    private void Restream(Vector3 around)
    {
        if (WorldRuntime.Current is not { } runtime)
            return;

        _scratch.Clear();
        BerryBushes.Near(runtime.Field, around.X, around.Z, StreamRadius, _scratch);

        // Every bush in the radius is built; those that left it fade out.
        HashSet<long> keep = new();
        foreach (BerryPlacement bush in _scratch)
        {
            keep.Add(bush.Id.Packed);
            if (_standing.ContainsKey(bush.Id.Packed))
                continue;

            Node3D node = BerryBushMesh.Create(bush);
            SetBerries(node, !IsPicked(bush.Id));
            AddChild(node);
            StreamFade.In(node);
            _standing[bush.Id.Packed] = node;
        }

        // Removal is deferred for the same reason: _standing is being enumerated.
        List<long>? shed = null;
        foreach ((long packed, Node3D node) in _standing)
            if (!keep.Contains(packed))
            {
                (shed ??= new()).Add(packed);
                StreamFade.OutAndFree(node);
            }
        if (shed == null)
            return;
        foreach (long packed in shed)
            _standing.Remove(packed);
    }

    private void SetBerries(long packed, bool shown)
    {
        if (_standing.TryGetValue(packed, out Node3D? node))
            SetBerries(node, shown);
    }

    /// <summary>Shows or hides one bush's berries; the stand stays.</summary>
    private static void SetBerries(Node3D bush, bool shown)
    {
        foreach (Node child in bush.GetChildren())
            if (child is MeshInstance3D m && m.Name.ToString().StartsWith("Berry", System.StringComparison.Ordinal))
                m.Visible = shown;
    }

    // ────────────────────────────────────────────────────────────
    // The pick — local prediction, server resolve
    // ────────────────────────────────────────────────────────────

    /// <summary>
    /// The nearest ripe bush within reach of a player, if any — for the
    /// read and the pick both.
    /// </summary>
    public BerryPlacement? Reachable(Vector3 from)
    {
        if (WorldRuntime.Current is not { } runtime)
            return null;
        _scratch.Clear();
        // A 3 m search, matched by the 9 m² check below.
        BerryBushes.Near(runtime.Field, from.X, from.Z, BerryBushes.PickReach, _scratch);

        BerryPlacement? best = null;
        float bestSq = float.MaxValue;
        foreach (BerryPlacement bush in _scratch)
        {
            if (IsPicked(bush.Id))
                continue;
            float d = bush.Position.DistanceSquaredTo(from);
            if (d > BerryBushes.PickReach * BerryBushes.PickReach || d >= bestSq)
                continue; // > 3 m reach
            bestSq = d;
            best = bush;
        }
        return best;
    }

    /// <summary>Asks to pick one — authority, or handed to it.</summary>
    public void RequestPick(BerryId id, Vector3 from)
    {
        // Peer 1 is the authority in Godot multiplayer.
        if (IsAuthority)
            ServerPick(id, from, NetworkService.Instance.LocalPeerId);
        else
            RpcId(1, MethodName.SubmitPick, id.Packed, from);
    }

    /// <summary>Authority — validate, grow it away, hand over the catch.</summary>
    public bool ServerPick(BerryId id, Vector3 from, long peer)
    {
        // A bush already picked and not regrown cannot be picked twice, which also stops duplicate
        // requests.
        if (!IsAuthority || IsPicked(id))
            return false;
        if (WorldRuntime.Current is not { } runtime)
            return false;

        (int cx, int cy) = id.Cell;
        // Rebuilds the bush from the cell alone, so the picker's claim is checked against the
        // world, not taken on trust.
        if (!BerryBushes.TryGrow(runtime.Field, cx, cy, out BerryPlacement bush))
            return false;
        // Reach is 4 m, looser than the 3 m pick search, so a little movement before the request
        // arrives still passes.
        const float reach = 4.0f;
        if (bush.Position.DistanceSquaredTo(from) > reach * reach)
            return false;

        double at = Now();
        _picked[id.Packed] = at;
        BushCutField.GiveOrDrop(Session, peer,
            new ItemStack("berries", BerryBushes.YieldOf(id), 1.0f, -1, FireMode.Single),
            bush.Position + Vector3.Up * 0.7f);
        GD.Print($"[berries] {id} picked for {BerryBushes.YieldOf(id)} by peer {peer}");

        // CallLocal is false, so the authority hides its own bush on the next line.
        Rpc(MethodName.BushPicked, id.Packed, at);
        SetBerries(id.Packed, false);
        // Marks the store dirty; the disk write waits for Save.
        _store?.Capture(_picked);
        return true;
    }

    /// <summary>
    /// Any peer may call; the authority checks the pick and takes the sender id from Multiplayer.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPick(long packed, Vector3 from)
    {
        if (IsAuthority)
            ServerPick(new BerryId(packed), from, Multiplayer.GetRemoteSenderId());
    }

    /// <summary>
    /// Only the authority may send this, so peers cannot mark bushes picked on each other.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BushPicked(long packed, double at)
    {
        _picked[packed] = at;
        SetBerries(packed, false);
    }

    // ────────────────────────────────────────────────────────────
    // Persisted
    // ────────────────────────────────────────────────────────────

    private BerryStore? _store;
}
