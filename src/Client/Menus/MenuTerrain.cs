/*
 * Builds and animates the main menu's 3D backdrop from a pre-authored sample scene. The scene's
 * exported camp, camera, tree and node-path values drive runtime spawning of the campfire,
 * survivor, trees, impostors, grass and props, along with seasonal light, fog, particles and
 * global shader parameters. _Ready resolves node references, applies the season and binds the
 * terrain material, then runs BuildSteps. It runs them all at once when off-tree, or spread over
 * frames under a time budget, and sets IsBuilt only at the end. Each frame, _Process pushes the
 * season globals, eases the camera toward a mouse-driven parallax offset, and switches the
 * survivor between idle and fidget clips while aiming its head at the active camera. Camp
 * furnishings share one frame from ResolveCampOffsetWorld, built on the camp-to-Monolith axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Menus;

public partial class MenuTerrain : Node3D
{
    /// <summary>
    /// Selects which numbered scenery the grass and props fallbacks load when nothing was injected;
    /// the path getters clamp it into 1..SampleCount.
    /// </summary>
    [Export] public int SampleId { get; set; } = 1;
    [Export] public int WorldSeedValue { get; set; } = DefaultWorldSeed;
    /// <summary>
    /// An XZ point: its Y component is compared against world Z. It sets the camp frame's forward
    /// direction and the far end of the fog.
    /// </summary>
    [Export] public Vector2 MonolithCoords { get; set; } = DefaultMonolithCoords;

    /// <summary>
    /// Bounds every clamp in the Get*Path helpers and the random ranges in PickSampleId.
    /// </summary>
    public const int SampleCount = 5;
    public const string ScenePath = "res://Scenes/Menu/MenuScenery_1.tscn";
    public const string TerrainMeshPath = "res://Assets/Models/Menu/MenuTerrainMesh_1.res";
    public const string ImpostorMeshPath = "res://Assets/Models/Menu/MenuImpostors_1.res";
    /// <summary>
    /// Loaded only by BindTerrainMaterial when the terrain mesh has no ShaderMaterial override.
    /// </summary>
    public const string TerrainShaderPath = "res://Assets/Shaders/Terrain/MenuTerrain.gdshader";
    /// <summary>
    /// Loaded by SpawnCampfireModel and listed by FirstUsePaths so it can be warmed before the
    /// build needs it.
    /// </summary>
    public const string CampfireModelPath = "res://Assets/Items/campfire/campfire.glb";
    public const int DefaultWorldSeed = 1337;
    public static readonly Vector2 DefaultMonolithCoords = new(-50, 350);
    public const float DefaultChunkSize = 64f;
    public const int DefaultChunkResolution = 32;
    public const float DefaultCampFlatRadius = 7.5f;
    public const float DefaultCampFlatFeather = 7.5f;
    /// <summary>
    /// Camp furnishings in the camp-centre coordinate frame: X = right of the
    /// camp->Monolith axis (rightward positive), Y = distance toward the
    /// Monolith. The same frame the campfire and survivor spawns use
    /// (ResolveCampOffsetWorld).
    /// </summary>
    public static readonly Vector2 MenuTentOffset = new(-1.75f, 1f);
    /// <summary>
    /// Camp frame as above: 1.45 m to the left of the camp-to-Monolith axis and 0.1 m back from the
    /// camp centre, away from the Monolith.
    /// </summary>
    public static readonly Vector2 MenuSurvivorOffset = new(-1.45f, -0.1f);
    /// <summary>
    /// Where both the campfire model and its flame node are anchored: 0.25 m left of the axis and
    /// 1.15 m back from the camp centre.
    /// </summary>
    public static readonly Vector2 MenuCampfireOffset = new(-0.25f, -1.15f);

    /// <summary>
    /// Hand-placed trees around the camp: offset, scale and tree variant.
    /// </summary>
    public static readonly (Vector2 Offset, float Scale, int Variant)[] DefaultTreePlacements =
    {
        (new Vector2(-6.2f, -1.8f), 1.3f, 20),
        (new Vector2(-8.8f, 2.5f), 1.18f, 1),
        (new Vector2(-11.5f, -0.5f), 1.35f, 24),
        (new Vector2(-12.5f, 6f), 1.4f, 23),
        (new Vector2(-15f, -4f), 1.25f, 5),
        (new Vector2(-16.5f, 3.5f), 1.32f, 22),
        (new Vector2(-9.5f, 9.5f), 1.22f, 2),
        (new Vector2(-14.5f, 11f), 1.38f, 21),
        (new Vector2(-19.5f, 8.5f), 1.45f, 25),
        (new Vector2(-3f, -8.5f), 1.25f, 21),
        (new Vector2(2.5f, -9f), 1.35f, 7),
        (new Vector2(6.5f, -7.5f), 1.2f, 0),
        (new Vector2(-7.5f, -7f), 1.3f, 23),
        (new Vector2(10.5f, -6f), 1.28f, 20),
        (new Vector2(7.6f, -1.2f), 1.25f, 24),
        (new Vector2(9.8f, 3.2f), 1.3f, 6),
        (new Vector2(13.5f, 1f), 1.2f, 10),
        (new Vector2(11.5f, 7.5f), 1.34f, 20),
        (new Vector2(15.5f, 5.5f), 1.28f, 3),
        (new Vector2(18f, -2f), 1.4f, 25),
        (new Vector2(16.5f, 11.5f), 1.36f, 22),
        (new Vector2(21.5f, 8f), 1.3f, 5),
        (new Vector2(-12f, 17f), 1.35f, 20),
        (new Vector2(-18f, 18f), 1.45f, 25),
        (new Vector2(-24f, 15f), 1.32f, 1),
        (new Vector2(-15.5f, 25f), 1.4f, 7),
        (new Vector2(-22f, 27f), 1.5f, 21),
        (new Vector2(-29f, 23f), 1.38f, 23),
        (new Vector2(-13.5f, 34f), 1.3f, 0),
        (new Vector2(-20f, 36f), 1.44f, 22),
        (new Vector2(-28f, 38f), 1.48f, 24),
        (new Vector2(-35f, 32f), 1.36f, 6),
        (new Vector2(11f, 17.5f), 1.28f, 2),
        (new Vector2(18f, 16f), 1.35f, 3),
        (new Vector2(24.5f, 19f), 1.42f, 20),
        (new Vector2(13.5f, 24.5f), 1.38f, 24),
        (new Vector2(20.5f, 26f), 1.46f, 21),
        (new Vector2(28f, 24f), 1.34f, 5),
        (new Vector2(16f, 33f), 1.4f, 22),
        (new Vector2(23.5f, 35f), 1.5f, 23),
        (new Vector2(31f, 32f), 1.36f, 1),
        (new Vector2(38f, 37f), 1.44f, 25),
        (new Vector2(-16f, 48f), 1.45f, 20),
        (new Vector2(-24f, 52f), 1.52f, 25),
        (new Vector2(-33f, 49f), 1.38f, 3),
        (new Vector2(-42f, 55f), 1.48f, 21),
        (new Vector2(-19f, 64f), 1.42f, 7),
        (new Vector2(-29f, 68f), 1.55f, 23),
        (new Vector2(-39f, 66f), 1.46f, 22),
        (new Vector2(-50f, 70f), 1.5f, 24),
        (new Vector2(-22f, 82f), 1.48f, 20),
        (new Vector2(-34f, 86f), 1.56f, 25),
        (new Vector2(-46f, 84f), 1.4f, 1),
        (new Vector2(-58f, 90f), 1.52f, 21),
        (new Vector2(-26f, 100f), 1.5f, 23),
        (new Vector2(-40f, 104f), 1.45f, 6),
        (new Vector2(18f, 46f), 1.42f, 24),
        (new Vector2(27f, 50f), 1.48f, 20),
        (new Vector2(36f, 48f), 1.38f, 7),
        (new Vector2(46f, 54f), 1.52f, 23),
        (new Vector2(22f, 62f), 1.46f, 2),
        (new Vector2(32f, 66f), 1.54f, 22),
        (new Vector2(43f, 64f), 1.44f, 25),
        (new Vector2(54f, 70f), 1.5f, 21),
        (new Vector2(26f, 80f), 1.48f, 23),
        (new Vector2(38f, 84f), 1.55f, 20),
        (new Vector2(50f, 82f), 1.42f, 5),
        (new Vector2(62f, 88f), 1.52f, 24),
        (new Vector2(30f, 98f), 1.5f, 21),
        (new Vector2(44f, 102f), 1.46f, 3),
        (new Vector2(58f, 105f), 1.54f, 25),
        (new Vector2(-30f, 122f), 1.55f, 22),
        (new Vector2(-48f, 128f), 1.6f, 23),
        (new Vector2(-66f, 125f), 1.52f, 20),
        (new Vector2(-36f, 148f), 1.58f, 24),
        (new Vector2(-56f, 154f), 1.62f, 21),
        (new Vector2(-76f, 150f), 1.55f, 25),
        (new Vector2(-42f, 178f), 1.6f, 20),
        (new Vector2(-64f, 185f), 1.65f, 23),
        (new Vector2(34f, 120f), 1.55f, 25),
        (new Vector2(52f, 126f), 1.6f, 20),
        (new Vector2(70f, 124f), 1.52f, 24),
        (new Vector2(40f, 146f), 1.58f, 22),
        (new Vector2(60f, 152f), 1.62f, 23),
        (new Vector2(82f, 148f), 1.55f, 21),
        (new Vector2(46f, 176f), 1.6f, 25),
        (new Vector2(68f, 182f), 1.65f, 20),
        (new Vector2(90f, 178f), 1.58f, 24),
    };

    /// <summary>
    /// Clamping maps any ID onto one of the numbered files, for example 0 to 1 and 9 to 5. The same
    /// pattern is used by every path getter below.
    /// </summary>
    public static string GetScenePath(int sampleId)
        => $"res://Scenes/Menu/MenuScenery_{Math.Clamp(sampleId, 1, SampleCount)}.tscn";

    /// <summary>
    /// Returns the terrain mesh .res path for a given sample ID (1..SampleCount).
    /// </summary>
    public static string GetTerrainMeshPath(int sampleId)
        => $"res://Assets/Models/Menu/MenuTerrainMesh_{Math.Clamp(sampleId, 1, SampleCount)}.res";
    /// <summary>
    /// Returns the tree-impostor MultiMesh .res path for a given sample ID.
    /// </summary>
    public static string GetImpostorMeshPath(int sampleId)
        => $"res://Assets/Models/Menu/MenuImpostors_{Math.Clamp(sampleId, 1, SampleCount)}.res";
    /// <summary>
    /// Returns the grass-blade MultiMesh .res path for a given sample ID.
    /// </summary>
    public static string GetGrassMeshPath(int sampleId)
        => $"res://Assets/Models/Menu/MenuGrass_{Math.Clamp(sampleId, 1, SampleCount)}.res";

    /// <summary>
    /// Returns the shrub/deadwood/rock scene .res path for a given sample ID.
    /// </summary>
    public static string GetPropsScenePath(int sampleId)
        => $"res://Assets/Models/Menu/MenuProps_{Math.Clamp(sampleId, 1, SampleCount)}.res";

    /// <summary>
    /// Picks a sample ID: a valid --menu-sample=N argument wins, otherwise a random
    /// sample that differs from the previous one when that one is given.
    /// </summary>
    public static int PickSampleId(int previousSampleId = 0)
    {
        // The first valid argument wins. An out-of-range or non-numeric value, such as
        // --menu-sample=7, is skipped and the scan continues.
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (!arg.StartsWith("--menu-sample=", StringComparison.OrdinalIgnoreCase)) continue;
            // The prefix is matched case-insensitively, but its length is the same in any case, so
            // slicing past it always leaves just the value text.
            string value = arg["--menu-sample=".Length..];
            if (int.TryParse(value, out int parsed) && parsed >= 1 && parsed <= SampleCount)
                return parsed;
        }
        // Only a previous ID inside 1..SampleCount triggers the "pick a different one" path; 0,
        // the default, falls through to a plain random pick.
        if (previousSampleId >= 1 && previousSampleId <= SampleCount)
        {
            // Next(1, SampleCount) yields 1..4, never 0 or 5, so the shift below can never land
            // back on the previous ID. For example, previous 5 with offset 1 gives (4 + 1) % 5 + 1
            // = 1, and previous 2 with offset 4 gives 1.
            int offset = System.Random.Shared.Next(1, SampleCount);
            return ((previousSampleId - 1 + offset) % SampleCount) + 1;
        }
        // The upper bound is exclusive, so this draws uniformly from 1..SampleCount.
        return System.Random.Shared.Next(1, SampleCount + 1);
    }

    /// <summary>
    /// Every existing resource the scenery loads on first use: tree sources and
    /// materials, the prop kinds named in the props scene, the campfire, both
    /// bodies, the selected survivor's garments and the animation clips.
    /// </summary>
    public static List<string> FirstUsePaths(PackedScene props)
    {
        // Add drops nulls, duplicates and paths ResourceLoader cannot find. The result therefore
        // lists only existing resources, in first-seen order.
        var paths = new List<string>();
        void Add(string path)
        {
            if (path != null && !paths.Contains(path) && ResourceLoader.Exists(path))
                paths.Add(path);
        }

        // Asks for all 26 tree variants, 0..25, not just those the current sample places.
        for (int variant = 0; variant < 26; variant++)
            Add(TreeMaterial.SourcePathOf(variant));
        foreach (string materialPath in TreeMaterial.MaterialFilePaths())
            Add(materialPath);

        // Reads the packed scene's SceneState instead of instantiating it, so no nodes are built
        // just to learn the prop kinds. A null scene skips this block.
        SceneState state = props?.GetState();
        if (state != null)
        {
            for (int node = 0; node < state.GetNodeCount(); node++)
            {
                // Prop nodes are named "Prop_<n>", the same convention SpawnPrecomputedPropSteps
                // uses. "Prop_3" yields kind 3, and a non-numeric suffix is ignored.
                string name = state.GetNodeName(node).ToString();
                if (!name.StartsWith("Prop_", StringComparison.Ordinal)) continue;
                if (int.TryParse(name["Prop_".Length..], out int kindIndex))
                    Add(PropMaterial.SourcePathOf(kindIndex));
            }
        }

        Add(CampfireModelPath);
        // Both body models are listed whatever the current selection, so either can be
        // instantiated without a cold load.
        Add(CharacterModel.BodyPath(BodyType.Female));
        Add(CharacterModel.BodyPath(BodyType.Male));
        CharacterProfile profile = CharacterStore.Selected;
        if (profile != null)
        {
            // Garment paths are keyed by the body model's file name without directory or
            // extension.
            string bodyName = CharacterModel.BodyPath(profile.Body).GetFile().GetBaseName();
            foreach (string garment in Outfit.GarmentPaths(bodyName, CharacterModel.SavedWorn(profile)))
                Add(garment);
        }
        // The three survivor clips that LoadSurvivorAnimationSteps imports.
        Add(IdleClipPath);
        Add(StretchClipPath);
        Add(LookClipPath);
        return paths;
    }

    /// <summary>
    /// Camp centre in world space. ResolveCampOffsetWorld builds its frame from this and
    /// MonolithCoords.
    /// </summary>
    [Export] public Vector3 CampPosition { get; set; }
    /// <summary>
    /// Yaw of the camp in radians. It turns the campfire model, and it is subtracted from the
    /// survivor's facing to make that facing campsite-local.
    /// </summary>
    [Export] public float CampYaw { get; set; }
    /// <summary>
    /// Rest pose of the menu camera. Parallax offsets are added to this position, and the fog and
    /// survivor-facing math measure from it.
    /// </summary>
    [Export] public Vector3 MainCameraPosition { get; set; }
    [Export] public Vector3 MainCameraTarget { get; set; }
    /// <summary>
    /// Pre-cached tree positions, scales, and variants read from the .tscn
    /// exported properties so we never walk the shared PackedScene node tree
    /// at spawn time (which was causing cross-instance contention and crashes).
    /// </summary>
    [Export] public Vector3[] TreePositions { get; set; } = Array.Empty<Vector3>();
    /// <summary>
    /// These three arrays are read in parallel by index; SpawnPrecomputedTreeSteps stops at the
    /// shortest of them.
    /// </summary>
    [Export] public float[] TreeScales { get; set; } = Array.Empty<float>();
    [Export] public int[] TreeVariants { get; set; } = Array.Empty<int>();
    /// <summary>
    /// A null path leaves the matching reference null, and each dependent step then skips itself.
    /// Only the camera and impostors fall back to a child found by name.
    /// </summary>
    [Export] public NodePath WorldEnvironmentPath { get; set; }
    [Export] public NodePath SunLightPath { get; set; }
    [Export] public NodePath TerrainMeshPathNode { get; set; }
    [Export] public NodePath MonolithPath { get; set; }
    [Export] public NodePath MonolithBasePath { get; set; }
    [Export] public NodePath CampsitePath { get; set; }
    [Export] public NodePath CameraPath { get; set; }
    [Export] public NodePath BeaconLightPath { get; set; }
    [Export] public NodePath CrownLightPath { get; set; }
    [Export] public NodePath SeasonalParticlesPath { get; set; }
    [Export] public NodePath DistantImpostorsPath { get; set; }
    /// <summary>
    /// Pre-computed grass-blade MultiMesh injected by the compile hook.
    /// </summary>
    public MultiMesh PreloadedGrass { get; set; }
    /// <summary>
    /// Pre-computed props MultiMesh (3 MultiMeshInstance3D nodes) injected by the compile hook.
    /// </summary>
    public PackedScene PreloadedProps { get; set; }
    /// <summary>
    /// Set by BindTerrainMaterial; it stays null when there is no terrain node or the shader cannot
    /// be loaded.
    /// </summary>
    public ShaderMaterial GroundMaterial { get; private set; }
    /// <summary>
    /// Starts from the saved setting but is replaced in _Ready by ResolveInitialSeasonPreset.
    /// </summary>
    public string SeasonPreset { get; private set; } = GameSettings.MenuSeason;
    public SeasonalInfo CurrentSeasonInfo { get; private set; }
    /// <summary>
    /// Meaningful only after ApplySeason has run, which happens in _Ready.
    /// </summary>
    public string SeasonDisplayName => CurrentSeasonInfo.DisplayName;
    public float CurrentSnowCover { get; private set; }
    public Vector4 CurrentSeasonMix { get; private set; }
    /// <summary>
    /// Becomes true only after the last build step, whether the build ran synchronously or over
    /// frames.
    /// </summary>
    public bool IsBuilt { get; private set; }

    /// <summary>
    /// Placed at the tent offset in _Ready. The survivor is parented to it, so its transform
    /// converts the survivor's world position into local space.
    /// </summary>
    private Node3D _campsiteNode;
    /// <summary>
    /// The current survivor root. Each spawn replaces it, and older spawns still running compare
    /// against it to detect that they have been superseded.
    /// </summary>
    private Node3D _survivorNode;
    /// <summary>
    /// Drives the Mesh2Motion idle plus the Mixamo fidget clips on the survivor,
    /// retargeted onto the survivor's own skeleton.
    /// </summary>
    private AnimationPlayer _survivorAnimPlayer;
    /// <summary>
    /// Turns the survivor's head toward the active camera while no fidget clip is playing.
    /// </summary>
    private HeadAimPose _survivorGaze;
    /// <summary>
    /// Names of the fidget clips that actually loaded, picked in round-robin order. When empty, the
    /// survivor just loops idle.
    /// </summary>
    private readonly List<string> _fidgetClips = new();
    /// <summary>
    /// Clip length in seconds per clip name, recorded at retarget time and used to time when a
    /// fidget ends.
    /// </summary>
    private readonly Dictionary<string, float> _clipLengths = new();
    private readonly Random _dice = new();
    /// <summary>
    /// Seconds spent in idle since the last fidget ended.
    /// </summary>
    private float _idleTimer;
    /// <summary>
    /// Idle seconds before the next fidget starts. It is reset to 2.8 on every spawn and re-rolled
    /// within 7..13 after each fidget.
    /// </summary>
    private float _nextFidgetAt = 8f;
    /// <summary>
    /// Seconds left before the active fidget hands back to idle.
    /// </summary>
    private float _fidgetRemaining;
    /// <summary>
    /// Null while idling. While it is set, the head aim is switched off.
    /// </summary>
    private string _activeFidget;
    /// <summary>
    /// Keeps increasing without bound and is taken modulo the clip count, so fidgets alternate in
    /// order.
    /// </summary>
    private int _fidgetIndex;
    private WorldEnvironment _worldEnv;
    private DirectionalLight3D _sunLight;
    private CpuParticles3D _seasonalParticles;
    private GpuParticles3D _snowfall;
    private ShaderMaterial _snowSurface;
    private MeshInstance3D _terrainMeshInstance;
    private MultiMeshInstance3D _distantImpostors;
    private ShaderMaterial _impostorMaterial;
    private Camera3D _camera;
    /// <summary>
    /// Smoothed normalized mouse position in -1..1, eased toward the live mouse each frame.
    /// </summary>
    private Vector2 _parallaxCurrent;
    /// <summary>
    /// Set on exit. The awaiting build loop and the atlas callback check it before touching nodes.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Build work allowed per frame before BuildOverFrames waits for the next frame.
    /// </summary>
    private const double BuildBudgetMs = 6.0;
    /// <summary>
    /// A fidget gap is drawn uniformly between these bounds, so it falls between 7 and 13 seconds.
    /// </summary>
    private const float FidgetAfterMin = 7f;
    private const float FidgetAfterMax = 13f;
    /// <summary>
    /// Cross-fade time when switching between idle and a fidget, in either direction.
    /// </summary>
    private const float AnimBlendSeconds = 0.35f;
    private const string IdleClipName = "idle";
    private const string StretchClipName = "fidget_stretch";
    private const string LookClipName = "fidget_look";
    private const string IdleClipPath = "res://Assets/Animation/Mesh2Motion/Idle Subtle.glb";
    private const string StretchClipPath = "res://Assets/Animation/Mixamo/Arm Stretching.fbx";
    private const string LookClipPath = "res://Assets/Animation/Mixamo/Idle look around.fbx";
    /// <summary>
    /// Defaults only; ApplySeason overwrites all three before the first push that uses them.
    /// </summary>
    private float _currentWindSpeed = 4f;
    private float _currentFrostCover;
    private float _currentWetness;

    public override void _Ready()
    {
        // Godot processes lower priority values first, so this node's _Process runs after nodes
        // left at the default 0.
        ProcessPriority = 10;
        // Resolve node paths and cache references for the seasonal atmosphere.
        _worldEnv = WorldEnvironmentPath != null ? GetNodeOrNull<WorldEnvironment>(WorldEnvironmentPath) : null;
        _sunLight = SunLightPath != null ? GetNodeOrNull<DirectionalLight3D>(SunLightPath) : null;
        _seasonalParticles = SeasonalParticlesPath != null ? GetNodeOrNull<CpuParticles3D>(SeasonalParticlesPath) : null;
        _terrainMeshInstance = TerrainMeshPathNode != null ? GetNodeOrNull<MeshInstance3D>(TerrainMeshPathNode) : null;

        _campsiteNode = CampsitePath != null ? GetNodeOrNull<Node3D>(CampsitePath) : null;
        // Without an exported path, a direct child named "MenuCamera" is tried.
        _camera = CameraPath != null ? GetNodeOrNull<Camera3D>(CameraPath) : GetNodeOrNull<Camera3D>("MenuCamera");
        // UpdateCameraParallax sets the camera transform every process frame. With interpolation
        // off, that pose is shown as set instead of being blended between physics ticks.
        if (_camera != null)
            _camera.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;

        _distantImpostors = DistantImpostorsPath != null ? GetNodeOrNull<MultiMeshInstance3D>(DistantImpostorsPath)
            : GetNodeOrNull<MultiMeshInstance3D>("DistantBillboardTrees");

        // This must happen before the survivor spawns, because the survivor's local position is
        // computed from this node's transform.
        if (_campsiteNode != null)
            _campsiteNode.Position = ResolveCampOffsetWorld(MenuTentOffset);

        // Removed again in _ExitTree, so a freed scenery is not called back.
        CharacterStore.SelectedChanged += OnCharacterSelectionChanged;
        // The season is applied before the build because BuildSteps reads CurrentSeasonInfo. It
        // runs once here while _snowfall does not yet exist, which is why BuildSteps applies the
        // particles again.
        SeasonPreset = ResolveInitialSeasonPreset();
        ApplySeason(SeasonPreset);
        BindTerrainMaterial();

        // Off-tree build (variant precompiles) is fully synchronous; on-tree is
        // frame-chunked. IsBuilt flips after the last step either way, so the
        // QuickMenu's bake-and-grab staging never sees a half-built scenery.
        if (IsInsideTree()) BuildOverFrames();
        else { foreach (var _ in BuildSteps()) { } IsBuilt = true; }
    }

    /// <summary>
    /// Runs the build steps, waiting for the next process frame whenever the
    /// per-frame budget is spent, so no single frame carries the whole build.
    /// </summary>
    private async void BuildOverFrames()
    {
        // frameClock measures work since the last wait and decides when to yield. stepClock times
        // a single step, for the trace only.
        SceneTree tree = GetTree();
        System.Diagnostics.Stopwatch frameClock = System.Diagnostics.Stopwatch.StartNew();
        System.Diagnostics.Stopwatch stepClock = System.Diagnostics.Stopwatch.StartNew();
        // The budget is checked between steps, never inside one. A frame can overrun by one step's
        // cost: with 4 ms steps, the first leaves 4 < 6 and continues, and the second reaches 8 >=
        // 6 and waits.
        foreach (string step in BuildSteps())
        {
            if (Zalteno.Core.Debug.MenuTrace.Enabled && stepClock.Elapsed.TotalMilliseconds > 15.0)
                Zalteno.Core.Debug.MenuTrace.Mark($"build step '{step}' took {stepClock.Elapsed.TotalMilliseconds:0} ms");
            if (frameClock.Elapsed.TotalMilliseconds >= BuildBudgetMs)
            {
                // Resumes on the next process frame of this tree.
                await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
                // If the node was removed or exited while waiting, the build is abandoned and
                // IsBuilt stays false.
                if (_disposed || !IsInsideTree()) return;
                frameClock.Restart();
            }
            stepClock.Restart();
        }
        // Reached only when every step has run.
        IsBuilt = true;
        Zalteno.Core.Debug.MenuTrace.Mark("scenery built");
    }

    /// <summary>
    /// One yield-point per natural unit of work. Heavy units report themselves so
    /// the build clock can split their single cost across frames too.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> BuildSteps()
    {
        // BuildSnowfall creates the GPU emitter, then the particles are reapplied so the Winter
        // choice between GPU and CPU particles sees it.
        BuildSnowfall();
        ApplySeasonParticles(CurrentSeasonInfo.Season);
        yield return "snowfall";
        // Monolith is now loaded from .tscn — just tune its materials.
        if (MonolithPath != null)
        {
            // Materials are recolored in place on the scene's own nodes; nothing is spawned for
            // the Monolith.
            Node3D monolith = GetNodeOrNull<Node3D>(MonolithPath);
            if (monolith is not null) TuneMonolithMaterials(monolith);
        }
        if (MonolithBasePath != null)
        {
            Node3D monolithBase = GetNodeOrNull<Node3D>(MonolithBasePath);
            if (monolithBase is not null) TuneMonolithMaterials(monolithBase);
        }
        // Stripping runs before tuning, so the override materials land on the two surfaces that
        // remain.
        if (_campsiteNode != null) { StripCampsiteFirepit(_campsiteNode); TuneMonolithMaterials(_campsiteNode); }
        yield return "materials";

        // Resolve the fire anchor once so the campfire model and flame both use it.
        Vector3 fireWorldPos = ResolveCampOffsetWorld(MenuCampfireOffset);
        // Model and flame share fireWorldPos, so the flame sits on the model.
        SpawnCampfireModel(fireWorldPos, CampYaw);
        yield return "campfire model";
        // The flame node is raised 3 cm above the anchor and scaled to 1.18.
        AddChild(new CampfireFire
        {
            Name = "MenuCampfireFire",
            BaseEnergy = 4.2f,
            BaseRange = 18f,
            Position = fireWorldPos + new Vector3(0f, 0.03f, 0f),
            Scale = Vector3.One * 1.18f
        });
        yield return "campfire fire";

        // Survivor sub-steps are forwarded one by one, so its body, look, garments and clips each
        // get their own budget check.
        if (_campsiteNode != null)
            foreach (string done in SpawnSurvivorSteps(_campsiteNode)) yield return done;

        // One step per tree, so a long tree list spreads across frames.
        foreach (string step in SpawnPrecomputedTreeSteps()) yield return step;
        // Only when we will actually render impostors: headless harnesses treat
        // this scenery as ready and rasterizing the atlas there (before the
        // renderer exists) corrupts the single QA payload.
        if (_distantImpostors != null && DisplayServer.GetName() != "headless"
            && !TreeImpostorAtlas.IsReady)
        {
            // Equivalent to the inline bake: materialize every variant's mesh so
            // the atlas bake that follows draws only already-realized models.
            for (int variant = 0; variant < 26; variant++)
            {
                // Called only for the side effect of building the variant's mesh; the returned
                // meshes are discarded here.
                TreeMaterial.MeshesOf(variant);
                yield return $"tree variant {variant}";
            }
        }
        // Either applies a ready atlas now or starts a bake that calls back later.
        BindDistantImpostorTrees();
        yield return "impostors";

        // Grass, then props, are the last steps; props join the scene only after all their
        // MultiMesh instances are configured.
        SpawnPrecomputedGrass();
        yield return "grass";
        foreach (string done in SpawnPrecomputedPropSteps()) yield return done;
    }

    /// <summary>
    /// Precedence: release builds always get "auto"; dev builds take a known --menu-season value,
    /// then the saved setting.
    /// </summary>
    internal static string ResolveInitialSeasonPreset()
    {
        // In release builds force "auto" — no player or dev override available.
        if (!WorldPreset.DevBuild) return "auto";

        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            const string Prefix = "--menu-season=";
            if (!arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Whitespace is trimmed and the value is lowercased before the match, so " Winter "
            // matches "winter" if that is a preset ID.
            string preset = arg[Prefix.Length..].Trim().ToLowerInvariant();
            // Unknown preset IDs are skipped and the scan continues to later arguments.
            if (Array.IndexOf(SeasonalCalendar.PresetIds, preset) >= 0) return preset;
        }
        return GameSettings.MenuSeason;
    }

    public override void _ExitTree()
    {
        // Marks the node so a pending BuildOverFrames or a late atlas callback stops.
        _disposed = true;
        // Detach the shader texture ref before the ShaderMaterial is finalized during
        // shutdown, otherwise RenderingServer reports an RID leak at exit.
        _snowSurface?.SetShaderParameter("texture_albedo", default);
        // Removing a handler that was never added is a no-op in C#, so this holds even when
        // BindDistantImpostorTrees returned early.
        CharacterStore.SelectedChanged -= OnCharacterSelectionChanged;
        TreeImpostorAtlas.Baked -= OnImpostorAtlasBaked;
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // RenderingServer global shader parameters are shared process-wide. Setting them each
        // frame restores the menu's season values even if other code changed them in between.
        PushSeasonalShaderGlobals();
        UpdateCameraParallax(dt);
        UpdateSurvivorAnimation(dt);
        // The scene camera orbits at runtime via the QuickMenu's OnSceneCameraMoved;
        // aim each frame so the head settles on it whichever rotation path won.
        // Mid-fidget clips drive the head themselves, so the look rests until the
        // stance settles back to Idle.
        if (_survivorGaze != null)
        {
            // The viewport's current camera may differ from _camera, so the gaze follows whichever
            // camera is active.
            Camera3D activeCamera = GetViewport().GetCamera3D();
            if (activeCamera != null)
            {
                _survivorGaze.LookAt = activeCamera.GlobalPosition;
                // The look position keeps tracking during a fidget; only HasTarget switches off,
                // so the aim resumes from the current camera afterwards.
                _survivorGaze.HasTarget = _activeFidget == null;
            }
        }
    }

    /// <summary>
    /// Offsets the rest camera within its own view plane; the look target stays fixed so the scene
    /// appears to shift.
    /// </summary>
    public Vector3 ComputeParallaxCameraPosition(Vector2 normalizedMouse)
    {
        Vector3 forward = MainCameraTarget - MainCameraPosition;
        // A camera sitting on its target has no view direction, so the rest position is returned.
        if (forward.LengthSquared() < 1e-6f) return MainCameraPosition;
        Vector3 fwd = forward.Normalized();
        // Zero when looking straight up or down, which would leave no valid right vector.
        Vector3 right = fwd.Cross(Vector3.Up);
        if (right.LengthSquared() < 1e-6f) return MainCameraPosition;
        right = right.Normalized();
        // Recomputed so that right, up and forward are mutually perpendicular even when the view
        // is tilted.
        Vector3 up = right.Cross(fwd).Normalized();

        // Example: mouse at the right edge (x = 1, y = 0) moves the camera 0.28 units to the
        // right. At the bottom edge (y = 1), the negated y moves it 0.14 units down.
        float x = Math.Clamp(normalizedMouse.X, -1f, 1f);
        float y = Math.Clamp(normalizedMouse.Y, -1f, 1f);
        return MainCameraPosition
             + right * (x * ParallaxMaxX)
             + up    * (-y * ParallaxMaxY);
    }

    private void UpdateCameraParallax(float dt)
    {
        // Guards against a camera that was freed after the reference was cached.
        if (_camera is null || !GodotObject.IsInstanceValid(_camera)) return;
        Vector2 targetNorm = Vector2.Zero;
        Viewport vp = GetViewport();
        if (vp is not null)
        {
            Vector2 size = vp.GetVisibleRect().Size;
            // A collapsed or tiny viewport leaves the target at the centre instead of dividing by
            // nearly zero.
            if (size.X > 1f && size.Y > 1f)
            {
                Vector2 mouse = vp.GetMousePosition();
                // Maps pixels to -1..1. On a 1920-wide view, x 960 gives 0 and x 1920 gives 1.
                targetNorm = new Vector2(
                    Math.Clamp(mouse.X / size.X * 2f - 1f, -1f, 1f),
                    Math.Clamp(mouse.Y / size.Y * 2f - 1f, -1f, 1f));
            }
        }
        // Frame-rate independent easing. At 60 fps, dt = 1/60 gives k = 1 - e^-0.058, about 0.057,
        // and after one second about 3 % of the gap remains. A zero dt snaps straight to the
        // target.
        float k = dt > 0f ? 1f - MathF.Exp(-ParallaxEase * dt) : 1f;
        _parallaxCurrent = _parallaxCurrent.Lerp(targetNorm, k);
        Vector3 desired = ComputeParallaxCameraPosition(_parallaxCurrent);
        // LookAtFromPosition needs a non-zero direction, so the update is skipped when the desired
        // position coincides with the target.
        if ((MainCameraTarget - desired).LengthSquared() > 1e-6f)
            _camera.LookAtFromPosition(desired, MainCameraTarget, Vector3.Up);
    }

    /// <summary>
    /// Parallax reach in world units and the easing rate per second used by UpdateCameraParallax.
    /// </summary>
    public const float ParallaxMaxX = 0.28f, ParallaxMaxY = 0.14f, ParallaxEase = 3.5f;

    /// <summary>
    /// Advances to the next preset, applies it, and persists it as the saved menu season.
    /// </summary>
    public string CycleSeason()
    {
        string next = SeasonalCalendar.GetNextPreset(SeasonPreset);
        SetSeason(next);
        GameSettings.MenuSeason = next;
        GameSettings.Save();
        return SeasonDisplayName;
    }

    /// <summary>
    /// Applies without saving, unlike CycleSeason.
    /// </summary>
    public void SetSeason(string preset)
    {
        SeasonPreset = preset;
        ApplySeason(preset);
    }

    /// <summary>
    /// Only "auto" depends on the current date, so the fixed presets are left alone.
    /// </summary>
    public void RefreshAutoSeason()
    {
        if (SeasonPreset != "auto") return;
        ApplySeason(SeasonPreset);
    }

    /// <summary>
    /// Resolves the preset, derives one set of season values, stores them, then pushes the shader
    /// globals, atmosphere and particles in that order.
    /// </summary>
    private void ApplySeason(string preset)
    {
        CurrentSeasonInfo = SeasonalCalendar.GetPreset(preset);
        SeasonType season = CurrentSeasonInfo.Season;
        // One-hot blend weights in the order spring, summer, autumn, winter; any other season
        // falls back to the winter weights.
        Vector4 mix = season switch
        {
            SeasonType.Spring => new Vector4(1, 0, 0, 0),
            SeasonType.Summer => new Vector4(0, 1, 0, 0),
            SeasonType.Autumn => new Vector4(0, 0, 1, 0),
            SeasonType.Winter => new Vector4(0, 0, 0, 1),
            _ => new Vector4(0, 0, 0, 1)
        };
        // Example: Autumn gives snow 0, frost 0.12, wetness 0.28 and wind 5.2. Summer gives frost
        // 0, wetness 0.05 and wind 2.5.
        float snow = season == SeasonType.Winter ? 0.95f : 0f;
        float frost = season switch { SeasonType.Winter => 0.35f, SeasonType.Autumn => 0.12f, SeasonType.Spring => 0.05f, _ => 0f };
        float wet = season switch { SeasonType.Autumn => 0.28f, SeasonType.Spring => 0.22f, SeasonType.Winter => 0.1f, _ => 0.05f };
        float wind = season switch { SeasonType.Winter => 6.5f, SeasonType.Autumn => 5.2f, SeasonType.Spring => 3.8f, _ => 2.5f };
        CurrentSnowCover = snow;
        CurrentSeasonMix = mix;
        _currentFrostCover = frost;
        _currentWetness = wet;
        _currentWindSpeed = wind;
        PushSeasonalShaderGlobals();
        ApplySeasonAtmosphere(season, CurrentSeasonInfo.Event);
        ApplySeasonParticles(season);
    }

    /// <summary>
    /// Both snow parameters get the same value. The wind direction is the fixed (0.85, 0.5) that
    /// BuildSnowfall also uses.
    /// </summary>
    private void PushSeasonalShaderGlobals()
    {
        RenderingServer.GlobalShaderParameterSet("season_mix", CurrentSeasonMix);
        RenderingServer.GlobalShaderParameterSet("snow_cover", CurrentSnowCover);
        RenderingServer.GlobalShaderParameterSet("weather_snow_cover", CurrentSnowCover);
        RenderingServer.GlobalShaderParameterSet("frost_cover", _currentFrostCover);
        RenderingServer.GlobalShaderParameterSet("surface_wetness", _currentWetness);
        RenderingServer.GlobalShaderParameterSet("wind_speed_ms", _currentWindSpeed);
        RenderingServer.GlobalShaderParameterSet("wind_direction", new Vector2(0.85f, 0.5f));
    }

    private void ApplySeasonAtmosphere(SeasonType season, SeasonalEventType evt)
    {
        // Numeric season position for the sky shader: winter 0, spring 1, summer 2, anything else
        // 3.
        float seasonProgress = season switch {
            SeasonType.Winter => 0f, SeasonType.Spring => 1f,
            SeasonType.Summer => 2f, _ => 3f
        };
        // One tuple per season gives sun direction, color and energy, ambient fog color, fog
        // density, aurora curtain strength and cloud cover. Winter curtains rise to 1.6 on the
        // listed events, and autumn curtains to 0.55 on Halloween. The fog density in the tuple is
        // not applied below.
        var (sunDir, sunColor, sunEnergy, ambient, fogDensity, curtains, clouds) = season switch
        {
            SeasonType.Winter => (new Vector3(-0.55f, 0.22f, -0.8f).Normalized(), new Color(0.76f, 0.84f, 1f, 1f), 0.78f, new Color(0.45f, 0.54f, 0.68f, 1f), 0.0008f, evt is SeasonalEventType.Christmas or SeasonalEventType.Lucia or SeasonalEventType.PolarNight ? 1.6f : 1.1f, 0.38f),
            SeasonType.Spring => (new Vector3(-0.48f, 0.52f, -0.71f).Normalized(), new Color(0.98f, 0.97f, 0.92f, 1f), 1.15f, new Color(0.68f, 0.78f, 0.9f, 1f), 0.00055f, 0.0f, 0.42f),
            SeasonType.Summer => (new Vector3(-0.62f, 0.36f, -0.7f).Normalized(), new Color(1f, 0.89f, 0.68f, 1f), 1.25f, new Color(0.74f, 0.76f, 0.7f, 1f), 0.00045f, 0f, 0.3f),
            _ => (new Vector3(-0.6f, 0.28f, -0.75f).Normalized(), new Color(1f, 0.78f, 0.52f, 1f), 0.95f, new Color(0.62f, 0.58f, 0.55f, 1f), 0.00085f, evt == SeasonalEventType.Halloween ? 0.55f : 0.25f, 0.55f)
        };

        if (_sunLight != null)
        {
            _sunLight.LightColor = sunColor;
            _sunLight.LightEnergy = sunEnergy;
            // The sun is placed 200 units out along sunDir and aimed at the origin, so its light
            // travels along -sunDir.
            _sunLight.LookAtFromPosition(sunDir * 200f, Vector3.Zero, Vector3.Up);
        }

        Godot.Environment env = _worldEnv?.Environment;
        if (env != null)
        {
            // The distance is measured in the XZ plane only. Below 100 it is replaced by 270.
            float monolithDist = (float)new Vector2(MainCameraPosition.X, MainCameraPosition.Z).DistanceTo(MonolithCoords);
            if (monolithDist < 100f) monolithDist = 270f;
            Vector3 campPos = ResolveCampOffsetWorld(MenuTentOffset);
            float menuCampDist = (float)MainCameraPosition.DistanceTo(campPos);
            // Camp distances outside 4..30 fall back to 9.7. Example: camp 10 away and Monolith
            // 300 away gives fog from 15 to 400.
            if (menuCampDist is < 4f or > 30f) menuCampDist = 9.7f;
            env.FogEnabled = true;
            env.FogMode = Godot.Environment.FogModeEnum.Depth;
            env.FogDepthBegin = menuCampDist + 5f; // Start 5m past camp
            env.FogDepthEnd = monolithDist + 100f; // Extend 100m past Monolith
            env.FogDepthCurve = 0.85f;             // Gentle exponential curve
            env.FogLightColor = ambient;
            env.FogDensity = 1.0f;
            env.FogAerialPerspective = 0f;
            env.FogSkyAffect = 0.65f;              // Atmospheric blending with sky

            // Only a ShaderMaterial sky takes these parameters. The moon is placed opposite the
            // sun.
            if (env.Sky?.SkyMaterial is ShaderMaterial skyMaterial)
            {
                skyMaterial.SetShaderParameter("sun_direction", sunDir);
                skyMaterial.SetShaderParameter("moon_direction", -sunDir);
                skyMaterial.SetShaderParameter("season_progress", seasonProgress);
                skyMaterial.SetShaderParameter("aurora_curtain_intensity", curtains);
                skyMaterial.SetShaderParameter("aurora_kp", 0.65f);
                skyMaterial.SetShaderParameter("aurora_substorm", 0.35f);
                skyMaterial.SetShaderParameter("cloud_coverage", clouds);
            }
        }
    }

    /// <summary>
    /// False until BuildSnowfall has run, and in every season except Winter.
    /// </summary>
    public bool IsSnowing => _snowfall?.Emitting ?? false;

    private void BuildSnowfall()
    {
        // The GPU snowfall is built only when the CPU particle node exists, because it takes its
        // position from that node.
        if (_seasonalParticles == null) return;
        // A 20 x 8 x 20 emission box with 2400 flakes. The surface material is kept so _ExitTree
        // can clear its texture.
        _snowfall = Precipitation.CreateSnowfall(new Vector3(20f, 8f, 20f), 2400, out ShaderMaterial process, out ShaderMaterial surface);
        _snowSurface = surface;
        _snowfall.Name = "MenuSnowfall";
        _snowfall.Position = _seasonalParticles.Position + new Vector3(0f, 1.0f, 0f);
        // Runs five seconds of simulation up front so the volume is already full when first shown.
        _snowfall.Preprocess = 5.0;
        // Normalizing (0.85, 0.5) gives about (0.86, 0.51), which is scaled by 1.3 into the
        // horizontal wind vector.
        Vector2 wind = new Vector2(0.85f, 0.5f).Normalized();
        process.SetShaderParameter("wind", new Vector3(wind.X, 0f, wind.Y) * 1.3f);
        process.SetShaderParameter("sway_speed", 0.5f);
        process.SetShaderParameter("eddy_speed", 0.25f);
        process.SetShaderParameter("spin_max", 1.4f);
        surface.SetShaderParameter("albedo", new Color(1f, 1f, 1f, 0.8f));
        AddChild(_snowfall);
    }

    private void ApplySeasonParticles(SeasonType season)
    {
        // Only Winter emits the GPU snow.
        if (_snowfall != null) _snowfall.Emitting = season == SeasonType.Winter;
        if (_seasonalParticles == null) return;
        switch (season)
        {
            case SeasonType.Winter:
                // In Winter the CPU particles emit only as a fallback when no GPU snowfall exists.
                _seasonalParticles.Emitting = _snowfall == null;
                _seasonalParticles.Amount = 140;
                _seasonalParticles.Gravity = new Vector3(0.5f, -1.2f, 0.25f);
                _seasonalParticles.Color = new Color(0.92f, 0.96f, 1f, 0.85f);
                _seasonalParticles.ScaleAmountMin = 0.04f;
                _seasonalParticles.ScaleAmountMax = 0.09f;
                break;
            case SeasonType.Autumn:
                _seasonalParticles.Emitting = true;
                _seasonalParticles.Amount = 55;
                _seasonalParticles.Gravity = new Vector3(0.75f, -1.0f, 0.35f);
                _seasonalParticles.Color = new Color(0.88f, 0.45f, 0.14f, 0.9f);
                _seasonalParticles.ScaleAmountMin = 0.07f;
                _seasonalParticles.ScaleAmountMax = 0.14f;
                break;
            case SeasonType.Spring:
                _seasonalParticles.Emitting = true;
                _seasonalParticles.Amount = 45;
                _seasonalParticles.Gravity = new Vector3(0.3f, -0.35f, 0.15f);
                _seasonalParticles.Color = new Color(0.98f, 0.92f, 0.88f, 0.7f);
                _seasonalParticles.ScaleAmountMin = 0.03f;
                _seasonalParticles.ScaleAmountMax = 0.07f;
                break;
            case SeasonType.Summer:
                _seasonalParticles.Emitting = true;
                _seasonalParticles.Amount = 35;
                // Summer particles have positive Y gravity, so they drift upward instead of
                // falling.
                _seasonalParticles.Gravity = new Vector3(0.05f, 0.14f, 0.05f);
                _seasonalParticles.Color = new Color(1f, 0.85f, 0.4f, 0.85f);
                _seasonalParticles.ScaleAmountMin = 0.03f;
                _seasonalParticles.ScaleAmountMax = 0.06f;
                break;
        }
    }

    private void BindTerrainMaterial()
    {
        // Without a terrain node, GroundMaterial stays null.
        if (_terrainMeshInstance == null) return;
        // Mesh scene file already has material override — just grab it
        if (_terrainMeshInstance.MaterialOverride is ShaderMaterial existingMat)
        {
            GroundMaterial = existingMat;
            return;
        }
        // Fallback: bind shader manually (for scenes preserved without mesh-scene file)
        var terrainShader = ResourceLoader.Load<Godot.Shader>(TerrainShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        // If the shader cannot be loaded, the mesh keeps its own material and GroundMaterial stays
        // null.
        if (terrainShader != null)
        {
            GroundMaterial = new ShaderMaterial { Shader = terrainShader };
            _terrainMeshInstance.MaterialOverride = GroundMaterial;
        }
    }

    private void BindDistantImpostorTrees()
    {
        // Headless runs never subscribe or bake, so the impostors stay as authored.
        if (_distantImpostors == null || DisplayServer.GetName() == "headless") return;
        // Baked on every run, never cached as a target asset: it is a pure function of the
        // seed, the exact zone-1 catalogue and the model palette.
        TreeImpostorAtlas.Baked += OnImpostorAtlasBaked;
        // If the atlas is already baked, the handler runs immediately; otherwise it runs when
        // Baked fires.
        if (TreeImpostorAtlas.IsReady) OnImpostorAtlasBaked();
        else TreeImpostorAtlas.Bake(this);
    }

    private void OnImpostorAtlasBaked()
    {
        // Skips the work when the scenery has exited or the atlas has no material yet.
        if (_disposed || _distantImpostors is null || TreeImpostorAtlas.Material is not { } atlasMaterial) return;
        // Duplicate rather than share: the atlas owns its own material for the process
        // lifetime, while the scenery may be freed and rebuilt between samples and tabs.
        _impostorMaterial = (ShaderMaterial)atlasMaterial.Duplicate(false);
        // Fade in over 55..92 m and thin out from 520 m to the 680 m draw limit.
        _impostorMaterial.SetShaderParameter("fade_start", 55f);
        // Impostors fade in between 55 and 92 m and thin out from 520 m to the 680 m limit.
        _impostorMaterial.SetShaderParameter("fade_end", 92f);
        _impostorMaterial.SetShaderParameter("far_start", 520f);
        _impostorMaterial.SetShaderParameter("far_end", 680f);
        _distantImpostors.MaterialOverride = _impostorMaterial;
        // The impostors are made visible only once their atlas material is in place.
        _distantImpostors.Visible = true;
    }

    private void SpawnPrecomputedGrass()
    {
        // Prefer injected MultiMesh; fall back to loading the .res directly
        // (editor / non-compile path).
        MultiMesh multimesh = PreloadedGrass;
        // When nothing was injected, the sample's grass file is loaded. A missing file ends the
        // step with no grass.
        if (multimesh == null)
        {
            string res = GetGrassMeshPath(SampleId);
            if (!ResourceLoader.Exists(res)) return;
            multimesh = ResourceLoader.Load<MultiMesh>(res, cacheMode: ResourceLoader.CacheMode.Reuse);
        }
        // An empty MultiMesh adds no node.
        if (multimesh is null || multimesh.InstanceCount <= 0) return;
        // Instances are drawn with the blade mesh at the highest detail level, whatever mesh the
        // saved MultiMesh carried.
        multimesh.Mesh = GrassBlade.Lod(0);
        // The saved bounds are copied onto the instance for culling. Shadows and GI are off for
        // the blades.
        var mmi = new MultiMeshInstance3D
        {
            Name = "MenuGrass",
            Multimesh = multimesh,
            CustomAabb = multimesh.CustomAabb,
            MaterialOverride = GrassMaterial.Blade,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled
        };
        AddChild(mmi);
    }

    /// <summary>
    /// Shrubs, deadwood and boulders as one MultiMeshInstance3D per prop kind, the meshes
    /// and materials of the pre-built scene. The kind is read off the saved name ("Prop_<n>")
    /// rather than inferred from the mesh's surface format.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> SpawnPrecomputedPropSteps()
    {
        // Prefer injected PackedScene; fall back to loading from disk (editor path).
        PackedScene packed = PreloadedProps;
        if (packed == null)
        {
            string res = GetPropsScenePath(SampleId);
            if (!ResourceLoader.Exists(res)) yield break;
            packed = ResourceLoader.Load<PackedScene>(res, cacheMode: ResourceLoader.CacheMode.Reuse);
        }
        if (packed == null) yield break;
        // The instantiated root stays out of the tree until every child is configured.
        var propsRoot = packed.Instantiate<Node3D>();
        propsRoot.Name = "MenuProps";
        // Only MultiMeshInstance3D children named "Prop_<n>" that have instances are kept
        // configured; any other children are added untouched.
        foreach (Node child in propsRoot.GetChildren())
        {
            if (child is not MultiMeshInstance3D mmi) continue;
            var mm = mmi.Multimesh;
            if (mm == null || mm.InstanceCount <= 0) continue;
            string name = mmi.Name.ToString();
            if (!name.StartsWith("Prop_", StringComparison.Ordinal)) continue;
            if (!int.TryParse(name["Prop_".Length..], out int kindIndex)) continue;
            // The mesh and material are looked up by kind index, replacing whatever the saved
            // scene held.
            mm.Mesh = PropMaterial.MeshOf(kindIndex);
            mmi.CustomAabb = mm.CustomAabb;
            mmi.MaterialOverride = PropMaterial.MaterialOf(kindIndex);
            // Only bushes and deadwood cast shadows; every other kind does not.
            mmi.CastShadow = PropMaterial.IsBush(kindIndex) || PropMaterial.IsDeadwood(kindIndex)
                ? GeometryInstance3D.ShadowCastingSetting.On
                : GeometryInstance3D.ShadowCastingSetting.Off;
            yield return $"prop {kindIndex}";
        }
        AddChild(propsRoot);
    }

    private System.Collections.Generic.IEnumerable<string> SpawnPrecomputedTreeSteps()
    {
        // Without tree positions, no tree root node is created.
        if (TreePositions.Length == 0) yield break;
        var treeRoot = new Node3D { Name = "NordicTrees" };
        // The root joins the tree first, so trees appear one by one as the build spreads over
        // frames.
        AddChild(treeRoot);
        // Example: 40 positions, 40 scales and 38 variants place 38 trees.
        int count = Math.Min(TreePositions.Length, Math.Min(TreeScales.Length, TreeVariants.Length));
        for (int i = 0; i < count; i++)
        {
            int variant = TreeVariants[i];
            // Procedural meshes: build on demand, not at rest (TreeMaterial).
            (Mesh barkMesh, Mesh leafMesh) = TreeMaterial.MeshesOf(variant);
            // A variant with no bark mesh is skipped. Its index is still used up, so names and
            // yaws stay tied to the array index.
            if (barkMesh is null) continue;
            Material barkMat = TreeMaterial.BarkMaterial(variant);
            Material leafMat = TreeMaterial.LeafMaterial(variant);
            var pivot = new Node3D
            {
                Name = $"MenuTree_{i}",
                Position = TreePositions[i],
                Scale = Vector3.One * TreeScales[i],
                Rotation = new Vector3(0f, i * 1.37f % 6.28f, 0f)
            };
            treeRoot.AddChild(pivot);
            pivot.AddChild(new MeshInstance3D { Name = "Bark", Mesh = barkMesh, MaterialOverride = barkMat });
            // Leaves are optional; bark alone is a valid tree.
            if (leafMesh is not null && leafMat is not null)
                pivot.AddChild(new MeshInstance3D { Name = "Leaves", Mesh = leafMesh, MaterialOverride = leafMat });
            yield return $"tree {i}";
        }
    }

    private void OnCharacterSelectionChanged(CharacterProfile profile)
    {
        // A toggled body part (a tail, a horn) must reach an already-built campsite.
        Callable.From(RefreshSurvivor).CallDeferred();
    }

    /// <summary>
    /// Respawns the campsite survivor from the current save slot: body, look and the worn
    /// garments, placed again facing the camera. Cheap, so it also runs whenever a tail is
    /// toggled, but only while a campsite exists.
    /// </summary>
    public void RefreshSurvivor()
    {
        // Runs every survivor step at once in this call, with no frame splitting.
        if (_campsiteNode != null)
            foreach (string step in SpawnSurvivorSteps(_campsiteNode)) { }
    }

    private System.Collections.Generic.IEnumerable<string> SpawnSurvivorSteps(Node3D campsite)
    {
        // Clears all survivor and fidget state before respawning. The shorter 2.8 s first gap
        // brings the first fidget sooner than the later 7..13 s gaps.
        if (_survivorNode is not null) _survivorNode.QueueFree();
        _survivorNode = null;
        _survivorAnimPlayer = null;
        _survivorGaze = null;
        _fidgetClips.Clear();
        _clipLengths.Clear();
        _activeFidget = null;
        _idleTimer = 0f;
        _fidgetRemaining = 0f;
        _nextFidgetAt = 2.8f;

        CharacterProfile profile = CharacterStore.Selected;
        // `--menu-demo-survivor` drops a demo survivor at the campsite for look-development.
        if (profile is null && Array.IndexOf(OS.GetCmdlineUserArgs(), "--menu-demo-survivor") >= 0)
            profile = new CharacterProfile { Id = "demo", Name = "Freja", Body = BodyType.Female, Look = Appearance.Default(BodyType.Female) };
        if (profile is null) yield break;

        _survivorNode = CharacterModel.Instantiate(profile.Body);
        if (_survivorNode is null) yield break;
        Node3D characterRoot = _survivorNode;
        yield return "survivor body";
        // After every yield, a changed _survivorNode means a newer spawn, such as a deferred
        // RefreshSurvivor during a frame-chunked build, has taken over, so this run stops.
        if (_survivorNode != characterRoot) yield break;

        // Look first, gear after.
        profile.Look.ApplyTo(characterRoot);
        yield return "survivor look";
        if (_survivorNode != characterRoot) yield break;
        var worn = CharacterModel.SavedWorn(profile);
        // The garment list is materialized once so the loop below can yield between garments.
        var garmentPaths = Outfit.GarmentPaths(characterRoot, worn).ToList();
        foreach (string path in garmentPaths)
        {
            Outfit.WarmGarment(path);
            yield return $"survivor garment {path.GetBaseDir().GetFile()}";
        }
        if (_survivorNode != characterRoot) yield break;
        CharacterModel.Wear(characterRoot, worn);
        yield return "survivor clothes";
        // Here the root was never parented, so a superseded run frees it itself.
        if (_survivorNode != characterRoot) { if (GodotObject.IsInstanceValid(characterRoot)) characterRoot.QueueFree(); yield break; }
        _survivorNode.Name = "SurvivorCharacter";
        campsite.AddChild(_survivorNode);

        // Stand at the survivor offset, turned to face the camera.
        Vector3 standWorld = ResolveCampOffsetWorld(MenuSurvivorOffset);
        // The world position is converted into campsite-local space through the inverse of the
        // campsite transform.
        _survivorNode.Position = campsite.Transform.AffineInverse() * standWorld;
        Vector3 toCamera = MainCameraPosition - standWorld;
        // atan2(dx, dz) turns the model's +Z toward the camera; a camera straight along +X gives
        // pi/2. Subtracting CampYaw makes the angle campsite-local, which is correct when the
        // campsite node is turned by CampYaw.
        _survivorNode.Rotation = new Vector3(0f, Mathf.Atan2(toCamera.X, toCamera.Z) - CampYaw, 0f);
        yield return "survivor model";
        if (_survivorNode != characterRoot) yield break;

        foreach (string step in LoadSurvivorAnimationSteps(characterRoot)) yield return step;
        if (_survivorNode != characterRoot) yield break;
        Skeleton3D skeleton = FindChildNode<Skeleton3D>(characterRoot);
        if (skeleton is not null)
        {
            // The head aim hangs under the skeleton and turns at most 45 degrees. _Process feeds
            // it the camera position.
            _survivorGaze = new HeadAimPose { Name = "MenuGaze", Influence = 1f, Ease = 4f, MaxTurn = Mathf.DegToRad(45f) };
            skeleton.AddChild(_survivorGaze);
        }
    }

    private System.Collections.Generic.IEnumerable<string> LoadSurvivorAnimationSteps(Node3D characterRoot)
    {
        // Without a skeleton, no player or clips are created, and the survivor stays in its rest
        // pose.
        Skeleton3D skeleton = FindChildNode<Skeleton3D>(characterRoot);
        if (skeleton is null) yield break;
        // Track paths are made relative to the character root because the player is added directly
        // under it.
        string skeletonPath = characterRoot.GetPathTo(skeleton);
        var library = new AnimationLibrary();
        var fidgets = new List<string>();
        // Each clip loads in its own step so the import cost spreads across frames.
        AddRetargetedClip(library, IdleClipName, IdleClipPath, skeleton, skeletonPath, loop: true);
        yield return "survivor idle clip";
        // Each clip step re-checks that this survivor is still current and alive before importing
        // the next clip.
        if (_survivorNode != characterRoot || !GodotObject.IsInstanceValid(characterRoot)) yield break;
        if (AddRetargetedClip(library, StretchClipName, StretchClipPath, skeleton, skeletonPath, loop: false))
            fidgets.Add(StretchClipName);
        yield return "survivor stretch clip";
        if (_survivorNode != characterRoot || !GodotObject.IsInstanceValid(characterRoot)) yield break;
        if (AddRetargetedClip(library, LookClipName, LookClipPath, skeleton, skeletonPath, loop: false))
            fidgets.Add(LookClipName);
        yield return "survivor look clip";
        if (_survivorNode != characterRoot || !GodotObject.IsInstanceValid(characterRoot)) yield break;
        var player = new AnimationPlayer { Name = "MenuAnimPlayer" };
        characterRoot.AddChild(player);
        // The empty library name is the default library, so clips play by their bare names.
        player.AddAnimationLibrary(string.Empty, library);
        // Idle starts only if it loaded. The fidgets are published last, so
        // UpdateSurvivorAnimation sees them only with a player in place.
        if (player.HasAnimation(IdleClipName)) player.Play(IdleClipName);
        _survivorAnimPlayer = player;
        _fidgetClips.AddRange(fidgets);
    }

    /// <summary>
    /// Loads a Mixamo or Mesh2Motion animation scene and retargets its first clip onto
    /// the survivor skeleton under the given clip name.
    /// </summary>
    private bool AddRetargetedClip(AnimationLibrary library, string clipName, string clipPath,
        Skeleton3D skeleton, string skeletonPath, bool loop)
    {
        // A missing file is logged and reported as not added, so that fidget is left out of the
        // rotation.
        if (!ResourceLoader.Exists(clipPath))
        {
            GD.PrintErr($"[MenuTerrain] Clip path missing: {clipPath}");
            return false;
        }
        var clipScene = GD.Load<PackedScene>(clipPath);
        if (clipScene == null) return false;
        // The donor is instantiated only to reach its AnimationPlayer; it is freed at the end
        // either way.
        Node donor = clipScene.Instantiate();
        AnimationPlayer donorPlayer = FindChildNode<AnimationPlayer>(donor);
        bool added = false;
        if (donorPlayer != null)
        {
            // Only the first animation found, across libraries in order, is taken.
            foreach (StringName libraryName in donorPlayer.GetAnimationLibraryList())
            {
                AnimationLibrary donorLibrary = donorPlayer.GetAnimationLibrary(libraryName);
                foreach (StringName animName in donorLibrary.GetAnimationList())
                {
                    Animation original = donorLibrary.GetAnimation(animName);
                    // Duplicate the cached import so the retarget never mutates it.
                    if (original.Duplicate() is not Animation clip) clip = original;
                    // Looping is set per use: idle loops and fidgets play once.
                    clip.LoopMode = loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
                    HumanoidClip.Retarget(clip, skeleton, skeletonPath);
                    library.AddAnimation(clipName, clip);
                    // The recorded length later times the fidget's end.
                    _clipLengths[clipName] = (float)clip.Length;
                    added = true;
                    break;
                }
                if (added) break;
            }
        }
        donor.QueueFree();
        return added;
    }

    private void UpdateSurvivorAnimation(float dt)
    {
        // No player or no fidgets means idle just loops and none of this runs.
        if (_survivorAnimPlayer == null || _fidgetClips.Count == 0) return;
        if (_activeFidget is not null)
        {
            // When the countdown ends, a new gap is drawn, for example 7 + 0.5 * 6 = 10 s, and
            // idle is blended back in.
            _fidgetRemaining -= dt;
            if (_fidgetRemaining <= 0f)
            {
                _activeFidget = null;
                _idleTimer = 0f;
                _nextFidgetAt = FidgetAfterMin + (float)_dice.NextDouble() * (FidgetAfterMax - FidgetAfterMin);
                if (_survivorAnimPlayer.HasAnimation(IdleClipName))
                    _survivorAnimPlayer.Play(IdleClipName, AnimBlendSeconds);
            }
            return;
        }
        _idleTimer += dt;
        if (_idleTimer < _nextFidgetAt) return;
        // Round robin: with both fidgets loaded, stretch and look alternate.
        string clip = _fidgetClips[_fidgetIndex % _fidgetClips.Count];
        _fidgetIndex++;
        _activeFidget = clip;
        float duration = _clipLengths.TryGetValue(clip, out float length) ? length : 3f;
        // The fidget ends 0.15 s before the clip does, so the idle blend starts while the clip is
        // still moving, with a 0.5 s floor. A 4.2 s clip gives 4.05 s, and a missing length gives
        // 2.85 s.
        _fidgetRemaining = MathF.Max(duration - 0.15f, 0.5f);
        _survivorAnimPlayer.Play(clip, AnimBlendSeconds);
    }

    /// <summary>
    /// Depth-first pre-order search that includes the root itself and returns the first match or
    /// null.
    /// </summary>
    private static T FindChildNode<T>(Node root) where T : Node
    {
        if (root is T direct) return direct;
        foreach (Node child in root.GetChildren())
        {
            T found = FindChildNode<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Resolve a local camp-right+camp-forward offset (camp-centre coords) into the
    /// world-space position where that offset should land. Used by tent + campfire
    /// + survivor so they share one frame around the camp->Monolith axis.
    ///
    /// Formula: forward = (Monolith - Camp).normalized in the XZ plane; with +Y up
    /// the right vector is (forward.Cross(up)).normalized.
    /// </summary>
    private Vector3 ResolveCampOffsetWorld(Vector2 rightForwardOffset)
    {
        // MonolithCoords.Y is paired with CampPosition.Z, and the camp's height is ignored, so
        // forward stays horizontal.
        Vector3 forward = new Vector3((float)(MonolithCoords.X - CampPosition.X), 0f,
                                       (float)(MonolithCoords.Y - CampPosition.Z)).Normalized();
        // A camp on top of the Monolith normalizes to zero, so Godot's Forward (0, 0, -1) is used
        // instead.
        if (forward.LengthSquared() < 1e-3f) forward = Vector3.Forward;
        // Right = forward rotated 90deg CW in the X-Z plane (camp viewer's right).
        Vector3 right = forward.Cross(Vector3.Up).Normalized();
        // The result keeps the camp's height. Example: camp at the origin and Monolith at XZ (0,
        // -100) give forward (0, 0, -1) and right (1, 0, 0), so the campfire offset (-0.25, -1.15)
        // lands at (-0.25, 0, 1.15).
        return CampPosition + right * rightForwardOffset.X + forward * rightForwardOffset.Y;
    }

    /// <summary>
    /// Visible campfire model, loaded directly from the imported .glb rather than
    /// via a .tscn wrapper.
    /// </summary>
    private void SpawnCampfireModel(Vector3 worldPos, float yaw)
    {
        // A missing model leaves only the flame node.
        if (!ResourceLoader.Exists(CampfireModelPath)) return;
        var packed = ResourceLoader.Load<PackedScene>(CampfireModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed == null) return;
        var fire = packed.Instantiate<Node3D>();
        fire.Name = "MenuCampfireModel";
        // Lifted 8 cm so the terrain does not bury the campfire base.
        fire.Position = worldPos + new Vector3(0f, 0.08f, 0f);
        // Turned +0.45 rad (≈ 26°) off the camp yaw.
        fire.Rotation = new Vector3(0f, yaw + 0.45f, 0f);
        // Materials are replaced before the model joins the tree.
        fire.Scale = new Vector3(1.25f, 1.25f, 1.25f);
        TuneCampfireMaterials(fire);
        AddChild(fire);
    }

    /// <summary>
    /// The injected campsite scene still carries its authored fire mesh; the
    /// runtime campfire model and flame are the single hearth. Remove that baked
    /// ash/charred-wood surface so fog cannot reveal a second, older fire.
    /// </summary>
    private static void StripCampsiteFirepit(Node root)
    {
        // Any mesh under the campsite with more than two surfaces keeps only surfaces 0 and 1,
        // each with its material. A four-surface mesh drops its last two.
        if (root is MeshInstance3D mi && mi.Mesh is ArrayMesh mesh && mesh.GetSurfaceCount() > 2)
        {
            var hearth = new ArrayMesh();
            for (int surface = 0; surface < 2; surface++)
            {
                Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
                Mesh.PrimitiveType primitive = mesh.SurfaceGetPrimitiveType(surface);
                Material material = mesh.SurfaceGetMaterial(surface);
                hearth.AddSurfaceFromArrays(primitive, arrays);
                if (material is not null) hearth.SurfaceSetMaterial(surface, material);
            }
            mi.Mesh = hearth;
        }
        // Recurses through the whole subtree, so nested meshes are stripped too.
        foreach (Node child in root.GetChildren()) StripCampsiteFirepit(child);
    }

    /// <summary>
    /// Replaces every surface of the campfire model with a plain matte, non-metallic
    /// material: dark wood for the firewood (surface 1 or a "wood" material), grey stone
    /// for the rest.
    /// </summary>
    private static void TuneCampfireMaterials(Node root)
    {
        if (root is MeshInstance3D mi && mi.Mesh != null)
        {
            for (int surface = 0; surface < mi.Mesh.GetSurfaceCount(); surface++)
            {
                // The material name decides the wood test. Surface 1 counts as firewood regardless
                // of name.
                Material source = mi.Mesh.SurfaceGetMaterial(surface) ?? mi.GetActiveMaterial(surface);
                string content = ((source?.ResourceName) ?? string.Empty).ToString();
                bool firewood = surface == 1 || content.Contains("wood", StringComparison.OrdinalIgnoreCase);
                var fallback = new StandardMaterial3D
                {
                    AlbedoColor = firewood
                        ? new Color(0.32f, 0.20f, 0.12f, 1f)
                        : new Color(0.36f, 0.38f, 0.41f, 1f),
                    Roughness = firewood ? 0.88f : 0.84f,
                    Metallic = 0f
                };
                // Each surface gets its own new material, so no two surfaces share an override.
                mi.SetSurfaceOverrideMaterial(surface, fallback);
            }
        }
        foreach (Node child in root.GetChildren()) TuneCampfireMaterials(child);
    }

    /// <summary>
    /// Recolors each surface by object and material name, with precedence gold, then fire, charred,
    /// fabric, log, and plain stone for the rest. It recurses through all children and is also
    /// applied to the campsite.
    /// </summary>
    private static void TuneMonolithMaterials(Node root)
    {
        if (root is MeshInstance3D mi && mi.Mesh != null)
        {
            string objName = ((root.Name).ToString());
            string parentPath = root.GetParent()?.Name.ToString() ?? string.Empty;
            // Meshes named after the Monolith or parented to one have surface 1 forced to gold.
            bool forcedMonolith = objName.Contains("Monolith", StringComparison.OrdinalIgnoreCase)
                || parentPath.Contains("Monolith", StringComparison.OrdinalIgnoreCase);
            for (int surface = 0; surface < mi.Mesh.GetSurfaceCount(); surface++)
            {
                StandardMaterial3D srcMat = (mi.Mesh.SurfaceGetMaterial(surface) ?? mi.GetActiveMaterial(surface)) as StandardMaterial3D;
                // The source is duplicated so shared material resources stay untouched. A surface
                // without a StandardMaterial3D, such as one with a ShaderMaterial, gets a fresh
                // StandardMaterial3D instead.
                StandardMaterial3D mat = srcMat != null ? (StandardMaterial3D)srcMat.Duplicate() : new StandardMaterial3D();
                var name = (mat.ResourceName ?? string.Empty).ToString();
                // If the working copy has no name, the mesh's own surface material name is tried.
                if (string.IsNullOrEmpty(name))
                {
                    Material rawMat = mi.Mesh.SurfaceGetMaterial(surface);
                    if (rawMat != null) name = (rawMat.ResourceName ?? string.Empty).ToString();
                }
                bool isGold = objName.Contains("Rune", StringComparison.OrdinalIgnoreCase)
                           || objName.Contains("Portal", StringComparison.OrdinalIgnoreCase)
                           || objName.Contains("Gold", StringComparison.OrdinalIgnoreCase)
                           || name.Contains("Rune", StringComparison.OrdinalIgnoreCase)
                          || name.Contains("Gold", StringComparison.OrdinalIgnoreCase)
                          || name.Contains("Portal", StringComparison.OrdinalIgnoreCase)
                          || (forcedMonolith && surface == 1);
                bool isFire = objName.Contains("Ember", StringComparison.OrdinalIgnoreCase)
                           || objName.Contains("Fire", StringComparison.OrdinalIgnoreCase)
                           || name.Contains("Ember", StringComparison.OrdinalIgnoreCase)
                           || name.Contains("Fire", StringComparison.OrdinalIgnoreCase);
                bool isLog = objName.Contains("Log", StringComparison.OrdinalIgnoreCase)
                          || objName.Contains("Bench", StringComparison.OrdinalIgnoreCase)
                          || objName.Contains("Pole", StringComparison.OrdinalIgnoreCase)
                          || name.Contains("Wood", StringComparison.OrdinalIgnoreCase);
                bool isFabric = objName.Contains("Fabric", StringComparison.OrdinalIgnoreCase)
                             || name.Contains("Fabric", StringComparison.OrdinalIgnoreCase)
                             || name.Contains("Bedroll", StringComparison.OrdinalIgnoreCase)
                             || objName.Contains("Tent", StringComparison.OrdinalIgnoreCase);
                // Charred is matched only on the material name, never on the object name.
                bool isCharred = name.Contains("Charred", StringComparison.OrdinalIgnoreCase);
                if (isGold)
                {
                    mat.AlbedoColor = new Color(1.0f, 0.85f, 0.40f, 1.0f);
                    mat.EmissionEnabled = true;
                    mat.Emission = new Color(1.0f, 0.72f, 0.22f, 1.0f);
                    mat.EmissionEnergyMultiplier = 5.2f;
                    mat.Roughness = 0.20f;
                    mat.Metallic = 0.50f;
                }
                else if (isFire)
                {
                    mat.AlbedoColor = new Color(1.0f, 0.55f, 0.15f, 1.0f);
                    mat.EmissionEnabled = true;
                    mat.Emission = new Color(1.0f, 0.5f, 0.1f, 1.0f);
                    mat.EmissionEnergyMultiplier = 6.0f;
                }
                else if (isCharred)
                {
                    mat.AlbedoColor = new Color(0.08f, 0.07f, 0.07f, 1.0f);
                    mat.Roughness = 0.92f;
                    mat.Metallic = 0.0f;
                }
                else if (isFabric)
                {
                    mat.AlbedoColor = new Color(0.25f, 0.27f, 0.24f, 1.0f);
                    mat.Roughness = 0.90f;
                    mat.Metallic = 0.0f;
                    // Culling is off so fabric shows from both sides.
                    mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                }
                else if (isLog)
                {
                    mat.AlbedoColor = new Color(0.30f, 0.20f, 0.13f, 1.0f);
                    mat.Roughness = 0.85f;
                    mat.Metallic = 0.0f;
                }
                else
                {
                    // The default stone gets a rim light on top of a slightly metallic grey.
                    mat.AlbedoColor = new Color(0.28f, 0.32f, 0.37f, 1f);
                    mat.Roughness = 0.62f;
                    mat.Metallic = 0.15f;
                    mat.RimEnabled = true;
                    mat.Rim = 0.9f;
                    mat.RimTint = 0.5f;
                }
                mi.SetSurfaceOverrideMaterial(surface, mat);
            }
        }

        // Recursion makes the whole subtree use these rules, whatever depth the meshes sit at.
        foreach (Node child in root.GetChildren())
            TuneMonolithMaterials(child);
    }
}
