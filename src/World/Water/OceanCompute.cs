using System;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The whole ocean, on the GPU: spectrum, inverse FFT, mip pyramid, produced reading and
/// writing textures and buffers the rasterizer already holds. Nothing is read back and only
/// the spectrum is uploaded, which is why this exists on top of the CPU synthesis rather than
/// replacing it: that path has to stay, because a headless server genuinely has no
/// RenderingDevice. A real game client always has one.
/// </summary>
public sealed class OceanCompute : IDisposable
{
    public const int Size = 256;
    public const int Cascades = 3;
    /// <summary>
    /// log2(256) + 1 = 9 levels, from 256 down to 1.
    /// </summary>
    public static readonly int MipCount = (int)Math.Log2(Size) + 1;

    private const int Fields = 4;
    private const string SpectrumPath = "res://Assets/Shaders/Water/Ocean/ocean_spectrum.glsl";
    private const string FftPath = "res://Assets/Shaders/Water/Ocean/ocean_fft.glsl";
    private const string AssemblePath = "res://Assets/Shaders/Water/Ocean/ocean_assemble.glsl";
    private const string MipsPath = "res://Assets/Shaders/Water/Ocean/ocean_mips.glsl";

    private RenderingDevice _rd;
    private Rid _specShader, _fftShader, _asmShader, _mipShader;
    private Rid _specPipe, _fftPipe, _asmPipe, _mipPipe;
    private Rid _h0Buf, _omegaBuf, _bufA, _bufB, _disp, _deriv;
    private Rid[,] _dispViews, _derivViews;
    private Rid _specSet, _fftSetAB, _fftSetBA, _asmSet;
    private Rid[] _mipSets;

    /// <summary>
    /// The spectrum push holds 8 floats (32 bytes) and the assembly push holds 4 floats (16 bytes).
    /// Both sizes must match the shaders' push constant blocks.
    /// </summary>
    private readonly byte[] _specPush = new byte[32];
    private readonly byte[] _asmPush = new byte[16];
    private float[] _pendingSpectrum;
    private float _time, _dt, _choppiness, _foamRecovery;
    private bool _failed;
    private readonly float[] _pushFloats = new float[8];
    private byte[] _spectrumBytes = System.Array.Empty<byte>();

    private readonly Callable _initCallable;
    private readonly Callable _dispatchCallable;
    private readonly Callable _freeCallable;

    public static bool Supported => RenderingServer.GetRenderingDevice() != null;

    public bool Ready { get; private set; }

    /// <summary>The displacement pyramid the rasterizer samples (array texture, one layer per cascade).</summary>
    public Rid DisplacementRid => _disp;
    public Rid DerivativesRid => _deriv;

    public OceanCompute()
    {
        // Created once, so each Dispatch queues an existing Callable rather than allocating a new
        // one.
        _initCallable = Callable.From(InitializeOnRenderThread);
        _dispatchCallable = Callable.From(DispatchOnRenderThread);
        _freeCallable = Callable.From(FreeOnRenderThread);
    }

    public void Initialize() => RenderingServer.CallOnRenderThread(_initCallable);

    /// <summary>Queue a new initial spectrum for the next dispatch.</summary>
    public void SetSpectrum(float[] h0) => _pendingSpectrum = h0;

    /// <summary>Whether this spectrum is still queued, i.e. the render thread has not
    /// uploaded it yet.</summary>
    public bool Holds(float[] h0) => System.Threading.Volatile.Read(ref _pendingSpectrum) == h0;

    /// <summary>Queue the spectrum, FFT, assembly and mip passes for the current frame, on the render thread.</summary>
    public void Dispatch(float wrappedTime, float dt, float choppiness, float foamRecovery)
    {
        // Ready is set on the render thread. Until initialization has run there, or if it failed,
        // frames are dropped.
        if (!Ready) return;
        // Read on the render thread when the callable runs; the latest values written before then
        // are used.
        _time = wrappedTime;
        _dt = dt;
        _choppiness = choppiness;
        _foamRecovery = foamRecovery;
        RenderingServer.CallOnRenderThread(_dispatchCallable);
    }

    public void Dispose()
    {
        if (_rd != null) RenderingServer.CallOnRenderThread(_freeCallable);
    }

