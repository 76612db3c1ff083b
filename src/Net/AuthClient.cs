using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using HttpClient = System.Net.Http.HttpClient;

namespace Zalteno.Core.Net;

/// <summary>Signs players in against Keycloak as a standard OIDC client. There are two ways in:
///
/// - Browser (RFC 8252): the system browser opens the login page. Keycloak redirects back
///   to a port the game listens on briefly, with an authorization code and a PKCE proof.
///   The game trades the code for tokens and never sees the password.
/// - Device flow (RFC 8628): for when a browser is not at hand. The game shows a code and
///   a page to enter it on, then polls while the person finishes on any device.
///
/// The access expiry is taken from the seconds the token answer says it is valid.</summary>
public static class AuthClient
{
    /// <summary>How long the game waits for the player in the browser before it stops
    /// waiting and says so.</summary>
    public static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(15);

    public const string ClientId = "zalteno-game";
    public const string Scope = "openid offline_access";

    /// <summary>
    /// One shared client serves every request, so the 10-second timeout applies to all of them.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    public static string Issuer => Endpoints.AuthIssuer;

    /// <summary>
    /// Endpoint("token") gives "{Issuer}/protocol/openid-connect/token".
    /// </summary>
    private static string Endpoint(string path) => $"{Issuer}/protocol/openid-connect/{path}";

    /// <summary>Where to change one's own sign-in details: Keycloak's account console.</summary>
    public static string AccountPageUrl => $"{Issuer}/account";

