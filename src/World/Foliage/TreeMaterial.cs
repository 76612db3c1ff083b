using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Materials, meshes and measurements for the static tree library: five birch,
/// five maple and ten dead Quaternius bodies (ordinals 0..19), plus three fir
/// and three pine conifer bodies (ordinals 20..25). Each species family gets
/// its own bark and leaf <see cref="ShaderMaterial"/> built from Tree.gdshader;
/// bark uses a cull_back variant of that shader.
///
/// The class also owns the tree draw range: <see cref="SetRange"/> sets the
/// operator's range, and <see cref="FollowTravel()"/> shrinks it while the
/// player travels fast and lets it grow back once calm, raising
/// <see cref="RangeChanged"/> whenever the stream range moves.
/// </summary>

public static class TreeMaterial
{
    internal const string NatureRoot = "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022";
    const string GltfRoot = NatureRoot + "/glTF";
    const string TexRoot = NatureRoot + "/Textures";

    const string BirchBarkTex   = GltfRoot + "/BirchTree_Bark.jpg";
    const string BirchBarkNorm  = TexRoot + "/BirchTree_Bark_Normal.png";
    const string BirchLeafTex   = GltfRoot + "/BirchTree_Leaves.png";

    const string MapleBarkTex   = GltfRoot + "/MapleTree_Bark.jpg";
    const string MapleBarkNorm  = TexRoot + "/MapleTree_Bark_Normal.png";
    const string MapleLeafTex   = GltfRoot + "/MapleTree_Leaves_BW.png";

    const string DeadBarkTex    = GltfRoot + "/NormalTree_Bark.jpg";
    const string DeadBarkNorm   = TexRoot + "/NormalTree_Bark_Normal.png";

    /// <summary>res:// root the conifer glbs live under.</summary>
    internal const string ConiferRoot = "res://Assets/Nature/Zalteno/Conifers";

    // The conifers use the PineTree bark and leaf textures.
    const string PineBarkTex    = GltfRoot + "/PineTree_Bark.jpg";
    const string PineBarkNorm   = GltfRoot + "/PineTree_Bark_Normal.png";
    const string PineLeafTex    = GltfRoot + "/PineTree_Leaves.png";

    const string ShaderPath = "res://Assets/Shaders/Foliage/Tree.gdshader";

    /// <summary>
    /// End-grain texture for cut logs. Loaded lazily — without the asset the
    /// log material keeps no end texture.
    /// </summary>
    public const string EndGrainPath = "res://Assets/Surfaces/EndGrain/albedo.png";

    /// <summary>Number of leafy bodies: ten birch/maple plus six conifers.</summary>
    public const int LeafyCount = 16;

    static ShaderMaterial _birchBark, _birchLeaf;
    static ShaderMaterial _mapleBark, _mapleLeaf;
    static ShaderMaterial _deadBark;
    static ShaderMaterial _pineBark, _pineLeaf;
    // _barkShader is the cull_back variant of Tree.gdshader, built lazily by Build() for bark only.
    static Shader _barkShader;
    static Texture2D _saplingBendMap;
    static int _saplingBendCount = 0;

    public const float DefaultFadeEnd = 150f;
    public const float TravelStep = 12f;
    public const float FadeBand = 45f;
    public const float CalmDownSeconds = 1.5f;
    public const float CalmSpeedThreshold = 22f;
    public const float GlideRateShrink = 65f;
    public const float GlideRateGrow = 35f;
    const float NormalMergeAngle = 60f;

    static readonly StringName ParamFadeStart = "fade_start";
    static readonly StringName ParamFadeEnd = "fade_end";

    /// <summary>The end-grain texture, or null when the asset is missing.</summary>
    public static Texture2D EndGrain => ResourceLoader.Exists(EndGrainPath)
        ? ResourceLoader.Load<Texture2D>(EndGrainPath)
        : null;

    public static float FadeEnd { get; private set; } = DefaultFadeEnd;

    /// <summary>The world's current stream/cull range for trees.</summary>
    public static float StreamRange { get; private set; } = DefaultFadeEnd;

    /// <summary>The operator's own range — what SetRange sets. Travel-driven
    /// retraction works down from this and back up to it.</summary>
    public static float BaseFadeEnd { get; private set; } = DefaultFadeEnd;

