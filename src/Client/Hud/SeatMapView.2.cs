using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// A small floor plan of the vehicle you are in — a top-down sketch of the
/// chassis with every seat as a labelled marker.
///
/// F1‥F11 send you to seat N.  The map never claims a seat for you: a seat
/// that is taken, or a vehicle that still needs repairing, refuses in words,
/// and controls that still need care are given up only after a second press.
/// </summary>
public sealed partial class SeatMapView : Control
{
    const float MaxWidth = 190f;
    const float MaxHeight = 230f;
    /// <summary>Smallest seat-to-seat gap on the sketch, in pixels.</summary>
    const float MinSeatGap = 24f;
    /// <summary>Room kept around a seat on the sketch.</summary>
    const float SeatPad = 16f;
    const float MaxScale = 60f;
    const float Margin = 8f;

    private readonly HoloBox _panel = HoloStyle.Panel();
    private static readonly Vector2 MarkerSize = new(21f, 14f);
    private static readonly string[] KeyNames = BuildKeyNames();

    private Vehicle? _vehicle;
    private long _vehicleId = -1;

    private readonly List<Vector2[]> _outline = [];
    private readonly List<Vector2[]> _outlineClosed = [];
    private string _range = string.Empty;
    private Vector2[] _seatAt = [], _seatFacing = [];
    private Rect2 _view;
    private float _scale = 1f;
    private Vector2 _sketchSize;

    private int _confirmSeat = -1;
    private float _confirmLeft;
    private int _askedSeat = -1;
    private float _askedLeft;
    private int _flashSeat = -1;
    private float _flashLeft;
    private string _note = string.Empty;
    private float _blink;

    static readonly Vector2 ChipSize = new(186f, 28f);
    const float HeaderHeight = 17f;
    const float FooterHeight = 15f;
    const float ConfirmSeconds = 2f;
    const float NoteSeconds = 1.6f;
    const float OpenSeconds = 4f;
    Vector2 _fullSize = new(160f, 120f);
    /// <summary>How long the map stays open after the crew or your seat changes.</summary>
    float _openFor;
    int _occupancy = -1, _mySeat = -1;

    /// <summary>Folded to its chip: the HUD is adaptive and the map was not asked for.</summary>
    public bool Folded =>
        GameSettings.HudAdaptive && _openFor <= 0f && _note.Length == 0 && _confirmSeat < 0 && _askedSeat < 0;

    /// <summary>What this window's panel should be, so the HUD shrinks it around.</summary>
    public Vector2 WantedSize => Folded ? ChipSize : _fullSize;

    public required PlayerController Body { get; init; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Pinned to the top-right corner.
        AnchorLeft = 1; AnchorRight = 1; AnchorTop = 0; AnchorBottom = 0;
        Visible = false;
    }

    /// <summary>Shows the map of the vehicle the body is in, or hides it.</summary>
    public void Follow(Vehicle? vehicle, float delta)
    {
        Visible = vehicle != null;
        if (vehicle == null) { _vehicle = null; _vehicleId = -1; _confirmSeat = _askedSeat = _flashSeat = -1; return; }

        // The id is compared as well as the reference. A vehicle whose VehicleId changes is
        // rebuilt even when it is the same object.
        if (vehicle != _vehicle || vehicle.VehicleId != _vehicleId)
        {
            _vehicle = vehicle; _vehicleId = vehicle.VehicleId;
            Rebuild(vehicle);
            _openFor = OpenSeconds;   // a fresh cockpit always opens, so the keys are not a secret
        }

        // The crew or your own seat changing opens the map as well.
        int occupancy = 0;
        // Occupancy is packed into an int bitmask to detect crew changes cheaply. Only the first
        // 31 seats count, which keeps the shift clear of the sign bit. Changes in seats past 31 do
        // not reopen the map.
        for (int i = 0; i < vehicle.Seats.Count && i < 31; i++) if (!vehicle.Seats[i].IsFree) occupancy |= 1 << i;
        int mine = Body.CurrentSeat?.Index ?? -1;
        if (occupancy != _occupancy || mine != _mySeat) { _occupancy = occupancy; _mySeat = mine; _openFor = OpenSeconds; }
        _openFor = Mathf.Max(0f, _openFor - delta);

        var wanted = WantedSize;
        // Only the left and bottom edges move. The panel stays pinned by its top-right corner
        // while it folds or unfolds.
        if (!Mathf.IsEqualApprox(OffsetRight - OffsetLeft, wanted.X) || !Mathf.IsEqualApprox(OffsetBottom - OffsetTop, wanted.Y))
        {
            OffsetLeft = OffsetRight - wanted.X;
            OffsetBottom = OffsetTop + wanted.Y;
        }

        _blink += delta;
        _confirmLeft -= delta;
        _askedLeft -= delta;
        _flashLeft -= delta;
        // The confirmation lapses on its own timer, so a second press after ConfirmSeconds asks
        // again instead of leaving.
        if (_confirmLeft <= 0f) _confirmSeat = -1;
        // The asked mark is dropped early if the seat index no longer exists or someone else took
        // the seat.
        if (_askedSeat >= 0 && (_askedLeft <= 0f || _askedSeat >= vehicle.Seats.Count || !vehicle.Seats[_askedSeat].IsFree)) _askedSeat = -1;
        if (_flashLeft <= 0f)
        {
            _flashSeat = -1;
            // Only once the still-unanswered question is gone does it stop
            // owning the footer.
            if (_confirmSeat < 0) _note = string.Empty;    // else the question stays, until the timer fires too
        }
        QueueRedraw();
    }

