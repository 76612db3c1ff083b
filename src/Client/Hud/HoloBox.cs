/*
 * Paints a HUD panel background straight onto a canvas item through RenderingServer. It draws a
 * glass fill, either as a plain rectangle or as a polygon with one corner cut at 45 degrees, plus
 * a thin edge outline, a fading glow band along the top and optional corner bracket marks. _Draw
 * picks the fill shape first, then layers the glow and the brackets on top in that order, so later
 * calls paint over earlier ones. BuildChamferPolygon supplies the cut outline, and all appearance
 * comes from the public properties read at draw time.
 */
using System.Linq;
using Godot;

namespace Zalteno.Core.Client.Hud;

public partial class HoloBox : StyleBox
{
    public Color Fill { get; set; } = HoloStyle.Glass;
    public Color Accent { get; set; } = HoloStyle.Cyan;
    /// <summary>
    /// Peak strength of the top glow: it scales the accent alpha on the first glow row, and zero or
    /// less turns the glow off.
    /// </summary>
    public float TopGlow { get; set; } = 0.10f;
    public Chamfer CutCorner { get; set; } = Chamfer.None;
    /// <summary>
    /// Length in pixels of the cut along each edge of the chamfered corner; zero or less falls back
    /// to the plain rectangle even when CutCorner is set.
    /// </summary>
    public float CutSize { get; set; } = 12f;
    /// <summary>
    /// Turns on the corner bracket marks, and in the plain-rectangle case it also turns on the thin
    /// Edge outline.
    /// </summary>
    public bool OpticBrackets { get; set; } = false;