    /// <summary>When false, <see cref="FollowTravel(float)"/> holds the range at
    /// <see cref="BaseFadeEnd"/>.</summary>
    public static bool TravelFollows { get; set; } = true;

    static bool _impostorsOnlyFlight;

    /// <summary>True while travel has dropped trees to impostors only.</summary>
    public static bool ImpostorsOnlyFlight => _impostorsOnlyFlight;

    /// <summary>Where the far fade begins, <see cref="FadeBand"/> before
    /// <see cref="FadeEnd"/>.</summary>
    public static float FadeStart => Mathf.Max(0f, FadeEnd - FadeBand);

    /// <summary>Raised when the stream range changes.</summary>
    public static event Action RangeChanged;

    /// <summary>Set the operator's range (clamped to 60..400 m) and snap to it.</summary>
    public static void SetRange(float fadeEnd)
    {
        BaseFadeEnd = Mathf.Clamp(fadeEnd, 60f, 400f);
        _impostorsOnlyFlight = false;
        // The calm timer is refilled so that leftover travel state cannot hold back the next
        // growth.
        _calmSeconds = CalmDownSeconds;
        SnapHandover(BaseFadeEnd);
    }

    /// <summary>Follow travel using the last frame's delta time.</summary>
    public static void FollowTravel()
    {
        FollowTravel(TravelDetail.LastDt);
    }

    static float _calmSeconds = CalmDownSeconds;

    public static void FollowTravel(float dt)
    {
        if (!TravelFollows)
        {
            _impostorsOnlyFlight = false;
            _calmSeconds = CalmDownSeconds;
            // The snap happens only when something is off the base range. Calling this every frame
            // with travel-follow disabled then raises RangeChanged just once.
            if (!Mathf.IsEqualApprox(FadeEnd, BaseFadeEnd) || !Mathf.IsEqualApprox(StreamRange, BaseFadeEnd))
                SnapHandover(BaseFadeEnd);
            return;
        }

        float speed = TravelDetail.Speed;
        float agl   = TravelDetail.Height;
        // The previous impostors-only state is passed back in, so the decision can depend on what
        // it was last frame.
        _impostorsOnlyFlight = TravelDetail.ShouldUseTreeImpostorsOnly(speed, agl, _impostorsOnlyFlight);
        float target = _impostorsOnlyFlight ? 0f
            : TravelDetail.TreeRangeNow(BaseFadeEnd);
        // A negative dt is treated as zero and never moves the range backwards.
        float step   = Mathf.Max(dt, 0f);

        // Shrinking follows the target straight away.
        if (target < FadeEnd - 0.01f)
        {
            _calmSeconds = 0f;
            ApplySmoothFade(Mathf.MoveToward(FadeEnd, target, GlideRateShrink * step), growing: false);
            return;
        }

        // Growing waits while the player is still fast.
        if (target > FadeEnd + 0.01f && speed > CalmSpeedThreshold)
        {
            _calmSeconds = 0f;
            return;
        }

        // Growing resumes once speed has stayed low for CalmDownSeconds.
        if (target > FadeEnd + 0.01f)
            _calmSeconds = Mathf.Min(_calmSeconds + step, CalmDownSeconds);
        else if (speed <= CalmSpeedThreshold)
            _calmSeconds = Mathf.Min(_calmSeconds + step, CalmDownSeconds);
        if (target <= FadeEnd + 0.01f)
            return;
        if (_calmSeconds < CalmDownSeconds)
            return;

        // At GlideRateGrow (35 m/s), regrowing from 0 to 150 m takes about 4.3 s after the 1.5 s
        // calm delay.
        ApplySmoothFade(Mathf.MoveToward(FadeEnd, target,
            GlideRateGrow * step), growing: true);
    }

    static void SnapHandover(float fadeEnd)
    {
        // Zero stays zero for the impostors-only state. Any other value is held to the 60..400 m
        // operator range.
        fadeEnd = fadeEnd <= 0.5f ? 0f : Mathf.Clamp(fadeEnd, 60f, 400f);
        // This must be worked out before FadeEnd and StreamRange are overwritten. RangeChanged
        // fires only when either of them actually moves.
        bool changedStream = !Mathf.IsEqualApprox(fadeEnd, FadeEnd)
            || !Mathf.IsEqualApprox(fadeEnd, StreamRange);
        FadeEnd = fadeEnd;
        StreamRange = fadeEnd;
        PushShaderRange();
        if (changedStream)
            RangeChanged?.Invoke();
    }