    /// <summary>Sends the body toward the pressed seat; true when the key was used.</summary>
    public bool TryKey(InputEventKey key)
    {
        // F1‥F11 map to seats 0‥10 by their offset from F1. The logical keycode is preferred and
        // the physical one is the fallback when it is None. Any other key gives a negative or
        // out-of-range index and is passed on unused, as is any press with Ctrl or Alt held.
        int seat = (int)(key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode) - (int)Key.F1;
        if (seat < 0 || seat >= KeyNames.Length || key.CtrlPressed || key.AltPressed) return false;
        if (Body.CurrentSeat is not { } mark || Body.IsDead || !Body.InputEnabled
            || !GodotObject.IsInstanceValid(mark.Vehicle) || seat >= mark.Vehicle.Seats.Count) return false;

        // Every handled key reopens the map, so its answer is seen even when the HUD is folded.
        _openFor = OpenSeconds;      // an answering window is open, whatever it says
        var vehicle = mark.Vehicle;
        var target = vehicle.Seats[seat];

        if (target == mark) { Note(seat, "YOU ARE HERE", NoteSeconds); return true; }
        if (!target.IsFree) { Note(seat, $"{KeyNames[seat]} IS TAKEN", NoteSeconds); return true; }
        if (!vehicle.Record.IsRepaired) { Note(seat, "NEEDS REPAIRING", NoteSeconds); return true; }

        // A wheel that would fall from your hand asks once more; the second
        // press, with the seat still free, says "yes, leave it".
        if (mark.IsHelm && vehicle.LeavingNeedsCare(mark) && _confirmSeat != seat)
        {
            _confirmSeat = seat; _confirmLeft = ConfirmSeconds;
            Note(seat, $"{KeyNames[seat]} AGAIN TO LEAVE THE CONTROLS", ConfirmSeconds);
            return true;
        }

        // From here the seat is asked for, not taken. _askedSeat keeps that seat marked for
        // NoteSeconds, or until it stops being free, whichever comes first. Follow drops the mark
        // at that point.
        _confirmSeat = -1;
        _askedSeat = seat; _askedLeft = NoteSeconds;
        _note = string.Empty;
        vehicle.Field?.RequestSeat(vehicle, seat);
        return true;
    }

    private void Note(int seat, string text, float seconds = NoteSeconds) { _flashSeat = seat; _flashLeft = seconds; _note = text; }

    private void Rebuild(Vehicle vehicle)
    {
        // The chassis is built from collision shapes — exactly the parts that
        // stop a body from passing through — so the plan drawn here is the
        // plan of the thing you would walk into.
        var outlines = new List<Vector2[]>();
        foreach (var child in vehicle.GetChildren())
            if (child is CollisionShape3D { Shape: { } shape } mark)
            {
                var plan = Flatten(shape, mark.Transform);
                if (plan is { Length: >= 3 }) outlines.Add(plan);
            }

        int count = vehicle.Seats.Count;
        _seatAt = new Vector2[count];
        _seatFacing = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            var t = vehicle.Seats[i].Local;
            _seatAt[i] = new Vector2(t.Origin.X, t.Origin.Z);
            var forward = -t.Basis.Z;                  // the way this chair's occupant looks
            var drawn = new Vector2(forward.X, forward.Z);
            // A chair looking straight up or down has no flat facing, so it defaults to Up on the
            // sketch.
            _seatFacing[i] = drawn.LengthSquared() > 0.0001f ? drawn.Normalized() : Vector2.Up;
        }

