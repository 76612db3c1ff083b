using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.World.Water;

/// Shore depth field, RGBA float, baked in the background around the focus.
/// R = depth below the water level; G = "open" wave regime (1 = sea behind
/// the shore, 0 = sheltered/inland); B = wave travel time. The buffers are sized
/// once; the texture is swapped on a finished bake, never mid-build.
public partial class WaterShoreMask : Node
{
    public const int Resolution = 384;
    public const float Coverage = 3072f;

    /// Rebake once the focus has drifted this far from the bake centre.
    private const float RebakeDistance = 512f;

    /// Near field: NearResolution cells over NearCoverage (about 1 m each) in a box
    /// that re-centres under the focus; the far field stays coarse.
    public const int NearResolution = 256;
    public const float NearCoverage = 256f;
    /// <summary>
    /// With the 128 m half-width, a focus within 48 m of the centre is at least 80 m from the box
    /// edge. That is more than the 51.2 m blend ramp, so the focus always reads the full near
    /// field.
    /// </summary>
    private const float NearRebakeDistance = 48f; // once the focus drifts this far off centre
    public const float NearBlendMargin = 0.2f; // blend ramp at each side of the near box
    public const float WaveFadeDepth = 5f; // ocean fades up over the upper shore depth range
    private const float OutsideDepth = 100f;

    private Image _image;
    private Image _nearImage;
    private float[] _depths;
    private float[] _open;
    private float[] _travel; // wave travel time to each cell
    // Coarse bake pool: two buffer sets for ping-pong bakes; allocated on the main
    // thread only (never while _bakeTask runs).
    private float[][] _coarseDepthsPool;
    private float[][] _coarseOpenPool;
    private float[][] _coarseTravelPool;
    private float[] _coarseOpenScratch;
    private byte[] _coarseRaw;
    private int _coarseActive; // slot currently uploaded / read by SampleAt
    private int _coarsePendingSlot = -1;
    private Vector2 _pendingCenter;
    private Task _bakeTask;
    private bool _bakeInFlight;
    private float[] _nearDepths;
    private float[] _nearOpen;
    private float[] _nearTravel;
    private float[][] _nearDepthsPool;
    private float[][] _nearOpenPool;
    private float[][] _nearTravelPool;
    private float[] _nearSeedScratch;
    private float[] _nearOpenScratch;
    private byte[] _nearRaw;
    private int _nearActive;
    private int _nearPendingSlot = -1;
    private bool _nearUploadPending;
    private Vector2 _pendingNearCenter;
    private Task _nearBakeTask;
    private bool _nearBakeInFlight;

    public ImageTexture Texture { get; private set; }
    public Vector2 Center { get; private set; }
    public bool HasBake { get; private set; }

    /// Near-resolution companion field + its recenter point; sampled only inside the
    /// near box, with a smooth blend into the far field at its edge. Unbaked (no coast
    /// near the centre) -> `HasNearBake` stays false and the far field is used everywhere.
    public ImageTexture NearTexture { get; private set; }
    public Vector2 NearCenter { get; private set; }
    public bool HasNearBake { get; private set; }
    /// Depth in metres over which the ocean amplitude ramps up from the waterline.
    /// Static so it can be tuned without per-node wiring.
    public static float FadeDepth { get; set; } = WaveFadeDepth;

    public WaterShoreMask() : this(0f) { }

    /// Hand the mask its sea level to derive depth from the surface. Bake state starts
    /// empty; the first Update(focus) seeds it.
    public WaterShoreMask(float waterLevel)
    {
        _waterLevel = waterLevel;
    }
    private float _waterLevel;
    /// Water at least this deep seeds the open-sea flood.
    public const float OpenDepth = 8f;
    private const int LandReach = 3;

    public override void _Ready()
    {
        // Start fully open water (outside = far ocean) so the wave field isn't flat during
        // the first bake; later Update(focus) calls produce the real mask.
        _image = Image.CreateEmpty(Resolution, Resolution, false, Image.Format.Rgbaf);
        // R = 100 m deep and G = 1 open, so waves run at full strength until the first bake
        // arrives.
        _image.Fill(new Color(OutsideDepth, 1f, 0f, 0f));
        Texture = ImageTexture.CreateFromImage(_image);
        _nearImage = Image.CreateEmpty(NearResolution, NearResolution, false, Image.Format.Rgbaf);
        _nearImage.Fill(new Color(OutsideDepth, 1f, 0f, 0f));
        NearTexture = ImageTexture.CreateFromImage(_nearImage);
    }

