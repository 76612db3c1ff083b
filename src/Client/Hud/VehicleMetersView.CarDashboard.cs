/*
 * Draws the ground-vehicle dashboard cluster, a cockpit vertical-speed tape and the jet HUD centre
 * block with Godot canvas calls, and computes ILS approach guidance against an airfield.
 * DrawCarDashboardHud lays a glass panel around a cluster centre, then calls the pedal,
 * tachometer, speedometer, steering/drift and inclinometer helpers at fixed offsets scaled by the
 * same factor. Those helpers read the Car plus the smoothed fields _smoothThrottle, _smoothBrake,
 * _smoothRpm, _smoothRequestedTurn and _smoothSlipAngle, and the _pulse phase for flashing
 * warnings. All text goes through DrawTextCentered, so every draw helper depends on it. Because
 * they issue CanvasItem draw commands, the drawing methods belong inside the control's draw pass,
 * while the static ComputeIlsApproach uses only its arguments and can be called anywhere.
 */
using System;
using Godot;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Analog HOTAS-style telemetry display in the HoloUI "Arm:K" visual language.
/// Driving mode renders holographic vehicle gauges; ONLY a player AIRCRAFT renders the
/// fixed-wing HUD: airspeed and altitude columns, heading tape, attitude symbology and
/// an ILS localiser/glideslope indicator.
/// </summary>
public sealed partial class VehicleMetersView : Control
{
    // Cockpit vertical-speed (m/s) tape with a pulsing vortex-ring-state warning.
    private void DrawCockpitVsBar(Vector2 pos, float barW, float barH, float vs, bool vrs,
        Color brakeRed, Color cyan, Color amber, Color glass, Color edge, float scale,
        float alpha, Font font, Font fontNum)
    {
        // The tape is centred on pos, so half the width and height are subtracted to get the
        // top-left corner that Rect2 expects.
        float x = (float)(pos.X - barW * 0.5f);
        float y = (float)(pos.Y - barH * 0.5f);
        var rect = new Rect2(x, y, barW, barH);
        DrawRect(rect, glass);
        DrawRect(rect, edge, false, 1.0f);

        // The zero line sits at mid-height: climbs fill upward from it and descents fill downward,
        // each half of the tape covering the full clamped range.
        float zeroY = (float)(y + barH * 0.5f);
        DrawLine(new Vector2(x - 2f * scale, zeroY), new Vector2(x + barW + 2f * scale, zeroY), cyan, 1.2f * scale);

        // Example: vs = -6 gives norm -0.75, so bh is 0.375 of barH and the fill runs that far
        // below the zero line; anything beyond ±8 pins the fill to the tape's end.
        float norm = Mathf.Clamp(vs / 8f, -1f, 1f); // ±8 m/s ≈ descent band
        float bh = barH * 0.5f * Mathf.Abs(norm);
        // The ±0.02 dead band (about ±0.16 m/s) leaves the tape empty when the aircraft is nearly
        // level, so tiny jitter never flickers a sliver of fill.
        if (norm > 0.02f)
        {
            var bar = new Rect2(x + 1.5f * scale, zeroY - bh, barW - 3f * scale, bh);
            DrawRect(bar, cyan);
        }
        else if (norm < -0.02f)
        {
            var bar = new Rect2(x + 1.5f * scale, zeroY, barW - 3f * scale, bh);
            // Descents faster than 4 m/s switch from amber to the brake red, so -3 m/s shows amber
            // and -5 m/s shows red.
            DrawRect(bar, vs < -4f ? brakeRed : amber);
        }

        if (font != null)
        {
            int l = Mathf.RoundToInt(8.5f * scale), n = Mathf.RoundToInt(11f * scale);
            DrawTextCentered(font, new Vector2(pos.X, y - 8f * scale), "V/S M/S", l, HoloStyle.Caption);
            // Three-section numeric format: positive values get a leading plus, negatives a minus,
            // and zero prints as 0.0; .NET also sends a value that rounds to zero, such as 0.04,
            // to the zero section.
            string valStr = $"{vs:+0.0;-0.0;0.0}";
            DrawTextCentered(fontNum ?? font, new Vector2(pos.X, y + barH + 12f * scale), valStr, n, HoloStyle.Ink);
            if (vrs)
            {
                // The sine maps to 0..1 and is multiplied by alpha, so the VRS warning blinks and
                // still fades with the whole HUD; it is drawn only when a font exists and vrs is
                // set.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_pulse * 8.0f);
                Color c = new Color(brakeRed.R, brakeRed.G, brakeRed.B, pulse * alpha);
                DrawTextCentered(font, new Vector2(pos.X, y - 18f * scale), "! VRS !", l, c);
            }
        }
    }