        // The deck is the chassis outline; without one, the seats' envelope
        // with a metre around it.
        var envelope = Bounds(_seatAt);
        var deck = outlines.Count > 0 ? Bounds(outlines) : envelope.Grow(1f);
        float gap = float.MaxValue;
        for (int i = 0; i < count; i++)
            for (int j = i + 1; j < count; j++) gap = Mathf.Min(gap, _seatAt[i].DistanceTo(_seatAt[j]));
        // Each deck side is floored at 0.5 m. For example, a 0.1 m deck scales as if it were 0.5
        // m, giving 190 / 0.5 = 380 before the MaxScale cap.
        float scale = Mathf.Min(MaxWidth / Mathf.Max(deck.Size.X, 0.5f), MaxHeight / Mathf.Max(deck.Size.Y, 0.5f));
        // Close seats widen the scale so markers stay at least MinSeatGap apart. For example,
        // seats 0.4 m apart need a scale of 60 px/m, but the clamps below can undo this. A gap of
        // 0.01 or less, as with stacked seats, is ignored so the scale does not blow up.
        if (gap < float.MaxValue && gap > 0.01f && gap * scale < MinSeatGap) scale = MinSeatGap / gap;
        // ...but the seats must stay inside the panel: a scale too large for
        // the deck crops the deck instead — the seats and their keys never
        // leave the window.
        scale = Mathf.Min(scale, MaxScale);
        // The 32 px leaves room for the markers around the seat envelope. With an envelope 5 m
        // wide, the scale is capped at (190 − 32) / 5 = 31.6 px/m.
        scale = Mathf.Min(scale, (MaxWidth - 32f) / Mathf.Max(envelope.Size.X, 0.01f));
        scale = Mathf.Min(scale, (MaxHeight - 32f) / Mathf.Max(envelope.Size.Y, 0.01f));
        _scale = scale;

        // The 0.15 m margin keeps the outline's edge line from touching the sketch border.
        var view = deck.Grow(0.15f);       // walls stop on the outside of the deck
        // Once scale is fixed, the deck is cut to the largest window MaxWidth × MaxHeight pixels
        // can show, centred on the seats. Merging the padded envelope afterwards keeps every seat
        // inside the view, even when the crop misses one.
        view = Crop(view, envelope, MaxWidth / scale, MaxHeight / scale);
        view = view.Merge(envelope.Grow(SeatPad / scale));
        _view = view;
        _sketchSize = view.Size * scale;

        _outline.Clear(); _outlineClosed.Clear();
        // With more seats than keys, the header range stops at F11.
        _range = count > 1 ? $"F1–{KeyNames[Mathf.Min(count, KeyNames.Length) - 1]}" : "F1";
        var clip = new[] { Vector2.Zero, new Vector2(_sketchSize.X, 0f), _sketchSize, new Vector2(0f, _sketchSize.Y) };
        foreach (var shape in outlines)
        {
            var local = new Vector2[shape.Length];
            for (int i = 0; i < shape.Length; i++) local[i] = ToSketch(shape[i]);
            // Outlines are clipped to the sketch rectangle. A clipped polygon may split into
            // several parts, and each part is stored twice: open for the fill, and closed by
            // repeating its first point for the edge line.
            foreach (var part in Geometry2D.IntersectPolygons(local, clip))
            {
                _outline.Add(part);
                _outlineClosed.Add([.. part, part[0]]);
            }
        }

