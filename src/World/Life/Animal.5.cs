using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Godot.NativeInterop;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Habit;

namespace Zalteno.Core.World.Life;

/// <summary>
/// A living animal in the world.
/// </summary>
public sealed partial class Animal : CharacterBody3D
{
    /// <summary>
    /// The motion stages. Count stays last, so its value (17) is the number of stages above it and
    /// can size a per-stage table. A new stage goes above Count.
    /// </summary>
    private enum Stage
    {
        Drive, Water, StepUp, Slide, Scenery, StepDown, Ground, Landing,
        TripCheck, Finish, Ragdoll, Air, Tracks, Animation, Voice, HitRig, Tripped,
        Count
    }

    /// <summary>
    /// Ground is first, so a zero or default AirPhase reads as on the ground.
    /// </summary>
    private enum AirPhase { Ground, Rising, Falling, Landing }

    public new partial class PropertyName : CharacterBody3D.PropertyName
    {
        /// <summary>
        /// Each name is built with nameof, so renaming a member renames its engine name too. The
        /// names are static readonly, so each StringName is made once and shared rather than built
        /// at every lookup. Deriving from CharacterBody3D.PropertyName keeps the base body's names,
        /// such as Velocity, reachable through this class.
        /// </summary>
        public static readonly StringName IsTripped = (StringName)nameof(IsTripped);
        public static readonly StringName IsInWater = (StringName)nameof(IsInWater);
        public static readonly StringName HitBoxes = (StringName)nameof(HitBoxes);
        public static readonly StringName Yaw = (StringName)nameof(Yaw);
        public static readonly StringName ModelYawOffsetDegrees = (StringName)nameof(ModelYawOffsetDegrees);
        public static readonly StringName InWater = (StringName)nameof(InWater);
        public static readonly StringName Acceleration = (StringName)nameof(Acceleration);
        public static readonly StringName WalkPace = (StringName)nameof(WalkPace);
        public static readonly StringName RunPace = (StringName)nameof(RunPace);
        public static readonly StringName MaxRunRate = (StringName)nameof(MaxRunRate);
        public static readonly StringName RiseClip = (StringName)nameof(RiseClip);
        public static readonly StringName RiseElapsed = (StringName)nameof(RiseElapsed);
        public static readonly StringName SteppedLately = (StringName)nameof(SteppedLately);
        public static readonly StringName StepHeld = (StringName)nameof(StepHeld);
        public static readonly StringName OnStairs = (StringName)nameof(OnStairs);
        /// <summary>
        /// Private fields get engine names too, spelled with their underscore exactly as declared.
        /// </summary>
        public static readonly StringName _animationOwed = (StringName)nameof(_animationOwed);
        public static readonly StringName _castsShadow = (StringName)nameof(_castsShadow);
        public static readonly StringName _model = (StringName)nameof(_model);
        public static readonly StringName _player = (StringName)nameof(_player);
        public static readonly StringName _world = (StringName)nameof(_world);
        public static readonly StringName _gravity = (StringName)nameof(_gravity);
        public static readonly StringName _clip = (StringName)nameof(_clip);
        public static readonly StringName _authority = (StringName)nameof(_authority);
        public static readonly StringName _voiceTimer = (StringName)nameof(_voiceTimer);
        public static readonly StringName _voicedState = (StringName)nameof(_voicedState);
        public static readonly StringName _ragdolled = (StringName)nameof(_ragdolled);
        public static readonly StringName _ragdoll = (StringName)nameof(_ragdoll);
        public static readonly StringName _hitRig = (StringName)nameof(_hitRig);
        public static readonly StringName _tripped = (StringName)nameof(_tripped);
        public static readonly StringName _tripTimer = (StringName)nameof(_tripTimer);
        public static readonly StringName _getUpTimer = (StringName)nameof(_getUpTimer);
        public static readonly StringName _tripCooldown = (StringName)nameof(_tripCooldown);
        public static readonly StringName _aliveMobCollisionLayer = (StringName)nameof(_aliveMobCollisionLayer);
        public static readonly StringName _isSwimming = (StringName)nameof(_isSwimming);
        public static readonly StringName _isWading = (StringName)nameof(_isWading);
        public static readonly StringName _submersionDepth = (StringName)nameof(_submersionDepth);
        public static readonly StringName _waterWakeCooldown = (StringName)nameof(_waterWakeCooldown);
        public static readonly StringName _waterRippleCooldown = (StringName)nameof(_waterRippleCooldown);
        public static readonly StringName _peakFallSpeed = (StringName)nameof(_peakFallSpeed);
        public static readonly StringName _wasGroundedForFall = (StringName)nameof(_wasGroundedForFall);
        public static readonly StringName _wasSwimmingForFall = (StringName)nameof(_wasSwimmingForFall);
        public static readonly StringName _gaitTraceAt = (StringName)nameof(_gaitTraceAt);
        public static readonly StringName _traceModelMs = (StringName)nameof(_traceModelMs);
        public static readonly StringName _laidToRest = (StringName)nameof(_laidToRest);
        public static readonly StringName _stillTicks = (StringName)nameof(_stillTicks);
        public static readonly StringName _driveOwed = (StringName)nameof(_driveOwed);
        public static readonly StringName _driveScale = (StringName)nameof(_driveScale);
        public static readonly StringName _strideSeed = (StringName)nameof(_strideSeed);
        public static readonly StringName _alignment = (StringName)nameof(_alignment);
        public static readonly StringName _air = (StringName)nameof(_air);
        public static readonly StringName _airFor = (StringName)nameof(_airFor);
        public static readonly StringName _segmentRise = (StringName)nameof(_segmentRise);
        public static readonly StringName _stillFor = (StringName)nameof(_stillFor);
        public static readonly StringName _caughtByGround = (StringName)nameof(_caughtByGround);
        public static readonly StringName _rate = (StringName)nameof(_rate);
        public static readonly StringName _moving = (StringName)nameof(_moving);
        public static readonly StringName _running = (StringName)nameof(_running);
        public static readonly StringName _stageStart = (StringName)nameof(_stageStart);
        public static readonly StringName _riseBursts = (StringName)nameof(_riseBursts);
        public static readonly StringName _stepBlocked = (StringName)nameof(_stepBlocked);
        public static readonly StringName _stepLanding = (StringName)nameof(_stepLanding);
        public static readonly StringName _stepVisualOffset = (StringName)nameof(_stepVisualOffset);
        public static readonly StringName _stepGrace = (StringName)nameof(_stepGrace);
        public static readonly StringName _sceneryAhead = (StringName)nameof(_sceneryAhead);
        public static readonly StringName _mobAhead = (StringName)nameof(_mobAhead);
        public static readonly StringName _sinceStep = (StringName)nameof(_sinceStep);
        public static readonly StringName _stairTimer = (StringName)nameof(_stairTimer);
        public static readonly StringName _stepOffsetDrawn = (StringName)nameof(_stepOffsetDrawn);
        public static readonly StringName _trackFrom = (StringName)nameof(_trackFrom);
        public static readonly StringName _trackStride = (StringName)nameof(_trackStride);
        public static readonly StringName _trackLeft = (StringName)nameof(_trackLeft);
        public static readonly StringName _trackPrimed = (StringName)nameof(_trackPrimed);
        public static readonly StringName _turnYawPrev = (StringName)nameof(_turnYawPrev);
        public static readonly StringName _turnYawKnown = (StringName)nameof(_turnYawKnown);
        public static readonly StringName _turnRate = (StringName)nameof(_turnRate);
        public static readonly StringName _turning = (StringName)nameof(_turning);
        public static readonly StringName _turnSide = (StringName)nameof(_turnSide);
        public static readonly StringName _turnAngle = (StringName)nameof(_turnAngle);
        public static readonly StringName _turnTarget = (StringName)nameof(_turnTarget);
        public static readonly StringName _turnIdle = (StringName)nameof(_turnIdle);
        public static readonly StringName _turnSettled = (StringName)nameof(_turnSettled);
        public static readonly StringName _turnPending = (StringName)nameof(_turnPending);
    }

