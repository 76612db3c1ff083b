/*
 * Builds and drives the local player's heads-up display. On ready it creates its child views and
 * overlays, lays out panels, and subscribes to session, journal, root-network and world events,
 * and _ExitTree removes the same subscriptions. Each frame _Process rebinds the level-up handler
 * to the current skill book and refreshes info and objectives on a quarter-second timer. It then
 * updates sight, crosshair, keys and the death screen, resyncs game input, and hands the local
 * body and vitals to the views that read them. Callouts, highlights, interaction glow and the
 * density setting are applied last.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Journal;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.Client.Roots;
using Zalteno.Core.Client.Status;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Client;

/// <summary>Player HUD: stat bars, chat, slash-commands with tab completion, and the
/// in-game pause menu (Esc).</summary>
public sealed partial class SessionHud : Control
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this HUD, so tearing
    /// down an older HUD cannot null out a newer one.
    /// </summary>
    public static SessionHud Instance { get; private set; }

    public required GameSession Session { get; init; }
    public required Action OnLeave { get; init; }
    public required Action OnSettings { get; init; }
    public Action OnCredits { get; init; }

    /// <summary>
    /// Static initializers run once per type, before any instance, so every action exists in the
    /// input map before the HUD reads input.
    /// </summary>
    private static readonly StringName ActionAim = RegisterAction("aim", Key.Space);
    private static readonly StringName ActionDropItem = RegisterAction("drop_item", Key.X);
    private static readonly StringName ActionInteract = RegisterAction("interact", Key.F);
    private static readonly StringName ActionFitMount = RegisterAction("fit_mount", Key.O);
    /// <summary>The action, added to the input map with its default key when nothing has bound it yet.</summary>
    private static StringName RegisterAction(string action, Key key)
    {
        // An action the map already has keeps its existing events; the default key is only added
        // to a brand-new action.
        if (!InputMap.HasAction(action))
        {
            InputMap.AddAction(action);
            // PhysicalKeycode binds by key position on the keyboard rather than by the character
            // the layout produces.
            InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        }
        return action;
    }
    private static readonly StringName ParamBoxPx = "box_px";
    private static readonly StringName ParamDotColor = "dot_color";
    private static readonly StringName ParamStyle = "style";
    private static readonly StringName ParamGap = "gap";
    private const string ToggleAction = "inventory";
    private const string CraftAction = "crafting";
    private const string JournalAction = "journal";
    private const int MaxHistory = 50;
    private int _commandHistoryCursor;
    private ConsoleCommands _commands;
    private TabCompleter _completer;
    private Label _debugInfo;
    private MessageLogView _log;
    private LineEdit _chatInput;
    private PauseScreen _pause;
    private DeathScreen _deathScreen;
    private HotbarView _hotbar;
    private PickupPrompt _prompt;
    private VehicleHud _vehicleHud;
    private ParachuteHud _parachuteHud;
    private InventoryScreen _bag;
    private CraftingScreen _crafting;
    private StoveScreen _stove;
    private TotemScreen _totem;
    private MenuScreen _build;
    private JournalScreen _journal;
    private RootGateScreen _gate;
    private DungeonCodePadScreen _codePad;
    private Control _crosshair;
    private SightOverlay _sight;
    private FireReadyMeter _fireReady;
    private FlirView _flir;
    private StationSightView _stationSight;
    private ShaderMaterial _crosshairMaterial;
    private PlayerInventory _carried;
    private SkillBook _subscribedSkillBook;
    private NavVitalsCluster _navVitals;
    private EnvHorizonBar _envBar;
    private CreatureVitalsView _creatureVitals;
    private EquippedView _equippedView;
    private StatusEffectsView _statusEffects;
    private HudProjection _projection;
    private HudLayout _layout;
    private HudContext _context;
    private CompassRibbon _compass;
    private CalloutView _callout;
    private Label _restartBanner;
    private VitalsCompactView _vitalsCompact;
    private SeatWeaponView _seatWeapon;
    private TransitCard _transit;
    private ExitCue _exitCue;
    private EmoteWheel _emoteWheel;
    private SeatHighlight _seatHighlight;
    private SleepOverlay _sleepOverlay;
    private InteractHighlight _interactHighlight;
    private InteractGlow _interactGlow;
    private bool _keysBound;
    private const string GlanceAction = "glance";
    private ulong _badgeChangedMsec;
    private double _infoTimer;
    private bool _isCapturingScreenshot;
    private const string MapAction = "world_map";
    private WorldMapScreen _map;
    /// <summary>
    /// Serves both as the window in which the restart banner appears and as the divisor that splits
    /// seconds into minutes and seconds.
    /// </summary>
    public const int RestartBannerSeconds = 60;
    private const float CrosshairTargetRange = 200f;
    private TextureRect _toolCursor;
    private int _toolCursorBox;
    private static readonly (string, Godot.Vector2) HammerCursor;
    private static readonly (string, Godot.Vector2) BrushCursor;
    private static readonly (string, Godot.Vector2) RollerCursor;
    private PaintAim? _paintAim;
    private static readonly Godot.Color NoPaintCursor;
    private static readonly Godot.Color ScrapeCursor;
    private static readonly Godot.Color HostileDot = new(0.90f, 0.30f, 0.24f, 1f);
    private static readonly Godot.Color CreatureDot = new(0.42f, 0.42f, 0.42f, 1f);
    private CrosshairStyle? _lastCrosshairStyle;
    private const float ShotKickPx = 7f;
    private const float ShotKickMsec = 160f;
    private const float MountHold = 2.5f;
    private ulong _mountStart;
    private long _mountVehicle;
    private bool _mountSpent;
    private const float NearbyDeathRadius = 60f;
    private Godot.Vector3? _wokeAt;
    private bool _inTheDark;
    private bool _externalMenuOpen;
    /// <summary>
    /// Range(1, HotbarSlots) yields 1 through HotbarSlots, each mapped to hotbar_i on Key0 + i, so
    /// hotbar_1 is bound to the 1 key; the two helmet actions on V and B follow the numbered slots.
    /// </summary>
    private static readonly StringName[] HotbarActionNames =
        [.. System.Linq.Enumerable.Range(1, PlayerInventory.HotbarSlots).Select(i => RegisterAction($"hotbar_{i}", Key.Key0 + i)), RegisterAction("hotbar_helmet1", Key.V), RegisterAction("hotbar_helmet2", Key.B)];
    private RegionKind? _region;
    private ulong _lastNoticeTime;
    private const ulong NoticeRepeatWindowMs = 3000;

    /// <summary>The chat command history.</summary>
    public IReadOnlyList<string> CommandHistory => _commandHistory;

    /// <summary>
    /// Null until the nav-vitals cluster is built, so callers must tolerate null.
    /// </summary>
    private VitalBarsView VitalBars => _navVitals?.VitalBars;

    private MinimapView Minimap => _navVitals?.Minimap;

    /// <summary>The lower third's surface stack when a projection exists; this control otherwise.</summary>
    private Control Projected => _projection?.Root ?? this;

    public override void _Ready()
    {
        // Published first so code reached from the building steps below can already find the HUD.
        Instance = this;
        UiKit.Fill(this);
        // Ignore keeps this full-screen root from consuming mouse events meant for the game, while
        // children set their own filters.
        MouseFilter = MouseFilterEnum.Ignore;

        _sight = new SightOverlay();
        AddChild(_sight);
        _fireReady = new FireReadyMeter { Name = "FireReady" };
        AddChild(_fireReady);
        _flir = new FlirView { Name = "Flir" };
        AddChild(_flir);
        _stationSight = new StationSightView { Name = "StationSight" };
        AddChild(_stationSight);
        _projection = new HudProjection();
        AddChild(_projection);
        _layout = new HudLayout { Host = this };
        AddChild(_layout);

        // The chip goes onto the projected layer before HudContext is created because the context
        // is handed the chip as its Chip.
        var chip = new ModeChip();
        Projected.AddChild(chip);
        _context = new HudContext { Name = "HudContext", Projection = _projection, Chip = chip };
        AddChild(_context);

        _compass = new CompassRibbon();
        Projected.AddChild(_compass);
        // The compass stays fully present on foot, in combat and in every seat, and drops to
        // ambient in shelter.
        _context.Track(_compass,
            mode => mode is LinkMode.Field or LinkMode.Combat or LinkMode.Transit or LinkMode.Drive or LinkMode.Helm
                or LinkMode.Flight or LinkMode.Rider or LinkMode.Gunner
                ? Presence.Full
                : Presence.Ambient,
            0.45f, Presence.Full);

        _callout = new CalloutView();
        Projected.AddChild(_callout);

        // Starts hidden; UpdateCallouts shows it and sets its text from RestartBannerText each
        // frame.
        _restartBanner = new Label
        {
            Name = "RestartBanner",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        _restartBanner.AddThemeFontSizeOverride("font_size", UiKit.Px(30));
        _restartBanner.AddThemeColorOverride("font_color", UiKit.Bad);
        _restartBanner.AddThemeColorOverride("font_outline_color", new Godot.Color(0f, 0f, 0f, 0.85f));
        _restartBanner.AddThemeConstantOverride("outline_size", UiKit.Px(6));
        UiKit.AnchorTopCenter(_restartBanner, new Godot.Vector2(0, UiKit.Px(140)), new Godot.Vector2(UiKit.Px(900), UiKit.Px(90)));
        AddChild(_restartBanner);

        // LayOutPanels runs after every Build step so all panels exist when it positions them.
        BuildCreatureVitals();
        BuildInfoPanel();
        BuildChat();
        BuildNavVitals();
        BuildStatusEffects();
        BuildEquipped();
        BuildCrosshair();
        LayOutPanels();

        // Each subscription here has a matching removal in _ExitTree. The static events
        // (AnimalField, BuildField, PlayerHitField, PlayerController) would otherwise keep calling
        // into this node after it leaves the tree, so add and remove handlers in pairs.
        Session.ChatReceived += AppendChat;
        Session.TeamChatReceived += AppendTeamChat;
        Session.CommandReplied += AppendChatLog;
        Session.RosterChanged += RefreshInfo;
        InputDevices.Connection += OnPadConnection;
        JournalStore.Current.ObjectiveCompleted += OnObjectiveCompleted;
        JournalStore.Current.NoteDiscovered += OnNoteDiscovered;
        Session.Roots.Attuned += OnSpireAttuned;
        Session.Roots.PassageOpened += OnPassageOpened;
        Session.Roots.WalkCompleted += OnWalkCompleted;
        Session.Roots.SurgeChanged += OnSurgeChanged;
        Session.Roots.RequestRefused += OnRootRefused;
        Session.Roots.NodeRooted += OnNodeRooted;
        Session.Roots.EndingChanged += OnEndingChanged;
        Session.Claims.Notice += AppendNotice;
        AnimalField.MobKilled += OnMobKilled;
        BuildField.PieceSpawned += OnPieceSpawned;
        PlayerHitField.PlayerKilled += OnPlayerKilled;
        PlayerController.AnyPlayerDied += OnAnyPlayerDied;

        // Pushes the network state that already exists into the journal, since the handlers above
        // only hear changes made after this point.
        if (Session.Roots.AttunedCount > 0)
        {
            JournalStore.Current.ReportSpireAttuned();
            JournalStore.Current.ReportNetwork(Session.Roots.AttunedCount, Session.Roots.OpenCount);
            JournalStore.Current.ReportFragments(Session.Roots.AttunedCount, PlayerAccount.Current.Id, Session.WorldSeed);
            JournalStore.Current.ReportSurge((int)Session.Roots.Surge);
        }
        // Fills the info panel at once instead of waiting for the first timer tick in _Process.
        RefreshInfo();
    }

    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;

        Session.ChatReceived -= AppendChat;
        Session.TeamChatReceived -= AppendTeamChat;
        Session.CommandReplied -= AppendChatLog;
        Session.RosterChanged -= RefreshInfo;
        InputDevices.Connection -= OnPadConnection;
        JournalStore.Current.ObjectiveCompleted -= OnObjectiveCompleted;
        JournalStore.Current.NoteDiscovered -= OnNoteDiscovered;
        Session.Roots.Attuned -= OnSpireAttuned;
        Session.Roots.PassageOpened -= OnPassageOpened;
        Session.Roots.WalkCompleted -= OnWalkCompleted;
        Session.Roots.SurgeChanged -= OnSurgeChanged;
        Session.Roots.RequestRefused -= OnRootRefused;
        Session.Roots.NodeRooted -= OnNodeRooted;
        Session.Roots.EndingChanged -= OnEndingChanged;
        Session.Claims.Notice -= AppendNotice;
        AnimalField.MobKilled -= OnMobKilled;
        BuildField.PieceSpawned -= OnPieceSpawned;
        PlayerHitField.PlayerKilled -= OnPlayerKilled;
        PlayerController.AnyPlayerDied -= OnAnyPlayerDied;

        // The inventory handlers are attached outside this method, so they are detached only when
        // an inventory was bound.
        if (_carried is not null)
        {
            _carried.Notice -= AppendNotice;
            _carried.Changed -= OnCarriedChanged;
            _carried.ChestChanged -= OnChestChanged;
        }
        if (_subscribedSkillBook is not null)
        {
            _subscribedSkillBook.LeveledUp -= OnSkillLeveledUp;
            _subscribedSkillBook = null;
        }
    }

    public override void _Process(double delta)
    {
        // SkillBook.Current is compared by reference every frame. When it changes, the handler
        // moves from the old book to the new one, so level-ups come from exactly one book, or from
        // none while Current is null.
        if (_subscribedSkillBook != SkillBook.Current)
        {
            if (_subscribedSkillBook is not null)
                _subscribedSkillBook.LeveledUp -= OnSkillLeveledUp;
            _subscribedSkillBook = SkillBook.Current;
            if (_subscribedSkillBook is not null)
                _subscribedSkillBook.LeveledUp += OnSkillLeveledUp;
        }

        // The timer is reset to 0.25 rather than incremented, so at 60 fps, with delta near
        // 0.0167, the slower refreshes run about every 15 frames.
        _infoTimer -= delta;
        if (_infoTimer <= 0)
        {
            _infoTimer = 0.25;
            RefreshInfo();
            UpdateFrontier();
            UpdateObjectivesAndSanctuary();
        }

        UpdateSight();
        UpdateCrosshairDot((float)delta);
        ReadMapKeys();
        ReadInventoryKeys();
        UpdateDeathScreen();

        // RefreshGameInput is called only when the client's flag, or the body's flag if a body
        // exists, disagrees with GameInputWanted, not on every frame.
        GameClient client = Session?.LocalClient;
        if (client is not null
            && (client.GameInputEnabled != GameInputWanted()
                || client.Body is { } body && body.InputEnabled != GameInputWanted()))
            RefreshGameInput();

        // Reassigned every frame so each view follows whatever body and vitals the local client
        // holds now, including null when there is no client or body.
        if (_navVitals is not null)
        {
            _navVitals.Body = Session?.LocalClient?.Body;
            _navVitals.Vitals = Session?.LocalClient?.Vitals;
        }
        if (_envBar is not null)
        {
            _envBar.Body = Session?.LocalClient?.Body;
            _envBar.Session = Session;
        }
        if (_statusEffects is not null)
        {
            _statusEffects.Body = Session?.LocalClient?.Body;
            _statusEffects.Vitals = Session?.LocalClient?.Vitals;
        }
        if (_projection is not null)
        {
            _projection.Body = Session?.LocalClient?.Body;
            _projection.Vitals = Session?.LocalClient?.Vitals;
        }
        if (_context is not null)
        {
            _context.Body = Session?.LocalClient?.Body;
            _context.Vitals = Session?.LocalClient?.Vitals;
        }
        if (_vitalsCompact is not null)
        {
            _vitalsCompact.Vitals = Session?.LocalClient?.Vitals;
            // The compact vitals view gets the combat flag whenever the context reports
            // LinkMode.Combat.
            _vitalsCompact.Combat = LinkMode == LinkMode.Combat;
        }

        NoteHudUse();
        UpdateCallouts();
        UpdateGlance();
        UpdateSeatHighlight();
        UpdateInteractHighlight();
        UpdateInteractGlow();
        ApplyDensity();
    }

    private void UpdateSeatHighlight()
    {
        if (_seatHighlight is null)
            return;
        // Density "off" suppresses this highlight, as it does the other highlight and glow
        // overlays.
        _seatHighlight.Suppressed = GameSettings.HudDensity == "off";
        // A vehicle is passed only when the prompt offers both a vehicle and a seat index of zero
        // or more; otherwise null and -1 go through, which clears the highlight.
        Vehicle offered = _prompt is { OfferedVehicle: { } vehicle, OfferedSeat: >= 0 } ? vehicle : null;
        _seatHighlight.Show(offered, _prompt?.OfferedSeat ?? -1);
    }

    private void UpdateInteractHighlight()
    {
        if (_interactHighlight is null)
            return;
        _interactHighlight.Suppressed = GameSettings.HudDensity == "off";
        // Build pieces count as offered above zero and town pieces from zero upward, matching the
        // guards in UpdateInteractGlow.
        bool building = _prompt is { } prompt && (prompt.OfferedBuildPiece > 0 || prompt.OfferedTownPiece >= 0);
        // While a build or town piece is offered, door targets are withheld so only the piece is
        // marked; the compartment node is passed either way.
        _interactHighlight.Show(
            building ? null : _prompt?.OfferedDoorPiece,
            building ? null : _prompt?.OfferedSettlementDoorNode,
            _prompt?.OfferedCompartmentNode);
    }

    private void UpdateInteractGlow()
    {
        if (_interactGlow is null)
            return;
        _interactGlow.Suppressed = GameSettings.HudDensity == "off";
        // Called before the priority chain so the paint preview updates every frame, even when a
        // mining target takes the glow.
        PaintAim? paint = UpdatePaintPreview();

        PlayerController body = Session?.LocalClient?.Body;
        // Only one glow is shown per frame, by priority: mining target, paint aim, build piece,
        // town piece, generic glow node, forage, then nothing.
        if (body?.MiningGlowTarget is { } mining)
        {
            _interactGlow.ShowNode(mining, body.MiningGlowBlocked ? GlowStyle.MiningBlocked : GlowStyle.Mining(body.MiningGlowCharge));
            return;
        }
        if (paint is { } aim)
        {
            _interactGlow.ShowBuildPiece(aim.PieceId, GlowStyle.Paint);
            return;
        }
        if (_prompt is { OfferedBuildPiece: > 0 } buildPrompt)
        {
            _interactGlow.ShowBuildPiece(buildPrompt.OfferedBuildPiece, GlowStyle.BuildSupport(buildPrompt.OfferedBuildSupport));
            return;
        }
        if (_prompt is { OfferedTownPiece: >= 0 } townPrompt)
        {
            _interactGlow.ShowTownPiece(townPrompt.OfferedTownPiece, GlowStyle.BuildSupport(townPrompt.OfferedBuildSupport));
            return;
        }
        if (_prompt?.OfferedGlowNode is { } glowNode)
        {
            _interactGlow.ShowNode(glowNode, null);
            return;
        }
        if (_prompt?.OfferedForage is { } forage)
        {
            _interactGlow.ShowForage(forage);
            return;
        }
        _interactGlow.ShowNothing();
    }

    /// <summary>Banner text for the last minute before a server restart; null otherwise.</summary>
    public static string RestartBannerText(double? secondsLeft)
    {
        // No countdown, or more than RestartBannerSeconds left, gives null, which hides the
        // banner; exactly 60 s gives "1:00".
        if (secondsLeft is not { } left || left > RestartBannerSeconds)
            return null;
        // Ceiling means 0.3 s left reads 0:01, and Max clamps a negative count to 0:00. Example:
        // 45.2 s becomes 46, formatted as 46 / 60 = 0 and 46 % 60 = 46, giving "0:46".
        int seconds = Math.Max(0, (int)Math.Ceiling(left));
        return $"SERVER RESTARTS FOR AN UPDATE IN {seconds / RestartBannerSeconds}:{seconds % RestartBannerSeconds:00}\nYou will be disconnected. Find a safe spot.";
    }

    public bool GlanceOpen => false;

    private void UpdateGlance()
    {
        PlayerController player = Session?.LocalClient?.Body;
        if (player != null && GodotObject.IsInstanceValid(player))
            player.GlanceRaised = false;
    }

    /// <summary>Apply the informational HUD density setting: <c>"off"</c> hides the projected
    /// layer, the vehicle HUD, the seat weapon and the crosshair, and the message log unless
    /// it is open; other modes bring the crosshair back when no screen covers it.</summary>
    private void ApplyDensity()
    {
        // Each visibility below is written only when it differs from the wanted state.
        bool hide = GameSettings.HudDensity == "off";
        if (_projection is { } cockpit && cockpit.Visible == hide)
            cockpit.Visible = !hide;
        if (_vehicleHud is { } pilot && pilot.Visible == hide)
            pilot.Visible = !hide;
        if (_seatWeapon is { } seat && seat.Visible == hide)
            seat.Visible = !hide;
        // Hiding always wins. Otherwise the crosshair returns only when none of the crafting,
        // build, journal, gate or code-pad screens is open.
        if (hide && _crosshair is { Visible: true })
            _crosshair.Visible = false;
        else if (!hide && _crosshair is { Visible: false }
                       && _crafting is null && _build is null && _journal is null && _gate is null
                       && _codePad is null)
            _crosshair.Visible = true;
        // The fire-ready meter is suppressed whenever the crosshair is not visible, which includes
        // a crosshair that was never built.
        if (_fireReady is not null)
            _fireReady.Suppressed = _crosshair?.Visible != true;
        // With density "off" the log still stays visible while it is open, so typed chat remains
        // readable.
        bool logVisible = !hide || _log.IsOpen;
        if (_log.Visible != logVisible)
            _log.Visible = logVisible;
    }

    public string CalloutShowing => _callout?.Showing ?? string.Empty;

    private void UpdateCallouts()
    {
        if (_callout is null)
            return;

        PlayerVitals vitals = Session?.LocalClient?.Vitals;
        // Alive requires vitals that exist, are not dead and are still a valid Godot instance; the
        // health and air callouts depend on it.
        bool alive = vitals is not null && !vitals.IsDead && GodotObject.IsInstanceValid(vitals);

        double? secondsLeft = Session?.MaintenanceSecondsLeft;
        // With no maintenance scheduled the value defaults to 0, and restarting stays false, so
        // the callout is cleared.
        int left = (int)Mathf.Ceil((float)secondsLeft.GetValueOrDefault());
        bool restarting = secondsLeft.HasValue;
        // Example: 75 s left reads "1:15" at Warning level; at 60 s or less the level becomes
        // Critical.
        _callout.Set("maintenance", restarting,
            restarting ? $"SERVER RESTARTING FOR AN UPDATE · {left / RestartBannerSeconds}:{left % RestartBannerSeconds:00}" : string.Empty,
            left > RestartBannerSeconds ? CalloutLevel.Warning : CalloutLevel.Critical);

        if (_restartBanner is not null)
        {
            string banner = RestartBannerText(secondsLeft);
            _restartBanner.Visible = banner is not null;
            _restartBanner.Text = banner ?? string.Empty;
        }

        // Example: with max health 100, health 24 triggers the callout and 25 does not. Air uses
        // 30% and applies only while submerged.
        _callout.Set("health", alive && vitals.CurrentHealth < vitals.MaxHealth * 0.25f, "HEALTH CRITICAL", CalloutLevel.Critical);
        _callout.Set("air", alive && vitals.IsSubmerged && vitals.CurrentAir < vitals.MaxAir * 0.3f, "OUT OF AIR", CalloutLevel.Critical);

        PlayerController body = Session?.LocalClient?.Body;
        // Vehicle callouts apply only while piloting a seat whose vehicle is still a valid
        // instance.
        Vehicle vehicle = body is { IsPiloting: true, CurrentSeat.Vehicle: { } piloted } && GodotObject.IsInstanceValid(piloted)
            ? piloted
            : null;
        // A fuel capacity of 0 keeps the fuel callout off, whatever Fuel reads.
        float fuelCapacity = vehicle?.Record.Spec.FuelCapacity ?? 0f;
        // Hull health is compared against 0.25 directly, with no scaling by a maximum.
        _callout.Set("hull", vehicle is not null && vehicle.Record.Health < 0.25f, "HULL CRITICAL", CalloutLevel.Critical);
        _callout.Set("fuel", vehicle is not null && fuelCapacity > 0f && vehicle.Record.Fuel < fuelCapacity * 0.1f, "FUEL LOW", CalloutLevel.Warning);

        Helicopter heli = vehicle as Helicopter;
        _callout.Set("vrs", heli is not null && heli.VortexRing, "VORTEX RING · LOWER THE COLLECTIVE", CalloutLevel.Critical);
        // Sinking means less than 12 m above ground while falling faster than 5 m/s; the text
        // rounds the height to whole metres.
        bool sinking = heli is not null && heli.HeightAboveGround < 12f && heli.Motion.Y < -5;
        _callout.Set("sink", sinking, sinking ? $"SINK RATE · {heli.HeightAboveGround:0} M" : string.Empty, CalloutLevel.Warning);

        Boat boat = vehicle as Boat;
        // The absolute value makes reversing count as moving; under 1.2 m of water at more than 3
        // units of speed raises the warning.
        bool shoal = boat is not null && boat.DepthUnderKeel < 1.2f && Mathf.Abs(boat.ForwardSpeed) > 3f;
        _callout.Set("shoal", shoal, shoal ? $"SHOAL · {boat.DepthUnderKeel:0.0} M UNDER KEEL" : string.Empty, CalloutLevel.Warning);
    }

    /// <summary>
    /// Falls back to Field before the context exists.
    /// </summary>
    public LinkMode LinkMode => _context?.Mode ?? LinkMode.Field;

    public string ModeChipShowing => _context?.Chip?.Showing ?? string.Empty;

    /// <summary>Per-frame: notes when the hotbar selection and the status badge mask change.</summary>
    private void NoteHudUse()
    {
        // Records when the hotbar selection or the badge mask last changed; UsedWithin compares
        // these timestamps against a window.
        ulong now = Godot.Time.GetTicksMsec();
        PlayerInventory carried = _carried;
        if (carried is not null && GodotObject.IsInstanceValid(carried) && carried.Selected != _hotbarSelected)
        {
            _hotbarSelected = carried.Selected;
            _hotbarUsedMsec = now;
        }
        StatusEffectsView status = _statusEffects;
        if (status is not null && status.ActiveMask != _badgeMask)
        {
            _badgeMask = status.ActiveMask;
            _badgeChangedMsec = now;
        }
    }

    /// <summary>
    /// Elapsed milliseconds are compared as unsigned values. Example: with seconds 2.5 the limit is
    /// 2500, so a timestamp 2400 ms old counts as recent.
    /// </summary>
    private static bool UsedWithin(ulong since, float seconds)
        => Godot.Time.GetTicksMsec() - since < (ulong)(seconds * 1000f);

    /// <summary>True when hit in the last eight seconds or under 60% health.</summary>
    private bool VitalsUrgent()
    {
        var ctx = _context;
        // Example: with max health 200, health 119 is under 120 and counts as urgent even when the
        // last hit was long ago.
        if (ctx is not null && ctx.SinceHit < 8f)
            return true;
        var v = Session?.LocalClient?.Vitals;
        return v is not null && v.CurrentHealth < v.MaxHealth * 0.6f;
    }
}
