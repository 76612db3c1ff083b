using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One point in the forest: how wooded it is, how thick the canopy is, and the
/// drifts for age, mixture, blight, thicket, drift, hue and conifers.
/// Cover runs up to <see cref="ForestStand.MaxCover"/>; every other value is [0, 1].
/// </summary>
public readonly record struct Stand(
	float Wood, float Cover, float Age, float Mix, float Blight,
	float Thicket, float Drift, float Hue, float Conifer);

/// <summary>
/// The forest stand at a point: where it is wooded, how thick the canopy is, and
/// what age, mixture and blight it has.
///
/// One broad drift of noise and a finer one set where the woods are; a glade
/// drift thins the canopy inside them and a copse drift raises small stands
/// outside them.
/// </summary>
public static class ForestStand {
	/// <summary>
	/// The highest canopy.
	/// </summary>
	public const float MaxCover = 4f;

	/// <summary>
	/// The thinnest canopy, where there is no wood at all.
	/// </summary>
	private const float MinCover = 0.03f;

	const float WoodBroad = 820.0f;
	const float WoodEdge = 260.0f;
	const float GladeScale = 58.0f;
	const float CopseScale = 96.0f;
	const float AgeScale = 270.0f;
	const float MixScale = 210.0f;
	const float BlightScale = 120.0f;
	const float ThicketScale = 34.0f;
	const float DriftScale = 46.0f;
	const float HueScale = 360.0f;
	const float ConiferScale = 300.0f;

	/// <summary>
	/// One record holds both seed value and derived seeds, so a reader never sees one paired with
	/// the other's partner; racing threads may each derive, and the last write wins.
	/// </summary>
	private static volatile Cached? _cached;

	/// <summary>
	/// The drift fields the stand is taken from, derived from a world seed. The
	/// seeds of the last world asked for are kept, so they are derived only once
	/// per seed.
	/// </summary>
	public static Seeds SeedsFor(WorldSeed seed) {
		var cached = _cached;

		// A different world seed replaces the cache; alternating between two worlds derives every
		// call.
		if (cached is null || cached.Value != seed.Value) {
			cached = new Cached(seed.Value, new Seeds(seed));
			_cached = cached;
		}

		return cached.Seeds;
	}

	/// <summary>
	/// The canopy thickness, and the wood 0..1 it grows from. See the class
	/// notes for the shape.
	/// </summary>
	public static float CoverAt(in Seeds seeds, float x, float z, out float wood) {
		float woodNoise
			= TerrainNoise.Simplex(seeds.WoodBroad, x / WoodBroad, z / WoodBroad)
			* 0.8f
			+ TerrainNoise.Simplex(seeds.WoodEdge, x / WoodEdge, z / WoodEdge)
			* 0.36f;

		// Wood is 0 below a noise of -0.10 and 1 above 0.2, easing between; the two octaves sum to
		// at most about ±1.16.
		wood = Smooth01(-0.10f, 0.2f, woodNoise);

		// Glade keeps at least 22% of the wood's canopy, so a glade thins the woods but never
		// clears them.
		float glade
			= 0.22f
			+ 0.78f * Smooth01(-0.50f, 0.2f, TerrainNoise.Simplex(seeds.Glade, x / GladeScale, z / GladeScale));

		// Copse only rises where its noise passes 0.48 and tops out at half, so a lone copse
		// reaches at most about 2.0 of cover.
		float copse = 0.5f * Smooth01(0.48f, 0.74f, TerrainNoise.Simplex(seeds.Copse, x / CopseScale, z / CopseScale));
		// Cover spans MinCover..MaxCover: no wood and no copse gives 0.03, full wood outside a
		// glade gives 4.
		return MinCover + (MaxCover - MinCover) * MathF.Max(wood * glade, copse);
	}

	/// <summary>
	/// The whole forest stand at a point, from seeds already derived.
	/// </summary>
	public static Stand At(in Seeds seeds, float x, float z) {
		float cover = CoverAt(in seeds, x, z, out var wood);

		return new Stand(
			wood,
			cover,
			Unit(seeds.Age, x, z, AgeScale, 1.25f),
			Unit(seeds.Mix, x, z, MixScale, 1.45f),
			Unit(seeds.Blight, x, z, BlightScale, 1.3f),
			Unit(seeds.Thicket, x, z, ThicketScale, 1.5f),
			Unit(seeds.Drift, x, z, DriftScale, 1.6f),
			Unit(seeds.Hue, x, z, HueScale, 1.4f),
			Unit(seeds.Conifer, x, z, ConiferScale, 1.5f)
		);
	}

	/// <summary>
	/// The part of the stand the understory lives from: At's Wood, Cover,
	/// Thicket and Drift, with the other drifts left at zero.
	/// </summary>
	public static Stand UnderstoryAt(in Seeds seeds, float x, float z) {
		// Must match At's Wood, Cover, Thicket and Drift exactly, so the same seeds, scales and
		// gains are used.
		float cover = CoverAt(in seeds, x, z, out var wood);

		return new Stand(
			wood,
			cover,
			0.0f, 0.0f, 0.0f,
			Unit(seeds.Thicket, x, z, ThicketScale, 1.5f),
			Unit(seeds.Drift, x, z, DriftScale, 1.6f),
			0.0f, 0.0f
		);
	}

	/// <summary>
	/// <see cref="At(in Seeds, float, float)"/> from the seed itself, through
	/// <see cref="SeedsFor"/>.
	/// </summary>
	public static Stand At(WorldSeed seed, float x, float z) {
		var seeds = SeedsFor(seed);
		return At(in seeds, x, z);
	}

	/// <summary>
	/// A drift reduced to a ratio: symmetric and roughly unit spread, lifted into
	/// 0..1.
	/// </summary>
	private static float Unit(int seed, float x, float z, float metres, float gain) {
		// Noise of ±1 times a gain of 1.5 gives ±0.75, lifted to 0.125..0.875; larger gains reach
		// the clamp at 0 and 1 sooner.
		return Math.Clamp(TerrainNoise.Simplex(seed, x / metres, z / metres) * gain * 0.5f + 0.5f, 0.0f, 1.0f);
	}

	private static float Smooth01(float lo, float hi, float x) {
		// Callers pass lo < hi; equal bounds would divide by zero.
		float t = Math.Clamp((x - lo) / (hi - lo), 0.0f, 1.0f);
		return t * t * (3.0f - 2.0f * t);
	}

	/// <summary>
	/// The drift fields a world seed carries.
	/// </summary>
	public readonly struct Seeds {
		public readonly int WoodBroad;
		public readonly int WoodEdge;
		public readonly int Glade;
		public readonly int Copse;

		public readonly int Age;
		public readonly int Mix;
		public readonly int Blight;
		public readonly int Thicket;
		public readonly int Drift;
		public readonly int Hue;
		public readonly int Conifer;

		/// <summary>
		/// Each field takes its own key, so renaming a key changes that drift in every existing
		/// world.
		/// </summary>
		public Seeds(WorldSeed seed) {
			WoodBroad = seed.Derive("forest.wood.broad");
			WoodEdge = seed.Derive("forest.wood.edge");
			Glade = seed.Derive("forest.glade");
			Copse = seed.Derive("forest.copse");

			Age = seed.Derive("forest.age");
			Mix = seed.Derive("forest.mix");
			Blight = seed.Derive("forest.blight");
			Thicket = seed.Derive("forest.thicket");
			Drift = seed.Derive("forest.drift");
			Hue = seed.Derive("forest.hue");
			Conifer = seed.Derive("forest.conifer");
		}
	}

	private sealed record Cached(int Value, Seeds Seeds);
}
