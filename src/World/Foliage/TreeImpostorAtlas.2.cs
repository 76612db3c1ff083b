using System;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Baked far-distance silhouettes of every tree and terrain-feature mesh, generated at startup once
/// <see cref="TreeMaterial"/> has loaded them. Each of the twenty mesh variants owns one row of the atlas,
/// and each row holds <see cref="Views"/> cells of <see cref="CellPixels"/>² pixels, one per view around
/// the mesh's Y axis. The real meshes are rendered once with the bake shader, so a billboard cut from a
/// cell is the same model with the same look. Until the bake is done, nothing distant is drawn at all.
///
/// The transparent pixels around each silhouette are filled with nearby colour by repeated dilation, so
/// the mipmaps do not darken the edges.
///
/// <see cref="VariantInfo"/> is per-variant shader data: the size each mesh was scaled by, and the offset
/// of its base within its cell.
/// </summary>
public static class TreeImpostorAtlas
{
    public const int Views = 8;
    public const int CellPixels = 128;

    private const string BakeShaderPath = "res://Assets/Shaders/TreeImpostorBake.gdshader";
    private const string ShaderPath = "res://Assets/Shaders/TreeImpostor.gdshader";

    /// <summary>One vec4 per impostor variant: x = the size it is scaled by, y = the offset of its base; z and w unused.</summary>
    public static Vector4[] VariantInfo { get; } = new Vector4[20];

    /// <summary>The atlas of rendered silhouettes, readable from <see cref="Material"/> once <see cref="IsReady"/>.</summary>
    public static Texture2D Texture { get; private set; }

    public static ShaderMaterial Material { get; private set; }

    public static bool IsReady => Material is not null;

    private static bool _baking;

    /// <summary>Raised once the atlas exists, so anything that was holding back from drawing at distance can start.</summary>
    public static event Action Baked;

