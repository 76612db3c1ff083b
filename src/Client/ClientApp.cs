using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Net;
using Zalteno.Core.Debug;
using Zalteno.Core.Net;
using Zalteno.Core.World;

#pragma warning disable CS1591

namespace Zalteno.Core.Client;

/// <summary>
/// The client's autoload, and first state machine.
///
/// It shows the menus over their scenery, starts hosted or joined game
/// sessions behind a loading curtain, covers travel and respawns, and goes
/// back to the menus when a session ends. When the player leaves, the
/// session is dismantled first and only then do the menus return.
/// </summary>
public sealed partial class ClientApp : Node
{
    CanvasLayer _layer;
    Zalteno.Core.Client.Menus.MenuBackdrop _backdrop;
    Zalteno.Core.Client.Menus.MenuTerrain _menuScenery;
    // Bumps when a load is superseded (screen left, or quick rebuild); stale
    // async continuations discard themselves instead of double-loading.
    int _sceneryLoadId;
    /// <summary>
    /// Passed to PickSampleId when choosing the next menu sample.
    /// </summary>
    int _lastMenuSampleId;
    Control _screen;
    /// <summary>
    /// Created at most once per session and freed when the session closes.
    /// </summary>
    SessionHud _hud;
    GameSession _session;
    /// <summary>
    /// The open quick join overlay, or null.
    /// </summary>
    QuickJoinScreen _quickJoin;
    // Whether the quick join overlay set the HUD's external-menu flag itself,
    // so closing it clears that flag again.
    bool _quickJoinTookExternalMenu;
    // A quick join asked while leaving an old session waits here until departure completes.
    SessionRequest _pendingJoin;
    (string, string)? _pendingQuickJoinSave;
    (string Target, string Password)? _activeQuickJoinSave;
    /// <summary>
    /// True from OnSessionReady until the first-join curtain lifts.
    /// </summary>
    bool _waitingForWorld;
    bool _starting;  // a connect/host is in flight; ignore repeat Play clicks until it finishes or fails
    // A travel or respawn cover is up until the player is released and the
    // surroundings are built.
    bool _respawnLoading;
    /// <summary>
    /// Tick at which the current travel or respawn cover rose.
    /// </summary>
    ulong _respawnShownAtMs;
    /// <summary>
    /// Tick at which the first-join player was released. 0 means not yet.
    /// </summary>
    ulong _worldReleasedAtMs;
    // Moves the session asks to cover; they run once the cover is up.
    System.Collections.Generic.List<System.Action> _coveredMoves;
    bool _leaving;

    /// <summary>
    /// Minimum hold for a travel or respawn cover. The maximum also caps the first-join wait,
    /// counted from release.
    /// </summary>
    const ulong RespawnScreenMinMs = 800;
    const ulong RespawnScreenMaxMs = 10000;
    readonly System.Collections.Generic.List<CursorAnimData> _animatedCursors = new();
    /// <summary>
    /// The last launched request, reused after close for a password prompt or official picker.
    /// </summary>
    SessionRequest _lastRequest;

    /// <summary>
    /// Per-shape cursor animation state, advanced in _Process while the pointer is visible.
    /// </summary>
    class CursorAnimData
    {
        public Godot.Input.CursorShape Shape;
        public Godot.Image[] Frames;
        public Godot.Vector2 Hotspot;
        public float Fps;
        public float Timer;
        public int CurrentFrame;
    }

    public override void _Ready()
    {
        if (!LaunchOptions.Headless)
        {
            Godot.DisplayServer.WindowSetTitle($"client-{LaunchOptions.AppName}");
            LoadCursors();
            AddChild(new BackgroundThrottle { Name = "BackgroundThrottle" });
            PhysicsCatchUp.Apply(catchUp: false);  // the menus run no net; a send step can't back up here
            // Never leave a held shift synthetically eaten (phantom F10/F11).
            AddChild(new ModifierKeyGuard { Name = "ModifierKeyGuard" });
            // Sits beneath the UI menus
            _backdrop = new Zalteno.Core.Client.Menus.MenuBackdrop { Name = "MenuBackdrop" };
            AddChild(_backdrop);
            // A launch that goes straight into a session hides the backdrop at once instead of
            // showing the menu look first.
            if (LaunchOptions.ConnectAddress.Length > 0 || LaunchOptions.ContinueOnly || LaunchOptions.AutoStart)
                _backdrop.HideBackdrop(0f);
        }
        // Layer 10 draws above canvas layers with lower numbers.
        _layer = new CanvasLayer { Name = "Ui", Layer = 10 };
        AddChild(_layer);

        if (LaunchOptions.ConnectAddress.Length > 0)
        {
            StartSession(new SessionRequest
            {
                Role = SessionRole.Join,
                Address = LaunchOptions.ConnectAddress,
                Port = LaunchOptions.Port,
                Password = LaunchOptions.Password,
                LocalCharacter = LaunchCharacter(),
            });
        }
        else if (LaunchOptions.ContinueOnly)
        {
            // Resume the last world with the active survivor.
            TryContinueLast();
        }
        else if (LaunchOptions.AutoStart)
        {
            // `-host` / `-solo` skip the menus and host right away.
            StartSession(AutoStartRequest());
        }
        else
        {
            ShowNamedScreen(LaunchOptions.Screen);
        }

        UpdateChecker.StartPeriodicChecker();
        PlayerLogin.StartPeriodicVerifier();
        // Account is optional; with one, official Survivors sync to every device.
        PlayerLogin.Changed += SyncOfficialSurvivors;
        SyncOfficialSurvivors();
    }

    // Ctrl+O opens the quick join overlay, and closes it again (as does Back).
    public override void _Input(InputEvent @event)
    {
        if (LaunchOptions.Headless)
            return;
        // While the quick join overlay is open, this handler consumes nothing but its own close
        // keys and never reopens it.
        if (_quickJoin != null && GodotObject.IsInstanceValid(_quickJoin))
        {
            // Exact modifiers: Ctrl+Shift+O or Ctrl+Alt+O do not match, and key repeats are
            // ignored.
            bool control = @event is InputEventKey key
                && key.Pressed
                && !key.Echo
                && key.Keycode == Key.O
                && key.CtrlPressed
                && !key.AltPressed
                && !key.ShiftPressed;
            if (control || MenuPad.IsBack(@event))
            {
                GetViewport().SetInputAsHandled();
                CloseQuickJoin();
            }
            return;
        }
        // Quick join cannot open while a start, the first-join curtain or a travel cover is in
        // progress.
        if (@event is InputEventKey quickKey
            && quickKey.Pressed
            && !quickKey.Echo
            && quickKey.Keycode == Key.O
            && quickKey.CtrlPressed
            && !quickKey.AltPressed
            && !quickKey.ShiftPressed
            && !_starting
            && !_waitingForWorld
            && !_respawnLoading)
        {
            GetViewport().SetInputAsHandled();
            ShowQuickJoin();
        }
    }