    /// <summary>
    /// The cluster panel is 460 by 96 units times scale, centred on clusterPos; pedal bars sit 195
    /// units either side and the two dials 118 units either side, inside that span.
    /// </summary>
    private void DrawCarDashboardHud(Vector2 clusterPos, float scale, float alpha,
        Zalteno.Core.Vehicles.Car car, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Color thrustGreen, Color brakeRed, Color glass, Color glassDeep,
        Color edge, Font font, Font fontNum, bool inCockpit = false)
    {
        float w = 460f * scale;
        float h = 96f * scale;
        var rect = new Rect2(clusterPos.X - w * 0.5f, clusterPos.Y - h * 0.5f, w, h);
        DrawRect(rect, glassDeep);
        DrawRect(rect, edge, false, 1.0f);

        // Cockpit view adds a chevron whose two lines start 12 units outside each top corner and
        // meet 14 units above the panel's centre, with a caption over it; other views get only a
        // flat cyan top edge.
        if (inCockpit)
        {
            // Cockpit panel: top strip bracket rising to a centre bezel peak.
            var centreMark = new Vector2(rect.Position.X - 12f * scale, rect.Position.Y);
            var peak = new Vector2(clusterPos.X, rect.Position.Y - 14f * scale);
            var rightMark = new Vector2(rect.Position.X + rect.Size.X + 12f * scale, rect.Position.Y);
            DrawLine(centreMark, peak, cyan, 1.8f * scale);
            DrawLine(peak, rightMark, cyan, 1.8f * scale);
            if (font != null)
            {
                int sz = Mathf.RoundToInt(9f * scale);
                DrawTextCentered(font, new Vector2(clusterPos.X, rect.Position.Y - 6f * scale), "COCKPIT DASHBOARD // TELEMETRY", sz, caption);
            }
        }
        else
        {
            DrawLine(new Vector2(rect.Position.X, rect.Position.Y), new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y), cyan, 1.5f * scale);
        }

        // Left vertical vertical gas/neg pedal bar
        DrawCarPedalMeter(new Vector2(clusterPos.X - 195f * scale, clusterPos.Y), scale, alpha,
            car.Gear < 0 ? "REV" : "GAS", _smoothThrottle, thrustGreen, glass, edge, caption, ink, font, fontNum);

        // Right vertical vertical brake/park bar
        DrawCarPedalMeter(new Vector2(clusterPos.X + 195f * scale, clusterPos.Y), scale, alpha,
            "BRAKE", _smoothBrake, brakeRed, glass, edge, caption,
            car.ParkingBrakeActive ? cyan : (car.HandbrakeActive ? amber : (car.BrakeMeter > 0.05f ? brakeRed : ink)),
            font, fontNum);

        // 1. Tachometer Dial on left of center
        DrawCarTachometerDial(new Vector2(clusterPos.X - 118f * scale, clusterPos.Y), scale, alpha, car, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);

        // 2. Speedometer Dial on right of center
        DrawCarSpeedometerDial(new Vector2(clusterPos.X + 118f * scale, clusterPos.Y), scale, alpha, car, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);

        // Central state callout
        if (font != null)
        {
            // One state callout is shown, chosen in priority order: parking brake, then handbrake,
            // then engine off, then the plain telemetry caption. A parked car with the engine off
            // therefore still reads PARK ENGAGED.
            int sz = Mathf.RoundToInt(8.5f * scale);
            var statePos = new Vector2(clusterPos.X, clusterPos.Y - 28f * scale);
            if (car.ParkingBrakeActive)
            {
                DrawTextCentered(font, statePos, "[ PARK ENGAGED ]", sz, cyan);
            }
            else if (car.HandbrakeActive)
            {
                DrawTextCentered(font, statePos, "[ E-BRAKE ACTIVE ]", sz, amber);
            }
            else if (!car.EngineOn)
            {
                DrawTextCentered(font, statePos, "[ ENGINE OFF ]", sz, caption);
            }
            else
            {
                DrawTextCentered(font, statePos, "DRIVE TELEMETRY", sz, caption);
            }
        }

        // 3. Steering wheel alignment + grip/drift slip indicators below the Cluster
        DrawCarSteeringAndDrift(clusterPos, scale, alpha, car, cyan, ink, caption, amber, hot, glass, edge, font, fontNum);