    /// <summary>Moves the fade range; the stream range follows in steps of
    /// <see cref="TravelStep"/>, and jumps straight to zero or to
    /// <see cref="BaseFadeEnd"/> when the fade reaches either.</summary>
    static void ApplySmoothFade(float nextFadeEnd, bool growing)
    {
        // The minimum here is 0, not 60, so a glide can pass through ranges that SetRange would
        // reject. Anything at or below 0.5 m counts as zero.
        nextFadeEnd = nextFadeEnd <= 0.5f
            ? 0f
            : Mathf.Clamp(nextFadeEnd, 0f, 400f);
        if (Mathf.IsEqualApprox(nextFadeEnd, FadeEnd))
            return;

        FadeEnd = nextFadeEnd;
        PushShaderRange();

        // While growing, the stream range runs ahead of the fade in whole TravelSteps, capped at
        // BaseFadeEnd. For example, a fade of 100 gives Ceil(100 / 12) * 12 = 108. While
        // shrinking, it simply takes the new fade value.
        float wanted = growing
            ? Mathf.Min(BaseFadeEnd,
                Mathf.Ceil(FadeEnd / TravelStep) * TravelStep)
            : FadeEnd;
        // The stream range moves only when the fade reaches 0, reaches BaseFadeEnd, or drifts a
        // full TravelStep (12 m) away. This keeps RangeChanged to a few events per glide instead
        // of one every frame.
        if ((Mathf.IsEqualApprox(FadeEnd, 0f) && !Mathf.IsEqualApprox(StreamRange, 0f))
            || (Mathf.IsEqualApprox(FadeEnd, BaseFadeEnd)
                && !Mathf.IsEqualApprox(StreamRange, BaseFadeEnd))
            || Mathf.Abs(wanted - StreamRange) >= TravelStep)
        {
            StreamRange = wanted;
            RangeChanged?.Invoke();
        }
    }

    static void PushShaderRange()
    {
        float start = FadeStart;
        foreach (ShaderMaterial mat in new[] { _birchBark, _birchLeaf, _mapleBark, _mapleLeaf, _deadBark, _pineBark, _pineLeaf })
        {
            // Materials are built lazily, so any of them may still be null.
            mat?.SetShaderParameter(ParamFadeStart, start);
            mat?.SetShaderParameter(ParamFadeEnd, FadeEnd);
        }

        ShaderMaterial atlasMat = TreeImpostorAtlas.Material;
        if (atlasMat != null)
        {
            atlasMat.SetShaderParameter(ParamFadeStart, start);
            atlasMat.SetShaderParameter(ParamFadeEnd, FadeEnd);
        }
    }

    /// <summary>
    /// Caches the sapling bend map and count so materials built later bind
    /// them from the start, and binds them on the materials that already exist.
    /// </summary>
    public static void SetSaplingBends(Texture2D map, int count)
    {
        _saplingBendMap = map;
        _saplingBendCount = count;
        foreach (ShaderMaterial mat in new[] { _birchBark, _birchLeaf,
            _mapleBark, _mapleLeaf, _deadBark, _pineBark, _pineLeaf })
        {
            if (mat == null)
                continue;
            mat.SetShaderParameter("sapling_bend_count", (float)count);
            if (map != null)
                mat.SetShaderParameter("sapling_bend_map", map);
        }
    }

    // --- meshes and their measurements ------------------------------------

    // Per-mesh height and trunk radius, indexed by MeshIndex.
    static readonly float[] Heights    = { 5.45f, 7.57f, 5.75f,  4.21f,  5.52f,  6.64f, 6.71f, 6.99f, 3.59f,  7.28f,
                                           6.20f, 6.20f, 4.96f,  4.61f,  2.60f,  6.41f, 6.31f, 6.28f, 3.30f,  7.13f,
                                           6.82f, 7.75f, 5.71f,  8.80f,  7.72f,  9.69f };
    /// <summary>
    /// Heights, TrunkRadii and Sources must each hold MeshIndex.Count entries in MeshIndex order.
    /// </summary>
    static readonly float[] TrunkRadii = { 0.166f, 0.147f, 0.166f, 0.129f, 0.173f, 0.338f, 0.398f, 0.338f, 0.148f, 0.338f,
                                           0.232f, 0.236f, 0.285f, 0.183f, 0.555f, 0.338f, 0.398f, 0.338f, 0.148f, 0.338f,
                                           0.252f, 0.276f, 0.216f, 0.288f, 0.264f, 0.312f };

