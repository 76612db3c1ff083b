using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Sun shadows on terrain from a software heightfield sweep.
/// <para>
/// Two background tasks: one samples a 16.384 km window around the eye at 16 m per
/// texel, the other sweeps that field along the light into a table of shadow heights.
/// The shader samples that table through the global parameters set here.
/// </para>
/// </summary>
public sealed partial class TerrainShadowField : Node
{
    /// <summary>Find this node by name under the world root instead of holding a reference.</summary>
    public const string NodeName = "TerrainShadows";

    /// <summary>Texels per side of the field.</summary>
    private const int Size = 1024;

    /// <summary>Metres per texel.</summary>
    private const float Texel = 16f;

    /// <summary>Resample once the eye has walked this far from the sampled origin.</summary>
    private const float RecentreDistance = 1024f;

    /// <summary>Minimum seconds between sweeps; coalesces sun and ground changes.</summary>
    private const double SweepInterval = 0.25;

    /// <summary>No sweep starts while the sun is this low or lower.</summary>
    private const float MinSunY = 0.01f;

    /// <summary>The surface the heights are sampled from; set through Bind.</summary>
    private TerrainSurface _surface;

    /// <summary>Heights handed to the async sweep. Touched on the main thread only.</summary>
    private Heights _heights;

    /// <summary>The one texture; later sweeps update it in place.</summary>
    private ImageTexture _texture;

    /// <summary>An eye-walk recentre is in flight.</summary>
    private bool _sampling;

    /// <summary>A sun sweep is in flight.</summary>
    private bool _sweeping;

    /// <summary>The sun direction the last sweep was dispatched with.</summary>
    private Vector3 _sweptSun;

    /// <summary>
    /// The height field changed after the last sweep was dispatched, so the shadow field
    /// no longer matches it.
    /// </summary>
    private bool _groundChanged;

    /// <summary>Seconds since the last sweep began; the coalescing window.</summary>
    private double _sinceSweep = SweepInterval;

    /// <summary>Sweep diagnostics, printed the first few sweeps only.</summary>
    private int _sweeps;

    /// <summary>Killswitch read once; the shader path then behaves as before this field existed.</summary>
    private bool _off;

    /// <summary>A background failure to print on the main thread.</summary>
    private string _failure;

    /// <summary>
    /// Filled by the background tasks and drained on the main thread in _Process, so the tasks
    /// never touch _heights or the texture.
    /// </summary>
    private readonly ConcurrentQueue<Heights> _sampled = new();
    private readonly ConcurrentQueue<Sweep> _swept = new();

    /// <summary>Where the eye stood when the window was last sampled.</summary>
    private Vector2 _sampledCentre = new(float.MaxValue, float.MaxValue);

    /// <summary>Reused by every sweep so the buffer is not reallocated.</summary>
    private readonly float[] _shadowScratch = new float[Size * Size];

    /// <summary>RH is 2 bytes/texel.</summary>
    private readonly byte[] _pixelScratch = new byte[Size * Size * 2];

    /// <summary>
    /// Global shader parameter names; StringName is built once here instead of being converted on
    /// every per-frame set.
    /// </summary>
    private static readonly StringName ParamReady = new("terrain_shadow_ready");
    private static readonly StringName ParamMap = new("terrain_shadow_map");
    private static readonly StringName ParamRect = new("terrain_shadow_rect");
    private static readonly StringName ParamParams = new("terrain_shadow_params");
    private static readonly StringName ParamEye = new("terrain_shadow_eye");
    private static readonly StringName ParamForward = new("terrain_shadow_forward");

    /// <summary>Wires in the surface the heights are sampled from.</summary>
    public void Bind(TerrainSurface surface) => _surface = surface;

    public override void _Ready()
    {
        // 0 until the first sweep lands, so the shader path is untouched before then.
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
        // Read only once; when set, _Process never runs, so no sweep lands and ready stays 0.
        _off = OS.GetCmdlineUserArgs().Contains("--no-terrain-shadows");
        SetProcess(!_off);
    }

    public override void _ExitTree()
    {
        // Global parameters outlive the node; a free in the editor or under
        // --headless would leave the shader sampling a texture held by a dead node.
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
    }

