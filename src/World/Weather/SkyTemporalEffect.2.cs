/*
 * Blends the rendered sky with a history image kept from earlier frames, using GPU compute work
 * that runs right after the sky is drawn. The device, shader, pipeline and samplers are created on
 * the first callback, and the two history textures are created whenever the internal size changes.
 * Each frame binds the color layer, the previous history, the depth layer and the other history to
 * one uniform set. It then dispatches two passes that differ only in their pass index. Afterwards
 * it swaps the history roles and stores the camera rotation and projection tangents for the next
 * frame's reprojection.
 */
using System;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// Resolves the sky after it is drawn against a ping-pong history that is reprojected from the
/// previous camera orientation and field of view.
/// </summary>
public sealed partial class SkyTemporalEffect : CompositorEffect
{
    private const string ShaderPath = "res://Assets/Shaders/SkyTemporal.glsl";
    private readonly RDShaderFile _shaderFile;
    private RenderingDevice _rd;
    private Rid _shader, _pipeline, _linearSampler, _nearestSampler;
    private bool _failed;
    private Rid _historyA, _historyB;
    private Vector2I _size;
    /// <summary>
    /// _aIsPrevious picks which history texture is read this frame. _reset is true until one frame
    /// has been written into freshly allocated history.
    /// </summary>
    private bool _aIsPrevious = true, _reset = true;
    private Basis _previousBasis = Basis.Identity;
    private Vector2 _previousTans = Vector2.One;

    public SkyTemporalEffect()
    {
        // Only the post-sky stage is handled, and _RenderCallback checks for this same value.
        EffectCallbackType = EffectCallbackTypeEnum.PostSky;
        _shaderFile = ResourceLoader.Load<RDShaderFile>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
    }

    public override void _Notification(int what)
    {
        // Frees the GPU resources before the object goes away.
        if (what == NotificationPredelete)
            Release();
    }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Once shader setup has failed, the effect stays off for good and setup is not retried.
        if (effectCallbackType != (int)EffectCallbackTypeEnum.PostSky || _failed)
            return;
        if (renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers ||
            renderData.GetRenderSceneData() is not RenderSceneDataRD data) return;
        // Multi-view (stereo) rendering is skipped.
        if (buffers.GetViewCount() != 1) return;
        if (!EnsureDevice()) return;

        Vector2I size = buffers.GetInternalSize();
        if (size.X <= 0 || size.Y <= 0) return;
        EnsureHistory(size);

        Projection projection = data.GetCamProjection();
        // For a perspective projection, 1/|P00| and 1/|P11| are the tangents of the half field of
        // view. For example, a 90° vertical FOV gives P11 = 1, so tans.Y = 1.
        Vector2 tans = new(1f / Mathf.Abs(projection.X.X), 1f / Mathf.Abs(projection.Y.Y));

