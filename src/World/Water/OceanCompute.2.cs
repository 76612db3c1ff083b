using System;
using System.Runtime.InteropServices;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The tessendorf.md §2 pipeline, render thread only: spectrum -> two inverse-FFT passes on
/// spatial buffers -> assembly + Jacobian folding into three-cascade texture arrays -> one
/// downsampling chain per cascade (weighted avg displacement, max Jacobian per tessendorf §9.3).
/// The array textures are the ocean shader's sampling surface: one sampler per texture reaches
/// every cascade — tessendorf §9.4's texture-array form. Per-frame global buffers only; nothing
/// per-entity belongs here.
/// </summary>
public sealed class OceanCompute : IDisposable
{
    public const int Size = 256;
    public const int Cascades = 3;
    /// <summary>
    /// One level per halving down to 1×1: 256 gives 9 mips (256, 128, ... 1).
    /// </summary>
    public static readonly int MipCount = (int)Math.Log2(Size) + 1;

    // One 3D dispatch per pass covers all cascades — no buffers are shared between cascades,
    // and at 256² a cascade alone can't load a GPU.
    private const int Fields = 4;
    private const string SpectrumPath = "res://Assets/Shaders/Ocean/ocean_spectrum.glsl";
    private const string FftPath = "res://Assets/Shaders/Ocean/ocean_fft.glsl";
    private const string AssemblePath = "res://Assets/Shaders/Ocean/ocean_assemble.glsl";
    private const string MipsPath = "res://Assets/Shaders/Ocean/ocean_mips.glsl";

    private RenderingDevice _rd;
    private Rid _specShader, _fftShader, _asmShader, _mipShader;
    private Rid _specPipe, _fftPipe, _asmPipe, _mipPipe;
    private Rid _h0Buf, _omegaBuf, _bufA, _bufB;
    private Rid _disp, _deriv;                 // array textures, all cascades
    private Rid[,] _dispViews, _derivViews;    // [mip, cascade] storage views, built once
    private Rid _specSet, _fftSetAB, _fftSetBA, _asmSet;
    private Rid[] _mipSets;
    private float[] _pendingSpectrum;
    private float _time, _dt, _choppiness, _foamRecovery;
    private bool _failed;
    /// <summary>
    /// Callables built once on the main thread, not per frame: the blocking render-thread
    /// hop then allocates nothing, and the two call paths can't drift apart.
    /// </summary>
    private readonly Callable _initCallable, _dispatchCallable, _freeCallable;

    public static bool Supported => RenderingServer.GetRenderingDevice() != null;
    public bool Ready { get; private set; }
    /// <summary>RGBA16F array texture, xyz = displacement, one layer per cascade.</summary>
    public Rid DisplacementRid => _disp;

    /// <summary>
    /// RGBA16F array texture, xy = foam Jacobian (rises where the surface pinches), z = the
    /// cascade's RMS normal slope per metre, crest-weighted at the source — flat mirror water
    /// can't produce it and the foam mask reads off it, a stored fact computed once at the
    /// cascade's own resolution.
    /// </summary>
    public Rid DerivativesRid => _deriv;

    public OceanCompute()
    {
        _initCallable = Callable.From(InitializeOnRenderThread);
        _dispatchCallable = Callable.From(DispatchOnRenderThread);
        _freeCallable = Callable.From(FreeOnRenderThread);
    }

    public void Initialize()
    {
        RenderingServer.CallOnRenderThread(_initCallable);
    }

    /// <summary>Generate-context thread; uploaded at the top of the next render dispatch.</summary>
    public void SetSpectrum(float[] h0)
    {
        _pendingSpectrum = h0;
    }

    /// <summary>
    /// Callers always sign an update for every field they changed in the same statement
    /// (OceanWater.Process), so over-signaling one frame is impossible by construction —
    /// no dirty flags or float-equality early-outs riding along as defensive bookkeeping.
    /// </summary>
    public void Dispatch(float wrappedTime, float dt, float choppiness, float foamRecovery)
    {
        if (!Ready)
        {
            return;
        }

        _time = wrappedTime;
        _dt = dt;
        _choppiness = choppiness;
        _foamRecovery = foamRecovery;
        RenderingServer.CallOnRenderThread(_dispatchCallable);
    }

