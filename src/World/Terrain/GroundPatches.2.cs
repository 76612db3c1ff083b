using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Terrain;

/// Ground collision under the players' bodies, on the authority. Each body
/// but `Target` gets one heightfield patch. The patch is sampled from the
/// terrain surface's heights on the thread pool. It is sampled again when
/// the body wanders off its centre or the overlay changes under it.
public sealed partial class GroundPatches : Node3D
{
    public const string NodeName = "GroundPatches";

    /// Sample points from each patched column centre, either way, each
    /// axis.
    private const int Half = 64;

    /// <summary>
    /// 64 + 1 + 64 = 129 samples per axis, one unit apart, so a patch spans 128 units centred on
    /// its column.
    /// </summary>
    private const int Side = Half + 1 + Half;

    /// How far a body may move from its patch's centre before the patch is
    /// sampled again under it.
    private const float Recentre = 24f;

    /// Recentred patches land on this grid.
    private const float Snap = 8f;

    /// How often a patch that has not been recentred is checked against
    /// the overlay.
    private const double OverlayRecheck = 1.0;

    private readonly Dictionary<long, Patch> _patches = new Dictionary<long, Patch>();

    private readonly List<long> _gone = new List<long>();

    private TerrainSurface _surface;

    private double _overlayCheckIn;

    /// Cancelled when the node leaves the tree, so samplings still running
    /// stop; a fresh one replaces it.
    private CancellationTokenSource _cancellation = new CancellationTokenSource();

    /// The body that gets no patch.
    public Node3D Target { get; set; }

