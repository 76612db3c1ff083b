// The water's interaction system: two grids that remember how the ocean has been shoved, one fine
// texel by texel around the ship, one coarse for the horizon to walk off into, plus everything that
// is in them right now packed for the shader.
//
// State lives in textures because it has to carry from one frame into the next — this frame's wake
// is next frame's history — so no shader can compute it on demand: something has to run once,
// write, and the render pass has to be able to sample the result like any other texture.

using System;
using System.Runtime.InteropServices;
using Godot;

namespace Zalteno.Core.World.Water;

public sealed class WaterInteraction : IDisposable
{
    // Grids of these two texel sizes, stacked in one array image.
    // The grids follow the camera: fine where the shot is, coarse out to the horizon.
    public const int Size   = 512;
    public const int Levels = 2;
    /// <summary>
    /// Fine grid covers 512 × 0.25 = 128 m, coarse 512 m.
    /// </summary>
    public static readonly float[] Cells = { 0.25f, 1.0f };

    public static float Extent(int level) => Size * Cells[level];

    const string ShaderPath = "res://Assets/Shaders/Water/Ocean/water_interact.glsl";

    // Movers arrive as one packed array rather than a struct the size of the limit.
    public const int MaxMovers = 48;
    /// <summary>
    /// Must match the shader's row and WaterMover.Pack: 48 movers × 12 floats × 4 bytes is 2304
    /// bytes per slot.
    /// </summary>
    const int MoverFloats = 12;

    /// <summary>
    /// Picks which state texture is read and which written this dispatch; they swap after each one.
    /// </summary>
    bool _flip;
    bool _failed;

    // The render thread consumes what the physics tick produced, so they cannot share one
    // scratch or one push buffer: the tick would overwrite what the frame still wants. The
    // ring needs as many slots as frames can be in flight ahead of the consume, and not one
    // more — each slot's mover scratch is 2.25 KB.
    const int Ring = 3;
    int _slot;
    int _renderSlot;

    Vector2I _lastFine;
    Vector2I _lastCoarse;
    bool _placed;
    uint _frame;

    public static bool Supported => RenderingServer.GetRenderingDevice() != null;
    public bool Ready { get; private set; }

    public Rid SurfaceRid => _surface;

    // Whole cells, so the grid slides across rather than stretching, and the script can slice a
    // ring at the same place the shader reads it.
    public Vector4 Origin { get; private set; }

    RenderingDevice? _rd;
    Rid _shader, _pipeline;
    Rid _stateA, _stateB, _surface, _moverBuf;
    Rid[] _viewsA, _viewsB, _surfaceViews;
    Rid _setAB, _setBA;

    // What the render thread uploads and dispatches: the history textures at its dispatch, and the
    // movers and settings it dispatched them with, so the sea this pass reads is the one this pass
    // shoved.
    readonly byte[][] _moverBytes = { new byte[MaxMovers * MoverFloats * 4],
                                      new byte[MaxMovers * MoverFloats * 4],
                                      new byte[MaxMovers * MoverFloats * 4] };
    /// <summary>
    /// 48 bytes per slot of push constants, pushed whole with each dispatch.
    /// </summary>
    readonly byte[][] _push = { new byte[48], new byte[48], new byte[48] };
    readonly int[]    _moverCount = new int[Ring];
    readonly float[]  _floats = new float[MaxMovers * MoverFloats];

    // The render thread's work runs on the render thread: handing it to RenderingServer.
    // CallOnRenderThread from a closure is ceremony, and it allocates on a path that says so.
    readonly Callable _initCallable, _dispatchCallable, _freeCallable;

    public WaterInteraction()
    {
        _initCallable     = Callable.From(InitializeOnRenderThread);
        _dispatchCallable = Callable.From(DispatchOnRenderThread);
        _freeCallable     = Callable.From(FreeOnRenderThread);
    }

    public void Initialize()
    {
        RenderingServer.CallOnRenderThread(_initCallable);
    }

    /// <summary>
    /// Keeps a single frame's grid slide within ±1024 cells.
    /// </summary>
    static int Clamp(int shift) => Math.Clamp(shift, -1024, 1024);

    // Rounded, not floored: the ring's seam follows where the texel centres sit.
    static Vector2I Snap(Vector3 at, float cell) => new(
        Mathf.RoundToInt(at.X / cell),
        Mathf.RoundToInt(at.Z / cell));

    public void Dispose()
    {
        if (_rd != null) RenderingServer.CallOnRenderThread(_freeCallable);
    }

    void InitializeOnRenderThread()
    {
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd == null) return;

        var file = ResourceLoader.Load<RDShaderFile>(ShaderPath, null, ResourceLoader.CacheMode.Reuse);
        var spirv = file?.GetSpirV();
        // An imported GLSL file that failed to compile still loads; the error text is what shows
        // it.
        if (spirv == null || !string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            GD.PrintErr("[WaterInteraction] " + ShaderPath + " failed to compile: "
                        + (spirv?.CompileErrorCompute ?? "not found / not imported"));
            _failed = true;
            return;
        }

        _shader   = _rd.ShaderCreateFromSpirV(spirv);
        _pipeline = _rd.ComputePipelineCreate(_shader);

