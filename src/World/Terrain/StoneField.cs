using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Breaking the boulders, and carrying the result to every machine. A strike is
/// decided by the host, and the verdict is broadcast to every peer.
///
/// <b>One boulder breaks into a handful of pieces, and each piece breaks
/// separately.</b> A piece is addressed as a <c>(cell, piece)</c> pair, the
/// packed cell plus the piece's index, and the ledger keeps the broken pieces
/// of a cell as a bitmask.
///
/// <b>A break drops stone.</b> The host spawns the piece's yield of stone items
/// on the ground where the piece stood.
///
/// <para><b>Damage accumulates until a piece breaks.</b> A strike adds, and a
/// break removes the entry and marks the piece in the ledger. It is host state
/// and nobody's else.</para>
///
/// <para><b>A late joiner's replay is the whole mask</b>, sent for every cell
/// whose break has not yet regrown.</para>
/// </summary>
public sealed partial class StoneField : Node
{
    /// <summary>
    /// The fixed name scenes go looking for
    /// (<c>GetNodeOrNull&lt;StoneField&gt;(StoneField.NodeName)</c>).
    /// </summary>
    public const string NodeName = "Quarry";

    /// <summary>
    /// The one live field, for whoever asks without walking the tree. It is
    /// assigned in <c>_Ready</c> and cleared in <c>_ExitTree</c> with a
    /// reference check: the parting of a loser must not clear its successor.
    /// </summary>
    public static StoneField? Current { get; private set; }

    /// <summary>
    /// A broken piece is whole again this many days after it broke.
    /// </summary>
    public const double RegrowDays = 1.0;

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    /// <summary>Pieces broken on this machine since the field was made.</summary>
    public int BreakCount { get; private set; }

    /// <summary>What has been broken, and when. Host state on purpose: a peer
    /// that needs it is sent it by the host.</summary>
    public BreakLedger Ledger { get; } = new("boulders.json", RegrowDays * 86400.0);

    /// <summary>The damage each piece has taken, keyed by its <c>(cell, piece)</c>
    /// pair — two pieces of one boulder are two entries here.</summary>
    private readonly Dictionary<(long Cell, int Piece), float> _damage = new();

    /// <summary>The largest blow one client strike may carry; a real swing, round or ram is
    /// far below it.</summary>
    private const float MaxDamagePerRequest = 2000f;

    private readonly RandomNumberGenerator _rng = new();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    /// <summary>Host: reads this world's ledger back from disk.</summary>
    public void Load()
    {
        if (!IsAuthority) return;
        Ledger.Load(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        if (Ledger.Count > 0)
            GD.Print($"[mining] this world remembers {Ledger.Count} broken boulder(s)");
    }

    public void Save()
    {
        if (IsAuthority) Ledger.Save();
    }

    /// <summary>Host: replays every break that has not regrown yet to one peer.</summary>
    public void SendExistingTo(long peerId)
    {
        var now = BreakLedger.Now();
        foreach (var (cell, (gone, brokenAt)) in Ledger.Entries)
        {
            if (now - brokenAt < Ledger.RegrowSeconds)
                RpcId(peerId, MethodName.CellReplay, cell, (long)gone, brokenAt);
        }
    }

    public override void _ExitTree()
    {
        Save();
        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>The only door the damage comes through: the host settles the
    /// strike at once, a client sends it to the host.</summary>
    public void RequestStrike(long cell, int piece, float damage, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerStrike(cell, piece, damage, from);
            return;
        }
        RpcId(1, MethodName.SubmitStrike, cell, piece, damage, from);
    }

    /// <summary>
    /// Host: everything a strike is allowed to decide, and the only place the ledger is written.
    /// Returns true when this one broke the piece.
    /// </summary>
    public bool ServerStrike(long cell, int piece, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f) return false;
        var runtime = WorldRuntime.Current;
        if (runtime == null) return false;
        if (!StoneScatter.TryPlace(runtime.Surface, (int)(cell >> 32), (int)(uint)cell,
                out var place, out var tier)) return false;

        // Measured from where the striker is now: a reach of 4.5 m.
        var dx = place.X - from.X; var dz = place.Z - from.Z;
        if (dx * dx + dz * dz > 20.25f) return false;

        var pieceCount = StoneScatter.PieceCount(cell, tier);
        if (piece < 0 || piece >= pieceCount) return false;

        var at = BreakLedger.Now();
        Ledger.TryGet(cell, at, out var brokeMask, out var brokenAt);
        if ((brokeMask & (1u << piece)) != 0)
        {
            // A piece that already broke: answer it with the break so the striker
            // redraws the remainder, and score nothing.
            Rpc(MethodName.StoneBroken, cell, piece, brokenAt);
            ApplyBreak(cell, piece, place);
            return false;
        }

        var key = (cell, piece);
        var total = _damage.GetValueOrDefault(key) + damage;
        if (total < StoneScatter.HealthOfPiece(tier, pieceCount))
        {
            _damage[key] = total;
            return false;
        }

        _damage.Remove(key);
        Ledger.Mark(cell, piece, at);
        Rpc(MethodName.StoneBroken, cell, piece, at);
        var spot = ApplyBreak(cell, piece, place);

        var yield = StoneScatter.YieldOfPiece(tier, pieceCount);
        var ground = runtime.HeightAt((float)spot.X, (float)spot.Z);
        for (var i = 0; i < yield; i++)
        {
            var dropAt = new Vector3(spot.X + _rng.RandfRange(-0.5f, 0.5f), ground + 0.45f,
                spot.Z + _rng.RandfRange(-0.5f, 0.5f));
            Session.Drops.ServerSpawn(new ItemStack("stone", 1, 1f, -1, FireMode.Single, null), dropAt,
                new Vector3(_rng.RandfRange(-1.2f, 1.2f), 1.6f, _rng.RandfRange(-1.2f, 1.2f)), Vector3.Zero);
        }

        GD.Print($"[mining] broke piece {piece + 1}/{pieceCount} of a {tier} boulder "
                 + $"at ({place.X:0.0}, {place.Z:0.0}) — {yield} stone");
        return true;
    }