    // Source file names, indexed by MeshIndex.
    static readonly string[] Sources =
    {
        "BirchTree_1", "BirchTree_2", "BirchTree_3", "BirchTree_4", "BirchTree_5",
        "MapleTree_1", "MapleTree_2", "MapleTree_3", "MapleTree_4", "MapleTree_5",
        "DeadTree_1", "DeadTree_2", "DeadTree_3", "DeadTree_4", "DeadTree_5",
        "DeadTree_6", "DeadTree_7", "DeadTree_8", "DeadTree_9", "DeadTree_10",
        "Fir_1", "Fir_2", "Fir_3", "Pine_1", "Pine_2", "Pine_3",
    };

    static readonly (Mesh bark, Mesh leaf)?[] _meshPairs = new (Mesh bark, Mesh leaf)?[MeshIndex.Count];
    static readonly (Vector3 center, float radius)?[] _crowns = new (Vector3 center, float radius)?[MeshIndex.Count];
    static readonly Dictionary<ShaderMaterial, ShaderMaterial> _logMaterials = new();

    /// <summary>
    /// Indexes into the parallel arrays above — the global tree-ordinal space.
    /// </summary>
    public static class MeshIndex
    {
        public const int BirchFirst = 0, BirchLast = 4;   // BirchTree_1..5
        public const int MapleFirst = 5, MapleLast = 9;   // MapleTree_1..5
        // Dead ordinals are 1:1 — strictly sequential:
        //   10..19 = DeadTree_1..10.
        public const int DeadFirst = 10, DeadLast = 19;
        // 20..22 are Fir_1..3; 23..25 are Pine_1..3.
        public const int FirFirst = 20, FirLast = 22;
        public const int PineFirst = 23, PineLast = 25;
        public const int Count = 26;
    }

    /// <summary>Is this mesh a leaf body (birch, maple or conifer)?</summary>
    public static bool IsLeafy(int meshIndex) => meshIndex <= MeshIndex.BirchLast + 5
        || IsConifer(meshIndex);

    /// <summary>Is this mesh one of the conifer bodies (Fir_1..3, Pine_1..3)?</summary>
    public static bool IsConifer(int meshIndex) => meshIndex >= MeshIndex.FirFirst
        && meshIndex <= MeshIndex.PineLast;

    /// <summary>Is this mesh one of the dead tree bodies?</summary>
    public static bool IsDead(int meshIndex) => meshIndex >= MeshIndex.DeadFirst
        && meshIndex <= MeshIndex.DeadLast;

    /// <summary>Maps a leafy mesh index onto the dense 0..15 leafy ordinal space.</summary>
    public static int LeafyOrdinal(int meshIndex) => meshIndex > MeshIndex.MapleLast
        ? meshIndex - MeshIndex.FirFirst + MeshIndex.MapleLast + 1
        : meshIndex;

    /// <summary>Inverse of <see cref="LeafyOrdinal"/>.</summary>
    public static int LeafyAt(int ordinal) => ordinal > MeshIndex.MapleLast
        ? ordinal - (MeshIndex.MapleLast + 1) + MeshIndex.FirFirst
        : ordinal;

    public static float HeightOf(int meshIndex) => Heights[meshIndex];

    public static float TrunkRadiusOf(int meshIndex) => TrunkRadii[meshIndex];

    public static string SourcePathOf(int meshIndex) => IsConifer(meshIndex)
        ? ConiferRoot + "/" + Sources[meshIndex] + ".glb"
        : GltfRoot + "/" + Sources[meshIndex] + ".gltf";

    /// <summary>Bark and leaf meshes of a tree, loaded once; a missing bark
    /// mesh is replaced by a box.</summary>
    public static (Mesh bark, Mesh leaf) MeshesOf(int meshIndex)
    {
        // A failed load is cached as (null, null), so a missing file is not retried until Reload.
        // The fallback box is not cached, so each call returns a new BoxMesh.
        if (_meshPairs[meshIndex] is { } cached)
            return (cached.bark ?? FallbackMesh, cached.leaf);

        (Mesh bark, Mesh leaf) = LoadTree(SourcePathOf(meshIndex));
        _meshPairs[meshIndex] = (bark, leaf);
        return (bark ?? FallbackMesh, leaf);
    }