        // Column-vector convention: inverse(previous world) * current world.
        Basis currentBasis = data.GetCamTransform().Basis.Orthonormalized();
        // Transposing an orthonormal basis inverts it. The result therefore carries current camera
        // directions into the previous camera's frame.
        Basis relative = _previousBasis.Transposed() * currentBasis;
        Rid color = buffers.GetColorLayer(0);
        Rid depth = buffers.GetDepthLayer(0);
        // Last frame's output is read, and the other texture receives this frame's result.
        Rid historyRead = _aIsPrevious ? _historyA : _historyB;
        Rid historyWrite = _aIsPrevious ? _historyB : _historyA;
        // Both dispatches need the same texture set.
        Rid uniformSet = UniformSetCacheRD.GetCache(_shader, 0, new Array<RDUniform>
        {
            Image(0, color),
            Sampled(1, _linearSampler, historyRead),
            Sampled(2, _nearestSampler, depth),
            Image(3, historyWrite),
        });
        // Rounds up to 8x8 groups. For example, 1920x1080 gives 240x135 groups, since (1080+7)/8 =
        // 135.
        uint groupsX = (uint)((size.X + 7) / 8), groupsY = (uint)((size.Y + 7) / 8);
        // Both passes reuse the bindings; only the mode push constant changes between them.
        for (int pass = 0; pass < 2; pass++)
        {
            var push = PushConstants(relative, tans, _previousTans, size, pass, _reset);
            long list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, uniformSet, 0);
            _rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
            _rd.ComputeListDispatch(list, groupsX, groupsY, 1);
            _rd.ComputeListEnd();
        }
        // The swap and the stored camera state must come after dispatch, so the next frame
        // reprojects from this frame.
        _aIsPrevious = !_aIsPrevious;
        _previousBasis = currentBasis;
        _previousTans = tans;
        _reset = false;
    }

    private bool EnsureDevice()
    {
        if (_rd != null) return true;
        _rd = RenderingServer.GetRenderingDevice();
        RDShaderSpirV spirv = _shaderFile?.GetSpirV();
        if (_rd == null || spirv == null || !string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            GD.PrintErr("[clouds] sky temporal shader unavailable: " + (spirv?.CompileErrorCompute ?? "not found / not imported"));
            _failed = true;
            // Clearing the device makes Release a no-op, because nothing was created.
            _rd = null;
            return false;
        }
        _shader = _rd.ShaderCreateFromSpirV(spirv);
        _pipeline = _rd.ComputePipelineCreate(_shader);
        _linearSampler = _rd.SamplerCreate(new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Linear,
            MagFilter = RenderingDevice.SamplerFilter.Linear,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
        });
        _nearestSampler = _rd.SamplerCreate(new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Nearest,
            MagFilter = RenderingDevice.SamplerFilter.Nearest,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
        });
        return true;
    }

    private void EnsureHistory(Vector2I size)
    {
        // Reallocates only on a size change or before the first allocation.
        if (size == _size && _historyA.IsValid) return;
        Free(ref _historyA); Free(ref _historyB);
        RDTextureFormat format = new()
        {
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            TextureType = RenderingDevice.TextureType.Type2D,
            Width = (uint)size.X,
            Height = (uint)size.Y,
            UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit,
        };
        _historyA = _rd.TextureCreate(format, new RDTextureView());
        _historyB = _rd.TextureCreate(format, new RDTextureView());
        _size = size;
        // New textures hold no valid history, so the shader is told to reset.
        _reset = true;
    }

    public void Release()
    {
        // If no device was ever acquired, there is nothing to free.
        if (_rd == null) return;
        Free(ref _historyA); Free(ref _historyB);
        Free(ref _linearSampler); Free(ref _nearestSampler);
        Free(ref _shader);
        _rd = null;
    }

    private void Free(ref Rid rid)
    {
        // Resetting the field to default makes a later Free on it do nothing.
        if (rid.IsValid) _rd?.FreeRid(rid);
        rid = default;
    }

    private static RDUniform Image(int binding, Rid texture)
    {
        RDUniform uniform = new() { UniformType = RenderingDevice.UniformType.Image, Binding = binding };
        uniform.AddId(texture);
        return uniform;
    }

    private static RDUniform Sampled(int binding, Rid sampler, Rid texture)
    {
        RDUniform uniform = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = binding };
        uniform.AddId(sampler);
        uniform.AddId(texture);
        return uniform;
    }

    /// <summary>
    /// Packs 20 floats (80 bytes). Each basis column is padded to four floats, followed by the
    /// current and previous tangents, then size, pass mode and the reset flag, all stored as
    /// floats.
    /// </summary>
    private static byte[] PushConstants(Basis relative, Vector2 tans, Vector2 previousTans, Vector2I size, int mode, bool reset)
    {
        // In Godot's Basis, X, Y and Z are the columns, so the columns are written in order.
        float[] values =
        {
            relative.X.X, relative.X.Y, relative.X.Z, 0f,
            relative.Y.X, relative.Y.Y, relative.Y.Z, 0f,
            relative.Z.X, relative.Z.Y, relative.Z.Z, 0f,
            tans.X, tans.Y, previousTans.X, previousTans.Y,
            size.X, size.Y, mode, reset ? 1f : 0f,
        };
        byte[] bytes = new byte[values.Length * sizeof(float)];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
