using Godot;

namespace Zalteno.Core.Client.Vitals;

public sealed partial class VitalMeterIcon
{
    /// <summary>
    /// One glyph, drawn in white at its full size over a square frame. The
    /// two halves of the meter share every line of this rather than keeping
    /// two copies of it that could be edited apart; the meter then sets the
    /// modulation each half needs: the empty ghost shows its colour at a
    /// faint alpha, and the full glyph shows it at full strength.
    /// </summary>
    private sealed partial class Glyph : Control
    {
        public VitalType Type { get; init; }

        public Glyph()
        {
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            // Drawn in white so each half's SelfModulate alone sets its colour; the drawing
            // depends only on Type and Size.
            VitalIcon.DrawGlyph(this, Type, Size, Colors.White);
        }
    }
}