    /// <summary>Centre and radius of the leaf crown, from the leaf mesh's bounds.</summary>
    public static (Vector3 center, float radius) CrownOf(int meshIndex)
    {
        if (_crowns[meshIndex] is { } cached)
            return cached;

        (Vector3 center, float radius) crown = (Vector3.Zero, 0f);
        Mesh leaf = MeshesOf(meshIndex).leaf;
        if (leaf != null)
        {
            Aabb box = leaf.GetAabb();
            // The radius is 0.425 times the wider horizontal extent. A 6 m wide crown gives 2.55
            // m. Dead trees have no leaf mesh and cache a zero crown.
            crown = (box.GetCenter(), 0.425f * Mathf.Max(box.Size.X, box.Size.Z));
        }
        _crowns[meshIndex] = crown;
        return crown;
    }

    public static Material BarkMaterial(int meshIndex)
    {
        if (IsConifer(meshIndex))
        {
            if (_pineBark == null)
            {
                // Fir and pine share one bark material. Each family's tree_height is the height of
                // its first mesh, not each tree's own.
                _pineBark = Build(PineBarkTex, PineBarkNorm, false, HeightOf(MeshIndex.FirFirst));
                _pineBark.SetShaderParameter("albedo_gain", 2.4f);
                _pineBark.SetShaderParameter("lean_amount", 0.04f);
                _pineBark.SetShaderParameter("sway_amount", 0.05f);
            }
            return _pineBark;
        }
        if (meshIndex <= MeshIndex.BirchLast)
            return _birchBark ??= Build(BirchBarkTex, BirchBarkNorm, false, HeightOf(MeshIndex.BirchFirst));
        if (meshIndex <= MeshIndex.MapleLast)
        {
            if (_mapleBark == null)
            {
                _mapleBark = Build(MapleBarkTex, MapleBarkNorm, false, HeightOf(MeshIndex.MapleFirst));
                _mapleBark.SetShaderParameter("albedo_gain", 2.1f);
            }
            return _mapleBark;
        }
        if (_deadBark == null)
        {
            _deadBark = Build(DeadBarkTex, DeadBarkNorm, false, HeightOf(MeshIndex.DeadFirst));
            _deadBark.SetShaderParameter("lean_amount", 0.2f);
        }
        return _deadBark;
    }

    /// <summary>A still, double-sided copy of the bark material for cut logs,
    /// with the end-grain texture when available.</summary>
    public static Material LogMaterial(int meshIndex)
    {
        // The cast holds because BarkMaterial only returns materials made by Build.
        ShaderMaterial bark = (ShaderMaterial)BarkMaterial(meshIndex);
        // The cache is keyed by the bark material instance. Reload clears it because the bark
        // materials it points to are replaced.
        if (!_logMaterials.TryGetValue(bark, out ShaderMaterial log))
        {
            log = (ShaderMaterial)bark.Duplicate();
            // The shared Tree.gdshader is reapplied, not the cull_back bark variant, which makes
            // the log double-sided.
            Shader shader = ResourceLoader.Load<Shader>(ShaderPath);
            if (shader != null)
                log.Shader = shader;
            log.RenderPriority = 0;
            log.SetShaderParameter("lean_amount", 0f);
            log.SetShaderParameter("sway_amount", 0f);
            log.SetShaderParameter("sapling_bend_count", 0f);
            // Logs get a fixed 400..450 m fade. They are not in the PushShaderRange list, so cut
            // logs ignore travel-driven shrinking.
            log.SetShaderParameter("fade_start", 400f);
            log.SetShaderParameter("fade_end", 450f);
            Texture2D endGrain = EndGrain;
            if (endGrain != null)
            {
                log.SetShaderParameter("has_end", true);
                log.SetShaderParameter("end_albedo", endGrain);
            }
            _logMaterials[bark] = log;
        }
        return log;
    }

