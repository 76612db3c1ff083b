using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.App;

/// <summary>
/// The options this process was launched with, read once from the command line at boot and
/// read everywhere after.
///
/// Each option is written `-name`, `--name`, `-name=value` or `-name value`; both the engine's
/// arguments and the user arguments after `--` are read, and when an option is given twice the
/// last one wins. Options nobody here knows (the checks' and probes' own flags) are left to the
/// code that reads them.
/// </summary>
public static class LaunchOptions
{
    private static bool _parsed;
    private static string _preset = string.Empty;

    /// <summary>Server runs the authority with no player; every other launch is a client.</summary>
    public static AppMode Mode { get; private set; } = AppMode.Client;

    /// <summary>No display: `--headless`, or a display server that draws nothing.</summary>
    public static bool Headless { get; private set; }

    /// <summary>`-connect=ADDRESS[:PORT]`: join that server straight away.</summary>
    public static string ConnectAddress { get; private set; } = string.Empty;

    /// <summary>`-continue`: host the most recently played world again.</summary>
    public static bool ContinueOnly { get; private set; }

    /// <summary>`-host` / `-solo`: skip the menus and host right away.</summary>
    public static bool AutoStart { get; private set; }

    /// <summary>`-screen=NAME`: the menu screen to open on.</summary>
    public static string Screen { get; private set; } = string.Empty;

    /// <summary>`-name=NAME`: the survivor's name for this launch.</summary>
    public static string PlayerName { get; private set; } = string.Empty;

    /// <summary>`-world=ID`: the world to start.</summary>
    public static string World { get; private set; } = string.Empty;

    /// <summary>True when `-world`, `-preset` or `-seed` asked for a particular world.</summary>
    public static bool WorldSpecified { get; private set; }

    /// <summary>
    /// `-preset=ID`: the world preset, else the one "New World" builds. A dev-only preset falls
    /// back to that default on a release build.
    /// </summary>
    public static string Preset => WorldPreset.OfferedOrDefault(_preset.Length > 0 ? _preset : WorldPreset.NewWorldId);

    /// <summary>`-seed=N`: the world seed; 0 when none was given.</summary>
    public static int Seed { get; private set; }

    /// <summary>`-difficulty=easy|survival`.</summary>
    public static Difficulty Difficulty { get; private set; } = Difficulty.Easy;

    /// <summary>`-features=pvp|teams=2|…`: the session's feature string.</summary>
    public static string Features { get; private set; } = string.Empty;

    /// <summary>`-port=N` (or `-host=N`): the port to serve or join on.</summary>
    public static int Port { get; private set; } = NetProtocol.DefaultPort;

    /// <summary>`-maxplayers=N`.</summary>
    public static int MaxPlayers { get; private set; } = NetProtocol.DefaultMaxPlayers;

    /// <summary>`-session=NAME`: the name the session is listed under; empty for the default.</summary>
    public static string SessionName { get; private set; } = string.Empty;

    /// <summary>`-public` / `-private`; null when neither was given.</summary>
    public static bool? Public { get; private set; }

    /// <summary>`-password=TEXT`, else the ZALTENO_PASSWORD environment variable.</summary>
    public static string Password { get; private set; } = string.Empty;

    /// <summary>`-silent`: mute the game.</summary>
    public static bool Silent { get; private set; }

    /// <summary>`-vsync` / `-novsync`; null leaves the setting in charge.</summary>
    public static bool? Vsync { get; private set; }

    /// <summary>`-time=HOURS`: a forced time of day; negative when none was given.</summary>
    public static float TimeOfDay { get; private set; } = -1f;

    /// <summary>`-weather=TYPE`: a forced weather; empty when none was given.</summary>
    public static string Weather { get; private set; } = string.Empty;

    /// <summary>`-spawnat=X,Z`: where every player starts, instead of a found spawn.</summary>
    public static (float, float)? SpawnAt { get; private set; }

    /// <summary>`-kit=ID`: the starting kit ("dev" for the development one).</summary>
    public static string Kit { get; private set; } = string.Empty;

    /// <summary>Vitals are saved and restored unless `-novitals` is given.</summary>
    public static bool PersistVitals { get; private set; } = true;

    /// <summary>`-checkupdates`: check for updates without the settings' consent.</summary>
    public static bool CheckUpdates { get; private set; }

    /// <summary>`-catchup=SCALE`: how much of the real time a server was down passes in the world.</summary>
    public static float OfflineCatchupScale { get; private set; } = 1f;

    /// <summary>`-catchupdays=DAYS`: the most in-game days an offline catch-up may pass.</summary>
    public static float OfflineCatchupCapDays { get; private set; } = 2f;

    /// <summary>The name this instance's window is told apart by: the player's or session's name, else the process id.</summary>
    public static string AppName => PlayerName.Length > 0 ? PlayerName
        : SessionName.Length > 0 ? SessionName
        : OS.GetProcessId().ToString(CultureInfo.InvariantCulture);

    /// <summary>Reads the process's command line. Only the first call reads; later ones return at once.</summary>
    public static void Parse()
    {
        if (_parsed)
        {
            return;
        }
        Parse([.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()],
              DisplayServer.GetName() == "headless",
              System.Environment.GetEnvironmentVariable("ZALTENO_PASSWORD"));
    }

    /// <summary>Sets every option from <paramref name="args"/>, starting from the defaults.</summary>
    public static void Parse(IReadOnlyList<string> args, bool headless, string password = null)
    {
        _parsed = true;
        Reset();
        Headless = headless;
        Password = password ?? string.Empty;

        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i];
            if (arg.Length < 2 || arg[0] != '-')
            {
                continue;
            }
            string body = arg.TrimStart('-');
            int cut = body.IndexOf('=');
            string name = (cut >= 0 ? body[..cut] : body).ToLowerInvariant();
            string value = cut >= 0 ? body[(cut + 1)..] : null;

