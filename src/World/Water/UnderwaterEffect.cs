/*
 * Each frame this finds the water covering the camera's eye. It checks the ocean first, and
 * otherwise picks the highest-surfaced water volume that a physics query returns. If the eye is
 * below that surface, or no more than half a metre above it, a screen-filling quad is shown and
 * its shader gets surface, clarity, seabed, moon and wave uniforms. The seabed tint is eased over
 * frames rather than set outright. Two static flags report whether the effect is showing and
 * whether the camera is truly under. The audio muffle is refreshed from those flags every frame,
 * even while the effect is off.
 */
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The underwater camera: one screen-filling quad kept at the camera's eye, showing the
/// surface from below, tinting by depth, lighting from above and distorted by the waves.
/// </summary>
public partial class UnderwaterEffect : Node3D
{
    /// <summary>
    /// The effect stays on up to this far above the surface. With the surface at 10 and the eye at
    /// 10.3, depth is -0.3, so the quad shows but the camera does not count as submerged. At 10.6,
    /// depth is -0.6, which is below -0.5, so the effect turns off.
    /// </summary>
    private const float LensBand = 0.5f;

    /// <summary>
    /// True only when the eye is at or below the surface (depth &gt;= 0). SetActive(false) and
    /// _ExitTree reset it to false.
    /// </summary>
    public static bool IsCameraSubmerged { get; private set; }
    /// <summary>
    /// True whenever the quad is shown, including inside the lens band where IsCameraSubmerged
    /// stays false.
    /// </summary>
    public static bool IsEffectActive    { get; private set; }

    // Uniform-name StringNames, interned once: SetShaderParameter marshals its name and this runs
    // every frame.
    private static readonly StringName ParamTime               = "time";
    private static readonly StringName ParamCameraDepth        = "camera_depth";
    private static readonly StringName ParamSurfaceY           = "surface_y";
    private static readonly StringName ParamSurfaceNormal      = "surface_normal";
    private static readonly StringName ParamSurfaceOrigin      = "surface_origin";
    private static readonly StringName ParamSurfaceLight       = "surface_light";
    private static readonly StringName ParamRoofWaves          = "roof_waves";
    private static readonly StringName ParamAbsorption         = "absorption";
    private static readonly StringName ParamWaterColor         = "water_color";
    private static readonly StringName ParamMurkiness          = "murkiness";
    private static readonly StringName ParamBedGlow            = "bed_glow";
    private static readonly StringName ParamBedShare           = "bed_share";
    private static readonly StringName ParamOceanReady         = "ocean_ready";
    private static readonly StringName ParamDisplacement       = "ocean_displacement";
    private static readonly StringName ParamCascadeLengths     = "cascade_lengths";
    private static readonly StringName ParamGodRays            = "godray_strength";
    private static readonly StringName ParamCausticsStrength   = "caustics_strength";
    private static readonly StringName ParamCausticsDistance   = "caustics_distance";
    private static readonly StringName ParamMoonDir            = "moon_dir";
    private static readonly StringName ParamMoonLight          = "moon_light";
    private static readonly StringName ParamWaterWarmth        = "water_warmth";
    private MeshInstance3D _quad = null!;
    private ShaderMaterial _material = null!;
    /// <summary>
    /// Seconds accumulated since the node began processing, passed to the shader as its time.
    /// </summary>
    private float _time;

    // The bed under the eye, easing between surfaces: at a shoreline the spot beneath the camera
    // crosses from rock to silt, and that change is eased rather than jumped.
    private Godot.Color _bedGlow;
    private float _bedShare;
    /// <summary>
    /// False until ApplyBed first runs, so the first frame jumps straight to the target bed instead
    /// of fading in from black.
    /// </summary>
    private bool _bedPrimed;

