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
        BossAction BossMove);

    /// <summary>
    /// Idle calls: groans on a zombie's clock and a snarl when it starts an attack.
    /// </summary>
    private void UpdateVoice(float delta)
    {
        if (_record.Species.Voice != "groan")
            return;
        var state = _record.State;
        bool attacking = state == AnimalState.Attack || state == AnimalState.Stalk;
        // Snarl only on the frame the state enters Attack. Tracking _voicedState every frame
        // prevents a repeat while the attack continues.
        if (state == AnimalState.Attack && _voicedState != AnimalState.Attack)
        {
            Audio.Sfx.Play(
                Audio.SfxCue.ZombieSnarl,
                GlobalPosition + Vector3.Up * _record.Species.BodyHeight * 0.9f);
            // After a snarl, delay the next groan by at least two seconds so the two cues do not
            // overlap.
            _voiceTimer = Mathf.Max(_voiceTimer, 2f);
        }
        _voicedState = state;
        // Dead animals still update _voicedState, but their groan timer stops.
        if (state == AnimalState.Dead)
            return;
        _voiceTimer -= delta;
        if (_voiceTimer > 0f)
            return;
        // While stalking or attacking, groans come every 2.5 to 5 s and play 2 louder. Otherwise
        // they come every 6 to 14 s and play 2 quieter.
        _voiceTimer = attacking ? (float) GD.RandRange(2.5, 5.0) : (float) GD.RandRange(6.0, 14.0);
        Audio.Sfx.Play(
            Audio.SfxCue.ZombieGroan,
            GlobalPosition + Vector3.Up * _record.Species.BodyHeight * 0.9f,
            attacking ? 2f : -2f);
    }

    private void Drive(float delta)
    {
        var velocity = Velocity;
        // Take a shove's lift once as the launch, so the normal decaying lift below cannot
        // read it back early.
        bool shoveLaunch = _record.ShoveLift > 0f;
        // A shove's lift is consumed on the one frame it appears. The gravity branch below is
        // skipped that frame, so the launch velocity is not reduced before the first move.
        if (shoveLaunch)
        {
            velocity.Y = _record.ShoveLift;
            _record.ShoveLift = 0f;
        }
        // The 0.01 threshold is squared, so knockback below 0.1 m/s horizontal counts as finished
        // and the brain steers again.
        bool knockedBack = _record.IsStaggered || _record.ShoveVelocity.LengthSquared() > 0.01f;
        if (_record.IsDead)
        {
            // Crumple in whatever direction the shove left, then lie still.
            velocity.X = _record.ShoveVelocity.X;
            velocity.Z = _record.ShoveVelocity.Z;
            // On the floor, vertical speed is held at -1 instead of 0 so MoveAndSlide keeps
            // contact and IsOnFloor stays true next frame.
            if (!shoveLaunch)
                velocity.Y = IsOnFloor() ? -1f : velocity.Y - _gravity * delta;
            // The shove velocity decays only after it has been copied into this frame's velocity,
            // so a dead body still slides the full first frame.
            _record.ShoveVelocity = Knockback.Decay(_record.ShoveVelocity, delta);
            Velocity = velocity;
            MoveAndSlide();
            KeepAboveGround();
            _record.Position = GlobalPosition;
            _record.Speed = 0f;
            return;
        }
        if (knockedBack)
        {
            // Staggered or slammed by a melee hit: the knockback velocity is the whole story until
            // it decays away, whatever direction the brain was taking them.
            velocity.X = _record.ShoveVelocity.X;
            velocity.Z = _record.ShoveVelocity.Z;
        }
        else
        {
            var desired = _record.Desired;
            // Acceleration is capped at four times run speed per second. Example: run speed 5
            // reaches full speed from rest in 0.25 s. The X and Z axes converge independently.
            velocity.X = Mathf.MoveToward(velocity.X, desired.X, _record.Species.RunSpeed * 4f * delta);
            velocity.Z = Mathf.MoveToward(velocity.Z, desired.Z, _record.Species.RunSpeed * 4f * delta);
        }
        if (!shoveLaunch)
            velocity.Y = IsOnFloor() ? -1f : velocity.Y - _gravity * delta;
        Velocity = velocity;
        MoveAndSlide();
        KeepAboveGround();
        _record.Position = GlobalPosition;
        _record.Speed = new Vector2(Velocity.X, Velocity.Z).Length();
        ApplyFacing(_record.Yaw);
    }
}