    /// <summary>
    /// Renders the twenty meshes once in a separate world, then reads the atlas back into a material. Call
    /// once <see cref="TreeMaterial"/> has loaded. On any failure, <see cref="IsReady"/> stays false and
    /// nothing distant is drawn.
    /// </summary>
    public static async void Bake(Node host)
    {
        // Guards against a second bake while one is awaiting frames, and against rebaking after
        // success; because _baking is cleared in finally, a failed bake can be started again.
        if (_baking || IsReady) return;
        _baking = true;
        var started = Time.GetTicksMsec();
        try
        {
            Image image;
            ulong toDilated;
            var viewport = BuildStage();
            var staged = Time.GetTicksMsec();
            host.AddChild(viewport);
            // A few frames for the viewport to render.
            for (var i = 0; i < 3; i++) await host.ToSignal(host.GetTree(), SceneTree.SignalName.ProcessFrame);

            // GetImage returns a CPU-side Image, so the viewport can be freed straight after.
            image = viewport.GetTexture().GetImage();
            viewport.QueueFree();
            // RGBA8 throughout, because the dilation below reads it a pixel at a time.
            var rendered = Time.GetTicksMsec();
            // Dilate indexes four bytes per pixel, so any other format would misread the data.
            image.Convert(Image.Format.Rgba8);

            var width = image.GetWidth();
            var height = image.GetHeight();
            var pixels = image.GetData();
            // Off the main thread; the mipmaps and the upload follow here.
            await System.Threading.Tasks.Task.Run(() => Dilate(pixels, width, height, 6));
            toDilated = Time.GetTicksMsec();

            var bakedImage = Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);
            bakedImage.GenerateMipmaps(false);
            Texture = ImageTexture.CreateFromImage(bakedImage);

            var material = new ShaderMaterial { Shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse) };
            material.SetShaderParameter("atlas", Texture);
            material.SetShaderParameter("atlas_texels", new Vector2(width, height));
            material.SetShaderParameter("variant_info", VariantInfo);
            // Material is assigned only after every parameter is set, because IsReady flips to
            // true on this line.
            Material = material;
            GD.Print($"[trees] impostor atlas baked: {20} variants x {Views} views, {width}x{height} in {Time.GetTicksMsec() - started} ms (stage {staged - started}, render {rendered - staged}, " +
                $"dilate {toDilated - rendered}, mips+upload {Time.GetTicksMsec() - toDilated})");
            Baked?.Invoke();
        }
        catch (Exception exception)
        {
            GD.PushError($"[trees] impostor bake failed; distant trees will not be drawn: {exception}");
        }
        finally
        {
            _baking = false;
        }
    }

    /// <summary>
    /// The size a mesh is scaled by to fit its cell — the larger of its horizontal diameter and its
    /// vertical extent, with a small margin — and the offset of its base, just below its lowest point.
    /// </summary>
    public static (float Height, float AboveGround) Measure(int meshIndex)
    {
        // The bounds cover both meshes together, so the second mesh is framed in the same cell as
        // the first.
        var (full, high) = TreeMaterial.MeshesOf(meshIndex);
        var radius = 0f;
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        foreach (var mesh in new[] { full, high })
        {
            if (mesh is null) continue;
            for (var s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                using var arrays = mesh.SurfaceGetArrays(s);
                foreach (var v in (Vector3[])arrays[(int)Mesh.ArrayType.Vertex])
                {
                    radius = MathF.Max(radius, MathF.Sqrt(v.X * v.X + v.Z * v.Z));
                    lowest = MathF.Min(lowest, v.Y);
                    highest = MathF.Max(highest, v.Y);
                }
            }
        }
        // No vertices at all leaves lowest above highest; the variant falls back to its nominal
        // height with no base offset.
        if (lowest > highest) return (TreeMaterial.HeightOf(meshIndex), 0f);
        // The cell is square, so the larger of diameter and height decides the scale. For example,
        // radius 3 and an extent of 5 give max(6, 5) * 1.04 = 6.24.
        var height = MathF.Max(radius * 2f, highest - lowest) * 1.04f;
        // Continuing that example with the lowest point at 0, the base sits at -0.1248, a little
        // below the mesh.
        return (height, lowest - height * 0.02f);
    }

    /// <summary>
    /// One viewport holding every variant: one row per variant, and in each row the variant rendered from
    /// <see cref="Views"/> steps around its own Y. Orthographic, with every mesh scaled to a unit cell.
    /// </summary>
    private static SubViewport BuildStage()
    {
        // One unit per row, every variant scaled to fit a unit cell.
        var span = 20;
        // 8 * 128 by 20 * 128 pixels, so each variant gets one 128-pixel row and each view one
        // 128-pixel column.
        var stage = new SubViewport
        {
            Name = "TreeImpostorBake",
            Size = new Vector2I(CellPixels * Views, span * CellPixels),
            TransparentBg = true,
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            Msaa3D = Viewport.Msaa.Disabled,
        };
        // With KeepAspect.Height and Size 20, the view is 20 units high and 8 units wide, so one
        // world unit maps to one 128-pixel cell. Placed at z = 50 with Far = 100, it sees the
        // holders at z = 0.
        stage.AddChild(new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Size = span,
            Near = 0.1f,
            Far = 100f,
            Position = new Vector3(Views * 0.5f, span * 0.5f, 50f),
            Current = true,
        });
        var bake = ResourceLoader.Load<Shader>(BakeShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        // The variant count (20) is used here, in VariantInfo and in the stage height; all three
        // must stay equal.
        for (var v = 0; v < span; v++)
        {
            var (height, aboveGround) = Measure(v);
            VariantInfo[v] = new Vector4(height, aboveGround, 0f, 0f);
            var (full, high) = TreeMaterial.MeshesOf(v);
            // The two materials use different alpha cutoffs.
            var fullMaterial = BakeMaterial(bake, TreeMaterial.AlbedoOf(v), 0.3f);
            var highMaterial = high is null ? null : BakeMaterial(bake, TreeMaterial.AlbedoOf(v, true), 0.5f);
            // The camera is orthographic and looks down -Z, so +Z is toward it and X is screen-horizontal.
            // Variant v owns row v of the atlas, counted down from the top.
            var row = span - v - 1f;
            for (var i = 0; i < Views; i++)
            {
                // Dividing by height fits the mesh into one unit, and the aboveGround / height
                // offset lifts its base onto the cell floor.
                var holder = new Node3D
                {
                    // Centred on its cell, standing on the cell's floor.
                    Position = new Vector3(i + 0.5f, row - aboveGround / height, 0f),
                    Scale = Vector3.One / height,
                    Rotation = new Vector3(0f, -i * Mathf.Tau / Views, 0f),
                };
                holder.AddChild(new MeshInstance3D { Mesh = full, MaterialOverride = fullMaterial });
                if (high is not null) holder.AddChild(new MeshInstance3D { Mesh = high, MaterialOverride = highMaterial });
                stage.AddChild(holder);
            }
        }
        return stage;
    }

    private static ShaderMaterial BakeMaterial(Shader shader, Texture2D albedo, float cutoff)
    {
        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter("tree_albedo", albedo is null ? new Variant() : (Variant)albedo);
        material.SetShaderParameter("cutoff", cutoff);
        return material;
    }

    /// <summary>
    /// Grows the colour of the covered pixels out into the transparent ones, <paramref name="passes"/>
    /// times, averaging whatever covered neighbours each pixel has. Alpha is left as it is; only the RGB of
    /// the empty pixels changes, so the mipmaps do not pull a dark rim into the silhouettes.
    /// </summary>
    public static void Dilate(byte[] rgba, int width, int height, int passes)
    {
        var covered = new bool[width * height];
        // Any non-zero alpha counts as covered, including faint edge pixels.
        for (var i = 0; i < covered.Length; i++) covered[i] = rgba[i * 4 + 3] > 0;
        var next = new bool[covered.Length];
        for (var pass = 0; pass < passes; pass++)
        {
            // Newly filled pixels are recorded in next, not covered, so within a pass only pixels
            // covered before it act as sources. Colour therefore grows one pixel per pass, and six
            // passes reach at most six pixels out.
            Array.Copy(covered, next, covered.Length);
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                if (covered[i]) continue;
                var r = 0; var g = 0; var b = 0; var taken = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    var yy = y + dy;
                    if (yy < 0 || yy >= height) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = x + dx;
                        if (xx < 0 || xx >= width) continue;
                        var j = yy * width + xx;
                        if (!covered[j]) continue;
                        // Eight neighbours of at most 255 each cannot overflow an int sum.
                        r += rgba[j * 4]; g += rgba[j * 4 + 1]; b += rgba[j * 4 + 2]; taken++;
                    }
                }
                // Pixels with no covered neighbour stay unfilled this pass and may be reached by a
                // later one.
                if (taken <= 0) continue;
                rgba[i * 4] = (byte)(r / taken);
                rgba[i * 4 + 1] = (byte)(g / taken);
                rgba[i * 4 + 2] = (byte)(b / taken);
                next[i] = true;
            }
            // Only coverage carries between passes; alpha in rgba is never written.
            Array.Copy(next, covered, covered.Length);
        }
    }
}