        // 4. Roll / Pitch inclination
        DrawCarInclinometer(clusterPos, scale, alpha, car, cyan, ink, caption, amber, hot, font);
    }

    /// <summary>
    /// Vertical LED-style meter centred on center: value is clamped to 0..1 and lights round(value
    /// × 8) segments from the bottom, so 0.44 gives 3.52 and lights 4. The percentage text uses
    /// value unclamped.
    /// </summary>
    private void DrawCarPedalMeter(Vector2 center, float scale, float alpha,
        string label, float value, Color activeCol, Color glass, Color edge,
        Color caption, Color textCol, Font font, Font fontNum)
    {
        float w = 12f * scale;
        float h = 54f * scale;
        float x = (float)(center.X - w * 0.5f);
        float y = (float)(center.Y - h * 0.5f);

        // Housing outline
        var housing = new Rect2(x, y, w, h);
        DrawRect(housing, edge, false, 1.0f);

        // 8-segment LED bar
        int segs = 8;
        float gap = 1.2f * scale;
        // Eight segments share the housing height minus seven gaps, so each segment is (h − 7·gap)
        // / 8 tall.
        float segH = (h - gap * (segs - 1)) / segs;
        int lit = Mathf.RoundToInt(Mathf.Clamp(value, 0f, 1f) * segs);
        Color color = activeCol;

        for (int i = 0; i < segs; i++)
        {
            // Index 0 is the bottom segment: its top is y + h − segH, and each higher index moves
            // up by one segment plus one gap.
            float sy = y + h - (i + 1) * segH - i * gap;
            var seg = new Rect2(x + 1.2f * scale, sy, w - 2.4f * scale, segH);
            if (i < lit)
            {
                DrawRect(seg, color);
            }
            else
            {
                // Unlit segments are drawn in the glass tint at 35% of the HUD alpha so the empty
                // bar outline stays visible.
                DrawRect(seg, new Color(glass.R, glass.G, glass.B, 0.35f * alpha));
            }
        }

        if (font != null)
        {
            int fsLabel = Mathf.RoundToInt(8.5f * scale);
            int fsVal = Mathf.RoundToInt(10f * scale);
            DrawTextCentered(font, new Vector2(center.X, y - 7f * scale), label, fsLabel, caption);
            string pctStr = $"{(value * 100f):0}%";
            DrawTextCentered(fontNum ?? font, new Vector2(center.X, y + h + 8f * scale), pctStr, fsVal, textCol);
        }
    }

    /// <summary>
    /// Round tachometer: the scale starts at 135° and sweeps 270°, and with Godot's downward y axis
    /// that runs clockwise from lower-left to lower-right, leaving the gap at the bottom. The full
    /// scale is fixed at 6000 RPM.
    /// </summary>
    private void DrawCarTachometerDial(Vector2 center, float scale, float alpha,
        Zalteno.Core.Vehicles.Car car, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge,
        Font font, Font fontNum)
    {
        float r = 36f * scale;
        float startA = Mathf.DegToRad(135f);
        float sweepA = Mathf.DegToRad(270f);
        float endA = startA + sweepA;

        // Outer dial background
        DrawCircle(center, r, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.55f * alpha));
        DrawArc(center, r, startA, endA, 40, new Color(edge.R, edge.G, edge.B, 0.65f * alpha), 1.5f * scale);
        DrawArc(center, r - 3.5f * scale, startA, endA, 36, new Color(edge.R, edge.G, edge.B, 0.2f * alpha), 1.0f * scale);

        // Redline dial range (scale to ~6000 max RPM)
        float maxRpmVal = 6000f;
        // A car reporting zero or less for redline or shift-up RPM falls back to 5200 and 4600 so
        // the coloured bands are still drawn.
        float redlineR = car.RedlineRpm > 0f ? car.RedlineRpm : 5200f;
        float shiftR = car.ShiftUpRpm > 0f ? car.ShiftUpRpm : 4600f;

        // Example: redline 5200 gives norm 0.867, so the hot band starts 234° into the sweep and
        // runs to the end of the scale.
        float norm = Mathf.Clamp(redlineR / maxRpmVal, 0f, 1f);
        float redlineStart = startA + norm * sweepA;
        DrawArc(center, r - 1.0f * scale, redlineStart, endA, 16, new Color(hot.R, hot.G, hot.B, 0.85f * alpha), 2.5f * scale);

        // Shift-up prompt dash marker
        float shiftNorm = Mathf.Clamp(shiftR / maxRpmVal, 0f, 1f);
        float shiftA = startA + shiftNorm * sweepA;
        // The amber band covers the span from the shift-up point up to where the redline band
        // begins.
        DrawArc(center, r - 1.0f * scale, shiftA, redlineStart, 12, new Color(amber.R, amber.G, amber.B, 0.65f * alpha), 2.0f * scale);

        // Ticks and kilo-rpm digits (0, 1, 2, 3, 4, 5, 6)
        for (int k = 0; k <= 6; k++)
        {
            float kVal = k * 1000f;
            float normK = kVal / maxRpmVal;
            float ang = startA + normK * sweepA;
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            // Ticks and digits at or above the redline turn hot; with the 5200 fallback only the 6
            // mark is hot.
            bool isRedline = kVal >= redlineR;
            Color tickCol = isRedline ? hot : ink;

            var outer = center + dir * r;
            var inner = center + dir * (r - 5f * scale);
            DrawLine(inner, outer, tickCol, 1.5f * scale);

            // Label kilo-RPM digits
            if (font != null)
            {
                var labelPos = center + dir * (r - 10.5f * scale);
                int fsRpmLbl = Mathf.RoundToInt(7.5f * scale);
                DrawTextCentered(font, labelPos, $"{k}", fsRpmLbl, isRedline ? hot : caption);
            }

            // Sub-step ticks (between k and k+1)
            if (k < 6)
            {
                // A minor tick sits halfway between each pair of thousand marks, so six minor
                // ticks are drawn for the seven major ones.
                float subNorm = (kVal + 500f) / maxRpmVal;
                float subAng = startA + subNorm * sweepA;
                var subDir = new Vector2(Mathf.Cos(subAng), Mathf.Sin(subAng));
                var subOuter = center + subDir * r;
                var subInner = center + subDir * (r - 3f * scale);
                DrawLine(subInner, subOuter, new Color(edge.R, edge.G, edge.B, 0.45f * alpha), 1.0f * scale);
            }
        }

        // Filled active arc
        float smoothedRPM = Mathf.Max(0f, _smoothRpm);
        float fillNorm = Mathf.Clamp(smoothedRPM / maxRpmVal, 0f, 1f);
        // Below 1.5% of full scale (90 RPM) no fill arc is drawn, but the pointer below is still
        // drawn at that angle.
        if (fillNorm > 0.015f)
        {
            float fillAng = startA + fillNorm * sweepA;
            // Fill colour steps from green to amber at the shift-up RPM and to hot at the redline.
            Color arcCol = smoothedRPM >= redlineR ? hot : (smoothedRPM >= shiftR ? amber : thrustGreen);
            // Arc segment count grows with the fill, 32 at full scale, but never drops below 6 so
            // short arcs stay smooth.
            int pts = Mathf.Max(6, Mathf.RoundToInt(32f * fillNorm));
            DrawArc(center, r - 1.5f * scale, startA, fillAng, pts, arcCol, 2.5f * scale);
        }

        // Pointer brand hand
        float ptrAng = startA + fillNorm * sweepA;
        var ptrDir = new Vector2(Mathf.Cos(ptrAng), Mathf.Sin(ptrAng));
        var ptrTip = center + ptrDir * (r - 3f * scale);
        // The hand runs from 10 units out to 3 units inside the rim; the 14-unit hub drawn
        // afterwards covers its inner end.
        var ptrBack = center + ptrDir * (10f * scale);
        Color handCol = smoothedRPM >= redlineR ? hot : ink;
        DrawLine(ptrBack, ptrTip, handCol, 1.8f * scale);
        DrawCircle(ptrTip, 1.5f * scale, smoothedRPM >= redlineR ? hot : thrustGreen);

        // Central hubs and Gear indicator digits
        float hubR = 14f * scale;
        // The hub is drawn after the pointer so it hides the pointer's base and gives the gear
        // digit a clean backing.
        DrawCircle(center, hubR, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.9f * alpha));
        DrawArc(center, hubR, 0f, Mathf.Tau, 24, edge, 1.2f * scale);

        if (font != null)
        {
            var cDigit = fontNum ?? font;
            // Gear text: Parked gives P, a negative gear gives R, a forward gear with the engine
            // off gives N, and otherwise the gear number with an L suffix in low range, so gear 2
            // in low range reads 2L.
            string gearStr = car.Parked ? "P" : (car.Gear >= 0 ? (car.EngineOn ? $"{car.Gear}{(car.InLowRange ? "L" : "")}" : "N") : "R");
            Color gearCol = car.Parked ? cyan : (car.Gear < 0 ? amber : (!car.EngineOn ? caption : ink));

            int fsGear = Mathf.RoundToInt(15f * scale);
            DrawTextCentered(cDigit, center - new Vector2(0, 1f * scale), gearStr, fsGear, gearCol);

            // RPM readout underneath
            int fsRpm = Mathf.RoundToInt(8.5f * scale);
            // The dial digits are in thousands, but this readout prints the whole smoothed RPM,
            // turning hot at the redline.
            DrawTextCentered(fontNum ?? font, center + new Vector2(0, 23f * scale), $"{smoothedRPM:0}", fsRpm, smoothedRPM >= redlineR ? hot : ink);
            DrawTextCentered(font, center + new Vector2(0, 31f * scale), "RPM x1k", Mathf.RoundToInt(6.5f * scale), caption);
        }
    }

    /// <summary>
    /// Speedometer with the same 270° geometry as the tachometer, scaled 0..140 km/h.
    /// </summary>
    private void DrawCarSpeedometerDial(Vector2 center, float scale, float alpha,
        Zalteno.Core.Vehicles.Car car, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge,
        Font font, Font fontNum)
    {
        float r = 36f * scale;
        float startA = Mathf.DegToRad(135f);
        float sweepA = Mathf.DegToRad(270f);
        float endA = startA + sweepA;

        // Outer dial background
        DrawCircle(center, r, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.55f * alpha));
        DrawArc(center, r, startA, endA, 40, new Color(edge.R, edge.G, edge.B, 0.65f * alpha), 1.5f * scale);
        DrawArc(center, r - 3.5f * scale, startA, endA, 36, new Color(edge.R, edge.G, edge.B, 0.2f * alpha), 1.0f * scale);

        // Cap speed at 140 km/h
        float maxKph = 140f;
        // ForwardSpeed is taken as an absolute value and multiplied by 3.6 (m/s to km/h), so
        // reversing also reads as positive speed.
        float kph = Mathf.Abs(car.ForwardSpeed) * 3.6f;

        // Ticks 0, 20, 40, 60, 80, 100, 120, 140
        int fsSpdLbl = Mathf.RoundToInt(7f * scale);
        // Major ticks every 20 km/h give eight marks; 100 and above are drawn amber.
        for (int k = 0; k <= 140; k += 20)
        {
            float norm = (float)k / maxKph;
            float ang = startA + norm * sweepA;
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            bool isHigh = k >= 100;
            Color tickCol = isHigh ? amber : ink;

            var outer = center + dir * r;
            var inner = center + dir * (r - 5f * scale);
            DrawLine(inner, outer, tickCol, 1.5f * scale);

            // Labels
            if (font != null)
            {
                var labelPos = center + dir * (r - 10.5f * scale);
                DrawTextCentered(font, labelPos, $"{k}", fsSpdLbl, isHigh ? amber : caption);
            }

            // Sub-step ticks (between k and k+20)
            if (k < 140)
            {
                float subNorm = (k + 10f) / maxKph;
                float subAng = startA + subNorm * sweepA;
                var subDir = new Vector2(Mathf.Cos(subAng), Mathf.Sin(subAng));
                var subOuter = center + subDir * r;
                var subInner = center + subDir * (r - 3f * scale);
                DrawLine(subInner, subOuter, new Color(edge.R, edge.G, edge.B, 0.45f * alpha), 1.0f * scale);
            }
        }

        // Filled active arc
        float fillNorm = Mathf.Clamp(kph / maxKph, 0f, 1f);
        if (fillNorm > 0.015f)
        {
            float fillAng = startA + fillNorm * sweepA;
            // Fill colour is cyan below 70 km/h, amber from 70 and hot from 100.
            Color arcCol = kph >= 100f ? hot : (kph >= 70f ? amber : cyan);
            int pts = Mathf.Max(6, Mathf.RoundToInt(32f * fillNorm));
            DrawArc(center, r - 1.5f * scale, startA, fillAng, pts, arcCol, 2.5f * scale);
        }

        // Pointer hand
        float ptrAng = startA + fillNorm * sweepA;
        var ptrDir = new Vector2(Mathf.Cos(ptrAng), Mathf.Sin(ptrAng));
        var ptrTip = center + ptrDir * (r - 3f * scale);
        var ptrBack = center + ptrDir * (10f * scale);
        Color handCol = kph >= 100f ? amber : ink;
        DrawLine(ptrBack, ptrTip, handCol, 1.8f * scale);
        DrawCircle(ptrTip, 1.5f * scale, cyan);

        // Central hubs and digital KPH readout
        float hubR = 14f * scale;
        DrawCircle(center, hubR, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.9f * alpha));
        DrawArc(center, hubR, 0f, Mathf.Tau, 24, edge, 1.2f * scale);

        if (font != null)
        {
            var cDigit = fontNum ?? font;
            int fsKph = Mathf.RoundToInt(14f * scale);
            DrawTextCentered(cDigit, center - new Vector2(0, 1f * scale), $"{kph:0}", fsKph, ink);

            int fsKphLbl = Mathf.RoundToInt(8f * scale);
            DrawTextCentered(font, center + new Vector2(0, 23f * scale), "KM/H", fsKphLbl, cyan);

            // Show REV or the active drive-mode label below km/h
            int fsMode = Mathf.RoundToInt(6.5f * scale);
            // In reverse the label reads REV in amber; otherwise the car's DriveLabel is shown, in
            // amber while LockersIn is set.
            string modeStr = car.Gear < 0 ? "REV" : car.DriveLabel;
            Color modeCol = car.Gear < 0 ? amber : (car.LockersIn ? amber : caption);
            DrawTextCentered(font, center + new Vector2(0, 31f * scale), modeStr, fsMode, modeCol);
        }
    }

    /// <summary>
    /// A 104-unit steering track centred on the cluster compares the smoothed requested turn, shown
    /// as a filled bar and diamond, with the actual rack angle, shown as a small ring.
    /// </summary>
    private void DrawCarSteeringAndDrift(Vector2 clusterPos, float scale, float alpha,
        Zalteno.Core.Vehicles.Car car, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Color glass, Color edge, Font font, Font fontNum)
    {
        float width = 104f * scale;
        float yBar = (float)(clusterPos.Y - 4f * scale);
        float half = width * 0.5f;

        // Track background
        float trackH = 8.0f * scale;
        var track = new Rect2(clusterPos.X - half, yBar, width, trackH);
        DrawRect(track, new Color(glass.R, glass.G, glass.B, 0.4f * alpha));
        DrawRect(track, edge, false, 1.0f);

        // Center alignment line
        DrawLine(new Vector2(clusterPos.X, yBar - 2f * scale), new Vector2(clusterPos.X, yBar + trackH + 2f * scale), cyan, 1.5f * scale);
        DrawLine(new Vector2(clusterPos.X - half, yBar), new Vector2(clusterPos.X - half, yBar + trackH), edge, 1.5f * scale);
        DrawLine(new Vector2(clusterPos.X + half, yBar), new Vector2(clusterPos.X + half, yBar + trackH), edge, 1.5f * scale);

        // Requested steering input hand (colored active cyan box)
        float reqNorm = Mathf.Clamp(_smoothRequestedTurn, -1f, 1f);
        // The requested turn is clamped to −1..1 and mapped to ±half the track, so 0.5 puts the
        // diamond 26 units right of centre before scaling.
        float reqX = (float)(clusterPos.X + reqNorm * half);

        // Draw solid colored fill from center to requested steering
        if (Mathf.Abs(reqNorm) > 0.02f)
        {
            // The fill spans from the centre line to the diamond on whichever side it lies, using
            // the smaller x as the rect origin.
            float barX = (float)Mathf.Min(clusterPos.X, reqX);
            float barW = (float)Mathf.Abs(reqX - clusterPos.X);
            var steerBarRect = new Rect2(barX, yBar + 1f * scale, barW, trackH - 2f * scale);
            DrawRect(steerBarRect, new Color(cyan.R, cyan.G, cyan.B, 0.35f * alpha));
        }

        // Steering hand marker (cyan filled diamond)
        float handY = yBar + trackH * 0.5f;
        var hand = new Vector2[]
        {
            new Vector2(reqX, handY - 4f * scale),
            new Vector2(reqX + 4f * scale, handY),
            new Vector2(reqX, handY + 4f * scale),
            new Vector2(reqX - 4f * scale, handY)
        };
        DrawColoredPolygon(hand, cyan);
        DrawPolyline(hand, ink, 1.0f * scale);
        // DrawPolyline leaves the shape open, so the last edge is drawn separately to close the
        // diamond's outline.
        DrawLine(hand[3], hand[0], ink, 1.0f * scale);

        // Actual rack angle outline sweeping cursor
        float rackNorm = Mathf.Clamp(-car.RackAngle / Mathf.DegToRad(car.MaxSteerAngle), -1f, 1f);
        float rackX = (float)(clusterPos.X + rackNorm * half);
        DrawArc(new Vector2(rackX, handY), 3f * scale, 0f, Mathf.Tau, 12, ink, 1.2f * scale);

        // Texts below steering wheel box
        if (font != null)
        {
            int fsText = Mathf.RoundToInt(8.5f * scale);

            // Steering wheel turn text - uses numeric variable font when available
            float angDeg = car.SteerAngleDegrees;
            // Angles under 0.6° read STEER 0°; positive angles read as right and negative as left,
            // with the magnitude printed.
            string steerTxt = Mathf.Abs(angDeg) < 0.6f ? "STEER 0°" : (angDeg > 0 ? $"STEER R {angDeg:0.0}° ▶" : $"◀ STEER L {-angDeg:0.0}°");
            DrawTextCentered(fontNum ?? font, new Vector2(clusterPos.X, yBar - 9f * scale), steerTxt, fsText, ink);

            // Slip/Drift angle text
            float slip = _smoothSlipAngle;
            float kph = Mathf.Abs(car.ForwardSpeed) * 3.6f;
            // Drift text appears only when the smoothed slip exceeds 6° above 12 km/h, so
            // low-speed manoeuvring shows none; slip past 18° turns it hot.
            if (Mathf.Abs(slip) > 6.0f && kph > 12f)
            {
                Color slipCol = Mathf.Abs(slip) > 18.0f ? hot : amber;
                string slipTxt = slip > 0 ? $"DRIFT R {Mathf.Abs(slip):0}° ▶▶" : $"◀◀ DRIFT L {Mathf.Abs(slip):0}°";
                DrawTextCentered(font, new Vector2(clusterPos.X, yBar + trackH + 9f * scale), slipTxt, fsText, slipCol);
            }
        }
    }

    /// <summary>
    /// Prints the grade and roll line, or a flashing rollover caution, 28 units below the cluster
    /// centre; it draws nothing without a font.
    /// </summary>
    private void DrawCarInclinometer(Vector2 clusterPos, float scale, float alpha,
        Zalteno.Core.Vehicles.Car car, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Font font)
    {
        if (font == null) return;

        int fsText = Mathf.RoundToInt(8f * scale);
        float yIncline = (float)(clusterPos.Y + 28f * scale);

        float pitchDeg = Mathf.RadToDeg(car.PitchAngle);
        float rollDeg = Mathf.RadToDeg(car.RollAngle);

        // Readings within ±0.6° print as 0°; for example, a pitch of +3.25° reads as a climb of
        // 3.2 or 3.3 degrees depending on rounding.
        string pitchTxt = pitchDeg >= 0.6f ? $"GRADE +{pitchDeg:0.0}° (CLIMB)" : (pitchDeg <= -0.6f ? $"GRADE {pitchDeg:0.0}° (DESC)" : "GRADE 0°");
        string rollTxt = rollDeg >= 0.6f ? $"ROLL R {rollDeg:0.0}°" : (rollDeg <= -0.6f ? $"ROLL L {-rollDeg:0.0}°" : "ROLL 0°");

        // Flash rollover warning
        if (Mathf.Abs(rollDeg) > 28.0f)
        {
            // Opacity swings between 0.2 and 1.0 of hot's alpha; the caution replaces the
            // grade/roll line whenever |roll| exceeds 28°.
            float p = 0.6f + 0.4f * Mathf.Sin(_pulse * 7.0f);
            Color warningCol = new Color(hot.R, hot.G, hot.B, hot.A * p);
            DrawTextCentered(font, new Vector2(clusterPos.X, yIncline), "! ROLLOVER CAUTION !", fsText, warningCol);
        }
        else
        {
            DrawTextCentered(font, new Vector2(clusterPos.X, yIncline), pitchTxt + "   " + rollTxt, fsText, caption);
        }
    }

    /// <summary>
    /// Font size is raised to at least MinText. The string is measured and shifted left by half its
    /// width; since DrawString places the baseline, adding 0.35 of the height roughly centres the
    /// glyphs vertically on center.
    /// </summary>
    private void DrawTextCentered(Font font, Vector2 center, string text, int fontSize, Color color)
    {
        fontSize = Mathf.Max(fontSize, MinText);
        var size = font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize);
        var pos = new Vector2(center.X - size.X * 0.5f, center.Y + size.Y * 0.35f);
        // A near-black outline 2 units wide is drawn first and the fill on top; its alpha follows
        // the text colour so faded text does not leave a dark halo.
        DrawStringOutline(font, pos, text, HorizontalAlignment.Left, -1f, fontSize, 2, new Color(0f, 0.03f, 0.05f, 0.75f * color.A));
        DrawString(font, pos, text, HorizontalAlignment.Left, -1f, fontSize, color);
    }



    /// <summary>
    /// ILS localiser/glideslope guidance vs the nearest runway: deviations normalised −1..1
    /// (full-scale at 5° localiser / 1.2° glideslope) like a real cockpit ILS
    /// indicator, with the 10°-quantised runway heading and an on-localiser flag.
    /// </summary>
    public static IlsGuidance ComputeIlsApproach(Vector3 aircraftPos, AirfieldSite airfield)
    {
        // dx and dz form the horizontal vector from the aircraft to the airfield centre; dist
        // ignores height.
        float dx = (float)(airfield.Centre.X - aircraftPos.X), dz = (float)(airfield.Centre.Z - aircraftPos.Z);
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        // 57.2957795 converts radians to degrees; bearing is 0 when the centre lies toward −Z and
        // 90 toward +X, then wrapped into 0..360.
        float bearing = MathF.Atan2(dx, -dz) * 57.2957795f;
        if (bearing < 0f) bearing += 360f;

        var (along, cross) = airfield.ToLocal((float)aircraftPos.X, (float)aircraftPos.Z);
        // The sign of cross picks which runway end is approached. Example: HalfLength 600 and
        // cross −1500 give end −576 (24 units in from the end) and distToEnd 924, positive while
        // still short of that point.
        bool north = cross <= 0f;
        float end = north ? -(airfield.HalfLength - 24f) : airfield.HalfLength - 24f;
        float distToEnd = north ? end - cross : cross - end;
        // offset flips sign with the approach end so a positive deviation keeps the same side
        // relative to the approach direction.
        float offset = north ? along : -along;

        // Full-scale localiser deflection is the distance to the end times tan 5°, floored at 140;
        // at 924 that is 81, so 140 applies, while at 3000 it is 262.
        float loc = MathF.Max(140f, MathF.Max(distToEnd, 0f) * MathF.Tan(MathF.PI / 36f)); // ±5° angular scale
        float locDev = Math.Clamp(offset / loc, -1f, 1f);

        // standoff adds 60 past the aim point, floored at 60. Example: distToEnd 924 gives
        // standoff 984, target height Centre.Y + 60.2 and full scale max(25, 20.6) = 25, so an
        // aircraft 30 below the path clamps gsDev to +1 (positive means below).
        float standoff = MathF.Max(60f, distToEnd + 60f);
        float targetAlt = (float)airfield.Centre.Y + standoff * MathF.Tan(3.5f * MathF.PI / 180f); // 3.5° GP
        float gs = MathF.Max(25f, standoff * MathF.Tan(1.2f * MathF.PI / 180f));                   // ±1.2° angular scale
        float gsDev = Math.Clamp((targetAlt - (float)aircraftPos.Y) / gs, -1f, 1f);

        // The airfield heading is reversed for the other end, rounded to tens and wrapped to
        // 1..36; 184° gives 18, while 356° gives 36 mod 36 = 0, which is shown as 36.
        float heading = airfield.HeadingDegrees();
        if (!north) heading = (heading + 180f) % 360f;
        int heading10 = (int)MathF.Round(heading / 10f) % 36; if (heading10 <= 0) heading10 = 36;
        string runway = $"{heading10:00}";

        // On-localiser needs a horizontal distance of at most 6500 from the centre, no more than
        // 0.6 runway lengths past the aim point, and a lateral offset under 1600.
        bool onLoc = dist <= 6500f && distToEnd > -airfield.RunwayLength * 0.6f && MathF.Abs(offset) < 1600f;
        return new IlsGuidance(airfield, bearing, dist, locDev, gsDev, runway, onLoc);
    }

    // ==================================================================
    //  Military jet cockpit HUD (Arm:K art language: mil-green symbology,
    //  hexagon chamfers, dot-grid instruments, diagnostic slates, ticks).
    // ==================================================================

    /// <summary>Centre HUD block of the fixed-wing gun-sight HUD — only ever drawn for a
    /// player-controlled <see cref="Jet"/> (never in driving mode).</summary>
    private void DrawJetHud(Vector2 centre, float scale, float alpha, bool isFirstPerson,
        Jet jet, Color cyan, Color ink, Color caption, Color amber, Color hot,
        Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        // HUD symbology in mil-green, a dimmed green and an orange accent.
        Color green = new Color(0.28f, 0.98f, 0.56f, 0.92f * alpha);
        // The palette is rebuilt on each call with alpha folded in, and these greens are handed to
        // the sub-gauges in place of the cyan used elsewhere.
        Color gDim = new Color(0.24f, 0.84f, 0.50f, 0.50f * alpha);
        Color orange = new Color(1f, 0.58f, 0.16f, 0.95f * alpha);
        // Numeric readouts fall back to the main font when no numeric font is given.
        Font digits = fontNum ?? font;

        // Attitude symbology is drawn first, so the columns, heading tape and status rows drawn
        // afterwards paint over it where they overlap.
        DrawJetAttitude(centre, scale, alpha, jet, green, gDim, amber, font);

        // ① Left: airspeed column.
        // Both gauges are kept well clear of the centre symbology.
        float gx = 158f * scale;
        // The airspeed and altitude columns mirror each other 158 units either side of the centre.
        DrawJetAirspeedColumn(centre + new Vector2(-gx, 0f), scale, alpha, jet, green, gDim, amber, hot, orange, glass, font, digits);

        // ② Right: altitude column.
        DrawJetAltitudeColumn(centre + new Vector2(gx, 0f), scale, alpha, jet, green, gDim, amber, hot, glass, font, digits);

        // ③ Top: heading tape + ILS needles.
        DrawJetHeadingAndIls(centre, scale, alpha, jet, green, gDim, cyan, amber, glass, font, digits);

        // ④ Bottom status rows + caution strips.
        DrawJetStatusAndWarnings(centre, scale, alpha, isFirstPerson, jet,
            green, gDim, cyan, ink, caption, amber, hot, glassDeep, font, digits);
    }
}
