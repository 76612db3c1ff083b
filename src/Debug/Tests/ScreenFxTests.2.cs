using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Life;
using static SelfTest.Assert;
using static Zalteno.Core.Actor.WetnessModel;

namespace Zalteno.Core.Debug.Tests
{
/// <summary>
/// The screen effects' curves and the wetness simulation, in isolation.
/// </summary>
public static class ScreenFxTests
{
	/// <summary>
	/// Test names are the failure labels the suite reports, so each one says what must hold rather
	/// than what the test does.
	/// </summary>
	public static void Register(Suite suite)
	{
		suite.Test("a comfortable day shows nothing", ComfortShowsNothing);
		suite.Test("every curve stays in 0..1", CurvesStayInRange);
		suite.Test("colder is frostier, hotter hazier", TemperatureIsMonotonic);
		suite.Test("a campfire warms and a soaking chills", FireAndWater);
		suite.Test("night is dark and a fire lights it", DarknessAndLight);
		suite.Test("fear comes from the mind and from the hunter", FearSources);
		suite.Test("the heart beats lub-dub and speeds up", HeartBeats);
		suite.Test("every preset names real channels", PresetsNameChannels);
		suite.Test("clothes soak fast and dry slowly", WetnessSoaksAndDries);
		suite.Test("warm, windy, dry air and a fire dry faster", WetnessDryingConditions);
		suite.Test("a hunter out of sight frightens only if it is coming", DreadFollowsKnowledge);
		suite.Test("a client reads hunting-me from the charge", DreadHeadingOnClient);
		suite.Test("the heart and lungs are heard only when working", BodyIsHeardWhenWorking);
		suite.Test("breath fogs in cold, humid air", BreathFogsInTheCold);
		suite.Test("the FREEZING badge agrees with the frost", FreezingMatchesFrost);
	}

	// ---- the model -----------------------------------------------------------

	static void ComfortShowsNothing()
	{
		// Zero wetness, zero fire and no torch, so 18 °C passes through unchanged and sits in the
		// band where every effect must read exactly zero.
		float temperature = ScreenFxModel.EffectiveTemperature(18f, 0f, 0f, false);
		Identical(0f, ScreenFxModel.Cold(temperature), "cold at 18 °C");
		Identical(0f, ScreenFxModel.Heat(temperature), "heat at 18 °C");
		Identical(0f, ScreenFxModel.Wind(4f), "wind at 4 m/s");
		Identical(0f, ScreenFxModel.Darkness(0.8f, -0.5f, 0.1f, 0f), "darkness at noon");
		Identical(0f, ScreenFxModel.Fear(1f, 0f, 0f), "fear at full sanity");
		Identical(0f, ScreenFxModel.Exhaustion(1f), "exhaustion at full stamina");
		Identical(0f, ScreenFxModel.LowHealth(1f), "low health at full health");
		Identical(0f, ScreenFxModel.Pain(0f), "pain at none");
	}