    public int Count => _patches.Count;

    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
    }

    public override void _ExitTree()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
    }

    public override void _PhysicsProcess(double delta)
    {
        // Off the authority, or with no surface bound, every patch is freed so no stale ground
        // remains.
        if (_surface == null || GameSession.Current is not { IsAuthority: true } session)
        {
            Clear();
            return;
        }

        _overlayCheckIn -= delta;
        // The overlay is compared at most once per OverlayRecheck seconds, not every physics
        // frame.
        bool overlayDue = _overlayCheckIn <= 0;
        if (overlayDue)
            _overlayCheckIn = OverlayRecheck;

        foreach ((long peer, Node3D body) in session.Bodies)
        {
            if (body == Target || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
                continue;
            if (!_patches.TryGetValue(peer, out Patch patch))
            {
                patch = Raise(peer);
                _patches[peer] = patch;
            }
            // A finished sampling is applied before deciding anything, and a patch still sampling
            // is left alone so only one task per patch runs at a time.
            Land(patch);
            if (patch.Sampling != null)
                continue;

            Vector3 at = body.GlobalPosition;
            // Beyond 24 units the patch recentres on the body, snapped to the 8-unit grid; a body
            // at x 101 gets centre 104.
            bool player = new Vector2(at.X, at.Z).DistanceTo(patch.Centre) > Recentre;
            // A changed overlay only resamples when its change touches this patch's square; the
            // centre stays put.
            bool grew = overlayDue && _surface.Overlay.Version != patch.Version && _surface.Overlay.Touches(
                patch.Centre.X - Half, patch.Centre.Y - Half, 2 * Half);
            if (player || grew)
            {
                Vector2 centre = player
                    ? new Vector2(Mathf.Round(at.X / Snap) * Snap, Mathf.Round(at.Z / Snap) * Snap)
                    : patch.Centre;
                Sample(_surface, patch, centre);
            }
            else if (overlayDue)
            {
                // Checked and unchanged, the mark that makes each later
                // check cover only the changes it has not yet seen.
                patch.Version = _surface.Overlay.Version;
            }
        }

        // Removal is collected first because the dictionary cannot be changed while its keys are
        // being enumerated.
        _gone.Clear();
        foreach (long peer in _patches.Keys)
        {
            if (!session.Bodies.TryGetValue(peer, out Node3D body) || body == Target ||
                !GodotObject.IsInstanceValid(body))
            {
                _gone.Add(peer);
            }
        }
        foreach (long peer in _gone)
        {
            // The peer's body left the session, became Target or was freed, so its patch goes too.
            _patches[peer].Body.QueueFree();
            _patches.Remove(peer);
        }
    }

    /// One 129-square heightfield for `peer`'s body, on layer 1, colliding
    /// with nothing itself.
    private Patch Raise(long peer)
    {
        StaticBody3D body = new StaticBody3D
        {
            Name = $"Ground{peer}",
            CollisionLayer = 1u,
            CollisionMask = 0u,
        };
        var shape = new CollisionShape3D
        {
            Name = "Shape",
            Shape = new HeightMapShape3D { MapWidth = Side, MapDepth = Side },
            // Disabled until the first sample lands, so no zeroed floor
            // stands under a body in the meantime.
            Disabled = true,
        };
        body.AddChild(shape);
        AddChild(body);
        return new Patch { Body = body, Collider = shape };
    }

    /// Samples the heights around `centre` on the thread pool; `Land`
    /// applies them once they are done.
    private void Sample(TerrainSurface surface, Patch patch, Vector2 centre)
    {
        // The version is read before sampling begins, so overlay changes made during sampling
        // still count as unseen afterwards.
        int version = surface.Overlay.Version;
        // The token is taken now, so a sampling started before leaving the tree stays bound to the
        // cancelled source.
        CancellationToken token = _cancellation.Token;
        patch.SamplingCentre = centre;
        patch.SamplingVersion = version;
        patch.Sampling = Task.Run(() =>
        {
            float[] data = new float[Side * Side];
            for (int z = 0; z < Side; z++)
            {
                // A cancelled sampling throws below, so Land sees it fail and keeps the old
                // heights.
                if (token.IsCancellationRequested)
                    break;
                float gz = centre.Y + (z - Half);
                for (int x = 0; x < Side; x++)
                    data[z * Side + x] = surface.Height(centre.X + (x - Half), gz);
            }
            token.ThrowIfCancellationRequested();
            return data;
        }, token);
    }

    /// Main thread only: applies a finished sampling to the patch's shape
    /// and moves the patch to the sampled centre.
    private static void Land(Patch patch)
    {
        Task<float[]> sampling = patch.Sampling;
        if (sampling is not { IsCompleted: true })
            return;
        patch.Sampling = null;
        // A faulted or cancelled-before-start task is discarded, leaving the old heights and
        // centre, so the next frame can try again.
        if (!sampling.IsCompletedSuccessfully || !GodotObject.IsInstanceValid(patch.Body))
            return;
        ((HeightMapShape3D)patch.Collider.Shape).MapData = sampling.Result;
        // Heights are absolute, so the body sits at y 0 and only moves in x and z.
        patch.Body.GlobalPosition = new Vector3(patch.SamplingCentre.X, 0f, patch.SamplingCentre.Y);
        patch.Centre = patch.SamplingCentre;
        patch.Version = patch.SamplingVersion;
        patch.Collider.Disabled = false;
    }

    /// The subtree goes with the node (queued, since the world may be
    /// mid-frame).
    private void Clear()
    {
        if (_patches.Count == 0)
            return;
        foreach (Patch patch in _patches.Values)
            patch.Body.QueueFree();
        _patches.Clear();
    }

    private sealed class Patch
    {
        public required StaticBody3D Body;

        public required CollisionShape3D Collider;

        public Task<float[]> Sampling;

        /// Carried across awaits: the player's position has long moved
        /// on by the time its sample lands.
        public Vector2 SamplingCentre;

        public int SamplingVersion;

        /// Far away until the first land, so the first check samples.
        public Vector2 Centre = new Vector2(float.MaxValue, float.MaxValue);

        /// <summary>
        /// -1 differs from any overlay version the patch compares against, so the first overlay
        /// check is not skipped.
        /// </summary>
        public int Version = -1;
    }
}
