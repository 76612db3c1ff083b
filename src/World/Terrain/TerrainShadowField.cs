using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// The sun's view of the terrain around the camera: a 1024 x 1024 map, one texel per 16 metres,
/// of the highest terrain met along the way towards the sun. The terrain shader reads it through
/// global shader parameters to tell whether a point sees the sun.
///
/// Heights are resampled on worker threads when the camera has moved far enough, reusing the
/// texels the old and new maps share; the map is swept again when the sun turns or the ground
/// has been resampled, no more often than <see cref="SweepInterval"/>.
/// </summary>
public sealed partial class TerrainShadowField : Node
{
    public const string NodeName = "TerrainShadows";

    /// <summary>The texels along one side of the map.</summary>
    private const int Size = 1024;

    /// <summary>Metres one texel of the map spans.</summary>
    private const float Texel = 16f;

    /// <summary>
    /// How far the camera must move, metres, before the map is centred on it and sampled again.
    /// </summary>
    private const float RecentreDistance = 1024f;

    /// <summary>The least seconds between two sweeps.</summary>
    private const double SweepInterval = 0.25;

    /// <summary>Radians the sun must turn before the map is swept again.</summary>
    private const float SweepAngle = 0.0002f;

    /// <summary>The lowest the sun may stand for the map to be swept.</summary>
    private const float MinSunY = 0.01f;

    private static readonly StringName ParamReady = "terrain_shadow_ready";
    private static readonly StringName ParamMap = "terrain_shadow_map";
    private static readonly StringName ParamRect = "terrain_shadow_rect";
    private static readonly StringName ParamParams = "terrain_shadow_params";
    private static readonly StringName ParamEye = "terrain_shadow_eye";
    private static readonly StringName ParamForward = "terrain_shadow_forward";

    /// <summary>
    /// Workers hand finished results to the game thread through these queues; they are read only in
    /// _Process.
    /// </summary>
    private readonly ConcurrentQueue<Heights> _sampled = new();
    private readonly ConcurrentQueue<Sweep> _swept = new();
    /// <summary>
    /// Two slots per buffer, so that a new sampling writes into the slot the current heights do not
    /// hold while Resample still reads the old values.
    /// </summary>
    private readonly float[][] _valuesPool = [new float[Size * Size], new float[Size * Size]];
    private readonly float[][] _byColumnPool = [new float[Size * Size], new float[Size * Size]];

    private int _activeHeightSlot;
    private TerrainSurface? _surface;
    private Heights? _heights;
    /// <summary>
    /// Starts far away so that the first frame with a camera is always past RecentreDistance and
    /// starts a sampling.
    /// </summary>
    private Vector2 _sampledCentre = new(float.MaxValue, float.MaxValue);
    private Image? _image;
    private ImageTexture? _texture;
    private bool _sampling;
    private bool _sweeping;
    /// <summary>
    /// Starts at the interval so that the first sweep is not held back.
    /// </summary>
    private double _sinceSweep = SweepInterval;
    private Vector3 _sweptSun;
    private bool _groundChanged;
    /// <summary>
    /// These scratch buffers are shared by every sweep; only one sweep runs at a time because
    /// _sweeping guards it.
    /// </summary>
    private readonly float[] _shadowScratch = new float[Size * Size];
    private readonly byte[] _pixelScratch = new byte[Size * Size * sizeof(ushort)];
    private int _sweeps;
    private bool _off;
    private string? _failure;

    public void Bind(TerrainSurface surface) => _surface = surface;

    public override void _Ready()
    {
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
        // With this flag set, processing is turned off and the ready flag stays 0, so the shader
        // never reads the map.
        _off = OS.GetCmdlineUserArgs().Contains("--no-terrain-shadows");
        SetProcess(!_off);
    }

    public override void _ExitTree()
    {
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
        _image?.Dispose();
        _image = null;
    }

