/*
 * Registers five self-tests covering the fog resources and the dusk-fog timing. Two tests build
 * Godot fog resources and a FogVolume directly and read back what was assigned. One samples
 * CelestialController's dusk fog factor across the clock and then under its ForceDuskFog override.
 * One checks that the static event-day schedule is repeatable per seed, spaced out and overridable
 * on an instance, and the last drives VolumetricNoiseFog's visibility through Update. Every node a
 * test creates is queued for freeing at its end.
 */
using Godot;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

public static class FogTests
{
	public static void Register(Suite suite)
	{
		suite.Test("fog material and noise texture 3d instantiation", TestFogMaterial);
		suite.Test("fog volume node creation with noise material", TestFogVolumeNode);
		suite.Test("compute dusk fog factor curve", TestComputeDuskFogFactor);
		suite.Test("special dusk fog event scheduling and day occurrence", TestSpecialDuskFogEvent);
		suite.Test("volumetric noise fog component update and visibility", TestVolumetricNoiseFog);
	}

	/// <summary>
	/// Builds a seamless 32-cube of simplex FBM noise and sets it as the material's density source.
	/// The assertions only confirm the assignments are held, not how the fog renders.
	/// </summary>
	private static void TestFogMaterial()
	{
		var noise = new FastNoiseLite
		{
			NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
			Frequency = 0.02f,
			FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
			FractalOctaves = 3
		};

		var texture = new NoiseTexture3D
		{
			Width = 32,
			Height = 32,
			Depth = 32,
			Seamless = true,
			Noise = noise
		};

		var mat = new FogMaterial
		{
			Density = 1.0f,
			Albedo = new Color(0.7f, 0.75f, 0.85f, 1.0f),
			Emission = new Color(0.05f, 0.05f, 0.08f, 1.0f),
			HeightFalloff = 0.2f,
			EdgeFade = 0.15f,
			DensityTexture = texture
		};

		Assert.True(mat != null, "FogMaterial should be instantiated");
		Assert.True(mat.DensityTexture != null, "DensityTexture should be assigned");
		Assert.Equal(1.0f, mat.Density, "Density should match");
	}

	private static void TestFogVolumeNode()
	{
		var fogVol = new FogVolume
		{
			Size = new Vector3(100.0f, 20.0f, 100.0f),
			Shape = RenderingServer.FogVolumeShape.Box
		};

		Assert.True(fogVol != null, "FogVolume should be instantiated");
		Assert.Equal(new Vector3(100.0f, 20.0f, 100.0f), fogVol.Size, "Size should match");

		// The volume was never added to a tree, so it has to be freed explicitly.
		fogVol.QueueFree();
	}

	/// <summary>
	/// Samples one CelestialController at fixed hours to pin the curve's shape. The factor is zero
	/// through the day, partway up at 18:00 and full at 19:00. It stays above 0.8 at 22:00, sits
	/// near 0.85 at 02:00, is fading by 05:00 and is gone by 08:00.
	/// </summary>
	private static void TestComputeDuskFogFactor()
	{
		var sky = new CelestialController();

		// Test daytime / midday
		float dayFactor = sky.ComputeDuskFogFactor(12.0f);
		Assert.Equal(0.0f, dayFactor, "noon should have 0 dusk fog factor");

		// Test early daylight/late afternoon
		float afternoonFactor = sky.ComputeDuskFogFactor(17.0f);
		Assert.Equal(0.0f, afternoonFactor, "17:00 should have 0 dusk fog factor");

		// Test 18:00 (transition/ramp-up)
		float dusk18Factor = sky.ComputeDuskFogFactor(18.0f);
		Assert.True(dusk18Factor > 0.3f && dusk18Factor < 0.7f, $"18:00 should be ramping in: got {dusk18Factor}");

		// Test 19:00 (peak dusk)
		float dusk19Factor = sky.ComputeDuskFogFactor(19.0f);
		Assert.Equal(1.0f, dusk19Factor, "19:00 should be peak dusk (1.0)");

		// Test 22:00 (night evening formation)
		float night22Factor = sky.ComputeDuskFogFactor(22.0f);
		Assert.True(night22Factor > 0.8f && night22Factor <= 1.0f, $"22:00 night fog should linger: got {night22Factor}");

		// Test 02:00 (midnight)
		float midnightFactor = sky.ComputeDuskFogFactor(2.0f);
		Assert.Near(0.85f, midnightFactor, 0.01f, "02:00 midnight fog factor should be 0.85");

		// Test 05:00 (dawn dissipating)
		float dawn05Factor = sky.ComputeDuskFogFactor(5.0f);
		Assert.True(dawn05Factor > 0.0f && dawn05Factor < 0.5f, $"05:00 dawn fog should be receding: got {dawn05Factor}");

		// Test 08:00 (morning clear)
		float morningFactor = sky.ComputeDuskFogFactor(8.0f);
		Assert.Equal(0.0f, morningFactor, "08:00 morning should have 0 dusk fog factor");

		// Test ForceDuskFog override
		sky.ForceDuskFog = true;
		sky.DuskFogIntensity = 0.75f;
		Assert.Equal(0.75f, sky.ComputeDuskFogFactor(12.0f), "ForceDuskFog should override time");
		
		sky.QueueFree();
	}