    /// <summary>
    /// The teardown sets <i>_rd</i> null, which is what every other guard on the thread
    /// reads — so cleanup can only ever run once, from whichever owner gets there first.
    /// </summary>
    public void Dispose()
    {
        if (_rd != null)
        {
            RenderingServer.CallOnRenderThread(_freeCallable);
        }
    }

    private void InitializeOnRenderThread()
    {
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd == null)
        {
            return;
        }

        _specShader = LoadShader(SpectrumPath);
        _fftShader = LoadShader(FftPath);
        _asmShader = LoadShader(AssemblePath);
        _mipShader = LoadShader(MipsPath);
        if (_failed)
        {
            return;
        }

        _specPipe = _rd.ComputePipelineCreate(_specShader);
        _fftPipe = _rd.ComputePipelineCreate(_fftShader);
        _asmPipe = _rd.ComputePipelineCreate(_asmShader);
        _mipPipe = _rd.ComputePipelineCreate(_mipShader);

        // n counts texels across all cascades; h0 holds Fields floats per texel, and the spatial
        // buffers hold Fields complex values (two floats each).
        int n = Cascades * Size * Size;
        _h0Buf = _rd.StorageBufferCreate((uint)(n * Fields * sizeof(float)));
        // Omegas is uploaded once at creation and never rewritten, so it must already hold
        // Cascades·Size² entries in texel order.
        _omegaBuf = _rd.StorageBufferCreate((uint)(n * sizeof(float)),
            MemoryMarshal.AsBytes(OceanSpectrum.Omegas.AsSpan()).ToArray());
        uint fieldBytes = (uint)(n * Fields * 2 * sizeof(float));
        _bufA = _rd.StorageBufferCreate(fieldBytes);
        _bufB = _rd.StorageBufferCreate(fieldBytes);

        _disp = CreateArrayTexture();
        _deriv = CreateArrayTexture();
        // Displacement starts cleared with alpha 1 and derivatives with all zeros, so the first
        // frames sample defined values before any dispatch has written them.
        _rd.TextureClear(_disp, new Color(0, 0, 0, 1), 0, (uint)MipCount, 0, (uint)Cascades);
        _rd.TextureClear(_deriv, new Color(0, 0, 0, 0), 0, (uint)MipCount, 0, (uint)Cascades);

        _dispViews = new Rid[MipCount, Cascades];
        _derivViews = new Rid[MipCount, Cascades];
        // Every [mip, cascade] slice gets its own storage view up front, so the uniform sets built
        // below stay valid for the object's lifetime.
        for (int mip = 0; mip < MipCount; mip++)
        {
            for (int c = 0; c < Cascades; c++)
            {
                _dispViews[mip, c] = _rd.TextureCreateSharedFromSlice(new RDTextureView(), _disp,
                    (uint)c, (uint)mip, 1, RenderingDevice.TextureSliceType.Slice2D);
                _derivViews[mip, c] = _rd.TextureCreateSharedFromSlice(new RDTextureView(), _deriv,
                    (uint)c, (uint)mip, 1, RenderingDevice.TextureSliceType.Slice2D);
            }
        }

        _specSet = UniformSet(_specShader, Ssbo(0, _h0Buf), Ssbo(1, _omegaBuf), Ssbo(2, _bufA));
        _fftSetAB = UniformSet(_fftShader, Ssbo(0, _bufA), Ssbo(1, _bufB));
        _fftSetBA = UniformSet(_fftShader, Ssbo(0, _bufB), Ssbo(1, _bufA));
        // Assembly reads bufA, because the second FFT pass (BA) writes its result back into A.
        _asmSet = UniformSet(_asmShader, Ssbo(0, _bufA), Images(1, _dispViews, 0), Images(2, _derivViews, 0));
        _mipSets = new Rid[MipCount - 1];
        // Set m reads mip m and writes mip m+1, so the sets have to be dispatched in increasing
        // mip order.
        for (int m = 0; m < MipCount - 1; m++)
        {
            _mipSets[m] = UniformSet(_mipShader,
                Images(0, _dispViews, m), Images(1, _dispViews, m + 1),
                Images(2, _derivViews, m), Images(3, _derivViews, m + 1));
        }