    // Inside a session the app also crosses loading states while the session
    // runs: show the loading curtain, then fade it out and bring the HUD in.
    public override void _Process(double delta)
    {
        // Animate cursors (skip while the pointer is hidden or captured:
        // ticking would only swap images nobody sees).
        bool captured = Godot.Input.MouseMode is Godot.Input.MouseModeEnum.Hidden or Godot.Input.MouseModeEnum.Captured;
        foreach (var cursor in _animatedCursors)
        {
            if (!captured && cursor.Frames != null && cursor.Frames.Length > 0)
            {
                cursor.Timer += (float)delta;
                // Example: 8 fps gives 0.125 s per frame. Subtracting instead of zeroing keeps the
                // leftover time, so the average rate holds. At most one frame advances per call.
                // An Fps of 0 gives an infinite duration, so the cursor never advances.
                float frameDuration = 1.0f / cursor.Fps;
                if (cursor.Timer >= frameDuration)
                {
                    cursor.Timer -= frameDuration;
                    cursor.CurrentFrame = (cursor.CurrentFrame + 1) % cursor.Frames.Length;
                    Godot.Input.SetCustomMouseCursor(cursor.Frames[cursor.CurrentFrame], cursor.Shape, cursor.Hotspot);
                }
            }
        }

        if (_waitingForWorld && _session != null)
        {
            bool hasBody = _session.LocalClient?.Body != null;
            bool runtimeReleased = _session.Runtime == null || _session.Runtime.IsPlayerReleased;
            // Zero means "not yet released". The tick is recorded once, on the first frame with a
            // body and a released runtime. The maximum wait is counted from here, not from when
            // the curtain rose.
            if (hasBody && runtimeReleased && _worldReleasedAtMs == 0)
                _worldReleasedAtMs = Godot.Time.GetTicksMsec();
            // First join stays behind the curtain until the player is released
            // AND the surroundings are built, or until the maximum wait passes.
            if (hasBody && runtimeReleased
                && (SurroundingsSettled(_session.Runtime)
                    || Godot.Time.GetTicksMsec() - _worldReleasedAtMs >= RespawnScreenMaxMs))
            {
                _waitingForWorld = false;
                _worldReleasedAtMs = 0;
                FinishLoading();
            }
            else
            {
                if (_screen is StatusScreen statusScreen)
                {
                    if (!hasBody)
                        statusScreen.SetMessage("Synchronising player with realm…");
                    else if (runtimeReleased)
                        statusScreen.SetMessage("Filling in the land…");
                    else if (_session.Runtime is { } runtime)
                    {
                        int ready = runtime.StreamerReadyCount, total = runtime.StreamerChunkCount;
                        if (total > 0)
                            statusScreen.SetMessage($"Building terrain ({ready}/{total} chunks)…");
                    }
                }
                // BuildHud returns at once after the first call, so calling it every frame only
                // creates the HUD once.
                BuildHud();  // the HUD stays behind it, built but hidden
                _hud?.AttachInventoryIfReady();
            }
        }
        UpdateRespawnLoading();
    }

    void LoadCursors()
    {
        string path = "res://Data/Cursors.json";
        if (!Godot.FileAccess.FileExists(path))
            return;

        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        var json = new Godot.Json();
        if (json.Parse(file.GetAsText()) == Godot.Error.Ok)
        {
            var cursors = json.Data.AsGodotArray();
            foreach (var cursor in cursors)
            {
                var dict = cursor.AsGodotDictionary();
                string shapeStr = dict[Interned.Key("shape")].AsString();
                float hotX = dict["hotspot_x"].AsSingle();
                float hotY = dict["hotspot_y"].AsSingle();
                var hotspot = new Godot.Vector2(hotX, hotY);

                if (System.Enum.TryParse(shapeStr, out Godot.Input.CursorShape shape))
                {
                    if (dict.ContainsKey("frames"))
                    {
                        var frames = dict["frames"].AsGodotArray();
                        var images = new Godot.Image[frames.Count];
                        for (int i = 0; i < frames.Count; i++)
                        {
                            images[i] = Godot.GD.Load<Godot.Texture2D>(frames[i].AsString())?.GetImage();
                        }

                        // Animated cursors without an "fps" entry run at 8 frames a second.
                        float fps = dict.ContainsKey("fps") ? dict["fps"].AsSingle() : 8.0f;

                        _animatedCursors.Add(new CursorAnimData
                        {
                            Shape = shape,
                            Frames = images,
                            Hotspot = hotspot,
                            Fps = fps,
                            Timer = 0.0f,
                            CurrentFrame = 0
                        });

                        if (images.Length > 0 && images[0] != null)
                        {
                            Godot.Input.SetCustomMouseCursor(images[0], shape, hotspot);
                        }
                    }
                    else if (dict.ContainsKey("texture"))
                    {
                        string tex = dict["texture"].AsString();
                        var textureRes = Godot.GD.Load<Godot.Texture2D>(tex);
                        if (textureRes != null)
                        {
                            Godot.Input.SetCustomMouseCursor(textureRes, shape, hotspot);
                        }
                    }
                }
            }
        }
        // Processing stays on only for animated cursors. OnSessionReady switches it on again for
        // the loading checks.
        SetProcess(_animatedCursors.Count > 0);
    }

    /// <summary>Show the screen named at launch, else the main menu.</summary>
    void ShowNamedScreen(string name)
    {
        ShowMenuScenery();
        bool haveCharacter = CharacterStore.Selected != null;
        switch (name)
        {
            case "characters": Show(new CharacterScreen { OnBack = ShowMainMenu }); break;
            case "settings": Show(new SettingsScreen { OnClose = ShowMainMenu }); break;
            case "controls":
            case "gamepad":
                Show(new SettingsScreen { OnClose = ShowMainMenu, OpenOnControls = true,
                    OpenOnGamepad = name == "gamepad" });
                break;
            case "help": ShowHelp();  break;
            case "credits": Show(new CreditsScreen { OnClose = ShowMainMenu }); break;
            default:
                // Example: "credits-3" opens the credits on page 3. A non-numeric suffix falls
                // through to the checks below and ends at the main menu.
                if (name != null
                    && name.StartsWith("credits-", System.StringComparison.Ordinal)
                    && int.TryParse(name["credits-".Length..], out int creditsPage))
                {
                    Show(new CreditsScreen { OnClose = ShowMainMenu, StartPage = creditsPage });
                    break;
                }
                // "worlds", "host" and "join" need a selected character, otherwise the main menu
                // shows instead.
                if (name is "update" or "updates")
                    Show(new UpdateScreen { OnClose = ShowMainMenu });
                else if (name == "worlds" && haveCharacter) ShowWorlds();
                else if (name == "host" && haveCharacter) ShowCreateWorld();
                else if (name == "join" && haveCharacter) ShowJoinSetup();
                else ShowMainMenu();
                break;
        }
    }

