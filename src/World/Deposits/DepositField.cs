using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using static Zalteno.Core.World.Gen.Frontier;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Deposits;

/// <summary>Server-side destruction of stone deposit pieces.</summary>
public sealed partial class DepositField : Node
{
    public const string NodeName = "Deposits";

    public static DepositField Current { get; private set; }

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>Deposit pieces this process has seen break.</summary>
    public int BreakCount { get; private set; }

    public BreakLedger Ledger { get; } = new("deposits.json", RegrowDays * 86400);
    public const double RegrowDays = 3.0;

    /// <summary>The largest blow one client strike may carry; a real swing or round is far below it.</summary>
    const float MaxDamagePerRequest = 2000f;

    readonly Dictionary<(long cell, int piece), float> _damage = [];
    readonly RandomNumberGenerator _rng = new();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    /// <summary>Host only: reads this world's remembered breaks from disk.</summary>
    public void Load()
    {
        if (!IsAuthority) return;
        Ledger.Load(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        if (Ledger.Count > 0)
            GD.Print($"[deposits] this world remembers {Ledger.Count} worked deposit(s)");
    }

    public void Save() { if (IsAuthority) Ledger.Save(); }

    /// <summary>Sends a peer every cell whose broken pieces have not yet regrown.</summary>
    public void SendExistingTo(long peerId)
    {
        double now = BreakLedger.Now();
        foreach ((long cell, (uint bits, double at)) in Ledger.Entries)
            if (now - at < Ledger.RegrowSeconds)
                RpcId(peerId, MethodName.CellReplay, cell, (long)bits, at);
    }

    public override void _ExitTree()
    {
        Save();
        if (Current == this) Current = null;
    }

    public void RequestStrike(long cell, int piece, float damage, Vector3 from)
    {
        if (IsAuthority)
            ServerStrike(cell, piece, damage, from);
        else
            RpcId(1, MethodName.SubmitStrike, cell, piece, damage, from);
    }

    /// <summary>Authority: accumulates pick damage; a piece broke this way drops its item. Returns true if it broke.</summary>
    public bool ServerStrike(long cell, int piece, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f || WorldRuntime.Current is not { } world) return false;
        var (cx, cz) = DepositScatter.CellOf(cell);
        if (!DepositScatter.TryPlace(world.Surface, cx, cz,
                out Vector3 at, out DepositKind kind, out Ring ring))
            return false;
        float dx = at.X - from.X, dz = at.Z - from.Z;
        float reach = 4.5f + 2f * kind.Size;
        if (dx * dx + dz * dz > reach * reach) return false;
        int pieces = DepositScatter.PieceCount(cell);
        if (piece < 0 || piece >= pieces) return false;

        double now = BreakLedger.Now();
        Ledger.TryGet(cell, now, out uint gone, out double brokenAt);
        uint bit = 1u << piece;
        if ((gone & bit) != 0) // A lagged pick finishing a piece that is already down.
        {
            Rpc(MethodName.PieceBroken, cell, piece, brokenAt);
            ApplyBreak(cell, piece, at, kind);
            return false;
        }

        float total = _damage.GetValueOrDefault((cell, piece)) + damage;
        if (total < DepositScatter.HealthOfPiece(kind, pieces))
        {
            _damage[(cell, piece)] = total;
            return false;
        }
        _damage.Remove((cell, piece));
        Ledger.Mark(cell, piece, now);
        Rpc(MethodName.PieceBroken, cell, piece, now);
        Vector3 strike = ApplyBreak(cell, piece, at, kind);

        int drop = DepositScatter.YieldOfPiece(kind, ring, pieces);
        float surface = world.HeightAt(strike.X, strike.Z);
        for (int i = 0; i < drop; i++) // Drops fly out of WHERE the stone was.
        {
            var landing = new Vector3(strike.X + _rng.RandfRange(-0.5f, 0.5f),
                surface + 0.45f,
                strike.Z + _rng.RandfRange(-0.5f, 0.5f));
            var thrown = new Vector3(_rng.RandfRange(-1.2f, 1.2f), 1.6f,
                _rng.RandfRange(-1.2f, 1.2f));
            Session.Drops.ServerSpawn(new ItemStack(kind.Item, 1, 1f), landing, thrown, Vector3.Zero);
        }
        GD.Print($"[deposits] broke lump {piece + 1}/{pieces} of a {kind.Id} deposit in " +
                 $"{Gen.Frontier.NameOf(ring)} at ({at.X:0.0}, {at.Z:0.0}) — {drop} {kind.Item}");
        return true;
    }

    /// <summary>Plays the split where this process drew the piece; without a drawn piece it
    /// only records the break at the given position.</summary>
    Vector3 ApplyBreak(long cell, int piece, Vector3 fallback, DepositKind kind)
    {
        var scatter = DepositScatter.Current;
        if (scatter is not null && scatter.PositionOf(cell, piece, out Vector3 sound))
        {
            Sfx.Play(SfxCue.StoneCrumble, sound);
            StoneField.ShowSplit(sound, scatter.RadiusOf(cell, piece), kind.Rock, kind.Vein);
        }
        else
            sound = fallback;
        DepositScatter.Current?.MarkPieceDestroyed(cell, piece);
        BreakCount++;
        return sound;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitStrike(long cell, int piece, float damage, Vector3 from)
    {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
            ServerStrike(cell, piece, Mathf.Min(damage, MaxDamagePerRequest), from);
    }

    /// <summary>Clients: a piece the host broke.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void PieceBroken(long cell, int piece, double brokenAt)
    {
        if (Multiplayer.GetRemoteSenderId() != 1 || WorldRuntime.Current is not { } world) return;
        var (cx, cz) = DepositScatter.CellOf(cell);
        if (DepositScatter.TryPlace(world.Surface, cx, cz,
                out Vector3 at, out DepositKind kind, out _))
        {
            Ledger.Mark(cell, piece, brokenAt);
            ApplyBreak(cell, piece, at, kind);
        }
    }

    /// <summary>Clients: a cell's remembered breaks, sent by the host.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void CellReplay(long cell, long gone, double brokenAt)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        Ledger.Set(cell, (uint)gone, brokenAt);
        DepositScatter.Current?.Refresh(cell);
    }
}
