using System.Collections.Generic;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Combat;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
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
            var desired = TravelTarget(_record.Yaw, _record.Desired, out _alignment);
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

    /// <summary>
    /// How many physics frames apart an animal is driven: every frame near a player, while shoved,
    /// or before it has been ranked; less often the farther it stands, the owed time caught up in
    /// one step.
    /// </summary>
    internal static int DriveStride(AnimalRecord record)
    {
        if (record.NearestPlayer >= float.MaxValue || record.ShoveVelocity.LengthSquared() > 0.01f || record.IsStaggered)
            return 1;
        return record.NearestPlayer < 40f ? 1 : record.NearestPlayer < 90f ? 2 : 4;
    }

    /// <summary>On the floor, wanting to go nowhere, moved by nothing and no longer coasting.</summary>
    internal static bool IsStill(AnimalRecord record, Vector3 velocity, bool onFloor)
        => onFloor && !record.IsDead && record.Desired.LengthSquared() < 1e-4f
           && record.ShoveVelocity.LengthSquared() < 1e-4f && record.ShoveLift <= 0f && record.JumpLift <= 0f
           && velocity.X * velocity.X + velocity.Z * velocity.Z < 0.01f;

    private bool StandingStill() => !_record.IsRising && IsStill(_record, Velocity, IsOnFloor());

    /// <summary>
    /// What a body facing <paramref name="yaw"/> travels of a wish: the share along its facing.
    /// A wish behind or beside it is turned to first, not walked backwards or crabbed.
    /// </summary>
    internal static Vector3 TravelTarget(float yaw, Vector3 wish, out float alignment)
    {
        var flat = new Vector3(wish.X, 0f, wish.Z);
        float speed = (float)flat.Length();
        if (speed < 1e-4f)
        {
            alignment = 1f;
            return Vector3.Zero;
        }
        var facing = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        alignment = Mathf.Max(0f, (float)facing.Dot(flat / speed));
        return facing * speed * alignment;
    }

    /// <summary>
    /// The cue a voice id calls with, angry or calm, and its pitch shift (a hurt call is pitched
    /// up). A kind with no voice gives no cue (null).
    /// </summary>
    internal static (SfxCue? Cue, float Pitch) ResolveVoice(string voice, bool angry, bool hurt)
    {
        SfxCue? cue = voice switch
        {
            "groan" => angry ? SfxCue.ZombieSnarl : SfxCue.ZombieGroan,
            "wolf" => angry ? SfxCue.WolfSnarl : SfxCue.WolfHowl,
            "bovine" => angry ? SfxCue.BovineBellow : SfxCue.BovineMoo,
            "horse" => angry ? SfxCue.HorseSnort : SfxCue.HorseWhinny,
            "donkey" => SfxCue.DonkeyBray,
            "deer" => angry ? SfxCue.DeerSnort : SfxCue.DeerBleat,
            "stag" => SfxCue.StagBugle,
            "canine" => angry ? SfxCue.CanineBark : SfxCue.CanineYip,
            "fox" => SfxCue.FoxBark,
            "alpaca" => SfxCue.AlpacaHum,
            "goose" => SfxCue.GooseCall,
            "bird" => angry ? SfxCue.BirdAlarm : SfxCue.BirdFlush,
            "boss" => SfxCue.BossRoar,
            _ => null,
        };
        return (cue, hurt ? 2f : 0f);
    }

    /// <summary>Whether the body is pressed against a creek bank, rock, tree or bush right now.</summary>
    private bool IsTouchingTripHazard()
    {
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            if (GetSlideCollision(i).GetCollider() is CollisionObject3D body
                && TripHazard.IdentifyObstacle(body) != TripHazard.HazardKind.None)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A turn on the spot is shown as the kind's turn clip, scrubbed by the yaw actually turned,
    /// rather than as a gait. Answers whether a turn is being shown this frame.
    /// </summary>
    private bool UpdateTurn(string wanted, float delta)
    {
        TrackTurnYaw(delta, out float step);
        TurnClip[] clips = ResolveTurnClips();
        if (clips == null || !TurnAllowed(wanted))
        {
            EndTurn();
            return false;
        }
        if (!_turning)
        {
            // About 30 degrees a second starts a turn.
            if (Mathf.Abs(_turnRate) < 0.5f) return false;
            _turning = true;
            _turnSide = _turnRate > 0f ? 1 : -1;
            _turnAngle = 0f;
            _turnIdle = 0f;
            _turnSettled = false;
        }
        TurnClip clip = clips[_turnSide > 0 ? 0 : 1];
        _turnTarget = clip.Total;
        // Turning back the other way counts down the clip; past its end it starts again.
        _turnAngle += step * _turnSide;
        if (_turnTarget > 0f) _turnAngle = Mathf.PosMod(_turnAngle, _turnTarget);
        // The turn settles once the body has held still for a fifth of a second.
        _turnSettled = Mathf.Abs(_turnRate) < 0.5f;
        _turnIdle = _turnSettled ? _turnIdle + delta : 0f;
        if (_turnIdle > 0.2f)
        {
            EndTurn();
            return false;
        }
        PlayTurn(_record.Species.Clip(_turnSide > 0 ? "turn_left" : "turn_right"), clip.TimeAt(_turnAngle));
        return true;
    }
}
