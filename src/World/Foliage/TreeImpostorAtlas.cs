using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Far-LOD billboard atlas for the distant trees: each tree variant is
/// rendered from several yaw views and elevation rings into a single
/// image that all of them sample.
/// </summary>
/// <remarks>
/// <para>
/// The rows are the tree meshes followed by a bare copy of each leafy
/// one (its second, leafy mesh left out).
/// </para>
/// <para>
/// Rather than re-render each session, the first bake writes a
/// <c>user://</c> cache keyed on the layout and, in debug builds, on the
/// sources, tree assets and bake shader, and later runs load that instead.
/// </para>
/// </remarks>
public static class TreeImpostorAtlas
{
    /// <summary>Yaw views around each row, and how many rings of them.</summary>
    public const int Views = 8, ElevationRings = 3;

    /// <summary>Elevation of the top ring; the rings are spread evenly from
    /// level up to it.</summary>
    public const float MaxElevationDegrees = 64f;

    /// <summary>
    /// Views × ElevationRings (8 × 3); the bake camera's X of 12 is half of this.
    /// </summary>
    public const int Columns = 24;

    /// <summary>Pixels per atlas cell on each axis.</summary>
    public const int CellPixels = 128;

    /// <summary>Atlas rows: every tree mesh, then the bare leafy variants.</summary>
    public const int Rows = 42;

    /// <summary>
    /// The atlas image, or <c>null</c> before <see cref="Bake"/>
    /// completes.
    /// </summary>
    public static Texture2D Texture { get; private set; }

    /// <summary>
    /// The atlas's one shader instance, sampled by every tree's far
    /// surface.
    /// </summary>
    public static ShaderMaterial Material { get; private set; }

    private const string BakeShaderPath = "res://Assets/Shaders/Foliage/TreeImpostorBake.gdshader";

    private const string ShaderPath = "res://Assets/Shaders/Foliage/TreeImpostor.gdshader";

    /// <summary>One atlas per shader sources + layout, never stale.</summary>
    private const string CacheFolder = "user://cache/impostors";

    /// <summary>"VIA2" — rejects a file that is not an atlas cache before
    /// the image constructor ever sees the bytes.</summary>
    private const uint CacheMagic = 0x56494132;

    /// <summary>Drop both on world teardown — they wrap textures that die
    /// with the SceneTree.</summary>
    public static void Clear()
    {
        // IsReady reads Material, so clearing it lets a later Bake run again.
        Texture = null;
        Material = null;
    }

    /// <summary>The atlas row a tree draws from — its mesh, or the bare
    /// variant of a leafy mesh when it is drawn bare.</summary>
    public static int RowOf(int meshIndex, bool bare)
        => bare && TreeMaterial.IsLeafy(meshIndex)
            ? 26 + TreeMaterial.LeafyOrdinal(meshIndex)
            : meshIndex;

    /// <summary>Inverse of <see cref="RowOf"/>: maps a row back to the
    /// <i>source</i> mesh index and whether the row is the bare one.</summary>
    private static (int Mesh, bool Leafy) VariantOf(int row)
        => row >= 26
            ? (TreeMaterial.LeafyAt(row - 26), true)
            : (row, false);

    /// <summary>True once the atlas is baked and the trees may be
    /// instanced against it.</summary>
    public static bool IsReady => Material is not null;

    /// <summary>Fires once <see cref="Texture"/> and
    /// <see cref="Material"/> are set, whether the atlas was rendered or
    /// read from the cache.</summary>
    public static event System.Action Baked;