    private void InitializeOnRenderThread()
    {
        _rd = RenderingServer.GetRenderingDevice();
        // Without a device, Ready stays false and every Dispatch is a no-op.
        if (_rd == null) return;

        _specShader = LoadShader(SpectrumPath);
        _fftShader = LoadShader(FftPath);
        _asmShader = LoadShader(AssemblePath);
        _mipShader = LoadShader(MipsPath);
        // All four shaders are loaded before checking, so each failure gets its own log line. On
        // failure, Ready stays false.
        if (_failed) return;

        _specPipe = _rd.ComputePipelineCreate(_specShader);
        _fftPipe = _rd.ComputePipelineCreate(_fftShader);
        _asmPipe = _rd.ComputePipelineCreate(_asmShader);
        _mipPipe = _rd.ComputePipelineCreate(_mipShader);

        // 3 * 256 * 256 = 196608 elements. A queued spectrum must fit n * Fields floats (3,145,728
        // bytes), the size of the h0 buffer.
        int n = Cascades * Size * Size;
        _h0Buf = _rd.StorageBufferCreate((uint)(n * Fields * sizeof(float)));
        // Omegas are uploaded once here and never updated.
        _omegaBuf = _rd.StorageBufferCreate((uint)(n * sizeof(float)),
            MemoryMarshal.AsBytes(OceanSpectrum.Omegas.AsSpan()).ToArray());
        // vec2 per element throughout, so one index rule serves every pass.
        _bufA = _rd.StorageBufferCreate((uint)(n * Fields * 2 * sizeof(float)));
        _bufB = _rd.StorageBufferCreate((uint)(n * Fields * 2 * sizeof(float)));

        _disp = CreateArrayTexture();
        _deriv = CreateArrayTexture();
        // Every level starts from a defined value before the first dispatch writes it.
        _rd.TextureClear(_disp, new Color(0, 0, 0, 1), 0, (uint)MipCount, 0, Cascades);
        _rd.TextureClear(_deriv, new Color(0, 0, 0, 0), 0, (uint)MipCount, 0, Cascades);

        // The rasterizer keeps its own samplers; these views exist only to write the levels.
        _dispViews = new Rid[MipCount, Cascades];
        _derivViews = new Rid[MipCount, Cascades];
        for (int m = 0; m < MipCount; m++)
            for (int c = 0; c < Cascades; c++)
            {
                // One view per level and layer, because an image binding writes a single level.
                _dispViews[m, c] = _rd.TextureCreateSharedFromSlice(new RDTextureView(),
                    _disp, (uint)c, (uint)m);
                _derivViews[m, c] = _rd.TextureCreateSharedFromSlice(new RDTextureView(),
                    _deriv, (uint)c, (uint)m);
            }

        // The spectrum pass writes into A, where the FFT ping-pong starts.
        _specSet = UniformSet(_specShader, Ssbo(0, _h0Buf), Ssbo(1, _omegaBuf), Ssbo(2, _bufA));
        // Ping-pong pair; the second pass leaves the result back in A.
        _fftSetAB = UniformSet(_fftShader, Ssbo(0, _bufA), Ssbo(1, _bufB));
        _fftSetBA = UniformSet(_fftShader, Ssbo(0, _bufB), Ssbo(1, _bufA));
        _asmSet = UniformSet(_asmShader, Ssbo(0, _bufA), Images(1, _dispViews, 0), Images(2, _derivViews, 0));

        // Set m reads level m and writes level m + 1: eight sets for nine levels.
        _mipSets = new Rid[MipCount - 1];
        for (int m = 0; m < MipCount - 1; m++)
            _mipSets[m] = UniformSet(_mipShader,
                Images(0, _dispViews, m), Images(1, _dispViews, m + 1),
                Images(2, _derivViews, m), Images(3, _derivViews, m + 1));

        Ready = true;
        GD.Print($"[OceanCompute] FFT ocean ready | {Cascades} cascades of {Size}², {MipCount} mips.");
    }

    private void DispatchOnRenderThread()
    {
        if (!Ready) return;

        // The spectrum is uploaded only when a new one was queued, never per frame.
        if (_pendingSpectrum is float[] h0)
        {
            // Cleared before the upload so that Holds(h0) turns false once this copy is taken.
            _pendingSpectrum = null;
            var byteCount = h0.Length * sizeof(float);
            if (_spectrumBytes.Length != byteCount) _spectrumBytes = new byte[byteCount];
            MemoryMarshal.AsBytes(h0.AsSpan()).CopyTo(_spectrumBytes);
            _rd.BufferUpdate(_h0Buf, 0, (uint)byteCount, _spectrumBytes);
        }

        // 256 / 16 = 16 groups per axis.
        uint groups = Size / 16;
        // This layout assumes Cascades is 3. Slots 0..2 hold the cascade lengths, and slot 3 is
        // written straight after them.
        for (int c = 0; c < Cascades; c++) _pushFloats[c] = OceanSpectrum.Lengths[c];
        _pushFloats[3] = 1;
        _pushFloats[4] = _time;
        _pushFloats[5] = _choppiness;
        _pushFloats[6] = 0;
        _pushFloats[7] = 0;
        Buffer.BlockCopy(_pushFloats, 0, _specPush, 0, 32);
        Run(_specPipe, _specSet, _specPush, groups, groups, Cascades);

        // The vertical and horizontal passes are dependent (they ping‑pong in and out of B)
        Run(_fftPipe, _fftSetAB, null, Size, Cascades * Fields, 1);
        Run(_fftPipe, _fftSetBA, null, Size, Cascades * Fields, 1);

        // Reuses the same array. Only the first four floats are copied into the assembly push.
        _pushFloats[0] = _dt;
        _pushFloats[1] = _foamRecovery;
        _pushFloats[2] = 0;
        _pushFloats[3] = 0;
        Buffer.BlockCopy(_pushFloats, 0, _asmPush, 0, 16);
        Run(_asmPipe, _asmSet, _asmPush, groups, groups, Cascades);

        // Levels must run in ascending order, because each reads the level the previous pass
        // wrote.
        for (int m = 0; m < MipCount - 1; m++)
        {
            // Rounds the next level's size up to groups of 8. For m = 0, 128 gives 16 groups; for
            // m = 7, 1 gives 1 group.
            uint w = (uint)(Math.Max(Size >> (m + 1), 1) + 7) / 8;
            Run(_mipPipe, _mipSets[m], null, w, w, Cascades);
        }
    }

