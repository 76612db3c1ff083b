/*
 * Turns gameplay water events into short-lived particle splashes. The public helpers map
 * footsteps, plunges, bullets, boat wakes and impacts to a SplashScale, a launch velocity and a
 * size, and some of them register a ripple with WaterSystem. Spawn builds the shared textures,
 * materials and meshes on first use and tints the cached materials to the current sea hue. It then
 * adds a node at wave height, and BuildEffects attaches up to three one-shot CpuParticles3D
 * children. A timer frees the node once the longest burst has finished. Because tinting changes
 * the shared materials, every splash that uses them takes on the newest colour.
 */
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// One-shot procedural water splash. Spawns a burst of droplets, a mist puff
/// and a central bubble flume, then self-frees. The helper spawners also
/// register an expanding ripple into <see cref="WaterSystem"/>.
///
/// Colours follow the sea: <see cref="SeaHue"/> blends between deep blue and
/// green along <see cref="WaterSystem.WaterWarmth"/>.
///
/// Shared mesh/material assets are built once and cached in static fields.
/// </summary>
public partial class WaterSplashFX : Node3D
{
	/// <summary>
	/// These untinted base colours are what TintToSea starts from on each spawn, so repeated
	/// tinting never builds on an already tinted colour.
	/// </summary>
	private static readonly Color DropletWhite = new(0.88f, 0.96f, 1.0f, 0.85f);
	private static readonly Color MistWhite = new(0.95f, 0.98f, 1.0f, 0.35f);
	private static readonly Color BubbleWhite = new(0.9f, 0.98f, 1.0f, 0.6f);

	/// <summary>
	/// EnsureResources tests only _cachedSoftRadialTex, so these fields have to be set and cleared
	/// together, as Clear and EnsureResources do.
	/// </summary>
	private static ImageTexture? _cachedSoftRadialTex;
	private static ImageTexture? _cachedRingTex;
	private static StandardMaterial3D? _cachedDropletMat;
	private static StandardMaterial3D? _cachedMistMat;
	private static StandardMaterial3D? _cachedBubbleMat;
	private static SphereMesh? _cachedDropletMesh;
	private static QuadMesh? _cachedMistMesh;
	private static SphereMesh? _cachedBubbleMesh;

	/// <summary>
	/// Drops every cached asset so the next splash rebuilds fresh resources.
	/// </summary>
	public static void Clear()
	{
		// Nulling the radial texture is what makes the next EnsureResources call rebuild; particle
		// nodes that already exist keep the meshes they were given.
		_cachedSoftRadialTex = null;
		_cachedRingTex = null;
		_cachedDropletMat = null;
		_cachedMistMat = null;
		_cachedBubbleMat = null;
		_cachedDropletMesh = null;
		_cachedMistMesh = null;
		_cachedBubbleMesh = null;
	}

