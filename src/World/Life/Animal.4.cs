using System.Collections.Generic;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Combat;
using Godot;
using System;

namespace Zalteno.Core.World.Life;

/// <summary>The animal's body. State, steering and voice live in AnimalBrain,
/// where they are testable without an engine; here they are consequences.</summary>
public sealed partial class Animal : CharacterBody3D
{
    [Export] public float ModelYawOffsetDegrees { get; set; } = 180f;

    public static float AnimationFullRange { get; private set; } = 40f;
    public static float AnimationHalfRange { get; private set; } = 90f;
    static ulong _cameraFrame = ulong.MaxValue;

    public static float ShadowRange { get; } = ReadShadowRange();
    /// <summary>
    /// The test is inverted: bodies collide unless "--mobs-pass" is given. Like every flag here, it
    /// is read once when the type initializes, and Godot only returns user arguments placed after
    /// "--" on the command line.
    /// </summary>
    public static readonly bool MobsCollide
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--mobs-pass") < 0;
    static readonly Vector2 RateRange = new(0.65f, 1.55f);
    /// <summary>
    /// Drawn once per instance, so each animal gets its own seed.
    /// </summary>
    readonly ulong _strideSeed = GD.Randi();
    /// <summary>What a model step of 1 drives at: once, when the clip's stride is learned,
    /// so no speed anywhere needs the model.</summary>
    float _driveScale = 1;
    /// <summary>The animation's pace is what slips; the speed stays a fact.</summary>
    float _alignment = 1f, _rate = 1f;
    /// <summary>Reused because it allocates otherwise, and animals are looked at a lot.</summary>
    readonly KinematicCollision3D _stepBlocked = new(), _stepLanding = new();
    float _sinceStep = float.MaxValue;
    public static readonly bool TraceSpawn
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--spawntrace") >= 0;
    static readonly bool TraceAir
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--airtrace") >= 0;
    static readonly bool TraceGait
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--gaittrace") >= 0;
    static readonly bool Hop
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--mobhop") >= 0;
    /// <summary>
    /// Static, so every animal shares one library per body, set and state instead of loading its
    /// own.
    /// </summary>
    static readonly Dictionary<(string body, string set, string state), AnimationLibrary> ClipLibraries
        = new();
    /// <summary>
    /// Also inverted: this is true unless "--still-moves" is present.
    /// </summary>
    static readonly bool SkipStillMoves
        = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--still-moves") < 0;
    static readonly Dictionary<string, PackedScene> ModelScenes = new();
    static readonly bool Profiling = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfanimal") >= 0;
    static readonly Dictionary<string, StageSums> ProfileSums = new();
    static readonly float[] RiseBursts = { 0.3f, 1.4f };
    sealed class StageSums { public int Calls; public readonly long[] Ticks = new long[17]; }

    readonly List<Snapshot> _buffer = new();
    float _gravity = 9.8f;
    string _clip = string.Empty;
    /// <summary>
    /// Starts between 1 and 10, so animals created together don't all sound at once.
    /// </summary>
    float _voiceTimer = (float)GD.RandRange(1.0, 10.0);
    bool _castsShadow = true;
    bool _wasGroundedForFall = true;

    /// <summary>One presentation's hearing of the body: where it was, when, and what it was told.</summary>
    readonly record struct Snapshot(
        double ArrivedAt,
        Vector3 Position,
        float Yaw,
        AnimalState State,
        float Speed,
        float Awareness,
        Quarry Target,
        int BossPhase,
        Zalteno.Core.Combat.BossAction BossMove);
}
