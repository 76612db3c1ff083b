using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// A vitals context icon that drains from top to bottom, flat and
/// monochrome, for the lower HUD's small meters.
///
/// The fill here is CLIPPING geometry rather than content scaling: the
/// icon is drawn twice, once dimmed as the empty shape and once in full
/// inside a clip region anchored at the bottom, and the region's height
/// follows the fill fraction. Nothing is scaled, nothing re-measured.
///
/// The empty shape is the context's own colour, dimmed.
/// </summary>
public sealed partial class VitalMeterIcon : Control
{
    private sealed partial class Glyph : Control
    {
        public VitalType Type { get; init; }
        public Color Colour { get; set; } = Colors.White;

        public Glyph() => MouseFilter = MouseFilterEnum.Ignore;

        public override void _Draw() => VitalIcon.DrawGlyph(this, Type, Size, Colour);
    }

    private readonly Glyph _empty;
    private readonly Control _clip;
    private readonly Glyph _full;

    /// <summary>0 empty, 1 full. Set from the meter's smoothed value.</summary>
    public float Fraction { get; set; } = 1f;

    public Color Colour { get; set; } = Colors.White;

    public VitalMeterIcon(VitalType type, float size)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(size, size);

        _empty = new Glyph { Type = type };
        AddChild(_empty);

        _clip = new Control { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        AddChild(_clip);

        _full = new Glyph { Type = type };
        _clip.AddChild(_full);
    }

    public override void _Process(double delta)
    {
        var s = Size;
        var f = Mathf.Clamp(Fraction, 0f, 1f);

        // The fraction is mapped onto the band between 8% and 92% of the
        // box's height, so the clip's height tracks the drawn shape rather
        // than the padding around it.
        var drained = s.Y * (0.08f + 0.84f * f);

        _empty.Size = s;
        // Only the alpha is replaced, so the empty shape stays in the context's colour.
        _empty.Colour = Colour with { A = 0.22f };

        // The clip is pinned to the bottom and grows upward as the fraction rises, so the icon
        // drains from the top.
        _clip.Position = new Vector2(0, s.Y - drained);
        _clip.Size = new Vector2(s.X, drained);

        // Anchored at the bottom: the full glyph's own bottom tip sits at
        // the clip region's bottom edge, so the visible part is exactly
        // the bottom `drained` px of the shape.
        _full.Position = new Vector2(0, drained - s.Y);
        _full.Size = s;
        _full.Colour = Colour;

        // The glyphs draw only in _Draw, so colour and size changes need an explicit redraw every
        // frame.
        _empty.QueueRedraw();
        _full.QueueRedraw();
    }
}
