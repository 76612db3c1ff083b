using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Server-authoritative boulder damage and breakage. Strikes are checked and
/// resolved on the server, and every break is replayed on all peers.
/// </summary>
public sealed partial class StoneField : Node
{
    public const string NodeName = "Quarry";

    /// <summary>The field of the live world. Set in <c>_Ready</c>.</summary>
    public static StoneField Current { get; private set; }

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    /// <summary>Boulders shattered so far.</summary>
    public int BreakCount { get; private set; }

    /// <summary>The largest blow one client strike may carry; a real swing is far below it.</summary>
    private const float MaxDamagePerRequest = 2000f;

    private readonly Dictionary<long, float> _damage = [];
    private readonly Dictionary<long, ulong> _brokenAt = [];
    private readonly RandomNumberGenerator _rng = new();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    public override void _ExitTree()
    {
        if (Current == this) Current = null;
    }

    // ---------------------------------------------------------------
    // Strike intents
    // ---------------------------------------------------------------

    /// <summary>
    /// Pickaxe swings, from clients or the host. The host resolves them at
    /// once; a client sends them to the server.
    /// </summary>
    public void RequestStrike(long cell, float damage, Vector3 from)
    {
        if (IsAuthority) ServerStrike(cell, damage, from);
        else RpcId(1, MethodName.SubmitStrike, cell, damage, from);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrike(long cell, float damage, Vector3 from)
    {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach)
            ServerStrike(cell, Mathf.Min(damage, MaxDamagePerRequest), from);
    }

    /// <summary>Resolves a swing on the server. Returns <c>true</c> when the
    /// swing shattered a boulder.</summary>
    public bool ServerStrike(long cell, float damage, Vector3 from)
    {
        if (!IsAuthority || damage <= 0f || WorldRuntime.Current is not { } world)
            return false;

        var x = (int)(cell >> 32);
        var z = (int)(uint)cell;
        if (!StoneScatter.TryPlace(world.Surface, x, z,
                out var position, out var tier)) return false;

        // The ray was traced on the striker's screen, so allow the reach it had
        // there and a little for latency — but a swing at the other end of the
        // ground is not one that fell out of it.
        var dx = position.X - from.X;
        var dz = position.Z - from.Z;
        if (dx * dx + dz * dz > 20.25f) return false; // reach 4.5 m

        // A boulder shattered a minute ago is already down: a client whose packet
        // lagged, rather than a swing at stone. Without this window it would find
        // the yield again and rain drops over a patch of bare ground.
        var now = Time.GetTicksUsec();
        if (_brokenAt.TryGetValue(cell, out var brokenAt))
        {
            if (now - brokenAt < 60_000_000ul) return false;
            // Back on the hill: a second strength of this boulder.
            _brokenAt.Remove(cell);
            _damage.Remove(cell);
        }

        var hurt = _damage.GetValueOrDefault(cell) + damage;
        if (hurt < StoneScatter.HealthOf(tier))
        {
            _damage[cell] = hurt;
            return false;
        }
        _damage.Remove(cell);
        _brokenAt[cell] = now;

        Rpc(MethodName.StoneBroken, cell);
        ApplyBreak(cell);

        var yield = StoneScatter.YieldOf(tier);
        var summit = world.HeightAt(position.X, position.Z);
        for (var i = 0; i < yield; i++)
        {
            // Spill above the summit so the scatter visibly falls down.
            var spawn = new Vector3(
                position.X + _rng.RandfRange(-0.5f, 0.5f),
                summit + 0.45f,
                position.Z + _rng.RandfRange(-0.5f, 0.5f));
            var toss = new Vector3(
                _rng.RandfRange(-1.2f, 1.2f), 1.6f, _rng.RandfRange(-1.2f, 1.2f));
            Session.Drops.ServerSpawn(new ItemStack("stone", 1), spawn, toss);
        }

        GD.Print($"[mining] broke a {tier} boulder at " +
            $"({position.X:0.0}, {position.Z:0.0}) — {yield} stone");
        return true;
    }

    // ---------------------------------------------------------------
    // The shatter, on every peer
    // ---------------------------------------------------------------

    private void ApplyBreak(long cell)
    {
        if (StoneScatter.Current is { } scatter && scatter.PositionOf(cell, out var at))
        {
            Sfx.Play(SfxCue.PieceBreak, at);
            DebrisFX.Spawn(DebrisFX.Material.Stone, at + Vector3.Up * 0.3f,
                Vector3.Up, 2.5f);
        }
        StoneScatter.Current?.MarkDestroyed(cell);
        BreakCount++;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StoneBroken(long cell)
    {
        if (Multiplayer.GetRemoteSenderId() == 1)
            ApplyBreak(cell);
    }
}
