/*
 * Gives a parent player or animal a burning look, light and sound, and registers it as a warmth
 * source while it burns. _Ready takes the parent's type and, for animals, derives a body scale
 * from the species record. Unless the game runs headless, it then builds the child emitters, light
 * and audio. Each _Process frame reads burning, water and rain state, joins or leaves FireWarmth
 * on changes, and steps a fade envelope. That envelope drives flame shader parameters, emitters,
 * light flicker and audio volume. When burning stops in water or rain, a one-shot steam burst
 * plays; once the envelope decays, the node goes idle until burning resumes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Body;

[GlobalClass]
public sealed partial class BurnVisual : Node3D, FireWarmth.ISource
{
    /// <summary>
    /// Reads _wasBurning, which _Process updates at the end of every processed frame, including
    /// headless frames. So warmth follows the previous frame's burning state.
    /// </summary>
    public float LiveWarmthScale => _wasBurning ? 0.85f : 0f;
    /// <summary>
    /// Reach grows with body size. For example, scale 1.5 gives 4.8.
    /// </summary>
    public float WarmthReach => 3.2f * _bodyScale;
    /// <summary>
    /// The lower bound is 0.55. For example, scale 0.35 gives 0.315,
    /// clamped to 0.55. Scale 2.2 gives 1.98, clamped to 1.95.
    /// </summary>
    public float ContactRadius => Mathf.Clamp(0.9f * _bodyScale, 0.55f, 1.95f);

    /// <summary>
    /// Stays 1 for players and for animals without a record. Otherwise it is set once in _Ready and
    /// clamped to 0.35..2.2.
    /// </summary>
    private float _bodyScale = 1f;

    /// <summary>
    /// Upward gravity strengths for each particle kind, passed to the wind helpers every frame.
    /// Attached flames rise hardest, steam least.
    /// </summary>
    private const float FlameBuoyancyY = 1.35f;
    private const float AttachedFlameBuoyancyY = 1.65f;
    private const float EmberBuoyancyY = 0.75f;
    private const float SmokeBuoyancyY = 0.55f;
    private const float SteamBuoyancyY = 0.5f;

    /// <summary>
    /// Flame width handed to the materials. _Process multiplies it by _bodyScale to get the puff
    /// rate.
    /// </summary>
    private const float BodyFireDiameter = 0.45f;
    /// <summary>
    /// Static, so every instance shares one mesh, built on first request.
    /// </summary>
    private static ArrayMesh? _sharedBodyFlameMesh;

    /// <summary>
    /// _Ready sets _body or _animal from the parent; _Process checks _body first and does nothing
    /// if both are null.
    /// </summary>
    private PlayerController? _body;
    /// <summary>
    /// Resolved lazily on the first player frame and then cached.
    /// </summary>
    private PlayerVitals? _vitals;
    private Animal? _animal;
    /// <summary>
    /// Keeps FireWarmth.Join and Leave paired, so the source is registered at most once.
    /// </summary>
    private bool _joinedFireWarmth;
    private Node3D? _attachedRoot;
    private CpuParticles3D? _attachedFlames;
    private CpuParticles3D? _trailFlames;
    private CpuParticles3D? _embers;
    private CpuParticles3D? _smoke;
    private CpuParticles3D? _steam;
    private OmniLight3D? _light;
    private AudioStreamPlayer3D? _fireAudio;
    /// <summary>
    /// Core, tip and trail flame materials; _Process pushes puff clock, blast push and burn
    /// strength into each one.
    /// </summary>
    private readonly List<ShaderMaterial> _attachedMaterials = new();
    /// <summary>
    /// Burning state of the last processed frame. It is used to detect the end of burning for steam
    /// and for the idle early-out.
    /// </summary>
    private bool _wasBurning;
    /// <summary>
    /// Set once the envelope has faded, so later non-burning frames return early.
    /// </summary>
    private bool _idle;
    /// <summary>
    /// Envelope state that FireWind.StepEnvelope advances by reference.
    /// </summary>
    private float _envelopeProgress;
    /// <summary>
    /// Random 0..100 seconds, so nearby burning bodies do not flicker in step.
    /// </summary>
    private float _flickerOffset;
    private float _puffClock;
    /// <summary>
    /// Previous world position and smoothed velocity, used to lean flames with motion. They are
    /// reset whenever the node goes idle.
    /// </summary>
    private Vector3 _prevWorldPos;
    private bool _hasPrevPos;
    private Vector3 _smoothedVel;

    public override void _Ready()
    {
        // Only one of these casts can match a given parent, depending on its type.
        _body = GetParent() as PlayerController;
        _animal = GetParent() as Animal;
        _flickerOffset = GD.Randf() * 100f;
        if (_animal?.Record is { } rec)
        {
            // Compares the species with reference dimensions and keeps the larger ratio. For
            // example, height 0.825 and radius 0.48 give 0.5 and 1.5; with Size 1 the scale is
            // 1.5.
            float byHeight = rec.Species.BodyHeight / 1.65f;
            float byRadius = rec.Species.BodyRadius / 0.32f;
            _bodyScale = Mathf.Clamp(Mathf.Max(byHeight, byRadius) * rec.Size, 0.35f, 2.2f);
            // Scaling this node scales every child emitter, light offset and mesh along with it.
            Scale = Vector3.One * _bodyScale;
        }
        // Headless builds no children, so _attachedRoot stays null and _Process only tracks warmth
        // registration.
        if (LaunchOptions.Headless) return;
        SetupAttachedBodyFlames();
        SetupTrailFlames();
        SetupEmbers();
        SetupSmoke();
        SetupSteam();
        SetupLight();
        SetupAudio();
    }

    public override void _ExitTree()
    {
        // Removes the registration when the node leaves the tree, so FireWarmth no longer lists
        // it.
        if (_joinedFireWarmth)
        {
            FireWarmth.Leave(this);
            _joinedFireWarmth = false;
        }
    }

    private static ArrayMesh GetSharedBodyFlameMesh()
    {
        if (_sharedBodyFlameMesh is not null) return _sharedBodyFlameMesh;
        // Five flame sheets: three upper ones at 60° steps around y 0.62, and two lower ones at y
        // 0.22 offset from them.
        _sharedBodyFlameMesh = FireWind.BuildAnchoredFlameMesh(new[]
        {
            new FireWind.FlameSheetSpec(new Vector3(0, 0.62f, 0), 0f, 0.54f, 0.86f, -0.07f, 6, 0.17f, 0.280f),
            new FireWind.FlameSheetSpec(new Vector3(0, 0.62f, 0), Mathf.Pi / 3f, 0.54f, 0.86f, -0.07f, 6, 0.51f, 0.280f),
            new FireWind.FlameSheetSpec(new Vector3(0, 0.62f, 0), 2f * Mathf.Pi / 3f, 0.54f, 0.86f, -0.07f, 6, 0.83f, 0.280f),
            new FireWind.FlameSheetSpec(new Vector3(0, 0.22f, 0), Mathf.Pi / 6f, 0.46f, 0.60f, -0.04f, 5, 0.33f, 0.180f, 0.9f, 0.92f),
            new FireWind.FlameSheetSpec(new Vector3(0, 0.22f, 0), 2f * Mathf.Pi / 3f, 0.46f, 0.60f, -0.04f, 5, 0.71f, 0.180f, 0.9f, 0.92f)
        });
        return _sharedBodyFlameMesh;
    }

    private void SetupAttachedBodyFlames()
    {
        // Hidden until _Process shows it while burning or fading out.
        _attachedRoot = new Node3D { Name = "BurnAttachedRoot", Visible = false };
        AddChild(_attachedRoot);
        // Added to _attachedMaterials so the per-frame shader updates reach the mesh flames.
        var coreMat = FireWind.CreateFlameMaterial(0.50f, 2.95f, 1.12f, 1.00f, 0.72f, 0.14f, 0.26f,
            false, false, _flickerOffset * 0.01f, 2, BodyFireDiameter, 1f, true);
        _attachedMaterials.Add(coreMat);
        _attachedRoot.AddChild(new MeshInstance3D
        {
            Name = "BodyFlameCore",
            Mesh = GetSharedBodyFlameMesh(),
            MaterialOverride = coreMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 0.8f
        });
        var tipMat = FireWind.CreateFlameMaterial(0.54f, 3.40f, 1.18f, 1.00f, 0.70f, 0.14f, 0.30f,
            fireDiameter: BodyFireDiameter);
        _attachedMaterials.Add(tipMat);
        // Local coordinates keep these flames glued to the body as it moves, unlike the trail
        // flames.
        _attachedFlames = new CpuParticles3D
        {
            Name = "BurnAttachedFlames",
            Position = new Vector3(0, 0.86f, 0),
            Emitting = false,
            LocalCoords = true,
            Amount = 22,
            Lifetime = 0.34,
            Randomness = 0.4f,
            Mesh = new QuadMesh { Size = new Vector2(0.26f, 0.32f), SubdivideDepth = 2 },
            MaterialOverride = tipMat,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.24f, 0.52f, 0.24f),
            Direction = Vector3.Up,
            Spread = 22.0f,
            Gravity = new Vector3(0, 1.65f, 0),
            InitialVelocityMin = 0.3f,
            InitialVelocityMax = 0.8f,
            DampingMin = 0.9f,
            DampingMax = 1.7f,
            AngleMin = -45,
            AngleMax = 45,
            AngularVelocityMin = -65,
            AngularVelocityMax = 65,
            AnimOffsetMin = 0.0f,
            AnimOffsetMax = 1.0f,
            ScaleAmountMin = 0.62f,
            ScaleAmountMax = 1.15f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // Size rises from 0.48 to a 1.05 peak at 32% of lifetime, then shrinks to 0.24. MaxValue
        // is raised so the 1.05 point fits in the curve's range.
        var scaleCurve = new Curve { MaxValue = 1.3f };
        scaleCurve.AddPoint(new Vector2(0f, 0.48f));
        scaleCurve.AddPoint(new Vector2(0.32f, 1.05f));
        scaleCurve.AddPoint(new Vector2(1f, 0.24f));
        _attachedFlames.ScaleAmountCurve = scaleCurve;
        AddChild(_attachedFlames);
    }

    private void SetupTrailFlames()
    {
        var trailMat = FireWind.CreateFlameMaterial(0.44f, 3.20f, 1.24f, 1.00f, 0.55f, 0.16f, 0.08f,
            fireDiameter: BodyFireDiameter);
        _attachedMaterials.Add(trailMat);
        // World coordinates leave emitted flames behind as the body moves, forming a trail.
        _trailFlames = new CpuParticles3D
        {
            Name = "BurnFlames",
            Position = new Vector3(0, 1.12f, 0),
            Emitting = false,
            LocalCoords = false,
            Amount = 16,
            Lifetime = 0.36,
            Randomness = 0.45f,
            Mesh = new QuadMesh { Size = new Vector2(0.26f, 0.32f), SubdivideDepth = 2 },
            MaterialOverride = trailMat,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.2f, 0.38f, 0.2f),
            Direction = Vector3.Up,
            Spread = 28.0f,
            Gravity = new Vector3(0, FlameBuoyancyY, 0),
            InitialVelocityMin = 0.35f,
            InitialVelocityMax = 0.9f,
            DampingMin = 0.9f,
            DampingMax = 1.8f,
            AngleMin = -45,
            AngleMax = 45,
            AngularVelocityMin = -70,
            AngularVelocityMax = 70,
            AnimOffsetMin = 0.0f,
            AnimOffsetMax = 1.0f,
            ScaleAmountMin = 0.55f,
            ScaleAmountMax = 1.05f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        var scaleCurve = new Curve { MaxValue = 1.3f };
        scaleCurve.AddPoint(new Vector2(0f, 0.42f));
        scaleCurve.AddPoint(new Vector2(0.28f, 1.05f));
        scaleCurve.AddPoint(new Vector2(1f, 0.22f));
        _trailFlames.ScaleAmountCurve = scaleCurve;
        AddChild(_trailFlames);
    }

    private void SetupEmbers()
    {
        // The ember material is not added to _attachedMaterials, so the per-frame shader updates
        // skip it.
        var emberMat = FireWind.CreateSparkMaterial(3.5f, 20f, 0, 0f, false);
        _embers = new CpuParticles3D
        {
            Name = "BurnEmbers",
            Position = new Vector3(0, 0.95f, 0),
            Emitting = false,
            LocalCoords = false,
            Amount = 28,
            Lifetime = 1.6,
            Randomness = 0.55f,
            Mesh = new QuadMesh { Size = new Vector2(0.03f, 0.03f) },
            MaterialOverride = emberMat,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.26f, 0.5f, 0.26f),
            Direction = Vector3.Up,
            Spread = 34.0f,
            Gravity = new Vector3(0, EmberBuoyancyY, 0),
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 2.0f,
            DampingMin = 0.35f,
            DampingMax = 0.95f,
            AnimOffsetMin = 0.0f,
            AnimOffsetMax = 1.0f,
            ScaleAmountMin = 0.55f,
            ScaleAmountMax = 1.25f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // Embers keep near full size until 60% of lifetime, then shrink to 0.15.
        var emberCurve = new Curve();
        emberCurve.AddPoint(new Vector2(0f, 1.0f));
        emberCurve.AddPoint(new Vector2(0.6f, 0.85f));
        emberCurve.AddPoint(new Vector2(1f, 0.15f));
        _embers.ScaleAmountCurve = emberCurve;
        AddChild(_embers);
    }

    private void SetupSmoke()
    {
        var smokeMat = FireWind.CreateFireSmokeMaterial(0.95f, 0.76f, 0.30f, 0.44f, 2.5f, 0.34f,
            new Color(1f, 0.4f, 0.06f), 0.46f, -1, 0.74f);
        // The colour ramp fades alpha in to about 0.26–0.30 and back out to 0, so puffs appear and
        // vanish softly.
        _smoke = new CpuParticles3D
        {
            Name = "BurnSmoke",
            Position = new Vector3(0, 0.72f, 0),
            Emitting = false,
            LocalCoords = false,
            Amount = 18,
            Lifetime = 2.4,
            Randomness = 0.4f,
            Mesh = new QuadMesh { Size = new Vector2(0.62f, 0.62f) },
            MaterialOverride = smokeMat,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.22f, 0.36f, 0.22f),
            Direction = Vector3.Up,
            Spread = 22.0f,
            Gravity = new Vector3(0, SmokeBuoyancyY, 0),
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 0.9f,
            AngleMin = 0,
            AngleMax = 360,
            AngularVelocityMin = -30,
            AngularVelocityMax = 30,
            AnimOffsetMin = 0.0f,
            AnimOffsetMax = 1.0f,
            ScaleAmountMin = 0.55f,
            ScaleAmountMax = 1.55f,
            ColorRamp = new Gradient { Offsets = new float[] { 0f, 0.22f, 0.6f, 1f }, Colors = new Color[] {
                new(0.11f, 0.10f, 0.10f, 0f), new(0.12f, 0.11f, 0.11f, 0.26f), new(0.11f, 0.11f, 0.12f, 0.30f), new(0.09f, 0.09f, 0.10f, 0f) } },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_smoke);
    }

    private void SetupSteam()
    {
        var steamMat = FireWind.CreateFireSmokeMaterial(0.92f, 0.8f, 0.35f, 0.68f, 2.6f, 0f, default, 0.4f,
            2, 0.82f);
        // One-shot with 0.85 explosiveness, so most particles leave in a single burst. It only
        // fires when _process calls Restart.
        _steam = new CpuParticles3D
        {
            Name = "SteamQuench",
            Position = new Vector3(0, 0.8f, 0),
            Emitting = false,
            OneShot = true,
            Explosiveness = 0.85f,
            LocalCoords = false,
            Amount = 22,
            Lifetime = 1.3,
            Mesh = new QuadMesh { Size = new Vector2(0.58f, 0.58f) },
            MaterialOverride = steamMat,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.35f,
            Direction = Vector3.Up,
            Spread = 45.0f,
            Gravity = new Vector3(0, SteamBuoyancyY, 0),
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 1.6f,
            AngleMin = 0,
            AngleMax = 360,
            AngularVelocityMin = -28,
            AngularVelocityMax = 28,
            AnimOffsetMin = 0.0f,
            AnimOffsetMax = 1.0f,
            ScaleAmountMin = 0.8f,
            ScaleAmountMax = 2.0f,
            ColorRamp = new Gradient { Offsets = new float[] { 0f, 0.2f, 0.7f, 1f }, Colors = new Color[] {
                new(0.9f, 0.92f, 0.95f, 0f), new(0.9f, 0.92f, 0.95f, 0.65f), new(0.85f, 0.88f, 0.92f, 0.35f), new(0.8f, 0.82f, 0.85f, 0f) } },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_steam);
    }

    private void SetupLight()
    {
        // Hidden until burning. _Process sets its colour and energy every frame.
        _light = new OmniLight3D
        {
            Name = "BurnLight",
            Position = new Vector3(0, 1.1f, 0),
            LightColor = new Color(1f, 0.5f, 0.16f),
            LightEnergy = 2.1f,
            OmniRange = 5.8f,
            OmniAttenuation = 1.4f,
            ShadowEnabled = false,
            Visible = false
        };
        AddChild(_light);
    }

    private void SetupAudio()
    {
        var stream = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        // If the loop cannot be loaded, _fireAudio stays null and every audio step is skipped.
        if (stream is null) return;
        _fireAudio = new AudioStreamPlayer3D
        {
            Name = "BurnAudio",
            Stream = stream,
            VolumeDb = -7,
            MaxDistance = 14f,
            UnitSize = 2.5f,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            Bus = "Ambient",
            Autoplay = false,
        };
        AddChild(_fireAudio);
    }

    public override void _Process(double delta)
    {
        bool burning, inWater, raining;
        if (_body is not null)
        {
            // If the parent has been freed, the frame is skipped without touching any state.
            if (!IsInstanceValid(_body)) return;
            _vitals ??= _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
            // A dead player counts as not burning, so fire visuals and warmth end at death.
            // Missing vitals also read as not burning and dry.
            burning = _vitals?.IsBurning == true && !_body.IsDead;
            inWater = _vitals?.IsInWater == true;
            raining = (_vitals?.RainExposure ?? 0f) > 0.05f;
        }
        else if (_animal is not null)
        {
            if (!IsInstanceValid(_animal)) return;
            burning = _animal.Record.IsBurning;
            inWater = _animal.IsInWater;
            // Animals have no exposure value, so they use the weather's player rain intensity with
            // a higher threshold (0.25 against 0.05).
            raining = (WeatherManager.Instance?.PlayerRainIntensity ?? 0f) > 0.25f;
        }
        else return;

        // Registration changes only when burning changes, which keeps Join and Leave balanced.
        if (burning && !_joinedFireWarmth)
        {
            FireWarmth.Join(this);
            _joinedFireWarmth = true;
        }
        else if (!burning && _joinedFireWarmth)
        {
            FireWarmth.Leave(this);
            _joinedFireWarmth = false;
        }
        // Without visuals, only the burning state is stored; LiveWarmthScale still depends on it.
        if (LaunchOptions.Headless || _attachedRoot is null)
        {
            _wasBurning = burning;
            return;
        }
        // Returns early only after a fade has finished and at least one non-burning frame has
        // already run the steam check.
        if (!burning && !_wasBurning && _idle) return;

        // The floor on dt keeps the velocity division finite.
        float dt = MathF.Max((float)delta, 0.0001f);

        var worldPos = GlobalPosition;
        if (_hasPrevPos)
        {
            // A raw speed of 30 or more (squared 900) is treated as a teleport and resets the
            // velocity. Otherwise it is blended in at dt×12, which is 0.2 per frame at 60 fps.
            var raw = (worldPos - _prevWorldPos) / dt;
            if (raw.LengthSquared() < 900f)
                _smoothedVel = _smoothedVel.Lerp(raw, Mathf.Clamp(dt * 12f, 0f, 1f));
            else
                _smoothedVel = Vector3.Zero;
        }
        else { _hasPrevPos = true; _smoothedVel = Vector3.Zero; }
        // The first frame after idle has no previous position, so velocity starts at zero.
        _prevWorldPos = worldPos;

        // For example, scale 2 gives a diameter of 0.9, which sets the puff rate.
        float diam = BodyFireDiameter * _bodyScale;
        // The envelope target is 1 while burning and 0 otherwise. The last argument is 0.4 when
        // igniting and 0.45 when fading, so the two directions are stepped
        // differently.
        float amount = FireWind.StepEnvelope(ref _envelopeProgress, burning ? 1f : 0f, dt, burning ? 0.4f : 0.45f);
        // Cleared on every active frame; the else branch below sets it again once the fade ends.
        _idle = false;

        // Visuals keep running while burning, and afterwards until the envelope drops below 0.005,
        // so the fire fades rather than cutting off.
        if (burning || amount > 0.005f)
        {
            var wind = FireWind.CurrentAt(worldPos);
            var gust = FirePhysics.SampleBlastGust(worldPos);
            var motionPush = FirePhysics.ComputeMotionAirflow(_smoothedVel);
            // The shader push adds a blast gust to the airflow from the body's own motion.
            var push = gust.ShaderPush + motionPush;
            // Wrapping at 1000 keeps the clock small enough for float precision.
            _puffClock = (_puffClock + dt * FireWind.PuffHz(diam)) % 1000f;
            for (int i = 0; i < _attachedMaterials.Count; i++)
            {
                _attachedMaterials[i].SetShaderParameter(FireWind.ParamPuffClock, _puffClock);
                _attachedMaterials[i].SetShaderParameter(FireWind.ParamBlastPush, push);
                _attachedMaterials[i].SetShaderParameter(FireWind.ParamBurnStrength, amount);
            }
            if (_attachedFlames is not null)
            {
                // These particles use local coordinates, so gravity is computed through
                // GlobalBasis to keep wind and motion drag in world terms.
                _attachedFlames.Gravity = FirePhysics.ComputeMotionLocalGravity(wind, _smoothedVel, GlobalBasis, AttachedFlameBuoyancyY);
                // Emission stops as soon as burning ends, while the shader strength keeps fading.
                // Thresholds are staggered: flames 0.08, smoke 0.10, embers 0.12.
                _attachedFlames.Emitting = burning && amount > 0.08f;
            }
            if (_trailFlames is not null)
            {
                _trailFlames.Gravity = wind.FlameGravity(FlameBuoyancyY);
                _trailFlames.Emitting = burning && amount > 0.08f;
            }
            if (_embers is not null)
            {
                _embers.Gravity = wind.SparkGravity(EmberBuoyancyY);
                _embers.Emitting = burning && amount > 0.12f;
            }
            if (_smoke is not null)
            {
                _smoke.Gravity = wind.SmokeGravity(SmokeBuoyancyY);
                _smoke.Emitting = burning && amount > 0.10f;
            }
            float time = Time.GetTicksMsec() * 0.001f + _flickerOffset;
            // Only horizontal speed counts, scaled by 0.08 and capped at 0.55. For example, 5 m/s
            // gives 0.4.
            float speed = Mathf.Clamp((float)new Vector2(_smoothedVel.X, _smoothedVel.Z).Length() * 0.08f, 0f, 0.55f);
            float intensity = 1f + (wind.FlickerBoost + speed) * 0.55f;
            // Two sines around 0.84, amplified by wind and speed, then clamped. With intensity 1
            // and both sines at peak, the value is 1.07.
            float flicker = Mathf.Clamp(0.84f + (Mathf.Sin(time * 14f) * 0.14f + Mathf.Sin(time * 26f) * 0.09f) * intensity, 0.55f, 1.28f);
            _attachedRoot.Visible = true;
            if (_light is not null)
            {
                _light.Visible = amount > 0.02f;
                _light.LightColor = FireWind.FlickerLightColor(flicker);
                // Animals use a lower base energy (1.7) than players (2.1), then scale by body
                // size, flicker and envelope.
                _light.LightEnergy = ((_animal is not null ? 1.7f : 2.1f) * _bodyScale) * flicker * amount;
            }
            if (_fireAudio is not null)
            {
                if (amount > 0.04f)
                {
                    if (!_fireAudio.Playing) _fireAudio.Play();
                    // Volume follows the envelope in decibels. Amount 0.5 adds about −6 dB, giving
                    // −13 dB; the 0.05 floor limits the drop to about −26 dB.
                    _fireAudio.VolumeDb = -7f + Mathf.LinearToDb(Mathf.Clamp(amount, 0.05f, 1f));
                }
                else if (_fireAudio.Playing) _fireAudio.Stop();
            }
        }
        else
        {
            // Resetting _hasPrevPos makes the next ignition start velocity from zero instead of
            // treating the distance moved while idle as speed.
            _idle = true;
            _hasPrevPos = false;
            _attachedRoot.Visible = false;
            if (_attachedFlames is not null) _attachedFlames.Emitting = false;
            if (_trailFlames is not null) _trailFlames.Emitting = false;
            if (_embers is not null) _embers.Emitting = false;
            if (_smoke is not null) _smoke.Emitting = false;
            if (_light is not null) _light.Visible = false;
            if (_fireAudio is not null && _fireAudio.Playing) _fireAudio.Stop();
        }

        // Steam fires once, on the frame burning stops, and only when the body is in water or
        // rain.
        if (!burning && _wasBurning && _steam is not null && (inWater || raining))
        {
            var wind = FireWind.CurrentAt(worldPos);
            _steam.Gravity = wind.SmokeGravity(SteamBuoyancyY);
            // Restart rewinds the one-shot emitter so it can burst again on a later quench.
            _steam.Restart();
            _steam.Emitting = true;
        }

        // Stored for the next frame's checks and for LiveWarmthScale.
        _wasBurning = burning;
    }
}
