/*
 * Draws vehicle instruments with this Control's immediate-mode Draw* calls: a compact speed and
 * rev readout for the car, and meters, boxes and panels for the helicopter. None of these methods
 * keep state between frames. They read smoothed fields such as _smoothRpm, _smoothPitch,
 * _smoothRoll, _smoothRequestedTurn, _smoothTurnRate, _smoothThrottle and _pulse, and they share
 * _diamond as a four-point scratch buffer. DrawHeliCanopyHud builds on DrawTiltMeter and
 * DrawPivotMeter, and DrawHeliCockpitConsole builds on the vertical bar helpers. Godot accepts
 * CanvasItem drawing only during the control's draw pass, so every method here must be called from
 * there.
 */
using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Holo-instrument cluster for the car (windscreen ghost) and the helicopter
/// (TILT // PIVOT meters, canopy HUD and cockpit console).
/// </summary>
public sealed partial class VehicleMetersView : Control
{
    void DrawWindscreenGhost(Vector2 at, float scale, Car car, Color cyan, Color caption, Color amber, Color hot, Font font, Font fontNum)
    {
        // With no font the method returns before drawing anything, including the backing
        // rectangle.
        if (font is null) return;
        Font fNum = fontNum ?? font;

        Basis cb = car.GlobalBasis;
        // Godot treats -Z as a node's forward axis. Speed is the dot product of that axis with
        // Motion, with its sign dropped so reversing also reads positive. The 3.6 factor makes a
        // value of 10 per second read 36.
        Vector3 flatFwd = -cb.Z;
        float speed = (float)(Mathf.Abs(flatFwd.Dot(car.Motion)) * 3.6f);

        // Negative gears show "R" and gear 0 shows "N". Forward gears show their number, with "L"
        // added in low range, so gear 2 in low range reads "2L".
        string gearTxt = car.Gear >= 0
            ? (car.Gear == 0 ? "N" : $"{car.Gear}{(car.InLowRange ? "L" : "")}")
            : "R";

        // Same hue as the passed cyan at 85% of its alpha. Used for the big number and the rev
        // bar.
        Color ghostCyan = new Color(cyan.R, cyan.G, cyan.B, cyan.A * 0.85f);

        // At scale 1 the backing box is 124×62, centred horizontally on the anchor and running
        // from 24 px above it to 38 px below. Its alpha follows caption.A, so it fades with the
        // captions.
        var back = new Rect2(at.X - 62f * scale, at.Y - 24f * scale, 124f * scale, 62f * scale);
        DrawRect(back, new Color(0.01f, 0.05f, 0.07f, 0.38f * caption.A));

        Font bigNum = fNum;
        Vector2 bigPos = at;
        DrawTextCentered(bigNum, bigPos, $"{speed:0}",
            Mathf.RoundToInt(30f * scale), ghostCyan);

        DrawTextCentered(font, at + new Vector2(0, 20f * scale), $"KM/H  ·  {gearTxt}",
            Mathf.RoundToInt(10f * scale), caption);

        // Clamping the redline to at least 1 keeps the division defined. For example, _smoothRpm
        // 5400 against a 6000 redline gives 0.9, which stays cyan; 5500 gives about 0.917, which
        // draws in the hot colour.
        float rLimit = Mathf.Max(car.Profile.RedlineRpm, 1f);
        float frac = Mathf.Clamp(_smoothRpm / rLimit, 0f, 1f);
        var barR = new Rect2(at.X - 50f * scale, at.Y + 30f * scale, 100f * scale, 3f * scale);
        DrawRect(barR, new Color(1f, 1f, 1f, 0.12f * caption.A));
        DrawRect(new Rect2(barR.Position, new Vector2(barR.Size.X * frac, barR.Size.Y)),
            frac > 0.9f ? hot : ghostCyan);

        // The warning sits 22 px above the speed digits, inside the top of the backing box.
        if (!car.EngineOn)
            DrawTextCentered(font, at + new Vector2(0, -22f * scale), "ENGINE OFF",
                Mathf.RoundToInt(10f * scale), amber);
    }

    // ---------- Helicopter meters ----------

