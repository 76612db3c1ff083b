using System;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.World.Water;

/// Baked water depth field around a focus point, stored as water level minus the
/// world surface height and uploaded as an Rf texture.
///
/// The height is sampled CPU side on a background task and blitted with SetData.
/// The texture is created once and refreshed with Update, so its RID stays stable.
[GodotClassName]
public partial class WaterShoreMask : Node
{
    public const int Resolution = 384;
    public const float Coverage = 3072f;
    private const float RebakeDistance = 512f;

    /// Depth in metres over which the shore attenuation reaches full strength.
    public static float FadeDepth { get; set; } = 5f;
    public const float WaveFadeDepth = 5f;
    private const float OutsideDepth = 100f;

    private Image _image;
    private float[] _depths;
    private float[] _pending;
    private Vector2 _pendingCenter;
    private Task _bakeTask;
    private bool _bakeInFlight;
    private float _waterLevel;

    public ImageTexture Texture { get; private set; }
    public Vector2 Center { get; private set; }
    public bool HasBake { get; private set; }

    public WaterShoreMask()
    {
    }

    public WaterShoreMask(float waterLevel)
    {
        _waterLevel = waterLevel;
    }

    public override void _Ready()
    {
        _image = Image.CreateEmpty(Resolution, Resolution, false, Image.Format.Rf);
        _image.Fill(new Color(OutsideDepth, 0f, 0f, 1f)); // outside coverage reads as deep water
        Texture = ImageTexture.CreateFromImage(_image);
    }

    public void Update(Vector3 focus)
    {
        Vector2 flat = new(focus.X, focus.Z);
        if (_bakeInFlight && _bakeTask is { IsCompleted: true })
        {
            _bakeInFlight = false;
            if (_bakeTask.IsCompletedSuccessfully && _pending != null)
            {
                // The centre is swapped together with the depths so lookups never pair a new grid
                // with the old origin.
                _depths = _pending;
                Center = _pendingCenter;
                _pending = null;
                HasBake = true;
                UploadToGpu();
            }
            else if (_bakeTask.IsFaulted)
            {
                GD.PrintErr("[WaterShoreMask] Bake failed: " + _bakeTask.Exception?.GetBaseException().Message);
            }
            _bakeTask = null;
        }

        // Only one bake runs at a time; a focus move during a bake waits for the next Update after
        // it completes.
        if (_bakeInFlight)
            return;
        // Rebakes only once the focus is 512 metres from the baked centre, leaving at least 1024
        // metres of the 1536-metre half coverage ahead of it.
        if (HasBake && flat.DistanceTo(Center) < RebakeDistance)
            return;

        StartBake(flat);
    }

    private void StartBake(Vector2 center)
    {
        WorldRuntime world = WorldRuntime.Current;
        // Without a world surface no bake starts, and the next Update tries again.
        if (world?.Surface == null)
            return;
        _pendingCenter = center;
        _bakeInFlight = true;
        _bakeTask = Task.Run(() =>
        {
            float[] result = new float[Resolution * Resolution];
            // Resolution - 1 intervals put the first and last samples exactly on the coverage
            // edges: 3072 / 383 is about 8.02 metres between samples.
            float step = Coverage / (Resolution - 1);
            float half = Coverage * 0.5f;
            for (int iy = 0; iy < Resolution; iy++)
            {
                float z = center.Y - half + iy * step;
                for (int ix = 0; ix < Resolution; ix++)
                {
                    float x = center.X - half + ix * step;
                    float surface = world.Surface.Height(x, z);
                    result[iy * Resolution + ix] = _waterLevel - surface;
                }
            }
            // The finished array is handed over by this single reference write; Update reads it
            // only after the task reports completion, so the main thread never sees a partly
            // filled grid.
            _pending = result;
        });
    }

    private void UploadToGpu()
    {
        if (_image == null || _depths == null) return;
        var bytes = new byte[_depths.Length * 4];
        // Rf is one 32-bit float per texel, so the float array is copied byte for byte into the
        // image.
        Buffer.BlockCopy(_depths, 0, bytes, 0, bytes.Length);
        _image.SetData(Resolution, Resolution, false, Image.Format.Rf, bytes);
        if (Texture == null)
            Texture = ImageTexture.CreateFromImage(_image);
        else
            Texture.Update(_image);
    }

    /// Depth at a world XZ, bilinear sampled from the bake. Before the first bake it
    /// falls back to the live world height; outside coverage it returns OutsideDepth.
    public float DepthAt(Vector2 worldXZ)
    {
        if (!HasBake || _depths == null)
        {
            var surface = WorldRuntime.Current;
            return surface == null ? OutsideDepth : _waterLevel - surface.HeightAt(worldXZ.X, worldXZ.Y);
        }
        // Maps the focus-centred square to 0..1; for example 768 metres east of centre gives u =
        // 0.75.
        float u = (worldXZ.X - Center.X) / Coverage + 0.5f;
        float v = (worldXZ.Y - Center.Y) / Coverage + 0.5f;
        if (u < 0f || u > 1f || v < 0f || v > 1f)
            return OutsideDepth;

        float fx = u * (Resolution - 1);
        float fy = v * (Resolution - 1);
        // Clamping keeps u or v of exactly 1 inside the grid.
        int x0 = Mathf.Clamp((int)fx, 0, Resolution - 1);
        int y0 = Mathf.Clamp((int)fy, 0, Resolution - 1);
        int x1 = Mathf.Min(x0 + 1, Resolution - 1);
        int y1 = Mathf.Min(y0 + 1, Resolution - 1);
        float tx = fx - x0, ty = fy - y0;
        float a = _depths[y0 * Resolution + x0];
        float b = _depths[y0 * Resolution + x1];
        float c = _depths[y1 * Resolution + x0];
        float d = _depths[y1 * Resolution + x1];
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
    }

    /// Attenuation rises linearly from 0 at the surface to 1 at the fade depth.
    public static float Attenuation(float depth)
    {
        // Negative depth (dry ground) clamps to 0; a depth of 2.5 with the default fade gives 0.5.
        return Mathf.Clamp(depth / FadeDepth, 0f, 1f);
    }

    public float AttenuationAt(Vector2 worldXZ)
    {
        return Attenuation(DepthAt(worldXZ));
    }
}