    public override void _Process(double delta)
    {
        _sinceSweep += delta;

        // Exchange takes the message and clears it, so each one is printed once; if several fail
        // before a frame, only the last is kept.
        if (Interlocked.Exchange(ref _failure, null) is { } failure)
            GD.PrintErr($"[terrain shadows] {failure}");

        if (_sampled.TryDequeue(out Heights? sampled))
        {
            _sampling = false;
            _heights = sampled;
            // The slot is found by the buffer's identity, so the next sampling writes into the
            // other one.
            _activeHeightSlot = ReferenceEquals(sampled.Values, _valuesPool[1]) ? 1 : 0;
            GD.Print($"[terrain shadows] heightfield {Size}x{Size} at {Texel} m "
                     + $"sampled in {sampled.Milliseconds:F0} ms");
            _groundChanged = true;
        }

        if (_swept.TryDequeue(out Sweep? swept))
        {
            _sweeping = false;
            // Only the first three sweep timings are logged.
            if (_sweeps++ < 3)
                GD.Print($"[terrain shadows] sweep {swept.Milliseconds:F1} ms");
            Upload(swept);
        }

        if (_surface is null || GetViewport()?.GetCamera3D() is not { } camera || !GodotObject.IsInstanceValid(camera))
            return;
        Vector3 eye = camera.GlobalPosition;
        PushView(camera, eye);
        Vector2 focus = new(eye.X, eye.Z);
        // No sampling starts during a sweep: once newer heights have arrived, the next sampling
        // would write into the slot the running sweep still reads.
        if (!_sampling && !_sweeping && focus.DistanceTo(_sampledCentre) >= RecentreDistance)
            StartSampling(focus);

        Vector3 sun = CelestialController.Instance?.SunDirection ?? Vector3.Up;
        bool refresh = _groundChanged || sun.AngleTo(_sweptSun) > SweepAngle;
        // While the sun is at or under MinSunY, no sweep starts and the last uploaded map stays.
        if (_heights is not null && !_sweeping && refresh
            && _sinceSweep >= SweepInterval && sun.Y > MinSunY)
            StartSweep(_heights, sun);
    }

    /// <summary>
    /// Everything the shader needs from the viewer and the sun. Cheap -- a few globals -- so
    /// written every frame.
    /// </summary>
    private void PushView(Camera3D camera, Vector3 eye)
    {
        Vector3 sun = CelestialController.Instance?.SunDirection ?? Vector3.Up;
        // Clamped so an overhead sun does not divide by zero; tangent is rise over run, e.g. a sun
        // at 45 degrees gives 1 and near = 26.
        float horizontal = (float)Mathf.Max(new Vector2(sun.X, sun.Z).Length(), 1e-3f);
        float tangent = (float)(Mathf.Max(sun.Y, 0d) / horizontal);

        float near = 2f + 24f * tangent;
        float fade = 2f;

        // The range the sun's shadow map covers; with no directional shadows, the defaults.

        float mapNear = 0f;
        float mapFar = 1f;
        DirectionalLight3D? light = CelestialController.Instance?.SunLight;
        if (light is { ShadowEnabled: true })
        {
            mapFar = (float)light.DirectionalShadowMaxDistance;
            // Fade start is a fraction of max distance, e.g. 200 m with 0.8 gives mapNear = 160.
            mapNear = (float)(mapFar * light.DirectionalShadowFadeStart);
        }

        RenderingServer.GlobalShaderParameterSet(ParamParams, new Vector4(near, fade, mapNear, mapFar));
        RenderingServer.GlobalShaderParameterSet(ParamEye, eye);
        RenderingServer.GlobalShaderParameterSet(ParamForward, -camera.GlobalTransform.Basis.Z);
    }

    /// <summary>
    /// Centre the map on <paramref name="focus"/> and sample its heights on the workers,
    /// reusing the previous map where the two overlap.
    /// </summary>
    /// <remarks>
    /// The workers write into pooled buffers: the slot not in use by the current heights.
    /// </remarks>
    private void StartSampling(Vector2 focus)
    {
        _sampledCentre = focus;
        _sampling = true;
        const int half = Size / 2;
        // Snapped to the 16 m grid so that old and new origins differ by whole texels, which
        // Resample needs to reuse them; e.g. focus.X 10000 gives (10000 - 8192) / 16 = 113, origin
        // 1808.
        Vector2 origin = new(
            Mathf.Floor((focus.X - half * Texel) / Texel) * Texel,
            Mathf.Floor((focus.Y - half * Texel) / Texel) * Texel);
        Heights? previous = _heights;
        // The first sampling takes slot 0.
        int slot = previous is null ? 0 : 1 - _activeHeightSlot;
        float[] valuesInto = _valuesPool[slot];
        float[] byColumnInto = _byColumnPool[slot];
        TerrainSurface surface = _surface!;
        ParallelOptions options = new() { MaxDegreeOfParallelism = CpuBudget.BackgroundWorkers };

        _ = Task.Run(() =>
        {
            try
            {
                long began = Stopwatch.GetTimestamp();
                // Heights are floored at 0, so ground under water counts as flat at the water
                // line.
                float[] values = Resample(previous?.Values, previous?.Origin ?? Vector2.Zero,
                    origin, Size, (x, z) => MathF.Max(surface.Height(x, z), 0f),
                    into: valuesInto, options: options);

                // The same heights transposed, for sweeps that walk along X.

                Parallel.For(0, Size, options, x =>
                {
                    for (int row = 0; row < Size; row++)
                        byColumnInto[x * Size + row] = values[row * Size + x];
                });

                _sampled.Enqueue(new Heights
                {
                    Origin = origin,
                    Values = values,
                    ByColumn = byColumnInto,
                    Milliseconds = Stopwatch.GetElapsedTime(began).TotalMilliseconds,
                });
            }
            catch (Exception e)
            {
                Interlocked.Exchange(ref _failure, e.ToString());
                Volatile.Write(ref _sampling, false);
            }
        });
    }

