/*
 * Holds the state of the weather node: shader parameter names, emitter arrays, fixed-size byte and
 * float buffers, timers and scratch lists, grouped under birds, canopy, precipitation, shelter and
 * splashes, and motes and habitat. Parameter names are cached as static StringName fields, so each
 * is built once and shared by every instance. The only method builds a one-shot bird particle
 * emitter, attaches it to a given node and hands back its process material through an out
 * parameter. A small value record of eight crystal measurements closes the file.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.World.Weather;

public sealed partial class Precipitation : Node3D
{
    // --- birds --------------------------------------------------------------

    private static readonly StringName BirdMode = "mode";
    /// <summary>
    /// Held in static StringName fields, so these names are not converted from strings on each
    /// SetShaderParameter call.
    /// </summary>
    private static readonly StringName BirdHeading = "heading";
    private static readonly StringName BirdSpeed = "speed";
    private static readonly StringName BirdSize = "size_scale";
    /// <summary>
    /// The startled and settling groups each have four emitters and four process materials, in
    /// separate arrays of equal length.
    /// </summary>
    private readonly GpuParticles3D[] _startled = new GpuParticles3D[4];
    private readonly ShaderMaterial[] _startledProcess = new ShaderMaterial[4];
    private readonly GpuParticles3D[] _settling = new GpuParticles3D[4];
    private readonly ShaderMaterial[] _settlingProcess = new ShaderMaterial[4];
    /// <summary>
    /// The timer starts at 25 rather than zero.
    /// </summary>
    private double _passTimer = 25;

    /// <summary>
    /// Maps a long key to a double value.
    /// </summary>
    private readonly Dictionary<long, double> _emptiedTrees = new();

    // --- canopy -------------------------------------------------------------

    private static readonly StringName CanopyCrowns = "crowns";
    private static readonly StringName CanopyCrownCount = "crown_count";
    private static readonly StringName CanopyShare = "share";
    private static readonly StringName CanopyKinds = "kinds";
    private static readonly StringName CanopyPetalA = "petal_a";
    private static readonly StringName CanopyPetalB = "petal_b";
    private static readonly (float, float, float) BirchLeafBase = (0.792f, 0.562f, 0f);
    private static readonly (float, float, float) MapleLeafBase = (0.537f, 0.537f, 0.537f);
    /// <summary>
    /// 3072 bytes is 768 floats times 4 bytes each, so _crownBytes is exactly large enough for the
    /// raw bytes of _crownBuf.
    /// </summary>
    private readonly float[] _crownBuf = new float[768];
    private readonly byte[] _crownBytes = new byte[3072];
    /// <summary>
    /// Pairs a float with a TreePlacement. Because it is a field, one list serves the whole
    /// lifetime of the node.
    /// </summary>
    private readonly List<(float, TreePlacement)> _crownScratch = new();

    // --- precipitation ------------------------------------------------------

    private static readonly StringName PrecipAlbedo = "albedo";
    private static readonly StringName PrecipTexture = "texture_albedo";
    private static readonly StringName PrecipBillboard = "billboard";
    private static readonly StringName PrecipHFrames = "particles_anim_h_frames";
    private static readonly StringName PrecipVFrames = "particles_anim_v_frames";
    private static readonly StringName PrecipFadeMin = "distance_fade_min";
    private static readonly StringName PrecipFadeMax = "distance_fade_max";
    private static readonly StringName PrecipProximity = "proximity_fade_distance";

    /// <summary>
    /// Snow and drift both use the parameter name "emission_extents", as several other groups do
    /// with "wind" and "eddy_speed". These are separate fields that hold the same string.
    /// </summary>
    private static readonly StringName SnowEmissionExtents = "emission_extents";
    private static readonly StringName SnowWind = "wind";
    private static readonly StringName SnowFallMin = "fall_min";
    private static readonly StringName SnowFallMax = "fall_max";
    private static readonly StringName SnowSwaySpeed = "sway_speed";
    private static readonly StringName SnowEddySpeed = "eddy_speed";
    private static readonly StringName SnowSpinMax = "spin_max";
    private static readonly StringName SnowScaleMin = "scale_min";
    private static readonly StringName SnowScaleMax = "scale_max";
    private static readonly StringName SnowAtlasFrames = "atlas_frames";

    private static readonly StringName DriftEmissionExtents = "emission_extents";
    private static readonly StringName DriftWind = "wind";
    private static readonly StringName DriftEddySpeed = "eddy_speed";
    private static readonly StringName DriftLoftSpeed = "loft_speed";
    private static readonly StringName DriftSettle = "settle";
    private static readonly StringName DriftGroundHeight = "ground_height";
    private static readonly StringName DriftGhOrigin = "gh_origin";
    private static readonly StringName DriftGhSize = "gh_size";
    private static readonly StringName DriftSlabThickness = "slab_thickness";
    private static readonly StringName DriftEmissionRadius = "emission_radius";
    private static readonly StringName DriftFadeRadiusInner = "fade_radius_inner";
    private static readonly StringName DriftFadeRadiusOuter = "fade_radius_outer";
    private static readonly StringName DriftWindDir = "wind_dir";
    private static readonly StringName DriftWindShear = "wind_shear";

    private static readonly StringName WindLinesWaveStrength = "wave_strength";

    private static readonly StringName DebrisCategoryWeights = "category_weights";
    private static readonly StringName DebrisCinderWeight = "cinder_weight";
    private static readonly StringName DebrisColorA = "color_a";
    private static readonly StringName DebrisColorB = "color_b";
    private static readonly StringName DebrisColorC = "color_c";
    private static readonly StringName DebrisFlutterSpeed = "flutter_speed";
    private static readonly StringName DebrisEddySpeed = "eddy_speed";
    private static readonly StringName DebrisTumbleRate = "tumble_rate";

    /// <summary>
    /// Static, so a single lock object is shared by every Precipitation instance, not one per node.
    /// </summary>
    private static readonly object FlakePrebakeLock = new();

    /// <summary>
    /// A fixed buffer of 5184 bytes, allocated once with the node.
    /// </summary>
    private readonly byte[] _driftHeightBuf = new byte[5184];

    // --- shelter and splashes -----------------------------------------------

    private float _shelter = 1f;
    private float _shelterTarget = 1f;
    /// <summary>
    /// _wetCrowns pairs a Vector2 with a float; _wetBase is a separate list of floats.
    /// </summary>
    private readonly List<(Vector2, float)> _wetCrowns = new();
    private readonly List<float> _wetBase = new();
    private readonly RandomNumberGenerator _splashRandom = new();

    // --- motes and habitat --------------------------------------------------

    private static readonly StringName MotesShare = "share";
    private static readonly StringName MotesWind = "wind";
    private static readonly StringName MotesHabitat = "habitat";
    private static readonly StringName MotesHabOrigin = "hab_origin";
    /// <summary>
    /// _habitatBuf has 2048 bytes against 1024 water flags, which is two bytes per flag.
    /// _habitatWork is the same size as _habitatBuf.
    /// </summary>
    private readonly byte[] _habitatBuf = new byte[2048];
    private readonly bool[] _habitatWater = new bool[1024];
    private readonly byte[] _habitatWork = new byte[2048];

    /// <summary>
    /// One one-shot bird emitter: a process material in the given mode and a single unit quad
    /// drawn with the bird shader, added under <paramref name="holder"/>.
    /// </summary>
    private static GpuParticles3D BirdsEffect(string name, int amount, double lifetime, Aabb bounds, int mode,
        out ShaderMaterial processMaterial, Shader process, Shader draw, Node holder)
    {
        // Each emitter gets its own process material, so setting "mode" here affects only this
        // emitter.
        processMaterial = new ShaderMaterial { Shader = process };
        processMaterial.SetShaderParameter(BirdMode, mode);
        // OneShot with Explosiveness 1 releases all Amount particles at once for each emission.
        // Emitting starts false, so nothing is released until a caller enables it. LocalCoords
        // false keeps particles in world space, so they do not follow the holder once emitted. The
        // process mode is passed through the material, not through the node.
        GpuParticles3D effect = new GpuParticles3D
        {
            Name = name,
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            Amount = amount,
            Lifetime = lifetime,
            OneShot = true,
            Explosiveness = 1f,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = processMaterial,
            DrawPasses = 1,
            DrawPass1 = new QuadMesh
            {
                Size = new Vector2(1, 1),
                Material = new ShaderMaterial { Shader = draw, RenderPriority = 10 },
            },
            VisibilityAabb = bounds,
        };
        // The emitter is parented before it is returned, and the caller keeps the material through
        // the out parameter.
        holder.AddChild(effect);
        return effect;
    }

    /// <summary>
    /// A readonly record struct: its eight fields are fixed at construction, and two instances with
    /// equal fields compare equal.
    /// </summary>
    private readonly record struct Crystal(
        float ArmLength,
        float ArmWidth,
        float CoreRadius,
        int Branches,
        float BranchLength,
        float BranchWidth,
        float TipRadius,
        float RingRadius);
}
