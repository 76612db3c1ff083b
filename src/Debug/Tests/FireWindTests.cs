/*
 * Runs fire and wind self-tests by calling FireWind, FirePhysics, ImpactFX, FireWarmth,
 * FireSpreadModel, FireField and the animal records with fixed inputs, then checking the outputs
 * through SelfTest.Assert. Register hands each method to the suite under a readable sentence, and
 * the suite runs them. Most checks pass plain numbers in and compare plain numbers out. The shader
 * and mesh checks build real Godot materials and meshes. The two blast-wave tests share the wave
 * list that FirePhysics keeps between calls, so each clears it before it starts and again in a
 * finally block.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// Wind, fire-shader and fire-physics tests. Pure-math checks cover the shared sampling
/// profile that fire visuals use; shader tests assert every procedural fire shader still
/// loads into materials.
/// </summary>
public static class FireWindTests
{
    /// <summary>
    /// Binds each test method to the sentence reported for it. The methods are private and only
    /// referenced here, so a new test runs only once it is added to this list. WindThinsSmoke is
    /// registered second but defined at the end of the class.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("calm air leaves flames, sparks, and smoke rising straight up", CalmAirRisesStraight);
        suite.Test("wind thins a fire's smoke as one over its speed, never below a fifth", WindThinsSmoke);
        suite.Test("wind bends flames, sparks, smoke, and firelight downwind", WindBendsDownwind);
        suite.Test("sparks carry farther downwind and swirl harder than flames", SparksCarryFartherThanFlames);
        suite.Test("gale speeds clamp drift and light shift to safe maxima", GaleClampsSafely);
        suite.Test("zero exposure shelters a fire from outdoor wind", ExposureSheltersFire);
        suite.Test("all procedural fire shaders load into materials", ShadersLoadCleanly);
        suite.Test("anchored flames and detached rising wisps use distinct shader modes", AnchoredFlamesAndDetachedWispsUseDistinctModes);
        suite.Test("fire optimization packs noise texture, batches anchored sheets into one mesh, and scales LOD by distance", FireOptimizationNoiseMeshAndLod);
        suite.Test("animal burn state tracks ignition and clears cleanly on death", AnimalBurnStateLifecycle);
        suite.Test("fires puff at 1.5/sqrt(D): a torch faster than a campfire, a wreck slower", PuffingFollowsDiameter);
        suite.Test("dampness and snow suppress open flames faster than coals while thickening steamy smoke", FireStateRespondsToSuppression);
        suite.Test("expanding blast pressure wave pushes nearby fires radially outward and decays", BlastWaveGustPropagatesAndDecays);
        suite.Test("burning blast debris burns feet on it, dies down with its flames, and the blast's push on its smoke passes", BurningDebrisIsAFire);
        suite.Test("a blast's burning pieces are the same on every machine and light dry ground, not wet", BurningDebrisLightsWhereItLands);
        suite.Test("only grass and brush on the ground leave a coal bed; burning walls, trees and wrecks do not", CoalBedOnlyOnGround);
        suite.Test("rotor downwash pushes fire particles outward in a ground ring", RotorWashRingPushesOutward);
        suite.Test("explosions apply ground reflection, off-centre vehicle torque, drop tumble, and water cavities", BlastPhysicsGroundTorqueAndWater);
        suite.Test("moving burning bodies bend attached flames backward against relative airflow", MovingFireBendsAgainstAirflow);
    }

    private static void CalmAirRisesStraight()
    {
        // Wind speed is 0 and exposure is 1, so every horizontal offset is expected to be zero.
        // Spark turbulence is expected at 1, the neutral multiplier, and not at 0.
        var reading = FireWind.Compute(0f, 0f, 0f, 1f);
        Assert.Near((float)reading.FlameDrift.Length(), 0f, 1e-5f, "calm flame horizontal drift");
        Assert.Near((float)reading.SparkDrift.Length(), 0f, 1e-5f, "calm spark horizontal drift");
        Assert.Near((float)reading.SmokeDrift.Length(), 0f, 1e-5f, "calm smoke horizontal drift");
        Assert.Near((float)reading.LightShift.Length(), 0f, 1e-5f, "calm light shift");
        Assert.Near(reading.FlickerBoost, 0f, 1e-5f, "calm flicker boost");
        Assert.Near(reading.SparkTurbulence, 1f, 1e-5f, "calm spark turbulence");
        // In still air FlameGravity must return the buoyancy it is given straight up, so 1.25
        // comes back as (0, 1.25, 0). The X and Z checks catch any leftover lean.
        var gravity = reading.FlameGravity(1.25f);
        Assert.Near((float)gravity.X, 0f, 1e-5f, "calm flame gravity X");
        Assert.Near((float)gravity.Y, 1.25f, 1e-5f, "calm flame gravity Y");
        Assert.Near((float)gravity.Z, 0f, 1e-5f, "calm flame gravity Z");
    }

    private static void WindBendsDownwind()
    {
        // Compute takes speed 8, azimuth 0, 0.5 and exposure 1, so the only variable between the
        // two cases is the direction.
        var east = FireWind.Compute(8f, 0f, 0.5f, 1f); // azimuth 0 = East (+X)
        // The off-axis component is checked against 0.0001 rather than exactly 0. This leaves room
        // for float error from trigonometry, such as cos(pi/2) not being exactly zero.
        Assert.True(east.FlameDrift.X > 2.0 && Mathf.Abs(east.FlameDrift.Z) < 0.0001f,
            $"east wind should push flames along +X, got {east.FlameDrift}");
        Assert.True(east.SparkDrift.X > 4.0 && Mathf.Abs(east.SparkDrift.Z) < 0.0001f,
            $"east wind should push sparks along +X, got {east.SparkDrift}");
        Assert.True(east.LightShift.X > 0.05f && Mathf.Abs(east.LightShift.Z) < 0.0001f,
            $"east wind should shift light along +X, got {east.LightShift}");

        // The same speed turned a quarter turn should move all drift from X onto Z. This pins the
        // azimuth convention that shaders and particles rely on.
        var south = FireWind.Compute(8f, MathF.PI * 0.5f, 0.5f, 1f); // azimuth pi/2 = South = +Z
        Assert.True(south.FlameDrift.Z > 2.0 && Mathf.Abs(south.FlameDrift.X) < 0.0001f,
            $"south wind should push flames along +Z, got {south.FlameDrift}");
        Assert.True(south.SmokeDrift.Z > 2.5 && Mathf.Abs(south.SmokeDrift.X) < 0.0001f,
            $"south wind should push smoke along +Z, got {south.SmokeDrift}");
    }

    private static void SparksCarryFartherThanFlames()
    {
        // Azimuth 0.4 is off-axis, so both X and Z are nonzero and only the magnitudes are
        // compared. The turbulence and flicker checks only require that wind raises them above
        // their calm values of 1 and 0.
        var reading = FireWind.Compute(10f, 0.4f, 0.6f, 1f);
        Assert.True(reading.SparkDrift.Length() > reading.FlameDrift.Length(),
            $"sparks ({reading.SparkDrift.Length():F2}) should carry farther than flames ({reading.FlameDrift.Length():F2})");
        Assert.True(reading.SparkTurbulence > 1.5f, $"wind should amplify spark turbulence, got {reading.SparkTurbulence:F2}");
        Assert.True(reading.FlickerBoost > 0.5f, $"wind and gust should boost firelight flicker, got {reading.FlickerBoost:F2}");
    }

    private static void GaleClampsSafely()
    {
        // A 60 m/s wind at full exposure has to hit every ceiling. The expected caps are 7.5
        // flame, 12.5 spark and 9.5 smoke drift, 0.16 light shift, 1 flicker and 2.4 turbulence,
        // each with 0.01 or 0.001 of slack for float error.
        var reading = FireWind.Compute(60f, MathF.PI, 1f, 1f);
        Assert.True(reading.FlameDrift.Length() <= 7.51f, $"flame drift clamped, got {reading.FlameDrift.Length():F2}");
        Assert.True(reading.SparkDrift.Length() <= 12.51f, $"spark drift clamped, got {reading.SparkDrift.Length():F2}");
        Assert.True(reading.SmokeDrift.Length() <= 9.51f, $"smoke drift clamped, got {reading.SmokeDrift.Length():F2}");
        Assert.True(reading.LightShift.Length() <= 0.161f, $"light shift clamped, got {reading.LightShift.Length():F3}");
        Assert.True(reading.FlickerBoost <= 1.001f, $"flicker boost clamped, got {reading.FlickerBoost:F3}");
        Assert.True(reading.SparkTurbulence <= 2.401f, $"spark turbulence clamped, got {reading.SparkTurbulence:F3}");
    }

    private static void ExposureSheltersFire()
    {
        // The fourth argument is exposure. At 0, even an 18 m/s wind must leave the same readings
        // as calm air.
        var sheltered = FireWind.Compute(18f, 0.7f, 1f, 0f);
        Assert.Near((float)sheltered.FlameDrift.Length(), 0f, 1e-5f, "sheltered flame drift");
        Assert.Near((float)sheltered.SparkDrift.Length(), 0f, 1e-5f, "sheltered spark drift");
        Assert.Near(sheltered.FlickerBoost, 0f, 1e-5f, "sheltered flicker boost");
        Assert.Near(sheltered.SparkTurbulence, 1f, 1e-5f, "sheltered spark turbulence");
    }

    // ---- Shader integrity -------------------------------------------

    private static void ShadersLoadCleanly()
    {
        // Each factory is called with plain values only to prove that its shader resource
        // resolves. The numbers themselves are not checked here, apart from the uniforms tested
        // below.
        var flame = FireWind.CreateFlameMaterial(0.55f, 2.6f, 1f, 1f, 0.65f);
        var spark = FireWind.CreateSparkMaterial(3.2f, 16f, 0, 0f);
        // The trailing true selects the streak variant of the spark material, with 1.5 as its
        // streak length.
        var sparkStreak = FireWind.CreateSparkMaterial(3.2f, 16f, 0, 1.5f, true);
        var fireball = FireWind.CreateFireballMaterial(4.2f, 0.65f, 2);
        // The smoke factory accepts null for its seventh argument. The test still expects a loaded
        // shader with that argument empty.
        var smoke = FireWind.CreateFireSmokeMaterial(1f, 0.72f, 0.55f, 0.45f, 2.4f,
            0.9f, null, 0.4f, 2, 0.75f);
        var stove = FireWind.CreateStoveFireMaterial(0f, 1.35f);
        var coalBed = FireWind.CreateCoalBedMaterial(0f, 1f, 1.25f, 1f);
        var haze = FireWind.CreateHeatHazeMaterial(0.025f, 1.4f);

        // A null Shader means the shader file failed to load. Each message names the expected file
        // so a failure points at it.
        Assert.True(flame.Shader is not null, "Flame.gdshader loaded");
        Assert.True(spark.Shader is not null, "Spark.gdshader loaded");
        Assert.True(sparkStreak.Shader is not null, "Spark.gdshader streak variant loaded");
        Assert.True(fireball.Shader is not null, "Fireball.gdshader loaded");
        Assert.True(smoke.Shader is not null, "FireSmoke.gdshader loaded");
        Assert.True(stove.Shader is not null, "StoveFire.gdshader loaded");
        Assert.True(coalBed.Shader is not null, "CoalBed.gdshader loaded");
        Assert.True(haze.Shader is not null, "HeatHaze.gdshader loaded");

        // Per-fire parameters travel as uniforms so one material serves every fuel.
        Assert.Near((float)flame.GetShaderParameter("fire_diameter"), 0.35f, 1e-5f, "flame material carries its fuel diameter");
        // burn_strength is never passed here, so this checks the factory's default value.
        Assert.Near((float)flame.GetShaderParameter("burn_strength"), 1f, 1e-5f, "flame defaults to full burn strength");
        Assert.Near((float)sparkStreak.GetShaderParameter("streak_length"), 1.5f, 1e-5f, "streaked spark carries streak length");
        // These two values, 0.9 and 0.75, are the sixth and tenth arguments passed above. The
        // checks prove they reach the uniforms under these names.
        Assert.Near((float)smoke.GetShaderParameter("under_glow_strength"), 0.9f, 1e-5f, "fire smoke carries under-glow strength");
        Assert.Near((float)smoke.GetShaderParameter("wispiness"), 0.75f, 1e-5f, "fire smoke carries wispiness");
    }

    /// <summary>
    /// The anchored flame sheet and its detached rising wisps must share one shader
    /// source yet select visibly different forms through the <c>is_particle</c> flag,
    /// not one look.
    /// </summary>
    private static void AnchoredFlamesAndDetachedWispsUseDistinctModes()
    {
        // Both materials use identical numeric arguments and differ only in the billboard and
        // isParticle flags. Any difference in the checks below therefore comes from those flags
        // alone.
        ShaderMaterial anchored = FireWind.CreateFlameMaterial(
            0.55f, 2.6f, 1f, 1f, 0.65f, 0.2f, 0f,
            billboard: false, isParticle: false, seedOffset: 0f);
        ShaderMaterial detached = FireWind.CreateFlameMaterial(
            0.55f, 2.6f, 1f, 1f, 0.65f, 0.2f, 0f,
            billboard: true, isParticle: true, seedOffset: 0f);
        Assert.True(!(bool)anchored.GetShaderParameter("is_particle"), "anchored fuel flame uses non-particle shader regime");
        Assert.True(!(bool)anchored.GetShaderParameter("billboard"), "anchored fuel flame uses crossed world-space sheets");
        Assert.True((bool)detached.GetShaderParameter("is_particle"), "detached rising flame uses particle wisp shader regime");
        Assert.True((bool)detached.GetShaderParameter("billboard"), "detached rising wisp faces camera as billboard");

        // If the shader failed to load, the null-coalescing empty string makes the Contains checks
        // fail normally instead of throwing a null reference.
        string code = anchored.Shader?.Code ?? string.Empty;
        // These checks look for identifiers in the shader source text. Renaming these shader
        // functions breaks this test even if the visuals are unchanged.
        Assert.True(code.Contains("shape_hook") && code.Contains("shape_ribbon") && code.Contains("shape_pocket"), "Flame.gdshader defines distinct detached wisp topologies");
        Assert.True(code.Contains("f_center") && code.Contains("f_left") && code.Contains("f_right"), "Flame.gdshader defines multi-tongued anchored fuel flame envelope");
    }

    /// <summary>
    /// All three fire-optimization wins in one test: (1) every fire material binds the
    /// shared noise texture; (2) crossed flame sheets compile to a single merged
    /// mesh/surface (1 draw call, not one per sheet); (3) LOD scaling is a pure distance function.
    /// </summary>
    private static void FireOptimizationNoiseMeshAndLod()
    {
        // The texture is read from a static property and is expected to be square at 256 pixels.
        // Any material that binds it is expected to see those dimensions.
        ImageTexture noise = FireWind.SharedNoiseTexture;
        Assert.True(noise is not null, "shared FireNoise texture builds");
        Assert.True(noise.GetWidth() == 256 && noise.GetHeight() == 256,
            $"expected 256x256 FireNoise, got {noise.GetWidth()}x{noise.GetHeight()}");

        // packedSheets: true means the per-sheet values come from vertex attributes. The shader is
        // told this through use_vertex_sheet_data, which must line up with how
        // BuildAnchoredFlameMesh writes COLOR below.
        ShaderMaterial packed = FireWind.CreateFlameMaterial(
            0.55f, 2.6f, 1f, 1f, 0.65f, 0.2f, 0f,
            billboard: false, isParticle: false, seedOffset: 0f, fireDiameter: 0.35f,
            burnStrength: 1f, packedSheets: true);
        Assert.True((bool)packed.GetShaderParameter("use_vertex_sheet_data"), "packed sheet material enables vertex attribute channel");
        // Shader parameters come back as Variant, so AsGodotObject unwraps the value before the
        // type test.
        Assert.True(packed.GetShaderParameter("noise_tex").AsGodotObject() is ImageTexture, "flame material binds shared FireNoise texture");
        ShaderMaterial coalBed = FireWind.CreateCoalBedMaterial(0f, 1f, 1.25f, 1f);
        Assert.True(coalBed.GetShaderParameter("noise_tex").AsGodotObject() is ImageTexture, "coal bed material binds shared FireNoise texture");

        // Anchored body: two crossed sheets compile into ONE mesh surface.
        ArrayMesh merged = FireWind.BuildAnchoredFlameMesh(
        [
            new FireWind.FlameSheetSpec(Vector3.Zero, 0f, 0.5f, 0.8f, -0.05f, SubdivideY: 6,
                Seed: 0.1f, CoreBoost: 0.2f),
            new FireWind.FlameSheetSpec(Vector3.Zero, MathF.PI * 0.5f, 0.5f, 0.8f, -0.05f, SubdivideY: 6,
                Seed: 0.6f, CoreBoost: 0.8f, WindBend: 0.6f, Gain: 1.1f),
        ]);
        // Both sheets must land in a single surface, so the crossed pair costs one draw call.
        Assert.Equal(1, merged.GetSurfaceCount(), "batched anchored flame compiles to 1 surface / 1 draw call");
        var arrays = merged.SurfaceGetArrays(0);
        // SurfaceGetArrays returns the standard mesh array list, and the Vertex and Color slots
        // are indexed by Mesh.ArrayType.
        var mergedVertices = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
        var mergedColors = (Color[])arrays[(int)Mesh.ArrayType.Color];
        // 28 vertices is 14 per sheet for two sheets. That matches two edge vertices on each of
        // the 7 rows that SubdivideY: 6 produces.
        Assert.Equal(28, mergedVertices.Length, "batched mesh vertex count matches sheet subdivisions");
        // Colour channels carry per-sheet data. The first vertex must hold the first sheet's Seed
        // of 0.1 in R, and the last vertex the second sheet's CoreBoost of 0.8 in G. This only
        // works if sheets are appended in the order given.
        Assert.Near(mergedColors[0].R, 0.1f, 0.01f, "first sheet encodes seed in COLOR.r");
        Assert.Near(mergedColors[mergedVertices.Length - 1].G, 0.8f, 0.01f, "second sheet encodes core boost in COLOR.g");

        // LOD is a pure function of distance.
        FireWind.FireLod near = FireWind.EvaluateLod(100f);
        // EvaluateLod takes a squared distance, as the trailing notes 1600 → 40 m and 6400 → 80 m
        // show. 100 is therefore 10 m.
        Assert.True(near.EnableHeatHaze && near.EnableShadows && near.EnableWisps && near.EnableSparks, "near fire keeps full detail");
        Assert.Near(near.ParticleRatio, 1f, 1e-4f, "near particle ratio");
        FireWind.FireLod mid = FireWind.EvaluateLod(1600f); // 40 m
        Assert.True(!mid.EnableHeatHaze && !mid.EnableShadows && mid.EnableWisps && mid.ParticleRatio < 0.85f,
            "mid-range fire drops heat haze and shadow cubemaps and scales particles");
        // At 80 m sparks and wisps must be off while smoke stays on. Heat haze and shadows are
        // already off from 40 m.
        FireWind.FireLod far = FireWind.EvaluateLod(6400f); // 80 m
        Assert.True(!far.EnableWisps && !far.EnableSparks && far.EnableSmoke,
            "far fire pauses sub-pixel sparks and wisps while keeping anchored flames and smoke");

        // Firelight tints warmer gold on flicker peaks than dips.
        Color dip = FireWind.FlickerLightColor(0.62f);
        // 0.62 and 1.25 stand for a flicker dip and a flicker peak. Only the ordering of the G and
        // B channels is checked, not exact colours.
        Color peak = FireWind.FlickerLightColor(1.25f);
        Assert.True(peak.G > dip.G && peak.B > dip.B, "firelight shifts warmer gold on flicker peaks than dips");

        // Envelope ramp speed is bounded and monotone regardless of frame rate.
        float envelope = 0f;
        // The envelope is passed by ref, so its value carries from call to call and these four
        // steps must run in this order. Each call moves it toward the target of 1 or 0 by dt over
        // a 0.45 s ramp. Half the ramp, 0.225 s, should land between 0.35 and 0.65.
        float halfUp = FireWind.StepEnvelope(ref envelope, 1f, 0.225f, 0.45f); // half of a 0.45 s ramp
        Assert.True(halfUp > 0.35f && halfUp < 0.65f, $"halfway through build-up should be mid-ramp, got {halfUp:F2}");
        // 0.225 + 0.275 = 0.5 s, which is past the 0.45 s ramp, so the envelope must reach exactly
        // 1 and not overshoot.
        float fullUp = FireWind.StepEnvelope(ref envelope, 1f, 0.275f, 0.45f); // finishes the ramp
        Assert.Near(fullUp, 1f, 1e-4f, "build-up reaches full strength within 0.5 s");
        // Starting from 1 and heading toward 0, the same half ramp should again land mid-way. This
        // shows the build-down rate matches the build-up rate.
        float halfDown = FireWind.StepEnvelope(ref envelope, 0f, 0.225f, 0.45f);
        Assert.True(halfDown > 0.35f && halfDown < 0.65f, $"halfway through build-down should be mid-ramp, got {halfDown:F2}");
        // A further 0.275 s completes the 0.45 s build-down, so the envelope must settle at 0.
        Assert.Near(FireWind.StepEnvelope(ref envelope, 0f, 0.275f, 0.45f), 0f, 1e-4f, "build-down reaches zero within 0.5 s");
    }

    // ---- Fire on living things --------------------------------------

    private static void AnimalBurnStateLifecycle()
    {
        // Only the fields this test needs are set. The animal starts at its full 40 health.
        var species = new World.Life.AnimalSpecies
        {
            Id = "test_deer", Name = "Deer", MaxHealth = 40f, BodyRadius = 0.45f, BodyHeight = 1.2f,
        };
        var animal = new World.Life.AnimalRecord
        {
            Id = World.Life.AnimalId.Make(0, 0, 1), Species = species, Home = Vector3.Zero, Herd = 0, Health = 40f,
        };
        Assert.True(!animal.IsBurning, "fresh animal is not burning");

        // A positive BurnRemaining is what makes IsBurning true. There is no separate ignite call.
        animal.BurnRemaining = 5f;
        Assert.True(animal.IsBurning, "ignited living animal reports IsBurning");

        // Lethal damage ends the fire with the animal -- no "burning corpse".
        bool killed = animal.ApplyDamage(100f);
        // 100 damage against 40 health must report a kill. The burn state must also be cleared at
        // that point, not left to run out.
        Assert.True(killed, "lethal damage kills animal");
        Assert.True(!animal.IsBurning && animal.BurnRemaining <= 0f, "killing a burning animal clears burn state");
    }

    /// <summary>
    /// Fires puff at 1.5 puffs/s for a one-metre fire, scaling as <c>1.5 / sqrt(D)</c>,
    /// so a torch head puffs faster than a campfire and a wrecked vehicle's fire
    /// puffs slower still.
    /// </summary>
    private static void PuffingFollowsDiameter()
    {
        // 1.5 / sqrt(0.5) = 2.121, which is within 0.01 of 2.12.
        Assert.Near(FireWind.PuffHz(0.5f), 2.12f, 0.01f, "campfire puff rate");
        Assert.Near(FireWind.PuffHz(1f), 1.5f, 1e-4f, "one-metre fire puff rate");
        // 1.5 / sqrt(0.08) = 5.30, so a torch head is expected above 5 Hz.
        Assert.True(FireWind.PuffHz(0.08f) > 5f, $"a torch head should puff over 5 Hz, got {FireWind.PuffHz(0.08f):F2}");
        Assert.True(FireWind.PuffHz(1.5f) < FireWind.PuffHz(0.5f), "a bigger fire puffs slower");
        // A plain 1.5 / sqrt(0) would be infinite. The test only requires a finite result for a
        // zero diameter, not any particular value.
        Assert.True(float.IsFinite(FireWind.PuffHz(0)), "a zero diameter stays finite");
    }

    /// <summary>
    /// Fire physics: dry air leaves a roaring fire alone; dampness and snow steal
    /// flames first while the coal bed outlasts them; wet fire smokes thicker and
    /// steamier.
    /// </summary>
    private static void FireStateRespondsToSuppression()
    {
        // EvaluateState gets full fuel and no suppression here. The wet and snowed cases below
        // show that the second argument carries dampness and the third carries snow, while the
        // fourth stays 0 throughout.
        FirePhysics.FireState dry = FirePhysics.EvaluateState(1f, 0f, 0f, 0f);
        Assert.Near(dry.FlameScale, 1f, 1e-4f, "dry roaring flame scale");
        Assert.Near(dry.WarmthScale, 1f, 1e-4f, "dry roaring warmth");
        Assert.Near(dry.SmokeSteaminess, 0f, 1e-4f, "dry fire has zero steaminess");

        FirePhysics.FireState wet = FirePhysics.EvaluateState(1f, 0.7f, 0f, 0f);
        // At 0.7 dampness the flame must fall below 55% of the dry flame, while coal glow must
        // stay above the flame scale.
        Assert.True(wet.FlameScale < dry.FlameScale * 0.55f, $"wetness should shrink flames, got {wet.FlameScale:F2}");
        Assert.True(wet.CoalGlow > wet.FlameScale, $"coals ({wet.CoalGlow:F2}) outlast dampened flames ({wet.FlameScale:F2})");
        Assert.True(wet.SmokeDensity > dry.SmokeDensity, $"damp fire should smoke heavier ({wet.SmokeDensity:F2} > {dry.SmokeDensity:F2})");
        Assert.True(wet.SmokeSteaminess > 0.5f, $"damp smoke turns steamy, got {wet.SmokeSteaminess:F2}");
        // Sparks must fall below 35% of the dry rate. This is a sharper cut than the one required
        // for flames.
        Assert.True(wet.SparkRate < dry.SparkRate * 0.35f, $"wetness damps sparks sharply, got {wet.SparkRate:F2}");

        FirePhysics.FireState snowed = FirePhysics.EvaluateState(1f, 0f, 0.8f, 0f);
        Assert.True(snowed.FlameScale < 0.3f, $"heavy snow smothers flames, got {snowed.FlameScale:F2}");

        // With the first argument at 0, flame, coals and smoke must all be zero, even with no
        // dampness or snow.
        FirePhysics.FireState dousedByStuff = FirePhysics.EvaluateState(0f, 0f, 0f, 0f);
        Assert.Near(dousedByStuff.FlameScale, 0f, 1e-5f, "extinguished flame");
        Assert.Near(dousedByStuff.CoalGlow, 0f, 1e-5f, "extinguished coals");
        Assert.Near(dousedByStuff.SmokeDensity, 0f, 1e-5f, "extinguished smoke");
    }

    private static void BlastWaveGustPropagatesAndDecays()
    {
        // Registered waves persist in FirePhysics between calls. Clearing first keeps waves from
        // earlier tests from reaching the sample point.
        FirePhysics.ClearBlastWaves();
        try
        {
            var origin = new Vector3(10f, 2f, 10f);
            var east = new Vector3(18f, 2f, 10f); // 8 m east
            // The wave is stamped at absolute time 100 s. Every sample time below is given on the
            // same clock.
            FirePhysics.RegisterBlastWave(origin, 20f, 1.2f, 100d);

            // Blast front has not arrived yet.
            FirePhysics.BlastGust early = FirePhysics.SampleBlastGust(east, 100d);
            // Sampling at the moment of registration, 8 m away, must read zero because the front
            // takes time to travel.
            Assert.Near(early.Intensity, 0f, 1e-4f, "blast wave should not arrive instantaneously 8 m away");

            // Just after arrival the shock front peaks and drives radially outward (+X).
            FirePhysics.BlastGust arrival = FirePhysics.SampleBlastGust(east, 100.22d);
            // 0.22 s after registration the front is expected to have just reached the 8 m point,
            // with intensity above 0.35.
            Assert.True(arrival.Intensity > 0.35f, $"shock front should peak on arrival, got {arrival.Intensity:F2}");
            // The sample point lies due east of the origin at the same height. The push must
            // therefore run along +X, with Z only at rounding level.
            Assert.True(arrival.HorizontalAccel.X > 6f && Mathf.Abs(arrival.HorizontalAccel.Z) < 1e-3f,
                $"blast gust should push east away from origin, got {arrival.HorizontalAccel}");
            Assert.True(arrival.ShaderPush.X > 0.5f, $"shader blast_push should point east, got {arrival.ShaderPush}");

            // Once expired the wave settles back to nothing.
            FirePhysics.BlastGust long_after = FirePhysics.SampleBlastGust(east, 103d);
            // 3 s after registration the wave must read zero. A lingering wave would keep pushing
            // fires indefinitely.
            Assert.Near(long_after.Intensity, 0f, 1e-4f, "expired blast wave settles to zero");
        }
        finally
        {
            // This runs even if an assertion throws, so a failed run cannot leave a wave that
            // affects later tests.
            FirePhysics.ClearBlastWaves();
        }
    }

    // ---- Burning blast debris ---------------------------------------

    /// <summary>
    /// A burning piece is a fire: hot enough to burn, contact burns while it lasts,
    /// and a shock shove on the wind its smoke feels. It stops being a fire the
    /// moment its flames run out.
    /// </summary>
    private static void BurningDebrisIsAFire()
    {
        // A piece given 5 s of flame. The same value bounds the burn curve below.
        const float flameSeconds = 5f;

        // The first argument is time since the throw and the second the flame duration. Half a
        // second in, the burn must be at least 0.15.
        float burn = ImpactFX.ShrapnelBurnAt(0.5f, flameSeconds);
        Assert.True(burn >= 0.15f, $"a freshly thrown burning piece is hot enough to burn, got {burn:F2}");
        Assert.True(ImpactFX.ShrapnelBurnAt(4.5f, flameSeconds) < burn, "it dies down as its flames run out");
        // Just past the 5 s flame time the burn must be exactly zero, not a small fading
        // remainder.
        Assert.Near(ImpactFX.ShrapnelBurnAt(flameSeconds + 0.1f, flameSeconds), 0f, 1e-6f, "it is cold once its flames are out");
        // A flame duration of 0 means the piece was thrown unlit, so it never burns at any age.
        Assert.Near(ImpactFX.ShrapnelBurnAt(1f, 0f), 0f, 1e-6f, "a piece thrown without fire never burns");

        // Feet on it burn the same as any fire; a step off it does not.
        var at = new Vector3(3f, 1f, 3f);
        // The point is about 0.058 m from the piece, well inside the 0.5 radius, so contact must
        // be positive.
        Assert.True(FireWarmth.ContactAt(at + new Vector3(0.05f, 0.03f, 0f), at, 0.5f, burn) > 0f,
            "feet on a burning piece are in its flames");
        // 0.9 m lies outside the 0.5 radius, so contact must be zero. The flame does not reach
        // beyond it.
        Assert.Near(FireWarmth.ContactAt(at + new Vector3(0.9f, 0f, 0f), at, 0.5f, burn), 0f, 1e-6f,
            "a step off it is clear of its flames");
        // A burn value of 0 must give zero contact even at the exact centre.
        Assert.Near(FireWarmth.ContactAt(at, at, 0.5f, 0f), 0f, 1e-6f, "a burnt-out piece burns nobody");

        // The blast that threw it loads the smoke column like a wind shove, and lets go soon.
        FirePhysics.ClearBlastWaves();
        try
        {
            var blast = new Vector3(0f, 1f, 0f);
            var downWind = new Vector3(-6f, 1f, 0f); // 6 m west of the blast
            // A fresh wave for this test, registered at 50 s. The point sampled lies 6 m west of
            // it.
            FirePhysics.RegisterBlastWave(blast, 9f, 1f, 50d);
            // The offset of 0.1578947... s is exactly 3/19 of a second after registration. The
            // push is sampled at that instant.
            FirePhysics.BlastGust near = FirePhysics.SampleBlastGust(downWind, 50.1578947368421d);
            // A point west of the blast must be pushed further west, below -3 on X.
            Assert.True(near.HorizontalAccel.X < -3f, $"the blast first pushes the piece's smoke outward (west), got {near.HorizontalAccel}");
            // 3 s later the push must have fully vanished. A smoke column shoved by the blast must
            // return to the ordinary wind.
            FirePhysics.BlastGust settled = FirePhysics.SampleBlastGust(downWind, 50d + 3d);
            Assert.Near((float)settled.HorizontalAccel.Length(), 0f, 1e-5f, "a few seconds on, the blast no longer pushes it");
        }
        finally
        {
            FirePhysics.ClearBlastWaves();
        }
    }

    /// <summary>
    /// Host and client throw from the same wreck, so they must draw the same pieces.
    /// A landed burning piece is hot enough to light dry ground but not soaked ground.
    /// </summary>
    private static void BurningDebrisLightsWhereItLands()
    {
        // The seed comes only from the id and the wreckBlast flag, so any two machines with the
        // same id derive the same seed.
        ulong client = ImpactFX.ShrapnelSeed(4242L, wreckBlast: false);
        var first = ImpactFX.DrawShrapnel(client, 9, 14f, burning: true);
        var again = ImpactFX.DrawShrapnel(client, 9, 14f, burning: true);
        // Drawing twice from one seed must give equal pieces, element by element. Both arrays come
        // from the same count of 9.
        for (int i = 0; i < first.Length; i++)
        {
            Assert.True(first[i] == again[i], $"piece {i} is thrown alike on host and client");
        }

        // With burning allowed, at least one of the 9 pieces must be burning.
        Assert.True(first.Any(p => p.Burning), "some of a blast's pieces fly burning");
        // Passing burning: false must produce no burning piece at all, whatever the seed.
        Assert.True(ImpactFX.DrawShrapnel(client, 9, 14f, burning: false).All(p => !p.Burning),
            "a blast over water throws none burning");
        // Both the wreckBlast flag and the id must feed the seed. The id check compares only the
        // first piece.
        Assert.True(ImpactFX.ShrapnelSeed(4242L, wreckBlast: false) != ImpactFX.ShrapnelSeed(4242L, wreckBlast: true)
            && (ImpactFX.DrawShrapnel(ImpactFX.ShrapnelSeed(4243L, wreckBlast: false), 9, 14f, true)[0] != first[0]),
            "another vehicle, or the wreck's last blast, throws other pieces");

        // The heat is a fire's, so it lights dry brush and not soaked brush.
        float burn = ImpactFX.ShrapnelLandingHeat;
        // A default Environment stands for dry, calm conditions. Only SurfaceWetness changes in
        // the soaked case below.
        float dry = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush,
            new FireSpreadModel.Environment());
        // Full surface wetness must raise brush's ignition threshold above the landing heat.
        float soaked = FireSpreadModel.EffectiveIgnitionThreshold(MaterialKind.Brush,
            new FireSpreadModel.Environment(RainIntensity: 0f, SnowIntensity: 0f, SnowCover: 0f,
                SurfaceWetness: 1f, WindSpeedMs: 0f));
        // The landing heat must fall between the two thresholds: at or above dry brush, below
        // soaked brush.
        Assert.True(burn >= dry, $"a landed burning piece ({burn:F2}) lights dry brush ({dry:F2})");
        Assert.True(burn < soaked, $"it does not light soaked ground ({soaked:F2})");
    }

    /// <summary>
    /// A fire on the ground leaves a glowing bed of coals where it burned through grass
    /// or brush, and none elsewhere: a burning wall, tree, or wrecked car leaves no
    /// coal bed under it.
    /// </summary>
    private static void CoalBedOnlyOnGround()
    {
        // Position is passed as Vector3.Zero, so only the material kind decides the result here.
        Assert.True(FireField.HasCoalBed(Vector3.Zero, MaterialKind.Brush), "burning brush leaves coals");
        // Structural and vehicle materials must all report no coal bed at the same position.
        foreach (var kind in new[] { MaterialKind.Timber, MaterialKind.Softwood, MaterialKind.Hardwood, MaterialKind.Metal })
        {
            Assert.True(!FireField.HasCoalBed(Vector3.Zero, kind), $"a burning {kind} piece has no coal bed under it");
        }
    }

    // ---- Rotor downwash and explosion physics ------------------------------

    private static void RotorWashRingPushesOutward()
    {
        // The hub stands 1 m up, and both sample points share its height, so the test measures
        // horizontal push only.
        Vector3 hub = new Vector3(0f, 1f, 0f);
        // 4.5 m out along +X with a 5 m radius places the point inside the downwash ring. The push
        // must point straight outward along +X.
        var ringPush = FirePhysics.SampleRotorWashAccel(new Vector3(4.5f, 1f, 0f), hub, 5f, 1f);
        Assert.True(ringPush.X > 5f && Mathf.Abs(ringPush.Z) < 1e-3f, $"rotor wash pushes outward along +X, got {ringPush}");
        // 25 m is 5 radii, past the 2.5-radius cutoff, so the push must be exactly zero.
        Assert.Near((float)FirePhysics.SampleRotorWashAccel(new Vector3(25f, 1f, 0f), hub, 5f, 1f).Length(), 0f, 1e-5f, "rotor wash dies past 2.5 radii");
    }

    private static void BlastPhysicsGroundTorqueAndWater()
    {
        // Ground reflection: boost near the ground, none in open air.
        float groundBoost = FirePhysics.ComputeGroundReflectionBoost(0.2f, 1f);
        // The first argument is height. At 0.2 the reflection must add more than 20%, while at 10
        // the boost must stay at most 1.
        float airBoost = FirePhysics.ComputeGroundReflectionBoost(10f, 1f);
        Assert.True(groundBoost > 1.2f && airBoost <= 1.001f, $"ground boost ({groundBoost:F2}) > air ({airBoost:F2})");

        // Off-centre torque: hit point biased toward blast side, below COM.
        Vector3 bombCenter = new Vector3(0f, 1f, 0f);
        // The centre of mass sits 5 m east of the blast and 0.4 m higher.
        Vector3 vehicleCom = new Vector3(5f, 1f + 0.4f, 0f);
        // The hit point must move at least 0.3 m toward the blast and at least 0.15 m below the
        // centre of mass. Pushing below the centre of mass produces the rollover torque.
        Vector3 hitPoint = FirePhysics.ComputeVehicleBlastPoint(bombCenter, vehicleCom, 1f, 0.7f);
        Assert.True(hitPoint.X < vehicleCom.X - 0.3f, $"hit point biased toward blast side, got X={hitPoint.X:F2}");
        Assert.True(hitPoint.Y < vehicleCom.Y - 0.15f, $"hit point below COM for upward rollover torque, got Y={hitPoint.Y:F2}");

        // Item drop torque: tumble around a horizontal axis.
        Vector3 bombForItems = new Vector3(0f, 1f, 0f);
        Vector3 itemPos = new Vector3(4f, 0.5f, 0f);
        // The item lies 4 m east of the blast and 0.5 m lower. share and strength scale the
        // impulse.
        Vector3 torque = FirePhysics.ComputeDropTorqueImpulse(bombForItems, itemPos, 2f, share: 0.6f, strength: 1f);
        // With no Z offset between blast and item, the tumble axis must be Z. Any X component
        // would mean a sideways roll.
        Assert.True(Mathf.Abs(torque.Z) > 1f && Mathf.Abs(torque.X) < 1e-3f, $"eastward blast tumbles items around Z axis, got {torque}");

        // Water: surface cavity and splash, none in air.
        var waterBlast = FirePhysics.ComputeWaterBlast(1.2f, 0.3f, 1f);
        // The expected result is a wide, deep cavity, with a negative depth and a downward
        // impulse. The format string prints the whole result if any one of the four limits fails.
        Assert.True(waterBlast.Radius > 3.5f && waterBlast.Depth < -0.8f && waterBlast.Impulse < -3f && waterBlast.Foam > 2f, $"surface water blast should carve deep cavity, got {waterBlast}");
        // A burst 15 m up, against 0.3 in the surface case, must leave a zero radius: no crater in
        // the water.
        Assert.Near(FirePhysics.ComputeWaterBlast(1f, 15f, 1f).Radius, 0f, 1e-5f, "high air burst should not crater water");
    }

    /// <summary>
    /// A burning body in motion must have its attached flame elements bend backward
    /// so the flame reads on fire rather than sticking to the body like plastic.
    /// </summary>
    private static void MovingFireBendsAgainstAirflow()
    {
        // 7 m/s stands for a sprint, and trail (2.2) is the maximum push passed in.
        const float sprint = 7f;
        const float trail = 2.2f;

        // Moving along +X must push the flame along -X in the horizontal plane. The Y of the
        // returned Vector2 is the world Z axis.
        Vector2 headingAir = FirePhysics.ComputeMotionAirflow(new Vector3(sprint, 0f, 0f), 0.22f, trail);
        // Motion is +X, so relative airflow pushes flames along -X.
        Assert.True(headingAir.X < -1f && Mathf.Abs(headingAir.Y) < 1e-4f, $"running east should push flames west, got {headingAir}");

        // Even at extreme velocity, push must clamp to maxPush.
        Vector2 clamped = FirePhysics.ComputeMotionAirflow(new Vector3(80f, 0f, 0f), 0.24f, trail);
        // At 80 m/s the push length must not exceed 2.2 plus 0.01 of slack.
        Assert.True(clamped.Length() <= trail + 0.01f, $"airflow push clamps to maxPush, got {clamped.Length():F2}");

        // A calm reading is used, so all the bending in the checks below comes from the body's own
        // motion.
        var reading = FireWind.Compute(0f, 0f, 0f, 1f);
        Basis identity = Basis.Identity;
        // With an identity basis, local and world coincide. Moving -Z must pull the flame +Z while
        // keeping the 1.5 upward buoyancy unchanged.
        Vector3 gravity = FirePhysics.ComputeMotionLocalGravity(reading, new Vector3(0f, 0f, -6f), identity, 1.5f, 0.65f, 9.5f);
        Assert.True(gravity.Z > 3f && Mathf.Abs(gravity.Y - 1.5f) < 1e-4f,
            $"sprinting north (-Z) should pull local flames south (+Z) while preserving buoyancy, got {gravity}");

        // This rotation maps local +Z to world -X. The result therefore has to be expressed in the
        // body's own frame to point the right way.
        Basis rot = new Basis(Vector3.Up, -MathF.PI * 0.5f);
        Vector3 rotated = FirePhysics.ComputeMotionLocalGravity(reading, new Vector3(6f, 0f, 0f), rot, 1.5f, 0.65f, 9.5f);
        // Multiplying by the basis turns the local result back into world space. For eastward
        // motion it must point west with no Z.
        Vector3 worldDir = rot * rotated;
        Assert.True(worldDir.X < -3f && Mathf.Abs(worldDir.Z) < 0.001f,
            $"world-space direction of attached flame gravity opposes velocity regardless of body yaw, got {worldDir}");
    }

    private static void WindThinsSmoke()
    {
        // Identical requires the exact float. Up to 4 m/s the smoke is left at full strength, not
        // merely near it.
        Assert.Identical(1f, FireWind.PlumeDilution(0f), "still air leaves the smoke whole");
        Assert.Identical(1f, FireWind.PlumeDilution(4f), "a light breeze leaves it whole");
        // 8 m/s gives about 0.5. Together with the other points this fits 4 / speed, capped at 1.
        Assert.InRange(FireWind.PlumeDilution(8f), 0.49f, 0.51f, "twice the wind, half the smoke");
        // 4 / 40 would be 0.1, so exactly 0.2 here shows the floor at one fifth.
        Assert.Identical(0.2f, FireWind.PlumeDilution(40f), "a storm leaves a fifth, not nothing");

        // At 22 m/s and full exposure, SmokeDilution must fall below 0.25. 4 / 22 is about 0.18.
        Assert.True(FireWind.Compute(22f, 0f, 1f, 1f).SmokeDilution < 0.25f, "a gale at an exposed fire thins it");
    }
}
