/*
 * Reads and writes the client's preferences in one Godot ConfigFile, which is loaded lazily on
 * first access and kept in memory. Each property maps to a section and key, and its getter passes
 * a default that ConfigFile returns when the key is absent. Many getters or setters clamp values
 * or check them against a list, so a hand-edited file still yields something usable. Setters
 * change only the in-memory file. Save snapshots every value, reloads the file from disk, writes
 * the snapshot back and saves. Apply pushes the current values to the window, theme, viewport,
 * vsync and audio buses, then raises OnSettingsChanged.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.App;

/// <summary>
/// Client preferences, kept in one config file and read from here.
/// </summary>
public static class GameSettings
{
    /// <summary>
    /// Created by the Config getter on first use and shared by every accessor; Save reloads this
    /// same object in place rather than replacing it.
    /// </summary>
    private static ConfigFile? _config;

    /// <summary>
    /// Raised only at the end of Apply, after window, viewport and audio changes have been pushed.
    /// </summary>
    public static event Action? OnSettingsChanged;

    /// <summary>Fullscreen first.</summary>
    public static readonly string[] WindowModes = ["fullscreen", "borderless", "windowed"];

    // ---- storage ---------------------------------------------------------

    private static string Path => UserPaths.Settings;

    /// <summary>
    /// A missing file is silent, since nothing has been saved yet; any other load error is logged.
    /// Either way the ConfigFile is kept, so getters fall back to their defaults for keys it lacks.
    /// </summary>
    private static ConfigFile Config
    {
        get
        {
            if (_config is not null)
            {
                return _config;
            }

            _config = new ConfigFile();
            Error error = _config.Load(Path);
            if (error != Error.Ok && error != Error.FileNotFound)
            {
                GD.PrintErr($"GameSettings: {Path} unreadable ({error}); using defaults.");
            }

            return _config;
        }
    }

    // ---- accessors -------------------------------------------------------

    public static string PlayerName
    {
        // The account name, until given another: a survivor need not name
        // themselves before muster.
        get =>
            Get("player", "name",
                    OS.GetEnvironment("USERNAME") is { Length: > 0 } user
                        ? CharacterProfile.SanitiseName(user) : "Survivor")
                .AsString();
        // Sanitised on write as well; a name already in the file is read back as it is.
        set => Set("player", "name", CharacterProfile.SanitiseName(value));
    }

    public static string SelectedCharacterId
    {
        get => Get("player", "character", string.Empty).AsString();
        set => Set("player", "character", value);
    }

    public static int HostPort
    {
        get => Get("network", "host_port", Net.NetProtocol.DefaultPort).AsInt32();
        set => Set("network", "host_port", value);
    }

    public static int MaxPlayers
    {
        // Clamped on both read and write to 1..HardPlayerCap, so a stored 0 reads as 1 and a value
        // above the cap reads as the cap.
        get => Mathf.Clamp(Get("network", "max_players", Net.NetProtocol.DefaultMaxPlayers).AsInt32(), 1, Net.NetProtocol.HardPlayerCap);
        set => Set("network", "max_players", Mathf.Clamp(value, 1, Net.NetProtocol.HardPlayerCap));
    }

    public static bool HostPublicly
    {
        get => Get("network", "host_publicly", false).AsBool();
        set => Set("network", "host_publicly", value);
    }

    /// Whether the player asked for the port to be opened on their router when a world starts.
    public static bool OpenRouterPort
    {
        get => Get("network", "open_router_port", false).AsBool();
        set => Set("network", "open_router_port", value);
    }

    public static string HostPassword
    {
        get => Get("network", "host_password", string.Empty).AsString();
        set => Set("network", "host_password", value);
    }

    public static bool CheckForUpdates
    {
        get => Get("updates", "check_for_updates", true).AsBool();
        set => Set("updates", "check_for_updates", value);
    }

    /// <summary>The first-run choice has been asked: GOALS.md "asks the player
    /// once, on first run".</summary>
    public static bool UpdateConsentAsked
    {
        get => Get("updates", "consent_asked", false).AsBool();
        set => Set("updates", "consent_asked", value);
    }

    public static string LastUpdateCheckUtc
    {
        get => Get("updates", "last_check_utc", string.Empty).AsString();
        set => Set("updates", "last_check_utc", value);
    }

    /// The newest release this client has heard of, for the one-line version
    /// reminder that needs no network request.
    public static string LatestKnownVersion
    {
        get => Get("updates", "latest_known_version", string.Empty).AsString();
        set => Set("updates", "latest_known_version", value);
    }

    public static string LastWorldPreset
    {
        get => Get("world", "last_preset", string.Empty).AsString();
        set => Set("world", "last_preset", value);
    }

    public static int LastWorldSeed
    {
        get => Get("world", "last_seed", 0).AsInt32();
        set => Set("world", "last_seed", value);
    }

    /// <summary>Last typed join address: a join costs the carried string, not
    /// a retyped hostname every time.</summary>
    public static string LastJoinAddress
    {
        get => Get("network", "last_address", "127.0.0.1").AsString();
        set => Set("network", "last_address", value);
    }

    /// <summary>The server quick-join last dialled. Empty = none yet.</summary>
    public static string QuickJoinTarget
    {
        get => Get("network", "quick_join_target", string.Empty).AsString();
        set => Set("network", "quick_join_target", value);
    }

    /// <summary>Last-joined server's password, paired with the key above:
    /// quick-join replays it through the handshake (a server that
    /// demands none ignores it).</summary>
    public static string QuickJoinPassword
    {
        get => Get("network", "quick_join_password", string.Empty).AsString();
        set => Set("network", "quick_join_password", value);
    }

    /// <summary>MouseSensitivity scales look speed; smoothing 0.0 is raw
    /// input.</summary>
    public static float MouseSensitivity
    {
        get => Get("input", "mouse_sensitivity", 1.0f).AsSingle();
        // Only the setter clamps. A file value outside 0.1–4.0 reads back unchanged until a client
        // Save passes it through this setter; a stored 10, for example, is then written as 4.
        set => Set("input", "mouse_sensitivity", Mathf.Clamp(value, 0.1f, 4.0f));
    }

    public static float MouseSmoothing
    {
        get => Get("input", "mouse_smoothing", 0.0f).AsSingle();
        set => Set("input", "mouse_smoothing", Mathf.Clamp(value, 0.0f, 0.06f));
    }

    public static bool HeliInvertPitch
    {
        get => Get("input", "heli_invert_pitch", false).AsBool();
        set => Set("input", "heli_invert_pitch", value);
    }

    /// <summary>Inverts the mouse's vertical look axis.</summary>
    public static bool MouseInvertY
    {
        get => Get("input", "mouse_invert_y", false).AsBool();
        set => Set("input", "mouse_invert_y", value);
    }

    /// <summary>Gamepad look: multiplies the axis past the dead zone.</summary>
    public static float StickSensitivity
    {
        // Clamped on read as well, so an out-of-range file value such as 5 still reads as 3.
        get => Mathf.Clamp(Get("input", "stick_sensitivity", 1.0f).AsSingle(), 0.25f, 3.0f);
        set => Set("input", "stick_sensitivity", Mathf.Clamp(value, 0.25f, 3.0f));
    }

    public static bool StickInvertY
    {
        get => Get("input", "stick_invert_y", false).AsBool();
        set => Set("input", "stick_invert_y", value);
    }

    public static float StickDeadzone
    {
        get => Mathf.Clamp(Get("input", "stick_deadzone", 0.2f).AsSingle(), 0.05f, 0.5f);
        set => Set("input", "stick_deadzone", Mathf.Clamp(value, 0.05f, 0.5f));
    }

    public static string WindowMode
    {
        get
        {
            string mode = Get("video", "window_mode", string.Empty).AsString();
            // A valid window_mode wins. Otherwise the boolean fullscreen key decides, so a file
            // holding only that key reads as fullscreen or windowed.
            if (Array.IndexOf(WindowModes, mode) >= 0)
            {
                return mode;
            }

            return Get("video", "fullscreen", false).AsBool() ? "fullscreen" : "windowed";
        }
        set
        {
            // Unknown modes become windowed, and the fullscreen boolean is written alongside so
            // both keys stay in step.
            string normalized = Array.IndexOf(WindowModes, value) >= 0 ? value : "windowed";
            Set("video", "window_mode", normalized);
            Set("video", "fullscreen", normalized == "fullscreen");
        }
    }

    public static bool Fullscreen
    {
        get => WindowMode == "fullscreen";
        // true always selects fullscreen. false turns fullscreen into windowed but leaves a
        // borderless or windowed choice as it was.
        set => WindowMode = value ? "fullscreen" : WindowMode == "fullscreen" ? "windowed" : WindowMode;
    }

    /// Small / Normal / Large, the Theme-*.tres family already in Assets/UI.
    /// Applied live; read again by anything building fresh UI afterwards.
    public static string UiScale
    {
        get => Get("video", "ui_scale", "normal").AsString();
        set => Set("video", "ui_scale", value);
    }

    /// Remembered windowed monitor, position and size. The values are ignored
    /// while fullscreen, which always belongs to the current screen.
    public static WindowGeometry WindowLayout
    {
        // Every field reads 0 or false until a layout has been stored.
        get => new(
            Get(WindowSection, "screen", 0).AsInt32(),
            Get(WindowSection, "x", 0).AsInt32(),
            Get(WindowSection, "y", 0).AsInt32(),
            Get(WindowSection, "width", 0).AsInt32(),
            Get(WindowSection, "height", 0).AsInt32(),
            Get(WindowSection, "maximized", false).AsBool());
        set
        {
            Set(WindowSection, "screen", value.Screen);
            Set(WindowSection, "x", value.X);
            Set(WindowSection, "y", value.Y);
            Set(WindowSection, "width", value.Width);
            Set(WindowSection, "height", value.Height);
            Set(WindowSection, "maximized", value.Maximized);
        }
    }

    private static string WindowSection => "window";

    /// The minimap's view radius in metres (centre to edge). 0 = unset.
    public static float MinimapMetres
    {
        get => Get("map", "minimap_metres", 0f).AsSingle();
        set => Set("map", "minimap_metres", value);
    }

    /// The M-key whole-world map's own scale: deliberately separate from the
    /// minimap's.
    public static float WorldMapScale
    {
        get => Get("map", "world_scale", 0f).AsSingle();
        set => Set("map", "world_scale", value);
    }

    public static float MasterVolume
    {
        // Volumes are clamped to 0–1 only on write; SetBusVolume converts them to decibels when
        // Apply runs.
        get => Get("audio", "master", 0.8f).AsSingle();
        set => Set("audio", "master", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    public static float MusicVolume
    {
        get => Get("audio", "music", 0.75f).AsSingle();
        set => Set("audio", "music", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    public static float SfxVolume
    {
        get => Get("audio", "sfx", 0.85f).AsSingle();
        set => Set("audio", "sfx", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    public static float AmbientVolume
    {
        get => Get("audio", "ambient", 0.8f).AsSingle();
        set => Set("audio", "ambient", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    public static bool Vsync
    {
        get => Get("video", "vsync", true).AsBool();
        set => Set("video", "vsync", value);
    }

    public static float Fov
    {
        get => Get("video", "fov", 85.0f).AsSingle();
        set => Set("video", "fov", Mathf.Clamp(value, 60.0f, 115.0f));
    }

    /// Scales (or turns off) screen effects such as hurt flash and vignette.
    public static float ScreenEffects
    {
        get => Get("video", "screen_effects", 1.0f).AsSingle();
        set => Set("video", "screen_effects", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    public static float HudProjection
    {
        get => Get("video", "hud_projection", 1.0f).AsSingle();
        set => Set("video", "hud_projection", Mathf.Clamp(value, 0.0f, 1.0f));
    }

    /// Overall interface reading size (accessibility: larger interface). A
    /// multiplier over the three named UiScale families, so it combines with
    /// rather than replaces them.
    public static float InterfaceSize
    {
        get => Get("video", "interface_size", 1.0f).AsSingle();
        set => Set("video", "interface_size", Mathf.Clamp(value, 0.75f, 1.50f));
    }

    /// Pads the canvas away from the monitor edges for TVs and some panels.
    /// The complete content is resized into the reduced canvas rectangle, so
    /// compact layouts still receive their retained safe-area adjustments.
    public static bool HudSafeArea
    {
        get => Get("video", "hud_safe_area", false).AsBool();
        set => Set("video", "hud_safe_area", value);
    }

    public static readonly string[] HudDensities = ["contextual", "full", "minimal", "off"];

    public static string HudDensity
    {
        get
        {
            string value = Get("video", "hud_density", "contextual").AsString();
            // Unknown values fall back to contextual on both read and write, so a hand-edited typo
            // behaves like the default; the unit, season and backdrop properties below follow the
            // same pattern.
            return Array.IndexOf(HudDensities, value) < 0 ? "contextual" : value;
        }
        set => Set("video", "hud_density",
            Array.IndexOf(HudDensities, value) >= 0 ? value : "contextual");
    }

    public static readonly string[] TemperatureUnits = ["celsius", "fahrenheit"];

    public static string TemperatureUnit
    {
        get
        {
            string unit = Get("video", "temperature_unit", "celsius").AsString();
            return Array.IndexOf(TemperatureUnits, unit) < 0 ? "celsius" : unit;
        }
        set => Set("video", "temperature_unit",
            Array.IndexOf(TemperatureUnits, value) >= 0 ? value : "celsius");
    }

    /// <summary>
    /// Degrees uses this unless a caller passes its own unit. For example, 20 °C gives 68 in
    /// Fahrenheit (20 × 9 / 5 + 32), and 21.5 °C gives 70.7, rounded to 71.
    /// </summary>
    public static bool Fahrenheit => TemperatureUnit == "fahrenheit";

    /// Celsius in, the chosen unit's whole number out.
    public static int Degrees(float celsius, bool? fahrenheit = null)
        => Mathf.RoundToInt((fahrenheit ?? Fahrenheit) ? celsius * 9.0f / 5.0f + 32.0f : celsius);

    public static string DegreeSymbol => Fahrenheit ? "°F" : "°C";

    public static readonly string[] MenuBackdrops =
        ["aurora", "monolith", "protocol", "echoes"];

    /// The menu's season: "auto" follows the real date and hemisphere, any
    /// preset id freezes that season through the menu.
    public static string MenuSeason
    {
        get
        {
            string season = Get("video", "menu_season", "auto").AsString();
            // Valid only if it names one of SeasonalCalendar.PresetIds; anything else reads and
            // writes as auto.
            return Array.IndexOf(Zalteno.Core.Client.SeasonalCalendar.PresetIds, season) < 0
                ? "auto" : season;
        }
        set => Set("video", "menu_season",
            Array.IndexOf(Zalteno.Core.Client.SeasonalCalendar.PresetIds, value) >= 0
                ? value : "auto");
    }

    /// The main menu's backdrop; unknown values fall back to Aurora.
    public static string MenuBackdrop
    {
        get
        {
            string backdrop = Get("video", "menu_backdrop", "aurora").AsString();
            return Array.IndexOf(MenuBackdrops, backdrop) < 0 ? "aurora" : backdrop;
        }
        set => Set("video", "menu_backdrop",
            Array.IndexOf(MenuBackdrops, value) >= 0 ? value : "aurora");
    }

    /// Contextual and minimal are adaptive; full keeps the permanent status
    /// stack visible and off removes that stack entirely.
    public static bool HudAdaptive => HudDensity is "contextual" or "minimal";

    public static string LogFilter
    {
        get => Get("hud", "log_filter", "all").AsString();
        set => Set("hud", "log_filter", value);
    }

    /// How much grass spawns: low, medium or high.
    public static string GrassQuality
    {
        get => Get("video", "grass_quality", "high").AsString();
        set => Set("video", "grass_quality", value);
    }

    // ---- graphics preset + individual choices ----

    public static string GraphicsPreset
    {
        // Stored as given, with no check against known presets; the individual choices below are
        // read separately from it.
        get => Get("graphics", "preset", "high").AsString();
        set => Set("graphics", "preset", value);
    }

    /// Every unset choice reads as the High preset's defaults.
    private static GraphicsSettings.Values Defaults => GraphicsSettings.PresetValues("high");

    public static string Upscaler
    {
        get
        {
            // The default comes from the High preset. A value not in GraphicsSettings.Upscalers
            // reads as off, while anti-aliasing below falls back to taa and draw distance to long.
            string value = Get("graphics", "upscaler", Defaults.Upscaler).AsString();
            return Array.IndexOf(GraphicsSettings.Upscalers, value) < 0 ? "off" : value;
        }
        set => Set("graphics", "upscaler", value);
    }

    public static string AntiAliasing
    {
        get
        {
            string value = Get("graphics", "anti_aliasing", "taa").AsString();
            return Array.IndexOf(GraphicsSettings.AntiAliasModes, value) < 0 ? "taa" : value;
        }
        set => Set("graphics", "anti_aliasing", value);
    }

    public static float RenderScale
    {
        get => Get("graphics", "render_scale", Defaults.RenderScale).AsSingle();
        set => Set("graphics", "render_scale", Mathf.Clamp(value, 0.5f, 1.0f));
    }

    public static string ShadowQuality
    {
        get => Get("graphics", "shadows", Defaults.Shadows).AsString();
        set => Set("graphics", "shadows", value);
    }

    public static bool Sdfgi
    {
        get => Get("graphics", "sdfgi", Defaults.Sdfgi).AsBool();
        set => Set("graphics", "sdfgi", value);
    }

    public static bool Ssil
    {
        get => Get("graphics", "ssil", Defaults.Ssil).AsBool();
        set => Set("graphics", "ssil", value);
    }

    public static bool Ssao
    {
        get => Get("graphics", "ssao", Defaults.Ssao).AsBool();
        set => Set("graphics", "ssao", value);
    }

    public static bool Ssr
    {
        get => Get("graphics", "ssr", Defaults.Ssr).AsBool();
        set => Set("graphics", "ssr", value);
    }

    public static bool Glow
    {
        get => Get("graphics", "glow", Defaults.Glow).AsBool();
        set => Set("graphics", "glow", value);
    }

    public static bool LightShafts
    {
        get => Get("graphics", "light_shafts", Defaults.LightShafts).AsBool();
        set => Set("graphics", "light_shafts", value);
    }

    public static string CloudQuality
    {
        get => Get("graphics", "clouds", Defaults.Clouds).AsString();
        set => Set("graphics", "clouds", value);
    }

    /// Terrain/foliage view radius presets.
    public static string DrawDistance
    {
        get
        {
            string v = Get("graphics", "draw_distance", Defaults.DrawDistance).AsString();
            return Array.IndexOf(GraphicsSettings.DrawDistances, v) < 0 ? "long" : v;
        }
        set => Set("graphics", "draw_distance", value);
    }

    /// Remembers the window's current layout and saves the settings.
    public static void SaveWindow(Window window)
    {
        // Layouts that WindowGeometry.CanPersist rejects are neither stored nor saved.
        if (!WindowGeometry.CanPersist(window))
        {
            return;
        }

        // The stored layout is passed to Capture along with the window, and the result replaces it
        // before the whole settings file is written.
        WindowLayout = WindowGeometry.Capture(window, WindowLayout);
        Save();
    }

    /// <summary>
    /// Values pass through their setters again, so setter clamps apply on save. Outside client mode
    /// the preference block is skipped, so those keys keep what the reload read from disk, and
    /// changes made to them in this process are not written.
    /// </summary>
    public static void Save()
    {
        // Read the current values before reloading from disk.
        string playerName = PlayerName;
        string character = SelectedCharacterId;
        int port = HostPort;
        int maxP = MaxPlayers;
        string addr = LastJoinAddress;
        string qTarget = QuickJoinTarget;
        string qPassword = QuickJoinPassword;
        bool publicHost = HostPublicly;
        bool openRouterPort = OpenRouterPort;
        string hostPassword = HostPassword;
        string worldPreset = LastWorldPreset;
        int worldSeed = LastWorldSeed;
        float mouseSens = MouseSensitivity;
        float mouseSmooth = MouseSmoothing;
        bool heliInvert = HeliInvertPitch;
        bool mouseInvertY = MouseInvertY;
        float stickSens = StickSensitivity;
        bool stickInvertY = StickInvertY;
        float stickDeadzone = StickDeadzone;
        string windowMode = WindowMode;
        string uiScale = UiScale;
        float master = MasterVolume;
        float music = MusicVolume;
        float sfx = SfxVolume;
        float ambient = AmbientVolume;
        bool vsync = Vsync;
        float fov = Fov;
        float screenFx = ScreenEffects;
        float hudProjection = HudProjection;
        float interfaceSize = InterfaceSize;
        bool hudSafeArea = HudSafeArea;
        string hudDensity = HudDensity;
        string temperatureUnit = TemperatureUnit;
        string menuBackdrop = MenuBackdrop;
        string menuSeason = MenuSeason;
        string logFilter = LogFilter;
        string grass = GrassQuality;
        string preset = GraphicsPreset;
        // The graphics choices are taken as one value set from GraphicsSettings rather than
        // through the individual graphics properties.
        GraphicsSettings.Values adv = GraphicsSettings.Current;
        float minimapMetres = MinimapMetres;
        float worldMapScale = WorldMapScale;
        WindowGeometry windowLayout = WindowLayout;
        bool updateCheck = CheckForUpdates;
        bool updateConsent = UpdateConsentAsked;
        string lastUpdateCheck = LastUpdateCheckUtc;
        string latestVersion = LatestKnownVersion;

        // _config exists by this point, because the snapshot reads above created it through
        // Config.
        _config?.Load(Path);

        // Preferences are written back only by the client.
        if (LaunchOptions.Mode == AppMode.Client)
        {
            PlayerName = playerName;
            SelectedCharacterId = character;
            MouseSensitivity = mouseSens;
            MouseSmoothing = mouseSmooth;
            HeliInvertPitch = heliInvert;
            MouseInvertY = mouseInvertY;
            StickSensitivity = stickSens;
            StickInvertY = stickInvertY;
            StickDeadzone = stickDeadzone;
            WindowMode = windowMode;
            UiScale = uiScale;
            MasterVolume = master;
            MusicVolume = music;
            SfxVolume = sfx;
            AmbientVolume = ambient;
            Vsync = vsync;
            Fov = fov;
            ScreenEffects = screenFx;
            HudProjection = hudProjection;
            InterfaceSize = interfaceSize;
            HudSafeArea = hudSafeArea;
            HudDensity = hudDensity;
            TemperatureUnit = temperatureUnit;
            MenuBackdrop = menuBackdrop;
            MenuSeason = menuSeason;
            LogFilter = logFilter;
            // GrassQuality goes into storage as the Vegetation field of the graphics values, which
            // GraphicsSettings.Store saves together with the preset.
            adv = adv with { Vegetation = grass };
            GraphicsSettings.Store(preset, adv);
            MinimapMetres = minimapMetres;
            WorldMapScale = worldMapScale;
        }

        // World, network, window and update keys are written back in every mode.
        LastWorldPreset = worldPreset;
        LastWorldSeed = worldSeed;

        // Host configuration is separate launch state, not a preference.
        HostPort = port;
        MaxPlayers = maxP;
        LastJoinAddress = addr;
        QuickJoinTarget = qTarget;
        QuickJoinPassword = qPassword;
        HostPublicly = publicHost;
        OpenRouterPort = openRouterPort;
        HostPassword = hostPassword;
        WindowLayout = windowLayout;
        CheckForUpdates = updateCheck;
        UpdateConsentAsked = updateConsent;
        LastUpdateCheckUtc = lastUpdateCheck;
        LatestKnownVersion = latestVersion;

        // The directory is prepared first and its result is not checked. A failed save is logged
        // rather than thrown, and the in-memory values stay in place.
        UserPaths.EnsureFor(Path);
        Error error = Config.Save(Path);
        if (error != Error.Ok)
        {
            GD.PrintErr($"GameSettings: cannot write {Path}: {error}");
        }
    }

    /// Re-read every current value and push it at the running game:
    /// window/vsync/volumes take effect immediately.
    public static void Apply()
    {
        // Headless runs return before anything is applied, so OnSettingsChanged does not fire
        // either.
        if (LaunchOptions.Headless)
        {
            return;
        }

        ApplyWindow();
        ApplyTheme();
        // Viewport settings apply whenever a scene tree root exists; UI scaling is added only for
        // the client.
        Window? tree = (Engine.GetMainLoop() as SceneTree)?.Root;
        if (tree is not null)
        {
            GraphicsSettings.ApplyViewport(tree);
            // Only the client scales its UI.
            if (LaunchOptions.Mode == AppMode.Client)
            {
                UiScaling.Apply(tree);
            }
        }

        // A launch option overrides the saved choice: true forces vsync on, false forces it off,
        // and the Vsync setting decides only when the option is null.
        DisplayServer.WindowSetVsyncMode(LaunchOptions.Vsync is true || (LaunchOptions.Vsync is null && Vsync)
            ? DisplayServer.VSyncMode.Enabled
            : DisplayServer.VSyncMode.Disabled);

        // Called before the bus lookups below; SetBusVolume skips any bus whose index comes back
        // negative.
        AudioBuses.Ensure();
        SetBusVolume("Master", MasterVolume);
        SetBusVolume("Music", MusicVolume);
        SetBusVolume("SFX", SfxVolume);
        SetBusVolume("Ambient", AmbientVolume);
        // Raised last, so listeners read settings that have already been pushed to the engine.
        OnSettingsChanged?.Invoke();
    }

    private static void SetBusVolume(string busName, float linear)
    {
        // GetBusIndex returns -1 for a bus that does not exist, and that bus is then left alone.
        int bus = AudioServer.GetBusIndex(Interned.Name(busName));
        if (bus >= 0)
        {
            // Volume is floored at 0.0001 before conversion, because LinearToDb of 0 would be
            // negative infinity; 0.0001 maps to -80 dB and 0.5 to about -6 dB.
            AudioServer.SetBusVolumeDb(bus, Mathf.LinearToDb(Mathf.Max(linear, 0.0001f)));
            // The CLI -silent flag keeps its old meaning, but as a mute rather
            // than a zeroed volume slider (which is a real setting now).
            bool muted = LaunchOptions.Silent && busName == "Master";
            // A slider at or below the floor mutes the bus outright. -silent mutes only Master and
            // leaves the stored volumes untouched.
            AudioServer.SetBusMute(bus, muted || linear <= 0.0001f);
        }
    }

    private static void ApplyWindow()
    {
        // Does nothing when there is no SceneTree root.
        Window? tree = (Engine.GetMainLoop() as SceneTree)?.Root;
        if (tree is null)
        {
            return;
        }

        string mode = WindowMode;
        // Fullscreen clears borderless and ignores the stored layout; windowed and borderless both
        // apply the remembered geometry.
        if (mode == "fullscreen")
        {
            tree.Borderless = false;
            tree.Mode = Window.ModeEnum.Fullscreen;
            return;
        }

        tree.Borderless = mode == "borderless";
        WindowLayout.ApplyTo(tree);
    }

    /// Runtime windowed sizing: remember its new monitor-centred layout.
    public static void SetWindowSize(Window window, int width, int height)
    {
        // Only the stored layout changes here: the window is not resized, and nothing is saved
        // until Save. For example, a usable rect at (0, 0) of 1920×1040 and a 1280×720 window give
        // x = 320 and y = 160. A window larger than the rect gets offset 0, placing it at the
        // rect's top-left corner, and maximized is always cleared.
        int screen = window.CurrentScreen;
        Rect2I usable = DisplayServer.ScreenGetUsableRect(screen);
        WindowLayout = new WindowGeometry(
            screen,
            usable.Position.X + Mathf.Max(0, (usable.Size.X - width) / 2),
            usable.Position.Y + Mathf.Max(0, (usable.Size.Y - height) / 2),
            width,
            height,
            false);
    }

    private static void ApplyTheme()
    {
        // Only the client has a main window to theme.
        if (LaunchOptions.Mode != AppMode.Client)
        {
            return;
        }

        if ((Engine.GetMainLoop() as SceneTree)?.Root is not { } window)
        {
            return;
        }

        // The match ignores case. Any value other than small or large, including an unknown
        // hand-edited one, uses the normal theme, and if the resource does not load the current
        // theme stays.
        string path = UiScale.ToLowerInvariant() switch
        {
            "small" => "res://Assets/UI/Theme-small.tres",
            "large" => "res://Assets/UI/Theme-large.tres",
            _ => "res://Assets/UI/Theme-normal.tres",
        };
        if (GD.Load<Theme>(path) is { } theme)
        {
            window.Theme = theme;
        }
    }

    // ---- internals -------------------------------------------------------

    private static Variant Get(string section, string key, Variant fallback)
        => Config.GetValue(section, key, fallback);

    /// <summary>
    /// Changes only the in-memory ConfigFile; nothing reaches disk until Save.
    /// </summary>
    private static void Set(string section, string key, Variant value) => Config.SetValue(section, key, value);
}