    /// Signed-in accounts carry official Survivors; bring them onto this
    /// device whenever the sign-in changes.
    static async void SyncOfficialSurvivors()
    {
        if (!PlayerLogin.SignedIn)
            return;
        string problem = await AccountCharacters.SyncAsync();
        // An empty problem string means the sync succeeded.
        if (problem.Length > 0)
            GD.Print($"[account] official survivors not synced: {problem}");
    }

    /// <summary>`-name`, or an existing character, or create one.</summary>
    static CharacterProfile LaunchCharacter()
    {
        string name = LaunchOptions.PlayerName.Length > 0
            ? LaunchOptions.PlayerName : GameSettings.PlayerName;
        var character = CharacterStore.Selected;
        if (character == null)
        {
            // With no character stored, one is created under the launch name and selected.
            character = CharacterStore.Create(name, BodyType.Male);
            CharacterStore.Select(character);
        }
        else if (LaunchOptions.PlayerName.Length > 0)
        {
            // A `-name` with an existing character yields a renamed copy for this launch only. The
            // shown code neither stores nor selects it.
            character = new CharacterProfile
            {
                Id = character.Id, CreatedUnix = character.CreatedUnix,
                Name = CharacterProfile.SanitiseName(name), Body = character.Body,
                Look = character.Look,
            };
        }
        return character;
    }

    /// <summary>`-host` / `-solo` / `-world …`: the request that menu would send.</summary>
    static SessionRequest AutoStartRequest()
    {
        var character = LaunchCharacter();

        // `-world NAME` picks the preset; the library continues its saved
        // world, or starts a fresh one.
        var preset = WorldCatalog.Resolve(LaunchOptions.World);
        var record = WorldLibrary.Continue(preset.Id,
            $"{character.Name}'s world",
            LaunchOptions.Difficulty);
        GD.Print($"[boot] autostart world '{record.Name}' " +
                 $"(preset '{record.PresetId}', seed {record.Seed}, " +
                 $"{DifficultyRules.Name(record.Difficulty)})");

        return new SessionRequest
        {
            Role = SessionRole.Host,
            WorldId = record.WorldId,
            Seed = record.Seed,
            PresetId = record.PresetId,
            Difficulty = record.Difficulty,
            Features = record.Features,
            Cycle = record.Cycle,
            Port = LaunchOptions.Port,
            MaxPlayers = LaunchOptions.MaxPlayers,
            Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
            Password = LaunchOptions.Password.Length > 0 ? LaunchOptions.Password : GameSettings.HostPassword,
            SessionName = LaunchOptions.SessionName.Length > 0 ? LaunchOptions.SessionName : record.Name,
            LocalCharacter = character,
        };
    }

    /// <summary>
    /// `-continue`: host the most recently played world again with the
    /// launch character. Falls back to the main menu if no world has been
    /// played yet.
    /// </summary>
    void TryContinueLast()
    {
        var record = WorldLibrary.LastPlayed;
        if (record == null)
        {
            GD.Print("[boot] -continue: no last session found; showing main menu.");
            ShowMainMenu();
            return;
        }
        var character = LaunchCharacter();
        GD.Print($"[boot] -continue: resuming '{record.Name}' (preset '{record.PresetId}', seed {record.Seed})");
        StartSession(new SessionRequest
        {
            Role = SessionRole.Host,
            WorldId = record.WorldId,
            Seed = record.Seed,
            PresetId = record.PresetId,
            Difficulty = record.Difficulty,
            Features = record.Features,
            Cycle = record.Cycle,
            Port = LaunchOptions.Port,
            MaxPlayers = LaunchOptions.MaxPlayers,
            Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
            Password = LaunchOptions.Password.Length > 0 ? LaunchOptions.Password : GameSettings.HostPassword,
            SessionName = LaunchOptions.SessionName.Length > 0 ? LaunchOptions.SessionName : record.Name,
            LocalCharacter = character,
        });
    }

    /// <summary>
    /// Bring the menu scenery up without clearing dialogs or the loading
    /// curtain.
    /// </summary>
    void ShowMenuScenery() => EnsureMenuScenery();

    /// <returns>Mist veil fade time for <see cref="CoverAsync"/>.</returns>
    float ShowLoadingBackdrop(float fadeSeconds = 0.55f)
    {
        // Bumping the id abandons any menu scenery load in flight. The loading backdrop replaces
        // it, and the load must not part the veil afterwards.
        _sceneryLoadId++;
        // Fade the mist in only when scenery or a session is on screen behind
        // it; from a blank start it snaps in.
        bool snapFromInSession = (_menuScenery != null && GodotObject.IsInstanceValid(_menuScenery) && _menuScenery.Visible)
            || (_session != null && GodotObject.IsInstanceValid(_session));
        // With no backdrop this yields 0, and CoverAsync then skips its timed wait.
        float mistSeconds = _backdrop?.ShowMistVeil(snapFromInSession ? fadeSeconds : 0f) ?? 0f;
        _backdrop?.SetView(MenuView.Loading, 1f);
        _backdrop?.SetDim(0.18f, 0.25f);
        return mistSeconds;
    }

