using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// reprojects last frame's sky by the camera rotation and blends it into the current frame,
/// using the depth buffer, to keep flickering minimal
/// </summary>
public sealed partial class SkyTemporalEffect : CompositorEffect
{
    private const string ShaderPath = "res://Assets/Shaders/Sky/SkyTemporal.glsl";

    /// <summary>
    ///  views that have not been seen for this many calls are freed, 600 is ~10s at 60FPS
    /// </summary>
    private const int ViewIdleCalls = 600;

    /// <summary>
    /// loaded at construction, the RDShaderFile is then compiled on the first render call
    /// </summary>
    private readonly RDShaderFile _shaderFile;

    /// <summary>
    /// all render-path state below is created on the first render call that needs it
    /// </summary>
    private RenderingDevice _rd;

    private Rid _shader;
    private Rid _pipeline;
    private Rid _linearSampler;
    private Rid _nearestSampler;

    /// <summary>
    /// set once the shader is unavailable or there is no rendering device; the effect then stays off
    /// </summary>
    private volatile bool _failed;

    /// <summary>
    /// number of draws so far, used to find idle views
    /// </summary>
    private int _calls;

    private Godot.Collections.Array<RDUniform> _uniforms;

    public bool Working => !_failed;

    /// <summary>
    /// frame per view, which is the main camera for now
    /// </summary>
    private sealed class View
    {
        /// <summary>
        /// first history texture at internal rendering resolution
        /// </summary>
        public Rid HistoryA;

        /// <summary>
        /// second history texture at internal rendering resolution
        /// </summary>
        public Rid HistoryB;
        /// <summary>
        /// Internal Rendering Resolution
        /// </summary>
        public Vector2I Size;
        /// <summary>
        /// the value of _calls when this view was last drawn
        /// </summary>
        public int Seen;
        /// <summary> which of the two histories holds the PREVIOUS frame.
        /// flips each call as basically history ping-pong </summary>
        public bool AIsPrevious = true;
        /// <summary> history sentinel we have no history, some conditions require this </summary>
        public bool Reset = true;
        /// <summary> last frame's camera basis, identity by default </summary>
        public Basis PreviousBasis = Basis.Identity;
        /// <summary> last frame's projection tangents, one by default </summary>
        public Vector2 PreviousTans = Vector2.One;
    }

    private readonly Dictionary<ulong, View> _views = new();

    /// <summary>
    /// 0: colour  the internal-resolution colour, storage read-write
    /// </summary>
    private readonly RDUniform _colorUniform = new()
        { UniformType = RenderingDevice.UniformType.Image, Binding = 0 };

    /// <summary> 1: history(previous frame), sampled</summary>
    private readonly RDUniform _previousUniform = new()
        { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 1 };

    ///<summary> 2: internal-resolution depth sampled</summary>
    private readonly RDUniform _depthUniform = new()
        { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 2 };

    /// <summary> 3: history(this frame), written</summary>
    private readonly RDUniform _nextUniform = new()
        { UniformType = RenderingDevice.UniformType.Image, Binding = 3 };

