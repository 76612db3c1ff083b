using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Material and mesh registry for the Quaternius trees.
///
/// Birch meshes    0..4    BirchTree_1..5
/// Maple meshes    5..9    MapleTree_1..5
/// Dead  meshes   10..19   DeadTree_1..10
///
/// One shared shader material per species class for bark and one for leaves; dead trees
/// have no leaf material.
/// </summary>
public static class TreeMaterial
{
    public static class MeshIndex
    {
        public const int BirchFirst = 0;
        public const int BirchLast  = 4;
        public const int MapleFirst = 5;
        public const int MapleLast  = 9;
        public const int DeadFirst  = 10;
        public const int DeadLast   = 19;
        public const int Count      = 20;
    }

    private const string NatureRoot = "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022";
    private const string GltfRoot   = NatureRoot + "/glTF";
    private const string TexRoot    = NatureRoot + "/Textures";

    private const string BirchBarkTex    = GltfRoot + "/BirchTree_Bark.jpg";
    private const string BirchBarkNorm   = TexRoot  + "/BirchTree_Bark_Normal.png";
    private const string BirchLeafTex    = GltfRoot + "/BirchTree_Leaves.png";
    private const string MapleBarkTex    = GltfRoot + "/MapleTree_Bark.jpg";
    private const string MapleBarkNorm   = TexRoot  + "/MapleTree_Bark_Normal.png";
    private const string MapleLeafTex    = GltfRoot + "/MapleTree_Leaves.png";
    private const string DeadBarkTex     = GltfRoot + "/NormalTree_Bark.jpg";
    private const string DeadBarkNorm    = TexRoot  + "/NormalTree_Bark_Normal.png";
    private const string ShaderPath      = "res://Assets/Shaders/Tree.gdshader";

    // One material per species class (not per mesh).
    private static ShaderMaterial _birchBark;   // BirchTree_1..5
    private static ShaderMaterial _birchLeaf;   // BirchTree_1..5
    private static ShaderMaterial _mapleBark;   // MapleTree_1..5
    private static ShaderMaterial _mapleLeaf;   // MapleTree_1..5
    private static ShaderMaterial _deadBark;    // DeadTree_1..10

    public static float HeightOf(int meshIndex) => Heights[meshIndex];
    public static float TrunkRadiusOf(int meshIndex) => TrunkRadii[meshIndex];

    public static (Mesh bark, Mesh leaf) MeshesOf(int meshIndex)
    {
        // A cached entry may hold a null bark mesh when the asset failed to load; the fallback box
        // is returned without caching it, so a new box is built on every such call.
        if (_meshPairs[meshIndex] is (var b, var l))
            return (b ?? FallbackMesh, l);

        (Mesh bark, Mesh leaf) = LoadTree(Sources[meshIndex]);
        _meshPairs[meshIndex] = (bark, leaf);
        return (bark ?? FallbackMesh, leaf);
    }

    /// <summary>
    /// Leaf-cluster centre (centre of the leaf mesh bounds) and the horizontal radius of the crown:
    /// 0.425 of the bound's larger horizontal extent. Cached per mesh index.
    /// </summary>
    public static (Vector3 center, float radius) CrownOf(int meshIndex)
    {
        // Entries stay null until first asked for; Reload clears them together with the mesh pairs
        // so a crown never outlives the mesh it was measured from.
        if (_crowns[meshIndex] is var (c, r)) return (c, r);

        (Vector3, float) crown = (Vector3.Zero, 0f);
        // Dead trees have no leaf mesh, so their crown stays at zero centre and zero radius.
        if (MeshesOf(meshIndex).leaf is { } leaf)
        {
            Aabb b = leaf.GetAabb();
            // Example: leaf bounds 4 wide on X and 3 on Z give a crown radius of 0.425 × 4 = 1.7,
            // centred on the bounds centre.
            crown = (b.GetCenter(), 0.425f * Mathf.Max(b.Size.X, b.Size.Z));
        }
        _crowns[meshIndex] = crown;
        return crown;
    }

    // Tree heights per mesh index; also passed to the shader as tree_height.
    private static readonly float[] Heights =
    {
         5.45f,  7.57f,  5.75f,  4.21f,  5.52f,   // Birch 1–5
         6.64f,  6.71f,  6.99f,  3.59f,  7.28f,   // Maple 1–5
         6.20f,  6.20f,  4.96f,  4.61f,  2.60f,   // Dead 1–5
         6.41f,  6.31f,  6.28f,  3.30f,  7.13f,   // Dead 6–10
    };