    async System.Threading.Tasks.Task CoverAsync(float fadeSeconds)
    {
        float mistHold = ShowLoadingBackdrop(fadeSeconds);
        // Headless or detached, the cover returns without awaiting anything, so callers continue
        // in the same call.
        if (LaunchOptions.Headless || !IsInsideTree())
            return;
        var tree = GetTree();
        if (mistHold > 0f)
            await ToSignal(tree.CreateTimer(mistHold, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // Wait one processed frame and then its post-draw, so the cover is actually on screen
        // before the caller does heavy work.
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
    }

    void FadeOutHud(float seconds)
    {
        var hud = _hud;
        if (hud == null || !GodotObject.IsInstanceValid(hud))
            return;
        hud.ExternalMenuOpen = true;  // freeze gameplay logic under the fade
        var tween = hud.CreateTween();
        // Durations are clamped to at least 0.05 s.
        tween.TweenProperty(hud, "modulate:a", 0f, System.Math.Max(seconds, 0.05f));
        // Hidden only after the fade ends, so the HUD still draws while it fades.
        tween.TweenCallback(Godot.Callable.From(() => hud.Visible = false));
    }

    /// <summary>
    /// Shows the HUD again and fades it in.
    /// </summary>
    void RestoreHud(float seconds)
    {
        if (_hud == null || !GodotObject.IsInstanceValid(_hud))
            return;
        // Alpha is zeroed before the HUD becomes visible, so no frame shows it at full strength
        // before the fade.
        _hud.Modulate = new Color(1, 1, 1, 0f);
        _hud.Visible = true;
        _hud.ExternalMenuOpen = false;
        _hud.CreateTween().TweenProperty(_hud, "modulate:a", 1f, System.Math.Max(seconds, 0.05f));
    }

    /// <summary>
    /// Shows the existing menu scenery again, or starts loading a new one
    /// behind the mist veil.
    /// </summary>
    void EnsureMenuScenery()
    {
        if (LaunchOptions.Headless)
            return;
        if (_menuScenery != null && GodotObject.IsInstanceValid(_menuScenery))
        {
            _menuScenery.Visible = true;
            _menuScenery.ProcessMode = Node.ProcessModeEnum.Inherit;
            _menuScenery.RefreshAutoSeason();
            // The veil parts here only for scenery that has finished building.
            if (_menuScenery.IsBuilt && _backdrop != null && _backdrop.Visible)
                _backdrop.HideBackdrop();
            return;
        }

        // A fresh menu scenery: cut from black, so the whole menu comes up
        // together instead of snapping in bit by bit.
        _backdrop?.ShowMistVeil(0f);
        _backdrop?.SetView(MenuView.MainMenu, 0.45f);
        // Pre-increment, so every older load compares against a newer id and stops.
        LoadMenuSceneryAsync(++_sceneryLoadId);
    }

    /// <summary>
    /// Loads a menu scenery sample, its grass and props on the threaded
    /// loader, instantiates it under the backdrop, waits until it is built
    /// and then parts the veil. Asynchronous so the curtain paints first and
    /// the load never hitches a frame.
    /// </summary>
    async void LoadMenuSceneryAsync(int loadId)
    {
        var tree = GetTree();
        if (tree == null)
            return;
        if (MenuTrace.Enabled)
            AddChild(MenuTrace.CreateWatcher());
        MenuTrace.Mark("scenery load queued");
        Zalteno.Core.World.Weather.Precipitation.PrebakeFlakeAtlas();
        // Let the curtain show up before the scenery load starts.
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // After each await, the load is abandoned if it was superseded or the app left the tree
        // meanwhile.
        if (loadId != _sceneryLoadId || !IsInsideTree())
            return;
        int sampleId = MenuTerrain.PickSampleId(_lastMenuSampleId);
        _lastMenuSampleId = sampleId;
        string scenePath = MenuTerrain.GetScenePath(sampleId);
        // Falls back to the first sample scene. If even that is missing, nothing loads and the
        // veil stays drawn.
        if (!ResourceLoader.Exists(scenePath))
        {
            scenePath = "res://Scenes/Menu/MenuScenery_1.tscn";
            if (!ResourceLoader.Exists(scenePath))
                return;
        }
        // Request the scene, its grass MultiMesh and the sample's props
        // together on the threaded loader.
        string grassPath = MenuTerrain.GetGrassMeshPath(sampleId);
        string propsPath = MenuTerrain.GetPropsScenePath(sampleId);
        var paths = new System.Collections.Generic.List<string> { scenePath };
        if (ResourceLoader.Exists(grassPath))
            paths.Add(grassPath);
        if (ResourceLoader.Exists(propsPath))
            paths.Add(propsPath);
        MenuTrace.Mark("threaded load requested: " + string.Join(", ", paths));
        var loaded = await LoadThreadedAsync(tree, paths);
        MenuTrace.Mark("threaded load done");
        if (loadId != _sceneryLoadId || !IsInsideTree())
            return;
        if (!loaded.TryGetValue(scenePath, out var resource) || resource is not PackedScene scene)
            return;

        // Resources the props need on first use are loaded up front too.
        var firstUse = MenuTerrain.FirstUsePaths(loaded.GetValueOrDefault(propsPath) as PackedScene);
        MenuTrace.Mark($"first-use load requested: {firstUse.Count} file(s)");
        var firstUseLoaded = await LoadThreadedAsync(tree, firstUse);
        MenuTrace.Mark("first-use load done");
        if (loadId != _sceneryLoadId || !IsInsideTree())
            return;

        MenuTrace.Time("instantiate scenery", () => _menuScenery = scene.Instantiate<MenuTerrain>());
        _menuScenery.PreloadedGrass = loaded.GetValueOrDefault(grassPath) as MultiMesh;
        _menuScenery.PreloadedProps = loaded.GetValueOrDefault(propsPath) as PackedScene;
        MenuTrace.Time("add scenery to tree (_Ready)", () => AddChild(_menuScenery));
        MoveChild(_menuScenery, 0);  // under the backdrop and all menu UI
        MenuTrace.Mark("scenery in tree; building over frames");
        // The loop also ends if the scenery was freed before it finished building.
        while (GodotObject.IsInstanceValid(_menuScenery) && !_menuScenery.IsBuilt)
        {
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            if (loadId != _sceneryLoadId || !IsInsideTree())
                return;
        }
        // Keep the first-use loads referenced until here, then give the
        // scenery a moment behind the veil before parting it.
        System.GC.KeepAlive(firstUseLoaded);
        // This timer, unlike the cover timer, is not processAlways, so it waits while the tree is
        // paused.
        var warmTimer = tree.CreateTimer(0.35);
        await ToSignal(warmTimer, SceneTreeTimer.SignalName.Timeout);
        if (loadId != _sceneryLoadId || !IsInsideTree())
            return;
        MenuTrace.Mark("veil parting");
        _backdrop?.HideBackdrop();
    }

    /// <summary>
    /// Request a set of resources on the threaded loader and await them all,
    /// polling once a frame instead of blocking the main thread on serial
    /// disk reads. Returns whatever loaded; callers decide what a missing
    /// path means.
    /// </summary>
    static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, Resource>> LoadThreadedAsync(
        SceneTree tree, System.Collections.Generic.List<string> paths)
    {
        var pending = new System.Collections.Generic.List<string>();
        foreach (var path in paths)
        {
            // CacheMode.Reuse hands back an already cached copy. A path that cannot be requested
            // is warned about and left out of the result.
            if (ResourceLoader.LoadThreadedRequest(path, "", useSubThreads: false, ResourceLoader.CacheMode.Reuse) == Error.Ok)
                pending.Add(path);
            else
                GD.PushWarning($"[menu] could not request {path}");
        }
        var loaded = new System.Collections.Generic.Dictionary<string, Resource>();
        while (pending.Count > 0)
        {
            // Walk backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                string path = pending[i];
                var status = ResourceLoader.LoadThreadedGetStatus(path);
                if (status == ResourceLoader.ThreadLoadStatus.InProgress)
                    continue;
                pending.RemoveAt(i);
                // LoadThreadedGet collects the finished resource. A failed or empty load is warned
                // about and its path is absent from the dictionary.
                if (status == ResourceLoader.ThreadLoadStatus.Loaded && ResourceLoader.LoadThreadedGet(path) is { } resource)
                    loaded[path] = resource;
                else
                    GD.PushWarning($"[menu] could not load {path} ({status})");
            }
            // An empty path list returns an empty dictionary without waiting a frame.
            if (pending.Count > 0)
                await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        return loaded;
    }

    void UnloadMenuScenery()
    {
        _sceneryLoadId++;
        if (_menuScenery != null && GodotObject.IsInstanceValid(_menuScenery))
            _menuScenery.QueueFree();
        // Null even when the node was already invalid, so EnsureMenuScenery starts a fresh load
        // next time.
        _menuScenery = null;
    }

    // Dev builds: step the menu season on the terrain and the backdrop.
    string CycleMenuSeason()
    {
        if (_menuScenery != null && GodotObject.IsInstanceValid(_menuScenery))
        {
            var label = _menuScenery.CycleSeason();
            _backdrop?.SetSeason(_menuScenery.SeasonPreset);
            return label;
        }
        // No scenery loaded: only the backdrop's season steps. With no backdrop either, this
        // returns an empty string.
        return _backdrop?.CycleSeason() ?? string.Empty;
    }

    // ---- Screens. The menu scenery already stands behind every panel. ----

    void ShowMainMenu()
    {
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        ShowMenuScenery();
        Show(new MainMenuScreen
        {
            SeasonStyle = Zalteno.Core.World.Gen.WorldPreset.DevBuild
                ? _menuScenery?.SeasonDisplayName ?? _backdrop?.SeasonDisplayName
                : null,
            OnCycleSeason = Zalteno.Core.World.Gen.WorldPreset.DevBuild ? CycleMenuSeason : null,
            OnContinue = () =>
            {
                // Resume the last survivor+world without the worlds screen.
                if (CharacterStore.Selected != null && GameSettings.LastWorldSeed != 0)
                    StartSession(AutoStartRequest());
                else
                    ShowWorlds();  // first run: pick a world to start
            },
            OnWorlds = ShowWorlds,
            OnJoin = ShowJoinSetup,
            OnCharacters = () =>
            {
                ShowMenuScenery();
                Show(new CharacterScreen { OnBack = ShowMainMenu });
            },
            OnSettings = () =>
            {
                ShowMenuScenery();
                Show(new SettingsScreen { OnClose = ShowMainMenu });
            },
            OnHelp = ShowHelp,
            OnCredits = () =>
            {
                ShowMenuScenery();
                Show(new CreditsScreen { OnClose = ShowMainMenu });
            },
            OnAccount = () =>
            {
                ShowMenuScenery();
                Show(new LoginScreen { OnBack = ShowMainMenu });
            },
            OnUpdate = () =>
            {
                ShowMenuScenery();
                Show(new UpdateScreen { OnClose = ShowMainMenu });
            },
            OnQuit = () =>
            {
                Show(new StatusScreen { Heading = "Quitting", Message = "Shutting down..." });
                Quitting.Quit(GetTree());
            },
        });
    }

    /// <summary>Help screen; Back returns to the Main Menu.</summary>
    void ShowHelp()
    {
        ShowMenuScenery();
        Show(new HelpScreen { OnClose = ShowMainMenu });
    }

    void ShowWorlds()
    {
        ShowMenuScenery();
        WorldLibrary.Reload();
        Show(new WorldsScreen { OnPlay = world => PlayWorld(world), OnCreate = ShowCreateWorld, OnBack = ShowMainMenu });
    }

    void ShowCreateWorld()
    {
        ShowMenuScenery();
        Show(new CreateWorldScreen { OnStart = StartSession, OnBack = ShowWorlds });
    }

    void PlayWorld(WorldRecord world)
    {
        var request = new SessionRequest
        {
            Role = SessionRole.Host,
            WorldId = world.WorldId,
            Seed = world.Seed,
            PresetId = world.PresetId,
            Difficulty = world.Difficulty,
            Features = world.Features,
            Cycle = world.Cycle,
            Port = GameSettings.HostPort,
            MaxPlayers = GameSettings.MaxPlayers,
            Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
            Password = LaunchOptions.Password.Length > 0 ? LaunchOptions.Password : GameSettings.HostPassword,
            SessionName = world.Name,
            LocalCharacter = CharacterStore.Selected,
        };
        StartSession(request);
    }

    void ShowJoinSetup()
    {
        ShowMenuScenery();
        Show(new JoinScreen
        {
            OnJoin = StartSession,
            OnNeedsOfficial = request => ShowOfficialPicker(request),
            OnBack = ShowMainMenu,
        });
    }

    /// <summary>
    /// A server that needs an official Survivor: pick which of your
    /// Survivors joins, or create an official one. Choosing starts the
    /// session with that character; cancelling returns to join setup.
    /// </summary>
    void ShowOfficialPicker(SessionRequest request, bool synced = false)
    {
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        ShowMenuScenery();
        var picker = new OfficialSurvivorScreen
        {
            Server = ServerLabel.For(request.ServerName, request.Address, request.Port),
            Tried = request.LocalCharacter,
            Choices = CharacterStore.OfficialChoices(),
            OnPick = character =>
            {
                // The picked Survivor becomes the selected character and joins.
                CharacterStore.Select(character);
                request.LocalCharacter = character;
                StartSession(request);
            },
            OnCreate = () => Show(new CharacterScreen
            {
                AwakenOfficial = true,
                OnBack = () => ShowOfficialPicker(request, synced: true),
                OnOfficialCreated = character =>
                {
                    CharacterStore.Select(character);
                    request.LocalCharacter = character;
                    StartSession(request);
                },
            }),
            OnCancel = ShowJoinSetup,
        };
        Show(picker);
        if (!synced)
            RefreshOfficialPicker(picker, request);
    }

    /// <summary>
    /// The picker paints with local Survivors first; an account's others
    /// arrive with this download and the picker is rebuilt if it still
    /// stands.
    /// </summary>
    async void RefreshOfficialPicker(OfficialSurvivorScreen picker, SessionRequest request)
    {
        // Only a change in the number of choices rebuilds the picker.
        int before = picker.Choices.Count;
        await AccountCharacters.SyncAsync();
        // A different current screen means the player already picked or went back.
        if (!GodotObject.IsInstanceValid(picker) || _screen != picker)
            return;   // a seat was chosen or back went
        if (CharacterStore.OfficialChoices().Count != before)
            ShowOfficialPicker(request, synced: true);
    }

    void Show(Godot.Control screen)
    {
        // The outgoing screen is dismissed before the new one is added. A null _screen is allowed.
        Dismiss(_screen);
        _screen = screen;
        _layer.AddChild(screen);
        if (!LaunchOptions.Headless)
            Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;  // menus need the system pointer
    }

    void ClearScreen()
    {
        Dismiss(_screen);
        _screen = null;
    }

    /// <summary>
    /// Screens that implement <see cref="MenuScreen"/> leave through their
    /// own dismissal; anything else is released at once.
    /// </summary>
    static void Dismiss(Control screen)
    {
        if (screen is MenuScreen menu)
            menu.Dismiss();
        else
            screen?.QueueFree();
    }

    void ShowError(string heading, string message)
    {
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        Show(new StatusScreen { Heading = heading, Message = message, IsError = true, OnDismiss = ShowMainMenu });
    }

    /// <summary>Live connect status from the session (refreshes the status screen label).</summary>
    void OnConnectionProgress(string progress)
    {
        if (_screen is StatusScreen status)
            status.SetMessage(progress);
    }

    /// <summary>
    /// New server attempt after a failed handshake; the status screen shows
    /// the reason and the retry count.
    /// </summary>
    void OnConnectRetrying(int retry, int retries, string reason)
    {
        if (_session == null)
            return;
        // The pair is saved on a retry as well as on ready. Clearing it afterwards leaves nothing
        // for OnQuickJoinFailed to act on later.
        if (_activeQuickJoinSave is { } quick)
        {
            GameSettings.QuickJoinTarget = quick.Target;
            GameSettings.QuickJoinPassword = quick.Password;
            GameSettings.Save();
            _activeQuickJoinSave = null;
        }
        // This replaces the "Connecting" status so each attempt shows its reason and count.
        Show(new StatusScreen { Heading = "Connecting", Message = $"{reason}\nRetrying ({retry}/{retries})…" });
    }

    void OnSessionReady()
    {
        // Events arriving after the session closed are ignored.
        if (_session == null)
            return;
        // A quick join that got this far remembers its target and the
        // entered server password.
        if (_activeQuickJoinSave is { } quick)
        {
            GameSettings.QuickJoinTarget = quick.Target;
            GameSettings.QuickJoinPassword = quick.Password;
            GameSettings.Save();
            _activeQuickJoinSave = null;
        }
        // Loading curtain until the world is ready (_Process clears it).
        Show(new StatusScreen { Heading = "Loading", Message = "Building terrain..." });
        _waitingForWorld = true;
        // LoadCursors may have switched processing off, and _Process is what lifts this curtain
        // and drives later travel covers.
        SetProcess(true);   // off when the client app idles, so turn processing on here
    }

    async void CoverLocalMove(string heading, System.Action move)
    {
        var session = _session;
        // Run the move straight away when no cover can or need be raised: no session or HUD yet,
        // the first-join curtain is up, a departure is under way, headless, or a travel cover
        // already stands, which then holds until this target is standing too.
        if (session == null || _hud == null || _waitingForWorld || _leaving
            || LaunchOptions.Headless || _respawnLoading)
        {
            move();
            return;
        }
        // Moves asked while the cover is still rising join the same batch instead of raising a
        // second cover.
        if (_coveredMoves != null)
        {
            _coveredMoves.Add(move);
            return;
        }
        _coveredMoves = new System.Collections.Generic.List<System.Action> { move };

        // Input stays off until UpdateRespawnLoading restores it as the cover lifts.
        session.LocalClient?.SetGameInputEnabled(false);
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(true, 0.3f);
        FadeOutHud(0.35f);
        await CoverAsync(0.4f);

        // OnSessionClosed may have nulled the list during the await.
        var moves = _coveredMoves ?? new System.Collections.Generic.List<System.Action>();
        _coveredMoves = null;
        // A session that ended or is being left meanwhile drops the queued moves.
        if (_session != session || !GodotObject.IsInstanceValid(session) || _leaving)
            return;
        EnterTravelLoading(heading);   // hold the cover until the target is standing
        foreach (var queued in moves)
            queued();
    }

    /// <summary>
    /// Cover a travel or respawn while the destination streams in: curtain
    /// up, HUD hidden, until <see cref="UpdateRespawnLoading"/> ends it.
    /// </summary>
    void EnterTravelLoading(string heading)
    {
        _respawnLoading = true;
        // Start of the RespawnScreenMinMs and RespawnScreenMaxMs windows.
        _respawnShownAtMs = Godot.Time.GetTicksMsec();
        if (_hud != null)
        {
            _hud.ExternalMenuOpen = true;
            _hud.Visible = false;
        }
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(true, 0.3f);
        ShowLoadingBackdrop(0.35f);
        Show(new StatusScreen { Heading = heading, Message = "Finding solid ground..." });
    }

    static bool SurroundingsSettled(WorldRuntime runtime)
        => (runtime?.Trees?.IsSettled ?? true)
        && (runtime?.Grass?.IsSettled ?? true)
        && (runtime?.Props?.IsSettled ?? true);

    void UpdateRespawnLoading()
    {
        var runtime = _session?.Runtime;
        if (runtime == null || _hud == null || _waitingForWorld || _leaving)
            return;
        // Without this, a respawn or teleport that the session does not route through
        // CoverLocalMove would show raw unloaded ground. It is skipped while a covered move is
        // still rising (_coveredMoves not null), so two covers never start together.
        if (!_respawnLoading && _coveredMoves == null && !runtime.IsPlayerReleased)
        {
            EnterTravelLoading("Loading");
            return;
        }
        if (!_respawnLoading)
            return;
        ulong elapsed = Godot.Time.GetTicksMsec() - _respawnShownAtMs;
        // Hold at least RespawnScreenMinMs, then until the surroundings are
        // settled or RespawnScreenMaxMs has passed.
        if (runtime.IsPlayerReleased && elapsed >= RespawnScreenMinMs
            && (SurroundingsSettled(runtime) || elapsed >= RespawnScreenMaxMs))
        {
            _respawnLoading = false;
            ClearScreen();
            _backdrop?.HideBackdrop(1.25f);
            RestoreHud(0.8f);
            _session.LocalClient?.SetGameInputEnabled(true);
            Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        }
    }

    // Whether the travel/respawn curtain is up.
    public bool IsRespawnLoading => _respawnLoading;

    void FinishLoading()
    {
        if (_session == null)
            return;
        ClearScreen();
        _backdrop?.HideBackdrop(1.35f);
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        BuildHud();
        RestoreHud(0.9f);                        // HUD returns, carrying the world forward
        // Enables the HUD, which BuildHud created with processing disabled.
        _hud.ProcessMode = Node.ProcessModeEnum.Inherit;
        _session.LocalClient?.SetGameInputEnabled(true);
    }

    void BuildHud()
    {
        if (_hud != null || _session == null)
            return;
        _hud = new SessionHud
        {
            Name = "SessionHud",
            Session = _session,
            OnLeave = LeaveSession,
            OnSettings = ShowSettingsOverGame,
            OnCredits = ShowCreditsOverGame,
            Visible = false,            // appears once the world is ready
            ProcessMode = Node.ProcessModeEnum.Disabled,  // held until FinishLoading enables it
        };
        _layer.AddChild(_hud);
    }

    /// <summary>
    /// Settings and credits reached from inside the pause menu: closing them
    /// hands the player back to that menu rather than to the main menu.
    /// </summary>
    void ShowSettingsOverGame() => ShowOverGame(back => new SettingsScreen
    {
        CustomBackdropAlpha = 0.22f,
        CustomBackdropBlurLod = 1.75f,
        OnClose = back,
    });

    void ShowCreditsOverGame() => ShowOverGame(back => new CreditsScreen
    {
        CustomBackdropAlpha = 0.22f,
        CustomBackdropBlurLod = 1.75f,
        OnClose = back,
    });

    void ShowOverGame(System.Func<System.Action, Control> build)
    {
        // The HUD's gameplay is frozen while a settings or credits screen sits over the game, and
        // released again when it closes.
        if (_hud != null)
            _hud.ExternalMenuOpen = true;
        _hud?.ClosePause();
        Show(build(() =>
        {
            ClearScreen();
            _hud?.ReopenPause();
            if (_hud != null)
                _hud.ExternalMenuOpen = false;
            _hud?.ApplyThemeUpdate();  // settings may have changed the theme
        }));
    }

    void ShowQuickJoin()
    {
        if (_quickJoin != null && GodotObject.IsInstanceValid(_quickJoin))
            return;
        // Take the flag only if it was clear, so closing the overlay never clears a flag that the
        // pause menu or an over-game screen set.
        if (_hud != null && GodotObject.IsInstanceValid(_hud) && !_hud.ExternalMenuOpen)
        {
            _quickJoinTookExternalMenu = true;
            _hud.ExternalMenuOpen = true;
        }
        _quickJoin = new QuickJoinScreen
        {
            Name = "QuickJoinScreen",
            InitialTarget = GameSettings.QuickJoinTarget,
            InitialPassword = GameSettings.QuickJoinPassword,
            GetCharacter = LaunchCharacter,
            OnJoin = QuickJoin,
            OnCancel = CloseQuickJoin,
        };
        _layer.AddChild(_quickJoin);
    }

    void CloseQuickJoin()
    {
        if (_quickJoin != null && GodotObject.IsInstanceValid(_quickJoin))
            _quickJoin.Dismiss();
        _quickJoin = null;
        if (_quickJoinTookExternalMenu)
        {
            _quickJoinTookExternalMenu = false;
            if (_hud != null && GodotObject.IsInstanceValid(_hud))
                _hud.ExternalMenuOpen = false;
        }
    }

    void QuickJoin(SessionRequest request, string rawTarget)
    {
        CloseQuickJoin();
        // The raw target as typed and its password. This pair is written to settings only once the
        // session reaches ready or a connect retry.
        var quickTarget = (rawTarget, request.Password);
        if (_session != null)
        {
            // Leave the current session first; OnSessionClosed starts the join.
            _pendingJoin = request;
            _pendingQuickJoinSave = quickTarget;
            LeaveSession();
            return;
        }
        _activeQuickJoinSave = quickTarget;
        StartSession(request);
    }

    void OnQuickJoinFailed()
    {
        // Worked case: settings hold target "a" with a password, and a quick join to "b" fails
        // before ready. The stored password is wiped and "a" stays. A quick join that reached
        // ready or a retry has already cleared _activeQuickJoinSave, so nothing changes then.
        if (_activeQuickJoinSave is { } quick
            && !string.Equals(quick.Target, GameSettings.QuickJoinTarget, System.StringComparison.OrdinalIgnoreCase)
            && GameSettings.QuickJoinPassword.Length > 0)
        {
            // A failed address can carry an earlier target's password. Keep a
            // target a real session accepted, and discard the bad pair.
            GameSettings.QuickJoinPassword = string.Empty;
            GameSettings.Save();
        }
        _activeQuickJoinSave = null;
    }

    async void LeaveSession()
    {
        if (_leaving)
            return;
        _leaving = true;
        var leaving = _session;

        _session?.LocalClient?.SetGameInputEnabled(false);  // input held at exit must not leak into the menu
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(true, 0.35f);
        ClearScreen();              // the pause menu must not animate away behind the curtain
        FadeOutHud(0.45f);
        await CoverAsync(0.45f);    // backdrop fades up; HUD gone first
        // A session that changed while the cover rose abandons this departure.
        if (_session != leaving)
            return;

        Show(new StatusScreen { Heading = "Leaving", Message = "Disconnecting..." });
        if (!LaunchOptions.Headless)
        {
            // Let the "Leaving" status draw before Leave runs.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
        // Leave raises Closed, whose handler resets _leaving and chooses the next screen.
        if (_session == leaving && leaving != null && GodotObject.IsInstanceValid(leaving))
            leaving.Leave("");  // triggers OnSessionClosed -> main menu
        else
        {
            // No Closed event will follow this branch, so reset the flag here.
            _leaving = false;
            ShowMainMenu();  // session gone while covering
        }
    }

    void ShowPasswordPrompt(SessionRequest request, bool wasWrong)
    {
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(false, 0.45f);
        ShowMenuScenery();
        Show(new PasswordScreen
        {
            Server = ServerLabel.For(request.ServerName, request.Address, request.Port),
            WasWrong = wasWrong,
            OnCancel = ShowMainMenu,
            OnSubmit = password =>
            {
                // The original request is retried with the new password in place.
                request.Password = password;
                StartSession(request);
            },
        });
    }

    void OnSessionClosed(string reason)
    {
        // Reset every per-session flag first. The branches below may start a new session at once,
        // and stale flags would block or mis-cover it.
        _waitingForWorld = false;
        _worldReleasedAtMs = 0;
        _respawnLoading = false;
        _coveredMoves = null;
        _leaving = false;
        NetworkService.Instance.ConnectRetrying -= OnConnectRetrying;

        // Read everything needed from the closing session before the handlers are detached and
        // _session is nulled below.
        var passwordProblem = _session?.PasswordProblem ?? PasswordProblem.None;
        bool needsOfficial = _session?.NeedsOfficialSurvivor ?? false;
        var lastRequest = _lastRequest;
        if (_session != null)
        {
            _session.WorldReady -= OnSessionReady;
            _session.Closed -= OnSessionClosed;
            _session.ConnectionProgress -= OnConnectionProgress;
            _session.CoverLocalMove = null;
            _session = null;
        }
        _hud?.QueueFree();
        _hud = null;
        CloseQuickJoin();
        OnQuickJoinFailed();
        // This must run after OnQuickJoinFailed above, which clears _activeQuickJoinSave. The
        // pending pair is restored here only afterwards, so it survives into the new join.
        if (_pendingJoin is { } pendingJoin)
        {
            _pendingJoin = null;
            var quick = _pendingQuickJoinSave;
            _pendingQuickJoinSave = null;
            _activeQuickJoinSave = quick;
            StartSession(pendingJoin);
        }
        else if (passwordProblem != PasswordProblem.None && lastRequest is { Role: SessionRole.Join })
            ShowPasswordPrompt(lastRequest, wasWrong: passwordProblem == PasswordProblem.Wrong);
        else if (needsOfficial && lastRequest is { Role: SessionRole.Join, LocalCharacter: not null })
            // No usable seat for this character: choose or create an official Survivor.
            ShowOfficialPicker(lastRequest);
        else if (reason.Length > 0)
        {
            // This also bumps _sceneryLoadId, so no scenery load parts the veil over the error.
            ShowLoadingBackdrop(0f);   // keep the loading backdrop behind the error
            ShowError("Session ended", reason);
        }
        else
            ShowMainMenu();  // hosting, or left a world: back to the menus
    }

    /// <summary>Asks the router over UPnP to forward the hosted port, as the Open Router Port
    /// setting says, and logs what it answered.</summary>
    static async void OpenRouterPort(int port)
    {
        var result = await PortForwarding.TryOpenAsync(port);
        GD.Print($"[client] UPnP: {result.Message}");
    }

    async void StartSession(SessionRequest request)
    {
        if (_starting)
            return;   // double-tap on Play would spawn two sessions and bind twice
        _starting = true;
        // Hosting fades the music over 0.45 s, joining over 0.3 s.
        Zalteno.Core.Audio.MusicDirector.Instance?.SetLoading(true, request.Role == SessionRole.Host ? 0.45f : 0.3f);
        if (request.Role == SessionRole.Host)
        {
            // Marking the world played makes it the one WorldLibrary.LastPlayed and `-continue`
            // find.
            var world = WorldLibrary.Find(request.PresetId, request.Seed);
            if (world != null)
                WorldLibrary.MarkPlayed(world);   // most recent first
        }
        GD.Print($"[client] StartSession: {request.Role} to {request.Address}:{request.Port} (character={request.LocalCharacter?.Name})");
        try
        {
            ClearScreen();      // join setup / pause menu must not animate off over the curtain
            await CoverAsync(request.Role == SessionRole.Host ? 0.5f : 0.4f);
            Show(new StatusScreen
            {
                Heading = request.Role == SessionRole.Host ? "Loading" : "Connecting",
                Message = request.Role == SessionRole.Host
                    ? "Building the world..." : $"Contacting {request.ServerDisplay}…",
            });
            if (!LaunchOptions.Headless)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);     // the "Connecting" label must reach the screen before we block on the handshake
            }
        }
        finally
        {
            // Cleared once the curtain and status are drawn. Everything after this point runs in
            // the same call with no await, so a repeat Play cannot slip in before Launch.
            _starting = false;
        }

        // This also bumps _sceneryLoadId, so a menu scenery load still in flight discards itself
        // instead of instantiating under the session.
        UnloadMenuScenery();

        // A host picks a free UDP port near the requested one.
        if (request.Role == SessionRole.Host && !request.LocalOnly)
        {
            int basePort = request.Port;
            // A negative result means no nearby port is free. The log below names the range
            // basePort to basePort+5.
            int picked = PortCheck.PickHostPort(basePort, PortCheck.IsFreeLocally);
            if (picked < 0)
            {
                // LocalOnly still starts the session; only remote joins are impossible.
                GD.Print($"[client] UDP ports {basePort}-{basePort + 5} are all in use; hosting local-only (nobody can join)");
                request.LocalOnly = true;
            }
            else if (picked != basePort)
            {
                GD.Print($"[client] UDP port {basePort} is in use; hosting on {picked} instead");
                request.Port = picked;
            }
        }

        GD.Print($"[client] Launching GameSession for {request.Address}:{request.Port}...");
        // Launch runs in this call. A null result comes with the reason in error.
        var session = GameSession.Launch(GetTree(), request, out string error);
        if (session == null)   // e.g. the host port was grabbed in the window above
        {
            GD.PrintErr($"[client] GameSession.Launch failed: {error}");
            OnQuickJoinFailed();
            ShowError("Could not start", error);
            return;
        }
        GD.Print("[client] GameSession launched successfully.");
        if (request.Role == SessionRole.Host && !request.LocalOnly && GameSettings.OpenRouterPort)
            OpenRouterPort(request.Port);
        // Handlers are attached only after a successful launch. OnSessionReady and
        // OnConnectRetrying return early while _session is null.
        _session = session;
        _lastRequest = request;
        session.WorldReady += OnSessionReady;
        // Headless sessions get no cover callback.
        if (!LaunchOptions.Headless)
            session.CoverLocalMove = CoverLocalMove;
        session.Closed += OnSessionClosed;
        session.ConnectionProgress += OnConnectionProgress;
        if (request.Role == SessionRole.Join)
        {
            // NetworkService outlives any one session, so remove the handler before adding it.
            // Otherwise every join would stack one more OnConnectRetrying call. OnSessionClosed
            // removes it again.
            NetworkService.Instance.ConnectRetrying -= OnConnectRetrying;
            NetworkService.Instance.ConnectRetrying += OnConnectRetrying;
        }
    }
}
