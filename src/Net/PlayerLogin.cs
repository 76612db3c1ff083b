using System;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Net;

// The player's official login, if any. It is kept in the user's data folder and never with a save.
public static class PlayerLogin
{
    /// <summary>
    /// EnsureLoaded ignores a file with no format or one above this.
    /// </summary>
    private const int Format = 0;

    private const long RefreshMarginSeconds = 30;

    private static bool _loaded;
    private static string _refresh = string.Empty;
    private static string _access = string.Empty;
    private static string _username = string.Empty;
    private static string _subject = string.Empty;
    private static long _accessExpires;
    private static Task<(string Token, string Reason)> _refreshing;

    // Raised after a login is stored or cleared, so the menus can refresh themselves.
    public static event Action Changed;

    /// <summary>
    /// Being signed in means holding a refresh token. The access token is never written to disk.
    /// </summary>
    public static bool SignedIn
    {
        get
        {
            EnsureLoaded();
            return _refresh.Length > 0;
        }
    }

    public static string Username
    {
        get
        {
            EnsureLoaded();
            return _username;
        }
    }

    public static string Subject
    {
        get
        {
            EnsureLoaded();
            return _subject;
        }
    }

    private static string FilePath => UserPaths.Base + "/login.dat";

    // Store a login that just succeeded.
    public static void Accept(AuthTokens tokens)
    {
        // Marking loaded first keeps a later EnsureLoaded from replacing this login with the
        // file's older contents.
        _loaded = true;
        Store(tokens);
        Save();
        GD.Print($"[login] signed in as {Username}");
        Changed?.Invoke();
    }

    // A valid access token, refreshing it when close to expiry. Concurrent callers share the one refresh instead of racing and revoking each other's tokens.
    public static Task<(string Token, string Reason)> AccessTokenAsync()
    {
        if (!SignedIn)
        {
            return Task.FromResult(("", "Not signed in."));
        }

        // After a restart _access is empty, so the first call always refreshes.
        if (_access.Length > 0 && Now() < _accessExpires - RefreshMarginSeconds)
        {
            return Task.FromResult((_access, ""));
        }

        return _refreshing ??= RefreshAsync();
    }

    // How often a running game re-checks the stored login, so signing out elsewhere reaches every open client within this long.
    private static readonly TimeSpan VerifyInterval = TimeSpan.FromMinutes(15);

    // Whether the server still accepts the stored login, refreshing it if need be.
    public static async Task<bool> VerifySessionAsync()
    {
        // This always asks the server, even when the access token is fresh, and joins any refresh
        // already running.
        return SignedIn && (await (_refreshing ??= RefreshAsync())).Token.Length > 0;
    }

    // Check the login on a timer while a game is open.
    public static void StartPeriodicVerifier()
    {
        // Only one loop runs at a time. Calling again does nothing until StopPeriodicVerifier.
        if (_periodicCts != null)
        {
            return;
        }

        _periodicCts = new CancellationTokenSource();
        _ = PeriodicLoopAsync(_periodicCts.Token);
    }

    public static void StopPeriodicVerifier()
    {
        _periodicCts?.Cancel();
        _periodicCts?.Dispose();
        _periodicCts = null;
    }

    private static CancellationTokenSource _periodicCts;

    private static async Task PeriodicLoopAsync(CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(VerifyInterval, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The delay can finish just as cancellation arrives, and this check keeps the loop
            // from queuing one more check.
            if (cancel.IsCancellationRequested)
            {
                break;
            }

            // Run the check on the main thread.
            Callable.From(() =>
            {
                // This is checked again on the main thread because the player may have signed out
                // during the wait.
                if (SignedIn)
                {
                    _ = VerifySessionAsync();
                }
            }).CallDeferred();
        }
    }

    // Sign out: revoke the stored login here and tell the server.
    public static async Task SignOutAsync()
    {
        EnsureLoaded();
        // The token is copied before Clear empties it. The local login is gone even if the server
        // call then fails.
        var refresh = _refresh;
        Clear();
        if (refresh.Length > 0)
        {
            await AuthClient.SignOutAsync(refresh);
        }
    }

