using Godot;
using System;
using Zalteno.Core.Actor.Body;
using WetnessModel = Zalteno.Core.Actor.WetnessModel;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// Tests the physical screen feedback from what it does to numbers, never from
/// what a curve looks like reasonable: these values had to be reasoned about
/// anyway, to choose their ranges. A curve reversed, a state switches that did not switch, two
/// channels climbing by the same amount, or an effect showing where it belongs to nobody else.
/// </summary>
public static class ScreenFxTests
{
    public static void Register(SelfTest.Suite suite)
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
        suite.Test("warm, windy, dry air and a fire dry faster",
            WetnessDryingConditions);
        suite.Test("wetness countdown predicts time until dry and drops sharply beside fire heat",
            WetnessCountdownRespondsToFire);
        suite.Test("a hunter out of sight frightens only if it is coming", DreadFollowsKnowledge);
        suite.Test("a client reads hunting-me from the charge", DreadHeadingOnClient);

        // The two running effects must make a working body HEARD, not just seen: you are
        // the one carrying them, and a person near you hears you breathe and your heart.
        suite.Test("the heart and lungs are heard only when working", BodyIsHeardWhenWorking);

        suite.Test("breath fogs in cold, humid air", BreathFogsInTheCold);

        // The badges are announcements; each has to agree with the frost it stands
        // for, or hysteresis shows one without the other.
        suite.Test("the FREEZING badge agrees with the frost", FreezingMatchesFrost);
        suite.Test("overheating matches heat haze and burn adds heat boost",
            OverheatingMatchesHaze);

        // Clothes keep the cold out without cooking the wearer on a warm day, so the
        // overheating badge can clear once the player is dressed.
        suite.Test("clothes keep the cold out but do not cook a mild day", ClothesDoNotCook);

        suite.Test("lens drops ride the air past the camera", LensDropsRideTheAir);
        suite.Test("the lens catches the rain it moves into", LensCatchesRain);

