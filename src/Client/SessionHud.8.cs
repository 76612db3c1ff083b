using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Client.Status;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client;

/// <summary>
///     In-world heads-up display. It holds the F3 debug readout of the session, the server and the local
///     player (position, biome, terrain, time, weather), refreshed a few times a second. It also holds the
///     chat and command line, the action log, the crosshair, and the inventory, crafting, map, pause and
///     death screens.
/// </summary>
public sealed partial class SessionHud : Control
{
    private const string ToggleAction = "inventory";
    private const string CraftAction  = "crafting";
    private int _commandHistoryCursor;
    private string _stashedChatInput = string.Empty;
    private readonly List<string> _commandHistory = new();
    private const int MaxHistory = 50;
    private readonly ConsoleCommands _commands = new(() => { });

    /// <summary>The log stays at full brightness for this many seconds after the last chat line prints or
    /// a sender speaks. It then fades over the fade time and becomes invisible.</summary>
    private const double ChatDisplayHoldSeconds  = 10d;
    private const double ChatDisplayFadeSeconds  = 10d;
    private double _chatDisplayTimer;

    private TabCompleter _completer = null!;

    private Label _debugInfo    = null!;
    private RichTextLabel _chatLog = null!;
    private ActionLogView _actionLog = null!;
    private LineEdit _chatInput = null!;
    private PauseScreen? _pause;
    private DeathScreen? _deathScreen;
    private HotbarView _hotbar = null!;
    private PickupPrompt _prompt = null!;
    private InventoryScreen? _bag;
    private CraftingScreen? _crafting;
    private Control? _crosshair;
    private PlayerInventory? _carried;
    private NavVitalsCluster _navVitals = null!;
    private VitalBarsView? _vitalBars => _navVitals?.VitalBars;
    private CreatureVitalsView _creatureVitals = null!;
    private EquippedView _equippedView   = null!;
    private StatusEffectsView _statusEffects = null!;
    private bool _keysBound;
    private double _infoTimer;

    private const string MapAction = "world_map";
    private WorldMapScreen? _map;

    public required GameSession Session { get; init; }
    public required Action OnLeave { get; init; }
    public required Action OnSettings { get; init; }

    private MinimapView? _minimap => _navVitals?.Minimap;

    public IReadOnlyList<string>  CommandHistory => _commandHistory;

