using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Combat;

/// <summary>
/// Blows between players (and bots): the attacker asks, the host judges by the session's rules
/// and the distance and damage claimed, and the struck body takes the hit where it is simulated.
/// The last blow on each body is kept for ten seconds so a death is credited to its attacker.
/// </summary>
public sealed partial class PlayerHitField : Node
{
    /// <summary>The farthest a swing is taken to reach, allowing for lag.</summary>
    public const float MeleeReach = 6f;

    /// <summary>The farthest a round is taken to fly.</summary>
    public const float RoundReach = 1500f;

    /// <summary>The most one blow may claim.</summary>
    public const float MaxDamage = 1000f;

    /// <summary>How long after a blow a death is still that attacker's kill.</summary>
    public const ulong KillCreditMs = 10_000UL;

    /// <summary>A player died at an attacker's hand: victim peer, victim name, where, killer peer.</summary>
    public static event Action<long, string, Vector3, long> PlayerKilled;

    /// <summary>The field of the running session, or null.</summary>
    public static PlayerHitField Current { get; private set; }

    public required GameSession Session { get; init; }

    private readonly Dictionary<long, (long Attacker, ulong AtMs)> _lastBlow = new();

    /// <summary>Blows this peer has sent.</summary>
    public int Sent { get; private set; }

    /// <summary>Blows the host has let land.</summary>
    public int Landed { get; private set; }

    /// <summary>This peer's own body was struck: by whom, and for how much.</summary>
    public event Action<string, float> Hurt;

    public override void _EnterTree()
    {
        Current = this;
        PlayerController.AnyPlayerDied += OnAnyPlayerDied;
    }

