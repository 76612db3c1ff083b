using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Footprints, paw and hoof marks, stamped into whatever ground is lying: snow,
/// soaked soil (mud) or sand. Each print is a <see cref="Godot.Decal"/> from a
/// ring of <see cref="PoolSize"/>; the oldest is reused when the ring wraps.
/// A print remembers which clock ages it (<see cref="Clock"/>,
/// <see cref="MudClock"/> or <see cref="SandClock"/>), when it was born on that
/// clock and how long it holds.
/// </summary>
public sealed partial class SnowTracks : Node3D
{
	public const string NodeName = "SnowTracks";

	/// <summary>The sole length (m) at scale 1.</summary>
	public const float SoleLength = 0.3f;

	private const int PoolSize = 144;
	/// <summary>Prints farther than this from the camera are not laid.</summary>
	private const float LayRange = 70f;
	/// <summary>Below this depth the ground is considered bare.</summary>
	private const float MinDepth = 0.03f;
	/// <summary>The depth a print reaches its full stamp at.</summary>
	private const float FullDepth = 0.3f;
	/// <summary>The depth assumed where the ground itself is settled snow.</summary>
	private const float GroundDepth = 0.1f;

	/// <summary>
	/// Scales how much faster the print clock runs while snow is falling, so
	/// prints are covered over during a storm.
	/// </summary>
	private const float FallSpeedup = 6f;

	/// <summary>The <see cref="Godot.Decal"/>'s sides: 0.3 m wide by 0.5 m deep by 0.4 m long.</summary>
	private const float DecalWidth = 0.3f;
	private const float DecalLength = 0.4f;
	private const float DecalHeight = 0.5f;

	/// <summary>The baked print textures' size in pixels.</summary>
	private const int TexWidth = 64;
	private const int TexHeight = 96;

	/// <summary>The pool of decals — created lazily as they are first pressed.</summary>
	private readonly Decal[] _decals = new Decal[PoolSize];
	/// <summary>When each one was stamped, on whichever clock rules its ground, and how long.</summary>
	private readonly float[] _born = new float[PoolSize];
	private readonly float[] _hold = new float[PoolSize];
	/// <summary>Each print's strength at stamping, and the alpha last written to it.</summary>
	private readonly float[] _weight = new float[PoolSize];
	private readonly float[] _shown = new float[PoolSize];
	/// <summary>Whether the ground under the print was snow, and which soil it was stamped in.</summary>
	private readonly bool[] _ground = new bool[PoolSize];
	private readonly TrackGround[] _soil = new TrackGround[PoolSize];
	private readonly bool[] _live = new bool[PoolSize];

	/// <summary>The next slot of the ring to stamp.</summary>
	private int _next;

	/// <summary>How deep the print reads (0.2..1) at this lying depth.</summary>
	public static float Prominence(float depth) => Mathf.Clamp(depth / FullDepth, 0.2f, 1f);

	/// <summary>The hold (seconds on the snow clock) a snow print gets at this depth.</summary>
	public static float Hold(float depth) => Mathf.Lerp(45f, 220f, Prominence(depth));

	/// <summary>How bold the decal is at this depth (0..1).</summary>
	public static float Shows(float depth) => Mathf.SmoothStep(0.02f, 0.06f, depth);

	/// <summary>What is left of a print, 1 just stamped, 0 gone — whatever clock aged it.</summary>
	public static float Remaining(float age, float hold) =>
		1f - Mathf.SmoothStep(0.4f, 1f, age / Mathf.Max(hold, 1f));

	/// <summary>The multiple of real time the snow clock runs at under this snowfall.</summary>
	public static float ClockRate(float snowfall) => 1f + FallSpeedup * Mathf.Clamp(snowfall, 0f, 1f);

	/// <summary>
	/// The lying depth a print sees under this ground: the weather's own, raised
	/// to <see cref="GroundDepth"/> where the ground itself is snow.
	/// </summary>
	public static float Lying(bool groundIsSnow, float weatherDepth) =>
		groundIsSnow ? Mathf.Max(weatherDepth, GroundDepth) : weatherDepth;

	// ------------------------------------------------------------------
	// Soil ground
	// ------------------------------------------------------------------

	/// <summary>
	/// At or above this surface wetness bare grass and dirt read as
	/// <see cref="TrackGround.Mud"/>.
	/// </summary>
	public const float SoakedWetness = 0.35f;

