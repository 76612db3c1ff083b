using System;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The buffer that lets the sea be touched: a compute pass over camera-relative grid
/// levels that the movers (hulls, splashes, churn) disturb, with the result kept in a
/// surface texture the water reads.
/// </summary>
public sealed class WaterInteraction : IDisposable {
    public const int Size = 512;

    /// <summary>A fine grid and a coarser one around it, both camera-relative.</summary>
    public const int Levels = 2;
    /// <summary>
    /// Metres per texel for each level, so Cells needs Levels entries. Extent: 512 × 0.25 = 128 m
    /// fine, 512 × 1 = 512 m coarse.
    /// </summary>
    public static readonly float[] Cells = [0.25f, 1f];
    public static float Extent(int level) => Size * Cells[level];

    const string ShaderPath = "res://Assets/Shaders/Water/Ocean/water_interact.glsl";
    /// <summary>
    /// Must match the 12 floats WaterMover.Pack writes.
    /// </summary>
    const int MoverFloats = 12;

    /// <summary>Mover records the shader reads per frame, shared by every touch the
    /// sea holds.</summary>
    public const int MaxMovers = 48;

    /// <summary>
    /// False when the renderer has no RenderingDevice; nothing here can run then.
    /// </summary>
    public static bool Supported => RenderingServer.GetRenderingDevice() != null;

    public bool Ready { get; private set; }
    public Rid SurfaceRid => _surface;
    /// <summary>Centre of core texel 0.</summary>
    public Vector4 Origin { get; private set; }

    /// <summary>Per slot: the GPU may still be reading the packed movers and push
    /// constants of earlier frames while the next ones are written.</summary>
    const int Ring = 3;
    readonly byte[][] _moverBytes = new byte[Ring][];
    readonly byte[][] _push = new byte[Ring][];
    readonly int[] _moverCount = new int[Ring];
    readonly float[] _floats = new float[MaxMovers * MoverFloats];

    RenderingDevice _rd;
    Rid _shader, _pipeline, _stateA, _stateB, _surface, _moverBuf;
    Rid[] _viewsA, _viewsB, _surfaceViews;
    Rid _setAB, _setBA;
    bool _flip;                  // false: state_a is the previous frame, state_b this one
    bool _failed;                // compile error; Ready stays false, everything else no-ops
    int _slot, _renderSlot;

    Vector2I _lastFine, _lastCoarse;
    bool _placed;
    uint _frame;

    readonly Callable _initCallable, _dispatchCallable, _freeCallable;

    /// <summary>Ceiling on the surface drift (m/s).</summary>
    public const float MaxDriftSpeed = 1.5f;

    public WaterInteraction() {
        for (int i = 0; i < Ring; i++) {
            _moverBytes[i] = new byte[MaxMovers * MoverFloats * sizeof(float)];
            // One push-constant block of 64 bytes per ring slot.
            _push[i] = new byte[64];
        }
        // Callables are built once and reused for every render-thread call.
        _initCallable = Callable.From(InitializeOnRenderThread);
        _dispatchCallable = Callable.From(DispatchOnRenderThread);
        _freeCallable = Callable.From(FreeOnRenderThread);
    }

    /// <summary>What the surface carries on its own (m/s): a share of the wind and of
    /// the swell, each along its own angle. Clamped here because this is the only place
    /// both inputs meet.</summary>
    public static Vector2 SurfaceDrift(float windSpeed, float windAngle, float swellHeight, float swellAngle) {
        // Wind times 3%, capped early so the rest is spread by direction, not clipped flat.
        float wind = Mathf.Min(Mathf.Max(0f, windSpeed) * 0.03f, 1.2f);
        // Swell adds 12% of its height, capped at 0.3. Wind 20 m/s at angle 0 plus a 2 m swell at
        // π/2 gives (0.6, 0.24), about 0.65 m/s. Negative inputs count as zero.
        float swell = Mathf.Min(Mathf.Max(0f, swellHeight) * 0.12f, 0.3f);
        var flow = new Vector2(Mathf.Cos(windAngle) * wind, Mathf.Sin(windAngle) * wind)
                 + new Vector2(Mathf.Cos(swellAngle) * swell, Mathf.Sin(swellAngle) * swell);
        // At most MaxDriftSpeed.
        float length = (float)flow.Length();
        return length > MaxDriftSpeed ? flow * (MaxDriftSpeed / length) : flow;
    }

