using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// The world's salvage, streamed around a target node.
///
/// Piles within the stream radius of the target stand as bodies; those that fall outside it are
/// freed. A ledger remembers which piles were stripped and when, so they stay gone until they
/// respawn.
/// </summary>
public sealed partial class SalvageField : Node
{
    public const string NodeName = "Salvage";

    /// <summary>How far around the target piles are brought into the world.</summary>
    public const float StreamRadius = 160f;

    /// <summary>
    /// How far the target has to move before the field re-streams and frees the piles that have
    /// fallen behind.
    /// </summary>
    private const float RestreamDistance = 24f;

    /// <summary>How much damage a pile takes before it is stripped.</summary>
    private const float PileHealth = 24f;

    /// <summary>The largest blow one client strike may carry; a real swing or round is far below it.</summary>
    private const float MaxDamagePerRequest = 2000f;

    /// <summary>
    /// When each taken pile was taken, in in-game seconds. Absent means never.
    /// </summary>
    private readonly Dictionary<long, double> _taken = new();
    private readonly Dictionary<long, float> _wounds = new();
    private readonly Dictionary<long, SalvagePile> _standing = new();
    private readonly List<SalvagePlacement> _scratch = new();

    private SalvageStore? _store;
    private bool _started;
    private Vector3 _lastStreamAt = new(float.MaxValue, 0f, float.MaxValue);

    public static SalvageField? Current { get; private set; }

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    /// <summary>What the field is centred on, every frame.</summary>
    public Node3D? Target { get; set; }

    public int StandingCount => _standing.Count;

    public int TakenCount => _taken.Count;

    public override void _Ready() => Current = this;

    public override void _ExitTree()
    {
        Save();
        if (Current == this)
        {
            Current = null;
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest)
        {
            Save();
        }
    }

    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    private static double RespawnSeconds => 518400.0;

    public bool IsEmpty(SalvageId id) =>
        _taken.TryGetValue(id.Packed, out double at) && Now() - at < RespawnSeconds;

    /// <summary>
    /// Drops ledger rows whose respawn has come round, so a long playthrough does not accumulate
    /// one per strip forever. Only rows the player can no longer distinguish from never-visited go:
    /// a pile taken an hour ago is still in `_taken` and still resolves as empty after a re-stream.
    /// </summary>
    private void PruneLedger()
    {
        if (_taken.Count == 0)
        {
            return;
        }

        double now = Now();
        List<long>? stale = null;
        foreach ((long packed, double at) in _taken)
        {
            if (now - at >= RespawnSeconds)
            {
                (stale ??= new List<long>()).Add(packed);
            }
        }

        if (stale is null)
        {
            return;
        }

        foreach (long packed in stale)
        {
            _taken.Remove(packed);
        }
    }

    public override void _Process(double delta)
    {
        if (Target is not { } centre || !GodotObject.IsInstanceValid(centre))
        {
            return;
        }

        Vector3 at = centre.GlobalPosition;
        if (at.DistanceSquaredTo(_lastStreamAt) < RestreamDistance * RestreamDistance)
        {
            return;
        }

        _lastStreamAt = at;
        PruneLedger();
        Restream(at);
    }

    private void Restream(Vector3 around)
    {
        WorldRuntime? world = WorldRuntime.Current;
        if (world is null)
        {
            return;
        }

        _scratch.Clear();
        SalvageSites.Near(
            world.Field,
            around.X,
            around.Z,
            StreamRadius,
            world.HeightAt,
            _scratch);

        HashSet<long> wanted = new();
        foreach (SalvagePlacement placement in _scratch)
        {
            if (IsEmpty(placement.Id))
            {
                continue;
            }

            wanted.Add(placement.Id.Packed);
            if (!_standing.ContainsKey(placement.Id.Packed))
            {
                SalvagePile pile = SalvagePile.Create(placement);
                AddChild(pile);
                _standing[placement.Id.Packed] = pile;
            }
        }

        List<long>? stale = null;
        foreach ((long packed, SalvagePile pile) in _standing)
        {
            if (!wanted.Contains(packed))
            {
                (stale ??= new List<long>()).Add(packed);
                pile.QueueFree();
            }
        }

        if (stale is null)
        {
            return;
        }

        foreach (long packed in stale)
        {
            _standing.Remove(packed);
        }
    }