    // Trunk radius per mesh index.
    private static readonly float[] TrunkRadii =
    {
         0.166f, 0.147f, 0.166f, 0.129f, 0.173f,
         0.338f, 0.398f, 0.338f, 0.148f, 0.338f,
         0.232f, 0.236f, 0.285f, 0.183f, 0.555f,
         0.338f, 0.398f, 0.338f, 0.148f, 0.338f,
    };

    // Source asset names per mesh index.
    private static readonly string[] Sources =
    {
        "BirchTree_1", "BirchTree_2", "BirchTree_3", "BirchTree_4", "BirchTree_5",
        "MapleTree_1", "MapleTree_2", "MapleTree_3", "MapleTree_4", "MapleTree_5",
        "DeadTree_1", "DeadTree_2", "DeadTree_3", "DeadTree_4", "DeadTree_5",
        "DeadTree_6", "DeadTree_7", "DeadTree_8", "DeadTree_9", "DeadTree_10",
    };

    // Mesh cache indexed by mesh index.
    private static readonly (Mesh, Mesh)?[] _meshPairs = new (Mesh, Mesh)?[MeshIndex.Count];

    // Leaf-cluster centre and horizontal radius per mesh index, parallel to _meshPairs.
    private static readonly (Vector3, float)?[] _crowns = new (Vector3, float)?[MeshIndex.Count];

    /// <summary>Shared bark material for a species class — single material per tree type.</summary>
    public static Material BarkMaterial(int meshIndex)
    {
        // Species is chosen by range checks in index order, so the ranges in MeshIndex must stay
        // contiguous and ascending; any index above MapleLast, including out-of-range ones, is
        // treated as dead.
        if (meshIndex <= MeshIndex.BirchLast)
            return _birchBark ??= Build(BirchBarkTex, BirchBarkNorm, isLeaf: false, HeightOf(0));
        if (meshIndex <= MeshIndex.MapleLast)
            return _mapleBark ??= Build(MapleBarkTex, MapleBarkNorm, isLeaf: false, HeightOf(5));
        return _deadBark ??= Build(DeadBarkTex, DeadBarkNorm, isLeaf: false, HeightOf(10));
    }

    /// <summary>
    /// Shared leaf material. Dead trees have no leaf material, so return null.
    /// </summary>
    public static Material LeafMaterial(int meshIndex)
    {
        if (meshIndex <= MeshIndex.BirchLast)
            return _birchLeaf ??= Build(BirchLeafTex, null, isLeaf: true, HeightOf(0));
        if (meshIndex <= MeshIndex.MapleLast)
            return _mapleLeaf ??= Build(MapleLeafTex, null, isLeaf: true, HeightOf(5));
        // Callers must handle null here for every index above MapleLast.
        return null;
    }

    /// <summary>
    /// Albedo texture for a tree of the given species and surface type.
    /// meshIndex 0–9 = birch/maple; 10+ = dead tree (bark only).
    /// </summary>
    public static Texture2D AlbedoOf(int meshIndex, bool leaf)
    {
        string path = meshIndex <= MeshIndex.BirchLast
            ? (leaf ? BirchLeafTex : BirchBarkTex)
            : meshIndex <= MeshIndex.MapleLast
                ? (leaf ? MapleLeafTex : MapleBarkTex)
                : DeadBarkTex;
        // Checking Exists first keeps a missing texture from raising a load error; callers get
        // null instead.
        if (!ResourceLoader.Exists(path)) return null;
        return ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
    }

    /// <summary>
    /// Drops the memoised meshes, crowns and materials, forcing the next MeshesOf/BarkMaterial/LeafMaterial
    /// call to rebuild them.
    /// </summary>
    public static void Reload()
    {
        // Materials and meshes are rebuilt lazily on the next request, so existing users keep the
        // old instances until they ask again.
        _birchBark = _birchLeaf = _mapleBark = _mapleLeaf = _deadBark = null;
        for (int i = 0; i < _meshPairs.Length; i++) { _meshPairs[i] = null; _crowns[i] = null; }
    }

    /// <summary>
    /// A new box is built on every access, so callers do not share one instance.
    /// </summary>
    private static Mesh FallbackMesh => new BoxMesh { Size = new Vector3(0.6f, 5f, 0.6f) };