	/// <summary>
	/// Every curve is sampled over and past its sensible inputs, so a missing clamp shows up as a
	/// value outside 0..1.
	/// </summary>
	static void CurvesStayInRange()
	{
		// The fractions the host actually feeds in: health and sanity can
		// momentarily read a little below zero or above full.
		for (float temperature = -60f; temperature <= 60f; temperature += 0.5f)
		{
			InRange(ScreenFxModel.Cold(temperature), 0f, 1f, "cold(" + temperature + ")");
			InRange(ScreenFxModel.Heat(temperature), 0f, 1f, "heat(" + temperature + ")");
			// Wind is swept over the temperature range only to reuse the loop; -60..60 m/s covers
			// calm and anything stronger than the game produces.
			InRange(ScreenFxModel.Wind(temperature), 0f, 1f, "wind(" + temperature + ")");
		}
		// The step of 0.01 gives about 200 samples from -0.5 to 1.5, half a unit past each end of
		// the normal fraction range.
		for (float fraction = -0.5f; fraction <= 1.5f; fraction += 0.01f)
		{
			InRange(ScreenFxModel.Exhaustion(fraction), 0f, 1f, "exhaustion(" + fraction + ")");
			InRange(ScreenFxModel.LowHealth(fraction), 0f, 1f, "lowhealth(" + fraction + ")");
			InRange(ScreenFxModel.Fear(fraction, fraction, fraction), 0f, 1f, "fear(" + fraction + ")");
			// The sun input is shifted down by 0.5 and the moon input is negated, so the sweep
			// covers day and night and both moon signs.
			InRange(ScreenFxModel.Darkness(fraction - 0.5f, -fraction, fraction, fraction), 0f, 1f,
			        "darkness(" + fraction + ")");
			InRange(ScreenFxModel.HeartPulse(fraction), 0f, 1f, "heart(" + fraction + ")");
			InRange(ScreenFxModel.Lungs(fraction), 0f, 1f, "lungs(" + fraction + ")");
		}
	}

	static void TemperatureIsMonotonic()
	{
		// Climbing from frost to heat, frost only falls and haze only rises, and
		// the two cross once rather than each showing the whole time.
		float lastCold = 1f;
		// Starting at 1 and 0 puts no limit on the first sample, since neither curve can pass
		// those bounds.
		float lastHeat = 0f;
		for (float temperature = -30f; temperature <= 50f; temperature += 1f)
		{
			float cold = ScreenFxModel.Cold(temperature);
			float heat = ScreenFxModel.Heat(temperature);
			// The 1e-6 slack absorbs float rounding, so a flat stretch of the curve is not
			// reported as rising.
			True(cold <= lastCold + 1e-6f, "cold rose warming to " + temperature + " °C");
			True(heat >= lastHeat - 1e-6f, "heat fell warming to " + temperature + " °C");
			// Frost and haze must never both be nonzero, which leaves a comfortable band between
			// them where both are zero.
			False(cold > 0f && heat > 0f, "cold and heat both showing at " + temperature + " °C");
			lastCold = cold;
			lastHeat = heat;
		}
		// -18 °C and 44 °C are the points where each curve must reach full strength.
		Near(1f, ScreenFxModel.Cold(-18f), 1e-5f, "full frost at ColdFullC");
		Near(1f, ScreenFxModel.Heat(44f), 1e-5f, "full haze at HeatFullC");
	}

	static void FireAndWater()
	{
		float bitter = -8f;

		// Standing at a burning campfire in the snow is not freezing.
		float atFire = ScreenFxModel.EffectiveTemperature(bitter, 0f, 1f, false);
		// The 0.05 bound allows a trace of frost, but a full campfire must lift -8 °C clear of
		// visible cold.
		True(ScreenFxModel.Cold(atFire) < 0.05f,
		     $"standing at a fire at {bitter} °C still frosts ({ScreenFxModel.Cold(atFire):0.00})");

		// Soaked in an icy lake on a still day, it is colder.
		float soaked = ScreenFxModel.EffectiveTemperature(bitter, 1f, 0f, false);
		True(ScreenFxModel.Cold(soaked) > ScreenFxModel.Cold(bitter), "a soaking did not chill");

		// A torch in the hand is no campfire.
		float torch = ScreenFxModel.EffectiveTemperature(-20f, 0f, 0f, true);
		// A torch counts as carried light, not as a heat source: at -20 °C the frost must stay
		// above 0.8.
		True(ScreenFxModel.Cold(torch) > 0.8f, "a torch in the hand cancelled a -20 °C wind chill");
	}

