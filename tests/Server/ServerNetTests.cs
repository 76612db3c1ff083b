using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using Zalteno.Core.Net;

namespace Zalteno.Tests;

public class ServerNetTests
{
    // A LAN beacon is read back as it was written; a beacon of another protocol is dropped.
    [Fact]
    public void LanBeaconIsReadBackAsWritten()
    {
        byte[] packet = LanBeacon.Encode(27015, 3, 8, true, "K7M-2QP", "North | shore", listingId: "abc");

        Assert.True(LanBeacon.TryDecode(packet, "127.0.0.1", 12.5, out LanServer server));
        Assert.Equal(new LanServer("127.0.0.1", 27015, "North | shore", "K7M-2QP", 3, 8, NetProtocol.Version, true, 12.5,
            false, "abc"), server);
        Assert.True(server.Compatible);
        Assert.False(LanBeacon.TryDecode(Encoding.UTF8.GetBytes("ZALTENO_LAN2|1|27015|0|8|0|ABC-DEF|name"), "127.0.0.1", 0, out _));
    }

    // A wrong password, or a proof made for another nonce, is refused.
    [Fact]
    public void AWrongJoinPasswordIsRefused()
    {
        string nonce = JoinPassword.NewNonce();
        string proof = JoinPassword.Proof("hunter2", nonce);

        Assert.True(JoinPassword.Verify("hunter2", nonce, proof));
        Assert.False(JoinPassword.Verify("hunter3", nonce, proof));
        Assert.False(JoinPassword.Verify("hunter2", JoinPassword.NewNonce(), proof));
        Assert.False(JoinPassword.Verify("hunter2", nonce, null));
    }

    // Sign-in tokens: the name and subject come from the access token's claims; junk gives none.
    [Fact]
    public void TokensTakeNameAndSubjectFromTheAccessToken()
    {
        string payload = Pkce.Base64Url(Encoding.UTF8.GetBytes("{\"sub\":\"abc-123\",\"preferred_username\":\"åsa\"}"));
        AuthTokens tokens = AuthClient.ParseTokens(
            $"{{\"access_token\":\"e30.{payload}.sig\",\"expires_in\":300,\"refresh_token\":\"r1\"}}", 1000);

        Assert.Equal("åsa", tokens.Username);
        Assert.Equal("abc-123", tokens.Subject);
        Assert.Equal(1300L, tokens.AccessExpiresUnix);
        Assert.Empty(AuthClient.ParseTokens("{\"access_token\":\"a.!!!.c\"}", 0).Subject);
    }

    // An invite code handed out for a world survives the normalising a typed code goes through.
    [Fact]
    public void InviteCodesNormaliseToTheCodeHandedOut()
    {
        string code = MasterServer.InviteCodeFor("world", 42, "default", 27015);

        Assert.Equal(code, MasterServer.NormaliseInviteCode(code.ToLowerInvariant().Replace("-", " ")));
        Assert.Equal(code, MasterServer.InviteCodeFor("world", 42, "default", 27015));
        Assert.Equal(string.Empty, MasterServer.NormaliseInviteCode("K7M-2Q"));
    }

    // A host port something else holds is passed over for the next free one above it.
    [Fact]
    public void ABusyHostPortMovesToTheNextFreeOne()
    {
        using var taken = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        int port = ((IPEndPoint)taken.Client.LocalEndPoint).Port;

        Assert.False(PortCheck.IsFreeLocally(port));
        Assert.InRange(PortCheck.PickHostPort(port, PortCheck.IsFreeLocally), port + 1, port + PortCheck.FallbackTries);
        Assert.Equal(-1, PortCheck.PickHostPort(27015, _ => false));
    }
}
