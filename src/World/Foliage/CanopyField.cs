using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The canopy occlusion field.
///
/// This keeps a bounded window of the crowns around the viewer and splats each
/// one into a 1m texel map as a soft round disc. Channels per texel:
///
///   r  canopy cover, lightly blurred
///   g  canopy cover, blurred wide
///   b  conifer share of the crowns covering the texel
///
/// ViewerCover samples this map at the camera, and AmbientScale dims the
/// ambient light by it.
///
/// The bake runs off the main thread and is repeated at most every 24m of
/// travel or when the forest's canopy version changes.
/// </summary>
public sealed partial class CanopyField : global::Godot.Node
{
    public const string NodeName = "Canopy";

    private sealed class Bake
    {
        public required Vector2 Origin { get; init; }

        /// <summary>Red is near cover, green is wide cover, blue is conifer share.</summary>
        public required byte[] Pixels { get; init; }
    }

    /// <summary>
    /// The map is 256 x 256 texels; at 1m per texel that is a 256m square, so right after a bake
    /// the viewer sits about 128m from each edge.
    /// </summary>
    private const int Size = 256; // * Texel = 256m square
    private const float Texel = 1f;
    private const float RebakeDistance = 24f;

    /// <summary>Texels over which the map fades to open towards its border.</summary>
    private const int EdgeFade = 32;

    /// <summary>
    /// Opacity of a disc's centre.
    /// </summary>
    private const float CrownOpacity = 0.75f;

    private static readonly StringName ParamReady = "canopy_ready";
    private static readonly StringName ParamMap = "canopy_map";
    private static readonly StringName ParamRect = "canopy_rect";

    private TreeField? _trees;
    private ImageTexture? _texture;

    private readonly ConcurrentQueue<Bake> _done = new();
    private readonly Scratch _scratch = new();

    /// <summary>
    /// The last baked map held on the main thread.
    ///
    /// The viewer's shade is read from this, not off the GPU.
    /// </summary>
    private byte[]? _live;
    private Vector2 _liveOrigin;

    private bool _inFlight;
    /// <summary>
    /// Starts at float.MaxValue so the first distance test passes and a bake starts on the first
    /// frame that has a target.
    /// </summary>
    private Vector2 _bakedCentre = new(float.MaxValue, float.MaxValue);
    private int _bakedVersion = -1;
    private double _sinceBake;
    private string? _failure;

    /// <summary>
    /// How shaded the ground around the viewer is, 0 open - 1 under canopy.
    /// </summary>
    public static float ViewerCover { get; private set; }

    /// <summary>
    /// Mean cover over a wide grid of taps around the viewer, 0 open - 1 under canopy.
    /// </summary>
    public static float WoodCover { get; private set; }

    /// <summary>
    /// Ambient light scale, 1 in the open down to 0.72 under full canopy.
    /// </summary>
    public static float AmbientScale => Mathf.Lerp(1f, 0.72f, ViewerCover);

    /// <returns>
    /// How much of the casters in an area are conifers, 0-1.
    ///
    /// 0 with nothing in the area.
    /// </returns>
    public static float ConiferShare(float coniferWeight, float totalWeight) =>
        totalWeight <= 0.0001f ? 0f : Math.Clamp(coniferWeight / totalWeight, 0f, 1f);

    public override void _Ready()
    {
        _trees = GetParent() as TreeField;
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
        // Turning processing off means no bake ever runs, and canopy_ready stays 0.
        if (LaunchOptions.Headless || OS.GetCmdlineUserArgs().Contains("--no-canopy"))
            SetProcess(false);
    }

    public override void _ExitTree()
    {
        // The ready flag and the static cover outlive this node, so both are cleared here.
        RenderingServer.GlobalShaderParameterSet(ParamReady, 0f);
        ViewerCover = 0f;
    }

    public override void _Process(double delta)
    {
        _sinceBake += delta;

        // Exchange takes the message and clears it in one step, so each failure the worker reports
        // is printed once.
        if (Interlocked.Exchange(ref _failure, null) is { } failure)
            GD.PrintErr("[canopy] bake failed: " + failure);

        // Only one bake is in flight, so at most one result waits here. Clearing _inFlight lets
        // the next bake start in this same frame.
        if (_done.TryDequeue(out var bake))
        {
            _inFlight = false;
            Upload(bake);
        }

        UpdateViewerCover((float)delta);

        // Only one bake runs at a time, because every bake writes into the one shared Scratch.
        if (_inFlight) return;
        Node3D? target = _trees?.Target;
        if (target is null || !GodotObject.IsInstanceValid(target)) return;
        Vector2 centre = new(target.GlobalPosition.X, target.GlobalPosition.Z);
        bool moved = centre.DistanceTo(_bakedCentre) >= RebakeDistance;
        // A version change alone starts a bake only 0.5s after the last one started, so a run of
        // changes costs at most two bakes a second.
        bool changed = _trees!.CanopyVersion != _bakedVersion && _sinceBake >= 0.5;
        if (moved || changed) Start(centre);
    }

    /// <summary>
    /// Copies what the bake needs, then leaves the main thread.
    ///
    /// The forest's tiles are walked here and nowhere else.
    /// </summary>
    private void Start(Vector2 focus)
    {
        _bakedCentre = focus;
        _bakedVersion = _trees!.CanopyVersion;
        _sinceBake = 0;

        // The origin snaps to whole texels. For example, focus (1000.3, 40) gives origin (872,
        // -88).
        float half = Size * Texel * 0.5f;
        Vector2 origin = new(
            Mathf.Floor((focus.X - half) / Texel) * Texel,
            Mathf.Floor((focus.Y - half) / Texel) * Texel);
        // Grown by 8m so crowns centred just outside the map still splat their rims into it.
        Rect2 window = new Rect2(origin, Size * Texel, Size * Texel).Grow(8);

        var crowns = new List<Vector4>();
        foreach (var tile in _trees.Tiles)
            if (tile.IsReady && tile.Area.Intersects(window, false))
                foreach (var c in tile.Crowns)
                    if (window.HasPoint(new Vector2(c.X, c.Y)))
                        crowns.Add(c);

        _inFlight = true;
        // The worker gets its own copy of the crowns, so the tiles can change on the main thread
        // while it runs.
        var snapshot = crowns.ToArray();
        Scratch scratch = _scratch;
        _ = Task.Run(() =>
        {
            byte[] pixels;
            try { pixels = Rasterise(origin, snapshot, scratch); }
            catch (Exception e) { Interlocked.Exchange(ref _failure, e.ToString()); pixels = new byte[Size * Size * 4]; }
            _done.Enqueue(new Bake { Origin = origin, Pixels = pixels });
        });
    }
}