	/// <summary>What kind of print this surface takes at this wetness, if any.</summary>
	public static TrackGround GroundFor(SurfaceKind kind, float wetness) => kind switch
	{
		SurfaceKind.Mud => TrackGround.Mud,
		SurfaceKind.Sand or SurfaceKind.Ash => TrackGround.Sand,
		SurfaceKind.Grass or SurfaceKind.Dirt when wetness >= SoakedWetness => TrackGround.Mud,
		_ => TrackGround.None,
	};

	/// <summary>How long a mud or sand print holds on its own clock; wetter ground holds longer.</summary>
	public static float SoilHold(TrackGround ground, float wetness)
	{
		var w = Mathf.Clamp(wetness, 0f, 1f);
		return ground switch
		{
			TrackGround.Mud => Mathf.Lerp(150f, 300f, w),
			TrackGround.Sand => Mathf.Lerp(80f, 200f, w),
			_ => 0f,
		};
	}

	/// <summary>
	/// A faint print's strength (<see cref="TrackGround.Faint"/>): the tracker's
	/// skill times how well the ground holds sign — below 0.05 nothing shows, and
	/// it never exceeds 0.7.
	/// </summary>
	public static float FaintStrength(float skill, float ease) =>
		(Mathf.Clamp(skill, 0f, 1f) * Mathf.Clamp(ease, 0f, 1f)) switch
		{
			< 0.05f => 0f,
			var s => Mathf.Clamp(0.2f + 0.6f * s, 0f, 0.7f),
		};

	/// <summary>A faint print's hold: one minute, up to six at full skill.</summary>
	public static float FaintHold(float skill) => 60f + 300f * Mathf.Clamp(skill, 0f, 1f);

	/// <summary>The mud clock's rate under this rainfall.</summary>
	public static float MudClockRate(float rain) => 1f + 2f * Mathf.Clamp(rain, 0f, 1f);

	/// <summary>Like <see cref="MudClockRate"/>, but the wind works on the sand too.</summary>
	public static float SandClockRate(float rain, float wind) =>
		1f + 1.5f * Mathf.Clamp(rain, 0f, 1f) + Mathf.Clamp(wind / 6f, 0f, 3f);

	/// <summary>
	/// A soil print's colour: the ground's tint darkened — mud more than sand,
	/// and both more the wetter the ground.
	/// </summary>
	public static Color SoilTint(TrackGround ground, Color baseColour, float wetness)
	{
		// Mud at wetness 1 is scaled by 0.8 × 0.7 = 0.56; sand at wetness 0 by 0.9.
		var strength = ground == TrackGround.Mud ? 0.8f : 0.9f;
		strength *= Mathf.Lerp(1f, 0.7f, Mathf.Clamp(wetness, 0f, 1f));
		return new Color(
			baseColour.R * strength,
			baseColour.G * strength,
			baseColour.B * strength,
			1f);
	}

	/// <summary>The instance most recently readied.</summary>
	public static SnowTracks? Current { get; private set; }

	/// <summary>Seconds of the clock that ages snow prints: real time, stretched through snowfall.</summary>
	public static float Clock { get; private set; }

	/// <summary>Seconds of the mud clock: real time, stretched by <see cref="MudClockRate"/> through rain.</summary>
	public static float MudClock { get; private set; }

	/// <summary>Seconds of the sand clock: real time, stretched by <see cref="SandClockRate"/> through rain and wind.</summary>
	public static float SandClock { get; private set; }

	public override void _Ready()
	{
		// The last instance readied wins; _ExitTree clears it only if it is still this one.
		Current = this;
		// Prints are placed in world space, independent of the parent's transform.
		TopLevel = true;
	}

	public override void _ExitTree()
	{
		if (Current == this)
			Current = null;
	}