        // 12 floats per mover and at least one always bound: nothing may be zero-sized.
        _moverBuf = _rd.StorageBufferCreate((uint)(MaxMovers * MoverFloats * 4));

        _stateA = CreateArray();
        _stateB = CreateArray();
        // The surface array is bound in both uniform sets, so it must exist before UniformSet
        // runs.
        _surface = CreateArray();
        foreach (var img in new[] { _stateA, _stateB, _surface })
            _rd.TextureClear(img, new Color(0, 0, 0, 0), 0, 1, 0, 2);

        _viewsA = Views(_stateA);
        _viewsB = Views(_stateB);
        _surfaceViews = Views(_surface);

        // Two sets over the same textures with read and write swapped, so ping-ponging only picks
        // a set and never rebuilds one.
        _setAB = UniformSet(_viewsA, _viewsB);
        _setBA = UniformSet(_viewsB, _viewsA);

        Ready = !_failed;
        GD.Print(
            $"[WaterInteraction] ready | {Levels} grids of {Size}², "
            + $"{Cells[0]} m and {Cells[1]} m texels.");
    }

    void DispatchOnRenderThread()
    {
        int slot = _renderSlot;
        // The slot advances even when not Ready, so it stays in step with the producer's slot.
        _renderSlot = (_renderSlot + 1) % Ring;
        if (!Ready) return;

        // The 2.25 KB buffer update is issued here, beside the dispatch that reads it, and from
        // this slot's own scratch: any later upload — the next tick's movers, this frame's own —
        // lands in another buffer or waits its turn, and cannot write under the reader.
        int count = _moverCount[slot];
        if (count > 0)
            _rd.BufferUpdate(_moverBuf, 0, (uint)(count * MoverFloats * 4), _moverBytes[slot]);

        long list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, _pipeline);
        _rd.ComputeListBindUniformSet(list, _flip ? _setBA : _setAB, 0);
        _rd.ComputeListSetPushConstant(list, _push[slot], (uint)_push[slot].Length);
        // 16×16 workgroups: 512/16 = 32 groups per side, one Z group per grid level.
        _rd.ComputeListDispatch(list, Size / 16, Size / 16, Levels);
        _rd.ComputeListEnd();
        _flip = !_flip;
    }

    void FreeOnRenderThread()
    {
        if (_rd == null) return;

        // Cleared first so no dispatch runs against freed resources.
        Ready = false;
        foreach (var set in new[] { _viewsA, _viewsB, _surfaceViews })
        {
            if (set == null) continue;
            foreach (var view in set) FreeRid(view);
        }

        // Freeing the shader also frees the pipeline and uniform sets built from it.
        foreach (var img in new[] { _stateA, _stateB, _surface, _moverBuf, _shader })
            FreeRid(img);

        _rd = null;
    }

    void FreeRid(Rid rid)
    {
        if (rid.IsValid) _rd.FreeRid(rid);
    }

    Rid CreateArray() => _rd.TextureCreate(new RDTextureFormat
    {
        Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
        TextureType = RenderingDevice.TextureType.Type2DArray,
        Width = Size, Height = Size, Depth = 1,
        ArrayLayers = Levels, Mipmaps = 1,
        UsageBits = RenderingDevice.TextureUsageBits.StorageBit
                  | RenderingDevice.TextureUsageBits.SamplingBit
                  | RenderingDevice.TextureUsageBits.CanUpdateBit
                  | RenderingDevice.TextureUsageBits.CanCopyFromBit
                  | RenderingDevice.TextureUsageBits.CanCopyToBit
    }, new RDTextureView(), null);

    Rid[] Views(Rid texture)
    {
        var views = new Rid[Levels];
        for (int i = 0; i < Levels; i++)
            views[i] = _rd.TextureCreateSharedFromSlice(new RDTextureView(), texture,
                                                       (uint)i, 0, 1);
        return views;
    }

    Rid UniformSet(Rid[] from, Rid[] to)
    {
        var set = new global::Godot.Collections.Array<RDUniform> { Images(0, from), Images(1, to),
                           Images(2, _surfaceViews) };

        var movers = new RDUniform
        {
            UniformType = RenderingDevice.UniformType.StorageBuffer,
            Binding = 3
        };
        movers.AddId(_moverBuf);
        set.Add(movers);

        return _rd.UniformSetCreate(set, _shader, 0);
    }

    public float[] ReadSurface(int level)
    {
        var bytes = _rd.TextureGetData(_surface, (uint)level);
        // Four half-float channels per texel; bytes are read as n × 2 because each half is two
        // bytes.
        int n = Size * Size * 4;
        var floats = new float[n];
        var view = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, Half>(bytes.AsSpan(0, n * 2));
        for (int i = 0; i < n; i++) floats[i] = (float)view[i];
        return floats;
    }

    static RDUniform Images(int binding, Rid[] views)
    {
        var uniform = new RDUniform
        {
            UniformType = RenderingDevice.UniformType.Image,
            Binding = binding
        };
        foreach (var view in views) uniform.AddId(view);
        return uniform;
    }
}