    private static ShaderMaterial Build(
        string texturePath, string normalPath, bool isLeaf, float height)
    {
        var shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        var mat = new ShaderMaterial { Shader = shader };
        // The material is still returned with no shader so callers get a non-null material and the
        // error is logged once per material build.
        if (shader == null)
        {
            GD.PrintErr($"TreeMaterial: {ShaderPath} could not be loaded.");
            return mat;
        }

        Texture2D albedo = ResourceLoader.Exists(texturePath)
            ? ResourceLoader.Load<Texture2D>(texturePath, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;
        mat.SetShaderParameter("tree_albedo", albedo);

        if (normalPath != null && ResourceLoader.Exists(normalPath))
            mat.SetShaderParameter("tree_normal",
                ResourceLoader.Load<Texture2D>(normalPath, cacheMode: ResourceLoader.CacheMode.Reuse));

        mat.SetShaderParameter("is_leaf", isLeaf);
        mat.SetShaderParameter("tree_height", height);
        // Trees fade between 145 and 180 units from the camera; these are the same for every
        // species.
        mat.SetShaderParameter("fade_start", 145f);
        mat.SetShaderParameter("fade_end", 180f);
        return mat;
    }

    /// <summary>
    /// Returns (bark, leaf) meshes for one tree. Either may be null.
    /// Handles both single-surface and multi-surface (split) formats.
    /// </summary>
    private static (Mesh bark, Mesh leaf) LoadTree(string name)
    {
        string path  = GltfRoot + "/" + name + ".gltf";
        var    scene = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (scene == null)
        {
            GD.PrintErr($"TreeMaterial: {path} missing.");
            return (null, null);
        }

        Node        root = scene.Instantiate();
        Mesh bark = null, leaf = null;
        CollectMeshes(root, ref bark, ref leaf);
        // The instance is freed once the meshes are taken; the meshes are resources, so they
        // outlive the nodes that held them.
        root.Free();
        return (bark, leaf);
    }

    private static void CollectMeshes(Node node, ref Mesh bark, ref Mesh leaf)
    {
        if (node is MeshInstance3D mi && mi.Mesh is Mesh msh)
        {
            int count = msh.GetSurfaceCount();
            string nodeName = node.Name.ToString().ToUpperInvariant();

            // Detect from node name first; if generic, fall back to checking the surface
            // material name.
            bool isBarkNode = nodeName.Contains("BARK") || nodeName.Contains("TRUNK")
                           || nodeName.Contains("WOOD");
            bool isLeafNode = nodeName.Contains("LEAVE") || nodeName.Contains("LEAF")
                           || nodeName.Contains("FOLIAGE");

            // A single-surface mesh is kept whole; only when it has several surfaces are bark and
            // leaves split into separate meshes.
            if (count == 1)
            {
                // A generic node name falls back to the surface material name; anything not
                // recognised as leaves counts as bark.
                if (!isBarkNode && !isLeafNode)
                {
                    string matName = msh.SurfaceGetMaterial(0)?.ResourceName?.ToUpperInvariant();
                    isLeafNode = matName != null
                        && (matName.Contains("LEAVE") || matName.Contains("LEAF") || matName.Contains("FOLIAGE"));
                }
                // Only the first matching mesh in depth-first order is kept for each role; later
                // ones are ignored.
                if (isLeafNode) { if (leaf == null) leaf = msh; }
                else            { if (bark == null) bark = msh; }
            }
            else
            {
                for (int s = 0; s < count; s++)
                {
                    string surfMat = msh.SurfaceGetMaterial(s)?.ResourceName?.ToUpperInvariant();
                    // A node named as foliage marks every one of its surfaces as leaf, whatever
                    // their material names.
                    bool isSurfLeaf = isLeafNode
                        || (surfMat != null
                            && (surfMat.Contains("LEAVE") || surfMat.Contains("LEAF") || surfMat.Contains("FOLIAGE")));
                    if (isSurfLeaf && leaf == null) leaf = ExtractSurface(msh, s);
                    else if (!isSurfLeaf && bark == null) bark = ExtractSurface(msh, s);
                }
            }
        }

        foreach (Node child in node.GetChildren(false))
            CollectMeshes(child, ref bark, ref leaf);
    }

    private static ArrayMesh ExtractSurface(Mesh src, int surfaceIndex)
    {
        // Non-ArrayMesh sources are assumed to be triangles.
        var primType = src is ArrayMesh am
            ? (Mesh.PrimitiveType)am.SurfaceGetPrimitiveType(surfaceIndex)
            : Mesh.PrimitiveType.Triangles;
        var imp = new ImporterMesh();
        imp.AddSurface(
            primType,
            src.SurfaceGetArrays(surfaceIndex),
            material: src.SurfaceGetMaterial(surfaceIndex));
        // LODs are only generated for triangle surfaces.
        if (primType == Mesh.PrimitiveType.Triangles)
            imp.GenerateLods(NormalMergeAngle, 0f, new Godot.Collections.Array());
        return imp.GetMesh();
    }

    private const float NormalMergeAngle = 60f;
}
