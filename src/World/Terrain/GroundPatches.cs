using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Terrain;

/// <summary>One height-map collider per body, centred under that body.</summary>
/// <remarks>
/// Runs on the authority only. Every body other than <see cref="Target"/> gets its own patch; when the body
/// drifts too far from its patch's centre, or the terrain overlay changed over the patch, the heights are
/// resampled on a background thread and the collider is moved once they land. Departed bodies' patches are
/// freed.
/// </remarks>
public sealed partial class GroundPatches : Node3D
{
    /// <summary>The children's node name, so the host can place one under the terrain.</summary>
    public const string NodeName = "GroundPatches";

    /// <summary>
    /// Side = 2 × Half + 1, so sample Half sits on the centre. Samples are one world unit apart,
    /// spanning 128 units.
    /// </summary>
    const int Half = 64;                  // samples from a patch's centre to its edge
    const int Side = 129;                 // samples per side
    /// <summary>
    /// Smaller than Half, so a resample starts while the body still has 40 units of patch ahead of
    /// it.
    /// </summary>
    const float Recentre = 24f;           // how far a body may drift before its patch follows
    const float Snap = 8f;                // a new centre is snapped to this
    const double OverlayRecheck = 1d;     // seconds between overlay checks

    /// <summary>The body that gets no patch of its own.</summary>
    public Node3D? Target { get; set; }

    /// <summary>How many bodies have a patch right now — zero without a session.</summary>
    public int Count => _patches.Count;

    private readonly Dictionary<long, Patch> _patches = new();
    private readonly List<long> _gone = new();
    /// <summary>
    /// Replaced on exit so that re-entering the tree samples under a source that has not been
    /// cancelled.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    double _overlayCheckIn;

    /// <summary>Hand the patches the surface their heights are sampled from.</summary>
    public void Bind(TerrainSurface surface) => _surface = surface;
    TerrainSurface? _surface;

    /// <summary>Cancel every sampling in flight.</summary>
    public override void _ExitTree()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new();
    }

    public override void _PhysicsProcess(double delta)
    {
        TerrainSurface? surface = _surface;
        GameSession? session = GameSession.Current;
        // Without a surface, or off the authority, every patch is freed.
        if (surface is null || session is not { IsAuthority: true }) {
            Clear();
            return;
        }

        // One overlay check per second covers every patch in the same frame.
        _overlayCheckIn -= delta;
        bool checkOverlay = _overlayCheckIn <= 0.0;
        if (checkOverlay)
            _overlayCheckIn = OverlayRecheck;

        foreach ((long peer, Node3D body) in session.Bodies) {
            if (body == Target || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
                continue;
            if (!_patches.TryGetValue(peer, out Patch? patch))
                _patches[peer] = patch = Raise(peer);
            // A finished sampling is landed first, so the drift test below uses the centre it put
            // in place.
            Land(patch);
            // At most one sampling per patch is in flight; the drift and overlay tests wait until
            // it lands.
            if (patch.Sampling is not null)
                continue;

            Vector3 position = body.GlobalPosition;
            Vector2 xz = new Vector2(position.X, position.Z);
            bool drifted = xz.DistanceTo(patch.Centre) > Recentre;
            bool stale = checkOverlay && surface.Overlay.Version != patch.Version
                && surface.Overlay.Touches(
                    (float)(patch.Centre.X - Half), (float)(patch.Centre.Y - Half), 2 * Half);
            if (drifted || stale) {
                Vector2 centre = drifted
                    ? new Vector2(Mathf.Round(xz.X / Snap) * Snap, Mathf.Round(xz.Y / Snap) * Snap)
                    : patch.Centre;
                Sample(surface, patch, centre);
            } else if (checkOverlay) {
                // No overlay change touches this patch, so remember the version rather than asking again.
                patch.Version = surface.Overlay.Version;
            }
        }

        // Collected first, because the dictionary cannot be changed while its keys are enumerated.
        _gone.Clear();
        foreach (long peer in _patches.Keys) {
            // A body that has since become Target also loses its patch.
            if (!session.Bodies.TryGetValue(peer, out Node3D? body) || body == Target || !GodotObject.IsInstanceValid(body))
                _gone.Add(peer);
        }
        foreach (long peer in _gone) {
            _patches[peer].Body.QueueFree();   // the collider goes with it
            _patches.Remove(peer);
        }
    }

    /// <summary>One body's patch: its collider, where it sits, and the sampling in flight.</summary>
    sealed class Patch
    {
        public required StaticBody3D Body;
        public required CollisionShape3D Collider;

        public Task<float[]>? Sampling;
        public Vector2 SamplingCentre;
        public int SamplingVersion;

        /// <summary>
        /// MaxValue makes the first distance exceed Recentre, so a new patch is sampled on its
        /// first frame.
        /// </summary>
        public Vector2 Centre = new(float.MaxValue, float.MaxValue);
        public int Version = -1;
    }

    Patch Raise(long peer)
    {
        HeightMapShape3D shape = new() { MapWidth = Side, MapDepth = Side };
        StaticBody3D body = new() { Name = $"Ground{peer}", CollisionLayer = 1, CollisionMask = 0 };
        // Disabled until the first heights land, so bodies never rest on an empty map.
        CollisionShape3D collider = new() { Name = "Shape", Shape = shape, Disabled = true };
        body.AddChild(collider);
        AddChild(body);
        return new Patch { Body = body, Collider = collider };
    }

    void Sample(TerrainSurface surface, Patch patch, Vector2 centre)
    {
        // Read before sampling: an overlay change during the run leaves the patch's version
        // behind, and the next check resamples it.
        int version = surface.Overlay.Version;
        CancellationToken token = _cancellation.Token;
        // Kept on the patch for Land; the closure's copy is not visible from there.
        patch.SamplingCentre = centre;
        patch.SamplingVersion = version;
        patch.Sampling = Task.Run(() =>
        {
            float[] heights = new float[Side * Side];
            // Cancellation is checked once per row, not per sample.
            for (int row = 0; row < Side && !token.IsCancellationRequested; row++) {
                float z = (float)(centre.Y + (row - Half));
                for (int i = 0; i < Side; i++)
                    heights[row * Side + i] = surface.Height((float)(centre.X + (i - Half)), z);
            }
            token.ThrowIfCancellationRequested();
            return heights;
        }, token);
    }

    /// <summary>Land a finished sampling: heights, then position, then the collider is enabled.</summary>
    static void Land(Patch patch)
    {
        Task<float[]>? sampling = patch.Sampling;
        if (sampling is null || !sampling.IsCompleted)
            return;
        patch.Sampling = null;
        // A faulted or cancelled run keeps the old centre and collider, so the next frame may
        // request again.
        if (!sampling.IsCompletedSuccessfully || !GodotObject.IsInstanceValid(patch.Body))
            return;
        ((HeightMapShape3D)patch.Collider.Shape).MapData = sampling.Result;
        // The body sits at height 0, so the sampled heights are world heights.
        patch.Body.GlobalPosition = new Vector3(patch.SamplingCentre.X, 0f, patch.SamplingCentre.Y);
        patch.Centre = patch.SamplingCentre;
        patch.Version = patch.SamplingVersion;
        patch.Collider.Disabled = false;
    }

    void Clear()
    {
        if (_patches.Count == 0)
            return;
        foreach (Patch patch in _patches.Values)
            patch.Body.QueueFree();
        _patches.Clear();
    }
}