	public override void _Process(double delta)
	{
		var storm = WeatherManager.Instance;
		// The clocks run at rate 1 without weather. At snowfall 0.5 the rate is 4, so a 220 s snow
		// hold lasts 55 real seconds.
		Clock += (float)delta * ClockRate(storm?.LiveSnowIntensity ?? 0f);
		var rain = storm?.LiveRainIntensity ?? 0f;
		MudClock += (float)delta * MudClockRate(rain);
		// Wind adds speed/6, capped at 3: wind 12 adds 2, and the sand clock peaks at 1 + 1.5 + 3
		// = 5.5.
		SandClock += (float)delta * SandClockRate(rain, storm?.WindEffectiveSpeed ?? 0f);

		var weatherDepth = storm?.SnowDepth ?? 0f;
		// soil prints vanish as snow comes to lie over them
		var carpeted = 1f - Shows(weatherDepth);

		for (var i = 0; i < PoolSize; i++)
		{
			if (!_live[i])
				continue;

			var decal = _decals[i];
			if (decal == null) continue; // still empty (never stamped)

			// each ground ages on its own clock
			var relief = _soil[i] switch
			{
				TrackGround.Mud or TrackGround.Faint => Remaining(MudClock - _born[i], _hold[i]) * carpeted,
				TrackGround.Sand => Remaining(SandClock - _born[i], _hold[i]) * carpeted,
				_ => Remaining(Clock - _born[i], _hold[i]) * Shows(Lying(_ground[i], weatherDepth)),
			};
			var alpha = relief * _weight[i];

			// Retired prints are skipped on later frames; the ring still reuses slots in order,
			// live or not.
			if (alpha <= 0.01f)
			{
				_live[i] = false;
				decal.Visible = false;
				continue;
			}

			// Only rewrite the modulate when the alpha has changed noticeably.
			if (Mathf.Abs(alpha - _shown[i]) > 0.01f)
			{
				_shown[i] = alpha;
				var m = decal.Modulate;
				decal.Modulate = new Color(m.R, m.G, m.B, alpha);
			}
		}
	}

	/// <summary>
	/// Stamps a print where something has just set a foot down.
	/// </summary>
	/// <param name="point">The ground point under the foot.</param>
	/// <param name="heading">Which way the walker is travelling; the print's long axis.</param>
	/// <param name="left">Which foot.</param>
	/// <param name="density">How firmly the foot presses (0..1).</param>
	/// <param name="shape">Boot / cloven / hoof / paw profile.</param>
	/// <param name="size">Foot-scale multiple.</param>
	/// <param name="animal">
	/// A print an animal makes — on bare ground it may still show faintly to a
	/// skilled tracker.
	/// </param>
	public void Press(Vector3 point, Vector3 heading, bool left,
		float density = 1f, TrackShape shape = TrackShape.Boot, float size = 1f, bool animal = false)
	{
		var storm = WeatherManager.Instance;
		if (storm == null)
			return;

		var camera = GetViewport()?.GetCamera3D();
		// Without a camera the range check is skipped.
		if (camera != null && camera.GlobalPosition.DistanceSquaredTo(point) > LayRange * LayRange) return;

		var spot = WorldRuntime.Current;
		if (spot == null)
			return; // no runtime this frame
		var somewhere = spot.Field.SurfaceBiome((float)point.X, (float)point.Z);
		var snow = GroundSurface.KindOf(somewhere) == SurfaceKind.Snow;
		// The lying snow depth, raised where the ground itself is snow (Lying)
		var depth = Lying(snow, storm.SnowDepth);

		var soil = TrackGround.None;
		var soilTint = Colors.White;
		var faintTint = storm.SurfaceWetness;
		var faint = 1f;
		// Tracker skill lets an animal's prints show faintly on bare ground
		var skill = animal ? SkillBook.Effect("tracking", "spoorSight") : 0f;
		if (depth < MinDepth)
		{
			// A cheap test on the biome's kind first; the finer surface query below runs only
			// where a print could still form.
			if (GroundFor(kind: GroundSurface.KindOf(somewhere), faintTint) == TrackGround.None && skill <= 0f)
				return; // dry bare ground takes no print
			var faintGround = GroundSurface.At(point, true);
			// The surface at the point can differ from the biome's kind, so the ground is chosen
			// again here.
			soil = GroundFor(faintGround.Kind, faintTint);
			if (soil == TrackGround.None)
			{
				faint = FaintStrength(skill, Spoor.GroundEase(faintGround.Kind));
				if (faint <= 0f)
					return;
				soil = TrackGround.Faint;
			}

			// Sand takes the biome's colour, while mud and faint prints take the surface's dust
			// tint.
			var (tr, tg, tb) = BiomeTable.Colour(somewhere); // bare ground's shade, matching the terrain
			var earth = new Color(tr, tg, tb, 1f);
			soilTint = SoilTint(soil, soil == TrackGround.Sand ? earth : faintGround.DustTint, faintTint);
		}

		// The ground normal from the terrain heights around the point.
		var dz = point.Z;
		// Height differences over a 0.6 m span on each axis, with 0.6 as the up component, give an
		// unnormalised normal of (hL − hR, 0.6, hD − hU).
		var normal = new Vector3(spot.HeightAt((float)(point.X - 0.3f), (float)dz) - spot.HeightAt((float)(point.X + 0.3f), (float)dz),
				0.6f, spot.HeightAt((float)point.X, (float)(dz - 0.3f)) - spot.HeightAt((float)point.X, (float)(dz + 0.3f)))
			.Normalized();
		// 0.82 is the cosine of about 35°; steeper ground gets no print.
		if (normal.Y < 0.82f)
			return; // too steep to leave a print

		heading.Y = 0;
		// A vertical or zero heading falls back to Vector3.Forward.
		heading = heading.LengthSquared() > 0.0001f ? heading.Normalized() : Vector3.Forward;
		// along the heading, laid on the slope itself
		var along = (-heading - normal * (-heading).Dot(normal)).Normalized();
		var across = normal.Cross(along);

		// Deeper snow and a firmer press make a larger print.
		var p = soil == TrackGround.None ? Prominence(depth) : 0.6f;
		density = Mathf.Clamp(density, 0f, 1f);
		// Size is clamped to 0.1..2. At p = 1 and density 1, scale = 1.3 × 1.1 = 1.43.
		var scale = Mathf.Lerp(0.9f, 1.3f, p) * Mathf.Lerp(0.8f, 1.1f, density)
			* Mathf.Clamp(size, 0.1f, 2.0f);

		var slot = _next;
		// When the ring wraps, the slot is taken over whether its print has faded or not, so at
		// most 144 prints exist.
		_next = (_next + 1) % PoolSize;
		var print = _decals[slot];
		print ??= MakeDecal(slot);

		print.Size = new Vector3(DecalWidth * scale, DecalHeight, DecalLength * scale);
		print.GlobalTransform = new Transform3D(new Basis(across, normal, along), point);
		// textures are shared by every print of the same profile
		var set = Textures(shape, left, soil != TrackGround.None);
		print.TextureAlbedo = set.Albedo;
		print.TextureNormal = set.Normal;
		print.Visible = true;

		// With p = 0.2, density 1 and faint 1, relief is 0.64; at p = 1 it is 1.
		var relief = Mathf.Lerp(0.55f, 1f, p) * density * faint;
		_born[slot] = soil switch
		{
			TrackGround.Mud or TrackGround.Faint => MudClock,
			TrackGround.Sand => SandClock,
			_ => Clock,
		};
		// A light press halves the hold: mud at wetness 0.5 holds 225 s, or 168.75 s at density 0.
		_hold[slot] = (soil switch
		{
			TrackGround.None => Hold(depth),
			TrackGround.Faint => FaintHold(skill),
			_ => SoilHold(soil, faintTint),
		}) * Mathf.Lerp(0.5f, 1f, density);
		_weight[slot] = relief;
		// Set below the shown threshold, so the first _Process frame writes the alpha.
		_shown[slot] = -1f;
		_ground[slot] = snow;
		_soil[slot] = soil;
		_live[slot] = true;

		// A soil print's modulate colour is the ground it sank into; a snow
		// print's alpha also follows the lying depth.
		print.Modulate = new Color(soilTint.R, soilTint.G, soilTint.B,
			relief * (soil == TrackGround.None ? Shows(depth) : 1f));
	}