    /// <summary>Leaf material of a leafy body; null for dead trees.</summary>
    public static Material LeafMaterial(int meshIndex)
    {
        if (IsConifer(meshIndex))
        {
            if (_pineLeaf == null)
            {
                _pineLeaf = Build(PineLeafTex, null, true, HeightOf(MeshIndex.FirFirst));
                _pineLeaf.SetShaderParameter("lean_amount", 0.04f);
                _pineLeaf.SetShaderParameter("sway_amount", 0.05f);
            }
            return _pineLeaf;
        }
        if (meshIndex <= MeshIndex.BirchLast)
        {
            if (_birchLeaf == null)
            {
                _birchLeaf = Build(BirchLeafTex, null, true, HeightOf(MeshIndex.BirchFirst));
                _birchLeaf.SetShaderParameter("season_strength", 1f);
            }
            return _birchLeaf;
        }
        if (meshIndex <= MeshIndex.MapleLast)
        {
            if (_mapleLeaf == null)
            {
                _mapleLeaf = Build(MapleLeafTex, null, true, HeightOf(MeshIndex.MapleFirst));
                _mapleLeaf.SetShaderParameter("season_strength", 1f);
            }
            return _mapleLeaf;
        }
        return null;
    }

    /// <summary>Every file the tree materials read.</summary>
    public static string[] MaterialFilePaths() => new[]
    {
        ShaderPath,
        BirchBarkTex, BirchBarkNorm, BirchLeafTex,
        MapleBarkTex, MapleBarkNorm, MapleLeafTex,
        DeadBarkTex, DeadBarkNorm,
        PineBarkTex, PineBarkNorm, PineLeafTex,
    };

