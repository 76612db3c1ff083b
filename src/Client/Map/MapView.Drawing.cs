/*
 * Draws the shared pieces of the map views: shadowed text plates and their width, one hue per
 * peer, waypoint pips, and the GPS route. The route is first built as a list of world-space legs:
 * a stub from the traveller to the current point on the route, then the rest of the route from
 * there. Transit legs are clipped to the marker area with a Liang–Barsky test and drawn as cased
 * lines. The other legs are then walked in order, placing beads at a fixed screen spacing that
 * carries over from one leg to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Map;

public abstract partial class MapView
{
    /// <summary>
    /// A plate, in the same white-on-shadow as every other name the panel draws.
    /// </summary>
    protected void DrawPlate(Vector2 at, string text, int pointSize)
    {
        pointSize = UiKit.Px(pointSize);
        var font = UiKit.FontHud ?? ThemeDB.FallbackFont;
        // The shadow goes first, one pixel down and right, so the ink drawn next sits on top of
        // it.
        DrawString(font, at + Vector2.One, text, HorizontalAlignment.Left, -1f, pointSize, NameShadow);
        DrawString(font, at, text, HorizontalAlignment.Left, -1f, pointSize, NameInk);
    }

    /// <summary>
    /// Uses the same font and scaled size as DrawPlate, so a caller can centre a plate by moving it
    /// left by half this width.
    /// </summary>
    protected static float PlateWidth(string text, int pointSize)
        => (float)(UiKit.FontHud ?? ThemeDB.FallbackFont)
            .GetStringSize(text, HorizontalAlignment.Left, -1f, UiKit.Px(pointSize)).X;

    /// <summary>
    /// The other players' colour, and the local player's own — one stable hue per peer
    /// id, pale enough to read over the map's dark ground and the ocean.
    /// </summary>
    public static Color ColourFor(long peerId)
        => Color.FromHsv((float)Mathf.PosMod(peerId * 0.61803399, 1.0), 0.62f, 1f);

    /// <summary>A free-standing pip in world space: a personal waypoint.</summary>
    protected void DrawPip(Vector2 world, Color colour, float radius)
    {
        var at = WorldToScreen(world);
        DrawCircle(at, radius, colour);
        // A 12-segment antialiased outline in the marker edge colour, so the pip stands out on any
        // ground.
        DrawArc(at, radius, 0, Mathf.Tau, 12, MarkerEdge, 1, true);
    }

    /// <summary>The GPS route — drawn on every map that knows one, the wrist among them.</summary>
    /// <remarks>
    /// Transit legs are drawn as cased cyan lines; the others as beads — blue over water,
    /// faint for the straight stub from the traveller to the route, cyan otherwise. Clipped
    /// to the marker area so nothing draws past its borders.
    /// </remarks>
    private void DrawGpsRoute(GpsRoute route)
    {
        // With no live body there is nothing to start the stub from, and an empty route has no
        // point to sample.
        if (Body is null || !GodotObject.IsInstanceValid(Body) || route.Points.Count == 0)
            return;

        var me = new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z);
        float along = GpsNavigator.Along;
        // A distance that is not a number counts as the start of the route.
        if (float.IsNaN(along) || float.IsInfinity(along))
            along = 0f;
        var position = route.PointAt(along);
        var legs = new List<(Vector2 A, Vector2 B, GpsLegKind Kind)>();
        // The stub is added only when the body is more than 0.1 m from the route point, because
        // 0.01 is compared against a squared distance.
        if (me.DistanceSquaredTo(position) > 0.01f)
            legs.Add((me, position, GpsLegKind.Direct));
        var points = route.Points;
        int count = points.Count;
        // At or past the route's end only the stub is left to draw.
        if (count >= 2 && along < route.Length)
        {
            int boundary = 0;
            // Finds the last point already passed, capped at count - 2 so that boundary + 1 stays
            // a valid index. For example, with four points, AlongAt(1) = 10, AlongAt(2) = 25 and
            // along = 12, boundary is 1. The partial leg then runs to points[2], and one full leg
            // follows, from points[2] to points[3].
            while (boundary < count - 2 && route.AlongAt(boundary + 1) <= along)
                boundary++;
            Vector2 start = points[boundary + 1].Position;
            if (position.DistanceSquaredTo(start) > 0.01f)
                legs.Add((position, start, points[boundary].Kind));
            for (int i = boundary + 1; i < count - 1; i++)
                legs.Add((points[i].Position, points[i + 1].Position, points[i].Kind));
        }
        if (legs.Count == 0)
            return;

        var bounds = MarkerArea;
        var cyan = new Color(0.2f, 0.9f, 1f, 1f);
        var blue = new Color(0.45f, 0.7f, 1f, 1f);
        var straight = new Color(cyan, 0.55f);
        var stubTone = new Color(0f, 0f, 0f, 0.55f);
        var casing = new Color(0f, 0f, 0f, 0.6f);
        var transit = new List<(Vector2 A, Vector2 B)>();
        foreach (var leg in legs)
        {
            if (leg.Kind != GpsLegKind.Transit)
                continue;
            var a = WorldToScreen(leg.A);
            var b = WorldToScreen(leg.B);
            float x0 = (float)Math.Min(a.X, b.X), x1 = (float)Math.Max(a.X, b.X);
            float y0 = (float)Math.Min(a.Y, b.Y), y1 = (float)Math.Max(a.Y, b.Y);
            // Transit legs whose screen box lies more than 5 px outside the area are dropped
            // before clipping is tried.
            if (x1 < bounds.Position.X - 5f || x0 > bounds.End.X + 5f
                || y1 < bounds.Position.Y - 5f || y0 > bounds.End.Y + 5f)
                continue;
            var p0 = a;
            var p1 = b;
            if (!ClipSegment(bounds, ref p0, ref p1) || p0.DistanceSquaredTo(p1) <= 1e-4f)
                continue;
            transit.Add((p0, p1));
        }
        if (transit.Count > 0)
        {
            // Every casing is drawn before any cyan line, so where two transit legs meet a later
            // casing cannot cover an earlier leg's centre.
            foreach (var (p0, p1) in transit)
                DrawLine(p0, p1, casing, 5f, true);
            foreach (var (p0, p1) in transit)
                DrawLine(p0, p1, cyan, 3f, true);
        }
        const float beadSpacing = 9f;
        // Phase is the distance into the current leg at which the next bead goes. It carries
        // across legs so bead spacing stays even at the joints.
        float phase = 0f;
        foreach (var leg in legs)
        {
            if (leg.Kind == GpsLegKind.Transit)
            {
                // A transit leg resets the phase, so beads resume right at its end.
                phase = 0f;
                continue;
            }
            var a = WorldToScreen(leg.A);
            var b = WorldToScreen(leg.B);
            float length = (float)a.DistanceTo(b);
            if (length <= 1e-4f)
                continue;
            var colour = leg.Kind == GpsLegKind.Water ? blue : leg.Kind == GpsLegKind.Direct ? straight : cyan;
            var tone = leg.Kind == GpsLegKind.Direct ? stubTone : Colors.Black;
            float x0 = (float)Math.Min(a.X, b.X), x1 = (float)Math.Max(a.X, b.X);
            float y0 = (float)Math.Min(a.Y, b.Y), y1 = (float)Math.Max(a.Y, b.Y);
            bool overlaps = x1 >= bounds.Position.X - 5f && x0 <= bounds.End.X + 5f
                && y1 >= bounds.Position.Y - 5f && y0 <= bounds.End.Y + 5f;
            if (!overlaps)
            {
                // An off-screen leg still moves the phase on as if its beads had been placed. With
                // phase 2, length 20 and spacing 9, beads would fall at 2, 11 and 20, so the new
                // phase is 2 + 18 + 9 - 20 = 9. That is the same result the drawing loop gives.
                phase = phase <= length
                    ? phase + Mathf.Floor((length - phase) / beadSpacing) * beadSpacing + beadSpacing - length
                    : phase - length;
                continue;
            }
            float distance = phase;
            for (; distance <= length; distance += beadSpacing)
            {
                float at = distance / length;
                var world = a.Lerp(b, at);
                // A bead outside the exact bounds is skipped but still counts toward the spacing.
                if (!bounds.HasPoint(world))
                    continue;
                DrawCircle(world, 2.2f, colour);
                DrawArc(world, 2.2f, 0, Mathf.Tau, 10, tone, 1f, true);
            }
            // The overshoot past this leg's end becomes the offset of the first bead on the next
            // leg.
            phase = distance - length;
        }
    }

    /// <summary>Liang–Barsky. False when the segment misses the rect entirely.</summary>
    private static bool ClipSegment(Rect2 rect, ref Vector2 p0, ref Vector2 p1)
    {
        float dx = (float)(p1.X - p0.X), dy = (float)(p1.Y - p0.Y);
        float t0 = 0f, t1 = 1f;
        // Each test takes one edge of the rectangle. p is the segment's movement toward that edge
        // and q is p0's distance inside it. Together they narrow [t0, t1], the range of the
        // segment that is visible.
        if (!ClipTest(-dx, (float)(p0.X - rect.Position.X), ref t0, ref t1)) return false;
        if (!ClipTest(dx, (float)(rect.End.X - p0.X), ref t0, ref t1)) return false;
        if (!ClipTest(-dy, (float)(p0.Y - rect.Position.Y), ref t0, ref t1)) return false;
        if (!ClipTest(dy, (float)(rect.End.Y - p0.Y), ref t0, ref t1)) return false;
        // p1 is moved before p0 because both new points are computed from the original p0.
        if (t1 < 1f)
            p1 = new Vector2(p0.X + t1 * dx, p0.Y + t1 * dy);
        if (t0 > 0f)
            p0 = new Vector2(p0.X + t0 * dx, p0.Y + t0 * dy);
        return true;
    }

    private static bool ClipTest(float p, float q, ref float t0, ref float t1)
    {
        if (p < 0f)
        {
            // With p < 0 the segment enters across this edge. If it would enter after t1, where it
            // already leaves, it misses the rectangle.
            float r = q / p;
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else if (p > 0f)
        {
            // With p > 0 the segment leaves across this edge. If it would leave before t0, where
            // it only enters, it misses the rectangle.
            float r = q / p;
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }
        else if (q < 0f)
            return false;
        // A segment parallel to an edge is rejected only when it lies on the outer side of that
        // edge, which is when q < 0.
        return true;
    }
}