    public override void _Ready()
    {
        _material = new ShaderMaterial { Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Water/UnderwaterPostProcess.gdshader") };

        MeshInstance3D quad = new()
        {
            Name                    = "UnderwaterQuad",
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            Mesh                    = new QuadMesh { Size = new Vector2(2.0f, 2.0f) },
            MaterialOverride        = _material,
            CastShadow              = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible                 = false,
            // Huge custom AABB so Godot can't frustum-cull it away.
            CustomAabb              = new Aabb(new Vector3(-1_000_000, -1_000_000, -1_000_000),
                                               new Vector3( 2_000_000,  2_000_000,  2_000_000)),
        };
        _material.RenderPriority = 100;
        AddChild(quad);
        _quad = quad;
    }

    public override void _ExitTree()
    {
        // Stop the muffle on the way out so it can't be left engaged.
        IsCameraSubmerged = false;
        IsEffectActive    = false;
        AudioBuses.SetUnderwaterMuffled(false);
        // _Process will not run again, so one nominal frame step is applied here to carry the
        // unmuffled state through.
        AudioBuses.Update(0.016f);
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;

        Camera3D? camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            // The muffle is still updated with no camera, because the local player's body can be
            // submerged on its own.
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }

        Vector3 eye = camera.GlobalPosition;
        WaterVolume? water = null;

        // The ocean first; the other volumes only where it has no water.
        WaterSystem oceanOnly = WaterSystem.Instance;
        // Checking the ocean first means a river or pond volume inside the sea's column is never
        // chosen over it.
        if (oceanOnly != null && oceanOnly.HasWaterAt(eye))
        {
            water = oceanOnly;
        }
        else
        {
            water = FindWaterVolumeAt(eye);
        }

        // A hull over the eye is a roof too: the diving bell's empty air must read as dry even
        // though the sea's volume still covers that column.
        if (water == null || (water is WaterSystem && WaterHullMask.InsideAny(eye)))
        {
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }

        float surfaceY;
        Vector3 normal;
        if (water is WaterSystem oceanWater)
        {
            // The ocean reports its wave-displaced height and normal at the eye. Other volumes
            // have a flat surface, so their normal is taken as straight up.
            oceanWater.SampleWater(eye, out surfaceY, out normal, out _);
        }
        else
        {
            surfaceY = water.SurfaceAt(eye);
            normal   = Vector3.Up;
        }

        // For example, a surface at 5 and an eye at 3 give a depth of 2.
        float depth = (float)(surfaceY - eye.Y); // positive = submerged
        if (depth < -LensBand)                   // clearly above the surface
        {
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }

        SetActive(true);
        // Set after SetActive(true), because SetActive only clears this flag and never sets it.
        IsCameraSubmerged = depth >= 0.0f;
        UpdateAudioMuffling((float)delta);

        // The quad follows the eye every frame, so it always sits in front of the camera.
        _quad.GlobalPosition = eye;

        // --- shared uniforms ---
        _material.SetShaderParameter(ParamTime, _time);
        // Inside the lens band the negative depth is clamped to 0, so the shader and clarity see
        // the eye as being at the surface.
        _material.SetShaderParameter(ParamCameraDepth, Mathf.Max(depth, 0.0f));
        _material.SetShaderParameter(ParamSurfaceY, surfaceY);
        _material.SetShaderParameter(ParamSurfaceNormal, normal);
        _material.SetShaderParameter(ParamSurfaceOrigin, new Vector2(eye.X, eye.Z));
        _material.SetShaderParameter(ParamSurfaceLight, SurfaceLight());

        ApplyClarity(water, Mathf.Max(depth, 0.0f), eye, surfaceY, (float)delta);

        ApplyNightSky();

        // --- wave detail: the ocean's displacement maps, when there are any.
        Texture2DArrayRD? maps = water is WaterSystem ? WaterSystem.Instance?.DisplacementTexture : null;
        _material.SetShaderParameter(ParamOceanReady, maps != null ? 1.0f : 0.0f);
        if (maps != null)
        {
            _material.SetShaderParameter(ParamDisplacement, maps);
            _material.SetShaderParameter(ParamCascadeLengths,
                new Vector3(OceanSpectrum.Lengths[0], OceanSpectrum.Lengths[1], OceanSpectrum.Lengths[2]));
        }

        // The roof's waves roughen with the wind.
        float wind = WeatherManager.Instance?.WindEffectiveSpeed ?? 4.0f;
        // With the default wind of 4, this gives 0.12 + 0.14 = 0.26. It reaches the 0.70 cap at a
        // wind of about 16.6.
        _material.SetShaderParameter(ParamRoofWaves, Mathf.Clamp(0.12f + wind * 0.035f, 0.12f, 0.70f));
    }

    /// <summary>
    /// The water kind comes from the volume's type: the ocean is sea, RiverVolume is river, and
    /// anything else is pond. Without a WeatherManager, wind falls back to 4 and rain to 0.
    /// </summary>
    private void ApplyClarity(WaterVolume water, float depth, Vector3 eye, float surfaceY, float delta)
    {
        WeatherManager weather = WeatherManager.Instance;
        float wind = weather?.WindEffectiveSpeed ?? 4.0f;
        float rain = weather?.AtPlayer.RainMmH ?? 0.0f;
        WaterKind kind = water is WaterSystem ? WaterKind.Sea
                       : water is RiverVolume ? WaterKind.River : WaterKind.Pond;
        WaterClarityValues c = WaterClarity.For(kind, wind, rain, depth);

        _material.SetShaderParameter(ParamAbsorption, c.Absorption);
        // The murk colour's alpha is dropped; the shader only gets RGB.
        _material.SetShaderParameter(ParamWaterColor, new Vector3(c.Murk.R, c.Murk.G, c.Murk.B));
        _material.SetShaderParameter(ParamMurkiness, c.Murkiness);
        _material.SetShaderParameter(ParamGodRays, c.GodRays);
        _material.SetShaderParameter(ParamCausticsStrength, c.CausticsStrength);
        _material.SetShaderParameter(ParamCausticsDistance, c.CausticsDistance);

        // Warmth applies only at sea. Rivers and ponds pass 0, and the same value feeds the seabed
        // colour.
        float warmth = kind == WaterKind.Sea ? WaterSystem.Instance?.WaterWarmth ?? 0.0f : 0.0f;
        _material.SetShaderParameter(ParamWaterWarmth, warmth);

        ApplyBed(kind, c, warmth, eye, surfaceY, delta);
    }