    public void Initialize() => RenderingServer.CallOnRenderThread(_initCallable);

    /// <summary>
    /// One frame of the sim: re-centres both grids on <paramref name="focus"/> (the shift in
    /// texels goes to the shader, so the state scrolls rather than jumps), packs the movers and
    /// the push constants into this frame's ring slot and queues the dispatch.
    /// </summary>
    public void Step(Vector3 focus, float dt, ReadOnlySpan<WaterMover> movers, Vector2 drift) {
        if (!Ready) return;
        Vector2I fine = Snap(focus, Cells[0]);
        Vector2I coarse = Snap(focus, Cells[1]);
        // The first frame has nothing to scroll; a huge jump clears rather than scrolls.
        Vector2I fineShift = _placed ? fine - _lastFine : Vector2I.Zero;
        Vector2I coarseShift = _placed ? coarse - _lastCoarse : Vector2I.Zero;
        _lastFine = fine;
        _lastCoarse = coarse;
        _placed = true;
        _frame++;

        // Texel 0 is half the grid back from the snapped centre.
        float half = Size * 0.5f;
        Origin = new Vector4(
            (fine.X - half + 0.5f) * Cells[0], (fine.Y - half + 0.5f) * Cells[0],
            (coarse.X - half + 0.5f) * Cells[1], (coarse.Y - half + 0.5f) * Cells[1]);

        int count = Math.Min(movers.Length, MaxMovers);
        for (int i = 0; i < count; i++)
            movers[i].Pack(_floats.AsSpan(i * MoverFloats, MoverFloats));
        Buffer.BlockCopy(_floats, 0, _moverBytes[_slot], 0, count * MoverFloats * sizeof(float));
        _moverCount[_slot] = count;

        // 64 bytes: origin (4 floats), shifts (4 ints), dt, drift, mover count, frame, 2 pad.
        Span<byte> push = _push[_slot];
        Span<float> f = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(push);
        Span<int> n = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(push);
        f[0] = Origin.X; f[1] = Origin.Y; f[2] = Origin.Z; f[3] = Origin.W;
        n[4] = Clamp(fineShift.X); n[5] = Clamp(fineShift.Y);
        n[6] = Clamp(coarseShift.X); n[7] = Clamp(coarseShift.Y);
        f[8] = dt;
        f[9] = (float)drift.X; f[10] = (float)drift.Y;
        n[11] = count;
        n[12] = (int)_frame;
        n[13] = 0; n[14] = 0; n[15] = 0;

        _slot = (_slot + 1) % Ring;
        RenderingServer.CallOnRenderThread(_dispatchCallable);
    }

    static int Clamp(int shift) => Math.Clamp(shift, -1024, 1024);
    static Vector2I Snap(Vector3 at, float cell) => new(Mathf.RoundToInt(at.X / cell), Mathf.RoundToInt(at.Z / cell));

    /// <summary>Frees the GPU resources on the render thread.</summary>
    public void Dispose() {
        // The device is used on the render thread, so it is freed there too.
        if (_rd != null) RenderingServer.CallOnRenderThread(_freeCallable);
    }

    void InitializeOnRenderThread() {
        _rd = RenderingServer.GetRenderingDevice();
        // Without a device Ready stays false and dispatches no-op.
        if (_rd == null) return;

        RDShaderSpirV spirv = ResourceLoader
            .Load<RDShaderFile>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse)?.GetSpirV();
        if (spirv == null || !string.IsNullOrEmpty(spirv.CompileErrorCompute)) {
            GD.PrintErr($"[WaterInteraction] {ShaderPath} failed to compile: {spirv?.CompileErrorCompute ?? "not found / not imported"}");
            _failed = true;
            return;
        }

        _shader = _rd.ShaderCreateFromSpirV(spirv);
        _pipeline = _rd.ComputePipelineCreate(_shader);
        _moverBuf = _rd.StorageBufferCreate((uint)(MaxMovers * MoverFloats * sizeof(float)));

        _stateA = CreateArray();
        _stateB = CreateArray();
        _surface = CreateArray();
        // Every layer starts at zero, so the first dispatch reads a calm sea.
        foreach (Rid array in new[] { _stateA, _stateB, _surface })
            _rd.TextureClear(array, new Color(0, 0, 0, 0), 0, 1, 0, Levels);

