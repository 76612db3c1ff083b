/*
 * Gets and caches an access token for a dedicated server by signing in with a client id and secret
 * read from environment variables. A token is reused until it comes within RefreshMarginSeconds of
 * its expiry. Concurrent callers share a single in-flight fetch, and a failed fetch is reported to
 * the caller instead of being retried.
 */
namespace Zalteno.Core.Net;

using System;
using Environment = System.Environment;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;

// The credentials a dedicated server answers as.
public static class OfficialServer
{
    public static string ClientId { get; } =
        Environment.GetEnvironmentVariable("ZALTENO_AUTH_CLIENT_ID")?.Trim() ?? string.Empty;

    /// <summary>
    /// Unlike ClientId, the secret is read from the environment again on each access.
    /// </summary>
    private static string Secret =>
        Environment.GetEnvironmentVariable("ZALTENO_AUTH_CLIENT_SECRET")?.Trim() ?? string.Empty;

    private const long RefreshMarginSeconds = 30;

    /// <summary>
    /// True only in server mode with both values non-empty; otherwise no fetch is ever attempted.
    /// </summary>
    public static bool Configured =>
        LaunchOptions.Mode == AppMode.Server && ClientId.Length > 0 && Secret.Length > 0;

    private static string _token = string.Empty;
    private static long _expires;
    private static Task<(string Token, string Reason)> _fetching;

    public static Task<(string Token, string Reason)> AccessTokenAsync()
    {
        if (!Configured)
        {
            return Task.FromResult(("", "This server has no official credentials."));
        }

        if (_token.Length > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < _expires - RefreshMarginSeconds)
        {
            return Task.FromResult((_token, ""));
        }

        // While a fetch is running, every caller awaits the same task.
        return _fetching ??= FetchAsync();
    }

    private static async Task<(string Token, string Reason)> FetchAsync()
    {
        try
        {
            var (token, expires, error) = await AuthClient.ClientCredentialsAsync(ClientId, Secret, System.Threading.CancellationToken.None);
            if (token.Length == 0)
            {
                GD.PrintErr($"[official] could not sign in as {ClientId}: {error}");
                return ("", error);
            }

            // The sign-in message is logged only when no token was held before, not on each
            // renewal.
            if (_token.Length == 0)
            {
                GD.Print($"[official] signed in as {ClientId}");
            }

            _token = token;
            _expires = expires;
            return (token, "");
        }
        finally
        {
            // Clearing the shared task lets the next call start a fresh fetch, including after a
            // failure.
            _fetching = null;
        }
    }
}
