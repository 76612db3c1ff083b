using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Net;

// The account side of the master: official survivors, join tickets, their saved
// state and the stats rows official servers report. Like the list, every
// outcome is a value; the address is the one Data/Endpoints.json names.
public static partial class MasterServer
{
    /// <summary>The master's API root from the endpoints file; empty keeps the master off.</summary>
    private static string Api => NetProtocol.MasterServerUrl;

    private const string NoMaster = "This build has no server list configured.";

    // Listing rows the list sent -> the servers the menu shows. A null list is none.
    private static List<ListedServer> FromRows(List<Row>? rows)
    {
        var servers = new List<ListedServer>();
        foreach (Row row in rows ?? new List<Row>())
        {
            // A row without an id cannot be resolved to an address, so it is not offered.
            if (string.IsNullOrEmpty(row.Id)) continue;
            servers.Add(new ListedServer(row.Id, row.Name ?? string.Empty, row.ServerId ?? string.Empty,
                row.Country ?? string.Empty, row.CurrentPlayers, row.MaxPlayers, row.ProtocolVersion, row.Passworded));
        }
        return servers;
    }

    // The account (its id) and how many survivors it keeps.
    public static async Task<(string AccountId, int Characters, string Error)> GetAccountAsync(string bearer)
    {
        var (_, body, error) = await SendAsync(HttpMethod.Get, "/account", bearer, null);
        if (error.Length > 0) return (string.Empty, 0, error);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            int count = root.TryGetProperty("characters", out JsonElement characters)
                ? characters.ValueKind == JsonValueKind.Array ? characters.GetArrayLength()
                : characters.TryGetInt32(out int n) ? n : 0
                : 0;
            return (Text(root, "id"), count, string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return (string.Empty, 0, Unreachable(new JsonException()));
        }
    }

    // The account's survivors, or null and why not.
    public static async Task<(List<AccountCharacter>? Characters, string Error)> ListAccountCharactersAsync(string bearer)
    {
        var (_, body, error) = await SendAsync(HttpMethod.Get, "/account/characters", bearer, null);
        if (error.Length > 0) return (null, error);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            JsonElement list = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("characters", out JsonElement inner)
                ? inner : root;
            var characters = new List<AccountCharacter>();
            foreach (JsonElement entry in list.EnumerateArray())
            {
                string id = Text(entry, "id");
                if (id.Length > 0) characters.Add(ReadAccountCharacter(entry, id, Text(entry, "name")));
            }
            return (characters, string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return (null, Unreachable(new JsonException()));
        }
    }

    // A new survivor on the account: its id, or why not and whether the master itself refused.
    public static async Task<(string Id, string Error, bool RefusesSide)> CreateAccountCharacterAsync(
        string bearer, string name, int body, string lookWire)
    {
        var (status, answer, error) = await SendAsync(HttpMethod.Post, "/account/characters", bearer,
            new { name, body, look = new { wire = lookWire } });
        if (error.Length > 0) return (string.Empty, error, status is >= 400 and < 500);
        string id = Field(answer, "id");
        return id.Length > 0 ? (id, string.Empty, false) : (string.Empty, Unreachable(new JsonException()), false);
    }

    // Deletes a survivor; Gone when the master had no such survivor any more.
    public static async Task<(bool Ok, string Error, bool Gone)> DeleteAccountCharacterAsync(string bearer, string characterId)
    {
        var (status, _, error) = await SendAsync(HttpMethod.Delete,
            "/account/characters/" + Uri.EscapeDataString(characterId), bearer, null);
        return (error.Length == 0, error, status == (int)HttpStatusCode.NotFound);
    }

    // A survivor's saved state as JSON text (empty when nothing is saved yet).
    public static async Task<(string State, string Error, int Status)> GetAccountCharacterStateAsync(string bearer, string characterId)
    {
        var (status, body, error) = await SendAsync(HttpMethod.Get,
            "/account/characters/" + Uri.EscapeDataString(characterId) + "/state", bearer, null);
        return error.Length > 0 ? (string.Empty, error, status) : (ReadState(body), string.Empty, status);
    }