    /// <summary>Swap in anything the background tasks finished, then start the next one if due.</summary>
    public override void _Process(double delta)
    {
        _sinceSweep += delta;

        // Background failures arrive here next frame instead of dying unseen on a task.
        if (Interlocked.Exchange(ref _failure, null) is { } failure) GD.PrintErr("[terrain shadows] " + failure);

        // A new window replaces the old one here, but a sweep already in flight still carries the
        // old origin; _groundChanged forces another sweep on the new field.
        if (_sampled.TryDequeue(out Heights heights))
        {
            _sampling = false;
            _heights = heights;
            GD.Print($"[terrain shadows] heightfield {Size}x{Size} at {Texel} m sampled in {heights.Milliseconds:F0} ms");
            _groundChanged = true;   // a shadow sweep may already be in flight on the old field
        }

        if (_swept.TryDequeue(out Sweep sweep))
        {
            _sweeping = false;
            if (_sweeps++ < 3) GD.Print($"[terrain shadows] sweep {sweep.Milliseconds:F1} ms");
            Upload(sweep);
        }

        // The sampling and sweep work below needs both a bound surface and a live camera, so
        // nothing starts before both exist.
        if (_surface == null || GetViewport()?.GetCamera3D() is not { } camera || !GodotObject.IsInstanceValid(camera)) return;
        Vector3 eye = camera.GlobalPosition;
        PushView(camera, eye);

        Vector2 focus = new(eye.X, eye.Z);
        if (!_sampling && focus.DistanceTo(_sampledCentre) >= RecentreDistance) StartSampling(focus);

        Vector3 sun = CelestialController.Instance?.SunDirection ?? Vector3.Up;
        // Roughly 0.01 degrees; smaller sun drift does not trigger a new sweep.
        bool sunMoved = sun.AngleTo(_sweptSun) > 0.0002f;
        // At most one sweep runs at a time, at most one per SweepInterval, and none while the sun
        // sits at or below MinSunY, so the last table stays in use at dusk.
        if (_heights != null && !_sweeping && (_groundChanged || sunMoved) && _sinceSweep >= SweepInterval && sun.Y > MinSunY) StartSweep(_heights, sun);
    }

    /// <summary>
    /// Push the per-frame shader parameters: a softness width from the sun's elevation,
    /// and the range over which the engine's own sun shadows fade out.
    /// </summary>
    private void PushView(Camera3D camera, Vector3 eye)
    {
        Vector3 sun = CelestialController.Instance?.SunDirection ?? Vector3.Up;
        // Floored so a sun straight overhead does not divide by zero; elevation is the tangent of
        // the sun's height angle.
        float len = Mathf.Max(new Vector2(sun.X, sun.Z).Length(), 1e-3f);
        float elevation = Mathf.Max(sun.Y, 0f) / len;
        // Softness grows with elevation: a sun at 45 degrees gives 2 + 24 * 1 = 26.
        float width = 2f + 24f * elevation;
        float fadeStart = 0f;
        float fadeEnd = 1f;
        DirectionalLight3D light = CelestialController.Instance?.SunLight;
        // Without engine sun shadows the fade range stays 0 to 1.
        if (light != null && light.ShadowEnabled)
        {
            fadeEnd = light.DirectionalShadowMaxDistance;
            // DirectionalShadowFadeStart is a fraction of the max distance, e.g. 0.8 of 200 m
            // fades from 160 m to 200 m.
            fadeStart = fadeEnd * light.DirectionalShadowFadeStart;
        }

        RenderingServer.GlobalShaderParameterSet(ParamParams, new Vector4(width, 2f, fadeStart, fadeEnd));
        RenderingServer.GlobalShaderParameterSet(ParamEye, eye);
        RenderingServer.GlobalShaderParameterSet(ParamForward, -camera.GlobalTransform.Basis.Z);
    }