    internal double ChatDisplayTimer => _chatDisplayTimer;

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
        // Children added later draw above earlier ones, so the crosshair, added last, sits on top
        // of the other HUD views.
        BuildCreatureVitals();
        BuildInfoPanel();
        BuildChat();
        BuildNavVitals();
        BuildStatusEffects();
        BuildEquipped();
        BuildCrosshair();
        // Both handlers are removed again in _ExitTree.
        Session.ChatReceived += AppendChat;
        Session.RosterChanged += RefreshInfo;
        RefreshInfo();
    }

    public override void _ExitTree()
    {
        Session.ChatReceived -= AppendChat;
        Session.RosterChanged -= RefreshInfo;
        if (_carried is not null) _carried.Notice -= AppendNotice;
    }

    public override void _Process(double delta)
    {
        // The timer starts at 0, so the first frame refreshes at once.
        _infoTimer -= delta;
        if (_infoTimer <= 0)
        {
            // Refresh every quarter-second.
            _infoTimer = 0.25;
            RefreshInfo();
        }

        UpdateChatFade(delta);

        ReadMapKeys();
        ReadInventoryKeys();
        UpdateDeathScreen();
        // GUI state (bag/map/pause/chat opening or closing) and body life are folded into the derived
        // flag here. The body's input follows the screen state and does not depend on which code ran last.
        if (Session?.LocalClient is { } intended
            && (intended.GameInputEnabled != GameInputWanted()
                || intended.Body is { } intendedBody && intendedBody.InputEnabled != GameInputWanted()))
            RefreshGameInput();
        // Body and vitals are re-read every frame, so the views follow a respawned body without
        // any rebinding.
        if (_navVitals is not null)
        {
            _navVitals.Body   = Session?.LocalClient?.Body;
            _navVitals.Vitals = Session?.LocalClient?.Vitals;
        }
        if (_statusEffects is not null)
        {
            _statusEffects.Body   = Session?.LocalClient?.Body;
            _statusEffects.Vitals = Session?.LocalClient?.Vitals;
        }
    }

    public override void _Input(InputEvent @event)
    {
        // The LineEdit control handles printable shell editing (typing, Backspace/Delete/arrows/Home/End,
        // Ctrl+A). Input() runs before Control GUI events, unlike UnhandledInput. Up/Down/Tab are caught
        // here while the line has focus; otherwise the LineEdit would take them first.
        if (_chatInput.Visible && (_chatInput.HasFocus() || !_chatInput.IsInsideTree())
            && @event is InputEventKey chatKey && chatKey.Pressed)
        {
            // Some key events carry only a physical keycode, so fall back to it and the arrow and
            // Tab checks still match.
            Key chatKeycode = chatKey.Keycode == Key.None ? chatKey.PhysicalKeycode : chatKey.Keycode;
            if (chatKeycode == Key.Up)
            {
                RecallChatHistory(-1);
                // Marking the key handled stops it from reaching the focused LineEdit, which would
                // otherwise move its caret instead of recalling history.
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (chatKeycode == Key.Down)
            {
                RecallChatHistory(1);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            if (chatKeycode == Key.Tab)
            {
                _completer.HandleTab(_chatInput, AppendChatLog, chatKey.ShiftPressed);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            // Shift+Tab can arrive as Backtab rather than Tab with Shift held, so it also steps
            // the completion backwards.
            if (chatKeycode == Key.Backtab)
            {
                _completer.HandleTab(_chatInput, AppendChatLog, true);
                GetViewport()?.SetInputAsHandled();
                return;
            }
        }

        // Echo events from a held key are dropped, so holding F3 or F2 does not toggle over and
        // over.
        if (@event is not InputEventKey keyEvent || !keyEvent.Pressed || keyEvent.Echo)
            return;

        // F3 shows or hides the debug readout.
        if (keyEvent.Keycode == Key.F3)
        {
            _debugInfo.Visible = !_debugInfo.Visible;
            // RefreshInfo does nothing while the readout is hidden, so refresh now rather than
            // showing stale text for up to a quarter-second.
            if (_debugInfo.Visible)
                RefreshInfo();
            GetViewport().SetInputAsHandled();
            return;
        }

        // F12 takes a screenshot of the current viewport. It is saved to
        // <Pictures>/Zalteno Screenshots/zalteno_<timestamp>.png, and the absolute path is copied
        // to the OS clipboard. The key is on the always-on HUD, so it works in any game state
        // (in-world, paused, inventory open).
        if (keyEvent.Keycode == Key.F12)
        {
            // Fire and forget. The capture finishes in a later frame, and its outcome is reported
            // through the action log.
            _ = CaptureScreenshot();
            GetViewport().SetInputAsHandled();
            return;
        }

        // F2 steps the weather override: auto → storm → clear → back to auto.
        if (keyEvent.Keycode == Key.F2)
        {
            var weatherManager = WeatherManager.Instance;
            if (weatherManager is not null)
            {
                if (weatherManager.Mode == WeatherManager.WeatherMode.Auto)
                    weatherManager.SetWeatherType(WeatherType.Storm, true);
                else if (weatherManager.CurrentWeather == WeatherType.Storm)
                    weatherManager.SetWeatherType(WeatherType.Clear, true);
                else
                    weatherManager.ClearOverride();
            }
            GetViewport().SetInputAsHandled();
            return;
        }

        // Esc closes overlays one at a time. It opens the pause menu only when nothing else is
        // open, and closes the menu when the menu is the thing that is open.
        if (keyEvent.Keycode == Key.Escape)
        {
            if (_map is not null)       CloseMap();
            else if (_crafting is not null) CloseCrafting();
            else if (_bag is not null)      CloseBag();
            else                            TogglePause();
            GetViewport().SetInputAsHandled();
            return;
        }

        // "/" opens the line in command mode and Enter opens it for chat. Neither works while a
        // line is already open or the pause menu is up.
        if (keyEvent.Keycode == Key.Slash)
        {
            // When the line is already open, the key is not marked handled, so "/" reaches the
            // LineEdit as a typed character.
            if (!_chatInput.Visible && _pause is null)
            {
                OpenChat("/");
                GetViewport().SetInputAsHandled();
            }
            return;
        }
        if (keyEvent.Keycode is Key.Enter or Key.KpEnter)
        {
            if (!_chatInput.Visible && _pause is null)
            {
                OpenChat();
                GetViewport().SetInputAsHandled();
            }
            return;
        }
    }

    private async Task CaptureScreenshot()
    {
        string dir = OS.GetSystemDir(OS.SystemDir.Pictures, true).PathJoin("Zalteno Screenshots");
        Error makeDirError = DirAccess.MakeDirRecursiveAbsolute(dir);
        // An existing folder is fine, because every capture after the first finds it already made.
        if (makeDirError != Error.Ok && makeDirError != Error.AlreadyExists)
        {
            GD.PushWarning($"Screenshot: could not create {dir} ({makeDirError})");
            AppendNotice("Screenshot failed");
            return;
        }

        // The colons in the timestamp become dashes, because ':' is not allowed in file names on
        // Windows.
        string filename = $"zalteno_{Time.GetDatetimeStringFromSystem(false, false).Replace(':', '-')}.png";
        string path = dir.PathJoin(filename);

        // Wait until the frame has finished drawing, so the viewport texture holds a complete
        // image that already includes this HUD's latest state.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

        Image image = GetViewport().GetTexture().GetImage();
        Error saveError = image.SavePng(path);

        if (saveError == Error.Ok)
        {
            DisplayServer.ClipboardSet(ProjectSettings.GlobalizePath(path));
            GD.Print($"Screenshot saved to {path}");
            AppendNotice($"Screenshot saved: {System.IO.Path.GetFileName(path)}");
        }
        else
        {
            GD.PushWarning($"Screenshot: SavePng failed ({saveError})");
            AppendNotice("Screenshot failed");
        }
    }

    private void BuildCrosshair()
    {
        var center = UiKit.Fill(new CenterContainer { MouseFilter = MouseFilterEnum.Ignore });
        AddChild(center);
        _crosshair = center;
        var cross = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/crosshair.gdshader") };
        // A 56px quad holds a centre dot and a ring around it, with an outline and glow.
        cross.SetShaderParameter("box_px",          new Vector2(56f, 56f));
        cross.SetShaderParameter("fill_color",      Colors.White);
        cross.SetShaderParameter("outline_color",   new Color(0f, 0f, 0f, 1f));
        cross.SetShaderParameter("glow_color",      new Color(0f, 0f, 0f, 1f));
        cross.SetShaderParameter("dot_radius",          2.2f);
        cross.SetShaderParameter("dot_opacity",     0.9f);
        cross.SetShaderParameter("glow_radius",     2f);
        cross.SetShaderParameter("glow_opacity",    0.5f);
        cross.SetShaderParameter("ring_radius",     13f);
        cross.SetShaderParameter("ring_thickness",  1.5f);
        cross.SetShaderParameter("ring_opacity",    0.75f);
        cross.SetShaderParameter("outline_thickness", 1.0f);
        cross.SetShaderParameter("outline_opacity",   0.5f);
        // A transparent rectangle only gives the shader a 56×56 area to draw in, matching box_px.
        var layer = new ColorRect
        {
            Color             = new Color(0f, 0f, 0f, 0f),
            CustomMinimumSize = new Vector2(56f, 56f),
            MouseFilter       = MouseFilterEnum.Ignore,
            Material          = cross,
        };
        center.AddChild(layer);
    }

    private void BuildInfoPanel()
    {
        _debugInfo = UiKit.Text(string.Empty, UiKit.Ink);
        _debugInfo.ThemeTypeVariation = "InventoryReadout";
        if (UiKit.FontHud is not null)
            _debugInfo.AddThemeFontOverride("font", UiKit.FontHud);
        _debugInfo.AutowrapMode = TextServer.AutowrapMode.Off;
        // A negative line spacing packs the readout lines closer together.
        _debugInfo.AddThemeConstantOverride("line_spacing", -3);
        var debugInfoStyle = InventoryTheme.Box(new Color(0.08f, 0.09f, 0.11f, 0.88f),
            new Color(0.24f, 0.27f, 0.32f, 0.70f), 1, 4);
        debugInfoStyle.ContentMarginLeft = 10f;
        debugInfoStyle.ContentMarginRight = 10f;
        debugInfoStyle.ContentMarginTop = 8f;
        debugInfoStyle.ContentMarginBottom = 8f;
        _debugInfo.AddThemeStyleboxOverride("normal", debugInfoStyle);
        UiKit.AnchorTopLeft(_debugInfo, new Vector2(16f, 186f), new Vector2(320f, 120f));
        _debugInfo.MouseFilter = MouseFilterEnum.Ignore;
        _debugInfo.Visible = false;
        _debugInfo.HorizontalAlignment = HorizontalAlignment.Left;
        AddChild(_debugInfo);
    }

    internal void BuildChat()
    {
        // A read-only transcript in the top right. It ignores the mouse, so no text cursor or selection
        // can capture input. Chat lines and local system notes (in grey) both appear here.
        _chatLog = new RichTextLabel
        {
            BbcodeEnabled  = true,
            ScrollFollowing = true,
            FitContent     = false,
            MouseFilter    = MouseFilterEnum.Ignore,
            Visible        = false,
            Modulate       = new Color(1f, 1f, 1f, 0f),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        UiKit.AnchorTopRight(_chatLog, new Vector2(-16f, 14f), new Vector2(460f, 150f));
        // A dark outline keeps the text readable against the world.
        _chatLog.AddThemeConstantOverride("outline_size", 2);
        _chatLog.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        AddChild(_chatLog);

        _chatInput = new LineEdit
        {
            PlaceholderText = "Say something…",
            Visible         = false,
            MaxLength       = 240,
        };
        if (UiKit.FontUiSemiBold is not null)
            _chatInput.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
            
        _chatInput.AddThemeFontSizeOverride("font_size", 16);
        // The log ends at 14 + 150 = 164 px from the top, so the input line at 168 px sits 4 px
        // below it.
        UiKit.AnchorTopRight(_chatInput, new Vector2(-16f, 168f), new Vector2(460f, 36f));

        _completer = new TabCompleter(_commands);
        _chatInput.TextSubmitted += SubmitChat;
        // Typing restarts Tab completion.
        _chatInput.TextChanged += _ => _completer.Reset();
        AddChild(_chatInput);
        _actionLog = new ActionLogView();
        UiKit.AnchorCenterRight(
            _actionLog,
            new Vector2(-16f, -20f),
            new Vector2(340f, 240f));
        AddChild(_actionLog);
    }

    /// <summary>Keys for the carried inventory. The hotbar actions pick the selected slot, the inventory
    /// action toggles the bag, the crafting action toggles crafting, interact picks up a visible drop or
    /// else opens a visible station, and drop drops one item of the selected stack (with Shift, the whole
    /// stack). Nothing is read while the chat line or pause menu is open, while a text field has focus,
    /// or when project.godot lacks any of the actions.</summary>
    private void ReadInventoryKeys()
    {
        if (_carried is null || !GodotObject.IsInstanceValid(_carried))
        {
            var attached = Session.LocalClient?.Inventory;
            if (attached is null) return;
            AttachInventory(attached);
        }
        // After the block above, _carried is either the existing valid inventory or the one just
        // attached.
        PlayerInventory carried = _carried!;

        // Any focused LineEdit blocks these keys, so typing into another text field never triggers
        // inventory actions.
        if (_chatInput.Visible || _pause is not null || !_keysBound || GetViewport().GuiGetFocusOwner() is LineEdit)
            return;

        if (Input.IsActionJustPressed(ToggleAction))
        {
            // Only one of the two screens is open at a time.
            if (_crafting is not null) { CloseCrafting(); ToggleBag(carried); }
            else ToggleBag(carried);
            return;
        }

        if (InputMap.HasAction(CraftAction) && Input.IsActionJustPressed(CraftAction))
        {
            if (_bag is not null) { CloseBag(); ToggleCrafting(carried); }
            else ToggleCrafting(carried);
            return;
        }

        // The gameplay keys below apply only in the play state. While the bag or crafting screen is
        // open they do nothing, so a drop or a hotbar change cannot affect the world behind the screen.
        if (_bag is not null || _crafting is not null)
            return;

        // Slots 0-8 map to hotbar_1..hotbar_9. If several keys are pressed in one frame, the
        // highest index is the one that ends up selected.
        for (int i = 0; i < 9; i++)
            if (Input.IsActionJustPressed(HotbarAction(i)))
                carried.Selected = i;

        // Interact picks up a visible drop. If nothing is offered, it opens a visible station instead,
        // binding the respawn point first when the station is one.
        if (Input.IsActionJustPressed("interact"))
        {
            if (_prompt is { Offered: > 0 } p)
                carried.RequestPickup(p.Offered);
            else if (_prompt?.OfferedStationId is { Length: > 0 } stationId)
            {
                // The respawn point is bound before the station screen opens, so it is set even if
                // the screen is closed at once.
                if (_prompt.OfferedStationIsRespawn)
                    carried.RequestBindRespawn(_prompt.OfferedStationPosition);
                ToggleCrafting(carried, stationId);
            }
        }

        // Without Shift the count is 1; with Shift it is 0, which stands for the whole stack.
        if (Input.IsActionJustPressed("drop_item") && carried.SelectedStack is not null)
            carried.Perform(InventoryOp.Drop, SlotRef.Main(carried.Selected), default,
                            !Input.IsKeyPressed(Key.Shift) ? 1 : 0);
    }

    /// <summary>Connects the hotbar, the pickup prompt and the equipment strip to a carried inventory.
    /// <see cref="ReadInventoryKeys"/> reattaches them when the inventory is replaced, so a respawned
    /// body is picked up on the next frame.</summary>
    private void AttachInventory(PlayerInventory inventory)
    {
        // The old inventory's Notice is unhooked first, or a replaced inventory would keep
        // printing into the action log.
        if (_carried is not null && GodotObject.IsInstanceValid(_carried))
            _carried.Notice -= AppendNotice;
        _carried = inventory;
        inventory.Notice += AppendNotice;

        _keysBound = CheckActions();


        // Each view is rebuilt for the new inventory. The old one is queued for freeing and the
        // new one is added right away.
        _hotbar?.QueueFree();
        _hotbar = new HotbarView { Name = "Hotbar", Inventory = inventory };
        AddChild(_hotbar);
        _prompt?.QueueFree();
        // The prompt takes the inventory's body, so a body is expected whenever an inventory is
        // attached.
        _prompt = new PickupPrompt { Name = "PickupPrompt", Body = inventory.Body! };
        AddChild(_prompt);
        _equippedView?.QueueFree();
        _equippedView = new EquippedView { Name = "Equipped", Inventory = inventory };
        AddChild(_equippedView);
    }

    /// <summary>The world-map action toggles the map when no pause menu, chat line, bag or crafting
    /// screen is open. The zoom keys zoom the open map, or the corner minimap when the map is closed.
    /// If the project has no map action, there is no map key and no error.</summary>
    private void ReadMapKeys()
    {
        if (_pause is not null || _chatInput.Visible || _bag is not null || _crafting is not null)
            return;
        if (InputMap.HasAction(MapAction) && Input.IsActionJustPressed(MapAction))
        {
            ToggleMap();
            return;
        }
        // Zoom the big map if it is open, otherwise the corner minimap.
        float zoomFactor = MapView.ZoomKeyFactor();
        // A factor of exactly 1 means no zoom key is held.
        if (zoomFactor == 1f)
            return;
        if (_map is not null)
            _map.ZoomBy(zoomFactor);
        else
            _minimap?.ZoomBy(zoomFactor);
    }

    /// <summary>The nav/vitals corner cluster: the minimap above the vital bars.</summary>
    private void BuildNavVitals()
    {
        _navVitals = new NavVitalsCluster
        {
            Name  = "NavVitalsCluster",
            Tiles = Session.Runtime?.MapTiles,
            Session = Session,
        };
        AddChild(_navVitals);
    }

    /// <summary>The creature, teammate, charge, ammo and damage-number views.</summary>
    private void BuildCreatureVitals()
    {
        _creatureVitals = new CreatureVitalsView { Name = "CreatureVitals" };
        AddChild(_creatureVitals);
        var alliances = new TeammateVitalsView { Name = "TeammateVitals" };
        AddChild(alliances);
        AddChild(new ChargeMeterView { Name = "ChargeMeter" });
        AddChild(new AmmoView { Name = "Ammo" });
        AddChild(new DamageNumbersView { Name = "DamageNumbers" });
    }

    /// <summary>The status-effect view for the local body and vitals, plus the screen-wide effects.</summary>
    private void BuildStatusEffects()
    {
        _statusEffects = new StatusEffectsView
        {
            Name   = "StatusEffects",
            Body   = Session.LocalClient?.Body,
            Vitals = Session.LocalClient?.Vitals,
        };
        AddChild(_statusEffects);
        AddChild(new ScreenEffects());
    }

    /// <summary>The equipment strip. <see cref="AttachInventory"/> rebuilds it for each carried inventory.</summary>
    private void BuildEquipped()
    {
        _equippedView = new EquippedView { Name = "Equipped", Inventory = _carried };
        AddChild(_equippedView);
    }

    /// <summary>Opens or closes the world map. Nothing happens until the world runtime exists.</summary>
    private void ToggleMap()
    {
        if (_map is not null)
        {
            CloseMap();
            return;
        }
        var runtime = Session.Runtime;
        if (runtime is null)
            return;
        _map = new WorldMapScreen
        {
            Name    = "WorldMap",
            Tiles   = runtime.MapTiles,
            Field   = runtime.Field,
            Session = Session,
            Body    = Session.LocalClient?.Body,
            OnClose = CloseMap,
        };
        AddChild(_map);
        RefreshGameInput();
    }

    /// <summary>Closes the world map.</summary>
    public void CloseMap()
    {
        if (_map is null)
            return;
        _map.QueueFree();
        _map = null;
        // Going back to the world also gives input back when no other screen is open.
        if (_pause is null && _bag is null && _crafting is null && !_chatInput.Visible)
            RefreshGameInput();
    }

    /// <summary>Opens or closes the inventory screen. An open crafting screen is closed first.</summary>
    private void ToggleBag(PlayerInventory inventory)
    {
        if (_bag is not null)
        {
            CloseBag();
            return;
        }
        if (_crafting is not null)
            CloseCrafting();
        _bag = new InventoryScreen { Name = "Inventory", Inventory = inventory, OnClose = CloseBag,
            OnSwitchToCrafting = () => { CloseBag(); ToggleCrafting(inventory); } };
        AddChild(_bag);
        RefreshGameInput();
    }

    /// <summary>Closes the bag. Anything still held on the cursor goes back to the inventory before the
    /// screen is dismissed.</summary>
    public void CloseBag()
    {
        if (_bag is null)
            return;
        // The cursor stack must go back before Dismiss, or the item held on the cursor would have
        // no slot when the screen goes away.
        _carried?.ReturnCursor();
        _bag.Dismiss();
        _bag = null;
        // The bag turned game input off, so turn it back on when nothing else holds it.
        if (_pause is null && _crafting is null && !_chatInput.Visible)
            RefreshGameInput();
    }

    /// <summary>Opens or closes the crafting screen, filtered to a station if one is given. An open
    /// bag is closed first, and the crosshair is hidden while the screen is open.</summary>
    private void ToggleCrafting(PlayerInventory inventory, string? stationFilter = null)
    {
        if (_crafting is not null)
        {
            CloseCrafting();
            return;
        }
        if (_bag is not null)
            CloseBag();
        _crafting = new CraftingScreen
        {
            Name            = "Crafting",
            Inventory       = inventory,
            InitialStationFilter = stationFilter,
            OnClose         = CloseCrafting,
            OnSwitchToInventory = () => { CloseCrafting(); ToggleBag(inventory); },
        };
        AddChild(_crafting);
        RefreshGameInput();
        if (_crosshair is not null)
            _crosshair.Visible = false;
    }

    /// <summary>Closes the crafting screen and shows the crosshair again. The counterpart of
    /// <see cref="CloseBag"/>.</summary>
    public void CloseCrafting()
    {
        if (_crafting is null)
            return;
        _crafting.Dismiss();
        _crafting = null;
        if (_crosshair is not null)
            _crosshair.Visible = true;
        if (_pause is null && _bag is null && _deathScreen is null && !_chatInput.Visible)
            RefreshGameInput();
    }

    /// <summary>Shows the death screen while the local player is dead and closes it on respawn. Death is
    /// read from the local vitals.</summary>
    private void UpdateDeathScreen()
    {
        // Missing vitals count as alive.
        bool isDead = Session.LocalClient?.Vitals is { IsDead: true };
        if (isDead && _deathScreen is null)
            ShowDeathScreen();
        else if (!isDead && _deathScreen is not null)
            CloseDeathScreen();
    }

    /// <summary>"You died". The player chooses to Respawn or Leave. The screen stays up until a choice
    /// is made; there is no automatic respawn.</summary>
    private void ShowDeathScreen()
    {
        if (_deathScreen is not null)
            return;
        // Close any open screens so they don't sit behind the overlay.
        CloseMap();
        CloseBag();
        CloseCrafting();
        ClosePause();
        _deathScreen = new DeathScreen
        {
            Name      = "DeathScreen",
            OnRespawn = () => { CloseDeathScreen(); Session.RequestRespawn(); },
            OnLeave   = OnLeave,
        };
        AddChild(_deathScreen);
        RefreshGameInput();
    }

    private void CloseDeathScreen()
    {
        if (_deathScreen is null)
            return;
        _deathScreen.Dismiss();
        _deathScreen = null;
        RefreshGameInput();
    }

    /// <summary>Set while a menu outside this HUD is open. Game input stays off until it is cleared.</summary>
    public bool ExternalMenuOpen
    {
        get => _externalMenuOpen;
        // Setting the flag re-derives game input at once, rather than waiting for the next frame.
        set { _externalMenuOpen = value; RefreshGameInput(); }
    }

    private bool _externalMenuOpen;

    private bool GameInputWanted()
    {
        // Modal overlays take the world the same way the bag or pause menu does: while one is up,
        // the avatar does not respond.
        if (!Visible || _externalMenuOpen || _pause is not null || _bag is not null
            || _crafting is not null || _map is not null || _deathScreen is not null || _chatInput.Visible)
            return false;
        var client = Session?.LocalClient;
        // A dead player gets no game input, whether the vitals or the controller reports the death.
        if (client?.Vitals is { IsDead: true } || client?.Body?.IsDead == true)
            return false;
        // GetViewport is only reached while the HUD is inside the tree. Outside it, the focus
        // check is skipped and input counts as wanted.
        return !IsInsideTree()
            || GetViewport().GuiGetFocusOwner() is not LineEdit and not TextEdit;
    }

    private void RefreshGameInput()
        => Session?.LocalClient?.SetGameInputEnabled(GameInputWanted());

    /// <summary>The inventory keys need their input actions. If any are missing, the keys are skipped
    /// and a note is printed.</summary>
    private static bool CheckActions()
    {
        // Four actions plus hotbar_1..hotbar_9, 13 in all. All of them must exist for the keys to
        // be bound.
        var required = new[] { ToggleAction, CraftAction, "interact", "drop_item" }
            .Concat(Enumerable.Range(0, 9).Select(HotbarAction)).ToArray();
        string[] missing = required.Where(action => !InputMap.HasAction(action)).ToArray();
        if (missing.Length == 0)
            return true;
        GD.PrintErr($"SessionHud: project.godot is missing input actions [{string.Join(", ", missing)}]; " +
                            "the inventory keys will not respond.");
        return false;
    }

    /// <summary>
    /// Index 0 gives "hotbar_1".
    /// </summary>
    private static string HotbarAction(int index) => $"hotbar_{index + 1}";

    private void RefreshInfo()
    {
        if (!_debugInfo.Visible)
            return;
        var network = NetworkService.Instance;
        // The authority shows the port it listens on, and a client shows the address and port it
        // joined.
        string target = Session.IsAuthority ? $"port {network.Port}" : $"{network.RemoteAddress}:{network.Port}";
        // A negative ping means no measurement yet and is shown as "?".
        int ping = Session.IsAuthority ? 0 : network.PingTo(1);
        string pingNote = Session.IsAuthority ? "" : $"   ping {(ping < 0 ? "?" : ping.ToString())}ms";
        // XYZ: the current position of the local player's body, if it has spawned.
        var body       = Session.LocalClient?.Body;
        var pos        = body?.GlobalPosition;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Session.SessionName} [{Session.World.Title}]   FPS: {Godot.Engine.GetFramesPerSecond()}");
        sb.AppendLine($"{target}   players {Session.Bodies.Count}/{Session.MaxPlayers}{pingNote}");
        if (pos is { } p)
            sb.AppendLine($"XYZ: {p.X:F1} / {p.Y:F1} / {p.Z:F1}");
        var time = TimeManager.Instance;
        if (time is not null)
            sb.AppendLine($"{time.Hour:D2}:{time.Minute:D2} ({time.CurrentPhase})   Y{time.Year} D{time.DayOfYear} ({time.CurrentSeason})");
        var weather = WeatherManager.Instance;
        if (weather is not null)
        {
            sb.AppendLine(weather.Describe());
            // Snow depth and cloud cover are scaled by 100, so 0.25 shows as 25cm and 0.4 as 40%.
            sb.AppendLine($"wet {weather.SurfaceWetness:F2}   snow {weather.SnowDepth * 100f:F0}cm   "
                + $"cloud {weather.LiveCloudCoverage * 100f:F0}%   fog {weather.LiveFogginess:F2}");
        }
        if (Session.Runtime is { } runtime)
        {
            if (pos is { } terrainPos)
            {
                BiomeTable.Biome biome   = runtime.BiomeAt(terrainPos.X, terrainPos.Z);
                TerrainSample    terrain = runtime.Field.Sample(terrainPos.X, terrainPos.Z);
                sb.AppendLine($"{biome}   {terrain.Temperature:F1}°C   {terrain.Moisture:F2} hum");
            }
            sb.AppendLine($"Seed: {runtime.Seed}   Preset: {runtime.Preset.Id}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        _debugInfo.Text = sb.ToString().TrimEnd();
    }

    private void AppendNotice(string text)
    {
        // Inventory notices go to the action log in sage green.
        _actionLog.Append(text, new Color("#8fb3a0"));
    }

    private void AppendChat(string from, string text)
    {
        // The sender "*" marks a server system message, which goes to the action log instead of
        // the chat transcript.
        if (from == "*")
        {
            _actionLog.Append(text, new Color("#8ea2b8"));
            return;
        }
        // Player lines go to the chat transcript, with the sender in bold.
        _chatLog.AppendText($"[color=#e6e8ec][b]{Escape(from)}[/b]: {Escape(text)}[/color]\n");
        WakeChatLog();
    }

    /// <summary>The chat input line, exposed for tests.</summary>
    internal LineEdit ChatInput => _chatInput;

    /// <summary>The chat transcript, exposed for tests.</summary>
    internal RichTextLabel ChatLog => _chatLog;

    /// <summary>The action log, exposed for tests.</summary>
    internal ActionLogView ActionLog => _actionLog;

    /// <summary>Prints a local system line into the chat log. Nothing is sent over the network.</summary>
    internal void AppendChatLog(string text)
    {
        // Blank and whitespace-only results print nothing and do not wake the log.
        if (string.IsNullOrWhiteSpace(text))
            return;
        _chatLog.AppendText($"[color=#8ea2b8]{Escape(text)}[/color]\n");
        WakeChatLog();
    }

    /// <summary>Sets the log back to full brightness and restarts the hold timer.</summary>
    internal void WakeChatLog()
    {
        // The timer is 20 s in total. It stays at full brightness while above 10 s and fades
        // during the last 10 s.
        _chatDisplayTimer = ChatDisplayHoldSeconds + ChatDisplayFadeSeconds;
        _chatLog.Visible = true;
        _chatLog.Modulate = Colors.White;
    }

    /// <summary>Counts the display timer down each frame. The log stays fully visible during the hold,
    /// fades linearly to transparent, then is hidden. While the chat line is open, the log stays fully
    /// visible.</summary>
    internal void UpdateChatFade(double delta)
    {
        if (_chatInput.Visible)
        {
            // The player is typing, so keep the transcript fully readable above the line.
            _chatDisplayTimer = ChatDisplayHoldSeconds + ChatDisplayFadeSeconds;
            _chatLog.Visible  = true;
            _chatLog.Modulate = Colors.White;
            return;
        }

        // Once the timer has run out, the log is hidden only once, not on every frame.
        if (_chatDisplayTimer <= 0)
        {
            if (_chatLog.Visible)
            {
                _chatLog.Visible  = false;
                _chatLog.Modulate = new Color(1f, 1f, 1f, 0f);
            }
            return;
        }

        _chatDisplayTimer -= delta;
        _chatLog.Visible   = true;
        if (_chatDisplayTimer > ChatDisplayFadeSeconds)
        {
            _chatLog.Modulate = Colors.White;
        }
        else
        {
            // The alpha is the remaining share of the fade time. With 5 s left of a 10 s fade it
            // is 0.5, and with 2.5 s left it is 0.25.
            float alpha = Mathf.Clamp((float)(_chatDisplayTimer / ChatDisplayFadeSeconds), 0f, 1f);
            _chatLog.Modulate = new Color(1f, 1f, 1f, alpha);
            if (alpha <= 0f)
                _chatLog.Visible = false;
        }
    }

    /// <summary>Opens the chat line. With an <paramref name="initialText"/> such as "/", the line opens
    /// directly in command mode.</summary>
    internal void OpenChat(string initialText = "")
    {
        _chatInput.Visible = true;
        _chatInput.Text    = initialText;
        _chatInput.CaretColumn = _chatInput.Text.Length;
        if (_chatInput.IsInsideTree())
            _chatInput.GrabFocus();
        // Setting the cursor to Count points it at the live line, past the newest history entry.
        _commandHistoryCursor = _commandHistory.Count;
        _stashedChatInput = string.Empty;
        _completer?.Reset();
        RefreshGameInput();
        // The transcript is visible, so start the full hold time again.
        WakeChatLog();
    }

    internal void CloseChat()
    {
        _chatInput.Visible = false;
        _chatInput.Text    = string.Empty;
        if (_chatInput.IsInsideTree())
            _chatInput.ReleaseFocus();   // hand input back to the world
        _commandHistoryCursor = _commandHistory.Count;
        _stashedChatInput = string.Empty;
        _completer?.Reset();
        // While the pause menu is up it keeps game input off, and ClosePause refreshes input when
        // it closes.
        if (_pause is null)
            RefreshGameInput();
    }

    internal void SubmitChat(string text)
    {
        // Blank lines are not recorded, but repeated lines are.
        if (text.Trim().Length > 0)
        {
            _commandHistory.Add(text);
            // Beyond 50 entries, the oldest are dropped.
            while (_commandHistory.Count > MaxHistory)
                _commandHistory.RemoveAt(0);
        }
        _commandHistoryCursor = _commandHistory.Count;
        _stashedChatInput = string.Empty;
        _completer?.Reset();
        // Lines starting with "/" run locally and are never sent as chat.
        if (text.StartsWith("/"))
        {
            ProcessCommand(text);
        }
        else
        {
            Session?.SendChat(text);
        }
        CloseChat();
    }

    internal void RecallChatHistory(int step)
    {
        _completer?.Reset();
        if (_chatInput is null || _commandHistory.Count == 0)
            return;
        // Leaving the live line for the first time stashes what was typed, so stepping back down
        // past the newest entry restores it.
        if (_commandHistoryCursor == _commandHistory.Count)
            _stashedChatInput = _chatInput.Text;
        // The cursor runs from 0 to Count, and Count is the live line. With 3 entries and the
        // cursor at 3, Up goes to 2 (newest), and Down from 2 goes back to 3 and restores the
        // stashed text.
        int next = Mathf.Clamp(_commandHistoryCursor + step, 0, _commandHistory.Count);
        if (next == _commandHistoryCursor)
            return;
        _commandHistoryCursor = next;
        _chatInput.Text       = _commandHistoryCursor < _commandHistory.Count
            ? _commandHistory[_commandHistoryCursor]
            : _stashedChatInput;
        _chatInput.CaretColumn = _chatInput.Text.Length;
    }

    private void ProcessCommand(string commandLine)
    {
        // Runs of spaces are collapsed, so "/time   +2h" splits into "/time" and "+2h".
        string[] parts = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        // Only the verb is lowercased; the arguments keep their case.
        string verb = parts[0].ToLowerInvariant();
        if (verb is "/time" or "/day" or "/year")
        {
            // The TimeManager node under the root is tried first, and the static instance is the
            // fallback.
            var sceneTree = Godot.Engine.GetMainLoop() as SceneTree;
            var timeManager = sceneTree is not null
                ? sceneTree.Root.GetNodeOrNull<TimeManager>("TimeManager")
                : TimeManager.Instance;
            timeManager ??= TimeManager.Instance;
            if (timeManager is null)
            {
                AppendChatLog("TimeManager not found.");
                return;
            }

            if (parts.Length == 1)
            {
                AppendChatLog($"Current time is {timeManager.Hour:D2}:{timeManager.Minute:D2} ({timeManager.CurrentPhase}) on Year {timeManager.Year} Day {timeManager.DayOfYear}.");
                return;
            }

            string amountStr = string.Join(" ", parts[1..]);
            if (verb == "/day")
            {
                if (timeManager.TryParseDayShift(amountStr, out double targetDays))
                {
                    // Peer 1 is the server in Godot's multiplayer API, so the request always goes
                    // to the authority, even from the host.
                    timeManager.RpcId(1, nameof(TimeManager.RequestShiftTime), targetDays);
                    AppendChatLog($"Requested day change: {amountStr}.");
                }
                else
                {
                    AppendChatLog($"Could not parse day: {amountStr}. Use 1-{timeManager.DaysPerYear}, or +N / -N.");
                }
                return;
            }

            if (verb == "/year")
            {
                if (timeManager.TryParseYearShift(amountStr, out double targetYears))
                {
                    timeManager.RpcId(1, nameof(TimeManager.RequestShiftTime), targetYears);
                    AppendChatLog($"Requested year change: {amountStr}.");
                }
                else
                {
                    AppendChatLog($"Could not parse year: {amountStr}. Use a year >= 1, or +N / -N.");
                }
                return;
            }

            // A relative shift is tried before a wall time, so text that parses as a shift is
            // never read as a clock time.
            if (TimeManager.TryParseTimeShift(amountStr, out double shift))
            {
                timeManager.RpcId(1, nameof(TimeManager.RequestShiftTime), shift);
                AppendChatLog($"Requested time shift {amountStr}.");
                return;
            }
            if (TimeManager.TryParseTime(amountStr, out int hours, out int minutes, timeManager.Hour, timeManager.Minute))
            {
                // A wall time is sent to the authority as seconds past midnight, and the authority sets the clock.
                double targetElapsed = hours * 3600.0 + minutes * 60.0;
                timeManager.RpcId(1, nameof(TimeManager.RequestSetTime), targetElapsed);
                AppendChatLog($"Requested time change to {hours:D2}:{minutes:D2}.");
                return;
            }

            AppendChatLog($"Could not parse time: {amountStr}");
            return;
        }

        // The leading slash is removed, and the arguments are joined back with single spaces
        // before execution.
        string command = verb.StartsWith('/') ? verb[1..] : verb;
        string args = parts.Length > 1 ? string.Join(" ", parts[1..]) : string.Empty;
        string result = _commands.Execute(args.Length > 0 ? command + " " + args : command);
        if (!string.IsNullOrWhiteSpace(result))
            AppendChatLog(result);
    }

    /// <summary>Parses a wall time without a current time to be relative to.</summary>
    private bool TryParseTime(string timeStr, out int hours, out int minutes)
    {
        return TimeManager.TryParseTime(timeStr, out hours, out minutes, currentHour: 0, currentMinute: 0);
    }

    /// <summary>Closes an open chat line first, then the crafting screen, then the bag. If none of those
    /// is open, it toggles the pause menu.</summary>
    private void TogglePause()
    {
        // Chat is closed first, then crafting, then the bag. The pause menu toggles only when none
        // of them is open.
        if (_chatInput.Visible)
        {
            CloseChat();
            return;
        }
        if (_crafting is not null)
        {
            CloseCrafting();
            return;
        }
        if (_bag is not null)
        {
            CloseBag();
            return;
        }
        if (_pause is not null)
        {
            ClosePause();
            return;
        }
        _pause = new PauseScreen
        {
            OnResume = ClosePause,
            OnSettings = OnSettings,
            OnLeave = OnLeave,
        };
        AddChild(_pause);
        RefreshGameInput();
    }

    public void ClosePause()
    {
        if (_pause is null)
            return;
        _pause.Dismiss();
        _pause = null;
        RefreshGameInput();
    }

    /// <summary>Shows the pause menu again after something covered it. Never opens a second menu while
    /// one is already up.</summary>
    public void ReopenPause()
    {
        if (_pause is not null)
            return;
        _pause = new PauseScreen
        {
            OnResume = ClosePause,
            OnSettings = OnSettings,
            OnLeave = OnLeave,
        };
        AddChild(_pause);
        RefreshGameInput();
    }

    /// <summary>Applies the rebuilt <see cref="InventoryTheme"/> themes to the vital bars, status
    /// effects, equipment strip and hotbar.</summary>
    public void ApplyThemeUpdate()
    {
        // A view may already have been freed, so each one is checked before its theme is set.
        if (_vitalBars is not null && GodotObject.IsInstanceValid(_vitalBars))
            _vitalBars.Theme = InventoryTheme.ThemeVitals;
        if (_statusEffects is not null && GodotObject.IsInstanceValid(_statusEffects))
            _statusEffects.Theme = InventoryTheme.ThemeVitals;
        if (_equippedView is not null && GodotObject.IsInstanceValid(_equippedView))
            _equippedView.Theme = InventoryTheme.ThemeInventory;
        if (_hotbar is not null && GodotObject.IsInstanceValid(_hotbar))
            _hotbar.Theme = InventoryTheme.ThemeInventory;
    }

    // Escape chat text so the log renders the line literally, never as markup
    private static string Escape(string text) => text.Replace("[", "[lb]");
}
