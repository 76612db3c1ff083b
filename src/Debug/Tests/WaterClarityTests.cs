using System.Globalization;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

// How far a fish can look through the water is a function of the kind of
// water, the wind over it, the rain falling on it and how deep the fish is.
public static class WaterClarityTests
{
    /// <summary>
    /// Each call pairs a description with a method group, so nothing runs here. The description
    /// string is what the suite shows for that test, so keep it in step with what the method
    /// asserts.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test(
            "calm and clear: at wind 2 m/s, no rain, depth 0, sight distance is longest for the sea, then the pond, then the river",
            CalmAndClear);
        suite.Test(
            "the sea's sight falls as the wind rises (2 m/s vs 18 m/s) and as rain falls (0 vs 8 mm/h), and a pond's and a river's fall with rain too",
            SightFallsWithWindAndRain);
        suite.Test(
            "a pond and a river see less deep down than at the surface (depth 0 vs depth 6), and the sea's sight does not change with depth",
            SightChangesWithDepth);
        suite.Test(
            "values are sane for every kind, wind, rain and depth in a small grid",
            GridSanityCheck);
        suite.Test(
            "the bed colours the water near it: turquoise over shallow sand, darker over rock, nothing of it deep down",
            BedColoursTheWater);
        suite.Test(
            "the shafts and the caustic reach: sea >= pond >= river for GodRays and CausticsDistance at calm",
            ShaftsAndCausticsAtCalm);
        suite.Test(
            "the sea's crests glow looking toward the sun, not with the sun behind you",
            CrestGlowFacesTheSun);
        suite.Test(
            "the sand is wet only as far as the swash runs, and the water's edge fades by its depth straight down",
            OneShoreline);
        suite.Test(
            "whatever pierces the sea gets a foam line measured in metres across the water, not along the view ray",
            ContactFoamInMetres);
        suite.Test(
            "a body splashes going in only when it comes down fast through the surface, judged by the lowest corner of its box as it is turned",
            BodiesSplashGoingIn);
        suite.Test(
            "the waterline lace is a band metres wide, not every thin film on a flat beach",
            LaceBandInMetres);
        suite.Test(
            "underwater pass uses sun-aligned volumetric god rays, chromatic caustics, Snell clouds, 3D marine snow and north-south warmth",
            UnderwaterOverhaulWiring);
        suite.Test(
            "open ocean draws above-water shallow caustics, daytime sun glitter and two-tier wake foam",
            OpenOceanPolishWiring);
        suite.Test(
            "2D screen-space underwater bubbles and swim-stroke sphere droplets are removed",
            ScreenBubblesAndSwimDropletsRemoved);
        suite.Test(
            "wake foam advects with surface current and swell drift, and wakes couple to FFT wave orbital flow",
            WakeFoamAdvectionAndFftCoupling);
        suite.Test(
            "shallow ocean colour blends to view-angle-independent vertical shore depth at distance and grazing angles",
            VerticalShallowRimDepth);
        suite.Test(
            "water push-away scales with object mass/size and grows continuously with boat speed",
            WaterDisplacementScalesWithWeightSizeAndSpeed);
        suite.Test(
            "waterjet plumes track bottom-hull water intake, thrust, reversing and airborne cutoff",
            WaterjetIntakeAndPlumePhysics);
    }

    /// <summary>
    /// Checks the bed's contribution to the underwater colour through the (tint, bedShare) tuple
    /// that BedGlow returns. It then checks that the underwater shader and UnderwaterEffect contain
    /// the lines that carry that colour to the screen.
    /// </summary>
    private static void BedColoursTheWater()
    {
        // Sea water in a light wind, one metre down. It is shared by every BedGlow call below, so
        // only the bed colour and the two distances change between cases.
        var sea = WaterClarity.For(WaterKind.Sea, windMs: 4, rainMmH: 0, depthMetres: 1);
        // The first SeabedColour argument runs from sand (0) toward rock (1). The second, used for
        // coral further down, is 0 for both of these.
        Color sand = WaterClarity.SeabedColour(0f, 0f);
        Color rock = WaterClarity.SeabedColour(1f, 0f);

        (Color nearSand, float shareNear) = WaterClarity.BedGlow(sea, 0f, sand, 3f, eyeAboveBed: 1f);
        // Same bed distance and eye height as the sand case above, so only the bed colour differs.
        // Only the tint is kept.
        Color nearRock = WaterClarity.BedGlow(sea, 0f, rock, 3f, 1f).tint;

        (Color deep, float shareDeep) = WaterClarity.BedGlow(sea, 0f, sand, 30f, 28f);

        // Near case: a bed 3 m down seen from 1 m above it must make up more than half of the
        // mixed colour.
        Assert.True(shareNear > 0.5f, $"a metre over the bed, its colour is not much of the water's ({shareNear:0.00})");
        // Deep case: a bed 30 m down seen from 28 m above must make up under 2 percent. The 0.02
        // bound leaves room for a small tail rather than demanding zero.
        Assert.True(shareDeep < 0.02f, $"28 m over the bed, its colour still shows ({shareDeep:0.000})");
        // Sand must return more green plus blue than rock under the same water. Only those two
        // channels are compared, not red.
        Assert.True(nearSand.G + nearSand.B > nearRock.G + nearRock.B, "shallow sand does not light the water more than weedy rock");
        // Red must be the weakest channel over sand, so the water has to absorb red more strongly
        // than green and blue.
        Assert.True(nearSand.G > nearSand.R && nearSand.B > nearSand.R, $"the water over sand is not blue-green: red should be gone first ({nearSand})");
        // Compares green only: the 30 m bed must return under 30 percent of the green that the 3 m
        // bed returns.
        Assert.True(deep.G < nearSand.G * 0.3f, "light off a bed 30 m down comes back as bright as off one 3 m down");
        // Both distances are zero here. The share must then be zero within 0.0001, so a zero path
        // cannot yield a nonzero share.
        Assert.Near(0f, WaterClarity.BedGlow(sea, 0f, sand, 0f, 0f).bedShare, 0.0001f, "a bed at the surface has a share");

        // Second argument at 1 and first at 0 gives the coral end. Its channel sum must exceed
        // plain sand's.
        Color coral = WaterClarity.SeabedColour(0f, 1f);
        Assert.True(coral.R + coral.G + coral.B > sand.R + sand.G + sand.B, "coral sand is no paler than northern sand");

        // A river shows silt darker than the land around it.
        var landGreen = new Color(0.45f, 0.53f, 0.30f);
        // Only red and green are compared against the land colour. Blue is left free.
        Color silt = WaterClarity.SiltColour(landGreen);
        Assert.True(silt.G < landGreen.G && silt.R < landGreen.R, "silt is not darker than the land");

        // The shader half: the bed is drawn, and UnderwaterEffect binds it.
        string pp = GD.Load<Shader>("res://Assets/Shaders/Water/UnderwaterPostProcess.gdshader").Code;
        // Exact GLSL text. Renaming eff_water_color, bed_glow or bed_mix in the shader fails this
        // test.
        Assert.True(pp.Contains("mix(eff_water_color, bed_glow, bed_mix)"), "the underwater pass does not mix the bed into the murk");
        // UnderwaterEffect is read as raw source text, not loaded, so this only proves that both
        // parameter names appear somewhere in the file.
        string effect = FileAccess.GetFileAsString("res://Core/World/Water/UnderwaterEffect.cs");
        // Both names must be present. One without the other fails.
        Assert.True(effect.Contains("ParamBedGlow") && effect.Contains("ParamBedShare"), "UnderwaterEffect does not bind the bed's glow");
    }

    /// <summary>
    /// All three kinds get the same calm wind, no rain and depth 0, so only WaterKind changes the
    /// result. The order must be strict, and equal sight distances fail.
    /// </summary>
    private static void CalmAndClear()
    {
        var sea = WaterClarity.For(WaterKind.Sea, windMs: 2, rainMmH: 0, depthMetres: 0);
        var pond = WaterClarity.For(WaterKind.Pond, windMs: 2, rainMmH: 0, depthMetres: 0);
        var river = WaterClarity.For(WaterKind.River, windMs: 2, rainMmH: 0, depthMetres: 0);

        Assert.True(sea.SightMetres > pond.SightMetres, "sea is clearer than pond");
        Assert.True(pond.SightMetres > river.SightMetres, "pond is clearer than river");
    }

    /// <summary>
    /// Each comparison changes one input from the calm baseline (wind 2, rain 0, depth 0): wind 2
    /// to 18 for the sea, and rain 0 to 8 mm/h for every kind.
    /// </summary>
    private static void SightFallsWithWindAndRain()
    {
        var seaCalm = WaterClarity.For(WaterKind.Sea, 2, 0, 0);
        var seaWindy = WaterClarity.For(WaterKind.Sea, 18, 0, 0);
        Assert.True(seaCalm.SightMetres > seaWindy.SightMetres, "sea sight falls as wind rises");

        var seaWet = WaterClarity.For(WaterKind.Sea, 2, 8, 0);
        Assert.True(seaCalm.SightMetres > seaWet.SightMetres, "sea sight falls with rain");

        var pondDry = WaterClarity.For(WaterKind.Pond, 2, 0, 0);
        var pondWet = WaterClarity.For(WaterKind.Pond, 2, 8, 0);
        Assert.True(pondDry.SightMetres > pondWet.SightMetres, "pond sight falls with rain");

        var riverDry = WaterClarity.For(WaterKind.River, 2, 0, 0);
        var riverWet = WaterClarity.For(WaterKind.River, 2, 8, 0);
        Assert.True(riverDry.SightMetres > riverWet.SightMetres, "river sight falls with rain");
    }

    /// <summary>
    /// Depth moves from 0 to 6 with wind 2 and no rain for all three kinds.
    /// </summary>
    private static void SightChangesWithDepth()
    {
        var pondShallow = WaterClarity.For(WaterKind.Pond, 2, 0, 0);
        var pondDeep = WaterClarity.For(WaterKind.Pond, 2, 0, 6);
        Assert.True(pondShallow.SightMetres > pondDeep.SightMetres, "pond sees less deep down than at surface");

        var riverShallow = WaterClarity.For(WaterKind.River, 2, 0, 0);
        var riverDeep = WaterClarity.For(WaterKind.River, 2, 0, 6);
        Assert.True(riverShallow.SightMetres > riverDeep.SightMetres, "river sees less deep down than at surface");

        var seaShallow = WaterClarity.For(WaterKind.Sea, 2, 0, 0);
        var seaDeep = WaterClarity.For(WaterKind.Sea, 2, 0, 6);
        // Assert.Equal on floats means the sea's SightMetres must come out bit-identical at both
        // depths, so For may not let depth touch the sea's result at all, not even by rounding.
        Assert.Equal(seaShallow.SightMetres, seaDeep.SightMetres, "sea sight does not change with depth");
    }

    /// <summary>
    /// Runs 3 kinds × 3 winds × 3 rains × 5 depths = 135 combinations. These include zero wind,
    /// heavy rain (20 mm/h), a depth of -1 (above the surface) and 30 m.
    /// </summary>
    private static void GridSanityCheck()
    {
        WaterKind[] kinds = [WaterKind.Sea, WaterKind.Pond, WaterKind.River];
        float[] winds = [0f, 10f, 25f];
        float[] rains = [0f, 4f, 20f];
        // -1 is a negative depth. It checks that For still gives positive, finite values for a
        // point above the water.
        float[] depths = [-1f, 0f, 3f, 6f, 30f];

        foreach (WaterKind kind in kinds)
            foreach (float wind in winds)
                foreach (float rain in rains)
                    foreach (float depth in depths)
                    {
                        var v = WaterClarity.For(kind, wind, rain, depth);
                        // The combination is put in every message, so a failure names the exact
                        // inputs that broke it.
                        string ctx = $"{kind} wind={wind} rain={rain} depth={depth}";

                        // Strictly positive murkiness. SightMetres is then checked both finite and
                        // positive, so a zero or infinite sight fails.
                        Assert.True(v.Murkiness > 0f, $"{ctx}: Murkiness > 0");
                        Assert.Finite(v.SightMetres, $"{ctx}: SightMetres is finite");
                        Assert.True(v.SightMetres > 0f, $"{ctx}: SightMetres > 0");
                        // GodRays and CausticsStrength must stay within 0..1 at every point of the
                        // grid, including wind 25 and rain 20.
                        Assert.InRange(v.GodRays, 0f, 1f, $"{ctx}: GodRays within 0..1");
                        Assert.InRange(v.CausticsStrength, 0f, 1f, $"{ctx}: CausticsStrength within 0..1");
                        // Only CausticsDistance must be positive. It has no upper bound here.
                        Assert.True(v.CausticsDistance > 0f, $"{ctx}: CausticsDistance > 0");
                    }
    }

    /// <summary>
    /// Same calm inputs as CalmAndClear. The comparisons use &gt;=, so equal values between kinds
    /// pass here, unlike the strict sight ordering.
    /// </summary>
    private static void ShaftsAndCausticsAtCalm()
    {
        var sea = WaterClarity.For(WaterKind.Sea, 2, 0, 0);
        var pond = WaterClarity.For(WaterKind.Pond, 2, 0, 0);
        var river = WaterClarity.For(WaterKind.River, 2, 0, 0);

        Assert.True(sea.GodRays >= pond.GodRays, "sea god rays reach at least as far as a pond's");
        Assert.True(pond.GodRays >= river.GodRays, "pond god rays reach at least as far as a river's");

        Assert.True(sea.CausticsDistance >= pond.CausticsDistance, "sea caustics reach at least as far as a pond's");
        Assert.True(pond.CausticsDistance >= river.CausticsDistance, "pond caustics reach at least as far as a river's");
    }

    // WaterSystem hands the shader sun_direction with the negation already
    // done, so the shader works with it as the light's travel direction.
    private static void CrestGlowFacesTheSun()
    {
        // Both files are read as text and matched by substring, so the test proves that the lines
        // exist, not that they run.
        string system = FileAccess.GetFileAsString("res://Core/World/Water/WaterSystem.cs");
        string shader = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Water.gdshader");

        // The minus sign in the searched text is what turns the sun's direction into the light's
        // travel direction. Dropping it from WaterSystem fails this test.
        Assert.True(system.Contains("sunDir = -CelestialController.Instance.SunDirection"),
            "WaterSystem hands the shader the light's travel direction");
        Assert.True(shader.Contains("vec3 light_travel = normalize(sun_direction);"),
            "the shader reads it as the light's travel direction");
        Assert.True(shader.Contains("dot(light_travel, view_dir)"),
            "the crest glow follows the light toward the eye");
        // Fails if the shader still contains the expression with the light direction negated
        // inside the dot product.
        Assert.False(shader.Contains("dot(-light_dir, view_dir)"), "and not the old reversed sign");
    }

    /// <summary>
    /// Checks four exact shader lines that together make the shore foam a band measured across the
    /// ground.
    /// </summary>
    private static void LaceBandInMetres()
    {
        string src = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Water.gdshader");

        Assert.True(
            src.Contains("const float SHORE_FOAM_BAND = 3.0;"),
            "the lace band is 3 m across the ground");
        // The floor of 0.015 on bed_slope bounds the division on flat beaches. For example, a film
        // 0.03 m deep on a slope at or under the floor gives 0.03 / 0.015 = 2 m from the edge,
        // inside the 3 m band.
        Assert.True(
            src.Contains("float from_edge_vert = stable_film / max(bed_slope, 0.015);"),
            "distance from the edge is the LOD-stabilised film depth over the bed's slope");
        // Both the lace and the wash are multiplied by shallow_foam_near, so they fade together
        // with distance.
        Assert.True(
            src.Contains("shore_foam = max(max(lace, lip), shallow_wash) * shallow_foam_near;"),
            "the waterline lace and shallow wash fade out cleanly with distance");
        // Only the tail of the surf line is matched, so the text before frag_surf_foam may change
        // freely.
        Assert.True(
            src.Contains("frag_surf_foam * 0.92, cam_dist) * shallow_foam_near;"),
            "and so does the per-fragment breaking surf whitewater");
    }

    /// <summary>
    /// Ties the terrain's wet-sand reach to the same swash cap and checks how the water's edge and
    /// colour fade by film depth.
    /// </summary>
    private static void OneShoreline()
    {
        string terrain = FileAccess.GetFileAsString("res://Assets/Shaders/Terrain/Terrain.gdshader");
        string water = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Water.gdshader");

        // 10f formatted with "0.0###" under the invariant culture gives "10.0". The invariant
        // culture keeps a locale with a decimal comma from producing "10,0", which would never
        // match. The 10 is written here as a literal, so it must match the terrain shader's
        // constant by hand.
        string cap = "const float SHORE_WASH_MAX_RUN = " +
                     10f.ToString("0.0###", CultureInfo.InvariantCulture) + ";";

        Assert.True(terrain.Contains(cap), "the terrain caps the wet sand by ShoreSwash.MaxRun (" + cap + ")");
        // The wet reach scales with the length of the terrain gradient, so steeper beaches get a
        // longer wet band.
        Assert.True(terrain.Contains("SHORE_WASH_MAX_RUN * length(grad)"),
            "by the beach's slope, as the swash is");

        // Alpha ramps from 0 to 1 as film goes from 0 to 0.10 m, so a film 0.05 m deep draws about
        // half opaque. Contact foam takes over at up to 0.95 wherever it is stronger.
        Assert.True(
            water.Contains("ALPHA  = max(smoothstep(0.0, 0.10, film), contact_foam * 0.95);"),
            "the water's edge fades by its depth straight down, but the foam against a hull stays opaque");

        // Caps the optical thickness at 1.51 times the vertical film depth. For example, a 0.1 m
        // film never colours as though light crossed more than 0.151 m of water.
        Assert.True(
            water.Contains("thickness = min(thickness, film * 1.51);"),
            "and its colour by the path light can take through it");
    }

    /// <summary>
    /// Checks the shader pieces that place foam where geometry pierces the surface.
    /// </summary>
    private static void ContactFoamInMetres()
    {
        string src = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Water.gdshader");

        Assert.True(src.Contains("float contact_distance("), "contact foam finds the nearest thing at the waterline");
        Assert.True(src.Contains("float horiz = length(p.xz - water.xz);"), "and measures it across the water, in metres");
        // Only geometry from 0.10 m below to 0.16 m above the water counts. The window is not
        // symmetric about the surface.
        Assert.True(src.Contains("dy > -0.10 && dy < 0.16"), "ignores geometry well above or below the waterline");
        // The band runs from 1 at the contact to 0 once d plus lap reaches CONTACT_BAND, and is
        // clamped to 0..1.
        Assert.True(src.Contains("float band = 1.0 - clamp((d + lap) / CONTACT_BAND, 0.0, 1.0);"),
            "the band is CONTACT_BAND wide");
        // Contact foam is faded in as v_depth rises from 0.6 to 1.6, so shallow water near the
        // beach gets none.
        Assert.True(src.Contains("smoothstep(0.6, 1.6, v_depth)"), "and stays off the beach, where the shore lace draws the waterline");
    }

    /// <summary>
    /// Loads the underwater post-process shader and searches its code for the named functions and
    /// uniforms. It then checks that UnderwaterEffect names the warmth parameter.
    /// </summary>
    private static void UnderwaterOverhaulWiring()
    {
        Shader shader = GD.Load<Shader>("res://Assets/Shaders/Water/UnderwaterPostProcess.gdshader");
        Assert.True(shader != null, "UnderwaterPostProcess.gdshader loads cleanly");

        string code = shader.Code;
        Assert.True(code.Contains("CloudField.gdshaderinc"), "underwater pass includes CloudField for Snell's window clouds and shaft shading");
        Assert.True(code.Contains("snell_clouds("), "Snell's window renders refracted overhead clouds");
        Assert.True(code.Contains("shaft_focus("), "god rays use 3D world-space volumetric shaft marching");
        // Fails if the code still holds a radial vector measured from the top centre of the
        // screen.
        Assert.False(code.Contains("vec2(0.5, 0.0) - SCREEN_UV"), "old screen-space top-center radial blur is gone");
        Assert.True(code.Contains("under_marine_snow("), "suspended silt uses 3D world-space bokeh marine snow");
        Assert.True(code.Contains("uniform float water_warmth"), "underwater pass accepts north-south water warmth");

        string effect = FileAccess.GetFileAsString("res://Core/World/Water/UnderwaterEffect.cs");
        // Only checks that the name appears in the source text, not that a value is set at run
        // time.
        Assert.True(effect.Contains("ParamWaterWarmth"), "UnderwaterEffect binds water_warmth from WaterSystem");
    }

    /// <summary>
    /// Loads the water shader and checks that three named pieces appear in its code.
    /// </summary>
    private static void OpenOceanPolishWiring()
    {
        Shader shader = GD.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader");
        Assert.True(shader != null, "Water.gdshader loads cleanly");

        string code = shader.Code;
        Assert.True(code.Contains("shallow_caustics_rgb("), "shallow seabed caustics are rendered from above the water");
        Assert.True(code.Contains("glint_sharp"), "daytime sun glitter path is rendered across wave facets");
        Assert.True(code.Contains("wake_boil"), "boat wakes distinguish bright frothy stern boil from trailing aerated veil");
    }

    /// <summary>
    /// Checks by text that the screen-space bubble function is absent from both shader files, while
    /// the marine snow function is still present.
    /// </summary>
    private static void ScreenBubblesAndSwimDropletsRemoved()
    {
        string postProcess = FileAccess.GetFileAsString("res://Assets/Shaders/Water/UnderwaterPostProcess.gdshader");
        string bubbles = FileAccess.GetFileAsString("res://Assets/Shaders/Water/UnderBubbles.gdshaderinc");

        Assert.False(postProcess.Contains("under_bubbles("), "underwater post-process no longer draws 2D screen-space bubbles");
        Assert.False(bubbles.Contains("under_bubbles("), "2D screen-space bubble pass is removed from UnderBubbles.gdshaderinc");
        Assert.True(bubbles.Contains("under_marine_snow("), "3D world-space marine snow remains intact");

        string splash = FileAccess.GetFileAsString("res://Core/World/Water/WaterSplashFX.cs");
        // Ordinal search, so culture rules cannot affect where the method name is found.
        int swimIdx = splash.IndexOf("SpawnSwimStroke(", System.StringComparison.Ordinal);
        Assert.True(swimIdx >= 0, "WaterSplashFX.SpawnSwimStroke exists");
        // The slice ends at the first closing brace after the method name. Only the text up to
        // that brace is searched for the two calls below.
        int swimEnd = splash.IndexOf('}', swimIdx);
        string swimBody = splash[swimIdx..swimEnd];
        // Within that slice there must be no SplashScale.Small, yet a RegisterRipple call must
        // still be present.
        Assert.False(swimBody.Contains("SplashScale.Small"), "swim strokes no longer spawn 3D sphere droplet bursts");
        Assert.True(swimBody.Contains("RegisterRipple("), "swim strokes still register water surface ripples");
    }

    /// <summary>
    /// Extent is given a transform and two vectors. The expected 5.4..7.0 at height 5 matches a box
    /// centred 1.2 m up with a half-height of 0.8: 5 + 1.2 ± 0.8.
    /// </summary>
    private static void BodiesSplashGoingIn()
    {
        var level = new Vector3(0f, 1.2f, 0f);
        // Only the Y of this vector shows in the level result. X and Z affect the result only once
        // the box is turned.
        var angled = new Vector3(1f, 0.8f, 2.4f);

        (float low_l, float high_l) = WaterContactFx.Extent(new Transform3D(Basis.Identity, new Vector3(0f, 5f, 0f)), level, angled);
        // Both bounds are checked to 0.001 m.
        Assert.True(Mathf.Abs(low_l - 5.4f) < 0.001f && Mathf.Abs(high_l - 7f) < 0.001f,
            $"level car spans 5.4..7.0 m, got {low_l:F2}..{high_l:F2}");

        // Nosed in by 45 degrees: the corner nearest the surface is the front
        // bottom one.
        float falling = WaterContactFx.Extent(
            new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 4f), new Vector3(0f, 5f, 0f)), level, angled).Item1;
        // Turned 45 degrees about the right axis, a corner 0.8 m down and 2.4 m along the length
        // drops to about 5 + 0.707 × (1.2 − 0.8 − 2.4) = 3.59 m, well under the 4.4 m this
        // requires.
        Assert.True(falling < low_l - 1f, $"a car falling nose first meets the water with its nose ({falling:F2} < {low_l - 1f:F2})");

        // Each case changes one argument from this first one. The third goes from 9 to 0.4, the
        // first from -0.5 to 0.3 (with the second at 0.5), and the second from 0.1 to -0.2. Only
        // the first case expects a splash.
        Assert.True(WaterContactFx.GoesIn(-0.5f, 0.1f, 9f), "dropped from a height through the surface: a splash");
        Assert.True(!WaterContactFx.GoesIn(-0.5f, 0.1f, 0.4f), "lowered in slowly: no splash");
        Assert.True(!WaterContactFx.GoesIn(0.3f, 0.5f, 9f), "already in the water: no second splash");
        Assert.True(!WaterContactFx.GoesIn(-0.5f, -0.2f, 9f), "still above the surface: nothing yet");
    }

    /// <summary>
    /// Checks SurfaceDrift at three points, then checks by text that the interaction compute shader
    /// and the water shader use drift and the FFT displacement.
    /// </summary>
    private static void WakeFoamAdvectionAndFftCoupling()
    {
        Vector2 still = WaterInteraction.SurfaceDrift(0f, 0f, 0f, 0f);
        // A squared length under 1e-6 means a drift shorter than 0.001 in total.
        Assert.True(still.LengthSquared() < 1e-6f, "zero wind and zero swell produce zero drift");

        // Only the third and fourth arguments are set. The drift must lie along Y, with X within
        // 1e-4 of zero and Y above 0.08.
        Vector2 swell = WaterInteraction.SurfaceDrift(0f, 0f, 1f, 1.5707964f);
        Assert.True(swell.Y > 0.08f && Mathf.Abs(swell.X) < 1e-4f,
            "standing swell alone gently advects wake foam along swell heading");

        Vector2 gale = WaterInteraction.SurfaceDrift(50f, 0f, 2f, 0f);
        // Wind 50 with swell 2 must push X past 0.5, while the length stays at or under 1.5. The
        // extra 0.0001 allows for float rounding.
        Assert.True(gale.X > 0.5f && gale.Length() <= 1.5001f, "strong wind drift stays within MaxDriftSpeed");

        string interactShader = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Ocean/water_interact.glsl");
        Assert.True(interactShader.Contains("vec2 drift;"), "water_interact.glsl accepts surface drift in push constants");
        Assert.True(interactShader.Contains("float sample_foam("),
            "water_interact.glsl performs bilinear semi-Lagrangian foam advection");

        Shader waterShader = GD.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader");
        Assert.True(waterShader != null, "Water.gdshader loads cleanly");
        string code = waterShader.Code;
        // The 0.65 factor scales how far the live FFT orbital offset moves the point at which
        // wakes are sampled.
        Assert.True(code.Contains("vec2 wake_xz = v_world_xz_base + fft_orbital * 0.65;"),
            "fragment wakes and wake foam couple to live FFT orbital displacement");
        // The vertex stage samples the wake at half the FFT horizontal displacement.
        Assert.True(code.Contains("interact_at(world.xz + disp.xz * 0.5"),
            "vertex wake elevation couples to FFT horizontal displacement");
    }

    /// <summary>
    /// Checks by text that the shallow colour uses a depth blended toward the analytic vertical
    /// depth and that this depth feeds the absorption term.
    /// </summary>
    private static void VerticalShallowRimDepth()
    {
        Shader shader = GD.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader");
        Assert.True(shader != null, "Water.gdshader loads cleanly");

        string code = shader.Code;
        Assert.True(code.Contains("float color_depth = mix(thickness, analytic_depth, analytic_w);"),
            "shallow colour blends from depth buffer to analytic vertical shore depth");
        Assert.True(code.Contains("exp(-color_depth * extinction)"),
            "Beer-Lambert absorption uses view-angle-independent color_depth");
        Assert.True(code.Contains("float in_shore_map ="), "analytic depth fades cleanly at the shore-map boundary");
    }

    /// <summary>
    /// Checks ForBoat, ForImpact and ForObjectWake by ordering their outputs over size, mass and
    /// speed. It then checks the shader lines that consume them.
    /// </summary>
    private static void WaterDisplacementScalesWithWeightSizeAndSpeed()
    {
        // At 0.1 m/s the boat must give exactly zero depth and push, not merely small values.
        var moored = WaterDisplacement.ForBoat(massKg: 2400f, draft: 0.4f, submergedDepth: 0.4f, speed: 0.1f);
        Assert.Equal(0f, moored.Depth, "nearly stationary boat exerts zero sudden wake depth");
        Assert.Equal(0f, moored.Push, "nearly stationary boat exerts zero sudden wake push");

        var slow = WaterDisplacement.ForBoat(massKg: 2400f, draft: 0.4f, submergedDepth: 0.4f, speed: 3f);
        // Submerged depth falls from 0.4 to 0.3 to 0.22 as speed rises, so wake depth and push
        // must grow with speed even though less of the hull is in the water.
        var fast = WaterDisplacement.ForBoat(massKg: 2400f, draft: 0.4f, submergedDepth: 0.3f, speed: 10f);
        var racing = WaterDisplacement.ForBoat(massKg: 2400f, draft: 0.4f, submergedDepth: 0.22f, speed: 19f);
        // The step from fast to racing may keep depth equal (>=). Push and foam must rise strictly
        // at every step.
        Assert.True(fast.Depth > slow.Depth && racing.Depth >= fast.Depth,
            $"boat wake depth grows smoothly with speed ({slow.Depth:F3} < {fast.Depth:F3} <= {racing.Depth:F3})");
        Assert.True(fast.Push > slow.Push && racing.Push > fast.Push,
            $"boat waterline push keeps growing with speed ({slow.Push:F3} < {fast.Push:F3} < {racing.Push:F3})");
        Assert.True(racing.Foam > fast.Foam && fast.Foam > slow.Foam, "boat wake foam increases with speed");

        // These two run at 18 m/s, while the 2400 kg racing case above runs at 19 m/s. The mass
        // ordering 20000 > 2400 > 1750 must hold for depth in spite of that speed gap.
        var skarv = WaterDisplacement.ForBoat(massKg: 1750f, draft: 0.40f, submergedDepth: 0.24f, speed: 18f);
        var gadda = WaterDisplacement.ForBoat(massKg: 20000f, draft: 0.87f, submergedDepth: 0.55f, speed: 18f);
        Assert.True(gadda.Depth > racing.Depth && racing.Depth > skarv.Depth,
            $"heavier boats displace deeper wakes (Gädda {gadda.Depth:F3} > Lom {racing.Depth:F3} > Skarv {skarv.Depth:F3})");
        // Compares churn only between the heaviest and lightest boats.
        Assert.True(gadda.Push > racing.Push && gadda.ChurnRadiusScale > skarv.ChurnRadiusScale,
            "heavier boats have stronger waterline wake push and wider prop/jet churn");

        // Submerged depth 0 means no hull in the water. Depth and push must then be exactly zero,
        // while churn scaling stays above 0.5.
        var airborne = WaterDisplacement.ForBoat(massKg: 2400f, draft: 0.4f, submergedDepth: 0f, speed: 18f);
        Assert.Equal(0f, airborne.Depth, "airborne boat produces zero hull depth");
        Assert.Equal(0f, airborne.Push, "airborne boat produces zero hull push");
        Assert.True(airborne.ChurnRadiusScale > 0.5f, "airborne boat still keeps valid churn scaling for a wet prop");

        // The first argument is 6 for all four impacts, so only the second and third, both rising,
        // change between them.
        var tiny = WaterDisplacement.ForImpact(6f, 0.5f, 0.12f);
        var car = WaterDisplacement.ForImpact(6f, 75f, 0.45f);
        var boat = WaterDisplacement.ForImpact(6f, 1500f, 1.5f);
        var huge = WaterDisplacement.ForImpact(6f, 9000f, 2.5f);
        Assert.True(tiny.Radius < car.Radius && car.Radius < boat.Radius && boat.Radius < huge.Radius,
            $"splash radius grows with size/mass ({tiny.Radius:F2} < {car.Radius:F2} < {boat.Radius:F2} < {huge.Radius:F2})");
        // Depth is compared by magnitude, so the test holds whatever sign ForImpact gives the
        // cavity depth.
        Assert.True(Mathf.Abs(tiny.Depth) < Mathf.Abs(car.Depth) &&
                    Mathf.Abs(car.Depth) < Mathf.Abs(boat.Depth) &&
                    Mathf.Abs(boat.Depth) < Mathf.Abs(huge.Depth),
            "splash cavity depth grows with size/mass");
        // Only the two ends are compared for impulse, again by magnitude.
        Assert.True(Mathf.Abs(tiny.Impulse) < Mathf.Abs(huge.Impulse),
            "heavier impact imparts larger downward wave velocity impulse");

        // The last argument is 3 for the first two and 8 for the boat, so the boat case also
        // differs in speed.
        var tinyWake = WaterDisplacement.ForObjectWake(0.5f, 0.15f, 0.08f, 3f);
        var box = WaterDisplacement.ForObjectWake(450f, 0.9f, 0.7f, 3f);
        var boatWake = WaterDisplacement.ForObjectWake(9000f, 2.5f, 1.1f, 8f);
        Assert.True(tinyWake.Depth < box.Depth && box.Depth < boatWake.Depth,
            $"object wake depth grows with weight and size ({tinyWake.Depth:F3} < {box.Depth:F3} < {boatWake.Depth:F3})");
        Assert.True(tinyWake.Push < box.Push && box.Push < boatWake.Push,
            "object outward push grows with weight, size and speed");

        string interactShader = FileAccess.GetFileAsString("res://Assets/Shaders/Water/Ocean/water_interact.glsl");
        Assert.True(interactShader.Contains("HULL_VEL_GAIN"), "water_interact.glsl drives hull wakes through inertial waterline velocity");
        // The bow term uses only negative rate, flipped positive. Positive rate adds nothing to
        // it.
        Assert.True(interactShader.Contains("float bow_cut = max(-rate, 0.0);"),
            "cutting bow pushes water upward into diverging wake walls instead of digging a pit under the keel");
        // Fails if the name f_outer appears anywhere in the compute shader.
        Assert.False(interactShader.Contains("f_outer"), "no artificial pressure halo outside the hull footprint");
        Assert.True(interactShader.Contains("H_DECAY"), "wake height relaxes smoothly back to sea level without DC drift");
        // Scales the spread by the ratio of the m1 extents' product to the half_size product.
        Assert.True(interactShader.Contains("(m1.x * m1.y) / (half_size.x * half_size.y)"),
            "hull spread_out conserves true elliptic area");
        Assert.True(interactShader.Contains("v += m2.w * spread_out * g * SPLASH_GAIN[level];"),
            "splashes impart weighted vertical velocity impulse");

        Shader waterShader = GD.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader");
        Assert.True(waterShader != null, "Water.gdshader loads cleanly");
        // Wake troughs can lower the mesh by at most 0.18 m. Crests pass through unclamped before
        // wake_fade is applied.
        Assert.True(waterShader.Code.Contains("disp.y += max(wake.x, -0.18) * wake_fade;"),
            "Water.gdshader clamps negative wake mesh troughs so bottom hulls stay submerged");
        // Horizontal parting is scaled by 0.22 and clamped. Only the start of the expression is
        // matched.
        Assert.True(waterShader.Code.Contains("disp.xz += clamp(wake.yz * 0.22"),
            "Water.gdshader horizontally parts water vertices away from wake troughs");
    }

    /// <summary>
    /// Checks the waterjet flags on the boat profiles and how intake wetness, priming and flow
    /// respond. It then checks where the stream meets the water and that the jet and spray shaders
    /// load with the named features.
    /// </summary>
    private static void WaterjetIntakeAndPlumePhysics()
    {
        Assert.True(BoatProfile.Gadda16.IsWaterjet, "Gädda 16 is a waterjet craft");
        Assert.False(BoatProfile.Lom8.IsWaterjet, "Lom 8 uses outboards, not waterjets");
        Assert.False(BoatProfile.Skarv7.IsWaterjet, "Skarv 7 uses outboards, not waterjets");

        // With the water at 0, an intake 0.25 m above or exactly at the surface gives 0, and one
        // 0.25 m below gives exactly 1.
        Assert.Equal(0f, WaterjetPlume.IntakeWetness(0f, 0.25f), "airborne hull intake cannot take in water");
        Assert.Equal(0f, WaterjetPlume.IntakeWetness(0f, 0f), "intake right at surface has zero suction");
        Assert.Equal(1f, WaterjetPlume.IntakeWetness(0f, -0.25f), "submerged hull intake is fully wet");

        // Heeled 15 deg in hull-local space, each intake swept by roll at its
        // own lateral offset must still reach down to the water.
        float lateral = 0.78f * BoatProfile.Gadda16.JetIntakeLateralFactor;
        // The intakes sit at the profile's height, offset sideways by 0.78 times the profile's
        // lateral factor on each side.
        float intakeY = BoatProfile.Gadda16.JetIntakeHeight;
        // A roll of 15 degrees about the fore-aft axis. Rotating each intake offset by it and
        // adding the hull bottom gives that intake's world height.
        var heel15 = new Basis(Vector3.Back, Mathf.DegToRad(15f));
        Vector3 hullBottom = new Vector3(0f, -0.45f, 0f);
        // The port and starboard intakes differ only in the sign of the lateral offset.
        float port15 = WaterjetPlume.IntakeWetness(0f, (float)(hullBottom + heel15 * new Vector3(-lateral, intakeY, 0f)).Y);
        float stbd15 = WaterjetPlume.IntakeWetness(0f, (float)(hullBottom + heel15 * new Vector3(lateral, intakeY, 0f)).Y);
        Assert.True(port15 > 0.9f && stbd15 > 0.9f, $"normal 15 deg bank keeps both intakes primed (port={port15:F2}, stbd={stbd15:F2})");

        // Past the venting range one rail digs, the other vents only itself.
        var heel40 = new Basis(Vector3.Back, Mathf.DegToRad(40f));
        // The hull bottom is raised to -0.22 here, so together with the 40 degree roll one side's
        // intake can leave the water.
        Vector3 capsizing = new Vector3(0f, -0.22f, 0f);
        float port40 = WaterjetPlume.IntakeWetness(0f, (float)(capsizing + heel40 * new Vector3(-lateral, intakeY, 0f)).Y);
        float stbd40 = WaterjetPlume.IntakeWetness(0f, (float)(capsizing + heel40 * new Vector3(lateral, intakeY, 0f)).Y);
        // Either side may be the wet one, so the test does not depend on which way the roll tips
        // the hull. One side must be above 0.8 and the other below 0.05.
        Assert.True((port40 > 0.8f && stbd40 < 0.05f) || (stbd40 > 0.8f && port40 < 0.05f),
            $"extreme 40 deg heel vents only the high-side intake while the low side keeps shooting water (port={port40:F2}, stbd={stbd40:F2})");

        // The third argument acts as a time step. Starting full with no water, 0.25 drains to
        // exactly 0, while 0.05 must leave a value between 0.1 and 0.9.
        float drained = WaterjetPlume.StepPrime(1f, 0f, 0.25f);
        Assert.Equal(0f, drained, "waterjet pump duct drains out in air");
        Assert.InRange(WaterjetPlume.StepPrime(1f, 0f, 0.05f), 0.1f, 0.9f, "drain is smooth rather than an instant one-frame snap");
        // From empty with full wetness, a step of 0.2 must reach exactly 1.
        float primed = WaterjetPlume.StepPrime(0f, 1f, 0.2f);
        Assert.Equal(1f, primed, "pump re-primes promptly when the bottom hull re-enters water");

        WaterjetPlume.State off = WaterjetPlume.ComputeState(engineOn: false, lever: 1f, thrustFraction: 1f, prime: 1f);
        // Full lever, full thrust and a full prime still give zero flow when the engine is off.
        Assert.Equal(0f, off.Flow, "engine off produces zero jet stream");

        WaterjetPlume.State dry = WaterjetPlume.ComputeState(engineOn: true, lever: 1f, thrustFraction: 1f, prime: 0f);
        Assert.Equal(0f, dry.Flow, "airborne hull with empty intake shoots no water");

        WaterjetPlume.State idle = WaterjetPlume.ComputeState(engineOn: true, lever: 0f, thrustFraction: 0f, prime: 1f);
        WaterjetPlume.State half = WaterjetPlume.ComputeState(engineOn: true, lever: 0.5f, thrustFraction: 0.5f, prime: 1f);
        WaterjetPlume.State full = WaterjetPlume.ComputeState(engineOn: true, lever: 1f, thrustFraction: 1f, prime: 1f);
        // A lever and thrust of 0 must still give some flow with the engine on, so idle shoots a
        // small stream.
        Assert.True(idle.Flow > 0f && half.Flow > idle.Flow && full.Flow > half.Flow,
            $"waterjet flow scales with thrust ({idle.Flow:F2} < {half.Flow:F2} < {full.Flow:F2})");
        Assert.True(full.JetSpeed > half.JetSpeed && full.Reach > half.Reach,
            "higher thrust shoots water faster and farther");

        WaterjetPlume.State reversing = WaterjetPlume.ComputeState(engineOn: true, lever: -0.8f, thrustFraction: 0.6f, prime: 1f);
        // A negative lever sets Reversing and must give less reach than full forward thrust.
        Assert.True(reversing.Reversing && reversing.Reach < full.Reach, "reversing bucket shortens and deflects the discharge stream");

        // Where a falling stream meets this hull's water.
        Vector3 nozzle = new Vector3(0f, 0.55f, 0f);
        Vector3 shootDir = Vector3.Back;
        // The water plane is at 0 and the nozzle 0.55 m above it. The hit must land on the plane
        // within 0.001 m, after a travel of more than 1 m and at most 6.5 m.
        Vector3 hit = WaterjetPlume.SurfaceHitPoint(nozzle, shootDir, 18f, 6.5f, 0f, out float travel);
        Assert.Near(0f, (float)hit.Y, 0.001f, "surface hit lands on the water plane");
        Assert.True(travel > 1f && travel <= 6.5f, $"jet arcs down to hit water within reach (got {travel:F2} m)");

        Shader shader = GD.Load<Shader>("res://Assets/Shaders/Water/Waterjet.gdshader");
        Assert.True(shader != null, "Waterjet.gdshader loads cleanly");
        Assert.True(shader.Code.Contains("gravity_local"), "Waterjet.gdshader curves the jet under local gravity");
        Assert.True(shader.Code.Contains("screen_tex"), "Waterjet.gdshader refracts the sea behind the glossy water core");
        Assert.True(shader.Code.Contains("specular_schlick_ggx"), "Waterjet.gdshader uses wet specular shading instead of flat matte");

        Shader spray = GD.Load<Shader>("res://Assets/Shaders/Water/WaterSpray.gdshader");
        Assert.True(spray != null, "WaterSpray.gdshader loads cleanly");
        Assert.True(spray.Code.Contains("opacity_cap"), "WaterSpray.gdshader keeps sea mist airy and translucent");

        // The tube mesh must build with exactly one surface.
        Assert.True(WaterjetPlume.UnitTubeMesh().GetSurfaceCount() == 1, "shared unit tube mesh builds cleanly");
    }

}
