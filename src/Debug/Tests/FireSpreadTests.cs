/*
 * Registers self-tests for the fire simulation with a SelfTest suite. Each test is a private
 * method that calls FireSpreadModel, the item database or the fuel-spill visual directly and
 * checks the result with the statically imported assertion helpers. Most checks compare two model
 * results, such as downwind against upwind, dry against wet or sheltered against open, or check a
 * value against a range, so they pin orderings and cut-offs rather than exact tuning. The stepping
 * tests call a step function in a loop with a fixed 0.5 s tick and pass each returned state into
 * the next call, which checks behaviour over simulated time. The tests share no state.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Fx;
using static Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Self-tests for the fire model: flammability classes, wind-aware spread,
/// heat transfer (slope/water/firebreak), precipitation / snow / shelter rules, and liquid fuel.
/// </summary>
public static class FireSpreadTests
{
    /// <summary>
    /// Each call pairs a human-readable description with a method group. Adding a test means
    /// writing a parameterless static method and registering it here with a line like these.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("flammable wood and brush ignite while stone, masonry and metal never burn", MaterialFlammability);
        suite.Test("wind extends fire spread downwind and shrinks it upwind", WindBiasedSpread);
        suite.Test("a driving wind runs fire downwind, stops it backing upwind, and calm air spreads it evenly",
            WindDrivesSpreadDirection);
        suite.Test("open water between is a firebreak and a wet shore will not catch", WaterStopsSpread);
        suite.Test("steady rain, falling or lying snow and soaked ground stop grass and brush catching",
            RainAndSnowStopFineFuel);
        suite.Test("only a hot fire in a strong wind throws embers ahead of itself", EmbersNeedWindAndHeat);
        suite.Test("fire climbs slopes faster and stone firebreaks block heat transfer", SlopeAndFirebreakCover);
        suite.Test("rain, falling snow and lying snow slow and extinguish unsheltered fires", RainAndSnowSuppression);
        suite.Test("overhead shelter protects fire from rain and snow", ShelterProtectsFire);
        suite.Test("open water and direct splashes quench fires with steam bursts", WaterAndSplashQuench);
        suite.Test("campfires resist light drizzle, go out in heavy storms or water, and thrive under roofs",
            CampfireWeatherSuppression);
        // The "20 L" in this description is checked as the item definition's Uses count of 20, one
        // pour per litre.
        suite.Test("jerry can tracks 20 L of fuel without repairing and matches stay unlit in hand",
            JerryCanAndMatchesItemState);
        suite.Test("poured gasoline scales burn time with volume, evaporates unlit, and flashes up rapidly",
            FuelSpillPhysicsAndBurnDuration);
        suite.Test("burning gasoline radiates higher heat than brush and grass ignites by density and dryness",
            FuelHeatAndGrassIgnition);
        suite.Test("gasoline puddle shader loads cleanly into a material", FuelSpillShaderLoads);
    }

    /// <summary>
    /// Covers two levels: IsFlammable as a yes/no classification per MaterialKind, and
    /// EffectiveIgnitionThreshold as a number where lower means the material catches from less
    /// heat.
    /// </summary>
    private static void MaterialFlammability()
    {
        True(FireSpreadModel.IsFlammable(MaterialKind.Brush), "brush must be flammable");
        True(FireSpreadModel.IsFlammable(MaterialKind.Softwood), "softwood must be flammable");
        True(FireSpreadModel.IsFlammable(MaterialKind.Hardwood), "hardwood must be flammable");
        True(FireSpreadModel.IsFlammable(MaterialKind.Timber), "timber must be flammable");
        True(FireSpreadModel.IsFlammable(MaterialKind.Furniture), "furniture must be flammable");
        True(!FireSpreadModel.IsFlammable(MaterialKind.Masonry), "masonry must be fireproof");
        True(!FireSpreadModel.IsFlammable(MaterialKind.Stone), "stone must be fireproof");
        True(!FireSpreadModel.IsFlammable(MaterialKind.Metal), "metal must be fireproof");
        True(!FireSpreadModel.IsFlammable(MaterialKind.Ore), "ore must be fireproof");
        True(!FireSpreadModel.IsFlammable(MaterialKind.Earth), "earth must be fireproof");

        // Dry calm conditions: brush is the flammable filler, proper wood catches only near the fire.
        var clear = new FireSpreadModel.Environment();
        // All four thresholds use the same default Environment, so any difference between them
        // comes from the material alone.
        float brush = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, clear);
        float timber = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Timber, clear);
        float hardwood = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Hardwood, clear);
        float masonry = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Masonry, clear);
        // Requiring brush > 0 rules out a zero threshold, which would let brush ignite with no
        // heat at all.
        True(brush > 0f && brush < timber,
            $"brush ({brush:0.00}) should ignite faster than timber ({timber:0.00})");
        True(timber < hardwood,
            $"timber ({timber:0.00}) should ignite faster than hardwood ({hardwood:0.00})");
        // Across these tests, a threshold of positive infinity is how "cannot ignite" is checked,
        // not a large finite value.
        True(float.IsPositiveInfinity(masonry), "masonry ignition threshold must be infinite");
    }

    /// <summary>
    /// Samples heat at the same 4.2 m distance in three directions around a +X wind. Source,
    /// material and cover stay fixed, so only the wind direction changes the result.
    /// </summary>
    private static void WindBiasedSpread()
    {
        Vector3 origin = Vector3.Zero;
        Vector3 dir = Vector3.Right;
        const float speed = 12f; // a hard gale

        // The third argument is the source intensity (named sourceIntensity in a later call). The
        // last is the cover factor, 1 meaning open ground.
        float downwind = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Brush, 1f, 0f, 0f, new Vector3(4.2f, 0f, 0f), dir, speed, 1f);
        float upwind = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Brush, 1f, 0f, 0f, new Vector3(-4.2f, 0f, 0f), dir, speed, 1f);
        float crosswind = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Brush, 1f, 0f, 0f, new Vector3(0f, 0f, 4.2f), dir, speed, 1f);
        // The crosswind >= upwind check allows equality, in case both values bottom out at the
        // same small floor.
        True(downwind > crosswind && crosswind >= upwind,
            $"expected downwind ({downwind:0.000}) > crosswind ({crosswind:0.000}) >= upwind ({upwind:0.000})");
        True(downwind > 0.25f, "strong wind should push appreciable heat 4.2 m downwind");
        // The 0.01 tolerance accepts a small residual floor upwind instead of requiring exactly
        // zero.
        True(upwind <= 0.01f, "upwind spread at 4.2 m should be cut off against a 12 m/s headwind");
    }

    /// <summary>Brush heat at a point near a fire at the origin, with the wind blowing +X.</summary>
    private static float BrushHeatAt(Vector3 target, float windSpeed)
    {
        // Fixes source intensity and cover at 1 so callers vary only the target point and wind
        // speed.
        return FireSpreadModel.ComputeHeatTransfer(Vector3.Zero, MaterialKind.Brush, 1f, 0f, 0f,
            target, windDir: Vector3.Right, windSpeed, 1f);
    }

    /// <summary>A calm breeze leaves fire spreading about evenly around it, but a driving wind runs it
    /// downwind: a strong gale throws heat far ahead, carries far less to the flank and strangles upwind
    /// spread.</summary>
    private static void WindDrivesSpreadDirection()
    {
        // Below the breeze threshold spread is even.
        float calmFlank = BrushHeatAt(new Vector3(2f, 0f, 0f), 0.5f);
        // calmFlank is sampled at +2 on X, which is downwind of the +X wind. Matching it to the -2
        // sample within 1e-4 shows that 0.5 m/s adds no directional bias.
        float calmBack = BrushHeatAt(new Vector3(-2f, 0f, 0f), 0.5f);
        // The calm back sample also serves as the baseline for the gale's upwind check below.
        Near(calmFlank, calmBack, 1e-4f, "below a breeze the fire spreads evenly");

        // 11 m/s is well above the 1.5 m/s speed that the final check shows still produces no
        // drive.
        const float gale = 11f;
        float downwind = BrushHeatAt(new Vector3(2f, 0f, 0f), gale);
        float flank = BrushHeatAt(new Vector3(0f, 0f, 2f), gale);
        float upwind = BrushHeatAt(new Vector3(-2f, 0f, 0f), gale);
        // All three gale samples are 2 m out. Downwind must exceed the flank by more than 60%,
        // e.g. a flank of 1.0 needs more than 1.6 downwind.
        True(downwind > flank * 1.6f,
            $"downwind ({downwind:0.00}) well over crosswind ({flank:0.00})");
        // The upwind gale value is compared with the calm value at the same spot, so this measures
        // how much the wind suppresses backing spread.
        True(upwind < calmBack * 0.2f,
            $"upwind in a driving wind ({upwind:0.00}) is a fraction of calm ({calmBack:0.00})");

        // The drive curve: a gale leaves only the floor upwind, a breeze does not drive at all.
        Near(FireSpreadModel.WindHeatFactor(-1f, 20f), 0.08f,
            1e-5f, "a gale leaves only the floor upwind");
        // The check above pins WindHeatFactor for the upwind case (-1) at 20 to exactly 0.08, the
        // floor. Here WindDrive(1.5) must be zero, so both the 0.5 and 1.5 speeds are in the range
        // with no drive.
        Near(FireSpreadModel.WindDrive(1.5f), 0f, 1e-5f, "a breeze does not drive it");
    }

    /// <summary>
    /// Checks water in three ways: WaterAlong scores water crossed on a path between two points,
    /// ShoreWetness scores how wet a point near water is, and a fully wet surface blocks fine fuel
    /// from igniting.
    /// </summary>
    private static void WaterStopsSpread()
    {
        // A river spanning x in [3, 5]; heat must pass over it to cross.
        static float Depth(float x, float z) => x >= 3f && x <= 5f ? 1f : 0f;

        // The path runs from x = 1 to x = 7 along the line z = 0 and crosses the whole river band
        // from 3 to 5.
        True(FireSpreadModel.WaterAlong(new Vector3(1, 0, 0), new Vector3(7, 0, 0), Depth) >= 0.5f,
            "heat across the river crosses water");
        // This path keeps x at or below 1 for its whole length, so it never reaches the band, and
        // the expected result is exactly zero.
        Near(FireSpreadModel.WaterAlong(new Vector3(-3, 0, 0), new Vector3(1, 0, 9), Depth), 0f, 1e-6f,
            "heat along the bank crosses none");

        // A fire right at the edge is soaked out; one ring in is wet but not quenched.
        Near(FireSpreadModel.ShoreWetness(new Vector3(2.5f, 0f, 0f), Depth), 1f, 1e-6f,
            "at the water's edge it is soaked");
        // The edge sample at 2.5 is 0.5 m from the river. This one at 0.8 is 2.2 m away, and the
        // dry sample at -5 is 8 m away. Wetness has to fall off between these distances.
        float inland = FireSpreadModel.ShoreWetness(new Vector3(0.8f, 0f, 0f), Depth);
        True(inland > 0f && inland < 1f, $"two metres back it is damp ({inland:0.00})");
        Near(FireSpreadModel.ShoreWetness(new Vector3(-5f, 0f, 0f), Depth), 0f, 1e-6f,
            "well back it is dry");

        // Soaked grass at the shore will not catch...
        var env = new FireSpreadModel.Environment(RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0f,
            SurfaceWetness: 1f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);
        // The environment has no rain, snow, wind or standing water, only SurfaceWetness 1, so the
        // wet surface alone pushes the brush threshold to infinity.
        True(float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, env)),
            "grass at the water's edge will not catch");
        // ...but heavy fuel still might, slowly.
        True(!float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Timber, env)),
            "a timber jetty still can, slowly");
    }

    /// <summary>
    /// Changes one weather factor at a time against the dry default. This shows that rain, falling
    /// snow, lying snow or surface wetness can each stop brush igniting alone, and that shelter and
    /// heavier fuel override this.
    /// </summary>
    private static void RainAndSnowStopFineFuel()
    {
        // A finite threshold means brush can still ignite, however slowly. Only an infinite one
        // counts as blocked.
        static bool Catches(FireSpreadModel.Environment env) =>
            float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, env)) is false;

        var clear = new FireSpreadModel.Environment();
        True(Catches(clear), "dry brush catches");
        // Together with the next case, this pins the brush cut-off for RainIntensity between 0.2 and
        // 0.35.
        True(Catches(new FireSpreadModel.Environment(RainIntensity: 0.2f, SnowIntensity: 0f, SnowCover: 0f,
                SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f)),
            "a drizzle only slows it");

        // Rain alone at 0.35 blocks brush. With the 0.2 case above, this places the cut-off
        // between the two values.
        False(Catches(new FireSpreadModel.Environment(RainIntensity: 0.35f, SnowIntensity: 0f, SnowCover: 0f,
                SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f)),
            "steady rain stops it");

        // Lower limits for each other factor to block brush alone: falling snow 0.45, lying snow
        // 0.35 and surface wetness 0.7. The exact cut-offs may sit below these.
        False(Catches(new FireSpreadModel.Environment(RainIntensity: 0f, SnowIntensity: 0.45f, SnowCover: 0f,
                SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f)),
            "falling snow stops it");

        False(Catches(new FireSpreadModel.Environment(RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0.35f,
                SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f)),
            "a layer of snow on it stops it");

        False(Catches(new FireSpreadModel.Environment(RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0f,
                SurfaceWetness: 0.7f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f)),
            "ground wet through stops it");

        // A sheltered fire keeps catching in the same downpour that kills it in the open.
        True(Catches(new FireSpreadModel.Environment(RainIntensity: 0.5f, SnowIntensity: 0f, SnowCover: 0f,
                SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: true, WaterDepthM: 0f)),
            "under a roof it still catches");

        // The threshold is material-scaled: timber does not notice the downpour.
        False(float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Timber,
                new FireSpreadModel.Environment(RainIntensity: 0.5f, SnowIntensity: 0f, SnowCover: 0f,
                    SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f))),
            "timber in steady rain still can");
    }

    /// <summary>
    /// Calls EmberChance with different first (1 or 0.4) and second (4, 7 or 14) arguments, with
    /// the third fixed at 0.5. The messages tie these to fire intensity, wind speed and a
    /// half-second interval.
    /// </summary>
    private static void EmbersNeedWindAndHeat()
    {
        // A breeze throws nothing; a small campfire in a gale throws nothing either.
        Near(FireSpreadModel.EmberChance(1f, 4f, 0.5f), 0f, 1e-6f, "no embers thrown in a light wind");
        // A strong wind (14) with a weak first argument (0.4) still gives exactly zero, so wind
        // alone is not enough.
        Near(FireSpreadModel.EmberChance(0.4f, 14f, 0.5f), 0f, 1e-6f, "no embers from a fire not burning hard");

        // A hot fire in a gale does, more readily in a storm.
        float gale = FireSpreadModel.EmberChance(1f, 14f, 0.5f);
        float fresh = FireSpreadModel.EmberChance(1f, 7f, 0.5f);
        // The chance must rise with the second argument: 14 gives more than 7, and 7 gives more
        // than zero.
        True(gale > fresh && fresh > 0f, $"more embers in a gale ({gale:0.000}) than a fresh wind ({fresh:0.000})");
        // Even the strongest case tested is capped at 0.2, so embers are occasional rather than
        // thrown every tick.
        True(gale <= 0.2f, $"still only now and then ({gale:0.000} per half second)");
    }

    /// <summary>
    /// Two checks of heat transfer. Target height against the source changes the heat at the same
    /// horizontal distance, and the cover factor at the target scales heat down toward a firebreak.
    /// </summary>
    private static void SlopeAndFirebreakCover()
    {
        // Fire 3 m away. A target on a slope above the fire receives more heat than one below.
        var origin = Vector3.Zero;
        // Both targets are 3 m out horizontally and 1.8 m above or below the fire, with zero wind
        // direction and speed, so only height differs.
        float uphill = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Softwood, 1f, 0f, 0f, new Vector3(3f, 1.8f, 0f), Vector3.Zero, 0f, 1f);
        float downhill = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Softwood, 1f, 0f, 0f, new Vector3(3f, -1.8f, 0f), Vector3.Zero, 0f, 1f);
        True(uphill > downhill,
            $"fire should transfer more heat uphill ({uphill:0.00}) than downhill ({downhill:0.00})");

        // Landing on stone (a firebreak) cuts heat transfer to a small fraction of the open-ground case.
        float blocked = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Softwood, 1f, 0f, 0f, new Vector3(3f, 0f, 0f), Vector3.Zero, 0f, coverFactor: 0f);
        // Same flat target 3 m away. Only coverFactor differs: 0 for stone and 1 for open ground.
        float open = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Softwood, 1f, 0f, 0f, new Vector3(3f, 0f, 0f), Vector3.Zero, 0f, coverFactor: 1f);
        // Blocked heat must be under 15% of open heat, e.g. under 0.15 if open ground receives
        // 1.0.
        True(blocked < open * 0.15f,
            $"a stone firebreak ({blocked:0.00}) must block >85% of open heat transfer ({open:0.00})");
    }

    /// <summary>
    /// Checks that the same weather blocks new ignition and also puts out a fire already burning.
    /// The fire is stepped through StepFire, with each returned BurnState passed into the next
    /// call.
    /// </summary>
    private static void RainAndSnowSuppression()
    {
        var clear = new FireSpreadModel.Environment();
        var heavyRain = new FireSpreadModel.Environment(
            RainIntensity: 0.9f, SnowIntensity: 0f, SnowCover: 0f, SurfaceWetness: 0.85f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);
        var deepSnow = new FireSpreadModel.Environment(
            RainIntensity: 0f, SnowIntensity: 0.85f, SnowCover: 0.8f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);

        // Unsheltered brush in rain or heavy snow cannot reach ignition at all.
        True(float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, heavyRain)),
            "heavy rain must prevent unsheltered brush ignition");
        // Snow cover 0.9 with no falling snow or wetness, so lying snow alone must block brush.
        var snowCover = new FireSpreadModel.Environment(
            RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0.9f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);
        True(float.IsPositiveInfinity(FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush, snowCover)),
            "deep snow cover must prevent unsheltered brush ignition");

        // An unsheltered brush fire is smothered by the downpour.
        var wetState = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.85f, Dampness: 0f, SnowLoad: 0f);
        // The flag is set from QuenchedByWaterOrSnow, not Extinguished. A fire that ran out of
        // fuel within the loop would still fail the check.
        bool extinguishedInRain = false;
        // 40 ticks of 0.5 s allow 20 s of simulated time for the downpour to put out a fire
        // starting at intensity 0.85.
        for (int i = 0; i < 40; i++)
        {
            var step = FireSpreadModel.StepFire(wetState, MaterialKind.Brush, heavyRain, 0.5f);
            wetState = step.State;
            if (step.Extinguished)
            {
                extinguishedInRain = step.QuenchedByWaterOrSnow;
                break;
            }
        }

        True(extinguishedInRain,
            $"heavy rain should quench an unsheltered brush fire (final intensity={wetState.Intensity:0.00}, damp={wetState.Dampness:0.00})");

        // Same starting fire as the rain case. deepSnow combines falling snow 0.85 and lying snow
        // 0.8.
        var snowyState = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.85f, Dampness: 0f, SnowLoad: 0f);
        bool extinguishedInSnow = false;
        for (int i = 0; i < 40; i++)
        {
            var step = FireSpreadModel.StepFire(snowyState, MaterialKind.Brush, deepSnow, 0.5f);
            snowyState = step.State;
            if (step.Extinguished)
            {
                extinguishedInSnow = step.QuenchedByWaterOrSnow;
                break;
            }
        }

        True(extinguishedInSnow,
            $"heavy snow should smother an unsheltered brush fire (final intensity={snowyState.Intensity:0.00}, snow={snowyState.SnowLoad:0.00})");

        // Clear dry conditions let the same fire grow strongly (sanity contrast)
        var dryState = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.65f, Dampness: 0f, SnowLoad: 0f);
        // 8 ticks of 0.5 s are 4 s. In that time a brush fire at 0.65 must climb past 0.8 and stay
        // lit.
        for (int i = 0; i < 8; i++) dryState = FireSpreadModel.StepFire(dryState, MaterialKind.Brush, clear, 0.5f).State;
        True(dryState.Intensity > 0.8f && !dryState.IsExtinguished, "dry fire should build and burn strongly");
    }

    /// <summary>
    /// Every weather factor is at or near full, with Sheltered true. The shelter flag alone must
    /// keep timber ignitable and let a damp, snow-laden fire recover.
    /// </summary>
    private static void ShelterProtectsFire()
    {
        var shelteredWet = new FireSpreadModel.Environment(
            RainIntensity: 1f, SnowIntensity: 0.9f, SnowCover: 0.9f, SurfaceWetness: 1f, WindSpeedMs: 0f, Sheltered: true, WaterDepthM: 0f);

        float threshSheltered = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Timber, shelteredWet);
        True(float.IsFinite(threshSheltered), "sheltered timber under a roof can still ignite during an outdoor storm");

        var shelteredState = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.75f, Dampness: 0.25f, SnowLoad: 0.1f);
        // 16 ticks of 0.5 s give 8 s for the sheltered fire to dry out.
        for (int i = 0; i < 16; i++)
        {
            shelteredState = FireSpreadModel.StepFire(shelteredState, MaterialKind.Timber, shelteredWet, 0.5f).State;
        }

        // The fire must end above its starting intensity of 0.75. Holding steady is not enough.
        True(!shelteredState.IsExtinguished && shelteredState.Intensity > 0.75f,
            $"sheltered indoor fire should dry out and stay burning (intensity={shelteredState.Intensity:0.00}, damp={shelteredState.Dampness:0.00})");
        // Dampness must drop from the starting 0.25 to below 0.15 over the 8 s.
        True(shelteredState.Dampness < 0.15f, "sheltered fire should evaporate initial dampness");
    }

    /// <summary>
    /// Two quench paths: standing water seen in a StepFire tick, and ApplySplash for direct hits of
    /// water or snow. Both report a steam burst amount along with the new state.
    /// </summary>
    private static void WaterAndSplashQuench()
    {
        var roaring = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.95f, Dampness: 0f, SnowLoad: 0f);

        // Open water in the burn tick puts it out immediately with a steam burst.
        var submerged = new FireSpreadModel.Environment(
            RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0.2f);
        // One 0.1 s tick with 0.2 m of water is enough. The test expects immediate extinction
        // rather than a gradual decline.
        var quenched = FireSpreadModel.StepFire(roaring, MaterialKind.Hardwood, submerged, 0.1f);
        True(quenched.Extinguished && quenched.QuenchedByWaterOrSnow, "open water must immediately extinguish any fire");
        True(quenched.SteamBurst > 0.5f, "submerging a raging fire should emit a strong steam burst");

        // A single bucket/arc splash on a big blaze damps it and hisses; a second one finishes it.
        var once = FireSpreadModel.ApplySplash(roaring, waterAmount: 0.65f, snowAmount: 0f);
        // The first splash of 0.65 must lower intensity, leave dampness above 0.4 and produce
        // steam above 0.3, without having to put the fire out.
        True(once.State.Intensity < roaring.Intensity && once.State.Dampness > 0.4f && once.SteamBurst > 0.3f,
            "first water splash should damp flames and flash steam");
        var buried = FireSpreadModel.ApplySplash(once.State, waterAmount: 0.75f, snowAmount: 0f);
        // The state after the second splash must be out. Either splash may be the one that reports
        // extinction, so a first splash that already finishes the fire also passes.
        True(buried.State.IsExtinguished && (once.Extinguished || buried.Extinguished),
            "sustained water splashes should fully quench the fire");
    }

    /// <summary>
    /// StepCampfire takes burn strength, dampness and snow load as separate floats and returns them
    /// on the result. The caller must pass all three back on every tick or progress is lost.
    /// </summary>
    private static void CampfireWeatherSuppression()
    {
        var drizzle = new FireSpreadModel.Environment(RainIntensity: 0.22f, SnowIntensity: 0f, SnowCover: 0f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);

        float burn = 1f, burnDamp = 0f, burnSnow = 0f;
        // 20 ticks of 0.5 s give 10 s of drizzle at 0.22.
        for (int i = 0; i < 20; i++)
        {
            var step = FireSpreadModel.StepCampfire(burn, burnDamp, burnSnow, drizzle, 0.5f);
            burn = step.BurnStrength;
            burnDamp = step.Dampness;
            burnSnow = step.SnowLoad;
        }

        // The fire must stay above 0.7 while gaining some dampness (above 0.02), so drizzle has a
        // visible but non-fatal effect.
        True(burn > 0.7f && burnDamp > 0.02f,
            $"light drizzle should slightly damp a campfire without killing it (burn={burn:0.00}, damp={burnDamp:0.00})");

        // The same fire without shelter dies outright in a downpour.
        var storm = new FireSpreadModel.Environment(RainIntensity: 1f, SnowIntensity: 0f, SnowCover: 0f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: false, WaterDepthM: 0f);
        // The storm continues from the state the drizzle left, not from a fresh fire.
        bool extinguishedInStorm = false;
        for (int i = 0; i < 80; i++)
        {
            var step = FireSpreadModel.StepCampfire(burn, burnDamp, burnSnow, storm, 0.5f);
            burn = step.BurnStrength;
            burnDamp = step.Dampness;
            burnSnow = step.SnowLoad;
            // The flag is ORed so an extinction reported on any tick counts, even if a later tick
            // reports differently.
            extinguishedInStorm |= step.Extinguished;
            // Stops once burn strength reaches 0.01 or less. The 80 ticks (40 s) are only an upper
            // limit.
            if (burn <= 0.01f) break;
        }

        True(burn <= 0.01f && extinguishedInStorm,
            $"heavy downpour must eventually extinguish an unsheltered campfire (burn={burn:0.00}, damp={burnDamp:0.00})");

        // Sheltered, same storm: campfire rages through.
        var shelteredStorm = new FireSpreadModel.Environment(RainIntensity: 1f, SnowIntensity: 1f, SnowCover: 0f, SurfaceWetness: 0f, WindSpeedMs: 0f, Sheltered: true, WaterDepthM: 0f);
        // Resets to a full fire with some dampness (0.2) and snow (0.1), so the sheltered run has
        // to remove both.
        burn = 1f; burnDamp = 0.2f; burnSnow = 0.1f;
        for (int i = 0; i < 40; i++)
        {
            var step = FireSpreadModel.StepCampfire(burn, burnDamp, burnSnow, shelteredStorm, 0.5f);
            burn = step.BurnStrength;
            burnDamp = step.Dampness;
            burnSnow = step.SnowLoad;
        }

        // After 20 s under shelter, burn must exceed 0.95, dampness fall below 0.05 and snow load
        // below 0.02.
        True(burn > 0.95f && burnDamp < 0.05f && burnSnow < 0.02f,
            $"sheltered campfire should stay roaring under a roof (burn={burn:0.00}, damp={burnDamp:0.00})");
    }

    // --- Liquid fuel: jerry can, matches, and poured puddles -----------------

    private static void JerryCanAndMatchesItemState()
    {
        // Reloads so the lookups below read freshly loaded item definitions.
        ItemDatabase.Reload();

        var canDef = ItemDatabase.Get("fuel_can");
        Equal(1, canDef.MaxStack, "jerry can should not stack so each can tracks its own fuel");
        // With Uses at 20, each pour removes 1/20 = 0.05 of Condition.
        Equal(20, canDef.Uses, "jerry can holds 20 pours (20 L)");

        // The third argument is the starting Condition, checked just below to equal 1.
        var fresh = new ItemStack("fuel_can", 1, 1f, -1, FireMode.Single, null);
        True(fresh.TracksCondition, "jerry can should track remaining fuel in Condition");
        Near(1f, fresh.Condition, 0.0001f, "fresh jerry can starts full");

        // UseOnce returns false while fuel remains and true on the pour that empties the can.
        // Nineteen pours of 0.05 leave 0.05.
        for (int i = 0; i < 19; i++)
            False(fresh.UseOnce(), $"pour {i + 1} of 20 should leave fuel remaining");

        float remaining = fresh.Condition;
        // The upper bound of 0.06 rather than exactly 0.05 allows for float drift over 19
        // subtractions.
        True(remaining > 0f && remaining < 0.06f, $"1 L remaining should be ~5% condition, got {fresh.Condition:0.000}");
        False(fresh.CanRepair, "a resource jerry can should not be repairable with scrap at a workbench");

        True(fresh.UseOnce(), "20th pour should empty the jerry can");
        Near(0f, fresh.Condition, 0.0001f, "emptied jerry can reaches 0 condition");

        var match = ItemDatabase.Get("matches");
        True(match.MaxStack > 1, "matches remain stackable");
        False(match.Tags.Contains("light"), "matches should not carry the 'light' tag");
    }

    /// <summary>
    /// Covers liquid fuel from pour to burn-out: pool radius and burn time against volume in
    /// litres, evaporation of an unlit spill, the flash-up of a lit one, and quenching by water.
    /// </summary>
    private static void FuelSpillPhysicsAndBurnDuration()
    {
        // A bigger pour spreads into a wider pool.
        float r1 = FireSpreadModel.FuelSpillRadius(1f);
        float r4 = FireSpreadModel.FuelSpillRadius(4f);
        True(r1 >= 0.85f && r4 > r1,
            $"larger gasoline pool radius ({r4:0.00} m) should exceed 1 L puddle ({r1:0.00} m)");

        // Burn time grows with volume.
        float burn1 = FireSpreadModel.FuelBurnDuration(1f);
        // 4 L must burn more than twice as long as 1 L, so burn time has to grow with volume.
        float burn4 = FireSpreadModel.FuelBurnDuration(4f);
        InRange(burn1, 20f, 38f, "1 L gasoline puddle burn duration (s)");
        True(burn4 > burn1 * 2f,
            $"pooled 4 L gasoline ({burn4:0.0} s) should burn much longer than 1 L ({burn1:0.0} s)");

        // Unlit fuel evaporates; rain and open water wash it away faster.
        var clear = new FireSpreadModel.Environment();
        // Environment parameters are optional, so only RainIntensity differs from the clear case.
        var storm = new FireSpreadModel.Environment(RainIntensity: 0.85f);
        var shore = new FireSpreadModel.Environment(WaterDepthM: 0.25f);

        // StepUnlitFuelSpill takes litres, an environment and seconds, and returns the litres
        // left. Dry air and rain each get 30 s, but the shore case gets only 1 s.
        float afterClear = FireSpreadModel.StepUnlitFuelSpill(1f, clear, 30f);
        float afterStorm = FireSpreadModel.StepUnlitFuelSpill(1f, storm, 30f);
        float afterShore = FireSpreadModel.StepUnlitFuelSpill(1f, shore, 1f);

        // After 30 s in dry air, between 0.7 and 0.98 L of the litre must remain: some loss, but
        // not most of it.
        True(afterClear is > 0.7f and < 0.98f,
            $"unlit spill should linger in dry air after 30 s, got {afterClear:0.00} L");
        True(afterStorm < afterClear,
            $"rain ({afterStorm:0.00} L) should wash away unlit fuel faster than dry air ({afterClear:0.00} L)");
        // One second in 0.25 m of water is enough to clear the whole litre.
        Near(0f, afterShore, 0.0001f, "open water washes away unlit fuel");

        // Lit gasoline flashes up at once.
        var pilot = new FireSpreadModel.BurnState(Fuel: 1f, Intensity: 0.55f, Dampness: 0f, SnowLoad: 0f);
        // A single 0.5 s tick must take the fire from 0.55 to above 0.85.
        var flash = FireSpreadModel.StepFuelFire(pilot, 1f, clear, 0.5f);
        True(flash.State.Intensity > 0.85f,
            $"burning gasoline should flash quickly to roaring intensity, got {flash.State.Intensity:0.00}");

        // Left to burn, 1 L runs out of fuel.
        var state = pilot;
        var elapsed = 0f;
        // The 120-tick cap allows up to 60 s of simulated time before the loop gives up.
        for (int i = 0; i < 120; i++)
        {
            var step = FireSpreadModel.StepFuelFire(state, 1f, clear, 0.5f);
            state = step.State;
            // Elapsed time includes the tick that reports extinction, so it is a multiple of 0.5
            // s.
            elapsed += 0.5f;
            if (step.Extinguished) break;
        }

        True(state.IsExtinguished, "1 L gasoline fire must eventually exhaust its fuel");
        // The 18 to 45 s window is wider than the 20 to 38 s allowed for FuelBurnDuration(1)
        // above, so it tolerates up to one tick of overshoot.
        InRange(elapsed, 18f, 45f, "1 L gasoline simulated burn duration (s)");

        // Water submerges any amount of gasoline.
        var snuffed = FireSpreadModel.StepFuelFire(pilot, 2f, shore, 0.5f);
        // A larger 2 L pool in 0.25 m of water must be reported as put out by water or snow in one
        // tick, not as exhausting its fuel.
        True(snuffed.Extinguished && snuffed.QuenchedByWaterOrSnow, "submerged gasoline fire must quench");
    }

    /// <summary>
    /// Compares heat from burning fuel with heat from brush, and checks how GrassIgnitionThreshold
    /// responds to grass density, dryness and rain.
    /// </summary>
    private static void FuelHeatAndGrassIgnition()
    {
        Vector3 origin = Vector3.Zero;
        Vector3 target = new Vector3(2.5f, 0f, 0f);

        // Same source point, target 2.5 m downwind, 5 m/s wind and open cover as the brush call
        // below, so only the fuel type differs.
        float fuelHeat = FireSpreadModel.ComputeFuelHeatTransfer(
            origin, 1f, 0f, 0f, target, Vector3.Right, 5f, 1f);
        float brushHeat = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Brush, 1f, 0f, 0f, target, Vector3.Right, 5f, 1f);
        // Fuel heat must exceed brush heat by more than 40%.
        True(fuelHeat > brushHeat * 1.4f,
            $"burning gasoline ({fuelHeat:0.00}) should radiate far stronger heat than brush ({brushHeat:0.00})");

        var dry = new FireSpreadModel.Environment();
        float barren = FireSpreadModel.GrassIgnitionThreshold(grassDensity: 0f, dryness: 1f, dry);
        float lush = FireSpreadModel.GrassIgnitionThreshold(grassDensity: 50f, dryness: 0.9f, dry);
        // lush and sparse share density 50 and differ only in dryness: 0.9 for lush and 0.05 for
        // sparse.
        float sparse = FireSpreadModel.GrassIgnitionThreshold(grassDensity: 50f, dryness: 0.05f, dry);
        // Zero density gives infinity even at full dryness, so there must be grass before this
        // threshold can be met.
        True(float.IsPositiveInfinity(barren), "barren ground with no grass must not ignite as grass");
        // Higher dryness must give a lower threshold: lush at dryness 0.9 must be below sparse at
        // 0.05.
        True(lush > 0f && lush < sparse,
            $"dry grass ({lush:0.00}) should ignite more easily than lush grass ({sparse:0.00})");

        float lushWet = 50f;
        float denseGrass = 0.9f;
        var rain = new FireSpreadModel.Environment(RainIntensity: 0.85f);
        // lushWet is passed as the density (50) and denseGrass as the dryness (0.9). This repeats
        // the lush case above with rain at 0.85 added.
        float lushInRain = FireSpreadModel.GrassIgnitionThreshold(lushWet, denseGrass, rain);
        True(float.IsPositiveInfinity(lushInRain), "heavy rain must block unsheltered grass ignition");

        float danger = FireSpreadModel.ComputeHeatTransfer(
            origin, MaterialKind.Brush, sourceIntensity: 0.85f, 0f, 0f, new Vector3(2f, 0f, 0f),
            windDir: Vector3.Zero, windSpeedMs: 0f, coverFactor: 1f);
        // Brush 2 m from a fire at intensity 0.85, with no wind, must receive more than 0.5, which
        // the message treats as heat per second.
        True(danger > 0.5f,
            $"near-ring grass/brush heat ({danger:0.00}/s) must clearly exceed preheat cooling");
    }

    private static void FuelSpillShaderLoads()
    {
        // The argument passed here is read back from the material below as the seed_offset shader
        // parameter.
        var mat = FuelSpillVisual.CreateSpillMaterial(0.42f);
        True(mat.Shader != null, "FuelSpill.gdshader must load cleanly");
        // GetShaderParameter returns a Godot Variant, so it is cast to float before comparing.
        Near(0.42f, (float)mat.GetShaderParameter("seed_offset"), 0.0001f, "seed_offset uniform set");
        // Opacity is never set in this test, so the expected value of 1 comes from the material as
        // CreateSpillMaterial returns it.
        Near(1f, (float)mat.GetShaderParameter("opacity"), 0.0001f, "opacity uniform defaults to 1");
    }
}
