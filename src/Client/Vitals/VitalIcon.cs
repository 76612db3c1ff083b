using System;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// One hand-drawn glyph for one of the seven vitals tracks: a thermometer is
/// comfort, a lightning bolt is stamina, a heart is health, no letters at all.
///
/// The glyphs are drawn with Godot vector primitives (UiGlyphs), so the icon
/// tints to whatever colour each caller passes.
/// </summary>
public sealed partial class VitalIcon : Control
{
	/// <summary>Which vital this icon stands for.</summary>
	public VitalType Type { get; set; }

	/// <summary>The vital's own colour.</summary>
	public Color GlyphColor { get; set; } = Colors.White;

	/// <summary>The warn colour the glyph pulses toward in the low/danger bands.</summary>
	public Color WarningColor { get; set; } = Colors.White;

	/// <summary>0..1 pulse strength. 0 means steady glyph, 1 means fully warning-lerped.</summary>
	public float PulseAmount { get; set; }

	public VitalIcon()
	{
		// The minimum size is just a layout floor.
		CustomMinimumSize = new Vector2(18, 18);
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw()
	{
		Vector2 size = Size;
		// Before layout the size can be zero, and nothing is drawn then.
		if (size.X <= 0 || size.Y <= 0)
		{
			return;
		}

		// Pulse: lerp toward the warning colour by the pulse amount.
		Color col = PulseAmount > 0f ? GlyphColor.Lerp(WarningColor, PulseAmount) : GlyphColor;

		// The setters do not request a redraw, so a new Type, colour or pulse only shows after
		// QueueRedraw.
		DrawGlyph(this, Type, size, col);
	}

	/// <summary>
	/// Shared glyph dispatcher. Kept as a static so a caller holding only a
	/// CanvasItem can draw without owning an icon control.
	/// </summary>
	public static void DrawGlyph(CanvasItem ci, VitalType type, Vector2 size, Color col)
	{
		// Every VitalType drawn here needs a matching case. Otherwise its icon stays blank.
		switch (type)
		{
			case VitalType.Health:
				UiGlyphs.Heart(ci, size, col);
				break;
			case VitalType.Stamina:
				UiGlyphs.Bolt(ci, size, col);
				break;
			case VitalType.Sanity:
				UiGlyphs.Mind(ci, size, col);
				break;
			case VitalType.Comfort:
				UiGlyphs.Thermometer(ci, size, col);
				break;
			case VitalType.Hunger:
				UiGlyphs.Morsel(ci, size, col);
				break;
			case VitalType.Thirst:
				UiGlyphs.Droplet(ci, size, col);
				break;
			case VitalType.Air:
				UiGlyphs.Bubbles(ci, size, col);
				break;
			default:
				// Any other member: draw nothing rather than guess.
				break;
		}
	}
}