	/// <summary>A fresh decal for the pool, named for the slot it serves.</summary>
	private Decal MakeDecal(int slot)
	{
		var decal = new Decal
		{
			Name = $"Print{slot}",
			AlbedoMix = 1,
			// render layer 12 only
			CullMask = 2048u,
			NormalFade = 0.5f,
			UpperFade = 0.2f,
			LowerFade = 0.2f,
			DistanceFadeEnabled = true,
			DistanceFadeBegin = 35,
			DistanceFadeLength = 20,
			Visible = false,
		};
		AddChild(decal);
		_decals[slot] = decal;
		return decal;
	}

	/// <summary>Drops the cached print textures.</summary>
	public static void Clear() => _sets.Clear();

	/// <summary>Cached print textures, one set per shape, foot and soil flag.</summary>
	private static readonly Dictionary<(TrackShape, bool, bool), TextureSet> _sets = [];

	/// <summary>What one print's decal draws: albedo and normal map.</summary>
	private sealed class TextureSet
	{
		public ImageTexture Albedo = null!;
		public ImageTexture Normal = null!;
	}

	public static (Image Albedo, Image Normal) PrintImages(bool left) =>
		PrintImages(TrackShape.Boot, left, false);

	/// <summary>A profile's print, as the baked images.</summary>
	public static (Image Albedo, Image Normal) PrintImages(TrackShape shape, bool left, bool soil)
	{
		var set = Textures(shape, left, soil);
		return (set.Albedo.GetImage(), set.Normal.GetImage());
	}