    void DrawTiltMeter(Vector2 centre, float scale, float alpha, Vehicle vehicle, Color cyan, Color ink,
        Color caption, Color amber, Color glass, Color edge, Font font)
    {
        // Pitch and roll are in radians, since they go through RadToDeg for the ladder and the
        // labels.
        float pitchVal = _smoothPitch;
        float rollVal  = _smoothRoll;

        // Both axes are rotated by the negated roll, so the rails and ladder bank against the
        // aircraft like an artificial horizon. Godot's Vector2.Up is (0,-1), so "up" here points
        // up the screen.
        Vector2 right = Vector2.Right.Rotated(-rollVal);
        Vector2 up    = Vector2.Up.Rotated(-rollVal);

        // Each rail runs from 32 to 78 px out from centre along the banked axis. Its outer end
        // gets a 6 px bracket pointing up.
        float railInner = 32f * scale, railOuter = 78f * scale, bracket = 6f * scale;
        Vector2 lTop = centre - right * railInner, lBot = centre - right * railOuter;
        Vector2 rTop = centre + right * railInner, rBot = centre + right * railOuter;
        DrawLine(lTop, lBot, cyan, 1.8f * scale);
        DrawLine(lBot, lBot + up * bracket, cyan, 1.8f * scale);
        DrawLine(rTop, rBot, cyan, 1.8f * scale);
        DrawLine(rBot, rBot + up * bracket, cyan, 1.8f * scale);

        // Each degree of difference between a rung and the current pitch moves the rung 2.4 px
        // along the banked up axis. For example, the 10° rung at 4° pitch sits 14.4 px above
        // centre. Rungs more than 75 px away (about 31° at scale 1) are skipped.
        float pxPerDeg = 2.4f * scale;
        float pitchDeg = Mathf.RadToDeg(pitchVal);
        foreach (float ladderVal in LadderRungs)
        {
            float yRel = (ladderVal - pitchDeg) * pxPerDeg;
            if (Mathf.Abs(yRel) > 75f * scale) continue;
            Vector2 rungCentre = centre + up * yRel;
            // Positive rungs are longer (22 vs 16 px half-length), solid and cyan, with brackets
            // hanging down (side -1). Zero and negative rungs fall to the else branch and draw in
            // amber as two end stubs, each 45% of the half-length, with brackets pointing up.
            float halfLen = ((ladderVal > 0f) ? 22f : 16f) * scale;
            Vector2 p0 = rungCentre - right * halfLen, p1 = rungCentre + right * halfLen;
            Color rungCol = ladderVal > 0f ? cyan : amber;
            float side = ladderVal > 0f ? -1f : 1f;
            if (ladderVal > 0f)
            {
                DrawLine(p0, p1, rungCol, 1.2f * scale);
                DrawLine(p0, p0 + up * (bracket * side), rungCol, 1.2f * scale);
                DrawLine(p1, p1 + up * (bracket * side), rungCol, 1.2f * scale);
            }
            else
            {
                DrawLine(p0, p0 + right * (halfLen * 0.45f), rungCol, 1.2f * scale);
                DrawLine(p1 - right * (halfLen * 0.45f), p1, rungCol, 1.2f * scale);
                DrawLine(p0, p0 + up * (bracket * side), rungCol, 1.2f * scale);
                DrawLine(p1, p1 + up * (bracket * side), rungCol, 1.2f * scale);
            }
            // The 65 px label limit is tighter than the 75 px cull, so rungs near the edge are
            // drawn without numbers. The label shows the absolute value, so the rung style alone
            // tells the sign.
            if (font is not null && Mathf.Abs(yRel) < 65f * scale)
            {
                int lblSz = Mathf.RoundToInt(9f * scale);
                string txt = $"{Mathf.Abs(ladderVal):0}";
                DrawTextCentered(font, p0 - right * (8f * scale), txt, lblSz, rungCol);
                DrawTextCentered(font, p1 + right * (8f * scale), txt, lblSz, rungCol);
            }
        }

        float sidePan = 36f * scale;
        // The diamond tracks the smoothed stick input, not the attitude. Each input unit moves it
        // 36 px, for example _smoothRollIn 0.5 moves it 18 px right. Pitch is negated so positive
        // pitch input moves it up the screen.
        Vector2 spotOffset = new Vector2(_smoothRollIn * sidePan, -_smoothPitchIn * sidePan);
        Vector2 spot = centre + spotOffset;
        DrawArc(centre, 11f * scale, 0, Mathf.Tau, 24, new Color(edge.R, edge.G, edge.B, edge.A * 0.5f), 1f * scale);
        // The leader line appears only once the diamond is more than 2 px from centre (squared
        // length over 4).
        if (spotOffset.LengthSquared() > 4f)
            DrawLine(centre, spot, new Color(cyan.R, cyan.G, cyan.B, 0.35f * alpha), 1f * scale);

        float dSize = 5f * scale;
        // _diamond is overwritten on every call, so its contents are valid only until the next
        // meter fills it.
        _diamond[0] = spot + new Vector2(0, -dSize);
        _diamond[1] = spot + new Vector2(dSize, 0);
        _diamond[2] = spot + new Vector2(0, dSize);
        _diamond[3] = spot + new Vector2(-dSize, 0);
        DrawColoredPolygon(_diamond, new Color(glass.R, glass.G, glass.B, 0.85f * alpha));
        DrawPolyline(_diamond, cyan, 1.5f * scale);
        // DrawPolyline leaves the shape open, so this extra segment from the last point back to
        // the first closes the outline.
        DrawLine(_diamond[3], _diamond[0], cyan, 1.5f * scale);

        if (font is not null)
        {
            int labelSize = Mathf.RoundToInt(11f * scale);
            float rollDeg = Mathf.RadToDeg(rollVal);
            // Positive pitch gets an explicit "+", while negative pitch keeps its own minus sign.
            // Roll is shown as side plus magnitude, so -0.1 rad (-5.7°) reads "ROLL L5.7°".
            string pitchLbl = pitchDeg >= 0f ? $"PITCH +{pitchDeg:0.0}°" : $"PITCH {pitchDeg:0.0}°";
            string rollLbl  = rollDeg  >= 0f ? $"ROLL R{rollDeg:0.0}°" : $"ROLL L{-rollDeg:0.0}°";
            string combined = pitchLbl + "   " + rollLbl;
            Vector2 lblPos = new Vector2(centre.X, centre.Y - 66f * scale);
            Vector2 lblSize = font.GetStringSize(combined, HorizontalAlignment.Center, -1f, labelSize);
            // The label box is padded by a fixed 6 px sideways and 2 px vertically, without
            // scaling. It is filled with glass and then outlined with edge.
            DrawRect(new Rect2(lblPos.X - lblSize.X * 0.5f - 6, lblPos.Y - lblSize.Y * 0.5f - 2, lblSize.X + 12, lblSize.Y + 4), glass);
            DrawRect(new Rect2(lblPos.X - lblSize.X * 0.5f - 6, lblPos.Y - lblSize.Y * 0.5f - 2, lblSize.X + 12, lblSize.Y + 4), edge, false, 1);
            DrawTextCentered(font, lblPos, combined, labelSize, ink);
        }
    }