	static void DarknessAndLight()
	{
		// Night, no moon, no fire: full dark.
		float night = ScreenFxModel.Darkness(-0.6f, -0.5f, 0f, 0f);
		// Only the moon input changes between night and moonlit, and only the fire input between
		// night and byFire.
		float moonlit = ScreenFxModel.Darkness(-0.6f, 0.6f, 0f, 0f);
		float byFire = ScreenFxModel.Darkness(-0.6f, -0.5f, 0f, 1f);
		True(night > 0.8f, $"a moonless night is only {night:0.00} dark");
		True(moonlit < night, "the moon did not help");
		True(byFire < 0.2f, $"standing at a fire is still {byFire:0.00} dark");

		// A storm at midday is not darkness.
		True(ScreenFxModel.Darkness(0.9f, 0f, 0.62f, 0f) < 0.3f, "a storm at noon reads as night");
	}

	static void FearSources()
	{
		// An empty mind alone in clear weather is as afraid as it gets.
		True(ScreenFxModel.Fear(0.1f, 0f, 0f) > 0.8f, "an empty mind is not afraid");

		// But the mind is only half of it: a hunter's charge over a sane
		// player still reads, and a closer one reads worse.
		True(ScreenFxModel.Fear(1f, 1f, 0f) > 0.9f, "a hunter on top of a sane player is not frightening");
		// Sanity stays full, so any rise here comes from the hunter's closeness alone.
		True(ScreenFxModel.Fear(1f, 0.3f, 0f) < ScreenFxModel.Fear(1f, 0.8f, 0f), "closer is not worse");

		// Night and storm add to it.
		True(ScreenFxModel.Fear(0.4f, 0f, 0.9f) > ScreenFxModel.Fear(0.4f, 0f, 0f), "the dark does not add to it");
	}

	static void HeartBeats()
	{
		// lub-dub, then quiet: the beat's insistence falls as it plays out.
		float lub = ScreenFxModel.HeartPulse(0.05f);
		// Samples fall at 0.05, 0.14, 0.22 and 0.6 of one beat, so the dub peak is lower than the
		// lub, the gap lies between them, and the rest is the lowest.
		float gap = ScreenFxModel.HeartPulse(0.14f);
		float dub = ScreenFxModel.HeartPulse(0.22f);
		float rest = ScreenFxModel.HeartPulse(0.6f);
		True(lub > dub && dub > gap && gap > rest, $"beat shape lub {lub:0.00} gap {gap:0.00} dub {dub:0.00} rest {rest:0.00}");

		// Terror raises the pulse, exhaustion the breath.
		True(ScreenFxModel.HeartRate(1f, 0f, 0f, 0f) > ScreenFxModel.HeartRate(0f, 0f, 0f, 0f) + 60f,
		     "terror barely raises the pulse");
		// Rest must be at least doubled at full exhaustion; the heart test instead needs an
		// absolute gain of over 60.
		True(ScreenFxModel.BreathRate(1f, 0f, 0f) > ScreenFxModel.BreathRate(0f, 0f, 0f) * 2f,
		     "exhaustion barely raises the breath");
	}

	static void PresetsNameChannels()
	{
		// A typo in a preset would otherwise die silently against the
		// dictionary miss the model relies on.
		foreach ((string name, System.Collections.Generic.Dictionary<string, float> preset) in ScreenEffects.Presets)
		{
			foreach (string channel in preset.Keys)
			{
				bool known = System.Array.IndexOf(ScreenEffects.ChannelNames, channel) >= 0
				             || channel == "heart" || channel == "lungs";
				False(!known, "preset '" + name + "' names '" + channel + "', which is not a channel");
			}
		}
	}

	// ---- the wetness simulation -------------------------------------------------

	// A mild field day: 15 °C, a breath of wind, moderate damp, no fire.
	static Exposure Mild(bool swimming = false, bool wading = false, float rain = 0f) =>
		new Exposure(swimming, wading, rain, 0f, 15f, 3f, 0.6f, 0f);

	/// <summary>
	/// Fixed 0.1 s steps, so 600 s is about 6000 steps; the thresholds below are tuned to this step
	/// size.
	/// </summary>
	static float Run(float wetness, Exposure exposure, float seconds)
	{
		for (float t = 0f; t < seconds; t += 0.1f)
			wetness = Step(wetness, in exposure, 0.1f);
		return wetness;
	}