    /// <summary>
    /// Declares no signals of its own. The base body's signal names stay reachable through it.
    /// </summary>
    public new class SignalName : CharacterBody3D.SignalName
    {
    }
}

/// <summary>
/// Plain-string section timers for the animal hot path, accumulated only when the game was
/// launched with <c>--perfanimal</c>. Free when off.
/// </summary>
internal static class LifeProfile
{
    /// <summary>Gate: set once at the profiling launch, never changed, so every section that
    /// begins in a frame ends in the same frame.</summary>
    public static readonly bool On = Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfanimal") >= 0;

    /// <summary>
    /// Keyed by section name with ordinal comparison. Values are raw Stopwatch ticks, turned into
    /// milliseconds only in Report.
    /// </summary>
    private static readonly Dictionary<string, long> Sums = new(StringComparer.Ordinal);
    /// <summary>
    /// Zero until the first Report, which only records the frame and prints nothing.
    /// </summary>
    private static ulong _fromFrame;

    /// <summary>
    /// When off, this returns 0 without reading the clock, and End ignores what it is given.
    /// </summary>
    public static long Begin() => On ? Stopwatch.GetTimestamp() : 0L;

    public static void End(string part, long started)
    {
        // When off, nothing is read or stored, so the 0 that Begin returned is never used.
        if (!On) return;
        long span = Stopwatch.GetTimestamp() - started;
        // A section's first sample starts its sum. Later samples, in the same or later frames, add
        // to it until Report clears them.
        Sums[part] = Sums.TryGetValue(part, out long sum) ? sum + span : span;
    }

    /// <summary>Prints each section's milliseconds per process frame since the last report.</summary>
    public static void Report()
    {
        ulong now = Engine.GetProcessFrames();
        // The first report after profiling begins has accumulated since Begin, not since a report,
        // and frame 0 has no delta behind it.
        if (_fromFrame == 0UL || now <= _fromFrame)
        {
            // This branch also runs when Report is called twice in one frame, which would
            // otherwise leave frames at zero for the division below.
            _fromFrame = now;
            // Time summed before this point has no known frame span, so it is dropped.
            Sums.Clear();
            return;
        }
        // A double, so the per-frame division below keeps its fraction.
        double frames = now - _fromFrame;
        _fromFrame = now;
        var parts = new List<string>();
        foreach ((string part, long sum) in Sums)
            parts.Add($"{part}={sum * 1000.0 / Stopwatch.Frequency / frames:F3}");
        GD.Print($"PERFLIFE ms/frame over {frames:F0} frames: {string.Join(" ", parts)}");
        // The sums are cleared and the frame mark has moved to now, so the next report covers only
        // frames after this one.
        Sums.Clear();
    }
}