        _viewsA = Views(_stateA);
        _viewsB = Views(_stateB);
        _surfaceViews = Views(_surface);
        // Ping-pong pair: one set reads A and writes B, the other the reverse. _flip picks which
        // one runs.
        _setAB = UniformSet(_viewsA, _viewsB);
        _setBA = UniformSet(_viewsB, _viewsA);

        Ready = !_failed;
        GD.Print($"[WaterInteraction] ready | {Levels} grids of {Size}², {Cells[0]} m and {Cells[1]} m texels.");
    }

    void DispatchOnRenderThread() {
        int slot = _renderSlot;
        // The slot advances before the Ready check, so each dispatch call consumes one ring slot
        // even when nothing runs.
        _renderSlot = (_renderSlot + 1) % Ring;
        if (!Ready) return;

        int count = _moverCount[slot];
        // With no movers the upload is skipped and the buffer keeps its old bytes.
        if (count > 0)
            _rd.BufferUpdate(_moverBuf, 0, (uint)(count * MoverFloats * sizeof(float)), _moverBytes[slot]);

        long list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, _pipeline);
        _rd.ComputeListBindUniformSet(list, _flip ? _setBA : _setAB, 0);
        _rd.ComputeListSetPushConstant(list, _push[slot], (uint)_push[slot].Length);
        // 512 / 8 = 64 groups per axis, one group layer per level.
        _rd.ComputeListDispatch(list, Size / 8, Size / 8, Levels); // gl_GlobalInvocationID.z selects the level.
        _rd.ComputeListEnd();
        // The next frame reads what this one wrote.
        _flip = !_flip;
    }

    void FreeOnRenderThread() {
        if (_rd == null) return;
        Ready = false;
        // Slice views go before their parent textures.
        foreach (Rid[] set in new[] { _viewsA, _viewsB, _surfaceViews })
            if (set != null) foreach (Rid rid in set) FreeRid(rid);
        foreach (Rid rid in new[] { _stateA, _stateB, _surface, _moverBuf, _shader })
            FreeRid(rid);
        _rd = null;
    }

    void FreeRid(Rid rid) { if (rid.IsValid) _rd.FreeRid(rid); }

    /// <summary>
    /// Half-float RGBA, one array layer per grid level.
    /// </summary>
    Rid CreateArray() => _rd.TextureCreate(new RDTextureFormat {
        Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
        TextureType = RenderingDevice.TextureType.Type2DArray,
        Width = Size,
        Height = Size,
        Depth = 1,
        ArrayLayers = Levels,
        Mipmaps = 1,
        UsageBits = RenderingDevice.TextureUsageBits.StorageBit | RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanUpdateBit | RenderingDevice.TextureUsageBits.CanCopyFromBit | RenderingDevice.TextureUsageBits.CanCopyToBit,
    }, new RDTextureView());

    Rid[] Views(Rid texture) {
        var views = new Rid[Levels];
        for (int level = 0; level < Levels; level++)
            views[level] = _rd.TextureCreateSharedFromSlice(new RDTextureView(), texture,
                (uint)level, 0, 1, RenderingDevice.TextureSliceType.Slice2D);
        return views;
    }

    Rid UniformSet(Rid[] from, Rid[] to) {
        // Bindings 0 previous state, 1 next state, 2 surface, 3 movers, in set 0.
        var uniforms = new Array<RDUniform> {
            Images(0, from), Images(1, to), Images(2, _surfaceViews),
        };
        var movers = new RDUniform { UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = 3 };
        movers.AddId(_moverBuf);
        uniforms.Add(movers);
        return _rd.UniformSetCreate(uniforms, _shader, 0);
    }

    /// <summary>Reads one grid level of the surface back as floats.</summary>
    public float[] ReadSurface(int level) {
        byte[] data = _rd.TextureGetData(_surface, (uint)level);
        // 512 × 512 texels × 4 channels = 1,048,576 halves, 2 MiB read back.
        int count = Size * Size * 4;
        var floats = new float[count];
        // R16G16B16A16Sfloat stores IEEE half floats, so the bytes reinterpret directly as Half.
        ReadOnlySpan<Half> halves = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Half>(data.AsSpan(0, count * sizeof(ushort)));
        for (int i = 0; i < count; i++) floats[i] = (float)halves[i];
        return floats;
    }

    static RDUniform Images(int binding, Rid[] views) {
        var uniform = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = binding };
        foreach (Rid view in views) uniform.AddId(view);
        return uniform;
    }
}
