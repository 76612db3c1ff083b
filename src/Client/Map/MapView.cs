using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// World-to-screen machinery shared by the full map and the wrist and panel maps, which
/// all show the same world through different frames. The difference is entirely where the
/// control is and how large. Everything drawn with <see cref="WorldToScreen"/> and measured
/// with <c>MetresPerPixel</c> comes out the same in every frame, so no marker or label needs
/// to know which view it is on.
/// </summary>
public abstract partial class MapView : Control
{
    public MapTiles? Tiles { get; set; }
    public GameSession? Session { get; set; }
    public PlayerController? Body { get; set; }

    protected float MetresPerPixel { get; set; } = 2f;
    protected Vector2 Centre { get; set; } = Vector2.Zero;

    /// <summary>
    /// Scratch list reused by PrefetchRing on every ground redraw, so the ring is not reallocated
    /// each time.
    /// </summary>
    private readonly List<Vector2I> _ring = new();
    /// <summary>
    /// Shared by DrawArrow and the GPS diamond. Both fill them and use them within one call, so
    /// reusing them between calls is harmless.
    /// </summary>
    private readonly Vector2[] _poly4 = new Vector2[4];
    private readonly Vector2[] _poly5 = new Vector2[5];
    /// <summary>
    /// Scratch list filled by CollectPeers. Both DrawPeers and PlacePeerMarks clear it before they
    /// use it.
    /// </summary>
    private readonly List<(long peer, Node3D who, Vector2 at, float yaw, Color colour)> _peers = new();
    /// <summary>
    /// One node per peer id, kept between frames. An entry goes away only once its peer is no
    /// longer in Session.Bodies.
    /// </summary>
    private readonly Dictionary<long, ArrowMark> _peerMarks = new();
    private readonly HashSet<long> _peersPlaced = new();
    /// <summary>
    /// Departed ids are gathered here and removed after the loop, because a Dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private readonly List<long> _peersGone = new();

    /// <summary>The terrain, drawn once into a layer of its own beneath everything else.</summary>
    /// <remarks>
    /// Done every frame it repainted ground the map was not moving over; the layer is only
    /// redrawn when <see cref="SyncGroundLayer"/> finds something it shows has changed.
    /// </remarks>
    public Control? GroundLayer { get; private set; }

    /// <summary>
    /// What the ground layer's tiles look like, so a redraw is asked for only when one of
    /// them would: a new tile arriving, the view moving or zooming, or the dungeon's
    /// exploration. Nothing else the map draws — a marker moving, the clock, a player
    /// stepping — changes the ground.
    /// </summary>
    private Vector2 _lastGroundCentre = new(float.NaN, float.NaN);
    /// <summary>
    /// NaN never equals itself, so until the first redraw records real values, the centre, scale
    /// and size comparisons in SyncGroundLayer always count as a change.
    /// </summary>
    private float _lastGroundScale = float.NaN;
    private Vector2 _lastGroundSize = new(float.NaN, float.NaN);
    /// <summary>
    /// Set to ulong.MaxValue rather than zero, because zero is the revision SyncGroundLayer itself
    /// reports when there are no tiles or the view is above ground.
    /// </summary>
    private ulong _lastGroundTileRev = ulong.MaxValue;
    private ulong _lastGroundExploredRev = ulong.MaxValue;
    private (int slot, int floor) _lastGroundDungeonKey = (-1, -1);
    private bool _lastGroundDungeon;
    private bool _lastGroundComplete;
    private bool _lastGroundVisible;

