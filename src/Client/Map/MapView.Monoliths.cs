using System;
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
    private void DrawSpire(Vector2 at, float size)
        => DrawIcon(MapIcons.Get("monolith"), at, size * 2f, MonolithFill);

    /// <summary>Draws a map icon centred at a spot, the static icons' one path.</summary>
    /// <remarks>
    /// With a yaw the canvas transform is moved to the spot and turned by <c>-yaw</c>, and the
    /// icon drawn centred on the origin, so it turns about its own centre.
    /// </remarks>
    protected void DrawIcon(Texture2D icon, Vector2 at, float side, Color tint, float yaw = 0f)
    {
        // A null icon draws nothing.
        if (icon is null)
            return;
        if (yaw != 0f)
        {
            DrawSetTransform(at, -yaw, Vector2.One);
            DrawTextureRect(icon, new Rect2(-Vector2.One * side * 0.5f, Vector2.One * side), false, tint);
            // The transform is reset, so nothing drawn after this is moved or turned with the
            // icon.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            return;
        }
        DrawTextureRect(icon, new Rect2(at - Vector2.One * side * 0.5f, Vector2.One * side), false, tint);
    }

    /// <summary>Draws an obelisk on the marker area's rim, in the point's direction. Null when the point has none.</summary>
    private Vector2? DrawEdgeSpire(Vector2 at, float size)
    {
        var centre = Size * 0.5f;
        var dir = at - centre;
        if (dir.LengthSquared() <= 0.0001f)
            return null;
        var area = MarkerArea.Grow(-size);
        float reach = Math.Min(EdgeDistance((float)centre.X, (float)dir.X, (float)area.Position.X, (float)area.End.X),
            EdgeDistance((float)centre.Y, (float)dir.Y, (float)area.Position.Y, (float)area.End.Y));
        // A reach of zero or less means the centre lies outside the shrunk area, which leaves no
        // rim to pin to.
        if (reach >= float.MaxValue || reach <= 0f)
            return null;
        var clamped = centre + dir * reach;
        DrawSpire(clamped, size);
        return clamped;
    }

    private void DrawName(Vector2 world, float size, string name)
        => DrawNameAt(WorldToScreen(world), size, name);

    /// <inheritdoc cref="DrawName"/>
    private void DrawNameAt(Vector2 marker, float size, string name)
    {
        if (string.IsNullOrEmpty(name))
            return;
        var font = UiKit.FontHud ?? ThemeDB.FallbackFont;
        int pointSize = UiKit.Px(16);
        float width = (float)font.GetStringSize(name, HorizontalAlignment.Left, -1f, pointSize).X;
        // Centred under the marker, with the baseline size + 14 px below its centre.
        var at = new Vector2(marker.X - width * 0.5f, marker.Y + size + 14f);
        DrawString(font, at + Vector2.One, name, HorizontalAlignment.Left, -1f, pointSize, NameShadow);
        DrawString(font, at, name, HorizontalAlignment.Left, -1f, pointSize, NameInk);
    }

    /// <summary>
    /// Live pings as fading icon pips in their maker's colour, with expanding rings while a
    /// ping is beaconing. Off the marker area a pip is clamped to its edge; on it, and with
    /// names, the maker and the distance to the ping are shown beneath.
    /// </summary>
    protected void DrawPings(bool withNames)
    {
        if (InDungeon)
            return;
        var field = PingField.Current;
        if (field is null)
            return;
        const int plate = 15;
        // Inset 8 px, so a pip at the rim stays wholly inside.
        var bounds = MarkerArea.Grow(-8);
        Vector2? here = Body is not null && GodotObject.IsInstanceValid(Body)
            ? new Vector2(Body.GlobalPosition.X, Body.GlobalPosition.Z) : null;
        foreach (var ping in field.Live)
        {
            float fade = ping.Fade;
            if (fade <= 0f)
                continue;
            var colour = ColourFor(ping.Peer);
            var at = WorldToScreen(ping.At);
            bool visible = bounds.HasPoint(at);
            if (!visible)
                at = new Vector2(Mathf.Clamp(at.X, bounds.Position.X, bounds.End.X),
                    Mathf.Clamp(at.Y, bounds.Position.Y, bounds.End.Y));
            float radius = visible ? 7f : 5f;
            if (ping.Beaconing)
            {
                for (int ring = 0; ring < 3; ring++)
                {
                    // Three rings a third of a cycle apart, each repeating every 1/0.9 of
                    // ping.Age, and fading as it grows. For example, ring 0 at phase 0.5 has a 25
                    // px reach and alpha 0.45.
                    float phase = Mathf.PosMod(ping.Age * 0.9f + ring / 3f, 1f);
                    float reach = (visible ? 8f : 5f) + phase * (visible ? 34f : 16f);
                    DrawArc(at, reach, 0, Mathf.Tau, 40, colour with { A = (1f - phase) * 0.9f }, 2, true);
                }
                // On the visible path the pip breathes by ±18%.
                radius *= 1f + 0.18f * Mathf.Sin(ping.Age * 10f);
            }
            DrawIcon(MapIcons.Get("ping"), at, radius * 2.4f, colour with { A = fade });
            // Names appear only for pips in place and still more than a quarter opaque.
            if (withNames && visible && fade > 0.25f)
            {
                string line = here is { } me
                    ? $"{ping.Owner} · {Distance((float)me.DistanceTo(ping.At))}"
                    : ping.Owner;
                DrawPlate(new(at.X - PlateWidth(line, plate) * 0.5f, at.Y + radius + 18f), line, plate);
            }
        }
    }

    /// <summary>
    /// The watch's overlays on the map: the GPS route and its target, the heartbeat scanner's
    /// pulsing rings and the ore scanner's squares.
    /// </summary>
    protected void DrawWatchSensors(float localSize, bool withNames)
    {
        if (InDungeon || Body is null || !GodotObject.IsInstanceValid(Body))
            return;

        // GPS routing to the locked target: the route, then the target marker.
        if (GpsNavigator.Route is { } gpsRoute)
            DrawGpsRoute(gpsRoute);
        if (GpsTarget.HasTarget && GpsTarget.Target is { } gpsT)
        {
            float dist;
            // The straight-line distance is used with no route; with one, the distance still to
            // travel along it.
            if (GpsNavigator.Route is null)
                dist = (float)Body.GlobalPosition.DistanceTo(gpsT);
            else
                dist = GpsNavigator.RemainingMetres;
            var gpsW = new Vector2(gpsT.X, gpsT.Z);
            var gpsS = WorldToScreen(gpsW);
            var gpsArea = MarkerArea;
            var gpsInner = gpsArea.Grow(-localSize);
            bool gpsOff = false;
            if (!gpsInner.HasPoint(gpsS))
            {
                gpsOff = true;
                // Project onto the area's edge along the direction from centre so it stays on-screen.
                var centre = Size * 0.5f;
                var dir = gpsS - centre;
                if (dir.LengthSquared() > 0.0001f)
                {
                    // The nearer edge wins so the clamped point stays inside the area.
                    float xt = (float)(dir.X > 0f ? (gpsInner.End.X - centre.X) / dir.X : (gpsInner.Position.X - centre.X) / dir.X);
                    float yt = (float)(dir.Y > 0f ? (gpsInner.End.Y - centre.Y) / dir.Y : (gpsInner.Position.Y - centre.Y) / dir.Y);
                    gpsS = centre + dir * Math.Min(xt, yt);
                }
            }
            // A cyan diamond, big enough to pick out on a dark map. It never rotates.
            var gpsCol = new Color(0.2f, 0.9f, 1f, 1f);
            float sr = localSize * EdgeMarkerScale;
            _poly4[0] = gpsS + new Vector2(0f, -sr);
            _poly4[1] = gpsS + new Vector2(sr, 0f);
            _poly4[2] = gpsS + new Vector2(0f, sr);
            _poly4[3] = gpsS + new Vector2(-sr, 0f);
            CanvasShapes.FillFan(this, _poly4, gpsCol);
            // All four at once, like the arrow's outline: its colour is constant.
            _poly5[0] = _poly4[0];
            _poly5[1] = _poly4[1];
            _poly5[2] = _poly4[2];
            _poly5[3] = _poly4[3];
            _poly5[4] = _poly4[0];
            DrawPolyline(_poly5, Colors.Black, 1.5f);
            // When the target is off-area, its label shows even without names, so the pinned
            // diamond says what it points to.
            if (withNames || gpsOff)
            {
                string gpsLine = $"{GpsTarget.Label} · {Distance(dist)}";
                if (GpsNavigator.Planning)
                    gpsLine += " · …";
                DrawPlate(new Vector2(gpsS.X - PlateWidth(gpsLine, 13) * 0.5f, gpsS.Y + sr + 3), gpsLine, 13);
            }
        }

        // Heartbeat scanner: a ring pulse at each heartbeat in range, fading as it expands.
        if (WatchSensors.HasModule(Body, WatchModuleKind.Heartbeat, out var hbMod, out var hbAug))
        {
            float hbRange = hbMod.Range * (hbAug?.ScanRadiusMultiplier ?? 1f);
            var hbPings = WatchSensors.ScanHeartbeats(Body, hbRange);
            // 0.002 per millisecond gives a 500 ms cycle, shared by every heartbeat. The ring
            // grows from 4 to 12 px.
            float hbFrac = Mathf.PosMod(Time.GetTicksMsec() * 0.002f, 1f);
            foreach (var hp in hbPings)
            {
                var hbS = WorldToScreen(hp.WorldPos);
                var hbArea = MarkerArea;
                if (!hbArea.HasPoint(hbS))
                    continue;
                var hbCol = WatchSensors.HeartbeatColour(hp.Kind);
                float hbRingR = 4f + hbFrac * 8f;
                DrawArc(hbS, hbRingR, 0f, Mathf.Tau, 16, hbCol with { A = (1f - hbFrac) * 0.7f }, 1.5f, true);
                // The dark disc is a half-pixel wider than the dot and serves as its outline.
                DrawCircle(hbS, 4.5f, Colors.Black with { A = 0.7f });
                DrawCircle(hbS, 3.5f, hbCol);
            }
        }

        // Ore scanner: coloured squares at ore positions.
        if (WatchSensors.HasModule(Body, WatchModuleKind.Ore, out var oreMod, out var oreAug))
        {
            // With no augment, the module's own range is used.
            float oreRange = oreMod.Range * (oreAug?.ScanRadiusMultiplier ?? 1f);
            var ores = WatchSensors.ScanOres(Body, oreRange);
            foreach (var op in ores)
            {
                var opS = WorldToScreen(op.WorldPos);
                var significance = MarkerArea;
                if (!significance.HasPoint(opS))
                    continue;
                // Each ore mark is an 8 px square centred on the ore.
                float sq = 4f;
                DrawRect(new Rect2(opS - new Vector2(sq, sq), new Vector2(sq * 2, sq * 2)),
                    op.Colour);
                // A dark outline so the coloured squares read over the map.
                var pinRect = new Rect2(opS - new Vector2(sq, sq), new Vector2(sq * 2, sq * 2));
                DrawRect(pinRect, Colors.Black with { A = 0.8f }, false, 1f);
                if (withNames)
                    DrawNameAt(opS, localSize, op.Label);
            }
        }

    }

    protected static string Distance(float metres) => DistanceText.Format(metres);


}
