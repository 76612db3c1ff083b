using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Per-frame wind context for the fire FX layer (flames, sparks, smoke) and the shared
/// 256² seamless noise texture their wind-bent shaders sample.
///
/// <para><b>Why one reading feeds everything.</b> The weather manager publishes
/// <see cref="Weather.WeatherManager.WindAngleDegrees"/>,
/// <see cref="Weather.WeatherManager.WindEffectiveSpeed"/> and
/// <see cref="Weather.WeatherManager.LiveGust"/>. The fire layer reads them through this one
/// struct every frame, so every flame, spark and smoke column bends together. It is a thin
/// translation layer only: no wind behaviour lives here.</para>
///
/// <para><b>Sign convention.</b> Everything here uses the raw meteorological angle. World grid
/// is `+X = east, +Z = north`. The flame/spark/smoke drift vectors are `(cos a, 0, sin a)`
/// with <b>no sign flip</b>, and <c>Reading.Direction</c> is that same unit vector.</para>
/// </summary>
public static class FireWind
{
    // Drift-acceleration tuning: per m/s of wind, clamped so a strong wind leans a
    // flame/spark/smoke plume without flattening it. Local pushes added in CurrentAt
    // (rotor wash, blasts) may take the drift past these caps, up to their own limits.
    private const float FlameAccelPerMs = 0.42f;
    private const float MaxFlameAccel = 7.5f;
    private const float SparkAccelPerMs = 0.72f;
    private const float MaxSparkAccel = 12.5f;
    private const float SmokeAccelPerMs = 0.45f;
    private const float MaxSmokeAccel = 9.5f;

    // Ambient light bias per m/s of wind, capped.
    private const float LightShiftPerMs = 0.012f;
    private const float MaxLightShift = 0.16f;

    // Distance rungs for EvaluateLod.
    public const float HeatHazeMaxDistM = 26f;
    /// <summary>
    /// EvaluateLod divides by (DetailParticlesMaxDistM − HeatHazeMaxDistM), so detail must stay
    /// beyond the heat-haze distance.
    /// </summary>
    public const float ShadowMaxDistM = 34f;
    public const float DetailParticlesMaxDistM = 58f;

    // Ignition ramp length for StepEnvelope; MaxEnvelopeRampSeconds caps any requested ramp.
    public const float EnvelopeRampSeconds = 0.45f;
    /// <summary>
    /// EnvelopeRampSeconds must not exceed this cap, or the default ramp gets clipped.
    /// </summary>
    public const float MaxEnvelopeRampSeconds = 0.5f;

    // Shaders are loaded lazily on first use and kept for the process lifetime.
    private static Shader? _flameShader;
    private static Shader? _sparkShader;
    private static Shader? _fireballShader;
    private static Shader? _fireSmokeShader;
    private static Shader? _stoveFireShader;
    private static Shader? _coalBedShader;
    private static Shader? _heatHazeShader;
    private static ImageTexture? _sharedNoiseTexture;

    private static readonly Color LightDipColor = new(1f, 0.43f, 0.13f, 1f);
    private static readonly Color LightPeakColor = new(1f, 0.6f, 0.25f, 1f);

    /// <summary>
    /// Plume density factor shared by every dispersion path: full density up to 4 m/s,
    /// thinning as <c>4 / speed</c> above that, never below 0.2.
    /// </summary>
    public static float PlumeDilution(float windSpeed)
    {
        // The floor at 4 avoids dividing by zero for calm or negative speeds. For example, 8 m/s
        // gives 0.5, and from 20 m/s up the result sits at 0.2.
        return Mathf.Clamp(4f / Mathf.Max(windSpeed, 4f), 0.2f, 1f);
    }

    /// <summary>
    /// The one seamless 256² RGBA8 noise texture: R and G are fBm at period 4 with different
    /// seeds, B is ridged turbulence at period 8, A is fine fBm at period 16. Built on first
    /// use. Main thread only.
    /// </summary>
    public static ImageTexture SharedNoiseTexture => _sharedNoiseTexture ??= BuildSharedNoiseTexture();