        // Ready is set last, so Dispatch does nothing until every resource above exists; a shader
        // load failure leaves it false.
        Ready = true;
        GD.Print($"[OceanCompute] FFT ocean ready | {Cascades} cascades of {Size}², {MipCount} mips.");
    }

    private void DispatchOnRenderThread()
    {
        if (!Ready)
        {
            return;
        }

        // The field is read once into a local and cleared before uploading, so a spectrum handed
        // over during the upload is kept for the next frame and never lost.
        float[] pending = _pendingSpectrum;
        if (pending != null)
        {
            _pendingSpectrum = null;
            byte[] h0Bytes = MemoryMarshal.AsBytes(pending.AsSpan()).ToArray();
            _rd.BufferUpdate(_h0Buf, 0, (uint)h0Bytes.Length, h0Bytes);
        }

        // Spectrum and assembly cover Size² texels per cascade with 16×16 groups: 256/16 = 16
        // groups per axis.
        uint groups = Size / 16;
        for (int i = 0; i < Cascades; i++)
        {
            _pushFloats[i] = OceanSpectrum.Lengths[i];
        }
        // The spectrum push block is 8 floats (32 bytes): three cascade lengths, then 1, time,
        // choppiness and two zero pads.
        _pushFloats[3] = 1;
        _pushFloats[4] = _time;
        _pushFloats[5] = _choppiness;
        _pushFloats[6] = 0;
        _pushFloats[7] = 0;
        // Buffer.BlockCopy counts in bytes: 32 bytes is all 8 floats, and 16 below is the first 4.
        Buffer.BlockCopy(_pushFloats, 0, _specPush, 0, 32);
        Run(_specPipe, _specSet, _specPush, groups, groups, Cascades);
        // Two passes through one pipeline with the buffers swapped, A→B then B→A; their order
        // decides which buffer holds the result.
        Run(_fftPipe, _fftSetAB, null, Size, 4 * Cascades, 1);
        Run(_fftPipe, _fftSetBA, null, Size, 4 * Cascades, 1);

        _pushFloats[0] = _dt;
        _pushFloats[1] = _foamRecovery;
        _pushFloats[2] = 0;
        _pushFloats[3] = 0;
        // The assembly block is 4 floats: dt, foam recovery and two zero pads.
        Buffer.BlockCopy(_pushFloats, 0, _asmPush, 0, 16);
        Run(_asmPipe, _asmSet, _asmPush, groups, groups, Cascades);

        for (int mip = 0; mip < MipCount - 1; mip++)
        {
            // Each target mip's width is rounded up to 8×8 groups: mip 1 (128) gives 16 groups,
            // while mips 4 to 8 (16 down to 1) each need 1 or 2.
            uint g = (uint)(Math.Max(Size >> (mip + 1), 1) + 7) / 8;
            Run(_mipPipe, _mipSets[mip], null, g, g, Cascades);
        }
    }

    private void Run(Rid pipeline, Rid set, byte[] push, uint x, uint y, uint z)
    {
        // Each pass gets its own compute list, so passes run in submission order, each after the
        // one before.
        long list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, pipeline);
        _rd.ComputeListBindUniformSet(list, set, 0);
        if (push != null)
        {
            _rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        }

        _rd.ComputeListDispatch(list, x, y, z);
        _rd.ComputeListEnd();
    }

    private void FreeOnRenderThread()
    {
        if (_rd == null)
        {
            return;
        }

        // Clearing Ready first makes any dispatch already queued on the render thread return early
        // rather than touch freed resources.
        Ready = false; // no new dispatch can queue behind the teardown
        if (_dispViews != null)
        {
            foreach (Rid view in _dispViews)
            {
                FreeRid(view);
            }

            foreach (Rid view in _derivViews)
            {
                FreeRid(view);
            }
        }

        // The slice views were freed above, before the textures they are shared from.
        foreach (Rid rid in new[]
        {
            _disp, _deriv, _h0Buf, _omegaBuf, _bufA, _bufB,
            _specShader, _fftShader, _asmShader, _mipShader,
        })
        {
            FreeRid(rid);
        }

        // With _rd null, Dispose queues no second teardown, and FreeOnRenderThread returns early
        // if it runs again.
        _rd = null;
    }

    private void FreeRid(Rid rid)
    {
        if (rid.IsValid)
        {
            _rd.FreeRid(rid);
        }
    }

    private Rid LoadShader(string path)
    {
        RDShaderSpirV spirv = ResourceLoader.Load<RDShaderFile>(path)?.GetSpirV();
        if (spirv == null || !string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            GD.PrintErr($"[OceanCompute] {path} failed to compile: " +
                        (spirv?.CompileErrorCompute ?? "not found / not imported"));
            // Every shader is still attempted after a failure, so each broken path is logged;
            // initialization then stops before creating any pipeline.
            _failed = true;
            return default;
        }

        return _rd.ShaderCreateFromSpirV(spirv); // default DebugShaderName = "" — don't name from path
    }

    private Rid CreateArrayTexture()
    {
        var format = new RDTextureFormat
        {
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            TextureType = RenderingDevice.TextureType.Type2DArray,
            Width = Size,
            Height = Size,
            Depth = 1,
            ArrayLayers = Cascades,
            Mipmaps = (uint)MipCount,
            // CanCopyTo: TextureClear requires it; CanCopyFrom: TextureGetData does.
            UsageBits = RenderingDevice.TextureUsageBits.StorageBit
                      | RenderingDevice.TextureUsageBits.SamplingBit
                      | RenderingDevice.TextureUsageBits.CanUpdateBit
                      | RenderingDevice.TextureUsageBits.CanCopyFromBit
                      | RenderingDevice.TextureUsageBits.CanCopyToBit,
        };
        return _rd.TextureCreate(format, new RDTextureView());
    }

    private Rid UniformSet(Rid shader, params RDUniform[] uniforms)
    {
        var array = new Godot.Collections.Array<RDUniform>(uniforms);
        return _rd.UniformSetCreate(array, shader, 0);
    }

    private static RDUniform Ssbo(int binding, Rid rid)
    {
        var u = new RDUniform { UniformType = RenderingDevice.UniformType.StorageBuffer, Binding = binding };
        u.AddId(rid);
        return u;
    }

    private static RDUniform Images(int binding, Rid[,] views, int mip)
    {
        var u = new RDUniform { UniformType = RenderingDevice.UniformType.Image, Binding = binding };
        for (int i = 0; i < Cascades; i++)
        {
            u.AddId(views[mip, i]);
        }

        return u;
    }

    /// <summary>GPU readback one cascade. Validation tool, not hot path.</summary>
    public float[] ReadDisplacement(int cascade)
    {
        // Reads mip 0 of one layer; this needs CanCopyFromBit on the texture.
        byte[] data = _rd.TextureGetData(_disp, (uint)cascade);
        int px = Size * Size * 4;
        float[] result = new float[px];
        // Each RGBA16F texel is four 2-byte halves, so px·2 bytes covers the whole layer.
        ReadOnlySpan<Half> halves = MemoryMarshal.Cast<byte, Half>(data.AsSpan(0, px * 2));
        for (int i = 0; i < px; i++)
        {
            result[i] = (float)halves[i];
        }

        return result;
    }

    private readonly byte[] _specPush = new byte[32];
    private readonly byte[] _asmPush = new byte[16];
    private readonly float[] _pushFloats = new float[8];
}
