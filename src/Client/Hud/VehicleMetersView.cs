/*
 * Draws vehicle instruments over the screen while the player pilots a vehicle, choosing a layout
 * by the vehicle's type. Each frame _Process eases a presence value toward 1 while piloting and
 * toward 0 otherwise, and rate-limits a set of vehicle readings into fields. _Draw reads the
 * current seat's vehicle, scales every palette colour by that presence, and branches on
 * helicopter, jet, car, craft and boat. In first person, panels are pinned to points fixed in the
 * vehicle's frame ahead of the camera, unprojected to the screen and sized by inverse distance.
 * Otherwise they sit at screen centre or just above the bottom HUD stack that the layout reports.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud
{
    /// <summary>
    /// The per-vehicle instrument layer, drawn while you are at the helm and faded out
    /// otherwise. Helicopter, jet, car, craft and boat each get their own layout, projected
    /// into the cockpit in first person where they have one (suppressed where the vehicle's
    /// own screens show the HUD — see <see cref="Vehicle.ScreensShowHud"/>).
    ///
    /// Helicopter: tilt meter, a drift circle while hovering low and slow, and a bottom
    /// strip of pivot, throttle, brake and flight data.
    /// </summary>
    public sealed partial class VehicleMetersView : Control
    {
        /// <summary>
        /// Eased toward 1 at 7 per second and toward 0 at 4 per second, so a full fade-in takes
        /// about 0.14 s and a fade-out 0.25 s; every colour's alpha is multiplied by it.
        /// </summary>
        float _fade;                   // 0..1 presence
        /// <summary>
        /// Rate-limited copies of vehicle readings. They advance only while the layer is visible,
        /// hold their last values while it is hidden, and ease on from there when it returns.
        /// </summary>
        float _smoothRequestedTurn;
        float _smoothTurnRate;         // normalized yaw rate
        float _smoothThrottle;
        float _smoothBrake;
        float _smoothPitch;
        float _smoothRoll;
        float _smoothPitchIn;
        float _smoothRollIn;
        float _smoothRpm;
        float _smoothSlipAngle;
        float _pulse;                  // breathing phase

        /// <summary>
        /// Lets _Process queue one more redraw on the frame the fade reaches zero. _Draw then
        /// returns early, so nothing from the last visible frame stays on screen.
        /// </summary>
        bool _wasShowing;
        /// <summary>
        /// Together with _cachedRig this caches GetCameraRig's parent walk, keyed on the active
        /// camera.
        /// </summary>
        Godot.Camera3D _cachedCam;
        ThirdPersonCamera _cachedRig;

        const float HoverSpeed = 8f;   // groundspeed at which the drift circle is fully gone
        const float HoverHeight = 20f; // height at which the drift circle is fully gone
        /// <summary>
        /// Groundspeed, in the same units as Motion, that puts the drift pointer exactly on the
        /// ring. The pointer is capped at 1.25 × the radius, so speeds above 3.75 read as 3.75.
        /// </summary>
        const float DriftRingSpeed = 3f; // groundspeed drawn at the drift circle's rim
        /// <summary>
        /// Lower limit on the numeric text size in the status strip, so small scales don't shrink
        /// the numbers past legibility.
        /// </summary>
        const int MinText = 11;

        /// <summary>
        /// Its seat, piloting flag and death flag decide whether the layer fades in, and its seat
        /// supplies the vehicle to draw.
        /// </summary>
        public required PlayerController Body { get; init; }

        /// <summary>
        /// Optional. When it is null, AboveBottomStack assumes the bottom-centre zone reaches 120
        /// px up from the bottom edge.
        /// </summary>
        public HudLayout Layout { get; init; }

        public override void _Ready()
        {
            UiKit.Fill(this);
            // Ignore lets clicks pass through this full-screen overlay to the controls beneath it.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Process(double delta)
        {
            float dt = (float)delta;
            // With no seat, the null-conditional yields a null vehicle, which counts as not
            // piloting.
            Vehicle vehicle = Body.CurrentSeat?.Vehicle;
            bool piloting = vehicle != null && Body.IsPiloting && !Body.IsDead;
            float target = piloting ? 1f : 0f;
            // The faster rate when piloting makes the instruments appear more quickly than they
            // leave.
            _fade = Mathf.MoveToward(_fade, target, dt * (piloting ? 7f : 4f));

            // Readings are smoothed only while something is drawn, so a hidden layer costs only
            // the fade step.
            if (_fade > 0.001f && vehicle != null)
            {
                _pulse += dt * 4.5f;
                // MoveToward changes each reading by at most rate × dt per frame. For example, the
                // throttle can move 10 units per second, or about 0.17 per frame at 60 fps.
                _smoothRequestedTurn = Mathf.MoveToward(_smoothRequestedTurn, vehicle.RequestedTurn, dt * 20f);
                _smoothTurnRate = Mathf.MoveToward(_smoothTurnRate, vehicle.NormalizedTurnRate, dt * 12f);
                _smoothThrottle = Mathf.MoveToward(_smoothThrottle, vehicle.ThrottleMeter, dt * 10f);
                _smoothBrake = Mathf.MoveToward(_smoothBrake, vehicle.BrakeMeter, dt * 12f);
                // The exponential factor keeps the easing the same at any frame rate: at 60 fps it
                // is 1 − e^(−22/60) ≈ 0.31 of the remaining gap per frame.
                _smoothPitch = Mathf.Lerp(_smoothPitch, vehicle.PitchAngle, 1f - Mathf.Exp(-dt * 22f));
                // LerpAngle takes the short way round, so a roll crossing ±π doesn't spin the
                // reading through the full circle.
                _smoothRoll = Mathf.LerpAngle(_smoothRoll, vehicle.RollAngle, 1f - Mathf.Exp(-dt * 22f));
                _smoothPitchIn = Mathf.MoveToward(_smoothPitchIn, vehicle.PitchDemand, dt * 15f);
                _smoothRollIn = Mathf.MoveToward(_smoothRollIn, vehicle.RollDemand, dt * 15f);
                if (vehicle is Car car)
                {
                    // RPM can slew 4500 per second, fast enough to track gear changes without
                    // jitter.
                    _smoothRpm = Mathf.MoveToward(_smoothRpm, car.EngineRpm, dt * 4500f);
                    _smoothSlipAngle = Mathf.MoveToward(_smoothSlipAngle, car.DriftSlipAngleDegrees, dt * 20f);
                }
            }

            bool showing = _fade > 0.001f;
            // Redraws while visible, plus one extra frame after the fade ends, so the cleared
            // frame replaces the last drawn one.
            if (showing || _wasShowing)
                QueueRedraw();
            _wasShowing = showing;
        }

        public override void _Draw()
        {
            // Matches the visibility threshold in _Process, so an invisible layer draws nothing.
            if (_fade <= 0.001f) return;
            Vehicle vehicle = Body.CurrentSeat?.Vehicle;
            if (vehicle == null) return;

            Vector2 viewport = GetViewportRect().Size;
            Vector2 centre = viewport * 0.5f;
            // During free look the whole layer drops to 38 % of its faded alpha, so it doesn't
            // cover the view.
            float dim = vehicle.FreeLook ? 0.38f : 1f;
            float alpha = _fade * dim;

            // Each palette colour keeps its hue but has its own alpha multiplied by the fade × dim
            // product.
            var cyan = new Color(HoloStyle.Cyan, HoloStyle.Cyan.A * alpha);
            var ink = new Color(HoloStyle.Ink, HoloStyle.Ink.A * alpha);
            var caption = new Color(HoloStyle.Caption, HoloStyle.Caption.A * alpha);
            var amber = new Color(HoloStyle.Amber, HoloStyle.Amber.A * alpha);
            var hot = new Color(HoloStyle.Hot, HoloStyle.Hot.A * alpha);
            var glass = new Color(0.02f, 0.07f, 0.1f, 0.48f * alpha);
            var glassDeep = new Color(0.01f, 0.05f, 0.07f, 0.65f * alpha);
            var edge = new Color(0.42f, 0.86f, 0.92f, 0.26f * alpha);
            var brakeRed = new Color(0.96f, 0.34f, 0.28f, 0.95f * alpha);
            var thrustGreen = new Color(0.35f, 0.88f, 0.7f, 0.95f * alpha);
            // Falls back from the bold UI font to the HUD font, and from the numeric font to
            // whichever of those exists. Draw methods skip text when font is null.
            Font font = UiKit.FontUiBold ?? UiKit.FontHud;
            Font fontNum = HoloStyle.FontNumeric ?? font;

            Godot.Camera3D cam = GetViewport()?.GetCamera3D();
            // Without a third-person rig above the camera, firstPerson is false and the
            // screen-space layouts are used.
            bool firstPerson = GetCameraRig()?.IsFirstPerson ?? false;

            if (vehicle is Helicopter heli)
            {
                if (firstPerson && cam != null)
                {
                    // The offset turns with the helicopter's basis but starts at the camera, so
                    // the canopy HUD stays about 1.05 m along the nose direction (−Z) from the
                    // eye, whatever the head does.
                    Vector3 canopyPoint = cam.GlobalPosition + heli.GlobalBasis * new Vector3(0f, 0.05f, -1.05f);
                    // Unprojecting a point behind the camera gives a mirrored screen position, so
                    // such points are skipped.
                    if (!cam.IsPositionBehind(canopyPoint))
                    {
                        Vector2 canopyAt = cam.UnprojectPosition(canopyPoint);
                        float canopyDistance = (float)cam.GlobalPosition.DistanceTo(canopyPoint);
                        // Nearer points draw larger. With a unit-scale basis the distance is about
                        // 1.05, giving a scale near 1. The 0.4 floor avoids division by zero, and
                        // the clamp bounds the result to 0.75–1.25.
                        float canopyScale = Mathf.Clamp(1.05f / Mathf.Max(canopyDistance, 0.4f), 0.75f, 1.25f);
                        DrawHeliCanopyHud(canopyAt, canopyScale, alpha, heli, cyan, ink, caption, amber, hot, glass, edge, font, fontNum);
                    }

                    Vector3 consolePoint = cam.GlobalPosition + heli.GlobalBasis * new Vector3(0.24f, -0.34f, -0.7f);
                    // The console is suppressed when the helicopter's own screens show the HUD;
                    // the canopy HUD above is not.
                    if (!heli.ScreensShowHud && !cam.IsPositionBehind(consolePoint))
                    {
                        Vector2 consoleAt = cam.UnprojectPosition(consolePoint);
                        float consoleDistance = (float)cam.GlobalPosition.DistanceTo(consolePoint);
                        // For a unit-scale basis the offset is about 0.81 m long, so the scale is
                        // about 0.7 / 0.81 ≈ 0.86.
                        float consoleScale = Mathf.Clamp(0.7f / Mathf.Max(consoleDistance, 0.35f), 0.7f, 1.2f);
                        DrawHeliCockpitConsole(consoleAt, consoleScale, alpha, heli, cyan, ink, caption, amber, hot,
                            thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum);
                    }
                }
                else
                {
                    // Outside first person the flight director is drawn at the screen centre at
                    // unit scale.
                    DrawHeliFlightDirector(centre, 1f, alpha, heli, cyan, ink, caption, amber, hot,
                        thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum);
                }
            }
            else if (vehicle is Jet jet)
            {
                if (firstPerson && cam != null)
                {
                    Vector3 hudPoint = cam.GlobalPosition + jet.GlobalBasis * new Vector3(0f, 0f, -1.05f);
                    if (!cam.IsPositionBehind(hudPoint))
                    {
                        Vector2 hudAt = cam.UnprojectPosition(hudPoint);
                        float hudDistance = (float)cam.GlobalPosition.DistanceTo(hudPoint);
                        float hudScale = Mathf.Clamp(1.05f / Mathf.Max(hudDistance, 0.4f), 0.78f, 1.22f);
                        // The flag tells DrawJetHud whether it is drawing the cockpit-projected
                        // HUD (true) or the screen-centred one (false).
                        DrawJetHud(hudAt, hudScale, alpha, true, jet, cyan, ink, caption, amber, hot, glass, glassDeep, edge, font, fontNum);
                    }
                }
                else
                {
                    DrawJetHud(centre, 1f, alpha, false, jet, cyan, ink, caption, amber, hot, glass, glassDeep, edge, font, fontNum);
                }
            }
            else if (vehicle is Car car)
            {
                // When the car's screens show the HUD, no car instruments are drawn at all, in
                // either view.
                if (car.ScreensShowHud) return;
                if (firstPerson && cam != null)
                {
                    Vector3 ghostPoint = cam.GlobalPosition + car.GlobalBasis * new Vector3(0f, -0.3f, -1f);
                    if (!cam.IsPositionBehind(ghostPoint))
                    {
                        Vector2 ghostAt = cam.UnprojectPosition(ghostPoint);
                        // Keeps the windscreen ghost within the middle 40 % of the width, and
                        // vertically between 45 % of the height and 40 px above the bottom stack.
                        ghostAt.X = Mathf.Clamp(ghostAt.X, viewport.X * 0.3f, viewport.X * 0.7f);
                        ghostAt.Y = Mathf.Clamp(ghostAt.Y, viewport.Y * 0.45f, AboveBottomStack((float)viewport.Y, 40f));
                        DrawWindscreenGhost(ghostAt, 1f, car, cyan, caption, amber, hot, font, fontNum);
                    }
                }
                else
                {
                    var dash = new Vector2(viewport.X * 0.5f, AboveBottomStack((float)viewport.Y, 50f));
                    DrawCarDashboardHud(dash, 1f, alpha, car, cyan, ink, caption, amber, hot,
                        thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum, false);
                    // The status strip goes 62 px above the dashboard centre.
                    DrawVehicleStatus(new Vector2(dash.X, dash.Y - 62f), 1f, car, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                }
            }
            else if (!vehicle.ScreensShowHud)
            {
                if (vehicle is Craft craft)
                {
                    var craftAt = new Vector2(viewport.X * 0.5f, AboveBottomStack((float)viewport.Y, 48f));
                    DrawCraftHud(craftAt, 1f, craft, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);
                    DrawVehicleStatus(new Vector2(craftAt.X, craftAt.Y - 60f), 1f, craft, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                    // Returning here keeps a craft from also falling into the boat check below.
                    return;
                }

                if (vehicle is Boat boat)
                {
                    // Screen-space default; the first-person branch may replace it with a point
                    // beside the steering wheel.
                    var helmAt = new Vector2(viewport.X * 0.5f, AboveBottomStack((float)viewport.Y, 48f));
                    float helmScale = 1f;
                    if (firstPerson && cam != null)
                    {
                        Node3D wheel = boat.SteeringWheelNode;
                        if (wheel != null)
                        {
                            // Offset from the wheel in the boat's frame, so the panel rides beside
                            // the wheel as the hull moves.
                            Vector3 helmPoint = wheel.GlobalPosition + boat.GlobalBasis * new Vector3(0.22f, 0.2f, -0.12f);
                            if (!cam.IsPositionBehind(helmPoint))
                            {
                                helmAt = cam.UnprojectPosition(helmPoint);
                                // At 0.55 m the scale is 1. The 0.2 floor stops division blow-up,
                                // and the clamp holds the scale to 0.6–1.2.
                                helmScale = (float)Mathf.Clamp(0.55f / Mathf.Max(cam.GlobalPosition.DistanceTo(helmPoint), 0.2f), 0.6f, 1.2f);
                                // Only ever pushes the panel up, never below the bottom HUD stack,
                                // using a margin that scales with the panel.
                                helmAt.Y = Mathf.Min(helmAt.Y, AboveBottomStack((float)viewport.Y, 48f * helmScale));
                            }
                        }
                    }
                    DrawBoatHelmHud(helmAt, helmScale, alpha, boat, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);
                    // The status strip sits 60 px × scale above the helm panel, so it tracks the
                    // projected position.
                    DrawVehicleStatus(new Vector2(helmAt.X, helmAt.Y - 60f * helmScale), helmScale, boat, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                }
            }
        }

        float AboveBottomStack(float screenHeight, float below)
        {
            // Screen Y of a point this far above the bottom HUD stack plus a 10 px gap. For
            // example, 1080 − 120 (default reach) − 10 − 76 = 874.
            return screenHeight - (Layout?.Reach(HudLayout.Zone.BottomCentre) ?? 120f) - 10f - below;
        }

        ThirdPersonCamera GetCameraRig()
        {
            Godot.Camera3D cam = GetViewport()?.GetCamera3D();
            // Reuses the cache while the camera is unchanged and the cached rig, if any, still
            // exists. A camera with no rig stays null until the active camera changes.
            if (cam == _cachedCam && (_cachedRig == null || IsInstanceValid(_cachedRig)))
                return _cachedRig;

            _cachedCam = cam;
            _cachedRig = null;
            // Starts at the camera itself and walks up its ancestors, taking the nearest
            // ThirdPersonCamera.
            for (Node node = cam; node != null; node = node.GetParent())
            {
                if (node is ThirdPersonCamera rig)
                {
                    _cachedRig = rig;
                    break;
                }
            }
            return _cachedRig;
        }

        void DrawHeliFlightDirector(Vector2 centre, float scale, float alpha, Helicopter heli,
            Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color brakeRed,
            Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
        {
            DrawTiltMeter(centre, scale, alpha, heli, cyan, ink, caption, amber, glass, edge, font);
            DrawHoverDrift(centre, scale, alpha, heli, cyan, amber, edge, font);

            Vector2 viewport = GetViewportRect().Size;
            // The strip's vertical position keeps 76 px × scale clear above the bottom stack; the
            // status line goes 98 px × scale above the strip.
            float stripY = AboveBottomStack((float)viewport.Y, 76f * scale);
            var strip = new Vector2(viewport.X * 0.5f, stripY);
            DrawPivotMeter(strip, scale, alpha, heli, cyan, ink, caption, amber, hot, glass, glassDeep, edge, font, fontNum, -8f * scale);
            DrawThrottleMeter(strip, scale, alpha, heli, cyan, ink, caption, amber, hot, thrustGreen, glass, glassDeep, edge, font, fontNum);
            DrawBrakeMeter(strip, scale, alpha, heli, cyan, ink, caption, amber, hot, brakeRed, glass, glassDeep, edge, font, fontNum);
            DrawHeliHudFlightData(strip, scale, alpha, heli, cyan, ink, caption, amber, hot, glassDeep, edge, font, fontNum);
            DrawVehicleStatus(new Vector2(strip.X, strip.Y - 98f * scale), scale, heli, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
        }

        /// <summary>A dashed ring around the centre with a pointer for the planar drift,
        /// shown only while hovering low and slow.</summary>
        void DrawHoverDrift(Vector2 centre, float scale, float alpha, Helicopter heli,
            Color cyan, Color amber, Color edge, Font font)
        {
            // Forward and right are flattened to the horizontal plane, so drift is measured over
            // the ground regardless of pitch and roll.
            Vector3 forward = -heli.GlobalBasis.Z;
            forward.Y = 0f;
            Vector3 right = heli.GlobalBasis.X;
            right.Y = 0f;
            // When the nose or a wing points nearly straight up or down, its horizontal part
            // vanishes and has no direction to measure against.
            if (forward.LengthSquared() < 1e-4f || right.LengthSquared() < 1e-4f) return;

            Vector3 motion = heli.Motion;
            motion.Y = 0f;
            float groundSpeed = (float)motion.Length();
            // Product of two fades: full below 6 ground speed and 15 m height, gone at 8 and 20.
            // For example, 7 speed at 10 m height gives 0.5 × 1 = 0.5.
            float presence = (1f - Mathf.SmoothStep(6f, HoverSpeed, groundSpeed))
                * (1f - Mathf.SmoothStep(15f, HoverHeight, heli.HeightAboveGround));
            if (presence <= 0.01f) return;

            float driftAlpha = alpha * presence;
            float radius = 58f * scale;
            // Screen X is the rightward component and screen Y is the negated forward component,
            // so forward drift points up. For example, 1.5 forward gives (0, −29) px on the 58 px
            // ring.
            Vector2 drift = new Vector2(motion.Dot(right.Normalized()), -motion.Dot(forward.Normalized())) / DriftRingSpeed * radius;
            if (drift.Length() > radius * 1.25f)
                drift = drift.Normalized() * radius * 1.25f;

            var ringColor = new Color(edge.R, edge.G, edge.B, edge.A * 1.6f * presence);
            // Even segments only: 12 dashes of 15° each, separated by equal gaps.
            for (int segment = 0; segment < 24; segment += 2)
            {
                float start = (float)(segment * Mathf.Tau / 24);
                DrawArc(centre, radius, start, start + Mathf.Tau / 24, 4, ringColor, 1.2f * scale, true);
            }

            var driftColor = new Color(amber.R, amber.G, amber.B, amber.A * driftAlpha);
            DrawLine(centre, centre + drift, driftColor, 2.6f * scale, true);
            DrawCircle(centre + drift, 3.6f * scale, driftColor);

            if (font != null)
            {
                // 1.9438 converts metres per second to knots.
                float knots = groundSpeed * 1.9438f;
                DrawTextCentered(font, centre + new Vector2(0f, radius + 14f * scale), $"DRIFT {knots:0.0} KN",
                    Mathf.RoundToInt(10f * scale), new Color(cyan.R, cyan.G, cyan.B, cyan.A * driftAlpha));
            }
        }

        /// <summary>An open helm — no canopy between the pilot and the sea.</summary>
        void DrawBoatHelmHud(Vector2 centre, float scale, float alpha, Boat boat,
            Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen,
            Color glassDeep, Color edge, Font font, Font fontNum)
        {
            // Same 420 × 92 footprint as the craft panel, centred on the given point.
            float panelWidth = 420f * scale;
            float panelHeight = 92f * scale;
            var panel = new Rect2(centre.X - panelWidth * 0.5f, centre.Y - panelHeight * 0.5f, panelWidth, panelHeight);
            DrawRect(panel, glassDeep, true);
            DrawRect(panel, edge, false, 1f);
            DrawLine(panel.Position, panel.Position + new Vector2(panelWidth, 0f), cyan, 1.5f * scale, true);

            // The helm as a centre-zero bar: up is ahead, down is astern.
            float lever = Mathf.Clamp(boat.Lever, -1f, 1f);
            var barRect = new Rect2(centre.X - 178f * scale, centre.Y - 30f * scale, 12f * scale, 60f * scale);
            DrawRect(barRect, edge, false, 1f);
            float barCentre = (float)(barRect.Position.Y + barRect.Size.Y * 0.5);
            DrawLine(new Vector2(barRect.Position.X - 3f * scale, barCentre),
                new Vector2(barRect.End.X + 3f * scale, barCentre), caption, 1f, false);
            float barFill = (float)(lever * barRect.Size.Y * 0.5);
            // Astern is amber, boost is hot, and ahead otherwise is green.
            var barColor = lever < 0f ? amber : boat.BoostActive ? hot : thrustGreen;
            // Fills under half a pixel are skipped, so a centred lever draws only the midline.
            if (Mathf.Abs(barFill) > 0.5f)
            {
                var fillRect = barFill > 0f
                    ? new Rect2(barRect.Position.X + 1.5f * scale, barCentre - barFill, barRect.Size.X - 3f * scale, barFill)
                    : new Rect2(barRect.Position.X + 1.5f * scale, barCentre, barRect.Size.X - 3f * scale, -barFill);
                DrawRect(fillRect, barColor, true);
            }

            // RPM strip with the 90% mark.
            float rpmRatio = Mathf.Clamp(boat.EngineRpm / Mathf.Max(boat.Profile.MaxRpm, 1f), 0f, 1.1f);
            var strip = new Rect2(centre.X - 130f * scale, centre.Y + 30f * scale, 260f * scale, 6f * scale);
            DrawRect(strip, new Color(glassDeep, glassDeep.A * 0.6f), true);
            DrawRect(new Rect2(strip.Position, new Vector2(strip.Size.X * Mathf.Min(rpmRatio, 1f), strip.Size.Y)),
                rpmRatio > 0.9f ? hot : cyan, true);
            // The fixed tick marks 90 %; above that ratio the fill turns hot.
            DrawLine(new Vector2(strip.Position.X + strip.Size.X * 0.9f, strip.Position.Y - 2f * scale),
                new Vector2(strip.Position.X + strip.Size.X * 0.9f, strip.End.Y + 2f * scale), hot, 1f, false);

            if (font == null) return;
            int cap = Mathf.RoundToInt(8.5f * scale);
            int big = Mathf.RoundToInt(30f * scale);
            int num = Mathf.RoundToInt(11f * scale);
            Font numbers = fontNum ?? font;
            DrawTextCentered(font, new Vector2(barRect.Position.X + barRect.Size.X * 0.5f, barRect.Position.Y - 8f * scale),
                "AHEAD", cap, caption);
            DrawTextCentered(font, new Vector2(barRect.Position.X + barRect.Size.X * 0.5f, barRect.End.Y + 9f * scale),
                "ASTERN", cap, caption);
            DrawTextCentered(numbers, new Vector2(barRect.Position.X + 34f * scale, barCentre),
                lever > 0.03f ? $"{lever * 100f:0}%" : lever < -0.03f ? $"-{-lever * 100f:0}%" : "N", num, barColor);

            // Speed is shown unsigned; the caption below switches to KN ASTERN once going
            // backwards faster than 0.3.
            float knots = Mathf.Abs(boat.ForwardSpeed) * 1.9438f;
            DrawTextCentered(numbers, new Vector2(centre.X, centre.Y - 4f * scale), $"{knots:0}", big, ink);
            DrawTextCentered(font, new Vector2(centre.X, centre.Y + 18f * scale),
                boat.ForwardSpeed < -0.3f ? "KN ASTERN" : "KNOTS", cap, caption);
            DrawTextCentered(font, new Vector2(centre.X, strip.End.Y + 8f * scale), $"{boat.EngineRpm:0} RPM", cap, caption);

            // Attitude in degrees: heel and trim.
            float rollDeg = Mathf.RadToDeg(boat.RollAngle);
            float pitchDeg = Mathf.RadToDeg(boat.PitchAngle);
            float rightEdge = (float)(centre.X + 150f * scale);
            // Counts as planing only when partly immersed (between 0.01 and 0.6) and above 14
            // knots.
            bool onPlane = boat.Immersion > 0.01f && boat.Immersion < 0.6f && knots > 14f;
            // Precedence: engine state first, then ventilation, then planing, then a 4-knot split
            // between off the plane and idling.
            string mode = !boat.EngineOn ? (boat.Starting ? "STARTING" : "ENGINES OFF")
                : boat.Ventilating ? "PROPS VENTING"
                : onPlane ? "ON THE PLANE"
                : knots > 4f ? "OFF THE PLANE" : "IDLING";
            Color modeColor = boat.Ventilating ? hot : onPlane ? cyan : !boat.EngineOn ? caption : ink;
            DrawTextCentered(font, new Vector2(rightEdge, centre.Y - 24f * scale), mode, cap, modeColor);
            // The format shows an explicit sign, for example "HEEL +8°" or "HEEL -15°". Heel turns
            // amber past 12° and hot past 25°.
            DrawTextCentered(numbers, new Vector2(rightEdge, centre.Y - 4f * scale), $"HEEL {rollDeg:+0;-0;0}°", num,
                Mathf.Abs(rollDeg) > 25f ? hot : Mathf.Abs(rollDeg) > 12f ? amber : ink);
            DrawTextCentered(numbers, new Vector2(rightEdge, centre.Y + 14f * scale), $"TRIM {pitchDeg:+0;-0;0}°", num, ink);

            // Depth under the keel.
            float depth = boat.DepthUnderKeel;
            // Infinity reads DEEP, over 30 m is capped in the label, and anything else shows one
            // decimal.
            string depthLabel = float.IsInfinity(depth) ? "DEEP" : depth > 30f ? ">30 M" : $"{depth:0.0} M";
            // Infinity falls through both tests and draws in ink.
            Color depthColor = depth < 1f ? hot : depth < 2.5f ? amber : ink;
            DrawTextCentered(font, new Vector2(rightEdge, centre.Y + 31f * scale), "UNDER KEEL " + depthLabel, cap, depthColor);
        }

        /// <summary>
        /// The craft's HUD — height against the ceiling, speed against the cruise limit,
        /// power state, height above ground and headroom under the ceiling.
        /// </summary>
        void DrawCraftHud(Vector2 centre, float scale, Craft craft, Color cyan, Color ink,
            Color caption, Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge, Font font, Font fontNum)
        {
            float panelWidth = 420f * scale;
            float panelHeight = 92f * scale;
            var panel = new Rect2(centre.X - panelWidth * 0.5f, centre.Y - panelHeight * 0.5f, panelWidth, panelHeight);
            DrawRect(panel, glassDeep, true);
            DrawRect(panel, edge, false, 1f);
            DrawLine(panel.Position, panel.Position + new Vector2(panelWidth, 0f), cyan, 1.5f * scale, true);

            // ---- The atmosphere strip: height against the ceiling --------------
            float altitude = (float)craft.GlobalPosition.Y;
            float ceiling = craft.MaxCeilingMetres;
            float ratio = Mathf.Clamp(altitude / ceiling, 0f, 1f);
            var bar = new Rect2(centre.X - 178f * scale, centre.Y - 30f * scale, 12f * scale, 60f * scale);
            DrawRect(bar, edge, false, 1f);
            // Red zone at the top of the bar: the last 300 m under the ceiling.
            float thresholdY = (float)(300f / ceiling * bar.Size.Y);
            var atmosphereZone = new Rect2(bar.Position, new Vector2(bar.Size.X, thresholdY));
            DrawRect(atmosphereZone, new Color(hot.R, hot.G, hot.B, hot.A * 0.25f), true);
            // The marker is measured up from the bar's bottom edge: ground is at the bottom and
            // the ceiling at the top.
            float markerY = (float)(bar.End.Y - ratio * bar.Size.Y);
            // Marker colour follows field strength: hot below 0.5, amber below 0.98, green at
            // full.
            Color barColor = craft.FieldStrength < 0.5f ? hot
                : craft.FieldStrength < 0.98f ? amber : thrustGreen;
            DrawLine(new Vector2(bar.Position.X - 4f * scale, markerY), new Vector2(bar.End.X + 4f * scale, markerY),
                barColor, 2f * scale);

            // ---- Glide speed against the cruise ceiling ------------------------
            float speed = (float)craft.Motion.Length();
            // The bar spans up to boost speed, and the tick sits at the cruise fraction. For
            // example, cruise 40 and boost 80 put the tick 130 px into the 260 px bar. The fill
            // turns hot more than 2 % over cruise.
            float speedRatio = Mathf.Clamp(speed / craft.MaxBoostSpeed, 0f, 1.1f);
            var speedBar = new Rect2(centre.X - 130f * scale, centre.Y + 30f * scale, 260f * scale, 6f * scale);
            DrawRect(speedBar, new Color(glassDeep, glassDeep.A * 0.6f), true);
            DrawRect(new Rect2(speedBar.Position, new Vector2(speedBar.Size.X * Mathf.Min(speedRatio, 1f), speedBar.Size.Y)),
                speed > craft.MaxCruiseSpeed * 1.02f ? hot : cyan, true);
            float markX = (float)(speedBar.Position.X + speedBar.Size.X * craft.MaxCruiseSpeed / craft.MaxBoostSpeed);
            DrawLine(new Vector2(markX, speedBar.Position.Y - 2f * scale), new Vector2(markX, speedBar.End.Y + 2f * scale), caption, 1f);

            if (font == null) return;
            int cap = Mathf.RoundToInt(8.5f * scale);
            int big = Mathf.RoundToInt(30f * scale);
            int num = Mathf.RoundToInt(11f * scale);
            Font numbers = fontNum ?? font;
            DrawTextCentered(font, new Vector2(bar.Position.X + bar.Size.X * 0.5f, bar.Position.Y - 8f * scale), "CEILING", cap, caption);
            DrawTextCentered(font, new Vector2(bar.Position.X + bar.Size.X * 0.5f, bar.End.Y + 9f * scale), "GROUND", cap, caption);

            // 3.6 converts metres per second to kilometres per hour.
            DrawTextCentered(numbers, new Vector2(centre.X, centre.Y - 4f * scale), $"{speed * 3.6f:0}", big, ink);
            DrawTextCentered(font, new Vector2(centre.X, centre.Y + 18f * scale), "KM/H", cap, caption);
            var mode = craft.Cloaked ? "CLOAKED" : craft.Boost > 0.05f ? "FIELD SURGE" : "CRUISE";
            DrawTextCentered(font, new Vector2(centre.X, speedBar.End.Y + 8f * scale), mode, cap,
                craft.Cloaked ? cyan : craft.Boost > 0.05f ? hot : caption);

            float rightEdge = (float)(centre.X + 150f * scale);
            // While running, the craft reads HOVERING above 2 m and GROUNDED below it. Any other
            // power state reads DORMANT.
            var powerState = craft.Power == Craft.PowerState.Waking ? "WAKING"
                : craft.Power == Craft.PowerState.Running ? (craft.HeightAboveGround > 2f ? "HOVERING" : "GROUNDED")
                : "DORMANT";
            DrawTextCentered(font, new Vector2(rightEdge, centre.Y - 24f * scale), powerState, cap,
                craft.Power == Craft.PowerState.Running ? cyan : caption);
            DrawTextCentered(numbers, new Vector2(rightEdge, centre.Y - 4f * scale), $"{craft.HeightAboveGround:0} M AGL", num,
                craft.HeightAboveGround < 3.5f ? amber : ink);
            DrawTextCentered(numbers, new Vector2(rightEdge, centre.Y + 14f * scale), $"{altitude:0} M MSL", num, ink);
            // Headroom turns amber under 400 m and hot under 150 m. The label clamps at 0 once the
            // craft is above the ceiling.
            float headroom = ceiling - altitude;
            DrawTextCentered(font, new Vector2(rightEdge, centre.Y + 31f * scale), $"CEILING IN {Mathf.Max(0f, headroom):0} M", cap,
                headroom < 150f ? hot : headroom < 400f ? amber : caption);
        }

        /// <summary>A thin strip of hull, fuel and engine state above the vehicle's instruments.</summary>
        void DrawVehicleStatus(Vector2 at, float scale, Vehicle vehicle, Color cyan, Color ink, Color caption,
            Color amber, Color hot, Color glassDeep, Font font, Font fontNum)
        {
            if (font == null) return;

            VehicleRecord record = vehicle.Record;
            // Hull and fuel are fractions of 0–1. A zero fuel capacity reads as full, which also
            // avoids dividing by zero.
            float hull = Mathf.Clamp(record.Health, 0f, 1f);
            float capacity = record.Spec.FuelCapacity;
            float fuel = capacity > 0f ? Mathf.Clamp(record.Fuel / capacity, 0f, 1f) : 1f;

            float width = 360f * scale;
            float height = 20f * scale;
            var panel = new Rect2(at.X - width * 0.5f, at.Y - height * 0.5f, width, height);
            DrawRect(panel, new Color(glassDeep.R, glassDeep.G, glassDeep.B, glassDeep.A * 0.8f), true);

            // Both sizes have a floor, so shrinking the strip never shrinks its text below 10 and
            // MinText.
            int cap = Mathf.Max(Mathf.RoundToInt(10f * scale), 10);
            int num = Mathf.Max(Mathf.RoundToInt(12f * scale), MinText);
            Font numbers = fontNum ?? font;
            float y = (float)at.Y;

            // One style value carries the shared text settings into both percent bars, passed by
            // reference.
            var style = new BarTextStyle { view = this, font = font, y = y, scale = scale, cap = cap, caption = caption, numbers = numbers, num = num, ink = ink };
            // The bars start 8 px and 142 px × scale from the panel's left edge. Hull turns amber
            // below 50 % and hot below 25 %; fuel turns amber below 25 % and hot below 10 %.
            DrawPercentBar((float)(panel.Position.X + 8f * scale), "HULL", hull,
                hull < 0.25f ? hot : hull < 0.5f ? amber : cyan, ref style);
            DrawPercentBar((float)(panel.Position.X + 142f * scale), "FUEL", fuel,
                fuel < 0.1f ? hot : fuel < 0.25f ? amber : cyan, ref style);

            string engine = vehicle.EngineOn ? "ENG ON" : "ENG OFF";
            // Right-aligned 8 px × scale inside the panel's right edge, and nudged down to line up
            // with the bar labels.
            DrawString(font, new Vector2(panel.End.X - 8f * scale, y + 3.5f * scale), engine,
                HorizontalAlignment.Right, -1f, cap, vehicle.EngineOn ? cyan : caption);
            DrawLine(panel.Position, panel.Position + new Vector2(width, 0f), new Color(cyan.R, cyan.G, cyan.B, cyan.A * 0.5f), 1f);
        }
    }
}
