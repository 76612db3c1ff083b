/*
 * Holds the per-instance state of the CaptureHarness Godot node: scheduled moments, on/off
 * switches, option strings, counters, running sums and cached scene nodes. Fields that share a
 * name prefix form groups that are declared together and share initial values, such as crowd, cut,
 * dig, gun, jitter, solar and wreck. Many moment-like doubles start at -1, strings start null,
 * flags start false and seat or house indexes start at -1, so every new instance begins from the
 * same known values before any method assigns them.
 */
using System.Security.Cryptography;
using Godot;
using Zalteno.Core.Dev;
using Zalteno.Core.Entities;
using Zalteno.Core.Health;
using Zalteno.Core.Interaction;
using Zalteno.Core.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Structures;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.Debug;

public partial class CaptureHarness : Node
{
    /// <summary>
    /// These four are declared in one statement, so the shot count and killed count are doubles
    /// like the two times; _crowdShotLast starts at -3 while _crowdShootAt starts at -1, two units
    /// apart.
    /// </summary>
    private double _crowdShootAt = -1, _crowdShotLast = -3, _crowdShots = 0, _crowdKilledBefore = 0;
    /// <summary>
    /// Unsigned and starting at 0, so unlike the double moments it cannot hold -1 as a starting
    /// value.
    /// </summary>
    private ulong _firstTapAt = 0;
    private string _shotPath = null;
    private bool _hold = false;
    private bool _awaitWorld = false;
    private bool _worldShown = false;
    private int _awaited = 0;
    private double _quietFor = 0;
    /// <summary>
    /// Five switches declared together, all starting false.
    /// </summary>
    private bool _press = false, _tap = false, _tapped = false, _releaseNext = false, _noScreenFx = false;
    private string _releaseKey = null;
    private string _holdAction = null;
    private double _holdStart = 0;
    private double _holdSeconds = 0;
    private int _holdPhase = 0;
    private int _clicked = 0;
    private double _elapsed = 0;
    /// <summary>
    /// _fpsMin starts at float.MaxValue widened to double, so any real frame rate, such as 60,
    /// compares lower than it; the sum starts at zero.
    /// </summary>
    private double _fpsMin = float.MaxValue, _fpsSum = 0;
    private int _fpsCount = 0;
    private ulong _frameTickUs = 0;
    /// <summary>
    /// Running totals all start at zero; they are doubles even where the counted quantity is whole,
    /// unlike _physicsTicksSum below.
    /// </summary>
    private double _gpuMsSum = 0, _primitivesSum = 0, _cpuRenderSum = 0;
    private double _drawCallsSum = 0;
    private double _objectsSum = 0;
    private double _processMsSum = 0, _physicsTickMsSum = 0;
    /// <summary>
    /// Unlike the double totals around it, this sum is an int, and _physicsFramesAt on the next
    /// line is a long.
    /// </summary>
    private int _physicsTicksSum = 0;
    private long _physicsFramesAt = 0;
    private double _cmdSum = 0, _vramSum = 0, _mstdSum = 0;
    private string _trace = null, _traceIn = null;
    private bool _done = false;
    private bool _bagCheck = false, _buildCheck = false;
    private bool _buildShowAt = false;
    private bool _doorSwingAt = false, _wallpaperShowAt = false;
    private string _paintShowAt = null;
    private string _undermineAt = null;
    private bool _hutShowAt = false;
    private bool _treeCheck = false;
    private bool _rockCheck = false;
    private string _rockTool = null;
    private bool _depositCheck = false;
    private bool _cutCheck = false;
    private double _cutAt = -1;
    /// <summary>
    /// Starts at 4; a start value for the cut group, alongside _cutStartHealth and _cutAt, which
    /// start at -1.
    /// </summary>
    private int _cutSwings = 4;
    private int _cutStartHealth = -1;
    /// <summary>
    /// A long id starting at 0, paired with the trace strings and the int _trunkTracedAt that
    /// starts at 0.
    /// </summary>
    private long _cutTrunkId = 0;
    private string _cutReported = null, _trunkTrace = null;
    private int _trunkTracedAt = 0;
    private double _cutStartedAt = 0;
    private string _cutMode = null;
    private bool _digCheck = false;
    private double _digAt = -1;
    /// <summary>
    /// Starts at 3, one fewer than _cutSwings.
    /// </summary>
    private int _digsLeft = 3;
    private bool _treeFelled = false;
    private bool _treePersist = false;
    private double _treeFellAt = -1;
    private bool _wildlife = false;
    private bool _animalKill = false;
    private double _killAt = -1;
    private float _killSpeed = 0;
    private bool _noGrass = false;
    private bool _noHud = false;
    private string _hideNodes = null;
    private double _selfKillAt = -1;
    private bool _selfKillFromBehind = false;
    private double _placeAt = -1;
    private double _tentStoreAt = -1;
    /// <summary>
    /// Starts at Vector2I.Zero, which is (0, 0).
    /// </summary>
    private Vector2I _windowSize = Vector2I.Zero;
    private double _stepCheckAt = -1;
    private double _turnCheckAt = -1;
    private string _turnCheckOut = null;
    private bool _turnCheckOnly = false;
    private double _blendCheckAt = -1;
    private string _blendCheckOut = null;
    private bool _blendCheckOnly = false;
    private double _vehicleWalkAt = -1;
    private string _vehicleWalkSpec = null;
    /// <summary>
    /// The vehicle-walk group mixes a float angle starting at 0, two strings starting null and
    /// three flags starting false.
    /// </summary>
    private float _vehicleWalkAngle = 0;
    private string _vehicleWalkTrace = null;
    private bool _vehicleWalkDynamic = false;
    private bool _vehicleWalkFemale = false;
    private bool _vehicleWalkTripOnly = false;
    private double _boatDeckAt = -1;
    private string _boatDeckSpec = null;
    private string _boatDeckTrace = null;
    private double _chamberCheckAt = -1;
    private double _doorCheckAt = -1;
    private double _furnCheckAt = -1;
    private double _townViewAt = -1;
    private double _stairsAt = -1;
    private double _mobStairsAt = -1;
    private double _mobFollowAt = -1;
    private bool _mobFollowShut = false;
    private string _mobStairsSpecies = null;
    private string _mobStairsItem = null;
    private bool _mobStairsDown = false;
    private string _stairsType = null;
    private bool _stairsSprint = false;
    private string _townViewKind = null;
    /// <summary>
    /// House indexes here and in the furniture and door groups start at -1 rather than 0.
    /// </summary>
    private int _townViewHouse = -1;
    private int _furnCheckHouse = -1;
    private bool _doorCheckStay = false;
    private int _doorCheckHouse = -1;
    private string _stepCheckItem = null;
    private bool _stepCheckStand = false;
    private string _placeItem = null;
    private double _solarCheckAt = -1;
    private string _solarPanel = null;
    private float _solarFrom = 0;
    private double _placedAt = -1;
    private double _chuteAt = -1;
    private float _chuteHeight = 0;
    private double _chuteOpenAt = -1;
    private double _eatAt = -1;
    private string _eatItem = null;
    private double _salvageAt = -1;
    private double _pingAt = -1;
    /// <summary>
    /// Starts at Vector3.Zero, so any offset is zero until assigned.
    /// </summary>
    private Vector3 _pingOffset = Vector3.Zero;
    private double _sinkAt = -1;
    private float _sinkBy = 0;
    private double _blurAt = -1;
    private double _focusAt = -1;
    private double _monolithAt = -1;
    private double _salvageStripAt = -1;
    private int _salvageStripCount = 0;
    private double _wearAt = -1;
    private double _dressAt = -1;
    private string _dressItem = null;
    private int _wearUses = 0;
    private double _unequipAt = -1;
    private string _unequipItem = null;
    private double _leaveAt = -1;
    private double _equipAt = -1;
    private string _equipItem = null;
    private double _offHandAt = -1;
    private string _offHandItem = null;
    private bool _doorGunTree = false;
    private bool _townWreck = false;
    private int _townWreckStage = 0;
    private string _wreckBuilding = null;
    private double _wreckFrom = -1;
    private double _gunAt = -1;
    private double _bareAt = -1;
    private string _gunItem = null;
    private string _gunMods = null;
    /// <summary>
    /// Each previous-value vector in the jitter and gun groups starts at Vector3.Zero and is paired
    /// with a flag (_jitterPrevValid, _gunPrevValid) that starts false.
    /// </summary>
    private Vector3 _jitterPrevLook = Vector3.Zero;
    private Vector3 _jitterPrevEye = Vector3.Zero;
    private bool _jitterPrevValid = false;
    private float _jitterTurn = 0;
    private float _jitterSway = 0;
    private Vector3 _jitterPrevSway = Vector3.Zero;
    private float _jitterMove = 0;
    private Vector3 _gunPrevInEye = Vector3.Zero;
    private bool _gunPrevValid = false;
    private float _gunTurn = 0;
    private float _gunMove = 0;
    private int _gunFrames = 0;
    private Vector3 _gunMuzzle = Vector3.Zero;
    private int _jitterFrames = 0;
    /// <summary>
    /// Cached node reference that starts null; _gunState on the next line is an int starting at 0.
    /// </summary>
    private Node3D _gunner = null;
    private int _gunState = 0;
    private bool _aimCheck = false;
    private string _lastAimReport = null;
    private double _destroyRespawnAt = -1;
    private int _respawnScreenChecks = 0;
    private double _respawnedAt = -1;
    private double _respawnCheckAt = -1;
    private bool _repliesHooked = false;
    private bool _spawned = false;
    private string _craftRecipe = null;
    private double _craftAt = -1;
    private bool _crafted = false;
    private bool _lookSun = false;
    private bool _lookMoon = false;
    private float _camDistance = 0;
    private bool _firstPerson = false;
    private float _camSpin = 0;
    private double _camAt = -1;
    private bool _tentView = false;
    private bool _camGlide = false;
    private double _dustAt = -1;
    private bool _dustLab = false;
    private bool _camVehicle = false;
    /// <summary>
    /// Seat index starting at -1, like the house indexes above.
    /// </summary>
    private int _camSeat = -1;
    private bool _camPlayer = false;
    private bool _freeCam = false;
    private Node3D _probe = null;
    /// <summary>
    /// Typed Skeleton3D and, like _probe and _rig, starts null until assigned.
    /// </summary>
    private Skeleton3D _skel = null;
    private int _lf = -1;
    private int _rf = -1;
    private bool _mouseTurnCaptured = false;
    private Node3D _rig = null;
}