    /// <summary>
    /// The distance rungs as one pure decision (tests drive it without a scene tree).
    /// Particle ratio stays 1 up to the heat-haze distance, falls to 0.35 at the detail
    /// distance and is 0.25 beyond it.
    /// </summary>
    public static FireLod EvaluateLod(float distSq)
    {
        // Non-finite or zero distance (no camera) → full quality.
        if (!float.IsFinite(distSq) || distSq <= 0f)
            return new FireLod(1f, true, true, true, true, true);

        bool heatHaze = distSq < HeatHazeMaxDistM * HeatHazeMaxDistM;
        bool shadow = distSq < ShadowMaxDistM * ShadowMaxDistM;
        bool detail = distSq < DetailParticlesMaxDistM * DetailParticlesMaxDistM;
        float ratio;
        // `<=` keeps ratio 1 at exactly 26 m, although heat haze uses a strict `<`.
        if (distSq <= HeatHazeMaxDistM * HeatHazeMaxDistM)
        {
            ratio = 1f;
        }
        else if (distSq < DetailParticlesMaxDistM * DetailParticlesMaxDistM)
        {
            float dist = Mathf.Sqrt(distSq);
            // The branch already keeps dist inside the band; the clamp only absorbs rounding from
            // the square root.
            float tf = Mathf.Clamp(
                (dist - HeatHazeMaxDistM) / (DetailParticlesMaxDistM - HeatHazeMaxDistM),
                0f,
                1f);
            // For example, 42 m gives tf = 16 / 32 = 0.5 and a ratio of 0.675. Past 58 m the ratio
            // drops from 0.35 to a flat 0.25.
            ratio = Mathf.Lerp(1f, 0.35f, tf);
        }
        else
        {
            ratio = 0.25f;
        }

        // Argument order is ratio, wisps, sparks, smoke, haze, shadows. Wisps and sparks share the
        // 58 m rung, and smoke stays on up to 115 m.
        return new FireLod(ratio, detail, detail, distSq < 115f * 115f, heatHaze, shadow);
    }

    /// <summary>Squared metres from the scene's 3D camera; 0 when there is no viewport
    /// camera (headless tests, camera-less dressing), which <see cref="EvaluateLod"/>
    /// reads as full quality — the same convention <see cref="Current"/> uses ("no
    /// weather manager → calm").</summary>
    public static float CameraDistanceSq(Node node, Vector3 worldPos)
    {
        var cam = node.GetViewport()?.GetCamera3D();
        // A freed camera counts as no camera.
        if (cam == null || !GodotObject.IsInstanceValid(cam)) return 0f;
        return (float)cam.GlobalPosition.DistanceSquaredTo(worldPos);
    }

