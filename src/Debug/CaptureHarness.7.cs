/*
 * Declares the state of the CaptureHarness node as Godot-exported fields, so each value appears in
 * the inspector and is saved with the scene that holds the node. The disabled IDE1006 analyzer
 * rule would otherwise flag the underscore-prefixed field names as naming-style violations. Most
 * fields take the type's default of zero, false or null. A small set start from explicit values: a
 * few negative sentinels, timing and size figures, a minimum seed, an enum choice and a string.
 * Array fields start empty.
 */
using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.WildLife.Runtime;
using Zalteno.Core.Art.Render;
using Zalteno.Core.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Runtime;
using Zalteno.Core.Gameplay;
using Zalteno.Core.Gameplay.Crafting;
using Zalteno.Core.Vehicles;
using Zalteno.Core.Vehicles.Runtime;
using Godot;

#pragma warning disable IDE1006
namespace Zalteno.Core.Debug;

public partial class CaptureHarness : Node
{
    /// <summary>
    /// Starts at -1, the only float field here with a default below zero, so a value of 0 and this
    /// unassigned value stay distinguishable.
    /// </summary>
    [Export] float _crowdShootAt = -1;
    [Export] float _crowdShotLast;
    [Export] int _crowdShots;
    [Export] int _crowdKilledBefore;
    /// <summary>
    /// A quarter of a second by default, the smallest nonzero float default in the class.
    /// </summary>
    [Export] float _firstTapAt = 0.25f;
    [Export] string? _shotPath;
    /// <summary>
    /// Three seconds by default, three times the one-second default of the quiet-period field
    /// below.
    /// </summary>
    [Export] float _hold = 3.0f;
    [Export] bool _awaitWorld;
    [Export] bool _noScreenFx;
    [Export] bool _worldShown;
    [Export] float _awaited;
    [Export] float _quietFor = 1.0f;
    /// <summary>
    /// Array fields start as shared empty arrays rather than null. Code that iterates one that was
    /// never set in the scene sees zero entries instead of needing a null check.
    /// </summary>
    [Export] string[] _press = Array.Empty<string>();
    [Export] string[] _tap = Array.Empty<string>();
    [Export] int _tapped;
    [Export] string? _releaseNext;
    /// <summary>
    /// InputEventKey is a Godot Resource, so a whole key event can be exported and stored with the
    /// scene.
    /// </summary>
    [Export] InputEventKey? _releaseKey;
    [Export] float _elapsed;
    /// <summary>
    /// Seeded with double.MaxValue so that any finite frame-rate sample is lower. In a minimum
    /// comparison the first sample, say 58.3, always replaces the seed.
    /// </summary>
    [Export] double _fpsMin = double.MaxValue;
    [Export] double _fpsSum;
    [Export] int _fpsCount;
    [Export] ulong _frameTickUs;
    [Export] double _gpuMsSum;
    [Export] double _primitivesSum;
    [Export] double _cpuRenderSum;
    [Export] double _drawCallsSum;
    [Export] double _objectsSum;
    [Export] double _processMsSum;
    [Export] double _physicsTickMsSum;
    [Export] double _physicsTicksSum;
    [Export] ulong _physicsFramesAt;
    [Export] bool _done;
    [Export] bool _bagCheck;
    [Export] bool _buildCheck;
    [Export] float _buildShowAt;
    [Export] float _doorSwingAt;
    [Export] float _hutShowAt;
    [Export] float _paintShowAt;
    [Export] float _wallpaperShowAt;
    [Export] float _undermineAt;
    [Export] bool _treeCheck;
    [Export] bool _rockCheck;
    [Export] bool _depositCheck;
    [Export] float _cutAt;
    [Export] int _cutSwings;
    [Export] float _cutStartHealth;
    [Export] long _cutTrunkId;
    [Export] bool _cutReported;
    [Export] bool _trunkTrace;
    [Export] float _trunkTracedAt;
    [Export] float _cutStartedAt;
    [Export] string? _cutMode;
    [Export] float _digAt;
    [Export] int _digsLeft;
    [Export] bool _treeFelled;
    [Export] bool _treePersist;
    [Export] float _treeFellAt;
    [Export] bool _wildlife;
    [Export] bool _animalKill;
    [Export] float _killAt;
    [Export] float _killSpeed;
    [Export] bool _noGrass;
    [Export] bool _noHud;
    [Export] string[] _hideNodes = Array.Empty<string>();
    [Export] float _selfKillAt;
    [Export] bool _selfKillFromBehind;
    [Export] float _placeAt;
    [Export] float _tentStoreAt;
    /// <summary>
    /// 1152 by 648 is a 16:9 size (1152 / 648 = 1.777…), matching Godot's default project window
    /// size.
    /// </summary>
    [Export] Vector2I _windowSize = new(1152, 648);
    [Export] float _stepCheckAt;
    [Export] float _turnCheckAt;
    [Export] string? _turnCheckOut;
    [Export] string[] _turnCheckOnly = Array.Empty<string>();
    [Export] float _blendCheckAt;
    [Export] string? _blendCheckOut;
    [Export] string[] _blendCheckOnly = Array.Empty<string>();
    [Export] float _vehicleWalkAt;
    [Export] string? _vehicleWalkSpec;
    [Export] float _vehicleWalkAngle;
    [Export] bool _vehicleWalkTrace;
    [Export] bool _vehicleWalkDynamic;
    [Export] bool _vehicleWalkFemale;
    [Export] bool _vehicleWalkTripOnly;
    [Export] float _boatDeckAt;
    [Export] string? _boatDeckSpec;
    [Export] bool _boatDeckTrace;
    [Export] float _chamberCheckAt;
    [Export] float _doorCheckAt;
    [Export] float _furnCheckAt;
    [Export] float _townViewAt;
    [Export] float _stairsAt;
    [Export] float _mobStairsAt;
    [Export] float _mobFollowAt;
    [Export] bool _mobFollowShut;
    [Export] string? _mobStairsSpecies;
    [Export] string? _mobStairsItem;
    [Export] bool _mobStairsDown;
    [Export] string? _stairsType;
    [Export] bool _stairsSprint;
    /// <summary>
    /// An exported enum shows as a drop-down of SettlementKind members in the inspector. Hamlet is
    /// preselected here.
    /// </summary>
    [Export] SettlementKind _townViewKind = SettlementKind.Hamlet;
    [Export] string? _townViewHouse;
    [Export] string? _furnCheckHouse;
    [Export] bool _doorCheckStay;
    [Export] string? _doorCheckHouse;
    [Export] string? _stepCheckItem;
    [Export] float _stepCheckStand;
    [Export] string? _placeItem;
    [Export] float _solarCheckAt;
    /// <summary>
    /// Starts at -1 rather than 0, so the default cannot be mistaken for the first index.
    /// </summary>
    [Export] int _solarPanel = -1;
    /// <summary>
    /// Also seeded at -1, marking the value as unset, since a zero default would be a plausible
    /// real reading.
    /// </summary>
    [Export] double _solarFrom = -1;
    [Export] Godot.Vector3 _placedAt;
    [Export] float _chuteAt;
    /// <summary>
    /// Defaults to 11 where most numeric fields default to zero.
    /// </summary>
    [Export] float _chuteHeight = 11;
    [Export] float _chuteOpenAt;
    [Export] float _eatAt;
    [Export] string? _eatItem;
    [Export] float _salvageAt;
    [Export] float _pingAt;
    [Export] Vector2 _pingOffset;
    [Export] float _sinkAt;
    [Export] float _sinkBy;
    [Export] float _blurAt;
    [Export] float _focusAt;
    [Export] float _monolithAt;
    [Export] float _salvageStripAt;
    [Export] int _salvageStripCount;
    [Export] float _wearAt;
    [Export] float _dressAt;
    [Export] string? _dressItem;
    [Export] int _wearUses;
    [Export] float _unequipAt;
    [Export] string? _unequipItem;
    [Export] float _leaveAt;
    [Export] float _equipAt;
    [Export] string? _equipItem;
    [Export] float _offHandAt;
    [Export] string? _offHandItem;
    [Export] bool _doorGunTree;
    [Export] float[] _townWreck = Array.Empty<float>();
    [Export] int _townWreckStage;
    [Export] int _wreckBuilding;
    [Export] Godot.Vector3 _wreckFrom;
    [Export] float _gunAt;
    [Export] float _bareAt;
    [Export] string? _gunItem;
    [Export] string? _gunMods;
    [Export] Godot.Vector3 _jitterPrevLook;
    [Export] Godot.Vector3 _jitterPrevEye;
    [Export] bool _jitterPrevValid;
    [Export] float _jitterTurn;
    [Export] float _jitterSway;
    [Export] Vector2 _jitterPrevSway;
    [Export] float _jitterMove;
    [Export] Godot.Transform3D _gunPrevInEye;
    [Export] bool _gunPrevValid;
    [Export] float _gunTurn;
    [Export] float _gunMove;
    [Export] int _gunFrames;
    /// <summary>
    /// Exported node references are declared nullable because they stay null until a node is
    /// assigned in the scene. Any read must allow for null.
    /// </summary>
    [Export] Godot.Node3D? _gunMuzzle;
    [Export] int _jitterFrames;
    [Export] PlayerController? _gunner;
    /// <summary>
    /// The only string field with a nonnull default. The others start null until the scene or code
    /// assigns them.
    /// </summary>
    [Export] string? _gunState = "aim";
    [Export] bool _aimCheck;
    [Export] float _lastAimReport;
    [Export] float _destroyRespawnAt;
    [Export] int _respawnScreenChecks;
    [Export] float _respawnedAt;
    [Export] float _respawnCheckAt;
    [Export] bool _repliesHooked;
    [Export] bool _spawned;
    [Export] string? _craftRecipe;
    [Export] float _craftAt;
    [Export] bool _crafted;
    [Export] bool _trace;
    [Export] float _traceIn;
    [Export] string? _holdAction;
    [Export] float _holdStart;
    [Export] float _holdSeconds;
    [Export] int _holdPhase;
    [Export] int _clicked;
    [Export] bool _lookSun;
    [Export] bool _lookMoon;
    [Export] float _camDistance;
    [Export] bool _firstPerson;
    [Export] float _camSpin;
    [Export] float[] _camAt = Array.Empty<float>();
    [Export] bool _tentView;
    [Export] float[] _camGlide = Array.Empty<float>();
    [Export] float[] _dustAt = Array.Empty<float>();
    [Export] GroundDust? _dustLab;
    [Export] float[] _camVehicle = Array.Empty<float>();
    [Export] float[] _camSeat = Array.Empty<float>();
    [Export] float[] _camPlayer = Array.Empty<float>();
    [Export] Camera3D? _freeCam;
    [Export] bool _probe;
    [Export] Skeleton3D? _skel;
    [Export] int _lf;
    [Export] int _rf;
    [Export] bool _mouseTurnCaptured;
    [Export] ThirdPersonCamera? _rig;
}