    /// <summary>
    /// With no WorldRuntime, the target is black with a share of 0, so the bed fades out. At sea
    /// the bed colour comes from rockiness, which depends on the world seed and slope. Elsewhere it
    /// is a silt version of the biome's ground colour. BedGlow gets the water column height above
    /// the bed and the eye's height above the bed.
    /// </summary>
    private void ApplyBed(WaterKind kind, WaterClarityValues clarity, float warmth,
                          Vector3 eye, float surfaceY, float delta)
    {
        Godot.Color targetGlow = Godot.Colors.Black;
        float targetShare = 0.0f;

        WorldRuntime world = WorldRuntime.Current;
        if (world is not null)
        {
            float x = (float)eye.X, z = (float)eye.Z;
            float bedY = world.Surface.Height(x, z);
            Godot.Color seabed = kind == WaterKind.Sea
                ? WaterClarity.SeabedColour(SeabedFlora.RockinessAt(world.Field.Seed.Value, x, z, world.Surface.SlopeDegrees(x, z)), warmth)
                : WaterClarity.SiltColour(BiomeColour(world.BiomeAt(x, z)));
            (targetGlow, targetShare) = WaterClarity.BedGlow(clarity, warmth, seabed,
                                                             surfaceY - bedY, (float)eye.Y - bedY);
        }

        // Eased toward the target, not set to it: the bed under the camera changes as it swims.
        float ease = _bedPrimed ? 1.0f - Mathf.Exp(-delta / 0.5f) : 1.0f;
        _bedPrimed = true;
        _bedGlow   = _bedGlow.Lerp(targetGlow, ease);
        _bedShare  = Mathf.Lerp(_bedShare, targetShare, ease);

        _material.SetShaderParameter(ParamBedGlow, new Vector3(_bedGlow.R, _bedGlow.G, _bedGlow.B));
        _material.SetShaderParameter(ParamBedShare, _bedShare);
    }

    /// <summary>The seabed's colour where it is silt: the biome's ground colour, flat.</summary>
    private static Godot.Color BiomeColour(Gen.BiomeTable.Biome biome)
    {
        var (r, g, b) = Gen.BiomeTable.Colour(biome);
        return new Godot.Color(r, g, b);
    }

    private void ApplyNightSky()
    {
        CelestialController celestials = CelestialController.Instance;
        // With no CelestialController, the moon points straight down with zero illumination.
        Vector3 moonDir = celestials?.MoonDirection ?? Vector3.Down;
        _material.SetShaderParameter(ParamMoonDir, moonDir);
        _material.SetShaderParameter(ParamMoonLight,
            NightSky.MoonLight(celestials?.MoonIllumination ?? 0.0f, (float)moonDir.Y));
    }

    /// <summary>
    /// Among the colliders that Rays.At returns at the eye, this keeps only WaterVolumes whose
    /// surface is at or above the eye, and chooses the highest one. It returns null if the node has
    /// no World3D or no volume qualifies.
    /// </summary>
    private WaterVolume? FindWaterVolumeAt(Vector3 pos)
    {
        World3D world = GetWorld3D();
        if (world == null)
            return null;

        PhysicsDirectSpaceState3D space = world.DirectSpaceState;
        WaterVolume? best = null;

        foreach (Dictionary dict in Rays.At(space, pos, 16u, true, 4))
        {
            GodotObject collider = dict[Interned.Key("collider")].As<GodotObject>();
            if (collider is not WaterVolume wv)
                continue;
            float surfaceY = wv.SurfaceAt(pos);
            // For example, with the eye at 3, volumes with surfaces at 4 and 6 give 6, and a
            // volume with its surface at 2 is skipped. The best volume's SurfaceAt is queried
            // again on every comparison.
            if (surfaceY >= pos.Y && (best == null || surfaceY > best.SurfaceAt(pos)))
                best = wv;
        }

        return best;
    }

    private void UpdateAudioMuffling(float dt)
    {
        bool voxelDive   = IsCameraSubmerged;
        // The body's own submerged state can engage the muffle even when the camera itself is dry.
        bool physicsDive = GameSession.Current?.LocalClient?.Body?.IsSubmerged ?? false;
        AudioBuses.SetUnderwaterMuffled(voxelDive || physicsDive);
        AudioBuses.Update(dt);
    }

    /// <summary>1 by day, 0.3 at night: a light the shader grades the scene toward.</summary>
    private static float SurfaceLight()
    {
        TimeManager time = TimeManager.Instance;
        if (time == null)
            return 1.0f;
        // Hours 6 through 18 inclusive count as day; anything earlier or later counts as night.
        return time.Hour < 6 || time.Hour > 18 ? 0.3f : 1.0f;
    }

    private void SetActive(bool active)
    {
        IsEffectActive = active;
        // Turning the effect off also clears the submerged flag. Turning it on leaves that flag
        // for the caller to set.
        if (!active)
            IsCameraSubmerged = false;
        // _quad is null until _Ready has run, so this guard keeps SetActive usable before then.
        if (_quad != null)
            _quad.Visible = active;
    }
}
