/*
 * Tests fog at several layers: raw Godot fog resources and nodes, the celestial controller's
 * dusk-fog curve and event-day schedule, the volumetric noise fog component, valley mist from the
 * weather field, the environment fog the controller writes from that mist, and how fog caps what
 * mobs can see. Each test builds its own objects, drives them through public calls, asserts on the
 * results and then frees the nodes it made. Order matters in several places: override properties
 * such as ForceDuskFog or ValleyMist are set before the method that reads them, and
 * UpdateSunAndMoon runs before UpdateEnvironment.
 */
using System;
using Godot;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests
{
	public static class FogTests
	{
		/// <summary>
		/// Each test method is handed to the suite under the name it reports with; the suite
		/// decides when and how they run.
		/// </summary>
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test("fog material and noise texture 3d instantiation", TestFogMaterial);
			suite.Test("fog volume node creation with noise material", TestFogVolumeNode);
			suite.Test("compute dusk fog factor curve", TestComputeDuskFogFactor);
			suite.Test("special dusk fog event scheduling and day occurrence", TestSpecialDuskFogEvent);
			suite.Test("volumetric noise fog component update and visibility", TestVolumetricNoiseFog);
			suite.Test("valley and shore mist field radiation burn-off", TestValleyMistField);
			suite.Test("valley mist celestial environment height ceiling and falloff", TestValleyMistCelestial);
            suite.Test("mobs see no further than the player through the dusk fog and a whiteout", MobsAreBlindedByMurk);
		}

		/// <summary>
		/// Builds a fog material whose density comes from a 32 by 32 by 32 seamless 3D noise
		/// texture; nothing is rendered, so only the construction and property assignment are
		/// checked.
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

			var noiseTex = new NoiseTexture3D
			{
				Width = 32,
				Height = 32,
				Depth = 32,
				Seamless = true,
				Noise = noise
			};

			var material = new FogMaterial
			{
				Density = 1.0f,
				Albedo = new Color(0.7f, 0.75f, 0.85f, 1.0f),
				Emission = new Color(0.05f, 0.05f, 0.08f, 1.0f),
				HeightFalloff = 0.2f,
				EdgeFade = 0.15f,
				DensityTexture = noiseTex
			};

			SelfTest.Assert.True(material != null, "FogMaterial should be instantiated");
			SelfTest.Assert.True(material?.DensityTexture != null, "DensityTexture should be assigned");
			SelfTest.Assert.Equal(1.0f, material?.Density ?? 0, "Density should match");
		}

		private static void TestFogVolumeNode()
		{
			// Godot nodes are not reference counted, so this node is created outside any scene
			// tree and released by hand with the QueueFree call at the end.
			var fogVol = new FogVolume
			{
				Size = new Vector3(100f, 20f, 100f),
				Shape = RenderingServer.FogVolumeShape.Box
			};

			SelfTest.Assert.True(fogVol != null, "FogVolume should be instantiated");
			SelfTest.Assert.Equal(new Vector3(100f, 20f, 100f), fogVol?.Size ?? Vector3.Zero, "Size should match");

			fogVol?.QueueFree();
		}

        static void TestComputeDuskFogFactor()
        {
            // Hours are fractional 24-hour clock values; together the probes pin the curve's
            // shape: zero through the afternoon, a ramp near 18:00, peak at 19:00, a night
            // plateau, a pre-dawn recession and zero by 08:00.
            var controller = new Zalteno.Core.World.Sky.CelestialController();

            // 1. Daytime (noon, 12:00) = 0.0 fog
            float fogDay = controller.ComputeDuskFogFactor(12.0f);
            SelfTest.Assert.Equal(0.0f, fogDay, "noon should have 0 dusk fog factor");

            // 2. Late afternoon (17:00) = still 0.0 fog
            float fogEvening = controller.ComputeDuskFogFactor(17.0f);
            SelfTest.Assert.Equal(0.0f, fogEvening, "17:00 should have 0 dusk fog factor");

            // 3. Sunset transition (18:00) = rising fog
            float fogSunset = controller.ComputeDuskFogFactor(18.0f);
            // 18:00 sits mid-ramp, so only a band is required here rather than an exact value.
            SelfTest.Assert.True(fogSunset > 0.3f && fogSunset < 0.7f, $"18:00 should be ramping in: got {fogSunset}");

            // 4. Peak dusk / dark (19:00) = 1.0 fog
            float fogDark1 = controller.ComputeDuskFogFactor(19.0f);
            SelfTest.Assert.Equal(1.0f, fogDark1, "19:00 should be peak dusk (1.0)");

            // 5. Deep night (22:00) = still fogged
            float fogNight = controller.ComputeDuskFogFactor(22.0f);
            SelfTest.Assert.True(fogNight > 0.8f && fogNight <= 1.0f, $"22:00 night fog should linger: got {fogNight}");

            // 6. Night (02:00) = 0.85 fog
            float fogMidnight = controller.ComputeDuskFogFactor(2.0f);
            SelfTest.Assert.Near(0.85f, fogMidnight, 0.01f, "02:00 midnight fog factor should be 0.85");

            // 7. Pre-dawn (05:00) = receding
            float fogDawn = controller.ComputeDuskFogFactor(5.0f);
            SelfTest.Assert.True(fogDawn > 0.0f && fogDawn < 0.5f, $"05:00 dawn fog should be receding: got {fogDawn}");

            // 8. Morning (08:00) = 0.0 fog
            float fogMorning = controller.ComputeDuskFogFactor(8.0f);
            SelfTest.Assert.Equal(0.0f, fogMorning, "08:00 morning should have 0 dusk fog factor");

            // 9. Forced fog override
            controller.ForceDuskFog = true;
            controller.DuskFogIntensity = 0.75f;
            SelfTest.Assert.Equal(0.75f, controller.ComputeDuskFogFactor(12.0f), "ForceDuskFog should override time");

            controller.QueueFree();
        }

        static void TestSpecialDuskFogEvent()
        {
            // IsDuskFogEventDay is static and depends only on day and seed, so equal inputs must
            // always give equal answers; day 1 is excluded for two different seeds, and day 0 is
            // rejected as well.
            int seed = 1337;

            // 1. Day 1 is never an event day
            SelfTest.Assert.False(CelestialController.IsDuskFogEventDay(1, seed), "Day 1 must not be an event day for seed 1337");
            SelfTest.Assert.False(CelestialController.IsDuskFogEventDay(1, 42), "Day 1 must not be an event day for seed 42");
            SelfTest.Assert.False(CelestialController.IsDuskFogEventDay(0, seed), "Day <= 0 must not be an event day");

            // 2. Deterministic checks: call scheduling twice
            bool event1 = CelestialController.IsDuskFogEventDay(3, seed);
            bool event2 = CelestialController.IsDuskFogEventDay(3, seed);
            SelfTest.Assert.Equal(event1, event2, "Special event scheduling must be deterministic");

            // 3. Scan 120 days to assert roughly 25% occurrence rate (28 to 32 events)
            int seed2 = 1337;
            int count = 0;
            // lastDay carries the previous day's result through the loop, so an event following an
            // event fails the assertion inside the branch.
            bool lastDay = false;

            for (int d = 1; d <= 120; d++)
            {
                bool isEvent = CelestialController.IsDuskFogEventDay(d, seed2);
                if (isEvent)
                {
                    count++;
                     SelfTest.Assert.False(lastDay, $"Days {d - 1} and {d} must not be consecutive event days");
                }
                lastDay = isEvent;
            }

            // 28 to 32 events out of 120 days is roughly 23 to 27 percent.
            SelfTest.Assert.True(count >= 28 && count <= 32, $"Expected ~30 events over 120 days, got {count}");

            // 4. Test GetDaysUntilNextEvent on Day 1
            int days = CelestialController.GetDaysUntilNextEvent(1, seed2);
            // From day 1 the next event must be a positive number of days away, no more than 4.
            SelfTest.Assert.True(days > 0 && days <= 4, $"Next event from day 1 should be within 4 days, got {days}");

            // 5. IsEventDay on a controller with an editor day of year
            var controller = new CelestialController { EditorDayOfYear = 1 };
            SelfTest.Assert.False(controller.IsEventDay(1), "Normal Day 1 should not be an event day");
            controller.ForceSpecialEvent = true;
            SelfTest.Assert.True(controller.IsEventDay(1), "ForceSpecialEvent must force event day");

            // 6. Test ForceDuskFog forces event day
            controller.ForceSpecialEvent = false;
            controller.ForceDuskFog = true;
            SelfTest.Assert.True(controller.IsEventDay(1), "ForceDuskFog must also force event day");

            controller.QueueFree();
        }

        static void TestVolumetricNoiseFog()
        {
            var fog = new VolumetricNoiseFog();
            // InitializeFogVolumes must run before Update; it creates the child volumes, and at
            // least six are expected: one wide volume plus several drifting banks.
            fog.InitializeFogVolumes();

            SelfTest.Assert.True(fog.GetChildCount() >= 6, "VolumetricNoiseFog should contain wide volume + drifting banks");

            // Empty / Invisible update
            fog.Update(0.0f, Colors.White, Colors.White, Vector3.Zero, 0.016);
            SelfTest.Assert.False(fog.Visible, "Fog should be invisible when factor <= 0");

            // Visible update
            Color fogCol = new Color(0.8f, 0.5f, 0.3f, 1.0f);
            fog.Update(1.0f, fogCol, Colors.White, new Vector3(100, 10, 200), 0.016);
            SelfTest.Assert.True(fog.Visible, "Fog should be visible when factor > 0");

            // Stacked peak density: base density + bank density + linear fog amount
			float stackedDensity = fog.BaseDensity * 2.55f + fog.BankDensity * 1.10f + 0.011f;
            SelfTest.Assert.True((3.0f / stackedDensity) >= 5.0f, $"Peak dusk fog visibility ({3.0f/stackedDensity:0.0} m) must be >= 5 m");

            fog.QueueFree();
        }
		private static void TestValleyMistField()
		{
			// A terrain field from seed 1337 with the archipelago preset drives a weather field;
			// every sample in this test is taken at the world origin.
			var terrainField = new Core.World.Gen.TerrainField(new Core.World.Gen.WorldSeed(1337), Core.World.Gen.WorldPreset.Resolve("archipelago"), true, true);
			var weatherField = new WeatherField(terrainField, 365);
			
			float worldX = 0, worldZ = 0;

			// Mist stays normalized
			float sampleTime = 2.466e+06f;
			var sample = weatherField.Sample(worldX, worldZ, sampleTime);
			SelfTest.Assert.True(sample.ValleyMist >= 0f && sample.ValleyMist <= 1f, "ValleyMist must stay normalized [0, 1]");
			
			// Sample for several days to find a foggy dawn
			bool foggyDawnFound = false;
			// Days 1, 4, 7 and so on up to 58 are tried, at most 20 samples, and the loop stops at
			// the first dawn whose mist exceeds 0.05.
			for (int day = 1; day <= 60 && !foggyDawnFound; day += 3)
			{
				// Dawn is 05:00
				float dawnTime = day * 86400f + 5f * 3600f;
				var dawnSample = weatherField.Sample(worldX, worldZ, dawnTime);
				
				if (dawnSample.ValleyMist > 0.05f)
				{
					foggyDawnFound = true;
					// This assertion always holds once the branch is taken, because the branch
					// condition already requires mist above 0.05.
					SelfTest.Assert.True(dawnSample.ValleyMist > 0f, "Dawn valley mist should be positive");
					
					// By 13:00 the mist should have burned off
					float middayTime = day * 86400f + 13f * 3600f;
					var middaySample = weatherField.Sample(worldX, worldZ, middayTime);
					// Midday is compared with that same day's dawn, so burn-off is measured within
					// one day, not across days.
					SelfTest.Assert.True(middaySample.ValleyMist <= dawnSample.ValleyMist, $"Midday valley mist ({middaySample.ValleyMist}) should burn off compared to dawn ({dawnSample.ValleyMist})");
				}
			}
			SelfTest.Assert.True(foggyDawnFound, "Should find at least one foggy dawn across 60 days");
		}

		private static void TestValleyMistCelestial()
		{
			var controller = new CelestialController();
			var worldEnv = new WorldEnvironment();
			var env = new Godot.Environment();
			worldEnv.Environment = env;
			// The controller writes its fog settings into env through this WorldEnvironment, and
			// the assertions then read env directly.
			controller.EnvironmentRef = worldEnv;

			var sun = new DirectionalLight3D();
			controller.SunLight = sun;

			// 1. Check absence gate (ValleyMist = 0)
			controller.ValleyMist = 0f;
			controller.Fogginess = 0f;
			controller.UpdateSunAndMoon(12.0f, 80, 365, new Vector3(0, 30, 0));
			controller.UpdateEnvironment(12.0f, new Vector3(0, 30, 0), 0.016);

			// With both ValleyMist and Fogginess at 0, no height fog is written at all.
			SelfTest.Assert.Equal(0f, env.FogHeight, "FogHeight should be 0 without valley mist");
			SelfTest.Assert.Equal(0f, env.FogHeightDensity, "FogHeightDensity should be 0 without valley mist");

			// 2. Set dense valley mist (ValleyMist = 0.8)
			controller.ValleyMist = 0.8f;
			controller.Fogginess = 0.8f;
			// Evaluate at dawn with the player low in the valley
			controller.UpdateSunAndMoon(6.0f, 80, 365, new Vector3(0, 4.0f, 0));
			controller.UpdateEnvironment(6.0f, new Vector3(0, 4.0f, 0), 0.016);

			// Assert ceiling is set
			float baseY = 0f;
			// The ceiling is 16 + (32 - 16) × 0.8 = 28.8 m above a base of 0.
			float expectedCeiling = baseY + Mathf.Lerp(16f, 32f, 0.8f);
			SelfTest.Assert.Near(expectedCeiling, env.FogHeight, 0.01f, "FogHeight should match mist ceiling");

			// Assert density is dense below the ceiling
			SelfTest.Assert.True(env.FogHeightDensity > 0.04f, $"FogHeightDensity ({env.FogHeightDensity}) should reflect dense mist below ceiling");

			// Assert sun scatter is boosted by valley mist
			SelfTest.Assert.True(env.FogSunScatter > 0.05f, $"FogSunScatter ({env.FogSunScatter}) should catch morning low-sun glow");
			SelfTest.Assert.True(env.FogSkyAffect <= 0.25f, $"FogSkyAffect ({env.FogSkyAffect}) should preserve clear dawn sky overhead instead of turning into a flat grey dome");

			// Calculate visibility (v = 3.0 / effective_fog_density)
			float vis = 3.0f / env.FogDensity;
			// Visibility is 3 divided by FogDensity, so staying under 300 m means FogDensity must
			// be above 0.01.
			SelfTest.Assert.True(vis < 300.0f, $"Valley visibility ({vis}m) should be limited by mist pool");

			// Move player up to a high mountain summit
			controller.UpdateEnvironment(6.0f, new Vector3(0, 150, 0), 0.016);
			float mountainVis = 3.0f / env.FogDensity;
			SelfTest.Assert.True(mountainVis > 2000.0f, $"Mountain visibility ({mountainVis}m) should stay clear looking down onto mist");

			// Cleanup
			worldEnv.Environment = null;
			env.Dispose();
			sun.QueueFree();
			controller.QueueFree();
			worldEnv.QueueFree();
		}

        /// <summary>
        /// Mobs see no further than the murk in their patch allows, and a torch shows the
        /// player a little further.
        /// </summary>
        static void MobsAreBlindedByMurk()
        {
			// Going by these assertions, MurkSight takes a dusk-fog amount and a whiteout amount.
			// Clear air returns infinity, full dusk fog gives 18 m, full whiteout gives 14 m, and
			// when both are present the shorter distance wins.
			SelfTest.Assert.True(float.IsPositiveInfinity(Actor.Mind.Senses.MurkSight(0f, 0f)), "clear air should not limit sight");
			SelfTest.Assert.True(Actor.Mind.Senses.MurkSight(0.1f, 0f) > 200f, "a trace of dusk fog should not limit any species");
            float half = Actor.Mind.Senses.MurkSight(0.5f, 0f);
            float dusk = Actor.Mind.Senses.MurkSight(0.85f, 0f);
            float whiteout = Actor.Mind.Senses.MurkSight(1f, 0f);
            SelfTest.Assert.True(half > dusk && dusk > whiteout, $"sight should shrink as the fog thickens: {half} {dusk} {whiteout}");
            SelfTest.Assert.Near(18f, whiteout, 0.01f, "peak dusk fog sight");
            SelfTest.Assert.Near(14f, Actor.Mind.Senses.MurkSight(0f, 1f), 0.01f, "full whiteout sight");
            SelfTest.Assert.Near(14f, Actor.Mind.Senses.MurkSight(1f, 1f), 0.01f, "the thicker murk wins");

            Zalteno.Core.World.Life.AnimalSpecies wolf = Zalteno.Core.World.Life.AnimalDatabase.Get("wolf");
            // The torch presence is a copy of the player made with the with expression, differing
            // only in Lit. The dark ambience uses daylight at 19:30 and an infinite sight limit;
            // dusky copies it with the limit set to the 18 m whiteout value.
            Actor.Mind.Presence player = Actor.Mind.Senses.PlayerPresence(2L, Vector3.Zero, Vector3.Zero,
                false, false, false, false, false, false, false, 1f);
            Actor.Mind.Presence torch = player with { Lit = true };
            var dark = new Actor.Mind.Ambience(Actor.Mind.Senses.DaylightAt(19.5f), Vector2.Zero, 0f, 0f,
                float.PositiveInfinity);
            var dusky = dark with { SightLimit = whiteout };

            // Each SightReach call gets a freshly read copy of the wolf's perception profile.
            var profile = wolf.Perception;
            SelfTest.Assert.True(Actor.Mind.Senses.SightReach(in profile, in player, in dark) > 25f,
                "a wolf at dusk should see a player 25 m+ off in clear air");
            profile = wolf.Perception;
            SelfTest.Assert.True(Actor.Mind.Senses.SightReach(in profile, in player, in dusky) <= whiteout + 0.01f,
                "a wolf should not see further than the dusk fog allows");
            profile = wolf.Perception;
            float lit = Actor.Mind.Senses.SightReach(in profile, in torch, in dusky);
            // With the 18 m limit, a torch must lift the wolf's reach above 18 m but no higher
            // than 18 × 1.4 = 25.2 m, plus a small tolerance.
            SelfTest.Assert.True(lit > whiteout && lit <= whiteout * 1.4f + 0.01f,
                $"a torch should show a little further through the fog: {lit}");

            // The same number reaches the mobs through the celestial controller.
            var sky = SelfTest.AutoFree(new Zalteno.Core.World.Sky.CelestialController());
            SelfTest.Assert.Equal(0f, sky.DuskFogFactorNow(12f), "no dusk fog at noon");
            sky.ForceDuskFog = true;
            sky.DuskFogIntensity = 1f;
            SelfTest.Assert.Equal(1f, sky.DuskFogFactorNow(12f), "forced dusk fog reaches the mobs");
        }
    }
}