    public SkyTemporalEffect()
    {
        EffectCallbackType = EffectCallbackTypeEnum.PostSky;
        _shaderFile = ResourceLoader.Load<RDShaderFile>(ShaderPath);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationPredelete)
            Release();
    }

    /// <summary>
    /// called by the renderer, runs the temporal pass for the current view
    /// </summary>
    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Only on the post sky stage and only with a working compiled shader
        if (effectCallbackType != (int)EffectCallbackTypeEnum.PostSky || _failed) return;

        using var buffers = renderData.GetRenderSceneBuffers();
        // Only the RenderingDevice-based renderer provides these types. With any other renderer
        // the pass is skipped.
        if (buffers is not RenderSceneBuffersRD rd) return;
        if (renderData.GetRenderSceneData() is not RenderSceneDataRD sceneData) return;

        Draw(rd, sceneData);
    }

    /// <summary>
    /// performs a single temporal pass
    /// </summary>
    /// <param name="buffers">render buffers, writes the colours back, reads depth + history</param>
    /// <param name="sceneData"> gives projection tangents and view matrix for the currently-rendering
    /// camera/view (per-view history)</param>
    private void Draw(RenderSceneBuffersRD buffers, RenderSceneDataRD sceneData)
    {
        // only a single view is supported
        if (buffers.GetViewCount() != 1) return;
        if (!EnsureDevice()) return;

        var size = buffers.GetInternalSize();
        // Returns before counting the call or touching history, so no zero-sized textures are ever
        // created.
        if (size.X <= 0 || size.Y <= 0) return;

        _calls++;
        // One entry per render-buffers object, keyed by its instance ID.
        if (!_views.TryGetValue(buffers.GetInstanceId(), out var view))
            _views[buffers.GetInstanceId()] = view = new View();

        view.Seen = _calls; // mark the frame as seen by this camera

        // The current view's Seen equals _calls, so the cleanup below never drops it.
        EnsureHistory(view, size);

        // periodic cleanup of idle views
        if (_calls % ViewIdleCalls == 0) DropIdleViews();

        // projection tangents for reprojection
        var projection = sceneData.GetCamProjection();
        // For a perspective projection these are the tangents of the half field of view on each
        // axis. For example, a 90° vertical FOV gives Y.Y = 1 and a tangent of 1. Abs keeps them
        // positive if an axis is flipped.
        var clipSpace = new Vector2(
            1f / Mathf.Abs(projection.X.X), // camera.x.x
            1f / Mathf.Abs(projection.Y.Y) // camera.y.y
        );

        // rotation from previous frame to this frame
        var worldToCamera = sceneData.GetCamTransform().Basis.Orthonormalized();
        // Both bases are orthonormal, so the transpose is the inverse, and this is the rotation
        // between last frame's camera orientation and this frame's. It is identity when the camera
        // has not turned.
        var relative = view.PreviousBasis.Transposed() * worldToCamera;

        // internal rendering resolution
        var color = buffers.GetColorLayer(0);
        var depth = buffers.GetDepthLayer(0);
        // History and next are always the two different textures, so a pass never samples the
        // texture it writes. The flip after the dispatches swaps them.
        var history = view.AIsPrevious ? view.HistoryA : view.HistoryB;
        var next = view.AIsPrevious ? view.HistoryB : view.HistoryA;
        // wire up the uniforms for this view
        Refill(_colorUniform, color);
        // For SamplerWithTexture the sampler ID must come before the texture ID.
        Refill(_previousUniform, _linearSampler, history);
        Refill(_depthUniform, _nearestSampler, depth);
        Refill(_nextUniform, next);

        // Built once. The RDUniform objects in it are refilled in place each call, and GetCache
        // looks up a set by their current IDs.
        _uniforms ??= [_colorUniform, _previousUniform, _depthUniform, _nextUniform];
        var uniforms = UniformSetCacheRD.GetCache(_shader, 0, _uniforms);

        // Rounds up so edge pixels still get a group of 8. For example, a width of 1921 gives 241
        // groups, not 240.
        var groupsX = (uint)((size.X + 7) / 8);
        var groupsY = (uint)((size.Y + 7) / 8);

        // two dispatches (blocks), mode-0 pass, then the mode-1 pass.
        for (var mode = 0; mode < 2; mode++)
        {
            // Both passes share the same bindings and differ only in mode. Each is its own compute
            // list, so the mode-1 pass is recorded after the mode-0 pass.
            var constants = PushConstants(relative, clipSpace, view.PreviousTans, size, mode, view.Reset);
            var list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, uniforms, 0);
            _rd.ComputeListSetPushConstant(list, constants, (uint)constants.Length);
            _rd.ComputeListDispatch(list, groupsX, groupsY, 1);
            _rd.ComputeListEnd();
        }

        // the written history becomes the previous one for the next frame
        view.AIsPrevious = !view.AIsPrevious;
        // Stored after the dispatches, so this frame's passes used the previous frame's basis and
        // tangents.
        view.PreviousBasis = worldToCamera;
        view.PreviousTans = clipSpace;
        // Cleared only after a pass has run. EnsureHistory sets it again whenever the textures are
        // recreated.
        view.Reset = false;
    }

    /// <summary>
    /// Obtains the rendering device, compiles and starts our shader and sampler state
    /// this should all be done once
    /// </summary>
    private bool EnsureDevice()
    {
        if (_rd is not null) return true;
        _rd = RenderingServer.GetRenderingDevice();

        var spirV = _shaderFile?.GetSpirV();
        if (_rd is null || spirV is null || !string.IsNullOrEmpty(spirV.CompileErrorCompute))
        {
            GD.PrintErr("[clouds] sky temporal shader unavailable: " + (spirV?.CompileErrorCompute ?? "not found / not imported"));
            _failed = true;
            // Cleared while _failed is set, so Release finds nothing to free and setup is not
            // retried.
            _rd = null;
            return false;
        }

        _shader = _rd.ShaderCreateFromSpirV(spirV);
        _pipeline = _rd.ComputePipelineCreate(_shader);

        var linear = new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Linear,
            MagFilter = RenderingDevice.SamplerFilter.Linear,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge
        };
        var nearest = new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Nearest,
            MagFilter = RenderingDevice.SamplerFilter.Nearest,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge
        };
        _linearSampler = _rd.SamplerCreate(linear);
        _nearestSampler = _rd.SamplerCreate(nearest);

        return true;
    }

    /// <summary>
    /// (re)creates this view's two pixel-aligned history textures, requiring a full reset since
    /// we dont store the old history data
    /// </summary>
    private void EnsureHistory(View view, Vector2I size)
    {
        // A new view has invalid RIDs, so the first call always creates the textures.
        if (size == view.Size && view.HistoryA.IsValid) return;

        Free(ref view.HistoryA);
        Free(ref view.HistoryB);

        var format = new RDTextureFormat
        {
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            TextureType = RenderingDevice.TextureType.Type2D,
            Width = (uint)size.X,
            Height = (uint)size.Y,
            UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.StorageBit
        };

        view.HistoryA = _rd.TextureCreate(format, new RDTextureView());
        view.HistoryB = _rd.TextureCreate(format, new RDTextureView());
        view.Size = size;
        // The new textures hold no previous frame, so the shader is told to ignore them.
        view.Reset = true;
    }

    /// <summary>
    /// helper method that frees views that have not been seen in too long.
    /// </summary>
    private void DropIdleViews()
    {
        // Iterates a copy so entries can be removed inside the loop.
        foreach (var (id, view) in _views.ToArray())
        {
            // Seen comes from the shared _calls counter, so draws of any view count toward idle
            // time. A view is dropped once more than 600 calls pass without it.
            if (_calls - view.Seen <= ViewIdleCalls) continue;
            Free(ref view.HistoryA);
            Free(ref view.HistoryB);
            _views.Remove(id);
        }
    }

    /// <summary>
    /// frees the history textures, samplers and shader if the device is still present.
    /// </summary>
    public void Release()
    {
        // nothing created, nothing to release
        if (_rd is null) return;
        foreach (var view in _views.Values)
        {
            Free(ref view.HistoryA);
            Free(ref view.HistoryB);
        }

        _views.Clear();
        Free(ref _linearSampler);
        Free(ref _nearestSampler);
        Free(ref _shader);
        // With _rd null, later Free calls only clear RIDs, and a later draw would run setup again.
        _rd = null;
    }

    /// <summary>
    /// frees a RID if it is valid and clears it
    /// </summary>
    private void Free(ref Rid rid)
    {
        // Without a device the RID is only cleared, not freed.
        if (rid.IsValid) _rd?.FreeRid(rid);
        rid = default;
    }

    /// <summary>
    /// Helper method that refills a uniform with one or two RIDs, in the same order across calls.
    /// </summary>
    /// <param name="uniform">The control object, e.g _colorUniform</param>
    /// <param name="first">The first added</param>
    /// <param name="second">The second added</param>
    private static void Refill(RDUniform uniform, Rid first, Rid second = default)
    {
        uniform.ClearIds();
        uniform.AddId(first);
        // A default Rid is invalid, so image uniforms end up with a single ID.
        if (second.IsValid) uniform.AddId(second);
    }

    /// <summary>
    /// helper method that raw encodes all the per-pass constants in one push-constant block.
    /// </summary>
    /// <returns>An 80 byte Push Constant buffer for the shader.</returns>
    private static byte[] PushConstants(Basis relative, Vector2 tans, Vector2 previousTans,
        Vector2I size, int mode, bool reset)
    {
        // Each basis row is padded with a zero to four floats (16 bytes). 3 rows of 4, then 4
        // tangents, then 4 trailing values make 20 floats, and 20 × 4 = 80 bytes. The order must
        // match the shader's push-constant block. Size and mode are converted to floats.
        var constants = new[]
        {
            (float)relative.X.X, (float)relative.X.Y, (float)relative.X.Z, 0f,
            (float)relative.Y.X, (float)relative.Y.Y, (float)relative.Y.Z, 0f,
            (float)relative.Z.X, (float)relative.Z.Y, (float)relative.Z.Z, 0f,
            (float)tans.X, (float)tans.Y, (float)previousTans.X, (float)previousTans.Y,
            size.X, size.Y, mode, reset ? 1f : 0f
        };

        var bytes = new byte[constants.Length * 4];
        System.Buffer.BlockCopy(constants, 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
