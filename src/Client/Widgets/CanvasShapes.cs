/*
 * Fills a convex polygon by fanning it out from its first point into triangles and quads drawn
 * with DrawPrimitive, reusing shared static buffers that each call overwrites instead of
 * allocating new arrays.
 */
using System;
using Godot;

namespace Zalteno.Core.Client.Widgets;

/// <summary>
/// Shared CanvasItem shape helpers for little overlay controls.
/// </summary>
public static class CanvasShapes
{
    static readonly Vector2[] Triangle = new Vector2[3];
    static readonly Vector2[] Quad = new Vector2[4];
    static readonly Color[] Colour = new Color[1];
    static readonly Vector2[] NoUvs = [];

    /// <summary>Fan a convex polygon into <c>DrawPrimitive</c> triangles/quads.</summary>
    public static void FillFan(CanvasItem canvas, ReadOnlySpan<Vector2> points, Color colour)
    {
        // Fewer than three points enclose no area, so nothing is drawn.
        if (points.Length < 3) return;
        Colour[0] = colour;
        if (points.Length == 3)
        {
            points.CopyTo(Triangle);
            canvas.DrawPrimitive(Triangle, Colour, NoUvs);
            return;
        }

        // Each quad is points[0] plus the next three points, stepping by two so neighbours share
        // an edge; with five points the loop draws quad 0,1,2,3 and stops at i=3, and the triangle
        // below draws 0,3,4.
        int i = 1;
        for (; i + 2 < points.Length; i += 2)
        {
            Quad[0] = points[0];
            Quad[1] = points[i];
            Quad[2] = points[i + 1];
            Quad[3] = points[i + 2];
            canvas.DrawPrimitive(Quad, Colour, NoUvs);
        }

        if (i + 1 < points.Length)
        {
            Triangle[0] = points[0];
            Triangle[1] = points[i];
            Triangle[2] = points[i + 1];
            canvas.DrawPrimitive(Triangle, Colour, NoUvs);
        }
    }
}
