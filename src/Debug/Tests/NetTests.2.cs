using System.Diagnostics;
using System.Threading;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Tests raw loopback connectivity and basic connection-establishment semantics.
/// </summary>
public static class NetTests
{
    // A port of our own, away from the defaults the game uses, so a test can run while a
    // dedicated server still has its own port bound.
    private const int LoopbackPort = 47015;
    /// <summary>
    /// Four seconds is generous for loopback; a failure at this deadline points to a socket
    /// problem, not to slowness.
    /// </summary>
    private const int ConnectTimeoutMs = 4000;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a host and a client connect over loopback", LoopbackConnects);
        suite.Test("the host releases its port when it stops", PortIsReleased);
        suite.Test("protocol constants are self-consistent", ProtocolConstantsAgree);
        suite.Test("names from the wire are clipped and never blank", NamesAreSanitised);
        suite.Test("strings from the wire are flattened and clipped", StringsAreSanitised);
        suite.Test("a join password proof checks out only with the right password and nonce", PasswordProof);
        suite.Test("invite codes normalise, and a host's code is stable", InviteCodes);
        suite.Test("a LAN beacon survives the round trip", BeaconRoundTrip);
    }

    private static void PasswordProof()
    {
        // The proof is tied to this nonce; the third check below shows the same proof is refused
        // under any other nonce.
        var nonce = JoinPassword.NewNonce();
        var proof = JoinPassword.Proof("hunter2", nonce);

        SelfTest.Assert.True(JoinPassword.Verify("hunter2", nonce, proof), "the right password is refused");
        SelfTest.Assert.False(JoinPassword.Verify("hunter3", nonce, proof), "a wrong password is accepted");
        SelfTest.Assert.False(JoinPassword.Verify("hunter2", JoinPassword.NewNonce(), proof), "a proof replays against a new nonce");
        // An empty proof must be refused outright and never match.
        SelfTest.Assert.False(JoinPassword.Verify("hunter2", nonce, string.Empty), "an empty proof is accepted");
        // This only rules out the password appearing verbatim in the proof.
        SelfTest.Assert.False(proof.Contains("hunter2"), "the proof carries the password");
        SelfTest.Assert.True(nonce != JoinPassword.NewNonce(), "nonces repeat");
    }

    private static void InviteCodes()
    {
        // The code is what a friend reads out, so it must not depend on how it is written:
        // short, odd-cased, or split across lines.
        SelfTest.Assert.Equal("K7M-2QP", MasterServer.NormaliseInviteCode(" k7m 2qp "), "loose code not normalised");
        SelfTest.Assert.Equal("K7M-2QP", MasterServer.NormaliseInviteCode("K7M-2QP"), "canonical code changed");
        // A code one character short normalises to an empty string, which callers read as invalid.
        SelfTest.Assert.Equal(string.Empty, MasterServer.NormaliseInviteCode("K7M-2Q"), "short code accepted");

        // A host does not store its code: a friend derives the same one from where they reach
        // it, so a rebooted host keeps its code without registering anything.
        var code = MasterServer.InviteCodeFor("archipelago", 1234, "archipelago", 27015);
        // The same seed, port and names must always give the same code.
        SelfTest.Assert.Equal(code, MasterServer.InviteCodeFor("archipelago", 1234, "archipelago", 27015), "code not stable");
        SelfTest.Assert.Equal(code, MasterServer.NormaliseInviteCode(code), "generated code is not in canonical form");
        // A seed one apart must change the code, or hosts that differ only by seed would collide.
        SelfTest.Assert.True(code != MasterServer.InviteCodeFor("archipelago", 1235, "archipelago", 27015),
            "seed does not change the code");
    }

    private static void BeaconRoundTrip()
    {
        LanServer server;

        // The name holds the field separator on purpose; decoding must still return it whole.
        SelfTest.Assert.True(LanBeacon.TryDecode(LanBeacon.Encode(27016, 3, 8, true, "K7M-2QP", "Odd | name"),
            "192.168.1.5", 1.0, out server), "own beacon rejected");
        SelfTest.Assert.Equal(27016, server.Port, "port");
        SelfTest.Assert.Equal("Odd | name", server.Name, "name with a pipe");
        SelfTest.Assert.Equal("K7M-2QP", server.InviteCode, "code");
        SelfTest.Assert.True(server.Passworded && server.Compatible, "flags");

        // A packet from another game must not be parsed.
        SelfTest.Assert.False(LanBeacon.TryDecode("ZALTENO_LAN2|x"u8.ToArray(), "1.2.3.4", 0, out server), "junk accepted");
    }

    /// <summary>A host and a client connect over loopback within the timeout.</summary>
    private static void LoopbackConnects()
    {
        using var host = new ENetMultiplayerPeer();
        using var client = new ENetMultiplayerPeer();

        // Seven is the peer cap for this host; one client is all the test needs.
        SelfTest.Assert.Equal(Error.Ok, host.CreateServer(LoopbackPort, 7), $"cannot open a host socket on port {LoopbackPort}");
        SelfTest.Assert.Equal(Error.Ok, client.CreateClient("127.0.0.1", LoopbackPort), $"cannot open a client socket to 127.0.0.1:{LoopbackPort}");

        // Godot's multiplayer notices connections only when somebody polls it, so this test cannot
        // block: it pumps both peers by hand, against a deadline.
        bool hostSawPeer = false;
        // The loop polls until both sides agree or the deadline passes; the asserts after it
        // report which side fell short.
        Stopwatch watch = Stopwatch.StartNew();

        while (watch.ElapsedMilliseconds < ConnectTimeoutMs)
        {
            host.Poll();
            client.Poll();

            // host.Host is null until the server socket is created, so it is checked before
            // GetPeers.
            if (host.Host != null && host.Host.GetPeers().Count > 0)
            {
                hostSawPeer = true;
            }

            if (client.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected && hostSawPeer)
            {
                break;
            }

            // A 5 ms sleep keeps the loop from spinning a core while it waits for packets.
            Thread.Sleep(5);
        }

        SelfTest.Assert.Equal(MultiplayerPeer.ConnectionStatus.Connected, client.GetConnectionStatus(),
            $"the client did not connect within {ConnectTimeoutMs} ms");
        SelfTest.Assert.True(hostSawPeer, "the host never saw the client's peer");

        // The client is closed first so the host does not hold a live peer when it shuts down.
        client.Close();
        host.Close();
    }

    /// <summary>After the host closes, a fresh host can bind the same port.</summary>
    private static void PortIsReleased()
    {
        var first = new ENetMultiplayerPeer();

        SelfTest.Assert.Equal(Error.Ok, first.CreateServer(LoopbackPort, 4), "cannot open the first host socket");

        // Close and Dispose are called explicitly, not by using, so the port is freed before the
        // second bind.
        first.Close();
        first.Dispose();

        using var second = new ENetMultiplayerPeer();

        SelfTest.Assert.Equal(Error.Ok, second.CreateServer(LoopbackPort, 4), "the port was still held after the first host closed");
        second.Close();
    }

    /// <summary>The protocol constants hold together.</summary>
    private static void ProtocolConstantsAgree()
    {
        SelfTest.Assert.True(ProtocolVersion.Current > 0, "the protocol version is not positive");
        SelfTest.Assert.True(NetworkLimits.DefaultMaxPlayers >= 1, "the default player cap is below one");
        SelfTest.Assert.True(NetworkLimits.DefaultMaxPlayers <= NetworkLimits.HardMaxPlayers,
            $"the default cap {NetworkLimits.DefaultMaxPlayers} exceeds the hard cap {NetworkLimits.HardMaxPlayers}");
        // Godot always gives the server peer id 1, so the authority must match it.
        SelfTest.Assert.True(NetworkLimits.AuthorityPeerId == 1, "the authority's peer id is not Godot's own 1");

        // The proxies trail the authority's feed by design; if this arithmetic broke, a remote
        // body would run dry between packets and judder.
        SelfTest.Assert.True(NetworkLimits.RemoteInterpolationDelayMilliseconds >= 2 * NetworkLimits.SnapshotIntervalMilliseconds,
            "the interpolation delay is under two send intervals, so a proxy will run dry");
        SelfTest.Assert.True(NetworkLimits.MaxNameLength > 0, "a length cap is not positive");
    }

    /// <summary>
    /// A name from the wire is clipped and never blank, whatever it contains.
    /// </summary>
    private static void NamesAreSanitised()
    {
        // Blank or whitespace-only names fall back to "Survivor", so no player is left nameless.
        SelfTest.Assert.Equal("Survivor", CharacterProfile.SanitiseName(string.Empty), "an empty name");
        SelfTest.Assert.Equal("Survivor", CharacterProfile.SanitiseName("   "), "a whitespace-only name");
        SelfTest.Assert.Equal("Kim", CharacterProfile.SanitiseName("  Kim  "), "a padded name");
        // A newline becomes a single space, keeping the name on one line.
        SelfTest.Assert.Equal("a b", CharacterProfile.SanitiseName("a\nb"), "a name with a newline in it");

        var tooLong = CharacterProfile.SanitiseName(new string('x', 4096));
        // 24 is the clip length for names, checked here against a 4096-character input.
        SelfTest.Assert.Equal(24, tooLong.Length, "an over-long name was not clipped");
    }

    /// <summary>Freeform wire text is single-line and clipped.</summary>
    private static void StringsAreSanitised()
    {
        SelfTest.Assert.Equal(string.Empty, GameSession.Sanitise(string.Empty, 10), "an empty string");
        SelfTest.Assert.Equal("hi there", GameSession.Sanitise(" hi\nthere ", 240), "a multi-line chat line");
        // The limit argument sets the clip, here 240 characters.
        SelfTest.Assert.Equal(240, GameSession.Sanitise(new string('y', 9000), 240).Length, "an over-long chat line was not clipped");
        // The length counts characters, not encoded bytes, so four accented letters fit a limit of
        // four.
        SelfTest.Assert.Equal(4, GameSession.Sanitise("\u00e5\u00e4\u00f6\u00e9", 4).Length, "an accented string was clipped wrongly");
    }
}
