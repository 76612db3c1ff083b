using System;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Weather;

public sealed partial class Precipitation
{
	private GpuParticles3D BuildDrift()
	{
		ImageTexture noiseTex = BuildDriftNoiseTexture();
		_driftSurface = Surface(
			PrecipSoftShaderPath, noiseTex,
			new Color(1f, 1f, 1f, 0.15f),       // 15 % snowy — airborne drift reads thin
			Facing.Particle, 1.0f, 3.5f, 1, vFrames: 1);
		_driftSurface.SetShaderParameter(PrecipProximity, 0.55f);

		_driftProcess = new ShaderMaterial
		{
			Shader = ResourceLoader.Load<Shader>(DriftShaderPath,
				cacheMode: ResourceLoader.CacheMode.Reuse),
		};
		// In Rf format each texel is one 32-bit float, so the buffer must hold DriftHeightRes ×
		// DriftHeightRes × 4 bytes.
		_driftHeightImage = Image.CreateFromData(DriftHeightRes, DriftHeightRes,
			false, Image.Format.Rf, _driftHeightBuf);
		// This texture is shared with the wind lines and debris process materials, so BuildDrift
		// has to run before BuildWindLines and BuildDebris or they receive a null height texture.
		_driftHeightTex = ImageTexture.CreateFromImage(_driftHeightImage);

		_driftProcess.SetShaderParameter(DriftEmissionRadius, 24f);
		_driftProcess.SetShaderParameter(DriftFadeRadiusInner, DriftFadeInner);
		// The outer fade radius equals the emission radius, so particles are fully faded at the
		// emission edge.
		_driftProcess.SetShaderParameter(DriftFadeRadiusOuter, 24f);
		_driftProcess.SetShaderParameter(DriftSettle, 0.22f);
		_driftProcess.SetShaderParameter(DriftGroundHeight, _driftHeightTex);
		_driftProcess.SetShaderParameter(DriftGhSize, DriftHeightSpan);
		_driftProcess.SetShaderParameter(DriftSlabThickness, DriftSlabThicknessValue);

		return new GpuParticles3D
		{
			Name = "BlowingSnow",
			PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
			Amount = 640,
			Lifetime = 2.0,
			LocalCoords = false,
			FixedFps = 0,
			Emitting = false,
			ProcessMaterial = _driftProcess,
			DrawPasses = 1,
			DrawPass1 = new QuadMesh { Size = new Vector2(1.5f, 0.75f), Material = _driftSurface },
			VisibilityAabb = new Aabb(new Vector3(-40, -20, -40), new Vector3(80, 40, 80)),
		};
	}

	private GpuParticles3D BuildSplash()
	{
		ShaderMaterial material = Surface(
			PrecipAddShaderPath, BuildFlakeTexture(),
			new Color(0.7f, 0.78f, 0.86f, 0.10f),  // 10 % snowy — a 0.35 s splat, barely there
			Facing.Billboard, 0f, 0.05f, 1, vFrames: 1);
		_splashProcess = new ParticleProcessMaterial
		{
			EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
			EmissionBoxExtents = new Vector3(11f, 0.05f, 11f),
			Direction = Vector3.Up,
			Spread = 26f,
			Gravity = new Vector3(0, -9.8f, 0),
			InitialVelocityMin = 0.5f,
			InitialVelocityMax = 1.1f,
			ScaleMin = 0.15f,
			ScaleMax = 0.45f,
		};
		return new GpuParticles3D
		{
			Name = "Splash",
			PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
			Amount = 700,
			Lifetime = 0.35,
			LocalCoords = false,
			FixedFps = 0,
			Emitting = false,
			ProcessMaterial = _splashProcess,
			DrawPass1 = new QuadMesh { Size = new Vector2(0.035f, 0.035f), Material = material },
			VisibilityAabb = new Aabb(new Vector3(-20, -4, -20), new Vector3(40, 12, 40)),
		};
	}

