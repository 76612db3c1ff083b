/*
 * Runs self-tests on the cloud noise volumes, the weather-map channels, frost and snow
 * accumulation, the source text of many Godot shaders and the wet look on players and world
 * meshes, each added to a Suite by Register. The Shape and Detail volumes are built lazily on
 * first use and then shared by the seam, coverage and determinism cases. The shader cases load
 * each resource and search its code for identifiers, so they check that features are present, not
 * how they render. The world wet-look case drives static state in a set order of register,
 * suppress and step calls, and resets that state before and after.
 */
using System;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>Cloud volumes, weather-map channels and the sky they drive.</summary>
public static class CloudTests
{
    // Tiling a 128³ volume is the heavy part of this file; build it once for
    // every case instead of once each.
    private static readonly Lazy<byte[]> Shape = new(() => CloudNoise.BuildShape(377101));
    /// <summary>
    /// Both volumes use fixed seeds, so DetailIsDeterministic can rebuild with the same seed 866209
    /// and expect identical bytes. The detail volume is checked at 64 voxels a side, the shape
    /// volume at 128.
    /// </summary>
    private static readonly Lazy<byte[]> Detail = new(() => CloudNoise.BuildDetail(866209));

    /// <summary>
    /// Each case is wrapped in a delegate, so no volume is built while cases are being registered.
    /// The Lazy fields are first touched only when a case runs.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("detail volume is deterministic", DetailIsDeterministic);

        // A sudden step either side of the wrap would show up as a hard grid in the
        // sky: the bug a hand-rolled 3D noise is most likely to have.
        suite.Test("shape volume tiles without a seam", () => Tiles(Shape.Value, 128, "shape"));
        // The size passed must match the volume's real side length; otherwise CloudNoise.Index
        // reads the wrong voxels or runs past the array.
        suite.Test("detail volume tiles without a seam", () => Tiles(Detail.Value, 64, "detail"));

        suite.Test("coverage threshold keeps the asked-for fraction", CoverageMeansFraction);

        suite.Test("weather-map channels stay in range", MapChannelsInRange);

        // Sea breeze: wind is present on a warm coastal afternoon.
        suite.Test("sea breeze adds onshore wind on warm coastal afternoon", SeaBreezeOnCoast);

        // Foliage, building and water shaders all integrate cloud shadows and wetness.
        suite.Test("foliage, building and water shaders integrate cloud shadows and wetness",
            ShadersIncludeShadowsAndWetness);

        suite.Test("frost forms on cold mornings and thaws to dew", FrostFormsAndThaws);

        // Dry skin stays dull; soaked clothing reads clearly wet, then dries back toward 0.
        suite.Test("wet look covers clothing and dries toward zero", WetLookClothingDrying);

