using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The seat board: what every F-key in the cabin will do. It is drawn from the vehicle's own
/// colliders rather than from a static card, so the map fits every vehicle.
/// F1–F11 ask to move to that seat.
/// </summary>
public sealed partial class SeatMapView : Control
{
    private static string[] BuildKeyNames()
    {
        string[] f = new string[11];
        for (int i = 0; i < f.Length; i++) f[i] = $"F{i + 1}";
        return f;
    }

    static readonly string[] KeyNames = BuildKeyNames();
    // The largest sketch, in pixels. The scale fits the chassis into it. It is then raised to
    // keep the seat tiles apart, and capped. The sketch is cropped to that box around its seats.
    const float MaxWidth = 190f, MaxHeight = 230f;
    const float SeatPad = 16f, MinSeatGap = 24f, MaxScale = 60f;
    const float Margin = 8f;
    const float HeaderHeight = 17f, FooterHeight = 15f;
    const float ConfirmSeconds = 2f, NoteSeconds = 1.6f;
    static readonly Vector2 MarkerSize = new(21, 14);
    static readonly Vector2 ChipSize = new(186, 28);

    readonly HoloBox _panel = HoloStyle.Panel();
    Vehicle? _vehicle;
    long _vehicleId = -1;
    readonly List<Vector2[]> _outline = new(), _outlineClosed = new();
    string _range = string.Empty;
    Vector2[] _seatAt = Array.Empty<Vector2>();
    Vector2[] _seatFacing = Array.Empty<Vector2>();
    Rect2 _view;
    float _scale = 1f;
    Vector2 _sketchSize;
    int _confirmSeat = -1;
    float _confirmLeft;
    int _askedSeat = -1;
    float _askedLeft;
    int _flashSeat = -1;
    float _flashLeft;
    string _note = string.Empty;
    float _blink;
    Vector2 _fullSize = new(160, 120);
    const float OpenSeconds = 4f;
    float _openFor;
    int _occupancy = -1;
    int _mySeat = -1;

    public required PlayerController Body { get; init; }

    /// <summary>
    /// With the adaptive HUD, the board folds to a crew chip once it is idle. It is idle when
    /// nothing changed recently, no note is showing and no move is pending.
    /// </summary>
    public bool Folded => GameSettings.HudAdaptive
        && _openFor <= 0f && _note.Length == 0 && _confirmSeat < 0 && _askedSeat < 0;

