/*
 * Runs one wild creature as a physics body. Create builds the node from its AnimalRecord: a
 * collision capsule, water contact, the model, boss visuals and a burn visual. _Ready finds the
 * animation player, hands its ticking to PoseTick, installs a clip library cached per species, and
 * builds the hit rig. Each render frame PoseTick advances the animation in time debt, at a stride
 * set by camera distance, and switches shadow casting. Each physics frame runs driving (authority)
 * or playback, then the rise, ragdoll, air, tracks, animation and voice stages in that order; a
 * trip reroutes physics through a ragdoll until the animal stands up.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Life;

/// <summary>
/// A wild creature: a rigged body that walks its terrain. The record holds who
/// this individual is, where it stands and which way it faces; the node carries
/// the model, its animation player, its collision body and the hit rig.
/// </summary>
[GlobalClass]
public sealed partial class Animal : CharacterBody3D
{
    // `animlod [<full m> [<half m>] | off | default]` at runtime, or
    // `--animlod=<full>[,<half>]` / `--animlod=off` on the command line.
    #region Animation LOD

    /// Within this distance of the camera an animal is posed every frame.
    public const float DefaultFullRange = 40.0f;

    /// Within this distance an animal is posed every second frame; beyond it,
    /// every third.
    public const float DefaultHalfRange = 90.0f;

    /// <summary>
    /// Keeps both ranges ordered: full is at least 0 and half at least full. For example (50, 30)
    /// becomes 50 / 50, so the every-second-frame band is empty and anything past 50 m is posed
    /// every third frame.
    /// </summary>
    public static void SetAnimationRanges(float full, float half)
    {
        AnimationFullRange = Mathf.Max(0.0f, full);
        AnimationHalfRange = Mathf.Max(AnimationFullRange, half);
    }

    /// Applies the animlod command and returns the reply for the console.
    public static string AnimationLodCommand(string[] args)
    {
        // "off" makes both ranges infinite, so AnimationStride returns 1 for any finite distance.
        // With no arguments, none of the branches run and the reply only reports the current
        // settings.
        if (args.Length >= 1 &&
            args[0].Equals("off", StringComparison.OrdinalIgnoreCase))
            SetAnimationRanges(float.PositiveInfinity, float.PositiveInfinity);
        else if (args.Length >= 1 &&
                 args[0].Equals("default", StringComparison.OrdinalIgnoreCase))
            SetAnimationRanges(DefaultFullRange, DefaultHalfRange);
        else if (args.Length >= 1)
        {
            // A bad or negative first number returns usage text and leaves the current ranges
            // untouched.
            if (!float.TryParse(args[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float full) || full < 0.0f)
                return "Usage: animlod [<full m> [<half m>] | off | default]";
            // Without a second number, half is 2.25 times full; 40 gives 90, which matches the
            // default pair.
            float half = full * 2.25f;
            // A second number below full is not rejected here; SetAnimationRanges raises it to
            // full.
            if (args.Length >= 2 &&
                !float.TryParse(args[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out half))
                return "Usage: animlod [<full m> [<half m>] | off | default]";
            SetAnimationRanges(full, half);
        }
        // Distances in the reply are rounded to whole metres. The reply names the defaults when
        // the ranges differ from them.
        return float.IsPositiveInfinity(AnimationFullRange)
            ? "Animation LOD off: every animal posed every frame."
            : $"Animals posed every frame within {AnimationFullRange:0} m, " +
              $"every second frame to {AnimationHalfRange:0} m, every third beyond" +
              (AnimationFullRange == DefaultFullRange &&
               AnimationHalfRange == DefaultHalfRange
                ? " (the default)."
                : $" (default {DefaultFullRange:0} / {DefaultHalfRange:0}).");
    }

    /// <summary>
    /// Set by the first animal to reach TakeAnimationOver, so the command line is read once per
    /// process.
    /// </summary>
    private static bool _lodArgumentRead;

    /// Reads `--animlod=` once; the comma-separated value is passed to the
    /// command as its arguments.
    internal static void ReadAnimationLodArgument()
    {
        // Only the first matching argument counts. "--animlod=30,60" reaches the command as ["30",
        // "60"], and "--animlod=off" as ["off"].
        string argument = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--animlod=", StringComparison.Ordinal));
        if (argument != null)
            GD.Print("[animals] " + AnimationLodCommand(
                argument["--animlod=".Length..].Split(',')));
    }

    #endregion

    #region Animation ranges

    /// Seconds of animation not yet advanced on a skipped frame.
    private double _animationOwed;

    /// The camera position for the current process frame, shared by every animal.
    private static Vector3 _cameraAt;
    /// <summary>
    /// When false, PoseTick uses distance 0 and stride 1, so every animal is posed every frame.
    /// </summary>
    private static bool _cameraKnown;

    /// <summary>
    /// Both bounds are inclusive. With the defaults, 40 m gives 1, 40.1 m and 90 m give 2, and 90.1
    /// m gives 3.
    /// </summary>
    public static int AnimationStride(float distance)
    {
        if (distance <= AnimationFullRange)
            return 1;
        if (distance <= AnimationHalfRange)
            return 2;
        return 3;
    }

    #endregion

    #region Shadows

    // `--mobshadow=<metres>` sets the distance at which a creature stops casting
    // a shadow; without it every creature keeps casting.
    public const float DefaultShadowRange = float.PositiveInfinity;

    /// <summary>
    /// Filled lazily on the first shadow change and reused afterwards. The nodes in it can be freed
    /// later, so each use checks validity.
    /// </summary>
    private List<GeometryInstance3D> _shadowCasters;

    /// <summary>
    /// A missing, unparsable, zero, negative or NaN value gives infinity, which turns shadow
    /// switching off. The `!(range &gt; 0)` form is what also rejects NaN.
    /// </summary>
    private static float ReadShadowRange()
    {
        string argument = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--mobshadow=", StringComparison.Ordinal));
        if (argument == null)
            return float.PositiveInfinity;
        if (!float.TryParse(argument["--mobshadow=".Length..], NumberStyles.Float,
                CultureInfo.InvariantCulture, out float range) || !(range > 0.0f))
            return float.PositiveInfinity;
        return range;
    }

    /// <summary>
    /// Runs only with a finite range and a model, and only on one frame in eight; adding the id
    /// hash staggers which frame each animal gets. Hysteresis stops flicker at the edge: with range
    /// 50 a creature starts casting within 50 m but stops only past 53 m.
    /// </summary>
    private void UpdateShadow(float toCamera, ulong frame)
    {
        if (float.IsPositiveInfinity(ShadowRange) || _model == null ||
            (frame + (uint)_record.Id.GetHashCode()) % 8 != 0)
            return;
        bool cast = _castsShadow ? toCamera <= ShadowRange + 3.0f : toCamera <= ShadowRange;
        // No state change means no geometry to touch.
        if (cast == _castsShadow)
            return;
        _castsShadow = cast;
        if (_shadowCasters == null)
        {
            _shadowCasters = new List<GeometryInstance3D>();
            CollectCasters(_model, _shadowCasters);
        }
        GeometryInstance3D.ShadowCastingSetting setting = cast
            ? GeometryInstance3D.ShadowCastingSetting.On
            : GeometryInstance3D.ShadowCastingSetting.Off;
        foreach (GeometryInstance3D caster in _shadowCasters)
        {
            if (!GodotObject.IsInstanceValid(caster))
                continue;
            if (caster.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                caster.Visible = cast;
            else
                caster.CastShadow = setting;
        }
    }

    /// <summary>
    /// Walks the whole subtree. It gathers geometry that casts normally, plus shadow-only geometry
    /// named "ShadowStandIn". Other shadow-only meshes and non-casters are left out, so shadow
    /// switching never alters them.
    /// </summary>
    private static void CollectCasters(Node node, List<GeometryInstance3D> into)
    {
        if (node is GeometryInstance3D geometry &&
            (geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.On ||
             geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly &&
             geometry.Name.ToString() == "ShadowStandIn"))
            into.Add(geometry);
        foreach (Node child in node.GetChildren())
            CollectCasters(child, into);
    }

    #endregion

    /// <summary>
    /// Used as the body's CollisionLayer, and as the 8 bit in the collision mask when MobsCollide
    /// is set.
    /// </summary>
    public const uint MobLayer = 8u;
    private const float ClipBlend = 0.18f;
    private const int ModelSeed = 11038;
    private const int OutfitSeed = 3088;
    private const float ShuffleSpeed = 0.35f;

    private AnimalRecord _record;
    private Node3D _model;
    private AnimationPlayer _player;
    private WorldRuntime _world;
    private bool _authority;
    private AnimalState _voicedState;
    private bool _ragdolled;
    private Ragdoll _ragdoll;
    private HitRig _hitRig;
    private bool _tripped;
    private float _tripTimer;
    private float _getUpTimer;
    private float _tripCooldown;
    /// <summary>
    /// Layer saved when a trip clears CollisionLayer. On restore, MobLayer is used if it was 0.
    /// </summary>
    private uint _aliveMobCollisionLayer;
    private bool _isSwimming;
    private bool _isWading;
    private float _submersionDepth;
    private float _waterWakeCooldown;
    private float _waterRippleCooldown;
    private float _peakFallSpeed;
    private bool _wasSwimmingForFall;

    private const float AnimalTripMinDuration = 0.9f;
    private const float AnimalTripMaxDuration = 1.8f;
    private const float AnimalGetUpDuration = 0.4f;

    private double _gaitTraceAt;
    private double _traceModelMs;
    private bool _laidToRest;

    public const int StillCheckTicks = 8;
    private const float StillSpeed = 0.05f;
    private int _stillTicks;

    public const float FullDriveRange = 35.0f;
    public const float QuarterDriveRange = 80.0f;

    /// Seconds of driving owed since the last drive.
    private float _driveOwed;

    private const float BrakeFactor = 1.6f;
    private const float AirControl = 0.25f;
    private const float PivotCos = 0.0f;
    private const float FullSpeedCos = 0.87f;
    private const float TakeoffSpeed = 1.5f;
    private const float ClientTakeoffSpeed = 2.9f;
    private const float DropSpeed = -2.5f;
    private const float LandHold = 0.4f;
    private const float TakeoffFrom = 0.25f;
    private const float LandFrom = 0.18f;
    private const float AirBlend = 0.12f;

    private AirPhase _air;
    private float _airFor;
    private float _segmentRise;
    private float _stillFor;
    private bool _caughtByGround;

    private const float MinGaitRate = 0.5f;
    private const float MaxWalkRate = 1.5f;
    private const float RateResponse = 10.0f;
    private const float MoveOn = 0.35f;
    private const float MoveOff = 0.21000001f;
    private bool _moving;
    private bool _running;

    public const string BossLightName = "BossLight";
    private static ShaderMaterial _bossGlow;
    private static double _traceInstanceMs;

    internal const float CrowdMinGaitRate = 0.5f;
    internal const float CrowdMaxWalkRate = 1.5f;
    internal const float CrowdMoveOn = 0.35f;

    private static ulong _profileFrom;
    private long _stageStart;
    private int _riseBursts;

    private const float StepTouch = 0.05f;
    private const float StepReach = 0.06f;
    private const float StepProbe = 0.12f;
    private const float StepSmoothTime = 0.06f;
    private const float StairStepGap = 0.7f;
    private const float StairHold = 0.45f;
    private float _stepVisualOffset;
    private const float StepGrace = 0.25f;
    private float _stepGrace;
    private bool _sceneryAhead;
    private bool _mobAhead;
    private float _stairTimer;
    private bool _stepOffsetDrawn;

    private Vector3 _trackFrom;
    private float _trackStride;
    private bool _trackLeft;
    private bool _trackPrimed;

    private const float TurnStartRate = 0.35f;
    private const float TurnStopRate = 0.1f;
    private const float TurnBegin = 0.17f;
    private const float TurnFollow = 14.0f;
    private const float TurnMaxSpeed = 2.0f;
    private const float TurnSettleDelay = 0.1f;
    private const float TurnSettleSpeed = 1.0f;
    private const float TurnDone = 0.03f;
    private const float TurnBlend = 0.2f;
    private TurnClip[] _turnClips;
    private float _turnYawPrev;
    private bool _turnYawKnown;
    private float _turnRate;
    private bool _turning;
    private int _turnSide;
    private float _turnAngle;
    private float _turnTarget;
    private float _turnIdle;
    private bool _turnSettled;
    private float _turnPending;

    /// <summary>
    /// Must run after _player is found. Manual callback mode makes the player advance only through
    /// PoseTick. In headless mode the mode is left unchanged, and PoseTick then switches _Process
    /// off.
    /// </summary>
    private void TakeAnimationOver()
    {
        if (!_lodArgumentRead)
        {
            _lodArgumentRead = true;
            ReadAnimationLodArgument();
        }
        if (_player != null && !LaunchOptions.Headless)
            _player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
    }

    public override void _Process(double delta)
    {
        long start = LifeProfile.Begin();
        PoseTick(delta);
        LifeProfile.End("AnimalPose", start);
    }

    /// <summary>
    /// With no player, or a player not in manual mode, processing is disabled for this node and the
    /// player ticks by itself.
    /// </summary>
    private void PoseTick(double delta)
    {
        AnimationPlayer player = _player;
        if (player == null ||
            player.CallbackModeProcess != AnimationMixer.AnimationCallbackModeProcess.Manual)
        {
            SetProcess(false);
            return;
        }
        // Time is owed on every frame, including skipped ones. At stride 3 each advance covers
        // about three frames' worth, so the animation keeps real-time speed.
        _animationOwed += delta;
        ulong frame = Engine.GetProcessFrames();
        // Only the first animal processed in a frame looks up the camera; every other animal
        // reuses the shared static position.
        if (frame != _cameraFrame)
        {
            _cameraFrame = frame;
            Camera3D camera = GetViewport()?.GetCamera3D();
            _cameraKnown = camera != null && GodotObject.IsInstanceValid(camera);
            _cameraAt = _cameraKnown ? camera.GlobalPosition : Vector3.Zero;
        }
        float toCamera = _cameraKnown ? (float)_cameraAt.DistanceTo(GlobalPosition) : 0.0f;
        int stride = _cameraKnown ? AnimationStride(toCamera) : 1;
        UpdateShadow(toCamera, frame);
        // The id hash offsets each animal's turn. At stride 3 on frame 100, an animal whose hash
        // is 2 gives 102 % 3 = 0 and advances, while hash 0 waits. Out-of-range animals are spread
        // across frames instead of all posing together.
        if (stride > 1 && (frame + (uint)_record.Id.GetHashCode()) % (ulong)stride != 0)
            return;
        player.Advance(_animationOwed);
        _animationOwed = 0.0;
    }

    /// <summary>
    /// Stays true through the get-up blend after the ragdoll phase ends.
    /// </summary>
    public bool IsTripped => _tripped || _getUpTimer > 0.0f;

    /// <summary>
    /// A looser test than the private InWater below: wading or submersion over 0.12 counts here.
    /// </summary>
    public bool IsInWater => _isSwimming || _isWading || _submersionDepth > 0.12f;

    public HitRig HitBoxes => _hitRig;

    public AnimalRecord Record => _record;

    public float Yaw
    {
        get => _record.Yaw;
    }

    /// <summary>
    /// Converts microseconds elapsed since sinceUsec into milliseconds.
    /// </summary>
    private static double Ms(ulong sinceUsec) =>
        (Time.GetTicksUsec() - sinceUsec) / 1000.0;

    /// <summary>
    /// Builds the node but not the animation, clips or hit rig; _Ready does that once the node
    /// enters the tree. The mob-layer bit is in the mask only when MobsCollide is set, so without
    /// it animals pass through each other.
    /// </summary>
    public static Animal Create(AnimalRecord record, bool authority = true)
    {
        AnimalSpecies species = record.Species;
        var animal = new Animal
        {
            Name = NodeNameFor(record.Id),
            _record = record,
            _authority = authority,
            CollisionLayer = MobLayer,
            CollisionMask = (uint)(1 | (MobsCollide ? 8 : 0) | 64 | 128 | 65536 | 2048),
            Position = record.Position,
        };
        // Capsule height is raised to at least twice the radius, since a capsule can't be shorter
        // than its diameter. The capsule is centred at half body height and scaled by size.
        // Water-contact mass grows with the cube of size, so size 2 gives eight times the species
        // mass.
        float size = record.Size;
        var collision = new CollisionShape3D
        {
            Name = "Collision",
            Shape = new CapsuleShape3D
            {
                Radius = species.BodyRadius * size,
                Height = Mathf.Max(species.BodyHeight, species.BodyRadius * 2.0f) * size,
            },
            Position = new Vector3(0.0f, species.BodyHeight * 0.5f * size, 0.0f),
        };
        animal.AddChild(collision);
        animal.AddChild(new WaterContactFx
        {
            Name = "WaterContact",
            Body = animal,
            Centre = new Vector3(0.0f, species.BodyHeight * 0.5f * size, 0.0f),
            HalfSize = new Vector3(species.BodyRadius, species.BodyHeight * 0.5f, species.BodyRadius) * size,
            Mass = species.Mass * size * size * size,
            EntryOnly = true,
        });

        ulong modelStart = Time.GetTicksUsec();
        // A boss uses its own id as its look; every other animal takes a look from CrowdLooks for
        // its species and id.
        Node3D model = BuildModel(species,
            record.IsBoss ? record.Id : CrowdLooks.LookOf(species, record.Id), size);
        animal.AddChild(model);
        if (!LaunchOptions.Headless)
            model.GetNodeOrNull<Outfit>("Outfit")?.CastOneShadow();
        // A boss gets an aura and a telegraph node. A non-boss that still carries an archetype
        // gets only the aura, with the last flag false.
        if (record.IsBoss)
        {
            BossVisuals.AttachBossAura(animal, model, species.BodyHeight * size, record.BossArchetype, true);
            animal.AddChild(new BossVisuals.BossTelegraphNode(record));
        }
        else if (record.BossArchetype != WardenArchetype.None)
        {
            BossVisuals.AttachBossAura(animal, model, species.BodyHeight * size, record.BossArchetype, false);
        }
        animal.AddChild(new BurnVisual { Name = "BurnVisual" });
        // Kept for the spawn trace printed in _Ready.
        animal._traceModelMs = Ms(modelStart);
        return animal;
    }

    public static string NodeNameFor(AnimalId id) => $"A{id.Packed}";

    /// <summary>
    /// The order matters. The model must be found before the player, and the player before
    /// TakeAnimationOver and the clip library. ApplyFacing and Play come last, so the first pose
    /// uses the installed clips.
    /// </summary>
    public override void _Ready()
    {
        _gravity = ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f).AsSingle();
        _world = WorldRuntime.Current;
        _model = GetNodeOrNull<Node3D>("Model");
        if (_model != null)
            DrawnModel.Attach(this, _model);
        // An animation player already inside the model is reused; otherwise one is attached.
        _player = _model != null ? FindPlayer(_model) ?? AttachPlayer(_model) : null;
        TakeAnimationOver();

        ulong clipsStart = Time.GetTicksUsec();
        if (_record.Species.ClipSources.Count > 0 && _model != null && _player != null)
        {
            Skeleton3D skeleton = FindDescendant<Skeleton3D>(_model);
            if (skeleton != null)
                BuildCompositeLibrary(_player, skeleton, _record.Species, ModelFor(_record.Species, LookId));
        }
        double clipsMs = Ms(clipsStart);

        ulong rigStart = Time.GetTicksUsec();
        _hitRig = HitRig.Build(_model, _record.Species, ModelFor(_record.Species, LookId));
        AddChild(_hitRig);
        if (_model != null)
        {
            Skeleton3D skeleton = FindDescendant<Skeleton3D>(_model);
            // Checked by name so a skeleton gets only one LimbClearance. The Enabled lambda
            // switches it off while the animal is dead, tripped, ragdolled or rising.
            if (skeleton != null && skeleton.GetNodeOrNull("LimbClearance") == null)
            {
                skeleton.AddChild(new LimbClearance
                {
                    Name = "LimbClearance",
                    Influence = 1.0f,
                    HeadRadius = Mathf.Clamp(_record.Species.BodyRadius * 0.32f, 0.06f, 0.5f),
                    Enabled = () => !_record.IsDead && !_tripped && _ragdoll == null && !_record.IsRising,
                });
            }
        }
        if (TraceSpawn)
            GD.Print($"SPAWNTRACE {_record.Species.Id} {Name}: model {_traceModelMs:0.0} ms (instance {_traceInstanceMs:0.0}), clips {clipsMs:0.0} ms, " +
                     $"hit rig {Ms(rigStart):0.0} ms");
        // An animal spawned already dead has its hit rig retired at once.
        if (_record.IsDead)
            _hitRig.Retire();
        ApplyFacing(_record.Yaw);
        Play(ClipFor(_record.State, _record.Speed), _record.Speed);
    }

    /// <summary>
    /// Libraries are cached by species id, model path and skeleton path. Every animal with the same
    /// key shares one AnimationLibrary instance, and it replaces the player's default ("") library.
    /// </summary>
    private static void BuildCompositeLibrary(AnimationPlayer player, Skeleton3D skeleton,
        AnimalSpecies species, string modelPath)
    {
        NodePath skeletonPath = player.GetParent().GetPathTo(skeleton);
        var key = (species.Id, modelPath, skeletonPath.ToString());
        if (!ClipLibraries.TryGetValue(key, out AnimationLibrary library))
        {
            library = AssembleLibrary(player, skeleton, species);
            ClipLibraries[key] = library;
        }
        if (player.HasAnimationLibrary(""))
            player.RemoveAnimationLibrary("");
        player.AddAnimationLibrary("", library);
    }

    /// <summary>
    /// For each clip source this instances the scene, takes its first animation, duplicates it and
    /// retargets the copy onto this skeleton. The "rise" clip keeps its original spine bend. A
    /// missing source or a scene with no animation is logged and skipped, so the library can lack
    /// some clips.
    /// </summary>
    private static AnimationLibrary AssembleLibrary(AnimationPlayer player, Skeleton3D skeleton,
        AnimalSpecies species)
    {
        NodePath skeletonPath = player.GetParent().GetPathTo(skeleton);
        var library = new AnimationLibrary();
        foreach (var (clipName, source) in species.ClipSources)
        {
            if (!ResourceLoader.Exists(source))
            {
                GD.PrintErr($"[animals] missing clip source '{source}' for '{clipName}'");
                continue;
            }
            Node instance = ResourceLoader.Load<PackedScene>(source, null, ResourceLoader.CacheMode.Reuse).Instantiate();
            AnimationPlayer sourcePlayer = FindDescendant<AnimationPlayer>(instance);
            string[] names = sourcePlayer?.GetAnimationList() ?? Array.Empty<string>();
            if (sourcePlayer != null && names.Length != 0)
            {
                Animation original = sourcePlayer.GetAnimation(names[0]);
                Animation clip = original.Duplicate() as Animation ?? original;
                HumanoidClip.Retarget(clip, skeleton, skeletonPath.ToString(), null);
                if (clipName != species.Clip("rise"))
                    HumanoidClip.ScaleSpineBend(clip, skeleton, species.SpineBend);
                library.AddAnimation(clipName, clip);
            }
            else
            {
                GD.PrintErr($"[animals] no animation in '{source}' for clip '{clipName}'");
            }
            // Each temporary instance is freed once its clip has been taken.
            instance.Free();
        }
        return library;
    }

    /// <summary>
    /// While the world simulation isn't live, velocity is zeroed and nothing else runs, trip
    /// cooldown included. A tripped animal runs only the tripped branch, and a laid-to-rest animal
    /// stops here.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        WorldRuntime world = WorldRuntime.Current;
        if (world != null && !world.IsSimulationLive)
        {
            Velocity = Vector3.Zero;
            return;
        }
        if (_tripCooldown > 0.0f)
            _tripCooldown = Mathf.Max(0.0f, _tripCooldown - (float)delta);
        ProfileReport();
        StageBegin();
        if (_tripped)
        {
            UpdateTripped((float)delta);
            StageEnd(Stage.Tripped);
            return;
        }
        if (IsLaidToRest())
            return;
        if (_authority)
        {
            _driveOwed += (float)delta;
            int stride = DriveStride(_record);
            // A still animal pays off its debt without driving and syncs position, speed and
            // facing into the record.
            if (StandingStill())
            {
                _driveOwed = 0.0f;
                _record.Position = GlobalPosition;
                _record.Speed = 0.0f;
                ApplyFacing(_record.Yaw);
            }
            else if (stride <= 1 || (Engine.GetPhysicsFrames() + _strideSeed) % (ulong)stride == 0 ||
                     _driveOwed > 0.25f)
            {
                float owed = _driveOwed;
                _driveOwed = 0.0f;
                _driveScale = owed / Mathf.Max((float)delta, 0.0001f);
                Drive(owed);
                _driveScale = 1.0f;
            }
        }
        else
        {
            // Without authority the body follows playback instead of driving.
            PlayBack();
        }
        // Each StageEnd closes the timing of the stage that ran since the previous mark, so the
        // stages' order is also their profiling order.
        StageEnd(Stage.Drive);
        UpdateRise((float)delta);
        UpdateRagdoll();
        StageEnd(Stage.Ragdoll);
        UpdateAir((float)delta);
        StageEnd(Stage.Air);
        UpdateTracks((float)delta);
        StageEnd(Stage.Tracks);
        UpdateAnimation((float)delta);
        StageEnd(Stage.Animation);
        UpdateVoice((float)delta);
        StageEnd(Stage.Voice);
        if (_record.IsBoss)
            BossVisuals.UpdateBossAura(this, _model, _record);
        _hitRig?.FollowIfDue();
        StageEnd(Stage.HitRig);
    }

    /// <summary>
    /// Stricter than IsInWater: swimming or submersion over 0.2 only, wading ignored. Used to
    /// decide whether a dead ragdoll may come to rest.
    /// </summary>
    private bool InWater => _isSwimming || _submersionDepth > 0.2f;

    /// <summary>
    /// Latches once a dead animal's ragdoll rests out of water. From then on the animation player
    /// and _Process are off, and physics returns early every frame.
    /// </summary>
    private bool IsLaidToRest()
    {
        if (_laidToRest)
            return true;
        if (!_record.IsDead || _ragdoll == null || !_ragdoll.IsResting || InWater)
            return false;
        _laidToRest = true;
        Velocity = Vector3.Zero;
        if (_player != null)
            _player.Active = false;
        SetProcess(false);
        return true;
    }

    /// <summary>
    /// Runs once per death. If the animal died while tripped, the trip ragdoll is already
    /// simulating, so the trip state is cleared and that ragdoll becomes the death ragdoll.
    /// </summary>
    private void UpdateRagdoll()
    {
        if (!_record.IsDead || _ragdolled || _model == null)
            return;
        _ragdolled = true;
        if (_tripped)
        {
            _tripped = false;
            _getUpTimer = 0.0f;
            _player?.Pause();
            CollisionLayer = 0u;
            _hitRig?.Retire();
            return;
        }
        Skeleton3D skeleton = FindDescendant<Skeleton3D>(_model);
        if (skeleton == null)
            return;
        // The recorded impact point and velocity are used only if death was under 2000 ms ago. An
        // animal that loads in dead later falls with no hit impulse, at its own position.
        bool freshDeath = Time.GetTicksMsec() - _record.DiedAtMs < 2000;
        _player?.Pause();
        CollisionLayer = 0u;
        _hitRig?.Retire();
        _ragdoll = Ragdoll.Spawn(skeleton, _record.Species.Mass,
            _authority ? Velocity : Vector3.Zero,
            freshDeath ? _record.DeathImpactPoint : GlobalPosition,
            freshDeath ? _record.DeathImpactVelocity : Vector3.Zero, false);
        // In water the ragdoll does not rest when still, matching IsLaidToRest's need for dry
        // ground.
        if (_ragdoll != null)
            _ragdoll.RestWhenStill = !InWater;
    }

    /// <summary>
    /// Dead, already tripped or modelless animals always refuse. Force bypasses only the cooldown,
    /// swimming and 0.4 submersion checks.
    /// </summary>
    public bool Trip(Vector3 tumbleVelocity, Vector3 contactPoint, TripHazard.HazardKind hazard,
        bool force = false)
    {
        if (_record.IsDead || _tripped ||
            (!force && (_tripCooldown > 0.0f || _isSwimming || _submersionDepth >= 0.4f) || _model == null))
            return false;
        Skeleton3D skeleton = FindDescendant<Skeleton3D>(_model);
        // With no skeleton there is nothing to ragdoll, so the animal fumbles instead and the trip
        // reports false.
        if (skeleton == null)
        {
            Fumble(hazard, null, force);
            return false;
        }
        // The trip runs at most 1.8 s and blocks the next trip for 3.5 s. The collision layer is
        // cleared while the ragdoll simulates and saved for the stand-up.
        _tripped = true;
        _tripTimer = AnimalTripMaxDuration;
        _getUpTimer = 0.0f;
        _tripCooldown = 3.5f;
        _player?.Pause();
        _aliveMobCollisionLayer = CollisionLayer;
        CollisionLayer = 0u;
        _ragdoll = Ragdoll.Spawn(skeleton, _record.Species.Mass, Velocity, contactPoint, tumbleVelocity, true);
        // If the ragdoll fails to spawn, the layer and animation are restored and a fumble stands
        // in for the trip.
        if (_ragdoll == null)
        {
            CollisionLayer = _aliveMobCollisionLayer != 0u ? _aliveMobCollisionLayer : MobLayer;
            _player?.Play();
            _tripped = false;
            Fumble(hazard, null, force);
            return false;
        }
        SfxCue? cue = TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Trip);
        if (cue is SfxCue trip)
            Sfx.Play(trip, GlobalPosition, 1.0f);
        GD.Print($"[animal] {Name} ({_record.Species.Name}) tripped over {hazard}!");
        return true;
    }

    public bool Trip(bool force = true)
    {
        // Tumbles along the desired movement if there is any, otherwise along facing. Yaw 0 gives
        // (0, 0, -1), so facing is -Z. The push is 3.5 forward plus 1.5 downward, from a contact
        // half a metre ahead.
        Vector3 direction = _record.Desired.LengthSquared() > 0.01f
            ? _record.Desired.Normalized()
            : new Vector3(-Mathf.Sin(_record.Yaw), 0.0f, -Mathf.Cos(_record.Yaw));
        Vector3 tumble = direction * 3.5f + Vector3.Down * 1.5f;
        Vector3 contact = GlobalPosition + direction * 0.5f;
        return Trip(tumble, contact, TripHazard.HazardKind.Stone, force);
    }

    public bool Fumble(TripHazard.HazardKind hazard, Vector3? obstacleNormal = null, bool force = false)
    {
        // Force skips only the cooldown; dead or tripped animals still refuse.
        if (_record.IsDead || _tripped || !force && _tripCooldown > 0.0f)
            return false;
        // A fumble staggers for at least 0.45 s and blocks another for 0.75 s.
        _record.StaggerTimer = Mathf.Max(_record.StaggerTimer, 0.45f);
        _tripCooldown = 0.75f;
        if (obstacleNormal.HasValue && obstacleNormal.Value.LengthSquared() > 0.01f)
        {
            // Horizontal speed drops to 35% and the obstacle normal adds 1 m/s plus 0.25 m/s
            // upward. For example, velocity (4, 0, 0) against normal (-1, 0, 0) gives (0.4, 0.25,
            // 0).
            Vector3 push = obstacleNormal.Value.Normalized() * 1.0f + Vector3.Up * 0.25f;
            Velocity = Velocity * 0.35f + push;
        }
        else
        {
            Velocity = new Vector3(Velocity.X * 0.35f, Velocity.Y + 0.25f, Velocity.Z * 0.35f);
        }
        SfxCue? cue = TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Fumble);
        if (cue is SfxCue fumble)
            Sfx.Play(fumble, GlobalPosition, 0.8f);
        GD.Print($"[animal] {Name} ({_record.Species.Name}) countered fall on {hazard}!");
        return true;
    }

    public bool Fumble(bool force = true) =>
        Fumble(TripHazard.HazardKind.Stone, null, force);

    /// <summary>
    /// Death during a trip hands over to UpdateRagdoll, which ends the trip.
    /// </summary>
    private void UpdateTripped(float dt)
    {
        if (_record.IsDead)
        {
            UpdateRagdoll();
            return;
        }
        _hitRig?.FollowIfDue();

        if (_getUpTimer > 0.0f)
        {
            _getUpTimer -= dt;
            // The ragdoll blend falls from 1 to 0 over 0.4 s; with 0.2 s left the weight is 0.5.
            float weight = Mathf.Clamp(_getUpTimer / AnimalGetUpDuration, 0.0f, 1.0f);
            _ragdoll?.SetBlendWeight(weight);
            if (_getUpTimer <= 0.0f)
                FinishStandUp();
            return;
        }

        _tripTimer -= dt;
        if (_ragdoll != null)
        {
            // The node follows the pelvis, or the centre of mass if there is no pelvis body,
            // snapped to terrain height so the get-up starts on the ground.
            Vector3 pelvis = _ragdoll.PelvisBody?.GlobalPosition ?? _ragdoll.GetCenterOfMass();
            float height = _world?.HeightAt((float)pelvis.X, (float)pelvis.Z) ?? (float)pelvis.Y;
            GlobalPosition = new Vector3(pelvis.X, height, pelvis.Z);
            _record.Position = GlobalPosition;
            // The trip ends early once at least 0.9 s has passed and the ragdoll has nearly
            // stopped below 0.35 m/s; otherwise it runs the full 1.8 s.
            if (AnimalTripMaxDuration - _tripTimer >= AnimalTripMinDuration &&
                _ragdoll.GetAverageLinearSpeed() < 0.35f)
                _tripTimer = 0.0f;
        }
        if (_tripTimer <= 0.0f)
            BeginStandUp();
    }

    /// <summary>
    /// Grounds the node at the pelvis, freezes the ragdoll pose and stops bone simulation, then
    /// restores collision. The "land" clip is played, or "idle" if "land" is missing, with a 0.35 s
    /// blend while the frozen pose fades out.
    /// </summary>
    private void BeginStandUp()
    {
        Vector3 position = GlobalPosition;
        PhysicalBone3D pelvis = _ragdoll?.PelvisBody;
        if (pelvis != null)
            position = pelvis.GlobalPosition;
        if (_world != null)
            position.Y = _world.HeightAt((float)position.X, (float)position.Z);
        GlobalPosition = position;
        Velocity = Vector3.Zero;
        _record.Position = position;
        if (_ragdoll != null)
        {
            _ragdoll.FreezePose();
            _ragdoll.PhysicalBonesStopSimulation();
        }
        CollisionLayer = _aliveMobCollisionLayer != 0u ? _aliveMobCollisionLayer : MobLayer;
        if (_player != null && _record.Species != null)
        {
            string clip = _record.Species.Clip("land");
            if (string.IsNullOrEmpty(clip) || !_player.HasAnimation(clip))
                clip = _record.Species.Clip("idle");
            if (!string.IsNullOrEmpty(clip) && _player.HasAnimation(clip))
                _player.Play(clip, 0.35f, 1.0f, false);
            else
                _player.Play();
        }
        else
        {
            _player?.Play();
        }
        _getUpTimer = AnimalGetUpDuration;
        _tripTimer = 0.0f;
    }

    /// <summary>
    /// Ends the get-up by dismissing the ragdoll. A 0.45 s stagger follows, and the 3.5 s trip
    /// cooldown restarts from standing.
    /// </summary>
    private void FinishStandUp()
    {
        _getUpTimer = 0.0f;
        _tripped = false;
        _ragdoll?.Dismiss();
        _ragdoll = null;
        _record.StaggerTimer = 0.45f;
        _tripCooldown = 3.5f;
        GD.Print($"[animal] {Name} ({_record.Species?.Name ?? "Animal"}) stood up naturally from trip.");
    }
}
