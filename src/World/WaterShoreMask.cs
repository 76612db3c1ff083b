using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.World;

/// <summary>
/// Fade of the water that is about to turn into land: a small texture of how deep the
/// bed sits under each stretch of the sea, sampled from the same streamed surface that
/// draws the terrain.
///
/// The wave shader reads it through a linear filter. Deeper than five metres is full
/// sea; shallower, waves shrink towards the waterline.
///
/// The depth is carried by a one-channel float texture over a regular grid around the
/// camera, rebaked on a worker thread whenever the camera leaves the baked neighbourhood.
/// </summary>
public partial class WaterShoreMask : Node
{
    /// <summary>Texels per side. About eight metres a texel, so three kilometres across.</summary>
    public const int Resolution = 384;

    /// <summary>World metres the mask covers, wrapping the renderer's patch radius.</summary>
    public const float Coverage = 3072f;

    private const float RebakeDistance = 512f;

    /// <summary>Bed deeper than this is full water — a flat, and no rolling wave ever fires on sand.</summary>
    public const float WaveFadeDepth = 5f;

    /// <summary>Past the streamed extent: open sea, never defer.</summary>
    private const float OutsideDepth = 100f;

    /// <summary>R = bed depth in metres below WaterLevel.</summary>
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

    /// <summary>Parameterless constructor required by Godot for node scripts.</summary>
    public WaterShoreMask()
    {
    }

    /// <summary>
    /// Sets the level that depths are measured from. The parameterless constructor leaves it at 0.
    /// </summary>
    public WaterShoreMask(float waterLevel)
    {
        _waterLevel = waterLevel;
    }

    public override void _Ready()
    {
        _image = Image.CreateEmpty(Resolution, Resolution, false, Image.Format.Rf);
        // Until the first bake lands, every texel reads as open sea, so the shader keeps full
        // waves.
        _image.Fill(new Color(OutsideDepth, 0, 0, 1));
        Texture = ImageTexture.CreateFromImage(_image);
    }

    /// <summary>
    /// Recentres when the camera walks out of the baked area, and publishes any bake the
    /// worker has finished. The bake runs off the main thread so a relocation does not
    /// stall the frame. The old texture stays on screen until the new one is ready, so a
    /// walk does not surface as a hitch.
    /// </summary>
    public void Update(Vector3 focus)
    {
        var centre = new Vector2(focus.X, focus.Z);

        // A finished bake is collected before deciding whether to start another, so a result is
        // published before its centre is compared.
        if (_bakeInFlight && _bakeTask != null && _bakeTask.IsCompleted)
        {
            _bakeInFlight = false;
            if (_bakeTask.IsCompletedSuccessfully && _pending != null)
            {
                _depths = _pending;
                Center = _pendingCenter;
                _pending = null;
                HasBake = true;
                UploadToGpu();
            }
            else if (_bakeTask.IsFaulted)
            {
                GD.PrintErr($"[WaterShoreMask] Bake failed: {_bakeTask.Exception?.GetBaseException().Message}");
            }

            _bakeTask = null;
        }

        // Only one bake runs at a time. A camera move during a bake is handled once that bake is
        // collected.
        if (_bakeInFlight) return;
        // For example, after a bake centred at (0,0), a camera at (400,300) is 500 m away, so no
        // rebake happens. At (400,400), about 566 m, a rebake starts.
        if (HasBake && centre.DistanceTo(Center) < RebakeDistance) return;

        StartBake(centre);
    }

    private void StartBake(Vector2 center)
    {
        WorldRuntime world = WorldRuntime.Current;
        // With no surface, no bake starts and _bakeInFlight stays false, so the next Update tries
        // again.
        if (world?.Surface == null) return;

        _pendingCenter = center;
        // This is set before the task is queued, so Update cannot start a second bake meanwhile.
        _bakeInFlight = true;

        _bakeTask = Task.Run(() =>
        {
            var pending = new float[Resolution * Resolution];
            // The grid includes both edges. The step is 3072 / 383 ≈ 8.02 m, so texel 0 lies at
            // centre - 1536 and texel 383 at centre + 1536.
            float step = Coverage / (Resolution - 1);
            float min = -Coverage / 2f;

            for (int z = 0; z < Resolution; z++)
            {
                float worldZ = center.Y + min + z * step;
                for (int x = 0; x < Resolution; x++)
                {
                    float worldX = center.X + min + x * step;
                    float height = world.Surface.Height(worldX, worldZ);
                    // Positive values mean the bed lies below the water level. Land above it gives
                    // negative depths.
                    pending[z * Resolution + x] = _waterLevel - height;
                }
            }

            // This is written on the worker. The main thread reads it only after the task reports
            // completion.
            _pending = pending;
        });
    }

    private void UploadToGpu()
    {
        if (_image == null || _depths == null) return;

        // Raw float bytes match Rf's four bytes per texel, which is 384 * 384 * 4 = 589,824 bytes.
        var bytes = new byte[_depths.Length * sizeof(float)];
        System.Buffer.BlockCopy(_depths, 0, bytes, 0, bytes.Length);
        _image.SetData(Resolution, Resolution, false, Image.Format.Rf, bytes);

        if (Texture == null) Texture = ImageTexture.CreateFromImage(_image);
        else Texture.Update(_image);
    }

    /// <summary>Bed depth at world XZ, or open sea outside the baked extent.</summary>
    public float DepthAt(Vector2 worldXZ)
    {
        if (!HasBake || _depths == null) return OutsideDepth;

        // This maps the covered square onto 0..1. A point 768 m east of centre gives fx = 0.75 and
        // px = 287.25, which blends texels 287 and 288 at a weight of 0.25.
        float fx = (worldXZ.X - Center.X) / Coverage + 0.5f;
        float fz = (worldXZ.Y - Center.Y) / Coverage + 0.5f;

        if (fx < 0 || fx > 1 || fz < 0 || fz > 1) return OutsideDepth;

        // Bilinear, to match the texture filter the wave shader reads this through.
        float px = fx * (Resolution - 1);
        float pz = fz * (Resolution - 1);
        int x0 = Mathf.Clamp((int)px, 0, Resolution - 1);
        int z0 = Mathf.Clamp((int)pz, 0, Resolution - 1);
        // At fx = 1, px is 383, so the neighbour is clamped to the last texel and the sample uses
        // that edge value.
        int x1 = Mathf.Min(x0 + 1, Resolution - 1);
        int z1 = Mathf.Min(z0 + 1, Resolution - 1);
        float tx = px - x0;
        float tz = pz - z0;

        float a = _depths[z0 * Resolution + x0];
        float b = _depths[z0 * Resolution + x1];
        float c = _depths[z1 * Resolution + x0];
        float d = _depths[z1 * Resolution + x1];
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
    }

    /// <summary>
    /// What the bed costs a wave's height: nothing at the waterline, full amplitude from
    /// five metres of depth.
    /// </summary>
    public static float Attenuation(float depth) => Mathf.Clamp(depth / WaveFadeDepth, 0f, 1f);

    /// <summary>
    /// For example, a depth of 2.5 m keeps half the wave height. Land, with a negative depth,
    /// clamps to 0.
    /// </summary>
    public float AttenuationAt(Vector2 worldXZ) => Attenuation(DepthAt(worldXZ));
}
