using Godot;
using Zalteno.Core.Actor.Player;
using static Zalteno.Core.Client.Widgets.UiKit;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The full HUD shown while the local pawn is seated in a vehicle. A LEFT wing
/// carries the pilot-facing mechanical readouts: hull integrity and condition,
/// fuel reserve and flow, subsystem chips, crew/helm, warnings and the leave
/// hold. A RIGHT wing carries the trip/nav computer: bearing and cardinal
/// ticker, grid coordinates and altitude, terrain clearance, outside air and
/// wind, and trip distance and time. Both sit beside the bottom-centre
/// <see cref="VehicleMetersView"/>. A passenger pod, a hint banner and the
/// seat map, mounted top-right, complete the surface.
///
/// Like every HUD surface this is built from code and never takes mouse input.
/// </summary>
public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// How long the local pawn has been seated.
    /// </summary>
    private float _seatedFor;

    /// <summary>
    /// The local player controller this HUD reads from. Required.
    /// </summary>
    public required PlayerController Body { get; init; }

    /// <summary>
    /// The shared <see cref="HudLayout"/>. The left wing and passenger pod
    /// register into <see cref="HudLayout.Zone.BottomLeft"/>, the right wing
    /// into <see cref="HudLayout.Zone.BottomRight"/>, the hint banner into
    /// <see cref="HudLayout.Zone.BottomCentre"/> and the seat map into
    /// <see cref="HudLayout.Zone.TopRight"/>.
    /// </summary>
    public HudLayout Layout { get; init; }

    /// <summary>
    /// Writes the label only when the text differs from the cached copy, so a per-frame refresh
    /// that computes the same string leaves the label untouched. The caches start null, so the
    /// first non-null text is always written.
    /// </summary>
    private static void SetLabel(Label label, ref string last, string text)
    {
        // String equality compares contents, not references, so a freshly built but identical
        // string still counts as unchanged.
        if (last == text) return;
        last = text;
        label.Text = text;
    }

    /// <summary>
    /// Same latch for the font colour override. The Color caches start at their default of all zero
    /// components, so a first request for exactly that colour is skipped and no override is set.
    /// </summary>
    private static void SetLabelColor(Label label, ref Color last, Color color)
    {
        if (last == color) return;
        last = color;
        label.AddThemeColorOverride("font_color", color);
    }

    /// <summary>
    /// Text first, then colour. Each half is latched on its own, so a colour-only change does not
    /// rewrite the text.
    /// </summary>
    private static void SetLabel(Label label, ref string lastText, string text,
        ref Color lastColor, Color color)
    {
        SetLabel(label, ref lastText, text);
        SetLabelColor(label, ref lastColor, color);
    }

    public override void _Ready()
    {
        // Fill the viewport so the container & seat map anchor/measure like the
        // rest of the Client HUD surfaces.
        this.Fill();

        // Inert like every Client HUD surface — it never takes mouse input.
        MouseFilter = MouseFilterEnum.Ignore;

        // Children are added in this order: meters, wings, pod, banner, seat map. Godot draws
        // later siblings on top, so the seat map sits above the wings where they overlap.
        _meters = new VehicleMetersView { Body = Body, Layout = Layout };
        AddChild(_meters);

        // Every widget field is assigned in these builders. The Layout registration below reads
        // the panels, so it must come after all of them.
        BuildPilotLeftWing();
        BuildPilotRightWing();
        BuildPassengerPod();
        BuildHintBanner();

        _seatMap = new SeatMapView { Name = "SeatMap", Body = Body };
        AddChild(_seatMap);

        // Layout is optional. Without it, the panels keep the fixed anchors set in their builders.
        if (Layout is not null)
        {
            // The wings, the passenger pod and the hint banner size to their
            // content at equal priority.
            Layout.Add(HudLayout.Zone.BottomLeft, _leftPanel, 10);
            // The passenger pod shares the BottomLeft zone with the left wing instead of taking a
            // zone of its own.
            Layout.Add(HudLayout.Zone.BottomLeft, _passengerPanel, 10);
            Layout.Add(HudLayout.Zone.BottomRight, _rightPanel, 10);
            Layout.Add(HudLayout.Zone.BottomCentre, _hintPanel, 10);
            // The seat map declares its own wanted size.
            Layout.Add(HudLayout.Zone.TopRight, _seatMap, 0,
                HudLayout.Sizing.Declared, 0f,
                () => _seatMap.WantedSize);
        }
    }

    /// <summary>
    /// Forwards a key press to the seat map's seat-key handling.
    /// </summary>
    public bool TrySeatKey(InputEventKey key) => _seatMap.TryKey(key);

    #region Pilot wings — body + bindings

    /// <summary>
    /// The LEFT wing — vehicle title and engine badge, hull and fuel readouts,
    /// subsystem chips, crew/helm row, warning line and the leave-hold bar.
    /// </summary>
    private void BuildPilotLeftWing()
    {
        // The minimum size matches the size passed to the anchor call, so the wing measures 234 x
        // 198 whether the layout or the fallback anchor places it.
        _leftPanel = new PanelContainer { Name = "VehicleLeftWing", MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(234, 198) };
        _leftPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        // Fallback placement when no layout is supplied: 16 px in from the left edge and 388 px up
        // from the bottom.
        _leftPanel.AnchorBottomLeft(new Vector2(16, -388), new Vector2(234, 198));
        AddChild(_leftPanel);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 2);
        _leftPanel.AddChild(column);

        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeConstantOverride("separation", 6);
        _leftTitle = HoloStyle.CaptionLabel("VEHICLE", 12);
        // ExpandFill pushes the engine badge to the right edge. ClipText stops a long title from
        // widening the wing past its fixed minimum.
        _leftTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _leftTitle.ClipText = true;
        _engineBadge = HoloStyle.ValueLabel("ENG OFF", 11);
        header.AddChild(_leftTitle);
        header.AddChild(_engineBadge);
        column.AddChild(header);

        _classLabel = HoloStyle.CaptionLabel("MOTOR VEHICLE", 9);
        _classLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        column.AddChild(_classLabel);

        column.AddChild(CreateDivider());

        var healthRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _healthCaption = HoloStyle.CaptionLabel("HULL INTEGRITY", 9);
        _healthCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _healthVal = HoloStyle.ValueLabel("100%", 11);
        healthRow.AddChild(_healthCaption);
        healthRow.AddChild(_healthVal);
        column.AddChild(healthRow);
        // The hull fill starts in the same green as the condition line below it.
        _healthBar = CreateBar(out _healthFill, new Color(0.35f, 0.88f, 0.70f, 1f));
        column.AddChild(_healthBar);

        // The structural condition line under the hull bar.
        _healthCondition = HoloStyle.CaptionLabel("STRUCTURAL: NOMINAL", 8);
        _healthCondition.AddThemeColorOverride("font_color", new Color(0.35f, 0.88f, 0.70f, 1f));
        column.AddChild(_healthCondition);

        var fuelRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _fuelCaption = HoloStyle.CaptionLabel("FUEL RESERVES", 9);
        _fuelCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _fuelVal = HoloStyle.ValueLabel("0 / 0 L", 11);
        fuelRow.AddChild(_fuelCaption);
        fuelRow.AddChild(_fuelVal);
        column.AddChild(fuelRow);
        _fuelBar = CreateBar(out _fuelFill, new Color(0.35f, 0.85f, 0.9f, 1f));
        column.AddChild(_fuelBar);

        _fuelTelemetry = HoloStyle.CaptionLabel("FLOW: 0.0 L/M (OFF)", 8);
        _fuelTelemetry.AddThemeColorOverride("font_color", HoloStyle.Caption);
        column.AddChild(_fuelTelemetry);

        _subsystemsRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _subsystemsRow.AddThemeConstantOverride("separation", 3);
        _subsystemsRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        (_chipPanel1, _chip1) = CreateChip("DRIVE");
        (_chipPanel2, _chip2) = CreateChip("LIGHTS");
        (_chipPanel3, _chip3) = CreateChip("BRAKE");
        (_chipPanel4, _chip4) = CreateChip("DIFF");
        // Chip order is DRIVE, LIGHTS, BRAKE, DIFF, matching the _chip1 to _chip4 labels and their
        // _lastChip caches.
        _subsystemsRow.AddChild(_chipPanel1);
        _subsystemsRow.AddChild(_chipPanel2);
        _subsystemsRow.AddChild(_chipPanel3);
        _subsystemsRow.AddChild(_chipPanel4);
        column.AddChild(_subsystemsRow);

        var seatRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _crewLabel = HoloStyle.CaptionLabel("CREW: 1 / 4 SEATS", 9);
        _crewLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _helmRoleLabel = HoloStyle.CaptionLabel("HELM: PILOT", 9);
        _helmRoleLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        seatRow.AddChild(_crewLabel);
        seatRow.AddChild(_helmRoleLabel);
        column.AddChild(seatRow);

        column.AddChild(CreateDivider());

        _warn = HoloStyle.ValueLabel("ALL SYSTEMS NOMINAL", 10);
        _warn.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        _warn.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(_warn);

        // The leave-hold indicator, hidden by default.
        _leaveRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _leaveRow.AddThemeConstantOverride("separation", 6);
        _leaveCaption = HoloStyle.CaptionLabel("EXITING...", 9);
        // The fill style is discarded, so the leave bar stays amber; only its value and the
        // caption can change later.
        _leaveBar = CreateBar(out _, HoloStyle.Amber);
        _leaveRow.AddChild(_leaveCaption);
        _leaveRow.AddChild(_leaveBar);
        // Stays hidden until a leave hold begins, so the row takes no height in the column until
        // then.
        _leaveRow.Visible = false;
        column.AddChild(_leaveRow);
    }

    /// <summary>
    /// The RIGHT wing — the trip/nav computer: bearing + cardinal ticker, grid
    /// coordinates and altitude, terrain clearance, outside air and wind, and
    /// trip distance + time.
    /// </summary>
    private void BuildPilotRightWing()
    {
        // The right wing is 10 px wider than the left (244 against 234). Both wings share the 198
        // px height.
        _rightPanel = new PanelContainer { Name = "VehicleRightWing", MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(244, 198) };
        _rightPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        // Mirrors the left wing's fallback anchor: 20 px in from the right edge and the same 388
        // px above the bottom.
        _rightPanel.AnchorBottomRight(new Vector2(-20, -388), new Vector2(244, 198));
        AddChild(_rightPanel);

        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 2);
        _rightPanel.AddChild(column);

        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeConstantOverride("separation", 6);
        _rightTitle = HoloStyle.CaptionLabel("NAV // TRIP COMPUTER", 11);
        _rightTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _navMode = HoloStyle.CaptionLabel("GPS LOCK", 9);
        _navMode.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        header.AddChild(_rightTitle);
        header.AddChild(_navMode);
        column.AddChild(header);

        column.AddChild(CreateDivider());

        var hdgRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _hdgCaption = HoloStyle.CaptionLabel("BEARING", 9);
        _hdgCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The placeholder texts here and below show until the first refresh writes real readings.
        _hdgVal = HoloStyle.ValueLabel("000° N", 12);
        _hdgVal.AddThemeColorOverride("font_color", HoloStyle.Ink);
        hdgRow.AddChild(_hdgCaption);
        hdgRow.AddChild(_hdgVal);
        column.AddChild(hdgRow);

        // The cardinal ticker under the bearing, centred.
        _cardinalTape = HoloStyle.CaptionLabel("NW   ·   [ N ]   ·   NE", 9);
        _cardinalTape.HorizontalAlignment = HorizontalAlignment.Center;
        _cardinalTape.AddThemeColorOverride("font_color", HoloStyle.Caption);
        column.AddChild(_cardinalTape);

        var gridRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _coordsLabel = HoloStyle.ValueLabel("GRID: X +0  Z +0", 9);
        _coordsLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _altMslLabel = HoloStyle.ValueLabel("0.0 M MSL", 9);
        _altMslLabel.AddThemeColorOverride("font_color", HoloStyle.Caption);
        gridRow.AddChild(_coordsLabel);
        gridRow.AddChild(_altMslLabel);
        column.AddChild(gridRow);

        column.AddChild(CreateDivider());

        var clearRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _terrainCaption = HoloStyle.CaptionLabel("TERRAIN CLEARANCE", 9);
        _terrainCaption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        clearRow.AddChild(_terrainCaption);
        column.AddChild(clearRow);
        // The clearance reading itself.
        _terrainVal = HoloStyle.ValueLabel("0.0 M AGL  [ CLEAR ]", 11);
        column.AddChild(_terrainVal);

        _envVal = HoloStyle.ValueLabel("OAT +15°C  //  CLEAR", 9);
        _envVal.AddThemeColorOverride("font_color", HoloStyle.Ink);
        column.AddChild(_envVal);
        _windVal = HoloStyle.CaptionLabel("WIND: CALM (< 3 KM/H)", 9);
        column.AddChild(_windVal);

        column.AddChild(CreateDivider());

        var tripRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _tripLabel = HoloStyle.ValueLabel("TRIP: 0.00 KM", 9);
        _tripLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _tripTimeLabel = HoloStyle.CaptionLabel("TIME: 00:00", 9);
        tripRow.AddChild(_tripLabel);
        tripRow.AddChild(_tripTimeLabel);
        column.AddChild(tripRow);
    }
    #endregion

    #region Client-derived trip & nav counters

    /// <summary>
    /// Trip counters kept on the client: elapsed time, distance travelled and
    /// the last vehicle position the distance was measured from.
    /// </summary>
    private float _tripSeconds;
    private float _tripDistanceMeters;
    /// <summary>
    /// The last vehicle position the trip distance is measured from. Each measurement adds only the
    /// step from this point.
    /// </summary>
    private Godot.Vector3 _lastVehiclePos;
    private const float HintSeconds = 12f;
    private float _blink;
    #endregion

    #region Hint banner + key latch

    /// <summary>
    /// The inputs the hint banner text was last built from, plus the last
    /// banner text written.
    /// </summary>
    private bool _hintKeyValid;
    /// <summary>
    /// With _hintKeyValid false, the banner text is built on the first pass whatever these fields
    /// hold.
    /// </summary>
    private System.Type _hintVehicleType;
    /// <summary>
    /// The starting values are pilot, no seat (index -1) and a clear bench aim.
    /// </summary>
    private bool _hintPilot = true;
    private int _hintSeatIndex = -1;
    /// <summary>
    /// The mounted gun is held as object, so a change is detected by comparison with the stored
    /// instance rather than by type.
    /// </summary>
    private object _hintMountedGun;
    private bool _hintBenchGunDrawn;
    private bool _hintBenchAimClear = true;
    private bool _hintAdvancedFlight;
    private bool _hintCanFlir;
    private string _hintLeave;
    private string _hintLight;
    private string _hintCamera;
    private string _lastHintText;
    #endregion

    #region Widget instance fields

    // Meters and seat map
    private VehicleMetersView _meters;
    /// <summary>
    /// Also reached from TrySeatKey, which assumes _Ready has already created the seat map.
    /// </summary>
    private SeatMapView _seatMap;

    // Pilot LEFT wing
    private PanelContainer _leftPanel;
    private Label _leftTitle;
    private Label _engineBadge;
    private Label _classLabel;
    private Label _healthCaption, _healthVal, _healthCondition;
    private ProgressBar _healthBar;
    private StyleBoxFlat _healthFill;
    private Label _fuelCaption, _fuelVal, _fuelTelemetry;
    private ProgressBar _fuelBar;
    private StyleBoxFlat _fuelFill;
    private HBoxContainer _subsystemsRow;
    /// <summary>
    /// Each chip is a panel and label pair. The panel gives the chip its frame inside the
    /// subsystems row.
    /// </summary>
    private PanelContainer _chipPanel1, _chipPanel2, _chipPanel3, _chipPanel4;
    private Label _chip1, _chip2, _chip3, _chip4;
    private Label _crewLabel, _helmRoleLabel;
    private Label _warn;
    private HBoxContainer _leaveRow;
    private Label _leaveCaption;
    private ProgressBar _leaveBar;

    // Pilot RIGHT wing — the trip/nav computer.
    private PanelContainer _rightPanel;
    private Label _rightTitle, _navMode;
    private Label _hdgCaption, _hdgVal, _cardinalTape;
    private Label _coordsLabel, _altMslLabel;
    private Label _terrainCaption, _terrainVal;
    private Label _envVal, _windVal;
    private Label _tripLabel, _tripTimeLabel;

    // Passenger pod
    private PanelContainer _passengerPanel;
    private Label _passengerTitle, _passengerBadge;
    private Label _passengerSpeedVal, _passengerNavVal;
    private Label _passengerHealthVal;
    private ProgressBar _passengerHealthBar;
    private StyleBoxFlat _passengerHealthFill;
    private Label _passengerFuelVal;
    private ProgressBar _passengerFuelBar;
    private StyleBoxFlat _passengerFuelFill;
    private Label _passengerDriverVal, _passengerRidersVal;
    private Label _passengerGunStatus;
    private HBoxContainer _passengerLeaveRow;
    private Label _passengerLeaveCaption;
    private ProgressBar _passengerLeaveBar;

    // Hint banner
    private PanelContainer _hintPanel;
    private Label _hint;

    // Last-written-value caches — labels are only rewritten when the value
    // actually differs (see SetLabel / SetLabelColor). Pilot LEFT:
    private string _lastSpecIdLeft;
    private string _lastLeftTitle, _lastClassLabel;
    private string _lastHealthVal, _lastHealthCaption, _lastHealthCondition;
    /// <summary>
    /// Colour caches pair with the string caches above and are compared the same way, by value.
    /// </summary>
    private Color _lastHealthValColor, _lastHealthConditionColor;
    private string _lastFuelVal, _lastFuelTelemetry;
    private Color _lastFuelValColor;
    private string _lastEngineBadge;
    private Color _lastEngineBadgeColor;
    private string _lastChip1, _lastChip2, _lastChip3, _lastChip4;
    private Color _lastChip1Color, _lastChip2Color, _lastChip3Color, _lastChip4Color;
    private string _lastCrewLabel, _lastHelmRoleLabel;
    private string _lastWarn;
    private Color _lastWarnColor;
    private string _lastLeaveCaption;
    // Pilot RIGHT:
    private string _lastHdgVal, _lastCardinalTape;
    private string _lastCoordsLabel, _lastAltMslLabel;
    private string _lastRightTitle, _lastNavMode;
    private string _lastTerrainCaption, _lastTerrainVal;
    private Color _lastTerrainValColor;
    private string _lastEnvVal;
    private Color _lastEnvValColor;
    private string _lastWindVal;
    private Color _lastWindValColor;
    private string _lastTripLabel, _lastTripTimeLabel;
    // Passenger:
    private string _lastPassengerTitle, _lastPassengerBadge;
    private string _lastPassengerSpeedVal, _lastPassengerNavVal;
    private string _lastPassengerHealthVal, _lastPassengerFuelVal;
    private string _lastPassengerDriverVal, _lastPassengerRidersVal;
    private string _lastPassengerLeaveCaption;
    #endregion
}
