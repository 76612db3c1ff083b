/*
 * Bakes pre-built main-menu scenery for a numbered sample: it generates terrain from the sample's
 * seed and preset, levels a campsite terrace, works out camera and camp placement, then writes a
 * terrain mesh, a distant billboard-tree multimesh, a grass multimesh and a props scene to disk
 * before assembling and saving a MenuTerrain scene that points back at those files. TryRun reads
 * the user command-line arguments and hands off to BakeAll or Bake, and Bake runs every step in a
 * fixed order. The TerrainSurface is the shared state: FlattenCampsite writes into its overlay
 * before the terrain, grass and props are built, so all of them sit on the levelled terrace. One
 * set of clearings is shared by the grass and prop builders. Each save has to succeed before the
 * next step runs, and the first failure makes Bake return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Stateless holder for the sample table and every bake helper; all members are static.
/// </summary>
public static class MenuSceneryBaker
{
    /// <summary>
    /// Per-sample bake parameters. MonolithCoords and CampCoords are XZ world positions, and Bake
    /// uses them as given only for Id 1. The two look offsets push the camera target above the
    /// monolith and along the camp's right axis.
    /// </summary>
    public readonly record struct TerrainSampleSpec(
        int Id,
        string Title,
        int Seed,
        string PresetId,
        Vector2 MonolithCoords,
        Vector2 CampCoords,
        float MonolithLookHeightOffset,
        float MonolithLookRightOffset
    );

    /// <summary>
    /// Bake looks samples up by Id - 1, so the Ids must run 1..Length in array order.
    /// </summary>
    public static readonly TerrainSampleSpec[] Samples = new[]
    {
        new TerrainSampleSpec(1, "Alpine Ridge Overlook", 1337, "scandinavia", new Vector2(-50, 350), new Vector2(122.07293701171875f, 595.74560546875f), 38.0f, 35.0f),
        new TerrainSampleSpec(2, "Fjord Basin & Crags", 4242, "nordic", new Vector2(40, 310), new Vector2(-115, 545), 34.0f, 28.0f),
        new TerrainSampleSpec(3, "Rolling Meadow Valley", 777, "continents", new Vector2(-80, 330), new Vector2(75, 560), 32.0f, 30.0f),
        new TerrainSampleSpec(4, "Mountain Saddle Pass", 9001, "scandinavia", new Vector2(85, 340), new Vector2(-95, 575), 40.0f, 32.0f),
        new TerrainSampleSpec(5, "Boreal Highland Clearing", 2026, "archipelago", new Vector2(-20, 320), new Vector2(110, 550), 35.0f, 30.0f)
    };
    /// <summary>
    /// XZ radius around the main camera inside which tall props are discarded.
    /// IsObstructingMenuCamera compares it squared, 9.5² = 90.25.
    /// </summary>
    public const float CameraBushClearRadius = 9.5f;

    /// <summary>
    /// Returns true once a bake flag has been handled, with exitCode 0 on success or 1 on failure.
    /// Returns false with exitCode 0 when no argument matches. Only the first matching argument
    /// acts. "--bake-menu" (exact case) and "--bake-menu=all" (any case) bake every sample, and
    /// "--bake-menu=N" bakes sample N.
    /// </summary>
    public static bool TryRun(out int exitCode)
    {
        var args = OS.GetCmdlineUserArgs();
        foreach (var arg in args)
        {
            if (arg == "--bake-menu" || arg.Equals("--bake-menu=all", StringComparison.OrdinalIgnoreCase))
            {
                exitCode = BakeAll() ? 0 : 1;
                return true;
            }
            if (arg.StartsWith("--bake-menu=", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the '=' is parsed, so "--bake-menu=3" gives 3. A value that does
                // not parse, such as "--bake-menu=abc", is ignored and scanning moves on to the
                // next argument. Out-of-range numbers are clamped inside Bake, so "=0" bakes
                // sample 1 and "=99" bakes the last sample.
                if (int.TryParse(arg["--bake-menu=".Length..], out int id))
                {
                    exitCode = Bake(id) ? 0 : 1;
                    return true;
                }
            }
        }
        exitCode = 0;
        return false;
    }

    public static bool BakeAll()
    {
        // Stops at the first sample that fails, so later samples are not baked on that run.
        for (int id = 1; id <= Samples.Length; id++)
        {
            if (!Bake(id)) return false;
        }
        return true;
    }

    public static bool Bake(int sampleId = 1)
    {
        // Clamps before indexing: sampleId 0 → 1 → Samples[0], and sampleId 9 → 5 → Samples[4]. An
        // out-of-range id therefore bakes the nearest sample instead of throwing.
        var spec = Samples[Math.Clamp(sampleId, 1, Samples.Length) - 1];
        string meshPath = MenuTerrain.GetTerrainMeshPath(spec.Id);
        string impostorPath = MenuTerrain.GetImpostorMeshPath(spec.Id);
        string grassPath = MenuTerrain.GetGrassMeshPath(spec.Id);
        string propsPath = MenuTerrain.GetPropsScenePath(spec.Id);
        string scenePath = MenuTerrain.GetScenePath(spec.Id);

        GD.Print($"[bake-menu] Generating sample #{spec.Id} '{spec.Title}' (seed={spec.Seed}, preset={spec.PresetId})...");

        var preset = WorldPreset.Resolve(spec.PresetId);
        var field = new TerrainField(new WorldSeed(spec.Seed), preset);
        // The overlay starts empty and is shared through the surface. FlattenCampsite edits it,
        // and every later height query on the surface reflects that edit.
        var overlay = new TerrainOverlay();
        var surface = new TerrainSurface(field, overlay);
        var monolithCoords = spec.MonolithCoords;
        var campCoords = spec.CampCoords;
        // Only sample 1 keeps its hand-placed coordinates. Every other sample replaces both points
        // with the result of FindScenicPair, so the table's coordinates for those samples are not
        // used.
        if (spec.Id != 1)
        {
            var scenicPair = FindScenicPair(field, spec.Id);
            monolithCoords = scenicPair.Monolith;
            campCoords = scenicPair.Camp;
        }

        // The monolith height is sampled before the campsite is flattened, so it reads the surface
        // before any overlay edit.
        float monolithY = surface.Height((float)monolithCoords.X, (float)monolithCoords.Y);
        var monolithPos = new Vector3(monolithCoords.X, monolithY, monolithCoords.Y);
        var campPos = new Vector3(campCoords.X, 0, campCoords.Y);
        // campPos.Y starts at 0, and FlattenCampsite uses it only as a fallback when no grid point
        // falls inside the flat radius. The returned terrace height becomes the camp's Y.
        campPos.Y = FlattenCampsite(surface, campPos, MenuTerrain.DefaultCampFlatRadius, MenuTerrain.DefaultCampFlatFeather);

        // toMono keeps a vertical component because the monolith and camp heights differ. right is
        // its cross product with Up, which gives a horizontal axis pointing to the right when
        // looking from the camp toward the monolith.
        var toMono = (monolithPos - campPos).Normalized();
        var right = toMono.Cross(Vector3.Up).Normalized();

        // Places the camera 6.6 units behind the camp, 3.6 to its left and 1.55 up. Because toMono
        // can tilt, the backward step can also shift the camera's Y.
        var mainPos = campPos - toMono * 6.6f
                              - right * 3.6f
                              + Vector3.Up * 1.55f;
        float camGround = surface.Height((float)mainPos.X, (float)mainPos.Z);
        // Only raises the camera, to at least 1.3 above the ground directly below it. A camera
        // position already high enough is left alone.
        mainPos.Y = Mathf.Max(mainPos.Y, camGround + 1.3f);

        // Aims the camera target above the monolith and off to its right by the sample's look
        // offsets, not at the monolith's base.
        var mainTarget = monolithPos + Vector3.Up * spec.MonolithLookHeightOffset + right * spec.MonolithLookRightOffset;

        var campToCam = mainPos - campPos;
        // Blends the camp-to-camera direction (weight 0.82) with right (weight 0.57) and
        // renormalizes. Atan2(X, Z) turns that into a yaw about Y, with 0 facing +Z. The result
        // rotates the tent model.
        campToCam = (campToCam.Normalized() * 0.82f + right * 0.57f).Normalized();
        float campYaw = MathF.Atan2((float)campToCam.X, (float)campToCam.Z);

        // Built after FlattenCampsite, so the baked mesh already contains the terrace.
        var terrainMesh = BuildUnifiedTerrainMesh(surface, campPos, monolithPos, MenuTerrain.DefaultChunkSize, MenuTerrain.DefaultChunkResolution);
        EnsureParentDir(meshPath);
        // Each resource is saved compressed. A failed save returns false before the scene file is
        // written.
        var err = ResourceSaver.Save(terrainMesh, meshPath, ResourceSaver.SaverFlags.Compress);
        if (err != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to save terrain mesh: {err}");
            return false;
        }
        GD.Print($"[bake-menu] Saved {meshPath}");

        // The bounds are returned separately because they are applied to the impostor node's
        // CustomAabb further down.
        var (impostorMultimesh, impostorAabb) = BuildDistantImpostorMultimesh(surface, campPos, monolithPos, right, toMono, spec.Seed);
        EnsureParentDir(impostorPath);
        var iErr = ResourceSaver.Save(impostorMultimesh, impostorPath, ResourceSaver.SaverFlags.Compress);
        if (iErr != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to save impostor multimesh: {iErr}");
            return false;
        }
        GD.Print($"[bake-menu] Saved {impostorPath} ({impostorMultimesh.InstanceCount} billboard trees)");

        // One clearing set serves both the grass and the prop scatter, so both leave the same
        // spots around the tent, fire, survivor and camera empty.
        var clearings = BuildCampClearings(campPos, mainPos, right, toMono);
        var grassMultimesh = BuildGrassMultimesh(surface, campPos, mainPos, toMono, clearings);
        EnsureParentDir(grassPath);
        var gErr = ResourceSaver.Save(grassMultimesh, grassPath, ResourceSaver.SaverFlags.Compress);
        if (gErr != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to save grass multimesh: {gErr}");
            return false;
        }
        GD.Print($"[bake-menu] Saved {grassPath} ({grassMultimesh.InstanceCount} grass tufts)");

        var (propsScene, propCount) = BuildPropsScene(surface, campPos, mainPos, toMono, clearings);
        EnsureParentDir(propsPath);
        var pErr = ResourceSaver.Save(propsScene, propsPath, ResourceSaver.SaverFlags.Compress);
        if (pErr != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to save props scene: {pErr}");
            return false;
        }
        GD.Print($"[bake-menu] Saved {propsPath} ({propCount} understory props)");

        var treePlacements = MenuTerrain.DefaultTreePlacements;
        var treePositions = new Vector3[treePlacements.Length];
        var treeScales = new float[treePlacements.Length];
        var treeVariants = new int[treePlacements.Length];
        for (int i = 0; i < treePlacements.Length; i++)
        {
            // Tree offsets are in the camp frame: Offset.X runs along right and Offset.Y along
            // toMono. The Y is then replaced by the surface height minus 0.22, which sinks each
            // trunk slightly into the ground.
            var off = campPos + right * treePlacements[i].Offset.X + toMono * treePlacements[i].Offset.Y;
            off.Y = surface.Height((float)off.X, (float)off.Z) - 0.22f;
            treePositions[i] = off;
            treeScales[i] = treePlacements[i].Scale;
            treeVariants[i] = treePlacements[i].Variant;
        }

        // Scene assembly --------------------------------------------------
        var menu = new MenuTerrain
        {
            Name = "MenuScenery",
            SampleId = spec.Id,
            WorldSeedValue = spec.Seed,
            MonolithCoords = monolithCoords,
            CampPosition = campPos,
            CampYaw = campYaw,
            MainCameraPosition = mainPos,
            MainCameraTarget = mainTarget,
            TreePositions = treePositions,
            TreeScales = treeScales,
            TreeVariants = treeVariants
        };

        // XZ distance from the camera to the monolith. The fog ends 100 units beyond it: a
        // distance of 260 gives FogDepthEnd 360.
        float monoDistance = (float)new Vector2(mainPos.X, mainPos.Z).DistanceTo(monolithCoords);
        var skyShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Sky/SkyDayNight.gdshader");
        var skyMat = new ShaderMaterial { Shader = skyShader };
        var sky = new Sky { SkyMaterial = skyMat };
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            AmbientLightEnergy = 1.0f,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Sky,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapWhite = 6.0f,
            SsaoEnabled = true,
            SsaoRadius = 2.0f,
            SsaoIntensity = 1.5f,
            FogEnabled = true,
            FogMode = Godot.Environment.FogModeEnum.Depth,
            FogDepthBegin = 14.7f,
            FogDepthEnd = monoDistance + 100f,
            FogDepthCurve = 0.85f,
            FogLightColor = new Color(0.65f, 0.74f, 0.86f),
            FogLightEnergy = 1.0f,
            FogDensity = 1.0f,
            FogAerialPerspective = 0.0f,
            FogSkyAffect = 0.65f
        };
        var worldEnvNode = new WorldEnvironment { Name = "WorldEnvironment", Environment = env };
        // Every added node gets Owner = menu because PackedScene.Pack stores only nodes owned by
        // the packed root; without it the node would be missing from the saved scene.
        menu.AddChild(worldEnvNode);
        worldEnvNode.Owner = menu;

        var sun = new DirectionalLight3D
        {
            Name = "Sun",
            LightEnergy = 1.0f,
            ShadowEnabled = true,
            ShadowBias = 0.02f,
            ShadowNormalBias = 0.8f,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits,
            DirectionalShadowMaxDistance = 700
        };
        menu.AddChild(sun);
        sun.Owner = menu;

        // Reloads the mesh just saved, instead of using the in-memory one, so the scene refers to
        // the saved file. CacheMode.Replace makes sure a copy cached from an earlier bake in the
        // same run is refreshed.
        var terrainMeshResource = ResourceLoader.Load<ArrayMesh>(meshPath, cacheMode: ResourceLoader.CacheMode.Replace);
        var terrainShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Terrain/MenuTerrain.gdshader");
        var terrainMat = new ShaderMaterial { Shader = terrainShader };
        var terrainMeshNode = new MeshInstance3D
        {
            Name = "UnifiedBackdropTerrain",
            Mesh = terrainMeshResource,
            MaterialOverride = terrainMat
        };
        menu.AddChild(terrainMeshNode);
        terrainMeshNode.Owner = menu;

        // Loaded back the same way as the terrain mesh. The node takes the bounds computed by the
        // builder, because this multimesh has no CustomAabb of its own.
        var impostorResource = ResourceLoader.Load<MultiMesh>(impostorPath, cacheMode: ResourceLoader.CacheMode.Replace);
        var impostorNode = new MultiMeshInstance3D
        {
            Name = "DistantBillboardTrees",
            Multimesh = impostorResource,
            CustomAabb = impostorAabb,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled
        };
        menu.AddChild(impostorNode);
        impostorNode.Owner = menu;

        // Both monolith pieces share the same position and the same 62° yaw so that they line up.
        AddModelChild(menu, "res://Assets/Models/Monolith.glb", "Monolith", monolithPos, new Vector3(0, Mathf.DegToRad(62f), 0));
        AddModelChild(menu, "res://Assets/Models/MonolithBase.glb", "MonolithBase", monolithPos, new Vector3(0, Mathf.DegToRad(62f), 0));

        // Uses the same camp-frame formula as BuildCampClearings, so the tent stands inside its
        // own clearing.
        var tentPos = campPos + right * MenuTerrain.MenuTentOffset.X + toMono * MenuTerrain.MenuTentOffset.Y;
        AddModelChild(menu, "res://Assets/Models/Campsite.glb", "Campsite", tentPos, new Vector3(0, campYaw, 0));

        var beacon = new OmniLight3D
        {
            Name = "BeaconLight",
            Position = monolithPos + new Vector3(12.5f, 19.5f, 6.7f),
            LightColor = new Color(1.0f, 0.78f, 0.30f),
            LightEnergy = 8.0f,
            OmniRange = 75.0f,
            OmniAttenuation = 1.1f,
            ShadowEnabled = false
        };
        menu.AddChild(beacon);
        beacon.Owner = menu;

        // Sits 153 units straight above the monolith base.
        var crownLight = new OmniLight3D
        {
            Name = "CrownLight",
            Position = monolithPos + new Vector3(0, 153, 0),
            LightColor = new Color(1.0f, 0.85f, 0.45f),
            LightEnergy = 12.0f,
            OmniRange = 90.0f,
            ShadowEnabled = false
        };
        menu.AddChild(crownLight);
        crownLight.Owner = menu;

        var mainCam = new Camera3D
        {
            Name = "MenuCamera",
            Current = true,
            Fov = 52,
            Far = 2500
        };
        menu.AddChild(mainCam);
        mainCam.Owner = menu;
        // Points the camera from mainPos toward mainTarget, the same two values stored on the menu
        // node.
        mainCam.LookAtFromPosition(mainPos, mainTarget, Vector3.Up);

        // The emitter sits 8 units ahead of the camp and 7 up. Box extents are half-sizes, so
        // particles spawn in a 36 × 12 × 36 volume.
        var particles = new CpuParticles3D
        {
            Name = "SeasonalParticles",
            Position = campPos + toMono * 8.0f + new Vector3(0, 7, 0),
            Amount = 120,
            Lifetime = 6.0f,
            Preprocess = 3.0f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(18.0f, 6.0f, 18.0f),
            Direction = new Vector3(0.4f, -1.0f, 0.2f),
            Spread = 25.0f,
            InitialVelocityMin = 0.6f,
            InitialVelocityMax = 1.6f,
            Gravity = new Vector3(0.4f, -0.6f, 0.2f),
            ScaleAmountMin = 0.04f,
            ScaleAmountMax = 0.09f
        };
        var pMesh = new QuadMesh { Size = new Vector2(0.14f, 0.14f) };
        // A radial gradient fades alpha from 1 at the centre through 0.65 down to 0 at the edge.
        // Drawn on a particle-billboarded quad, this makes soft round flakes.
        var pGrad = new Gradient { Offsets = new[] { 0f, 0.55f, 1f }, Colors = new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.65f), new Color(1, 1, 1, 0) } };
        var pTex = new GradientTexture2D { Gradient = pGrad, Width = 32, Height = 32, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0.0f) };
        var pMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = Colors.White,
            AlbedoTexture = pTex,
            VertexColorUseAsAlbedo = true
        };
        pMesh.Material = pMat;
        particles.Mesh = pMesh;
        menu.AddChild(particles);
        particles.Owner = menu;

        // Node paths are stored relative to menu so they still resolve after the scene is loaded.
        // The three model nodes are found by the names AddModelChild gave them.
        menu.WorldEnvironmentPath = menu.GetPathTo(worldEnvNode);
        menu.SunLightPath = menu.GetPathTo(sun);
        menu.TerrainMeshPathNode = menu.GetPathTo(terrainMeshNode);
        menu.MonolithPath = menu.GetPathTo(menu.GetNode("Monolith"));
        menu.MonolithBasePath = menu.GetPathTo(menu.GetNode("MonolithBase"));
        menu.CampsitePath = menu.GetPathTo(menu.GetNode("Campsite"));
        menu.CameraPath = menu.GetPathTo(mainCam);
        menu.BeaconLightPath = menu.GetPathTo(beacon);
        menu.CrownLightPath = menu.GetPathTo(crownLight);
        menu.SeasonalParticlesPath = menu.GetPathTo(particles);
        menu.DistantImpostorsPath = menu.GetPathTo(impostorNode);

        var packed = new PackedScene();
        // The node tree exists only to be packed, so it is queued for freeing whether or not Pack
        // succeeded.
        var packErr = packed.Pack(menu);
        menu.QueueFree();
        if (packErr != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to pack scene: {packErr}");
            return false;
        }

        EnsureParentDir(scenePath);
        // The final scene is saved without the Compress flag used for the other resources.
        var saveErr = ResourceSaver.Save(packed, scenePath);
        if (saveErr != Error.Ok)
        {
            GD.PrintErr($"[bake-menu] Failed to save scene: {saveErr}");
            return false;
        }
        GD.Print($"[bake-menu] Saved {scenePath}");
        return true;
    }
    // ---- Scene assembly helpers --------------------------------------------


    private static void AddModelChild(Node3D parent, string resPath, string name, Vector3 pos, Vector3 rot)
    {
        // CacheMode.Reuse lets repeated bakes share one loaded copy of each model. A missing model
        // is logged and skipped, and the bake carries on without that node.
        var res = ResourceLoader.Load<PackedScene>(resPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (res is null)
        {
            GD.PrintErr($"[bake-menu] Missing model: {resPath}");
            return;
        }
        var inst = res.Instantiate<Node3D>();
        inst.Name = name;
        inst.Position = pos;
        inst.Rotation = rot;
        parent.AddChild(inst);
        inst.Owner = parent;
    }

    private static void EnsureParentDir(string resPath)
    {
        var os = ProjectSettings.GlobalizePath(resPath);
        var dir = Path.GetDirectoryName(os);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Levels the ground by averaging the raw field heights of integer grid points within
    /// flatRadius of the camp, giving targetH. It then writes overlay deltas that pull each nearby
    /// point toward targetH, with full weight inside flatRadius fading to none at flatRadius +
    /// flatFeather. The overlay is edited in 64×64 patches, and each touched patch is written back
    /// with its revision raised by one.
    /// </summary>
    private static float FlattenCampsite(TerrainSurface surface, Vector3 camp, float flatRadius, float flatFeather)
    {
        var field = surface.Field;
        var overlay = surface.Overlay;
        float outer = flatRadius + flatFeather;
        // Integer bounding square of the affected disc. For example, with camp.X 122.07 and outer
        // 10, the range is floor(112.07) = 112 to ceil(132.07) = 133.
        int minX = (int)Math.Floor(camp.X - outer);
        int maxX = (int)Math.Ceiling(camp.X + outer);
        int minZ = (int)Math.Floor(camp.Z - outer);
        int maxZ = (int)Math.Ceiling(camp.Z + outer);

        float sum = 0f;
        int n = 0;
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
        {
            if (new Vector2(x - camp.X, z - camp.Z).Length() > flatRadius) continue;
            // Reads field heights, not surface heights, so the average ignores any existing
            // overlay edits.
            sum += field.Height(x, z);
            n++;
        }
        // If no grid point lies inside flatRadius, the target falls back to camp.Y. This can
        // happen with a radius below 1 and an off-grid camp.
        float targetH = (float)(n > 0 ? sum / n : camp.Y);

        var patches = new Dictionary<(int, int), float[]>();
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
        {
            float dist = (float)new Vector2(x - camp.X, z - camp.Z).Length();
            // SmoothStep returns 0 at or below flatRadius and 1 at or beyond outer, so t is 1 on
            // the terrace, eases down across the feather, and points with t = 0 are skipped.
            float t = 1f - Mathf.SmoothStep(flatRadius, outer, dist);
            if (t <= 0f) continue;
            // Floor division keeps negative coordinates in the correct patch: x = -1 maps to patch
            // -1, where integer division would give 0.
            int cx = (int)Math.Floor(x / 64.0);
            int cz = (int)Math.Floor(z / 64.0);
            // Each patch is copied whole from the overlay on first touch, so cells this loop never
            // edits keep their existing values when the patch is restored.
            if (!patches.TryGetValue((cx, cz), out float[] patch))
            {
                patch = new float[64 * 64];
                for (int py = 0; py < 64; py++)
                for (int px = 0; px < 64; px++)
                    patch[py * 64 + px] = overlay.SampleAt(cx * 64 + px, cz * 64 + py);
                patches[(cx, cz)] = patch;
            }
            // Row-major local index inside the patch. For example, x = -1 in patch -1 becomes
            // local column 63.
            int pidx = (z - cz * 64) * 64 + (x - cx * 64);
            // Pull toward camp.Y (targetH - field.Height = -(field.Height - targetH))
            // so the existing surroundings blend up/down to meet the terrace.
            patch[pidx] = Mathf.Lerp(patch[pidx], targetH - field.Height(x, z), t);
        }

        foreach (var kv in patches)
        {
            // Writes each edited patch back under the next revision number.
            overlay.Restore(kv.Key.Item1, kv.Key.Item2, overlay.RevisionOf(kv.Key.Item1, kv.Key.Item2) + 1, kv.Value, ReadOnlySpan<float>.Empty);
        }

        return targetH;
    }

    /// <summary>
    /// Searches a 27 × 27 grid of camp candidates from -520 to 520 in steps of 40, trying 8
    /// headings from each. For each heading it places a monolith candidate at a fixed distance,
    /// rejects unsuitable terrain, and scores what is left. The highest score wins. If nothing
    /// passes the filters, the default pair set on the first lines is returned.
    /// </summary>
    private static (Vector2 Monolith, Vector2 Camp) FindScenicPair(TerrainField field, int sampleId)
    {
        float best = float.MinValue;
        Vector2 monolith = new Vector2(-50, 350);
        Vector2 camp = new Vector2(122, 595);
        // The start angle and monolith distance depend on the sample. Ids 2–4 have their own
        // values, and any other id uses -1.45 rad and 275. The 8 headings are then spaced 45°
        // apart from that start angle.
        float minMonoRadius = sampleId == 2 ? -1.85f : sampleId == 3 ? -1.15f : sampleId == 4 ? -2.25f : -1.45f;
        float monoRadius = sampleId == 2 ? 265 : sampleId == 3 ? 240 : sampleId == 4 ? 290 : 275;
        const float stride = 40;
        const int headings = 8;
        for (float x = -520; x <= 520; x += stride)
        for (float z = -520; z <= 520; z += stride)
        {
            float hill = field.Height(x, z);
            // The camp candidate's height must be between 24 and 220.
            if (hill < 24 || hill > 220) continue;
            for (int i = 0; i < headings; i++)
            {
                float angle = minMonoRadius + i * MathF.Tau / headings;
                var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // mid is halfway to the monolith and far lies 1.65 times as far out. With distance
                // 265, mid is at 132.5 and far at 437.25.
                var m = new Vector2(x, z) + dir * monoRadius;
                var mid = new Vector2(x, z) + dir * (monoRadius * 0.5f);
                var far = new Vector2(x, z) + dir * (monoRadius * 1.65f);
                float mh = field.Height((float)m.X, (float)m.Y);
                float midH = field.Height((float)mid.X, (float)mid.Y);
                float farH = field.Height((float)far.X, (float)far.Y);
                // Rejects a monolith lower than 18, a midpoint lower than 8, or a monolith more
                // than 24 below the camp.
                if (mh < 18 || midH < 8 || mh < hill - 24) continue;
                // Sums the absolute height differences at four points 18 units around the monolith
                // spot. A total above 18 counts as too uneven and is rejected.
                float localWobble =
                    MathF.Abs(field.Height((float)(m.X + 18), (float)m.Y) - mh) +
                    MathF.Abs(field.Height((float)(m.X - 18), (float)m.Y) - mh) +
                    MathF.Abs(field.Height((float)m.X, (float)(m.Y + 18)) - mh) +
                    MathF.Abs(field.Height((float)m.X, (float)(m.Y - 18)) - mh);
                if (localWobble > 18) continue;
                // orbit rewards a dip at the midpoint below the lower of the two ends, dip rewards
                // terrain rising behind the monolith, and verticalCenter penalises the camp
                // sitting anything other than 12 above the monolith. For example, hill 60, mh 50,
                // midH 30, farH 70 and wobble 8 give 36 + 32 - 1.6 - 4 = 62.4.
                float orbit = MathF.Min(hill, mh) - midH;
                float dip = farH - mh;
                float verticalCenter = MathF.Abs(hill - mh - 12f);
                float score = orbit * 1.8f + dip * 1.6f - verticalCenter * 0.8f - localWobble * 0.5f;
                // The comparison is strict, so on a tie the earlier candidate wins: lower x first,
                // then lower z, then the lower heading index.
                if (score > best)
                {
                    best = score;
                    monolith = m;
                    camp = new Vector2(x, z);
                }
            }
        }
        return (monolith, camp);
    }

    /// <summary>
    /// Builds a 13 × 15 block of chunks (195 in total) centred 320 units from the camp toward the
    /// monolith, meshes the chunks in parallel, and merges them into one triangle surface with
    /// positions and normals.
    /// </summary>
    private static ArrayMesh BuildUnifiedTerrainMesh(
        TerrainSurface surface, Vector3 campPos, Vector3 monolithPos, float chunkSize, int chunkResolution)
    {
        var dir = (monolithPos - campPos).Normalized();
        var center = campPos + dir * 320;
        // Rounds to the nearest chunk index, so the block is centred on the chunk closest to that
        // point.
        int centerCx = (int)MathF.Round((float)(center.X / chunkSize));
        int centerCz = (int)MathF.Round((float)(center.Z / chunkSize));

        int minCx = centerCx - 6, maxCx = centerCx + 6;
        int minCz = centerCz - 7, maxCz = centerCz + 7;
        int rangeX = maxCx - minCx + 1;
        int rangeZ = maxCz - minCz + 1;
        int totalChunks = rangeX * rangeZ;

        // Parallel chunk build: each chunk writes only its own chunkResults slot, so
        // the assembled mesh keeps a deterministic chunk order.
        var chunkResults = new (ChunkMeshData mesh, float offsetX, float offsetZ)[totalChunks];
        Parallel.For(0, totalChunks, index =>
        {
            // Row-major decoding of the flat index. With rangeX 13, index 14 is column minCx + 1,
            // row minCz + 1.
            int cx = minCx + (index % rangeX);
            int cz = minCz + (index / rangeX);
            float offsetX = cx * chunkSize;
            float offsetZ = cz * chunkSize;
            var mesh = ChunkMesher.Build(surface, offsetX, offsetZ, chunkSize, chunkResolution, false);
            // Chunk vertices are local to the chunk. The chunk offset is stored so the merge loop
            // can add it back.
            chunkResults[index] = (mesh, offsetX, offsetZ);
        });

        // Buffer sizes follow the chunk grid. With resolution 32, each chunk contributes 33² =
        // 1089 vertices and 32² × 6 = 6144 indices.
        int perChunkVerts = (chunkResolution + 1) * (chunkResolution + 1);
        int perChunkIdx = chunkResolution * chunkResolution * 6;
        int totalVerts = totalChunks * perChunkVerts;
        int totalIdx = totalChunks * perChunkIdx;

        var combinedVerts = new Vector3[totalVerts];
        var combinedNormals = new Vector3[totalVerts];
        var combinedIdx = new int[totalIdx];
        int vertBase = 0;
        int idxBase = 0;

        for (int i = 0; i < totalChunks; i++)
        {
            var (mesh, offsetX, offsetZ) = chunkResults[i];
            int vlen = mesh.Vertices.Length;
            int ilen = mesh.Indices.Length;

            for (int j = 0; j < vlen; j++)
            {
                var v = mesh.Vertices[j];
                combinedVerts[vertBase + j] = new Vector3(v.X + offsetX, v.Y, v.Z + offsetZ);
                combinedNormals[vertBase + j] = mesh.Normals[j];
            }
            for (int j = 0; j < ilen; j++)
            {
                // Shifts each chunk's indices by the number of vertices already merged, so they
                // point into the combined vertex array.
                combinedIdx[idxBase + j] = mesh.Indices[j] + vertBase;
            }
            vertBase += vlen;
            idxBase += ilen;
        }

        var arrays = new Godot.Collections.Array();
        // The array must be resized to the full ArrayType.Max length. Slots that are never set
        // stay null, which leaves those attributes out.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = combinedVerts;
        arrays[(int)Mesh.ArrayType.Normal] = combinedNormals;
        arrays[(int)Mesh.ArrayType.Index] = combinedIdx;

        var finalMesh = new ArrayMesh();
        finalMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return finalMesh;
    }

    /// <summary>
    /// Scatters billboard trees in the camp frame, with fz running along toMono from 55 to 620 and
    /// fx running across it, in steps of 11.5. The random generator is seeded from the sample seed,
    /// so a re-bake reproduces the same layout. Each kept tree adds 20 floats to the buffer and
    /// widens the bounds.
    /// </summary>
    private static (MultiMesh, Aabb) BuildDistantImpostorMultimesh(
        TerrainSurface surface, Vector3 campPos, Vector3 monolithPos,
        Vector3 right, Vector3 toMono, int seed)
    {
        var buf = new List<float>(32_000);
        int n = 0;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        float monoDist = (float)(monolithPos - campPos).Length();

        // Tree type indices, picked uniformly for each instance and mapped to an atlas row further
        // down.
        int[] trees = { 20, 21, 22, 23, 24, 25, 0, 1, 2, 3, 5, 6, 7, 10 };
        var rng = new Random(seed ^ 0x5A17C3);

        for (float fz = 55; fz <= 620; fz += 11.5f)
        {
            // The band widens with distance: the half-width is 79.1 at fz 55 and 429.4 at fz 620.
            float halfZ = 45 + fz * 0.62f;
            for (float fx = -halfZ; fx <= halfZ; fx += 11.5f)
            {
                // Drops about 24% of cells. Every random draw happens in a fixed order, so
                // inserting or reordering a draw changes the whole layout.
                if (rng.NextDouble() < 0.24) continue;
                float jx = fx + ((float)rng.NextDouble() - 0.5f) * 8.5f;
                float jz = fz + ((float)rng.NextDouble() - 0.5f) * 8.5f;
                // Keeps a strip 24 units wide straight ahead free, starting 25 units short of the
                // monolith distance, and also keeps a 32-unit XZ circle around the monolith free.
                if (jz >= monoDist - 25 && Math.Abs(jx) < 12)
                    continue;
                var wp = campPos + right * jx + toMono * jz;
                if (new Vector2(wp.X - monolithPos.X, wp.Z - monolithPos.Z).Length() < 32) continue;

                float y = surface.Height((float)wp.X, (float)wp.Z);
                // Skips spots below height 6 or above 275, and spots where the slope is too steep
                // (normal Y below 0.72).
                if (y < 6 || y > 275) continue;
                var n2 = surface.Normal((float)wp.X, (float)wp.Z);
                if (n2.Y < 0.72f) continue;
                wp.Y = y - 0.25f;

                int typeIdx = trees[rng.Next(trees.Length)];
                float yaw = (float)rng.NextDouble() * MathF.Tau;
                float scaleMul = 1.05f + (float)rng.NextDouble() * 0.55f;
                float ng = (float)Mathf.Clamp(n2.Y, 0.78f, 1.0f);
                float ring = 0.9f + (float)rng.NextDouble() * 0.2f;

                // Each instance takes 20 floats. The first 12 are a 3 × 4 transform stored row by
                // row, with an identity basis and the position in the fourth column.
                buf.Add(1f); buf.Add(0f); buf.Add(0f); buf.Add((float)wp.X);
                buf.Add(0f); buf.Add(1f); buf.Add(0f); buf.Add((float)wp.Y);
                buf.Add(0f); buf.Add(0f); buf.Add(1f); buf.Add((float)wp.Z);

                // The colour is a grey tint between 0.9 and 1.1 with alpha 1.
                buf.Add(ring); buf.Add(ring); buf.Add(ring); buf.Add(1f);

                // Custom data carries the atlas row, yaw, scale and clamped normal Y. Yaw and
                // scale travel here rather than in the transform, whose basis stays identity.
                int atlasRow = TreeImpostorAtlas.RowOf(typeIdx, false);
                buf.Add(atlasRow);
                buf.Add(yaw);
                buf.Add(scaleMul);
                buf.Add(ng);

                // The bounds are padded 20 sideways, 2 below and 32 above each tree base to cover
                // the card's size.
                minX = MathF.Min(minX, (float)(wp.X - 20)); minY = MathF.Min(minY, (float)(wp.Y - 2)); minZ = MathF.Min(minZ, (float)(wp.Z - 20));
                maxX = MathF.Max(maxX, (float)(wp.X + 20)); maxY = MathF.Max(maxY, (float)(wp.Y + 32)); maxZ = MathF.Max(maxZ, (float)(wp.Z + 20));
                n++;
            }
        }

        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = BuildImpostorCard(),
            InstanceCount = n
        };
        // InstanceCount is set before the buffer, and the buffer holds exactly 20 floats per
        // instance. When no trees were placed, the buffer is left unset and fixed 1000 × 400 ×
        // 1000 bounds are used instead.
        if (n > 0) multimesh.Buffer = buf.ToArray();
        var aabb = n > 0
            ? new Aabb(new Vector3(minX, minY, minZ), new Vector3(maxX - minX, maxY - minY, maxZ - minZ))
            : new Aabb(new Vector3(-500f, -50f, -500f), new Vector3(1000f, 400f, 1000f));
        return (multimesh, aabb);
    }

    /// <summary>
    /// A unit card 1 wide and 1 tall, bottom-centred on the origin. The V coordinate is flipped so
    /// that V = 0 is at the top edge.
    /// </summary>
    private static ArrayMesh BuildImpostorCard()
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[]
        {
            new Vector3(-0.5f, 0, 0), new Vector3(0.5f, 0, 0),
            new Vector3(0.5f, 1, 0), new Vector3(-0.5f, 1, 0)
        };
        // +Z normal for the card face.
        arrays[(int)Mesh.ArrayType.Normal] = new Vector3[]
        {
            Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back
        };
        arrays[(int)Mesh.ArrayType.TexUV] = new Vector2[]
        {
            new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 0)
        };
        // Both triangles wind clockwise seen from +Z, which Godot treats as the front face,
        // matching the Vector3.Back normals.
        arrays[(int)Mesh.ArrayType.Index] = new int[] { 0, 2, 1, 0, 3, 2 };

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// The radius is stored squared so containment tests compare squared distances without a square
    /// root.
    /// </summary>
    private readonly record struct Clearing(float X, float Z, float RadiusSq);

    /// Bushes and tall props that would block the view when they stand close to
    /// the main camera. Small ground foliage is not in this list.
    public static bool IsTallForegroundProp(int meshIndex) =>
        PropMaterial.IsBush(meshIndex) ||
        (meshIndex is 17 or 18 || (meshIndex >= 21 && meshIndex <= 24));

    /// True when a tall foreground prop stands within CameraBushClearRadius (XZ)
    /// of the main camera.
    public static bool IsObstructingMenuCamera(float x, float z, Vector3 mainPos, int meshIndex)
    {
        // Props that are not tall never count as obstructing, whatever their distance.
        if (!IsTallForegroundProp(meshIndex))
            return false;
        float dx = x - (float)mainPos.X;
        float dz = z - (float)mainPos.Z;
        // For example, dx 6 and dz 7 give 85 < 90.25, so that prop is dropped.
        return dx * dx + dz * dz < CameraBushClearRadius * CameraBushClearRadius;
    }

    /// <summary>
    /// The clearing centres use the same camp-frame offsets as Bake uses for the tent, so each
    /// clearing sits on its object. The radii are 2.6, 1.6, 1.0 and 2.0 and are stored squared.
    /// </summary>
    private static Clearing[] BuildCampClearings(Vector3 campPos, Vector3 mainPos, Vector3 right, Vector3 toMono)
    {
        var tent = campPos + right * MenuTerrain.MenuTentOffset.X + toMono * MenuTerrain.MenuTentOffset.Y;
        var fire = campPos + right * MenuTerrain.MenuCampfireOffset.X + toMono * MenuTerrain.MenuCampfireOffset.Y;
        var survivor = campPos + right * MenuTerrain.MenuSurvivorOffset.X + toMono * MenuTerrain.MenuSurvivorOffset.Y;
        const float tentR = 2.6f;
        const float firepitR = 1.6f;
        const float survivorR = 1.0f;
        const float cameraR = 2.0f;
        return new[]
        {
            new Clearing((float)tent.X, (float)tent.Z, tentR * tentR),
            new Clearing((float)fire.X, (float)fire.Z, firepitR * firepitR),
            new Clearing((float)survivor.X, (float)survivor.Z, survivorR * survivorR),
            // Keep the ground right at the main camera free of grass and props.
            new Clearing((float)mainPos.X, (float)mainPos.Z, cameraR * cameraR)
        };
    }

    /// <summary>
    /// Returns on the first clearing hit. The test is strict, so a point exactly on the boundary
    /// counts as outside.
    /// </summary>
    private static bool IsInClearing(float x, float z, Clearing[] clearings)
    {
        foreach (var c in clearings)
        {
            float dx = x - c.X;
            float dz = z - c.Z;
            if (dx * dx + dz * dz < c.RadiusSq) return true;
        }
        return false;
    }

    /// <summary>
    /// Covers a 128-unit square centred 18 units ahead of the camp with 16-unit tiles. It keeps
    /// tiles whose centres lie within 78 units (XZ) of the camera and no more than 16 units behind
    /// it along toMono. Each kept tile is scattered by GrassScatter, tufts inside clearings are
    /// dropped, and the rest are copied into one buffer.
    /// </summary>
    private static MultiMesh BuildGrassMultimesh(
        TerrainSurface surface, Vector3 campPos, Vector3 mainPos, Vector3 toMono, Clearing[] clearings)
    {
        var ring = new GrassScatter.Ring(0.55f, 1.5f, 0.34f);
        var center = campPos + toMono * 18f;
        // For example, center.X 140 gives floor(76 / 16) = 4 to floor(204 / 16) = 12, which is 9
        // tile columns.
        int minTx = Mathf.FloorToInt((float)(center.X - 64) / 16f);
        int maxTx = Mathf.FloorToInt((float)(center.X + 64) / 16f);
        int minTz = Mathf.FloorToInt((float)(center.Z - 64) / 16f);
        int maxTz = Mathf.FloorToInt((float)(center.Z + 64) / 16f);

        var buf = new List<float>(32768 * 20);
        int n = 0;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

        for (int tz = minTz; tz <= maxTz; tz++)
        for (int tx = minTx; tx <= maxTx; tx++)
        {
            var tile = new Rect2(tx * 16f, tz * 16f, 16f, 16f);
            // Using mainPos.Y for the tile centre zeroes the Y difference, so the two tests below
            // are purely horizontal.
            var tc = new Vector3(tile.Position.X + 8, mainPos.Y, tile.Position.Y + 8) - mainPos;
            if ((float)new Vector2(tc.X, tc.Z).Length() > 78f) continue;
            // Dot product with toMono's XZ part. Tiles more than 16 units behind the camera's
            // viewing direction are skipped.
            if (tc.X * toMono.X + tc.Z * toMono.Z < -16.0) continue;

            // The scatter data is released in the finally block, so it is handed back even if the
            // copy loop throws.
            var data = GrassScatter.Build(surface, tile, ring, 1.0f, null, 1.0f, null);
            try
            {
                var values = data.Values;
                for (int i = 0; i < data.Count; i++)
                {
                    int b = i * 20;
                    // Offsets 3, 7 and 11 are the position column of the row-major transform.
                    float px = values[b + 3];
                    float py = values[b + 7];
                    float pz = values[b + 11];
                    if (IsInClearing(px, pz, clearings)) continue;
                    for (int k = 0; k < 20; k++)
                        buf.Add(values[b + k]);
                    minX = MathF.Min(minX, px - 0.5f); minY = MathF.Min(minY, py - 0.5f); minZ = MathF.Min(minZ, pz - 0.5f);
                    maxX = MathF.Max(maxX, px + 0.5f); maxY = MathF.Max(maxY, py + 1.0f); maxZ = MathF.Max(maxZ, pz + 0.5f);
                    n++;
                }
            }
            finally
            {
                data.Release();
            }
        }

        // When every tuft was filtered out, the bounds fall back to a 20 × 10 × 20 box around the
        // camp.
        var aabb = n > 0
            ? new Aabb(new Vector3(minX, minY, minZ), new Vector3(maxX - minX, maxY - minY, maxZ - minZ))
            : new Aabb(campPos - new Vector3(10f, 5f, 10f), new Vector3(20f, 10f, 20f));
        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            CustomAabb = aabb,
            InstanceCount = n
        };
        if (n > 0) multimesh.Buffer = buf.ToArray();
        return multimesh;
    }

    /// <summary>
    /// Covers a 168-unit square centred 32 units ahead of the camp with 24-unit tiles, keeping
    /// tiles within 133 units of the camera and no more than 20 behind it. Instances from every
    /// tile are merged into one buffer per mesh index. Each buffer becomes a MultiMeshInstance3D
    /// under a MenuProps root, which is packed and returned together with the total instance count.
    /// </summary>
    private static (PackedScene Scene, int Count) BuildPropsScene(
        TerrainSurface surface, Vector3 campPos, Vector3 mainPos, Vector3 toMono, Clearing[] clearings)
    {
        var center = campPos + toMono * 32f;
        int tileP = 24;
        int minTx = Mathf.FloorToInt((float)(center.X - 84) / tileP);
        int maxTx = Mathf.FloorToInt((float)(center.X + 84) / tileP);
        int minTz = Mathf.FloorToInt((float)(center.Z - 84) / tileP);
        int maxTz = Mathf.FloorToInt((float)(center.Z + 84) / tileP);

        var bufs = new Dictionary<int, List<float>>();
        // The per-mesh bounds are value tuples, so the group loop works on a copy in s and writes
        // it back afterwards.
        var boundsState = new Dictionary<int, (float X0, float Y0, float Z0, float X1, float Y1, float Z1)>();
        int total = 0;

        for (int tz = minTz; tz <= maxTz; tz++)
        for (int tx = minTx; tx <= maxTx; tx++)
        {
            var tile = new Rect2(tx * tileP, tz * tileP, tileP, tileP);
            var tc = new Vector3(tile.Position.X + tileP / 2f, mainPos.Y, tile.Position.Y + tileP / 2f) - mainPos;
            if ((float)new Vector2(tc.X, tc.Z).Length() > 133f) continue;
            if (tc.X * toMono.X + tc.Z * toMono.Z < -20.0) continue;

            var data = PropScatter.Build(surface, tile, 1f, null);
            foreach (var group in data.Groups)
            {
                if (group.Count <= 0) continue;
                if (!bufs.TryGetValue(group.MeshIndex, out var list))
                {
                    list = new List<float>(group.Count * 20);
                    bufs[group.MeshIndex] = list;
                    boundsState[group.MeshIndex] = (
                        float.MaxValue, float.MaxValue, float.MaxValue,
                        float.MinValue, float.MinValue, float.MinValue);
                }
                var s = boundsState[group.MeshIndex];
                // The upper bound is padded by the prop's height times 1.5 instead of a fixed
                // margin.
                float heightScale = PropMaterial.HeightOf(group.MeshIndex) * 1.5f;
                for (int i = 0; i < group.Count; i++)
                {
                    int b = i * 20;
                    float px = group.Buffer[b + 3], py = group.Buffer[b + 7], pz = group.Buffer[b + 11];
                    if (IsInClearing(px, pz, clearings)) continue;
                    // Tall props near the camera are dropped here, on top of the clearings.
                    if (IsObstructingMenuCamera(px, pz, mainPos, group.MeshIndex)) continue;
                    for (int k = 0; k < 20; k++) list.Add(group.Buffer[b + k]);
                    s.X0 = MathF.Min(s.X0, px - 2f); s.Y0 = MathF.Min(s.Y0, py - 0.5f); s.Z0 = MathF.Min(s.Z0, pz - 2f);
                    s.X1 = MathF.Max(s.X1, px + 2f); s.Y1 = MathF.Max(s.Y1, py + heightScale); s.Z1 = MathF.Max(s.Z1, pz + 2f);
                    total++;
                }
                boundsState[group.MeshIndex] = s;
            }
        }

        var root = new Node3D { Name = "MenuProps" };
        foreach (var kv in bufs)
        {
            int meshIndex = kv.Key;
            var list = kv.Value;
            int pcount = list.Count / 20;
            // A mesh index whose instances were all filtered out has an empty buffer and gets no
            // node, which also skips its untouched MaxValue bounds.
            if (pcount <= 0) continue;
            var s = boundsState[meshIndex];
            var aabb = new Aabb(new Vector3(s.X0, s.Y0, s.Z0), new Vector3(s.X1 - s.X0, s.Y1 - s.Y0, s.Z1 - s.Z0));
            // Object initializers assign in source order, so InstanceCount is set before Buffer.
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                CustomAabb = aabb,
                InstanceCount = pcount,
                Buffer = list.ToArray()
            };
            var node = new MultiMeshInstance3D
            {
                Name = $"Prop_{meshIndex}",
                Multimesh = mm,
                CustomAabb = aabb
            };
            root.AddChild(node);
            // Owner must be root for the node to be kept when the root is packed.
            node.Owner = root;
        }

        var packed = new PackedScene();
        packed.Pack(root);
        root.QueueFree();
        return (packed, total);
    }
}
