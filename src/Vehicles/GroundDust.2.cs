using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Dust for a ship hovering close to the ground: a cloud of camera-facing puffs on the dust shader, fed
/// the ground height under it. Particles because they drift, trail behind the craft, and fade out.
/// </summary>
/// <remarks>
/// The particles' own colour tints them, so the tint has to arrive in linear space through
/// <c>SrgbToLinear()</c>. It takes the colour of the ground under the craft, and a white spray over the sea.
/// </remarks>
public sealed partial class GroundDust : CpuParticles3D
{
    private static Shader? _shader;
    /// <summary>
    /// The noise texture and dust shader are shared by every emitter.
    /// </summary>
    private static NoiseTexture2D? _noise;
    private ShaderMaterial _material = null!;
    private Color _tint = new(0.6f, 0.55f, 0.45f, 1f);
    private float _density;

    public static GroundDust Create(string name, int amount, float lifetime, float size)
    {
        _shader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/Dust.gdshader");
        _noise ??= new NoiseTexture2D
        {
            Width = 256, Height = 256, Seamless = true, GenerateMipmaps = true,
            Noise = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.014f,
                                        FractalType = FastNoiseLite.FractalTypeEnum.Fbm, FractalOctaves = 4,
                                        FractalGain = 0.55f },
        };

        var mat = new ShaderMaterial { Shader = _shader };
        mat.SetShaderParameter("noise_tex", _noise);
        mat.SetShaderParameter("density", 0f);
        // Drawn after other transparent materials of lower priority, so the dust sits over them.
        mat.RenderPriority = 2;

        // A little lighter where it just lifted off than it reads once it has drifted off the cushion.
        var fade = new Gradient();
        fade.SetColor(0, new Color(1f, 1f, 1f, 0f));
        fade.AddPoint(0.12f, new Color(1f, 1f, 1f, 0.55f));
        fade.AddPoint(0.45f, new Color(1f, 1f, 1f, 0.35f));
        // The ramp starts and ends at zero alpha, so puffs fade in and out instead of popping.
        fade.SetColor(fade.GetPointCount() - 1, new Color(1f, 1f, 1f, 0f));

        var growth = new Curve();
        growth.AddPoint(new Vector2(0f, 0.35f));
        growth.AddPoint(new Vector2(0.3f, 0.75f));
        growth.AddPoint(new Vector2(1f, 1f));

        return new GroundDust
        {
            Name = name, Amount = amount, Lifetime = lifetime, LifetimeRandomness = 0.35f,
            Emitting = false, LocalCoords = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            DrawOrder = DrawOrderEnum.ViewDepth, ColorRamp = fade, ScaleAmountCurve = growth,
            ScaleAmountMin = 0.7f, ScaleAmountMax = 1.3f,
            AngleMin = -180f, AngleMax = 180f, AngularVelocityMin = -25f, AngularVelocityMax = 25f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = mat },
            _material = mat,
        };
    }

    /// <summary>Feed the emitter what drives it: how strongly the craft stirs the ground, the colour the
    /// surface gives, and how dusty it is. Called even when not emitting, to ease it down.</summary>
    public void Feed(float strength, Color tint, float dustiness, float dt)
    {
        float target = Mathf.Clamp(strength * dustiness, 0f, 1f);
        // An emitter that is hidden in the tree stops spawning, but its density keeps easing.
        Emitting = target > 0.04f && IsVisibleInTree();

        // Density moves at most 2 per second, so a full fade takes half a second.
        _density = Mathf.MoveToward(_density, target, dt * 2f);
        _tint = _tint.Lerp(tint, Mathf.Min(1f, dt * 2f));

        _material.SetShaderParameter("density", _density);
        var at = GlobalPosition;
        // Without a world the ground is assumed just below the emitter.
        float ground = WorldRuntime.Current is { } world ? world.HeightAt(at.X, at.Z) : at.Y - 0.12f;
        _material.SetShaderParameter("ground_y", ground);

        // Per-instance particle colour is not shader-converted, so it has to arrive in linear space.
        Color = _tint.SrgbToLinear();
    }

    /// <summary>How the ground under <paramref name="at"/> behaves: the tint it kicks up and how readily it
    /// does.</summary>
    public static (Color tint, float dustiness) SurfaceAt(Vector3 at)
    {
        if (WorldRuntime.Current is not { } world)
            return (new Color(0.6f, 0.55f, 0.45f, 1f), 0.6f);

        // No ground here at all is the sea: it lifts a white spray clouded enough to look like dust.
        if (world.HeightAt(at.X, at.Z) < 0f)
            return (new Color(0.88f, 0.92f, 0.95f, 1f), 0.8f);

        var surface = GroundSurface.At(at, false);
        return (surface.DustTint, surface.Dustiness);
    }
}