    public override void _Draw(Rid toCanvasItem, Rect2 rect)
    {
        // Empty or negative-sized rects draw nothing at all.
        if (rect.Size.X <= 0 || rect.Size.Y <= 0) return;

        // Chamfer.None never reaches BuildChamferPolygon, so the else branch always gets a
        // five-vertex polygon, which matches the five fill colors and the cuts[4] index below.
        if (CutCorner == Chamfer.None || CutSize <= 0)
        {
            RenderingServer.CanvasItemAddRect(toCanvasItem, rect, Fill);

            if (OpticBrackets)
            {
                // Repeating the first point closes the outline, and the polyline takes one color
                // per point, hence five copies of c.
                var poly = new Vector2[] {
                    rect.Position,
                    new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y),
                    rect.Position + rect.Size,
                    new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y),
                    rect.Position
                };
                var c = HoloStyle.Edge;
                RenderingServer.CanvasItemAddPolyline(toCanvasItem, poly, new[] { c, c, c, c, c }, 1f);
            }
        }
        else
        {
            var cuts = BuildChamferPolygon(rect, CutCorner, CutSize);
            RenderingServer.CanvasItemAddPolygon(toCanvasItem, cuts, new[] { Fill, Fill, Fill, Fill, Fill }, null);

            // In the chamfered case the outline is closed back to cuts[0] and drawn whether or not
            // OpticBrackets is set.
            var outline = new Vector2[] { cuts[0], cuts[1], cuts[2], cuts[3], cuts[4], cuts[0] };
            var col = HoloStyle.Edge;
            RenderingServer.CanvasItemAddPolyline(toCanvasItem, outline, new[] { col, col, col, col, col, col }, 1f);
        }

        // Top glow — a light falling down from above, slightly trimmed at sharp corners
        if (TopGlow > 0f)
        {
            for (var i = 0; i < 6; i++)
            {
                // Strength fades linearly over six one-pixel rows: with TopGlow 0.10 row 0 gets
                // 0.10 and row 5 gets 0.10 × 1/6 ≈ 0.017, and 0.6 then scales that against
                // Accent.A.
                var t = TopGlow * (1f - i / 6f);
                // Shortens rows under a top chamfer so the glow follows the diagonal: with CutSize
                // 12, row 3 loses 9 px on the cut side, and a non-positive CutSize gives no trim.
                var trim = CutCorner == Chamfer.TopRight && i < CutSize ? CutSize - i : 0f;
                var trimL = CutCorner == Chamfer.TopLeft && i < CutSize ? CutSize - i : 0f;

                RenderingServer.CanvasItemAddRect(toCanvasItem,
                    new Rect2(rect.Position.X + trimL, rect.Position.Y + i, (float)rect.Size.X - trim - trimL, 1),
                    Accent with { A = Accent.A * t * 0.6f });
            }
        }

        // Optic brackets
        if (OpticBrackets)
        {
            // Brackets use the accent at 45% of its own alpha.
            var line = Accent with { A = Accent.A * 0.45f };

            // Each corner gets an 8-px L mark 1.5 px wide, except the chamfered corner, whose cut
            // edge takes its place.
            if (CutCorner != Chamfer.TopLeft)
            {
                RenderingServer.CanvasItemAddPolyline(toCanvasItem, new[] {
                    new Vector2(rect.Position.X, rect.Position.Y + 8),
                    rect.Position,
                    new Vector2(rect.Position.X + 8, rect.Position.Y)
                }, new[] { line, line, line }, 1.5f);
            }
            if (CutCorner != Chamfer.TopRight)
            {
                var p = new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y);
                RenderingServer.CanvasItemAddPolyline(toCanvasItem, new[] {
                    new Vector2(p.X - 8, p.Y), p, new Vector2(p.X, p.Y + 8)
                }, new[] { line, line, line }, 1.5f);
            }
            if (CutCorner != Chamfer.BottomLeft)
            {
                var p = new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y);
                RenderingServer.CanvasItemAddPolyline(toCanvasItem, new[] {
                    new Vector2(p.X, p.Y - 8), p, new Vector2(p.X + 8, p.Y)
                }, new[] { line, line, line }, 1.5f);
            }
            if (CutCorner != Chamfer.BottomRight)
            {
                var p = rect.Position + rect.Size;
                RenderingServer.CanvasItemAddPolyline(toCanvasItem, new[] {
                    new Vector2(p.X - 8, p.Y), p, new Vector2(p.X, p.Y - 8)
                }, new[] { line, line, line }, 1.5f);
            }
        }
    }

    /// <summary>
    /// None gives a plain rectangle, and each other value names the single corner that is cut.
    /// </summary>
    public enum Chamfer { None, TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>
    /// Lists vertices clockwise on screen, with y growing down: for a rect at (0,0) of size 100×40
    /// with cut 12, TopRight gives (0,0), (88,0), (100,12), (100,40), (0,40).
    /// </summary>
    static Vector2[] BuildChamferPolygon(Rect2 rect, Chamfer corner, float cut)
    {
        var x0 = (float)rect.Position.X;
        var x1 = (float)(rect.Position.X + rect.Size.X);
        var y0 = (float)rect.Position.Y;
        var y1 = (float)(rect.Position.Y + rect.Size.Y);

        // Any value other than the four corners yields the plain four-vertex rectangle.
        return corner switch
        {
            Chamfer.TopRight => new[]
            {
                new Vector2(x0, y0),
                new Vector2(x1 - cut, y0),
                new Vector2(x1, y0 + cut),
                new Vector2(x1, y1),
                new Vector2(x0, y1)
            },
            Chamfer.TopLeft => new[]
            {
                new Vector2(x0 + cut, y0),
                new Vector2(x1, y0),
                new Vector2(x1, y1),
                new Vector2(x0, y1),
                new Vector2(x0, y0 + cut)
            },
            Chamfer.BottomRight => new[]
            {
                new Vector2(x0, y0),
                new Vector2(x1, y0),
                new Vector2(x1, y1 - cut),
                new Vector2(x1 - cut, y1),
                new Vector2(x0, y1)
            },
            Chamfer.BottomLeft => new[]
            {
                new Vector2(x0, y0),
                new Vector2(x1, y0),
                new Vector2(x1, y1),
                new Vector2(x0 + cut, y1),
                new Vector2(x0, y1 - cut)
            },
            _ => new[]
            {
                new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1)
            }
        };
    }
}