	private GpuParticles3D BuildWindLines()
	{
		_windLinesSurface = new ShaderMaterial
		{
			Shader = ResourceLoader.Load<Shader>(WindTrailShaderPath,
				cacheMode: ResourceLoader.CacheMode.Reuse),
			RenderPriority = 2,
		};
		_windLinesSurface.SetShaderParameter(PrecipTexture, BuildStreakTexture());
		_windLinesSurface.SetShaderParameter(PrecipAlbedo, new Color(0.92f, 0.96f, 1f, 0.20f));
		_windLinesSurface.SetShaderParameter(PrecipFadeMin, 1.5f);
		_windLinesSurface.SetShaderParameter(PrecipFadeMax, 4.0f);

		_windLinesProcess = new ShaderMaterial
		{
			Shader = ResourceLoader.Load<Shader>(WindLinesShaderPath,
				cacheMode: ResourceLoader.CacheMode.Reuse),
		};
		_windLinesProcess.SetShaderParameter(SnowEmissionExtents, new Vector3(22f, 6.5f, 22f));
		_windLinesProcess.SetShaderParameter(DriftGroundHeight, _driftHeightTex);
		_windLinesProcess.SetShaderParameter(DriftGhSize, DriftHeightSpan);

		// Width tapers both ends to nothing.
		Curve windLinesTaper = new();
		windLinesTaper.AddPoint(new Vector2(0f, 0f), 0f, 2.5f);
		// Width reaches full at 28 % of the length, is down to 72 % at 75 %, and returns to 0 at
		// the end. The steep end tangents make the tips sharp.
		windLinesTaper.AddPoint(new Vector2(0.28f, 1f), 0f, 0f);
		windLinesTaper.AddPoint(new Vector2(0.75f, 0.72f), 0f, 0f);
		windLinesTaper.AddPoint(new Vector2(1f, 0f), -2.2f, 0f);

		return new GpuParticles3D
		{
			Name = "WindLines",
			PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
			Amount = 68,
			Lifetime = 1.5f,
			LocalCoords = false,
			FixedFps = 0,
			Emitting = false,
			TrailEnabled = false,
			ProcessMaterial = _windLinesProcess,
			DrawPass1 = new RibbonTrailMesh
			{
				Shape = RibbonTrailMesh.ShapeEnum.Cross,
				Size = 0.065f,
				Sections = 12,
				SectionLength = 0.25f,
				SectionSegments = 2,
				Curve = windLinesTaper,
				Material = _windLinesSurface,
			},
			VisibilityAabb = new Aabb(new Vector3(-70, -30, -70), new Vector3(140, 60, 140)),
		};
	}

	private GpuParticles3D BuildDebris()
	{
		_debrisSurface = Surface(
			PrecipShaderPath, BuildDebrisAtlas(),
			new Color(1f, 1f, 1f, 0.92f),
			Facing.OwnAtlas, 0.8f, 2.4f, 4, vFrames: 2);
		_debrisProcess = new ShaderMaterial
		{
			Shader = ResourceLoader.Load<Shader>(WindDebrisShaderPath,
				cacheMode: ResourceLoader.CacheMode.Reuse),
		};
		_debrisProcess.SetShaderParameter(SnowEmissionExtents, new Vector3(20f, 6f, 20f));
		_debrisProcess.SetShaderParameter(DriftGroundHeight, _driftHeightTex);
		_debrisProcess.SetShaderParameter(DriftGhSize, DriftHeightSpan);

		return new GpuParticles3D
		{
			Name = "WindDebris",
			PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
			Amount = 320,
			Lifetime = 3.2,
			LocalCoords = false,
			FixedFps = 0,
			Emitting = false,
			ProcessMaterial = _debrisProcess,
			DrawPasses = 1,
			DrawPass1 = new QuadMesh
			{
				Size = new Vector2(0.095f, 0.095f),
				Orientation = PlaneMesh.OrientationEnum.Z,
				Material = _debrisSurface,
			},
			VisibilityAabb = new Aabb(new Vector3(-65, -25, -65), new Vector3(130, 50, 130)),
		};
	}

	private static ImageTexture BuildStreakTexture()
	{
		const int W = 8, H = 48;
		Image image = Image.CreateEmpty(W, H, false, Image.Format.Rgba8);
		for (int row = 0; row < H; row++)
		{
			// Alpha ramps in over the first six rows: row 0 is 0 and row 6 onward is 1.
			float along = Mathf.Clamp(row / 6f, 0f, 1f);
			float tip = Mathf.Clamp((H - 1 - row) / 10f, 0f, 1f);
			float vis = along * tip;
			for (int col = 0; col < W; col++)
			{
				// Across is 1 at the centre and 0 at the edges, and squaring softens it. With W =
				// 8, col 3 gives 0.875², about 0.77, and col 0 gives 0.125², about 0.016.
				float across = 1f - MathF.Abs((col + 0.5f) / W * 2f - 1f);
				across *= across;
				image.SetPixel(col, row, new Color(1f, 1f, 1f, across * vis));
			}
		}
		return ImageTexture.CreateFromImage(image);
	}