    private void StartSampling(Vector2 focus)
    {
        // Set before the task starts, so a slow resample is not started again every frame.
        _sampledCentre = focus;
        _sampling = true;

        // Half the window: 1024 * 16 / 2 = 8192 m either side of the eye.
        const float Reach = Size * Texel / 2f;
        // Snapped to the texel grid so the overlap with the previous window can be carried over.
        Vector2 origin = new(MathF.Floor((focus.X - Reach) / Texel) * Texel, MathF.Floor((focus.Y - Reach) / Texel) * Texel);

        // Captured on the main thread so the task reads fixed values even if _heights is replaced
        // meanwhile.
        TerrainSurface surface = _surface;
        Heights previous = _heights;
        _ = Task.Run(() =>
        {
            try
            {
                long watch = Stopwatch.GetTimestamp();
                // Heights below zero are clamped to zero.
                float[] values = Resample(previous?.Values, previous?.Origin ?? default, origin, Size, (x, z) => MathF.Max(surface.Height(x, z), 0f));
                // Transposed copy, so a sweep along x reads contiguous memory.
                float[] byColumn = new float[Size * Size];
                Parallel.For(0, Size, x =>
                {
                    for (int z = 0; z < Size; z++) byColumn[x * Size + z] = values[z * Size + x];
                });
                _sampled.Enqueue(new Heights
                {
                    Origin = origin,
                    Values = values,
                    ByColumn = byColumn,
                    Milliseconds = Stopwatch.GetElapsedTime(watch).TotalMilliseconds,
                });
            }
#pragma warning disable CA1031 // a failed resample must not kill the process
            catch (Exception exception) { Interlocked.Exchange(ref _failure, exception.ToString()); Volatile.Write(ref _sampling, false); }
#pragma warning restore CA1031
        });
    }

    private void StartSweep(Heights heights, Vector3 sun)
    {
        _sweeping = true;
        // Recorded at dispatch, so sun movement during the sweep is measured against what was
        // actually swept.
        _sweptSun = sun;
        _groundChanged = false;
        _sinceSweep = 0;
        _ = Task.Run(() =>
        {
            try
            {
                long watch = Stopwatch.GetTimestamp();
                // Sweep along whichever horizontal axis the sun leans on more; the transposed field keeps those reads contiguous.
                bool sweepRows = MathF.Abs(sun.X) >= MathF.Abs(sun.Z);
                float[] shadow = ShadowHeights(
                    sweepRows ? heights.ByColumn : heights.Values, Size,
                    sweepRows ? sun.X : sun.Z, sweepRows ? sun.Z : sun.X, sun.Y, _shadowScratch);
                // The one shared pixel buffer; only one sweep runs at a time, and Upload copies it
                // on the main thread before the next sweep can start.
                byte[] pixels = _pixelScratch;
                Span<Half> gpu = MemoryMarshal.Cast<byte, Half>(pixels);
                // Sweeping rows yields column-major output, so it is transposed back to z-major
                // rows for the texture.
                if (sweepRows)
                    for (int x = 0; x < Size; x++)
                        for (int z = 0; z < Size; z++)
                            gpu[z * Size + x] = (Half)shadow[x * Size + z];
                else
                    for (int i = 0; i < shadow.Length; i++)
                        gpu[i] = (Half)shadow[i];
                _swept.Enqueue(new Sweep { Origin = heights.Origin, Pixels = pixels, Milliseconds = Stopwatch.GetElapsedTime(watch).TotalMilliseconds });
            }
#pragma warning disable CA1031 // any failure must fall back, not leave the old frame in place forever
            catch (Exception exception)
            {
                // Upload a cleared table rather than a half-written one.
                Interlocked.Exchange(ref _failure, exception.ToString());
                // A cleared table holds zero shadow height everywhere.
                Array.Clear(_pixelScratch);
                _swept.Enqueue(new Sweep { Origin = heights.Origin, Pixels = _pixelScratch });
            }
#pragma warning restore CA1031
        });
    }

