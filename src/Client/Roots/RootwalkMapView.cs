/*
 * Draws a pan-and-zoom map of the root network around the current node and turns a click on a
 * walkable pin into a call to OnWalk. On ready, BuildGraph turns Origin, Reachable, Network and
 * Roots into a flat list of pins, with Origin first, and a list of edges, all in world X/Z metres.
 * FitToNetwork then frames those pins once the control has a usable size. _GuiInput keeps press,
 * drag and release state to tell pans from clicks, and stores the hovered pin index that _Draw
 * reads. Walking is refused while TooHeavy returns true or the Root's ending is Sever.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Client.Roots;

/// <summary>
/// The scroll-map body of the Rootwalk map. It wires a node-granularity
/// <see cref="RootNetwork"/> walk into the shared <see cref="MapView"/> pan/zoom
/// surface: Walkable open nodes are clickable thread pins (committing the
/// rootwalk via <see cref="OnWalk"/>), Dormant/Sealed pins are display-only,
/// the Origin is marked "You are here", and the parent continents are named in
/// the background at the true world coordinates.
/// </summary>
public sealed partial class RootwalkMapView : MapView
{
    // ---- pan/zoom bounds (metres per pixel) ----
    internal const float MinScale = 2.0f;   // max zoom in: 2 m per pixel
    /// <summary>
    /// ComputeFraming and ZoomAround both clamp metres-per-pixel into the range from MinScale to
    /// MaxScale, so the view never zooms out past 64 m per pixel.
    /// </summary>
    internal const float MaxScale = 64.0f;  // max zoom out
    /// <summary>
    /// This radius is in screen pixels, not metres. PickNodeAt compares squared distances, so 22 px
    /// becomes a limit of 484.
    /// </summary>
    internal const float DefaultHitRadius = 22.0f;

    /// <summary>
    /// The pointer must move at least this many pixels from where it was pressed before the motion
    /// counts as a pan. Smaller wobbles still count as a click when the button is released.
    /// </summary>
    private const float DragThresholdPx = 6.0f;

    /// <summary>
    /// BuildGraph always adds the pin for this node first, and _Draw relies on index 0 as the start
    /// of the hover thread.
    /// </summary>
    public required RootNode Origin { get; init; }
    public required RootNetwork Network { get; init; }
    public required RootField Roots { get; init; }
    /// <summary>
    /// These ids become walkable pins unless the Root is severed. Ids that Network cannot resolve
    /// are skipped without a pin.
    /// </summary>
    public required IReadOnlyList<MonolithId> Reachable { get; init; }
    /// <summary>
    /// Produces the full label shown in the tooltip. The pin itself only shows ShortTag.
    /// </summary>
    public required Func<RootNode, string> DescribeNode { get; init; }
    /// <summary>
    /// This is called again on every draw, hover update and click rather than cached, so a change
    /// in weight shows without rebuilding the pins.
    /// </summary>
    public required Func<bool> TooHeavy { get; init; }
    public required Action<RootNode> OnWalk { get; init; }

    /// <summary>
    /// Filled once by BuildGraph. A pin's index here is what _hoveredIndex and PickNodeAt refer to.
    /// </summary>
    private readonly List<MapPin> _pins = new();
    private readonly List<MapEdge> _edges = new();
    /// <summary>
    /// Set by FitToNetwork. Until it is set, _Ready, _Process and OnResized keep retrying the
    /// framing once both sides are over 10 px. After that, resizing never re-frames the view.
    /// </summary>
    private bool _framed;

    /// <summary>
    /// -1 means no pin is under the cursor.
    /// </summary>
    private int _hoveredIndex = -1;
    private bool _pointerDown;
    private bool _dragging;
    /// <summary>
    /// The press position and the centre at press time are kept so a drag can recompute Centre from
    /// the total movement, instead of adding up per-event steps.
    /// </summary>
    private Vector2 _pressPos;
    private Vector2 _dragCentre;
    private Vector2 _hoverPos;

    // ---- palette ----
    private static readonly Color OpenThread   = new(0.25f, 0.85f, 0.95f, 0.82f);
    private static readonly Color HoverThread  = new(0.68f, 0.96f, 1.00f, 0.98f);
    private static readonly Color DormantThread = new(0.88f, 0.68f, 0.28f, 0.62f);
    private static readonly Color SealedThread = new(0.86f, 0.36f, 0.32f, 0.60f);
    private static readonly Color OriginFill   = new(0.98f, 0.95f, 0.82f);
    private static readonly Color OriginRing   = new(0.96f, 0.78f, 0.34f, 0.95f);
    private static readonly Color WalkableFill = new(0.32f, 0.92f, 1.00f);
    private static readonly Color WalkableRing = new(0.60f, 0.96f, 1.00f, 0.75f);
    private static readonly Color WalkableHover = new(1.00f, 0.96f, 0.80f);
    private static readonly Color DormantFill  = new(0.86f, 0.66f, 0.28f, 0.92f);
    private static readonly Color SealedFill   = new(0.86f, 0.36f, 0.32f, 0.92f);
    private static readonly Color PinOutline   = new(0.04f, 0.06f, 0.09f, 0.95f);
    private static readonly Color ContinentInk = new(0.86f, 0.89f, 0.93f, 0.38f);
    private static readonly Color LabelInk     = new(0.93f, 0.95f, 0.98f, 0.95f);
    private static readonly Color LabelDim     = new(0.72f, 0.77f, 0.84f, 0.88f);
    private static readonly Color LabelShadow  = new(0.02f, 0.03f, 0.05f, 0.88f);
    private static readonly Color OverlayBg    = new(0.04f, 0.06f, 0.09f, 0.84f);
    private static readonly Color OverlayBorder = new(0.45f, 0.62f, 0.74f, 0.45f);
    private static readonly Color FrameBorder  = new(0.42f, 0.56f, 0.68f, 0.40f);

    public override void _Ready()
    {
        // BuildGraph has to run before any FitToNetwork call, because the framing is computed from
        // the pin positions.
        base._Ready();
        FocusMode = FocusModeEnum.Click;
        // Stop keeps mouse events from passing through to controls behind the map. ClipContents
        // keeps off-screen pins and labels inside the frame.
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        BuildGraph();
        Resized += OnResized;
        MouseExited += OnMouseExited;
        // A control that has not been laid out yet may report a near-zero size, which would give a
        // useless scale. So framing waits until both sides exceed 10 px.
        if (Size.X > 10 && Size.Y > 10)
            FitToNetwork();
    }

    public override void _Process(double delta)
    {
        if (!_framed && Size.X > 10 && Size.Y > 10)
            FitToNetwork();
        SyncGroundLayer();
        // The map redraws every frame, so hover, TooHeavy and Sever changes appear without any
        // explicit invalidation.
        QueueRedraw();
    }

    private void OnResized()
    {
        if (!_framed && Size.X > 10 && Size.Y > 10)
            FitToNetwork();
    }

    private void OnMouseExited()
    {
        // Clears hover and press state so no tooltip or half-finished drag is left over when the
        // pointer leaves the control.
        _hoveredIndex = -1;
        _pointerDown = false;
        _dragging = false;
        MouseDefaultCursorShape = CursorShape.Arrow;
    }

    // ---------- scene graph ----------

    private void BuildGraph()
    {
        // Clearing first means BuildGraph can be called again without duplicating pins or edges.
        _pins.Clear();
        _edges.Clear();

        var walkableIds = new HashSet<MonolithId>();
        // addedIds keeps each node to one pin. The first kind a node is given wins, so a node
        // taken from Reachable keeps its Walkable pin even if an origin edge would style it
        // differently.
        var addedIds = new HashSet<MonolithId>();

        // When the Root is severed nothing is walkable: open passages are
        // shown as dormant instead.
        bool cut = Roots.Ending == RootEnding.Sever;
        if (!cut)
        {
            foreach (var id in Reachable)
                walkableIds.Add(id);
        }

        // The map is top-down: world X and Z become the 2D x and y, and world height is dropped.
        var origin2 = new Vector2(Origin.Position.X, Origin.Position.Z);
        _pins.Add(new MapPin(Origin, origin2, PinKind.Origin,
            Label: "Current Gate",
            StatusText: "You are here",
            ShortTag: "HERE"));
        // Registering the origin here stops a second pin being made for it if Reachable or an edge
        // also names it.
        addedIds.Add(Origin.Id);

        // Walkable frontier end-nodes (reachable via open passages).
        foreach (var id in walkableIds)
        {
            // HashSet.Add returns false for an id that has already been pinned, so repeated ids
            // are skipped.
            if (!addedIds.Add(id))
                continue;
            if (!Network.TryGetNode(id, out var node))
                continue;
            var p = new Vector2(node.Position.X, node.Position.Z);
            _pins.Add(new MapPin(node, p, PinKind.Walkable,
                Label: DescribeNode(node),
                StatusText: "Click to Rootwalk",
                ShortTag: ShortTagFor(node)));
        }

        // Edges touching the origin.
        var tmp = new List<RootEdge>();
        // EdgesOf fills tmp with every edge that touches the origin.
        Network.EdgesOf(Origin.Id, tmp);
        // Ids of the origin's edges are recorded so the second loop does not draw them a second
        // time with the wrong style.
        var originEdges = new HashSet<long>();
        foreach (var edge in tmp)
        {
            var otherId = edge.Other(Origin.Id);
            if (!Network.TryGetNode(otherId, out var other))
                continue;
            var otherP = new Vector2(other.Position.X, other.Position.Z);

            bool open = Roots.IsOpen(edge.Id);
            PinKind style;
            string status;
            // The cases are: open with a walkable far end gives Walkable; open otherwise gives
            // Dormant, and when the Root is cut every open edge lands here; closed with
            // Blockage.Passage gives Sealed with the Warden hint; any other closed edge gives a
            // generic Sealed.
            if (open && walkableIds.Contains(otherId))
            {
                style = PinKind.Walkable;
                status = "Click to Rootwalk";
            }
            else if (open)
            {
                style = PinKind.Dormant;
                status = cut ? "The Root is cut" : "Open · far end is still dormant";
            }
            else if (edge.Blockage == Blockage.Passage)
            {
                style = PinKind.Sealed;
                status = "Sealed · slay this node's Warden";
            }
            else
            {
                style = PinKind.Sealed;
                status = "Blocked passage";
            }

            // If the far node already has a pin, that pin keeps its kind and status. Only the edge
            // below takes this edge's style.
            if (addedIds.Add(otherId))
            {
                _pins.Add(new MapPin(other, otherP, style,
                    Label: DescribeNode(other),
                    StatusText: status,
                    ShortTag: ShortTagFor(other)));
            }

            // The edge is added even when no new pin was made, so every origin edge whose far node
            // exists is drawn.
            _edges.Add(new MapEdge(origin2, otherP, style, FromOrigin: true));
            originEdges.Add(edge.Id);
        }

        // Edges not touching the origin (open only).
        foreach (var edge in Network.Edges)
        {
            // Origin edges were already drawn with their own style.
            if (originEdges.Contains(edge.Id))
                continue;
            // Edges away from the origin are drawn only when open. Closed ones far from the player
            // are left off the map.
            if (!Roots.IsOpen(edge.Id))
                continue;
            if (!Network.TryGetNode(edge.A, out var a) ||
                !Network.TryGetNode(edge.B, out var b))
                continue;
            // These use the Walkable style, so they are drawn as solid threads, but FromOrigin
            // false makes them thinner than the origin's own edges.
            _edges.Add(new MapEdge(new Vector2(a.Position.X, a.Position.Z),
                new Vector2(b.Position.X, b.Position.Z),
                PinKind.Walkable, FromOrigin: false));
        }
    }

    /// <summary>
    /// Tags a passage node with the continent it leads to, then a landing node with its passage's
    /// destination continent. Any other node gets its flat X/Z distance from the origin. For
    /// example, dx = 3000 and dz = 4000 gives 5000 m, shown as "5.0 km".
    /// </summary>
    private string ShortTagFor(RootNode other)
    {
        if (Network.TryPassageOf(other.Id, out var passage))
            return ContinentName(passage.ToContinent);
        if (Network.IsLanding(other.Id, out var landPassage))
            return ContinentName(landPassage.ToContinent);
        var d = new Vector2(other.Position.X - Origin.Position.X,
            other.Position.Z - Origin.Position.Z);
        float km = (float)(d.Length() / 1000.0);
        return $"{km:0.0} km";
    }

    /// <summary>
    /// Uses the layout's display name when one exists. Otherwise it falls back to the id with its
    /// first character upper-cased, so an id like "ashen" becomes "Ashen". An empty id is returned
    /// as it is.
    /// </summary>
    private static string ContinentName(string continentId)
    {
        var t = WorldRuntime.Current?.Field.Continents?.Layout.Find(continentId);
        if (t is not null && !string.IsNullOrEmpty(t.Name))
            return t.Name;
        return continentId.Length > 0
            ? char.ToUpperInvariant(continentId[0]) + continentId[1..]
            : continentId;
    }

    // ---------- fit ----------

    public void FitToNetwork()
    {
        // Every pin is framed, including Dormant and Sealed ones, so the whole local neighbourhood
        // fits in view.
        var pts = new List<Vector2>(_pins.Count);
        foreach (var pin in _pins)
            pts.Add(pin.WorldPos);
        var (centre, scale) = ComputeFraming(pts, Size, MinScale, MaxScale);
        Centre = centre;
        MetresPerPixel = scale;
        _framed = true;
    }

    /// <summary>
    /// Centre and metres-per-pixel that frame every point with comfortable
    /// margin.
    /// </summary>
    internal static (Vector2 centre, float metresPerPixel) ComputeFraming(
        System.Collections.Generic.IReadOnlyList<Vector2> points,
        Vector2 viewSize, float minScale = MinScale, float maxScale = MaxScale)
    {
        // With no points there is nothing to fit, so it returns the world origin at 12 m per
        // pixel, clamped into range.
        if (points.Count == 0)
            return (Vector2.Zero, Math.Clamp(12f, minScale, maxScale));
        // The bounding box is taken over all points. Vector2.Y holds world Z here.
        float minX = (float)points[0].X, maxX = (float)points[0].X, minZ = (float)points[0].Y, maxZ = (float)points[0].Y;
        for (int i = 1; i < points.Count; i++)
        {
            float x = (float)points[i].X, z = (float)points[i].Y;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }
        Vector2 centre = new((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f);
        // Pad depth by 55% and width by 45%, with floors of 1600 m width and
        // 1200 m depth.
        float viewW = MathF.Max(1f, (float)viewSize.X);
        float viewH = MathF.Max(1f, (float)viewSize.Y);
        // Beyond the percentage padding, each axis also gets 600 m added. Worked example: a 2000 m
        // by 1000 m spread in an 800x600 view needs 3500 m by 2150 m, which is 4.375 and about
        // 3.58 m/px. The larger value, 4.375, is used.
        float needW = MathF.Max(1600f, (maxX - minX) * 1.45f + 600f);
        float needZ = MathF.Max(1200f, (maxZ - minZ) * 1.55f + 600f);
        // Taking the larger ratio makes both axes fit. The smaller ratio would crop the tighter
        // axis.
        float scale = MathF.Max(needW / viewW, needZ / viewH);
        return (centre, Math.Clamp(scale, minScale, maxScale));
    }

    /// <summary>
    /// The pin nearest under the cursor, or -1. A Walkable pin always beats a
    /// Dormant/Sealed one in the hit radius: the actionable thread is what the
    /// player clicked for.
    /// </summary>
    internal static int PickNodeAt(Vector2 cursor, IReadOnlyList<MapPin> pins,
        Func<Vector2, Vector2> worldToScreen, float hitRadius = DefaultHitRadius)
    {
        float bestDist = hitRadius * hitRadius;
        int best = -1;
        bool bestWalkable = false;
        for (int i = 0; i < pins.Count; i++)
        {
            var sp = worldToScreen(pins[i].WorldPos);
            float d = (float)sp.DistanceSquaredTo(cursor);
            if (d > hitRadius * hitRadius)
                continue;
            bool walkable = pins[i].Kind == PinKind.Walkable;
            // The first hit inside the radius is always taken. After that, a walkable pin replaces
            // a non-walkable one whatever the distance, a non-walkable pin never replaces a
            // walkable one, and between pins of the same kind only a strictly nearer one wins. For
            // example, a Sealed pin 5 px away loses to a Walkable pin 20 px away.
            if (best < 0 || (walkable && !bestWalkable) || (walkable == bestWalkable && d < bestDist))
            {
                best = i;
                bestDist = d;
                bestWalkable = walkable;
            }
        }
        return best;
    }

    // ---------- pan / zoom input ----------

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion mm)
        {
            _hoverPos = mm.Position;
            if (_pointerDown)
            {
                var delta = mm.Position - _pressPos;
                // Dragging starts once the total movement since the press reaches the threshold,
                // and it lasts until the button is released.
                if (!_dragging && delta.Length() >= DragThresholdPx)
                {
                    _dragging = true;
                }
                if (_dragging)
                {
                    // The centre moves opposite to the pointer, converted from pixels to metres.
                    // For example, a 100 px drag to the right at 4 m/px shifts the centre 400 m
                    // the other way along x.
                    Centre = _dragCentre - delta * MetresPerPixel;
                    MouseDefaultCursorShape = CursorShape.Drag;
                    AcceptEvent();
                    return;
                }
            }
            // When not panning, motion only updates hover and the cursor shape.
            UpdateHover(mm.Position);
            return;
        }
        if (@event is not InputEventMouseButton mb)
            return;

        if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed)
        {
            // A factor below 1 means fewer metres per pixel, which zooms in. The two wheel factors
            // are close to inverse: 0.82 × 1.22 is about 1.0004.
            ZoomAround(mb.Position, 0.82f);
            AcceptEvent();
        }
        else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed)
        {
            ZoomAround(mb.Position, 1.22f);
            AcceptEvent();
        }
        else if (mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                // A double-click that lands on a pin is handled as a normal press, so its release
                // can still walk.
                if (mb.DoubleClick)
                {
                    // Double-click the empty map to re-frame the whole network.
                    int pin = PickNodeAt(mb.Position, _pins, WorldToScreen);
                    if (pin < 0)
                    {
                        FitToNetwork();
                        AcceptEvent();
                        return;
                    }
                }
                _pointerDown = true;
                _dragging = false;
                _pressPos = mb.Position;
                _dragCentre = Centre;
                AcceptEvent();
            }
            else
            {
                // A release counts as a click only if the press never turned into a drag.
                bool wasDrag = _dragging;
                _pointerDown = false;
                _dragging = false;
                if (!wasDrag)
                {
                    int pin = PickNodeAt(mb.Position, _pins, WorldToScreen);
                    // TooHeavy and Sever are checked again at click time, because they can change
                    // after the pins were built.
                    if (pin >= 0
                        && _pins[pin].Kind == PinKind.Walkable
                        && !TooHeavy()
                        && Roots.Ending != RootEnding.Sever)
                    {
                        OnWalk(_pins[pin].Node);
                        AcceptEvent();
                        return;
                    }
                }
                // After a drag or a click that did not walk, hover is refreshed at the release
                // point because the view may have moved.
                UpdateHover(mb.Position);
                AcceptEvent();
            }
        }
    }

    /// <summary>
    /// Keeps the world point under the cursor fixed. It records that point, changes the scale, then
    /// shifts Centre by the drift. When the clamp stops the scale from changing, pre and post match
    /// and Centre stays put.
    /// </summary>
    private void ZoomAround(Vector2 cursor, float factor)
    {
        var pre = ScreenToWorld(cursor);
        MetresPerPixel = Math.Clamp(MetresPerPixel * factor, MinScale, MaxScale);
        var post = ScreenToWorld(cursor);
        Centre += pre - post;
        UpdateHover(cursor);
    }

    private void UpdateHover(Vector2 cursor)
    {
        _hoveredIndex = PickNodeAt(cursor, _pins, WorldToScreen);
        // Over a walkable pin, the cursor shows whether a click would walk (pointing hand) or be
        // refused (forbidden).
        if (_hoveredIndex >= 0 && _pins[_hoveredIndex].Kind == PinKind.Walkable)
            MouseDefaultCursorShape = (TooHeavy() || Roots.Ending == RootEnding.Sever)
                ? CursorShape.Forbidden
                : CursorShape.PointingHand;
        else
            MouseDefaultCursorShape = CursorShape.Arrow;
    }

    // ---------- rendering ----------

    public override void _Draw()
    {
        // Falls back to the theme's default font when the UI fonts are not loaded.
        var font = UiKit.FontHud ?? ThemeDB.FallbackFont;
        var boldFont = UiKit.FontUiBold ?? font;
        bool tooHeavy = TooHeavy();

        // Draw order sets the layering: continent names, passages, the hover thread, the other
        // pins, then the hovered pin and its tooltip on top, and finally the overlay and frame.
        DrawContinentNames(boldFont);
        DrawPassages();

        // Highlighted thread to the hovered Walkable pin.
        if (_hoveredIndex >= 0 && _pins[_hoveredIndex].Kind == PinKind.Walkable)
        {
            // Index 0 is the origin pin, so the highlighted thread always runs from the current
            // gate.
            var originScreen = WorldToScreen(_pins[0].WorldPos);
            var targetScreen = WorldToScreen(_pins[_hoveredIndex].WorldPos);
            DrawLine(originScreen, targetScreen, HoverThread, 3.0f, antialiased: true);
        }

        for (int i = 0; i < _pins.Count; i++)
        {
            // The hovered pin is skipped here and drawn last so it sits above nearby pins.
            if (i == _hoveredIndex)
                continue;
            DrawPin(_pins[i], hovered: false, tooHeavy, font, boldFont);
        }
        if (_hoveredIndex >= 0 && _hoveredIndex < _pins.Count)
        {
            DrawPin(_pins[_hoveredIndex], hovered: true, tooHeavy, font, boldFont);
            DrawTooltip(_pins[_hoveredIndex], tooHeavy, font, boldFont);
        }

        DrawOverlay(tooHeavy, font);
        DrawRect(new Rect2(Vector2.Zero, Size), FrameBorder, filled: false, width: 1.0f);
    }

    private void DrawContinentNames(Font font)
    {
        var layout = WorldRuntime.Current?.Field.Continents?.Layout;
        if (layout is null)
            return;
        int fontSize = UiKit.Px(11);
        // The bounds are grown by 40 px so a name whose anchor is just off-screen can still show
        // partly at the edge.
        var screen = new Rect2(Vector2.Zero, Size).Grow(40);
        foreach (var continent in layout.Continents)
        {
            if (string.IsNullOrEmpty(continent.Name))
                continue;
            var p = WorldToScreen(new Vector2(continent.X, continent.Z));
            if (!screen.HasPoint(p))
                continue;
            string text = continent.Name.ToUpperInvariant();
            var size = font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
            // Centre the name on the continent.
            var baseline = p - new Vector2(size.X * 0.5f, -size.Y * 0.35f);
            // A dark copy offset by one pixel is drawn first as a drop shadow. The label and
            // tooltip text use the same technique.
            DrawString(font, baseline + Vector2.One, text,
                HorizontalAlignment.Left, -1, fontSize, LabelShadow);
            DrawString(font, baseline, text,
                HorizontalAlignment.Left, -1, fontSize, ContinentInk);
        }
    }

    private void DrawPassages()
    {
        foreach (var edge in _edges)
        {
            var from = WorldToScreen(edge.From);
            var to = WorldToScreen(edge.To);
            if (edge.Style == PinKind.Walkable)
            {
                // Threads from the origin are drawn thicker (2.4 px) than other open threads (1.6
                // px).
                float w = edge.FromOrigin ? 2.4f : 1.6f;
                DrawLine(from, to, OpenThread, w, antialiased: true);
            }
            else
            {
                // Non-walkable edges are dashed, amber for Dormant and red for Sealed.
                var c = edge.Style == PinKind.Dormant ? DormantThread : SealedThread;
                DrawDashedLine(from, to, c, width: 1.8f, dash: 7.0f, aligned: true,
                    antialiased: true);
            }
        }
    }

    private void DrawPin(MapPin pin, bool hovered, bool tooHeavy, Font font, Font boldFont)
    {
        var screen = WorldToScreen(pin.WorldPos);
        // A hovered Walkable pin grows from 8.5 to 11 px. Dormant and Sealed pins grow from 6.5 to
        // 8.5 px.
        float radius = pin.Kind switch
        {
            PinKind.Origin => 8.5f,
            PinKind.Walkable => hovered ? 11f : 8.5f,
            _ => hovered ? 8.5f : 6.5f,
        };
        switch (pin.Kind)
        {
            case PinKind.Origin:
                DrawArc(screen, radius + 5, 0, Mathf.Tau, 28, OriginRing, 1.8f, antialiased: true);
                DrawDiamond(screen, radius, OriginFill, filled: true);
                break;
            case PinKind.Walkable:
                var ring = hovered ? WalkableHover : WalkableRing;
                // When the player is too heavy, a hovered walkable pin keeps its normal fill even
                // though its ring still highlights.
                var fill = hovered && !tooHeavy ? WalkableHover : WalkableFill;
                DrawArc(screen, radius + (hovered ? 6f : 3.5f), 0, Mathf.Tau, 24, ring,
                    hovered ? 2.2f : 1.4f, antialiased: true);
                DrawDiamond(screen, radius, fill, filled: true);
                break;
            default:
                var c = pin.Kind == PinKind.Dormant ? DormantFill : SealedFill;
                if (hovered)
                    DrawArc(screen, radius + 4, 0, Mathf.Tau, 20,
                        c, 1.5f, antialiased: true);
                // Dormant and Sealed pins are hollow diamonds. They only get a ring while hovered.
                DrawDiamond(screen, radius, c, filled: false);
                break;
        }

        // Short label under every pin; the full label is in the tooltip
        // when hovered.
        int fontSize = UiKit.Px(pin.Kind == PinKind.Origin ? 11 : 11);
        var labelFont = pin.Kind == PinKind.Origin || pin.Kind == PinKind.Walkable
            ? boldFont
            : font;
        var labelColour = pin.Kind switch
        {
            PinKind.Origin => OriginRing,
            PinKind.Walkable => hovered ? WalkableHover : LabelInk,
            PinKind.Dormant => DormantFill,
            _ => SealedFill,
        };
        var labelSize = labelFont.GetStringSize(pin.ShortTag,
            HorizontalAlignment.Left, -1, fontSize);
        // The short tag is centred horizontally and placed 14 px below the pin's edge.
        var labelPos = new Vector2(screen.X - labelSize.X * 0.5f,
            screen.Y + radius + 14f);
        DrawString(labelFont, labelPos + Vector2.One, pin.ShortTag,
            HorizontalAlignment.Left, -1, fontSize, LabelShadow);
        DrawString(labelFont, labelPos, pin.ShortTag,
            HorizontalAlignment.Left, -1, fontSize, labelColour);
    }

    /// <summary>
    /// A filled diamond is drawn as a dark polygon 1.5 px larger with the colour on top, which
    /// gives it an outline. A hollow diamond gets a dark fill and a 2 px border, closed by
    /// repeating the first corner.
    /// </summary>
    private void DrawDiamond(Vector2 at, float radius, Color colour, bool filled)
    {
        // Rotated square marker.
        var points = new[]
        {
            new Vector2(at.X,           at.Y - radius - 1.5f),
            new Vector2(at.X + radius + 1.5f, at.Y),
            new Vector2(at.X,           at.Y + radius + 1.5f),
            new Vector2(at.X - radius - 1.5f, at.Y),
        };
        var inner = new[]
        {
            new Vector2(at.X,           at.Y - radius),
            new Vector2(at.X + radius,  at.Y),
            new Vector2(at.X,           at.Y + radius),
            new Vector2(at.X - radius,  at.Y),
        };
        if (filled)
        {
            DrawColoredPolygon(points, PinOutline);
            DrawColoredPolygon(inner, colour);
        }
        else
        {
            DrawColoredPolygon(inner, OverlayBg);
            DrawPolyline(new[] { inner[0], inner[1], inner[2], inner[3], inner[0] },
                colour, 2.0f, antialiased: true);
        }
    }

    private void DrawTooltip(MapPin pin, bool tooHeavy, Font font, Font boldFont)
    {
        var screen = WorldToScreen(pin.WorldPos);
        string label = pin.Label;
        // For a walkable pin, being too heavy replaces the stored status text.
        string status = pin.Kind == PinKind.Walkable && tooHeavy
            ? "Too heavy to Rootwalk"
            : pin.StatusText;
        int labelSize = UiKit.Px(13);
        int statusSize = UiKit.Px(12);
        var labelDims = boldFont.GetStringSize(label,
            HorizontalAlignment.Left, -1, labelSize);
        var statusDims = font.GetStringSize(status,
            HorizontalAlignment.Left, -1, statusSize);
        const float padX = 10f;
        const float padY = 6f;
        float tipW = MathF.Max((float)labelDims.X, (float)statusDims.X) + padX * 2;
        float tipH = (float)labelDims.Y + (float)statusDims.Y + padY * 2 + 4f;
        // Keeps the tooltip 8 px inside both edges. The upper bound is floored at 8 because
        // Math.Clamp throws when its minimum exceeds its maximum, which happens when the tooltip
        // is wider than the view.
        float left = Math.Clamp((float)screen.X - tipW * 0.5f, 8f,
            MathF.Max(8f, (float)Size.X - tipW - 8f));
        // The tooltip sits 18 px above the pin. If that would put it above 34 px, where it would
        // run into the header strip, it flips to 28 px below the pin instead.
        float top = (float)screen.Y - tipH - 18f;
        if (top < 34f)
            top = (float)screen.Y + 28f;
        var rect = new Rect2(left, top, tipW, tipH);
        DrawRect(rect, OverlayBg, filled: true);
        DrawRect(rect, OverlayBorder, filled: false, width: 1.0f);
        // The status line takes the pin's accent colour, switching to the bad colour for a
        // walkable pin while too heavy.
        var accent = pin.Kind switch
        {
            PinKind.Walkable => tooHeavy ? UiKit.Bad : WalkableFill,
            PinKind.Origin => OriginRing,
            PinKind.Dormant => DormantFill,
            _ => SealedFill,
        };
        DrawString(boldFont, new Vector2(left + padX, top + padY + labelDims.Y - 2f),
            label, HorizontalAlignment.Left, -1, labelSize, LabelInk);
        DrawString(font, new Vector2(left + padX, top + padY + labelDims.Y + statusDims.Y + 2f),
            status, HorizontalAlignment.Left, -1, statusSize, accent);
    }

    private void DrawOverlay(bool tooHeavy, Font font)
    {
        int headerSize = UiKit.Px(11);
        // Sever takes priority over TooHeavy, and the double-click hint only appears in the normal
        // state.
        string header = Roots.Ending == RootEnding.Sever
            ? "THE ROOT IS CUT  ·  SCROLL TO ZOOM  ·  DRAG TO PAN"
            : tooHeavy
                ? "TOO HEAVY TO ROOTWALK  ·  SCROLL TO ZOOM  ·  DRAG TO PAN"
                : "CLICK A LIT NODE TO ROOTWALK  ·  SCROLL TO ZOOM  ·  DRAG TO PAN  ·  DOUBLE-CLICK TO FIT";
        var headerColour = tooHeavy || Roots.Ending == RootEnding.Sever ? UiKit.Bad : LabelDim;
        var headerSizeVec = font.GetStringSize(header,
            HorizontalAlignment.Left, -1, headerSize);
        // The header box is sized to the measured text plus 8 px of padding on each side, pinned
        // at the top-left.
        var headerRect = new Rect2(8, 8, headerSizeVec.X + 16, headerSizeVec.Y + 8);
        DrawRect(headerRect, OverlayBg, filled: true);
        DrawString(font, new Vector2(16, 8 + headerSizeVec.Y + 1f),
            header, HorizontalAlignment.Left, -1, headerSize, headerColour);

        // A compact legend bottom-left so the four thread states read at a glance.
        int legendSize = headerSize;
        // This string is only measured to size the legend box. The visible items are drawn one by
        // one by DrawLegendItem, and the extra 76 px covers their diamonds and gaps.
        string legend = "Here      Rootwalk      Dormant      Sealed";
        var legendVec = font.GetStringSize(legend,
            HorizontalAlignment.Left, -1, legendSize);
        // The legend sits 16 px above the bottom edge, so it stays anchored bottom-left as the
        // control resizes.
        float legendTop = (float)Size.Y - (float)legendVec.Y - 16f;
        var legendRect = new Rect2(8, legendTop, legendVec.X + 76, legendVec.Y + 8);
        DrawRect(legendRect, OverlayBg, filled: true);
        float cy = legendTop + (float)legendRect.Size.Y * 0.5f;
        float x = 18f;
        DrawLegendItem(ref x, cy, OriginFill, filled: true, "Here", font, legendSize, LabelInk);
        DrawLegendItem(ref x, cy, WalkableFill, filled: true, "Rootwalk", font, legendSize, LabelInk);
        DrawLegendItem(ref x, cy, DormantFill, filled: false, "Dormant", font, legendSize, LabelDim);
        DrawLegendItem(ref x, cy, SealedFill, filled: false, "Sealed", font, legendSize, LabelDim);
    }

    /// <summary>
    /// Advances x by reference so the items flow left to right: 10 px past the diamond to the text,
    /// then the text width plus 18 px to the next item.
    /// </summary>
    private void DrawLegendItem(ref float x, float cy, Color colour, bool filled,
        string text, Font font, int size, Color textColour)
    {
        DrawDiamond(new Vector2(x, cy), 4.5f, colour, filled);
        x += 10f;
        var d = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        DrawString(font, new Vector2(x, cy + d.Y * 0.32f),
            text, HorizontalAlignment.Left, -1, size, textColour);
        x += (float)d.X + 18f;
    }

    /// <summary>
    /// WorldPos holds world X and Z. Node is kept so a click can pass it to OnWalk.
    /// </summary>
    internal readonly record struct MapPin(RootNode Node, Vector2 WorldPos, PinKind Kind,
        string Label, string StatusText, string ShortTag);

    /// <summary>
    /// Style reuses PinKind to choose between a solid or dashed line and its colour. FromOrigin
    /// picks the thicker solid width.
    /// </summary>
    private readonly record struct MapEdge(Vector2 From, Vector2 To, PinKind Style, bool FromOrigin);

    /// <summary>
    /// Origin is used only for the current gate's pin. The other three kinds come from the edge
    /// classification in BuildGraph.
    /// </summary>
    internal enum PinKind
    {
        Origin,
        Walkable,
        Dormant,
        Sealed,
    }
}