    /// <summary>
    /// Draws a 230 px horizontal bar, centred on pos.X and shifted down by offsetY. The pedal
    /// demand appears as a fill and a diamond, and the actual turn rate as a ring. Negative values
    /// plot to the left of centre.
    /// </summary>
    void DrawPivotMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color glass, Color glassDeep, Color edge, Font font, Font fontNum, float offsetY = 0f)
    {
        float barW = 230f * scale, barH = 16f * scale, half = barW * 0.5f;
        float yPos = (float)(pos.Y + offsetY);

        var track = new Rect2(pos.X - half - 4f * scale, yPos, barW + 8f * scale, barH);
        DrawRect(track, glassDeep);
        DrawRect(track, edge, false, 1);

        DrawLine(new Vector2(pos.X, yPos - 3f * scale), new Vector2(pos.X, yPos + barH + 3f * scale), cyan, 2f * scale);
        // Ticks sit at 25%, 50% and 75% of the half-width on each side of the centre line. The 50%
        // tick is longer (6 vs 4 px).
        for (int i = 1; i <= 3; i++)
        {
            float fr = i * 0.25f;
            float xP = (float)(pos.X - fr * half), xN = (float)(pos.X + fr * half);
            float tick = (i == 2) ? 6f * scale : 4f * scale;
            DrawLine(new Vector2(xP, yPos), new Vector2(xP, yPos + tick), edge, 1f * scale);
            DrawLine(new Vector2(xN, yPos), new Vector2(xN, yPos + tick), edge, 1f * scale);
        }

        float endP = (float)(pos.X - half), endN = (float)(pos.X + half);
        // An end cap turns amber and thicker once demand passes ±0.92.
        bool fullLeft  = _smoothRequestedTurn <= -0.92f;
        bool fullRight = _smoothRequestedTurn >= +0.92f;
        DrawLine(new Vector2(endP, yPos - 2f * scale), new Vector2(endP, yPos + barH + 2f * scale), fullLeft ? amber : cyan, (fullLeft ? 2.5f : 1.5f) * scale);
        DrawLine(new Vector2(endN, yPos - 2f * scale), new Vector2(endN, yPos + barH + 2f * scale), fullRight ? amber : cyan, (fullRight ? 2.5f : 1.5f) * scale);

        // At scale 1, half is 115 px, so a demand of -0.5 puts demandX 57.5 px left of centre.
        // Beyond ±0.75 the demand draws amber. Below ±0.02 the fill and line are skipped, but the
        // diamond is still drawn at demandX.
        float demand = Mathf.Clamp(_smoothRequestedTurn, -1f, 1f);
        float demandX = (float)(pos.X + demand * half);
        Color demandCol = Mathf.Abs(demand) > 0.75f ? amber : cyan;
        if (Mathf.Abs(demand) > 0.02f)
        {
            // Taking the lower x and the absolute distance gives a Rect2 with positive width for
            // demands on either side. Despite its name, xMax is the width.
            float xMin = (float)Mathf.Min(pos.X, demandX);
            float xMax = (float)Mathf.Abs(demandX - pos.X);
            var dm = new Rect2(xMin, yPos + 2 * scale, xMax, barH - 4 * scale);
            DrawRect(dm, new Color(demandCol.R, demandCol.G, demandCol.B, 0.4f * alpha));
            DrawLine(new Vector2(pos.X, yPos + barH * 0.5f), new Vector2(demandX, yPos + barH * 0.5f), demandCol, 2f * scale);
        }

        float midY = yPos + barH * 0.5f, diam = 6f * scale;
        _diamond[0] = new Vector2(demandX, midY - diam);
        _diamond[1] = new Vector2(demandX + diam, midY);
        _diamond[2] = new Vector2(demandX, midY + diam);
        _diamond[3] = new Vector2(demandX - diam, midY);
        DrawColoredPolygon(_diamond, demandCol);
        DrawPolyline(_diamond, ink, 1.2f * scale);
        DrawLine(_diamond[3], _diamond[0], ink, 1.2f * scale);

        // The ring marks the clamped smoothed turn rate on the same ±half scale as the demand, so
        // it can be read directly against the diamond.
        float yawNorm = Mathf.Clamp(_smoothTurnRate, -1f, 1f);
        float markX = (float)(pos.X + yawNorm * half);
        DrawArc(new Vector2(markX, midY), 4.5f * scale, 0, Mathf.Tau, 16, ink, 1.4f * scale);

        if (font is not null)
        {
            int labelSize = Mathf.RoundToInt(10f * scale);
            int valSize = Mathf.RoundToInt(12f * scale);
            Vector2 axisLbl = new Vector2(pos.X, yPos - 8f * scale);
            Vector2 valueLbl = new Vector2(pos.X, yPos + barH + 12f * scale);
            // The axis caption switches to an amber free-look notice while heli.FreeLook is set.
            if (heli.FreeLook)
                DrawTextCentered(font, axisLbl, "FREE LOOK (MOUSE ORBITS CAMERA)", labelSize, amber);
            else
                DrawTextCentered(font, axisLbl, "PEDALS (A/D)  /  YAW RATE", labelSize, caption);

            // YawRate is negated and converted to degrees per second so positive readings show as
            // right. For example, YawRate -0.5 gives about 28.6 and reads "R 29°/s ▶". Under 1°/s
            // it reads YAW STEADY, and over 60°/s it turns amber.
            float spinDegPS = -Mathf.RadToDeg(heli.YawRate);
            string spinTxt = Mathf.Abs(spinDegPS) < 1f ? "YAW STEADY" : (spinDegPS > 0f ? $"R {spinDegPS:0}°/s ▶" : $"◀ L {-spinDegPS:0}°/s");
            Color spinCol = Mathf.Abs(spinDegPS) > 60f ? amber : ink;
            DrawTextCentered(fontNum ?? font, valueLbl, spinTxt, valSize, spinCol);
        }
    }

    void DrawThrottleMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color thrustGreen, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        float barW = 14f * scale, barH = 110f * scale;
        // The track is 14×110 px at scale 1, placed 155 px left of pos and starting 55 px above
        // it.
        float x = (float)(pos.X - 155f * scale), y = (float)(pos.Y - 55f * scale);

        var track = new Rect2(x, y, barW, barH);
        DrawRect(track, glassDeep);
        DrawRect(track, edge, false, 1);

        int segments = 10;
        float segGap = 1.5f * scale;
        // Gaps are subtracted before the height is split, so at scale 1 each of the 10 segments is
        // (110 − 13.5)/10 = 9.65 px.
        float segH = (barH - (segGap * (segments - 1))) / segments;
        float thrustVal = Mathf.Clamp(_smoothThrottle, 0f, 1f);
        // Lit segments come from rounding, so a throttle of 0.46 gives 4.6, which lights 5.
        int activeSegs = Mathf.RoundToInt(thrustVal * segments);
        bool boost = heli.BoostActive;
        Color baseCol = boost ? hot : thrustGreen;

        for (int i = 0; i < segments; i++)
        {
            // Segment 0 sits at the bottom and each later one stacks above it, with one gap
            // between neighbours.
            float segY = y + barH - ((i + 1) * segH) - (i * segGap);
            var segRect = new Rect2(x + 1.5f * scale, segY, barW - 3f * scale, segH);
            if (i < activeSegs)
            {
                // Brightness rises from 75% of the base colour at the bottom to 97.5% at the top
                // segment. Lit segments use alpha directly rather than the base colour's alpha.
                float gradFactor = 0.75f + 0.25f * ((float)i / segments);
                Color col = new Color(baseCol.R * gradFactor, baseCol.G * gradFactor, baseCol.B * gradFactor, alpha);
                DrawRect(segRect, col);
            }
            else
            {
                DrawRect(segRect, new Color(glass.R, glass.G, glass.B, 0.35f * alpha));
            }
        }

        // HoverCollective maps 0 to the bottom of the track and 1 to the top. The amber tick and
        // the "HVR" tag mark the collective needed to hover.
        float hoverY = y + barH * (1f - heli.HoverCollective);
        DrawLine(new Vector2(x - 4 * scale, hoverY), new Vector2(x + barW + 4 * scale, hoverY), amber, 1.5f * scale);
        if (font is not null)
        {
            int labelSz = Mathf.RoundToInt(9f * scale);
            DrawTextCentered(font, new Vector2(x - 14 * scale, hoverY), "HVR", labelSz, amber);
        }

        if (font is not null)
        {
            int smSz = Mathf.RoundToInt(10f * scale);
            int valSz = Mathf.RoundToInt(12f * scale);
            DrawTextCentered(font, new Vector2(x + barW * 0.5f, y - 8f * scale), "COL", smSz, caption);
            string valTxt = $"{thrustVal * 100f:0}%";
            DrawTextCentered(fontNum ?? font, new Vector2(x + barW * 0.5f, y + barH + 12f * scale), valTxt, valSz, boost ? hot : ink);

            if (boost)
            {
                // While boosting, the label's alpha swings between 40% and 100% of hot.A, at six
                // times the _pulse rate.
                float pulse = 0.7f + 0.3f * Mathf.Sin(_pulse * 6f);
                Color pc = new Color(hot.R, hot.G, hot.B, hot.A * pulse);
                DrawTextCentered(font, new Vector2(x + barW * 0.5f, y - 20f * scale), "BOOST", smSz, pc);
            }
        }
    }

    void DrawBrakeMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        float barW = 14f * scale, barH = 110f * scale;
        // Mirrors the throttle bar's size, 141 px right of pos. It plots vertical speed from
        // Motion.Y around a centre zero line.
        float x = (float)(pos.X + 141f * scale), y = (float)(pos.Y - 55f * scale);

        var track = new Rect2(x, y, barW, barH);
        DrawRect(track, glassDeep);
        DrawRect(track, edge, false, 1);

        float vsVal = (float)heli.Motion.Y;
        float midY = y + barH * 0.5f;
        DrawLine(new Vector2(x - 3 * scale, midY), new Vector2(x + barW + 3 * scale, midY), cyan, 1.5f * scale);

        // ±8 vertical speed fills one half of the bar. For example, -6 gives -0.75, a 41.25 px
        // fill below the centre at scale 1, in brakeRed because it is below -4. A value of -3
        // would draw amber. Readings within ±0.02 of the scale draw no fill.
        float fill = Mathf.Clamp(vsVal / 8f, -1f, 1f);
        float fillH = (barH * 0.5f) * Mathf.Abs(fill);
        if (fill > 0.02f)
        {
            var fillRect = new Rect2(x + 1.5f * scale, midY - fillH, barW - 3 * scale, fillH);
            DrawRect(fillRect, cyan);
        }
        else if (fill < -0.02f)
        {
            var fillRect = new Rect2(x + 1.5f * scale, midY, barW - 3 * scale, fillH);
            DrawRect(fillRect, vsVal < -4f ? brakeRed : amber);
        }

        if (font is not null)
        {
            int smSz = Mathf.RoundToInt(10f * scale);
            int valSz = Mathf.RoundToInt(12f * scale);
            DrawTextCentered(font, new Vector2(x + barW * 0.5f, y - 8f * scale), "V/S", smSz, caption);
            // The three format sections give positive values a "+", negative values a "-" and zero
            // a plain "0.0".
            string valTxt = $"{vsVal:+0.0;-0.0;0.0}";
            DrawTextCentered(fontNum ?? font, new Vector2(x + barW * 0.5f, y + barH + 12f * scale), valTxt, valSz, ink);

            if (heli.VortexRing)
            {
                // The VRS warning's alpha runs from 0 to the full alpha at eight times the _pulse
                // rate.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_pulse * 8f);
                Color vc = new Color(brakeRed.R, brakeRed.G, brakeRed.B, pulse * alpha);
                DrawTextCentered(font, new Vector2(x + barW * 0.5f, y - 20f * scale), "! VRS SINK !", smSz, vc);
            }
        }
    }

    void DrawHeliHudFlightData(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        // Without a font nothing is drawn, boxes included.
        if (font is null) return;
        int labelSize = Mathf.RoundToInt(9f * scale);
        int valSize = Mathf.RoundToInt(13f * scale);

        float boxW = 66f * scale, boxH = 34f * scale;
        float sBoxX = (float)(pos.X - 198f * scale);
        float sBoxY = (float)pos.Y;
        var sBox = new Rect2(sBoxX - boxW * 0.5f, sBoxY - boxH * 0.5f, boxW, boxH);
        DrawRect(sBox, glassDeep);
        DrawRect(sBox, edge, false, 1);

        // Airspeed is the motion component along the -Z forward axis. The display drops its sign,
        // and the colour turns amber above 220 and hot above 280 in either direction.
        float spdKmh = (float)-heli.GlobalBasis.Z.Dot(heli.Motion) * 3.6f;
        Color sCol = Mathf.Abs(spdKmh) > 280f ? hot : (Mathf.Abs(spdKmh) > 220f ? amber : ink);
        DrawTextCentered(font, new Vector2(sBoxX, sBoxY - 7.0f * scale), "AIRSPEED", labelSize, caption);
        DrawTextCentered(fontNum ?? font, new Vector2(sBoxX, sBoxY + 8f * scale), $"{Mathf.Abs(spdKmh):0} KM/H", valSize, sCol);

        float aBoxX = (float)(pos.X + 198f * scale);
        float aBoxY = (float)pos.Y;
        var aBox = new Rect2(aBoxX - boxW * 0.5f, aBoxY - boxH * 0.5f, boxW, boxH);
        DrawRect(aBox, glassDeep);
        DrawRect(aBox, edge, false, 1);

        float alt = heli.HeightAboveGround;
        Color aCol = alt < 3.5f ? hot : (alt < 10f ? amber : ink);
        // Below 9.9 m the altitude shows one decimal; above that, whole metres. It turns hot under
        // 3.5 m and amber under 10 m.
        string altTxt = alt < 9.9f ? $"{alt:0.0} M" : $"{alt:0} M";
        DrawTextCentered(font, new Vector2(aBoxX, aBoxY - 7.0f * scale), "RADAR ALT", labelSize, caption);
        DrawTextCentered(fontNum ?? font, new Vector2(aBoxX, aBoxY + 8f * scale), altTxt, valSize, aCol);

        // With the same pos, this x lands on the centre of the throttle track (155 left, plus half
        // of its 14 px width).
        float rX = (float)(pos.X - 155f * scale + 7.0f * scale);
        float rY = (float)(pos.Y - 76f * scale);
        // Rpm is used as a fraction of nominal, with amber under 0.85. It is multiplied by the
        // profile's rotor rad/s and 60/τ to give rev/min. For example, 1.0 × 30 rad/s gives about
        // 286 RPM.
        float rotorRpm = (float)(heli.Rpm * (heli.Profile.MainRotorRadPerSec * 60f / Mathf.Tau));
        Color rCol = heli.Rpm < 0.85f ? amber : cyan;
        DrawTextCentered(fontNum ?? font, new Vector2(rX, rY), $"{Mathf.RoundToInt(rotorRpm)} RPM", valSize - 1, rCol);
    }

    void DrawHeliCanopyHud(Vector2 canopyPos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color glass, Color edge, Font font, Font fontNum)
    {
        float panelW = 280f * scale, panelH = 220f * scale, hW = panelW * 0.5f, hH = panelH * 0.5f;
        float cLen = 24f * scale;
        // Eight lines draw four 24 px corner brackets in this order: top-left, top-right,
        // bottom-left, bottom-right. Each bracket is a horizontal stroke then a vertical one.
        DrawLine(new Vector2(canopyPos.X - hW, canopyPos.Y - hH), new Vector2(canopyPos.X - hW + cLen, canopyPos.Y - hH), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X - hW, canopyPos.Y - hH), new Vector2(canopyPos.X - hW, canopyPos.Y - hH + cLen), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X + hW, canopyPos.Y - hH), new Vector2(canopyPos.X + hW - cLen, canopyPos.Y - hH), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X + hW, canopyPos.Y - hH), new Vector2(canopyPos.X + hW, canopyPos.Y - hH + cLen), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X - hW, canopyPos.Y + hH), new Vector2(canopyPos.X - hW + cLen, canopyPos.Y + hH), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X - hW, canopyPos.Y + hH), new Vector2(canopyPos.X - hW, canopyPos.Y + hH - cLen), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X + hW, canopyPos.Y + hH), new Vector2(canopyPos.X + hW - cLen, canopyPos.Y + hH), edge, 1.5f * scale);
        DrawLine(new Vector2(canopyPos.X + hW, canopyPos.Y + hH), new Vector2(canopyPos.X + hW, canopyPos.Y + hH - cLen), edge, 1.5f * scale);

        if (font is not null)
        {
            int labelSize = Mathf.RoundToInt(9f * scale);
            DrawTextCentered(font, new Vector2(canopyPos.X, canopyPos.Y - hH - 8f * scale), "CANOPY HUD // FLIGHT DIRECTOR", labelSize, caption);
        }

        DrawTiltMeter(canopyPos, scale, alpha, heli, cyan, ink, caption, amber, glass, edge, font);
        // The pivot meter is drawn 78 px below the canopy centre. A fully transparent glassDeep
        // leaves its track unfilled, so only the outline and marks show over the view.
        DrawPivotMeter(canopyPos, scale, alpha, heli, cyan, ink, caption, amber, hot, glass, new Color(0, 0, 0, 0), edge, font, fontNum, 78f * scale);
    }

    void DrawHeliCockpitConsole(Vector2 consolePos, float scale, float alpha, Helicopter heli, Color cyan, Color ink,
        Color caption, Color amber, Color hot, Color thrustGreen, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        float panelW = 300f * scale, panelH = 155f * scale;
        var panel = new Rect2(consolePos.X - panelW * 0.5f, consolePos.Y - panelH * 0.5f, panelW, panelH);
        DrawRect(panel, glassDeep);
        DrawRect(panel, edge, false, 1.5f * scale);

        float titleH = 22f * scale;
        var title = new Rect2(panel.Position.X, panel.Position.Y, panelW, titleH);
        DrawRect(title, new Color(edge.R, edge.G, edge.B, 0.25f * alpha));
        DrawLine(new Vector2(panel.Position.X, panel.Position.Y + titleH), new Vector2(panel.Position.X + panelW, panel.Position.Y + titleH), cyan, 1f * scale);
        if (font is not null)
        {
            int tSz = Mathf.RoundToInt(10f * scale);
            DrawTextCentered(font, new Vector2(consolePos.X, panel.Position.Y + titleH * 0.5f), "CONSOLE MFD // ENGINE & HOVER", tSz, cyan);
        }

        float collX = (float)(consolePos.X - 105f * scale);
        float collY = (float)(consolePos.Y + 10.0f * scale);
        // The hover collective is passed as the bar's mark, so it draws as a line across the
        // collective bar.
        DrawCockpitVerticalBar(new Vector2(collX, collY), 16f * scale, 95f * scale, _smoothThrottle,
            heli.BoostActive ? hot : thrustGreen, glass, edge, "COLLECTIVE",
            $"{Mathf.RoundToInt(_smoothThrottle * 100f)}%", scale, alpha, font, fontNum, heli.HoverCollective);

        float vsX = (float)(consolePos.X + 105f * scale);
        float vsY = (float)(consolePos.Y + 10.0f * scale);
        float vsVal = (float)heli.Motion.Y;
        // The right-hand bar receives the raw vertical speed and the vortex-ring flag. Its colours
        // differ from the HUD meter's.
        DrawCockpitVsBar(new Vector2(vsX, vsY), 16f * scale, 95f * scale, vsVal, heli.VortexRing, brakeRed, cyan, amber, glass, edge, scale, alpha, font, fontNum);

        if (font is not null)
        {
            float textX = (float)consolePos.X;
            float textY = (float)(consolePos.Y - 22f * scale);
            int valSz = Mathf.RoundToInt(13f * scale);
            int lblSz = Mathf.RoundToInt(9f * scale);

            // Same rotor-RPM formula and 0.85 amber threshold as DrawHeliHudFlightData. Keep the
            // two in step when changing either.
            float rotorRpm = (float)(heli.Rpm * (heli.Profile.MainRotorRadPerSec * 60f / Mathf.Tau));
            Color rCol = heli.Rpm < 0.85f ? amber : cyan;
            DrawTextCentered(fontNum ?? font, new Vector2(textX, textY), $"{Mathf.RoundToInt(rotorRpm)}", valSz + 3, rCol);
            DrawTextCentered(font, new Vector2(textX, textY + 13f * scale), "ROTOR RPM", lblSz, caption);

            float alt = heli.HeightAboveGround;
            float altY = textY + 36f * scale;
            // Unlike the HUD box, the console always shows one decimal and draws altitude in ink,
            // with no warning colours.
            DrawTextCentered(fontNum ?? font, new Vector2(textX, altY), $"{alt:0.0} M", valSz, ink);
            DrawTextCentered(font, new Vector2(textX, altY + 12f * scale), "RADAR ALT", lblSz, caption);

            // Forward airspeed uses the same -Z projection as the HUD box, again shown without its
            // sign.
            float spdKmh = (float)-heli.GlobalBasis.Z.Dot(heli.Motion) * 3.6f;
            float spdY = altY + 30f * scale;
            DrawTextCentered(fontNum ?? font, new Vector2(textX, spdY), $"{Mathf.Abs(spdKmh):0} KM/H", valSz - 1, ink);
            DrawTextCentered(font, new Vector2(textX, spdY + 11f * scale), "AIRSPEED", lblSz, caption);
        }
    }

    /// <summary>
    /// Draws an 8-segment vertical bar centred on pos and filled from the bottom by value, clamped
    /// to 0..1. A mark of 0 or more draws a hot tick at that fraction of the height; the default of
    /// -1, or any negative mark, draws none.
    /// </summary>
    void DrawCockpitVerticalBar(Vector2 pos, float barW, float barH, float value,
        Color fillColor, Color glass, Color edge, string label, string valueText,
        float scale, float alpha, Font font, Font fontNum, float mark = -1f)
    {
        float x = (float)(pos.X - barW * 0.5f), y = (float)(pos.Y - barH * 0.5f);
        var track = new Rect2(x, y, barW, barH);
        DrawRect(track, glass);
        DrawRect(track, edge, false, 1);

        int segments = 8;
        float segGap = 1.5f * scale;
        float segH = (barH - (segGap * (segments - 1))) / segments;
        // For example, a value of 0.6 gives 4.8, which rounds to 5 lit segments.
        int activeSegs = Mathf.RoundToInt(Mathf.Clamp(value, 0f, 1f) * segments);

        for (int i = 0; i < segments; i++)
        {
            float segY = y + barH - ((i + 1) * segH) - (i * segGap);
            var segRect = new Rect2(x + 1.5f * scale, segY, barW - 3 * scale, segH);
            if (i < activeSegs)
            {
                // Brightness rises from 80% at the bottom segment to 97.5% at the top.
                float gf = 0.8f + 0.2f * ((float)i / segments);
                DrawRect(segRect, new Color(fillColor.R * gf, fillColor.G * gf, fillColor.B * gf, alpha));
            }
            else
            {
                DrawRect(segRect, new Color(glass.R, glass.G, glass.B, 0.25f * alpha));
            }
        }

        if (font is not null)
        {
            int lblSz = Mathf.RoundToInt(8.5f * scale);
            int valSz = Mathf.RoundToInt(11f * scale);
            // The caption, value text and mark take their colours from HoloStyle rather than from
            // the colours passed in.
            DrawTextCentered(font, new Vector2(pos.X, y - 8 * scale), label, lblSz, HoloStyle.Caption);
            DrawTextCentered(fontNum ?? font, new Vector2(pos.X, y + barH + 12 * scale), valueText, valSz, HoloStyle.Ink);
        }

        if (mark >= 0f)
        {
            float markY = y + barH * (1f - Mathf.Clamp(mark, 0f, 1f));
            DrawLine(new Vector2(x - 4 * scale, markY), new Vector2(x + barW + 4 * scale, markY), HoloStyle.Hot, 1.5f * scale);
        }
    }
}