	private static GradientTexture1D BuildFadeRamp()
	{
		// Alpha rises 0 to 1 over the first 10 % of the ramp, holds to 78 %, then falls to 0.
		const float W = 0.1f, LIFE = 0.78f;
		Gradient gradient = new()
		{
			Offsets = [0f, W, LIFE, 1f],
			Colors =
			[
				new Color(1, 1, 1, 0),
				new Color(1, 1, 1, 1),
				new Color(1, 1, 1, 1),
				new Color(1, 1, 1, 0),
			],
		};
		return new GradientTexture1D { Gradient = gradient, Width = MaxCrowns };
	}

	private static ImageTexture BuildFlakeAtlas()
	{
		// Use the prebaked atlas when one was started, else draw it here.
		Task<Image> prebake;
		lock (FlakePrebakeLock)
		{
			prebake = _flakePrebake;
		}
		// Result blocks until a started prebake finishes and rethrows its failure. With no
		// prebake, the atlas is drawn here on the calling thread.
		return ImageTexture.CreateFromImage(prebake?.Result ?? DrawFlakeAtlas());
	}

	/// <summary>
	/// Start the flake atlas's procedural draw on a worker thread now, so it is
	/// paid once, on a thread, not again later. Idempotent.
	/// </summary>
	public static void PrebakeFlakeAtlas()
	{
		lock (FlakePrebakeLock)
		{
			// ??= under the lock starts at most one worker, even when calls race. Later calls
			// reuse that same task.
			_flakePrebake ??= Task.Run(DrawFlakeAtlas);
		}
	}

	private static Image DrawFlakeAtlas()
	{
		// A 4x2 grid of distinct snowflake shapes in soft white, on a 512x256 RGBA
		// atlas (each cell is FlakeCellPixels square). Every cell is drawn as a signed
		// distance field rendered straight into the image: a crisp antialiased core
		// plus a soft glow, so a flake reads as light and not as cut paper.
		Image image = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
		for (int variant = 0; variant < 8; variant++)
		{
			DrawCrystal(image, (variant % 4) * FlakeCellPixels, (variant / 4) * FlakeCellPixels,
				variant);
		}
		image.GenerateMipmaps();
		return image;
	}

	private static void DrawCrystal(Image image, int originX, int originY, int variant)
	{
		// The per-variant seed makes every cell different but identical on every run.
		RandomNumberGenerator seedRng = new() { Seed = 1579092558UL + (ulong)variant * 0x9E3779B1UL };
		// One pixel expressed in -1..1 units.
		const float PX = 2f / 128f;

		Crystal shape;
		if (variant == 3)
		{
			// A tuft, not a crystal: many short needles with no rim and no core. At
			// drift distance these read as a shaken sprinkling rather than distinct flakes.
			float burst = (float)seedRng.RandfRange(0.46f, 0.58f);
			shape = new Crystal(burst * 0.98f,
				(float)seedRng.RandfRange(0.014f, 0.022f), (float)seedRng.RandfRange(0.09f, 0.13f),
				0, 0f, 0f, 0f, burst);
		}
		else
		{
			float arm = (float)seedRng.RandfRange(0.026f, 0.05f);
			shape = new Crystal(
				(float)seedRng.RandfRange(0.62f, 0.84f), arm,
				(float)seedRng.RandfRange(0.06f, 0.15f),
				seedRng.RandiRange(2, 5), (float)seedRng.RandfRange(0.13f, 0.26f),
				(float)(arm * seedRng.RandfRange(0.5f, 0.8f)),
				(float)(seedRng.Randf() < 0.55f ? arm * seedRng.RandfRange(2f, 3.4f) : 0.0),
				0f);
		}
		float sharpness = PX * 1.2f;

		for (int row = 0; row < FlakeCellPixels; row++)
		{
			// Pixel centres map onto -1..1 with a 128-pixel cell. Col 0 gives -0.992 and col 127
			// gives 0.992.
			float y = (row + 0.5f) / 128f * 2f - 1f;
			for (int col = 0; col < FlakeCellPixels; col++)
			{
				float x = (col + 0.5f) / 128f * 2f - 1f;
				Vector2 point = new(x, y);
				float d = CrystalDistance(point, shape);
				float crisp = 1f - Mathf.SmoothStep(-sharpness, sharpness, d);
				// See through the spokes: the core stays solid and the arms fall away
				// toward their inner edge, so the cell shows a flake instead of a star.
				float laced = Mathf.SmoothStep(-0.055f, -0.004f, d);
				float body = crisp * Mathf.Lerp(0.58f, 1f, laced);
				// The glow fills the corners of each cell so a flake looks round, and
				// goes out before the cell edge to avoid a hard seam between cells.
				float radius = (float)point.Length();
				float glow = MathF.Pow(Mathf.Clamp(1f - radius / 0.62f, 0f, 1f), 3f) * 0.30f;
				// The glow is composited under the body. With both in 0..1, the result never
				// exceeds 1.
				float alpha = Mathf.Clamp(body + glow * (1f - body), 0f, 1f);
				// Alpha reaches zero at radius 1, so cell corners (radius above 1) stay empty and
				// no ink crosses into a neighbouring cell.
				alpha *= 1f - Mathf.SmoothStep(0.86f, 1f, radius);
				image.SetPixel(originX + col, originY + row, new Color(1f, 1f, 1f, alpha));
			}
		}
	}

