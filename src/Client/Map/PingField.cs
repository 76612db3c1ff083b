/*
 * Pings and GPS targets are held per peer on the authority, which accepts them from the local
 * player directly and from clients over RPCs to peer 1. Pings and targets are checked for finite
 * coordinates and a limit of 1.25 times the world radius, and pings are also rate limited before
 * being stored. Accepted pings are applied locally and forwarded through ReceivePing to each
 * remote player that Hears allows. Each peer has at most one live ping: a new one replaces the old
 * one and frees its beacon, and _Process drops pings once they are LifeSeconds old.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// A player places a temporary blip; teammates see it until it expires.
/// </summary>
public sealed partial class PingField : Node
{
    public const string NodeName = "Pings";
    public const float LifeSeconds = 10f;
    public const float BeaconSeconds = 5f;
    private const double MinGapSeconds = 0.5;

    public sealed class Ping
    {
        public required long Peer { get; init; }
        public required string Owner { get; init; }
        public required Vector2 At { get; init; }
        public required double Born { get; init; }
        public PingBeacon? Beacon { get; set; }

        /// <summary>
        /// Seconds since placement, measured on the engine's tick clock through Now.
        /// </summary>
        public float Age => (float)(Now - Born);

        /// <summary>
        /// With LifeSeconds 10 and BeaconSeconds 5, this stays at 1 up to age 5, then falls
        /// linearly: at age 7, (10 - 7) / 5 = 0.6, and at age 10 it reaches 0.
        /// </summary>
        public float Fade => Mathf.Clamp((LifeSeconds - Age) / BeaconSeconds, 0f, 1f);

        public bool Beaconing => Age < BeaconSeconds;
    }

    private readonly Dictionary<long, Ping> _pings = new();
    /// <summary>
    /// Time of the last accepted ping per peer, used for the MinGapSeconds rate limit.
    /// </summary>
    private readonly Dictionary<long, double> _lastFrom = new();
    private readonly Dictionary<long, (Vector3 Position, string Label)> _gpsTargets = new();
    /// <summary>
    /// Reused buffer so _Process can collect expired keys without removing from _pings while
    /// enumerating it.
    /// </summary>
    private readonly List<long> _expired = new();

    public required GameSession Session { get; init; }

    public static PingField? Current { get; private set; }

    public IEnumerable<Ping> Live => _pings.Values;

    private static double Now => Time.GetTicksMsec() / 1000.0;
    /// <summary>
    /// An id of 0 counts as peer 1, so offline play uses the same id as the server.
    /// </summary>
    private static long LocalPeer => NetworkService.Instance.LocalPeerId == 0
        ? 1
        : NetworkService.Instance.LocalPeerId;

    public override void _EnterTree()
    {
        Current = this;
        GpsTarget.Changed += OnLocalGpsTargetChanged;
    }

    public override void _Ready()
    {
        // Replays a target that was set before this node entered the tree, so it is registered
        // even though the Changed event already fired.
        if (GpsTarget.Target is Vector3 current)
        {
            OnLocalGpsTargetChanged(current, GpsTarget.Label);
        }
    }

    public override void _ExitTree()
    {
        GpsTarget.Changed -= OnLocalGpsTargetChanged;
        // Another PingField may have replaced Current since this one entered the tree; only clear
        // it if it still points here.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    public bool TryGetGpsTarget(long peer, out Vector3 position, out string label)
    {
        if (_gpsTargets.TryGetValue(peer, out var target))
        {
            position = target.Position;
            label = target.Label;
            return true;
        }

        position = Vector3.Zero;
        label = string.Empty;
        return false;
    }

    public void ServerSetGpsTarget(long peer, Vector3? target, string label = "Waypoint")
    {
        if (!Session.IsAuthority || peer <= 0)
        {
            return;
        }

        if (target is null)
        {
            _gpsTargets.Remove(peer);
            return;
        }

        var position = target.Value;
        if (!position.IsFinite())
        {
            return;
        }
        // With no world loaded the limit is 20000 * 1.25 = 25000. Only the X and Z components are
        // tested, so height is ignored.
        var radius = (WorldRuntime.Current?.Preset.WorldRadius ?? 20000f) * 1.25f;
        if (position.X * position.X + position.Z * position.Z > radius * radius)
        {
            return;
        }

        // Blank labels become "Waypoint"; others are trimmed and cut to 48 characters.
        var cleanLabel = string.IsNullOrWhiteSpace(label) ? "Waypoint" : label.Trim();
        if (cleanLabel.Length > 48)
        {
            cleanLabel = cleanLabel[..48];
        }

        _gpsTargets[peer] = (position, cleanLabel);
    }

    public void ClearGpsTarget(long peer)
        => _gpsTargets.Remove(peer);

    private void OnLocalGpsTargetChanged(Vector3? target, string label)
    {
        if (!IsInsideTree())
        {
            return;
        }

        if (Session.IsAuthority)
        {
            ServerSetGpsTarget(LocalPeer, target, label);
            return;
        }

        if (NetworkService.Instance.IsOnline)
        {
            // A null target is sent as hasTarget false plus a zero vector, because the RPC carries
            // plain components.
            var position = target ?? Vector3.Zero;
            RpcId(
                1,
                MethodName.SubmitGpsTarget,
                target is not null,
                position.X,
                position.Y,
                position.Z,
                label ?? string.Empty);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitGpsTarget(bool hasTarget, float x, float y, float z, string label)
    {
        if (!Session.IsAuthority)
        {
            return;
        }

        // The peer comes from the sender id rather than an argument, so a client can only set its
        // own target.
        var sender = Multiplayer.GetRemoteSenderId();
        ServerSetGpsTarget(
            sender,
            hasTarget ? new Vector3(x, y, z) : null,
            label);
    }

    public void Request(Vector2 at)
    {
        if (Session.IsAuthority)
        {
            ServerPlace(LocalPeer, at);
        }
        else
        {
            // Peer 1 is the server, which runs SubmitPing.
            RpcId(1, MethodName.SubmitPing, at);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPing(Vector2 at)
    {
        if (Session.IsAuthority)
        {
            ServerPlace(Multiplayer.GetRemoteSenderId(), at);
        }
    }

    private void ServerPlace(long peer, Vector2 at)
    {
        if (!at.IsFinite())
        {
            return;
        }
        var radius = (WorldRuntime.Current?.Preset.WorldRadius ?? 20000f) * 1.25f;
        // The ping position is a point in the X/Z plane, checked against the same radius limit as
        // GPS targets.
        if (at.LengthSquared() > radius * radius)
        {
            return;
        }
        var now = Now;
        // With a 0.5 s gap, a ping 0.3 s after the last accepted one is dropped. A dropped ping
        // does not refresh the timestamp.
        if (_lastFrom.TryGetValue(peer, out var last) && now - last < MinGapSeconds)
        {
            return;
        }
        _lastFrom[peer] = now;

        // The name comes from the host's player list when the peer is found there; otherwise the
        // local display name is used.
        var owner = Session.Host is not null
            && Session.Host.TryGetPlayer(peer, out var session)
            ? session.DisplayName
            : Session.LocalDisplayName();

        // Everyone: the server either fans it out or, on a teamed match, shows
        // it to the sender's teammates only.
        Apply(peer, owner, at, Hears(Session.Teams, peer, LocalPeer));
        if (Session.Host is null)
        {
            return;
        }
        // Skips the local peer, which was already handled by Apply above, and ids of 0 or less.
        foreach (var player in Session.Host.Players)
        {
            if (player.PeerId > 0
                && player.PeerId != LocalPeer
                && Hears(Session.Teams, peer, player.PeerId))
            {
                RpcId(player.PeerId, MethodName.ReceivePing, peer, owner, at);
            }
        }
    }

    /// <summary>Whether a listener shows a ping: the whole match on a
    /// free-for-all, teammates only on a teamed one.</summary>
    internal static bool Hears(TeamField? teams, long pinger, long listener)
        => teams is null || teams.SharesWith(pinger, listener);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceivePing(long peer, string owner, Vector2 at)
    {
        // Only pings relayed by the server are shown; other peers calling this are ignored.
        if (Multiplayer.GetRemoteSenderId() == 1)
        {
            Apply(peer, owner, at);
        }
    }

    private void Apply(long peer, string owner, Vector2 at, bool shown = true)
    {
        if (!shown)
        {
            return;
        }

        // One ping per peer: the previous one and its beacon are discarded.
        if (_pings.Remove(peer, out var old))
        {
            old.Beacon?.QueueFree();
        }

        var ping = new Ping
        {
            Peer = peer,
            Owner = owner,
            At = at,
            Born = Now,
        };
        _pings[peer] = ping;

        // Without a local client, the ping is still stored and expires normally, but gets no
        // beacon, HUD line or sound.
        var client = Session.LocalClient;
        if (client is null)
        {
            return;
        }

        var beacon = new PingBeacon
        {
            Ping = ping,
            Colour = MapView.ColourFor(peer),
        };
        ping.Beacon = beacon;
        AddChild(beacon);

        var mine = peer == LocalPeer;
        // Uses the distance from the player's body in the X/Z plane when there is one; otherwise
        // it falls back to the rounded coordinates.
        var distance = client.Body is { } rover
            ? DistanceText.Format(
                new Vector2(rover.GlobalPosition.X, rover.GlobalPosition.Z).DistanceTo(at))
                + " away"
            : $"at {at.X:0} , {at.Y:0}";
        var line = mine
            ? $"You pinged a spot {distance}."
            : $"{owner} pinged a spot {distance}.";
        SessionHud.Instance?.AppendAction(line, MapView.ColourFor(peer).Lerp(Colors.White, 0.35f));
        Sfx.PlayFlat(SfxCue.UiClick, -4f);
    }

    public override void _Process(double delta)
    {
        // Skips the scan on frames with no pings.
        if (_pings.Count == 0)
        {
            return;
        }
        _expired.Clear();
        foreach (var (peer, ping) in _pings)
        {
            if (ping.Age >= LifeSeconds)
            {
                _expired.Add(peer);
            }
        }
        foreach (var peer in _expired)
        {
            if (_pings.Remove(peer, out var gone))
            {
                gone.Beacon?.QueueFree();
            }
        }
    }
}
