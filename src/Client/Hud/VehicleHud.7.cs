/*
 * Builds and refreshes the in-vehicle HUD for the local body. _Ready creates every panel once.
 * _Process then runs each frame, reads the seat, vehicle and record, and pushes text, colours and
 * visibility into those nodes. When there is no seat or the body is dead, it hides everything and
 * clears its tracking; otherwise it works out heading, speed, health and fuel percentages, seat
 * count and driver name once and passes them to whichever of the pilot wings or the passenger pod
 * is shown. Between frames it keeps only the trip odometer and timer, the last seat and vehicle
 * ids, the time seated and a blink clock.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The vehicle's own dashboard, shown while the body is seated (<see cref="PlayerController.CurrentSeat"/>
/// non-null). The driver gets two wing pods: one for hull integrity, fuel level and consumption
/// (<see cref="VehicleRecord.Fuel"/>), subsystem chips, crew and warnings; one for heading, grid
/// position, terrain clearance, weather and the trip computer. Each vehicle kind (car, boat,
/// helicopter, field craft) fills the chips and warnings from its own state. Passengers get a single
/// compact pod instead. A bottom banner lists the controls for the current seat.
/// </summary>
public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// Read every frame for the seat, vehicle, death and gun state; being required at construction,
    /// it is already set when _Ready hands it to the meters view and the seat map.
    /// </summary>
    public required PlayerController Body { get; init; }

    /// <summary>The floating-instrument layout these tiles land in. Optional: when a unit test (or any
    /// host) hasn't set it, the panels keep their own anchors instead of being docked.</summary>
    public HudLayout? Layout { get; init; }

    /// <summary>
    /// Created in _Ready with the same Body and Layout; this class only adds it as a child and
    /// never updates it afterwards.
    /// </summary>
    private VehicleMetersView _meters = null!;

    // Seat selection lives on the HUD, not the vehicle: it's driver input.
    private SeatMapView _seatMap = null!;

    // Pilot/Driver panel nodes
    private PanelContainer _leftPanel = null!;
    private Label _leftTitle = null!;
    private Label _engineBadge = null!;
    private Label _classLabel = null!;
    private Label _healthCaption = null!;
    private ProgressBar _healthBar = null!;
    private Label _healthVal = null!;
    private Label _healthCondition = null!;
    /// <summary>
    /// Fill style kept from CreateBar so the bar's colour can follow the health band each frame;
    /// the fuel fill and both passenger fills work the same way.
    /// </summary>
    private StyleBoxFlat _healthFill = null!;

    private Label _fuelCaption = null!;
    private ProgressBar _fuelBar = null!;
    private Label _fuelVal = null!;
    private Label _fuelTelemetry = null!;
    private StyleBoxFlat _fuelFill = null!;

    /// <summary>
    /// Holds four chips whose captions are only starting text; UpdatePilotLeftWing rewrites each
    /// chip's text and colour according to the vehicle kind.
    /// </summary>
    private HBoxContainer _subsystemsRow = null!;
    private PanelContainer _chipPanel1 = null!;
    private Label _chip1 = null!;
    private PanelContainer _chipPanel2 = null!;
    private Label _chip2 = null!;
    private PanelContainer _chipPanel3 = null!;
    private Label _chip3 = null!;
    private PanelContainer _chipPanel4 = null!;
    private Label _chip4 = null!;

    private Label _crewLabel = null!;
    private Label _helmRoleLabel = null!;
    private Label _warn = null!;
    /// <summary>
    /// The leave rows stay hidden until the vehicle reports a LeaveProgress above zero, and then
    /// show a bar scaled from 0..1 to 0..100.
    /// </summary>
    private HBoxContainer _leaveRow = null!;
    private Label _leaveCaption = null!;
    private ProgressBar _leaveBar = null!;

    // Pilot-only Panels
    private PanelContainer _rightPanel = null!;
    private Label _rightTitle = null!;
    private Label _navMode = null!;
    private Label _hdgCaption = null!;
    private Label _hdgVal = null!;
    private Label _cardinalTape = null!;
    private Label _coordsLabel = null!;
    private Label _altMslLabel = null!;
    private Label _terrainCaption = null!;
    private Label _terrainVal = null!;
    private Label _envVal = null!;
    private Label _windVal = null!;
    private Label _tripLabel = null!;
    private Label _tripTimeLabel = null!;
    /// <summary>
    /// Trip timer and odometer, both zeroed when the vehicle id changes; _lastVehiclePos is the
    /// previous frame's position for adding distance, and _lastVehicleId of -1 means no vehicle
    /// seen, which also makes the next seating restart the hint timer.
    /// </summary>
    private float _tripSeconds;
    private float _tripDistanceMeters;
    private Vector3 _lastVehiclePos;
    private long _lastVehicleId = -1;

    // Passenger-only Panel
    private PanelContainer _passengerPanel = null!;
    private Label _passengerTitle = null!;
    private Label _passengerBadge = null!;
    private Label _passengerSpeedVal = null!;
    private Label _passengerNavVal = null!;
    private Label _passengerHealthVal = null!;
    private ProgressBar _passengerHealthBar = null!;
    private StyleBoxFlat _passengerHealthFill = null!;
    private Label _passengerFuelVal = null!;
    private ProgressBar _passengerFuelBar = null!;
    private StyleBoxFlat _passengerFuelFill = null!;
    private Label _passengerDriverVal = null!;
    private Label _passengerRidersVal = null!;
    private Label _passengerGunStatus = null!;
    private HBoxContainer _passengerLeaveRow = null!;
    private Label _passengerLeaveCaption = null!;
    private ProgressBar _passengerLeaveBar = null!;

    // Bottom dock
    private PanelContainer _hintPanel = null!;
    private Label _hint = null!;
    /// <summary>
    /// Seconds added while seated and never reset; only its fractional part is used, to blink the
    /// warning line.
    /// </summary>
    private float _blink;

    // With adaptive HUD hints on, the controls banner shows only for this long after taking a seat,
    // or while a leave is pending or a shot across the cabin is blocked.
    private const float HintSeconds = 12f;
    /// <summary>
    /// Time on the current seat, zeroed whenever the seat index or vehicle id differs from the last
    /// frame and compared against HintSeconds; _lastSeat of -1 means no seat.
    /// </summary>
    private float _seatedFor;
    private int _lastSeat = -1;

    /// <summary>
    /// Runs once when the node enters the tree and builds every node, so _Process can rely on all
    /// node fields being set.
    /// </summary>
    public override void _Ready()
    {
        // Stretch over the whole parent and ignore the mouse so pointer input reaches whatever
        // lies beneath; every container built below is set to Ignore as well.
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;

        // Added first, so later children such as the wings and the seat map draw on top of it.
        _meters = new VehicleMetersView { Body = Body, Layout = Layout };
        AddChild(_meters);

        // The builders must run before the Layout block below, which hands their panels to the
        // arranger.
        BuildPilotLeftWing();
        BuildPilotRightWing();
        BuildPassengerPod();
        BuildHintBanner();

        // Added after the panels, so it draws above them.
        _seatMap = new SeatMapView { Name = "SeatMap", Body = Body };
        AddChild(_seatMap);

        // Each tile declares what it wants; the arranger decides where it lands (HudLayout). Without
        // this the panels keep their own anchors — still correct, but unmanaged.
        if (Layout != null)
        {
            // The driver wing and the passenger pod share the bottom-left zone; at most one of
            // them is visible, since _Process derives both from the same isPilot flag.
            Layout.Add(HudLayout.Zone.BottomLeft, _leftPanel);
            Layout.Add(HudLayout.Zone.BottomLeft, _passengerPanel);
            Layout.Add(HudLayout.Zone.BottomRight, _rightPanel);
            Layout.Add(HudLayout.Zone.BottomCentre, _hintPanel);
            // The seat map is sized from what it reports through the callback rather than by its
            // zone.
            Layout.Add(HudLayout.Zone.TopRight, _seatMap, minWidthDrop: 0,
                sizing: HudLayout.Sizing.Declared, wantedSize: () => _seatMap.WantedSize);
        }
    }

    /// <summary>
    /// Delegates to <see cref="SeatMapView.TryKey"/>.
    /// </summary>
    public bool TrySeatKey(InputEventKey key) => _seatMap.TryKey(key);

    /// <summary>
    /// PILOTING - a left-side wing pod for chassis systems, custom to each craft.
    /// </summary>
    private void BuildPilotLeftWing()
    {
        // Fixed 234 by 198 minimum; the anchor call gives its place on screen when no HudLayout
        // docks it.
        _leftPanel = new PanelContainer { Name = "VehicleLeftWing", MouseFilter = MouseFilterEnum.Ignore };
        _leftPanel.CustomMinimumSize = new Vector2(234, 198);
        _leftPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel(8));
        UiKit.AnchorBottomLeft(_leftPanel, new Vector2(16, -388), new Vector2(234, 198));
        AddChild(_leftPanel);

        var vbox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        vbox.AddThemeConstantOverride("separation", 2);
        _leftPanel.AddChild(vbox);

        // Header Row
        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeConstantOverride("separation", 6);
        // The title takes the spare width and clips long vehicle names instead of widening the
        // pod; the engine badge beside it is rewritten every frame by vehicle kind.
        _leftTitle = HoloStyle.CaptionLabel("VEHICLE", 12);
        _leftTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _leftTitle.ClipText = true;
        
        _engineBadge = HoloStyle.ValueLabel("ENG OFF", 11);
        header.AddChild(_leftTitle);
        header.AddChild(_engineBadge);
        vbox.AddChild(header);

        // Classification Subtitle
        _classLabel = HoloStyle.CaptionLabel("MOTOR VEHICLE", 9);
        _classLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        vbox.AddChild(_classLabel);

        vbox.AddChild(CreateDivider());

        // Health Row
        var hpRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _healthCaption = HoloStyle.CaptionLabel("HULL INTEGRITY", 9);
        _healthCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _healthVal = HoloStyle.ValueLabel("100%", 11);
        hpRow.AddChild(_healthCaption);
        hpRow.AddChild(_healthVal);
        vbox.AddChild(hpRow);

        // The fill style comes back through the out parameter, so this bar can be recoloured each
        // frame by health band.
        _healthBar = CreateBar(out _healthFill, new Color(0.35f, 0.88f, 0.7f)); // Mint hull indicator
        vbox.AddChild(_healthBar);

        // Structural Condition caption
        _healthCondition = HoloStyle.CaptionLabel("STRUCTURAL: NOMINAL", 8);
        _healthCondition.AddThemeColorOverride("font_color", new Color(0.35f, 0.88f, 0.7f));
        vbox.AddChild(_healthCondition);

        // Fuel Row
        var fuelRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _fuelCaption = HoloStyle.CaptionLabel("FUEL RESERVES", 9);
        _fuelCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _fuelVal = HoloStyle.ValueLabel("0 / 0 L", 11);
        fuelRow.AddChild(_fuelCaption);
        fuelRow.AddChild(_fuelVal);
        vbox.AddChild(fuelRow);

        _fuelBar = CreateBar(out _fuelFill, new Color(0.35f, 0.85f, 0.9f)); // Cyan fuel indicator
        vbox.AddChild(_fuelBar);

        // Fuel flow & Estimated empty
        _fuelTelemetry = HoloStyle.CaptionLabel("FLOW: 0.0 L/M (OFF)", 8);
        _fuelTelemetry.AddThemeColorOverride("font_color", HoloStyle.Caption);
        vbox.AddChild(_fuelTelemetry);

        // Subsystems Chips Row
        _subsystemsRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _subsystemsRow.AddThemeConstantOverride("separation", 3);
        _subsystemsRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        
        (_chipPanel1, _chip1) = CreateChip("DRIVE");
        (_chipPanel2, _chip2) = CreateChip("LIGHTS");
        (_chipPanel3, _chip3) = CreateChip("BRAKE");
        (_chipPanel4, _chip4) = CreateChip("DIFF");

        // The chip captions are placeholders: each vehicle kind writes its own meaning into the
        // four slots, so only the slot order stays fixed.
        _subsystemsRow.AddChild(_chipPanel1);
        _subsystemsRow.AddChild(_chipPanel2);
        _subsystemsRow.AddChild(_chipPanel3);
        _subsystemsRow.AddChild(_chipPanel4);
        vbox.AddChild(_subsystemsRow);

        // Crew / Occupancy
        var crewRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _crewLabel = HoloStyle.CaptionLabel("CREW: 1 / 4 SEATS", 9);
        _crewLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _helmRoleLabel = HoloStyle.CaptionLabel("HELM: PILOT", 9);
        _helmRoleLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        crewRow.AddChild(_crewLabel);
        crewRow.AddChild(_helmRoleLabel);
        vbox.AddChild(crewRow);

        vbox.AddChild(CreateDivider());

        // Warning indicator
        _warn = HoloStyle.ValueLabel("ALL SYSTEMS NOMINAL", 10);
        _warn.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        _warn.HorizontalAlignment = HorizontalAlignment.Center;
        vbox.AddChild(_warn);

        _leaveRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _leaveRow.AddThemeConstantOverride("separation", 6);
        _leaveCaption = HoloStyle.CaptionLabel("EXITING...", 9);
        // Leave bars discard their fill style because their colour never changes.
        _leaveBar = CreateBar(out _, HoloStyle.Amber, 4);
        _leaveRow.AddChild(_leaveCaption);
        _leaveRow.AddChild(_leaveBar);
        _leaveRow.Visible = false; // Hidden until a leave is in progress.
        vbox.AddChild(_leaveRow);
    }

    /// <summary>
    /// PILOTING - right-side wing pod for navigation, terrain clearance, weather and the trip computer.
    /// </summary>
    private void BuildPilotRightWing()
    {
        _rightPanel = new PanelContainer { Name = "VehicleRightWing", MouseFilter = MouseFilterEnum.Ignore };
        _rightPanel.CustomMinimumSize = new Vector2(244, 198);
        _rightPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel(8));
        UiKit.AnchorBottomRight(_rightPanel, new Vector2(-20, -388), new Vector2(244, 198));
        AddChild(_rightPanel);

        var vbox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        vbox.AddThemeConstantOverride("separation", 2);
        _rightPanel.AddChild(vbox);

        // Title and Active Nav Mode
        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeConstantOverride("separation", 6);
        // These texts are placeholders; while the wing is shown, UpdatePilotRightWing rewrites
        // title, mode, bearing, grid, terrain, weather and trip each frame.
        _rightTitle = HoloStyle.CaptionLabel("NAV // TRIP COMPUTER", 11);
        _rightTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _navMode = HoloStyle.CaptionLabel("GPS LOCK", 9);
        _navMode.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        header.AddChild(_rightTitle);
        header.AddChild(_navMode);
        vbox.AddChild(header);

        vbox.AddChild(CreateDivider());

        // Bearing / Heading
        var hdgRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _hdgCaption = HoloStyle.CaptionLabel("BEARING", 9);
        _hdgCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _hdgVal = HoloStyle.ValueLabel("000° N", 12);
        _hdgVal.AddThemeColorOverride("font_color", HoloStyle.Ink);
        hdgRow.AddChild(_hdgCaption);
        hdgRow.AddChild(_hdgVal);
        vbox.AddChild(hdgRow);

        // Placeholder for the five-mark heading tape that FormatCardinalTape builds.
        _cardinalTape = HoloStyle.CaptionLabel("NW   ·   [ N ]   ·   NE", 9);
        _cardinalTape.HorizontalAlignment = HorizontalAlignment.Center;
        _cardinalTape.AddThemeColorOverride("font_color", HoloStyle.Caption);
        vbox.AddChild(_cardinalTape);

        // Grid / MSL Row
        var coordRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _coordsLabel = HoloStyle.ValueLabel("GRID: X +0  Z +0", 9);
        _coordsLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _altMslLabel = HoloStyle.ValueLabel("0.0 M MSL", 9);
        _altMslLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        coordRow.AddChild(_coordsLabel);
        coordRow.AddChild(_altMslLabel);
        vbox.AddChild(coordRow);

        vbox.AddChild(CreateDivider());

        // Terrain and AGL
        var terrainRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _terrainCaption = HoloStyle.CaptionLabel("TERRAIN CLEARANCE", 9);
        _terrainCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        terrainRow.AddChild(_terrainCaption);
        vbox.AddChild(terrainRow);

        _terrainVal = HoloStyle.ValueLabel("0.0 M AGL  [ CLEAR ]", 11);
        vbox.AddChild(_terrainVal);

        // Weather & Atmosphere
        _envVal = HoloStyle.ValueLabel("OAT +15°C  //  CLEAR", 9);
        _envVal.AddThemeColorOverride("font_color", HoloStyle.Ink);
        vbox.AddChild(_envVal);

        _windVal = HoloStyle.CaptionLabel("WIND: CALM (< 3 KM/H)", 9);
        vbox.AddChild(_windVal);

        vbox.AddChild(CreateDivider());

        // Odometer Footer
        var tripRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _tripLabel = HoloStyle.ValueLabel("TRIP: 0.00 KM", 9);
        _tripLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _tripTimeLabel = HoloStyle.CaptionLabel("TIME: 00:00", 9);
        tripRow.AddChild(_tripLabel);
        tripRow.AddChild(_tripTimeLabel);
        vbox.AddChild(tripRow);
    }

    /// <summary>
    /// RIDING - a single left-side cockpit pod panel for vehicle status and local passengers.
    /// </summary>
    private void BuildPassengerPod()
    {
        // Its own 248 by 156 size and a lower anchor than the driver wing, since it holds less.
        _passengerPanel = new PanelContainer { Name = "VehiclePassengerPod", MouseFilter = MouseFilterEnum.Ignore };
        _passengerPanel.CustomMinimumSize = new Vector2(248, 156);
        _passengerPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel(8));
        UiKit.AnchorBottomLeft(_passengerPanel, new Vector2(16, -345), new Vector2(248, 156));
        AddChild(_passengerPanel);

        var vbox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        vbox.AddThemeConstantOverride("separation", 3);
        _passengerPanel.AddChild(vbox);

        // Header
        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeConstantOverride("separation", 6);
        _passengerTitle = HoloStyle.CaptionLabel("VEHICLE // PASSENGER", 11);
        _passengerTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerTitle.ClipText = true;
        _passengerBadge = HoloStyle.ValueLabel("PASSENGER", 9);
        _passengerBadge.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        header.AddChild(_passengerTitle);
        header.AddChild(_passengerBadge);
        vbox.AddChild(header);

        vbox.AddChild(CreateDivider());

        // Telemetry
        var teleRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerSpeedVal = HoloStyle.ValueLabel("SPEED: 0 KM/H", 12);
        _passengerSpeedVal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerNavVal = HoloStyle.CaptionLabel("HDG: 000° N · ALT: 0 M", 9);
        teleRow.AddChild(_passengerSpeedVal);
        teleRow.AddChild(_passengerNavVal);
        vbox.AddChild(teleRow);

        // Bars
        var barsHBox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        barsHBox.AddThemeConstantOverride("separation", 8);

        var hullVBox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hullVBox.AddThemeConstantOverride("separation", 1);
        _passengerHealthVal = HoloStyle.CaptionLabel("HULL: 100%", 9);
        _passengerHealthBar = CreateBar(out _passengerHealthFill, new Color(0.35f, 0.88f, 0.7f), 3);
        hullVBox.AddChild(_passengerHealthVal);
        hullVBox.AddChild(_passengerHealthBar);
        barsHBox.AddChild(hullVBox);

        var fuelVBox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        fuelVBox.AddThemeConstantOverride("separation", 1);
        _passengerFuelVal = HoloStyle.CaptionLabel("FUEL: 100%", 9);
        _passengerFuelBar = CreateBar(out _passengerFuelFill, new Color(0.35f, 0.85f, 0.9f), 3);
        fuelVBox.AddChild(_passengerFuelVal);
        fuelVBox.AddChild(_passengerFuelBar);
        barsHBox.AddChild(fuelVBox);

        vbox.AddChild(barsHBox);

        // Crew
        var crewRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerDriverVal = HoloStyle.ValueLabel("DRIVER: ACTIVE", 9);
        _passengerDriverVal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerRidersVal = HoloStyle.CaptionLabel("RIDERS: 1 / 4", 9);
        crewRow.AddChild(_passengerDriverVal);
        crewRow.AddChild(_passengerRidersVal);
        vbox.AddChild(crewRow);

        // Mounted Gun Status
        _passengerGunStatus = HoloStyle.ValueLabel("[DOOR GUN MOUNTED // READY - LMB FIRE]", 9);
        // Stays hidden until the passenger update finds a mounted gun on the body.
        _passengerGunStatus.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        _passengerGunStatus.HorizontalAlignment = HorizontalAlignment.Center;
        _passengerGunStatus.Visible = false;
        vbox.AddChild(_passengerGunStatus);

        // Leaving Indicator Row
        _passengerLeaveRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerLeaveRow.AddThemeConstantOverride("separation", 6);
        _passengerLeaveCaption = HoloStyle.CaptionLabel("EXITING...", 9);
        _passengerLeaveBar = CreateBar(out _, HoloStyle.Amber, 4);
        _passengerLeaveRow.AddChild(_passengerLeaveCaption);
        _passengerLeaveRow.AddChild(_passengerLeaveBar);
        _passengerLeaveRow.Visible = false;
        vbox.AddChild(_passengerLeaveRow);
    }

    /// <summary>
    /// Compact bottom-center info banner that responds immediately to interactive controls.
    /// </summary>
    private void BuildHintBanner()
    {
        _hintPanel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _hintPanel.AddThemeStyleboxOverride("panel", HoloStyle.Inset(3));
        
        // Anchor center bottom above prompt box
        _hintPanel.AnchorLeft = 0.5f;
        // Both horizontal anchors sit at the centre and both vertical anchors at the bottom; the
        // offsets of -114 and -92 make the banner a 22 px strip whose bottom edge is 92 px above
        // the screen edge.
        _hintPanel.AnchorRight = 0.5f;
        _hintPanel.AnchorTop = 1f;
        _hintPanel.AnchorBottom = 1f;
        _hintPanel.OffsetTop = -114;
        _hintPanel.OffsetBottom = -92;
        AddChild(_hintPanel);

        // Starts empty; UpdateHintBanner fills it each seated frame, and Balanced may split it
        // into two lines.
        _hint = HoloStyle.CaptionLabel(string.Empty, 12);
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hintPanel.AddChild(_hint);
    }

    /// <summary>
    /// Runs every frame. While seated it always drives the seat map, the hint banner and the
    /// timers, even when adaptive hints hide all three panels.
    /// </summary>
    public override void _Process(double delta)
    {
        // Seated means a seat with a vehicle and a living body; CurrentSeat may be null, hence the
        // null-conditional.
        var vehicle = Body.CurrentSeat?.Vehicle;
        bool seated = vehicle != null && !Body.IsDead;

        if (vehicle == null || !seated)
        {
            // Leaving the vehicle or dying hides every panel, detaches the seat map and sets both
            // ids to -1, so the next seating starts a fresh trip and a fresh hint timer.
            _leftPanel.Visible = false;
            _rightPanel.Visible = false;
            _passengerPanel.Visible = false;
            _hintPanel.Visible = false;
            _seatMap.Follow(null, 0f);
            
            _lastVehicleId = -1;
            _lastSeat = -1;
            return;
        }

        // The seat index falls back to -1, the same value as the unseated sentinel. A change of
        // seat or of vehicle restarts the hint timer. The vehicle id is only compared here; the
        // trip block below stores it.
        var seatIndex = Body.CurrentSeat?.Index ?? -1;
        if (seatIndex != _lastSeat || vehicle.VehicleId != _lastVehicleId)
        {
            _lastSeat = seatIndex;
            _seatedFor = 0f;
        }

        _seatedFor += (float)delta;
        _blink += (float)delta;

        // The seat map rides every seated vehicle, driven or not.
        _seatMap.Follow(vehicle, (float)delta);

        // Determinar roles e dados de telemétrica
        bool isPilot = Body.IsPiloting;
        var record = vehicle.Record;
        var motion = vehicle.Motion;
        var pos = vehicle.GlobalPosition;
        var basis = vehicle.GlobalBasis;
        // A node faces its -Z axis in Godot, so forward is the negated basis Z.
        var forward = -basis.Z;

        // Calcular heading em graus amigáveis (0 = North, -Z, 90 = East, +X, 180 = South, +Z, 270 = West, -X)
        float rawHeading = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(forward.X, -forward.Z)), 360f);
        int headingInt = Mathf.RoundToInt(rawHeading) % 360;
        if (headingInt < 0) headingInt += 360;
        string cardinalDir = CardinalDirection(headingInt);

        // Velocidades convertidas para Km/h
        var localXZSpeed = new Vector2(motion.X, motion.Z);
        // Only horizontal motion counts toward speed. Multiplying metres per second by 3.6 gives
        // km/h, so 10 m/s shows as 36.
        var speedKmh = localXZSpeed.Length() * 3.6f;

        // Inicializar cronômetro e odômetro de viagem
        if (_lastVehicleId != vehicle.VehicleId)
        {
            // A new vehicle id restarts the trip at the current position, so no distance is added
            // on the first frame.
            _lastVehicleId = vehicle.VehicleId;
            _tripSeconds = 0f;
            _tripDistanceMeters = 0f;
            _lastVehiclePos = pos;
        }
        else
        {
            _tripSeconds += (float)delta;
            // Straight-line movement since the last frame is added unless it is 200 m or more,
            // which keeps a sudden jump in position out of the odometer; the stored position is
            // updated either way.
            float dist = pos.DistanceTo(_lastVehiclePos);
            if (dist < 200.0f)
            {
                _tripDistanceMeters += dist;
            }
            _lastVehiclePos = pos;
        }

        // Estado de saúde
        var hpPercent = Mathf.Clamp(record.Health * 100f, 0f, 100f);
        // Health is read as a 0..1 fraction and clamped to 0..100 percent. Above 50 shows mint,
        // above 25 amber, and 25 or less red; health 0.3 gives 30 percent and amber.
        Color hpColor = hpPercent > 50f ? new Color(0.35f, 0.88f, 0.7f) : (hpPercent > 25f ? HoloStyle.Amber : new Color(0.95f, 0.32f, 0.28f));

        // Estado de combustível
        var maxFuel = record.Spec.FuelCapacity;
        // A capacity of zero counts as a full tank, which avoids dividing by zero. Fuel has its
        // own colour bands: 30 of 120 is exactly 25 percent, which is not above 25, so it shows
        // amber, and 12 percent or less shows hot.
        var fuelPct = Mathf.Clamp((maxFuel > 0 ? record.Fuel / maxFuel : 1f) * 100f, 0f, 100f);
        Color fuelColor = fuelPct > 25f ? new Color(0.35f, 0.85f, 0.9f) : (fuelPct > 12f ? HoloStyle.Amber : HoloStyle.Hot);

        // Ocupação dos assentos
        int occupiedSeats = 0;
        // Counts every seat that isn't free, the body's own included; the crew line and the riders
        // line both use it.
        foreach (var seat in vehicle.Seats)
        {
            if (!seat.IsFree) occupiedSeats++;
        }

        var pilotBody = vehicle.Pilot;
        // A local pilot body gives its display name. Without one, a nonzero ControllerPeer reads
        // as a remote driver and zero as parked. Only the passenger pod shows this.
        string driverName = pilotBody != null ? GameSession.DisplayNameOf(pilotBody) : (vehicle.ControllerPeer != 0 ? "REMOTE DRIVER" : "NO DRIVER (PARKED)");

        // With adaptive hints on, none of the three panels show and only the banner and the seat
        // map remain. Without them, isPilot chooses between the two wings and the pod.
        bool adaptiveHints = GameSettings.HudAdaptive;
        bool showPilot = isPilot && !adaptiveHints;
        _leftPanel.Visible = showPilot;
        _rightPanel.Visible = showPilot;
        _passengerPanel.Visible = !isPilot && !adaptiveHints;

        if (showPilot)
        {
            UpdatePilotLeftWing(vehicle, record, hpPercent, hpColor, fuelPct, fuelColor, maxFuel, occupiedSeats);
            UpdatePilotRightWing(vehicle, pos, headingInt, cardinalDir, basis, forward);
        }
        else if (!isPilot && !adaptiveHints)
        {
            UpdatePassengerPod(vehicle, record, speedKmh, pos, headingInt, cardinalDir, hpPercent, hpColor, fuelPct, fuelColor, driverName, occupiedSeats);
        }

        // Hint banner inferior (informando F Leave e Controle correto por aeronave)
        UpdateHintBanner(vehicle, isPilot);

        // A leave hold in progress counts as a handoff. With adaptive hints off the banner always
        // shows. With them on, it shows for the first 12 seconds on a seat, during a leave, or
        // while a drawn bench gun has no clear aim.
        bool handoffActive = vehicle.LeaveProgress > 0f;
        bool aimBlocked = Body.BenchGunDrawn && !Body.BenchAimClear;
        _hintPanel.Visible = (!adaptiveHints || _seatedFor < HintSeconds) || handoffActive || aimBlocked;
        if (adaptiveHints && handoffActive)
        {
            // This runs after UpdateHintBanner and replaces its text, so the progress line wins
            // during a leave. LeaveProgress of 0.43 rounds to 4 filled cells and 6 hollow. Unlike
            // the normal banner text, this line doesn't go through Balanced.
            var done = Mathf.Clamp(Mathf.RoundToInt(vehicle.LeaveProgress * 10f), 0, 10);
            _hint.Text = $"LEAVING  {new string('▮', done)}{new string('▯', 10 - done)}  ·  LET GO OF [{Leave}] TO STAY";
        }
    }

    /// <summary>
    /// Atualiza digital gauges, subsystems status chips e maintenance warnings for vehicle pilot.
    /// </summary>
    private void UpdatePilotLeftWing(Vehicle vehicle, VehicleRecord record, float hpPercent, Color hpColor, float fuelPct, Color fuelColor, float maxFuel, int occupiedSeats)
    {
        // Every text set here is written again each frame, because the same wing serves every
        // vehicle the body pilots.
        _leftTitle.Text = record.Spec.Name.ToUpperInvariant();

        // Classificação de massa veicular
        string specId = record.SpecId.ToLowerInvariant();
        // The id is lower-cased, so known spec ids match in any case and get a fixed class line.
        // Any other id falls back by type: helicopter is tested before boat, and everything else
        // is called a ground vehicle.
        _classLabel.Text = specId switch
        {
            "mule4" => "4X4 RECON // LIGHT UTILITY",
            "oxe14" => "6X6 LOGISTICS // HEAVY FLATBED",
            "wren6" => "LIGHT OBSERVATION // SCOUT ROTORCRAFT",
            "hok16" => "TACTICAL TRANSPORT // ASSAULT ROTORCRAFT",
            "lom8" => "8M ASSAULT BOAT // TWIN OUTBOARD",
            "gadda16" => "16M ASSAULT CRAFT // TWIN WATERJET",
            "irrbloss" => "UNKNOWN ORIGIN // FIELD CRAFT",
            _ => vehicle is Helicopter ? "ROTORCRAFT AIRFRAME" : (vehicle is Boat ? "SMALL CRAFT" : "GROUND MOTOR VEHICLE")
        };

        // The caption reads hull for a car, boat or craft and airframe for any other kind. The
        // condition line below has its own bands apart from the colour: 99 or more optimal, 60
        // minor wear, 30 compromised, else critical. At 55 percent it says compromised while the
        // colour, being above 50, stays mint.
        _healthBar.Value = hpPercent;
        _healthVal.Text = $"{hpPercent:0}%";
        _healthCaption.Text = (vehicle is Car || vehicle is Boat || vehicle is Craft) ? "HULL INTEGRITY" : "AIRFRAME INTEGRITY";
        _healthFill.BgColor = hpColor;
        _healthVal.AddThemeColorOverride("font_color", hpColor);

        // Condição estrutural métrica
        string condText = hpPercent >= 99f ? "STRUCTURAL: OPTIMAL" : (hpPercent >= 60f ? "STRUCTURAL: MINOR WEAR" : (hpPercent >= 30f ? "STRUCTURAL: COMPROMISED" : "CRITICAL STRUCTURAL FAILURE"));
        _healthCondition.Text = condText;
        _healthCondition.AddThemeColorOverride("font_color", hpColor);

        _fuelBar.Value = fuelPct;
        // A craft shows its fuel with a percent unit instead of litres; the raw Fuel and capacity
        // values are the same in both cases.
        _fuelVal.Text = vehicle is Craft ? $"{record.Fuel:0.0} / {maxFuel:0} %" : $"{record.Fuel:0.0} / {maxFuel:0} L";
        _fuelFill.BgColor = fuelColor;
        _fuelVal.AddThemeColorOverride("font_color", fuelColor);

        // Cálculo de consumo instantâneo
        float currentBurn = 0f;
        // Instantaneous burn, shown per minute and estimated from each kind's live controls. The
        // first matching type wins, and a stopped engine leaves the burn at zero. A car at full
        // throttle and half redline gets rpmAssist 0.5 and a burn of (0.06 + 0.375) = 0.435 times
        // the profile scale, or 1.5 times that with boost on.
        if (vehicle is Car carBurn && carBurn.EngineOn)
        {
            float rpmAssist = carBurn.ThrottleMeter * (carBurn.EngineRpm / carBurn.Profile.RedlineRpm);
            currentBurn = (0.06f + 0.75f * rpmAssist) * (carBurn.BoostActive ? 1.5f : 1f) * carBurn.Profile.FuelBurnScale;
        }
        else if (vehicle is Boat boatBurn && boatBurn.EngineOn)
        {
            // Only the lever's magnitude counts, so astern burns like ahead. Idle burn is added to
            // the full-load burn scaled by lever to the power 1.5, so half lever adds about 35
            // percent of the full-load term.
            float thrustAssist = Mathf.Abs(boatBurn.Lever);
            currentBurn = boatBurn.Profile.FuelIdle + (boatBurn.Profile.FuelFull * Mathf.Pow(thrustAssist, 1.5f));
        }
        else if (vehicle is Craft craftBurn && craftBurn.EngineOn)
        {
            // Throttle is scaled by 60/140 and clamped to 0..1 before the 1.5 power. At throttle 1
            // that is about 0.43, giving 0.5 + 1.6 × 0.28 ≈ 0.95, and a full Boost multiplies it
            // by up to 2.2.
            var cycReal = 0.5f + 1.6f * Mathf.Pow(Mathf.Clamp(craftBurn.Throttle * 60f / 140f, 0.0f, 1.0f), 1.5f);
            currentBurn = cycReal * Mathf.Lerp(1.0f, 2.2f, craftBurn.Boost);
        }
        else if (vehicle is Helicopter heliBurn && (heliBurn.StateFlags & 1) != 0)
        {
            // Gated on the same StateFlags bit that the chip code reads as engine on: idle burn
            // plus collective-scaled burn, blended toward the profile's boost factor by Boost.
            currentBurn = (heliBurn.Profile.FuelIdle + heliBurn.Profile.FuelCollective * heliBurn.Collective) * Mathf.Lerp(1.0f, heliBurn.Profile.BoostFuelFactor, heliBurn.Boost);
        }

        // Above 0.02 the flow and a time-to-empty are shown, so 30 left at 0.5 per minute
        // estimates about 60 minutes. At or below that, a running engine gets a fixed idle line
        // and a stopped one a zero line.
        if (currentBurn > 0.02f)
        {
            float minsUntil = record.Fuel / currentBurn;
            _fuelTelemetry.Text = $"FLOW: {currentBurn:0.0} {(vehicle is Craft ? "%" : "L")}/M   ·   EST: ~{minsUntil:0} MIN";
        }
        else if (vehicle.EngineOn)
        {
            _fuelTelemetry.Text = "FLOW: ~0.1 L/M (IDLE)   ·   EST: HIGH";
        }
        else
        {
            _fuelTelemetry.Text = "FLOW: 0.0 L/M (ENG OFF)";
        }

        // Warnings are gathered in priority order and only the first is shown: vehicle-specific
        // ones first, then maintenance or damage, then fuel.
        var warnings = new List<string>();

        // Subsystems Status Chips
        var heli = vehicle as Helicopter;
        // Helicopter is tested first. For it the four slots show governor, lights, vortex ring
        // state and rotor, with the flags read as the StateFlags bits the locals name.
        if (heli != null)
        {
            bool engOn = (heli.StateFlags & 1) != 0;
            bool engLight = (heli.StateFlags & 2) != 0;
            bool boost = (heli.StateFlags & 8) != 0;
            bool vortex = (heli.StateFlags & 4) != 0;

            _engineBadge.Text = boost ? "OVERBOOST" : (engOn ? "TURBINES RUN" : (engLight ? "STARTING" : "ENG OFF"));
            _engineBadge.AddThemeColorOverride("font_color", boost ? HoloStyle.Hot : (engOn ? HoloStyle.Cyan : (engLight ? HoloStyle.Amber : HoloStyle.Caption)));

            _chip1.Text = engOn ? "GOV ON" : (engLight ? "GOV START" : "GOV OFF");
            _chip1.AddThemeColorOverride("font_color", engOn ? HoloStyle.Cyan : (engLight ? HoloStyle.Amber : HoloStyle.Caption));

            bool spotOn = heli.SearchlightOn;
            _chip2.Text = spotOn ? "SPOT ON" : (engOn ? "BEACON ON" : "LIGHTS OFF");
            _chip2.AddThemeColorOverride("font_color", (spotOn || engOn) ? HoloStyle.Cyan : HoloStyle.Caption);

            _chip3.Text = vortex ? "! VRS !" : "VRS SAFE";
            _chip3.AddThemeColorOverride("font_color", vortex ? HoloStyle.Hot : HoloStyle.Caption);

            // Rpm is compared with fractions: 0.8 for this chip and 0.85 and 0.1 in the warnings
            // below. Between 0.8 and 0.85 the chip therefore says locked while a low-rpm warning
            // can still show above 3 m.
            _chip4.Text = boost ? "OVERBOOST" : (heli.Rpm > 0.8f ? "ROTOR LOCK" : "ROTOR IDLE");
            _chip4.AddThemeColorOverride("font_color", boost ? HoloStyle.Hot : (heli.Rpm > 0.8f ? HoloStyle.Cyan : HoloStyle.Caption));

            if (vortex) warnings.Add("VORTEX RING - FLY FORWARD");
            // Engine-out warns only with the engine neither running nor starting, more than 3 m up
            // and the rotor still turning above 0.1.
            if (!engOn && !engLight && heli.HeightAboveGround > 3.0f && heli.Rpm > 0.1f)
                warnings.Add("ENGINE OUT - LOWER COLLECTIVE");
            if (heli.Rpm < 0.85f && heli.HeightAboveGround > 3.0f)
                warnings.Add("LOW ROTOR RPM");
        }
        else if (vehicle is Car carV)
        {
            bool overboost = (carV.StateFlags & 8) != 0;
            _engineBadge.Text = overboost ? "OVERBOOST" : (carV.EngineOn ? "DIESEL RUN" : "ENG OFF");
            _engineBadge.AddThemeColorOverride("font_color", overboost ? HoloStyle.Hot : (carV.EngineOn ? HoloStyle.Cyan : HoloStyle.Caption));

            // Only that one spec id gets the six-wheel caption; every other car shows the AWD
            // caption, lit whenever the engine runs.
            _chip1.Text = (record.SpecId.ToLowerInvariant() == "oxe14") ? "6X6 DRIVE" : "AWD LOCK";
            _chip1.AddThemeColorOverride("font_color", carV.EngineOn ? HoloStyle.Cyan : HoloStyle.Caption);

            _chip2.Text = carV.Lights switch
            {
                Car.LightMode.Daylight => "DRL ON",
                Car.LightMode.Headlights => "HEADLIGHTS",
                _ => "LIGHTS OFF"
            };
            _chip2.AddThemeColorOverride("font_color", carV.Lights != Car.LightMode.Off ? HoloStyle.Cyan : HoloStyle.Caption);

            // Parked takes precedence over handbrake when both are set.
            _chip3.Text = carV.Parked ? "PARKED" : (carV.HandbrakeOn ? "HANDBRAKE" : "DRIVE");
            _chip3.AddThemeColorOverride("font_color", carV.Parked ? HoloStyle.Cyan : (carV.HandbrakeOn ? HoloStyle.Amber : HoloStyle.Caption));

            _chip4.Text = carV.BoostActive ? "BOOST ACTIVE" : "DIFF NOM";
            _chip4.AddThemeColorOverride("font_color", carV.BoostActive ? HoloStyle.Hot : HoloStyle.Caption);
        }
        else if (vehicle is Craft craftV)
        {
            // The craft reads its own StateFlags layout, which is not the helicopter's: boost sits
            // on a different bit here, and a further bit read below drives the cloak chip.
            bool fieldOn = (craftV.StateFlags & 1) != 0;
            bool fieldRise = (craftV.StateFlags & 2) != 0;
            bool boost = (craftV.StateFlags & 4) != 0;

            _engineBadge.Text = boost ? "FIELD SURGE" : (fieldOn ? "FIELD UP" : (fieldRise ? "WAKING" : "DORMANT"));
            _engineBadge.AddThemeColorOverride("font_color", boost ? HoloStyle.Hot : (fieldOn ? HoloStyle.Cyan : (fieldRise ? HoloStyle.Amber : HoloStyle.Caption)));

            _chip1.Text = fieldOn ? "LIFT HELD" : (fieldRise ? "LIFT RISING" : "LIFT OFF");
            _chip1.AddThemeColorOverride("font_color", fieldOn ? HoloStyle.Cyan : (fieldRise ? HoloStyle.Amber : HoloStyle.Caption));

            _chip2.Text = craftV.HeightAboveGround > 2.0f ? "GEAR STOWED" : "GEAR DOWN";
            _chip2.AddThemeColorOverride("font_color", craftV.HeightAboveGround > 2.0f ? HoloStyle.Cyan : HoloStyle.Caption);

            // FieldStrength is a 0..1 fraction: 0.98 and above reads full, anything lower shows a
            // percent, amber down to 0.5 and hot below it, where the thin-field warning also
            // fires. At 0.42 the chip shows FIELD 42% in hot.
            _chip3.Text = craftV.FieldStrength < 0.98f ? $"FIELD {craftV.FieldStrength*100f:0}%" : "FIELD FULL";
            _chip3.AddThemeColorOverride("font_color", craftV.FieldStrength < 0.5f ? HoloStyle.Hot : (craftV.FieldStrength < 0.98f ? HoloStyle.Amber : HoloStyle.Caption));

            bool cloakOn = (craftV.StateFlags & 16) != 0;
            _chip4.Text = cloakOn ? "CLOAKED" : (boost ? "SURGE" : "CRUISE");
            _chip4.AddThemeColorOverride("font_color", cloakOn ? HoloStyle.Cyan : (boost ? HoloStyle.Hot : HoloStyle.Caption));

            if (craftV.FieldStrength < 0.5f) warnings.Add("THIN FIELD - CEILING NEAR");
            if (!fieldOn && !fieldRise && craftV.HeightAboveGround > 3.0f && craftV.Rpm > 0.1f)
                warnings.Add("FIELD COLLAPSING");
        }
        else if (vehicle is Boat boatV)
        {
            bool engOn = boatV.EngineOn;
            _engineBadge.Text = boatV.BoostActive ? "FULL AHEAD" : (engOn ? "OUTBOARDS RUN" : (boatV.Starting ? "STARTING" : "ENG OFF"));
            _engineBadge.AddThemeColorOverride("font_color", boatV.BoostActive ? HoloStyle.Hot : (engOn ? HoloStyle.Cyan : (boatV.Starting ? HoloStyle.Amber : HoloStyle.Caption)));

            _chip1.Text = (engOn || boatV.Starting) ? "TRIM DOWN" : "TILTED UP";
            _chip1.AddThemeColorOverride("font_color", engOn ? HoloStyle.Cyan : HoloStyle.Caption);

            _chip2.Text = boatV.Lights switch
            {
                Boat.LightMode.Running => "NAV LIGHTS",
                Boat.LightMode.Search => "SEARCHLIGHT",
                _ => "LIGHTS OFF"
            };
            _chip2.AddThemeColorOverride("font_color", boatV.Lights != Boat.LightMode.Off ? HoloStyle.Cyan : HoloStyle.Caption);

            // The lever has a dead band of ±0.05. 0.3 shows AHEAD 30% in cyan and -0.3 shows
            // ASTERN 30% in amber; inside the band the chip reads anchored or neutral. An anchor
            // down with the lever outside the band adds a warning.
            var lever = boatV.Lever;
            var neutral = Mathf.Abs(lever) <= 0.05f;
            _chip3.Text = lever > 0.05f ? $"AHEAD {lever*100f:0}%" : (lever < -0.05f ? $"ASTERN {-lever*100f:0}%" : (boatV.Anchored ? "ANCHORED" : "NEUTRAL"));
            _chip3.AddThemeColorOverride("font_color", lever < -0.05f ? HoloStyle.Amber : ((lever > 0.05f || (neutral && boatV.Anchored)) ? HoloStyle.Cyan : HoloStyle.Caption));
            if (boatV.Anchored && !neutral) warnings.Add("ANCHOR DOWN");

            // Flooded is a fraction: up to 0.05 reads dry, above that shows a percent in amber,
            // and above 0.3 it turns hot and also adds the taking-water warning.
            _chip4.Text = boatV.Flooded > 0.05f ? $"BILGE {boatV.Flooded*100f:0}%" : "BILGE DRY";
            _chip4.AddThemeColorOverride("font_color", boatV.Flooded > 0.3f ? HoloStyle.Hot : (boatV.Flooded > 0.05f ? HoloStyle.Amber : HoloStyle.Caption));

            // The shallow-water warning uses the same 0.6 m mark as the right wing's shoal band,
            // but only while the engine runs.
            if (boatV.Ventilating) warnings.Add("PROPS OUT OF WATER");
            if (boatV.Flooded > 0.3f) warnings.Add("TAKING ON WATER");
            if (boatV.DepthUnderKeel < 0.6f && engOn) warnings.Add("SHALLOW WATER");
        }

        // The seat total counts every seat, free or not, so 1 of 4 means one occupied seat in a
        // four-seat vehicle.
        _crewLabel.Text = $"CREW: {occupiedSeats} / {vehicle.Seats.Count} SEATS";
        // Helicopters and craft get pilot, boats coxswain, and any other kind driver.
        _helmRoleLabel.Text = (vehicle is Helicopter || vehicle is Craft) ? "HELM: PILOT" : (vehicle is Boat ? "HELM: COXSWAIN" : "HELM: DRIVER");

        // Dano e manutenção
        if (!record.IsRepaired)
        {
            // An unrepaired record shows its stage name instead of the damage warning. With no
            // CurrentStage the ?. yields null, and the line reads just "MAINT: ". The
            // critical-damage check on raw Health below 0.25 applies only once repaired.
            warnings.Add("MAINT: " + record.CurrentStage?.Name.ToUpperInvariant());
        }
        else if (record.Health < 0.25f)
        {
            warnings.Add("CRITICAL DAMAGE");
        }

        // Combustível crítico
        if (record.Fuel <= 0f)
        {
            // The low-fuel caution tests raw fuel against 15 percent of capacity, apart from the
            // colour bands; with zero capacity only an empty tank warns.
            warnings.Add("FUEL EMPTY");
        }
        else if (record.Fuel < (record.Spec.FuelCapacity * 0.15f))
        {
            warnings.Add("LOW FUEL CAUTION");
        }

        // When there are warnings, the first one shows in hot and blinks on _blink: visible for
        // the first 0.7 of each second and hidden for the rest. With none, the nominal line is
        // forced visible so that a hidden blink phase doesn't stick.
        if (warnings.Count > 0)
        {
            _warn.Text = warnings[0];
            _warn.AddThemeColorOverride("font_color", HoloStyle.Hot);
            _warn.Visible = (_blink % 1.0f) < 0.7f; // Blink effect
        }
        else
        {
            _warn.Text = "ALL SYSTEMS NOMINAL";
            _warn.AddThemeColorOverride("font_color", HoloStyle.Cyan);
            _warn.Visible = true;
        }

        // Barra de saída do veículo
        _leaveBar.Value = vehicle.LeaveProgress * 100f;
        // EJECTING is chosen for a helicopter or a craft more than 3 m above ground; everything
        // else is exiting.
        _leaveRow.Visible = vehicle.LeaveProgress > 0f;
        _leaveCaption.Text = (vehicle is Helicopter h && h.HeightAboveGround > 3f) ||
                             (vehicle is Craft c && c.HeightAboveGround > 3f) ? "EJECTING..." : "EXITING...";
    }

    /// <summary>
    /// Atualiza heading, grid de coordenadas, pitch horizon, clearance radar e odômetro de trip for vehicle pilot.
    /// </summary>
    private void UpdatePilotRightWing(Vehicle vehicle, Vector3 pos, int hdgInt, string cardinal, Basis basis, Vector3 forward)
    {
        // Bearing
        _hdgVal.Text = $"{hdgInt:000}° {cardinal}";
        // The tape comes from FormatCardinalTape. The grid line below uses a three-part number
        // format to show an explicit sign, so 12.4 shows as +12, -3.6 as -4 and zero as 0, and the
        // height line is world Y in metres.
        _cardinalTape.Text = FormatCardinalTape(hdgInt);

        // Localizacao FOB mapping
        _coordsLabel.Text = $"GRID: X {pos.X:+0;-0;0}   Z {pos.Z:+0;-0;0}";
        _altMslLabel.Text = $"{pos.Y:0.0} M MSL";

        // Determinar tipo de clearance AGL e base dados por classe
        if (vehicle is Helicopter heli)
        {
            // Each kind sets its own title, mode and terrain caption every frame, since the same
            // wing is reused across vehicles.
            _rightTitle.Text = "AVIONICS // TACTICAL NAV";
            _navMode.Text = "TERRAIN RADAR";
            _terrainCaption.Text = "RADAR TERRAIN CLEARANCE";

            float agl = heli.HeightAboveGround;
            // Below 3.5 m the height shows one decimal in hot, below 10 m in amber, and from 10 m
            // up it shows whole metres in cyan.
            if (agl < 3.5f)
            {
                _terrainVal.Text = $"{agl:0.0} M AGL   [ LOW ALTITUDE ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Hot);
            }
            else if (agl < 10f)
            {
                _terrainVal.Text = $"{agl:0.0} M AGL   [ TERRAIN PROX ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Amber);
            }
            else
            {
                _terrainVal.Text = $"{agl:0} M AGL   [ CLEAR ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Cyan);
            }
        }
        else if (vehicle is Craft craft)
        {
            _rightTitle.Text = "NAV // FIELD SOUNDING";
            _navMode.Text = "FIELD LOCK";
            _terrainCaption.Text = "HEIGHT OVER GROUND  ·  CEILING";

            float agl = craft.HeightAboveGround;
            // The ceiling margin is 1500 minus world height and is shown no lower than 0. At Y
            // 1400 the text reads CEILING 100 M, and because 100 is under 150 the clear-state
            // colour turns hot. In ground effect the colour stays amber whatever the margin.
            float ceilingMargin = 1500f - craft.GlobalPosition.Y;
            string ceilText = $"CEILING {Mathf.Max(0f, ceilingMargin):0} M";

            if (agl < 3.5f)
            {
                _terrainVal.Text = $"{agl:0.0} M AGL   [ GROUND EFFECT ]   {ceilText}";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Amber);
            }
            else
            {
                _terrainVal.Text = $"{agl:0} M AGL   [ CLEAR ]   {ceilText}";
                _terrainVal.AddThemeColorOverride("font_color", ceilingMargin < 150f ? HoloStyle.Hot : HoloStyle.Cyan);
            }
        }
        else if (vehicle is Boat boat)
        {
            _rightTitle.Text = "NAV // DEPTH SOUNDER";
            _navMode.Text = "SONAR";
            _terrainCaption.Text = "WATER UNDER THE KEEL";

            float under = boat.DepthUnderKeel;
            // A positive-infinite depth is taken as no water under the keel and shown as aground.
            // Otherwise below 0.6 m is a shoal in hot, below 2.5 m shallow in amber, and anything
            // deeper is shown in whole metres.
            if (float.IsPositiveInfinity(under))
            {
                _terrainVal.Text = "AGROUND / DRY";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Amber);
            }
            else if (under < 0.6f)
            {
                _terrainVal.Text = $"{under:0.0} M   [ SHOAL ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Hot);
            }
            else if (under < 2.5f)
            {
                _terrainVal.Text = $"{under:0.0} M   [ SHALLOW ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Amber);
            }
            else
            {
                _terrainVal.Text = $"{under:0} M   [ DEEP ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Cyan);
            }
        }
        else if (vehicle is Car car)
        {
            _rightTitle.Text = "NAV // TRIP COMPUTER";
            _navMode.Text = "GPS LOCK";
            _terrainCaption.Text = "TERRAIN INCLINE & GRADE";

            // Grade is the tangent of pitch times 100, so 10 degrees gives about 17.6, shown as
            // +18%. Within 1 degree either way the car reads level. Positive pitch counts as
            // climbing; a climb above 20 degrees turns amber and a descent steeper than -20
            // degrees turns hot.
            float pitchDeg = Mathf.RadToDeg(car.PitchAngle);
            float gradePercent = Mathf.Tan(car.PitchAngle) * 100f;

            if (Mathf.Abs(pitchDeg) < 1.0f)
            {
                _terrainVal.Text = $"LEVEL 0°   [ 0% GRADE ]";
                _terrainVal.AddThemeColorOverride("font_color", HoloStyle.Ink);
            }
            else if (pitchDeg > 0f)
            {
                _terrainVal.Text = $"+{pitchDeg:0.0}° CLIMB   [ {gradePercent:+0}% GRADE ]";
                _terrainVal.AddThemeColorOverride("font_color", pitchDeg > 20f ? HoloStyle.Amber : HoloStyle.Ink);
            }
            else
            {
                _terrainVal.Text = $"{pitchDeg:0.0}° DESCENT   [ {gradePercent:0}% GRADE ]";
                _terrainVal.AddThemeColorOverride("font_color", pitchDeg < -20f ? HoloStyle.Hot : HoloStyle.Ink);
            }
        }

        // Atmosfera e Clima em tempo real
        var wm = WeatherManager.Instance;
        // WeatherManager.Instance may be null; fixed lines then replace both weather labels, and
        // their colours stay as last set.
        if (wm != null)
        {
            var sample = wm.AtPlayer;
            var type = sample.Classify();

            // Any weather type not listed falls through to CLEAR.
            string typeText = type switch
            {
                WeatherType.Clear => "CLEAR SKY",
                WeatherType.PartlyCloudy => "PARTLY CLOUDY",
                WeatherType.Cloudy => "CLOUDY",
                WeatherType.Overcast => "OVERCAST",
                WeatherType.Fog => "DENSE FOG",
                WeatherType.Rain => "RAIN",
                WeatherType.HeavyRain => "HEAVY RAIN",
                WeatherType.Storm => "THUNDERSTORM",
                WeatherType.Snow => "SNOWFALL",
                WeatherType.Blizzard => "BLIZZARD",
                _ => "CLEAR"
            };

            // The temperature is rounded to a whole degree and signed like the grid: 0 or below
            // shows cold, 28 or above hot.
            int tempVal = Mathf.RoundToInt(sample.TemperatureC);
            _envVal.Text = $"OAT {tempVal:+0;-0;0}°C   //   {typeText}";
            _envVal.AddThemeColorOverride("font_color", tempVal <= 0 ? HoloStyle.Cold : (tempVal >= 28 ? HoloStyle.Hot : HoloStyle.Ink));

            // Vento tático local
            var windVec = new Vector2(sample.Wind.X, sample.Wind.Y);
            // The sample's two wind components are treated as a flat vector and converted by 3.6.
            // Below 3 km/h the wind is calm and no direction is worked out.
            float windKmh = windVec.Length() * 3.6f;

            if (windKmh < 3.0f)
            {
                _windVal.Text = "WIND: CALM (< 3 KM/H)";
                _windVal.AddThemeColorOverride("font_color", HoloStyle.Caption);
            }
            else
            {
                // Both components come from projecting the wind on the vehicle's flattened forward
                // and right axes, negated, so a wind vector pointing opposite the facing gives
                // positive headwind. The headwind label wins unless the crosswind is more than
                // 1.25 times stronger: head 10 and cross 12 gives 10 ≥ 9.6, so it reads headwind.
                var facingXZ = new Vector2(forward.X, forward.Z).Normalized();
                var rightXZ = new Vector2(basis.X.X, basis.X.Z).Normalized();

                float headwind = -windVec.Dot(facingXZ) * 3.6f; // positivo = headwind frente (-Z)
                float crosswind = -windVec.Dot(rightXZ) * 3.6f; // positivo = from right (+X)

                string crosswindTxt;
                if (Mathf.Abs(headwind) >= Mathf.Abs(crosswind) * 0.8f)
                {
                    crosswindTxt = headwind >= 0f ? $"HEADWIND {headwind:0} KM/H" : $"TAILWIND {-headwind:0} KM/H";
                }
                else
                {
                    crosswindTxt = crosswind >= 0f ? $"CROSSWIND (R) {crosswind:0} KM/H" : $"CROSSWIND (L) {-crosswind:0} KM/H";
                }

                _windVal.Text = $"WIND: {windKmh:0} KM/H ({crosswindTxt})";
                _windVal.AddThemeColorOverride("font_color", windKmh > 35f ? HoloStyle.Amber : HoloStyle.Ink);
            }
        }
        else
        {
            _envVal.Text = "ATMOSPHERE: NOMINAL";
            _windVal.Text = "WIND: CALM";
        }

        // Odômetro / Trip Computer
        int mins = (int)(_tripSeconds / 60f);
        // Seconds are taken modulo 60 and minutes are not capped, so 125.7 s shows as 02:05.
        int secs = (int)(_tripSeconds % 60f);
        _tripLabel.Text = $"TRIP: {(_tripDistanceMeters / 1000f):0.00} KM";
        _tripTimeLabel.Text = $"TIME: {mins:00}:{secs:00}";
    }

    /// <summary>
    /// Atualiza dashboard passenger pod panel with vehicle speed, integrity and seat status.
    /// </summary>
    private void UpdatePassengerPod(Vehicle vehicle, VehicleRecord record, float speedKmh, Vector3 pos, int hdgInt, string cardinal, float hpPercent, Color hpColor, float fuelPct, Color fuelColor, string driverName, int occupiedSeats)
    {
        // The seat label is upper-cased once and used both in the title and to spot a co-pilot
        // seat; with no seat it falls back to PASSENGER.
        string seatLabel = Body.CurrentSeat?.Label.ToUpperInvariant() ?? "PASSENGER";
        _passengerTitle.Text = record.Spec.Name.ToUpperInvariant() + " // " + seatLabel;

        // Check for turret / door gun riding
        bool doorGun = Body.MountedGun != null;
        // Role precedence: a mounted door gun first, then a drawn bench gun, then a co-pilot seat
        // label, else passenger.
        string roleTag = doorGun ? "DOOR GUNNER" : (Body.BenchGunDrawn ? "RIFLEMAN" : (seatLabel.Contains("COPILOT") || seatLabel.Contains("CO-PILOT") ? "CO-PILOT" : "PASSENGER"));
        _passengerBadge.Text = roleTag;

        // Telemetry terminal
        _passengerSpeedVal.Text = $"SPEED: {speedKmh:0} KM/H";
        // Heading and speed reuse the values _Process worked out; the altitude here is world Y in
        // whole metres.
        _passengerNavVal.Text = $"HDG: {hdgInt:000}° {cardinal}   ·   ALT: {pos.Y:0} M";

        // Bars
        _passengerHealthBar.Value = hpPercent;
        _passengerHealthFill.BgColor = hpColor;
        _passengerHealthVal.Text = $"HULL: {hpPercent:0}%";

        _passengerFuelBar.Value = fuelPct;
        _passengerFuelFill.BgColor = fuelColor;
        _passengerFuelVal.Text = $"FUEL: {fuelPct:0}%";

        // Crew
        _passengerDriverVal.Text = "DRIVER: " + driverName.ToUpperInvariant();
        _passengerRidersVal.Text = $"RIDERS: {occupiedSeats} / {vehicle.Seats.Count}";

        _passengerGunStatus.Visible = doorGun;

        // Leaving progress
        _passengerLeaveBar.Value = vehicle.LeaveProgress * 100f;
        _passengerLeaveRow.Visible = vehicle.LeaveProgress > 0f;
        // Unlike the driver wing, only a helicopter more than 3 m up reads EJECTING here.
        _passengerLeaveCaption.Text = (vehicle is Helicopter h && h.HeightAboveGround > 3f) ? "EJECTING..." : "EXITING...";
    }

    /// <summary>
    /// Both properties resolve the key name through ActionKeys.Of on every access rather than
    /// storing it.
    /// </summary>
    private static string Leave => ActionKeys.Of("interact");
    private static string Light => ActionKeys.Of("flashlight");

    /// <summary>
    /// Atualiza o painel banner inferior center informando inputs e toggles específicos por pilot/gunner/passenger.
    /// </summary>
    private void UpdateHintBanner(Vehicle vehicle, bool pilot)
    {
        // Pattern order decides the text: car, boat, craft with its two flight modes, helicopter
        // in advanced flight, and a default that covers easy-flight helicopters and any other
        // vehicle kind.
        if (pilot)
        {
            _hint.Text = vehicle switch
            {
                Car => $"[W/S] Drive & Brake  ·  [A/D] Steer  ·  [SHIFT] Boost  ·  [SPACE] Handbrake  ·  [X] Engine  ·  [{Light}/L] Lights  ·  [{Leave}] Leave (Hold)",
                Boat => $"[W/S] Ahead & Astern  ·  [A/D] Steer  ·  [SHIFT] Full Lever  ·  [SPACE] Anchor  ·  [X] Engines  ·  [{Light}/L] Lights  ·  [{Leave}] Leave (Hold)",
                Craft craft => craft.AdvancedFlight
                    ? "3D ACRO  ·  [W/S] Along Your Sight  ·  [A/D] Slide  ·  [SPACE/CTRL] Up & Down  ·  [MOUSE] Aim  ·  [Q/E] Roll  ·  [RMB] Free Look  ·  [SHIFT] Surge  ·  [Z] Cloak  ·  [X] Field  ·  [H] Easy Flight  ·  [" + Leave + "] Leave (Hold)"
                    : "[W/S] Fore & Aft  ·  [A/D] Slide  ·  [SPACE/CTRL] Climb & Descend  ·  [MOUSE] Turn  ·  [RMB] Free Look  ·  [SHIFT] Surge  ·  [Z] Cloak  ·  [X] Field  ·  [H] Advanced Flight  ·  [" + Leave + "] Leave (Hold)",
                Helicopter { AdvancedFlight: true } => $"ADVANCED  ·  [MOUSE] Cyclic  ·  [W/S] Collective  ·  [A/D] Pedals  ·  [RMB] Free Look  ·  [{Light}] Spotlight  ·  [SHIFT] Boost  ·  [X] Engine  ·  [H] Easy Flight  ·  [{Leave}] Leave (Hold)",
                _ => $"[W/S] Pitch  ·  [A/D] Roll  ·  [SPACE/CTRL] Collective  ·  [MOUSE] Yaw  ·  [RMB] Free Look  ·  [{Light}] Spotlight  ·  [SHIFT] Boost  ·  [X] Engine  ·  [H] Advanced Flight  ·  [{Leave}] Leave (Hold)",
            };
        }
        else if (Body.MountedGun != null)
        {
            // Non-pilots are sorted by what they hold: a mounted gun first, then a drawn bench
            // gun, whose text depends on whether the aim across the cabin is clear.
            _hint.Text = "[LMB] Fire Door Gun  ·  [MOUSE] Aim  ·  [" + Leave + "] Leave Vehicle (Hold)  ·  [C] Camera View";
        }
        else if (Body.BenchGunDrawn)
        {
            _hint.Text = Body.BenchAimClear
                ? "[LMB] Fire  ·  [RMB] Aim  ·  [R] Reload  ·  [" + Leave + "] Leave Vehicle (Hold)  ·  [C] Camera View"
                : "Can't fire across the cabin  ·  [" + Leave + "] Leave Vehicle (Hold)  ·  [C] Camera View";
        }
        else
        {
            _hint.Text = "[" + Leave + "] Leave Vehicle (Hold)  ·  [C] Camera View  ·  [MOUSE] Look Around";
        }

        // In a helicopter, seats 0 and 1 get extras: a non-pilot there gets the spotlight key, and
        // either seat gets FLIR when the helicopter allows it for that seat.
        if (vehicle is Helicopter h)
        {
            var seat = Body.CurrentSeat;
            if (seat != null && seat.Index <= 1)
            {
                if (!pilot) _hint.Text += $"  ·  [{Light}] Spotlight";
                if (h.CanUseFlir(seat)) _hint.Text += "  ·  [T] FLIR";
            }
        }
        // Balancing runs last, so the helicopter extras count toward the length and the split
        // point.
        _hint.Text = Balanced(_hint.Text);
    }

    /// <summary>
    /// Breaks a too-long banner into two near-equal lines at the separator closest to its midpoint.
    /// Lines of 96 characters or fewer are returned unchanged.
    /// </summary>
    private static string Balanced(string line)
    {
        // Lines of 96 characters or fewer come back untouched; the midpoint is half the length,
        // rounded down.
        if (line.Length <= 96) return line;
        var mid = line.Length / 2;
        var at = -1;
        // Every occurrence of the separator is scanned, stepping one past each hit. Only a
        // strictly nearer one replaces the best, so on a tie the earlier separator wins. For a
        // 120-character line (mid 60) with separators at 40 and 75, 75 is chosen.
        for (var i = line.IndexOf("  ·  ", System.StringComparison.Ordinal); i >= 0; i = line.IndexOf("  ·  ", i + 1, System.StringComparison.Ordinal))
        {
            if (at < 0 || System.Math.Abs(i - mid) < System.Math.Abs(at - mid)) at = i;
        }
        // The chosen separator is dropped and replaced by a newline; with no separator, the long
        // line is returned as it is.
        return at >= 0 ? $"{line[..at]}\n{line[(at + "  ·  ".Length)..]}" : line;
    }

    /// <summary>
    /// A 1 px line in the edge colour; only the height is fixed, so the container sets the width.
    /// </summary>
    private static ColorRect CreateDivider()
    {
        return new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 1),
            Color = HoloStyle.Edge,
            MouseFilter = MouseFilterEnum.Ignore
        };
    }

    /// <summary>Cria barra de progresso customizada para holo cockpit.</summary>
    private static ProgressBar CreateBar(out StyleBoxFlat fillBox, Color fillColor, int height = 4)
    {
        // Fixed 0..100 range starting full, so callers pass percentages. Each call makes new style
        // objects, so recolouring one bar through its returned fill never touches another.
        var bg = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.06f, 0.08f, 0.65f),
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
        };
        fillBox = new StyleBoxFlat
        {
            BgColor = fillColor,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
        };

        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, height),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        bar.AddThemeStyleboxOverride("background", bg);
        bar.AddThemeStyleboxOverride("fill", fillBox);
        return bar;
    }

    /// <summary>Cria um indicador de subsistema "status chip" cyberpunk estilo cápsula.</summary>
    private static (PanelContainer panel, Label label) CreateChip(string initialText)
    {
        // Returns both the panel, which goes into the row, and the label, whose text and colour
        // the updater changes. The panel expands to share the row's width, with a height of at
        // least 18.
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 18),
        };

        var sb = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.06f, 0.08f, 0.55f),
            BorderColor = new Color(0.42f, 0.86f, 0.92f, 0.22f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
            ContentMarginLeft = 2,
            ContentMarginRight = 2,
            ContentMarginTop = 1,
            ContentMarginBottom = 1,
        };
        panel.AddThemeStyleboxOverride("panel", sb);

        var label = HoloStyle.CaptionLabel(initialText, 8);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.AddChild(label);

        return (panel, label);
    }

    /// <summary>Retorna sigla de direção cardinal para range de graus 0–359.</summary>
    private static string CardinalDirection(int deg)
    {
        // Eight 45 degree sectors, each centred on its direction, with boundaries at 23, 68 and so
        // on: 22 reads N and 23 reads NE. _Process supplies values in 0..359.
        if (deg >= 338 || deg < 23) return "N";
        if (deg >= 23 && deg < 68) return "NE";
        if (deg >= 68 && deg < 113) return "E";
        if (deg >= 113 && deg < 158) return "SE";
        if (deg >= 158 && deg < 203) return "S";
        if (deg >= 203 && deg < 248) return "SW";
        if (deg >= 248 && deg < 293) return "W";
        return "NW"; // 293 - 338
    }

    /// <summary>
    /// Formats the heading tape: the nearest of sixteen marks in brackets, with two marks on either side.
    /// </summary>
    private static string FormatCardinalTape(int heading)
    {
        // 16 directions at 22.5 degree resolution
        string[] cardinals = new[]
        {
            "N", "·", "NE", "·", "E", "·", "SE", "·", "S", "·", "SW", "·", "W", "·", "NW", "·"
        };

        // Round to the nearest 22.5 degree step (0-15)
        int indexFloat = Mathf.RoundToInt(heading / 22.5f);
        // Sixteen slots of 22.5 degrees, with dots between the eight named points. Heading 100
        // gives 4.44, which rounds to slot 4 (E); 355 gives 15.8, which rounds to 16 and folds to
        // N.
        int currentIndex = indexFloat % 16;
        if (currentIndex < 0) currentIndex += 16;

        // prev1 is two slots back and prev2 one back, matching their left-to-right order in the
        // result; adding 16 keeps the modulo non-negative. Heading 100 yields NE, dot, [E], dot,
        // SE.
        int prev1 = (currentIndex - 2 + 16) % 16;
        int prev2 = (currentIndex - 1 + 16) % 16;
        int center = currentIndex;
        int next1 = (currentIndex + 1) % 16;
        int next2 = (currentIndex + 2) % 16;

        // Each mark is right-aligned in two characters, so the tape keeps the same width whichever
        // marks it shows.
        return $"{cardinals[prev1],2}   {cardinals[prev2],2}   [{cardinals[center],2}]   {cardinals[next1],2}   {cardinals[next2],2}";
    }
}