    public override void _ExitTree()
    {
        _image?.Dispose(); _image = null;
        _nearImage?.Dispose(); _nearImage = null;
    }

    public void Update(Vector3 focus)
    {
        Vector2 focusXZ = new(focus.X, focus.Z);
        bool coarseSwapped = false;

        // A failed or cancelled bake leaves the active slot and Center as they were. Clearing
        // _bakeInFlight lets the same frame start a fresh bake, since HasBake or the distance test
        // still asks for one.
        if (_bakeInFlight && _bakeTask != null && _bakeTask.IsCompleted)
        {
            _bakeInFlight = false;
            if (_bakeTask.IsCompletedSuccessfully && _coarseDepthsPool != null)
            {
                _coarseActive = _coarsePendingSlot;
                _depths = _coarseDepthsPool[_coarseActive];
                _open = _coarseOpenPool[_coarseActive];
                _travel = _coarseTravelPool[_coarseActive];
                Center = _pendingCenter;
                HasBake = true;
                // SetData copies _coarseRaw, which the next bake rewrites. This upload must
                // therefore run before any new coarse bake starts, as it does earlier in this same
                // Update.
                UploadToGpu();
                coarseSwapped = true;
            }
            else if (_bakeTask.IsFaulted)
            {
                GD.PrintErr("[WaterShoreMask] Bake failed: "
                    + _bakeTask.Exception?.GetBaseException().Message);
            }

            _bakeTask = null;
        }

        // A coarse bake may not start while a near bake runs. The near bake reads the active
        // coarse arrays it snapshotted. The next coarse bake after a swap writes into exactly that
        // slot, so the gate keeps those arrays unchanged until the near bake finishes. A near bake
        // can still start during a coarse bake, because that bake writes only the other slot.
        if (!_bakeInFlight && !_nearBakeInFlight
            && (!HasBake || focusXZ.DistanceTo(Center) >= RebakeDistance))
        {
            StartBake(focusXZ);
        }

        if (_nearBakeInFlight && _nearBakeTask != null && _nearBakeTask.IsCompleted)
        {
            _nearBakeInFlight = false;
            if (_nearBakeTask.IsCompletedSuccessfully && _nearDepthsPool != null)
            {
                _nearUploadPending = true;
            }
            else if (_nearBakeTask.IsFaulted)
            {
                GD.PrintErr("[WaterShoreMask] Near bake failed: "
                    + _nearBakeTask.Exception?.GetBaseException().Message);
            }

            _nearBakeTask = null;
        }

        // Uploads are main-thread only; the near upload waits a frame when the coarse
        // field was swapped this frame.
        if (_nearUploadPending && !coarseSwapped && _nearDepthsPool != null)
        {
            _nearUploadPending = false;
            _nearActive = _nearPendingSlot;
            _nearDepths = _nearDepthsPool[_nearActive];
            _nearOpen = _nearOpenPool[_nearActive];
            _nearTravel = _nearTravelPool[_nearActive];
            NearCenter = _pendingNearCenter;
            HasNearBake = true;
            UploadNearToGpu();
        }

        // Only rebake the near field where its box actually contains coast.
        if (HasBake && !_nearBakeInFlight && !_nearUploadPending
            && (!HasNearBake || focusXZ.DistanceTo(NearCenter) >= NearRebakeDistance)
            && NearBoxHasCoast(focusXZ))
        {
            StartNearBake(focusXZ);
        }
    }