	/// <summary>The textures for one profile, built once and then cached.</summary>
	private static TextureSet Textures(TrackShape shape, bool left, bool soil)
	{
		// One set per shape, foot and soil flag, built on first use; decals keep the textures they
		// were given after Clear.
		if (!_sets.TryGetValue((shape, left, soil), out var set))
		{
			set = BuildTextures(shape, left, soil);
			_sets[(shape, left, soil)] = set;
		}

		return set;
	}

	/// <summary>
	/// The profile's signed distance (m) at a point on its own grid: negative
	/// inside the mark, zero on the rim, positive on the bare ground around it.
	/// </summary>
	public static float ShapeDistance(TrackShape shape, float px, float pz, bool left)
	{
		// Only the boot mirrors by foot; other shapes still cache a separate set per foot.
		var side = left ? 1f : -1f;
		switch (shape)
		{
			case TrackShape.Cloven:
				// two toes that spread apart toward the front
				var along = 0.048f + 0.1f * pz;
				var a = Ellipse(px - along, pz, 0.036f, 0.135f);
				var b = Ellipse(px + along, pz, 0.036f, 0.135f);
				return Mathf.Min(a, b);
			case TrackShape.Hoof:
				// a round hoof with the frog cut out at the back
				var body = Ellipse(px, pz, 0.11f, 0.13f);
				var plate = Ellipse(px, pz - 0.11f, 0.035f, 0.07f);
				// Taking the max with the negated plate subtracts the frog from the body.
				return Mathf.Max(body, -plate);
			case TrackShape.Paw:
				// heel pad, two inner toes, two outer toes and two claw marks
				var pad = Ellipse(px, pz - 0.07f, 0.075f, 0.055f);
				var toes = Mathf.Min(Ellipse(px - 0.035f, pz + 0.07f, 0.033f, 0.042f),
					Ellipse(px + 0.035f, pz + 0.07f, 0.033f, 0.042f));
				var heels = Mathf.Min(Ellipse(px - 0.088f, pz + 0.02f, 0.03f, 0.038f),
					Ellipse(px + 0.088f, pz + 0.02f, 0.03f, 0.038f));
				var digits = Mathf.Min(Ellipse(px - 0.04f, pz + 0.13f, 0.012f, 0.014f),
					Ellipse(px + 0.04f, pz + 0.13f, 0.012f, 0.014f));
				return Mathf.Min(Mathf.Min(pad, toes), Mathf.Min(heels, digits));
			default:
				// a boot: tread, ball and heel blended into one sole, mirrored per foot
				var tread = Ellipse(px - 0.01f * side, pz + 0.07f, 0.062f, 0.095f);
				var ball = Ellipse(px - 0.002f * side, pz - 0.015f, 0.04f, 0.06f);
				var heel = Ellipse(px + 0.004f * side, pz - 0.1f, 0.044f, 0.052f);
				return SmoothMin(SmoothMin(tread, ball, 0.03f), heel, 0.03f);
		}
	}

