namespace Zalteno.Core.Client.Inventory;

using Godot;

/// The load gauge: it senses the pack's lift class. Within capacity reads as a
/// calm gilt bar (the emptier the deeper the strain), and the moment the
/// carried weight passes the limit the bar stops pretending — it glows warn,
/// the capacity mark turns harsh, and a hatched overrun fills past it.
public sealed partial class LoadBar : Control
{
    public LoadBar()
    {
        CustomMinimumSize = new Vector2(0, 10);
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    private float _weight;
    private float _limit;

    public void Set(float weight, float limit)
    {
        // Skip the redraw when both values are unchanged within float tolerance.
        if (Mathf.IsEqualApprox(weight, _weight) && Mathf.IsEqualApprox(limit, _limit))
            return;

        _weight = weight;
        _limit = limit;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawStyleBox(InventoryTheme.Box(InventoryTheme.SlotEmpty, InventoryTheme.SlotEdge, 1, 3), new Rect2(Vector2.Zero, Size));

        // A zero or negative limit would divide by zero below, so draw only the empty frame.
        if (_limit <= 0f || _weight <= 0f) return;

        var over = _weight > _limit;
        // Scale to the larger value, so an overrun pulls the limit mark left: weight 150, limit
        // 100 puts it at two-thirds width.
        var scale = Mathf.Max(_weight, _limit);
        var limitX = Size.X * (_limit / scale);
        var weightX = Size.X * (Mathf.Min(_weight, _limit) / scale);
        var height = Size.Y - 4;
        // Within limit, 25 of 100 carried passes 0.75.
        var tint = over ? InventoryTheme.Warn : InventoryTheme.Gauge(1f - _weight / _limit);

        // The carried weight, up to whichever stops first — the limit or the bar's end.
        DrawRect(new Rect2(2, 2, Mathf.Max(0, weightX - 2), height), tint);

        if (!over) return;

        // Past the lift class: a hatched red run carries the overrun, and the
        // capacity mark goes harsh so the limit reads as the crossed line.
        var run = new Rect2(limitX, 2, Size.X - limitX - 2, height);
        DrawRect(run, InventoryTheme.Bad with { A = 0.55f });

        var hatch = InventoryTheme.Bad;
        // Strokes start one height left of the limit because their slanted lower ends can spill
        // into the fill.
        for (var x = limitX - height; x < Size.X; x += 7)
        {
            var a = new Vector2(x, Size.Y - 2);
            var b = new Vector2(x + height, 2);
            if (b.X > limitX && a.X < Size.X - 2)
                DrawLine(a, b, hatch, 2);
        }

        // Repaint the fill over those spilled stroke ends.
        DrawRect(new Rect2(2, 2, Mathf.Max(0, limitX - 2), height), tint);
        DrawRect(new Rect2(limitX - 1, 0, 2, Size.Y), InventoryTheme.Ink);
    }
}