    public override void _ExitTree()
    {
        PlayerController.AnyPlayerDied -= OnAnyPlayerDied;
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Why a blow may not land, or null when it does: only in PvP, never from or into a camp,
    /// only between placed players of different teams, both alive, within reach, for a sane amount.
    /// </summary>
    public static string Refuse(SessionRules rules, int attackerTeam, int victimTeam, bool attackerDead, bool victimDead,
        float distance, float damage, PlayerHitKind kind, bool fromCamp)
    {
        if (!rules.IsPvP) return "PvE host";
        if (fromCamp) return "in a camp";
        if (attackerTeam == 0 || victimTeam == 0) return "not on a team yet";
        if (attackerTeam == victimTeam) return "teammate";
        if (attackerDead || victimDead) return "dead";
        float reach = kind == PlayerHitKind.Melee ? MeleeReach : RoundReach;
        if (!(distance <= reach)) return "too far";
        if (!float.IsFinite(damage) || damage <= 0f || damage > MaxDamage) return "damage out of range";
        return null;
    }

    /// <summary>The creature tier a character trains like: one more for every 20 main levels, 1 to 6.</summary>
    public static int TierOf(int mainLevel) => Math.Clamp(1 + mainLevel / 20, 1, 6);

    /// <summary>Whether a death at <paramref name="diedAtMs"/> is the kill of a blow at <paramref name="hitAtMs"/>.</summary>
    public static bool KilledBy(ulong hitAtMs, ulong diedAtMs) => diedAtMs >= hitAtMs && diedAtMs - hitAtMs <= KillCreditMs;

    /// <summary>Whether anyone may hurt this body now: PvP, and the body placed on a team.</summary>
    public bool MayHurt(PlayerController body)
        => Session.Teams is { } teams && teams.Rules.IsPvP && !body.IsDead && teams.TeamOf(body.PeerId) != 0;

    /// <summary>
    /// The local player's blow on <paramref name="victim"/>: judged here at once on the host, asked
    /// of the host otherwise. Answers whether the blow was sent (the host may still refuse it).
    /// </summary>
    public bool Request(PlayerController victim, float damage, HitZone zone, Vector3 knockback, PlayerHitKind kind)
    {
        long attacker = NetworkService.Instance.LocalPeerId;
        if (Session.IsAuthority)
        {
            bool landed = ServerHit(attacker, victim.PeerId, damage, zone, knockback, kind);
            if (landed) Sent++;
            return landed;
        }
        if (Judge(attacker, victim.PeerId, damage, kind) != null) return false;
        RpcId(1, MethodName.SubmitHit, victim.PeerId, damage, (int)zone, knockback, (int)kind);
        Sent++;
        return true;
    }

    /// <summary>A bot's blow, judged by the same rules as a player's.</summary>
    public void ServerBotHit(long attacker, long victim, float damage, HitZone zone, Vector3 knockback, PlayerHitKind kind)
        => ServerHit(attacker, victim, damage, zone, knockback, kind);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitHit(long victim, float damage, int zone, Vector3 knockback, int kind)
    {
        if (!Session.IsAuthority || !knockback.IsFinite()) return;
        ServerHit(Multiplayer.GetRemoteSenderId(), victim, damage, (HitZone)(byte)zone, knockback.LimitLength(15f), (PlayerHitKind)kind);
    }

    private PlayerController BodyOf(long peer)
        => Session.Bodies.TryGetValue(peer, out var node) && GodotObject.IsInstanceValid(node) ? node as PlayerController : null;

    // The rules as they stand for these two bodies.
    private string Judge(long attacker, long victim, float damage, PlayerHitKind kind)
    {
        var from = BodyOf(attacker);
        var to = BodyOf(victim);
        if (from == null || to == null || Session.Teams is not { } teams) return "no body";
        var field = Session.Runtime?.Field;
        bool inCamp = field != null
            && (CampSites.Covers(field, (float)from.GlobalPosition.X, (float)from.GlobalPosition.Z, 0f)
                || CampSites.Covers(field, (float)to.GlobalPosition.X, (float)to.GlobalPosition.Z, 0f));
        return Refuse(teams.Rules, teams.TeamOf(attacker), teams.TeamOf(victim), from.IsDead, to.IsDead,
            (float)from.GlobalPosition.DistanceTo(to.GlobalPosition), damage, kind, inCamp);
    }

    // The host lands a blow: scaled by zone, on the body where it is simulated (the host's own and
    // the bots here, a remote player's on its peer).
    private bool ServerHit(long attacker, long victim, float damage, HitZone zone, Vector3 knockback, PlayerHitKind kind)
    {
        if (Judge(attacker, victim, damage, kind) is { } refused)
        {
            GD.Print($"[pvp] blow from {attacker} on {victim} refused: {refused}");
            return false;
        }
        float scaled = HitZones.Apply(damage, zone);
        string name = BodyOf(attacker)?.Name ?? "Another survivor";
        _lastBlow[victim] = (attacker, Time.GetTicksMsec());
        Landed++;
        if (victim == NetworkService.Instance.LocalPeerId || victim < 0) Strike(BodyOf(victim), scaled, knockback, name);
        else RpcId(victim, MethodName.Struck, scaled, knockback, name);
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Struck(float damage, Vector3 knockback, string attacker)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        Strike(Session.LocalClient?.Body, damage, knockback, attacker);
    }

    private void Strike(PlayerController body, float damage, Vector3 knockback, string attacker)
    {
        if (body == null || body.IsDead) return;
        body.Vitals?.TakeHit(damage, attacker);
        if (knockback.LengthSquared() > 0.01f) body.ApplyKnockback(knockback.LimitLength(15f));
        if (body == Session.LocalClient?.Body) Hurt?.Invoke(attacker, damage);
    }

    // A death within ten seconds of a blow is that attacker's kill.
    private void OnAnyPlayerDied(PlayerController body)
    {
        if (!Session.IsAuthority || !_lastBlow.Remove(body.PeerId, out var blow)) return;
        if (!KilledBy(blow.AtMs, Time.GetTicksMsec())) return;
        if (NetworkService.Instance.IsOnline) Rpc(MethodName.Killed, body.PeerId, body.Name, body.GlobalPosition, blow.Attacker);
        else Killed(body.PeerId, body.Name, body.GlobalPosition, blow.Attacker);
    }

    // Every peer hears of a kill, so the killer's own screen can credit it.
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Killed(long victim, string name, Vector3 at, long killer) => PlayerKilled?.Invoke(victim, name, at, killer);
}