    private void Run(Rid pipeline, Rid set, byte[] push, uint x, uint y, uint z)
    {
        var list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, pipeline);
        _rd.ComputeListBindUniformSet(list, set, 0);
        if (push != null) _rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        _rd.ComputeListDispatch(list, x, y, z);
        _rd.ComputeListEnd();
    }

    private void FreeOnRenderThread()
    {
        if (_rd == null) return;
        Ready = false;
        // The slice views are freed before the textures they share.
        if (_dispViews != null)
            foreach (var rid in _dispViews) FreeRid(rid);
        if (_derivViews != null)
            foreach (var rid in _derivViews) FreeRid(rid);
        foreach (var rid in new[]
        {
            _disp, _deriv, _h0Buf, _omegaBuf, _bufA, _bufB,
            _specShader, _fftShader, _asmShader, _mipShader,
        }) FreeRid(rid);
        _rd = null;
    }

    private void FreeRid(Rid rid) { if (rid.IsValid) _rd.FreeRid(rid); }

    private Rid LoadShader(string path)
    {
        var spirv = ResourceLoader.Load<RDShaderFile>(path, null, ResourceLoader.CacheMode.Reuse)?.GetSpirV();
        if (spirv == null || !string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            GD.PrintErr($"[OceanCompute] {path} failed to compile: " +
                        $"{spirv?.CompileErrorCompute ?? "not found / not imported"}");
            _failed = true;
            // A default Rid is invalid, so FreeRid skips it at disposal.
            return default;
        }
        return _rd.ShaderCreateFromSpirV(spirv);
    }

    private Rid CreateArrayTexture()
    {
        var fmt = new RDTextureFormat
        {
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            TextureType = RenderingDevice.TextureType.Type2DArray,
            Width = Size,
            Height = Size,
            Depth = 1,
            ArrayLayers = Cascades,
            Mipmaps = (uint)MipCount,
            // STORAGE_BIT is what makes the mip passes possible at all.
            UsageBits = RenderingDevice.TextureUsageBits.SamplingBit
                        | RenderingDevice.TextureUsageBits.StorageBit
                        | RenderingDevice.TextureUsageBits.CanUpdateBit
                        | RenderingDevice.TextureUsageBits.CanCopyToBit
                        | RenderingDevice.TextureUsageBits.CanCopyFromBit,
        };
        // No initial data is passed; the caller clears every level right after.
        return _rd.TextureCreate(fmt, new RDTextureView(), null);
    }

    private Rid UniformSet(Rid shader, params RDUniform[] uniforms)
    {
        var array = new Array<RDUniform>(uniforms);
        return _rd.UniformSetCreate(array, shader, 0);
    }

    private static RDUniform Ssbo(int binding, Rid rid)
    {
        var uniform = new RDUniform { UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = binding };
        uniform.AddId(rid);
        return uniform;
    }

    private static RDUniform Images(int binding, Rid[,] views, int mip)
    {
        var uniform = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = binding };
        for (int c = 0; c < Cascades; c++) uniform.AddId(views[mip, c]);
        return uniform;
    }

    /// <summary>
    /// Test hook. The production path never reads GPU memory back, because reading a texture
    /// on the main thread stalls the pipeline, which is exactly the argument for doing all of
    /// this in the first place.
    /// </summary>
    public float[] ReadDisplacement(int cascade)
    {
        // Level 0 of one layer: 4 halves of 2 bytes each is 8 bytes per texel, so only the first
        // Size * Size * 8 bytes are read.
        var bytes = _rd.TextureGetData(_disp, (uint)cascade);
        var half = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, System.Half>(bytes.AsSpan(0, Size * Size * 8));
        var result = new float[Size * Size * 4];
        for (int i = 0; i < result.Length; i++) result[i] = (float)half[i];
        return result;
    }
}