    /// <summary>The albedo texture of a tree's bark or leaves, or null when missing.</summary>
    public static Texture2D AlbedoOf(int meshIndex, bool leaf)
    {
        string path = IsConifer(meshIndex) ? (leaf ? PineLeafTex : PineBarkTex)
            : meshIndex <= MeshIndex.BirchLast ? (leaf ? BirchLeafTex : BirchBarkTex)
            : meshIndex <= MeshIndex.MapleLast ? (leaf ? MapleLeafTex : MapleBarkTex)
            : DeadBarkTex;
        return ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path) : null;
    }

    /// <summary>Drops every cached material, mesh and crown so they are rebuilt on next use.</summary>
    public static void Reload()
    {
        _pineLeaf = null;
        _pineBark = null;
        _deadBark = null;
        _mapleLeaf = null;
        _mapleBark = null;
        _birchLeaf = null;
        _birchBark = null;
        // The sapling bend map and count are cleared too, so SetSaplingBends has to be called
        // again after Reload.
        _saplingBendMap = null;
        _saplingBendCount = 0;
        _logMaterials.Clear();
        for (int i = 0; i < _meshPairs.Length; i++)
        {
            _meshPairs[i] = null;
            _crowns[i] = null;
        }
    }

    static Mesh FallbackMesh => new BoxMesh { Size = new Vector3(0.6f, 5f, 0.6f) };

    static ShaderMaterial Build(string texturePath, string normalPath, bool isLeaf, float height)
    {
        Shader shader = ResourceLoader.Load<Shader>(ShaderPath);
        if (!isLeaf && shader != null)
        {
            if (_barkShader == null)
            {
                // The bark variant is made once by text replacement. If the shader code does not
                // contain "render_mode cull_disabled," exactly, bark keeps the same culling as
                // leaves.
                _barkShader = new Shader
                {
                    Code = shader.Code.Replace("render_mode cull_disabled,", "render_mode cull_back,"),
                };
            }
            shader = _barkShader;
        }

        var mat = new ShaderMaterial { Shader = shader };
        if (!isLeaf)
            mat.RenderPriority = -1;
        // Without the shader, the material is returned bare, with no texture, fade or bend
        // parameters.
        if (shader == null)
        {
            GD.PrintErr("TreeMaterial: " + ShaderPath + " could not be loaded.");
            return mat;
        }

        Texture2D albedo = ResourceLoader.Exists(texturePath) ? ResourceLoader.Load<Texture2D>(texturePath) : null;
        // A missing albedo sets a nil Variant, which clears the parameter.
        mat.SetShaderParameter("tree_albedo", albedo != null ? Variant.From(albedo) : default);
        if (normalPath != null && ResourceLoader.Exists(normalPath))
            mat.SetShaderParameter("tree_normal", ResourceLoader.Load<Texture2D>(normalPath));
        mat.SetShaderParameter("is_leaf", isLeaf);
        mat.SetShaderParameter("tree_height", height);
        // New materials take the current fade range here, because PushShaderRange only reaches
        // materials that already existed when it ran.
        mat.SetShaderParameter(ParamFadeStart, FadeStart);
        mat.SetShaderParameter(ParamFadeEnd, FadeEnd);
        mat.SetShaderParameter("sapling_bend_count", (float)_saplingBendCount);
        if (_saplingBendMap != null)
            mat.SetShaderParameter("sapling_bend_map", _saplingBendMap);
        return mat;
    }

    static (Mesh bark, Mesh leaf) LoadTree(string path)
    {
        PackedScene scene = ResourceLoader.Load<PackedScene>(path);
        if (scene == null)
        {
            GD.PrintErr("TreeMaterial: " + path + " missing.");
            return (null, null);
        }

        Node root = scene.Instantiate();
        Mesh bark = null;
        Mesh leaf = null;
        CollectMeshes(root, ref bark, ref leaf);
        // Only the meshes are kept. The instantiated node tree is freed here so it is not left
        // orphaned.
        root.Free();
        return (bark, leaf);
    }

    static bool IsLeafName(string name) =>
        name.Contains("LEAVE") || name.Contains("LEAF") || name.Contains("FOLIAGE");

    /// <summary>Finds the first bark and first leaf mesh under a node, by node
    /// name first and material name second; multi-surface meshes are split.</summary>
    static void CollectMeshes(Node node, ref Mesh bark, ref Mesh leaf)
    {
        if (node is MeshInstance3D instance && instance.Mesh is Mesh mesh)
        {
            int surfaces = mesh.GetSurfaceCount();
            string nodeName = node.Name.ToString().ToUpperInvariant();
            bool isBark = nodeName.Contains("BARK") || nodeName.Contains("TRUNK") || nodeName.Contains("WOOD");
            bool isLeaf = IsLeafName(nodeName);
            // For a single-surface mesh, a leaf node name wins over a bark name. The material name
            // is consulted only when the node name matches neither.
            if (surfaces == 1)
            {
                if (!isBark && !isLeaf)
                {
                    string matName = mesh.SurfaceGetMaterial(0)?.ResourceName?.ToUpperInvariant();
                    if (matName != null)
                        isLeaf = IsLeafName(matName);
                }
                if (isLeaf)
                    leaf ??= mesh;
                else
                    bark ??= mesh;
            }
            else
            {
                // For a multi-surface mesh, a bark node name plays no part. Each surface is
                // classed by the node's leaf name or its own material name, and only the first
                // leaf and first bark surface are extracted.
                for (int s = 0; s < surfaces; s++)
                {
                    string matName = mesh.SurfaceGetMaterial(s)?.ResourceName?.ToUpperInvariant();
                    bool surfaceLeaf = isLeaf || (matName != null && IsLeafName(matName));
                    if (surfaceLeaf && leaf == null)
                        leaf = ExtractSurface(mesh, s);
                    else if (!surfaceLeaf && bark == null)
                        bark = ExtractSurface(mesh, s);
                }
            }
        }

        // The search is depth-first and the first match is kept, so node order in the file decides
        // which mesh is used.
        foreach (Node child in node.GetChildren())
            CollectMeshes(child, ref bark, ref leaf);
    }

    static ArrayMesh ExtractSurface(Mesh src, int surfaceIndex)
    {
        // Meshes that are not an ArrayMesh are assumed to be triangles.
        Mesh.PrimitiveType primitive = src is ArrayMesh arrayMesh
            ? arrayMesh.SurfaceGetPrimitiveType(surfaceIndex)
            : Mesh.PrimitiveType.Triangles;
        var importer = new ImporterMesh();
        importer.AddSurface(primitive, src.SurfaceGetArrays(surfaceIndex), null, null,
            src.SurfaceGetMaterial(surfaceIndex), "", 0);
        // LODs are generated only for triangle surfaces, merging normals within NormalMergeAngle
        // (60°).
        if (primitive == Mesh.PrimitiveType.Triangles)
            importer.GenerateLods(NormalMergeAngle, 0f, new Godot.Collections.Array());
        return importer.GetMesh();
    }
}