    private void ForgetDamage(long cell, int pieces)
    {
        for (var i = 0; i < pieces; i++)
            _damage.Remove((cell, i));
    }

    /// <summary>The dust, chunks, sparks and shake of a piece splitting off.</summary>
    internal static void ShowSplit(Vector3 @where, float radius, Color? rock, Color? vein = null)
    {
        radius = Mathf.Clamp(radius, 0.2f, 2f);
        var centre = @where + Vector3.Up * radius * 0.5f;
        var size = new Vector3(radius, radius * 0.6f, radius);
        DebrisFX.Break(DebrisFX.Material.Stone, centre, size, rock, 1f + radius);
        if (vein is { } veinColor)
            ImpactFX.Chunks(DebrisFX.Material.Stone, centre, size, Vector3.Up, 3, 4f, 0.8f, veinColor);
        ImpactFX.Sparks(centre, Vector3.Up, 12, 6f, 80f, 0.4f);
        ImpactFX.Shake(centre, Mathf.Clamp(radius * 0.3f, 0.08f, 0.4f), 12f + radius * 6f);
    }

    /// <summary>Every machine: removes the piece from the scene and shows the split.
    /// Returns where the piece stood.</summary>
    private Vector3 ApplyBreak(long cell, int piece, Vector3 fallback)
    {
        var scatter = StoneScatter.Current;
        Vector3 at;
        if (scatter == null || !scatter.PositionOf(cell, piece, out at))
        {
            at = fallback;
        }
        else
        {
            Sfx.Play(SfxCue.StoneCrumble, at, 0f);
            ShowSplit(at, scatter.RadiusOf(cell, piece), null);
        }
        StoneScatter.Current?.MarkPieceDestroyed(cell, piece);
        BreakCount++;
        return at;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrike(long cell, int piece, float damage, Vector3 from)
    {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
            ServerStrike(cell, piece, Mathf.Min(damage, MaxDamagePerRequest), from);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StoneBroken(long cell, int piece, double brokenAt)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        var runtime = WorldRuntime.Current;
        if (runtime == null) return;
        StoneScatter.TryPlace(runtime.Surface, (int)(cell >> 32), (int)(uint)cell, out var place, out _);
        Ledger.Mark(cell, piece, brokenAt);
        ApplyBreak(cell, piece, place);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CellReplay(long cell, long gone, double brokenAt)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        Ledger.Set(cell, (uint)gone, brokenAt);
        StoneScatter.Current?.Refresh(cell);
    }
}