    /// <summary>Sign in in the system browser (RFC 8252). `openBrowser` is the caller's;
    /// the Keycloak URL is handed to it whole.</summary>
    public static async Task<(AuthTokens? Tokens, string Error)> SignInWithBrowserAsync(
        Action<string> openBrowser, CancellationToken cancel)
    {
        string verifier = Pkce.NewVerifier();
        // The state is the first 32 characters of a fresh verifier, which is 192 random bits at 6
        // bits per base64url character. The check further down uses it to reject an answer that
        // belongs to another attempt.
        string state = Pkce.NewVerifier()[..32];
        LoopbackReceiver receiver;
        try
        {
            // The listener starts before the browser opens, so the redirect URI exists and has a
            // port by the time Keycloak sends the browser back.
            receiver = LoopbackReceiver.Start();
        }
        catch (SocketException)
        {
            return (null, "Could not open a local port for the browser to return to. Use a code instead.");
        }

        using (receiver)
        {
            string redirect = receiver.RedirectUri;
            string url = Endpoint("auth") +
                         $"?client_id={ClientId}&response_type=code" +
                         $"&scope={Uri.EscapeDataString(Scope)}" +
                         $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
                         $"&code_challenge={Pkce.Challenge(verifier)}&code_challenge_method=S256&state={state}";
            openBrowser(url);

            // This clock covers only the player waiting in the browser; the token exchange
            // below uses the caller's own cancellation.
            using CancellationTokenSource timeout =
                CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(BrowserTimeout);
            Dictionary<string, string> answer;
            try
            {
                answer = await receiver.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Both the caller and the timer cancel the linked token, so the caller's own token
                // decides which one fired. A caller cancel returns an empty message and the timer
                // returns a timeout message.
                return (null, cancel.IsCancellationRequested ? "" : "Sign-in timed out. Try again.");
            }

            if (answer.TryGetValue("error", out string? refused))
            {
                // access_denied is the OAuth answer when the player cancels on the login page. Any
                // other code is shown as it came.
                return (null, refused == "access_denied"
                    ? "Sign-in was cancelled."
                    : $"Sign-in failed: {refused}.");
            }
            if (!answer.TryGetValue("state", out string? returned) || returned != state)
            {
                return (null, "Sign-in failed: the browser answered for a different attempt.");
            }
            if (!answer.TryGetValue("code", out string? code) || code.Length == 0)
            {
                return (null, "Sign-in failed: the browser came back without a code.");
            }

            // The token endpoint gets the same redirect URI the auth request carried, plus the
            // verifier whose challenge went out with it. Both must match that request.
            return await TokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = ClientId,
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier,
            }, cancel);
        }
    }

    /// <summary>Start a device-flow sign-in (RFC 8628): the code to show and where to poll.</summary>
    public static async Task<(DeviceSignIn? Device, string Error)> StartDeviceAsync(CancellationToken cancel)
    {
        // The device flow also carries PKCE. The verifier travels in DeviceSignIn so each poll can
        // prove it.
        string verifier = Pkce.NewVerifier();
        try
        {
            using FormUrlEncodedContent form = new(new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["scope"] = Scope,
                ["code_challenge"] = Pkce.Challenge(verifier),
                ["code_challenge_method"] = "S256",
            });
            using HttpResponseMessage response = await Http.PostAsync(Endpoint("auth/device"), form, cancel);
            string body = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
            {
                return (null, Describe(body, response.StatusCode));
            }
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            string userCode = Str(root, "user_code");
            string deviceCode = Str(root, "device_code");
            if (userCode.Length == 0 || deviceCode.Length == 0)
            {
                return (null, "The sign-in server sent no code.");
            }
            // When interval is missing or not an int, it falls back to 5 seconds. A missing
            // expires_in falls back to 600.
            int interval = root.TryGetProperty("interval", out JsonElement intervalValue) &&
                           intervalValue.TryGetInt32(out int i) ? i : 5;
            int expiresIn = root.TryGetProperty("expires_in", out JsonElement expiresValue) &&
                            expiresValue.TryGetInt32(out int e) ? e : 600;
            return (new DeviceSignIn(
                userCode,
                Str(root, "verification_uri"),
                Str(root, "verification_uri_complete"),
                deviceCode,
                verifier,
                Math.Max(1, interval),
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn),
                "");
        }
        catch (Exception exception) when (IsNetwork(exception) && !cancel.IsCancellationRequested)
        {
            return (null, Unreachable(exception));
        }
    }

    /// <summary>Poll the device-flow token endpoint until the player finishes, refuses, or
    /// the code's own lifetime is up (RFC 8628 §3.5). The answers that are expected along
    /// the way (authorization_pending, slow_down) are not treated as errors.</summary>
    public static async Task<(AuthTokens? Tokens, string Error)> PollDeviceAsync(
        DeviceSignIn device, CancellationToken cancel)
    {
        int interval = device.IntervalSeconds;
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < device.ExpiresUnix)
        {
            // The wait comes before each poll, because the player cannot have finished the moment
            // the code is shown. A cancel here throws out of the method.
            await Task.Delay(TimeSpan.FromSeconds(interval), cancel);
            var (tokens, error, code) = await TokenCoreAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = ClientId,
                ["device_code"] = device.DeviceCode,
                ["code_verifier"] = device.Verifier,
            }, cancel);
            switch (code)
            {
                // An empty code means tokens arrived, or a failure whose JSON body had no error
                // field. Either way the tokens and message go back as they are.
                case "":
                    return (tokens, error);
                case "slow_down":
                    // RFC 8628: five seconds more on the interval, and keep going.
                    interval += 5;
                    break;
                case "access_denied":
                    return (null, "Sign-in was refused in the browser.");
                case "expired_token":
                    return (null, "The code expired. Get a new one.");
                case "authorization_pending":
                // "network" is TokenCoreAsync's own code for a failed request. A brief outage
                // keeps polling instead of ending the sign-in.
                case "network":
                    break;
                default:
                    return (null, error);
            }
        }
        return (null, "The code expired. Get a new one.");
    }

    /// <summary>Refresh the access token. `terminal` is true only when the refresh token
    /// itself was rejected (invalid_grant), which is the one answer that means "sign in
    /// again" rather than "try later".</summary>
    public static async Task<(AuthTokens? Tokens, string Error, bool Terminal)> RefreshAsync(
        string refreshToken, CancellationToken cancel)
    {
        var (tokens, error, code) = await TokenCoreAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["refresh_token"] = refreshToken,
        }, cancel);
        // Network failures ("network") and unreadable answers ("invalid_response") are not
        // terminal, so the caller may retry them later.
        return (tokens, error, code == "invalid_grant");
    }

    public static async Task<(string Token, long Expires, string Error)> ClientCredentialsAsync(
        string clientId, string secret, CancellationToken cancel)
    {
        try
        {
            using FormUrlEncodedContent form = new(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId,
                ["client_secret"] = secret,
            });
            using HttpResponseMessage response = await Http.PostAsync(Endpoint("token"), form, cancel);
            string body = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
            {
                return (string.Empty, 0, Describe(body, response.StatusCode));
            }

            // Only the access token and its expiry are used here, so no previous refresh token is
            // passed.
            AuthTokens? tokens = ParseTokens(body, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return tokens is null
                ? (string.Empty, 0, "The sign-in server sent an unreadable answer.")
                : (tokens.AccessToken, tokens.AccessExpiresUnix, string.Empty);
        }
        catch (Exception exception) when (IsNetwork(exception) && !cancel.IsCancellationRequested)
        {
            return (string.Empty, 0, Unreachable(exception));
        }
    }

    /// <summary>End the session at Keycloak. Best effort: network failures are ignored.</summary>
    public static async Task SignOutAsync(string refreshToken)
    {
        try
        {
            using FormUrlEncodedContent form = new(new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["refresh_token"] = refreshToken,
            });
            using HttpResponseMessage _ = await Http.PostAsync(Endpoint("logout"), form);
        }
        catch (Exception exception) when (IsNetwork(exception))
        {
        }
    }

    private static async Task<(AuthTokens? Tokens, string Error)> TokenAsync(
        Dictionary<string, string> form, CancellationToken cancel)
    {
        var (tokens, error, _) = await TokenCoreAsync(form, cancel);
        return (tokens, error);
    }

    private static async Task<(AuthTokens? Tokens, string Error, string Code)> TokenCoreAsync(
        Dictionary<string, string> fields, CancellationToken cancel)
    {
        try
        {
            using FormUrlEncodedContent form = new(fields);
            using HttpResponseMessage response = await Http.PostAsync(Endpoint("token"), form, cancel);
            string body = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
            {
                // ErrorCode gives "http" when the body is not JSON, and "" when it is JSON without
                // an error field.
                return (null, Describe(body, response.StatusCode), ErrorCode(body));
            }
            // Only a refresh request has a refresh_token field. Passing it on lets an answer
            // without a new refresh token keep the old one. For other grants this is empty.
            AuthTokens? tokens = ParseTokens(body, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                fields.GetValueOrDefault("refresh_token", string.Empty));
            return tokens is null
                ? (null, "The sign-in server sent an unreadable answer.", "invalid_response")
                : (tokens, "", "");
        }
        catch (Exception exception) when (IsNetwork(exception) && !cancel.IsCancellationRequested)
        {
            return (null, Unreachable(exception), "network");
        }
    }

    /// <summary>Read a token answer. The access expiry is `nowUnix` plus the answer's
    /// `expires_in` (60 seconds when missing); a missing refresh token keeps the previous one.</summary>
    public static AuthTokens? ParseTokens(string body, long nowUnix, string previousRefresh = "")
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            string access = Str(root, "access_token");
            if (access.Length == 0)
            {
                return null;
            }
            string refresh = Str(root, "refresh_token");
            if (refresh.Length == 0)
            {
                refresh = previousRefresh;
            }
            // expires_in falls back to 60 seconds when it is missing or not an int, so an answer
            // at 1000 without it expires at 1060.
            int expiresIn = root.TryGetProperty("expires_in", out JsonElement value) &&
                            value.TryGetInt32(out int seconds) ? seconds : 60;
            // The name and subject come from the access token's claims and are empty when a claim
            // is absent.
            Dictionary<string, string> claims = Jwt.Claims(access);
            return new AuthTokens(
                access,
                nowUnix + expiresIn,
                refresh,
                claims.GetValueOrDefault("preferred_username", string.Empty),
                claims.GetValueOrDefault("sub", string.Empty));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ErrorCode(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            return Str(document.RootElement, "error");
        }
        catch (JsonException)
        {
            return "http";
        }
    }

    private static string Describe(string body, HttpStatusCode status)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            string description = Str(document.RootElement, "error_description");
            string error = Str(document.RootElement, "error");
            if (description.Length > 0 || error.Length > 0)
            {
                return $"The sign-in server refused: {(description.Length > 0 ? description : error)}.";
            }
        }
        catch (JsonException)
        {
        }
        return $"The sign-in server answered HTTP {(int)status}.";
    }

    private static string Str(JsonElement root, string name)
    {
        // Empty stands for missing, null, non-string or non-object alike, and callers test only
        // Length.
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty(name, out JsonElement value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// JsonException is in this list, so a body that is not JSON ends up in the same catch as a
    /// dropped connection.
    /// </summary>
    private static bool IsNetwork(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException or JsonException or SocketException;

    /// <summary>
    /// The caller was not cancelled when this is reached, so a TaskCanceledException here comes
    /// from the 10-second HttpClient timeout.
    /// </summary>
    private static string Unreachable(Exception exception) =>
        exception is TaskCanceledException
            ? "The sign-in server did not answer in time."
            : "The sign-in server is unreachable.";
}

/// <summary>PKCE, RFC 7636, S256.</summary>
public static class Pkce
{
    /// <summary>A high-entropy verifier: 32 CSPRNG bytes, base64url without padding
    /// (43 characters, inside RFC 7636's 43–128).</summary>
    public static string NewVerifier() => Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The challenge is the SHA-256 of the verifier's ASCII bytes, base64url-encoded. A 32-byte
    /// hash also comes out at 43 characters.
    /// </summary>
    public static string Challenge(string verifier) =>
        Base64Url(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// For 32 bytes, standard base64 is 44 characters ending in one '='. Trimming that padding
    /// leaves the 43 characters PKCE expects.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>One browser-based sign-in's local listener: the loopback port Keycloak sends
/// the browser back to (RFC 8252). It is .NET's TcpListener on loopback and is closed
/// once the answer arrives or the player stops waiting.</summary>
public sealed class LoopbackReceiver : IDisposable
{
    /// <summary>The path Keycloak sends the browser back to, on top of the port.</summary>
    public const string CallbackPath = "/callback";

    /// <summary>One friendly page for the tab the browser comes back to.</summary>
    private const string DonePage =
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>Zalteno</title></head>" +
        "<body style=\"background:#15171a;color:#d8d2c4;font-family:sans-serif;text-align:center;padding-top:20vh\">" +
        "<h1 style=\"font-weight:300;letter-spacing:.3em\">ZALTENO</h1>" +
        "<p>Signed in. You can close this tab and return to the game.</p></body></html>";

    private readonly TcpListener _listener;

    private LoopbackReceiver(TcpListener listener)
    {
        _listener = listener;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string RedirectUri => $"http://127.0.0.1:{Port}{CallbackPath}";

    /// <summary>Listen on a port the OS picks (port 0), never a fixed one.</summary>
    public static LoopbackReceiver Start()
    {
        // Port 0 lets the OS choose a free port, which Port then reads back from the bound
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new LoopbackReceiver(listener);
    }

    /// <summary>Wait for Keycloak's redirect and answer it. The dict is the callback's
    /// query string — `code` and `state` on success, `error` (+ `error_description`) on a
    /// cancel or refusal; the browser gets one friendly page either way.</summary>
    public async Task<Dictionary<string, string>> WaitAsync(CancellationToken cancel)
    {
        // Connections are taken one at a time, and each is closed by its using once answered,
        // whether it was the callback or not.
        while (true)
        {
            using TcpClient client = await _listener.AcceptTcpClientAsync(cancel);
            using NetworkStream stream = client.GetStream();
            // Only the request line is read. Headers and any body are left unread and dropped with
            // the connection.
            string requestLine = await ReadLineAsync(stream, cancel);
            Dictionary<string, string>? answer = ParseCallback(requestLine);
            if (answer is null)
            {
                // The browser asks for other things too (favicon...) — refuse them and
                // keep waiting for the real one.
                const string NotFound = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                byte[] notFound = Encoding.ASCII.GetBytes(NotFound);
                await stream.WriteAsync(notFound, cancel);
                continue;
            }

            byte[] body = Encoding.UTF8.GetBytes(DonePage);
            string head = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                          $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] preamble = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(preamble, cancel);
            await stream.WriteAsync(body, cancel);
            return answer;
        }
    }

    /// <summary>Parse "GET /callback?code=...&state=... HTTP/1.1" → the query dict, or
    /// null for anything that is not a GET of the callback path.</summary>
    public static Dictionary<string, string>? ParseCallback(string requestLine)
    {
        string[] words = requestLine.Split(' ');
        if (words.Length < 2 || words[0] != "GET")
        {
            return null;
        }
        string target = words[1];
        int query = target.IndexOf('?');
        string path = query < 0 ? target : target[..query];
        if (path != CallbackPath)
        {
            return null;
        }
        Dictionary<string, string> values = new();
        if (query >= 0)
        {
            // RemoveEmptyEntries skips empty pairs, as in "a=1&&b=2".
            string[] pairs = target[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                int equals = pair.IndexOf('=');
                // '+' becomes a space before unescaping, as in form encoding, while "%2B" still
                // decodes to a literal plus. A repeated name keeps its last value.
                string name = Uri.UnescapeDataString((equals < 0 ? pair : pair[..equals]).Replace('+', ' '));
                string value = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
                values[name] = value;
            }
        }
        return values;
    }

    private static async Task<string> ReadLineAsync(NetworkStream stream, CancellationToken cancel)
    {
        StringBuilder line = new();
        byte[] one = new byte[1];
        // The line is capped at 8192 characters, and anything past that is left unread.
        while (line.Length < 8192)
        {
            int read = await stream.ReadAsync(one, cancel);
            if (read == 0 || one[0] == '\n')
            {
                break;
            }
            if (one[0] != '\r')
            {
                // Each byte becomes one char, so this relies on the request line being ASCII.
                // Percent-encoding keeps query values ASCII.
                line.Append((char)one[0]);
            }
        }
        return line.ToString();
    }

    /// <summary>
    /// Stopping the listener frees the port. Dispose runs when the sign-in returns, by success,
    /// error, timeout or cancel.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
