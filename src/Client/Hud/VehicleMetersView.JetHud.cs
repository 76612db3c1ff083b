/*
 * Draws the jet's head-up display for the vehicle meters view: the attitude group (horizon, pitch
 * ladder, fixed chevron, flight-path marker and bank index), an airspeed column with Mach, G,
 * angle of attack and throttle, an altitude column, a heading reel with a cue for the nearest
 * airfield's ILS, and the configuration chips and warnings. Each method takes an anchor point and
 * a scale factor and multiplies every length and font size by that factor, so the whole layout
 * grows or shrinks as one. The methods only read the Jet and the class fields _smoothPitch,
 * _smoothRoll and _pulse. Where a method uses alpha, it only fades the translucent glass fills.
 */
using System;
using Godot;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleMetersView : Control
{
    /// <summary>
    /// Draws in the jet's banked frame: the horizon and ladder move along a rolled "up" axis. The
    /// chevron, the flight-path marker and the bank scale are drawn on the fixed screen axes
    /// instead.
    /// </summary>
    private void DrawJetAttitude(Vector2 centre, float scale, float alpha,
        Jet jet, Color hudGreen, Color hudDim, Color amber, Font? font)
    {
        var pitch = _smoothPitch;
        var roll = _smoothRoll;
        // Rotating the screen axes by -roll tilts the horizon and ladder against the bank. Every
        // rung and the horizon are then placed along these two vectors.
        var right = Vector2.Right.Rotated(-roll);
        var up = Vector2.Up.Rotated(-roll);

        var pitchDeg = Mathf.RadToDeg(pitch);
        // One angular scale is shared by the horizon, ladder and flight-path marker, so they stay
        // in step with each other. At scale 1, a pitch of 10° moves the horizon 31 px.
        var degToPx = 3.1f * scale;
        var shift = pitchDeg * degToPx;

        // — the horizon bar, broken at its centre like a tac-jet's, riding the bank and the pitch —
        if (Mathf.Abs(shift) < 115f * scale)
        {
            // The horizon is drawn only while it lies within 115 px × scale of the centre, which
            // is about ±37° of pitch at any scale. Positive pitch pushes it down the up axis.
            var horizon = centre + up * (-shift);
            // The bar is split into two segments, from 24 to 92 px out on each side, which leaves
            // a gap around the chevron.
            DrawLine(horizon - right * 92f * scale, horizon - right * 24f * scale, hudGreen, 1.8f * scale, true);
            DrawLine(horizon + right * 24f * scale, horizon + right * 92f * scale, hudGreen, 1.8f * scale, true);
        }

        // — the ladder: rungs (positive solid, negative broken) with a tick at both ends and the
        //     two-digit numbers at each end, all riding the bank —
        var tick = 6f * scale;
        foreach (var rungPitch in LadderRungs)
        {
            // Each rung sits at its offset from the current pitch. With pitch 5° and a 10° rung at
            // scale 1, the offset is 15.5 px above the centre. Rungs more than 102 px out are
            // skipped.
            var rungShift = (rungPitch - pitchDeg) * degToPx;            // positive = above the lens centre
            if (Mathf.Abs(rungShift) > 102f * scale)
                continue;

            var at = centre + up * rungShift;
            var low = 18f * scale;
            var hi = 48f * scale;
            // Only rungs above zero count as positive, so a 0° rung is drawn amber and broken,
            // with its ticks pointing up.
            var colour = rungPitch > 0f ? hudGreen : amber;
            var dir = rungPitch > 0f ? -1f : 1f;                        // solid rungs tick DOWN at the ends, broken tick UP
            var outerA = at - right * hi;
            var innerA = at - right * low;
            var innerB = at + right * low;
            var outerB = at + right * hi;
            if (rungPitch > 0f)
            {
                DrawLine(outerA, innerA, colour, 1.4f * scale, true);
                DrawLine(innerB, outerB, colour, 1.4f * scale, true);
            }
            else
            {
                // Each broken half keeps the outer 45% of its segment. At scale 1 it runs from 48
                // px in to 34.5 px.
                var gapA = outerA.Lerp(innerA, 0.45f);
                var gapB = outerB.Lerp(innerB, 0.45f);
                DrawLine(outerA, gapA, colour, 1.4f * scale, true);
                DrawLine(gapB, outerB, colour, 1.4f * scale, true);
            }
            // dir flips the end ticks along the banked up axis. Positive rungs tick toward the
            // horizon side, negative ones away from it.
            DrawLine(outerA, outerA + up * (tick * dir), colour, 1.4f * scale, true);
            DrawLine(outerB, outerB + up * (tick * dir), colour, 1.4f * scale, true);

            // Labels need a font and vanish at 92 px, inside the 102 px rung limit. The absolute
            // value is printed, so both +10° and -10° read "10".
            if (font != null && Mathf.Abs(rungShift) < 92f * scale)
            {
                var fontPx = Mathf.RoundToInt(9.5f * scale);
                var digits = $"{Mathf.Abs(rungPitch):0}";
                DrawTextCentered(font, outerA - right * 12f * scale, digits, fontPx, colour);
                DrawTextCentered(font, outerB + right * 12f * scale, digits, fontPx, colour);
            }
        }

        // — the fixed pitch reference: a fat short chevron with wings to either side —
        var chev = 10f * scale;
        // The chevron is a W fixed to the screen: wings from 1.4 to 0.45 × chev, with a V that
        // dips 0.45 × chev below the centre.
        DrawLine(centre + new Vector2(-chev * 1.4f, 0f), centre + new Vector2(-chev * 0.45f, 0f),
            hudGreen, 2f * scale, true);
        DrawLine(centre + new Vector2(-chev * 0.45f, 0f), centre + new Vector2(0f, chev * 0.45f),
            hudGreen, 2f * scale, true);
        DrawLine(centre + new Vector2(0f, chev * 0.45f), centre + new Vector2(chev * 0.45f, 0f),
            hudGreen, 2f * scale, true);
        DrawLine(centre + new Vector2(chev * 0.45f, 0f), centre + new Vector2(chev * 1.4f, 0f),
            hudGreen, 2f * scale, true);

        // — the velocity vector (FPM): a hollow ring with small wings, where the jet is actually going —
        var local = jet.GlobalBasis.Orthonormalized().Transposed() * jet.Motion;
        // The marker is shown only above 15 units of forward velocity; when that speed is tiny,
        // the atan2 angles swing wildly.
        if (-local.Z > 15d)
        {
            var fwd = (float)-local.Z;
            // Sideslip and climb angles use the same px-per-degree scale as the ladder. For
            // example, local X = 10 and fwd = 100 give about 5.7°, or 17.7 px right at scale 1.
            // The result is clamped to ±88 px.
            var azimuthDeg = Mathf.RadToDeg((float)Mathf.Atan2(local.X, fwd));
            var elevationDeg = Mathf.RadToDeg((float)Mathf.Atan2(local.Y, fwd));
            var fpm = centre + new Vector2(Mathf.Clamp(azimuthDeg * degToPx, -88f * scale, 88f * scale),
                Mathf.Clamp(-elevationDeg * degToPx, -88f * scale, 88f * scale));
            var rr = 6.5f * scale;
            DrawArc(fpm, rr, 0f, Mathf.Tau, 18, hudGreen, 1.8f * scale, true);
            DrawLine(fpm + new Vector2(-rr * 2.1f, 0f), fpm + new Vector2(-rr, 0f), hudGreen, 1.8f * scale, true);
            DrawLine(fpm + new Vector2(rr, 0f), fpm + new Vector2(rr * 2.1f, 0f), hudGreen, 1.8f * scale, true);
            // The top fin points up from the ring, because negative y is up on screen.
            DrawLine(fpm + new Vector2(0f, -rr), fpm + new Vector2(0f, -rr * 1.9f), hudGreen, 1.8f * scale, true);
        }

        // — the bank scale: a faint arc under the centre and a roll index riding it —
        var arcR = 96f * scale;
        // Godot measures arc angles from +X with y pointing down, so 50°–130° is a 80° arc centred
        // directly below the centre.
        DrawArc(centre, arcR, Mathf.DegToRad(50f), Mathf.DegToRad(130f), 20, hudDim, 1.2f * scale, true);
        var rollClamped = Math.Clamp(roll, -1.0995574f, 1.0995574f);       // ±63° — what the display shows
        // Using (sin, cos) puts roll 0 at the bottom of the arc. A roll of 30° moves the dot to
        // (48, 83) px at scale 1.
        var indexPos = centre + new Vector2(Mathf.Sin(rollClamped) * arcR, Mathf.Cos(rollClamped) * arcR);
        DrawCircle(indexPos, 3f * scale, hudGreen);
    }

    /// <summary>
    /// Draws nothing unless both fonts are present. ForwardSpeed is converted with the standard
    /// m/s-to-knots and m/s-to-km/h factors.
    /// </summary>
    private void DrawJetAirspeedColumn(Vector2 pos, float scale, float alpha,
        Jet jet, Color hudGreen, Color hudDim, Color amber, Color hot, Color abOrange, Color glass,
        Font? font, Font? numbers)
    {
        if (font == null || numbers == null)
            return;

        var kt = jet.ForwardSpeed * 1.94384f;
        var kmh = jet.ForwardSpeed * 3.6f;
        var mach = jet.Mach;

        // — the airspeed readout (knots big, km/h beneath) and the Mach strip under it —
        var readout = new Rect2(pos.X - 48f * scale, pos.Y - 22f * scale, 84f * scale, 44f * scale);
        DrawRect(readout, new Color(glass.R, glass.G, glass.B, 0.42f * alpha), true);
        DrawRect(readout, hudGreen, false, 1.5f * scale);
        // The colour is chosen in order: a stall shows hot; otherwise below 115 kt shows amber,
        // but only while airborne; otherwise green.
        var ktColour = jet.IsStalling ? hot : (kt < 115f && !jet.WeightOnWheels ? amber : hudGreen);
        DrawTextCentered(numbers, new Vector2(readout.Position.X + readout.Size.X * 0.5f, pos.Y - 4f * scale),
            $"{kt:0}", Mathf.RoundToInt(22f * scale), ktColour);
        DrawTextCentered(font, new Vector2(readout.Position.X + readout.Size.X * 0.5f, pos.Y + 14f * scale),
            $"KN  ·  {kmh:0}", Mathf.RoundToInt(9f * scale), hudDim);

        // The Mach figure turns afterburner-orange at M 0.72 and above.
        DrawTextCentered(numbers, new Vector2(pos.X - 6f * scale, pos.Y + 36f * scale),
            $"M {mach:0.00}", Mathf.RoundToInt(12f * scale),
            mach >= 0.72f ? abOrange : hudGreen);

        // — the load factor and angle of attack —
        var gForce = jet.CurrentG;
        // The absolute value makes heavy negative G trip the same 5.5 (amber) and 7.8 (hot)
        // thresholds.
        Color gColour = System.MathF.Abs(gForce) > 7.8f ? hot : System.MathF.Abs(gForce) > 5.5f ? amber : hudGreen;
        DrawTextCentered(numbers, new Vector2(pos.X - 6f * scale, pos.Y + 54f * scale),
            $"G {gForce:0.0}", Mathf.RoundToInt(11.5f * scale), gColour);

        var alpha_deg = jet.AngleOfAttackDeg;
        Color aoaColour = jet.IsStalling ? hot : System.MathF.Abs(alpha_deg) > 15f ? amber : hudGreen;
        // The format always shows a sign: 4.2 prints "+4.2", -3 prints "-3.0", and zero prints
        // "0.0".
        DrawTextCentered(numbers, new Vector2(pos.X - 6f * scale, pos.Y + 71f * scale),
            $"α {alpha_deg:+0.0;-0.0;0.0}°", Mathf.RoundToInt(11f * scale), aoaColour);

        // — the throttle column down the left edge: a lever bar, the afterburner bump above it —
        float colX = (float)readout.Position.X - 18f * scale;
        // The column sits 18 px × scale left of the readout and spans 112 px × scale, starting 46
        // px × scale above pos.
        var colH = 112f * scale;
        float colY = (float)pos.Y - 46f * scale;
        var column = new Rect2(colX, colY, 9f * scale, colH);
        DrawRect(column, new Color(glass.R, glass.G, glass.B, 0.52f * alpha), true);
        DrawRect(column, hudDim, false, 1f * scale);
        // The lever fills the bottom 74% and the afterburner fills the top 26% above this line. At
        // scale 1, full travel gives 82.88 + 29.12 = 112 px, exactly the column.
        var milStop = colY + colH * 0.26f;                              // max-mil line; the AB stages above it
        DrawLine(new Vector2(colX - 3f * scale, milStop), new Vector2(colX + column.Size.X + 3f * scale, milStop),
            hudGreen, 1.4f * scale);
        var lever = Mathf.Clamp(jet.ThrottleLever, 0f, 1f) * (colH * 0.74f);
        // A lever bar of 1 px or less is not drawn.
        if (lever > 1f)
            DrawRect(new Rect2(colX + 1f, column.End.Y - lever, column.Size.X - 2f, lever), hudGreen, true);
        // The afterburner bar grows upward from the mil line once Afterburner passes 0.02.
        if (jet.Afterburner > 0.02f)
        {
            var ab = Mathf.Clamp(jet.Afterburner, 0f, 1f) * (colH * 0.26f);
            DrawRect(new Rect2(colX + 1f, milStop - ab, column.Size.X - 2f, ab), abOrange, true);
        }
        // A/B wins above 0.08, then the running engine's Rpm as a percent (0.87 prints "87%"),
        // otherwise OFF.
        string lcdText = jet.Afterburner > 0.08f ? "A/B" : jet.EngineOn ? $"{jet.Rpm * 100f:0}%" : "OFF";
        DrawTextCentered(font, new Vector2(colX + 4.5f * scale, colY - 10f * scale),
            lcdText, Mathf.RoundToInt(9.5f * scale),
            jet.Afterburner > 0.08f ? abOrange : hudGreen);
    }

    /// <summary>
    /// Altitude is world Y, height comes from HeightAboveGround, and vertical speed is Motion.Y.
    /// Nothing is drawn without both fonts.
    /// </summary>
    private void DrawJetAltitudeColumn(Vector2 pos, float scale, float alpha,
        Jet jet, Color hudGreen, Color hudDim, Color amber, Color hot, Color glass,
        Font? font, Font? numbers)
    {
        if (font == null || numbers == null)
            return;

        var altMsl = jet.GlobalPosition.Y;
        var agl = jet.HeightAboveGround;
        var vspeed = jet.Motion.Y;

        // — the MSL readout —
        var readout = new Rect2(pos.X - 36f * scale, pos.Y - 22f * scale, 86f * scale, 44f * scale);
        DrawRect(readout, new Color(glass.R, glass.G, glass.B, 0.42f * alpha), true);
        DrawRect(readout, hudGreen, false, 1.5f * scale);
        DrawTextCentered(numbers, new Vector2(readout.Position.X + readout.Size.X * 0.5f, pos.Y - 4f * scale),
            $"{altMsl:0}", Mathf.RoundToInt(22f * scale), hudGreen);
        DrawTextCentered(font, new Vector2(readout.Position.X + readout.Size.X * 0.5f, pos.Y + 14f * scale),
            "M MSL", Mathf.RoundToInt(9f * scale), hudDim);

        // Height colours apply only while airborne: below 15 shows hot, below 45 shows amber.
        Color aglColour = !jet.WeightOnWheels && agl < 15f ? hot : !jet.WeightOnWheels && agl < 45f ? amber : hudGreen;
        DrawTextCentered(numbers, new Vector2(pos.X + 7f * scale, pos.Y + 36f * scale),
            $"R {agl:0} M", Mathf.RoundToInt(12f * scale), aglColour);

        // The colour pairs sink rate with height. Sinking at 12 at height 50 shows amber; the same
        // sink at height 80 stays green.
        Color vsColour = vspeed < -18f && agl < 120f ? hot : vspeed < -10f && agl < 60f ? amber : hudGreen;
        // A ±1 deadband shows "·" so tiny drifts don't flicker the arrow.
        string arrow = vspeed > 1f ? "▲" : vspeed < -1f ? "▼" : "·";
        DrawTextCentered(numbers, new Vector2(pos.X + 7f * scale, pos.Y + 54f * scale),
            $"{arrow} {vspeed:+0;-0;0} M/S", Mathf.RoundToInt(11f * scale), vsColour);
    }

    /// <summary>
    /// The heading reel is always drawn once fonts exist. The ILS cue follows only when a session
    /// field and a nearest airfield are found.
    /// </summary>
    private void DrawJetHeadingAndIls(Vector2 centre, float scale, float alpha,
        Jet jet, Color hudGreen, Color hudDim, Color cyan, Color amber, Color glass,
        Font? font, Font? numbers)
    {
        if (font == null || numbers == null)
            return;

        // — the heading reel above the horizon, with the nearest airfield's ILS course bug on it —
        var fwd = (-jet.GlobalBasis.Z);
        // Heading uses atan2(x, -z), so -Z reads 0° and +X reads 90°. PosMod keeps the result in
        // [0, 360).
        var heading = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(fwd.X, -fwd.Z)) + 360f, 360f);
        // The modulo turns a rounded 360 (for example from 359.6) back into 000.
        int headingInt = Mathf.RoundToInt(heading) % 360;
        var reelY = centre.Y - 124f * scale;
        var reelHalfW = 104f * scale;
        DrawLine(new Vector2(centre.X - reelHalfW, reelY), new Vector2(centre.X + reelHalfW, reelY),
            hudDim, 1.3f * scale);

        // Ticks are tried every 10° from firstTick-30 to firstTick+40. Wrap handles values past
        // 360: at heading 355, t = 390 gives an offset of 35°, which is drawn near the right end.
        // Only offsets within ±36° are drawn, mapped linearly onto reelHalfW.
        int firstTick = (int)MathF.Floor(heading / 10f) * 10;
        for (int t = firstTick - 30; t <= firstTick + 40; t += 10)
        {
            var offset = Mathf.Wrap(t - heading, -180f, 180f);
            if (MathF.Abs(offset) > 36f)
                continue;
            var x = (float)(centre.X + offset / 36f * reelHalfW);
            DrawLine(new Vector2(x, reelY), new Vector2(x, reelY - 5f * scale), hudGreen, 1.2f * scale);
        }

        var tag = new Rect2(centre.X - 26f * scale, reelY - 25f * scale,
            52f * scale, 20f * scale);
        DrawRect(tag, new Color(glass.R, glass.G, glass.B, 0.55f * alpha), true);
        DrawRect(tag, hudGreen, false, 1.3f * scale);
        DrawTextCentered(numbers, new Vector2(centre.X, reelY - 15f * scale),
            $"{headingInt:000}°", Mathf.RoundToInt(12f * scale), hudGreen);

        // — ILS: the localizer course and the distance to the nearest of the world's airfields, down the
        //   reel; the localizer/glideslope needles only while you are actually on that runway's approach —
        var field = jet.Field?.Session.Runtime?.Field;
        // TryNearest searches on the horizontal X/Z position. If there is no field or no site, the
        // method stops after the heading reel.
        if (field == null
            || !AirfieldSites.TryNearest(field, (float)jet.GlobalPosition.X, (float)jet.GlobalPosition.Z,
                out var site, out _))
            return;

        // The result supplies the bearing, distance, active runway, envelope flag and normalized
        // deviations used below.
        var guidance = ComputeIlsApproach(jet.GlobalPosition, site);

        var offsetBearing = Mathf.Wrap(guidance.BearingDeg - heading, -180f, 180f);
        // The bug is clamped to the reel ends so it stays visible; a bearing 90° off sits at the
        // right end.
        var ticX = (float)(centre.X + Mathf.Clamp(offsetBearing / 36f, -1f, 1f) * reelHalfW);
        var tic = new[]
        {
            new Vector2(ticX, reelY + 2f * scale),
            new Vector2(ticX - 4.5f * scale, reelY + 9f * scale),
            new Vector2(ticX + 4.5f * scale, reelY + 9f * scale)
        };
        // The cyan triangle points up at the reel from just below it.
        DrawColoredPolygon(tic, cyan);

        // Distances switch to km with one decimal from 1000 m: 2400 prints "2.4 KM", 850 prints
        // "850 M".
        var rangeLabel = guidance.DistanceM >= 1000f
            ? $"{guidance.DistanceM / 1000f:0.0} KM"
            : $"{guidance.DistanceM:0} M";
        var ilsLabel = $"{site.Code} · RWY {guidance.ActiveRunway} · {rangeLabel}";
        DrawTextCentered(font, new Vector2(centre.X, reelY + 20f * scale),
            ilsLabel, Mathf.RoundToInt(10f * scale), cyan);

        // The needles appear only inside the approach envelope, while airborne, and more than 140
        // m out.
        if (guidance.InApproachEnvelope && !jet.WeightOnWheels && guidance.DistanceM > 140f)
        {
            var locY = centre.Y + 96f * scale;
            var locHalf = 46f * scale;
            DrawLine(new Vector2(centre.X - locHalf, locY), new Vector2(centre.X + locHalf, locY),
                hudDim, 1.2f * scale);
            DrawLine(new Vector2(centre.X, locY - 4f * scale), new Vector2(centre.X, locY + 4f * scale),
                hudDim, 1.2f * scale);
            // The localizer dot moves ±locHalf with LocalizerNorm and is green within 0.2.
            var lxPos = (float)(centre.X + guidance.LocalizerNorm * locHalf);
            var lColour = MathF.Abs(guidance.LocalizerNorm) < 0.2f ? hudGreen : amber;
            DrawCircle(new Vector2(lxPos, locY), 3.8f * scale, lColour);

            var gsX = (float)(centre.X + 108f * scale);
            var gsHalf = 42f * scale;
            DrawLine(new Vector2(gsX, centre.Y - gsHalf), new Vector2(gsX, centre.Y + gsHalf),
                hudDim, 1.2f * scale);
            DrawLine(new Vector2(gsX - 4f * scale, centre.Y), new Vector2(gsX + 4f * scale, centre.Y),
                hudDim, 1.2f * scale);
            // The glideslope is subtracted because screen y points down, so a positive norm draws
            // the dot above the centre. It is green within 0.25.
            var gyPos = (float)(centre.Y - guidance.GlideslopeNorm * gsHalf);
            var gColour = MathF.Abs(guidance.GlideslopeNorm) < 0.25f ? hudGreen : amber;
            DrawCircle(new Vector2(gsX, gyPos), 3.8f * scale, gColour);

            DrawTextCentered(font, new Vector2(centre.X, locY + 13f * scale),
                "ILS RWY " + guidance.ActiveRunway, Mathf.RoundToInt(9f * scale), hudDim);
        }
    }

    private void DrawJetStatusAndWarnings(Vector2 centre, float scale, float alpha,
        bool isFirstPerson, Jet jet, Color hudGreen, Color hudDim, Color cyan, Color ink, Color caption,
        Color amber, Color hot, Color glassDeep, Font? font, Font? numbers)
    {
        // This method needs only the text font; numbers is passed through to DrawVehicleStatus.
        if (font == null)
            return;

        // — the configuration chips under the centre: gear, flaps, airbrake/brake —
        var chipsY = centre.Y + 126f * scale;
        // The gear is three-state: above 0.95 it is down, below 0.05 it is up, and between the two
        // it shows as in transit, in amber.
        string gearStr = jet.GearDeploy > 0.95f ? "GEAR DN" : jet.GearDeploy < 0.05f ? "GEAR UP" : "GEAR ---";
        Color gearColour = jet.GearDeploy > 0.95f ? hudGreen : jet.GearDeploy < 0.05f ? hudDim : amber;
        string flapsStr = jet.FlapsDown ? "FLAPS" : "CLEAN";
        Color flapsColour = jet.FlapsDown ? cyan : hudDim;
        // The airbrake takes priority over the brake. An empty string skips the third chip.
        string spoilerStr = jet.AirbrakeDeploy > 0.1f ? "AIRBRK" : (jet.BrakeMeter > 0.2f ? "BRAKE" : "");
        DrawTextCentered(font, new Vector2(centre.X - 76f * scale, chipsY), gearStr, Mathf.RoundToInt(10f * scale), gearColour);
        DrawTextCentered(font, new Vector2(centre.X, chipsY), flapsStr, Mathf.RoundToInt(10f * scale), flapsColour);
        if (spoilerStr.Length > 0)
            DrawTextCentered(font, new Vector2(centre.X + 76f * scale, chipsY), spoilerStr, Mathf.RoundToInt(10f * scale), amber);

        // — the warnings, pulsing: PULL UP, STALL and gear up at low altitude —
        string? warning = null;
        // The first matching condition wins, so PULL UP masks STALL, and both mask the gear
        // warning.
        if (!jet.WeightOnWheels && jet.HeightAboveGround < 55f && jet.Motion.Y < -14f)
            warning = "PULL UP";
        else if (jet.IsStalling)
            warning = "STALL — NOSE DOWN";
        else if (!jet.GearDown && !jet.WeightOnWheels && jet.HeightAboveGround < 45f && jet.Motion.Y < -2f
                 && jet.ForwardSpeed < 105f)
            warning = "GEAR UP — LOW ALT";
        // The warning is visible while sin > -0.25, which is about 58% of each cycle of _pulse ×
        // 3.5.
        if (warning != null && MathF.Sin(_pulse * 3.5f) > -0.25f)
            DrawTextCentered(font, new Vector2(centre.X, centre.Y - 78f * scale), "! " + warning + " !", Mathf.RoundToInt(15f * scale), hot);

        // Only outside first person is the vehicle status bar drawn, centred above the bottom
        // stack.
        if (!isFirstPerson)
        {
            var viewport = GetViewportRect().Size;
            var barY = AboveBottomStack((float)viewport.Y, 20f * scale);
            DrawVehicleStatus(new Vector2(viewport.X * 0.5f, barY), scale, jet,
                cyan, ink, caption, amber, hot, glassDeep, font, numbers);
        }
    }
}