    private static async Task<(string Token, string Reason)> RefreshAsync()
    {
        try
        {
            var used = _refresh;
            var (stored, reason, fatal) = await AuthClient.RefreshAsync(used, System.Threading.CancellationToken.None);
            // A sign-out or a new login during the wait makes this answer stale, so it is dropped
            // and the current login, if any, answers instead.
            if (_refresh != used)
            {
                return SignedIn ? (_access, "") : ("", "Not signed in.");
            }

            if (stored != null)
            {
                Store(stored);
                Save();
                return (_access, "");
            }

            // Only a rejection marked fatal signs the player out. Other failures keep the login
            // for a later retry.
            if (fatal)
            {
                GD.Print("[login] the sign-in server no longer accepts this login; signed out");
                Clear();
                return ("", "Your sign-in has expired. Sign in again.");
            }

            return ("", reason);
        }
        finally
        {
            _refreshing = null;
        }
    }

    private static void Store(AuthTokens tokens)
    {
        _access = tokens.AccessToken;
        _accessExpires = tokens.AccessExpiresUnix;
        _refresh = tokens.RefreshToken;
        // A response without a username or subject keeps the ones already known.
        if (tokens.Username.Length > 0)
        {
            _username = tokens.Username;
        }

        if (tokens.Subject.Length > 0)
        {
            _subject = tokens.Subject;
        }
    }

    private static void Clear()
    {
        // Marking loaded stops a later read from reloading the file.
        _loaded = true;
        var wasSignedIn = _refresh.Length > 0;
        _refresh = _access = _username = _subject = string.Empty;
        _accessExpires = 0;
        if (FileAccess.FileExists(FilePath))
        {
            DirAccess.RemoveAbsolute(FilePath);
        }

        // Changed fires only when a login was actually held.
        if (wasSignedIn)
        {
            Changed?.Invoke();
        }
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // A key for the encrypted file: the device's id, so the login cannot simply be copied between machines. Where there is no id it falls back to the OS name, which only keeps the file from being readable by naive tools.
    private static string Key()
    {
        var id = OS.GetUniqueId();
        return "zalteno-login|" + (string.IsNullOrEmpty(id) ? OS.GetName() : id);
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        var path = FilePath;
        if (!FileAccess.FileExists(path))
        {
            return;
        }


        // A null file means the key does not match, for example on another device, or the file is
        // damaged. The player then stays signed out.
        using var file = FileAccess.OpenEncryptedWithPass(path, FileAccess.ModeFlags.Read, Key());
        if (file == null)
        {
            GD.PrintErr("PlayerLogin: login.dat could not be read here; sign in again.");
            return;
        }

        var data = Json.ParseString(file.GetAsText()).AsGodotDictionary();
        if (data == null || !data.TryGetValue("format", out var format) || format.AsInt32() > Format)
        {
            return;
        }


        // Missing keys read as empty, and an empty refresh token means signed out.
        _refresh = data.TryGetValue("refresh", out var refresh) ? refresh.AsString() : "";
        _username = data.TryGetValue("username", out var username) ? username.AsString() : "";
        _subject = data.TryGetValue("sub", out var subject) ? subject.AsString() : "";
    }

    private static void Save()
    {
        var path = FilePath;
        // If the folder can't be made, the login lasts in memory only until the game closes.
        if (!UserPaths.EnsureFor(path))
        {
            return;
        }


        using var file = FileAccess.OpenEncryptedWithPass(path, FileAccess.ModeFlags.Write, Key());
        if (file == null)
        {
            GD.PrintErr($"PlayerLogin: could not write {path} ({FileAccess.GetOpenError()}); the login lasts until the game closes.");
            return;
        }

        // Only the refresh token, username and subject are written.
        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["refresh"] = _refresh,
            ["username"] = _username,
            ["sub"] = _subject,
        }));
    }
}