    public Vector2 WantedSize => Folded ? ChipSize : _fullSize;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = AnchorRight = 1f;
        AnchorTop = AnchorBottom = 0f;
        Visible = false;
    }

    /// <summary>
    /// Runs once per frame. It rebuilds the sketch when the player steps into another vehicle and
    /// reopens the board when the seating changes. The on-map prompts lapse in their own time:
    /// the confirm before leaving the helm, a pending seat request, and a note.
    /// </summary>
    public void Follow(Vehicle? vehicle, float delta)
    {
        Visible = vehicle is not null;
        if (vehicle is null) { _vehicle = null; _vehicleId = -1; _confirmSeat = _askedSeat = _flashSeat = -1; return; }
        // The id is checked as well as the reference, so the sketch is also rebuilt if the same
        // node reports a different vehicle id.
        if (!ReferenceEquals(vehicle, _vehicle) || vehicle.VehicleId != _vehicleId)
        {
            _vehicle = vehicle;
            _vehicleId = vehicle.VehicleId;
            Rebuild(vehicle);
            _openFor = OpenSeconds;
        }
        int occupancy = 0;
        // Builds a bitmask of taken seats so a change in seating can be noticed with one compare.
        // Only seats 0–30 fit in it, so changes at higher seats do not reopen the board.
        for (int i = 0; i < vehicle.Seats.Count && i < 31; i++) if (!vehicle.Seats[i].IsFree) occupancy |= 1 << i;
        int mine = Body.CurrentSeat?.Index ?? -1;
        if (occupancy != _occupancy || mine != _mySeat) { _occupancy = occupancy; _mySeat = mine; _openFor = OpenSeconds; }
        _openFor = Mathf.Max(0f, _openFor - delta);
        Vector2 want = WantedSize;
        // The right and top edges stay fixed, because the panel is anchored to the top-right
        // corner. Only the left and bottom edges move, and only when the size really changes.
        if (!Mathf.IsEqualApprox(OffsetRight - OffsetLeft, want.X) || !Mathf.IsEqualApprox(OffsetBottom - OffsetTop, want.Y))
        {
            OffsetLeft = OffsetRight - want.X; OffsetBottom = OffsetTop + want.Y;
        }
        _blink += delta;
        _confirmLeft -= delta; _askedLeft -= delta; _flashLeft -= delta;
        if (_confirmLeft <= 0f) _confirmSeat = -1;
        // A pending request ends when its time runs out, when the seat index no longer exists, or
        // when the seat is no longer free.
        if (_askedSeat >= 0 && (_askedLeft <= 0f || _askedSeat >= vehicle.Seats.Count || !vehicle.Seats[_askedSeat].IsFree))
            _askedSeat = -1;
        // A pending confirm keeps its note on screen even after the flash has lapsed.
        if (_flashLeft <= 0f) { _flashSeat = -1; if (_confirmSeat < 0) _note = string.Empty; }
        QueueRedraw();
    }

    /// <summary>
    /// F1–F11 ask to move to that seat. If it is the player's own seat, a taken seat, or the
    /// vehicle is not repaired, a brief note answers instead. Leaving the helm when that needs
    /// care takes a second press.
    /// </summary>
    public bool TryKey(InputEventKey key)
    {
        // F1 to F11 are read as an offset from Key.F1, so the F keys must stay consecutive in Key.
        // The physical key is used when no logical keycode is set.
        int f = (int)(key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode) - (int)Key.F1;
        // False leaves the key to other handlers. This covers F12 and above, and Ctrl or Alt
        // combinations.
        if (f < 0 || f >= KeyNames.Length || key.CtrlPressed || key.AltPressed) return false;
        Vehicle.Seat? mine = Body.CurrentSeat;
        if (mine is null || Body.IsDead || Body.InputEnabled == false
            || !GodotObject.IsInstanceValid(mine.Vehicle) || f >= mine.Vehicle.Seats.Count) return false;
        _openFor = OpenSeconds;
        Vehicle vehicle = mine.Vehicle;
        Vehicle.Seat target = vehicle.Seats[f];
        if (ReferenceEquals(target, mine)) { Note(f, "YOU ARE HERE"); return true; }
        if (!target.IsFree) { Note(f, $"{KeyNames[f]} IS TAKEN"); return true; }
        if (!vehicle.Record.IsRepaired) { Note(f, "NEEDS REPAIRING"); return true; }
        // Leaving the helm when the vehicle needs care takes a second press.
        if (mine.IsHelm && vehicle.LeavingNeedsCare(mine) && _confirmSeat != f)
        {
            _confirmSeat = f; _confirmLeft = ConfirmSeconds;
            Note(f, $"{KeyNames[f]} AGAIN TO LEAVE THE CONTROLS", ConfirmSeconds);
            return true;
        }
        _confirmSeat = -1;
        _askedSeat = f; _askedLeft = NoteSeconds; _note = string.Empty;
        // The seat is marked as asked even when Field is null. It then blinks until NoteSeconds
        // runs out with no request sent.
        vehicle.Field?.RequestSeat(vehicle, f);
        return true;
    }

    void Note(int seat, string text, float seconds = NoteSeconds)
    {
        _flashSeat = seat; _flashLeft = seconds; _note = text;
    }

    /// <summary>
    /// Sketches the chassis from the vehicle's own colliders, flattened onto the floor plane
    /// (x across, z fore-aft). It places each seat with its facing, then sizes the panel to fit.
    /// </summary>
    void Rebuild(Vehicle vehicle)
    {
        var shapes = new List<Vector2[]>();
        foreach (Node child in vehicle.GetChildren())
        {
            if (child is not CollisionShape3D hull || hull.Shape is not Shape3D shape) continue;
            Vector2[]? outline = Flatten(shape, hull.Transform);
            if (outline is { Length: >= 3 }) shapes.Add(outline);
        }

        int n = vehicle.Seats.Count;
        _seatAt = new Vector2[n];
        _seatFacing = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            Transform3D at = vehicle.Seats[i].Local;
            _seatAt[i] = new Vector2(at.Origin.X, at.Origin.Z);
            // A seat faces its local −Z. A facing that is nearly vertical has no usable floor
            // direction and falls back to up on the sketch.
            Vector3 f = -at.Basis.Z;
            Vector2 flat = new(f.X, f.Z);
            _seatFacing[i] = flat.LengthSquared() > 1e-4f ? flat.Normalized() : Vector2.Up;
        }

        Rect2 seats = Bounds(_seatAt);
        // With no usable colliders, the seat bounds grown by 1 stand in for the chassis.
        Rect2 whole = shapes.Count > 0 ? Bounds(shapes) : seats.Grow(1);
        // The two closest seats set a floor on the scale, so their tiles stay apart.
        float gap = float.MaxValue;
        for (int a = 0; a < n; a++) for (int b = a + 1; b < n; b++)
            gap = Mathf.Min(gap, _seatAt[a].DistanceTo(_seatAt[b]));
        // Fit the chassis outline into the box, then keep the seats apart.
        float scale = (float)Mathf.Min(MaxWidth / Mathf.Max(whole.Size.X, 0.5f), MaxHeight / Mathf.Max(whole.Size.Y, 0.5f));
        if (gap < float.MaxValue && gap > 0.01f && gap * scale < MinSeatGap) scale = MinSeatGap / gap;
        // Cap the scale, and keep the seats within the box.
        scale = Mathf.Min(scale, MaxScale);
        // 158 and 198 are MaxWidth and MaxHeight less two SeatPad. The seats plus their padding
        // then always fit the box, even after the gap floor raised the scale.
        scale = (float)Mathf.Min(scale, 158.0 / Mathf.Max(seats.Size.X, 0.01f));
        scale = (float)Mathf.Min(scale, 198.0 / Mathf.Max(seats.Size.Y, 0.01f));
        _scale = scale;

        Rect2 view = whole.Grow(0.15f);
        view = Crop(view, seats, MaxWidth / scale, MaxHeight / scale);
        // The padded seats are merged back after the crop, so no seat tile is ever cut off at the
        // edge.
        view = view.Merge(seats.Grow(SeatPad / scale));

        _view = view;
        _sketchSize = view.Size * scale;
        _outline.Clear(); _outlineClosed.Clear();
        // The range never names a key past F11, however many seats there are.
        _range = n > 1 ? $"F1–{KeyNames[Mathf.Min(n, KeyNames.Length) - 1]}" : "F1";
        foreach (Vector2[] deck in shapes)
        {
            Vector2[] sketch = new Vector2[deck.Length];
            for (int p = 0; p < deck.Length; p++) sketch[p] = ToSketch(deck[p]);
            // Each shape is clipped to the sketch's own rectangle, so nothing spills out.
            Vector2[] rect = { Vector2.Zero, new(_sketchSize.X, 0), _sketchSize, new(0, _sketchSize.Y) };
            // Clipping can split a shape into several pieces or drop it entirely. Each piece is
            // kept on its own.
            foreach (Vector2[] piece in Geometry2D.IntersectPolygons(sketch, rect))
            {
                _outline.Add(piece);
                // The polyline needs the first point repeated at the end to close the outline.
                _outlineClosed.Add([.. piece, piece[0]]);
            }
        }

        // At least 140 px wide, so the header captions fit.
        float w = Mathf.Max(_sketchSize.X, 140f) + Margin * 2;
        float h = HeaderHeight + _sketchSize.Y + FooterHeight + Margin * 2;
        _fullSize = new Vector2(w, h);
        // Offsets are relative to the top-right anchor. The panel sits Margin × 2 in from the
        // right and top.
        OffsetRight = -Margin * 2; OffsetLeft = OffsetRight - w; OffsetTop = Margin * 2; OffsetBottom = OffsetTop + h;
    }

    /// <summary>Crops <paramref name="whole"/> to at most <paramref name="width"/> × <paramref name="height"/>. The crop is centred on <paramref name="keep"/> as far as <paramref name="whole"/> allows.</summary>
    static Rect2 Crop(Rect2 whole, Rect2 keep, float width, float height)
    {
        Vector2 size = new(Mathf.Min(whole.Size.X, width), Mathf.Min(whole.Size.Y, height));
        Vector2 c = keep.GetCenter();
        Vector2 lo = whole.Position + size * 0.5f, hi = whole.End - size * 0.5f;
        // The upper bound is kept no lower than the lower bound, so Clamp always gets an ordered
        // range.
        c = new Vector2(Mathf.Clamp(c.X, lo.X, Mathf.Max(lo.X, hi.X)), Mathf.Clamp(c.Y, lo.Y, Mathf.Max(lo.Y, hi.Y)));
        return new Rect2(c - size * 0.5f, size);
    }

    /// <summary>
    /// A collider's footprint on the floor plane. It is the convex hull of a box's corners or of
    /// a convex shape's points, as placed. Any other shape is skipped.
    /// </summary>
    static Vector2[]? Flatten(Shape3D shape, Transform3D at)
    {
        List<Vector2> raw = new();
        if (shape is BoxShape3D box)
        {
            Vector3 h = box.Size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all eight corners.
                // Height is then dropped.
                Vector3 p = at * new Vector3((i & 1) != 0 ? h.X : -h.X, (i & 2) != 0 ? h.Y : -h.Y, (i & 4) != 0 ? h.Z : -h.Z);
                raw.Add(new Vector2(p.X, p.Z));
            }
        }
        else if (shape is ConvexPolygonShape3D hull)
        {
            foreach (Vector3 p in hull.Points) { Vector3 q = at * p; raw.Add(new Vector2(q.X, q.Z)); }
        }
        else return null;

        Vector2[] edge = Geometry2D.ConvexHull(raw.ToArray());
        // If the hull repeats its first point at the end, that copy is removed so the polygon is
        // open.
        return edge.Length > 1 && edge[0] == edge[^1] ? edge[..^1] : edge;
    }

    static Rect2 Bounds(IReadOnlyList<Vector2> points)
    {
        // With no points, a unit square at the origin keeps the later divisions away from zero.
        if (points.Count == 0) return new Rect2(new Vector2(-0.5f, -0.5f), new Vector2(1, 1));
        Rect2 r = new(points[0], Vector2.Zero);
        foreach (Vector2 p in points) r = r.Expand(p);
        return r;
    }

    static Rect2 Bounds(List<Vector2[]> shapes)
    {
        List<Vector2> all = new();
        foreach (Vector2[] s in shapes) all.AddRange(s);
        return Bounds(all);
    }

    /// <summary>Converts a floor-plane point to a sketch point.</summary>
    Vector2 ToSketch(Vector2 deck) => (deck - _view.Position) * _scale;

    public override void _Draw()
    {
        if (_vehicle is null || !GodotObject.IsInstanceValid(_vehicle)) return;
        Vector2 size = Size;
        DrawStyleBox(_panel, new Rect2(Vector2.Zero, size));

        Font? caption = UiKit.FontUiBold;
        Font numeric = HoloStyle.FontNumeric ?? caption!;
        int fontCaption = UiKit.Px(10), fontMarker = UiKit.Px(9);

        IReadOnlyList<Vehicle.Seat> seats = _vehicle.Seats;
        if (Folded) { DrawChip(seats, caption!, numeric); return; }
        if (caption is not null)
        {
            DrawString(caption, new Vector2(Margin, 19f), "SEATS", default, -1, fontCaption, HoloStyle.Caption);
            DrawString(caption, new Vector2(Margin, 19f), $"{_range} · MOVE", HorizontalAlignment.Right, size.X - Margin * 2, fontCaption, HoloStyle.Caption);
        }

        Vector2 origin = new(Mathf.Round((size.X - _sketchSize.X) * 0.5f), HeaderHeight + Margin);
        DrawRect(new Rect2(origin, _sketchSize), HoloStyle.GlassDeep);
        Color fill = HoloStyle.Cyan with { A = 0.07f }, stroke = HoloStyle.Cyan with { A = 0.45f };
        // Outlines are stored in sketch coordinates, so they are drawn shifted by the sketch's
        // origin.
        DrawSetTransform(origin);
        for (int i = 0; i < _outline.Count; i++)
        {
            DrawColoredPolygon(_outline[i], fill);
            DrawPolyline(_outlineClosed[i], stroke, 1f, antialiased: true);
        }
        DrawSetTransform(Vector2.Zero);
        // Screen y follows z, and seats face −Z, so the top of the sketch is the front. The arrow
        // marks that.
        Vector2 fore = origin + new Vector2(_sketchSize.X * 0.5f, 3f);
        DrawColoredPolygon(new Vector2[]
        {
            fore + new Vector2(0, -1), fore + new Vector2(5, 6), fore + new Vector2(-5, 6),
        }, HoloStyle.Cyan with { A = 0.55f });

        Vehicle.Seat? mine = Body.CurrentSeat;
        // On for 0.3 s of every 0.5 s.
        bool blink = Mathf.PosMod(_blink, 0.5f) < 0.3f;
        for (int i = 0; i < seats.Count && i < _seatAt.Length; i++)
        {
            Vehicle.Seat seat = seats[i];
            Vector2 at = origin + ToSketch(_seatAt[i]);
            Rect2 tile = new(at - MarkerSize * 0.5f, MarkerSize);
            // The player's own seat is not drawn as taken.
            bool mineHere = ReferenceEquals(seat, mine), taken = !seat.IsFree && !mineHere;
            Color line = mineHere ? HoloStyle.Amber : taken ? HoloStyle.Ink with { A = 0.75f } : HoloStyle.Cyan;
            Color tileFill = mineHere ? HoloStyle.Amber with { A = 0.85f } : taken ? HoloStyle.Ink with { A = 0.55f } : HoloStyle.GlassDeep;
            Color numeral = mineHere || taken ? new Color(0.02f, 0.06f, 0.08f) : HoloStyle.Ink;
            if ((i == _askedSeat || i == _confirmSeat || i == _flashSeat) && blink)
            {
                line = HoloStyle.Amber;
                if (!mineHere && !taken) tileFill = HoloStyle.Amber with { A = 0.25f };
            }
            // A short tick from the tile's edge shows which way the seat faces.
            Vector2 edge = at + _seatFacing[i] * new Vector2(MarkerSize.X * 0.5f, MarkerSize.Y * 0.5f);
            DrawLine(edge, edge + _seatFacing[i] * 4f, line, 1.5f, antialiased: true);
            DrawRect(tile, tileFill);
            DrawRect(tile, line, filled: false, width: 1);
            if (seat.IsHelm) DrawRect(tile.Grow(-2), line with { A = line.A * 0.6f }, filled: false, width: 1);
            if (numeric is not null)
            {
                float ascent = (float)numeric.GetAscent(fontMarker), descent = (float)numeric.GetDescent(fontMarker);
                Vector2 baseline = new(tile.Position.X, at.Y + (ascent - descent) * 0.5f);
                DrawString(numeric, baseline, KeyOf(i), HorizontalAlignment.Center, MarkerSize.X, fontMarker, numeral);
            }
        }

        // A note takes the bottom line. Otherwise it shows the player's seat, with its key only
        // when the seat is within F1–F11.
        string line2 = _note.Length > 0 ? _note : mine is not null ? $"{(mine.Index < KeyNames.Length ? $"{KeyNames[mine.Index]} · " : string.Empty)}{mine.Label.ToUpperInvariant()}" : string.Empty;
        if (caption is not null && line2.Length > 0)
            DrawString(caption, new Vector2(Margin, size.Y - Margin - 3f), line2, HorizontalAlignment.Center, size.X - Margin * 2, fontCaption, _note.Length > 0 ? HoloStyle.Amber : HoloStyle.Caption);
    }

    void DrawChip(IReadOnlyList<Vehicle.Seat> seats, Font caption, Font numeric)
    {
        if (caption is null || numeric is null) return;
        int filled = 0;
        foreach (Vehicle.Seat seat in seats) if (!seat.IsFree) filled++;
        float baseline = (float)(Size.Y * 0.5f + 5);
        int size = UiKit.Px(11);
        DrawString(caption, new Vector2(10, baseline), "CREW", default, -1, size, HoloStyle.Caption);
        DrawString(numeric, new Vector2(48, baseline + 1), $"{filled} / {seats.Count}", default, -1, UiKit.Px(13), HoloStyle.Ink);

        Vehicle.Seat? mine = Body.CurrentSeat;
        if (mine is not null && mine.Index < KeyNames.Length)
            DrawString(caption, new Vector2(Margin, baseline), $"{KeyNames[mine.Index]} · {mine.Label.ToUpperInvariant()}", HorizontalAlignment.Right, Size.X - Margin * 2 - 2, size, HoloStyle.Amber);
    }

    /// <summary>
    /// Seats past F11 have no key and show a dot.
    /// </summary>
    static string KeyOf(int seat) => seat < KeyNames.Length ? KeyNames[seat] : "·";
}