	static void WetnessSoaksAndDries()
	{
		// In the lake: fully wet in a few seconds.
		float soaked = Run(0f, Mild(swimming: true), 3f);
		// 99 rather than 100 leaves room for the last step falling just short of the cap.
		True(soaked >= 99f, $"three seconds of swimming leaves the clothes at {soaked:0}");

		// Out on a mild day: dry again within ten minutes, but not in one.
		float oneMinute = Run(soaked, Mild(), 60f);
		True(oneMinute > 60f, $"a minute out of the lake has dried them to {oneMinute:0}: too fast");
		float tenMinutes = Run(soaked, Mild(), 600f);
		True(tenMinutes < 1f, $"ten minutes on a mild day leaves {tenMinutes:0}: never dries");

		// Wading soaks the legs alone.
		float wadedLegs = Run(0f, Mild(wading: true), 30f);
		// Wading alone settles in the 44..45 band and goes no higher, however long it lasts.
		InRange(wadedLegs, 44f, 45f, "wading soaks the legs, not the rest");

		// Still wading, the legs stay wet while the rest of it dries.
		float standing = Run(soaked, Mild(wading: true), 600f);
		// Starting soaked while still wading, drying stops at the legs' share, and 44.99 allows
		// for float rounding.
		True(standing >= 44.99f, "wading holds the legs wet while the rest dries");

		// Rain wets too, more slowly than a lake.
		float downpour = Run(0f, Mild(rain: 1f), 120f);
		True(downpour > 70f, $"two minutes of downpour leaves only {downpour:0}");

		// A dry day with nothing wet does nothing.
		Identical(0f, Run(0f, Mild(), 60f), "a dry day wets nothing");

		// The flag has hysteresis: soaked at cut-in, kept until it nearly dries.
		True(Soaked(45f, false) && !Soaked(35f, false),
		     "soaked threshold");
		// Not yet soaked, the flag switches on somewhere between 35 and 45; once on, it holds down
		// to somewhere between 25 and 35.
		True(Soaked(35f, true) && !Soaked(25f, true),
		     "soaked hysteresis");

		// The meter never leaves its range, however long it is exposed.
		float clamped = Run(0f, Mild(swimming: true, rain: 1f), 60f);
		// Lake and full rain together for a minute push hardest against the 100 cap.
		InRange(clamped, 0f, 100f, "the meter stays in range");
	}

	static void WetnessDryingConditions()
	{
		Exposure warm = Mild();
		float baseline = Drying(in warm);

		// Each case changes one field of the mild baseline, so any change in drying comes from
		// that factor alone.
		Exposure hot = warm;
		hot.TemperatureC = WetnessModel.WarmC + 15f;
		True(Drying(in hot) > baseline, "heat does not speed drying");

		Exposure frosty = warm;
		frosty.TemperatureC = WetnessModel.CoolC - 5f;
		// Five degrees below CoolC must at least halve the drying rate.
		True(Drying(in frosty) < baseline * 0.5f, "frost dries as fast as a mild day");

		Exposure windy = warm;
		windy.WindSpeed = WetnessModel.WindyMs + 5f;
		True(Drying(in windy) > baseline, "wind does not speed drying");

		Exposure humid = warm;
		humid.Humidity = 1f;
		True(Drying(in humid) < baseline, "saturated air dries as fast");

		Exposure byFire = warm;
		byFire.FireWarmth = 1f;
		// The 0.9 factor lets the fire's gain fall slightly short of FireBoost over the baseline,
		// to allow for other terms.
		True(Drying(in byFire) > baseline * WetnessModel.FireBoost * 0.9f, "a fire barely helps");

		// But nothing dries underwater, and frost still leaves you wet for a
		// while on a still, damp, freezing evening.
		Exposure underwater = warm;
		underwater.Swimming = true;
		Identical(0f, Drying(in underwater), "nothing dries underwater");

		Exposure cold = warm;
		cold.TemperatureC = -8f;
		cold.Humidity = 0.8f;
		// Starting from Max, 300 s at -8 °C and humidity 0.8 must leave more than 40.
		float slow = Run(WetnessModel.Max, cold, 5f * 60f);
		True(slow > 40f, $"five minutes wet at -8 °C dried to {slow:0}: cold should keep you wet");
	}