	/// <summary>
	/// Signed distance (in -1..1 crystal units, negative inside) from point <paramref name="p"/>
	/// to a six-fold snow crystal: a hexagonal core, six long arms, and optional flanking
	/// branches set back from each arm's tip. Min/max of the per-piece SDFs gives an exact
	/// union/intersection, so the thresholding in <see cref="DrawCrystal"/> stays crisp.
	/// </summary>
	private static float CrystalDistance(Vector2 p, Crystal shape)
	{
		const float SQRT3_2 = 0.8660254f;

		// Min/max convention: negative inside a piece, positive outside, and the
		// overall distance is the min over pieces (union) or max (intersection).

		// Six-fold symmetric core and an optional concentric ring spaced out from it.
		float hex = float.NegativeInfinity;
		for (int i = 0; i < 6; i++)
		{
			float a = i * (MathF.PI / 3f);
			// The largest projection onto the six 60° directions is the hexagonal radius of p, so
			// hex - CoreRadius is negative inside the hexagon.
			hex = MathF.Max(hex, (float)(p.X * MathF.Cos(a) + p.Y * MathF.Sin(a)));
		}
		float d = hex - shape.CoreRadius;
		if (shape.RingRadius > 0f)
		{
			// |hex - R| - width is a band of that width around a hexagon of radius R.
			d = MathF.Min(d, MathF.Abs(hex - shape.RingRadius) - shape.ArmWidth);
			// A second, fainter band between core and ring so the structure reads.
			d = MathF.Min(d, MathF.Abs(hex - shape.RingRadius * 0.58f) - shape.ArmWidth * 0.75f);
		}

		// Zero or negative arm length returns the core alone. This also keeps the division by
		// ArmLength below from running.
		if (shape.ArmLength <= 0f)
		{
			return d;
		}

		// Six long arms radiating out to ArmLength.
		Vector2 branchDir = new Vector2(0.5f, SQRT3_2); // normalize(Vector2(1, sqrt(3)))
		for (int i = 0; i < 6; i++)
		{
			// Rotating by -i·60° brings arm i onto +X.
			float angle = -i * (MathF.PI / 3f);
			float cosRot = MathF.Cos(angle);
			float sinRot = MathF.Sin(angle);
			// p is rotated into the arm's frame so the arm is axis-aligned; |Y|
			// folds the two mirror-image flanking branches onto the same +Y side.
			Vector2 arm = new Vector2(p.X * cosRot - p.Y * sinRot,
				p.X * sinRot + p.Y * cosRot);
			arm.Y = MathF.Abs((float)arm.Y);

			// Width tapers linearly from ArmWidth at the core end to 42% of that
			// at the tip.
			Vector2 tipEnd = new Vector2(shape.ArmLength, 0f);
			float ax = (float)Mathf.Clamp(arm.X / shape.ArmLength, 0f, 1f);
			float w = Mathf.Lerp(shape.ArmWidth, shape.ArmWidth * 0.42f, ax);
			d = MathF.Min(d, SegmentDistance(arm, Vector2.Zero, tipEnd) - w);
			// A rounded tip: the needle end otherwise reads as an arbitrary cut.
			if (shape.TipRadius > 0f)
			{
				d = MathF.Min(d,
					(float)((arm - tipEnd).Length() - shape.TipRadius * 0.5f));
			}

			// Flanking branches per arm, each set back by a fixed fraction
			// j/(Branches+1) of the arm length.
			for (int j = 1; j <= shape.Branches; j++)
			{
				// Branches = 3 puts branches at t = 0.25, 0.5 and 0.75. A branch at t = 0.75 is
				// 0.4 × BranchLength long. Zero branches skips the loop.
				float t = (float)j / (float)(shape.Branches + 1);
				Vector2 branchStart = new Vector2(t * shape.ArmLength, 0f);
				Vector2 branchEnd = branchStart + branchDir * shape.BranchLength * (1.15f - t);
				d = MathF.Min(d, SegmentDistance(arm, branchStart, branchEnd)
					- shape.BranchWidth * (1f - t * 0.3f));
				if (shape.TipRadius > 0f)
				{
					d = MathF.Min(d, (float)((arm - branchEnd).Length() - shape.TipRadius * 0.28f));
				}
			}
		}

		return d;
	}