        // High speed ramps tunnel vision from a clean onset to full.
        suite.Test("high speed ramps tunnel vision from onset to full", SpeedTunnelVision);
        suite.Test("tumble and free-fall curves stay quiet normally and ramp when active",
            TumbleAndFallCurves);
    }

    // ---- Tumble and free-fall ---------------------------------------------
    //
    // Read from the numbers, not from looks: inactive is exactly zero (the
    // renderer can skip it), a tripped tumble holds a base strength and ramps
    // to 1, and a standard hop (KnockbackUpSpeed) shows no fall effect.

    private static void TumbleAndFallCurves()
    {
        // ---- Tumble: rest and no-active are all zero; triggered floors at base ------
        Assert.Near(0f, ScreenFxModel.Tumble(false, 12f), 1e-6f,
            "not tripped shows no tumble effect");
        // A tripped tumble holds 0.55 at zero speed and reaches 1 at 8, while an untripped one is
        // exactly 0.
        Assert.Near(0.55f, ScreenFxModel.Tumble(true, 0f), 1e-4f,
            "tripped at rest holds base strength");
        // A tumble at its maximum recorded angular speed (TumbleMaxSpeed=8) reaches 1.
        Assert.Near(1f, ScreenFxModel.Tumble(true, 8f), 1e-4f,
            "tripped at full speed reaches 1");
        // And it ramps in between rather than jumping the instant it starts.
        Assert.True(ScreenFxModel.Tumble(true, 4f) > 0.55f,
            "faster tumble ramps above base");

        // ---- Fumble: zero is quiet, and it tracks the grace strength ----------------
        Assert.Near(0f, ScreenFxModel.Fumble(0f), 1e-6f,
            "no fumble stays quiet");
        // Fumble passes its input straight through inside 0..1 and clamps above that.
        Assert.Near(0.5f, ScreenFxModel.Fumble(0.5f), 1e-6f,
            "fumble follows recovery strength");
        Assert.Near(1f, ScreenFxModel.Fumble(1.5f), 1e-6f,
            "fumble clamps to 1");

        // ---- Fall: downward speed ramps none at rest to 1 at terminal speed ---------
        Assert.Near(0f, ScreenFxModel.Fall(0f), 1e-6f,
            "zero downward speed shows no fall effect");
        // A standard KnockbackUpSpeed=8 hop reaches it with zero fall visible,
        // so the game's own bursts stay clean.
        Assert.Near(0f, ScreenFxModel.Fall(8f), 1e-6f,
            "at onset (normal hop) shows no fall effect");
        // Mid-curve ramps up meaningfully, not a hard step.
        Assert.InRange(ScreenFxModel.Fall(18f), 0.3f, 0.7f,
            "mid-fall ramps smoothly");
        // Terminal speed reaches 1.
        Assert.Near(1f, ScreenFxModel.Fall(28f), 1e-4f,
            "terminal fall reaches 1");
    }

    // ---- Ground -----------------------------------------------------------

    private static void LensDropsRideTheAir()
    {
        // The lens wears what the body is doing to the air, which over ground is
        // exactly the view. Still air wets the lens with a bead where the tears
        // are; a breeze not yet strong enough to drag one off leaves it alone; a
        // hard one pulls it across the glass and parts it going the way the wind
        // runs; and the air only counts relative to the camera.
        Basis basis = Basis.Identity;
        // The identity basis makes camera axes the world axes, so +X is screen right and -Z is
        // straight ahead.
        var (still, stillSpread) = ScreenFxModel.LensFlow(Vector3.Zero, Vector3.Zero, basis);
        Assert.True(still.Length() < 1e-6f, "still air moves no drop");
        Assert.Near(0f, stillSpread, 1e-6f, "and spreads none");

        // 2 m/s across must give zero drift, because below some speed a bead holds.
        var (gentle, _) = ScreenFxModel.LensFlow(new Vector3(2f, 0f, 0f), Vector3.Zero, basis);
        Assert.True(gentle.Length() < 1e-6f,
            "a light breeze cannot pull a bead off the glass");

        // 15 m/s across the camera should drift, but not spread.
        var (driven, spread) = ScreenFxModel.LensFlow(new Vector3(15f, 0f, 0f), Vector3.Zero, basis);
        // 15 m/s along +X must drift right by more than 0.3, with no vertical part.
        Assert.True(driven.X > 0.3f && Mathf.Abs(driven.Y) < 1e-4f,
            $"a gale from the left drags drops to the right ({driven})");

        Assert.Near(0f, spread, 1e-6f, "a pure crosswind does not part round the lens");

        // The camera moving at -15 through still air must equal a +15 wind on a still camera, so
        // the relative air alone counts.
        var (standingStill, _) = ScreenFxModel.LensFlow(Vector3.Zero, new Vector3(-15f, 0f, 0f), basis);
        Assert.True((standingStill - driven).Length() < 1e-4f,
            "only the air relative to the camera counts");

        // Driving dead ahead at 25 m/s through still air says nothing sideways
        // but a great deal about pace.
        var (upwind, parts) = ScreenFxModel.LensFlow(Vector3.Zero, new Vector3(0f, 0f, -25f), basis);
        Assert.True(upwind.Length() < 1e-4f, "driving straight ahead drifts nothing sideways");
        // A 25 m/s relative headwind must spread the drops between 0.8 and 1.1, while a tailwind
        // spreads none.
        Assert.True(parts > 0.8f && parts <= 1.1f,
            $"but streams the drops out from the middle ({parts})");

        // And the other way round: air from behind never spreads the lens.
        var (withTheWind, partsBehind) = ScreenFxModel.LensFlow(Vector3.Zero, new Vector3(0f, 0f, 25f), basis);
        Assert.Near(0f, partsBehind, 1e-6f, "air from behind does not spread the lens");

        var (crossWind, _) = ScreenFxModel.LensFlow(new Vector3(80f, 0f, 0f), Vector3.Zero, basis);
        // Even an 80 m/s crosswind drifts no more than 1.2, with a little rounding allowed.
        Assert.True(crossWind.Length() <= 1.2001f,
            "drift is capped");
    }

    private static void LensCatchesRain()
    {
        Vector3 fall = Vector3.Down;
        Vector3 standingStill = Vector3.Zero;

        // Standing still looking level out into it, catching what is falling.
        float level = ScreenFxModel.RainCatch(Vector3.Zero, standingStill, Vector3.Back);
        // Standing still facing Back is the 0.6 baseline that the rest compares against.
        Assert.Near(0.6f, level, 1e-4f,
            "standing still looking level catches the baseline");

        // Looking up into it catches everything.
        Assert.Near(1f, ScreenFxModel.RainCatch(Vector3.Zero, standingStill, fall), 1e-4f,
            "looking up catches the falling rain");

        // Running into it catches more than standing.
        float walking = ScreenFxModel.RainCatch(Vector3.Zero, new Vector3(0f, 0f, -6f), Vector3.Back);
        // Moving along -Z at 6 and then 25 must catch more at each step, but never past 1.6.
        float running = ScreenFxModel.RainCatch(Vector3.Zero, new Vector3(0f, 0f, -25f), Vector3.Back);
        Assert.True(running > walking && walking > level,
            $"faster into the rain catches more ({level:0.00} < {walking:0.00} < {running:0.00})");
        Assert.True(running <= 1.6001f, "within the cap");

        // And a wind in your face rather than at your back, because the gale
        // always is there even standing still.
        float headWind = ScreenFxModel.RainCatch(new Vector3(0f, 0f, 15f), standingStill, Vector3.Back);
        float tailWind = ScreenFxModel.RainCatch(new Vector3(0f, 0f, -15f), standingStill, Vector3.Back);
        Assert.True(headWind > tailWind,
            "facing into the wind catches more than turning your back");
        // A tailwind still gives the 0.6 baseline, so wind only ever adds.
        Assert.Near(0.6f, tailWind, 1e-4f,
            "back to the wind is the baseline, never nothing");
    }

    private static void SpeedTunnelVision()
    {
        // Exact zero up to onset, so a walk never tints the view.
        Assert.Identical(0f, ScreenFxModel.Speed(0f), "still");
        Assert.Identical(0f, ScreenFxModel.Speed(3.5f), "at onset");
        // The midpoint of onset 3.5 and full 22 is 12.75. Requiring roughly 0.5 there keeps the
        // ramp close to linear, so a curve bunched at one end fails.
        float mid = ScreenFxModel.Speed((3.5f + 22f) / 2f);
        Assert.True(mid > 0.4f && mid < 0.6f, $"mid-speed is near 0.5 ({mid:0.00})");
        Assert.Near(1f, ScreenFxModel.Speed(22f), 1e-5f, "at full speed");
        // 62 is far past full and must clamp to 1.
        Assert.Near(1f, ScreenFxModel.Speed(62f), 1e-5f, "clamped above full speed");
        Assert.True(ScreenFxModel.Speed(7f) > 0.05f, "sprinting engages speed warp");
        Assert.True(ScreenFxModel.Speed(20f) > 0.9f, "car driving reaches strong speed warp");

        // On foot the warp reads horizontal speed, so a jump or a step does not
        // tunnel the view; the reading only follows height while a ride takes you.
        Assert.Near(5f, ScreenFxModel.TravelSpeed(new Vector3(3f, 9f, 4f), null), 1e-4f,
            "on foot ignores vertical speed");
        // Seated, the expected 15 is the ride vector's own length, sqrt(9² + 12²), dive included.
        // Adding the foot vector (3, 0, 4) would give about 18.6, so the foot velocity must not be
        // summed in. On foot, the 5 above is sqrt(3² + 4²), with the 9 upward ignored.
        Assert.Near(15f, ScreenFxModel.TravelSpeed(new Vector3(3f, 0f, 4f), new Vector3(0f, -9f, 12f)),
            1e-4f, "seated follows the ride, dive included");
        // And the fall effect owns a plunge: the speed warp stops at its floor.
        Assert.Identical(0f, ScreenFxModel.Speed(
            ScreenFxModel.TravelSpeed(new Vector3(0f, -12f, 0f), null)), "a straight drop is the fall effect's, not the speed warp's");
    }

    private static void ClothesDoNotCook()
    {
        // Fully dressed on a comfortable day: the clothes keep the cold out and
        // add no heat of their own.
        float clothed = ScreenFxModel.EffectiveTemperature(feelsLikeC: 15f,
            wetness: 0f, fireWarmth: 0f, holdingFire: false, burn: 0f,
            clothingWarmth: 19f, storedFireWarmth: 0f);
        // An ambient 15 with clothingWarmth 19 is the fully dressed case, and Heat must be exactly
        // 0.
        Assert.Equal(0f, ScreenFxModel.Heat(clothed),
            $"no heat shimmer on a 15 °C day fully dressed (feels {clothed:0.0} °C)");
        Assert.True(clothed < 30f,
            "fully dressed on a mild day is warm at most");

        // And the heatstroke badge must be able to clear once the player has put
        // the clothes on.
        float shadedSummer = ScreenFxModel.EffectiveTemperature(26f, 0f, 0f, false, 0f, 19f, 0f);
        Assert.True(ScreenFxModel.Heat(shadedSummer) < 0.2f,
            $"a warm summer day dressed is only faint shimmer (feels {shadedSummer:0.0} °C)");
        // The badge reads the same felt temperature as the haze, so dressed summer must fail both.
        Assert.False(ScreenFxModel.Overheating(shadedSummer, false), "and no heatstroke");

        // A genuinely hot (40 °C) day, lightly dressed, still shimmers.
        float desert = ScreenFxModel.EffectiveTemperature(40f, 0f, 0f, false, 0f, 3f, 0f);
        // Ambient 40 with clothingWarmth 3, lightly dressed, must still shimmer above 0.6.
        Assert.True(ScreenFxModel.Heat(desert) > 0.6f,
            $"desert heat shimmers even lightly dressed (feels {desert:0.0} °C)");

        // Cold still answers the insulation, degree for degree.
        float coldChill = ScreenFxModel.EffectiveTemperature(feelsLikeC: -10f, wetness: 0f, fireWarmth: 0f, holdingFire: false, burn: 0f, clothingWarmth: 19f, storedFireWarmth: 0f);
        // -10 plus clothingWarmth 19 gives 9, so in the cold the coefficient adds in full.
        Assert.Near(9f, coldChill, 0.01f,
            "in the cold insulation still counts degree for degree");
    }

    // ---- Part one: shape curves --------------------------------------------

    private static void ComfortShowsNothing()
    {
        // A working player at eighteen degrees.
        float t = ScreenFxModel.EffectiveTemperature(feelsLikeC: 18f,
            wetness: 0f, fireWarmth: 0f, holdingFire: false, burn: 0f,
            clothingWarmth: 0f, storedFireWarmth: 0f);
        // Identical, not Near. Exact zero lets a channel be skipped, and any residue would leave a
        // faint tint on a comfortable day.
        Assert.Identical(0f, ScreenFxModel.Cold(t), "cold at 18 °C");
        Assert.Identical(0f, ScreenFxModel.Heat(t), "heat at 18 °C");
        Assert.Identical(0f, ScreenFxModel.Wind(4f), "wind at 4 m/s");
        // Noon, clear, fine, awake, unhurt, at a walk: every channel is zero.
        Assert.Identical(0f, ScreenFxModel.Darkness(0.8f, -0.5f, 0.1f, 0f), "darkness at noon");
        Assert.Identical(0f, ScreenFxModel.Fear(1f, 0f, 0f), "fear at full sanity");
        Assert.Identical(0f, ScreenFxModel.Exhaustion(1f), "exhaustion at full stamina");
        Assert.Identical(0f, ScreenFxModel.LowHealth(1f), "low health at full health");
        Assert.Identical(0f, ScreenFxModel.Pain(0f), "pain at none");
        Assert.Identical(0f, ScreenFxModel.Speed(1.4f), "speed at walk");
    }

    private static void CurvesStayInRange()
    {
        // Sweeps -60..60, including negative wind, so the clamps are tested and not just the usual
        // values.
        for (float t = -60f; t <= 60f; t += 0.5f)
        {
            Assert.InRange(ScreenFxModel.Cold(t), 0f, 1f, $"cold({t})");
            Assert.InRange(ScreenFxModel.Heat(t), 0f, 1f, $"heat({t})");
            Assert.InRange(ScreenFxModel.Wind(t), 0f, 1f, $"wind({t})");
        }
        // Runs -0.5..1.5 around the nominal 0..1 input, so out-of-range inputs must clamp.
        for (float s = -0.5f; s <= 1.5f; s += 0.01f)
        {
            Assert.InRange(ScreenFxModel.Exhaustion(s), 0f, 1f, $"exhaustion({s})");
            Assert.InRange(ScreenFxModel.LowHealth(s), 0f, 1f, $"lowhealth({s})");
            Assert.InRange(ScreenFxModel.Fear(s, s, s), 0f, 1f, $"fear({s})");
            // Night gets s - 0.5 and moon gets -s, so both also sweep negative values.
            Assert.InRange(ScreenFxModel.Darkness(s - 0.5f, -s, s, s), 0f, 1f, $"darkness({s})");
            Assert.InRange(ScreenFxModel.HeartPulse(s), 0f, 1f, $"heart({s})");
            Assert.InRange(ScreenFxModel.Lungs(s), 0f, 1f, $"lungs({s})");
        }
    }

    private static void TemperatureIsMonotonic()
    {
        // Warming never raises the cold or lowers the heat: between the two ramps
        // there is a comfortable band showing neither.
        float previousCold = 1f;
        // Starting at cold 1 and heat 0 lets the first sample pass whatever it returns. After
        // that, each 1 °C step is compared with the one before.
        float previousHeat = 0f;
        for (float t = -30f; t <= 50f; t += 1f)
        {
            float cold = ScreenFxModel.Cold(t);
            float heat = ScreenFxModel.Heat(t);
            Assert.True(cold <= previousCold + 1e-6f, $"cold rose warming to {t} °C");
            Assert.True(heat >= previousHeat - 1e-6f, $"heat fell warming to {t} °C");
            // Both above zero at one temperature would mean the ramps overlap, and the comfortable
            // band must keep them apart.
            Assert.False(cold > 0f && heat > 0f, $"cold and heat both showing at {t} °C");
            previousCold = cold;
            previousHeat = heat;
        }
        // Cold is full at -18 and Heat is full at 44. The badge tests rely on these end points.
        Assert.Near(1f, ScreenFxModel.Cold(-18f), 1e-5f, "full frost at ColdFullC");
        Assert.Near(1f, ScreenFxModel.Heat(44f), 1e-5f,
            "full haze at HeatFullC");
    }

    // ---- Part two: what the modifiers make of each other ---------------------

    private static void FireAndWater()
    {
        // Minus eight degrees: well below the neutral band, so a hearth this close answers.
        float wind = -8f;
        // The variable holds a -8 °C ambient. fireWarmth 1 must bring Cold under 0.05, and
        // wetness 1 is the soaked case, which must read colder than the raw -8.
        float beside = ScreenFxModel.EffectiveTemperature(wind, fireWarmth: 1f,
            wetness: 0f, holdingFire: false, burn: 0f, clothingWarmth: 0f, storedFireWarmth: 0f);
        float wet = ScreenFxModel.EffectiveTemperature(wind, fireWarmth: 0f,
            wetness: 1f, holdingFire: false, burn: 0f, clothingWarmth: 0f, storedFireWarmth: 0f);
        Assert.True(ScreenFxModel.Cold(beside) < 0.05f,
            $"standing at a fire at {wind} °C still frosts ({ScreenFxModel.Cold(beside):0.00})");
        Assert.True(ScreenFxModel.Cold(wet) > ScreenFxModel.Cold(wind), "a soaking did not chill");
        // A torch in the hand buys back a few degrees, never a summer.
        Assert.True(ScreenFxModel.Cold(ScreenFxModel.EffectiveTemperature(
                -20f, 0f, 0f, holdingFire: true, 0f, 0f, 0f)) > 0.8f,
            "a torch in the hand cancelled a -20 °C wind chill");
    }

    // ---- Part three: time of day ------------------------------------------

    private static void DarknessAndLight()
    {
        float moonless = ScreenFxModel.Darkness(sunHeight: -0.6f, moonHeight: -0.5f, skyDarken: 0f, localLight: 0f);
        float fullMoon = ScreenFxModel.Darkness(sunHeight: -0.6f, moonHeight: 0.6f, skyDarken: 0f, localLight: 0f);
        float atTheFire = ScreenFxModel.Darkness(sunHeight: -0.6f, moonHeight: -0.5f, skyDarken: 0f, localLight: 1f);
        Assert.True(moonless > 0.8f, $"a moonless night is only {moonless:0.00} dark");
        Assert.True(fullMoon < moonless, "the moon did not help");
        Assert.True(atTheFire < 0.2f, $"standing at a fire is still {atTheFire:0.00} dark");
        // A storm with weather 0.62 at noon must stay under 0.3 dark.
        Assert.True(ScreenFxModel.Darkness(sunHeight: 0.9f, moonHeight: 0f, skyDarken: 0.62f, localLight: 0f) < 0.3f,
            "a storm at noon reads as night");
    }

    // ---- Part four: sources that are not the body ---------------------------

    private static void FearSources()
    {
        Assert.True(ScreenFxModel.Fear(0.1f, 0f, 0f) > 0.8f,
            "an empty mind is not afraid");
        Assert.True(ScreenFxModel.Fear(1f, 1f, 0f) > 0.9f,
            "a hunter on top of a sane player is not frightening");
        // The second input is nearness, and more of it must frighten more.
        Assert.True(ScreenFxModel.Fear(1f, 0.3f, 0f) < ScreenFxModel.Fear(1f, 0.8f, 0f),
            "closer is not worse");
        // The dark adds to the fear of a shaken mind.
        Assert.True(ScreenFxModel.Fear(0.4f, 0f, 0.9f) > ScreenFxModel.Fear(0.4f, 0f, 0f),
            "the dark does not add to it");
    }

    private static void HeartBeats()
    {
        // lub-dub: the gap between the two beats dips, and the rest of the cycle
        // is quieter still.
        float lub = ScreenFxModel.HeartPulse(0.05f);
        float gap = ScreenFxModel.HeartPulse(0.14f);
        float dub = ScreenFxModel.HeartPulse(0.22f);
        float resting = ScreenFxModel.HeartPulse(0.60f);
        Assert.True(lub > dub && dub > gap && gap > resting,
            $"beat shape lub {lub:0.00} gap {gap:0.00} dub {dub:0.00} rest {resting:0.00}");
        // A full first input must add more than 60 to the rate.
        Assert.True(ScreenFxModel.HeartRate(1f, 0f, 0f, 0f) >
                    ScreenFxModel.HeartRate(0f, 0f, 0f, 0f) + 60f,
            "terror barely raises the pulse");
        // A full first input must more than double the breath rate.
        Assert.True(ScreenFxModel.BreathRate(1f, 0f, 0f) > ScreenFxModel.BreathRate(0f, 0f, 0f) * 2f,
            "exhaustion barely raises the breath");
    }

    // ---- Presets -----------------------------------------------------------

    private static void PresetsNameChannels()
    {
        // A preset naming a channel that does not exist would light nothing.
        foreach (var (screen, weights) in ScreenEffects.Presets)
        {
            foreach (string channel in weights.Keys)
            {
                // "heart" and "lungs" are accepted besides ChannelNames, since they drive the
                // pulse and breath rather than a listed channel.
                bool known = Array.IndexOf(ScreenEffects.ChannelNames, channel) >= 0
                             || channel is "heart" or "lungs";
                Assert.True(known, $"preset '{screen}' names '{channel}', which is not a channel");
            }
        }
    }

    // ---- Part five: wetness -------------------------------------------------

    private static WetnessModel.Exposure Mild(bool swimming = false, bool wading = false,
        float rain = 0f)
        => new(swimming, wading, rain, Snow: 0f, TemperatureC: 15f,
            WindSpeed: 3f, Humidity: 0.6f, FireWarmth: 0f);

    /// <summary>
    /// Advances the meter in fixed 0.1 s steps through the same Step, so a result depends on the
    /// model rather than on a frame rate.
    /// </summary>
    private static float Run(float wetness, WetnessModel.Exposure exposure, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            wetness = WetnessModel.Step(wetness, exposure, 0.1f);
        }
        return wetness;
    }

    private static void WetnessSoaksAndDries()
    {
        // Thirty steps of swimming must reach 99 or more, so a soaking is close to instant.
        float soaked = Run(0f, Mild(swimming: true), 3f);
        Assert.True(soaked >= 99f, $"three seconds of swimming leaves the clothes at {soaked:0}");

        // A minute in the open: taking your coat off does not dry it at once.
        float afterMinute = Run(soaked, Mild(), 60f);
        // One minute out of the water in Mild air must still leave more than 60 of 100.
        Assert.True(afterMinute > 60f, $"a minute out of the lake has dried them to {afterMinute:0}: too fast");

        // And it ends: ten minutes on a mild day dries them out.
        float tenMinutes = Run(soaked, Mild(), 600f);
        Assert.True(tenMinutes < 1f, $"ten minutes on a mild day leaves {tenMinutes:0}: never dries");

        // Wading touches the legs only.
        Assert.InRange(Run(0f, Mild(wading: true), 30f), 44f, 45f, "wading soaks the legs, not the rest");
        // Wading keeps the legs wet: whatever the rest did, the legs never dry past the cap.
        Assert.True(Run(soaked, Mild(wading: true), 600f) >= 44.99f,
            "wading holds the legs wet while the rest dries");

        // Rain soaks a player, but not so quickly as the water.
        float downpour = Run(0f, Mild(rain: 1f), 120f);
        Assert.True(downpour > 70f, $"two minutes of downpour leaves only {downpour:0}");
        // Exact zero: Mild() brings no water, so nothing may creep in.
        Assert.Identical(0f, Run(0f, Mild(), 60f), "a dry day wets nothing");

        // Thresholds, including the hysteresis.
        Assert.True(WetnessModel.Soaked(45f, false) && !WetnessModel.Soaked(35f, false), "soaked threshold");
        Assert.True(WetnessModel.Soaked(35f, true) && !WetnessModel.Soaked(25f, true), "soaked hysteresis");

        // The meter never leaves 0..100 whatever it is asked to.
        Assert.InRange(Run(0f, Mild(swimming: true, rain: 1f), 60f), 0f, 100f, "the meter stays in range");
    }

    /// <summary>
    /// Warm, windy and dry air and a fire speed drying; frost and saturated air
    /// slow it, and nothing dries underwater.
    /// </summary>
    private static void WetnessDryingConditions()
    {
        var still = Mild();
        float atRest = WetnessModel.Drying(still);

        // Every case restarts from still, so exactly one condition differs from the Mild baseline:
        // 15 °C, wind 3, humidity 0.6.
        WetnessModel.Exposure exposure = still;
        exposure = exposure with { TemperatureC = 30f };
        Assert.True(WetnessModel.Drying(exposure) > atRest, "heat does not speed drying");

        exposure = still;
        exposure = exposure with { TemperatureC = -10f };
        // Frost must more than halve the mild rate, not just trim it.
        Assert.True(WetnessModel.Drying(exposure) < atRest * 0.5f,
            "frost dries as fast as a mild day");

        exposure = still;
        exposure = exposure with { WindSpeed = 12f };
        Assert.True(WetnessModel.Drying(exposure) > atRest, "wind does not speed drying");

        exposure = still;
        exposure = exposure with { Humidity = 1f };
        Assert.True(WetnessModel.Drying(exposure) < atRest, "saturated air dries as fast");

        exposure = still;
        exposure = exposure with { FireWarmth = 1f };
        // A fire must more than quadruple the mild rate.
        Assert.True(WetnessModel.Drying(exposure) > atRest * 4f, "a fire barely helps");

        float soakedWhileSwimming = 0f;
        exposure = still;
        exposure = exposure with { Swimming = true };
        // Exactly zero while swimming, because any positive rate there would work against the
        // soaking.
        Assert.Identical(soakedWhileSwimming, WetnessModel.Drying(exposure), "nothing dries underwater");

        // A cold, damp, still night keeps you wet.
        float soaked = 100f;
        exposure = still;
        exposure = exposure with { TemperatureC = -8f };
        exposure = exposure with { Humidity = 0.8f };
        // Starting from 100 at -8 °C and humidity 0.8, 300 s of steps must still leave more than
        // 40.
        float damp = Run(soaked, exposure, 300f);
        Assert.True(damp > 40f,
            $"five minutes wet at -8 °C dried to {damp:0}: cold should keep you wet");
    }

    /// <summary>
    /// Soaked in chilly air, the predicted time to dry uses the same ambient temperature
    /// and fire heat as real drying, so a fire beside you pulls the countdown down sharply.
    /// </summary>
    private static void WetnessCountdownRespondsToFire()
    {
        var mild = Mild();
        // The last argument, 30, is the level the countdown runs to. A soaked 100 in Mild air must
        // need more than a minute.
        float? inMildAir = WetnessModel.SecondsUntilDry(100f, mild, 30f);
        Assert.True(inMildAir.HasValue && inMildAir.Value > 60f,
            $"soaked in mild air should take over a minute to dry, got {inMildAir}");

        // Cold, humid, nearly still air. The two copies differ only in FireWarmth, so the
        // comparison measures the fire alone.
        var cold = mild;
        cold = cold with { TemperatureC = -10f };
        cold = cold with { Humidity = 0.85f };
        cold = cold with { WindSpeed = 1f };
        var frostyNoFire = cold;
        var frostyByFire = cold;
        frostyByFire = frostyByFire with { FireWarmth = 1f };

        float? inColdAirNoFire = WetnessModel.SecondsUntilDry(
            100f, frostyNoFire, 30f);
        float? inColdAirByFire = WetnessModel.SecondsUntilDry(
            100f, frostyByFire, 30f);

        Assert.True(inColdAirNoFire.HasValue && inColdAirNoFire.Value > 300f,
            $"soaked in freezing air takes minutes, got {inColdAirNoFire}");
        Assert.True(inColdAirByFire.HasValue &&
                    inColdAirByFire.Value > 5f &&
                    inColdAirByFire.Value < 45f,
            $"radiant campfire heat should dry soaked clothes in under 45 s even in winter, got {inColdAirByFire}");
        // The fire has to cut the winter countdown to under a tenth, not merely shorten it.
        Assert.True(inColdAirByFire.Value < inColdAirNoFire.Value * 0.1f,
            "fire heat dramatically accelerates winter drying");
        // Runs the same fixed steps for the predicted time plus 0.2 s, two extra steps, so the
        // check does not hinge on where the last step lands. The result must then read as not
        // soaked even with the badge already on, the stricter of the two states.
        float wetAfterPrediction = Run(100f, frostyByFire, inColdAirByFire.Value + 0.2f);
        Assert.True(!WetnessModel.Soaked(wetAfterPrediction, true),
            $"after predicted {inColdAirByFire.Value:0.0} s by fire, wetness ({wetAfterPrediction:0.0}) " +
            "should clear SoakedOff");

        // Null means there is no countdown. That holds while swimming, while wading at the 44..45
        // cap, and in rain 1 at 80, where wetting outpaces drying.
        float? swimming = WetnessModel.SecondsUntilDry(100f,
            mild with { Swimming = true }, 30f);
        Assert.True(!swimming.HasValue, "swimming has no dry countdown");
        float? wading = WetnessModel.SecondsUntilDry(45f,
            mild with { Wading = true }, 30f);
        Assert.True(!wading.HasValue, "wading cannot dry below WadeCap");
        float? rainingWet = WetnessModel.SecondsUntilDry(80f,
            mild with { Rain = 1f }, 30f);
        Assert.True(!rainingWet.HasValue, "heavy rain outpaces drying");

        float? onThreshold = WetnessModel.SecondsUntilDry(
            30f, mild, 30f);
        // A meter already at the level passed as the last argument reports zero seconds, not null.
        // Null is kept for the cases that cannot dry at all.
        Assert.Near(0f, onThreshold.Value, 1e-4f, "at threshold has zero seconds left");
    }

    // ---- Part six: what the detector can be obeyed to know -------------------

    private static void DreadFollowsKnowledge()
    {
        // Neither seen nor heard: nothing yet, because there is nothing to know.
        Assert.Identical(0f, Dread.Weight(0.9f, seen: false, huntingPlayer: false), "an unseen, idle hunter counts");
        // Heard but unseen still counts above zero. Seen weighs more than heard at the same input.
        Assert.True(Dread.Weight(0.9f, seen: false, huntingPlayer: true) > 0f, "a hunter heard coming does not count");
        Assert.True(Dread.Weight(0.9f, seen: true, huntingPlayer: false) > Dread.Weight(0.9f, seen: false, huntingPlayer: true),
            "heard is worse than seen");
        Assert.True(Dread.Weight(0.9f, seen: true, huntingPlayer: false) > Dread.Weight(0.3f, seen: true, huntingPlayer: false),
            "closer is not worse");
        // Seen at input 1 gives exactly 1, the top of the scale.
        Assert.Identical(1f, Dread.Weight(1f, seen: true, huntingPlayer: false), "a hunter in view on top of the player");
    }

    private static AnimalRecord Hunter(Vector3 at, float yaw, AnimalState state)
        => new()
        {
            Id = AnimalId.Make(0, 0, 0),
            Species = new AnimalSpecies { Id = "test" },
            Home = at,
            Herd = 0,
            Position = at,
            Yaw = yaw,
            State = state,
        };

    private static void DreadHeadingOnClient()
    {
        // The player sits at -Z from the animal at the origin. The asserts below take yaw 0 as
        // facing it and yaw π as facing away.
        Vector3 player = new(0f, 0f, -10f);

        // A wolf charging straight at you is hunting you; one charging away is not.
        Assert.True(Dread.IsHunting(Hunter(Vector3.Zero, 0f, AnimalState.Attack), player, 1, authority: false),
            "charging straight at the player is not hunting");
        Assert.True(!Dread.IsHunting(Hunter(Vector3.Zero, Mathf.Pi, AnimalState.Attack), player, 1, authority: false),
            "charging away counts as hunting the player");
        // And one merely wandering toward the player is not hunting.
        Assert.True(!Dread.IsHunting(Hunter(Vector3.Zero, 0f, AnimalState.Wander), player, 1, authority: false),
            "wandering toward the player counts as hunting");

        // The host knows whose locomotion it runs: so what does a hunt aimed at a
        // different player look like beside this one, compared against our id.
        var aimedElsewhere = Hunter(Vector3.Zero, 0f, AnimalState.Stalk);
        // With ownIsAuthority, the animal's Target decides, compared with the id 1 passed in. A
        // stalk aimed straight at this player still counts for nothing when it targets player 2.
        aimedElsewhere.Target = Quarry.Player(2);
        Assert.True(!Dread.IsHunting(aimedElsewhere, player, 1, authority: true),
            "the host counts a hunt aimed at another player");
        aimedElsewhere.Target = Quarry.Player(1);
        Assert.True(Dread.IsHunting(aimedElsewhere, player, 1, authority: true),
            "the host misses a hunt aimed at this player");
    }

    /// <summary>
    /// A working body is heard as well as seen. The two running effects existed to
    /// show the player their own condition, but sound is how *another* player
    /// perceives them: someone near you hears you breathe hard and your heart
    /// hammer when you run or are frightened, and hears nothing from a body at
    /// rest. Asserted on the model, the number the effect stands for.
    /// </summary>
    private static void BodyIsHeardWhenWorking()
    {
        // At rest there is nothing to hear: neither a resting heart nor calm lungs.
        Assert.Identical(0f, ScreenFxModel.HeartAudibility(0f, 0f, 0f, 0f), "a resting heart is heard");
        // Exact zero at rest, so a still body makes no sound at all.
        Assert.Identical(0f, ScreenFxModel.BreathAudibility(0f, 0f), "resting breath is heard");

        // Working hard is heard: terror raises the heart, running out raises the breath.
        Assert.True(ScreenFxModel.HeartAudibility(0.9f, 0f, 0f, 0f) > 0.5f, "terror's heart is not heard");
        Assert.True(ScreenFxModel.HeartAudibility(0f, 0.9f, 0f, 0f) > 0.5f, "a bleeding-out heart is not heard");
        Assert.True(ScreenFxModel.BreathAudibility(1f, 0f) > 0.9f, "an exhausted pant is not heard");

        // And fear pants more quietly than running out at the same depth:
        // fear is the shallower.
        Assert.True(ScreenFxModel.BreathAudibility(0f, 1f) < ScreenFxModel.BreathAudibility(1f, 0f),
            "fear pants louder than running out");

        // Bounded over both axes, whatever is asked.
        for (float a = 0f; a <= 1f; a += 0.05f)
        {
            Assert.InRange(ScreenFxModel.HeartAudibility(a, a, a, a), 0f, 1f, $"heart audibility({a})");
            Assert.InRange(ScreenFxModel.BreathAudibility(a, a), 0f, 1f, $"breath audibility({a})");
        }

        // The dub sound plays on the dub pulse, which rises above the gap before it.
        float gap = ScreenFxModel.HeartPulse(0.14f);
        // The dub sound is played at phase 0.22, so the pulse there must rise above the gap.
        Assert.True(ScreenFxModel.HeartPulse(0.22f) > gap, "the dub sound is not on the dub pulse");

        // Breathing in is not exhaling, the exhale starts near zero, and the lungs
        // are full when it starts.
        Assert.Identical(-1f, ScreenFxModel.ExhaleProgress(0.20f), "breathing in counts as exhaling");
        Assert.InRange(ScreenFxModel.ExhaleProgress(0.401f), 0f, 0.01f, "exhale start");
        Assert.True(ScreenFxModel.Lungs(0.4f) > 0.99f,
            "the lungs are not full when the exhale starts");
    }

    /// <summary>
    /// The visible breath follows the air alone: it condenses from cold, humid
    /// air, vanishes in warmth, and thins in wind.
    /// </summary>
    private static void BreathFogsInTheCold()
    {
        // A mild day shows no breath.
        Assert.Identical(0f, BreathVapour.Amount(15f, 0.6f),
            "breath fogs on a mild day");

        // Near freezing and below it: visible, and growing with the cold and
        // with the humid.
        Assert.True(BreathVapour.Amount(2f, 0.6f) > 0f,
            "breath does not fog at 2 °C");
        Assert.True(BreathVapour.Amount(-10f, 0.6f) > BreathVapour.Amount(2f, 0.6f),
            "colder does not fog more");
        Assert.True(BreathVapour.Amount(0f, 1f) > BreathVapour.Amount(0f, 0.2f),
            "humid air does not fog more");
        // Even -40 °C in saturated air stays within 0..1.
        Assert.InRange(BreathVapour.Amount(-40f, 1f), 0f, 1f, "fog amount in range");

        // Wind thins the breath: a light air leaves it whole, a gale scatters it.
        Assert.Identical(1f, BreathVapour.WindDispersal(1f),
            "a light air thins the breath");
        // At 1 m/s dispersal is exactly 1, and at 22 it falls below 0.3.
        Assert.True(BreathVapour.WindDispersal(22f) < 0.3f,
            "a gale leaves the breath whole");
        Assert.True(BreathVapour.WindDispersal(8f) < BreathVapour.WindDispersal(4f),
            "more wind does not thin it more");
    }

    private static void FreezingMatchesFrost()
    {
        // The badge appears once the frost is well under way: the same numbers, so a
        // threshold edit cannot leave them disagreeing.
        Assert.InRange(ScreenFxModel.Cold(-4f),
            0.2f, 0.5f, "frost at the moment the badge appears");
        // At 4 °C the badge must stay off, well above its on point.
        Assert.False(ScreenFxModel.Freezing(4f, false), "freezing with no frost on the screen");

        // And each threshold has its own side, with hysteresis between them.
        Assert.True(ScreenFxModel.Freezing(-5f, false), "-5 °C effective is not freezing");
        // From off, -5 is on and -3 is still off. From on, -2 holds and 0 turns it off. The on
        // point therefore lies between -5 and -3, with Cold(-4) in 0.2..0.5 at that crossing.
        Assert.False(ScreenFxModel.Freezing(-3f, false), "-3 °C switches the badge on");
        Assert.True(ScreenFxModel.Freezing(-2f, true), "the badge drops out inside its hysteresis");
        Assert.False(ScreenFxModel.Freezing(0f, true), "the badge stays on above its off threshold");

        // Soaked at -1 °C is freezing.
        Assert.True(ScreenFxModel.Freezing(ScreenFxModel.EffectiveTemperature(-1f,
                1f, 0f, false, 0f, 0f, 0f), false), "soaked at -1 °C is not freezing");

        // And a campfire at -15 °C keeps it off.
        Assert.False(ScreenFxModel.Freezing(ScreenFxModel.EffectiveTemperature(-15f,
                0f, fireWarmth: 1f, false, 0f, 0f, 0f), false), "standing at a campfire at -15 °C is freezing");
    }

    private static void OverheatingMatchesHaze()
    {
        // At the onset the shimmer is starting to bite, and past the band it will
        // not grow any more.
        Assert.InRange(ScreenFxModel.Heat(46f),
            0.4f, 1f, "heat haze at the moment overheating badge appears");
        Assert.False(ScreenFxModel.Overheating(40f, false), "40 °C is not overheating");
        // From off, the badge is on at 47 and off at 40. From on, it holds at 44 and is off at 41.
        Assert.True(ScreenFxModel.Overheating(47f, false), "47 °C switches overheating on");
        Assert.True(ScreenFxModel.Overheating(44f, true), "hysteresis keeps overheating on at 44 °C");
        Assert.False(ScreenFxModel.Overheating(41f, true), "overheating switches off below 42 °C");

        float calm = ScreenFxModel.EffectiveTemperature(25f, 0f, fireWarmth: 0f, false, 0f, 0f, 0f);
        float burned = ScreenFxModel.EffectiveTemperature(25f, 0f, fireWarmth: 0f, false, 1f, 0f, 0f);
        // A felt 25 rises to 53 with burn 1, so burn adds a fixed 28 degrees rather than scaling.
        Assert.Equal(calm + 28f, burned,
            "burn effect adds BurnHeatBoostC");
    }
}
