using Godot;

namespace Zalteno.Core.Client.Inventory;

// A place to put a carried item away, drawn as the dock it lives in.
//
// Three distinct silhouettes: a pack with a strap, a raised tent, a box. The
// point is that at a glance they cannot be mistaken for one another.
public sealed partial class StoreDock : Control
{
    public enum Glyph { Pack, Tent, Chest }

    // --- what it shows --------------------------------------------------

    readonly Label _title;
    readonly Label _count;
    readonly Label _hint;

    Glyph _glyph;
    bool _hot;
    bool _compact;

    const float WideWidth = 150f;
    const float CompactWidth = 78f;

    public StoreDock()
    {
        CustomMinimumSize = new Vector2(WideWidth, 0);
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // The dock and its labels all ignore the mouse, and nothing in this class handles input.
        // Hot only changes when something sets the property.
        MouseFilter = MouseFilterEnum.Ignore;

        var stack = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.End,
        };
        stack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Leaves room for the glyph above the text without measuring it,
        // since the glyph is drawn rather than being a child
        stack.OffsetBottom = -18f;
        stack.AddThemeConstantOverride("separation", 4);
        AddChild(stack);

        _title = Centred(InventoryTheme.Text(string.Empty, InventoryTheme.Ink, "InventoryTitle"));
        _count = Centred(InventoryTheme.Text(string.Empty, InventoryTheme.Dim));
        _hint = Centred(InventoryTheme.Text("Drop here to send\nClick to open", InventoryTheme.Faint, 13));

        stack.AddChild(_title);
        stack.AddChild(_count);
        stack.AddChild(_hint);
    }

    // --- public surface -------------------------------------------------

    public void Show(Glyph glyph, string title, string count)
    {
        _title.Text = title;
        _count.Text = count;
        // Labels redraw themselves, so only a glyph change needs a redraw here. _glyph starts as
        // Pack, and the first draw already covers that.
        if (_glyph != glyph)
        {
            _glyph = glyph;
            QueueRedraw();
        }
    }

    public bool Compact
    {
        get => _compact;
        set
        {
            if (_compact == value) return;
            _compact = value;
            // Only the minimum width changes here, not the actual size.
            CustomMinimumSize = new Vector2(value ? CompactWidth : WideWidth, 0);
            _title.Visible = !value;
            _hint.Visible = !value;
            QueueRedraw();
        }
    }

    public bool Hot
    {
        get => _hot;
        set { if (_hot != value) { _hot = value; QueueRedraw(); } }
    }

    // --- drawing --------------------------------------------------------

    public override void _Draw()
    {
        var edge = _hot ? InventoryTheme.Selected : InventoryTheme.PanelEdge;
        DrawStyleBox(InventoryTheme.Box(_hot
            ? InventoryTheme.SlotHover
            : InventoryTheme.Panel, edge, _hot ? 2 : 1, 6),
            new Rect2(Vector2.Zero, Size));

        // The glyph sits in the upper part of the dock, above the text
        var glyphSize = Mathf.Min(Size.X - (_compact ? 20 : 40), 110);
        var glyphBox = new Rect2(
            (Size.X - glyphSize) * 0.5f,
            Mathf.Max(24, (Size.Y - glyphSize) * 0.38f),
            glyphSize, glyphSize);

        var ink = _hot ? InventoryTheme.Selected : InventoryTheme.Dim;
        switch (_glyph)
        {
            case Glyph.Pack: DrawPack(glyphBox, ink); break;
            case Glyph.Tent: DrawTent(glyphBox, ink); break;
            // Chest and any value outside the enum both draw the chest.
            default: DrawChest(glyphBox, ink); break;
        }
    }

    static Label Centred(Label label)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.MouseFilter = MouseFilterEnum.Ignore;
        return label;
    }

    // Fractions of the glyph box, so the shapes scale with the dock
    Vector2 At(Rect2 box, float x, float y) =>
        box.Position + new Vector2(box.Size.X * x, box.Size.Y * y);

    /// <summary>
    /// Each point pair is a fraction of the box, as in At.
    /// </summary>
    void Outline(Rect2 box, Color ink, params (float, float)[] points)
    {
        var pts = new Vector2[points.Length + 1];
        for (var i = 0; i < points.Length; i++)
            pts[i] = At(box, points[i].Item1, points[i].Item2);
        // Repeating the first point closes the outline.
        pts[points.Length] = pts[0];
        DrawPolyline(pts, ink, 3f, true);
    }

    // A pack seen from the front, with a strap loop on top, a flap and a pocket
    void DrawPack(Rect2 box, Color ink)
    {
        var body = new Rect2(At(box, 0.18f, 0.22f), new Vector2(box.Size.X * 0.64f, box.Size.Y * 0.74f));
        // The corner radius is 14% of the glyph width, so a 110 box gives 15.
        DrawStyleBox(InventoryTheme.Box(Colors.Transparent, ink, 3, (int)(box.Size.X * 0.14f)), body);

        // The strap loop over the top
        DrawArc(At(box, 0.5f, 0.2f), box.Size.X * 0.13f, Mathf.Pi, Mathf.Tau, 16, ink, 3f, true);

        // The flap across the top of the body
        DrawPolyline(new[]
        {
            At(box, 0.18f, 0.44f), At(box, 0.5f, 0.52f), At(box, 0.82f, 0.44f),
        }, ink, 3f, true);

        // The pocket
        var pocket = new Rect2(At(box, 0.32f, 0.62f), new Vector2(box.Size.X * 0.36f, box.Size.Y * 0.22f));
        DrawStyleBox(InventoryTheme.Box(Colors.Transparent, ink, 2, 4), pocket);
    }

    // A tent seen from the front: a triangle with an opening down its face
    void DrawTent(Rect2 box, Color ink)
    {
        // The base at 0.88 lines up with the flap ends and the ground line.
        Outline(box, ink, (0.50f, 0.12f), (0.92f, 0.88f), (0.08f, 0.88f));

        // The flap
        DrawPolyline(new[]
        {
            At(box, 0.38f, 0.88f), At(box, 0.50f, 0.50f), At(box, 0.62f, 0.88f),
        }, ink, 3f, true);

        // The peak rope going up and off the top
        DrawLine(At(box, 0.5f, 0.12f), At(box, 0.5f, 0.04f), ink, 3f, true);

        // The ground line
        DrawLine(At(box, 0f, 0.88f), At(box, 1f, 0.88f), ink, 3f, true);
    }

    void DrawChest(Rect2 box, Color ink)
    {
        var body = new Rect2(At(box, 0.10f, 0.30f), new Vector2(box.Size.X * 0.80f, box.Size.Y * 0.56f));
        DrawStyleBox(InventoryTheme.Box(Colors.Transparent, ink, 3, 6), body);

        DrawLine(At(box, 0.1f, 0.48f), At(box, 0.9f, 0.48f), ink, 3f, true);

        // Latch
        DrawRect(new Rect2(At(box, 0.45f, 0.43f), new Vector2(box.Size.X * 0.10f, box.Size.Y * 0.12f)),
            ink, true);
    }
}