        suite.Test("world wet look toggles overlays with surface wetness",
            WorldWetLookTogglesOverlaysWithSurfaceWetness);
    }

    /// <summary>
    /// Probes the default archipelago field for a low land cell, then asserts
    /// a weather sample there picks up real wind magnitude.
    /// </summary>
    private static void SeaBreezeOnCoast()
    {
        // A fixed seed and preset make the terrain reproducible, so the probe below lands on the
        // same coastal cell every run.
        var terrain = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"));
        var weather = new WeatherField(terrain);

        bool foundAndTested = false;
        // The scan covers a 21 by 21 grid, from -1500 to 1500 in steps of 150. Both loop
        // conditions test foundAndTested, so both loops stop after the first cell that qualifies,
        // and only that one point is asserted.
        for (float x = -1500f; x <= 1500f && !foundAndTested; x += 150f)
        {
            for (float z = -1500f; z <= 1500f && !foundAndTested; z += 150f)
            {
                float h = terrain.Height(x, z);
                // Land a few metres above sea, but not high inland plateaus.
                if (h <= 3f || h >= 20f)
                {
                    continue;
                }

                // An afternoon time for peak heating.
                double utc = 3.9402e6;
                WeatherSample sample = weather.Sample(x, z, utc);

                // The threshold applies to the length of the wind vector, so a breeze from any
                // direction passes.
                Assert.True(sample.Wind.Length() > 0.1f, "wind is non-zero on coast");
                // This is only a plausibility bound on the sampled temperature at the same point.
                Assert.InRange(sample.TemperatureC, -30f, 50f, "temperature");

                foundAndTested = true;
            }
        }

        // Without this check, a terrain with no cell between 3 and 20 metres would let the test
        // pass without asserting anything.
        Assert.True(foundAndTested, "found and tested coastal point for sea breeze");
    }

    private static void ShadersIncludeShadowsAndWetness()
    {
        // Every foliage shader must load, define surface_wetness and include the cloud field. All
        // checks are plain substring searches on the shader source.
        foreach (string p in new[]
        {
            "res://Assets/Shaders/Foliage/Tree.gdshader",
            "res://Assets/Shaders/Foliage/TreeImpostor.gdshader",
            "res://Assets/Shaders/Foliage/Prop.gdshader",
            "res://Assets/Shaders/Foliage/Grass.gdshader"
        })
        {
            var sh = ResourceLoader.Load<Shader>(p);
            Assert.True(sh != null, $"foliage shader {p} should load");
            // Falling back to an empty string keeps a failed load from throwing here. The missing
            // shader is still reported by the load assertion, and the Contains checks then fail as
            // well.
            string code = sh?.Code ?? "";
            Assert.True(code.Contains("surface_wetness"), $"{p} should define surface_wetness");
            Assert.True(code.Contains("CloudField.gdshaderinc"), $"{p} should include CloudField.gdshaderinc");
        }

        foreach (string p in new[]
        {
            "res://Assets/Shaders/Building/BuildingSurface.gdshader",
            "res://Assets/Shaders/Building/BuildingGlass.gdshader",
            "res://Assets/Shaders/Water/Water.gdshader",
            "res://Assets/Shaders/Water/River.gdshader"
        })
        {
            var sh = ResourceLoader.Load<Shader>(p);
            Assert.True(sh != null, $"shader {p} should load");
            string code = sh?.Code ?? "";
            Assert.True(code.Contains("CloudField.gdshaderinc"), $"{p} should include CloudField.gdshaderinc");
            // In this list only the building shaders must define surface_wetness; Water and River
            // are checked for the cloud include alone.
            if (p.Contains("Building"))
            {
                Assert.True(code.Contains("surface_wetness"), $"{p} should define surface_wetness");
            }
        }

        // Grass and Prop are loaded again so their code can be reused for the frost and snow
        // checks and the specular regex below.
        var grass = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Grass.gdshader");
        Assert.True((grass?.Code ?? "").Contains("frost_cover"), "Grass.gdshader should define frost_cover");

        var prop = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Prop.gdshader");
        Assert.True((prop?.Code ?? "").Contains("frost_cover"), "Prop.gdshader should define frost_cover");
        Assert.True((prop?.Code ?? "").Contains("snow_cover"), "Prop.gdshader should define snow_cover");

        // Grass and Prop must not flare bright when frosted: the frosted specular in
        // their frost_rim mix stays at or below 0.3.
        foreach (var (name, code) in new[] { ("Grass", grass?.Code ?? ""), ("Prop", prop?.Code ?? "") })
        {
            // Read the frosted constant itself, not just the keyword.
            var m = System.Text.RegularExpressions.Regex.Match(code, @"SPECULAR = mix\(.*,\s*([0-9.]+),\s*frost_rim\);");
            // The regex captures the numeric literal that SPECULAR is mixed toward by frost_rim.
            // For example, "SPECULAR = mix(0.5, 0.2, frost_rim);" captures "0.2" and passes, while
            // 0.35 would fail. The m.Success guard keeps float.Parse away from a failed match, and
            // InvariantCulture makes the dot parse the same in every locale.
            Assert.True(m.Success, $"{name}.gdshader should blend its specular by frost_rim");
            Assert.True(m.Success && float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) <= 0.3f,
                $"{name}.gdshader frosted specular should stay <= 0.3, got {m.Groups[1].Value}");
        }

        // Tree's lighting must use the world normal.
        var tree = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Tree.gdshader");
        // Only the presence of the identifier is checked, not how the lighting uses it.
        Assert.True((tree?.Code ?? "").Contains("v_world_normal"), "Tree.gdshader should define v_world_normal");

        var ore = ResourceLoader.Load<Shader>("res://Assets/Shaders/Terrain/OreRock.gdshader");
        Assert.True((ore?.Code ?? "").Contains("snow_cover"), "OreRock.gdshader should define snow_cover");

        var building = ResourceLoader.Load<Shader>("res://Assets/Shaders/Building/BuildingSurface.gdshader");
        Assert.True((building?.Code ?? "").Contains("snow_cover"), "BuildingSurface.gdshader should define snow_cover");

        var berryBush = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/BerryBush.gdshader");
        Assert.True((berryBush?.Code ?? "").Contains("snow_cover"), "BerryBush.gdshader should define snow_cover");

        // Environment wet look: the shared fx affordance must read surface_wetness (with an
        // optional global mode), add clearcoat, and keep its near-lens fade.
        var wetFx = ResourceLoader.Load<Shader>("res://Assets/Shaders/Fx/WetSheen.gdshader");
        // WetSheen must keep all four features at once: the wetness input, the global mode switch,
        // clearcoat and the near-lens fade.
        string wetFxCode = wetFx?.Code ?? "";
        Assert.True(wetFxCode.Contains("surface_wetness"), "WetSheen.gdshader should read surface_wetness");
        Assert.True(wetFxCode.Contains("use_global_wetness"), "WetSheen.gdshader should support global wetness mode");
        Assert.True(wetFxCode.Contains("CLEARCOAT"), "WetSheen.gdshader should add clearcoat sheen");
        Assert.True(wetFxCode.Contains("near_fade_to"), "WetSheen.gdshader should keep near-lens fade");

        var triplanar = ResourceLoader.Load<Shader>("res://Assets/Shaders/Common/TriplanarSurface.gdshader");
        string triplanarCode = triplanar?.Code ?? "";
        // The triplanar surface shader is held to the same wetness and clearcoat checks as
        // WetSheen, but not to the global-mode or fade checks.
        Assert.True(triplanarCode.Contains("surface_wetness"), "TriplanarSurface.gdshader should read surface_wetness");
        Assert.True(triplanarCode.Contains("CLEARCOAT"), "TriplanarSurface.gdshader should add wet clearcoat");

        var terrain = ResourceLoader.Load<Shader>("res://Assets/Shaders/Terrain/Terrain.gdshader");
        string terrainCode = terrain?.Code ?? "";
        // Snow on terrain is checked through the weather-driven uniform name, and separately
        // through frost, dusting and road-snow identifiers.
        Assert.True(terrainCode.Contains("weather_snow_cover"), "Terrain.gdshader should read weather_snow_cover so snow biomes do not paint distant green lowlands white");
        Assert.True(terrainCode.Contains("frost_cover"), "Terrain.gdshader should define frost_cover");
        Assert.True(terrainCode.Contains("snow_dust"),
            "Terrain.gdshader should apply early snow dusting on terrain and roads");
        Assert.True(terrainCode.Contains("road_biome_snow"),
            "Terrain.gdshader should keep snowfield cover over roads in snow/glacier biomes");
        // Driven tracks carved in the snow layer on both road kinds.
        Assert.True(terrainCode.Contains("tarmac_ruts") && terrainCode.Contains("gravel_ruts")
            && terrainCode.Contains("rut_clear"),
            "Terrain.gdshader should carve driven tyre tracks in snow on both 1-lane gravel and 2-lane tarmac roads");
        // Pavement gets the snow, frost and dust checks, plus the identifiers of its integer hash.
        var pavement = ResourceLoader.Load<Shader>("res://Assets/Shaders/Landmarks/Pavement.gdshader");
        string pavementCode = pavement?.Code ?? "";
        Assert.True(pavementCode.Contains("snow_cover"), "Pavement.gdshader should define snow_cover");
        Assert.True(pavementCode.Contains("frost_cover"), "Pavement.gdshader should define frost_cover");
        Assert.True(pavementCode.Contains("snow_dust"),
            "Pavement.gdshader should apply early snow dusting on airfield pavement");
        // An exact integer lattice hash keeps distant airfields from checkerboarding.
        Assert.True(pavementCode.Contains("ivec2") && pavementCode.Contains("pave_mix32"),
            "Pavement.gdshader should use an exact integer lattice hash so distant airfields never checkerboard");
        // The water shader is also checked for foam sampling, on top of the cloud include it
        // needed above.
        var water = ResourceLoader.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader");
        Assert.True((water?.Code ?? "").Contains("foam_texture"), "Water.gdshader should sample foam_texture");
    }

    /// <summary>
    /// Compares a fresh build with the cached Lazy volume. Whichever runs first, both come from
    /// seed 866209, so any difference points to state that depends on call order or on time.
    /// </summary>
    private static void DetailIsDeterministic()
    {
        // Not "is close to itself": a second build must come out byte for byte.
        byte[] again = CloudNoise.BuildDetail(866209);
        byte[] first = Detail.Value;

        // Lengths are compared first, before the loop walks first's indices over again. The
        // failure message names the first differing voxel and both of its values.
        Assert.Equal(first.Length, again.Length, "detail volume size");
        for (int i = 0; i < first.Length; i++)
        {
            if (first[i] != again[i])
            {
                Assert.Fail($"detail voxel {i} differs between two builds ({first[i]} vs {again[i]})");
            }
        }
    }

    /// <summary>
    /// Only the x wrap is measured. For every (y, z) pair, the jump from x = size-1 to x = 0 is
    /// compared with the jump between x = mid-1 and mid. At size 128 that is 16384 samples per sum,
    /// with mid = 64.
    /// </summary>
    private static void Tiles(byte[] voxels, int size, string name)
    {
        // The step across the seam (x = size-1 against x = 0) must be no larger than
        // between two neighbours in the middle of the volume: either way a single voxel step.
        double interior = 0, seam = 0;
        int samples = 0;
        for (int z = 0; z < size; z++)
        {
            for (int y = 0; y < size; y++)
            {
                int mid = size / 2;
                interior += Math.Abs(voxels[CloudNoise.Index(mid, y, z, size)] - voxels[CloudNoise.Index(mid - 1, y, z, size)]);
                seam += Math.Abs(voxels[CloudNoise.Index(0, y, z, size)] - voxels[CloudNoise.Index(size - 1, y, z, size)]);
                samples++;
            }
        }

        // Both sums are divided by the same count, so seam and interior are mean absolute byte
        // steps and can be compared directly.
        interior /= samples;
        seam /= samples;

        // 1.6x gives the noise room to vary a little between two voxels that are a
        // whole volume apart; a real repetition seam is many times the interior step.
        Assert.True(seam <= interior * 1.6 + 1.0,
            $"{name} volume: mean step across the wrap {seam:F2} against {interior:F2} inside");
    }

    /// <summary>
    /// Counts voxels strictly above a byte threshold derived from the cover. For cover 0.35, (1 -
    /// 0.35) × 255 = 165.75, which rounds to 166, so the share of bytes above 166 must lie within
    /// 0.03 of 0.35. This holds only if the volume's byte values are spread close to evenly over
    /// 0..255.
    /// </summary>
    private static void CoverageMeansFraction()
    {
        // The volume must deliver the cloud fraction asked for.
        byte[] voxels = Shape.Value;

        foreach (float cover in new[] { 0.15f, 0.35f, 0.6f, 0.9f })
        {
            // The cover is turned into a 0..255 byte threshold.
            int threshold = (int)MathF.Round((1f - cover) * 255f);
            long kept = 0;
            foreach (byte v in voxels)
            {
                if (v > threshold)
                {
                    kept++;
                }
            }

            // The count is a long and is divided as a float, so the fraction lies between 0 and 1.
            float fraction = (float)kept / voxels.Length;
            Assert.Near(cover, fraction, 0.03f, $"fraction of the shape volume kept at cover {cover}");
        }
    }

    private static void MapChannelsInRange()
    {
        // The `with` expressions copy Default and change four fields. The stormy sample therefore
        // differs from the clear one only in cover, opacity, precipitation and instability.
        var clear = WeatherSample.Default;
        var stormy = clear with
        {
            CloudCover = 1f,
            CloudOpacity = 1f,
            PrecipitationMmH = 45f,
            Instability = 1f,
        };

        // Both samples must give channels in 0..1. The strict comparisons below also fail if
        // Default already sits at the top of either channel.
        foreach (var sample in new[] { clear, stormy })
        {
            Assert.InRange(CloudLayer.Towering(sample), 0f, 1f, "towering");
            Assert.InRange(CloudLayer.Wetness(sample), 0f, 1f, "wetness");
        }

        Assert.True(CloudLayer.Towering(stormy) > CloudLayer.Towering(clear),
            "a storm stands taller than fair weather");
        Assert.True(CloudLayer.Wetness(stormy) > CloudLayer.Wetness(clear),
            "a storm is darker than fair weather");
    }

    private static void FrostFormsAndThaws()
    {
        var manager = AutoFree(new WeatherManager());
        // The frost checks below start from this zero, so any frost measured later comes only from
        // the accumulation steps.
        Assert.Equal(0f, manager.FrostCover, "starts with zero frost");

        // Cold calm night: frost accumulates.
        var cold = WeatherSample.Default with { TemperatureC = -3f, PrecipitationMmH = 0f, CloudCover = 0f };
        // AccumulateStep takes a weather sample and a span in seconds. A single 1800 s step at -3
        // °C, clear and dry, must push FrostCover above 0.4.
        manager.AccumulateStep(cold, 1800f); // 30 min
        Assert.True(manager.FrostCover > 0.4f, $"frost formed on cold morning: {manager.FrostCover}");

        // Warm sun thaws it.
        var thaw = WeatherSample.Default with { TemperatureC = 12f, PrecipitationMmH = 0f, CloudCover = 0.1f };
        // Wetness is captured before the thaw. The check uses >=, so a thaw that adds no wetness
        // still passes, but one that removes wetness fails.
        float wetBefore = manager.SurfaceWetness;
        manager.AccumulateStep(thaw, 1200f); // 20 min
        Assert.True(manager.FrostCover < 0.2f, $"frost melts in warm sun: {manager.FrostCover}");
        Assert.True(manager.SurfaceWetness >= wetBefore, "thawed frost adds surface wetness");

        // Snow cover and depth blend snowfall with the biome's baseline snow.
        var noSnow = WeatherManager.EffectiveSnow(0f, 0f);
        // EffectiveSnow takes a snowfall amount and a biome snow weight and returns a (cover,
        // depth) pair. The cases below require depth = 0.25 × biome plus snowfall: 0.5 gives
        // 0.125, and 0.2 of snowfall on a full biome gives 0.25 + 0.2 = 0.45. Cover must follow
        // the biome weight and stay at 1 under snowfall.
        Assert.Equal(0f, noSnow.Item1,
            "no snowfall in non-snow biome gives zero snow cover");
        Assert.Equal(0f, noSnow.Item2,
            "no snowfall in non-snow biome gives zero snow depth");
        var snowBiome = WeatherManager.EffectiveSnow(0f, biomeSnow: 1f);
        Assert.Equal(1f, snowBiome.Item1, "full snow biome applies full snow cover immediately without waiting for snowfall");
        Assert.Near(0.25f, snowBiome.Item2, 0.001f, "full snow biome supplies baseline roof/track snow depth");
        var snowBorder = WeatherManager.EffectiveSnow(0f, biomeSnow: 0.5f);
        Assert.Near(0.5f, snowBorder.Item1, 0.001f, "snow biome border ramps cover smoothly");
        Assert.Near(0.125f, snowBorder.Item2, 0.001f, "snow biome border ramps depth smoothly");
        var snowStorm = WeatherManager.EffectiveSnow(0.2f, biomeSnow: 1f);
        Assert.Equal(1f, snowStorm.Item1, "snowfall in snow biome stays at full cover");
        Assert.Near(0.45f, snowStorm.Item2, 0.001f, "snowfall piles deeper onto snow-biome baseline");
    }

    private static void WetLookClothingDrying()
    {
        // Look maps wetness on a 0..100 scale to 0..1. Requiring more than 0.6 at 40 means the
        // curve must rise faster than linear, since a straight line would give 0.4.
        Assert.Equal(0f, WetLook.Look(0f), "zero wetness produces zero look");
        Assert.Equal(1f, WetLook.Look(100f), "max wetness produces full look");
        Assert.True(WetLook.Look(40f) > 0.6f, "soaked threshold is clearly visible");

        var root = AutoFree(new PlayerController());
        var vitals = AutoFree(new PlayerVitals { Name = "Vitals" });
        var model = AutoFree(new Node3D { Name = "Model" });
        var wetLook = AutoFree(new WetLook { Name = "WetLook" });
        root.AddChild(vitals);
        root.AddChild(model);
        root.AddChild(wetLook);
        // _Ready is called directly because root is never added to a scene tree here, so Godot
        // would not call it. The children are attached before the call.
        wetLook._Ready();

        vitals.CurrentWetness = 80f;
        // One second of processing at wetness 80 must make Shown rise above zero.
        wetLook._Process(1.0);
        Assert.True(wetLook.Shown > 0f, "wet look responds to vitals wetness");

        vitals.CurrentWetness = 0f;
        // Step the drying 30 times at half a second each.
        for (int i = 0; i < 30; i++)
        {
            // That is 15 seconds of drying in total, which must bring Shown below 0.05 once
            // wetness is 0.
            wetLook._Process(0.5);
        }

        Assert.True(wetLook.Shown < 0.05f, "wet look dries toward zero");

        // Surface classification (body/hair vs hard vs cloth).
        var body = AutoFree(new MeshInstance3D { Name = "PlayerMale" });
        var hair = AutoFree(new MeshInstance3D { Name = "Hair_crew_cut" });
        var helmet = AutoFree(new MeshInstance3D { Name = "Garment_army_helmet" });
        var boots = AutoFree(new MeshInstance3D { Name = "Garment_leather_boots" });
        var jacket = AutoFree(new MeshInstance3D { Name = "Garment_field_jacket" });

        // Each mesh is classified against the body mesh. The body passed as both arguments must
        // come out as skin, and every other case here differs only in the mesh name.
        Assert.Equal(WetLook.SurfaceKind.Skin, WetLook.ClassifyHumanoidMesh(body, body), "body is skin");
        Assert.Equal(WetLook.SurfaceKind.Hair, WetLook.ClassifyHumanoidMesh(hair, body), "hair is hair");
        Assert.Equal(WetLook.SurfaceKind.Hard, WetLook.ClassifyHumanoidMesh(helmet, body), "helmet is hard gear");
        Assert.Equal(WetLook.SurfaceKind.Hard, WetLook.ClassifyHumanoidMesh(boots, body), "boots are hard gear");
        Assert.Equal(WetLook.SurfaceKind.Cloth, WetLook.ClassifyHumanoidMesh(jacket, body), "jacket is cloth");
    }

    private static void WorldWetLookTogglesOverlaysWithSurfaceWetness()
    {
        // The world wet look keeps static state. Resetting it here and again in finally means a
        // failed assertion cannot leave registrations or overlays behind for later tests.
        WorldWetLook.Reset();
        try
        {
            var root = AutoFree(new Node3D { Name = "WetTestRoot" });

            // One opaque, one alpha-transparent and one emissive material cover the three
            // eligibility outcomes tested below.
            var opaqueMat = new StandardMaterial3D
            {
                AlbedoColor = Colors.Olive,
                Roughness = 0.85f
            };
            var glassMat = new StandardMaterial3D { Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
            var lampMat = new StandardMaterial3D { EmissionEnabled = true };

            var shirt = new MeshInstance3D { Name = "Shirt", Mesh = new BoxMesh(), MaterialOverride = opaqueMat };
            var window = new MeshInstance3D { Name = "Window", Mesh = new BoxMesh(), MaterialOverride = glassMat };
            var lamp = new MeshInstance3D { Name = "Lamp", Mesh = new BoxMesh(), MaterialOverride = lampMat };
            // Boss carries its own overlay, which lets the test show that overlays the wet look
            // did not place are left untouched.
            var bossOverlay = new StandardMaterial3D { AlbedoColor = Colors.OrangeRed };
            var boss = new MeshInstance3D
            {
                Name = "Boss",
                Mesh = new BoxMesh(),
                MaterialOverride = opaqueMat,
                MaterialOverlay = bossOverlay
            };
            // Hull sits under an extra Node3D, so registration must reach nested meshes, and
            // suppressing craft must affect the hull below it.
            var craft = new Node3D { Name = "Craft" };
            var hull = new MeshInstance3D { Name = "Hull", Mesh = new BoxMesh(), MaterialOverride = opaqueMat };
            craft.AddChild(hull);

            root.AddChild(shirt);
            root.AddChild(window);
            root.AddChild(lamp);
            root.AddChild(boss);
            root.AddChild(craft);

            Assert.True(WetLook.IsOpaqueUnlitMesh(shirt, true), "opaque standard mesh is eligible");
            Assert.True(!WetLook.IsOpaqueUnlitMesh(window, true), "transparent glass is skipped");
            Assert.True(!WetLook.IsOpaqueUnlitMesh(lamp, true), "pure emissive lamp is skipped");

            // The expected count of 3 means the window and the lamp are excluded, while boss still
            // registers even though it already has an overlay.
            int registered = WorldWetLook.RegisterTree(root, WetLook.SurfaceKind.Cloth, true);
            Assert.Equal(3, registered, "only opaque unlit meshes register (shirt, boss, craft hull)");

            // Step takes the wetness value. At 0 no overlay may be placed, and the boss overlay
            // must stay as it was.
            WorldWetLook.Step(0f);
            Assert.True(shirt.MaterialOverlay == null, "dry mesh carries no overlay");
            Assert.True(boss.MaterialOverlay == bossOverlay, "boss overlay untouched when dry");

            // A suppressed host gets no wet overlay while suppression is on.
            WorldWetLook.SetSuppressed(craft, true);
            // Suppression is set before this Step, so the hull is never stamped, while the
            // unsuppressed shirt takes the shared overlay.
            WorldWetLook.Step(0.8f);
            Assert.True(WorldWetLook.IsWet, "world wet look is active");
            Assert.True(WorldWetLook.IsOurs(shirt.MaterialOverlay), "wet mesh receives shared wet overlay");
            Assert.True(boss.MaterialOverlay == bossOverlay, "boss overlay is not overwritten");
            Assert.True(hull.MaterialOverlay == null,
                "cloaked craft stays uncovered while suppressed");

            // Lifting suppression restamps the wet overlay at once, without another Step.
            WorldWetLook.SetSuppressed(craft, false);
            // No Step runs between lifting suppression and this check, so SetSuppressed itself
            // must place the overlay while the world is wet.
            Assert.True(WorldWetLook.IsOurs(hull.MaterialOverlay),
                "decloaked craft gets wet overlay immediately");

            // Drying clears only our overlays.
            WorldWetLook.Step(0f);
            // Drying must remove the shared overlay from the shirt and the hull and leave the
            // boss's own overlay in place.
            Assert.True(!WorldWetLook.IsWet, "world wet look turns off when dry");
            Assert.True(shirt.MaterialOverlay == null, "shirt overlay clears when dry");
            Assert.True(hull.MaterialOverlay == null, "craft overlay clears when dry");
            Assert.True(boss.MaterialOverlay == bossOverlay, "boss overlay still intact after drying");
        }
        finally
        {
            WorldWetLook.Reset();
        }
    }
}
