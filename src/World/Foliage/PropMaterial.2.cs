/*
 * Supplies the meshes and shader materials for bush and flower props, keyed by a mesh index from 0
 * to 7. Indices below Flower1 are bushes. Meshes and the two materials are built on first request
 * and cached in static fields, and Reload clears every cache so the next request rebuilds them.
 * Each mesh is the first mesh instance found in an instantiated glTF scene, with a small box as
 * the fallback when the scene or mesh is missing.
 */
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Meshes and shader materials for the bush and flower props.
/// </summary>
public static class PropMaterial
{
    private const string NatureRoot = "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022/glTF";

    private const string LeafAtlas  = NatureRoot + "/Bush_Leaves.png";
    private const string FlowerAtlas = NatureRoot + "/Flowers.png";
    private const string ShaderPath = "res://Assets/Shaders/Prop.gdshader";

    // ------------------------------------------------------------------- meshes
    //
    // Every scatterer reads HeightOf; nobody hardcodes a height.
    private static readonly string[] Sources =
    {
        "Bush_Small", "Bush", "Bush_Large",
        "Flower_1_Clump", "Flower_2_Clump", "Flower_3_Clump", "Flower_4_Clump", "Flower_5_Clump",
    };

    /// <summary>
    /// Heights line up one-to-one with Sources by mesh index. The scatterer computes an instance's
    /// top as ground plus scale times this value, so a Bush at scale 1.2 reaches 0.564 above
    /// ground.
    /// </summary>
    private static readonly float[] Heights = { 0.61f, 0.47f, 0.56f, 0.67f, 0.6f, 0.6f, 0.6f, 0.6f };

    public static class MeshIndex
    {
        public const int BushSmall = 0, Bush = 1, BushLarge = 2;
        public const int Flower1 = 3, Flower5 = 7;
        /// <summary>
        /// Count is 8 and sizes the mesh cache, so every MeshIndex value must stay within Sources
        /// and Heights.
        /// </summary>
        public const int Count = Flower5 + 1;
    }

    private static readonly Mesh[] _meshes = new Mesh[MeshIndex.Count];

    /// <summary>
    /// Any index below 3 is a bush, and every other value counts as a flower here.
    /// </summary>
    public static bool IsBush(int meshIndex) => meshIndex < MeshIndex.Flower1;

    public static float HeightOf(int meshIndex) => Heights[meshIndex];

    /// <summary>
    /// The null-coalescing assignment loads a clump only on first use of each index, and later
    /// calls return the cached mesh until Reload.
    /// </summary>
    public static Mesh MeshOf(int meshIndex) => _meshes[meshIndex] ??= LoadClump(Sources[meshIndex]);
    public static Material MaterialOf(int meshIndex) => IsBush(meshIndex) ? BushMaterial : FlowerMaterial;

    // ------------------------------------------------------------- materials

    private static ShaderMaterial _bush, _flower;

    public static ShaderMaterial BushMaterial => _bush ??= Build(LeafAtlas, propHeight: 0.90f, fadeStart: 60f, fadeEnd: 118f);
    public static ShaderMaterial FlowerMaterial => _flower ??= Build(FlowerAtlas, propHeight: 0.65f, fadeStart: 34f, fadeEnd: 70f);

    /// <summary>
    /// Reload only drops the cached references: instances built earlier keep whatever they were
    /// given, and only later MeshOf and MaterialOf calls get new resources.
    /// </summary>
    public static void Reload()
    {
        _flower = null;
        _bush = null;
        for (int i = 0; i < _meshes.Length; i++)
        {
            _meshes[i] = null;
        }
    }

    private static ShaderMaterial Build(string atlas, float propHeight, float fadeStart, float fadeEnd)
    {
        Shader shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        var m = new ShaderMaterial { Shader = shader };

        // A missing shader still yields a shaderless material, so props render flat rather than
        // disappear. Parameters are skipped because there is nothing to bind them to.
        if (shader == null)
        {
            GD.PrintErr($"PropMaterial: {ShaderPath} could not be loaded.");
            return m; // flat-shade instead of vanishing
        }

        // A missing atlas binds null to prop_atlas instead of failing the build.
        Texture2D tex = ResourceLoader.Exists(atlas)
            ? ResourceLoader.Load<Texture2D>(atlas, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;

        m.SetShaderParameter("prop_atlas", tex);
        m.SetShaderParameter("prop_height", propHeight);
        m.SetShaderParameter("fade_start", fadeStart);
        m.SetShaderParameter("fade_end", fadeEnd);
        return m;
    }

    // ---------------------------------------------------------- clump loading

    private static Mesh LoadClump(string name)
    {
        PackedScene scene = ResourceLoader.Load<PackedScene>($"{NatureRoot}/{name}.gltf", cacheMode: ResourceLoader.CacheMode.Reuse);
        if (scene == null)
        {
            GD.PrintErr($"PropMaterial: {name}.gltf missing.");
            return new BoxMesh { Size = new Vector3(0.3f, 0.4f, 0.3f) };
        }
        // The scene is instantiated only to find its mesh, and the node tree is freed at once. The
        // returned mesh reference is what survives.
        Node root = scene.Instantiate();
        Mesh mesh = FindMesh(root);
        root.Free();
        return mesh ?? (Mesh)new BoxMesh { Size = new Vector3(0.3f, 0.4f, 0.3f) };
    }

    /// <summary>
    /// Searches depth-first, parent before children, and returns the first MeshInstance3D that has
    /// a mesh. Any later meshes in the scene are ignored.
    /// </summary>
    private static Mesh FindMesh(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh != null) return mi.Mesh;
        foreach (Node c in node.GetChildren())
        {
            Mesh m = FindMesh(c);
            if (m != null) return m;
        }
        return null;
    }
}