	private static void EnsureResources()
	{
		if (_cachedSoftRadialTex != null)
		{
			return;
		}

		// Soft radial falloff: alpha is (1 - d)^2, where d is the pixel's distance from the centre
		// divided by 32. For example, d = 0.5 gives 0.25, and the corner pixel (d ≈ 1.39) clamps
		// to 0.
		Image img = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
		Vector2 centre = new(32f, 32f);
		float maxD = 32f;

		for (int y = 0; y < 64; y++)
		{
			for (int x = 0; x < 64; x++)
			{
				// Adding 0.5 samples at pixel centres, so the image is symmetric about (32, 32).
				float dist = (float)centre.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / maxD;
				float a = Mathf.Clamp(1f - dist, 0f, 1f);
				a *= a;
				img.SetPixel(x, y, new Color(1f, 1f, 1f, a));
			}
		}

		_cachedSoftRadialTex = ImageTexture.CreateFromImage(img);

		// Annulus texture: bright at r ≈ 0.72, fading toward centre and rim.
		Image ring = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
		for (int y = 0; y < 64; y++)
		{
			for (int x = 0; x < 64; x++)
			{
				float dist = (float)centre.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / maxD;
				// Gaussian ring: at d = 0.72 alpha is 1; at d = 0.5, (−0.22 × 6.5)² ≈ 2.04 gives
				// about 0.13; at d = 1 it gives about 0.04.
				float a = Mathf.Exp(-Mathf.Pow((dist - 0.72f) * 6.5f, 2f));
				ring.SetPixel(x, y, new Color(1f, 1f, 1f, a));
			}
		}

		_cachedRingTex = ImageTexture.CreateFromImage(ring);

		_cachedDropletMat = new StandardMaterial3D
		{
			AlbedoColor = DropletWhite,
			Roughness = 0.05f,
			Metallic = 0.05f,
			MetallicSpecular = 0.8f,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			RenderPriority = 2
		};

		_cachedDropletMesh = new SphereMesh
		{
			Radius = 0.03f,
			Height = 0.06f,
			RadialSegments = 6,
			Rings = 4,
			Material = _cachedDropletMat
		};

		// Particle billboarding turns each mist quad to face the camera, and the soft radial
		// texture, multiplied by AlbedoColor, makes it a round puff that fades out.
		_cachedMistMat = new StandardMaterial3D
		{
			AlbedoColor = MistWhite,
			AlbedoTexture = _cachedSoftRadialTex,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			RenderPriority = 2
		};

		_cachedMistMesh = new QuadMesh
		{
			Size = new Vector2(0.3f, 0.3f),
			Material = _cachedMistMat
		};

		_cachedBubbleMat = new StandardMaterial3D
		{
			AlbedoColor = BubbleWhite,
			Roughness = 0.05f,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			RenderPriority = 2
		};

		// The bubble mesh has the same geometry as the droplet mesh but its own material, so
		// TintToSea can give bubbles a stronger tint share.
		_cachedBubbleMesh = new SphereMesh
		{
			Radius = 0.03f,
			Height = 0.06f,
			RadialSegments = 6,
			Rings = 4,
			Material = _cachedBubbleMat
		};
	}

	/// <summary>
	/// Selects a preset in BuildEffects. BoatSpray shares the default branch, so any value outside
	/// the named members gets the boat-spray preset.
	/// </summary>
	public enum SplashScale
	{
		Tiny,
		Small,
		Medium,
		Large,
		Heavy,
		Bullet,
		BoatSpray
	}

	/// <summary>
	/// Set in Spawn before BuildEffects reads it. The default of 1 leaves every preset unchanged,
	/// because both 1² and √1 equal 1.
	/// </summary>
	private float _size = 1f;

	/// <summary>
	/// Spawns a splash at the water surface. `size` (clamped to 1..6) scales the
	/// droplet count, speed and lifetime as well as the mist and bubble bursts.
	/// </summary>
	public static WaterSplashFX? Spawn(Vector3 position, SplashScale scale = SplashScale.Medium,
		Vector3 velocity = default, Node? parentNode = null, float size = 1f)
	{
		// TintToSea re-colours the *cached* materials, so they must exist first.
		EnsureResources();
		// Runs on every spawn, so the shared materials follow the current WaterWarmth.
		TintToSea();

		if (parentNode == null)
		{
			if (Engine.GetMainLoop() is SceneTree tree)
			{
				parentNode = tree.Root;
			}
		}

		// Without a parent or a scene tree, no node is created; the helper spawners ignore the
		// return value and still register their ripples.
		if (parentNode == null)
		{
			return null;
		}

		// The height is snapped to the wave surface only where WaterSystem reports water;
		// otherwise the caller's Y is used. X and Z are always kept.
		float waterY = position.Y;
		if (WaterSystem.Instance != null && WaterSystem.Instance.HasWaterAt(position))
		{
			waterY = WaterSystem.Instance.GetWaveHeight(position);
		}

		WaterSplashFX fx = new() { _size = Mathf.Clamp(size, 1f, 6f) };
		// The node has to be in the tree before GlobalPosition is set and before BuildEffects
		// calls GetTree() to create the free timer.
		parentNode.AddChild(fx);
		fx.GlobalPosition = new Vector3(position.X, waterY, position.Z);
		fx.BuildEffects(scale, velocity);
		return fx;
	}