	/// <summary>
	/// Bakes one profile's textures from <see cref="ShapeDistance"/>: the albedo
	/// carries the print's bowl and its raised rim, the normal map the slopes of
	/// the height field they make.
	/// </summary>
	private static TextureSet BuildTextures(TrackShape shape, bool left, bool soil)
	{
		var heights = new float[TexWidth * TexHeight];
		var bowls = new float[TexWidth * TexHeight];
		var rims = new float[TexWidth * TexHeight];

		for (var j = 0; j < TexHeight; j++)
		{
			for (var i = 0; i < TexWidth; i++)
			{
				// Texel centres map to metres on the decal: column 0 is at about −0.148 m and row
				// 0 at about −0.198 m.
				var px = ((i + 0.5f) / TexWidth - 0.5f) * DecalWidth;
				var pz = ((j + 0.5f) / TexHeight - 0.5f) * DecalLength;
				var inside = -ShapeDistance(shape, px, pz, left);
				var bowl = Mathf.SmoothStep(0f, 0.012f, inside);
				// a raised rim of pushed-out ground 16 mm outside the edge
				var offset = -inside - 0.016f;
				// 0.000392 is 2 × 0.014², so the rim is a Gaussian ridge with a 14 mm spread,
				// centred 16 mm outside the edge and present only outside the bowl.
				var rim = inside < 0f ? Mathf.Exp(-(offset * offset) / 0.000392f) : 0f;
				// boot soles get tread ridges across the print
				var ridges = shape == TrackShape.Boot ? 0.5f + 0.5f * Mathf.Sin(pz * 190f) : 0f;
				var idx = j * TexWidth + i;
				bowls[idx] = bowl;
				rims[idx] = rim;
				// The bowl sinks to −1, ridges lift its floor by up to 10%, and the rim rises to
				// 0.55.
				heights[idx] = -bowl * (1f - 0.1f * ridges) + 0.55f * rim;
			}
		}

		var image = Image.CreateEmpty(TexWidth, TexHeight, true, Image.Format.Rgba8);
		var normal = Image.CreateEmpty(TexWidth, TexHeight, true, Image.Format.Rgba8);
		var bowlColour = soil ? new Color(0.55f, 0.55f, 0.55f, 1f) : new Color(0.4f, 0.47f, 0.62f, 1f);
		var rimColour = soil ? new Color(1f, 1f, 1f, 1f) : new Color(0.7f, 0.74f, 0.82f, 1f);

		for (var j = 0; j < TexHeight; j++)
		{
			for (var i = 0; i < TexWidth; i++)
			{
				var idx = j * TexWidth + i;
				// This peaks in the bowl's soft edge and is zero in the flat floor, which darkens
				// the outline.
				var edge = bowls[idx] * (1f - Mathf.SmoothStep(0.15f, 0.7f, bowls[idx]));
				var bowlAlpha = 0.7f * bowls[idx] + 0.2f * edge;
				var rimAlpha = 0.45f * rims[idx];
				// The rim is composited under the bowl, so alpha never exceeds 1 when both lie in
				// [0, 1].
				var alpha = bowlAlpha + rimAlpha * (1f - bowlAlpha);
				// Below 0.001 alpha the weighted tint would divide by nearly zero, so the rim
				// colour stands in.
				var tint = alpha > 0.001f
					? (bowlColour * bowlAlpha + rimColour * rimAlpha) / (bowlAlpha + rimAlpha)
					: rimColour;
				image.SetPixel(i, j, new Color(tint.R, tint.G, tint.B, Mathf.Clamp(alpha, 0f, 1f)));

				// central differences over two texels' width and length
				var slopeX = (Sample(heights, i + 1, j) - Sample(heights, i - 1, j)) / 0.009375f;
				var slopeZ = (Sample(heights, i, j + 1) - Sample(heights, i, j - 1)) / 0.008333334f;
				// The 0.03 factor keeps the tilt gentle; X and Z slopes go into the map's X and Y.
				var n = new Vector3(-slopeX * 0.03f, slopeZ * 0.03f, 1f).Normalized();
				// Maps each component from −1..1 to 0..1.
				normal.SetPixel(i, j, new Color((float)(n.X * 0.5f + 0.5f), (float)(n.Y * 0.5f + 0.5f),
					(float)(n.Z * 0.5f + 0.5f), 1f));
			}
		}

		image.GenerateMipmaps(false);
		// True renormalises the normals in each mip level.
		normal.GenerateMipmaps(true);
		return new TextureSet
		{
			Albedo = ImageTexture.CreateFromImage(image),
			Normal = ImageTexture.CreateFromImage(normal),
		};
	}

	/// <summary>
	/// Indices are clamped to the 64 × 96 grid, so edge texels reuse the border value.
	/// </summary>
	private static float Sample(float[] field, int x, int y) =>
		field[Mathf.Clamp(y, 0, 95) * 64 + Mathf.Clamp(x, 0, 63)];

	/// <summary>
	/// An approximate signed distance (m) from (x, z) to an ellipse's boundary:
	/// zero on it, negative inside it.
	/// </summary>
	private static float Ellipse(float x, float z, float radiusX, float radiusZ) =>
		(Mathf.Sqrt(x * x / (radiusX * radiusX) + z * z / (radiusZ * radiusZ)) - 1) * Mathf.Min(radiusX, radiusZ);

	/// <summary>
	/// Log-sum-exp blend: where a and b are equal it returns a − k·ln2 (about 21 mm less at k =
	/// 0.03), which fills the seams between the sole's parts.
	/// </summary>
	private static float SmoothMin(float a, float b, float k) =>
		-k * Mathf.Log(Mathf.Exp(-a / k) + Mathf.Exp(-b / k));
}