    /// <summary>
    /// Sample an n x n window at Texel spacing from <paramref name="origin"/>. Where it
    /// overlaps the previous window the old values are carried across, and only the
    /// uncovered part is read from <paramref name="height"/>.
    /// </summary>
    public static float[] Resample(float[] previous, Vector2 previousOrigin, Vector2 origin, int n, Func<float, float, float> height)
    {
        // Grid cells from the previous window to the new one; origins are snapped to Texel, so
        // rounding only absorbs float error.
        int shiftX = (int)MathF.Round((origin.X - previousOrigin.X) / Texel);
        int shiftZ = (int)MathF.Round((origin.Y - previousOrigin.Y) / Texel);
        float[] values = new float[n * n];
        Parallel.For(0, n, row =>
        {
            float z = origin.Y + row * Texel;
            int start = row * n;
            int previousRow = row + shiftZ;
            // With no previous field, or no overlap, every texel falls through to the height
            // callback.
            bool rowCovered = previous != null && previousRow >= 0 && previousRow < n;
            for (int column = 0; column < n; column++)
            {
                int previousColumn = column + shiftX;
                // A cell's previous index is its own index plus the shift; e.g. moving the origin
                // +64 texels in x reads previous column 64 for column 0.
                values[start + column] = rowCovered && previousColumn >= 0 && previousColumn < n
                    ? previous[previousRow * n + previousColumn]
                    : height(origin.X + column * Texel, z);
            }
        });
        return values;
    }

    /// <summary>
    /// Sweep the ground away from the sun, line by line, keeping for each texel the
    /// higher of its own height and the shadow height carried from the line before,
    /// lowered by the sun's slope over one step.
    /// </summary>
    public static float[] ShadowHeights(float[] ground, int n, float major, float minor, float up, float[] into = null)
    {
        float[] shadow = into ?? new float[ground.Length];
        float horizontal = MathF.Sqrt(major * major + minor * minor);
        // A sun with no horizontal lean, or at or below the horizon, casts nothing, so shadow
        // equals ground.
        if (horizontal < 0.0001f || up <= 0f)
        {
            Array.Copy(ground, shadow, ground.Length);
            return shadow;
        }

        // Starts from the line nearest the sun and walks away from it.
        int step = major > 0f ? 1 : -1;
        float slope = minor / MathF.Abs(major);
        // Height lost per line: 16 m of horizontal travel, stretched by the lateral slope, times
        // the sun's up/horizontal ratio; e.g. slope 0, up equal to horizontal gives 16 m.
        float drop = Texel * MathF.Sqrt(1f + slope * slope) * (up / horizontal);
        // The carried value is read between two upstream texels, blended by the fractional part;
        // slope 0.5 reads k and k+1 half each.
        int offset = (int)MathF.Floor(slope);
        float fraction = slope - offset;
        int first = step > 0 ? n - 1 : 0;
        // The first line has nothing upstream, so it keeps its own ground height.
        Array.Copy(ground, first * n, shadow, first * n, n);
        for (int i = 1; i < n; i++)
        {
            int line = first - i * step;
            int row = line * n;
            int upstream = (line + step) * n;
            for (int j = 0; j < n; j++)
            {
                float own = ground[row + j];
                int k = j + offset;
                // Texels whose source falls outside the window take their own height only.
                if (k < 0 || k + 1 >= n)
                {
                    shadow[row + j] = own;
                }
                else
                {
                    float cast = shadow[upstream + k] * (1f - fraction) + shadow[upstream + k + 1] * fraction - drop;
                    shadow[row + j] = MathF.Max(own, cast);
                }
            }
        }
        return shadow;
    }

    private void Upload(Sweep sweep)
    {
        // Rh is one half float per texel, matching the 2-byte Half layout written by the sweep.
        Image image = Image.CreateFromData(Size, Size, false, Image.Format.Rh, sweep.Pixels);
        // The first upload binds the texture; later sweeps update it in place, so the bound
        // parameter stays valid.
        if (_texture == null)
        {
            _texture = ImageTexture.CreateFromImage(image);
            RenderingServer.GlobalShaderParameterSet(ParamMap, _texture);
        }
        else
        {
            _texture.Update(image);
        }
        // The rect's origin is shifted half a texel so texel centres line up with their sample
        // points; width and height are 16384 m.
        RenderingServer.GlobalShaderParameterSet(ParamRect, new Vector4(sweep.Origin.X - Texel / 2f, sweep.Origin.Y - Texel / 2f, Size * Texel, Size * Texel));
        // Set only after both map and rect are in place, so the shader never reads a map without
        // its rect.
        RenderingServer.GlobalShaderParameterSet(ParamReady, 1f);
    }

    /// <summary>
    /// Values is z-major (row z, column x); ByColumn is the same field x-major.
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
