using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Debug.Tests;

// The master connection: the PKCE pair, a token response, a JWT's claims, the loopback receiver
// taking the browser's request, a redeemed ticket, and the official survivors built on them.
public static class AuthTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("PKCE S256 matches RFC 7636's worked example", PkceMatchesRfc);
        suite.Test("PKCE verifiers are 43 base64url characters and never repeat", PkceVerifierShape);

        suite.Test("a token response yields the username, id and expiry", ParsesTokenResponse);
        suite.Test("a refresh without a new refresh token keeps the old one", RefreshKeepsOldToken);
        suite.Test("junk instead of a JWT reads as no claims", JunkJwtHasNoClaims);
        suite.Test("the callback request line is parsed, other paths are not", ParsesCallback);
        suite.Test("the loopback listener answers a real browser request and returns its query", LoopbackRoundTrip);

        suite.Test("a redeemed join ticket is read, a broken one is not", ParsesRedeemedTicket);
        suite.Test("a debug build shows why the server list refused a token, and which call", RefusalDetailInDebug);
        suite.Test("official survivors the account no longer has are found, others' and local ones are left", StaleOfficialSurvivors);
        suite.Test("a survivor's kind survives a save and load; an old account link on a local one is dropped", KindRoundTrips);
        suite.Test("the master server's character list is read with body, look and creation time", ReadsAccountCharacter);
        suite.Test("the roster marks official survivors and notes when their account is signed out", RosterLines);

        suite.Test("an official server's joiner gets the account character's body and look, not the client's claim", AccountBodyWins);
        suite.Test("official progress round-trips its bag and skills; nothing saved or no bag reads as the starting kit; a newer format is refused", OfficialProgressRoundTrips);
        suite.Test("a redeem on an official server carries the saved progress and its version", RedeemCarriesState);
        suite.Test("the menus sum up an official survivor's gear and level online from the account's state", OnlineSummary);
        suite.Test("only an official survivor of the account signed in joins an official server; others are offered a pick", OfficialJoinRule);
    }

    // §7.2's pair, from RFC 7636's own: one known-answer test then catches the two failure modes
    // at once, a challenge computed over the wrong bytes and a verifier that isn't base64url.
    private static void PkceMatchesRfc()
    {
        // S256: base64url(SHA-256(verifier)), no padding.
        SelfTest.Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            Pkce.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"), "challenge");
    }

    private static void PkceVerifierShape()
    {
        var seen = new System.Collections.Generic.HashSet<string>();
        for (int i = 0; i < 50; i++)
        {
            string verifier = Pkce.NewVerifier();
            SelfTest.Assert.Equal(43, verifier.Length, "verifier length"); // 32 bytes, unpadded base64
            foreach (char c in verifier)
                SelfTest.Assert.True(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_', $"'{c}' is not base64url");
            // Fifty draws with no repeat is a quick check that verifiers are random and not fixed
            // or seeded the same way.
            SelfTest.Assert.True(seen.Add(verifier), "a verifier repeated");
        }
    }

    // A JWT with this payload. The signature half is never read (§7.6), so its value is immaterial.
    private static string FakeJwt(string payloadJson)
    {
        static string B64(string s) => Pkce.Base64Url(Encoding.UTF8.GetBytes(s));
        return $"e30.{B64(payloadJson)}.sig";
    }

    private static void ParsesTokenResponse()
    {
        // Username and subject come from the preferred_username and sub claims; the non-ASCII name
        // checks the UTF-8 decoding.
        string jwt = FakeJwt("{\"sub\":\"abc-123\",\"preferred_username\":\"åsa\",\"exp\":99}");
        AuthTokens tokens = AuthClient.ParseTokens(
            $"{{\"access_token\":\"{jwt}\",\"expires_in\":300,\"refresh_token\":\"r1\"}}", 1000, "");
        SelfTest.Assert.True(tokens != null, "no tokens");
        SelfTest.Assert.Equal("åsa", tokens.Username, "username");
        SelfTest.Assert.Equal("abc-123", tokens.Subject, "subject");
        // The payload's exp is 99, yet the expiry is 1000 + 300 = 1300, so expiry comes from
        // expires_in and the JWT's exp claim plays no part.
        SelfTest.Assert.Equal(1300L, tokens.AccessExpiresUnix, "expiry"); // now + expires_in
        SelfTest.Assert.Equal("r1", tokens.RefreshToken, "refresh");
    }

    private static void RefreshKeepsOldToken()
    {
        AuthTokens tokens = AuthClient.ParseTokens(
            $"{{\"access_token\":\"{FakeJwt("{}")}\",\"expires_in\":60}}", 0, "old");
        SelfTest.Assert.Equal("old", tokens?.RefreshToken, "refresh");
        // Only an access token yields tokens; an OAuth error object and non-JSON both give null.
        SelfTest.Assert.True(AuthClient.ParseTokens("{\"error\":\"invalid_grant\"}", 0, "") == null, "an error body made tokens");
        SelfTest.Assert.True(AuthClient.ParseTokens("<html>", 0, "") == null, "HTML made tokens");
    }

    private static void JunkJwtHasNoClaims()
    {
        SelfTest.Assert.Equal(0, Jwt.Claims("not-a-jwt").Count, "no dots");
        // The middle segment cannot be base64url-decoded, and this must yield an empty claim set
        // rather than an exception.
        SelfTest.Assert.Equal(0, Jwt.Claims("a.!!!.c").Count, "bad base64");
        // The payload decodes to a JSON array, not an object, so there are no claims to read.
        SelfTest.Assert.Equal(0, Jwt.Claims("a." + Pkce.Base64Url(Encoding.UTF8.GetBytes("[1]")) + ".c").Count, "not an object");
    }

    private static void ParsesCallback()
    {
        // The state's %20 must come back decoded to a space, and the dots and hyphen in the code
        // must pass through untouched.
        Dictionary<string, string> ok = LoopbackReceiver.ParseCallback("GET /callback?state=s%201&code=a.b-c&session_state=x HTTP/1.1");
        SelfTest.Assert.True(ok != null, "callback not recognised");
        SelfTest.Assert.Equal("a.b-c", ok["code"], "code");
        SelfTest.Assert.Equal("s 1", ok["state"], "state");
        SelfTest.Assert.Equal("access_denied", LoopbackReceiver.ParseCallback("GET /callback?error=access_denied HTTP/1.1")?["error"], "error");
        SelfTest.Assert.True(LoopbackReceiver.ParseCallback("GET /favicon.ico HTTP/1.1") == null, "favicon taken as callback");
        // Only GET on /callback is accepted; any other method or path returns null instead of a
        // query.
        SelfTest.Assert.True(LoopbackReceiver.ParseCallback("POST /callback?code=x HTTP/1.1") == null, "POST taken as callback");
        SelfTest.Assert.True(LoopbackReceiver.ParseCallback("") == null, "empty line taken as callback");
    }

    private static void LoopbackRoundTrip()
    {
        // The §7.6 receiver for real: a redirect URI on 127.0.0.1:<ephemeral>, a browser request
        // the listener still answers, and its query returned. A favicon arriving first is
        // answered but not accepted. The test drives the methods from another thread.
        Task.Run(async () =>
        {
            using LoopbackReceiver receiver = LoopbackReceiver.Start();
            // The port is ephemeral, so only the scheme and loopback host are fixed; the test uses
            // receiver.Port for its other URLs.
            SelfTest.Assert.True(receiver.RedirectUri.StartsWith("http://127.0.0.1:", StringComparison.Ordinal), receiver.RedirectUri);

            // Ten seconds bound the test, so a listener that never hands over a query fails the
            // run instead of hanging it.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The wait starts before any request is sent, so the favicon below reaches a listener
            // that is already waiting. It must be answered without completing this task; otherwise
            // the code would come from the wrong request.
            Task<System.Collections.Generic.Dictionary<string, string>> wait = receiver.WaitAsync(cancel.Token);

            using var http = new HttpClient();
            using (HttpResponseMessage icon = await http.GetAsync($"http://127.0.0.1:{receiver.Port}/favicon.ico"))
                SelfTest.Assert.Equal(404, (int)icon.StatusCode, "favicon status");

            using HttpResponseMessage hit = await http.GetAsync(receiver.RedirectUri + "?code=xyz&state=st");
            SelfTest.Assert.Equal(200, (int)hit.StatusCode, "callback status");
            SelfTest.Assert.True((await hit.Content.ReadAsStringAsync()).Contains("Signed in", StringComparison.Ordinal),
                "callback page");

            // This completes only with the callback's query; the favicon answered earlier must not
            // have ended the wait.
            System.Collections.Generic.Dictionary<string, string> query = await wait;
            SelfTest.Assert.Equal("xyz", query["code"], "code");
            SelfTest.Assert.Equal("st", query["state"], "state");
        }).GetAwaiter().GetResult();
    }

    // §7.4. The ticket the master handed back, plus the character the account carried on, so host
    // and client agree without any server-list state.
    private static void ParsesRedeemedTicket()
    {
        RedeemedTicket ok = MasterServer.ParseRedeemed(
            "{\"accountId\":\"a-1\",\"name\":\"kim\"," +
            "\"character\":{\"id\":\"c-9\",\"name\":\"Åsa\",\"body\":1},\"state\":null}");
        SelfTest.Assert.True(ok != null, "not read");
        SelfTest.Assert.Equal("a-1", ok.AccountId, "account");
        SelfTest.Assert.Equal("kim", ok.AccountName, "account name");
        SelfTest.Assert.Equal("c-9", ok.CharacterId, "character");
        SelfTest.Assert.Equal("Åsa", ok.CharacterName, "character name");
        SelfTest.Assert.Equal(1, ok.Body, "body");
        // The character has no look field, so LookWire is the empty string, not null.
        SelfTest.Assert.Equal(string.Empty, ok.LookWire, "no look kept");
        RedeemedTicket looked = MasterServer.ParseRedeemed(
            "{\"accountId\":\"a-1\",\"name\":\"kim\"," +
            "\"character\":{\"id\":\"c-9\",\"name\":\"Åsa\",\"body\":1,\"look\":{\"wire\":\"w1\"}}}");
        SelfTest.Assert.Equal("w1", looked.LookWire, "the account's look");
        // Both an account id and a character are required; either one missing makes the ticket
        // unreadable.
        SelfTest.Assert.True(MasterServer.ParseRedeemed("{\"accountId\":\"a\"}") == null, "no character");
        SelfTest.Assert.True(MasterServer.ParseRedeemed("{\"character\":{\"id\":\"c\"}}") == null, "no account");
        SelfTest.Assert.True(MasterServer.ParseRedeemed("<html>") == null, "HTML");
    }

    // A refused §7.4 call: the access token's aud didn't cover the audience. A player told only
    // "invalid token" told no one how to fix it.
    private static void RefusalDetailInDebug()
    {
        // RequestMessage is set by hand because DevDetail takes the method and path from it;
        // nothing is sent, and the .invalid host cannot resolve.
        using var refusal = new HttpResponseMessage(HttpStatusCode.Unauthorized)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, "https://master.invalid/v1/account/join-tickets"),
        };
        using JsonDocument body = JsonDocument.Parse(
            "{\"error\":\"invalid token\",\"detail\":\"claim aud failed (check_failed)\"}");
        string note = MasterServer.DevDetail(refusal, body.RootElement);
        // The expected note depends on the build. A release build must return an empty note, while
        // a debug build must name both the reason and the call with its status.
        if (!global::Godot.OS.IsDebugBuild())
        { SelfTest.Assert.Equal(string.Empty, note, "a release build shows players only the plain error"); return; } // release: plain errors, the §7.7 contract
        SelfTest.Assert.True(note.Contains("claim aud failed"), "the reason is shown: " + note);
        SelfTest.Assert.True(note.Contains("POST /v1/account/join-tickets -> 401"), "and the call: " + note);
    }

    // An official survivor of this account with this character id.
    private static CharacterProfile Official(string sub, string id) => new()
    { Id = id, Name = "O" + id, Kind = CharacterKind.Official, AccountSubject = sub, AccountCharacterId = id };

    // Only own-account entries the account didn't list are stale; another account's and the
    // local one are left.
    private static void StaleOfficialSurvivors()
    {
        CharacterProfile[] roster =
        {
            Official("sub-1", "aaaa"),
            Official("sub-1", "bbbb"),
            Official("sub-2", "cccc"),
            new CharacterProfile { Id = "local", Name = "Local" },
        };
        // The listed id is upper case while the roster holds "aaaa", so the match has to ignore
        // case for aaaa not to be reported stale.
        var listed = new[] { new Zalteno.Core.Net.AccountCharacter("AAAA", "Kept", 0, "", 0) };

        // Only entries whose AccountSubject is sub-1 are candidates. The other account's survivor
        // and the local one are never returned, whatever the list holds.
        string[] stale = AccountCharacters.StaleOfficial(roster, "sub-1", listed).ToArray();

        SelfTest.Assert.Equal(1, stale.Length, "one stale");
        // The account's b is gone; its a (case-insensitively matching the listed id) and the
        // other account's c and the local one stay.
        SelfTest.Assert.Equal("bbbb", stale[0], "the one the account dropped; ids compare in any case; another account's and the local one stay");
    }

    // The kind lives in the profile's own dictionary next to the account subject and character
    // id; storing never promotes, and an official entry keeps its kind, subject and id together.
    private static void KindRoundTrips()
    {
        var local = new CharacterProfile { Name = "Local" };
        var roundTripped = CharacterProfile.FromDictionary(local.ToDictionary());
        SelfTest.Assert.Equal(CharacterKind.Character, roundTripped.Kind, "local stays local");
        // A local survivor's dictionary must not contain the account_character key at all; an
        // empty value would not be enough.
        SelfTest.Assert.Equal(false, local.ToDictionary().ContainsKey("account_character"), "a local survivor writes no account");

        CharacterProfile official = Official("sub-1", "11111111-2222-3333-4444-555555555555");
        var officialBack = CharacterProfile.FromDictionary(official.ToDictionary());
        SelfTest.Assert.Equal(CharacterKind.Official, officialBack.Kind, "official stays official");
        SelfTest.Assert.Equal("sub-1", officialBack.AccountSubject, "subject");
        SelfTest.Assert.Equal("11111111-2222-3333-4444-555555555555", officialBack.AccountCharacterId, "character");

        // A local survivor's dictionary with an account link added still reads as local, and
        // the link is dropped.
        Godot.Collections.Dictionary half = local.ToDictionary();
        // These two keys are added to a local profile's dictionary. The kind stays local and
        // FromDictionary drops the character link, so an account link alone never promotes a
        // survivor.
        half["account_sub"] = "sub-1";
        half["account_character"] = "11111111-2222-3333-4444-555555555555";
        var incomplete = CharacterProfile.FromDictionary(half);
        SelfTest.Assert.Equal(CharacterKind.Character, incomplete.Kind, "an old link does not make it official");
        SelfTest.Assert.Equal(string.Empty, incomplete.AccountCharacterId, "and is dropped");
    }

    // A character entry as /v1/account/characters serves it (§3.2): absent fields and an unknown
    // body read as the defaults.
    private static void ReadsAccountCharacter()
    {
        using JsonDocument found = JsonDocument.Parse(
            "{\"id\":\"x\",\"name\":\"Sigrid\",\"body\":1,\"look\":{\"wire\":\"w1\"},\"createdAt\":\"2026-12-05T10:00:00.000Z\"}");
        AccountCharacter whole = MasterServer.ReadAccountCharacter(found.RootElement, "x", "Sigrid");
        SelfTest.Assert.Equal(1, whole.Body, "body");
        SelfTest.Assert.Equal("w1", whole.LookWire, "look");
        SelfTest.Assert.Equal(1796464800L, whole.CreatedUnix, "created"); // 2026-12-05T10:00:00Z

        using JsonDocument bare = JsonDocument.Parse("{\"id\":\"y\",\"name\":\"N\",\"body\":7,\"look\":{}}");
        AccountCharacter defaulted = MasterServer.ReadAccountCharacter(bare.RootElement, "y", "N");
        // The unknown body 7 becomes 0, and an empty look object gives an empty wire rather than a
        // failure.
        SelfTest.Assert.Equal(0, defaulted.Body, "an unknown body reads as 0");
        SelfTest.Assert.Equal(string.Empty, defaulted.LookWire, "no wire");
        SelfTest.Assert.Equal(0L, defaulted.CreatedUnix, "no time");
    }

    // One roster line per state: a local survivor, an official one signed in and signed out.
    private static void RosterLines()
    {
        var local = new CharacterProfile { Name = "Astrid" };
        CharacterProfile official = Official("sub-1", "id");

        // A new profile defaults to Male; the three spaces between name and tag are part of the
        // expected line.
        SelfTest.Assert.Equal("Astrid   [Male]", Zalteno.Core.Client.Menus.CharacterScreen.RosterLine(local, false), "local: no badge, no note");
        // The badge is an emoji with the U+FE0F variation selector, then a space, ahead of the
        // name.
        SelfTest.Assert.True(Zalteno.Core.Client.Menus.CharacterScreen.RosterLine(official, true).StartsWith("🛡\uFE0F "), "official: badge");
        SelfTest.Assert.False(Zalteno.Core.Client.Menus.CharacterScreen.RosterLine(official, true).Contains("sign in"), "signed in: no note");
        // A signed-out official survivor keeps its line and gets the sign-in note at the end.
        SelfTest.Assert.True(Zalteno.Core.Client.Menus.CharacterScreen.RosterLine(official, false).EndsWith("(sign in for official servers)"),
            "signed out: playable at home, noted");
    }

    // §4.5's rule: an official server's joiner is summoned with the account's character's body
    // and look, whatever the client claimed, a legacy redeem (no look) keeps the claim, and a
    // body the game doesn't know falls back to the claim.
    private static void AccountBodyWins()
    {
        global::Zalteno.Core.Actor.Body.Appearance claimed = global::Zalteno.Core.Actor.Body.Appearance.Default(global::Zalteno.Core.App.BodyType.Male);
        global::Zalteno.Core.Actor.Body.Appearance looked = global::Zalteno.Core.Actor.Body.Appearance.Default(global::Zalteno.Core.App.BodyType.Female);

        (global::Zalteno.Core.App.BodyType body, global::Zalteno.Core.Actor.Body.Appearance look) = GameHost.AccountBody(
            new RedeemedTicket("a", "kim", "c", "Åsa", 1, looked.ToWire(), "", 0), global::Zalteno.Core.App.BodyType.Male, claimed);

        SelfTest.Assert.Equal(global::Zalteno.Core.App.BodyType.Female, body, "the account's body, not the claimed one");
        SelfTest.Assert.Equal(looked.ToWire(), look.ToWire(), "the account's look");

        global::Zalteno.Core.Actor.Body.Appearance legacy = GameHost.AccountBody(
            new RedeemedTicket("a", "kim", "c", "Åsa", 0, "", "", 0), global::Zalteno.Core.App.BodyType.Male, claimed).Item2;
        SelfTest.Assert.Equal(claimed.ToWire(), legacy.ToWire(), "no look on the account: the claimed one on the same body");

        global::Zalteno.Core.App.BodyType unknown = GameHost.AccountBody(
            new RedeemedTicket("a", "kim", "c", "Åsa", 99, "", "", 0), global::Zalteno.Core.App.BodyType.Female, looked).Item1;
        SelfTest.Assert.Equal(global::Zalteno.Core.App.BodyType.Female, unknown, "an unknown body keeps the claimed one");
    }

    // A game save's progress record (§5.1): the survivor's bag and skill levels ride to the master
    // and come back the same; a survivor with no saved bag carries none, so the server hands out
    // the starting kit; a save from a newer build is refused rather than overwritten.
    private static void OfficialProgressRoundTrips()
    {
        var bag = new Godot.Collections.Dictionary
        {
            ["main"] = new Godot.Collections.Array { new Godot.Collections.Dictionary { ["id"] = "stone", ["count"] = 3 } },
            ["equipment"] = new Godot.Collections.Array(),
            ["cursor"] = new Godot.Collections.Array(),
            ["crafting"] = new Godot.Collections.Array(),
            ["selected"] = 2,
        };
        var skills = new Godot.Collections.Dictionary { ["run"] = new Godot.Collections.Array { 12, 40.5 } };

        string json = OfficialProgress.Compose(bag, skills, null, null, null);
        SelfTest.Assert.True(OfficialProgress.Read(json, out Godot.Collections.Dictionary back, out Godot.Collections.Dictionary skillsBack), "read");
        SelfTest.Assert.True(back != null, "bag kept");
        SelfTest.Assert.Equal(2, (int)back["selected"].AsDouble(), "selected slot");
        SelfTest.Assert.Equal("stone", back["main"].AsGodotArray()[0].AsGodotDictionary()["id"].AsString(), "item");
        SelfTest.Assert.Equal(12, (int)skillsBack["run"].AsGodotArray()[0].AsDouble(), "skill level");

        SelfTest.Assert.True(OfficialProgress.Read(OfficialProgress.Compose(null, skills, null, null, null), out Godot.Collections.Dictionary noBag, out Godot.Collections.Dictionary _), "read without a bag");
        SelfTest.Assert.True(noBag == null, "no bag saved (left while dead): the starting kit");
        // An empty string counts as read: the bag is null and the skills dictionary is empty but
        // not null, so callers can index it.
        SelfTest.Assert.True(OfficialProgress.Read(string.Empty, out Godot.Collections.Dictionary empty, out Godot.Collections.Dictionary noSkills), "nothing saved yet");
        SelfTest.Assert.True(empty == null && noSkills.Count == 0, "a new survivor: starting kit, no skills");
        // A JSON null is treated like the empty string: nothing saved, not a failure.
        SelfTest.Assert.True(OfficialProgress.Read("null", out Godot.Collections.Dictionary _, out Godot.Collections.Dictionary _), "JSON null is nothing saved");
        // A newer format returns false, so the caller keeps the record rather than writing over it
        // with older-format data.
        SelfTest.Assert.False(OfficialProgress.Read("{\"format\":99,\"skills\":{}}", out Godot.Collections.Dictionary _, out Godot.Collections.Dictionary _), "a newer build's save is not taken (nor overwritten)");
        SelfTest.Assert.False(OfficialProgress.Read("[1,2]", out Godot.Collections.Dictionary _, out Godot.Collections.Dictionary _), "not an object");

        // The game's statistics, the account's monolith flags and the saved notes ride the same
        // record: read back intact, this world's monoliths and another world's already carried.
        var stats = new Stats.CharacterStats { Deaths = 3, DistanceTotalMeters = 1234.5, JumpsCount = 77 };
        string world = OfficialProgress.WorldKey("continents", 1337);
        const long Subtask = 8152436061464415727L;
        var progress = new Godot.Collections.Dictionary();
        progress["archipelago:9"] = new Godot.Collections.Array { "5" };
        // WithMonoliths must add this world's ids while keeping the archipelago entry already in
        // the dictionary.
        Godot.Collections.Dictionary carried = OfficialProgress.WithMonoliths(progress, world, new[] { Subtask, 42L });
        string welcome = global::Zalteno.Core.World.Progression.JournalCatalog.RootEcho.Id;
        SelfTest.Assert.True(OfficialProgress.Read(OfficialProgress.Compose(bag, skills, stats.ToDictionary(), carried, new[] { welcome }),
            out Godot.Collections.Dictionary _, out Godot.Collections.Dictionary _, out Stats.CharacterStats fromRecord,
            out Godot.Collections.Dictionary monoliths, out HashSet<string> notes), "read with stats");
        SelfTest.Assert.True(notes.Contains(welcome) && notes.Count == 1, "the notes read kept");
        SelfTest.Assert.Equal(3L, fromRecord.Deaths, "deaths kept");
        SelfTest.Assert.Near(1234.5, fromRecord.DistanceTotalMeters, 0.001, "distance kept");
        SelfTest.Assert.Equal(77L, fromRecord.JumpsCount, "jumps kept");
        HashSet<long> here = OfficialProgress.MonolithsIn(monoliths, world);
        SelfTest.Assert.True(here.Contains(Subtask) && here.Contains(42L) && here.Count == 2, "this world's monoliths, a 64-bit id intact");
        SelfTest.Assert.True(OfficialProgress.MonolithsIn(monoliths, "archipelago:9").Contains(5L), "another world's kept");
        SelfTest.Assert.True(OfficialProgress.MonolithsIn(monoliths, "nowhere:1").Count == 0, "a world never visited: none");

        // A save from before statistics existed carries none, so the game starts them fresh.
        SelfTest.Assert.True(OfficialProgress.Read(json, out Godot.Collections.Dictionary _, out Godot.Collections.Dictionary _,
            out Stats.CharacterStats noStats, out Godot.Collections.Dictionary noMonoliths, out HashSet<string> _), "a save from before stats");
        SelfTest.Assert.True(noStats == null && noMonoliths == null, "no stats yet: the server starts them at zero");
    }

    // The master's saved state on a redeem (§3.4): a redeemed ticket carries the account's
    // progress and the version to save over; one with no state (the character never played an
    // official server) carries no progress and version 0, the first-play seed.
    private static void RedeemCarriesState()
    {
        RedeemedTicket seeded = MasterServer.ParseRedeemed(
            "{\"accountId\":\"a\",\"name\":\"kim\",\"character\":{\"id\":\"c\",\"name\":\"Åsa\",\"body\":1,\"stateVersion\":7}," +
            "\"state\":{\"format\":0,\"skills\":{\"run\":[3,1]}}}");
        SelfTest.Assert.Equal(7, seeded.StateVersion, "the version to save over");
        // A state object, even at format 0, becomes non-empty StateJson that OfficialProgress.Read
        // accepts.
        SelfTest.Assert.True(OfficialProgress.Read(seeded.StateJson, out _, out Godot.Collections.Dictionary skills) && skills.ContainsKey("run"), "the state: " + seeded.StateJson);

        RedeemedTicket fresh = MasterServer.ParseRedeemed(
            "{\"accountId\":\"a\",\"name\":\"kim\",\"character\":{\"id\":\"c\",\"name\":\"Åsa\",\"body\":1,\"stateVersion\":0},\"state\":null}");
        // A JSON null state becomes an empty StateJson, which Read treats as nothing saved.
        SelfTest.Assert.Equal(string.Empty, fresh.StateJson, "nothing saved yet");
        SelfTest.Assert.Equal(0, fresh.StateVersion, "version 0");
    }

    // The summary under an official survivor's name (§3.4): the master's saved answer summed up,
    // empty until a first play, plainly worded when the save is one this build won't read.
    private static void OnlineSummary()
    {
        SelfTest.Assert.True(OfficialProgress.Summary(string.Empty).StartsWith("not played on an official server yet"), "nothing saved");
        // ReadState must also map a null state to the empty string that Summary reads as never
        // played.
        SelfTest.Assert.Equal(string.Empty, MasterServer.ReadState("{\"state\":null,\"version\":0}"), "a null state reads as nothing saved");

        var bag = new Godot.Collections.Dictionary
        {
            ["main"] = new Godot.Collections.Array { new Godot.Collections.Array { "stone", 3 }, 0, new Godot.Collections.Array { "axe", 1, 0.9 } },
            ["equipment"] = new Godot.Collections.Array { new Godot.Collections.Array { "boots", 1, 1.0 }, 0 },
            ["cursor"] = new Godot.Collections.Array { 0 },
            ["crafting"] = new Godot.Collections.Array(),
            ["selected"] = 0,
        };
        var skills = new Godot.Collections.Dictionary
        {
            ["run"] = new Godot.Collections.Array { 10, 0 },
            ["swim"] = new Godot.Collections.Array { 10, 0 },
            ["woodcutting"] = new Godot.Collections.Array { 10, 0 },
            ["mining"] = new Godot.Collections.Array { 10, 0 },
            ["sneaking"] = new Godot.Collections.Array { 10, 0 },
        };
        string saved = "{\"state\":" + OfficialProgress.Compose(bag, skills, null, null, null) + ",\"version\":4}";
        string levelOnly = OfficialProgress.Summary(MasterServer.ReadState(saved));
        // Carried counts stack sizes, not slots: stone 3 plus axe 1 is 4. Each bare 0 is an empty
        // slot counting nothing, and the boots give 1 worn.
        SelfTest.Assert.True(levelOnly.StartsWith("4 items carried, 1 worn"), "gear: " + levelOnly);
        // All five skills sit at 10, so the expected main level is 10. No stats were composed, so
        // nothing follows the level.
        SelfTest.Assert.True(levelOnly.EndsWith("main level 10"), "level, and no stats before any were saved: " + levelOnly);

        // The same save with the game's statistics riding it: two figures joined onto the
        // level-up line, the play time worded the way the game words it (hours, then minutes),
        // kills last.
        var stats = new Stats.CharacterStats { PlayTimeSeconds = 11560, CreaturesKilled = 14 };
        string withStats = OfficialProgress.Summary(MasterServer.ReadState(
            "{\"state\":" + OfficialProgress.Compose(bag, skills, stats.ToDictionary(), null, null) + ",\"version\":5}"));
        // 11560 s is 3 h (10800 s) plus 760 s, which is 12 m 40 s. The leftover seconds are
        // dropped, giving "3h 12m".
        SelfTest.Assert.True(withStats.EndsWith("main level 10 · 3h 12m played · 14 kills"), "play time and kills: " + withStats);
        SelfTest.Assert.Equal("under a minute", OfficialProgress.Played(30), "under a minute");
        SelfTest.Assert.Equal("45m", OfficialProgress.Played(2700), "minutes");
        // An unreadable newer format gives this fixed wording instead of a partial summary.
        SelfTest.Assert.Equal("saved by a newer game version", OfficialProgress.Summary("{\"format\":99}"), "newer format");
    }

    // The v1 rule: only an official survivor of the signed-in account goes to an official
    // server; everyone else is offered a pick this run.
    private static void OfficialJoinRule()
    {
        var local = new CharacterProfile { Id = "local", Name = "Local" };
        CharacterProfile mine = Official("sub-1", "aaaa");
        CharacterProfile other = Official("sub-1", "bbbb");
        CharacterProfile theirs = Official("sub-2", "cccc");
        CharacterProfile subless = Official(string.Empty, "dddd");

        SelfTest.Assert.Equal(OfficialJoin.Go, CharacterStore.OfficialJoinFor(mine, true, "sub-1"), "own official survivor goes");
        SelfTest.Assert.Equal(OfficialJoin.Pick, CharacterStore.OfficialJoinFor(local, true, "sub-1"), "a local survivor is offered a pick");
        SelfTest.Assert.Equal(OfficialJoin.Pick, CharacterStore.OfficialJoinFor(theirs, true, "sub-1"), "another account's survivor is offered a pick");
        // Both subjects are empty here, yet the result is Pick, so an empty subject must never
        // count as a match.
        SelfTest.Assert.Equal(OfficialJoin.Pick, CharacterStore.OfficialJoinFor(subless, true, string.Empty), "an empty subject never matches");
        // Sign-in is checked first: being signed out gives SignIn even for the account's own
        // official survivor.
        SelfTest.Assert.Equal(OfficialJoin.SignIn, CharacterStore.OfficialJoinFor(mine, false, "sub-1"), "signed out: sign in first, even with an official survivor");
        SelfTest.Assert.Equal(OfficialJoin.SignIn, CharacterStore.OfficialJoinFor(local, false, string.Empty), "signed out with a local one: sign in first");

        // The list mixes a local survivor, another account's survivor and one with no subject;
        // only sub-1's two remain, in the order given.
        IReadOnlyList<CharacterProfile> choices = CharacterStore.OfficialChoices(new[] { local, mine, theirs, other, subless }, true, "sub-1");
        SelfTest.Assert.Equal(2, choices.Count, "the pick offers the account's two");
        SelfTest.Assert.Equal("aaaa", choices[0].Id, "oldest first, as kept");
        SelfTest.Assert.Equal("bbbb", choices[1].Id, "then the next");
        // Signed out, nothing is offered, even though the account's own survivor is in the list.
        SelfTest.Assert.Equal(0, CharacterStore.OfficialChoices(new[] { local, mine }, false, "sub-1").Count, "signed out: nothing to pick");
    }
}