    /// True where the coarse field shows coast in or around the near box.
    private bool NearBoxHasCoast(Vector2 center)
    {
        if (!HasBake || _depths == null)
        {
            return true; // no coarse field yet: assume coast
        }
        // While cruising aloft and fast, only land close to the waterline counts as coast.
        bool cruising = TravelDetail.Aloft > 0.75f && TravelDetail.Speed > 40f;
        // Depth is water level minus height, so -25 means ground up to 25 m above the water still
        // counts as coast.
        float bar = cruising ? -12f : -25f;
        // reach is 166.4 m, so the taps fall at 0, ±83.2 and ±166.4 m. The outer ring lies past
        // the box's 128 m half-width.
        float reach = NearCoverage * 0.65f;
        // 5x5 taps over the near box and a margin past its edge.
        for (int dz = -2; dz <= 2; dz++)
        {
            float wz = (float)(center.Y + dz * 0.5f * reach);
            for (int dx = -2; dx <= 2; dx++)
            {
                float wx = (float)(center.X + dx * 0.5f * reach);
                // Taps outside the coarse grid read OutsideDepth (100), which always passes the
                // bar and counts as coast.
                if (SampleGrid(_depths, Resolution, Coverage, Center, wx, wz, OutsideDepth) > bar)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void EnsureCoarseBuffers()
    {
        if (_coarseDepthsPool != null)
        {
            return;
        }

        int totalCells = Resolution * Resolution;
        _coarseDepthsPool = [new float[totalCells], new float[totalCells]];
        _coarseOpenPool = [new float[totalCells], new float[totalCells]];
        _coarseTravelPool = [new float[totalCells], new float[totalCells]];
        _coarseOpenScratch = new float[totalCells];
        // 384 * 384 texels * 4 channels * 4 bytes = 2,359,296 bytes, reused by every coarse bake.
        _coarseRaw = new byte[totalCells * 4 * sizeof(float)];
    }

    private void EnsureNearBuffers()
    {
        if (_nearDepthsPool != null)
        {
            return;
        }

        int totalCells = NearResolution * NearResolution;
        _nearDepthsPool = [new float[totalCells], new float[totalCells]];
        _nearOpenPool = [new float[totalCells], new float[totalCells]];
        _nearTravelPool = [new float[totalCells], new float[totalCells]];
        _nearSeedScratch = new float[totalCells];
        _nearOpenScratch = new float[totalCells];
        _nearRaw = new byte[totalCells * 4 * sizeof(float)];
    }

    private static void PackRgbaFloat(float[] depths, float[] open, float[] travel, byte[] raw)
    {
        // This reinterprets the byte buffer as floats in machine byte order, four per texel to
        // match Image.Format.Rgbaf. raw must hold at least depths.Length * 16 bytes.
        Span<float> rgba = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(raw.AsSpan());
        for (int i = 0; i < depths.Length; i++)
        {
            int o = i * 4;
            rgba[o + 0] = depths[i];
            rgba[o + 1] = open[i];
            rgba[o + 2] = travel[i];
            rgba[o + 3] = 0f;
        }
    }

    private void StartBake(Vector2 center)
    {
        WorldRuntime world = WorldRuntime.Current;
        // Returning here leaves no bake in flight, so the next Update tries again.
        if (world?.Surface == null)
        {
            return;
        }

        EnsureCoarseBuffers();

        // Texel size is 3072 / 383, about 8.02 m. Snapping the centre to whole texels shifts the
        // grid by whole cells between bakes, so successive bakes sample the surface at the same
        // world points.
        float texelSize = (float)Coverage / (Resolution - 1);
        center = (center / texelSize).Round() * texelSize;

        // Bake into the slot SampleAt is not reading, so readers never see a half-written field.
        // The first bake has no active slot and takes slot 0.
        int slot = HasBake ? 1 - _coarseActive : 0;
        float[] depths = _coarseDepthsPool[slot];
        float[] open = _coarseOpenPool[slot];
        float[] travel = _coarseTravelPool[slot];
        float[] openScratch = _coarseOpenScratch;
        byte[] raw = _coarseRaw;
        _coarsePendingSlot = slot;
        _pendingCenter = center;
        _bakeInFlight = true;

        _bakeTask = Task.Run(() =>
        {
            float minXZ = -Coverage / 2f;

            for (int y = 0; y < Resolution; y++)
            {
                float wz = (float)(center.Y + minXZ + (y * texelSize));

                for (int x = 0; x < Resolution; x++)
                {
                    float wx = (float)(center.X + minXZ + (x * texelSize));
                    float h = world.Surface.Height(wx, wz);
                    depths[(y * Resolution) + x] = _waterLevel - h;
                }
            }

            OpenSea(depths, Resolution, openScratch, open);

            // Wave travel time toward the land through the baked depths.
            ShoreSurf.TravelTime(depths, open, Resolution, texelSize, null, travel);

            PackRgbaFloat(depths, open, travel, raw);
        });
    }

    private void StartNearBake(Vector2 center)
    {
        WorldRuntime world = WorldRuntime.Current;
        if (world?.Surface == null)
        {
            return;
        }

        EnsureNearBuffers();

        // 256 / 255 gives about 1.004 m per texel, snapped the same way as the coarse centre.
        float texelSize = (float)NearCoverage / (NearResolution - 1);
        center = (center / texelSize).Round() * texelSize;

        // Snapshot the coarse field before the background bake can swap it away.
        float[] coarseOpen = _open;
        float[] coarseTravel = _travel;
        Vector2 coarseCenter = Center;

        int slot = HasNearBake ? 1 - _nearActive : 0;
        float[] depths = _nearDepthsPool[slot];
        float[] open = _nearOpenPool[slot];
        float[] travel = _nearTravelPool[slot];
        float[] seedTravel = _nearSeedScratch;
        float[] openScratch = _nearOpenScratch;
        byte[] raw = _nearRaw;
        _nearPendingSlot = slot;
        _pendingNearCenter = center;
        _nearBakeInFlight = true;

        _nearBakeTask = Task.Run(() =>
        {
            float minXZ = -NearCoverage / 2f;

            for (int y = 0; y < NearResolution; y++)
            {
                float wz = (float)(center.Y + minXZ + (y * texelSize));

                for (int x = 0; x < NearResolution; x++)
                {
                    float wx = (float)(center.X + minXZ + (x * texelSize));
                    float h = world.Surface.Height(wx, wz);
                    int idx = (y * NearResolution) + x;
                    depths[idx] = _waterLevel - h;
                    // Seed each cell's travel time from the coarse field (600 where
                    // there is none).
                    seedTravel[idx] = coarseTravel != null
                        ? SampleGrid(coarseTravel, Resolution, Coverage, coarseCenter, wx, wz, 600f)
                        : 600f;
                }
            }

            OpenSea(depths, NearResolution, openScratch, open);
            // Intersect with the coarse open field: cells the coarse mask calls
            // sheltered stay closed here too.
            if (coarseOpen != null)
            {
                for (int y = 0; y < NearResolution; y++)
                {
                    float wz = (float)(center.Y + minXZ + (y * texelSize));

                    for (int x = 0; x < NearResolution; x++)
                    {
                        int idx = (y * NearResolution) + x;
                        if (open[idx] <= 0f)
                        {
                            continue;
                        }

                        float wx = (float)(center.X + minXZ + (x * texelSize));
                        float coarse = SampleGrid(
                            coarseOpen, Resolution, Coverage, coarseCenter, wx, wz, 1f);
                        // Bilinear coarse values fall between 0 and 1. Only cells the near flood
                        // opened can be closed here, and a cell closes when the coarse field there
                        // is mostly sheltered.
                        if (coarse < 0.25f)
                        {
                            open[idx] = 0f;
                        }
                    }
                }
            }

            // Travel time over the near field with the coarse field's travel as seeds.
            ShoreSurf.TravelTime(depths, open, NearResolution, texelSize, seedTravel, travel);

            PackRgbaFloat(depths, open, travel, raw);
        });
    }

    // Bilinear sample shared by the grid consumers; returns fallback outside the grid.
    private static float SampleGrid(float[] grid, int n, float coverage, Vector2 center,
        float wx, float wz, float fallback)
    {
        float u = (float)((wx - center.X) / coverage + 0.5);
        float v = (float)((wz - center.Y) / coverage + 0.5);
        if (u < 0f || u > 1f || v < 0f || v > 1f)
        {
            return fallback;
        }

        // u = 0..1 maps to cell 0..n-1, matching the bake, where cell 0 sits at centre -
        // coverage/2. Example: wx = center.X gives u = 0.5 and fx = 191.5 for n = 384. At u = 1,
        // x1 clamps to n-1 so the index stays in range.
        float fx = u * (n - 1);
        float fz = v * (n - 1);
        int x0 = Mathf.Clamp((int)fx, 0, n - 1);
        int z0 = Mathf.Clamp((int)fz, 0, n - 1);
        int x1 = Mathf.Min(x0 + 1, n - 1);
        int z1 = Mathf.Min(z0 + 1, n - 1);
        float tx = fx - x0;
        float tz = fz - z0;
        return Mathf.Lerp(
            Mathf.Lerp(grid[(z0 * n) + x0], grid[(z0 * n) + x1], tx),
            Mathf.Lerp(grid[(z1 * n) + x0], grid[(z1 * n) + x1], tx), tz);
    }

    private void UploadNearToGpu()
    {
        if (_nearImage == null || _nearRaw == null)
        {
            return;
        }

        _nearImage.SetData(NearResolution, NearResolution, false, Image.Format.Rgbaf, _nearRaw);
        if (NearTexture == null)
        {
            NearTexture = ImageTexture.CreateFromImage(_nearImage);
        }
        else
        {
            NearTexture.Update(_nearImage);
        }
    }

    private void UploadToGpu()
    {
        if (_image == null || _coarseRaw == null)
        {
            return;
        }

        _image.SetData(Resolution, Resolution, false, Image.Format.Rgbaf, _coarseRaw);
        if (Texture == null)
        {
            Texture = ImageTexture.CreateFromImage(_image);
        }
        else
        {
            Texture.Update(_image);
        }
    }

    /// <summary>(depth, open, travel) at point, with a surface-height fallback before the
    /// first bake and near-bake preference inside the near box. Outside the coarse grid
    /// the point reads deep open water with travel 0.</summary>
    public (float Depth, float Open, float Travel) SampleAt(Vector2 worldXZ)
    {
        float depth = OutsideDepth;
        float open = 1f;
        float travel = 0f;

        // Before the first bake, open reads 1 and travel reads 0. Depth reads OutsideDepth if
        // there is no WorldRuntime.
        if (!HasBake || _depths == null)
        {
            // No bake yet: fall back to surface sampling
            WorldRuntime world = WorldRuntime.Current;
            if (world != null)
            {
                depth = _waterLevel - world.HeightAt((float)worldXZ.X, (float)worldXZ.Y);
            }
            return (depth, open, travel);
        }

        float wx = (float)worldXZ.X;
        float wz = (float)worldXZ.Y;
        float u = (float)((wx - Center.X) / Coverage + 0.5);
        float v = (float)((wz - Center.Y) / Coverage + 0.5);
        if (u >= 0f && u <= 1f && v >= 0f && v <= 1f)
        {
            depth = SampleGrid(_depths, Resolution, Coverage, Center, wx, wz, OutsideDepth);
            open = SampleGrid(_open, Resolution, Coverage, Center, wx, wz, 1f);
            travel = SampleGrid(_travel, Resolution, Coverage, Center, wx, wz, 0f);
        }

        if (HasNearBake && _nearDepths != null)
        {
            float nu = (float)((wx - NearCenter.X) / NearCoverage + 0.5);
            float nv = (float)((wz - NearCenter.Y) / NearCoverage + 0.5);
            float w = NearBlendWeight(nu, nv); // 1 = full near field, 0 = far field
            if (w > 0f)
            {
                // The coarse values serve as the fallback, so a near miss at the box edge leaves
                // the far field unchanged. w is only above 0 strictly inside the box.
                float nd = SampleGrid(_nearDepths, NearResolution, NearCoverage, NearCenter, wx, wz, depth);
                float no = SampleGrid(_nearOpen, NearResolution, NearCoverage, NearCenter, wx, wz, open);
                float nt = SampleGrid(_nearTravel, NearResolution, NearCoverage, NearCenter, wx, wz, travel);
                depth = Mathf.Lerp(depth, nd, w);
                open = Mathf.Lerp(open, no, w);
                travel = Mathf.Lerp(travel, nt, w);
            }
        }

        return (depth, open, travel);
    }

    /// Blend weight of the near field at near-box coordinates: 1 in the interior,
    /// ramping to 0 over NearBlendMargin at the box edge, 0 outside.
    public static float NearBlendWeight(float nu, float nv)
    {
        if (nu <= 0f || nu >= 1f || nv <= 0f || nv >= 1f)
        {
            return 0f;
        }

        // This is the distance to the nearest box edge as a fraction of the box. Example: nu = 0.1
        // with other coordinates central gives edge 0.1 and SmoothStep(0, 0.2, 0.1) = 0.5. The
        // ramp is 0.2 * 256 = 51.2 m wide.
        float edge = Mathf.Min(Mathf.Min(nu, 1f - nu), Mathf.Min(nv, 1f - nv));
        return Mathf.SmoothStep(0f, NearBlendMargin, edge);
    }

    /// Probe step for a near-field blend weight: 6 m offshore, down to 1.5 m where
    /// the near bake is fully blended in.
    public static float ProbeStepForWeight(float nearWeight)
    {
        // Example: weight 0.5 gives 3.75 m.
        return Mathf.Lerp(6f, 1.5f, Mathf.Clamp(nearWeight, 0f, 1f));
    }

    /// Probe step at this point: the shallow step where the near bake is blended
    /// in, the coarse offshore step otherwise.
    public float ProbeStepAt(Vector2 worldXZ)
    {
        if (!HasNearBake)
        {
            return 6f;
        }
        float nu = (float)((worldXZ.X - NearCenter.X) / NearCoverage + 0.5);
        float nv = (float)((worldXZ.Y - NearCenter.Y) / NearCoverage + 0.5);
        return ProbeStepForWeight(NearBlendWeight(nu, nv));
    }

    public float DepthAt(Vector2 worldXZ)
    {
        return SampleAt(worldXZ).Depth;
    }

    // Depth shoaling: ramps from 0 at the waterline to full at FadeDepth.
    public static float Attenuation(float depth)
    {
        // Example: depth 2.5 with FadeDepth 5 gives 0.5. Land (depth 0 or below) gives 0, and
        // depth at or past FadeDepth gives 1.
        return Mathf.Clamp(depth / FadeDepth, 0f, 1f);
    }

    public float AttenuationAt(Vector2 worldXZ)
    {
        return Attenuation(DepthAt(worldXZ)) * OpenAt(worldXZ);
    }

    /// Open-sea flood: water cells connected to water at least OpenDepth deep or to
    /// the grid border read 1, other water 0. Pure, for tests.
    public static float[] OpenSea(float[] depths, int n) => OpenSea(depths, n, null, null);

    /// Same algorithm; `scratchOpen` and `into` reuse caller buffers when supplied
    /// (the bake tasks must not allocate fresh arrays every rebake).
    internal static float[] OpenSea(float[] depths, int n, float[] scratchOpen, float[] into)
    {
        int total = n * n;
        float[] unsheltered = scratchOpen ?? new float[total];
        // The flood treats 0 as "not yet reached", so a reused scratch buffer must be cleared.
        // Fresh arrays are already zero.
        if (scratchOpen != null)
        {
            System.Array.Clear(unsheltered, 0, total);
        }

        Queue<int> frontier = new();
        for (int i = 0; i < depths.Length; i++)
        {
            int x = i % n;
            int y = i / n;
            bool onBorder = x == 0 || y == 0 || x == n - 1 || y == n - 1;
            // Depth exactly 0 counts as land. Seeds are water on the grid border or at least
            // OpenDepth deep. The flood then spreads through 4-connected water only.
            if (depths[i] > 0f && (onBorder || depths[i] >= OpenDepth))
            {
                unsheltered[i] = 1f;
                frontier.Enqueue(i);
            }
        }

        while (frontier.Count > 0)
        {
            int at = frontier.Dequeue();
            int x = at % n;
            int y = at / n;

            for (int step = 0; step < 4; step++)
            {
                int nx = x + (step == 0 ? 1 : step == 1 ? -1 : 0);
                int ny = y + (step == 2 ? 1 : step == 3 ? -1 : 0);

                if (nx < 0 || ny < 0 || nx >= n || ny >= n)
                {
                    continue;
                }

                int idx = (ny * n) + nx;
                if (unsheltered[idx] == 0f && depths[idx] > 0f)
                {
                    unsheltered[idx] = 1f;
                    frontier.Enqueue(idx);
                }
            }
        }

        float[] result = into ?? new float[total];
        System.Array.Copy(unsheltered, result, total);

        // Land cells take the regime of the water around them: open when reached sea
        // lies within LandReach cells or no water does, sheltered when only unreached
        // water does.
        for (int i = 0; i < depths.Length; i++)
        {
            if (depths[i] > 0f)
            {
                continue;
            }

            int px = i % n;
            int py = i / n;
            bool facesBorder = false;
            bool facesUnreachedWater = false;
            for (int dy = -LandReach; dy <= LandReach && !facesBorder; dy++)
            {
                for (int dx = -LandReach; dx <= LandReach; dx++)
                {
                    int nx = px + dx;
                    int ny = py + dy;
                    if (nx < 0 || ny < 0 || nx >= n || ny >= n)
                    {
                        continue;
                    }

                    int nidx = (ny * n) + nx;
                    if (depths[nidx] <= 0f)
                    {
                        continue;
                    }

                    // Land reads the flood result in `unsheltered`, not `result`. Land cells
                    // therefore never make each other open, and the outcome does not depend on
                    // scan order.
                    if (unsheltered[nidx] > 0f)
                    {
                        facesBorder = true;
                        break;
                    }

                    facesUnreachedWater = true;
                }
            }

            // The window is 7 x 7 cells for LandReach 3. Land with no water in the window, such as
            // an inland plateau, reads open. Only land that sees water and no flooded water reads
            // sheltered.
            result[i] = (facesBorder || !facesUnreachedWater) ? 1f : 0f;
        }

        return result;
    }

    // 1 open, 0 sheltered
    public float OpenAt(Vector2 worldXZ)
    {
        return SampleAt(worldXZ).Open;
    }
}
