using Godot;
using Godot.Collections;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Wind the craft off a surface: a low billow that clings to the ground and clears
/// with altitude, the size a hover throws, in the colour of what it's over.
/// </summary>
public sealed partial class GroundDust : CpuParticles3D
{
	/// <summary>
	/// Shared by every GroundDust. Create builds them on first use.
	/// </summary>
	private static Shader   _shader;
	private static NoiseTexture2D _noise;

	private ShaderMaterial _material;
	private float _density;
	private Color _tint = new(0.6f, 0.55f, 0.45f, 1f);

	/// <summary>
	/// Drops the cached shader and noise texture. A procedural noise is a GPU
	/// resource; if it outlives the RenderingServer (an ordered shutdown) the
	/// next RID free complains.
	/// </summary>
	public static void Clear()
	{
		// Systems already built keep their own references. Only later Create calls build new ones.
		_shader = null;
		_noise = null;
	}

	/// <summary>
	/// The ground under the ship, read once: the colour and thickness of the dust it
	/// throws up. Below height zero it reads as a pale tint.
	/// </summary>
	public static (Color Tint, float Dust) SurfaceAt(Vector3 at)
	{
		var wr = WorldRuntime.Current;
		// Without a world this is the same sandy tint the emitter starts with.
		if (wr == null) return (new Color(0.6f, 0.55f, 0.45f), 0.6f);

		if (wr.HeightAt((float)at.X, (float)at.Z) < 0f) return (new Color(0.88f, 0.92f, 0.95f), 0.8f);

		var s = GroundSurface.At(at);
		return (s.DustTint, s.Dustiness);
	}

	/// <summary>
	/// Builds the system with its own material: the shader with a shared noise texture,
	/// an alpha ramp that fades in and out, a growing scale curve and a slow random spin.
	/// </summary>
	public static GroundDust Create(string name, int amount, float lifetime, float size)
	{
		_shader ??= GD.Load<Shader>("res://Assets/Shaders/Fx/Dust.gdshader");
		// Seamless, so the shader can tile it without visible edges.
		_noise ??= new NoiseTexture2D
		{
			Width = 256, Height = 256, Seamless = true, GenerateMipmaps = true,
			Noise = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
				Frequency = 0.014f, FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
				FractalOctaves = 4, FractalGain = 0.55f },
		};

		var material = new ShaderMaterial { Shader = _shader };
		material.SetShaderParameter(Interned.Name("noise_tex"), _noise);
		// Starts at zero density, so nothing shows until Feed eases it up.
		material.SetShaderParameter(Interned.Name("density"), 0f);
		material.RenderPriority = 2;

		var ramp = new Gradient();
		// Alpha over a particle's life rises to 0.55 by 12%, falls to 0.35 by 45%, and reaches
		// zero at the end. The end points are recoloured by index, and the added points sit
		// between them.
		ramp.SetColor(0, new Color(1, 1, 1, 0f));
		ramp.AddPoint(0.12f, new Color(1, 1, 1, 0.55f));
		ramp.AddPoint(0.45f, new Color(1, 1, 1, 0.35f));
		ramp.SetColor(ramp.GetPointCount() - 1, new Color(1, 1, 1, 0f));

		var scale = new Curve();
		// Grows fastest early, from 0.35 to 0.75 in the first 30% of life, then on to 1.
		scale.AddPoint(new Vector2(0f, 0.35f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
		scale.AddPoint(new Vector2(0.3f, 0.75f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
		scale.AddPoint(new Vector2(1f, 1f), 0f, 0f, Curve.TangentMode.Free, Curve.TangentMode.Free);

		// World coordinates, so puffs stay where they were thrown as the craft moves on. Emitting
		// stays off until Feed.
		var d = new GroundDust
		{
			Name = name,
			Amount = amount,
			Lifetime = lifetime,
			LifetimeRandomness = 0.35f,
			Emitting = false,
			LocalCoords = false,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			// Sort back-to-front by view depth, so a widening puff fades
			// as the ones in front of it get covered rather than snapping out.
			DrawOrder = DrawOrderEnum.ViewDepth,
			ColorRamp  = ramp,
			ScaleAmountCurve = scale,
			ScaleAmountMin = 0.70f,
			ScaleAmountMax = 1.30f,
			AngleMin = -180f, AngleMax = 180f,
			AngularVelocityMin = -25f, AngularVelocityMax = 25f,
			AnimOffsetMin = 0f, AnimOffsetMax = 1f,
		};

		var quad = new QuadMesh { Size = new Vector2(size, size) };
		quad.Material = material;
		d.Mesh = quad;
		d._material = material;
		return d;
	}

	/// <summary>
	/// Drives the emitter from the ground under the ship: on while a strength clears the
	/// floor, the tint and dust eased toward it over ~half a second, and the ground
	/// height uniform fed the emitter's own position.
	/// </summary>
	public void Feed(float strength, Color tint, float dustiness, float dt)
	{
		var s = Mathf.Clamp(strength * dustiness, 0f, 1f);
		// A hidden system never emits.
		Emitting = s > 0.04f && IsVisibleInTree();

		// Linear at 2 per second, so going from 0 to full takes half a second.
		_density = Mathf.MoveToward(_density, s, dt * 2f);
		// Each frame closes dt·2 of the gap, about 1/30 at 60 fps, so the tint approaches the
		// target exponentially.
		_tint = _tint.Lerp(tint, Mathf.Min(1f, dt * 2f));

		_material.SetShaderParameter(Interned.Name("density"), _density);

		// Ground height under the emitter, so the shader can clear the dust as
		// it goes up. Read every frame because the craft is moving.
		var p = GlobalPosition;
		// Without a world, the ground is taken as 0.12 m under the emitter.
		float gy = WorldRuntime.Current != null
			? WorldRuntime.Current.HeightAt((float)p.X, (float)p.Z)
			: (float)(p.Y - 0.12f);
		_material.SetShaderParameter(Interned.Name("ground_y"), gy);

		// The tint is eased in sRGB and converted only when applied.
		Color = _tint.SrgbToLinear();
	}
}
