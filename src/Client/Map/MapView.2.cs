using System;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Net;
using Zalteno.Core.World.Map;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The common core of the world map and the minimap: the bundle's tile pyramid drawn at
/// the level matching the zoom, the player's arrow and the other peers' dots, and the
/// mapping between screen and world.
///
/// The view agrees with the world's axes: +X east to the right, +Z south downward, so
/// the map reads with north up.
/// </summary>
public abstract partial class MapView : Control
{
    /// <summary>
    /// Backing fills the control before any tile, so missing tiles and a null Tiles show this
    /// colour.
    /// </summary>
    private static readonly Color Backing = new(0.07f, 0.09f, 0.11f, 1f);
    private static readonly Color MarkerFill = new(0.98f, 0.86f, 0.35f, 1f);
    private static readonly Color MarkerEdge = new(0.12f, 0.1f, 0.05f, 1f);
    private static readonly Color NameInk = new(0.96f, 0.97f, 0.98f, 1f);
    private static readonly Color NameShadow = new(0f, 0f, 0f, 0.85f);

    // Every frame draws the tiles in view, and at a fine zoom on a large screen a level
    // could fill the frame with thousands of quads — so cap the draw count per level.
    private const int MaxTilesPerPass = 240;

    /// <summary>The HUD actions that zoom the map.</summary>
    public const string ZoomInAction = "map_zoom_in";
    public const string ZoomOutAction = "map_zoom_out";

    /// <summary>One zoom step's factor on the scale.</summary>
    public const float ZoomStep = 1.25f;

    /// <summary>
    /// The finest scale the map offers: the bundle's level 0 scale divided by four.
    /// </summary>
    protected static readonly float FinestScale = MapTiles.ScaleOf(0) / 4f;

    /// <summary>How many coarser levels draw beneath the wanted one, filling holes where
    /// its tiles are missing.</summary>
    private const int FallbackLevels = 2;

    /// <summary>
    /// Peers up to this many pixels outside the control still draw, so an arrow partly past the
    /// edge does not pop out.
    /// </summary>
    private const float MarkerMargin = 24f;

    /// <summary>The other peers read quieter than the player's own arrow.</summary>
    private const float PeerMarkerScale = 0.8f;

    /// <summary>Edge-clamped markers draw smaller than anything drawn on the map.</summary>
    protected const float EdgeMarkerScale = 0.6f;

    /// <summary>The bundle's map pyramid; null renders empty ground with just the overlays.</summary>
    public MapTiles? Tiles { get; set; }

    /// <summary>The live session — other peers' dots.</summary>
    public GameSession? Session { get; set; }

    /// <summary>The local player's body; null before the session's world publishes one.</summary>
    public PlayerController? Body { get; set; }

    /// <summary>World point at the control's centre: the player by default, the free
    /// cursor in free look. MetresPerPixel is the zoom.</summary>
    protected Vector2 Centre { get; set; }

    /// <summary>
    /// The zoom: metres per screen pixel, so a larger value is coarser.
    /// </summary>
    protected float MetresPerPixel { get; set; } = 2f;

    /// <summary>
    /// The keyboard zoom's factor this frame, read from the HUD actions: one ZoomStep
    /// finer per zoom-in press, one coarser per zoom-out press, 1 when neither.
    /// </summary>
    public static float ZoomKeyFactor()
    {
        int steps = 0;
        // Checked with HasAction first, since Input reports an error for an action missing from
        // the InputMap.
        if (InputMap.HasAction(ZoomInAction) && Input.IsActionJustPressed(ZoomInAction)) steps--;
        if (InputMap.HasAction(ZoomOutAction) && Input.IsActionJustPressed(ZoomOutAction)) steps++;

        // Zoom-in lowers the step count, so the factor is below 1 and MetresPerPixel shrinks: one
        // in-press gives 0.8, one out-press 1.25, both together 1.
        return steps != 0 ? MathF.Pow(ZoomStep, steps) : 1f;
    }

    /// <summary>A world point (+X east, +Z south) onto the control at its scale, so a
    /// y-down map reads with north up.</summary>
    protected Vector2 WorldToScreen(Vector2 world) => (world - Centre) / MetresPerPixel + Size * 0.5f;

    /// <summary>
    /// Exact inverse of WorldToScreen; the tile culling and edge markers depend on the pair
    /// agreeing.
    /// </summary>
    protected Vector2 ScreenToWorld(Vector2 screen) => (screen - Size * 0.5f) * MetresPerPixel + Centre;