    // A one-use ticket for joining `server` as this survivor.
    public static async Task<(string Ticket, string Error, int Status)> RequestJoinTicketAsync(string bearer, string server, string characterId)
    {
        var (status, body, error) = await SendAsync(HttpMethod.Post, "/account/join-tickets", bearer,
            new { server, characterId });
        if (error.Length > 0) return (string.Empty, error, status);
        string ticket = Field(body, "ticket");
        return ticket.Length > 0 ? (ticket, string.Empty, status) : (string.Empty, Unreachable(new JsonException()), status);
    }

    // The server side of a ticket: who it is for, asked with the server's own token.
    public static async Task<(RedeemedTicket? Redeemed, string Error)> RedeemJoinTicketAsync(string ticket, int port, string token)
    {
        var (_, body, error) = await SendAsync(HttpMethod.Post, "/servers/join-tickets/redeem", token,
            new { ticket, port });
        if (error.Length > 0) return (null, error);
        RedeemedTicket? redeemed = ParseRedeemed(body);
        return redeemed != null ? (redeemed, string.Empty) : (null, "The server list sent an unreadable ticket.");
    }

    // Saves a survivor's state over `version`; Conflict when another server saved it since.
    public static async Task<(int Version, string Error, bool Conflict)> SaveOfficialStateAsync(
        string token, string characterId, int version, string state)
    {
        // The state is already JSON text; it goes into the body as it is.
        var (status, body, error) = await SendRawAsync(HttpMethod.Put,
            "/servers/characters/" + Uri.EscapeDataString(characterId) + "/state", token,
            $"{{\"version\":{version},\"state\":{state}}}");
        if (status == (int)HttpStatusCode.Conflict) return (version, error, true);
        if (error.Length > 0) return (version, error, false);
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("version", out JsonElement saved) && saved.TryGetInt32(out int next)
                ? (next, string.Empty, false)
                : (version + 1, string.Empty, false);
        }
        catch (JsonException)
        {
            return (version + 1, string.Empty, false);
        }
    }

    // One player's stats row. Only an official server reports; anywhere else this is done at once.
    public static Task<string> ReportStatsAsync(string sessionName, string inviteCode, string playerId,
        string playerName, string characterId, string characterName, CharacterStats stats, bool serverCounted)
        => ReportStatsAsync(sessionName, inviteCode,
            new[] { new PlayerStatsReport(playerId, playerName, characterId, characterName, stats, serverCounted) });

    // Several players' stats rows in one request, sent only by an official server.
    public static async Task<string> ReportStatsAsync(string sessionName, string inviteCode, IEnumerable<PlayerStatsReport> reports)
    {
        if (!OfficialServer.Configured) return string.Empty;
        string payload = StatsPayload(sessionName, inviteCode, reports);
        if (payload.Length == 0) return string.Empty;
        var (token, tokenError) = await OfficialServer.AccessTokenAsync();
        if (token.Length == 0) return tokenError;
        var (_, _, error) = await SendRawAsync(HttpMethod.Post, "/servers/stats", token, payload);
        return error;
    }

    // The stats request body: one row per report that has an account to keep it under, each
    // saying who counted it. Empty when there is nothing to report.
    public static string StatsPayload(string sessionName, string inviteCode, IEnumerable<PlayerStatsReport> reports)
    {
        var rows = new Godot.Collections.Array();
        foreach (PlayerStatsReport report in reports)
        {
            if (string.IsNullOrEmpty(report.PlayerId)) continue;
            rows.Add(new Godot.Collections.Dictionary
            {
                ["playerId"] = report.PlayerId,
                ["playerName"] = report.PlayerName,
                ["characterId"] = report.CharacterId,
                ["characterName"] = report.CharacterName,
                ["counted"] = report.ServerCounted ? "server" : "client",
                ["stats"] = report.Stats.ToDictionary(),
            });
        }
        if (rows.Count == 0) return string.Empty;
        return Godot.Json.Stringify(new Godot.Collections.Dictionary
        {
            ["server"] = sessionName,
            ["inviteCode"] = inviteCode,
            ["reports"] = rows,
        });
    }

    // A redeemed ticket: the account and the survivor it carries, with any saved state. Null
    // when either is missing or the answer is not JSON.
    public static RedeemedTicket? ParseRedeemed(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            string accountId = Text(root, "accountId");
            if (accountId.Length == 0 || !root.TryGetProperty("character", out JsonElement character)
                || character.ValueKind != JsonValueKind.Object || Text(character, "id").Length == 0)
                return null;
            AccountCharacter read = ReadAccountCharacter(character, Text(character, "id"), Text(character, "name"));
            int stateVersion = character.TryGetProperty("stateVersion", out JsonElement v) && v.TryGetInt32(out int sv) ? sv : 0;
            string state = root.TryGetProperty("state", out JsonElement s) && s.ValueKind == JsonValueKind.Object
                ? s.GetRawText() : string.Empty;
            return new RedeemedTicket(accountId, Text(root, "name"), read.Id, read.Name, read.Body, read.LookWire,
                state, stateVersion);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // One survivor as the master serves it. An unknown body, a missing look or time read as
    // the defaults.
    public static AccountCharacter ReadAccountCharacter(JsonElement entry, string id, string name)
    {
        int body = entry.TryGetProperty("body", out JsonElement b) && b.TryGetInt32(out int n)
                   && Enum.IsDefined(typeof(App.BodyType), n) ? n : 0;
        string look = entry.TryGetProperty("look", out JsonElement l) && l.ValueKind == JsonValueKind.Object
            ? Text(l, "wire") : string.Empty;
        long created = DateTimeOffset.TryParse(Text(entry, "createdAt"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset at) ? at.ToUnixTimeSeconds() : 0;
        return new AccountCharacter(id, name, body, look, created);
    }

    // The "state" of a state answer as JSON text; empty when null, missing or unreadable.
    public static string ReadState(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("state", out JsonElement state)
                   && state.ValueKind == JsonValueKind.Object
                ? state.GetRawText()
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    // In a development build, the master's reason and the call it refused, for whoever is
    // testing; a release build shows players the plain error only.
    public static string DevDetail(HttpResponseMessage response, JsonElement body)
    {
        if (!Godot.OS.IsDebugBuild()) return string.Empty;
        string detail = body.ValueKind == JsonValueKind.Object ? Text(body, "detail") : string.Empty;
        HttpRequestMessage? request = response.RequestMessage;
        string call = request?.RequestUri != null
            ? $"{request.Method} {request.RequestUri.AbsolutePath} -> {(int)response.StatusCode}"
            : $"HTTP {(int)response.StatusCode}";
        return detail.Length > 0 ? $"{detail} ({call})" : $"({call})";
    }

    private static Task<(int Status, string Body, string Error)> SendAsync(HttpMethod method, string path,
        string bearer, object? json)
        => SendRawAsync(method, path, bearer, json == null ? null : JsonSerializer.Serialize(json));

    // One authorised call to the master: the status, the body, and an empty error on success.
    private static async Task<(int Status, string Body, string Error)> SendRawAsync(HttpMethod method, string path,
        string bearer, string? json)
    {
        if (Api.Length == 0) return (0, string.Empty, NoMaster);
        try
        {
            using HttpRequestMessage request = new(method, Api + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return ((int)response.StatusCode, body, string.Empty);

            string error = Describe(response, body);
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);
                string detail = DevDetail(response, document.RootElement);
                if (detail.Length > 0) error += " " + detail;
            }
            catch (JsonException)
            {
                // Not JSON: Describe has said all there is.
            }
            return ((int)response.StatusCode, body, error);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return (0, string.Empty, Unreachable(exception));
        }
    }

    private static string Field(string json, string name)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object ? Text(document.RootElement, name) : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
}
