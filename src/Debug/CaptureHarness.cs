/*
 * Holds the state and helpers of a capture harness that drives a running game for soak and camera
 * checks. This part contains the crowd shooting soak, its line-of-sight and dead-crowd helpers, a
 * census of ticking nodes, a tent camera setup and an angle-difference formatter. The soak is
 * gated on _elapsed. Each shot turns the player camera toward a crowd position that has a clear
 * ray, presses attack and leaves the release to _releaseNext. After the shot cap it prints kills
 * measured against a baseline taken at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Server;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Foliage;
using System.IO.Compression;

namespace Zalteno.Core.Debug;

/// <summary>
/// CAPTURE DEV TOOL. Shoots the running world, logs frame statistics, drives the camera,
/// and exits on its own.
/// </summary>
public partial class CaptureHarness : Node
{
    // CROWD SHOT SOAK (--crowdshoot): presses attack on a timer while a rendered, unobstructed
    // crowd wanderer sits in the crosshair, then reports how many crowd members died.
    private float _crowdShotLast = -99f;
    /// <summary>
    /// Counts shots fired in the soak. When it reaches CrowdShotsMax (30), RunCrowdShoot prints its
    /// report and sets _crowdShootAt to -1, which turns the soak off.
    /// </summary>
    private int _crowdShots;
    private const int CrowdShotsMax = 30;
    private const float DefaultFirstTapAt = 1.2f;
    private const float TapInterval = 0.4f;
    private bool _awaitWorld, _noScreenFx, _worldShown;
    private float _awaited, _quietFor;
    private const float AwaitQuietSeconds = 3f, AwaitLimitSeconds = 300f;
    private int _tapped;
    private InputEventKey _releaseKey;
    private float _elapsed;
    private double _fpsSum;
    private int _fpsCount;
    private ulong _frameTickUs;
    private double _gpuMsSum, _primitivesSum, _cpuRenderSum, _drawCallsSum, _objectsSum, _processMsSum,
        _physicsTickMsSum, _physicsTicksSum;
    private ulong _physicsFramesAt;
    private bool _done;
    private bool _bagCheck, _buildCheck, _treeCheck, _rockCheck, _depositCheck;
    private int _cutSwings;
    private long _cutTrunkId;
    private bool _cutReported;
    private TreePlacement? _cutTarget;
    private bool _trunkTrace;
    private float _trunkTracedAt;
    // When the CUT itself began, not the harness.
    private float _cutStartedAt = -1f;
    private int _digsLeft;
    private bool _treeFelled, _treePersist, _wildlife, _animalKill, _noGrass, _noHud, _selfKillFromBehind;
    private Vector2I _windowSize;

    private float _vehicleWalkAngle;
    private bool _vehicleWalkTrace;
    private bool _vehicleWalkDynamic;
    private bool _vehicleWalkFemale;
    private bool _vehicleWalkTripOnly;
    private bool _boatDeckTrace;
    private bool _mobFollowShut, _mobStairsDown;
    private bool _stairsSprint;
    private SettlementKind _townViewKind = (SettlementKind)0xff;
    private string _townViewHouse = "";
    private string _furnCheckHouse = "";
    private bool _doorCheckStay;
    private string _doorCheckHouse = "";
    private float _stepCheckStand;

    private int _solarPanel;
    private double _solarFrom;
    private Vector3 _placedAt;
    private Vector2 _pingOffset;
    private float _sinkBy;
    private int _wearUses;
    private HitZone? _gunAimZone;
    private bool _doorGunTree;
    private int _townWreckStage;
    private Vector3 _wreckFrom;
    private TreeId? _doorGunTarget;
    private string _gunMods;
    private Vector3 _jitterPrevLook;
    private Vector3 _jitterPrevEye;
    private bool _jitterPrevValid;
    private float _jitterTurn;
    private float _jitterSway;
    private Vector2 _jitterPrevSway;
    private float _jitterMove;
    private Transform3D _gunPrevInEye;
    private bool _gunPrevValid;
    private float _gunTurn;
    private float _gunMove;
    private int _gunFrames;
    private Node3D _gunMuzzle;
    private int _jitterFrames;
    private PlayerController _gunner;
    private Vector3? _gunAimAt;
    private bool _aimCheck;
    private float _lastAimReport;
    private int _respawnScreenChecks;
    private float _respawnedAt;
    private ConsoleCommands _commands;
    private bool _repliesHooked;
    private Vector2? _spawnCentre;
    private bool _spawned;
    private bool _crafted;
    private bool _trace;
    private float _holdStart;
    private float _holdSeconds;
    private int _holdPhase;
    private Vector2? _mouseAt;
    private int _clicked;
    private bool _lookSun;
    private bool _lookMoon;
    private Vector2? _camAngles;
    private float _camDistance;
    private bool _firstPerson;
    private float _camSpin;
    private float[] _camAt;
    private bool _tentView;
    private float[] _camGlide;
    private float[] _dustAt;
    private GroundDust _dustLab;
    private float[] _camVehicle;
    private float[] _camSeat;
    private float[] _camPlayer;
    private Camera3D _freeCam;
    private bool _probe;
    private Skeleton3D _skel;
    private (float, float, float)? _mouseTurn;
    private bool _mouseTurnCaptured;
    private const float SwingInterval = 0.8f;
    private const int MaxSwings = 20;
    private ThirdPersonCamera _rig;

    private bool ParseCrowdFlag(string arg)
    {
        // Any other argument returns false, so the caller can try other parsers. The text after
        // the equals sign becomes the _elapsed time, in seconds, at which shooting starts.
        if (!arg.StartsWith("--crowdshoot=")) return false;
        _crowdShootAt = arg["--crowdshoot=".Length..].ToFloat();
        return true;
    }

    private void RunCrowdShoot()
    {
        // A negative start time means the soak is off. Shots wait until _elapsed reaches the start
        // and are spaced at least 0.6 s apart. Because _crowdShotLast starts at -99, the first
        // shot is not held back by the spacing. For example, with a start of 5 and frequent calls,
        // shots land near 5.0, 5.6 and 6.2.
        if (_crowdShootAt < 0 || _elapsed < _crowdShootAt || _elapsed - _crowdShotLast < 0.6f) return;
        var crowd = CrowdRenderer.Current;
        if (crowd == null || FindLocalPlayer() == null) return;
        var field = AnimalField.Current;
        if (field == null) return;
        // While the baseline is negative it is replaced by the current dead count, so the final
        // report only counts deaths after shooting began.
        _crowdKilledBefore = _crowdKilledBefore < 0 ? DeadCrowd(field) : _crowdKilledBefore;
        if (_crowdShots >= CrowdShotsMax)
        {
            _crowdShootAt = -1f;
            GD.Print($"CROWDSHOOT shots {_crowdShots}, killed {DeadCrowd(field) - _crowdKilledBefore}, drawn {crowd.DrawnLastFrame}");
            return;
        }
        var camera = GetTree().Root.FindChild("PlayerCamera", recursive: true, owned: false) as ThirdPersonCamera;
        if (camera is null) return;
        // The InSight predicate is passed as the filter. When no position comes back, the call
        // returns before aiming, and no shot is counted or pressed.
        var nearest = crowd.NearestFar(camera.GlobalPosition, 25f, a => InSight(a));
        if (nearest is not Vector3 standing) return;
        var from = camera.GlobalPosition;
        var toward = standing - from;
        // This is the horizontal distance. Pitch is measured against it, not against the full 3D
        // length.
        var dist = (float)new Vector2(toward.X, toward.Z).Length();
        // Yaw uses the negated X and Z because the camera looks down -Z at yaw 0. For example, a
        // target 10 m along -Z and 1 m up gives yaw atan2(0, 10) = 0 and pitch atan2(1, 10), about
        // 5.7 degrees.
        camera.SetAngles((float)Mathf.Atan2(-toward.X, -toward.Z), (float)Mathf.Atan2(toward.Y, dist));
        _crowdShotLast = _elapsed;
        _crowdShots++;
        GD.Print($"CROWDSHOOT shot {_crowdShots} at a far one {toward.Length():0} m off");
        // The press is held only until the release named in _releaseNext is handled, so each shot
        // is a single tap.
        Input.ActionPress("attack", 1f);
        _releaseNext = "attack";
    }

    /// <summary>True when a ray from the player to the point runs clear, so a shot could land.</summary>
    private bool InSight(Vector3 point)
    {
        var camera = GetTree().Root.FindChild("PlayerCamera", recursive: true, owned: false) as ThirdPersonCamera;
        if (camera?.GetWorld3D()?.DirectSpaceState is not { } space) return false;
        // The ray starts 1.45 m above the player's origin, or above the camera when no local
        // player is found.
        var head = (FindLocalPlayer()?.GlobalPosition ?? camera.GlobalPosition) + Vector3.Up * 1.45f;
        const uint Solids = 8423873u;
        // A shot counts as possible only when nothing on the given collision mask lies between the
        // head and the point.
        return !Zalteno.Core.World.Rays.Cast(space, head, point, Solids).Collided;
    }

    private static int DeadCrowd(AnimalField field)
    {
        var count = 0;
        foreach (var animal in field.Animals)
            if (animal.IsDead && animal.Body == null && animal.Species.CrowdLooks > 0) count++;
        foreach (var animal in field.CrowdReplicas)
            if (animal.IsDead) count++;
        return count;
    }

    /// <summary>Counts what is actually ticking under a node: nodes with processing on, by class.</summary>
    private static void ReportProcessing(Node root)
    {
        var classes = new Dictionary<string, int>();
        var ticking = 0;
        var total = 0;
        // The root is prepended so that it is counted in both the total and the ticking tallies.
        foreach (var n in root.FindChildren("*", recursive: true, owned: false).Prepend(root))
        {
            total++;
            // A node counts as ticking if either idle or physics processing is on.
            if (!n.IsProcessing() && !n.IsPhysicsProcessing()) continue;
            ticking++;
            var key = n.GetType().Name;
            classes[key] = classes.GetValueOrDefault(key) + 1;
        }
        // Only the 25 most frequent classes are listed, in descending order of count.
        GD.Print($"CAPTURE processing under {root.GetPath()}: {ticking} of {total} nodes; " +
            string.Join(", ", classes.OrderByDescending(kv => kv.Value).Take(25).Select(kv => $"{kv.Key} x{kv.Value}")));
    }

    private bool TentViewCam()
    {
        var world = WorldRuntime.Current;
        // Returns false when there is no world or camp 1 has no home site, which leaves _camAt
        // unchanged.
        if (world == null || !CampSites.TryHome(world.Field, 1, out var site)) return false;
        var eye = site.ToWorld(0.3f, 1.9f);
        var floor2 = world.Field.Height(eye.X, eye.Z);
        // The _camAt layout is x, y, z, yaw in degrees, then pitch in degrees. Height is the
        // ground under the eye plus 1.35 m, and the camera tilts 16 degrees down.
        _camAt = new[] { eye.X, floor2 + 1.35f, eye.Z, Mathf.RadToDeg(site.Yaw), -16f };
        GD.Print($"CAPTURE tentview: camp 1 at {site.Centre}, camera {eye}");
        return true;
    }

    private static string Off(Vector3 actual, Vector3 wanted)
    {
        // Only the actual direction is normalised. The wanted vector's Y goes straight into asin,
        // so the clamp keeps asin defined if that vector is not unit length.
        var direction = actual.Normalized();
        // AngleDifference wraps the result. For example, headings of 179 and -179 degrees report
        // about 2 degrees, not 358.
        var yaw = (float)Mathf.RadToDeg(Mathf.AngleDifference(
            Mathf.Atan2(direction.X, direction.Z), Mathf.Atan2(wanted.X, wanted.Z)));
        // Pitch is the actual elevation minus the wanted one, each found as the arcsine of the Y
        // component.
        var pitch = (float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(direction.Y, -1.0, 1.0))
            - Mathf.Asin(Mathf.Clamp(wanted.Y, -1.0, 1.0)));
        return $"yaw={yaw:0.0} pitch={pitch:0.0}";
    }
}