    /// <summary>Render the atlas, at most once per session.</summary>
    /// <remarks>
    /// A throwaway <see cref="SubViewport"/> under <paramref name="host"/>
    /// renders each row's meshes over a transparent background; its
    /// texture is copied back to the CPU, dilated off the main thread to
    /// fill the uncovered texels, cached, uploaded, and the viewport freed.
    /// </remarks>
    public static async void Bake(Node host)
    {
        // Bake is async void, so _baking stops a second call from starting another bake while the
        // first awaits.
        if (_baking || IsReady) return;
        _baking = true;
        ulong started = Time.GetTicksMsec();
        // The finally resets _baking on success, early return and failure alike, so a failed bake
        // can be retried.
        try
        {
        // A lap that errors between Add and Remove — the frame wait is
        // the only async gap — leaks a hidden SubViewport per occurrence.
        Image atlas;
        ulong bakedAt;
        try
        {
            // The image is a pure function of its key, so reuse it raw;
            // what wants doing each time — bounds, material, upload — is
            // cheap either way.
            string cachePath = $"{CacheFolder}/atlas-{CacheKey()}.bin";
            // Null when the file is missing, unreadable, has the wrong magic or is short. On a hit
            // it also refills VariantInfo.
            atlas = LoadCached(cachePath);
            if (atlas is not null)
            {
                Finish(atlas, $"read from cache in {Time.GetTicksMsec() - started} ms");
                // This return still runs the outer finally.
                return;
            }

            // Besides building the scene, this fills VariantInfo for every row.
            SubViewport viewport = BuildStage();
            ulong staged = Time.GetTicksMsec();
            // The stage only renders once it is in the tree, and it renders only once
            // (UpdateMode.Once).
            host.AddChild(viewport);

            // Scene changes commit during a later frame's render, not
            // when they're made, so three frames are waited through
            // before the image exists.
            for (int i = 0; i < 3; i++)
                await host.ToSignal(host.GetTree(), SceneTree.SignalName.ProcessFrame);

            // QueueFree defers the delete, so the image is read first and the viewport goes at the
            // end of the frame.
            Image rendered = viewport.GetTexture().GetImage();
            viewport.QueueFree();
            ulong rastered = Time.GetTicksMsec();

            // The dilation works on the raw pixels alone, so it moves out
            // to a worker — the result is re-wrapped afterwards.
            rendered.Convert(Image.Format.Rgba8);
            // After the conversion every texel is 4 bytes, the layout Dilate and the cache file
            // both assume.
            int width = rendered.GetWidth(), height = rendered.GetHeight();
            byte[] pixels = rendered.GetData();
            // Six passes spread colour six texels out from each silhouette. The pixels are changed
            // in place.
            await Task.Run(delegate { Dilate(pixels, width, height, 6); });
            bakedAt = Time.GetTicksMsec();

            // The cache is written before the upload. If the file can't be opened, nothing is
            // saved and the next run bakes again.
            SaveCached(cachePath, width, height, pixels);
            atlas = Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);

            Finish(atlas, $"baked in {Time.GetTicksMsec() - started} ms " +
                $"(stage {staged - started}, render {rastered - staged}, " +
                $"dilate {bakedAt - rastered})");
        }
        catch (System.Exception ex)
        {
            // Without the atlas the distant trees are not drawn at all.
            // Say so loudly.
            GD.PrintErr($"[trees] impostor bake failed; distant trees will not be drawn: {ex}");
        }
        }
        finally { _baking = false; }
    }

    /// <summary>Build the material and texture from a finished atlas and
    /// mark the helper ready — the same tail whether the image was
    /// rendered this session or read back from cache.</summary>
    private static void Finish(Image atlas, string how)
    {
        // The size is read here because the shader's atlas_texels gets the base level's size.
        int width = atlas.GetWidth(), height = atlas.GetHeight();

        // One mip chain, so a distant tree's little silhouette
        // downsamples cleanly instead of aliasing.
        atlas.GenerateMipmaps();
        Texture = ImageTexture.CreateFromImage(atlas);

        ShaderMaterial material = new()
        {
            Shader = ResourceLoader.Load<Shader>(ShaderPath),
        };
        material.SetShaderParameter("atlas", Texture);
        // Texture dimensions, which the shader can't get from the atlas parameter alone.
        material.SetShaderParameter("atlas_texels", new Vector2(width, height));
        material.SetShaderParameter("variant_info", VariantInfo);
        // A command-line switch turns the impostors' sway off.
        material.SetShaderParameter(
            "sway_enabled", !OS.GetCmdlineUserArgs().Contains("--no-impostor-sway"));
        // Material is set last but one, so IsReady is true only once the texture and parameters
        // are in place.
        Material = material;

        GD.Print($"[trees] impostor atlas {Rows} rows x {Views}x{ElevationRings} " +
            $"views, {width}x{height}: {how}");

        // Fired after Material is set, so handlers already see IsReady as true.
        Baked?.Invoke();
    }

    /// <summary>What the atlas depends on: the layout and, in debug
    /// builds, the C# sources, the tree assets' paths, sizes and
    /// timestamps, and the bake shader.</summary>
    /// <remarks>
    /// Exported runs have no source tree to hash; there the key falls
    /// back to the assembly's module version id, so the atlas is baked at
    /// most once per build.
    /// </remarks>
    private static string CacheKey()
    {
        // The layout goes first, so changing a row, view, ring or cell size changes the key in
        // every build.
        StringBuilder key = new($"{Rows}/{Views}x{ElevationRings}/{CellPixels}/");
        string sourceDir = ProjectSettings.GlobalizePath("res://Core/World/Foliage");
        // File.ReadAllText throws if either source is missing. Bake's catch reports that as a
        // failed bake.
        if (OS.IsDebugBuild() && Directory.Exists(sourceDir))
        {
            // The impostor reads the same variants the trees do, so the variant
            // catalogue's inputs are its inputs too.
            foreach (string name in
                        new[] { "TreeImpostorAtlas.cs", "TreeMaterial.cs" })
                key.Append(File.ReadAllText(Path.Combine(sourceDir, name)));
            foreach (string source in
                        new[] { "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022",
                                "res://Assets/Nature/Zalteno/Conifers" })
            {
                string root = ProjectSettings.GlobalizePath(source);
                if (!Directory.Exists(root)) continue;
                string[] files = Directory.GetFiles(
                    root, "*", SearchOption.AllDirectories);
                // Directory.GetFiles has no fixed order. Sorting ordinally keeps the key stable
                // from run to run.
                System.Array.Sort(files, System.StringComparer.Ordinal);
                foreach (string p in files)
                {
                    FileInfo fi = new(p);
                    // Each file adds its path, size and write time, so touching an asset gives a
                    // new key.
                    key.Append(p).Append(fi.Length).Append(fi.LastWriteTimeUtc.Ticks);
                }
            }
            key.Append(FileAccess.GetFileAsString(BakeShaderPath));
        }
        else
            key.Append(typeof(TreeImpostorAtlas).Assembly.ManifestModule.ModuleVersionId);
        // MD5 only serves as a compact file name here: 32 hex characters.
        return System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key.ToString())));
    }

    private static Image LoadCached(string path)
    {
        if (!FileAccess.FileExists(path)) return null;
        using FileAccess f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        // The magic is checked before any size is trusted.
        if (f is null || f.Get32() != CacheMagic) return null;
        int width = (int)f.Get32(), height = (int)f.Get32();
        // Four bytes per RGBA8 texel, computed as long so a large width × height does not overflow
        // int.
        long expected = (long)width * height * 4;
        byte[] pixels = f.GetBuffer(expected);
        // A truncated file gives a short buffer and is treated as a miss.
        if (pixels.Length != expected) return null;

        // The per-row bounds are not in the file, so measure them again —
        // no GPU or shader work is needed for that.
        for (int row = 0; row < Rows; row++)
        {
            (float height2, float centre) = Measure(VariantOf(row).Mesh);
            // The bake path fills these in BuildStage, so a cache hit has to measure them again.
            VariantInfo[row] = new Vector4(height2, centre, 0, 0);
        }
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);
    }

    private static void SaveCached(string path, int width, int height, byte[] pixels)
    {
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(CacheFolder));
        using FileAccess f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (f is null) return;
        // The field order (magic, width, height, raw RGBA) must match LoadCached's reads.
        f.Store32(CacheMagic);
        f.Store32((uint)width);
        f.Store32((uint)height);
        f.StoreBuffer(pixels);
    }

    /// <summary>
    /// Slot size and vertical offset for a mesh, over whichever of its
    /// two meshes exist.
    /// </summary>
    /// <remarks>
    /// The size is the largest of the horizontal footprint diameter about
    /// the origin, the vertical extent, and the bounding-sphere diameter
    /// about the vertical centre, plus a 4% margin; the offset is the
    /// vertical centre less half that size. A mesh without vertices falls
    /// back to its catalogue height and a zero offset.
    /// </remarks>
    public static (float Height, float Centre) Measure(int meshIndex)
    {
        (Mesh flat, Mesh tall) = TreeMaterial.MeshesOf(meshIndex);
        float unifiedRadius = 0.0f;
        float translatedMin = float.MaxValue;
        // With no vertices these stay inverted (min > max), which is the empty check below.
        float translatedMax = float.MinValue;
        foreach (Mesh mesh in new[] { flat, tall })
        {
            if (mesh is null) continue;
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                using Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
                foreach (Vector3 v in arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array())
                {
                    unifiedRadius = Mathf.Max(unifiedRadius,
                        Mathf.Sqrt(v.X * v.X + v.Z * v.Z));
                    translatedMin = Mathf.Min(translatedMin, v.Y);
                    translatedMax = Mathf.Max(translatedMax, v.Y);
                }
            }
        }

        // True only when neither mesh had a vertex.
        if (translatedMin > translatedMax)
            return (TreeMaterial.HeightOf(meshIndex), 0.0f);

        // The second pass needs this centre, so the vertices are walked twice.
        float translatedCentre = 0.5f * (translatedMin + translatedMax);
        // This is the radius about (0, centre, 0), the point the bake rotates each tree around.
        // Its diameter bounds the silhouette at every yaw and elevation.
        float radius = 0.0f;
        foreach (Mesh mesh in new[] { flat, tall })
        {
            if (mesh is null) continue;
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                using Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
                foreach (Vector3 v in arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array())
                {
                    float dy = v.Y - translatedCentre;
                    radius = Mathf.Max(radius,
                        Mathf.Sqrt(v.X * v.X + dy * dy + v.Z * v.Z));
                }
            }
        }
        // For y from 0 to 10, horizontal radius 2, and a vertex at (2, 0, 0): footprint 4, extent
        // 10, sphere √29 × 2 ≈ 10.77. Size ≈ 11.2 and offset ≈ 5 − 5.6 = −0.6.
        float height = Mathf.Max(Mathf.Max(unifiedRadius * 2.0f, translatedMax - translatedMin),
            radius * 2.0f) * 1.04f;
        return (height, translatedCentre - height * 0.5f);
    }

    /// <summary>Build the offscreen stage: one orthographic camera and a
    /// row of trees per variant, one cell per view.</summary>
    private static SubViewport BuildStage()
    {
        int rows = Rows;
        int cellPixels = CellPixels;

        SubViewport viewport = new()
        {
            Name = "TreeImpostorBake",
            Size = new Vector2I(Columns * cellPixels, rows * cellPixels),
            TransparentBg = true,
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,

            // MSAA on a transparent-background target would blend the
            // silhouette's edge texels with the empty background.
            Msaa3D = Viewport.Msaa.Disabled,
        };

        // Orthographic with Size = rows and height kept, so one world unit is one cell: 42 units
        // tall and 24 wide.
        Camera3D camera = new()
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Size = rows,
            Near = 0.1f,
            Far = 100.0f,

            // Centred on the grid, looking down -Z at every cell.
            Position = new Vector3(12.0f, rows * 0.5f, 50.0f),
            Current = true,
        };
        viewport.AddChild(camera);
        var shader = GD.Load<Shader>(BakeShaderPath);
        for (int row = 0; row < rows; row++)
        {
            (int index, bool bare) = VariantOf(row);

            // The tree that renders this row — its own measured bounds and
            // material. Bare rows drop the second, leafy mesh.
            (float height, float centre) = Measure(index);
            VariantInfo[row] = new Vector4(height, centre, 0, 0);
            var (mesh, tall) = TreeMaterial.MeshesOf(index);
            if (bare) tall = null;
            Material rowMaterial = BakeMaterial(shader, TreeMaterial.AlbedoOf(index, false), 0.3f);
            Material tallMaterial = tall is null
                ? null
                : BakeMaterial(shader, TreeMaterial.AlbedoOf(index, true), 0.5f);

            // Rows are laid out top-down in the image, so row 0 sits at
            // the top of the camera's view.
            float tile = rows - row - 1;
            // Centre plus half the size is the mesh's vertical centre, so the offset below puts it
            // on the cell centre.
            float rootY = centre + height * 0.5f;
            for (int ring = 0; ring < ElevationRings; ring++)
            {
                // Rings are at 0°, 32° and 64°. ElevationRings must be at least 2, or this divides
                // 0 by 0.
                var dip = Basis.FromEuler(
                    new Vector3(Mathf.DegToRad(ring * MaxElevationDegrees / (ElevationRings - 1)), 0, 0),
                    EulerOrder.Yxz);
                for (int view = 0; view < Views; view++)
                {
                    // Columns are grouped by ring. For example, ring 1, view 3 gives column 11.
                    int column = ring * Views + view;
                    // 45° steps for 8 views.
                    float angle = (float)(view * System.Math.PI * 2.0 / Views);
                    // The yaw is applied first, then the tilt for the ring.
                    var viewBasis = dip
                        * Basis.FromEuler(new Vector3(0, -angle, 0), EulerOrder.Yxz);
                    var lifted = new Node3D
                    {
                        Position = new Vector3(column + 0.5f, tile + 0.5f, 0),

                        // Each tree scaled to fit one cell, centred on it.
                        Basis = viewBasis.Scaled(Vector3.One / height),
                    };

                    lifted.AddChild(new MeshInstance3D
                    {
                        Mesh = mesh,
                        MaterialOverride = rowMaterial,
                        Position = new Vector3(0, -rootY, 0),
                    });
                    if (tall is not null)
                    {
                        lifted.AddChild(new MeshInstance3D
                        {
                            Mesh = tall,
                            MaterialOverride = tallMaterial,
                            Position = new Vector3(0, -rootY, 0),
                        });
                    }
                    viewport.AddChild(lifted);
                }
            }
        }
        return viewport;
    }

    /// <summary>
    /// A bake material on the bake shader: the variant's albedo texture
    /// and its alpha cutoff.
    /// </summary>
    private static ShaderMaterial BakeMaterial(
        Shader shader, Texture2D albedo, float cutoff)
    {
        ShaderMaterial material = new() { Shader = shader };
        material.SetShaderParameter("tree_albedo", albedo);
        material.SetShaderParameter("cutoff", cutoff);
        return material;
    }

    /// <summary>Bleed covered colour into the uncovered texels around the
    /// silhouette, so filtering at its edge does not pull in the empty
    /// background's colour.</summary>
    /// <remarks>
    /// Each pass gives every uncovered texel that has a covered
    /// 8-neighbour the average RGB of those neighbours (alpha is left
    /// untouched) and marks it covered for the next pass, so the fill
    /// grows one texel per pass.
    /// </remarks>
    public static void Dilate(byte[] rgba, int width, int height, int passes)
    {
        bool[] filled = new bool[width * height];
        // Any nonzero alpha counts as covered.
        for (int i = 0; i < filled.Length; i++)
            filled[i] = rgba[i * 4 + 3] > 0;
        bool[] grown = new bool[filled.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            // New fills go to grown while neighbours are tested against filled, so a texel filled
            // in this pass never seeds another in the same pass.
            System.Array.Copy(filled, grown, filled.Length);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    if (filled[i]) continue;
                    int r = 0, g = 0, b = 0, n = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int yy = y + dy;
                        if (yy < 0 || yy >= height) continue;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int xx = x + dx;
                            if (xx < 0 || xx >= width) continue;
                            int k = yy * width + xx;
                            if (!filled[k]) continue;
                            // Only texels covered before this pass are read, so the in-place
                            // writes never feed this pass's averages.
                            r += rgba[k * 4];
                            g += rgba[k * 4 + 1];
                            b += rgba[k * 4 + 2];
                            n++;
                        }
                    }
                    // Texels with no covered neighbour stay as they are until the fill reaches
                    // them.
                    if (n == 0) continue;
                    // The average truncates. Alpha stays 0, so the fill only changes what
                    // filtering pulls in.
                    rgba[i * 4] = (byte)(r / n);
                    rgba[i * 4 + 1] = (byte)(g / n);
                    rgba[i * 4 + 2] = (byte)(b / n);
                    grown[i] = true;
                }
            System.Array.Copy(grown, filled, filled.Length);
        }
    }

    /// <summary>Per-row constants the impostor shader can't compute:
    /// the slot height (x) and the vertical offset of the slot's bottom
    /// (y).</summary>
    public static Vector4[] VariantInfo { get; } = new Vector4[Rows];

    /// <summary>
    /// Set only for the duration of a Bake call.
    /// </summary>
    private static bool _baking;
}
