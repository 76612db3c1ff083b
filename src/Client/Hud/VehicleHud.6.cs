/*
 * Declares the state of the vehicle HUD control: nullable references to the widgets of four areas
 * (a left info card, a heading card, a centre passenger panel and a bottom hint strip), plus a
 * seat map and a meters label. It also holds per-vehicle trip counters and a set of last-shown
 * values for nearly every text, number and colour on those widgets. The hint strip additionally
 * keeps the inputs its text depends on. All fields are private to the partial class, so any code
 * that reads or writes them lives in its other parts.
 */
using Godot;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// Like every widget reference here, this is nullable, so each use must tolerate null until
    /// something assigns it.
    /// </summary>
    private RichTextLabel? _meters;

    // Troop-vehicle seat diagram (driver bits + 3-point gunners + trunk squad cells).
    private VehicleSeatBodyThumbnail? _seatMap;

    // Left info card references
    private PanelContainer? _leftPanel;
    /// <summary>
    /// Labels, bars and fill rects are held separately per metric, so a caption, its value text,
    /// its bar and its coloured fill can each be set without looking up child nodes.
    /// </summary>
    private Label?          _leftTitle;
    private Label?          _engineBadge;
    private Label?          _classLabel;
    private Label?          _healthCaption;
    private ProgressBar?    _healthBar;
    private Label?          _healthVal;
    private Label?          _healthCondition;
    private ColorRect?      _healthFill;
    private Label?          _fuelCaption;
    private ProgressBar?    _fuelBar;
    private Label?          _fuelVal;
    private Label?          _fuelTelemetry;
    private ColorRect?      _fuelFill;
    private Control?        _subsystemsRow;
    /// <summary>
    /// The four subsystem chips each pair a panel with its label, which keeps a chip's text and its
    /// background separately reachable.
    /// </summary>
    private PanelContainer? _chipPanel1;
    private Label?          _chip1;
    private PanelContainer? _chipPanel2;
    private Label?          _chip2;
    private PanelContainer? _chipPanel3;
    private Label?          _chip3;
    private PanelContainer? _chipPanel4;
    private Label?          _chip4;
    private Label?          _crewLabel;
    private Label?          _helmRoleLabel;
    private Label?          _warn;
    private Control?        _leaveRow;
    private Label?          _leaveCaption;
    private ProgressBar?    _leaveBar;

    // Heading card references
    private PanelContainer? _rightPanel;
    private Label?          _rightTitle;
    private Label?          _navMode;
    private Label?          _hdgCaption;
    private Label?          _hdgVal;
    private Label?          _cardinalTape;
    private Label?          _coordsLabel;
    private Label?          _altMslLabel;
    private Label?          _terrainCaption;
    private Label?          _terrainVal;
    private Label?          _envVal;
    private Label?          _windVal;
    private Label?          _tripLabel;
    private Label?          _tripTimeLabel;

    // Center passenger HUD references
    private PanelContainer? _passengerPanel;
    private Label?          _passengerTitle;
    private Label?          _passengerBadge;
    private Label?          _passengerSpeedVal;
    private Label?          _passengerNavVal;
    private Label?          _passengerHealthVal;
    private ProgressBar?    _passengerHealthBar;
    private ColorRect?      _passengerHealthFill;
    private Label?          _passengerFuelVal;
    private ProgressBar?    _passengerFuelBar;
    private ColorRect?      _passengerFuelFill;
    private Label?          _passengerDriverVal;
    private Label?          _passengerRidersVal;
    private Label?          _passengerGunStatus;
    private Control?        _passengerLeaveRow;
    private Label?          _passengerLeaveCaption;
    private ProgressBar?    _passengerLeaveBar;

    // Bottom hint strip
    private PanelContainer? _hintPanel;
    private RichTextLabel?  _hint;

    /// <summary>
    /// The read-only property exposes the field without a setter, so only this class can replace
    /// the body node.
    /// </summary>
    private Node3D? _body;
    private Node3D? Body => _body;

    /// <summary>
    /// The layout reference is typed only as Node, so callers must cast it before using anything
    /// more specific.
    /// </summary>
    private Node? _layout;
    private Node? Layout => _layout;

    /// <summary>
    /// Trip time is a double and trip distance a float. Both start at zero, and nothing here resets
    /// them.
    /// </summary>
    private double            _tripSeconds;
    private float             _tripDistanceMeters;
    /// <summary>
    /// These start at the origin and id 0. Code comparing against them sees these values until a
    /// first vehicle has been recorded.
    /// </summary>
    private Vector3            _lastVehiclePos   = Vector3.Zero;
    private uint              _lastVehicleId    = 0;
    /// <summary>
    /// These unsigned counters wrap to 0 if they are incremented past uint.MaxValue rather than
    /// throwing, unless checked arithmetic is used.
    /// </summary>
    private uint              _blink;
    private uint              _seatedFor        = 0;
    private uint              _lastSeat         = 0;

    // Content-cache state: content only repaints on real snapshot/mode change.
    private uint    _lastSpecIdLeft;
    /// <summary>
    /// The string caches start as empty strings rather than null, so comparing new text against
    /// them needs no null check.
    /// </summary>
    private string  _lastLeftTitle     = "";
    private string  _lastClassLabel    = "";
    /// <summary>
    /// Numeric and colour caches start at their type defaults: 0, and a Color with every component
    /// 0.
    /// </summary>
    private int     _lastHealthVal;
    private Color   _lastHealthValColor;
    private string  _lastHealthCaption = "";
    private string  _lastHealthCondition = "";
    private Color   _lastHealthConditionColor;
    private int     _lastFuelVal;
    private Color   _lastFuelValColor;
    private string  _lastFuelTelemetry = "";
    private string  _lastEngineBadge   = "";
    private Color   _lastEngineBadgeColor;
    private string  _lastChip1         = "";
    private Color   _lastChip1Color;
    private string  _lastChip2         = "";
    private Color   _lastChip2Color;
    private string  _lastChip3         = "";
    private Color   _lastChip3Color;
    private string  _lastChip4         = "";
    private Color   _lastChip4Color;
    private string  _lastCrewLabel     = "";
    private string  _lastHelmRoleLabel = "";
    private string  _lastWarn          = "";
    private Color   _lastWarnColor;
    private string  _lastLeaveCaption  = "";
    private int     _lastHdgVal;
    private string  _lastCardinalTape  = "";
    private string  _lastCoordsLabel   = "";
    private string  _lastAltMslLabel   = "";
    private string  _lastRightTitle    = "";
    private string  _lastNavMode       = "";
    private string  _lastTerrainCaption = "";
    private string  _lastTerrainVal    = "";
    private Color   _lastTerrainValColor;
    private string  _lastEnvVal        = "";
    private Color   _lastEnvValColor;
    private string  _lastWindVal       = "";
    private Color   _lastWindValColor;
    private string  _lastTripLabel     = "";
    private string  _lastTripTimeLabel = "";
    private string  _lastPassengerTitle = "";
    private string  _lastPassengerBadge = "";
    private string  _lastPassengerSpeedVal = "";
    private string  _lastPassengerNavVal = "";
    private string  _lastPassengerHealthVal = "";
    private string  _lastPassengerFuelVal = "";
    private string  _lastPassengerDriverVal = "";
    private string  _lastPassengerRidersVal = "";
    private string  _lastPassengerLeaveCaption = "";
    /// <summary>
    /// The hint cache stores each input the hint text depends on. When _hintKeyValid is false, no
    /// combination has been recorded yet, whatever the other flags hold.
    /// </summary>
    private bool    _hintKeyValid      = false;
    private bool    _hintPilot         = false;
    /// <summary>
    /// The seat index starts at int.MinValue instead of 0, so it does not equal seat index 0 before
    /// the first recording.
    /// </summary>
    private int     _hintSeatIndex     = int.MinValue;
    private bool    _hintBenchGunDrawn = false;
    private bool    _hintBenchAimClear = false;
    private bool    _hintAdvancedFlight = false;
    private bool    _hintCanFlir        = false;
    private bool    _hintLeave         = false;
    private bool    _hintLight         = false;
    private bool    _hintCamera        = false;
    /// <summary>
    /// This is the last hint text shown. It is kept beside the key so that unchanged text can be
    /// told apart from a changed key.
    /// </summary>
    private string  _lastHintText      = "";

}
