using System;
using Godot;

namespace Zalteno.Core.App
{
    /// <summary>
    /// Persistent player/host settings (user://settings.cfg). These survive the
    /// per-play JSON world session and are shared by the main menu, the Escape
    /// menu, and the host/join flow.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>Raised after values are applied so live scenes can refresh.</summary>
        public static event Action OnSettingsChanged;

        /// <summary>
        /// Runtime settings file. Nothing here is authored data — graphics presets
        /// and toggles are rewritten on every play and the menus are the editor — so
        /// it lives in the persistent per-user store.
        /// </summary>
        private static string Path => UserPaths.Settings;

        /// <summary>
        /// Loaded once per process and kept in memory. <see cref="Save"/> re-reads
        /// the file first so unrelated sections are not clobbered.
        /// </summary>
        private static ConfigFile _config;

        private static ConfigFile Config
        {
            get
            {
                // The file is loaded lazily on first access. A missing file is the normal
                // first-run case and quietly leaves every getter on its fallback. Other load
                // errors are only reported, and the empty config is kept.
                if (_config != null)
                    return _config;
                _config = new ConfigFile();
                Error error = _config.Load(Path);
                if (error != Error.Ok && error != Error.FileNotFound)
                    GD.PrintErr($"GameSettings: {Path} unreadable ({error}); using defaults.");
                return _config;
            }
        }

        // ---------------- Typed accessors ----------------

        public static string PlayerName
        {
            get
            {
                const string section = "player";
                const string key = "name";
                string account = OS.GetEnvironment("USERNAME");
                // The OS account name is only the default shown when no name has been saved yet.
                // It is never written here.
                Variant fallback = account != null && account.Length > 0
                    ? CharacterProfile.SanitiseName(account)
                    : "Survivor";
                return Get(section, key, fallback).AsString();
            }
            set => Set("player", "name", CharacterProfile.SanitiseName(value));
        }

        /// <summary>
        /// The character chosen on the title screen's Characters tab. Empty means
        /// "none chosen" and the game falls back to the first unlocked character.
        /// </summary>
        public static string SelectedCharacterId
        {
            get => Get("player", "character", string.Empty).AsString();
            set => Set("player", "character", value);
        }

        public static int HostPort
        {
            get => Get("network", "host_port", 27015).AsInt32();
            set => Set("network", "host_port", value);
        }

        public static int MaxPlayers
        {
            get => Get("network", "max_players", 8).AsInt32();
            // The range is enforced when the value is written, not when it is read, so a
            // hand-edited file can still hold values outside 1–64. The other clamped setters work
            // the same way.
            set => Set("network", "max_players", Mathf.Clamp(value, 1, 64));
        }

        public static bool HostPublicly
        {
            get => Get("network", "host_publicly", false).AsBool();
            set => Set("network", "host_publicly", value);
        }

