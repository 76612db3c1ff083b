/*
 * Holds the schedule and setup state for the capture harness, mostly float times, item and species
 * names, and lists of timed commands, inputs, clicks, camera angles and spawn groups. Most time
 * fields start at -1f, while a few have positive defaults, such as _firstTapAt at 1.2, _craftAt at
 * 3 and _treeFellAt at 8. Two helper methods send console lines through one ConsoleCommands
 * instance, which is created on first use and stored in _commands.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Server;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

/// <summary>
/// Staging + settle + screenshot jig.
/// </summary>
public partial class CaptureHarness : Node
{
    /// <summary>
    /// Creates the ConsoleCommands with an empty callback only when _commands is null, so every
    /// later call from either helper reuses that instance, and its Execute result string is
    /// returned unchanged.
    /// </summary>
    string RunCommand(string line) => (_commands ??= new ConsoleCommands(() => { })).Execute(line);
    /// <summary>
    /// Follows the same path as RunCommand, so whichever helper runs first creates the shared
    /// instance.
    /// </summary>
    string ExecuteCommand(string line) => (_commands ??= new ConsoleCommands(() => { })).Execute(line);

    float _crowdShootAt = -1f;
    int _crowdKilledBefore = -1;
    float _firstTapAt = 1.2f;
    string _shotPath = "";
    float _hold = 1f;
    string[] _press = [];
    string[] _tap = [];
    string _releaseNext = "";
    /// <summary>
    /// Starts at double.MaxValue, the largest double, so any finite reading is smaller than it.
    /// </summary>
    double _fpsMin = double.MaxValue;
    readonly List<float> _frameMs = [];
    float _buildShowAt = -1f;
    float _doorSwingAt = -1f;
    float _hutShowAt = -1f;
    float _paintShowAt = -1f;
    float _wallpaperShowAt = -1f;
    float _undermineAt = -1f;
    float _cutAt = -1f;
    float _cutStartHealth = -1f;
    string _cutMode = "both";
    float _digAt = -1f;
    float _treeFellAt = 8f;
    float _killAt = -1f;
    float _killSpeed = 8f;
    string[] _hideNodes = [];
    readonly List<Node> _hiding = [];
    float _selfKillAt = -1f;
    readonly List<float> _respawnTimes = [];
    float _placeAt = -1f;
    float _tentStoreAt = -1f;
    float _stepCheckAt = -1f;
    float _turnCheckAt = -1f;
    string _turnCheckOut = "";
    string[] _turnCheckOnly = [];
    float _blendCheckAt = -1f;
    string _blendCheckOut = "";
    string[] _blendCheckOnly = [];
    float _vehicleWalkAt = -1f;
    string _vehicleWalkSpec = "oxe14";
    float _boatDeckAt = -1f;
    string _boatDeckSpec = "gadda16";
    float _chamberCheckAt = -1f;
    float _doorCheckAt = -1f;
    float _furnCheckAt = -1f;
    float _townViewAt = -1f;
    float _stairsAt = -1f;
    float _mobStairsAt = -1f, _mobFollowAt = -1f;
    string _mobStairsSpecies = "zombie", _mobStairsItem = "wood_stairs";
    string _stairsType = "tower";
    string _stepCheckItem = "wood_steps";
    string _placeItem = "campfire";
    float _solarCheckAt = -1f;
    float _chuteAt = -1f;
    float _chuteHeight = 120f;
    float _chuteOpenAt = -1f;
    float _eatAt = -1f;
    string _eatItem = "";
    float _salvageAt = -1f;
    float _pingAt = -1f;
    float _sinkAt = -1f;
    float _blurAt = -1f, _focusAt = -1f;
    float _monolithAt = -1f;
    float _salvageStripAt = -1f;
    int _salvageStripCount = 12;
    float _wearAt = -1f;
    float _dressAt = -1f;
    string _dressItem = "";
    float _unequipAt = -1f;
    string _unequipItem = "";
    float _leaveAt = -1f;
    float _equipAt = -1f;
    string _equipItem = "";
    float _offHandAt = -1f;
    string _offHandItem = "flashlight";
    float[] _townWreck = [];
    int _wreckBuilding = -1;
    float _gunAt = -1f;
    float _bareAt = -1f;
    string _gunItem = "kloc7";
    string _gunState = "";
    float _destroyRespawnAt = -1f;
    float _respawnCheckAt = -1f;
    /// <summary>
    /// Each entry pairs a time with a raw console line, the kind of text RunCommand and
    /// ExecuteCommand take.
    /// </summary>
    readonly List<(float At, string Line)> _commandsAt = [];
    readonly List<float> _shotSeries = [];
    readonly List<SpawnGroup> _spawnGroups = [];
    string _craftRecipe = "";
    float _craftAt = 3f;
    float _traceIn = 1f;
    string _holdAction = "";
    readonly List<(float At, string Action, float Time)> _inputScript = [];
    /// <summary>
    /// Each entry keeps only an end time, Until, with the action name, not a start time and a
    /// duration as in _inputScript.
    /// </summary>
    readonly List<(float Until, string Action)> _inputHeld = [];
    readonly Dictionary<int, AnimalState> _lastStates = [];
    readonly List<(Vector2 At, MouseButton Button)> _clicks = [];

    readonly List<(float At, Vector3 Target)> _aimAt = [];
    readonly List<(float At, Vector2 Angles)> _camAnglesAt = [];
    int _lf = -1, _rf = -1;
    readonly List<(Vector3 left, Vector3 right, Vector3 blend)> _samples = [];

    /// <summary>
    /// As a readonly record struct, two groups are equal when all five members match: species,
    /// count, distance, bearing and FacesAway.
    /// </summary>
    readonly record struct SpawnGroup(string Species, int Count, float Distance, float Bearing, bool FacesAway);
}