            // An option that takes a value and has no '=' takes the next argument, unless that is
            // itself an option; a negative number is a value.
            string Value()
            {
                if (value != null)
                {
                    return value;
                }
                if (i + 1 < args.Count && (!args[i + 1].StartsWith('-')
                    || double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                {
                    return args[++i];
                }
                return string.Empty;
            }

            switch (name)
            {
                case "server":
                case "dedicated":
                    Mode = AppMode.Server;
                    break;
                case "client":
                    Mode = AppMode.Client;
                    break;
                case "headless":
                    Headless = true;
                    break;
                case "connect":
                case "join":
                    string address = Value();
                    if (MasterServer.TrySplitAddress(address, out string joinHost, out int joinPort))
                    {
                        Port = joinPort;
                        address = joinHost;
                    }
                    ConnectAddress = address;
                    break;
                case "continue":
                    ContinueOnly = true;
                    break;
                case "host":
                case "solo":
                    AutoStart = true;
                    if (value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hostPort))
                    {
                        Port = hostPort;
                    }
                    break;
                case "screen":
                    Screen = Value();
                    break;
                case "name":
                    PlayerName = Value();
                    break;
                case "world":
                    World = Value();
                    WorldSpecified = true;
                    break;
                case "preset":
                    _preset = Value();
                    WorldSpecified = true;
                    break;
                case "seed":
                    Seed = ParseInt(Value(), Seed);
                    WorldSpecified = true;
                    break;
                case "difficulty":
                    if (Enum.TryParse(Value(), ignoreCase: true, out Difficulty difficulty))
                    {
                        Difficulty = difficulty;
                    }
                    break;
                case "features":
                    Features = Value();
                    break;
                case "port":
                    Port = ParseInt(Value(), Port);
                    break;
                case "maxplayers":
                case "max-players":
                    MaxPlayers = ParseInt(Value(), MaxPlayers);
                    break;
                case "session":
                    SessionName = Value();
                    break;
                case "public":
                    Public = true;
                    break;
                case "private":
                    Public = false;
                    break;
                case "password":
                    Password = Value();
                    break;
                case "silent":
                    Silent = true;
                    break;
                case "vsync":
                    Vsync = true;
                    break;
                case "novsync":
                case "no-vsync":
                    Vsync = false;
                    break;
                case "time":
                    TimeOfDay = ParseFloat(Value(), TimeOfDay);
                    break;
                case "weather":
                    Weather = Value();
                    break;
                case "spawnat":
                    string[] xz = Value().Split(',');
                    if (xz.Length == 2
                        && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    {
                        SpawnAt = (x, z);
                    }
                    break;
                case "kit":
                    Kit = Value();
                    break;
                case "novitals":
                case "no-vitals":
                    PersistVitals = false;
                    break;
                case "checkupdates":
                case "check-updates":
                    CheckUpdates = true;
                    break;
                case "catchup":
                    OfflineCatchupScale = ParseFloat(Value(), OfflineCatchupScale);
                    break;
                case "catchupdays":
                case "catchup-days":
                    OfflineCatchupCapDays = ParseFloat(Value(), OfflineCatchupCapDays);
                    break;
            }
        }
    }

    /// <summary>One line for the log: the mode and the options that differ from the defaults.</summary>
    public static string Describe()
    {
        var parts = new List<string> { Mode == AppMode.Server ? "server" : "client" };
        if (Headless) parts.Add("headless");
        if (ConnectAddress.Length > 0) parts.Add($"connect {ConnectAddress}:{Port}");
        else if (ContinueOnly) parts.Add("continue");
        else if (AutoStart) parts.Add("autostart");
        if (World.Length > 0) parts.Add($"world '{World}'");
        if (_preset.Length > 0) parts.Add($"preset '{_preset}'");
        if (Seed != 0) parts.Add($"seed {Seed}");
        if (Mode == AppMode.Server || AutoStart) parts.Add($"port {Port}, max {MaxPlayers} players");
        if (PlayerName.Length > 0) parts.Add($"name '{PlayerName}'");
        if (Public is bool listed) parts.Add(listed ? "public" : "private");
        if (Password.Length > 0) parts.Add("password set");
        if (Features.Length > 0) parts.Add($"features '{Features}'");
        if (Silent) parts.Add("silent");
        return string.Join(", ", parts);
    }

    private static void Reset()
    {
        Mode = AppMode.Client;
        Headless = false;
        ConnectAddress = string.Empty;
        ContinueOnly = false;
        AutoStart = false;
        Screen = string.Empty;
        PlayerName = string.Empty;
        World = string.Empty;
        WorldSpecified = false;
        _preset = string.Empty;
        Seed = 0;
        Difficulty = Difficulty.Easy;
        Features = string.Empty;
        Port = NetProtocol.DefaultPort;
        MaxPlayers = NetProtocol.DefaultMaxPlayers;
        SessionName = string.Empty;
        Public = null;
        Silent = false;
        Vsync = null;
        TimeOfDay = -1f;
        Weather = string.Empty;
        SpawnAt = null;
        Kit = string.Empty;
        PersistVitals = true;
        CheckUpdates = false;
        OfflineCatchupScale = 1f;
        OfflineCatchupCapDays = 2f;
    }

    private static int ParseInt(string text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;

    private static float ParseFloat(string text, float fallback)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : fallback;
}