    public override void _Ready()
    {
        base._Ready();
        // Shown behind the parent, so the terrain lies under everything this view draws in its own
        // _Draw. Ignoring the mouse lets clicks reach the view.
        GroundLayer = new Control
        {
            Name = "GroundLayer",
            MouseFilter = MouseFilterEnum.Ignore,
            ShowBehindParent = true,
        };
        GroundLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        GroundLayer.Draw += OnGroundLayerDraw;
        AddChild(GroundLayer);
        // Added after GroundLayer, so among the children drawn behind the parent the fog comes
        // over the terrain. It stays hidden until UpdateFog finds a MapFog.
        _fogOverlay = new ColorRect
        {
            Name = "FogOverlay",
            MouseFilter = MouseFilterEnum.Ignore,
            ShowBehindParent = true,
            Visible = false,
        };
        _fogMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/MapFog.gdshader") };
        _fogOverlay.Material = _fogMaterial;
        _fogOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_fogOverlay);
    }

    /// <summary>The backing every view provides, and the only thing the ground is allowed to be over.</summary>
    protected virtual void DrawBackground(CanvasItem canvas) { }

    private void OnGroundLayerDraw()
    {
        if (GroundLayer is null)
            return;
        DrawBackground(GroundLayer);
        GroundLayer.DrawRect(new Rect2(Vector2.Zero, Size), Backing);
        // Underground the floor plan replaces the terrain. Surface fog means nothing there, and no
        // tiles are waited on, so the ground counts as complete.
        if (DrawDungeonGround(GroundLayer))
        {
            if (_fogOverlay is not null) _fogOverlay.Visible = false;
            _lastGroundComplete = true;
            return;
        }
        UpdateFog();
        // With no tile source there is nothing pending, and the ground is as complete as it will
        // get.
        if (Tiles is null)
        {
            _lastGroundComplete = true;
            return;
        }
        // Tries the mid level and up to FallbackLevels coarser ones, never beyond level 7, and
        // shows the first that is complete. For example, with mid 3 the limit is 5: if 3 and 4
        // both have holes, shown becomes 5 whether or not 5 is complete.
        int mid = MapTiles.LevelFor(MetresPerPixel);
        int blend = Math.Min(mid + FallbackLevels, 7);
        int shown = mid;
        for (; shown < blend && !IsLevelComplete(shown); shown++) { }
        // Drawn coarsest first, so each finer level paints over it and the coarse one shows only
        // through the finer one's holes.
        for (int level = shown; level >= mid; level--)
            DrawLevel(level, GroundLayer);
        PrefetchRing(mid);
        var labelFont = UiKit.FontUiBold ?? UiKit.FontHud ?? ThemeDB.FallbackFont;
        MilitaryGrid.Draw(GroundLayer, Size, Centre, MetresPerPixel, labelFont);
        // Only a fully textured mid level is complete. Until then SyncGroundLayer keeps asking for
        // redraws, so finer tiles replace the fallback as they arrive.
        _lastGroundComplete = shown == mid;
    }

    /// <summary>
    /// Whether the level's on-screen tiles are all textured, so a coarser level need not
    /// be drawn behind it. A level with a hole in it, or one whose tiles have not been
    /// fetched yet, counts as incomplete: the levels are <b>nested</b>, so they line up
    /// with no seam and the coarse one only has to show through where the fine one has
    /// nothing.
    /// </summary>
    private bool IsLevelComplete(int level)
    {
        // With no tile source nothing can be fetched, so nothing is waited on.
        if (Tiles is null)
            return true;
        var topLeft = ScreenToWorld(Vector2.Zero);
        var bottomRight = ScreenToWorld(Size);
        // The tiles under the two screen corners bound an inclusive range, and every tile in it is
        // at least partly on screen.
        Vector2I first = MapTiles.TileAt(level, (float)topLeft.X, (float)topLeft.Y);
        Vector2I last = MapTiles.TileAt(level, (float)bottomRight.X, (float)bottomRight.Y);
        int drawn = 0;
        for (int ty = first.Y; ty <= last.Y; ty++)
            for (int tx = first.X; tx <= last.X; tx++)
            {
                if (drawn++ >= MaxTilesPerPass)
                    return true;   // too many to check this frame; draw what we have and finish later
                if (!Tiles.HasReady(level, tx, ty))
                    return false;
            }
        return true;
    }

    /// <summary>
    /// The keyboard's zoom step for this frame: below one for zooming in, above one for
    /// zooming out, and one when neither key was just pressed.
    /// </summary>
    public static float ZoomKeyFactor()
    {
        int dir = 0;
        // The HasAction checks stop Input from reporting an unknown action when these are not
        // defined. If both keys are pressed in the same frame, they cancel out to one.
        if (InputMap.HasAction(Interned.Name(ZoomInAction)) && Input.IsActionJustPressed(Interned.Name(ZoomInAction)))
            dir--;
        if (InputMap.HasAction(Interned.Name(ZoomOutAction)) && Input.IsActionJustPressed(Interned.Name(ZoomOutAction)))
            dir++;
        // For example, zooming in gives 1.25^-1 = 0.8 and zooming out gives 1.25.
        return dir != 0 ? MathF.Pow(ZoomStep, dir) : 1f;
    }

    public const string ZoomInAction = "map_zoom_in";

    public const string ZoomOutAction = "map_zoom_out";

    public const float ZoomStep = 1.25f;

    /// <summary>
    /// How far past the mid level to look for a coarser one to show through where the
    /// finer one is not complete yet.
    /// </summary>
    private const int FallbackLevels = 2;

    /// <summary>How many tiles one pass draws, checks or prefetches at most.</summary>
    private const int MaxTilesPerPass = 240;

    /// <summary>The fog shader's material.</summary>
    private ShaderMaterial? _fogMaterial;

    /// <summary>The overlay the fog shader draws into.</summary>
    private ColorRect? _fogOverlay;
    private MapFog? _cachedFog;

    protected MapFog? GetMapFog()
    {
        // The node can be freed or taken out of the tree between frames, so the cached one is
        // checked before it is reused.
        if (_cachedFog is not null && GodotObject.IsInstanceValid(_cachedFog)
            && _cachedFog.IsInsideTree())
            return _cachedFog;
        _cachedFog = Session?.LocalClient?.GetNodeOrNull<MapFog>(Interned.Path("MapFog"));
        return _cachedFog;
    }

    /// <summary>
    /// Whether anything the ground layer shows has changed since it was last painted, and if
    /// so asking for one. Called where the views' own bookkeeping already runs, so a frame on
    /// which nothing moved pays for a look at a handful of values instead of a screen of tiles.
    /// </summary>
    protected void SyncGroundLayer()
    {
        if (GroundLayer is null)
            return;
        // Read once, because every access to Dungeon looks the position up again.
        var dungeon = Dungeon;
        // The fog shader is drawn into the overlay, so it has to be kept up to date even
        // when the layer itself is not redrawn.
        if (dungeon is null)
            UpdateFog();
        else if (_fogOverlay is not null && _fogOverlay.Visible)
            _fogOverlay.Visible = false;
        // A hidden layer is not repainted. Clearing _lastGroundVisible makes the first visible
        // call redraw whatever changed in the meantime.
        if (!GroundLayer.IsVisibleInTree())
        {
            // Catch up once on becoming visible again; until then it is not on screen at all.
            _lastGroundVisible = false;
            return;
        }
        var key = dungeon is { } d ? (d.slot, d.floor) : (-1, -1);
        ulong tileRev = Tiles?.Revision ?? 0;
        // Above ground this is held at 0, so revealing a dungeon never forces a surface repaint.
        ulong exploredRev = dungeon is not null ? ExploredRevision : 0;
        bool changed = !_lastGroundVisible || !_lastGroundComplete
            || (dungeon is not null) != _lastGroundDungeon || key != _lastGroundDungeonKey
            || exploredRev != _lastGroundExploredRev || tileRev != _lastGroundTileRev
            || Centre != _lastGroundCentre || MetresPerPixel != _lastGroundScale
            || Size != _lastGroundSize
            // Tiles still on their way: ask again next time.
            || (dungeon is null && (Tiles?.PendingCount ?? 0) > 0);
        if (!changed)
            return;
        // Recorded only when a redraw is queued, so the next comparison is against what was
        // actually painted.
        _lastGroundVisible = true;
        _lastGroundCentre = Centre;
        _lastGroundScale = MetresPerPixel;
        _lastGroundSize = Size;
        _lastGroundTileRev = tileRev;
        _lastGroundExploredRev = exploredRev;
        _lastGroundDungeonKey = key;
        _lastGroundDungeon = dungeon is not null;
        GroundLayer.QueueRedraw();
    }

    // The shader's uniform names, resolved once rather than allocated (and re-interned) on every frame it runs.
    private static readonly StringName ParamBackingColor = "backing_color";
    private static readonly StringName ParamBoundsMax = "bounds_max";
    private static readonly StringName ParamBoundsMin = "bounds_min";
    private static readonly StringName ParamFogTexture = "fog_texture";
    private static readonly StringName ParamFogLayers = "fog_layers";
    private static readonly StringName ParamMapCenter = "map_center";
    private static readonly StringName ParamMetresPerPixel = "metres_per_pixel";
    private static readonly StringName ParamScreenSize = "screen_size";
    private static readonly StringName ParamTimeOffset = "time_offset";

    /// <summary>Updates the fog shader with the current view.</summary>
    private void UpdateFog()
    {
        var fog = GetMapFog();
        // Without a MapFog the overlay is hidden and the terrain shows unfogged.
        if (fog is null)
        {
            if (_fogOverlay is not null) _fogOverlay.Visible = false;
            return;
        }
        if (_fogOverlay is not null) _fogOverlay.Visible = true;
        var tex = fog.FogTexture;
        if (tex is not null)
        {
            _fogMaterial!.SetShaderParameter(ParamFogTexture, tex);
            _fogMaterial.SetShaderParameter(ParamFogLayers, fog.FogLayers);
            _fogMaterial.SetShaderParameter(ParamBoundsMin, fog.FogBoundsMin);
            _fogMaterial.SetShaderParameter(ParamBoundsMax, fog.FogBoundsMax);
        }
        else
        {
            _fogMaterial!.SetShaderParameter(ParamBoundsMin, Vector2.Zero);
            _fogMaterial.SetShaderParameter(ParamBoundsMax, Vector2.Zero);
        }
        // The view parameters change with every pan and zoom, so they are pushed on every call.
        // The time value is engine uptime in seconds, so 90500 ms becomes 90.5.
        _fogMaterial.SetShaderParameter(ParamScreenSize, Size);
        _fogMaterial.SetShaderParameter(ParamMapCenter, Centre);
        _fogMaterial.SetShaderParameter(ParamMetresPerPixel, MetresPerPixel);
        _fogMaterial.SetShaderParameter(ParamBackingColor, Backing);
        _fogMaterial.SetShaderParameter(ParamTimeOffset, Time.GetTicksMsec() / 1000f);
    }

    /// <summary>Draws the tiles of one level that cover the current view.</summary>
    private void DrawLevel(int level, CanvasItem canvas)
    {
        // World metres covered by one tile at this level.
        float span = MapTiles.SpanOf(level);
        Vector2 first = ScreenToWorld(Vector2.Zero);      // top left
        Vector2 last = ScreenToWorld(Size);                // bottom right
        Vector2I firstTile = MapTiles.TileAt(level, (float)first.X, (float)first.Y);
        Vector2I lastTile = MapTiles.TileAt(level, (float)last.X, (float)last.Y);
        int drawn = 0;
        for (int ty = firstTile.Y; ty <= lastTile.Y; ty++)
            for (int tx = firstTile.X; tx <= lastTile.X; tx++)
            {
                if (drawn++ >= MaxTilesPerPass)
                    return;
                var tex = Tiles!.Get(level, tx, ty);
                // A missing tile is left empty, and a coarser level drawn beneath shows through.
                if (tex is null)
                    continue;
                // Snapped to whole pixels: with FilterLinear a fractional origin blends
                // adjacent tiles at their seams, which is the faint grid lines between them.
                // Floor of the far corner keeps adjacent tiles exactly touching, so no gap
                // opens between them with the integer part of the origin.
                Vector2 position = WorldToScreen(new Vector2(tx * span, ty * span));
                Vector2 far = WorldToScreen(new Vector2((tx + 1) * span, (ty + 1) * span));
                float left = MathF.Floor((float)position.X);
                float top = MathF.Floor((float)position.Y);
                float farX = MathF.Floor((float)far.X);
                float farY = MathF.Floor((float)far.Y);
                // Both corners are floored, so one tile ends exactly where the next begins. For
                // example, a tile spanning x 10.6 to 74.3 becomes left 10 and width 64, and the
                // next tile starts at 74. The minimum of 1 keeps a tile visible when it is less
                // than a pixel across.
                canvas.DrawTextureRect(tex,
                    new Rect2(left, top,
                        MathF.Max(1f, farX - left), MathF.Max(1f, farY - top)), false);
            }
    }

    /// <summary>
    /// Starts loading the tiles around the wanted level, so that a tile the user is about
    /// to move onto is already textured when they get there.
    /// </summary>
    private void PrefetchRing(int level)
    {
        Vector2 first = ScreenToWorld(Vector2.Zero);
        Vector2 last = ScreenToWorld(Size);
        RingAround(MapTiles.TileAt(level, (float)first.X, (float)first.Y), MapTiles.TileAt(level, (float)last.X, (float)last.Y), _ring);
        int prefetched = 0;
        foreach (var tile in _ring)
        {
            if (prefetched++ >= MaxTilesPerPass)
                return;
            // The returned texture is ignored. The call is made for the load it starts.
            Tiles!.Get(level, tile.X, tile.Y);
        }
    }

    /// <summary>A cleared list, filled with the tiles one tile outside the first-to-last rectangle.</summary>
    internal static void RingAround(Vector2I first, Vector2I last, List<Vector2I> ring)
    {
        // For example, a view spanning tiles (0,0) to (2,1) gets the border of (-1,-1) to (3,2):
        // 5×4 − 3×2 = 14 tiles. A single-tile view gets 8.
        ring.Clear();
        first -= Vector2I.One;
        last += Vector2I.One;
        for (int ty = first.Y; ty <= last.Y; ty++)
        {
            bool edge = ty == first.Y || ty == last.Y;
            for (int tx = first.X; tx <= last.X; tx++)
                if (edge || tx == first.X || tx == last.X)
                    ring.Add(new Vector2I(tx, ty));
        }
    }

    /// <summary>Converts a world position into this control's screen space.</summary>
    protected Vector2 WorldToScreen(Vector2 world)
        => (world - Centre) / MetresPerPixel + Size * 0.5f;

    /// <summary>Converts a screen position back into world space.</summary>
    protected Vector2 ScreenToWorld(Vector2 screen)
        => (screen - Size * 0.5f) * MetresPerPixel + Centre;

    /// <summary>
    /// Draws a position marker: an arrow, which is how the rest of the UI points at a
    /// direction, filled in the player's colour and outlined so it reads over the map.
    /// The arrow points along <paramref name="yaw"/>.
    /// </summary>
    protected void DrawMarker(Vector2 world, float yaw, float size, Color? fill = null)
        => DrawArrow(this, WorldToScreen(world), new Vector2(-MathF.Sin(yaw), -MathF.Cos(yaw)), size, fill ?? MarkerFill, _poly4, _poly5);

    /// <summary>Draws an arrow — triangle plus tail notch — about <paramref name="at"/>.</summary>
    private static void DrawArrow(CanvasItem canvas, Vector2 at, Vector2 forward, float size, Color fill,
        Vector2[] poly4, Vector2[] poly5)
    {
        // Side is forward turned a quarter. The tip is at +size, the wings at −0.6 back and ±0.62
        // out, and the tail notch at −0.22 back.
        Vector2 side = new(-forward.Y, forward.X);
        poly4[0] = at + forward * size;
        poly4[1] = at - forward * size * 0.6f + side * size * 0.62f;
        poly4[2] = at - forward * size * 0.22f;
        poly4[3] = at - forward * size * 0.6f - side * size * 0.62f;
        CanvasShapes.FillFan(canvas, poly4, fill);
        // The four at once, so the outline closes: its colour is constant, so nothing is
        // lost by batching it.
        poly5[0] = poly4[0];
        poly5[1] = poly4[1];
        poly5[2] = poly4[2];
        poly5[3] = poly4[3];
        poly5[4] = poly4[0];
        // The outline never exceeds 1.5 px and thins with small arrows. At size 4 it is 1.08 px.
        canvas.DrawPolyline(poly5, MarkerEdge, Math.Min(1.5f, size * 0.27f), true);
    }

    // --------------------------------------------------------------- peers & names

    /// <summary>The area a marker lives in: the view's own bounds unless a view narrows it.</summary>
    protected virtual Rect2 MarkerArea => new(Vector2.Zero, Size);

    /// <summary>How far past the view's edge a marker may sit and still be drawn.</summary>
    private const float MarkerMargin = 24f;

    /// <summary>
    /// Other players. With <paramref name="clampToEdge"/> those off the map are pinned to its
    /// rim in their direction rather than left where a screen point can no longer place them,
    /// so the marker keeps its heading, reads as a player, and still says which way to go.
    /// </summary>
    protected void DrawPeers(float localSize, bool withNames, bool clampToEdge = false)
    {
        float peerSize = localSize * PeerMarkerScale;
        // 24 px of slack on every side, so an arrow whose centre is just off the edge still draws
        // its visible part instead of popping out.
        var area = new Rect2(new Vector2(-MarkerMargin, -MarkerMargin), Size + Vector2.One * MarkerMargin * 2f);

        _peers.Clear();
        CollectPeers(_peers);
        foreach (var (_, who, at, peerYaw, colour) in _peers)
        {
            if (clampToEdge)
            {
                // drawnSize is the edge size when the marker was pinned, so the name sits under
                // the arrow as it was actually drawn.
                var placed = DrawMarkerOrEdge(at, peerYaw, peerSize, localSize * EdgeMarkerScale, colour, out float drawnSize);
                if (withNames && placed is { } p)
                    DrawName(p, drawnSize, GameSession.DisplayNameOf(who));
            }
            else if (area.HasPoint(WorldToScreen(at)))
            {
                DrawMarker(at, peerYaw, peerSize, colour);
                if (withNames)
                    DrawName(at, peerSize, GameSession.DisplayNameOf(who));
            }
        }
    }


    /// <summary>
    /// Collects the other peers who share this map's place, where they are and how they should be
    /// drawn, in a form each view can either draw at once or hand to reused nodes — see
    /// <see cref="DrawPeers"/> and <see cref="PlacePeerMarks"/>. Same instance as the local player,
    /// or skipped. In team play a peer is skipped unless <see cref="TeamColors.Reveal"/> shows them,
    /// and colour comes from the team. The local player and their body are skipped.
    /// </summary>
    private void CollectPeers(List<(long, Node3D, Vector2, float, Color)> into)
    {
        if (Session is null)
            return;
        long myId = NetworkService.Instance.LocalPeerId;
        var rules = TeamField.Current;
        foreach (var (peerId, walker) in Session.Bodies)
        {
            // The local player is skipped both by id and by body, and freed nodes are skipped too.
            if (peerId == myId || ReferenceEquals(walker, Body) || !GodotObject.IsInstanceValid(walker))
                continue;
            if (rules is not null && !TeamColors.Reveal(rules.Rules, rules.SameTeam(myId, peerId)))
                continue;
            var global = walker.GlobalPosition;
            if (!SharesPlace(global))
                continue;
            // Bodies that are not PlayerControllers have no view yaw and point straight up.
            float peerYaw = walker is PlayerController pc ? pc.ViewYaw : 0f;
            // With no teams, or only one, every peer gets a hue of their own. Otherwise they take
            // their team's colour.
            Color colour = rules is null || rules.Rules.Teams <= 1
                ? ColourFor(peerId)
                : TeamColors.Of(rules.TeamOf(peerId));
            // World X and Z map onto the map's two axes.
            into.Add((peerId, walker, new Vector2(global.X, global.Z), peerYaw, colour));
        }
    }

    /// <summary>
    /// Moves the other players' marks to where <see cref="PlaceMarkerOrEdge"/> puts them: a
    /// stable node per player, reused frame to frame, each redrawn only when its size or colour
    /// changes. A player still in the session but off this map's place is hidden; one who has
    /// left has their mark freed.
    /// </summary>
    protected void PlacePeerMarks(Control layer, float localSize)
    {
        float peerSize = localSize * PeerMarkerScale;
        _peers.Clear();
        CollectPeers(_peers);
        _peersPlaced.Clear();
        foreach (var (peerId, _, at, peerYaw, colour) in _peers)
        {
            // Unlike DrawMarkerOrEdge, this returns a screen position, and it is what the node is
            // moved to.
            var drawn = PlaceMarkerOrEdge(at, peerSize, localSize * EdgeMarkerScale, out float drawnSize);
            // A peer who could not be placed is left out of _peersPlaced, so the loop below treats
            // them like one on another place.
            if (drawn is not { } p)
                continue;
            // A mark freed from outside is rebuilt rather than reused.
            if (!_peerMarks.TryGetValue(peerId, out var mark) || !GodotObject.IsInstanceValid(mark))
            {
                mark = new ArrowMark(drawnSize, colour) { Name = $"Peer{peerId}" };
                layer.AddChild(mark);
                _peerMarks[peerId] = mark;
            }
            mark.Place(p, peerYaw, drawnSize, colour);
            mark.Visible = true;
            _peersPlaced.Add(peerId);
        }
        _peersGone.Clear();
        foreach (var (peerId, mark) in _peerMarks)
        {
            if (_peersPlaced.Contains(peerId))
                continue;
            if (GodotObject.IsInstanceValid(mark) && Session?.Bodies.ContainsKey(peerId) == true)
            {
                // Their character is still here, only off this map's place: a portal away,
                // an instance away. Take it down and they come back when the reason stops.
                mark.Visible = false;
                continue;
            }
            if (GodotObject.IsInstanceValid(mark))
                mark.QueueFree();
            _peersGone.Add(peerId);
        }
        foreach (long gone in _peersGone)
            _peerMarks.Remove(gone);
    }

    /// <summary>
    /// Draws a marker, or — when the point lies off the marker area — the same marker on the
    /// area's rim in its direction, so it says where the thing is. Returns where it was drawn
    /// in world space, so the name label can follow it.
    /// </summary>
    protected Vector2? DrawMarkerOrEdge(Vector2 world, float yaw, float size, float edgeSize, Color? fill, out float drawnSize)
    {
        // The area is shrunk by the marker's size, so a marker drawn in place, or pinned to the
        // rim, stays wholly inside it.
        var area = MarkerArea.Grow(-size);
        var screen = WorldToScreen(world);
        if (area.HasPoint(screen))
        {
            drawnSize = size;
            DrawMarker(world, yaw, size, fill);
            return world;
        }
        drawnSize = edgeSize;
        // EdgePoint is in screen space. DrawEdgeMarker converts it back, so this method always
        // returns world space.
        return DrawEdgeMarker(screen, yaw, edgeSize, fill ?? MarkerFill);
    }

    /// <summary>
    /// Works out where <see cref="DrawMarkerOrEdge"/> would put it, in screen space, without
    /// drawing it, for the views that keep a node per marker and move it instead — see
    /// <see cref="PlacePeerMarks"/>. Null when the point is dead centre and has no direction.
    /// </summary>
    protected Vector2? PlaceMarkerOrEdge(Vector2 world, float size, float edgeSize, out float placedSize)
    {
        var screen = WorldToScreen(world);
        var area = MarkerArea.Grow(-size);
        if (area.HasPoint(screen))
        {
            placedSize = size;
            return screen;
        }
        placedSize = edgeSize;
        return EdgePoint(screen, edgeSize);
    }

    /// <summary>Draws a marker where <see cref="EdgePoint"/> pins it and returns its world position. Null when the point has no direction.</summary>
    private Vector2? DrawEdgeMarker(Vector2 at, float yaw, float size, Color colour)
    {
        if (EdgePoint(at, size) is not { } edge)
            return null;
        var world = ScreenToWorld(edge);
        DrawMarker(world, yaw, size, colour);
        return world;
    }

    /// <summary>Where along <c>at</c>'s own direction the rim is. Null when the point is dead centre and has no direction.</summary>
    private Vector2? EdgePoint(Vector2 at, float size)
    {
        var centre = Size * 0.5f;
        var dir = at - centre;
        // A direction shorter than 0.01 px is treated as none.
        if (dir.LengthSquared() <= 0.0001f)
            return null;
        var area = MarkerArea.Grow(-size);
        // The nearer axis boundary wins, so the point stops on the first edge it meets. For
        // example, with centre (200,150), the point at (600,150) and the area spanning x 10–390,
        // reach is min(190/400, MaxValue) = 0.475, which gives (390,150).
        float reach = Math.Min(EdgeDistance((float)centre.X, (float)dir.X, (float)area.Position.X, (float)area.End.X),
            EdgeDistance((float)centre.Y, (float)dir.Y, (float)area.Position.Y, (float)area.End.Y));
        return centre + dir * reach;
    }

    /// <summary>Parameter along <c>direction</c> from <c>from</c> to the nearer boundary line of one axis.</summary>
    private static float EdgeDistance(float from, float direction, float low, float high)
    {
        // Movement that is still along one axis never meets that axis's edges. MaxValue makes the
        // other axis decide the Min.
        if (direction == 0f)
            return float.MaxValue;
        return ((direction > 0f ? high : low) - from) / direction;
    }
    /// <summary>
    /// Draws the sighted monoliths, with the root network beneath them. With
    /// <paramref name="clampToEdge"/> those off the map are pinned to its rim.
    /// </summary>
    protected void DrawMonoliths(float size, bool withNames, bool clampToEdge)
    {
        if (InDungeon)
            return;
        // Drawn before the sighted-monolith check, so the network shows even with none sighted and
        // lies beneath the spires.
        DrawRootThread(size);
        var log = MonolithLog.Current;
        if (log is null || log.Count == 0)
            return;

        var area = new Rect2(new(-MarkerMargin, -MarkerMargin), Size + Vector2.One * MarkerMargin * 2f);
        foreach (var monolithId in log.Sighted)
        {
            var (x, z) = monolithId.Centre;
            var world = new Vector2(x, z);
            var at = WorldToScreen(world);
            if (!clampToEdge)
            {
                if (!area.HasPoint(at))
                    continue;
                DrawSpire(at, size);
            }
            else
            {
                var area2 = MarkerArea.Grow(-size);
                if (area2.HasPoint(at))
                    DrawSpire(at, size);
                else if (DrawEdgeSpire(at, size * EdgeMarkerScale) is { } edge)
                    at = edge;
                else
                    continue;
            }
            if (withNames)
                DrawNameAt(at, size, "Monolith");
        }
    }

    /// <summary>
    /// The Root Network: every open edge, and every deep node once attuned. The
    /// thread is thin and faint — a quiet connective tissue, not a route.
    /// </summary>
    private void DrawRootThread(float size)
    {
        var field = RootField.Current;
        // Nothing is drawn until at least one edge is open or a node attuned.
        if (field?.Network is not { } network || (field.OpenCount == 0 && field.AttunedCount == 0))
            return;
        // At least 1.5 px wide, so the thread stays visible when zoomed far out.
        float line = Mathf.Max(1.5f, size * 0.16f);
        foreach (var e in network.Edges)
        {
            if (!field.IsOpen(e.Id) || !network.TryGetNode(e.A, out var na) || !network.TryGetNode(e.B, out var nb))
                continue;
            DrawLine(WorldToScreen(new Vector2(na.Position.X, na.Position.Z)),
                WorldToScreen(new Vector2(nb.Position.X, nb.Position.Z)), RootThread, line, true);
        }
        var area = new Rect2(Vector2.Zero, Size);
        foreach (var node in network.Nodes)
        {
            if (!node.IsDeep || !field.IsAttuned(node.Id))
                continue;
            var at = WorldToScreen(new Vector2(node.Position.X, node.Position.Z));
            if (area.HasPoint(at))
                DrawSpire(at, size);
        }
    }

    private static readonly Color RootThread = new(0.25f, 0.85f, 0.95f, 0.8f);

    /// <summary>
    /// The settlements, as their icons scaled by kind, with their names beneath when asked.
    /// Cities are always drawn; hamlets and the rest only once the view is close enough that
    /// they are not noise. Hidden in a dungeon, where they are set in the surface's
    /// coordinates and so render in unrelated terrain.
    /// </summary>
    protected void DrawSettlements(float size, bool withNames)
    {
        if (InDungeon)
            return;
        var world = WorldRuntime.Current;
        if (world is null)
            return;
        var fog = GetMapFog();
        var area = new Rect2(Vector2.Zero, Size);
        var nameFont = UiKit.FontHud ?? ThemeDB.FallbackFont;

        foreach (var settlement in world.Field.Civil.Settlements)
        {
            bool city = SettlementKinds.IsCity(settlement.Kind);
            // Above 6 m per pixel, a 1000 px view already spans 6 km.
            if (!city && MetresPerPixel > 6f)
                continue;   // hamlet markers are pure noise at planet scale
            var world2 = new Vector2(settlement.X, settlement.Z);
            // Unexplored ground hides whole settlements, not just their lettering.
            if (fog is not null && !fog.IsRevealed(world2))
                continue;
            var at = WorldToScreen(world2);
            if (!area.HasPoint(at))
                continue;
            // Capitals are drawn largest, cities next, and every other kind smallest.
            float icon = settlement.Kind switch
            {
                SettlementKind.City => size * 2.2f,
                SettlementKind.Capital => size * 2.6f,
                _ => size * 1.7f,
            };
            DrawIcon(MapIcons.ForSettlement(settlement.Kind), at, icon, TownInk);
            if (!withNames)
                continue;
            int pointSize = UiKit.Px(city ? 20 : 15);
            string name = settlement.Name;
            var textSize = nameFont.GetStringSize(name, HorizontalAlignment.Left, -1f, pointSize);
            // Centred under the icon. The extra pointSize drops the baseline below the icon's
            // lower edge.
            var textPos = new Vector2(at.X - textSize.X * 0.5f, at.Y + icon * 0.5f + pointSize);
            // The one-pixel shadow is drawn first, so the ink sits on top of it.
            DrawString(nameFont, textPos + Vector2.One, name, HorizontalAlignment.Left, -1f, pointSize, NameShadow);
            DrawString(nameFont, textPos, name, HorizontalAlignment.Left, -1f, pointSize, TownInk);
        }
    }

    /// <summary>
    /// The last-known position of every vehicle the player has sighted, wreck or whole. One
    /// still in sight is drawn where it is now; one out of sight where it was last seen,
    /// faded, with how long ago that was.
    /// </summary>
    protected void DrawVehicles(float size, bool withNames)
    {
        if (InDungeon)
            return;                   // a surface position, meaningless inside a dungeon's grid
        var sightings = VehicleSightings.Current;
        if (sightings is null)
            return;
        var area = new Rect2(new Vector2(-MarkerMargin, -MarkerMargin), Size + Vector2.One * MarkerMargin * 2f);
        double now = Catchup.Now;
        foreach (var s in sightings.All)
        {
            var at = s.Position;
            float heading = s.Yaw;
            bool current = sightings.InSight(s.Id);
            if (current)
            {
                // The vehicle itself when it is a live body; otherwise its field record.
                var field = VehicleField.Current;
                if (field?.FindActive(s.Id) is { } live && GodotObject.IsInstanceValid(live))
                {
                    // A node outside the tree has no valid global transform, so its local one
                    // stands in.
                    at = live.IsInsideTree() ? live.GlobalPosition : live.Position;
                    heading = VehicleField.YawOf(live.IsInsideTree() ? live.GlobalBasis : live.Basis);
                }
                else if (field?.FindRecord(s.Id) is { } record)
                {
                    at = field.PositionOf(record);
                    heading = field.YawOf(record);
                }
            }
            var inView = WorldToScreen(new Vector2(at.X, at.Z));
            // A sighting whose spec is unknown is skipped, because there is no icon or name to
            // give it.
            if (!area.HasPoint(inView) || !VehicleSpec.Has(s.SpecId))
                continue;
            var spec = VehicleSpec.Get(s.SpecId);
            var fill = s.Whole ? VehicleFill : WreckFill;
            if (!current)
                fill = new Color(fill, 0.55f);   // a memory, not a sighting
            float icon = size * 2.2f;
            DrawIcon(MapIcons.ForVehicle(spec), inView, icon, fill, heading);
            if (!s.Whole)
                DrawIcon(MapIcons.Get("wreck"), inView + Vector2.One * icon * 0.28f,
                    icon * 0.55f, new Color(0.95f, 0.3f, 0.24f, fill.A));
            if (withNames)
            {
                string name = VehicleSpec.Get(s.SpecId).Name;
                string label = s.Whole ? name : $"{name} (wreck)";
                if (!current)
                {
                    string? ago = SeenAgo(now - s.Seen);
                    if (ago is not null)
                        label += $" · {ago}";
                }
                DrawNameAt(inView, size, label);
            }
        }
    }

    // The camps: team colour on a multi-team realm, warm amber otherwise; the names
    // ("Your camp", the team's name) are the other half of telling them apart.

    /// <summary>Warm amber, for the camps of an unteamed realm.</summary>
    protected static readonly Color CampInk = new(1f, 0.78f, 0.42f, 1f);

    protected void DrawCamps(float size, bool withNames)
    {
        if (InDungeon)
            return;
        var runtime = WorldRuntime.Current;
        if (runtime is null)
            return;
        var camps = CampSites.Of(runtime.Field);
        if (camps.Count == 0)
            return;
        var rules = TeamField.Current;
        // With no rules this is one team, so every camp counts as the player's own.
        int teams = rules?.Rules.Teams ?? 1;
        int myTeam = rules?.TeamOf(NetworkService.Instance.LocalPeerId) ?? 0;
        var fog = GetMapFog();
        var area = new Rect2(Vector2.Zero, Size);

        for (int i = 0; i < camps.Count; i++)
        {
            var camp = camps[i];
            var world2 = new Vector2(camp.Centre.X, camp.Centre.Z);
            // A player on team 0 is treated as team 1. Their own camp shows even on unrevealed
            // ground.
            bool mine = teams <= 1 || camp.Team == Math.Max(myTeam, 1);
            if (!mine && fog is not null && !fog.IsRevealed(world2))
                continue;
            var at = WorldToScreen(world2);
            if (!area.HasPoint(at))
                continue;
            // A camp team beyond the realm's team count has no team colour and is drawn dim.
            Color ink = teams <= 1 ? CampInk : camp.Team <= teams ? TeamColors.Of(camp.Team) : UiKit.Dim;
            DrawIcon(MapIcons.Get("camp"), at, size * (mine ? 2.3f : 1.9f), ink);
            if (withNames)
                DrawNameAt(at, size, CampName(camp.Team, teams, myTeam));
        }
    }

    /// <summary>"Your camp", "<team> camp", or plain "Camp" on an unteamed realm.</summary>
    internal static string CampName(int campTeam, int teams, int myTeam)
        => teams > 1
            ? campTeam == Math.Max(myTeam, 1) ? "Your camp" : campTeam <= teams
                ? SessionRules.TeamName(campTeam) + " camp" : "Camp"
            : "Camp";

    /// <summary>
    /// The world's airfields on the planet map and the wrist, named with their runway.
    /// Only those on revealed ground, unless the player is flying.
    /// </summary>
    protected void DrawAirfields(float size, bool withNames)
    {
        if (InDungeon)
            return;
        var runtime = WorldRuntime.Current;
        if (runtime is null)
            return;
        var sites = AirfieldSites.Of(runtime.Field);
        if (sites.Count == 0)
            return;
        var seat = Session?.LocalClient?.Body?.CurrentSeat;
        // Flying is decided by the seated vehicle's spec kind: jet, helicopter or craft.
        bool piloting = seat?.Vehicle is { } v && VehicleSpec.Has(v.Record.SpecId)
            && VehicleSpec.Get(v.Record.SpecId).Kind is "jet" or "helicopter" or "craft";
        var fog = GetMapFog();
        var area = new Rect2(new Vector2(-MarkerMargin, -MarkerMargin), Size + Vector2.One * MarkerMargin * 2f);

        for (int i = 0; i < sites.Count; i++)
        {
            var site = sites[i];
            var worldPos = new Vector2(site.Centre.X, site.Centre.Z);
            // In an aircraft every airfield is shown, sighted or not:
            // an airfield is precisely what the aircraft are for.
            if (!piloting && fog is not null && !fog.IsRevealed(worldPos))
                continue;
            var at = WorldToScreen(worldPos);
            if (!area.HasPoint(at))
                continue;
            DrawIcon(MapIcons.Get("airfield"), at, size * 2.3f, AirfieldInk);
            if (withNames)
                DrawNameAt(at, size, $"{site.Name} ({site.RunwayLabel()})");
        }
    }

    /// <summary>Live hordes within <see cref="HordeShowRadius"/> of the local player, with their size.</summary>
    protected void DrawHordes(float size, bool withNames)
    {
        if (InDungeon)
            return;
        // The live list is empty until someone is near a horde, and the player body is
        // only fetched when there is something to range against.
        if (HordeWalkers.Live.Count == 0)
            return;
        var body = Session?.LocalClient?.Body;
        if (body is null || !body.IsInsideTree())
            return;
        var area = new Rect2(new Vector2(-MarkerMargin, -MarkerMargin), Size + Vector2.One * MarkerMargin * 2f);
        var player = new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z);
        foreach (var horde in HordeWalkers.Live)
        {
            // The range is measured from the player, not the view centre, so panning the map does
            // not bring distant hordes into view.
            if (horde.Position.DistanceTo(player) > HordeShowRadius)
                continue;
            var at = WorldToScreen(horde.Position);
            if (!area.HasPoint(at))
                continue;
            DrawIcon(MapIcons.Get("horde"), at, size * 2f, HordeFill);
            if (withNames)
                DrawNameAt(at, size, $"Horde ({horde.Count})");
        }
    }

    /// <summary>"seen 3 h ago" or "seen 2 d ago"; null under an hour.</summary>
    internal static string? SeenAgo(double seconds)
    {
        if (seconds < 3600d)
            return null;
        // For example, 10800 s gives "seen 3 h ago", 82800 s gives "seen 23 h ago", and 172800 s
        // is 48 h, which gives "seen 2 d ago".
        double hours = seconds / 3600d;
        return hours < 24d ? $"seen {hours:0} h ago" : $"seen {hours / 24d:0} d ago";
    }

    private static readonly Color Backing = new(0.07f, 0.09f, 0.11f, 1f);

    protected static readonly Color MarkerFill = new(0.98f, 0.86f, 0.35f, 1f);

    protected static readonly Color MarkerEdge = new(0.12f, 0.10f, 0.05f, 1f);

    private static readonly Color NameInk = new(0.96f, 0.97f, 0.98f, 1f);

    private static readonly Color NameShadow = new(0f, 0f, 0f, 0.85f);

    protected static readonly Color MonolithFill = new(1f, 0.68f, 0.24f, 1f);

    /// <summary>A quarter of the finest tile level's scale.</summary>
    protected static readonly float FinestScale = MapTiles.ScaleOf(0) / 4f;

    protected static readonly Color TownInk = new(0.96f, 0.92f, 0.82f, 1f);

    protected static readonly Color WreckFill = new(0.94f, 0.72f, 0.34f, 1f);

    protected static readonly Color VehicleFill = new(0.42f, 0.86f, 0.92f, 1f);

    protected static readonly Color HordeFill = new(0.86f, 0.24f, 0.22f, 1f);

    protected static readonly Color AirfieldInk = new(0.74f, 0.88f, 0.98f, 1f);

    private static readonly Color PlanBacking = new(0.03f, 0.038f, 0.05f, 1f);
    private static readonly Color PlanWall = new(0.50f, 0.68f, 0.76f, 0.85f);
    private static readonly Color PlanCorridor = new(0.22f, 0.30f, 0.36f, 1f);
    private static readonly Color PlanEntrance = new(0.22f, 0.42f, 0.48f, 1f);
    private static readonly Color PlanRoom = new(0.28f, 0.40f, 0.47f, 1f);
    private static readonly Color PlanDescent = new(0.52f, 0.37f, 0.15f, 1f);
    private static readonly Color PlanBoss = new(0.54f, 0.20f, 0.16f, 1f);
    private static readonly Color PlanAlcove = new(0.45f, 0.36f, 0.20f, 1f);
    private static readonly Color StairsInk = new(0.40f, 0.95f, 1f);
    private static readonly Color StairsDownInk = new(1f, 0.72f, 0.22f);
    private static readonly Color BossInk = new(1f, 0.35f, 0.20f);
    private static readonly Color BossExitLockedInk = new(0.68f, 0.26f, 0.24f);
    private static readonly Color BossExitActiveInk = new(0.22f, 1f, 0.8f);

    /// <summary>Explored cells of the map, keyed by floor: 96x96 booleans, ~9 KB per floor visited this session.</summary>
    private static readonly Dictionary<(int seed, int slot, int floor), bool[]> Explored = new();

    /// <summary>Bumped whenever a dungeon map's reveal changes, for the ground layer's redraw test.</summary>
    internal static ulong ExploredRevision { get; private set; }

    // ----------------------------------------------------------- the Taproot map

    /// <summary>
    /// Records the reveal around the player on the floor they are on. Explored knowledge
    /// persists — the map stays readable on the way back to the exit rather than going
    /// dark again.
    /// </summary>
    protected void UpdateDungeonExploration()
    {
        if (Body is null || !GodotObject.IsInstanceValid(Body)
            || DungeonAt(Body.GlobalPosition) is not { } at)
            return;
        // The reveal grid is in the chamber's local coordinates, so the body's position is made
        // local first.
        Reveal(at.layout, at.slot, TaprootChamber.ToLocal(at.chamber, Body.GlobalPosition), at.floor);
    }

    protected (int slot, int floor, DungeonLayout layout, Vector3 chamber)? Dungeon
    {
        get
        {
            if (Body is null || !GodotObject.IsInstanceValid(Body))
                return null;
            return DungeonAt(Body.GlobalPosition);
        }
    }

    /// <summary>The scale, in metres per pixel, the world map opens at below ground.</summary>
    public static float WorldMapZoom => WorldMapScreen.DungeonDefaultScale;

    /// <summary>Whether the body stands inside a dungeon level, where the surface layers are hidden.</summary>
    protected bool InDungeon => Dungeon is not null;


    /// <summary>The realm's name: underground the Taproot and the level within it, else the realm the player stands in.</summary>
    protected string RealmName
    {
        get
        {
            if (Dungeon is { } at)
                return at.layout.FloorCount > 1
                    ? $"The Taproot — Level {at.floor + 1}/{at.layout.FloorCount}"
                    : "The Taproot";
            if (Body is null || !GodotObject.IsInstanceValid(Body)
                || WorldRuntime.Current is not { } world)
                return string.Empty;
            var p = Body.GlobalPosition;
            return world.RealmAt((float)p.X, (float)p.Z).Name;
        }
    }

    /// <summary>Which dungeon level a position is inside, or null above ground.</summary>
    internal static (int slot, int floor, DungeonLayout layout, Vector3 chamber)? DungeonAt(Vector3 at)
    {
        if (WorldRuntime.Current is not { } world)
            return null;
        if (!TaprootChamber.TryAt(world.ChamberDistrictX, world.Seed, (float)at.X, (float)at.Z,
                out int slot, out int floor))
            return null;
        return (slot, floor, DungeonLayout.For(world.Seed, slot, floor),
            TaprootChamber.Centre(world.ChamberDistrictX, slot, floor));
    }

    /// <summary>Which instance of its realm a position is inside — 0 on the surface.</summary>
    /// <remarks>
    /// Two bodies share a place — and a marker between them means something — only when
    /// they are in the same instance.
    /// </remarks>
    internal static int InstanceOf(Vector3 at)
        => WorldRuntime.Current is { } world
            ? Math.Max(0, world.RealmAt((float)at.X, (float)at.Z).InstanceAt((float)at.X, (float)at.Z))
            : 0;

    private bool SharesPlace(Vector3 at)
    {
        // With no local body, only peers on the surface count as sharing the map.
        if (Body is not { } body || !GodotObject.IsInstanceValid(body))
            return InstanceOf(at) == 0;
        return SamePlace(at, body.GlobalPosition);
    }

    internal static bool SamePlace(Vector3 a, Vector3 b) => InstanceOf(a) == InstanceOf(b);

    /// <summary>
    /// Paints the interior in place of terrain: every explored open cell of the floor the
    /// player is on, coloured by what it is, with walls where the open space ends. Everything
    /// else is the same near-black as the page around it.
    /// </summary>
    private bool DrawDungeonGround(CanvasItem canvas)
    {
        if (Dungeon is not { } dungeon || Body is null)
            return false;
        var (slot, floor, layout, chamber) = dungeon;
        // Revealing during the draw marks the current spot even before UpdateDungeonExploration
        // runs. If it bumps ExploredRevision, SyncGroundLayer asks for one more redraw.
        var seen = Reveal(layout, slot, TaprootChamber.ToLocal(chamber, Body.GlobalPosition), floor);
        canvas.DrawRect(new Rect2(Vector2.Zero, Size), PlanBacking);
        const int side = 96;
        // Whole cells drawn at whole pixel sizes: with FilterLinear a square's fractional
        // edges blend its interior at the boundaries. Floored, adjacent cells tile exactly.
        float cellPx = 2f / MetresPerPixel;
        // Never below two pixels: fractional-size cells blend against the rock backing once
        // zoomed far enough out that one world cell is under a pixel, for every cell alike.
        float drawn = MathF.Max(2f, cellPx + 0.75f);
        // A wall line that grows with the cell, from one pixel to two and a half.
        float wallLine = Math.Clamp(cellPx * 0.22f, 1f, 2.5f);
        for (int rz = 0; rz < side; rz++)
            for (int rx = 0; rx < side; rx++)
            {
                if (!seen[rz * side + rx] || !layout.IsOpenCell(rx, rz))
                    continue;
                float lx = DungeonLayout.CentreOf(rx);
                float lz = DungeonLayout.CentreOf(rz);
                // CentreOf gives a cell's centre. Taking off one metre, half a cell, gives its
                // corner.
                var at = WorldToScreen(new Vector2(
                    chamber.X + lx - 1f,
                    chamber.Z + lz - 1f));
                // Cells whose square lies entirely off screen are skipped.
                if (at.X > Size.X || at.Y > Size.Y || at.X < -drawn || at.Y < -drawn)
                    continue;
                var colour = PlanCorridor;
                if (layout.IsRoomCell(rx, rz))
                {
                    int room = layout.RoomContaining(lx, lz);
                    // On any floor but the bottom, the boss room is drawn as the descent.
                    colour = room < 0 ? PlanRoom : layout.Rooms[room].Kind switch
                    {
                        DungeonRoomKind.Entrance => PlanEntrance,
                        DungeonRoomKind.Boss => layout.IsBottomFloor ? PlanBoss : PlanDescent,
                        DungeonRoomKind.Alcove => PlanAlcove,
                        _ => PlanRoom,
                    };
                }
                var cell = at.Floor();
                canvas.DrawRect(new Rect2(cell, new Vector2(drawn, drawn)), colour);
                // Below 1.5 px per cell there is no room for walls, so only the floor is drawn.
                if (cellPx >= 1.5f)
                {
                    // The walls are what this map is FOR: brighter stone than the corridor
                    // floor inside them, only where the space ends.
                    if (!layout.IsOpenCell(rx, rz - 1))
                        canvas.DrawRect(new Rect2(cell, new Vector2(drawn, wallLine)), PlanWall);
                    if (!layout.IsOpenCell(rx, rz + 1))
                        canvas.DrawRect(new Rect2(new Vector2(cell.X, cell.Y + drawn - wallLine), new Vector2(drawn, wallLine)), PlanWall);
                    if (!layout.IsOpenCell(rx - 1, rz))
                        canvas.DrawRect(new Rect2(cell, new Vector2(wallLine, drawn)), PlanWall);
                    if (!layout.IsOpenCell(rx + 1, rz))
                        canvas.DrawRect(new Rect2(new Vector2(cell.X + drawn - wallLine, cell.Y), new Vector2(wallLine, drawn)), PlanWall);
                }
            }
        return true;
    }

    /// <summary>
    /// Marks the cells around a position on a floor as explored — the whole room too when the
    /// position is in one, and the stairs on a first visit — and returns the floor's explored cells.
    /// </summary>
    internal static bool[] Reveal(DungeonLayout layout, int slot, Vector2 local, int floor = 0)
    {
        bool changed = false;
        // On a first visit the floor's grid is created, which counts as a change in itself, and
        // the stairs' surroundings are revealed with it.
        if (!Explored.TryGetValue((layout.Seed, slot, floor), out var seen))
        {
            seen = new bool[96 * 96];
            Explored[(layout.Seed, slot, floor)] = seen;
            changed = true;
            changed |= Fill(seen, layout.Stairs, SeenRadius);
        }
        changed |= Fill(seen, local, SeenRadius);
        int room = layout.RoomContaining((float)local.X, (float)local.Y);
        if (room >= 0)
        {
            // Covers the whole cavern at its widest.
            float radius = layout.Rooms[room].Radius * 1.32f + 4f;
            changed |= Fill(seen, layout.Rooms[room].Centre, radius);
        }
        if (changed)
            ExploredRevision++;
        return seen;
    }

    /// <summary>How far around the player the cells are marked explored.</summary>
    internal const float SeenRadius = 14f;

    /// <summary>Marks every cell whose centre is within the radius; true when any was newly marked.</summary>
    private static bool Fill(bool[] seen, Vector2 at, float radius)
    {
        const int side = 96;
        bool changed = false;
        // Cells are 2 m, so the radius in cells is rounded up. A radius of 14 checks at most a
        // 15×15 block, clipped to the grid.
        int span = (int)MathF.Ceiling(radius / 2f);
        int cx = DungeonLayout.CellOf((float)at.X), cz = DungeonLayout.CellOf((float)at.Y);
        float r2 = radius * radius;
        for (int rz = Math.Max(0, cz - span); rz <= Math.Min(side - 1, cz + span); rz++)
        {
            int row = rz * side;
            for (int rx = Math.Max(0, cx - span); rx <= Math.Min(side - 1, cx + span); rx++)
            {
                // Cells already marked are skipped, so changed reports only new marks.
                if (seen[row + rx])
                    continue;
                float dx = (float)(DungeonLayout.CentreOf(rx) - at.X);
                float dz = (float)(DungeonLayout.CentreOf(rz) - at.Y);
                if (dx * dx + dz * dz > r2)
                    continue;
                seen[row + rx] = true;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Test access to a floor's explored-cell count.</summary>
    internal static int ExploredCount(int seed, int slot, int floor = 0)
    {
        int count = 0;
        if (Explored.TryGetValue((seed, slot, floor), out var seen))
            foreach (bool cell in seen)
                count += cell ? 1 : 0;
        return count;
    }

    internal static void ForgetExplored()
    {
        Explored.Clear();
        // Bumped so every view's ground repaints without the dungeon reveal.
        ExploredRevision++;
    }

    /// <summary>
    /// The floor's landmarks: the stairs up always, and — once the cells they stand on are
    /// explored — the stairs down, or on the bottom floor the warden's vault and the return gate.
    /// </summary>
    protected void DrawDungeonMarks(float size, bool withNames = false)
    {
        if (Dungeon is not { } dungeon)
            return;
        var (slot, floor, layout, chamber) = dungeon;
        const int side = 96;
        // Layout positions are chamber-local, so the chamber centre is added to place them in the
        // world.
        var up = new Vector2(chamber.X + layout.Stairs.X, chamber.Z + layout.Stairs.Y);
        DrawPip(up, StairsInk, size * 0.5f);
        // The up stairs lead to the floor above; on the top floor, to the surface.
        if (withNames)
            DrawName(up, size * 0.7f, floor == 0 ? "Stairs Up (Surface)" : $"Stairs Up (Level {floor})");
        // The rest show only once the floor has been explored.
        if (!Explored.TryGetValue((layout.Seed, slot, floor), out var seen))
            return;
        if (layout.HasStairsDown)
        {
            int sx = DungeonLayout.CellOf((float)layout.StairsDown.X);
            int sz = DungeonLayout.CellOf((float)layout.StairsDown.Y);
            // Bounds are checked before indexing, so a position off the 96-cell grid shows
            // nothing.
            if (sx >= 0 && sx < side
                && sz >= 0 && sz < side
                && seen[sz * side + sx])
            {
                var down = new Vector2(chamber.X + layout.StairsDown.X, chamber.Z + layout.StairsDown.Y);
                DrawPip(down, StairsDownInk, size * 0.55f);
                if (withNames)
                    DrawName(down, size * 0.75f, $"Stairs Down (Level {floor + 2})");
            }
        }
        else
        {
            // slot doubles as an index into the network's nodes, and is range-checked before it is
            // used.
            bool rooted = RootField.Current is { } roots && roots.Network is { } network
                && slot >= 0 && slot < network.Nodes.Count && roots.IsRooted(network.Nodes[slot].Id);
            var room = layout.Rooms[layout.BossIndex];
            int bx = DungeonLayout.CellOf((float)room.Centre.X), bz = DungeonLayout.CellOf((float)room.Centre.Y);
            if (!rooted && seen[bz * side + bx])
            {
                var warden = new Vector2(chamber.X + room.Centre.X, chamber.Z + room.Centre.Y);
                DrawPip(warden, BossInk, size * 0.6f);
                if (withNames)
                    DrawName(warden, size * 0.8f, "Warden Vault");
            }
            if (layout.HasBossExit)
            {
                int ex = DungeonLayout.CellOf((float)layout.BossExit.X), ez = DungeonLayout.CellOf((float)layout.BossExit.Y);
                if (ex >= 0 && ex < side && ez >= 0 && ez < side
                    && seen[ez * side + ex])
                {
                    var exit = new Vector2(chamber.X + layout.BossExit.X, chamber.Z + layout.BossExit.Y);
                    // Once rooted, the gate is drawn in the active colour and larger than when
                    // locked.
                    DrawPip(exit, rooted ? BossExitActiveInk : BossExitLockedInk, size * (rooted ? 0.6f : 0.48f));
                    if (withNames)
                        DrawName(exit, size * 0.8f, rooted ? "Return Gate (Surface)" : "Return Gate (Locked)");
                }
            }
        }
    }


}