	public static void SpawnFootstep(Vector3 position, float strength = 1f, Node? parentNode = null)
	{
		// Example: strength 1 gives Tiny, an upward velocity of 1.2 and a ripple of 0.25; strength
		// 3 gives Small, and its ripple of 0.75 clamps to 0.6.
		SplashScale scale = strength > 1.2f ? SplashScale.Small : SplashScale.Tiny;
		Spawn(position, scale, Vector3.Up * 1.2f * strength, parentNode, 1f);
		WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.25f * strength, 0.1f, 0.6f));
	}

	public static void SpawnSwimStroke(Vector3 position, float strength = 1f, Node? parentNode = null)
	{
		// Produces only a ripple and no particles. Strength 1 gives 0.35; strength 0.2 gives 0.07,
		// which is raised to 0.15.
		WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.35f * strength, 0.15f, 0.8f));
	}

	public static void SpawnPlunge(Vector3 position, float impactSpeed, float mass = 70f, Node? parentNode = null, bool emitRipple = true)
	{
		SplashScale scale;
		float ripple;

		// The first matching branch wins, and mass is only checked in the first two. Example:
		// speed 3 with mass 150 gives Large (ripple 0.9); speed 3 with mass 70 gives Medium
		// (ripple 0.6).
		if (impactSpeed > 10f || mass > 300f)
		{
			scale = SplashScale.Heavy;
			ripple = 1.2f;
		}
		else if (impactSpeed > 5f || mass > 120f)
		{
			scale = SplashScale.Large;
			ripple = 0.9f;
		}
		else if (impactSpeed > 2.5f)
		{
			scale = SplashScale.Medium;
			ripple = 0.6f;
		}
		else
		{
			scale = SplashScale.Small;
			ripple = 0.3f;
		}

		Spawn(position, scale, Vector3.Up * (impactSpeed * 0.3f), parentNode);

		if (emitRipple)
		{
			WaterSystem.Instance?.RegisterRipple(position, ripple);
		}
	}

	public static void SpawnBulletImpact(Vector3 position, Vector3 normal, Node? parentNode = null)
	{
		Spawn(position, SplashScale.Bullet, normal * 3f, parentNode);
		WaterSystem.Instance?.RegisterRipple(position, 0.45f);
	}

	public static void SpawnBoatSpray(Vector3 position, Vector3 lateralDir, float speed, Node? parentNode = null)
	{
		// The ripple is speed / 12 clamped to 0.25..0.9: speed 6 gives 0.5, speed 2 gives 0.25,
		// and speed 15 gives 0.9.
		Spawn(position, SplashScale.BoatSpray, lateralDir * (speed * 0.4f) + Vector3.Up * 1.5f, parentNode);
		WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(speed / 12f, 0.25f, 0.9f));
	}

	public static void SpawnImpact(Vector3 position, float impactSpeed, float size, Node? parentNode = null)
	{
		// Size is multiplied by speed / 8 clamped to 0.7..1.6. Speed 16 with size 2 gives 3.2.
		// Speed 4 with size 1 gives 0.7, which Spawn then raises to 1.
		SplashScale scale = impactSpeed > 6f ? SplashScale.Heavy : SplashScale.Large;
		Spawn(position, scale, Vector3.Up * (impactSpeed * 0.3f), parentNode, size * Mathf.Clamp(impactSpeed / 8f, 0.7f, 1.6f));
	}

	/// <summary>
	/// The sea's base hue, normalised so its brightest channel is 1. A fully
	/// warmed sea runs aqua; an unwarmed sea stays blue.
	/// </summary>
	public static Color SeaHue()
	{
		// With no WaterSystem, warmth is 0. At k = 0, (0.03, 0.24, 0.30) ÷ 0.30 gives (0.1, 0.8,
		// 1.0); at k = 1 the result is about (0.067, 0.9, 1.0).
		float k = WaterSystem.Instance?.WaterWarmth ?? 0f;
		Color hue = new Color(0.03f, 0.24f, 0.30f).Lerp(new Color(0.04f, 0.54f, 0.60f), k);
		float peak = Mathf.Max(hue.R, Mathf.Max(hue.G, hue.B));
		return new Color(hue.R / peak, hue.G / peak, hue.B / peak);
	}

	// Lerp each channel from white toward the sea by `share`. A flat multiply
	// would collapse the white channels to zero and lose the splash's punch.
	private static void TintToSea()
	{
		// Example: DropletWhite red 0.88 with hue red 0.1 at share 0.3 gives 0.88 × lerp(1, 0.1,
		// 0.3) = 0.88 × 0.73 ≈ 0.64. Alpha is left untouched.
		static Color Tinted(Color white, Color hue, float share) => new(
			white.R * Mathf.Lerp(1f, hue.R, share),
			white.G * Mathf.Lerp(1f, hue.G, share),
			white.B * Mathf.Lerp(1f, hue.B, share),
			white.A);

		Color hue = SeaHue();
		_cachedDropletMat!.AlbedoColor = Tinted(DropletWhite, hue, 0.3f);
		_cachedMistMat!.AlbedoColor = Tinted(MistWhite, hue, 0.18f);
		_cachedBubbleMat!.AlbedoColor = Tinted(BubbleWhite, hue, 0.35f);
	}

	private void BuildEffects(SplashScale scale, Vector3 velocity)
	{
		float lifetime = 0.8f;
		int droplets;
		float speedMin, speedMax, dropLife, gravity, spread;
		int mist;
		float mistLife, mistScaleMin, mistScaleMax;
		Vector3 upDir = Vector3.Up;
		int bubbles;
		float bubbleH;

		// Every branch assigns every parameter, which the compiler requires before the values are
		// read below.
		switch (scale)
		{
			case SplashScale.Tiny:
				droplets = 6;
				speedMin = 1.0f;
				speedMax = 2.0f;
				dropLife = 0.3f;
				gravity = -9.8f;
				spread = 40f;
				mist = 0;
				mistLife = 0f;
				mistScaleMin = 0f;
				mistScaleMax = 0f;
				bubbles = 0;
				bubbleH = 0.4f;
				break;
			case SplashScale.Small:
				droplets = 10;
				speedMin = 1.2f;
				speedMax = 2.6f;
				dropLife = 0.4f;
				gravity = -10.0f;
				spread = 45f;
				mist = 2;
				mistLife = 0.4f;
				mistScaleMin = 0.15f;
				mistScaleMax = 0.35f;
				bubbles = 0;
				bubbleH = 0.5f;
				break;
			case SplashScale.Medium:
				droplets = 16;
				speedMin = 2.0f;
				speedMax = 3.8f;
				dropLife = 0.5f;
				gravity = -10.5f;
				spread = 50f;
				mist = 4;
				mistLife = 0.6f;
				mistScaleMin = 0.2f;
				mistScaleMax = 0.55f;
				bubbles = 6;
				bubbleH = 0.65f;
				break;
			case SplashScale.Large:
				droplets = 26;
				speedMin = 2.8f;
				speedMax = 5.2f;
				dropLife = 0.65f;
				gravity = -11.0f;
				spread = 55f;
				mist = 8;
				mistLife = 0.8f;
				mistScaleMin = 0.3f;
				mistScaleMax = 0.85f;
				bubbles = 12;
				bubbleH = 0.85f;
				break;
			case SplashScale.Heavy:
				droplets = 38;
				speedMin = 3.5f;
				speedMax = 6.8f;
				dropLife = 0.8f;
				gravity = -11.5f;
				spread = 60f;
				mist = 12;
				mistLife = 1.0f;
				mistScaleMin = 0.4f;
				mistScaleMax = 1.2f;
				bubbles = 18;
				bubbleH = 1.1f;
				break;
			case SplashScale.Bullet:
				droplets = 14;
				speedMin = 2.5f;
				speedMax = 5.0f;
				dropLife = 0.4f;
				gravity = -12.0f;
				spread = 25f;
				mist = 3;
				mistLife = 0.45f;
				mistScaleMin = 0.15f;
				mistScaleMax = 0.45f;
				bubbles = 4;
				bubbleH = 0.55f;
				break;
			case SplashScale.BoatSpray:
			default:
				droplets = 14;
				speedMin = 1.8f;
				speedMax = 4.0f;
				dropLife = 0.45f;
				gravity = -9.8f;
				spread = 35f;
				// This is the only preset that reads velocity. The emission direction tilts toward
				// velocity plus one unit of up; for example, (2, 1.5, 0) becomes (2, 2.5, 0),
				// about (0.62, 0.78, 0). Below a length of 0.1 the direction stays straight up.
				if (velocity.LengthSquared() > 0.01f)
				{
					upDir = (velocity + Vector3.Up * 1.0f).Normalized();
				}

				mist = 4;
				mistLife = 0.5f;
				mistScaleMin = 0.2f;
				mistScaleMax = 0.6f;
				bubbles = 0;
				bubbleH = 0.6f;
				break;
		}

		// Scale the burst by drive energy. sqrt keeps even big plunges sane.
		float k = Mathf.Sqrt(_size);
		// Example: Medium at size 2 gives 16 × 4 = 64 droplets, speeds of 2.83–5.37, 8 mist puffs
		// and 12 bubbles. The factor size² is capped at 12, so droplet counts stop growing past a
		// size of about 3.46. The int casts truncate, so 4 × 1.3 = 5.2 gives 5.
		droplets = (int)(droplets * Mathf.Min(_size * _size, 12));
		speedMin *= k;
		speedMax *= k;
		dropLife *= k;
		mist = (int)(mist * _size);
		mistLife *= k;
		mistScaleMin *= _size;
		mistScaleMax *= _size;
		bubbles = (int)(bubbles * _size);
		// bubbleH is used only as a floor for the node's life; the bubble emitter has a fixed 0.6
		// s lifetime. Example: Tiny gives max(0.3, 0, 0.4) = 0.4.
		lifetime = Mathf.Max(dropLife, Mathf.Max(mistLife, bubbleH));

		if (droplets > 0)
		{
			// The sphere radius grows with size²: size 1 gives 0.08, size 2 gives 0.2, and size 6
			// gives 1.48.
			CpuParticles3D drops = new()
			{
				Name = "Droplets",
				Mesh = _cachedDropletMesh,
				Amount = droplets,
				Lifetime = dropLife,
				OneShot = true,
				Explosiveness = 0.9f,
				EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
				EmissionSphereRadius = 0.08f * _size * _size * 0.5f + 0.04f,
				Direction = upDir,
				Spread = spread,
				InitialVelocityMin = speedMin,
				InitialVelocityMax = speedMax,
				Gravity = new Vector3(0f, gravity, 0f),
				ScaleAmountMin = 0.6f * k,
				ScaleAmountMax = 1.2f * k
			};
			AddChild(drops);
			// Emitting is set after AddChild to fire the single burst; with high explosiveness
			// most particles leave at nearly the same moment.
			drops.Emitting = true;
		}

		// Tiny has no mist, and its count stays 0 at any size because the multiply keeps it 0.
		if (mist > 0)
		{
			CpuParticles3D puff = new()
			{
				Name = "Mist",
				Mesh = _cachedMistMesh,
				Amount = mist,
				Lifetime = mistLife,
				OneShot = true,
				Explosiveness = 0.8f,
				EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
				EmissionSphereRadius = 0.12f * _size,
				Direction = Vector3.Up,
				Spread = 50f,
				InitialVelocityMin = 0.3f,
				InitialVelocityMax = 1.0f,
				Gravity = new Vector3(0f, -0.4f, 0f),
				ScaleAmountMin = mistScaleMin,
				ScaleAmountMax = mistScaleMax
			};
			AddChild(puff);
			puff.Emitting = true;
		}

		// Tiny, Small and BoatSpray have zero bubbles, so they never create this emitter. Its
		// positive gravity makes the bubbles speed up as they rise.
		if (bubbles > 0)
		{
			// Bubble flume: sphere-shaped volume just below the surface, rising upward.
			CpuParticles3D flume = new()
			{
				Name = "Bubbles",
				Position = new Vector3(0f, -0.15f, 0f),
				Mesh = _cachedBubbleMesh,
				Amount = bubbles,
				Lifetime = 0.6f,
				OneShot = true,
				Explosiveness = 0.75f,
				EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
				EmissionSphereRadius = 0.15f,
				Direction = Vector3.Up,
				Spread = 30f,
				InitialVelocityMin = 0.4f,
				InitialVelocityMax = 1.2f,
				Gravity = new Vector3(0f, 2.5f, 0f),
				ScaleAmountMin = 0.4f,
				ScaleAmountMax = 0.9f
			};
			AddChild(flume);
			flume.Emitting = true;
		}

		// Use a SceneTreeTimer to self-free
		SceneTreeTimer? timer = GetTree()?.CreateTimer(lifetime + 0.15f);
		// On timeout the node and its particle children are queued for freeing, 0.15 s after the
		// longest lifetime so the last particles can finish.
		timer?.Connect("timeout", Callable.From(QueueFree));
	}
}
