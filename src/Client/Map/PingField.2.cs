using System.Collections.Generic;

using Godot;

using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World;

using static Zalteno.Core.Client.Map.MapView;

namespace Zalteno.Core.Client.Map;

/// <summary>Tactical pings on the map: one live ping per peer, placed through the authority, shared with every client and timed out after a fixed lifetime.</summary>
public sealed partial class PingField : Node {
    private readonly Dictionary<long, Ping> _pings = new();
    private readonly Dictionary<long, double> _lastFrom = new();
    private readonly List<long> _expired = [];

    /// <summary>A live ping, owned by a peer.</summary>
    public sealed class Ping {
        public required long Peer { get; init; }
        public required string Owner { get; init; }
        public required Vector2 At { get; init; }
        public required double Born { get; init; }
        public PingBeacon Beacon { get; set; }
        public float Age => (float) (Now - Born);

        /// <summary>Full brightness, then easing off through the last five seconds.</summary>
        public float Fade => Mathf.Clamp((LifeSeconds - Age) / BeaconSeconds, 0f, 1f);
        public bool Beaconing => Age < BeaconSeconds;
    }

    public const string NodeName = "Pings";
    public const float LifeSeconds = 10f;
    public const float BeaconSeconds = 5f;

    /// <summary>One ping per peer, every half second: they travel reliable, and a held key must not be able to flood the room.</summary>
    private const double MinGapSeconds = 0.5;

    public required GameSession Session { get; init; }

    public static PingField Current { get; private set; }

    /// <summary>The pings that are currently live.</summary>
    public IEnumerable<Ping> Live => _pings.Values;

    private static double Now => Time.GetTicksMsec() / 1000.0;
    /// <summary>
    /// Falls back to 1 when no peer id is set, so offline play counts as the server peer.
    /// </summary>
    private static long LocalPeer => NetworkService.Instance.LocalPeerId is var p && p != 0 ? p : 1;

    public override void _EnterTree() => Current = this;

    public override void _ExitTree() {
        if (Current == this) Current = null;
    }

    /// <summary>Places a ping at a map point. Everyone goes through the authority.</summary>
    public void Request(Vector2 at) {
        if (Session.IsAuthority) ServerPlace(LocalPeer, at);
        else RpcId(MultiplayerPeer.TargetPeerServer, MethodName.SubmitPing, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitPing(Vector2 at) {
        if (Session.IsAuthority) ServerPlace(Multiplayer.GetRemoteSenderId(), at);
    }

    /// <summary>Authority only. Points that are not finite or lie well outside the world are dropped, and so is anything sent too soon after the peer's last ping.</summary>
    private void ServerPlace(long peer, Vector2 at) {
        if (!at.IsFinite()) return;
        // Falls back to a radius of 20000 when no world is loaded; the 1.25 margin gives an edge
        // of 25000 in that case.
        var edge = (WorldRuntime.Current?.Preset.WorldRadius ?? 20000f) * 1.25f;
        if (at.LengthSquared() > edge * edge) return;
        var now = Now;
        // Rate check is per peer; a rejected request does not update the timestamp, so spamming
        // never extends the wait.
        if (_lastFrom.TryGetValue(peer, out var last) && now - last < MinGapSeconds) return;
        _lastFrom[peer] = now;
        var owner = Session.Host is { } host && host.TryGetPlayer(peer, out var who) ? who.DisplayName : Session.LocalDisplayName();
        Apply(peer, owner, at);
        GameSession.RpcJoined(this, MethodName.ReceivePing, peer, owner, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceivePing(long peer, string owner, Vector2 at) {
        // Only pings relayed by the server are applied, so a client cannot place pings directly on
        // other clients.
        if (Multiplayer.GetRemoteSenderId() == MultiplayerPeer.TargetPeerServer) Apply(peer, owner, at);
    }

    private void Apply(long peer, string owner, Vector2 at) {
        // Dropping the old ping and freeing its beacon first keeps one live ping and one beacon
        // per peer; a new ping replaces the old one and restarts its lifetime.
        if (_pings.Remove(peer, out var old)) old.Beacon?.QueueFree();
        var ping = new Ping { Peer = peer, Owner = owner, At = at, Born = Now };
        _pings[peer] = ping;
        var client = Session.LocalClient;
        // Without a local client the ping is still recorded, but no beacon, log line or sound is
        // produced.
        if (client is null) return;
        ping.Beacon = new PingBeacon { Ping = ping, Colour = ColourFor(peer) };
        AddChild(ping.Beacon);
        var mine = peer == LocalPeer;
        // Distance is measured on the ground plane, using the body's X and Z against the map
        // point.
        string distance = client.Body is { } body ? $"{new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z).DistanceTo(at):0} m away" : $"at {at.X:0} , {at.Y:0}";
        string line = mine ? $"You pinged a spot {distance}." : $"{owner} pinged a spot {distance}.";
        SessionHud.Instance?.AppendAction(line, ColourFor(peer).Lerp(Colors.White, 0.35f));
        Sfx.PlayFlat(SfxCue.UiClick, -4f);
    }

    public override void _Process(double delta) {
        if (_pings.Count == 0) return;
        foreach (var (peer, ping) in _pings) {
            if (ping.Age >= LifeSeconds) _expired.Add(peer);
        }
        // Removal happens in a second pass because a dictionary cannot be modified while it is
        // being enumerated.
        foreach (var peer in _expired) {
            if (_pings.Remove(peer, out var ping)) ping.Beacon?.QueueFree();
        }
        _expired.Clear();
    }
}