        public static string HostPassword
        {
            get => Get("network", "host_password", string.Empty).AsString();
            set => Set("network", "host_password", value);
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

        public static string LastJoinAddress
        {
            get => Get("network", "last_address", "127.0.0.1").AsString();
            set => Set("network", "last_address", value);
        }

        public static float MouseSensitivity
        {
            get => Get("input", "mouse_sensitivity", 1f).AsSingle();
            set => Set("input", "mouse_sensitivity", Mathf.Clamp(value, 0.1f, 4f));
        }

        public static float MouseSmoothing
        {
            get => Get("input", "mouse_smoothing", 0.02f).AsSingle();
            set => Set("input", "mouse_smoothing", Mathf.Clamp(value, 0f, 0.06f));
        }

        public static bool Fullscreen
        {
            get => Get("video", "fullscreen", false).AsBool();
            set => Set("video", "fullscreen", value);
        }

        /// <summary>"small", "normal", or "large" — the three main themes are authored
        /// at this size tier (resolution-independent via the canvas stretch).</summary>
        public static string UiScale
        {
            get => Get("video", "ui_scale", "normal").AsString();
            set => Set("video", "ui_scale", value);
        }

        /// <summary>
        /// Where the window sits and how large it is (Godot virtual pixels). Zeroes mean
        /// "never positioned" and leave the project default in place.
        /// </summary>
        public static WindowGeometry WindowLayout
        {
            // A geometry is rebuilt on every read. Missing keys give zeroes and false, which mean
            // the window was never positioned.
            get => new WindowGeometry(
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

        /// <summary>HUD compass view radius in metres. 0 = follow the in-game minimap toggle;
        /// a positive value is an explicit always-on radius.</summary>
        public static float MinimapMetres
        {
            get => Get("map", "minimap_metres", 0f).AsSingle();
            set => Set("map", "minimap_metres", value);
        }

        /// <summary>Scale of the world map, in metres either side of the map centre.</summary>
        public static float WorldMapScale
        {
            get => Get("map", "world_scale", 0f).AsSingle();
            set => Set("map", "world_scale", value);
        }

        // ---------------- Audio ----------------

        /// <summary>Linear 0..1 levels.</summary>
        public static float MasterVolume
        {
            get => Get("audio", "master", 0.8f).AsSingle();
            set => Set("audio", "master", Mathf.Clamp(value, 0f, 1f));
        }

        public static float MusicVolume
        {
            get => Get("audio", "music", 0.75f).AsSingle();
            set => Set("audio", "music", Mathf.Clamp(value, 0f, 1f));
        }

        public static float SfxVolume
        {
            get => Get("audio", "sfx", 0.85f).AsSingle();
            set => Set("audio", "sfx", Mathf.Clamp(value, 0f, 1f));
        }

        public static float AmbientVolume
        {
            get => Get("audio", "ambient", 0.8f).AsSingle();
            set => Set("audio", "ambient", Mathf.Clamp(value, 0f, 1f));
        }

        // ---------------- Video / view ----------------

        public static bool Vsync
        {
            get => Get("video", "vsync", true).AsBool();
            set => Set("video", "vsync", value);
        }

        /// <summary>Field of view in degrees.</summary>
        public static float Fov
        {
            get => Get("video", "fov", 85f).AsSingle();
            set => Set("video", "fov", Mathf.Clamp(value, 60f, 115f));
        }

        /// <summary>
        /// How much of the full-screen filters (red sky overlay, blur, tint, desat) is
        /// applied.
        /// </summary>
        public static float ScreenEffects
        {
            get => Get("video", "screen_effects", 1f).AsSingle();
            set => Set("video", "screen_effects", Mathf.Clamp(value, 0f, 1f));
        }


        /// <summary>"off" | "low" | "medium" | "high".</summary>
        public static string GrassQuality
        {
            get => Get("video", "grass_quality", "high").AsString();
            set => Set("video", "grass_quality", value);
        }

        // ---------------- Graphics ----------------

        /// <summary>Active preset name, or <see cref="GraphicsSettings.Custom"/> after the
        /// options rows have been used. Defaults to High.</summary>
        public static string GraphicsPreset
        {
            get => Get("graphics", "preset", "high").AsString();
            set => Set("graphics", "preset", value);
        }

        /// <summary>
        /// This is evaluated on every read. Graphics keys absent from the file fall back to the
        /// High preset's values, field by field.
        /// </summary>
        private static GraphicsSettings.Values Defaults =>
            GraphicsSettings.PresetValues("high");

        public static string Upscaler
        {
            get => Get("graphics", "upscaler", Defaults.Upscaler).AsString();
            set => Set("graphics", "upscaler", value);
        }

        /// <summary>Internal render fraction, honoured by FSR1 and FSR2. Native modes ignore it.</summary>
        public static float RenderScale
        {
            get => Get("graphics", "render_scale", Defaults.RenderScale).AsSingle();
            set => Set("graphics", "render_scale", Mathf.Clamp(value, 0.5f, 1f));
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

        public static string CloudQuality
        {
            get => Get("graphics", "clouds", Defaults.Clouds).AsString();
            set => Set("graphics", "clouds", value);
        }

        // ---------------- Persistence ----------------

        /// <summary>
        /// Records the window geometry and writes the settings. Does nothing outside the
        /// real game window.
        /// </summary>
        public static void SaveWindow(Window window)
        {
            // CanPersist gates both the capture and the write, so windows it rejects change
            // nothing on disk.
            if (!WindowGeometry.CanPersist(window))
                return;
            // The previous layout is passed in so that Capture can start from it.
            WindowLayout = WindowGeometry.Capture(window, WindowLayout);
            Save();
        }

        /// <summary>
        /// Merges these settings and the window's geometry into settings.cfg. Load-modify-
        /// save leaves any other sections untouched. A read failure while saving trusts
        /// the in-memory values rather than overwriting the file with nothing; a write
        /// failure is reported.
        /// </summary>
        public static void Save()
        {
            // Capture the whole state before reloading, so the values set in memory are
            // written back over what is on disk.
            string name = PlayerName;
            string character = SelectedCharacterId;
            int port = HostPort;
            int capacity = MaxPlayers;
            string address = LastJoinAddress;
            bool publicListing = HostPublicly;
            string password = HostPassword;
            string worldPreset = LastWorldPreset;
            int seed = LastWorldSeed;
            float sensitivity = MouseSensitivity;
            float smoothing = MouseSmoothing;
            bool fullscreen = Fullscreen;
            string uiScale = UiScale;
            float master = MasterVolume;
            float music = MusicVolume;
            float effects = SfxVolume;
            float ambient = AmbientVolume;
            bool vsync = Vsync;
            float fov = Fov;
            string grassQuality = GrassQuality;
            string preset = GraphicsPreset;
            GraphicsSettings.Values graphics = GraphicsSettings.Current;
            float minimap = MinimapMetres;
            float worldScale = WorldMapScale;
            WindowGeometry geometry = WindowLayout;

            // The whole state is read into locals above before this reload, because Load replaces
            // the in-memory values with the file's. The setters below then write those values back
            // over what was on disk. If this line moves above the reads, every unsaved change is
            // lost. A failed load here is not checked, so the file's sections that did load are
            // merged and the rest fall back to the captured values.
            _config?.Load(Path); // keep unrelated sections
            // Only the game itself records player, input, audio, view and graphics choices;
            // other launch modes leave those parts of the file as they are.
            if (LaunchOptions.Mode == LaunchMode.Game)
            {
                // Setting PlayerName runs SanitiseName again on a name that has already been
                // sanitised. The name read above may also be the account-name fallback, which then
                // gets saved as if the player had chosen it.
                PlayerName = name;
                SelectedCharacterId = character;
                MouseSensitivity = sensitivity;
                MouseSmoothing = smoothing;
                Fullscreen = fullscreen;
                UiScale = uiScale;
                MasterVolume = master;
                MusicVolume = music;
                SfxVolume = effects;
                AmbientVolume = ambient;
                Vsync = vsync;
                Fov = fov;
                // The grass quality is folded into the graphics value as Vegetation because Store
                // writes GrassQuality from v.Vegetation. Passing graphics unchanged would write
                // back the value already captured in Current, and any later GrassQuality change
                // made before this call would be dropped.
                GraphicsSettings.Store(preset, graphics with { Vegetation = grassQuality });
                MinimapMetres = minimap;
                WorldMapScale = worldScale;
            }
            // World, network and window values are written in every launch mode, unlike the block
            // above, which only the game itself writes.
            LastWorldPreset = worldPreset;
            LastWorldSeed = seed;
            HostPort = port;
            MaxPlayers = capacity;
            LastJoinAddress = address;
            HostPublicly = publicListing;
            HostPassword = password;
            WindowLayout = geometry;
            // EnsureFor is called right before the write so that Save can still succeed when the
            // file's directory does not exist yet.
            UserPaths.EnsureFor(Path);
            Error error = Config.Save(Path);
            if (error != Error.Ok)
                GD.PrintErr($"GameSettings: cannot write {Path}: {error}");
        }

        /// <summary>
        /// Applies display, theme, input-adjacent settings. Idempotent. Does nothing in
        /// headless/server launches.
        /// </summary>
        public static void Apply()
        {
            if (LaunchOptions.Headless)
                return;

            ApplyWindow();
            ApplyTheme();
            // ApplyViewport writes RenderingServer state as well as the root viewport, so it is
            // skipped when there is no scene tree.
            if (Engine.GetMainLoop() is SceneTree tree && tree.Root is not null)
                GraphicsSettings.ApplyViewport(tree.Root);
            DisplayServer.WindowSetVsyncMode(Vsync
                ? DisplayServer.VSyncMode.Enabled
                : DisplayServer.VSyncMode.Disabled);

            // The buses must exist before their indexes are looked up. Otherwise SetBusVolume
            // finds index -1 and skips that bus without notice.
            Audio.AudioBuses.Ensure();
            SetBusVolume("Master", MasterVolume);
            SetBusVolume("Music", MusicVolume);
            SetBusVolume("SFX", SfxVolume);
            SetBusVolume("Ambient", AmbientVolume);

            // This is raised last, so handlers see the window, theme, viewport and bus state
            // already updated.
            OnSettingsChanged?.Invoke();
        }

        private static void SetBusVolume(string busName, float linear)
        {
            int index = AudioServer.GetBusIndex(busName);
            if (index < 0)
                return;
            // LinearToDb(0) is negative infinity, so the level is floored at 0.0001, which gives
            // -80 dB. At or below that floor the bus is also muted, so 0 means silence. A missing
            // bus (index -1) is skipped without error.
            AudioServer.SetBusVolumeDb(index, Mathf.LinearToDb(Mathf.Max(linear, 0.0001f)));
            AudioServer.SetBusMute(index, linear <= 0.0001f);
        }

        private static void ApplyWindow()
        {
            if (Engine.GetMainLoop() is not SceneTree tree || tree.Root is null)
                return;

            // Fullscreen returns before the stored geometry is applied, so the saved windowed
            // placement is left untouched for a later switch back to windowed.
            if (Fullscreen)
            {
                tree.Root.Mode = Window.ModeEnum.Fullscreen;
                return;
            }

            // The window comes back exactly where the player left it.
            WindowLayout.ApplyTo(tree.Root);
        }

        private static void ApplyTheme()
        {
            if (LaunchOptions.Mode != LaunchMode.Game)
                return; // validation tools build their own theme

            if (Engine.GetMainLoop() is not SceneTree tree || tree.Root is null)
                return;

            // Matching is case-insensitive. Any unrecognised value falls back to the normal theme.
            string path = UiScale.ToLowerInvariant() switch
            {
                "small" => "res://Assets/UI/Theme-small.tres",
                "large" => "res://Assets/UI/Theme-large.tres",
                _ => "res://Assets/UI/Theme-normal.tres",
            };
            Theme theme = GD.Load<Theme>(path);
            // A failed load keeps the current theme rather than clearing it.
            if (theme is not null)
                tree.Root.Theme = theme;
        }

        private static Variant Get(string section, string key, Variant fallback) =>
            Config.GetValue(section, key, fallback);

        private static void Set(string section, string key, Variant value) =>
            Config.SetValue(section, key, value);
    }

    /// <summary>
    /// The graphics settings as one value. Presets are data, not code: the four
    /// definitions below are the whole of what "Low" through "Ultra" mean, so changing
    /// a preset's balance means editing a table rather than the option handlers.
    /// </summary>
    public static class GraphicsSettings
    {
        public static readonly string[] Presets = { "low", "medium", "high", "ultra" };
        public static readonly string[] Upscalers = { "off", "taa", "fsr1", "fsr2" };
        public static readonly string[] Levels = { "low", "medium", "high", "ultra" };
        public static readonly string[] VegetationLevels = { "off", "low", "medium", "high" };
        public const string Custom = "custom";

        /// <summary>Upscalers that present at native resolution and ignore the render fraction.</summary>
        public static bool IsNative(string upscaler) =>
            upscaler == "off" || upscaler == "taa";

        /// <param name="Upscaler">off | taa | fsr1 | fsr2</param>
        /// <param name="RenderScale">Internal fraction, used by FSR1/FSR2 only.</param>
        /// <param name="Shadows">low | medium | high | ultra — cascade count, range and shadow-map size.</param>
        /// <param name="Sdfgi">Diffuse global illumination bounce.</param>
        /// <param name="Ssil">Indirect light from nearby surfaces.</param>
        /// <param name="Ssao">Screen-space ambient occlusion.</param>
        /// <param name="Ssr">Screen-space reflections.</param>
        /// <param name="Glow">Bloom on emissives.</param>
        /// <param name="Clouds">The sky's cloud deck: low | medium | high | ultra — its
        /// level of detail in one knob.</param>
        /// <param name="Vegetation">The foliage-sway and ground-cover detail, off | low |
        /// medium | high. This is the menu's "Vegetation" row; the settings file keeps its
        /// original "grass_quality" key so existing saves are unaffected.</param>
        public readonly record struct Values(
            string Upscaler,
            float RenderScale,
            string Shadows,
            bool Sdfgi,
            bool Ssil,
            bool Ssao,
            bool Ssr,
            bool Glow,
            string Clouds,
            string Vegetation);

        /// <summary>
        /// The four presets:
        /// <list type="bullet">
        ///   <item>High (default): internal 3/4 via FSR2, 4K shadows, SDFGI, SSAO + reflections. Clouds high.</item>
        ///   <item>Ultra: native, 4K shadows, SDFGI + SSIL, SSAO + reflections. Clouds ultra.</item>
        ///   <item>Medium: internal 2/3 via FSR1, 2K shadows, SSAO. Clouds medium.</item>
        ///   <item>Low: internal 1/2 via FSR1, 2K shadows. Clouds low.</item>
        /// </list>
        /// </summary>
        public static Values PresetValues(string preset) => preset switch
        {
            "low" => new Values("fsr1", 0.50f, "low", false, false, false, false, true, "low", "low"),
            "medium" => new Values("fsr1", 0.67f, "medium", false, false, true, false, true, "medium", "medium"),
            "ultra" => new Values("off", 1.00f, "ultra", true, true, true, true, true, "ultra", "high"),
            _ => new Values("fsr2", 0.75f, "high", true, false, true, true, true, "high", "high"),
        };

        /// <summary>
        /// This is read from the file on every access. Vegetation comes from the "grass_quality"
        /// key.
        /// </summary>
        public static Values Current => new(
            GameSettings.Upscaler,
            GameSettings.RenderScale,
            GameSettings.ShadowQuality,
            GameSettings.Sdfgi,
            GameSettings.Ssil,
            GameSettings.Ssao,
            GameSettings.Ssr,
            GameSettings.Glow,
            GameSettings.CloudQuality,
            GameSettings.GrassQuality);

        /// <summary>Writes a preset plus any deliberate tweaks made on top of it.</summary>
        public static void Store(string preset, Values v)
        {
            // The preset name is stored exactly as given. PresetFor is not applied here, so
            // callers decide whether to pass Custom.
            GameSettings.GraphicsPreset = preset;
            GameSettings.Upscaler = v.Upscaler;
            GameSettings.RenderScale = v.RenderScale;
            GameSettings.ShadowQuality = v.Shadows;
            GameSettings.Sdfgi = v.Sdfgi;
            GameSettings.Ssil = v.Ssil;
            GameSettings.Ssao = v.Ssao;
            GameSettings.Ssr = v.Ssr;
            GameSettings.Glow = v.Glow;
            GameSettings.CloudQuality = v.Clouds;
            GameSettings.GrassQuality = v.Vegetation;
        }

        /// <summary>
        /// Which preset these values correspond to, or <see cref="Custom"/> once a row
        /// has been changed away from one. Render scale is compared approximately, so a
        /// stored fraction loads back as the preset it was.
        /// </summary>
        public static string PresetFor(Values v)
        {
            foreach (string preset in Presets)
            {
                Values expected = PresetValues(preset);
                // RenderScale is zeroed on both sides so that record equality covers every other
                // field, while the float is compared separately within a tolerance.
                Values unscaled = expected with { RenderScale = 0f };
                Values given = v with { RenderScale = 0f };
                // Only the render scale is compared approximately. For example, 0.67 stored and
                // read back as a float still matches Medium within 0.01. Every other field has to
                // match exactly, so a string differing only in case gives Custom.
                if (unscaled == given && Mathf.IsEqualApprox(expected.RenderScale, v.RenderScale, 0.01f))
                    return preset;
            }
            return Custom;
        }

        /// <summary>
        /// Applies the viewport half of these settings to the given viewport: 3D scaling,
        /// anti-aliasing, the directional shadow atlas size and the soft-shadow filters.
        /// </summary>
        public static void ApplyViewport(Viewport root)
        {
            string upscaler = GameSettings.Upscaler;
            root.Scaling3DMode = upscaler switch
            {
                "fsr1" => Viewport.Scaling3DModeEnum.Fsr,
                "fsr2" => Viewport.Scaling3DModeEnum.Fsr2,
                _ => Viewport.Scaling3DModeEnum.Bilinear,
            };
            // Native modes force a scale of 1 whatever is stored. A stored 0.75 with "taa" still
            // renders at full resolution.
            root.Scaling3DScale = IsNative(upscaler) ? 1f : GameSettings.RenderScale;
            root.FsrSharpness = 0.2f;
            root.UseTaa = upscaler == "taa";
            // FXAA stays on for "off" and "fsr1", which have no temporal filtering of their own.
            root.ScreenSpaceAA =
                upscaler == "fsr2" || upscaler == "taa"
                    ? Viewport.ScreenSpaceAAEnum.Disabled // temporal modes filter on their own
                    : Viewport.ScreenSpaceAAEnum.Fxaa;

            // Low and medium share a 2048 atlas and differ only in the soft filter and cascades.
            // Any unrecognised level falls into the 4096 arm.
            int size = GameSettings.ShadowQuality switch
            {
                "low" => 2048,
                "medium" => 2048,
                _ => 4096,
            };
            RenderingServer.DirectionalShadowAtlasSetSize(size, true);
            RenderingServer.ShadowQuality filter = SoftFilter(GameSettings.ShadowQuality);
            RenderingServer.DirectionalSoftShadowFilterSetQuality(filter);
            RenderingServer.PositionalSoftShadowFilterSetQuality(filter);
        }

        /// <summary>
        /// Unrecognised levels get the ultra filter, matching the default arms of the atlas size
        /// and cascade switches.
        /// </summary>
        private static RenderingServer.ShadowQuality SoftFilter(string level) => level switch
        {
            "low" => RenderingServer.ShadowQuality.SoftVeryLow,
            "medium" => RenderingServer.ShadowQuality.SoftLow,
            "high" => RenderingServer.ShadowQuality.SoftLow,
            _ => RenderingServer.ShadowQuality.SoftMedium,
        };

        /// <summary>
        /// How far around the player leaf shadows stay live, in metres. Low drops leaf
        /// shadows entirely.
        /// </summary>
        public static float LeafShadowRange => GameSettings.ShadowQuality switch
        {
            "low" => 0f,
            "medium" => 45f,
            "high" => 80f,
            _ => 130f,
        };

        /// <summary>
        /// Applies the environment half: sky, bounce light, ambient occlusion,
        /// reflections and bloom, plus the sun's shadow cascades.
        /// </summary>
        public static void ApplyEnvironment(Godot.Environment env, DirectionalLight3D sun)
        {
            if (env != null)
            {
                env.SdfgiEnabled = GameSettings.Sdfgi;
                env.SsilEnabled = GameSettings.Ssil;
                env.SsaoEnabled = GameSettings.Ssao;
                env.SsrEnabled = GameSettings.Ssr;
                env.GlowEnabled = GameSettings.Glow;
                if (env.Sky?.SkyMaterial is ShaderMaterial sky)
                {
                    (int steps, int lightSteps) = GameSettings.CloudQuality switch
                    {
                        "low" => (16, 3),
                        "medium" => (24, 4),
                        "high" => (32, 5),
                        _ => (44, 6),
                    };
                    sky.SetShaderParameter("cloud_steps", steps);
                    sky.SetShaderParameter("cloud_light_steps", lightSteps);
                }
            }
            if (sun != null)
            {
                // This is set to zero on every apply, whatever value the scene authored.
                sun.LightAngularDistance = 0f;
                sun.DirectionalShadowBlendSplits = false;
                // Low uses a blurrier edge (1.5) to soften the coarser 2048 atlas and two
                // cascades.
                sun.ShadowBlur = GameSettings.ShadowQuality == "low" ? 1.5f : 1f;
                // The split values are fractions of DirectionalShadowMaxDistance. For example,
                // high puts its first split at 0.12 × 400 = 48 m. Two-split modes set only Split1,
                // so Split2 and Split3 keep whatever they held before.
                switch (GameSettings.ShadowQuality)
                {
                    case "low":
                        sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
                        sun.DirectionalShadowMaxDistance = 150f;
                        sun.DirectionalShadowSplit1 = 0.3f;
                        break;
                    case "medium":
                        sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
                        sun.DirectionalShadowMaxDistance = 250f;
                        sun.DirectionalShadowSplit1 = 0.2f;
                        break;
                    case "high":
                        sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
                        sun.DirectionalShadowMaxDistance = 400f;
                        sun.DirectionalShadowSplit1 = 0.12f;
                        sun.DirectionalShadowSplit2 = 0.3f;
                        sun.DirectionalShadowSplit3 = 0.6f;
                        break;
                    default:
                        sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
                        sun.DirectionalShadowMaxDistance = 900f;
                        sun.DirectionalShadowSplit1 = 0.06f;
                        sun.DirectionalShadowSplit2 = 0.18f;
                        sun.DirectionalShadowSplit3 = 0.45f;
                        break;
                }
            }
        }
    }
}
