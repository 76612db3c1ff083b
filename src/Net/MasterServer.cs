using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zalteno.Core.Net;

// The server list and its invite codes. Everything here reduces to one http
// request, and every outcome of it is a value rather than an exception — the
// menu wants to report "the list is down" the same way it reports a refused
// port, and neither of those is a condition worth unwinding the stack for.
//
// Nothing in this class listens. Game traffic still goes to the host address;
// the list is only asked who is out there.
public static partial class MasterServer
{
    // One process-wide client. HttpClient is meant to be reused, and a short
    // timeout keeps a dead list from being an interface that hangs for minutes.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    // A-Z and 2-9, minus the letters and digits that are easy to misread aloud.
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private sealed class Row
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ServerId { get; set; }
        public string? Country { get; set; }
        public int CurrentPlayers { get; set; }
        public int MaxPlayers { get; set; }
        public int ProtocolVersion { get; set; }
        public bool Passworded { get; set; }
    }

    private sealed class Resolved
    {
        public string? Address { get; set; }
        public string? Name { get; set; }
    }

    // The public list. The second member is empty when the list answered, and
    // otherwise says why the menu has nothing to show.
    public static async Task<(List<ListedServer> Servers, string Error)> FetchAsync()
    {
        if (Api.Length == 0) return (new List<ListedServer>(), NoMaster);
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(Api + "/servers");
            // The body is read before the status check because Describe needs it for the refusal
            // message.
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (new List<ListedServer>(), Describe(response, body));

            // A body of "null" deserialises to null; FromRows receives it as is.
            List<Row>? rows = JsonSerializer.Deserialize<List<Row>>(body, Json);
            return (FromRows(rows), string.Empty);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (new List<ListedServer>(), Unreachable(exception));
        }
    }

    // Listed server id -> ServerAddress, or why there is none.
    public static Task<(ServerAddress? Address, string Error)> ResolveAsync(string id) =>
        ResolveUrlAsync(Api + "/servers/" + Uri.EscapeDataString(id) + "/address");

    // six-character invite code -> ServerAddress.
    public static Task<(ServerAddress? Address, string Error)> ResolveInviteAsync(string code)
    {
        string normal = NormaliseInviteCode(code);
        if (normal.Length == 0)
            return Task.FromResult<(ServerAddress?, string)>((null, "Invite codes are six characters, like K7M-2QP."));

        return ResolveUrlAsync(Api + "/invite/" + normal);
    }

    private static async Task<(ServerAddress? Address, string Error)> ResolveUrlAsync(string url)
    {
        if (Api.Length == 0) return (null, NoMaster);
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(url);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A 404 is singled out because it means the server is gone, which the player
                // should hear plainly rather than as a status code.
                return (null, response.StatusCode == HttpStatusCode.NotFound
                    ? "That server is no longer listed."
                    : Describe(response, body));
            }

            Resolved? resolved = JsonSerializer.Deserialize<Resolved>(body, Json);
            // A missing address and one that does not split are the same failure to the menu.
            if (resolved?.Address == null || !TrySplitAddress(resolved.Address, out string host, out int port))
                return (null, "The server list answered without a usable address.");

            return (new ServerAddress(host, port, resolved.Name ?? string.Empty), string.Empty);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, Unreachable(exception));
        }
    }

    // Tell the list about this server. Failure is not an error the host needs to
    // stop over — the game is reachable by address whether or not the list knows
    // about it, so callers log the reason and carry on.
    public static async Task<(string Error, string ServerXp, string ListingId)> HeartbeatAsync(
        string name, int port, string inviteCode, int currentPlayers, int maxPlayers, bool passworded,
        bool maintenance, string features, string accessToken, int downFor)
    {
        string json = JsonSerializer.Serialize(new
        {
            name,
            port,
            inviteCode,
            currentPlayers,
            maxPlayers,
            protocolVersion = NetProtocol.Version,
            passworded,
            maintenance,
            features,
            downFor,
        });
        if (Api.Length == 0) return (NoMaster, string.Empty, string.Empty);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, Api + "/servers");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // An official server's beat carries its access token; anyone else's goes tokenless.
            if (accessToken.Length > 0)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using HttpResponseMessage response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (Describe(response, body), string.Empty, string.Empty);

            // The list answers with the id it keeps this server under and the features it
            // shows for it (the XP rate among them).
            return (string.Empty, Field(body, "features"), Field(body, "id"));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return (Unreachable(exception), string.Empty, string.Empty);
        }
    }

    // Best effort and never throws: the host is usually quitting, and the list
    // also ages a server out on its own. No await either — the call site is a
    // shutdown path and has nothing to wait for.
    public static void Unregister(int port)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Delete, Api + "/servers/" + port);
            Task<HttpResponseMessage> sent = Http.SendAsync(request);
            // Waits at most two seconds. If the request finishes late it is left running and its
            // response is never disposed here.
            if (sent.Wait(TimeSpan.FromSeconds(2)))
                sent.Result.Dispose();
        }
        catch (Exception)
        {
            // The list will expire the row; no host thread is worth blocking on it.
        }
    }

    // Dashes, spaces, lower case and a missing dash all mean the same code.
    // Returns empty when what is left is not six characters, so callers refuse
    // a half-typed code instead of asking the list about it.
    public static string NormaliseInviteCode(string? input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        // Only ASCII letters and digits survive; the alphabet itself is not checked here, so a
        // typed 0, 1, I, L or O reaches the list as is.
        StringBuilder bare = new(6);
        foreach (char character in input)
            if (char.IsAsciiLetterOrDigit(character))
                bare.Append(char.ToUpperInvariant(character));

        // Counting happens after stripping, so "k7m 2qp" and "K7M2QP" both pass, while seven typed
        // characters are refused rather than truncated.
        if (bare.Length != 6)
            return string.Empty;

        return bare.ToString(0, 3) + "-" + bare.ToString(3, 3);
    }

    // The same world on the same port always has the same code, so reopening
    // the lobby hands out the invite that was already circulating rather than a
    // new one that nobody has typed yet. Six characters from the code alphabet.
    public static string InviteCodeFor(string worldId, int seed, string presetId, int port)
    {
        // 64-bit FNV-1a.
        ulong hash = 14695981039346656037ul;
        // The separators keep fields from running together, so "ab"+"1" and "a"+"b1" hash apart.
        // Changing this string, the order or the separators changes every code already handed out.
        foreach (char c in $"{worldId}|{seed}|{presetId}|{port}")
            hash = (hash ^ c) * 1099511628211ul;

        var builder = new StringBuilder(7);
        for (int i = 0; i < 6; i++)
        {
            // The dash goes in before the fourth character, giving the same XXX-XXX shape
            // NormaliseInviteCode produces, so a generated code survives normalisation unchanged.
            if (i == 3) builder.Append('-');
            // Each pass takes the low base-31 digit of the hash, so only the low part of the 64
            // bits picks the code; 31^6 is about 887 million distinct codes.
            builder.Append(CodeAlphabet[(int)(hash % (ulong)CodeAlphabet.Length)]);
            hash /= (ulong)CodeAlphabet.Length;
        }
        return builder.ToString();
    }

    // ip:port -> (host, port).
    public static bool TrySplitAddress(string address, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        // The last colon is taken, so an IPv6 host such as "[::1]:7777" splits at the port; the
        // brackets are trimmed below.
        int colon = address.LastIndexOf(':');
        // A colon at position 0 means no host at all. Port 0 and anything above 65535 are refused
        // as unusable.
        if (colon <= 0 || !int.TryParse(address.AsSpan(colon + 1), out port) || port is <= 0 or > 65535)
            return false;

        host = address[..colon].Trim('[', ']');
        return host.Length > 0;
    }

    private static string Describe(HttpResponseMessage response, string body)
    {
        // The list sends {"error": "..."} for every refusal; say that rather than
        // a bare status code.
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // The root kind is checked first, because TryGetProperty throws on a non-object such
            // as an array or string.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement error))
            {
                // GetString throws if "error" is not a string; that exception is not caught here.
                return "The server list refused: " + error.GetString();
            }
        }
        catch (JsonException)
        {
            // Not JSON is expected when a reverse proxy is what answered.
        }
        return $"The server list answered HTTP {(int)response.StatusCode}.";
    }

    private static string Unreachable(Exception exception) => exception switch
    {
        TaskCanceledException => "The server list did not answer in time.",
        JsonException => "The server list sent something unreadable.",
        _ => "The server list is unreachable.",
    };
}