    /// <summary>
    /// One-frame-stable ignition ramp. Moves <paramref name="rawProgress"/> linearly toward
    /// <paramref name="target"/> over <paramref name="rampSeconds"/> and returns
    /// <c>smoothstep(rawProgress)</c>.
    /// </summary>
    public static float StepEnvelope(
        ref float rawProgress,
        float target,
        float dt,
        float rampSeconds = EnvelopeRampSeconds)
    {
        // Ramp length clamped to [0.05, MaxEnvelopeRampSeconds].
        float ramp = Mathf.Clamp(rampSeconds, 0.05f, MaxEnvelopeRampSeconds);
        float rawTarget = Mathf.Clamp(target, 0f, 1f);
        // Each call advances by dt / ramp, so 0→1 takes ramp seconds. At 60 fps with 0.45 s that
        // is about 0.037 per frame, about 27 frames. A negative dt does not move the ramp, and a
        // stored value outside [0, 1] is pulled back first.
        rawProgress = Mathf.MoveToward(
            Mathf.Clamp(rawProgress, 0f, 1f),
            rawTarget,
            Mathf.Max(dt, 0f) / ramp);
        float t = Mathf.Clamp(rawProgress, 0f, 1f);
        // Smoothstep eases both ends: 0.25 maps to 0.156 and 0.5 stays 0.5.
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Shared scale-over-life curve for flame emitters; identical key sets share one
    /// cached resource.
    /// </summary>
    private static readonly Dictionary<(float, float, float), CurveTexture> _scaleCurves = new();

    public static CurveTexture SharedScaleCurve(float start, float mid, float end)
    {
        var key = (start, mid, end);
        // Keys compare the exact floats, so nearly equal values build separate curves. Entries are
        // only added here, never removed.
        if (_scaleCurves.TryGetValue(key, out var cached)) return cached;

        var curve = new Curve();
        // Zero tangents with Free mode make each key a flat point that the curve eases into and
        // out of.
        curve.AddPoint(new Vector2(0f, start), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        curve.AddPoint(new Vector2(0.35f, mid), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        curve.AddPoint(new Vector2(1f, end), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        var tex = new CurveTexture { Curve = curve };
        _scaleCurves[key] = tex;
        return tex;
    }

    /// <summary>
    /// One frame's sampled wind, direction + drift accelerations precomputed so the fire
    /// node just copies the Vector3 into each affected process material. Construct
    /// through <see cref="Compute"/> so the raw-angle convention stays pinned in one place.
    /// </summary>
    public readonly record struct Reading(
        Vector3 Direction,        // unit vector (cos a, 0, sin a), same sign as the drift
        float Speed,              // effective m/s after exposure
        float Gust,               // live gust tint [0..1] after exposure
        Vector3 FlameDrift,      // flame drift, y 0
        Vector3 SparkDrift,      // more responsive — sparks peel off first, y 0
        Vector3 SmokeDrift,      // the plume leans over, y 0
        Vector3 LightShift,      // ambient light bias along the wind
        float FlickerBoost,      // additive term for the flicker rate, [0..1]
        float SparkTurbulence    // 1 + speed-driven turbulence
    )
    {
        /// <summary>
        /// The drift has y = 0, so the caller's buoyancy is the only vertical term.
        /// </summary>
        public Vector3 FlameGravity(float buoyancyY) => new(FlameDrift.X, buoyancyY, FlameDrift.Z);
        public Vector3 SparkGravity(float buoyancyY) => new(SparkDrift.X, buoyancyY, SparkDrift.Z);
        public Vector3 SmokeGravity(float buoyancyY) => new(SmokeDrift.X, buoyancyY, SmokeDrift.Z);

        /// <summary>Plume dilution at this reading's speed; see <see cref="PlumeDilution"/>.</summary>
        public float SmokeDilution => PlumeDilution(Speed);
    }

    /// <summary>
    /// Builds a reading from raw wind values. <paramref name="exposure"/> (0..1) scales both
    /// speed and gust, so sheltered fires lean less.
    /// </summary>
    public static Reading Compute(float windSpeedMs, float windAngleRadians, float gust, float exposure = 1f)
    {
        float exp = Mathf.Clamp(exposure, 0f, 1f);
        // Negative wind speed is treated as calm.
        float speed = Mathf.Max(0f, windSpeedMs) * exp;
        float gustTint = Mathf.Clamp(gust, 0f, 1f) * exp;
        // The angle is in radians. At zero speed the direction is still a unit vector and only the
        // drifts are zero.
        var dir = new Vector3(MathF.Cos(windAngleRadians), 0f, MathF.Sin(windAngleRadians));
        // Caps are reached at about 17.9 m/s for flame, 17.4 for sparks, 21.1 for smoke and 13.3
        // for light. At 10 m/s the drifts are 4.2, 7.2 and 4.5, with light 0.12, turbulence 1.9,
        // and flicker 0.83 plus 0.35·gust.
        float flame = Mathf.Clamp(speed * FlameAccelPerMs, 0f, MaxFlameAccel);
        float spark = Mathf.Clamp(speed * SparkAccelPerMs, 0f, MaxSparkAccel);
        float smoke = Mathf.Clamp(speed * SmokeAccelPerMs, 0f, MaxSmokeAccel);
        float light = Mathf.Clamp(speed * LightShiftPerMs, 0f, MaxLightShift);
        float flicker = Mathf.Clamp(speed / 12f + gustTint * 0.35f, 0f, 1f);
        float turbulence = 1f + Mathf.Clamp(speed * 0.09f, 0f, 1.4f);
        return new Reading(dir, speed, gustTint, dir * flame, dir * spark, dir * smoke, dir * light, flicker, turbulence);
    }

    /// <summary>The current weather wind; calm when there is no weather manager.</summary>
    public static Reading Current(float exposure = 1f)
    {
        var weather = Weather.WeatherManager.Instance;
        // The calm reading has zero speed and drifts, and its direction is +X (angle 0).
        if (weather == null) return Compute(0f, 0f, 0f, exposure);
        // The weather angle is in degrees, but Compute takes radians.
        return Compute(weather.WindEffectiveSpeed, Mathf.DegToRad(weather.WindAngleDegrees), weather.LiveGust, exposure);
    }

    /// <summary>
    /// The current weather wind plus local pushes at <paramref name="worldPos"/> (rotor wash
    /// and blast gusts), each scaled by exposure. With no noticeable push the plain
    /// <see cref="Current"/> reading is returned.
    /// </summary>
    public static Reading CurrentAt(Vector3 worldPos, float exposure = 1f)
    {
        Reading baseline = Current(exposure);
        float exp = Mathf.Clamp(exposure, 0f, 1f);
        // A fully sheltered fire skips sampling the wash and blasts, since every push would be
        // scaled to nothing.
        if (exp <= 0.001f) return baseline;

        var (washOrigin, washReach, washStrength) = Vehicles.RotorWash.Current;
        Vector3 washAccel = FirePhysics.SampleRotorWashAccel(worldPos, washOrigin, washReach, washStrength) * exp;
        FirePhysics.BlastGust blast = FirePhysics.SampleBlastGust(worldPos, null);
        Vector3 push = washAccel + blast.HorizontalAccel * exp;
        // A squared threshold of 0.0001 means pushes shorter than 0.01 are ignored.
        if (push.LengthSquared() < 0.0001f) return baseline;

        float pushMag = (float)push.Length();
        // These caps sit well above the weather-only caps (flame 7.5, spark 12.5, smoke 9.5), so
        // wash and blasts can push past them.
        Vector3 flame = (baseline.FlameDrift + push * 0.72f).LimitLength(21.5f);
        Vector3 spark = (baseline.SparkDrift + push * 1.18f).LimitLength(34.5f);
        Vector3 smoke = (baseline.SmokeDrift + push * 0.9f).LimitLength(27.5f);
        // With a local push, the direction follows the combined flame drift instead of the weather
        // angle. It falls back to the weather direction when the push cancels the drift to near
        // zero.
        Vector3 dir = flame.LengthSquared() > 0.001f ? flame.Normalized() : baseline.Direction;
        Vector3 light = (baseline.LightShift + push * 0.014f).LimitLength(0.3f);
        // Speed gains 0.8 of the push magnitude. Gust and flicker stay in [0, 1], and spark
        // turbulence stays in [1, 3.2].
        return new Reading(
            dir,
            baseline.Speed + pushMag * 0.8f,
            Mathf.Clamp(baseline.Gust + blast.Intensity + washStrength * 0.5f, 0f, 1f),
            flame,
            spark,
            smoke,
            light,
            Mathf.Clamp(baseline.FlickerBoost + pushMag * 0.08f + blast.Intensity * 0.65f, 0f, 1f),
            Mathf.Clamp(baseline.SparkTurbulence + pushMag * 0.08f, 1f, 3.2f));
    }

    /// <summary>
    /// One tapered flame sheet: offset from the burner mouth, yaw, size, base height,
    /// vertical subdivisions, noise seed, core boost, wind bend and per-sheet brightness
    /// gain.
    /// </summary>
    public readonly record struct FlameSheetSpec(
        Vector3 Offset,
        float Yaw,
        float Width,
        float Height,
        float BaseY,
        int SubdivideY,
        float Seed,
        float CoreBoost,
        float WindBend = 1f,
        float Gain = 1f);       // per-sheet brightness

    /// <summary>
    /// The firelight's colour for a flicker level (0.62 in a dip to 1.25 at a peak): a deep
    /// orange in the dips, warmer gold at the peaks.
    /// </summary>
    public static Color FlickerLightColor(float flicker)
    {
        float t = Mathf.Clamp(Mathf.InverseLerp(0.62f, 1.25f, flicker), 0f, 1f);
        return new Color(1f, 0.42f, 0.12f).Lerp(new Color(1f, 0.62f, 0.28f), t);
    }

    /// <summary>
    /// Compiles flame sheets into one mesh surface (one draw call): each sheet a vertical strip
    /// of <c>SubdivideY</c> rows, narrowing toward the tip, turned by its yaw about its offset.
    /// COLOR carries the sheet's seed, core boost, wind bend and gain for the flame shader; UV.y
    /// runs 0 at the base to 1 at the tip.
    /// </summary>
    public static ArrayMesh BuildAnchoredFlameMesh(IReadOnlyList<FlameSheetSpec> sheets)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var colors = new List<Color>();
        var indices = new List<int>();
        foreach (FlameSheetSpec sheet in sheets)
        {
            int rows = Math.Max(sheet.SubdivideY, 1);
            var turn = new Basis(Vector3.Up, sheet.Yaw);
            Vector3 across = turn * Vector3.Right;
            Vector3 facing = turn * Vector3.Back;
            var tag = new Color(sheet.Seed, sheet.CoreBoost, sheet.WindBend, sheet.Gain);
            int first = vertices.Count;
            for (int row = 0; row <= rows; row++)
            {
                float t = row / (float)rows;
                // The sheet narrows to 45% of its width at the tip.
                float half = sheet.Width * 0.5f * (1f - 0.55f * t);
                Vector3 centre = sheet.Offset + new Vector3(0f, sheet.BaseY + sheet.Height * t, 0f);
                vertices.Add(centre - across * half);
                vertices.Add(centre + across * half);
                normals.Add(facing);
                normals.Add(facing);
                uvs.Add(new Vector2(0f, t));
                uvs.Add(new Vector2(1f, t));
                colors.Add(tag);
                colors.Add(tag);
                if (row == 0) continue;
                int a = first + (row - 1) * 2;
                indices.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colors.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// One frame of a flame material: its clock, how damp and wide the fire is, how hard it
    /// burns, the spawn envelope, its opacity and the gust strength.
    /// </summary>
    public static void Configure(ShaderMaterial material, float time, float dampness, float fireDiameter,
        float intensity, float envelope, float alpha, float gustAmplitude)
    {
        if (material == null) return;
        material.SetShaderParameter("time_offset", time);
        material.SetShaderParameter("dampness", dampness);
        material.SetShaderParameter("fire_diameter", fireDiameter);
        material.SetShaderParameter("intensity", intensity);
        material.SetShaderParameter("envelope", envelope);
        material.SetShaderParameter("alpha", alpha);
        material.SetShaderParameter("gust_amplitude", gustAmplitude);
        material.SetShaderParameter(ParamBurnStrength, intensity * envelope);
    }

    /// <summary>
    /// Leans a particle process with the wind (its gravity) and warms its colour toward the halo
    /// as the fire burns up (<paramref name="haloMix"/> 0..1).
    /// </summary>
    public static void TuneProcess(ParticleProcessMaterial process, Vector3 gravity, float haloMix)
    {
        if (process == null) return;
        process.Gravity = gravity;
        process.Color = new Color(1f, 0.85f, 0.7f).Lerp(Colors.White, Mathf.Clamp(haloMix, 0f, 1f));
    }

    /// <summary>
    /// True for a process still in calm air: heading straight up and not pushed faster than a
    /// plume rises on its own (2 m/s).
    /// </summary>
    public static bool LooksLikeNeutralWind(Vector3 direction, float gustSpeed) =>
        direction.Normalized().Dot(Vector3.Up) > 0.999f && gustSpeed <= 2f;

    /// <summary>
    /// How widely a plume spreads in a wind: the harder it blows, the more the smoke is torn
    /// across (up to 40°); steam spreads wider than dry smoke.
    /// </summary>
    public static float SmokeSpreadDegrees(Reading wind, float steaminess) =>
        18f + Mathf.Clamp(wind.Speed * 2.2f, 0f, 22f) + Mathf.Lerp(0f, 14f, Mathf.Clamp(steaminess, 0f, 1f));

    /// <summary>
    /// Re-tunes a fire-smoke material made by <see cref="CreateFireSmokeMaterial"/>: steam is
    /// paler and glows less from the embers beneath.
    /// </summary>
    public static void ConfigureFireSmokeMaterial(ShaderMaterial material, float speed, float throughNoise,
        float translucency, float waviness, float height, float steaminess, Color tint, float emberGlow)
    {
        if (material == null) return;
        material.SetShaderParameter(ParamDensity, speed);
        material.SetShaderParameter("erosion", throughNoise);
        material.SetShaderParameter("translucency", translucency);
        material.SetShaderParameter("billow_scale", waviness);
        material.SetShaderParameter(ParamUnderGlowStrength, height * (1f - Mathf.Clamp(steaminess, 0f, 1f)));
        material.SetShaderParameter("under_glow_color", new Vector3(tint.R, tint.G, tint.B));
        material.SetShaderParameter("under_glow_fade", emberGlow);
    }

    /// <summary>One frame of a coal bed: its clock, size, heat and how damp it lies.</summary>
    public static void ConfigureCoalBed(ShaderMaterial material, float time, float scale, float intensity, float dampness)
    {
        if (material == null) return;
        material.SetShaderParameter("time_offset", time);
        // A damp bed glows at most half as bright.
        material.SetShaderParameter("intensity", 1.3f * Mathf.Clamp(intensity, 0f, 1f) * (1f - 0.5f * Mathf.Clamp(dampness, 0f, 1f)));
        material.SetShaderParameter(ParamBurnStrength, Mathf.Clamp(scale, 0f, 2.4f));
    }

    /// <summary>
    /// Flame shader material. The <paramref name="billboard"/> flag selects the path inside
    /// the shader: `true` for face-on sheets, `false` for upright geometry.
    /// </summary>
    public static ShaderMaterial CreateFlameMaterial(
        float intensity = 0.55f,
        float scrollSpeed = 2.6f,
        float turbulence = 1f,
        float windExposure = 1f,
        float windBend = 0.65f,
        float softDistance = 0.2f,
        float coreBoost = 0f,
        bool billboard = true,
        bool isParticle = true,
        float seedOffset = 0f,
        int renderPriority = 0,
        float fireDiameter = 0.35f,
        float burnStrength = 1f,
        bool packedSheets = false)
    {
        // Each call returns a new material over the one shared shader, so parameters set here
        // belong to that material alone.
        _flameShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/Flame.gdshader");
        var mat = new ShaderMaterial { Shader = _flameShader };
        mat.RenderPriority = renderPriority;
        mat.SetShaderParameter(ParamNoiseTex, SharedNoiseTexture);
        mat.SetShaderParameter("billboard", billboard);
        mat.SetShaderParameter("is_particle", isParticle);
        mat.SetShaderParameter("use_vertex_sheet_data", packedSheets);
        mat.SetShaderParameter("seed_offset", seedOffset);
        mat.SetShaderParameter("intensity", intensity);
        mat.SetShaderParameter("scroll_speed", scrollSpeed);
        mat.SetShaderParameter("turbulence", turbulence);
        mat.SetShaderParameter("wind_exposure", windExposure);
        mat.SetShaderParameter("wind_bend", windBend);
        mat.SetShaderParameter("soft_distance", softDistance);
        mat.SetShaderParameter("core_boost", coreBoost);
        mat.SetShaderParameter("fire_diameter", fireDiameter);
        mat.SetShaderParameter(ParamBurnStrength, burnStrength);
        return mat;
    }

    /// <summary>
    /// Puff rate in Hz for a flame of the given diameter: <c>1.5 / sqrt(diameter)</c>, with the
    /// diameter floored at 2 cm.
    /// </summary>
    public static float PuffHz(float diameter)
    {
        // For example, a 0.35 m fire puffs at about 2.54 Hz and a 1 m fire at 1.5 Hz. The 2 cm
        // floor caps the rate near 10.6 Hz.
        return 1.5f / Mathf.Sqrt(Mathf.Max(diameter, 0.02f));
    }

    /// <summary>Shared puff breakup phase.</summary>
    public static readonly StringName ParamPuffClock = "puff_clock";
    /// <summary>Breakup erosion gain.</summary>
    public static readonly StringName ParamBurnStrength = "burn_strength";
    /// <summary>Transient pressure gain on flame bulge.</summary>
    public static readonly StringName ParamBlastPush = "blast_push";
    /// <summary>Smoke optical density.</summary>
    public static readonly StringName ParamDensity = "density";
    /// <summary>Emissive under-glow strength.</summary>
    public static readonly StringName ParamUnderGlowStrength = "under_glow_strength";

    /// <summary>
    /// Heat-haze material.
    /// </summary>
    public static ShaderMaterial CreateHeatHazeMaterial(
        float strength = 0.025f,
        float riseSpeed = 1.4f,
        float windExposure = 1f)
    {
        _heatHazeShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/HeatHaze.gdshader");
        var mat = new ShaderMaterial { Shader = _heatHazeShader };
        mat.SetShaderParameter(ParamStrength, strength);
        mat.SetShaderParameter("rise_speed", riseSpeed);
        mat.SetShaderParameter("wind_exposure", windExposure);
        return mat;
    }

    /// <summary>Heat-haze strength.</summary>
    public static readonly StringName ParamStrength = "strength";

    /// <summary>Shared noise texture sampler.</summary>
    public static readonly StringName ParamNoiseTex = "noise_tex";

    /// <summary>
    /// Spark shader material; the caller supplies its own mesh via
    /// <c>CPUParticles3D.Mesh</c> / <c>MeshInstance3D.Mesh</c>.
    /// </summary>
    public static ShaderMaterial CreateSparkMaterial(
        float brightness = 3.2f,
        float twinkleSpeed = 16f,
        int renderPriority = 0,
        float streakLength = 0f,
        bool alignVelocity = false)
    {
        _sparkShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/Spark.gdshader");
        var mat = new ShaderMaterial { Shader = _sparkShader };
        mat.RenderPriority = renderPriority;
        mat.SetShaderParameter("brightness", brightness);
        mat.SetShaderParameter("twinkle_speed", twinkleSpeed);
        mat.SetShaderParameter("streak_length", streakLength);
        // The flag is sent as a float 0 or 1, not as a bool.
        mat.SetShaderParameter("align_velocity", alignVelocity ? 1f : 0f);
        return mat;
    }

    /// <summary>
    /// Emissive fireball material. Binding it to particles or trails is the caller's job.
    /// </summary>
    public static ShaderMaterial CreateFireballMaterial(
        float emissionStrength = 4.2f,
        float softDistance = 0.65f,
        int renderPriority = 2)
    {
        _fireballShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/Fireball.gdshader");
        var mat = new ShaderMaterial { Shader = _fireballShader };
        mat.RenderPriority = renderPriority;
        mat.SetShaderParameter("emission_strength", emissionStrength);
        mat.SetShaderParameter("soft_distance", softDistance);
        return mat;
    }

    /// <summary>
    /// Puffy per-puff smoke material. <paramref name="underGlowStrength"/> &gt; 0 lights the puffs
    /// with <paramref name="underGlowColor"/> (default warm orange). Wind lean stays CPU-side.
    /// </summary>
    public static ShaderMaterial CreateFireSmokeMaterial(
        float density = 1f, // optical density, 0..1
        float erosion = 0.72f,
        float softDistance = 0.55f,
        float translucency = 0.45f,
        float billowScale = 2.4f,
        float underGlowStrength = 0f,
        Color? underGlowColor = null,
        float underGlowFade = 0.4f,
        int renderPriority = 2,
        float wispiness = 0.45f)
    {
        _fireSmokeShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/FireSmoke.gdshader");
        var mat = new ShaderMaterial { Shader = _fireSmokeShader };
        mat.RenderPriority = renderPriority;
        mat.SetShaderParameter(ParamDensity, density);
        mat.SetShaderParameter("erosion", erosion);
        mat.SetShaderParameter("soft_distance", softDistance);
        mat.SetShaderParameter("translucency", translucency);
        mat.SetShaderParameter("billow_scale", billowScale);
        mat.SetShaderParameter("wispiness", wispiness);
        mat.SetShaderParameter(ParamUnderGlowStrength, underGlowStrength);
        var ugc = underGlowColor ?? new Color(1f, 0.38f, 0.06f, 1f);
        // Only RGB is sent; the color's alpha is dropped.
        mat.SetShaderParameter("under_glow_color", new Vector3(ugc.R, ugc.G, ugc.B));
        mat.SetShaderParameter("under_glow_fade", underGlowFade);
        return mat;
    }

    // -------------------------------------------------------------------- stove mouth
    // Dedicated shaders for the camp stove, kept separate from `Flame.gdshader`.

    /// <summary>
    /// Stove fire material.
    /// </summary>
    public static ShaderMaterial CreateStoveFireMaterial(
        float timeOffset = 0f,
        float intensity = 1.35f)
    {
        _stoveFireShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/StoveFire.gdshader");
        var mat = new ShaderMaterial { Shader = _stoveFireShader };
        mat.SetShaderParameter("time_offset", timeOffset);
        mat.SetShaderParameter("intensity", intensity);
        return mat;
    }

    /// <summary>
    /// Coal bed material; samples the shared noise texture.
    /// </summary>
    public static ShaderMaterial CreateCoalBedMaterial(
        float timeOffset = 0f,
        float windExposure = 1f,
        float intensity = 1.25f,
        float burnStrength = 1f)
    {
        _coalBedShader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/CoalBed.gdshader");
        var mat = new ShaderMaterial { Shader = _coalBedShader };
        mat.SetShaderParameter(ParamNoiseTex, SharedNoiseTexture);
        mat.SetShaderParameter("time_offset", timeOffset);
        mat.SetShaderParameter("wind_exposure", windExposure);
        mat.SetShaderParameter("intensity", intensity);
        mat.SetShaderParameter(ParamBurnStrength, burnStrength);
        return mat;
    }

    /// <summary>
    /// Bakes the shared 256² RGBA8 noise texture with mipmaps: R and G fBm at period 4,
    /// B ridged at period 8, A fBm at period 16.
    /// </summary>
    private static ImageTexture BuildSharedNoiseTexture()
    {
        const int side = 256;
        var data = new byte[side * side * 4];
        for (int y = 0; y < side; y++)
        {
            // u and v lie in [0, 1), so the last pixel stops one step short of the wrap point and
            // the edges meet seamlessly.
            float v = y / (float)side;
            for (int x = 0; x < side; x++)
            {
                float u = x / (float)side;
                float r = PeriodicFbm(u, v, 4, 101);
                float g = PeriodicFbm(u, v, 4, 733);
                float b = PeriodicRidged(u, v, 8, 1597);
                float a = PeriodicFbm(u, v, 16, 3571);
                // The layout is row-major, four bytes per pixel, in R, G, B, A order, matching
                // Rgba8.
                int i = (y * side + x) * 4;
                data[i] = ToByte(r);
                data[i + 1] = ToByte(g);
                data[i + 2] = ToByte(b);
                data[i + 3] = ToByte(a);
            }
        }

        // The image is created without mipmaps; they are generated on the next line from the
        // finished data.
        var img = Image.CreateFromData(side, side, false, Image.Format.Rgba8, data);
        img.GenerateMipmaps();
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Maps a [0, 1] value to a byte, rounding and clamping.
    /// </summary>
    private static byte ToByte(float value)
    {
        // Clamping before the cast keeps out-of-range values from wrapping around the byte.
        return (byte)Mathf.Clamp(MathF.Round(value * 255f), 0f, 255f);
    }

    /// <summary>
    /// Fractional brownian motion seamlessly tiled on the unit square. Lacunarity 2 and
    /// an integer base period reuse the same integer lattice exactly at every octave,
    /// so the result tiles.
    /// </summary>
    private static float PeriodicFbm(float u, float v, int basePeriod, uint seed)
    {
        const int octaves = 4;
        float sum = 0.0f;
        float amplitude = 0.52f;
        int period = basePeriod;
        for (int octave = 0; octave < octaves; octave++)
        {
            // Each octave offsets the seed so its lattice values are uncorrelated with the other
            // octaves.
            sum += amplitude * PeriodicValueNoise(u, v, period, seed + (uint)(octave * 977));
            // Periods double each octave: base 4 gives 4, 8, 16, 32, and base 16 gives up to 128.
            // Every lattice stays an integer divisor of the 256-pixel side.
            period <<= 1;
            amplitude *= 0.48f;
        }

        // The four octave amplitudes sum to about 0.947. The remap stretches 0.22..0.76 to 0..1
        // and clips the rarely reached tails.
        return Mathf.Clamp((sum - 0.22f) / 0.54f, 0f, 1f);
    }

    /// <summary>
    /// Ridged (turbulence-style) fBm on smooth value noise — `1 − |2n − 1|` folds mass
    /// into interior boundary contours, so the field reads turbulent pockets rather than
    /// value noise's blobby hills.
    /// </summary>
    private static float PeriodicRidged(float u, float v, int basePeriod, uint seed)
    {
        const int octaves = 4;
        float sum = 0.0f;
        float amplitude = 0.55f;
        int period = basePeriod;
        for (int octave = 0; octave < octaves; octave++)
        {
            float n = PeriodicValueNoise(u, v, period, seed + (uint)(octave * 1237));
            // The ridge peaks at 1 where n = 0.5. Squaring it on the next line narrows the ridges.
            float ridge = 1f - MathF.Abs(n * 2f - 1f);
            sum += amplitude * ridge * ridge;
            period <<= 1;
            amplitude *= 0.46f;
        }

        // Ridged amplitudes sum to about 0.973. The remap stretches 0.14..0.86 to 0..1 and clips
        // the tails.
        return Mathf.Clamp((sum - 0.14f) / 0.72f, 0f, 1f);
    }

    /// <summary>
    /// Smooth (quintic-faded) value noise on a periodic grid, so billow edges read soft,
    /// not blocky.
    /// </summary>
    private static float PeriodicValueNoise(float u, float v, int period, uint seed)
    {
        float fx = u * period;
        float fy = v * period;
        int ix = (int)MathF.Floor(fx);
        int iy = (int)MathF.Floor(fy);
        float tx = fx - ix;
        float ty = fy - iy;
        // Quintic fade 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at 0 and 1, so cell
        // borders show no creases. For example, t = 0.5 gives 0.5.
        float wx = tx * tx * tx * (tx * (tx * 6f - 15f) + 10f);
        float wy = ty * ty * ty * (ty * (ty * 6f - 15f) + 10f);
        // Wrapping with `& mask` only works when period is a power of two. Base periods 4, 8 and
        // 16 are, and the doubling per octave keeps them so. For u in [0, 1), ix runs 0..period−1,
        // so x1 = period wraps to 0; that wrap is what makes the texture tile.
        int mask = period - 1;
        int x0 = ix & mask;
        int y0 = iy & mask;
        int x1 = (ix + 1) & mask;
        int y1 = (iy + 1) & mask;
        float v00 = TileHash(x0, y0, seed);
        float v10 = TileHash(x1, y0, seed);
        float v01 = TileHash(x0, y1, seed);
        float v11 = TileHash(x1, y1, seed);
        float ax = Mathf.Lerp(v00, v10, wx);
        float bx = Mathf.Lerp(v01, v11, wx);
        return Mathf.Lerp(ax, bx, wy);
    }

    /// <summary>
    /// Integer hash for the wrapped lattice, mapped to [0, 1).
    /// </summary>
    private static float TileHash(int x, int y, uint seed)
    {
        // Multiplicative hashing over a 2D integer key; all mod-2^32 arithmetic.
        int h = (x * 668265261) ^ (y * 374761393) + (int)seed;
        int h1 = (h ^ (int)((uint)h >> 16)) * (int)2146121005u;
        // 2221713035 is above int.MaxValue, so its conversion needs unchecked; 2146121005 fits in
        // an int.
        int h2 = (h1 ^ (int)((uint)h1 >> 15)) * unchecked((int)2221713035u);
        uint mixed = (uint)(h2 ^ (int)((uint)h2 >> 16));
        // The top 24 bits times 2^-24 fit a float mantissa exactly, so the result lies in [0, 1).
        // The largest value is (2^24 − 1) / 2^24.
        return (mixed >> 8) * (1f / 16777216f);
    }

    /// <summary>
    /// Result of <see cref="EvaluateLod"/>: particle count ratio and which optional layers
    /// stay on.
    /// </summary>
    public readonly record struct FireLod(
        float ParticleRatio,
        bool EnableWisps,
        bool EnableSparks,
        bool EnableSmoke,
        bool EnableHeatHaze,
        bool EnableShadows);
}