	/// <summary>
	/// Day 1 and any day at or below zero must never be event days, whichever seed is used.
	/// </summary>
	private static void TestSpecialDuskFogEvent()
	{
		// 1. Day 1 is always a normal day (never a special event day).
		Assert.False(CelestialController.IsDuskFogEventDay(1, 1337), "Day 1 must not be an event day for seed 1337");
		Assert.False(CelestialController.IsDuskFogEventDay(1, 42), "Day 1 must not be an event day for seed 42");
		Assert.False(CelestialController.IsDuskFogEventDay(0, 1337), "Day <= 0 must not be an event day");

		// 2. Deterministic: Same seed and day always return same result.
		bool result1 = CelestialController.IsDuskFogEventDay(3, 1337);
		bool result2 = CelestialController.IsDuskFogEventDay(3, 1337);
		Assert.Equal(result1, result2, "Special event scheduling must be deterministic");

		// 3. Enforce no two consecutive event days, and verify the number of event days.
		int seed = 1337;
		int totalEvents = 0;
		bool previousDayEvent = false;
		// Walks 120 days, carrying the previous day's result forward so back-to-back events are
		// caught. The total must land between 28 and 32, roughly one event every four days.
		for (int d = 1; d <= 120; d++)
		{
			bool isEvent = CelestialController.IsDuskFogEventDay(d, seed);
			if (isEvent)
			{
				totalEvents++;
				Assert.False(previousDayEvent, $"Days {d - 1} and {d} must not be consecutive event days");
			}
			previousDayEvent = isEvent;
		}
		// Expected ~30 event days over 120 days. Allow variance between 28 and 32.
		Assert.True(totalEvents >= 28 && totalEvents <= 32, $"Expected ~30 events over 120 days, got {totalEvents}");

		// 4. GetDaysUntilNextEvent test
		int daysUntil = CelestialController.GetDaysUntilNextEvent(1, seed);
		// From day 1, the next event has to be between 1 and 4 days ahead, which fits the
		// one-in-four spacing checked above.
		Assert.True(daysUntil > 0 && daysUntil <= 4, $"Next event from day 1 should be within 4 days, got {daysUntil}");

		// 5. Editor Override Tests
		var sky = new CelestialController { EditorDayOfYear = 1 };
		// Without override, day 1 is normal
		Assert.False(sky.IsEventDay(1), "Normal Day 1 should not be an event day");

		// With ForceSpecialEvent override
		sky.ForceSpecialEvent = true;
		Assert.True(sky.IsEventDay(1), "ForceSpecialEvent must force event day");
		// ForceSpecialEvent is cleared before the next check, so that assertion shows ForceDuskFog
		// alone is enough to force an event day.
		sky.ForceSpecialEvent = false;

		// With ForceDuskFog override
		sky.ForceDuskFog = true;
		Assert.True(sky.IsEventDay(1), "ForceDuskFog must also force event day");

		sky.QueueFree();
	}

	private static void TestVolumetricNoiseFog()
	{
		var vnf = new VolumetricNoiseFog();
		vnf.InitializeFogVolumes();
		
		// At least six children are expected once InitializeFogVolumes has run: the wide volume
		// plus the drifting banks.
		Assert.True(vnf.GetChildCount() >= 6, "VolumetricNoiseFog should contain wide volume + drifting banks");

		// Test invisible at 0.0
		vnf.Update(0.0f, Colors.White, Colors.White, Vector3.Zero, 0.016);
		Assert.False(vnf.Visible, "Fog should be invisible when factor <= 0");

		// Test visible with active factor
		vnf.Update(1.0f, new Color(0.8f, 0.5f, 0.3f), Colors.White, new Vector3(100, 10, 200), 0.016);
		Assert.True(vnf.Visible, "Fog should be visible when factor > 0");

		vnf.QueueFree();
	}
}