        var natural = new Vector2(Mathf.Max(_sketchSize.X, 140f) + SeatPad,
            HeaderHeight + _sketchSize.Y + FooterHeight + SeatPad);
        _fullSize = natural;
        OffsetRight = -16f; OffsetLeft = OffsetRight - natural.X;
        OffsetTop = SeatPad; OffsetBottom = OffsetTop + natural.Y;
    }

    /// <summary>Narrows <paramref name="whole"/> to a window of the given size, centred on <paramref name="keep"/> as far as the whole allows.</summary>
    private static Rect2 Crop(Rect2 whole, Rect2 keep, float width, float height)
    {
        var size = new Vector2(Mathf.Min(whole.Size.X, width), Mathf.Min(whole.Size.Y, height));
        var center = keep.GetCenter();
        var floor = whole.Position + size * 0.5f;
        var ceil = whole.End - size * 0.5f;
        // If the window is bigger than the whole rectangle along an axis, ceil falls below floor.
        // Max then pins the centre to floor, so the whole rectangle is kept along that axis.
        center = new Vector2(Mathf.Clamp(center.X, floor.X, Mathf.Max(floor.X, ceil.X)),
                             Mathf.Clamp(center.Y, floor.Y, Mathf.Max(floor.Y, ceil.Y)));
        return new Rect2(center - size * 0.5f, size);
    }

    /// <summary>The top-down plan of one collision volume (convex), in deck metres; null when it has no volume to draw.</summary>
    private static Vector2[]? Flatten(Shape3D shape, Transform3D at)
    {
        var corners = new List<Vector2>();
        switch (shape)
        {
            case BoxShape3D { Size: var full }:
            {
                var half = full * 0.5f;
                for (int m = 0; m < 8; m++)
                {
                    // Bit 0, 1 and 2 of m pick the sign on X, Y and Z, giving all eight box
                    // corners. Only X and Z are kept for the top-down plan.
                    var p = at * new Vector3((m & 1) != 0 ? half.X : -half.X, (m & 2) != 0 ? half.Y : -half.Y, (m & 4) != 0 ? half.Z : -half.Z);
                    corners.Add(new Vector2(p.X, p.Z));
                }
                break;
            }
            case ConvexPolygonShape3D { Points: { } points }:
            {
                foreach (var p3 in points) { var p = at * p3; corners.Add(new Vector2(p.X, p.Z)); }
                break;
            }
            default: return null;     // only boxes and convex polygons are drawn
        }
        var hull = Geometry2D.ConvexHull(corners.ToArray());
        // The hull from Geometry2D.ConvexHull may repeat its first point at the end. That
        // duplicate is stripped so every point appears once.
        return hull is [_, .., var last] && hull[0] == last ? hull[..^1] : hull;
    }

    private static Rect2 Bounds(IReadOnlyList<Vector2> points)
    {
        // An empty point list gives a 1 m square around the origin, so the scale and crop never
        // divide by zero.
        if (points.Count == 0) return new Rect2(-0.5f, -0.5f, 1f, 1f);
        var rect = new Rect2(points[0], Vector2.Zero);
        foreach (var p in points) rect = rect.Expand(p);
        return rect;
    }

    private static Rect2 Bounds(List<Vector2[]> shapes)
    {
        var all = new List<Vector2>();
        foreach (var shape in shapes) all.AddRange(shape);
        return Bounds(all);
    }

    /// <summary>A deck point (metres around the vehicle's root) in sketch space.</summary>
    private Vector2 ToSketch(Vector2 deck) => (deck - _view.Position) * _scale;

    public override void _Draw()
    {
        if (_vehicle == null || !GodotObject.IsInstanceValid(_vehicle)) return;
        var size = Size;
        DrawStyleBox(_panel, new Rect2(Vector2.Zero, size));

        var ui = UiKit.FontUiBold;
        var numeric = HoloStyle.FontNumeric ?? ui;
        int tiny = UiKit.Px(10), key = UiKit.Px(9);
        var seats = _vehicle.Seats;

        if (Folded) { DrawChip(seats, ui, numeric); return; }

        if (ui != null)
        {
            DrawString(ui, new Vector2(8f, 19f), "SEATS", HorizontalAlignment.Left, -1f, tiny, HoloStyle.Caption);
            DrawString(ui, new Vector2(8f, 19f), $"{_range} · MOVE", HorizontalAlignment.Right, size.X - SeatPad, tiny, HoloStyle.Caption);
        }

        var at = new Vector2(Mathf.Round((size.X - _sketchSize.X) * 0.5f), HeaderHeight + 8f);   // sketch origin in panel
        DrawRect(new Rect2(at, _sketchSize), HoloStyle.GlassDeep);
        var wash = HoloStyle.Cyan; wash.A = 0.07f;
        var edge = HoloStyle.Cyan; edge.A = 0.45f;
        DrawSetTransform(at, 0f, null);
        for (int i = 0; i < _outline.Count; i++)
        {
            DrawColoredPolygon(_outline[i], wash);
            DrawPolyline(_outlineClosed[i], edge, 1f, true);
        }
        DrawSetTransform(Vector2.Zero, 0f, null);

        // The nose: which way is forward on the deck.
        var nose = at + new Vector2(_sketchSize.X * 0.5f, 3f);
        var arrow = new[] { nose + new Vector2(0f, -1f), nose + new Vector2(5f, 6f), nose + new Vector2(-5f, 6f) };
        var noseTint = HoloStyle.Cyan; noseTint.A = 0.55f;
        DrawColoredPolygon(arrow, noseTint);

        var mine = Body.CurrentSeat;
        // Flagged seats blink on a 0.5 s cycle: 0.3 s lit, then 0.2 s dark.
        bool blinkFlag = Mathf.PosMod(_blink, 0.5f) < 0.3f;
        for (int i = 0; i < seats.Count && i < _seatAt.Length; i++)
        {
            var s = seats[i];
            var p = at + ToSketch(_seatAt[i]);
            var box = new Rect2(p - MarkerSize * 0.5f, MarkerSize);
            bool here = s == mine, taken = !s.IsFree && !here;
            // Cyan/amber/ink — never red or green.
            var ink = here ? HoloStyle.Amber : taken ? HoloStyle.Ink with { A = 0.75f } : HoloStyle.Cyan;
            var fill = here ? HoloStyle.Amber with { A = 0.85f } : taken ? HoloStyle.Ink with { A = 0.55f } : HoloStyle.GlassDeep;
            var text = here || taken ? new Color(0.02f, 0.06f, 0.08f) : HoloStyle.Ink;
            bool flag = i == _askedSeat || i == _confirmSeat || i == _flashSeat;
            if (flag && blinkFlag) { ink = HoloStyle.Amber; if (!here && !taken) fill = HoloStyle.Amber with { A = 0.25f }; }

            // The drawn chair: a tick on the side its occupant faces.
            var facing = _seatFacing[i];
            // The tick starts on the marker's edge along the facing direction. The facing is
            // scaled by the half-size per axis, so a sideways chair sits 10.5 px out and a forward
            // one 7 px.
            var tip = p + facing * new Vector2(MarkerSize.X * 0.5f, MarkerSize.Y * 0.5f);
            DrawLine(tip, tip + facing * 4f, ink, 1.5f, true);
            DrawRect(box, fill);
            DrawRect(box, ink, false, 1f);
            if (s.IsHelm) DrawRect(box.Grow(-2f), ink with { A = ink.A * 0.6f }, false, 1f);
            if (numeric != null)
            {
                float cap = numeric.GetAscent(key), dn = numeric.GetDescent(key);
                var baseline = new Vector2(box.Position.X, p.Y + (cap - dn) * 0.5f);
                DrawString(numeric, baseline, KeyOf(i), HorizontalAlignment.Center, MarkerSize.X, key, text);
            }
        }

        // The footer: a pending note, else where you are.
        string mineLabel = mine != null
            ? $"{(mine.Index < KeyNames.Length ? $"{KeyNames[mine.Index]} · " : string.Empty)}{mine.Label.ToUpperInvariant()}"
            : string.Empty;
        var footer = _note.Length > 0 ? _note : mineLabel;
        if (ui != null && footer.Length > 0)
        {
            var flagged = _note.Length > 0 ? HoloStyle.Amber : HoloStyle.Caption;
            DrawString(ui, new Vector2(8f, size.Y - 8f - 3f), footer, HorizontalAlignment.Center, size.X - SeatPad, tiny, flagged);
        }
    }

    /// <summary>Folded to its chip: the crew count and where you are.</summary>
    private void DrawChip(IReadOnlyList<Vehicle.Seat> seats, Font? caption, Font? numeric)
    {
        // The chip draws nothing until both fonts exist. The panel is still drawn behind it.
        if (caption == null || numeric == null) return;
        int occupied = 0;
        foreach (var seat in seats) if (!seat.IsFree) occupied++;
        const int size = 11;
        var baseline = Size.Y * 0.5f + 5f;
        DrawString(caption, new Vector2(10f, baseline), "CREW", HorizontalAlignment.Left, -1f, UiKit.Px(size), HoloStyle.Caption);
        DrawString(numeric, new Vector2(48f, baseline + 1f), $"{occupied} / {seats.Count}", HorizontalAlignment.Left, -1f, UiKit.Px(13), HoloStyle.Ink);
        var mine = Body.CurrentSeat;
        if (mine != null && mine.Index < KeyNames.Length)
            DrawString(caption, new Vector2(8f, baseline), $"{KeyNames[mine.Index]} · {mine.Label.ToUpperInvariant()}", HorizontalAlignment.Right,
                Size.X - SeatPad - 2f, UiKit.Px(size), HoloStyle.Amber);
    }

    /// <summary>The drawn key of one seat; seats past the last key get a dot.</summary>
    private static string KeyOf(int seat) => seat < KeyNames.Length ? KeyNames[seat] : "·";

    private static string[] BuildKeyNames()
    {
        var keys = new string[11];
        for (int i = 0; i < keys.Length; i++) keys[i] = $"F{i + 1}";
        return keys;
    }
}
