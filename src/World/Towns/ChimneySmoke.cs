using System;
using Godot;
using Zalteno;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// Chimney plume for a stove-heated town house: shown while the stove is lit and neither the chimney cap nor the stove is down, hidden otherwise.
/// Uses <b>FireWind.CreateFireSmokeMaterial</b> with a shared quad mesh, ColorRamp and ScaleCurve. Wind steers the plume through the particle gravity.
/// </summary>
public sealed partial class ChimneySmoke : Node3D
{
	public int BuildingId { get; init; }

	/// <summary>Damage key of the chimney cap; <c>0</c> = not tracked.</summary>
	public long CapKey { get; init; }

	/// <summary>Damage key of the stove; the plume hides while it is down. <c>0</c> = not tracked.</summary>
	public long StoveKey { get; init; }

	/// <summary>
	/// The same upward value is passed to the smoke material.
	/// </summary>
	private const float BuoyancyY = 0.55f;

	private const float WindAccelPerMs = 0.35f;
	private const float MaxWindAccel = 9f;
	private const float VisibleRange = 420f;

	private static ShaderMaterial _smokeMat;
	private static QuadMesh _smokeMesh;
	private static CurveTexture _scaleCurve;
	private static GradientTexture1D _colorRamp;

	private GpuParticles3D _particles;
	private ParticleProcessMaterial _process;
	private bool _lit;

	public override void _Ready()
	{
		EnsureSharedResources();
		_process = new ParticleProcessMaterial {
			EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
			EmissionSphereRadius = 0.14f,
			Direction = Vector3.Up,
			Spread = 12f,
			Gravity = CurrentGravity(),
			InitialVelocityMin = 1f,
			InitialVelocityMax = 1.5f,
			DampingMin = 0.38f,
			DampingMax = 0.52f,
			TurbulenceEnabled = true,
			TurbulenceNoiseStrength = 0.45f,
			TurbulenceNoiseScale = 1.1f,
			TurbulenceNoiseSpeed = new Vector3(0.25f, 0.35f, 0.25f),
			AngleMin = 0f,
			AngleMax = 360f,
			AngularVelocityMin = -18f,
			AngularVelocityMax = 18f,
			AnimOffsetMin = 0f,
			AnimOffsetMax = 1f,
			ScaleMin = 0.9f,
			ScaleMax = 1.45f,
			ScaleCurve = _scaleCurve,
			ColorRamp = _colorRamp,
		};

		// Starts without emitting until Refresh decides. The culling box reaches 36 units to each
		// side and 18 above, so wind-bent smoke stays visible.
		_particles = new GpuParticles3D {
			Name = "SmokePlume",
			Amount = 26,
			Lifetime = 5.5,
			Preprocess = 0,
			LocalCoords = false,
			Emitting = false,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			ProcessMaterial = _process,
			DrawPass1 = _smokeMesh,
			VisibilityAabb = new Aabb(new Vector3(-36f, -2f, -36f), new Vector3(72f, 20f, 72f)),
			VisibilityRangeEnd = VisibleRange,
			VisibilityRangeEndMargin = 40f,
			VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
		};
		AddChild(_particles);
		// Runs after AddChild so ApplyLit can set Emitting; a Refresh before _Ready only records
		// the lit state.
		Refresh();
	}

	public override void _Process(double delta)
	{
		// Processing switches itself off once unlit; ApplyLit turns it back on when the plume
		// lights.
		if (!_lit || _process == null)
		{
			SetProcess(false);
			return;
		}
		_process.Gravity = CurrentGravity();
	}

	/// <summary>Re-read the stove state and the cap/stove damage to show or hide this plume.</summary>
	public void Refresh()
	{
		var stove = StoveField.Current;
		// Without a stove field the plume stays unlit.
		bool stoveLit = stove?.IsLit(BuildingId) ?? false;
		// A missing damage field counts as not down, so only the stove state decides.
		bool capDown = CapKey != 0L && TownDamageField.Current?.IsDown(CapKey) == true;
		bool stoveDown = StoveKey != 0L && TownDamageField.Current?.IsDown(StoveKey) == true;
		ApplyLit(stoveLit && !capDown && !stoveDown);
	}

	private void ApplyLit(bool lit)
	{
		_lit = lit;
		if (_particles != null)
		{
			// Rebake gravity on the off→on edge so the first puffs follow the current wind.
			if (lit && !_particles.Emitting && _process != null)
				_process.Gravity = CurrentGravity();
			_particles.Emitting = lit;
		}
		SetProcess(lit);
	}

	internal static Vector3 WindGravity(float windSpeed, float windAngleRadians)
	{
		// Horizontal pull is 0.35 per m/s of wind, capped at 9. For example, 10 m/s gives 3.5,
		// anything above about 25.7 m/s gives 9, and a negative speed gives 0.
		float strength = Mathf.Clamp(windSpeed * WindAccelPerMs, 0f, MaxWindAccel);
		return new Vector3(
			MathF.Cos(windAngleRadians) * strength,
			BuoyancyY,
			MathF.Sin(windAngleRadians) * strength);
	}

	private static Vector3 CurrentGravity()
	{
		var wm = WeatherManager.Instance;
		if (wm == null)
			return new Vector3(0f, BuoyancyY, 0f);
		return WindGravity(wm.WindEffectiveSpeed, Mathf.DegToRad(wm.WindAngleDegrees));
	}

	private static void EnsureSharedResources()
	{
		// Resources are static and shared by every plume. Only the material is checked, since this
		// method assigns all four together.
		if (_smokeMat != null)
			return;

		_smokeMat = FireWind.CreateFireSmokeMaterial(
			0.92f, 0.76f, 0.50f, BuoyancyY,
			2.2f, 0f, null, 0.40f, 2, 0.72f);

		_smokeMesh = new QuadMesh { Size = new Vector2(0.88f, 0.88f) };
		((PrimitiveMesh)_smokeMesh).Material = _smokeMat;

		var scaleCurve = new Curve();
		scaleCurve.AddPoint(new Vector2(0.0f, 0.40f));
		scaleCurve.AddPoint(new Vector2(0.35f, 1.05f));
		scaleCurve.AddPoint(new Vector2(1.0f, 2.80f));
		_scaleCurve = new CurveTexture { Curve = scaleCurve };

		var colorRamp = new Gradient();
		colorRamp.Offsets = new float[] { 0.0f, 0.14f, 0.58f, 1.0f };
		colorRamp.Colors = new Color[] {
			new Color(0.56f, 0.56f, 0.58f, 0.0f),
			new Color(0.60f, 0.62f, 0.66f, 0.42f),
			new Color(0.54f, 0.57f, 0.62f, 0.24f),
			new Color(0.48f, 0.52f, 0.58f, 0.0f),
		};
		_colorRamp = new GradientTexture1D { Gradient = colorRamp };
	}
}