    /// <summary>
    /// Sweep the heightfield into the map off the game thread; the result is packed as
    /// half floats and uploaded on the main thread when it comes back.
    /// </summary>
    private void StartSweep(Heights heights, Vector3 sun)
    {
        _sweeping = true;
        _sweptSun = sun;
        _groundChanged = false;
        _sinceSweep = 0d;

        _ = Task.Run(() =>
        {
            try
            {
                long began = Stopwatch.GetTimestamp();
                // Sweeps along whichever axis the sun leans on more, which keeps the sideways step
                // per texel, |minor / major|, at most 1.
                bool byX = MathF.Abs((float)sun.X) >= MathF.Abs((float)sun.Z);
                float[] shade = ShadowHeights(
                    byX ? heights.ByColumn : heights.Values,
                    Size,
                    (float)(byX ? sun.X : sun.Z),
                    (float)(byX ? sun.Z : sun.X),
                    (float)sun.Y,
                    _shadowScratch);

                byte[] pixels = _pixelScratch;
                Span<Half> packed = MemoryMarshal.Cast<byte, Half>(pixels.AsSpan());
                if (byX)
                {
                    // Transposes back, so the pixels are always laid out with Z as rows and X as
                    // columns.
                    for (int along = 0; along < Size; along++)
                    for (int across = 0; across < Size; across++)
                        packed[across * Size + along] = (Half)shade[along * Size + across];
                }
                else
                {
                    for (int i = 0; i < shade.Length; i++)
                        packed[i] = (Half)shade[i];
                }
                _swept.Enqueue(new Sweep
                {
                    Origin = heights.Origin,
                    Pixels = pixels,
                    Milliseconds = Stopwatch.GetElapsedTime(began).TotalMilliseconds,
                });
            }
            catch (Exception e)
            {
                Interlocked.Exchange(ref _failure, e.ToString());
                Array.Clear(_pixelScratch); // shadowless rather than stale
                // Enqueued even on failure: dequeuing it is what clears _sweeping, and without it
                // no sweep would ever start again.
                _swept.Enqueue(new Sweep { Origin = heights.Origin, Pixels = _pixelScratch });
            }
        });
    }

    /// <summary>
    /// A new map of <paramref name="height"/>, reusing whatever the old one already holds where
    /// the two cover the same ground; the rest is sampled.
    /// </summary>
    public static float[] Resample(float[]? previous, Vector2 previousOrigin,
        Vector2 origin, int n, Func<float, float, float> height, float[]? into = null,
        ParallelOptions? options = null)
    {
        // Shift in whole texels between the two origins; rounding absorbs float error. E.g. moving
        // 1024 m east gives shiftX = 64, so new column x reads old column x + 64 and columns 960
        // and up are sampled.
        int shiftX = (int)MathF.Round((float)((origin.X - previousOrigin.X) / Texel));
        int shiftZ = (int)MathF.Round((float)((origin.Y - previousOrigin.Y) / Texel));
        float[] values = into ?? new float[n * n];
        ParallelOptions parallel = options ?? new ParallelOptions
        {
            MaxDegreeOfParallelism = CpuBudget.BackgroundWorkers,
        };

        Parallel.For(0, n, parallel, row =>
        {
            float z = (float)(origin.Y + row * Texel);
            int at = row * n;
            int fromRow = row + shiftZ;
            // With no previous map, or on a row outside it, every texel is sampled.
            bool reuse = previous is not null && fromRow >= 0 && fromRow < n;
            for (int x = 0; x < n; x++)
            {
                int fromX = x + shiftX;
                values[at + x] = reuse && fromX >= 0 && fromX < n
                    ? previous![fromRow * n + fromX]
                    : height((float)(origin.X + x * Texel), z);
            }
        });
        return values;
    }