    /// <summary>
    /// Paint the backing, then the ground: the coarser fallback levels first, finishing
    /// with the level matching the zoom on top, so holes in a finer level show the
    /// coarser ground beneath.
    /// </summary>
    protected void DrawGround()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), Backing);

        if (Tiles is null) return;

        // Coarser levels draw first and the wanted level last, so finer tiles overwrite them
        // wherever present.
        int level = MapTiles.LevelFor(MetresPerPixel);
        // Never past the pyramid's coarsest level (7).
        for (int at = Math.Min(level + FallbackLevels, 7); at >= level; at--)
            DrawLevel(at);
    }

    /// <summary>
    /// One level's tiles across the view, each drawn a pixel oversize so neighbours meet
    /// without seams; stops after MaxTilesPerPass.
    /// </summary>
    private void DrawLevel(int level)
    {
        // pixels is one tile's edge on screen at this zoom; tile (x, y) starts at world (x·span,
        // y·span).
        float span = MapTiles.SpanOf(level);
        float pixels = span / MetresPerPixel;
        Vector2 topLeft = ScreenToWorld(Vector2.Zero);
        Vector2 bottomRight = ScreenToWorld(Size);
        Vector2I first = MapTiles.TileAt(level, topLeft.X, topLeft.Y);
        Vector2I last = MapTiles.TileAt(level, bottomRight.X, bottomRight.Y);

        int drawn = 0;
        for (int y = first.Y; y <= last.Y; y++)
        {
            for (int x = first.X; x <= last.X; x++)
            {
                // Counts every visited slot, empty ones too, so the cap bounds the loop itself,
                // not just the draws.
                if (drawn++ >= MaxTilesPerPass) return;

                Texture2D? tile = Tiles!.Get(level, x, y);
                if (tile is null) continue;

                // Flooring the corner plus the one-pixel oversize keeps neighbouring tiles
                // overlapping rather than leaving sub-pixel gaps.
                Vector2 at = WorldToScreen(new Vector2(x * span, y * span));
                DrawTextureRect(tile, new Rect2(at.Floor(), new Vector2(pixels + 1f, pixels + 1f)), false);
            }
        }
    }

    /// <summary>
    /// The arrow for a body at a world point, pointing along its yaw (0 faces up the
    /// screen), filled with the given colour (the player's own by default) and edged dark.
    /// </summary>
    protected void DrawMarker(Vector2 world, float yaw, float size, Color? fill = null)
    {
        Vector2 at = WorldToScreen(world);
        // Yaw 0 gives (0, -1), pointing up the screen; positive yaw turns toward -X.
        Vector2 forward = new(-MathF.Sin(yaw), -MathF.Cos(yaw));
        // Perpendicular to forward, giving the arrow's width axis.
        Vector2 side = new(-forward.Y, forward.X);
        Vector2[] points =
        [
            at + forward * size,
            at - forward * size * 0.6f + side * size * 0.62f,
            at - forward * size * 0.22f,
            at - forward * size * 0.6f - side * size * 0.62f,
        ];
        DrawColoredPolygon(points, fill ?? MarkerFill);
        // The first point is repeated to close the outline; edge width grows with size but stops
        // at 1.5 px.
        DrawPolyline([.. points, points[0]], MarkerEdge, MathF.Min(1.5f, size * 0.27f), true);
    }

    /// <summary>
    /// The area markers draw inside — the whole control unless a view narrows it; a
    /// marker beyond it pins to its edge.
    /// </summary>
    protected virtual Rect2 MarkerArea => new(Vector2.Zero, Size);

    protected void DrawPeers(float localSize, bool withNames, bool clampToEdge = false)
    {
        if (Session is null) return;

        float size = localSize * PeerMarkerScale;
        // The local peer and the own body are skipped so the player's arrow is not drawn twice.
        long own = NetworkService.Instance.LocalPeerId;
        var frame = new Rect2(Vector2.One * -MarkerMargin, Size + Vector2.One * MarkerMargin * 2f);

        foreach ((long id, Node3D peer) in Session.Bodies)
        {
            // IsInstanceValid skips bodies freed but still listed in the session.
            if (id == own || peer == Body || !IsInstanceValid(peer)) continue;

            Vector3 at = peer.GlobalPosition;
            Vector2 world = new Vector2(at.X, at.Z);
            // Bodies that are not PlayerController have no heading and point north.
            float heading = peer is PlayerController walked ? walked.ModelYaw : 0f;
            if (clampToEdge)
            {
                Vector2? drawn = DrawMarkerOrEdge(
                    world, heading, size, localSize * EdgeMarkerScale, ColourFor(id),
                    out float drawnSize);
                // The name follows wherever the marker actually landed, true spot or edge, and at
                // its drawn size.
                if (withNames && drawn is Vector2 mark)
                    DrawName(mark, drawnSize, GameSession.DisplayNameOf(peer));
            }
            else if (frame.HasPoint(WorldToScreen(world)))
            {
                DrawMarker(world, heading, size, ColourFor(id));
                if (withNames) DrawName(world, size, GameSession.DisplayNameOf(peer));
            }
        }
    }

    /// <summary>
    /// The marker at its true spot while it lies inside the marker area (shrunk by the
    /// marker), or else a smaller one pinned to the area's edge toward it. Returns where
    /// it drew, in world, or null when nothing was drawn.
    /// </summary>
    protected Vector2? DrawMarkerOrEdge(
        Vector2 world, float yaw, float size, float edgeSize, Color? fill,
        out float drawnSize
    )
    {
        // Shrinking by the marker size keeps the whole arrow inside the area, not just its centre.
        Rect2 area = MarkerArea.Grow(-size);
        if (area.HasPoint(WorldToScreen(world)))
        {
            drawnSize = size;
            DrawMarker(world, yaw, size, fill);
            return world;
        }

        drawnSize = edgeSize;
        return DrawEdgeMarker(WorldToScreen(world), yaw, edgeSize, fill ?? MarkerFill);
    }

    /// <summary>
    /// A marker riding the area's perimeter toward an off-screen point: where the
    /// screen-space ray from the control's centre exits the area, the marker is drawn
    /// and its world position reported; null when the point is AT the centre (no
    /// direction to ride).
    /// </summary>
    private Vector2? DrawEdgeMarker(Vector2 at, float yaw, float size, Color colour)
    {
        Vector2 center = Size * 0.5f, pull = at - center;
        // A point at the centre has no direction, so nothing is drawn.
        if (pull.LengthSquared() <= 1e-4f) return null;

        Rect2 area = MarkerArea.Grow(-size);
        // The smaller axis distance is where the ray first leaves the area; pull·ray lands exactly
        // on that edge.
        float ray = Mathf.Min(
            EdgeDistance(center.X, pull.X, area.Position.X, area.End.X),
            EdgeDistance(center.Y, pull.Y, area.Position.Y, area.End.Y)
        );
        // Converted back to world because DrawMarker takes world coordinates.
        Vector2 world = ScreenToWorld(center + pull * ray);
        DrawMarker(world, yaw, size, colour);
        return world;
    }

    /// <summary>Distance from a point along an axis to a band's edge (MaxValue along zero).</summary>
    private static float EdgeDistance(float from, float direction, float low, float high) =>
        direction == 0f ? float.MaxValue : ((direction > 0f ? high : low) - from) / direction;

    /// <summary>A name centred under a marker, over a drop shadow.</summary>
    private void DrawName(Vector2 world, float size, string name)
    {
        if (string.IsNullOrEmpty(name)) return;

        Font font = UiKit.FontHud ?? ThemeDB.FallbackFont;
        Vector2 at = WorldToScreen(world);
        float width = font.GetStringSize(name, HorizontalAlignment.Left, -1, 16).X;
        // Centred horizontally, and placed below the marker by its size plus a gap so text clears
        // the arrow.
        Vector2 origin = new(at.X - width * 0.5f, at.Y + size + 14f);
        // The shadow is the same text offset one pixel down-right, drawn first so the ink sits on
        // top.
        DrawString(
            font, origin + Vector2.One, name, HorizontalAlignment.Left, -1, 16,
            NameShadow
        );
        DrawString(font, origin, name, HorizontalAlignment.Left, -1, 16, NameInk);
    }

    /// <summary>A stable, distinct hue per peer — the same id paints the same colour anywhere.</summary>
    public static Color ColourFor(long peerId) =>
        Color.FromHsv((float)Mathf.PosMod(peerId * 0.61803399, 1.0), 0.62f, 1f);

    /// <summary>
    /// A filled disc with a dark edge — the mark on the map and in the group bar.
    /// </summary>
    protected void DrawPip(Vector2 world, Color colour, float radius)
    {
        Vector2 at = WorldToScreen(world);
        DrawCircle(at, radius, colour);
        // Twelve segments are enough for a small pip's outline.
        DrawArc(at, radius, 0f, Mathf.Tau, 12, MarkerEdge, 1f, true);
    }
}