	// ---- the dread ---------------------------------------------------------------

	static void DreadFollowsKnowledge()
	{
		// A hunter nobody has seen, standing over them, frightens no one.
		Identical(0f, Dread.Weight(0.9f, seen: false, heard: false), "an unseen, idle hunter counts");

		// Heard is worth some fear, but far less than seen.
		True(Dread.Weight(0.9f, seen: false, heard: true) > 0f, "a hunter heard coming does not count");
		True(Dread.Weight(0.9f, seen: true, heard: false) > Dread.Weight(0.9f, seen: false, heard: true),
		     "heard is worse than seen");

		// And closer is worse than further, however it is known.
		True(Dread.Weight(0.9f, true, false) > Dread.Weight(0.3f, true, false), "closer is not worse");

		// Charging over the player, seen, is the top.
		Identical(1f, Dread.Weight(1f, true, false), "a hunter in view on top of the player");
	}

	/// <summary>
	/// Home and Position are the same point and the herd is 0, so only yaw and state vary between
	/// cases.
	/// </summary>
	static AnimalRecord HunterAt(Vector3 at, float yaw, AnimalState state) =>
		new()
		{
			Id = AnimalId.Make(0, 0, 0),
			Species = new AnimalSpecies { Id = "test" },
			Home = at,
			Herd = 0,
			Position = at,
			Yaw = yaw,
			State = state,
		};

	static void DreadHeadingOnClient()
	{
		// With yaw 0 the hunter must face the player, who stands 10 m away along -Z; yaw π faces
		// the other way.
		Vector3 player = new(0f, 0f, -10f);

		// Charging straight at the player, as a client sees it: hunting.
		True(Dread.IsHunting(HunterAt(Vector3.Zero, yaw: 0f, AnimalState.Attack), player, 1L, host: false),
		     "charging straight at the player is not hunting");

		// Charging away from the player: not hunting, however fast it runs.
		False(Dread.IsHunting(HunterAt(Vector3.Zero, yaw: Mathf.Pi, AnimalState.Attack), player, 1L, host: false),
		      "charging away counts as hunting the player");

		// Wandering toward the player: not hunting.
		False(Dread.IsHunting(HunterAt(Vector3.Zero, yaw: 0f, AnimalState.Wander), player, 1L, host: false),
		      "wandering toward the player counts as hunting");

		// The host goes by the quarry instead.
		AnimalRecord stalking = HunterAt(Vector3.Zero, yaw: 0f, AnimalState.Stalk);
		// The host ignores heading and compares the quarry's player id with the local id, 1 here.
		stalking.Target = Quarry.Player(2L);
		False(Dread.IsHunting(stalking, player, 1L, host: true), "the host counts a hunt aimed at another player");
		stalking.Target = Quarry.Player(1L);
		True(Dread.IsHunting(stalking, player, 1L, host: true), "the host misses a hunt aimed at this player");
	}