    private void RemoveLocal(long packed)
    {
        if (_standing.Remove(packed, out SalvagePile? pile))
        {
            pile.QueueFree();
        }
    }

    public void RequestStrike(SalvageId id, float damage, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerStrike(id, damage, from);
        }
        else
        {
            RpcId(1, MethodName.SubmitStrike, id.Packed, damage, from);
        }
    }

    /// <summary>The authority's half of a strike, callable without a tool user in the loop.</summary>
    public bool ServerStrike(SalvageId id, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f || IsEmpty(id))
        {
            return false;
        }

        WorldRuntime? world = WorldRuntime.Current;
        if (world is null)
        {
            return false;
        }

        if (!TryFindPlacement(world, id, from, out SalvagePlacement placement))
        {
            return false;
        }

        float remaining = (_wounds.TryGetValue(id.Packed, out float had) ? had : PileHealth) - damage;
        if (remaining > 0f)
        {
            _wounds[id.Packed] = remaining;
            return false;
        }

        _wounds.Remove(id.Packed);

        double at = Now();
        _taken[id.Packed] = at;

        // The yield spawns just above the pile with a small upward push.
        Session.Drops.ServerSpawn(
            new ItemStack("scrap_metal", placement.Yield, 1f, -1),
            placement.Position + Vector3.Up * 0.8f,
            Vector3.Up * 0.6f,
            Vector3.Zero);
        GD.Print($"[salvage] {id} stripped for {placement.Yield} scrap");

        Rpc(MethodName.PileTaken, id.Packed, at);
        RemoveLocal(id.Packed);
        _store?.Capture(_taken);
        return true;
    }

    /// <summary>
    /// Looks the pile up among the sites near the strike point, through the same `Near` the
    /// streaming uses, so authority and clients agree on where a pile is.
    /// </summary>
    private static bool TryFindPlacement(
        WorldRuntime world, SalvageId id, Vector3 from, out SalvagePlacement found)
    {
        List<SalvagePlacement> scratch = new();
        SalvageSites.Near(
            world.Field, from.X, from.Z, 9f, world.HeightAt, scratch);
        foreach (SalvagePlacement placement in scratch)
        {
            if (placement.Id != id)
            {
                continue;
            }

            float dx = placement.Position.X - from.X;
            float dz = placement.Position.Z - from.Z;
            if (dx * dx + dz * dz <= 20.25f)
            {
                found = placement;
                return true;
            }
        }

        found = default;
        return false;
    }

    public void Load()
    {
        if (_started || !IsAuthority)
        {
            return;
        }

        _started = true;
        _store = SalvageStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach ((long packed, double at) in _store.Taken)
        {
            _taken[packed] = at;
        }

        if (_taken.Count > 0)
        {
            GD.Print($"[salvage] {_taken.Count} pile(s) already stripped");
        }
    }

    public void Save()
    {
        if (_store is null)
        {
            return;
        }

        _store.Capture(_taken);
        _store.Save();
    }

    /// <summary>Late-joiner replay: sends the ledger to one peer so stripped piles arrive gone.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority || _taken.Count == 0)
        {
            return;
        }

        long[] packed = new long[_taken.Count];
        double[] at = new double[_taken.Count];
        int i = 0;
        foreach ((long p, double a) in _taken)
        {
            packed[i] = p;
            at[i] = a;
            i++;
        }

        RpcId(peerId, MethodName.LedgerReplay, packed, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrike(long packed, float damage, Vector3 from)
    {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
        {
            ServerStrike(new SalvageId(packed), Mathf.Min(damage, MaxDamagePerRequest), from);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PileTaken(long packed, double at)
    {
        if (!FromHost())
        {
            return;
        }

        _taken[packed] = at;
        RemoveLocal(packed);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LedgerReplay(long[] packed, double[] at)
    {
        if (!FromHost())
        {
            return;
        }

        for (int i = 0; i < packed.Length && i < at.Length; i++)
        {
            _taken[packed[i]] = at[i];
            RemoveLocal(packed[i]);
        }
    }

    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
