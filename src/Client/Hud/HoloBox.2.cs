/*
 * Draws a HUD panel background straight onto a canvas item: a plain rectangle or a five-sided
 * polygon with one corner cut off, then a fading glow band along the top edge, then optional
 * L-shaped corner brackets. _Draw reads the public properties on every draw and calls
 * BuildChamferPolygon only when a corner is actually cut. HoloStyle supplies the colours and the
 * factory methods that configure these boxes.
 */
using Godot;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// StyleBox that draws one corner as a hard 45-degree chamfer plus a faint top
/// glow: a sharp, sci-fi panel edge.
/// </summary>
public partial class HoloBox : StyleBox
{
	public enum Chamfer { None, TopLeft, TopRight, BottomLeft, BottomRight }

	public Color Fill { get; set; } = HoloStyle.Glass;
	public Color Accent { get; set; } = HoloStyle.Cyan;
	/// <summary>
	/// Peak alpha factor of the top glow, further scaled by 0.6 and Accent's alpha; zero or less
	/// skips the glow entirely.
	/// </summary>
	public float TopGlow { get; set; } = 0.1f;
	public Chamfer CutCorner { get; set; } = Chamfer.None;
	/// <summary>
	/// Pixels cut from each of the two edges meeting at the chamfered corner; zero or less draws a
	/// square rectangle.
	/// </summary>
	public float CutSize { get; set; } = 12f;

	/// <summary>
	/// Optic corner brackets: short strokes in the accent colour on every corner
	/// that is not chamfered.
	/// </summary>
	public bool OpticBrackets { get; set; }

	public override void _Draw(Rid toCanvasItem, Rect2 rect)
	{
		// An empty or inverted rect draws nothing, not even glow or brackets.
		if (rect.Size.X <= 0f || rect.Size.Y <= 0f) return;
		if (CutCorner == Chamfer.None || CutSize <= 0f)
		{
			RenderingServer.CanvasItemAddRect(toCanvasItem, rect, Fill);
			if (OpticBrackets)
			{
				// An unchamfered box with brackets also gets a closed 1px outline in Edge; the
				// fifth point repeats the first to close the loop.
				Vector2[] ob =
				{
					rect.Position,
					new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y),
					rect.Position + rect.Size,
					new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y),
					rect.Position,
				};
				Color oc = HoloStyle.Edge;
				RenderingServer.CanvasItemAddPolyline(toCanvasItem, ob,
					new[] { oc, oc, oc, oc, oc }, 1f, antialiased: false);
			}
		}
		else
		{
			var poly = BuildChamferPolygon(rect, CutCorner, CutSize);
			RenderingServer.CanvasItemAddPolygon(toCanvasItem, poly, new[] { Fill, Fill, Fill, Fill, Fill });
			// Repeating poly[0] closes the outline; this branch only runs with a corner set, so
			// poly always has five points.
			Vector2[] outline = { poly[0], poly[1], poly[2], poly[3], poly[4], poly[0] };
			Color edge = HoloStyle.Edge;
			RenderingServer.CanvasItemAddPolyline(toCanvasItem, outline,
				new[] { edge, edge, edge, edge, edge, edge }, 1f, antialiased: false);
		}
		if (TopGlow > 0f)
		{
			// Six 1px rows fade linearly, from a factor of TopGlow at i=0 down to TopGlow/6 at
			// i=5.
			for (int i = 0; i < 6; i++)
			{
				float alpha = TopGlow * (1f - i / 6f);
				// Rows under a top chamfer shrink by CutSize-i to follow the diagonal, e.g.
				// CutSize 12 trims row 0 by 12 and row 5 by 7; TopLeft also moves x right by that
				// amount, TopRight trims only the right end.
				float w = rect.Size.X - ((CutCorner == Chamfer.TopRight || CutCorner == Chamfer.TopLeft) && i < CutSize ? CutSize - i : 0f);
				float x = rect.Position.X + (CutCorner == Chamfer.TopLeft && i < CutSize ? CutSize - i : 0f);
				var c = Accent; c.A = Accent.A * alpha * 0.6f;
				RenderingServer.CanvasItemAddRect(toCanvasItem, new Rect2(x, rect.Position.Y + i, w, 1f), c);
			}
		}
		if (OpticBrackets)
		{
			var ob = Accent; ob.A = Accent.A * 0.45f;
			var p = rect.Position;
			var s = rect.Size;
			// Two 8px strokes per corner; the chamfered corner gets none.
			float inset = 8f;
			if (CutCorner != Chamfer.TopLeft)
				RenderingServer.CanvasItemAddPolyline(toCanvasItem,
					new[] { new Vector2(p.X, p.Y + inset), p, new Vector2(p.X + inset, p.Y) },
					new[] { ob, ob, ob }, 1.5f, false);
			if (CutCorner != Chamfer.TopRight)
				RenderingServer.CanvasItemAddPolyline(toCanvasItem,
					new[] { new Vector2(p.X + s.X - inset, p.Y), new Vector2(p.X + s.X, p.Y), new Vector2(p.X + s.X, p.Y + inset) },
					new[] { ob, ob, ob }, 1.5f, false);
			if (CutCorner != Chamfer.BottomLeft)
				RenderingServer.CanvasItemAddPolyline(toCanvasItem,
					new[] { new Vector2(p.X, p.Y + s.Y - inset), new Vector2(p.X, p.Y + s.Y), new Vector2(p.X + inset, p.Y + s.Y) },
					new[] { ob, ob, ob }, 1.5f, false);
			if (CutCorner != Chamfer.BottomRight)
				RenderingServer.CanvasItemAddPolyline(toCanvasItem,
					new[] { new Vector2(p.X + s.X - inset, p.Y + s.Y), new Vector2(p.X + s.X, p.Y + s.Y), new Vector2(p.X + s.X, p.Y + s.Y - inset) },
					new[] { ob, ob, ob }, 1.5f, false);
		}
	}

		/// <summary>
		/// Lists the vertices clockwise on screen, replacing the cut corner with two points cut
		/// pixels along its edges; e.g. TopRight on (0,0)-(100,50) with cut 12 gives
		/// (0,0),(88,0),(100,12),(100,50),(0,50).
		/// </summary>
		private static Vector2[] BuildChamferPolygon(Rect2 rect, Chamfer corner, float cut)
		{
			float left = rect.Position.X, right = rect.Position.X + rect.Size.X;
			float top = rect.Position.Y, bottom = rect.Position.Y + rect.Size.Y;
			return corner switch
			{
				Chamfer.TopRight => new[] { new Vector2(left, top), new Vector2(right - cut, top), new Vector2(right, top + cut), new Vector2(right, bottom), new Vector2(left, bottom) },
				Chamfer.TopLeft => new[] { new Vector2(left + cut, top), new Vector2(right, top), new Vector2(right, bottom), new Vector2(left, bottom), new Vector2(left, top + cut) },
				Chamfer.BottomRight => new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom - cut), new Vector2(right - cut, bottom), new Vector2(left, bottom) },
				Chamfer.BottomLeft => new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom), new Vector2(left + cut, bottom), new Vector2(left, bottom - cut) },
				_ => new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom), new Vector2(left, bottom) },
			};
		}
	}