	static void BodyIsHeardWhenWorking()
	{
		// At rest there is nothing to listen for.
		Identical(0f, ScreenFxModel.HeartAudibility(0f, 0f, 0f, 0f), "a resting heart is heard");
		Identical(0f, ScreenFxModel.BreathAudibility(0f, 0f), "resting breath is heard");

		// Terror, blood loss and exhaustion each make it audible on their own.
		True(ScreenFxModel.HeartAudibility(fear: 0.9f, 0f, 0f, 0f) > 0.5f, "terror's heart is not heard");
		True(ScreenFxModel.HeartAudibility(0f, bleeding: 0.9f, 0f, 0f) > 0.5f, "a bleeding-out heart is not heard");
		True(ScreenFxModel.BreathAudibility(exhaustion: 1f, 0f) > 0.9f, "an exhausted pant is not heard");

		// And exhaustion is heard more than fear.
		True(ScreenFxModel.BreathAudibility(0f, fear: 1f) < ScreenFxModel.BreathAudibility(1f, 0f),
		     "fear pants louder than running out");

		for (float fraction = 0f; fraction <= 1f; fraction += 0.05f)
		{
			InRange(ScreenFxModel.HeartAudibility(fraction, fraction, fraction, fraction), 0f, 1f,
			        "heart audibility(" + fraction + ")");
			InRange(ScreenFxModel.BreathAudibility(fraction, fraction), 0f, 1f,
			        "breath audibility(" + fraction + ")");
		}

		// The dub arrives after the gap, on the louder of the two sounds.
		float gap = ScreenFxModel.HeartPulse(0.14f);
		True(ScreenFxModel.HeartPulse(0.22f) > gap, "the dub sound is not on the dub pulse");

		// The exhale begins when the lungs are full, and only then.
		Identical(-1f, ScreenFxModel.ExhaleProgress(0.20f), "breathing in counts as exhaling");
		InRange(ScreenFxModel.ExhaleProgress(0.401f), 0f, 0.01f, "exhale start");
		True(ScreenFxModel.Lungs(0.4f) > 0.99f, "the lungs are not full when the exhale starts");
	}

	static void BreathFogsInTheCold()
	{
		// No cold, no vapour.
		Identical(0f, BreathVapour.Amount(15f, 0.6f), "breath fogs on a mild day");

		// Colder and damper both fog more.
		True(BreathVapour.Amount(2f, 0.6f) > 0f, "breath does not fog at 2 °C");
		True(BreathVapour.Amount(-10f, 0.6f) > BreathVapour.Amount(2f, 0.6f),
		     "colder does not fog more");
		True(BreathVapour.Amount(0f, 1f) > BreathVapour.Amount(0f, 0.2f), "humid air does not fog more");
		InRange(BreathVapour.Amount(-40f, 1f), 0f, 1f, "fog amount in range");
	}

	static void FreezingMatchesFrost()
	{
		// The badge appears once the frost plainly shows, so the two
		// agree the moment the screen tells someone they are cold.
		InRange(ScreenFxModel.Cold(-4f), 0.2f, 0.5f, "frost at the moment the badge appears");

		// Hysteresis: on below the on-threshold, off only once it climbs clear.
		False(ScreenFxModel.Freezing(4f, false), "freezing with no frost on the screen");
		// Switching on needs the effective temperature between -5 °C (on) and -3 °C (off).
		True(ScreenFxModel.Freezing(-5f, false), "-5 °C effective is not freezing");
		False(ScreenFxModel.Freezing(-3f, false), "-3 °C switches the badge on");
		// Once on, the badge holds at -2 °C and drops somewhere between -2 °C and 0 °C.
		True(ScreenFxModel.Freezing(-2f, true), "the badge drops out inside its hysteresis");
		False(ScreenFxModel.Freezing(0f, true), "the badge stays on above its off threshold");

		// And a soaking is what leaves players freezing at -1 °C on a still day.
		float soaked = ScreenFxModel.EffectiveTemperature(-1f, 1f, 0f, false);
		// Full wetness must drag -1 °C below the badge's on-threshold with no wind.
		True(ScreenFxModel.Freezing(soaked, false), "soaked at -1 °C is not freezing");

		// A fire brings a player back well clear of the frost.
		float warmed = ScreenFxModel.EffectiveTemperature(-15f, 0f, 1f, false);
		False(ScreenFxModel.Freezing(warmed, false), "standing at a campfire at -15 °C is freezing");
	}
}
}
