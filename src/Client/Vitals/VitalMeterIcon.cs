using System;
using Godot;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// A vital rendered as its own meter icon — the icon filling with a
/// *liquid* level. The glyph's own ink is taken as the vessel and a fraction
/// of its height — counted from the bottom — is poured into. The fill is
/// therefore the glyph itself rising, its silhouette, never a rectangle,
/// while the empty ghost beneath it makes the lost part visible. The
/// fraction is clamped into 0..1 and then mapped well inside the glyph: a
/// liquid read as exactly full or exactly empty stops being a liquid, and
/// level 0 still keeps enough ink to be a residue, distinct from off.
///
/// The rebuild runs only when the icon's size, level or colour has moved
/// since the last frame; a still vital is a still icon. The glyphs are
/// asked to redraw only when the size changed. The <c>Updates</c> and
/// <c>Redraws</c> counters make that testable rather than a matter of taste.
/// </summary>
public sealed partial class VitalMeterIcon : Control
{
    private readonly Glyph _empty;
    private readonly Control _clip;
    private readonly Glyph _full;

    /// <summary>
    /// The one VISIBLE fraction of a vital: how much of it remains. The
    /// read is clamped into [0, 1] before it is used, so a hand that
    /// overshoots cannot paint outside the meter.
    /// </summary>
    public float Fraction { get; set; } = 1f;

    /// <summary>
    /// The ink the full glyph is drawn in; the empty ghost shows it at a
    /// faint alpha.
    /// </summary>
    public Color Colour { get; set; } = Colors.White;

    /// <summary>
    /// Sentinels outside any clamped level, so the first frame can never match and always rebuilds.
    /// </summary>
    private Vector2 _drawnSize = new Vector2(-1f, -1f);
    private float _drawnLevel = -1f;
    private Color _drawnColour = new Color(0f, 0f, 0f, -1f);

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

    /// <summary>
    /// How many times the icon has ASSIGNED a rebuilt size and position,
    /// counted so an assertion can pin down that a frame in which nothing
    /// changed assigned nothing. The count advances on every frame in which
    /// the size, the level or the colour moved.
    /// </summary>
    internal int Updates { get; private set; }

    /// <summary>
    /// How many times the two glyphs have been asked to REDRAW. It advances
    /// only when the icon is resized; a new level or colour moves and tints
    /// the glyphs without redrawing them.
    /// </summary>
    internal int Redraws { get; private set; }

    public override void _Process(double delta)
    {
        var size = Size;
        var level = Mathf.Clamp(Fraction, 0f, 1f);

        // The level is compared approximately so float jitter in a still vital does not count as a
        // change.
        if (size == _drawnSize && Mathf.IsEqualApprox(level, _drawnLevel) && Colour == _drawnColour)
        {
            // Nothing the frame rebuilds has moved — a still vital, a still
            // icon.
            return;
        }

        // Read before _drawnSize is overwritten below, after which this comparison would always be
        // false.
        var resized = size != _drawnSize;
        _drawnSize = size;
        _drawnLevel = level;
        _drawnColour = Colour;
        Updates++;

        // Maps level 0..1 onto 8%..92% of the height; for a 40px icon, level 0.5 fills 20px and
        // level 0 still leaves 3.2px.
        var fill = size.Y * (0.08f + 0.84f * level);

        _empty.Size = size;
        var ghost = Colour;
        ghost.A = 0.22f;
        _empty.SelfModulate = ghost;

        // The clip is the bottom band of height fill; the full glyph is shifted up by the same
        // amount so it lines up with the ghost. Size 40, fill 20: clip at 20, glyph at -20.
        _clip.Position = new Vector2(0f, size.Y - fill);
        _clip.Size = new Vector2(size.X, fill);
        _full.Position = new Vector2(0f, fill - size.Y);
        _full.Size = size;
        _full.SelfModulate = Colour;

        // Tint and clipping take effect without drawing again; only the drawn shape depends on
        // size.
        if (resized)
        {
            Redraws++;
            _empty.QueueRedraw();
            _full.QueueRedraw();
        }
    }
}