	/// <summary>
	/// Distance from <paramref name="p"/> to the finite segment <paramref name="a"/>-<paramref name="b"/>,
	/// with the projection parameter clamped into the segment's ends.
	/// </summary>
	private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
	{
		Vector2 ab = b - a;
		float lengthSquared = (float)ab.LengthSquared();
		// A zero-length segment falls back to the distance to a.
		float t = lengthSquared > 0f ? (float)Mathf.Clamp((p - a).Dot(ab) / lengthSquared, 0d, 1d) : 0f;
		return (float)(p - (a + ab * t)).Length();
	}

	private static ImageTexture BuildFlakeTexture()
	{
		// A soft radial dot per flake — light only, because the flake ADDs to the
		// frame instead of shading an opaque flake PNG across it.
		const int W = 16, H = 16;
		Image image = Image.CreateEmpty(W, H, false, Image.Format.Rgba8);
		for (int y = 0; y < H; y++)
		{
			for (int x = 0; x < W; x++)
			{
				float nx = (x + 0.5f) / W * 2f - 1f;
				float ny = (y + 0.5f) / H * 2f - 1f;
				float dist = MathF.Sqrt(nx * nx + ny * ny);
				float fall = Mathf.Clamp(1f - dist * dist, 0f, 1f);
				float alpha = fall * fall;
				image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
			}
		}
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// The moving cap's puffs: brightest mound cores, feathering out toward the
	/// cell edge.
	/// </summary>
	internal static ImageTexture BuildPuffTexture()
	{
		int N = FlakeCellPixels;
		Image image = Image.CreateEmpty(N, N, false, Image.Format.Rgba8);
		for (int py = 0; py < N; py++)
		{
			float v = (py + 0.5f) / 128f;
			for (int px = 0; px < N; px++)
			{
				float u = (px + 0.5f) / 128f;
				float dx = u * 2f - 1f, dy = v * 2f - 1f;
				float r = MathF.Sqrt(dx * dx + dy * dy);
				// The weights sum to 1.0, so bump stays in 0..1.
				float bump = 0.50f * PuffNoise(u * 3f, v * 3f)
						   + 0.26f * PuffNoise(u * 6f, v * 6f)
						   + 0.15f * PuffNoise(u * 12.0f, v * 12.0f)
						   + 0.09f * PuffNoise(u * 24f, v * 24f);
				float mound = 1f - Mathf.SmoothStep(0.15f, 1f, r);
				// The mound term removes noise toward the edge, and the 0.18 offset cuts low bumps
				// to nothing.
				float high = Mathf.Clamp(bump * 1.25f - (1f - mound) - 0.18f, 0f, 1f);
				float layered = Mathf.SmoothStep(0f, 0.75f, high) * mound * 0.85f;
				image.SetPixel(px, py, new Color(1f, 1f, 1f, layered));
			}
		}
		image.GenerateMipmaps();
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// The drift's height noise: smooth value noise in two bands (R low, G high),
	/// each octave wrapping on its own integer period so every octave wraps
	/// exactly and the texture tiles seamlessly.
	/// </summary>
	private static ImageTexture BuildDriftNoiseTexture()
	{
		int N = FlakeCellPixels;
		Image image = Image.CreateEmpty(N, N, false, Image.Format.Rgba8);
		for (int py = 0; py < N; py++)
		{
			float y = (py + 0.5f) / 128f;
			for (int px = 0; px < N; px++)
			{
				float x = (px + 0.5f) / 128f;
				// Each frequency equals its period, so every octave wraps exactly over 0..1. The
				// fractional offsets shift the pattern without breaking the wrap. Weights sum to
				// 1.0 here and in the high band.
				float low = 0.55f * TileNoise(x * 2f, y * 8f, 2, 8)
						  + 0.30f * TileNoise(x * 4f + 0.23f, y * 16.0f + 0.41f, 4, 16)
						  + 0.15f * TileNoise(x * 8f + 0.61f, y * 32f + 0.17f, 8, HabitatRes);
				float high = 0.60f * TileNoise(x * 16.0f + 0.37f, y * 16.0f + 0.71f, 16, 16)
						   + 0.40f * TileNoise(x * 32f + 0.13f, y * 32f + 0.59f, HabitatRes, HabitatRes);
				image.SetPixel(px, py, new Color(low, high, 0f, 1f));
			}
		}
		image.GenerateMipmaps();
		return ImageTexture.CreateFromImage(image);
	}

	private static float TileNoise(float x, float y, int periodX, int periodY)
	{
		int cellX = (int)MathF.Floor(x);
		int cellY = (int)MathF.Floor(y);
		float local_x = x - cellX, local_y = y - cellY;
		// 3t²-2t³ has zero slope at both cell edges, so neighbouring cells meet without a crease.
		local_x = local_x * local_x * (3f - 2f * local_x);
		local_y = local_y * local_y * (3f - 2f * local_y);
		// C# % keeps the sign of the dividend, so the extra add and mod bring negative cells into
		// 0..period-1. For example, cellX = -1 with period 4 gives -1, then 3.
		int x0 = ((cellX % periodX) + periodX) % periodX, y0 = ((cellY % periodY) + periodY) % periodY;
		// The far corner wraps to cell 0, so the last cell blends back into the first and the
		// texture tiles. With x*2 and period 2, cell 1 interpolates toward cell 0. A zero period
		// would throw on the integer %.
		int x1 = (x0 + 1) % periodX, y1 = (y0 + 1) % periodY;
		float c00 = PuffHash(x0, y0), c10 = PuffHash(x1, y0), c01 = PuffHash(x0, y1), c11 = PuffHash(x1, y1);
		return Mathf.Lerp(Mathf.Lerp(c00, c10, local_x), Mathf.Lerp(c01, c11, local_x), local_y);
	}

	/// <summary>
	/// Unlike TileNoise this does not wrap, so it must not be used where seamless tiling is
	/// required.
	/// </summary>
	private static float PuffNoise(float x, float y)
	{
		int cellX = (int)MathF.Floor(x), cellY = (int)MathF.Floor(y);
		float local_x = x - cellX, local_y = y - cellY;
		local_x = local_x * local_x * (3f - 2f * local_x);
		local_y = local_y * local_y * (3f - 2f * local_y);
		float c00 = PuffHash(cellX, cellY),     c10 = PuffHash(cellX + 1, cellY);
		float c01 = PuffHash(cellX, cellY + 1), c11 = PuffHash(cellX + 1, cellY + 1);
		return Mathf.Lerp(Mathf.Lerp(c00, c10, local_x), Mathf.Lerp(c01, c11, local_x), local_y);
	}

	private static float PuffHash(int x, int y)
	{
		unchecked
		{
			// unchecked lets the multiplies wrap instead of throwing, and >>> shifts in zeros
			// rather than copying the sign bit.
			int h = x * 374761393 + y * 668265263 - 1640531527;
			h = (h ^ (h >>> 13)) * 1274126177;
			// Keeping the top 24 bits and dividing by 2^24 gives [0, 1). The largest value is
			// 16777215/16777216.
			return (uint)((h ^ (h >>> 16)) >>> 8) / 16777216f;
		}
	}

	private static ImageTexture BuildDebrisAtlas()
	{
		// Same 4x2 grid and 512x256 RGBA shape as the flake atlas, but distinct
		// wind-debris shapes instead of snow crystals.
		Image image = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
		for (int cell = 0; cell < 8; cell++)
		{
			DrawDebrisCell(image, (cell % 4) * FlakeCellPixels, (cell / 4) * FlakeCellPixels, cell);
		}
		image.GenerateMipmaps();
		return ImageTexture.CreateFromImage(image);
	}

	private static void DrawDebrisCell(Image image, int originX, int originY, int cell)
	{
		const float PX = 2f / 128f;
		const float EDGE_PX = 1.3f * PX;
		for (int row = 0; row < FlakeCellPixels; row++)
		{
			float y = (row + 0.5f) / 128f * 2f - 1f;
			for (int col = 0; col < FlakeCellPixels; col++)
			{
				float x = (col + 0.5f) / 128f * 2f - 1f;
				Vector2 point = new(x, y);
				float rawDist = DebrisDistance(point, cell, out float shade);
				// Edges are antialiased over ±1.3 pixels.
				float antialias = 1f - Mathf.SmoothStep(-EDGE_PX, EDGE_PX, rawDist);
				// Fade out before the cell edge so neighbouring cells never seam.
				antialias *= (float)(1.0 - Mathf.SmoothStep(0.86f, 0.98f, point.Length()));
				image.SetPixel(originX + col, originY + row,
					new Color(shade, shade, shade, antialias));
			}
		}
	}

	/// <summary>
	/// Approximate signed distance (negative inside) for each wind-debris atlas cell.
	/// Each case also assigns `shade` its own brightness for that cell.
	/// </summary>
	private static float DebrisDistance(Vector2 p, int cell, out float shade)
	{
		shade = 0.92f;
		switch (cell)
		{
			case 0:
			{
				float y = (float)(p.Y + 0.06f);
				float t = Mathf.Clamp((y + 0.62f) / 1.24f, 0f, 1f);
				// Per-pixel cross-section half-width at this row.
				float half = 0.44f * MathF.Sin(t * MathF.PI) * (1f - 0.22f * t);
				half += 0.018f * MathF.Sin(t * 28f) * MathF.Sin(t * MathF.PI);
				// The max intersects the width profile with the ±0.62 vertical extent.
				float body = MathF.Max(MathF.Abs((float)p.X) - half, MathF.Abs(y) - 0.62f);

				Vector2 stem_top = new(0f, -0.76f), stem_bottom = new(0f, 0.48f);
				float outer = SegmentDistance(p, stem_top, stem_bottom) - 0.022f;
				// Brightens a 0.06-wide strip along the centre.
				float hole = MathF.Abs((float)p.X) < 0.03f && MathF.Abs(y) < 0.52f ? 0.08f : 0f;
				// The floor of 0.05 avoids dividing by zero at the ends, where half is 0.
				shade = 0.84f + 0.16f * (1f - MathF.Abs((float)p.X) / MathF.Max(half, 0.05f)) + hole;
				return MathF.Min(body, outer);
			}
			case 1:
			{
				// A double-licked flame: two nested tongues tilting off a small
				// central knuckle, the inner one shorter and offset.
				Vector2 folded = new(MathF.Abs((float)p.X), p.Y + 0.05f);
				float outer = (float)(SegmentDistance(folded, new Vector2(0f, -0.35f), new Vector2(0f, 0.62f))
					- Mathf.Lerp(0.24f, 0.04f, Mathf.Clamp((folded.Y + 0.35f) / 0.97f, 0.0, 1.0)));
				Vector2 tip = new(0.58f, 0.24f);
				// 0.48 is roughly the tongue's squared length (0.58² + 0.39² ≈ 0.49), so s runs
				// about 0 to 1 along it. The inner tongue below uses 0.2 the same way.
				float s = (float)Mathf.Clamp((folded - new Vector2(0f, -0.15f)).Dot(tip - new Vector2(0f, -0.15f)) / 0.48f, 0.0, 1.0);
				float outer_tongue = MathF.Min(outer,
					SegmentDistance(folded, new Vector2(0f, -0.15f), tip) - Mathf.Lerp(0.21f, 0.04f, s));
				Vector2 inner_tip = new(0.42f, -0.22f);
				float r = (float)Mathf.Clamp((folded - new Vector2(0f, -0.25f)).Dot(inner_tip - new Vector2(0f, -0.25f)) / 0.2f, 0.0, 1.0);
				float inner_tongue = MathF.Min(outer_tongue,
					SegmentDistance(folded, new Vector2(0f, -0.25f), inner_tip) - Mathf.Lerp(0.14f, 0.03f, r));
				Vector2 stem_top = new(0f, -0.76f), stem_bottom = new(0f, -0.2f);
				float stem = SegmentDistance(p, stem_top, stem_bottom) - 0.022f;
				shade = (float)(0.85f + 0.15f * Mathf.Clamp(1.0 - p.Length(), 0.0, 1.0));
				return MathF.Min(inner_tongue, stem);
			}
			case 2:
			{
				// Three strokes fanning up from a shared base.
				float stem = SegmentDistance(p, new Vector2(0f, -0.68f), new Vector2(0f, 0.7f)) - 0.032f;
				float right = SegmentDistance(p, new Vector2(0f, -0.68f), new Vector2(0.32f, 0.64f)) - 0.028f;
				float left = SegmentDistance(p, new Vector2(0f, -0.68f), new Vector2(-0.3f, 0.62f)) - 0.028f;
				shade = (float)(0.88f + 0.12f * (p.Y * 0.5 + 0.5));
				return MathF.Min(stem, MathF.Min(right, left));
			}
			case 3:
			{
				float lean = (float)(0.14f * (1.0 - p.Y * p.Y));
				float slit_t = (float)Mathf.Clamp((p.Y + 0.74f) / 1.48f, 0.0, 1.0);
				float slit_half = Mathf.Lerp(0.042f, 0.015f, slit_t);
				float left_wall = MathF.Max(MathF.Abs((float)(p.X - lean)) - slit_half, MathF.Abs((float)p.Y) - 0.74f);
				shade = 0.82f + 0.18f * slit_t;
				return left_wall;
			}
			case 4:
			{
				// A narrow right-tilted bowl whose wall both lags the forward
				// lean and scallops down at its very top.
				float lag = (float)(0.22f * ((p.Y + 0.7f) * (p.Y + 0.7f) * 0.5));
				float gauge_t = (float)Mathf.Clamp((p.Y + 0.76f) / 1.52f, 0.0, 1.0);
				float scallop = 0.095f * MathF.Sin(gauge_t * MathF.PI * 0.88f + 0.12f)
					* (1f - 0.65f * gauge_t);
				float bowl_right = MathF.Max(MathF.Abs((float)(p.X - lag)) - scallop, MathF.Abs((float)p.Y) - 0.76f);
				shade = 0.78f + 0.22f * gauge_t;
				return bowl_right;
			}
			case 5:
			{
				float line = SegmentDistance(p, new Vector2(-0.08f, -0.72f), new Vector2(0.08f, 0.68f)) - 0.026f;
				float knot = SegmentDistance(p, new Vector2(-0.02f, 0.05f), new Vector2(0.08f, 0.62f)) - 0.095f;
				shade = (float)(0.85f + 0.15f * (p.Y * 0.5 + 0.5));
				return MathF.Min(line, knot);
			}
			case 6:
			{
				float t = (float)Mathf.Clamp((p.Y + 0.58f) / 1.16f, 0.0, 1.0);
				float width = 0.42f * MathF.Sin(t * MathF.PI) * (0.65f + 0.45f * t);
				// Above y = 0.35 the top edge dips near x = 0, by up to 0.10 at y = 0.58.
				float joint = (float)(p.Y > 0.35f ? MathF.Max(0f, 0.10f - MathF.Abs((float)p.X) * 1.4f) * ((p.Y - 0.35f) / 0.23f) : 0.0);
				float sign = MathF.Max(MathF.Abs((float)p.X) - width, MathF.Abs((float)p.Y) - (0.58f - joint));
				shade = 0.88f + 0.12f * t;
				return sign;
			}
			default:
			{
				float bearing = MathF.Atan2((float)p.Y, (float)p.X);
				// The three-lobe and five-lobe terms make the outline irregular, and the 1.25 x
				// scale narrows it.
				float limb = 0.40f + 0.08f * MathF.Cos(bearing * 3f + 0.7f) + 0.05f * MathF.Sin(bearing * 5f - 1.2f);
				Vector2 shadow = new(p.X * 1.25f, p.Y * 0.9f);
				float shadow_limb = (float)(shadow.Length() - limb);
				shade = 0.76f + 0.24f * PuffNoise((float)((p.X + 1.0) * 3.5), (float)((p.Y + 1.0) * 3.5));
				return shadow_limb;
			}
		}
	}

	/// <summary>
	/// Cull the crown set down to the leafy crowns that actually sit over water.
	/// Samples the point under the trunk and a ring of four points just past the
	/// crown's edge rather than the trunk point alone, so water found beside the
	/// trunk represents the whole crown.
	/// </summary>
	private void FindWetCrowns()
	{
		// Both lists are cleared together so stale entries never remain and indices stay paired.
		_wetCrowns.Clear();
		_wetBase.Clear();
		PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
		WaterSystem water = WaterSystem.Instance;
		int count = Math.Min(_crownCount, SplashCrowns);
		for (int i = 0; i < count; i++)
		{
			TreePlacement tree = _crownScratch[i].Item2;
			if (!tree.HasLeaves)
			{
				continue;
			}
			float crownRadius = LeafSplashes.CrownRadius(tree.Height);
			float ringRadius = crownRadius + 3f;
			Vector3 root = tree.Position;
			bool wet = false;
			// Probe 0 is under the trunk. Probes 1–4 sit at 0°, 90°, 180° and 270° on the ring,
			// mapped to X/Z. The loop stops at the first wet probe.
			for (int probe = 0; probe < 5 && !wet; probe++)
			{
				Vector2 offset = probe == 0
					? Vector2.Zero
					: Vector2.Right.Rotated((probe - 1) * MathF.PI * 0.5f) * ringRadius;
				float x = (float)(root.X + offset.X);
				float z = (float)(root.Z + offset.Y);
				// The physics search runs only when the water system is absent or reports no
				// water. It starts 4 units above the root.
				wet = (water is not null && water.HasWaterAt(new Vector3(x, root.Y, z)))
					|| WaterVolume.FindBelow(space, x, z, (float)(root.Y + 4.0), 14f, out _) is not null;
			}
			if (wet)
			{
				// Index i in _wetCrowns matches index i in _wetBase.
				_wetCrowns.Add((new Vector2(root.X, root.Z), crownRadius));
				_wetBase.Add((float)root.Y);
			}
		}
	}
}