    /// <summary>
    /// The heights a ground of <paramref name="n"/> x <paramref name="n"/> texels, lit by light
    /// going <paramref name="major"/> along the rows and <paramref name="minor"/> across them,
    /// shadows itself to: each texel holds the higher of its own ground and the shadow height
    /// carried over from the texel before it towards the sun, lowered by the sun's climb.
    /// </summary>
    public static float[] ShadowHeights(float[] ground, int n, float major, float minor, float up, float[]? into = null)
    {
        float[] map = into ?? new float[ground.Length];
        float run = MathF.Sqrt(major * major + minor * minor);
        // With the sun straight overhead or not above the ground, nothing casts a shadow, so the
        // ground is copied as it is.
        if (run < 1e-4f || up <= 0f)
        {
            Array.Copy(ground, map, ground.Length);
            return map;
        }

        // The walk starts at the row nearest the sun and moves away from it, so every row reads a
        // row already finished.
        int step = major > 0f ? 1 : -1;
        // The sideways step per row, in texels. E.g. -0.25 gives along0 = -1 and frac = 0.75,
        // blending texel x - 1 at 0.25 with texel x at 0.75.
        float offsetStep = minor / MathF.Abs(major);
        // How much a ray towards the sun rises over one step: the slanted path length times up /
        // run. E.g. a sun at 45 degrees with minor 0 climbs 16 m per row.
        float climb = Texel * MathF.Sqrt(1 + offsetStep * offsetStep) * (up / run);
        int along0 = (int)MathF.Floor(offsetStep);
        float frac = offsetStep - along0;

        int far = step > 0 ? n - 1 : 0;
        // The row nearest the sun has nothing beyond it to shade it, so it keeps its own ground.
        Array.Copy(ground, far * n, map, far * n, n);
        for (int walk = 1; walk < n; walk++)
        {
            int from = far - walk * step;
            int row = from * n;
            int up0 = (from + step) * n;
            for (int x = 0; x < n; x++)
            {
                float self = ground[row + x];
                int across = x + along0;
                // Where the blend would reach past the sides of the map, the texel keeps its own
                // height.
                if (across < 0 || across + 1 >= n)
                {
                    map[row + x] = self;
                    continue;
                }
                float onLight = map[up0 + across] * (1 - frac) + map[up0 + across + 1] * frac - climb;
                map[row + x] = MathF.Max(self, onLight);
            }
        }
        return map;
    }

    /// <summary>
    /// Write the swept image into the texture the material is watching, and turn the map on.
    /// </summary>
    private void Upload(Sweep sweep)
    {
        // The image and texture are made once and updated after that, so the global parameter
        // keeps pointing at the same texture.
        if (_image is null)
        {
            _image = Image.CreateFromData(Size, Size, false, Image.Format.Rh, sweep.Pixels);
        }
        else
        {
            _image.SetData(Size, Size, false, Image.Format.Rh, sweep.Pixels);
        }
        if (_texture is null)
        {
            _texture = ImageTexture.CreateFromImage(_image);
            RenderingServer.GlobalShaderParameterSet(ParamMap, _texture);
        }
        else
            _texture.Update(_image);

        // The rectangle the map covers, shifted half a texel so texel centres sit on the samples.

        RenderingServer.GlobalShaderParameterSet(ParamRect,
            new Vector4(sweep.Origin.X - 0.5f * Texel, sweep.Origin.Y - 0.5f * Texel,
                Size * Texel, Size * Texel));
        // Set only after an upload; _Ready and _ExitTree set it back to 0.
        RenderingServer.GlobalShaderParameterSet(ParamReady, 1f);
    }

    /// <summary>
    /// One sampled heightfield: its origin, its rows, and the same heights transposed.
    /// </summary>
    private sealed class Heights
    {
        public required Vector2 Origin { get; init; }
        public required float[] Values { get; init; }
        public required float[] ByColumn { get; init; }
        public double Milliseconds { get; init; }
    }

    private sealed class Sweep
    {
        public required Vector2 Origin { get; init; }
        public required byte[] Pixels { get; init; }
        public double Milliseconds { get; init; }
    }
}
