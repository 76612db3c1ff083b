/*
 * Draws the piloting overlay for the vehicle the player's body is seated in: a helicopter flight
 * director, canopy and console displays, a car cluster or windscreen readout, a craft panel or a
 * boat helm panel. _Process eases one shared fade value and a set of smoothed readings toward the
 * vehicle's live values each frame and asks for a redraw. _Draw then picks one layout from the
 * vehicle type, the camera mode and the vehicle's ScreensShowHud flag. It passes faded colours,
 * fonts, an anchor point and a scale to the Draw* helpers, which use the smoothed fields for
 * needles and bars and mostly raw vehicle values for text.
 */
using Godot;
using System;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleMetersView : Control
{
    /// <summary>
    /// Looked up fresh through CurrentSeat by both _Process and _Draw every frame, so changing
    /// seats or vehicles needs no notification to this view.
    /// </summary>
    public required PlayerController Body { get; init; }
    /// <summary>
    /// May be left null; AboveBottomStack then reserves a fixed 120 pixels for the bottom-centre
    /// zone instead of asking the layout.
    /// </summary>
    public HudLayout Layout { get; init; }
    /// <summary>
    /// Overall opacity from 0 to 1, multiplied into every colour built in _Draw; values at or below
    /// 0.001 count as hidden in both _Process and _Draw.
    /// </summary>
    private float _fade;
    /// <summary>
    /// Smoothed copies of vehicle readings that drive the needles, bars and pips. They only advance
    /// while the HUD is visible, so after a hidden spell they resume easing from whatever they last
    /// held rather than starting at zero.
    /// </summary>
    private float _smoothRequestedTurn;
    private float _smoothTurnRate;
    private float _smoothThrottle;
    private float _smoothBrake;
    private float _smoothPitch;
    private float _smoothRoll;
    private float _smoothPitchIn;
    private float _smoothRollIn;
    private float _smoothRpm;
    private float _smoothSlipAngle;
    /// <summary>
    /// Phase that grows by 4.5 per second while visible; warnings feed it to sine with their own
    /// multipliers, e.g. Sin(_pulse * 8) runs at 36 radians per second, about 5.7 flashes a second.
    /// </summary>
    private float _pulse;
    /// <summary>
    /// Whether the previous frame was visible; it lets _Process request one last redraw after the
    /// fade reaches zero so the early return in _Draw clears the final image.
    /// </summary>
    private bool _wasShowing;

    /// <summary>
    /// Horizontal speed in m/s at which the drift ring has fully faded out; DrawHoverDrift starts
    /// fading it at 6 m/s.
    /// </summary>
    private const float HoverSpeed = 8f;
    /// <summary>
    /// Height above ground in metres at which the drift ring has fully faded (fading starts at 15
    /// m); DrawWindscreenGhost also uses the value as a 20-pixel gap below the speed digits.
    /// </summary>
    private const float HoverHeight = 20f;
    /// <summary>
    /// Horizontal drift in m/s that moves the drift dot exactly one ring radius from the ring
    /// centre.
    /// </summary>
    private const float DriftRingSpeed = 3f;
    /// <summary>
    /// Font-size floor in pixels applied by DrawTextCentered and by the percentage figures of the
    /// status strip.
    /// </summary>
    private const int MinText = 11;

    public override void _Ready()
    {
        UiKit.Fill(this);
        // With the filter set to Ignore this Control never consumes mouse events, so clicks and
        // hover reach the controls beneath the overlay.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // delta is the frame time in seconds; every rate below is per second and is scaled by it,
        // so the easing runs at the same speed at any frame rate.
        var d = (float)delta;
        var vehicle = Body.CurrentSeat?.Vehicle;

        // The HUD is wanted only while seated in a vehicle, actually piloting and alive; a
        // passenger seat or death starts the fade-out.
        var show = vehicle != null && Body.IsPiloting && !Body.IsDead;
        var target = show ? 1f : 0f;
        // Fades in at 7 per second (about 0.14 s from hidden to full) and out at 4 per second
        // (0.25 s). When the seat is left the vehicle is null and _Draw returns early, so the
        // fade-out is only seen while the body stays seated but stops piloting or dies.
        _fade = Mathf.MoveToward(_fade, target, d * (show ? 7.0f : 4.0f));

        if (_fade > 0.001f && vehicle != null)
        {
            // Phase advances only while visible, so pulsing warnings pick up where they left off
            // after the HUD returns.
            _pulse += d * 4.5f;
            var requestedTurn = vehicle.RequestedTurn;
            var normalizedTurnRate = vehicle.NormalizedTurnRate;
            var throttle = vehicle.ThrottleMeter;
            var brake = vehicle.BrakeMeter;
            var tp = vehicle.PitchAngle;
            var tr = vehicle.RollAngle;
            var ip = vehicle.PitchDemand;
            var ir = vehicle.RollDemand;
            // MoveToward moves by at most rate × delta, so these are linear slew limits: at 60 fps
            // the requested turn may change by 0.33 a frame, throttle by about 0.17 and the stick
            // demands by 0.25, which hides single-frame jitter without lagging far behind.
            _smoothRequestedTurn = Mathf.MoveToward(_smoothRequestedTurn, requestedTurn, d * 20.0f);
            _smoothTurnRate = Mathf.MoveToward(_smoothTurnRate, normalizedTurnRate, d * 12.0f);
            _smoothThrottle = Mathf.MoveToward(_smoothThrottle, throttle, d * 10.0f);
            _smoothBrake = Mathf.MoveToward(_smoothBrake, brake, d * 12.0f);
            // Pitch and roll use exponential easing instead: 1 − e^(−22·delta) is about 0.31 at 60
            // fps and 0.52 at 30 fps, giving the same time constant at any frame rate. LerpAngle
            // takes the short way round, so roll crossing ±π does not sweep back through zero.
            _smoothPitch = Mathf.Lerp(_smoothPitch, tp, 1.0f - Mathf.Exp(-d * 22f));
            _smoothRoll = Mathf.LerpAngle(_smoothRoll, tr, 1.0f - Mathf.Exp(-d * 22f));
            _smoothPitchIn = Mathf.MoveToward(_smoothPitchIn, ip, d * 15.0f);
            _smoothRollIn = Mathf.MoveToward(_smoothRollIn, ir, d * 15.0f);
            
            // Only cars feed the tachometer and drift readout; for other vehicles these two fields
            // simply keep their last car values.
            if (vehicle is Car car)
            {
                // 4500 RPM per second of slew, so a jump from 800 to 5300 RPM takes the needle one
                // full second.
                _smoothRpm = Mathf.MoveToward(_smoothRpm, car.EngineRpm, d * 4500.0f);
                _smoothSlipAngle = Mathf.MoveToward(_smoothSlipAngle, car.DriftSlipAngleDegrees, d * 20.0f);
            }
        }

        // Redraws every frame while visible, plus exactly one frame after becoming hidden; that
        // last call lands in the early return of _Draw and wipes the previous frame's drawing,
        // after which no further redraws are queued.
        var visible = _fade > 0.001f;
        if (visible || _wasShowing) QueueRedraw();
        _wasShowing = visible;
    }

    public override void _Draw()
    {
        // Same hidden threshold as _Process, so the final queued redraw draws nothing.
        if (_fade <= 0.001f) return;
        var vehicle = Body.CurrentSeat?.Vehicle;
        if (vehicle == null) return;

        var size = GetViewportRect().Size;
        var centre = size * 0.5f;
        // Free look scales the whole HUD down to 38% opacity while the mouse orbits the camera.
        var lookScale = vehicle.FreeLook ? 0.38f : 1f;
        var alpha = _fade * lookScale;
        // Each style colour keeps its hue but has its alpha multiplied by the combined fade, so
        // everything dims together; at _fade 0.5 in free look the multiplier is 0.5 × 0.38 = 0.19.
        var cyan = new Color(HoloStyle.Cyan.R, HoloStyle.Cyan.G, HoloStyle.Cyan.B, HoloStyle.Cyan.A * alpha);
        var ink = new Color(HoloStyle.Ink.R, HoloStyle.Ink.G, HoloStyle.Ink.B, HoloStyle.Ink.A * alpha);
        var caption = new Color(HoloStyle.Caption.R, HoloStyle.Caption.G, HoloStyle.Caption.B, HoloStyle.Caption.A * alpha);
        var amber = new Color(HoloStyle.Amber.R, HoloStyle.Amber.G, HoloStyle.Amber.B, HoloStyle.Amber.A * alpha);
        var hot = new Color(HoloStyle.Hot.R, HoloStyle.Hot.G, HoloStyle.Hot.B, HoloStyle.Hot.A * alpha);
        // Panel fills, outlines and the pedal colours are fixed here rather than taken from
        // HoloStyle, but they fade the same way.
        var glass = new Color(0.02f, 0.07f, 0.10f, 0.48f * alpha);
        var glassDeep = new Color(0.01f, 0.05f, 0.07f, 0.65f * alpha);
        var edge = new Color(0.42f, 0.86f, 0.92f, 0.26f * alpha);
        var brakeRed = new Color(0.96f, 0.34f, 0.28f, 0.95f * alpha);
        var thrustGreen = new Color(0.35f, 0.88f, 0.70f, 0.95f * alpha);

        // The numeric face falls back to the label face, and helpers still pass fontNum ?? font;
        // font itself may end up null, which every helper treats as "draw shapes only, skip text".
        var font = UiKit.FontUiBold ?? UiKit.FontHud;
        var fontNum = HoloStyle.FontNumeric ?? font;
        var world = GetViewport()?.GetCamera3D();
        // firstPerson is false when no ThirdPersonCamera sits above the active 3D camera, which
        // sends every vehicle down its third-person layout.
        var cameraRig = GetCameraRig();
        var firstPerson = cameraRig?.IsFirstPerson ?? false;
        var heli = vehicle as Helicopter;

        // Helicopters: first person with a camera draws the canopy HUD and possibly the console;
        // any other case draws the screen-centred flight director and returns.
        if (heli != null)
        {
            if (firstPerson && world != null)
            {
                // Multiplying by GlobalBasis turns a cockpit-relative offset (5 cm up, 1.05 m
                // ahead along −Z) into world space. It is added to the camera position, so the
                // point follows the pilot's eye rather than the airframe origin.
                var hudOffset = heli.GlobalBasis * new Vector3(0f, 0.05f, -1.05f);
                var hudWorldPos = world.GlobalPosition + hudOffset;
                // UnprojectPosition also returns a screen point for positions behind the camera,
                // so the canopy HUD is skipped whenever the anchor falls behind it.
                if (!world.IsPositionBehind(hudWorldPos))
                {
                    var canopyPos = world.UnprojectPosition(hudWorldPos);
                    var dist = world.GlobalPosition.DistanceTo(hudWorldPos);
                    // Scale shrinks with distance: with an unscaled basis the anchor is about
                    // 1.051 m away, giving 1.05 / 1.051 ≈ 1.0; the 0.4 m floor and the 0.75–1.25
                    // clamp keep the panel readable if the offset or camera changes.
                    var scale = Mathf.Clamp(1.05f / Mathf.Max(dist, 0.4f), 0.75f, 1.25f) * 1f;
                    DrawHeliCanopyHud(canopyPos, scale, alpha, heli, cyan, ink, caption, amber, hot, glass, edge, font, fontNum);
                }

                var consoleOffset = heli.GlobalBasis * new Vector3(0.240f, -0.34f, -0.70f);
                var consoleWorldPos = world.GlobalPosition + consoleOffset;
                // The console is drawn only when the helicopter's own screens are not already
                // showing the HUD and its anchor is in front of the camera.
                if (!heli.ScreensShowHud && !world.IsPositionBehind(consoleWorldPos))
                {
                    var consolePos = world.UnprojectPosition(consoleWorldPos);
                    var dist = world.GlobalPosition.DistanceTo(consoleWorldPos);
                    // The console anchor is about 0.81 m away for an unscaled basis (√(0.24² +
                    // 0.34² + 0.70²)), so the scale is 0.70 / 0.81 ≈ 0.86, inside the 0.70–1.20
                    // clamp.
                    var scale = Mathf.Clamp(0.70f / Mathf.Max(dist, 0.35f), 0.70f, 1.20f) * 1f;
                    DrawHeliCockpitConsole(consolePos, scale, alpha, heli, cyan, ink, caption, amber, hot, thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum);
                    // Returning here skips the car and other-vehicle checks; if the console is not
                    // drawn, control falls on to those checks below.
                    return;
                }
            }
            else
            {
                // Third person, or first person with no active camera: the director is drawn at
                // the screen centre at scale 1 and nothing else follows.
                DrawHeliFlightDirector(centre, 1f, alpha, heli, cyan, ink, caption, amber, hot, thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum);
                return;
            }
        }

        if (vehicle is Car car)
        {
            // When the car's screens show the HUD, this branch draws nothing at all.
            if (!car.ScreensShowHud)
            {
                if (firstPerson && world != null)
                {
                    // Anchor 30 cm below and 1 m ahead of the eye, turned by the car's basis, so
                    // the readout sits low on the windscreen.
                    var hudOffset = car.GlobalBasis * new Vector3(0f, -0.30f, -1.00f);
                    var hudWorldPos = world.GlobalPosition + hudOffset;
                    if (!world.IsPositionBehind(hudWorldPos))
                    {
                        var canopyPos = world.UnprojectPosition(hudWorldPos);
                        // The projected point is kept inside the middle 40% of the width and
                        // between 45% of the height and the bottom-stack limit, so a turned head
                        // cannot push it off to an edge; on 1920×1080 with no layout that is x
                        // 576–1344 and y 486–910.
                        canopyPos.X = Mathf.Clamp(canopyPos.X, size.X * 0.30f, size.X * 0.70f);
                        canopyPos.Y = Mathf.Clamp(canopyPos.Y, size.Y * 0.45f, AboveBottomStack(size.Y, 40f));
                        DrawWindscreenGhost(canopyPos, 1f, car, cyan, caption, amber, hot, font, fontNum);
                        // If the anchor is behind the camera nothing returns here; because the
                        // remaining checks are the else-if of the Car test, the car gets no HUD
                        // that frame.
                        return;
                    }
                }
                else
                {
                    // Cluster centre sits 50 px above the bottom stack: on a 1080-pixel screen
                    // with no layout, 1080 − 120 − 10 − 50 = 900.
                    var clusterPos = new Vector2(size.X * 0.5f, AboveBottomStack(size.Y, 50f));
                    DrawCarDashboardHud(clusterPos, 1f, alpha, car, cyan, ink, caption, amber, hot, thrustGreen, brakeRed, glass, glassDeep, edge, font, fontNum);
                    // Status strip goes 62 px above the cluster centre, which clears the 48-px
                    // upper half of the 96-px cluster panel.
                    DrawVehicleStatus(new Vector2(clusterPos.X, clusterPos.Y - 62f), 1f, car, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                    return;
                }
            }
        }
        else if (!vehicle.ScreensShowHud)
        {
            if (vehicle is Craft craft)
            {
                // Craft use a fixed screen position at scale 1 in every camera mode.
                var craftCentre = new Vector2(size.X * 0.5f, AboveBottomStack(size.Y, 48f));
                DrawCraftHud(craftCentre, 1f, craft, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);
                DrawVehicleStatus(new Vector2(craftCentre.X, craftCentre.Y - 60f), 1f, craft, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                return;
            }
            else if (vehicle is Boat boat)
            {
                // Boats default to bottom-centre at scale 1; first person moves the panel onto the
                // steering wheel when one is present and in front of the camera.
                var helmCentre = new Vector2(size.X * 0.5f, AboveBottomStack(size.Y, 48f));
                var scale = 1f;
                if (firstPerson && world != null)
                {
                    var wheelNode = boat.SteeringWheelNode;
                    if (wheelNode != null)
                    {
                        // Offset from the wheel node, not the camera: 22 cm to the side, 20 cm up
                        // and 12 cm along −Z in the boat's frame, so the panel floats beside the
                        // wheel.
                        var hudOffset = boat.GlobalBasis * new Vector3(0.22f, 0.20f, -0.12f);
                        var hudWorldPos = wheelNode.GlobalPosition + hudOffset;
                        if (!world.IsPositionBehind(hudWorldPos))
                        {
                            helmCentre = world.UnprojectPosition(hudWorldPos);
                            var dist = world.GlobalPosition.DistanceTo(hudWorldPos);
                            // 0.55 m away gives scale 1; nearer than about 0.46 m hits the 1.2
                            // cap, farther than about 0.92 m hits 0.6, and distances under 0.2 m
                            // count as 0.2.
                            scale = Mathf.Clamp(0.55f / Mathf.Max(dist, 0.2f), 0.6f, 1.2f) * 1f;
                            // Only pushes the panel up: if the wheel projects low, the panel's
                            // centre is lifted so its scaled half-height clears the bottom stack.
                            helmCentre.Y = Mathf.Min(helmCentre.Y, AboveBottomStack(size.Y, 48f * scale));
                        }
                    }
                }
                DrawBoatHelmHud(helmCentre, scale, alpha, boat, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);
                // Status strip sits 60 px above the helm centre, multiplied by the same scale so
                // it stays attached when the panel shrinks.
                DrawVehicleStatus(new Vector2(helmCentre.X, helmCentre.Y - 60f * scale), scale, boat, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
                return;
            }
        }
    }

    /// <summary>
    /// Y just above the reserved bottom-centre area, less a 10 px margin and the caller's distance:
    /// for height 1080, no layout and below 48, the result is 1080 − 120 − 10 − 48 = 902.
    /// </summary>
    private float AboveBottomStack(float screenHeight, float below) => screenHeight - (Layout?.Reach(HudLayout.Zone.BottomCentre) ?? 120f) - 10f - below;

    /// <summary>
    /// Walks up the parents of the active 3D camera until a ThirdPersonCamera is found; returns
    /// null when there is no camera or no such ancestor.
    /// </summary>
    private ThirdPersonCamera GetCameraRig()
    {
        Node node = GetViewport()?.GetCamera3D();
        while (node != null)
        {
            if (node is ThirdPersonCamera rig) return rig;
            node = node.GetParent();
        }
        return null;
    }

    /// <summary>
    /// Boat panel, 420×92 at scale 1, centred on the given point: telegraph on the left, speed in
    /// the middle over an RPM strip, and state, heel, trim and depth on the right.
    /// </summary>
    private void DrawBoatHelmHud(Vector2 centre, float scale, float alpha, Boat boat, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var panelW = 420f * scale;
        var panelH = 92f * scale;
        var rect = new Rect2(centre.X - panelW * 0.5f, centre.Y - panelH * 0.5f, panelW, panelH);
        DrawRect(rect, glassDeep, filled: true);
        DrawRect(rect, edge, false, 1f);
        // Cyan accent along the top edge of the panel, drawn over the outline.
        DrawLine(rect.Position, rect.Position + new Vector2(panelW, 0f), cyan, 1.5f * scale, true);

        // Engine telegraph: ahead fills up from the centre line, astern fills down
        var lever = Mathf.Clamp(boat.Lever, -1f, 1f);
        // Telegraph column 12×60 placed 178 px left of the centre; its midline is the neutral
        // position.
        var telegraph = new Rect2(centre.X - 178f * scale, centre.Y - 30f * scale, 12f * scale, 60f * scale);
        DrawRect(telegraph, edge, false, 1f);
        var midY = telegraph.Position.Y + telegraph.Size.Y * 0.5f;
        DrawLine(new Vector2(telegraph.Position.X - 3f * scale, midY), new Vector2(telegraph.End.X + 3f * scale, midY), caption, 1f);
        // Signed height from the midline: lever 0.5 at scale 1 gives 0.5 × 30 = 15 px up, lever −1
        // gives 30 px down to the column bottom.
        var fillH = lever * telegraph.Size.Y * 0.5f;
        // Astern is amber whatever the boost state; ahead is hot while boosting, green otherwise.
        var leverColor = lever < 0f ? amber : boat.BoostActive ? hot : thrustGreen;
        // Fills under half a pixel are skipped so a centred lever leaves the column empty.
        if (Mathf.Abs(fillH) > 0.5f)
        {
            var fill = fillH > 0f
                ? new Rect2(telegraph.Position.X + 1.5f * scale, midY - fillH, telegraph.Size.X - 3f * scale, fillH)
                : new Rect2(telegraph.Position.X + 1.5f * scale, midY, telegraph.Size.X - 3f * scale, -fillH);
            DrawRect(fill, leverColor, filled: true);
        }

        // Engine RPM strip with a mark at 90 %
        var rpmFrac = Mathf.Clamp(boat.EngineRpm / Mathf.Max(boat.Profile.MaxRpm, 1f), 0f, 1.1f);
        // rpmFrac was clamped to 1.1, so overrevving past MaxRpm still turns the fill hot while
        // the drawn width stops at the bar's end; a MaxRpm below 1 is treated as 1 so a zero
        // profile cannot divide by zero.
        var rpmBar = new Rect2(centre.X - 130f * scale, centre.Y + 30f * scale, 260f * scale, 6f * scale);
        DrawRect(rpmBar, new Color(glassDeep, glassDeep.A * 0.6f), filled: true);
        DrawRect(new Rect2(rpmBar.Position, new Vector2(rpmBar.Size.X * Mathf.Min(rpmFrac, 1f), rpmBar.Size.Y)), rpmFrac > 0.9f ? hot : cyan, filled: true);
        var markX = rpmBar.Position.X + rpmBar.Size.X * 0.9f;
        DrawLine(new Vector2(markX, rpmBar.Position.Y - 2f * scale), new Vector2(markX, rpmBar.End.Y + 2f * scale), hot, 1f);

        // Shapes are already drawn; without a font only the text is skipped.
        if (font == null) return;

        // Sizes derived from scale go through DrawTextCentered, which raises anything below
        // MinText to 11, so the 8.5 and 11 sizes both render at 11 at scale 1.
        var smallName = Mathf.RoundToInt(8.5f * scale);
        var bigSize = Mathf.RoundToInt(30f * scale);
        var readingSize = Mathf.RoundToInt(11f * scale);
        var numbers = fontNum ?? font;
        DrawTextCentered(font, new Vector2(telegraph.Position.X + telegraph.Size.X * 0.5f, telegraph.Position.Y - 8f * scale), "AHEAD", smallName, caption);
        DrawTextCentered(font, new Vector2(telegraph.Position.X + telegraph.Size.X * 0.5f, telegraph.End.Y + 9f * scale), "ASTERN", smallName, caption);
        // Dead band of ±0.03 shows "N"; otherwise whole percent with the sign written by hand,
        // e.g. −0.4 becomes "-40%".
        var leverText = lever > 0.03f ? $"{lever * 100f:0}%" : lever < -0.03f ? $"-{-lever * 100f:0}%" : "N";
        DrawTextCentered(numbers, new Vector2(telegraph.Position.X + 34f * scale, midY), leverText, readingSize, leverColor);

        // 1.9438 converts m/s to knots; 10 m/s forward or backward shows 19, the direction coming
        // from the caption below.
        var knots = Mathf.Abs(boat.ForwardSpeed) * 1.9438f;
        DrawTextCentered(numbers, new Vector2(centre.X, centre.Y - 4f * scale), $"{knots:0}", bigSize, ink);
        // Below −0.3 m/s the caption reads astern; smaller backward drift still shows plain knots.
        DrawTextCentered(font, new Vector2(centre.X, centre.Y + 18f * scale), boat.ForwardSpeed < -0.3f ? "KN ASTERN" : "KNOTS", smallName, caption);
        DrawTextCentered(font, new Vector2(centre.X, rpmBar.End.Y + 8f * scale), $"{boat.EngineRpm:0} RPM", smallName, caption);

        var heel = Mathf.RadToDeg(boat.RollAngle);
        var trim = Mathf.RadToDeg(boat.PitchAngle);
        var rightX = centre.X + 150f * scale;
        // Planing needs the hull partly out of the water (immersion strictly between 0.01 and 0.6)
        // and more than 14 knots.
        var planing = boat.Immersion > 0.01f && boat.Immersion < 0.6f && knots > 14f;
        // Checked in order: engine off (or starting), then prop ventilation, then planing, then
        // above 4 knots, else idling; a ventilating boat at speed reports venting, not planing.
        var state = !boat.EngineOn ? (boat.Starting ? "STARTING" : "ENGINES OFF") : boat.Ventilating ? "PROPS VENTING" : planing ? "ON THE PLANE" : knots > 4f ? "OFF THE PLANE" : "IDLING";
        var stateColor = boat.Ventilating ? hot : planing ? cyan : !boat.EngineOn ? caption : ink;
        DrawTextCentered(font, new Vector2(rightX, centre.Y - 24f * scale), state, smallName, stateColor);
        // The "+0;-0;0" format gives an explicit sign and plain zero; heel turns amber beyond 12°
        // either way and hot beyond 25°.
        DrawTextCentered(numbers, new Vector2(rightX, centre.Y - 4f * scale), $"HEEL {heel:+0;-0;0}°", readingSize, Mathf.Abs(heel) > 25f ? hot : Mathf.Abs(heel) > 12f ? amber : ink);
        DrawTextCentered(numbers, new Vector2(rightX, centre.Y + 14f * scale), $"TRIM {trim:+0;-0;0}°", readingSize, ink);

        var depth = boat.DepthUnderKeel;
        // Infinity means no bottom was found and reads "DEEP"; above 30 m the value is capped in
        // text, otherwise one decimal. Infinity fails both the 1 m and 2.5 m tests, so it stays
        // ink.
        var depthText = float.IsInfinity(depth) ? "DEEP" : depth > 30f ? ">30 M" : $"{depth:0.0} M";
        var depthColor = depth < 1f ? hot : depth < 2.5f ? amber : ink;
        DrawTextCentered(font, new Vector2(rightX, centre.Y + 31f * scale), "UNDER KEEL " + depthText, smallName, depthColor);
    }

    /// <summary>
    /// Craft panel with the same 420×92 frame as the boat: altitude column on the left, speed with
    /// a cruise/boost strip in the middle, and power state and heights on the right.
    /// </summary>
    private void DrawCraftHud(Vector2 centre, float scale, Craft craft, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var panelW = 420f * scale;
        var panelH = 92f * scale;
        var rect = new Rect2(centre.X - panelW * 0.5f, centre.Y - panelH * 0.5f, panelW, panelH);
        DrawRect(rect, glassDeep, filled: true);
        DrawRect(rect, edge, false, 1f);
        DrawLine(rect.Position, rect.Position + new Vector2(panelW, 0f), cyan, 1.5f * scale, true);

        // Altitude column from ground to ceiling; the top 300 m are shaded as a warning band
        var altitude = craft.GlobalPosition.Y;
        // altitude is the world Y position, so the column and MSL figure measure from world zero,
        // not from the ground below.
        var ceiling = craft.MaxCeilingMetres;
        // Position between zero and the ceiling, clamped, so flying below zero pins the mark at
        // the bottom and above the ceiling pins it at the top.
        var altFrac = Mathf.Clamp(altitude / ceiling, 0f, 1f);
        var column = new Rect2(centre.X - 178f * scale, centre.Y - 30f * scale, 12f * scale, 60f * scale);
        DrawRect(column, edge, false, 1f);
        // The 300 m warning band scales with the ceiling: a 1200 m ceiling gives 300 / 1200 × 60 =
        // 15 px shaded at the top of the column.
        var bandH = 300f / ceiling * column.Size.Y;
        DrawRect(new Rect2(column.Position, new Vector2(column.Size.X, bandH)), new Color(hot.R, hot.G, hot.B, hot.A * 0.25f), filled: true);
        // Screen Y grows downward, so the mark is measured up from the column's bottom edge.
        var markY = column.End.Y - altFrac * column.Size.Y;
        // The altitude mark's colour reports field strength: hot below 0.5, amber below 0.98,
        // green at or above.
        var fieldColor = craft.FieldStrength < 0.5f ? hot : craft.FieldStrength < 0.98f ? amber : thrustGreen;
        DrawLine(new Vector2(column.Position.X - 4f * scale, markY), new Vector2(column.End.X + 4f * scale, markY), fieldColor, 2f * scale);

        // Speed strip up to boost speed, with a mark at cruise speed
        var speed = craft.Motion.Length();
        // Fraction of boost speed, clamped to 1.1 like the boat RPM strip; the drawn fill stops at
        // full width.
        var speedFrac = Mathf.Clamp(speed / craft.MaxBoostSpeed, 0f, 1.1f);
        var speedBar = new Rect2(centre.X - 130f * scale, centre.Y + 30f * scale, 260f * scale, 6f * scale);
        DrawRect(speedBar, new Color(glassDeep, glassDeep.A * 0.6f), filled: true);
        // Fill turns hot once speed passes cruise speed by more than 2%, i.e. whenever the craft
        // is beyond cruise.
        DrawRect(new Rect2(speedBar.Position, new Vector2(speedBar.Size.X * Mathf.Min(speedFrac, 1f), speedBar.Size.Y)), speed > craft.MaxCruiseSpeed * 1.02f ? hot : cyan, filled: true);
        // Cruise tick sits at the cruise/boost ratio: cruise 40 and boost 60 put it 260 × 40 / 60
        // ≈ 173 px from the strip's left end at scale 1.
        var cruiseX = speedBar.Position.X + speedBar.Size.X * craft.MaxCruiseSpeed / craft.MaxBoostSpeed;
        DrawLine(new Vector2(cruiseX, speedBar.Position.Y - 2f * scale), new Vector2(cruiseX, speedBar.End.Y + 2f * scale), caption, 1f);

        if (font == null) return;

        var smallName = Mathf.RoundToInt(8.5f * scale);
        var bigSize = Mathf.RoundToInt(30f * scale);
        var readingSize = Mathf.RoundToInt(11f * scale);
        var numbers = fontNum ?? font;
        DrawTextCentered(font, new Vector2(column.Position.X + column.Size.X * 0.5f, column.Position.Y - 8f * scale), "CEILING", smallName, caption);
        DrawTextCentered(font, new Vector2(column.Position.X + column.Size.X * 0.5f, column.End.Y + 9f * scale), "GROUND", smallName, caption);
        // Total speed in all three axes, converted from m/s to km/h by 3.6.
        DrawTextCentered(numbers, new Vector2(centre.X, centre.Y - 4f * scale), $"{speed * 3.6f:0}", bigSize, ink);
        DrawTextCentered(font, new Vector2(centre.X, centre.Y + 18f * scale), "KM/H", smallName, caption);
        // Cloak outranks boost, and boost counts only above 0.05, so a cloaked craft under boost
        // reads "CLOAKED".
        DrawTextCentered(font, new Vector2(centre.X, speedBar.End.Y + 8f * scale), craft.Cloaked ? "CLOAKED" : craft.Boost > 0.05f ? "FIELD SURGE" : "CRUISE", smallName, craft.Cloaked ? cyan : craft.Boost > 0.05f ? hot : caption);

        var rightX = centre.X + 150f * scale;
        // Running splits on a 2 m height: above it "HOVERING", else "GROUNDED"; any power state
        // other than Waking or Running reads "DORMANT".
        var powerText = craft.Power switch
        {
            Craft.PowerState.Waking => "WAKING",
            Craft.PowerState.Running => craft.HeightAboveGround > 2f ? "HOVERING" : "GROUNDED",
            _ => "DORMANT",
        };
        DrawTextCentered(font, new Vector2(rightX, centre.Y - 24f * scale), powerText, smallName, craft.Power == Craft.PowerState.Running ? cyan : caption);
        // Height above ground turns amber under 3.5 m.
        DrawTextCentered(numbers, new Vector2(rightX, centre.Y - 4f * scale), $"{craft.HeightAboveGround:0} M AGL", readingSize, craft.HeightAboveGround < 3.5f ? amber : ink);
        DrawTextCentered(numbers, new Vector2(rightX, centre.Y + 14f * scale), $"{altitude:0} M MSL", readingSize, ink);
        // Headroom is clamped to zero only in the text; the colour uses the raw value, so above
        // the ceiling it shows "0 M" in hot.
        var headroom = ceiling - altitude;
        DrawTextCentered(font, new Vector2(rightX, centre.Y + 31f * scale), $"CEILING IN {Mathf.Max(0f, headroom):0} M", smallName, headroom < 150f ? hot : headroom < 400f ? amber : caption);
    }

    /// <summary>
    /// Third-person helicopter layout: tilt ladder and drift ring share the screen centre, while
    /// the yaw bar, collective, vertical-speed bar, flight data plates and status strip form one
    /// cluster near the bottom.
    /// </summary>
    private void DrawHeliFlightDirector(Vector2 centre, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        DrawTiltMeter(centre, scale, alpha, heli, cyan, ink, caption, amber, glass, edge, font);
        DrawHoverDrift(centre, scale, alpha, heli, cyan, amber, edge, font);
        var screenSize = GetViewportRect().Size;
        // The cluster centre is 76 px (scaled) above the bottom stack, leaving room for the 110-px
        // vertical bars that extend 55 px below it.
        var controlsY = AboveBottomStack(screenSize.Y, 76f * scale);
        var controlsCentre = new Vector2(screenSize.X * 0.5f, controlsY);
        // The yaw bar is lifted 8 px so its reading text clears the centre line shared with the
        // plates.
        DrawPivotMeter(controlsCentre, scale, alpha, heli, cyan, ink, caption, amber, hot, glass, glassDeep, edge, font, fontNum, -8f * scale);
        DrawThrottleMeter(controlsCentre, scale, alpha, heli, cyan, ink, caption, amber, hot, thrustGreen, glass, glassDeep, edge, font, fontNum);
        DrawBrakeMeter(controlsCentre, scale, alpha, heli, cyan, ink, caption, amber, hot, brakeRed, glass, glassDeep, edge, font, fontNum);
        DrawHeliHudFlightData(controlsCentre, scale, alpha, heli, cyan, ink, caption, amber, hot, glassDeep, edge, font, fontNum);
        // Status strip 98 px above the cluster centre, clear of the bars' tops at 55 px and their
        // labels.
        DrawVehicleStatus(new Vector2(controlsCentre.X, controlsCentre.Y - 98f * scale), scale, heli, cyan, ink, caption, amber, hot, glassDeep, font, fontNum);
    }

    /// <summary>A dashed ring round the given centre with a dot showing the helicopter's horizontal
    /// drift relative to its heading, and the drift speed in knots.</summary>
    private void DrawHoverDrift(Vector2 centre, float scale, float alpha, Helicopter heli, Color cyan, Color amber, Color edge, Font font)
    {
        // Forward (−Z) and right (X) axes flattened onto the ground plane, so drift is measured in
        // the helicopter's horizontal frame regardless of pitch and roll.
        var fwd = -heli.GlobalBasis.Z; fwd.Y = 0f;
        var right = heli.GlobalBasis.X; right.Y = 0f;
        // When the nose or a wing points nearly straight up, a flattened axis collapses toward
        // zero and has no usable direction, so the ring is skipped.
        if (fwd.LengthSquared() < 0.0001f || right.LengthSquared() < 0.0001f) return;
        var drift = heli.Motion; drift.Y = 0f;
        var driftSpeed = drift.Length();

        // Only meaningful at hover speeds, and fades out with height off the deck.
        var slow = 1f - Mathf.SmoothStep(6f, HoverSpeed, driftSpeed);
        var low = 1f - Mathf.SmoothStep(15f, HoverHeight, heli.HeightAboveGround);
        var strength = slow * low;
        if (strength <= 0.01f) return;
        // The reduced alpha is used for the dot and text; the ring takes strength directly below.
        alpha *= strength;

        var ringRadius = 58f * scale;
        var maxOffset = ringRadius * 1.25f;
        // One ring radius per 3 m/s of drift, in the helicopter's own frame.
        var offset = new Vector2(drift.Dot(right.Normalized()), -drift.Dot(fwd.Normalized())) / DriftRingSpeed * ringRadius;
        // Capped at 1.25 ring radii (72.5 px at scale 1), reached at 3.75 m/s, so the dot stays
        // near the ring.
        if (offset.Length() > maxOffset) offset = offset.Normalized() * maxOffset;

        var ringColor = new Color(edge.R, edge.G, edge.B, edge.A * 1.6f * strength);
        // Twenty-four 15° segments with only the even ones drawn give twelve dashes and twelve
        // gaps.
        for (var i = 0; i < 24; i += 2)
        {
            var angle = i * Mathf.Pi * 2f / 24f;
            DrawArc(centre, ringRadius, angle, angle + Mathf.Pi * 2f / 24f, 4, ringColor, 1.2f * scale, true);
        }

        // The dot and its line carry the strength-reduced alpha on top of the fade already in
        // amber's alpha.
        var dotColor = new Color(amber.R, amber.G, amber.B, amber.A * alpha);
        DrawLine(centre, centre + offset, dotColor, 2.6f * scale, true);
        DrawCircle(centre + offset, 3.6f * scale, dotColor);

        if (font != null)
        {
            // Same 1.9438 m/s-to-knots factor as the boat, with one decimal since hover drift is
            // small.
            var knots = driftSpeed * 1.9438f;
            DrawTextCentered(font, centre + new Vector2(0f, ringRadius + 14f * scale), $"DRIFT {knots:0.0} KN", Mathf.RoundToInt(10f * scale), new Color(cyan.R, cyan.G, cyan.B, cyan.A * alpha));
        }
    }

    /// <summary>
    /// Thin strip of hull and fuel bars plus engine state, centred on the given point; callers
    /// place it above their main panel.
    /// </summary>
    private void DrawVehicleStatus(Vector2 at, float scale, Vehicle vehicle, Color cyan, Color ink, Color caption, Color amber, Color hot, Color glassDeep, Font font, Font fontNum)
    {
        if (font == null) return;

        var record = vehicle.Record;
        // Health is treated as a fraction and clamped, so values outside 0–1 still draw a sane
        // bar.
        var health = Mathf.Clamp(record.Health, 0f, 1f);
        var fuelCap = record.Spec.FuelCapacity;
        // A vehicle without fuel capacity reads as a full tank rather than dividing by zero.
        var fuel = fuelCap > 0f ? Mathf.Clamp(record.Fuel / fuelCap, 0f, 1f) : 1f;

        var w = 360f * scale;
        var h = 20f * scale;
        var rect = new Rect2(at.X - w * 0.5f, at.Y - h * 0.5f, w, h);
        DrawRect(rect, new Color(glassDeep.R, glassDeep.G, glassDeep.B, glassDeep.A * 0.8f), true);

        // The caption size floor is 10 here, one below MinText, since these strings go through
        // DrawString directly rather than DrawTextCentered.
        var cap = Mathf.Max(Mathf.RoundToInt(10 * scale), 10);
        var num = Mathf.Max(Mathf.RoundToInt(12 * scale), MinText);
        var numbers = fontNum ?? font;
        // Draws one labelled gauge at x: the caption, a 50-px track starting 32 px to its right, a
        // fill proportional to value, and the percentage just past the track's end.
        void slim(float x, string label, float value, Color colour)
        {
            DrawString(font, new Vector2(x, at.Y + 3.5f * scale), label, fontSize: cap, modulate: caption);
            var bar = new Rect2(x + 32f * scale, at.Y - 2 * scale, 50f * scale, 4f * scale);
            DrawRect(bar, new Color(1f, 1f, 1f, 0.10f * caption.A), filled: true);
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * value, bar.Size.Y)), colour, filled: true);
            // The percentage takes the warning colour only below 25%; above that it stays ink even
            // when the bar is amber.
            DrawString(numbers, new Vector2(bar.End.X + 5f * scale, at.Y + 4f * scale), $"{value * 100f:0}%", fontSize: num, modulate: value < 0.25f ? colour : ink);
        }

        // Hull warns amber under 50% and hot under 25%; fuel warns later, amber under 25% and hot
        // under 10%. Example: fuel 0.2 shows an amber bar and an amber "20%".
        slim(rect.Position.X + 8f * scale, "HULL", health, health < 0.25f ? hot : health < 0.50f ? amber : cyan);
        slim(rect.Position.X + 142f * scale, "FUEL", fuel, fuel < 0.10f ? hot : fuel < 0.25f ? amber : cyan);
        var engine = vehicle.EngineOn ? "ENG ON" : "ENG OFF";
        // Right-aligned against the strip's right end, 8 px in, so it never collides with the fuel
        // gauge whatever its length.
        DrawString(font, new Vector2(rect.End.X - 8f * scale, at.Y + 3.5f * scale), engine, alignment: HorizontalAlignment.Right, fontSize: cap, modulate: vehicle.EngineOn ? cyan : caption);
        DrawLine(rect.Position, rect.Position + new Vector2(w, 0), new Color(cyan.R, cyan.G, cyan.B, cyan.A * 0.5f), 1f);
    }

    /// <summary>
    /// Small windscreen readout for first-person driving: speed, gear, an RPM line and an
    /// engine-off notice.
    /// </summary>
    private void DrawWindscreenGhost(Vector2 at, float scale, Car car, Color cyan, Color caption, Color amber, Color hot, Font font, Font fontNum)
    {
        if (font == null) return;
        var numbers = fontNum ?? font;
        // Only the speed along the car's forward axis counts, taken as a magnitude, so reversing
        // also shows a positive number.
        var speed = Mathf.Abs((-car.GlobalBasis.Z).Dot(car.Motion)) * 3.6f;
        // Negative gears read "R", zero reads "N", and any positive gear prints its number.
        var gear = car.Gear < 0 ? "R" : car.Gear == 0 ? "N" : $"{car.Gear}";
        var chrome = new Color(cyan.R, cyan.G, cyan.B, cyan.A * 0.85f);

        var rect = new Rect2(at.X - 62f * scale, at.Y - 24f * scale, 124f * scale, 62f * scale);
        // The backing's alpha follows caption.A, so it fades with the rest of the HUD.
        DrawRect(rect, new Color(0.01f, 0.05f, 0.07f, 0.38f * caption.A), filled: true);

        DrawTextCentered(numbers, at, $"{speed:0}", Mathf.RoundToInt(30 * scale), chrome);
        DrawTextCentered(font, at + new Vector2(0f, HoverHeight * scale), $"KM/H  ·  {gear}", Mathf.RoundToInt(10 * scale), caption);

        var rpmLimit = Mathf.Max(car.Profile.RedlineRpm, 1f);
        // Uses the smoothed RPM so the line moves with the same lag as the tachometer needle; a
        // redline below 1 is treated as 1.
        var rpmFrac = Mathf.Clamp(_smoothRpm / rpmLimit, 0f, 1f);
        var bar = new Rect2(at.X - 50f * scale, at.Y + 30f * scale, 100f * scale, 3f * scale);
        DrawRect(bar, new Color(1f, 1f, 1f, 0.12f * caption.A), filled: true);
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * rpmFrac, bar.Size.Y)), rpmFrac > 0.9f ? hot : chrome, filled: true);

        // Placed 22 px above the speed, in amber.
        if (!car.EngineOn)
            DrawTextCentered(font, at + new Vector2(0f, -22f * scale), "ENGINE OFF", Mathf.RoundToInt(10 * scale), amber);
    }
    /// <summary>
    /// Attitude display: horizon wings and a pitch ladder rotated by smoothed roll, a diamond pip
    /// for stick demand, and a pitch/roll plate above.
    /// </summary>
    private void DrawTiltMeter(Vector2 centre, float scale, float alpha, Vehicle vehicle, Color cyan, Color ink, Color caption, Color amber, Color glass, Color edge, Font font)
    {
        var pitch = _smoothPitch;
        var roll = _smoothRoll;
        // Both axes are rotated by the negated roll, so the wings and every ladder rung tilt
        // together while the pip below stays in screen axes.
        var right = Vector2.Right.Rotated(-roll);
        var up = Vector2.Up.Rotated(-roll);

        var hbW = 32f * scale;
        var pitchScale = 2.4f * scale;
        var rungLength = 6f * scale;

        // Each wing runs from 32 px out to 78 px from the centre (32 + 32 + 14) at scale 1,
        // leaving a gap in the middle for the pip.
        var leftBegin = centre - right * hbW;
        var leftEnd = centre - right * (hbW + (hbW + 14f * scale));
        var rightBegin = centre + right * hbW;
        var rightEnd = centre + right * (hbW + (hbW + 14f * scale));

        DrawLine(leftBegin, leftEnd, cyan, 1.8f * scale, true);
        DrawLine(leftEnd, leftEnd + up * rungLength, cyan, 1.8f * scale, true);
        DrawLine(rightBegin, rightEnd, cyan, 1.8f * scale, true);
        DrawLine(rightEnd, rightEnd + up * rungLength, cyan, 1.8f * scale, true);

        var pitchDeg = Mathf.RadToDeg(pitch);
        // Every rung is placed relative to the current pitch, so the ladder slides as the nose
        // moves.
        foreach (var rung in LadderRungs)
        {
            // 2.4 px per degree: at 5° pitch the 10° rung sits (10 − 5) × 2.4 = 12 px above the
            // centre along the rotated up axis.
            var y = (rung - pitchDeg) * pitchScale;
            // Rungs more than 75 px away (about 31° from current pitch at any scale) are culled,
            // so only nearby rungs show.
            if (Mathf.Abs(y) > 75f * scale) continue;
            var rp = centre + up * y;
            var half = (rung > 0 ? 22f : 16f) * scale;
            var a = rp - right * half;
            var b = rp + right * half;
            var col = rung > 0 ? cyan : amber;
            // Positive rungs hook their end ticks downward, negative rungs upward, so the hooks
            // always point toward the horizon.
            var tick = rung > 0 ? -1 : 1;
            // Climb rungs are solid cyan bars; dive rungs are amber and drawn as two short outer
            // pieces of 45% of the half-width each, leaving a gap in the middle.
            if (rung > 0)
            {
                DrawLine(a, b, col, 1.2f * scale, true);
                DrawLine(a, a + up * (rungLength * tick), col, 1.2f * scale, true);
                DrawLine(b, b + up * (rungLength * tick), col, 1.2f * scale, true);
            }
            else
            {
                DrawLine(a, a + right * (half * 0.45f), col, 1.2f * scale, true);
                DrawLine(b - right * (half * 0.45f), b, col, 1.2f * scale, true);
                DrawLine(a, a + up * (rungLength * tick), col, 1.2f * scale, true);
                DrawLine(b, b + up * (rungLength * tick), col, 1.2f * scale, true);
            }

            // Labels need a tighter 65-px window than the 75-px rung cull, so rungs near the edge
            // show without numbers.
            if (font != null && Mathf.Abs(y) < 65.0f * scale)
            {
                var rungFont = Mathf.RoundToInt(9 * scale);
                var deg = $"{Mathf.Abs(rung):0}";
                DrawTextCentered(font, a - right * 8f * scale, deg, rungFont, col);
                DrawTextCentered(font, b + right * 8f * scale, deg, rungFont, col);
            }
        }

        var pipRange = 36f * scale;
        // The pip reads the smoothed stick demands rather than attitude: roll demand moves it
        // sideways and pitch demand moves it up, 36 px at full deflection.
        var pip = new Vector2(_smoothRollIn * pipRange, -_smoothPitchIn * pipRange);
        var pipPos = centre + pip;
        DrawArc(centre, 11f * scale, 0f, Mathf.Pi * 2f, 24, new Color(edge.R, edge.G, edge.B, edge.A * 0.5f), 1f * scale, true);
        // A stem from the centre is drawn only when the pip is more than 2 px out, since
        // LengthSquared is compared against 4.
        if (pip.LengthSquared() > 4f) DrawLine(centre, pipPos, new Color(cyan.R, cyan.G, cyan.B, 0.35f * alpha), 1f * scale, true);

        var diamond = 5f * scale;
        Vector2[] pipDiamond =
        [
            pipPos + new Vector2(0f, -diamond),
            pipPos + new Vector2(diamond, 0f),
            pipPos + new Vector2(0f, diamond),
            pipPos + new Vector2(-diamond, 0f),
        ];
        // The polyline over four points leaves the last edge open, so the extra line from the
        // fourth point back to the first closes the diamond.
        DrawColoredPolygon(pipDiamond, new Color(glass.R, glass.G, glass.B, 0.85f * alpha), null, null);
        DrawPolyline(pipDiamond, cyan, 1.5f * scale, true);
        DrawLine(pipDiamond[3], pipDiamond[0], cyan, 1.5f * scale, true);

        if (font != null)
        {
            var readoutFont = Mathf.RoundToInt(11 * scale);
            var rollDeg = Mathf.RadToDeg(roll);
            // Positive values get a hand-written plus; negative ones already carry their sign from
            // the format.
            var pitchText = pitchDeg >= 0f ? $"PITCH +{pitchDeg:0.0}°" : $"PITCH {pitchDeg:0.0}°";
            var rollText = rollDeg >= 0f ? $"ROLL R{rollDeg:0.0}°" : $"ROLL L{-rollDeg:0.0}°";
            // "ADV" appears only for a helicopter in advanced flight; other vehicles passed here
            // get no prefix.
            var prefix = vehicle is Helicopter heli && heli.AdvancedFlight ? "ADV   " : "";
            var readout = prefix + pitchText + "   " + rollText;
            var readoutPos = new Vector2(centre.X, centre.Y - 66f * scale);
            var readoutSize = font.GetStringSize(readout, alignment: HorizontalAlignment.Center, fontSize: readoutFont);
            // Backing plate sized from the measured string plus 6 px padding on each side and 2 px
            // above and below, so it fits whatever text the prefix adds.
            var plate = new Rect2(readoutPos.X - readoutSize.X * 0.5f - 6f, readoutPos.Y - readoutSize.Y * 0.5f - 2f, readoutSize.X + 12f, readoutSize.Y + 4f);
            DrawRect(plate, glass, filled: true);
            DrawRect(plate, edge, false, 1f);
            DrawTextCentered(font, readoutPos, readout, readoutFont, ink);
        }
    }

    /// <summary>
    /// Yaw demand bar: the diamond marks the smoothed requested turn, the ring the smoothed actual
    /// turn rate, both as −1..1 across a 230-px bar. offsetY moves the bar vertically without
    /// moving its centre line.
    /// </summary>
    private void DrawPivotMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color glass, Color glassDeep, Color edge, Font font, Font fontNum, float offsetY = 0f)
    {
        var barWidth = 230f * scale;
        var halfW = barWidth * 0.5f;
        var barHeight = 16f * scale;
        var barY = pos.Y + offsetY;
        // Plate reaches 4 px past each end so the end-stop lines sit inside it.
        var plate = new Rect2(pos.X - halfW - 4f * scale, barY, barWidth + 8f * scale, barHeight);
        DrawRect(plate, glassDeep, filled: true);
        DrawRect(plate, edge, false, 1f);

        DrawLine(new Vector2(pos.X, barY - 3f * scale), new Vector2(pos.X, barY + barHeight + 3f * scale), cyan, 2f * scale, true);

        // Ticks at one quarter, one half and three quarters of each half-width; the half tick is
        // longer to mark 50% demand.
        for (var i = 1; i <= 3; i++)
        {
            var f = i / 4f;
            var tickLeft = pos.X - f * halfW;
            var tickRight = pos.X + f * halfW;
            var tickLength = (i == 2) ? 6f * scale : 4f * scale;
            DrawLine(new Vector2(tickLeft, barY), new Vector2(tickLeft, barY + tickLength), edge, 1f * scale, true);
            DrawLine(new Vector2(tickRight, barY), new Vector2(tickRight, barY + tickLength), edge, 1f * scale, true);
        }

        var leftEdge = pos.X - halfW;
        var rightEdge = pos.X + halfW;
        // End-stops go amber and thicker once the smoothed demand passes ±0.92, warning that the
        // limit is near.
        var leftExtreme = _smoothRequestedTurn <= -0.92f;
        var rightExtreme = _smoothRequestedTurn >= 0.92f;
        DrawLine(new Vector2(leftEdge, barY - 2f * scale), new Vector2(leftEdge, barY + barHeight + 2f * scale), leftExtreme ? amber : cyan, (leftExtreme ? 2.5f : 1.5f) * scale, true);
        DrawLine(new Vector2(rightEdge, barY - 2f * scale), new Vector2(rightEdge, barY + barHeight + 2f * scale), rightExtreme ? amber : cyan, (rightExtreme ? 2.5f : 1.5f) * scale, true);

        var requested = Mathf.Clamp(_smoothRequestedTurn, -1f, 1f);
        var reqX = pos.X + requested * halfW;
        // Demand beyond ±0.75 turns the fill and marker amber.
        var reqColor = Mathf.Abs(requested) > 0.75f ? amber : cyan;
        // Within ±0.02 the fill and stem are skipped, leaving only the marker at the centre.
        if (Mathf.Abs(requested) > 0.02f)
        {
            var barLeft = Mathf.Min(pos.X, reqX);
            var barWidthAhead = Mathf.Abs(reqX - pos.X);
            var bar = new Rect2(barLeft, barY + 2f * scale, barWidthAhead, barHeight - 4f * scale);
            DrawRect(bar, new Color(reqColor.R, reqColor.G, reqColor.B, 0.4f * alpha), filled: true);
            DrawLine(new Vector2(pos.X, barY + barHeight * 0.5f), new Vector2(reqX, barY + barHeight * 0.5f), reqColor, 2f * scale, true);
        }

        var mY = barY + barHeight * 0.5f;
        var mHalf = 6f * scale;
        Vector2[] marker =
        [
            new Vector2(reqX, mY - mHalf),
            new Vector2(reqX + mHalf, mY),
            new Vector2(reqX, mY + mHalf),
            new Vector2(reqX - mHalf, mY),
        ];
        DrawColoredPolygon(marker, reqColor, null, null);
        DrawPolyline(marker, ink, 1.2f * scale, true);
        DrawLine(marker[3], marker[0], ink, 1.2f * scale, true);

        // The ring for the actual rate is clamped like the demand, so it shares the same scale as
        // the marker.
        var actual = Mathf.Clamp(_smoothTurnRate, -1f, 1f);
        var actX = pos.X + actual * halfW;
        var ring = new Vector2(actX, mY);
        DrawArc(ring, 4.5f * scale, 0f, Mathf.Pi * 2f, 16, ink, 1.4f * scale, true);

        if (font != null)
        {
            var smallName = Mathf.RoundToInt(10 * scale);
            var readingFont = Mathf.RoundToInt(12 * scale);
            var labelPos = new Vector2(pos.X, barY - 8f * scale);
            var readingPos = new Vector2(pos.X, barY + barHeight + 12f * scale);
            // The caption names the active control scheme; free look overrides both, since the
            // mouse is then driving the camera.
            if (heli.FreeLook)
            {
                DrawTextCentered(font, labelPos, "FREE LOOK (MOUSE ORBITS CAMERA)", smallName, amber);
            }
            else
            {
                var caption2 = heli.AdvancedFlight ? "PEDALS / YAW DEMAND (A/D)" : "PIVOT / YAW DEMAND (MOUSE)";
                DrawTextCentered(font, labelPos, caption2, smallName, caption);
            }

            var demandDegrees = heli.RequestedTurnDegrees;
            // Dead band of 0.6°; otherwise the side with an arrow, e.g. −12.5 reads "◀ L 12.5°".
            // Demands above 30° either way are amber.
            var reading = Mathf.Abs(demandDegrees) < 0.6f ? "YAW CENTER 0°" : demandDegrees > 0f ? $"R {demandDegrees:0.0}° ▶" : $"◀ L {-demandDegrees:0.0}°";
            var readingColor = Mathf.Abs(demandDegrees) > 30f ? amber : ink;
            DrawTextCentered(fontNum ?? font, readingPos, reading, readingFont, readingColor);
        }
    }

    /// <summary>
    /// Vertical collective gauge 155 px left of the cluster centre, built from ten stacked segments
    /// with a hover mark, percentage and boost notice.
    /// </summary>
    private void DrawThrottleMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var barWidth = 14f * scale;
        var barHeight = 110f * scale; // Taller bar for vertical
        var x = pos.X - 155f * scale;
        var y = pos.Y - 55f * scale;

        var plate = new Rect2(x, y, barWidth, barHeight);
        DrawRect(plate, glassDeep, filled: true);
        DrawRect(plate, edge, false, 1f);

        const int seg = 10;
        var gap = 1.5f * scale;
        // Height of one segment after nine gaps: (110 − 9 × 1.5) / 10 = 9.65 px at scale 1.
        var segH = (barHeight - gap * (seg - 1)) / seg;
        var fillAmt = Mathf.Clamp(_smoothThrottle, 0f, 1f);
        // Rounded segment count: a smoothed collective of 0.44 lights 4 segments, 0.46 lights 5.
        var lit = Mathf.RoundToInt(fillAmt * seg);

        var boost = heli.BoostActive;
        var fillColor = boost ? hot : thrustGreen;

        // Segment 0 sits at the bottom; each one above is shifted up by one segment height plus
        // one gap, so the stack fills from the bottom.
        for (var i = 0; i < seg; i++)
        {
            // Seg 0 bottom
            var segY = y + barHeight - (i + 1) * segH - i * gap;
            var segRect = new Rect2(x + 1.5f * scale, segY, barWidth - 3f * scale, segH);
            if (i < lit)
            {
                // Brightness rises from 0.75 at the bottom segment to 0.975 at the top, and lit
                // segments take the fade alpha instead of the fill colour's own alpha.
                var k = 0.75f + 0.25f * (i / (float)seg);
                var colour = new Color(fillColor.R * k, fillColor.G * k, fillColor.B * k, alpha);
                DrawRect(segRect, colour, filled: true);
            }
            else
            {
                DrawRect(segRect, new Color(glass.R, glass.G, glass.B, 0.35f * alpha), filled: true);
            }
        }

        // Hover collective mark
        var hookY = y + barHeight * 0.52f;
        // The mark sits 52% down from the top, i.e. at 48% collective on the bar.
        DrawLine(new Vector2(x - 4 * scale, hookY), new Vector2(x + barWidth + 4 * scale, hookY), amber, 1.5f * scale, true);

        if (font != null)
        {
            var labelFont = Mathf.RoundToInt(9 * scale);
            DrawTextCentered(font, new Vector2(x - 14f * scale, hookY), "HVR", labelFont, amber);

            var readingFont = Mathf.RoundToInt(10 * scale);
            var percentFont = Mathf.RoundToInt(12 * scale);
            var labelPos = new Vector2(x + barWidth * 0.5f, y - 8f * scale);
            var readingPos = new Vector2(x + barWidth * 0.5f, y + barHeight + 12f * scale);
            DrawTextCentered(font, labelPos, "COL", readingFont, caption);
            var value = $"{fillAmt * 100f:0}%";
            DrawTextCentered(fontNum ?? font, readingPos, value, percentFont, boost ? hot : ink);
            if (boost)
            {
                // Boost text breathes between 0.4 and 1.0 of hot's alpha at 27 radians per second
                // of phase, about 4.3 cycles a second.
                var pulseAmt = 0.7f + 0.3f * Mathf.Sin(_pulse * 6f);
                var colour = new Color(hot.R, hot.G, hot.B, hot.A * pulseAmt);
                DrawTextCentered(font, new Vector2(x + barWidth * 0.5f, y - 20f * scale), "BOOST", readingFont, colour);
            }
        }
    }

    /// <summary>
    /// Despite the name, this gauge shows vertical speed: a centre-zero bar 141 px right of the
    /// cluster centre that fills up for climb and down for sink, with a vortex-ring warning.
    /// </summary>
    private void DrawBrakeMeter(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var barWidth = 14f * scale;
        var barHeight = 110f * scale; // Taller bar for vertical
        var x = pos.X + 141f * scale;
        var y = pos.Y - 55f * scale;

        var plate = new Rect2(x, y, barWidth, barHeight);
        DrawRect(plate, glassDeep, filled: true);
        DrawRect(plate, edge, false, 1f);

        // World-space vertical velocity in m/s, independent of the helicopter's attitude.
        var vs = heli.Motion.Y;
        var hookY = y + barHeight * 0.5f;
        DrawLine(new Vector2(x - 3 * scale, hookY), new Vector2(x + barWidth + 3 * scale, hookY), cyan, 1.5f * scale, true);

        // Bar goes up if climbing(+), down if falling(-)
        var unit = Mathf.Clamp(vs / 8.0f, -1f, 1f);
        // ±8 m/s fills a full half of the bar: −4 m/s gives 0.5 × 55 = 27.5 px downward at scale
        // 1.
        var fillH = (barHeight * 0.5f) * Mathf.Abs(unit);

        // Within ±0.02 of full scale (0.16 m/s) nothing is drawn, leaving only the zero line.
        if (unit > 0.02f)
        {
            var barRect = new Rect2(x + 1.5f * scale, hookY - fillH, barWidth - 3 * scale, fillH);
            DrawRect(barRect, cyan, filled: true);
        }
        else if (unit < -0.02f)
        {
            var barRect = new Rect2(x + 1.5f * scale, hookY, barWidth - 3 * scale, fillH);
            // Sink turns from amber to the red colour only when faster than 4 m/s; exactly −4
            // stays amber.
            var colour = vs < -4f ? brakeRed : amber;
            DrawRect(barRect, colour, filled: true);
        }

        if (font != null)
        {
            var labelFont = Mathf.RoundToInt(10 * scale);
            var readingFont = Mathf.RoundToInt(12 * scale);
            DrawTextCentered(font, new Vector2(x + barWidth * 0.5f, y - 8f * scale), "V/S", labelFont, caption);
            // Always one decimal with an explicit sign, so 2.25 reads "+2.3" and zero reads "0.0".
            var value = $"{vs:+0.0;-0.0;0.0}";
            DrawTextCentered(fontNum ?? font, new Vector2(x + barWidth * 0.5f, y + barHeight + 12f * scale), value, readingFont, ink);

            if (heli.VortexRing)
            {
                // The warning's alpha swings from 0 to the fade alpha, fully vanishing at the
                // bottom of each cycle.
                var pulseAmt = 0.5f + 0.5f * Mathf.Sin(_pulse * 8f);
                var warnColor = new Color(brakeRed.R, brakeRed.G, brakeRed.B, pulseAmt * alpha);
                DrawTextCentered(font, new Vector2(x + barWidth * 0.5f, y - 20f * scale), "! VRS SINK !", labelFont, warnColor);
            }
        }
    }

    // Shown flying, displayed as a dedicated HUD cluster.
    private void DrawHeliHudFlightData(Vector2 pos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        // Everything in this cluster is text on plates, so without a font nothing at all is drawn.
        if (font == null) return;

        var smallName = Mathf.RoundToInt(9 * scale);
        var readingSize = Mathf.RoundToInt(13 * scale);

        var plateW = 66f * scale;
        var plateH = 34f * scale;
        // Airspeed to the far left, beside the collective
        var airX = pos.X - 198f * scale;
        // Airspeed plate 198 px left of centre, just outside the collective bar at −155 px.
        var airY = pos.Y;

        var airPlate = new Rect2(airX - plateW * 0.5f, airY - plateH * 0.5f, plateW, plateH);
        DrawRect(airPlate, glassDeep, filled: true);
        DrawRect(airPlate, edge, false, 1f);

        // Forward component of velocity in m/s; flying backward gives a negative value, which the
        // text shows as a magnitude.
        var groundSpeed = (-heli.GlobalBasis.Z).Dot(heli.Motion);
        var kmh = groundSpeed * 3.6f;
        // Amber above 220 km/h and hot above 280 km/h, in either direction.
        var spdColor = Mathf.Abs(kmh) > 280f ? hot : Mathf.Abs(kmh) > 220f ? amber : ink;
        DrawTextCentered(font, new Vector2(airX, airY - 7f * scale), "AIRSPEED", smallName, caption);
        DrawTextCentered(fontNum ?? font, new Vector2(airX, airY + 8f * scale), $"{Mathf.Abs(kmh):0} KM/H", readingSize, spdColor);

        // RAD ALT to the far right, beside the V/S bar
        var altX = pos.X + 198f * scale;
        var altY = pos.Y;

        var altPlate = new Rect2(altX - plateW * 0.5f, altY - plateH * 0.5f, plateW, plateH);
        DrawRect(altPlate, glassDeep, filled: true);
        DrawRect(altPlate, edge, false, 1f);

        // Height above ground is hot under 3.5 m and amber under 10 m.
        var h = heli.HeightAboveGround;
        var altColor = h < 3.5f ? hot : h < 10f ? amber : ink;
        // One decimal below 9.9 m for landing precision, whole metres above.
        var altUnit = h < 9.9f ? $"{h:0.0} M" : $"{h:0} M";
        DrawTextCentered(font, new Vector2(altX, altY - 7f * scale), "RADAR ALT", smallName, caption);
        DrawTextCentered(fontNum ?? font, new Vector2(altX, altY + 8f * scale), altUnit, readingSize, altColor);

        // Rotor RPM to the left above
        var rpmX = pos.X - 155f * scale + 7f * scale;
        // Centred at 148 px left of the cluster centre, which is the middle of the 14-px
        // collective bar, and 76 px up so it sits above that bar's label.
        var rpmY = pos.Y - 76f * scale;
        // Rpm is used as a fraction of nominal rotor speed; rad/s × 60 / 2π gives revolutions per
        // minute, so 30 rad/s at Rpm 1 reads about 286 RPM.
        var rpm = heli.Rpm * (heli.Profile.MainRotorRadPerSec * 60f / Mathf.Pi / 2f);
        var rpmColor = heli.Rpm < 0.85f ? amber : cyan;
        // Amber below 85% rotor speed; the size is one step smaller than the plates' readings.
        DrawTextCentered(fontNum ?? font, new Vector2(rpmX, rpmY), $"{Mathf.RoundToInt(rpm)} RPM", readingSize - 1, rpmColor);
    }

    /// <summary>
    /// First-person canopy layout: corner brackets around a 280×220 area, a title, the tilt ladder
    /// at the anchor and the yaw bar 78 px below it. The yaw bar gets a fully transparent plate
    /// colour, so only its outline, ticks and markers show on the glass.
    /// </summary>
    private void DrawHeliCanopyHud(Vector2 canopyPos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color glass, Color edge, Font font, Font fontNum)
    {
        // Meters positioned over the windshield glass
        var controlsScale = scale;

        // Draw a subtle frame border around the canopy HUD area
        var frameW = 280f * controlsScale;
        // The bracket frame's size and leg length all scale together, keeping its shape at any
        // distance.
        var frameH = 220f * controlsScale;
        var halfW = frameW * 0.5f;
        var halfH = frameH * 0.5f;
        var cornerLen = 24f * controlsScale;

        // Eight lines draw an L-shaped bracket at each of the four corners, each leg running
        // inward from the corner.
        DrawLine(new Vector2(canopyPos.X - halfW, canopyPos.Y - halfH), new Vector2(canopyPos.X - halfW + cornerLen, canopyPos.Y - halfH), edge, 1.5f * controlsScale, true);
        DrawLine(new Vector2(canopyPos.X - halfW, canopyPos.Y - halfH), new Vector2(canopyPos.X - halfW, canopyPos.Y - halfH + cornerLen), edge, 1.5f * controlsScale, true);

        DrawLine(new Vector2(canopyPos.X + halfW, canopyPos.Y - halfH), new Vector2(canopyPos.X + halfW - cornerLen, canopyPos.Y - halfH), edge, 1.5f * controlsScale, true);
        DrawLine(new Vector2(canopyPos.X + halfW, canopyPos.Y - halfH), new Vector2(canopyPos.X + halfW, canopyPos.Y - halfH + cornerLen), edge, 1.5f * controlsScale, true);

        DrawLine(new Vector2(canopyPos.X - halfW, canopyPos.Y + halfH), new Vector2(canopyPos.X - halfW + cornerLen, canopyPos.Y + halfH), edge, 1.5f * controlsScale, true);
        DrawLine(new Vector2(canopyPos.X - halfW, canopyPos.Y + halfH), new Vector2(canopyPos.X - halfW, canopyPos.Y + halfH - cornerLen), edge, 1.5f * controlsScale, true);

        DrawLine(new Vector2(canopyPos.X + halfW, canopyPos.Y + halfH), new Vector2(canopyPos.X + halfW - cornerLen, canopyPos.Y + halfH), edge, 1.5f * controlsScale, true);
        DrawLine(new Vector2(canopyPos.X + halfW, canopyPos.Y + halfH), new Vector2(canopyPos.X + halfW, canopyPos.Y + halfH - cornerLen), edge, 1.5f * controlsScale, true);

        if (font != null)
        {
            // The title sits 8 px above the frame's top edge.
            var titleSize = Mathf.RoundToInt(9f * controlsScale);
            DrawTextCentered(font, new Vector2(canopyPos.X, canopyPos.Y - halfH - 8f * controlsScale), "CANOPY HUD // FLIGHT DIRECTOR", titleSize, caption);
        }

        // Tilt stick horizon
        DrawTiltMeter(canopyPos, controlsScale, alpha, heli, cyan, ink, caption, amber, glass, edge, font);

        // Compact Pivot meter below tilt stick
        DrawPivotMeter(canopyPos, controlsScale, alpha, heli, cyan, ink, caption, amber, hot, glass, new Color(0, 0, 0, 0), edge, font, fontNum, 78f * controlsScale);
    }

    /// <summary>
    /// First-person console screen: a 300×155 panel with a title tab, collective and vertical-speed
    /// columns at ±105 px, and rotor RPM, radar altitude and airspeed stacked in the middle.
    /// </summary>
    private void DrawHeliCockpitConsole(Vector2 consolePos, float scale, float alpha, Helicopter heli, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        // Physical low-profile console panel bezel (300x155 pixels base size)
        var panelW = 300f * scale;
        // All sizes multiply by the distance-based scale from _Draw, so the panel keeps its look
        // while growing or shrinking.
        var panelH = 155f * scale;
        var halfW = panelW * 0.5f;
        var halfH = panelH * 0.5f;

        // Panel is centred on the projected console anchor.
        var outerRect = new Rect2(consolePos.X - halfW, consolePos.Y - halfH, panelW, panelH);
        // Dark background screen glass/bezel
        DrawRect(outerRect, glassDeep, filled: true);
        DrawRect(outerRect, edge, false, 1.5f * scale);

        // Screen title tab
        var tabH = 22f * scale;
        // The tab spans the panel's full width along its top edge, followed by a cyan divider.
        var tabRect = new Rect2(outerRect.Position.X, outerRect.Position.Y, panelW, tabH);
        DrawRect(tabRect, new Color(edge.R, edge.G, edge.B, 0.25f * alpha), filled: true);
        DrawLine(new Vector2(outerRect.Position.X, outerRect.Position.Y + tabH), new Vector2(outerRect.Position.X + panelW, outerRect.Position.Y + tabH), cyan, 1f * scale, true);

        if (font != null)
        {
            var titleSize = Mathf.RoundToInt(10 * scale);
            DrawTextCentered(font, new Vector2(consolePos.X, outerRect.Position.Y + tabH * 0.5f), "CONSOLE MFD // ENGINE & HOVER", titleSize, cyan);
        }

        // --- PANEL GAUGES ---
        // 1. Throttle Column (Left inside console)
        var throttleX = consolePos.X - 105f * scale;
        // Both columns sit 10 px below the panel centre to clear the title tab.
        var throttleY = consolePos.Y + 10f * scale;
        // Fed the smoothed collective so it moves with the same lag as the third-person bar; the
        // label text is built already rounded.
        DrawCockpitVerticalBar(new Vector2(throttleX, throttleY), 16f * scale, 95f * scale, _smoothThrottle, heli.BoostActive ? hot : thrustGreen, glass, edge, "COLLECTIVE", $"{Mathf.RoundToInt(_smoothThrottle * 100f)}%", scale, alpha, font, fontNum);

        // 2. Vertical Speed Column (Right inside console)
        var vsX = consolePos.X + 105f * scale;
        var vsY = consolePos.Y + 10f * scale;
        // Raw vertical velocity, not smoothed, matching the third-person bar.
        var vs = heli.Motion.Y;
        DrawCockpitVsBar(new Vector2(vsX, vsY), 16f * scale, 95f * scale, vs, heli.VortexRing, brakeRed, cyan, amber, glass, edge, scale, alpha, font, fontNum);

        // 3. Telemetry digit readouts (Centered inside console at top of screen)
        if (font != null)
        {
            var centreValX = consolePos.X;

            // Rotor RPM
            var rpm = heli.Rpm * (heli.Profile.MainRotorRadPerSec * 60f / Mathf.Pi / 2f);
            // Same conversion and 85% amber threshold as the third-person flight data.
            var rpmColor = heli.Rpm < 0.85f ? amber : cyan;
            var rpmY = consolePos.Y - 22f * scale;
            // Three pixels larger than the other readouts, so RPM stands out as the primary
            // figure.
            DrawTextCentered(fontNum ?? font, new Vector2(centreValX, rpmY), $"{Mathf.RoundToInt(rpm)}", Mathf.RoundToInt(13 * scale) + 3, rpmColor);
            DrawTextCentered(font, new Vector2(centreValX, rpmY + 13f * scale), "ROTOR RPM", Mathf.RoundToInt(9 * scale), caption);

            // Radar Altitude
            var height = heli.HeightAboveGround;
            // Each readout sits below the previous one's caption: RPM, then 36 px lower the
            // altitude, then 30 px lower the speed.
            var hY = rpmY + 36f * scale;
            DrawTextCentered(fontNum ?? font, new Vector2(centreValX, hY), $"{height:0.0} M", Mathf.RoundToInt(13 * scale), ink);
            DrawTextCentered(font, new Vector2(centreValX, hY + 12f * scale), "RADAR ALT", Mathf.RoundToInt(9 * scale), caption);

            // Airspeed
            var groundSpeed = (-heli.GlobalBasis.Z).Dot(heli.Motion);
            // Forward component only, shown as a magnitude like the third-person plate.
            var kmh = groundSpeed * 3.6f;
            var spdY = hY + 30f * scale;
            DrawTextCentered(fontNum ?? font, new Vector2(centreValX, spdY), $"{Mathf.Abs(kmh):0} KM/H", Mathf.RoundToInt(13 * scale) - 1, ink);
            DrawTextCentered(font, new Vector2(centreValX, spdY + 11f * scale), "AIRSPEED", Mathf.RoundToInt(9 * scale), caption);
        }
    }

    /// <summary>
    /// Segmented vertical gauge centred on pos, with eight segments filled from the bottom in
    /// proportion to a 0–1 value, a caption above and a value string below.
    /// </summary>
    private void DrawCockpitVerticalBar(Vector2 pos, float barW, float barH, float value, Color fillColor, Color glass, Color edge, string label, string valueText, float scale, float alpha, Font font, Font fontNum)
    {
        var x = pos.X - barW * 0.5f;
        var y = pos.Y - barH * 0.5f;
        var rect = new Rect2(x, y, barW, barH);
        DrawRect(rect, glass, filled: true);
        DrawRect(rect, edge, false, 1f);

        var segments = 8;
        var gap = 1.5f * scale;
        // With a 95-px bar at scale about 0.86, the seven gaps take about 9 px, leaving segments
        // of about 10.7 px each.
        var segH = (barH - gap * (segments - 1)) / segments;
        var fillAmt = Mathf.Clamp(value, 0f, 1f);
        // Rounded to whole segments, so a value of 0.5 lights exactly 4 of 8.
        var litSegs = Mathf.RoundToInt(fillAmt * segments);

        for (var i = 0; i < segments; i++)
        {
            var segY = y + barH - (i + 1) * segH - i * gap;
            var segRect = new Rect2(x + 1.5f * scale, segY, barW - 3f * scale, segH);
            if (i < litSegs)
            {
                // Brightness rises from 0.8 at the bottom to 0.975 at the top, and lit segments
                // use the fade alpha.
                var k = 0.8f + 0.2f * (i / (float)segments);
                var colour = new Color(fillColor.R * k, fillColor.G * k, fillColor.B * k, alpha);
                DrawRect(segRect, colour, filled: true);
            }
            else
            {
                DrawRect(segRect, new Color(glass.R, glass.G, glass.B, 0.25f * alpha), filled: true);
            }
        }

        if (font != null)
        {
            var labelFont = Mathf.RoundToInt(8.5f * scale);
            var valFont = Mathf.RoundToInt(11f * scale);
            DrawTextCentered(font, new Vector2(pos.X, y - 8f * scale), label, labelFont, HoloStyle.Caption);
            DrawTextCentered(fontNum ?? font, new Vector2(pos.X, y + barH + 12f * scale), valueText, valFont, HoloStyle.Ink);
        }
    }

    /// <summary>
    /// Console version of the vertical-speed bar with the same ±8 m/s full scale and 4 m/s red
    /// threshold, plus a short vortex-ring flag.
    /// </summary>
    private void DrawCockpitVsBar(Vector2 pos, float barW, float barH, float vs, bool vrs, Color brakeRed, Color cyan, Color amber, Color glass, Color edge, float scale, float alpha, Font font, Font fontNum)
    {
        var x = pos.X - barW * 0.5f;
        var y = pos.Y - barH * 0.5f;
        var rect = new Rect2(x, y, barW, barH);
        DrawRect(rect, glass, filled: true);
        DrawRect(rect, edge, false, 1f);

        // Center zero line
        var cY = y + barH * 0.5f;
        // The zero line sits in the vertical middle of the bar, so climb and sink each get half
        // its height.
        DrawLine(new Vector2(x - 2 * scale, cY), new Vector2(x + barW + 2 * scale, cY), cyan, 1.2f * scale, true);

        // −6 m/s fills 0.75 of the lower half; anything beyond ±8 is drawn at full half height.
        var unit = Mathf.Clamp(vs / 8.0f, -1f, 1f);
        var fillH = (barH * 0.5f) * Mathf.Abs(unit);

        if (unit > 0.02f)
        {
            var barRect = new Rect2(x + 1.5f * scale, cY - fillH, barW - 3f * scale, fillH);
            DrawRect(barRect, cyan, filled: true);
        }
        else if (unit < -0.02f)
        {
            var barRect = new Rect2(x + 1.5f * scale, cY, barW - 3f * scale, fillH);
            // Sinking faster than 4 m/s switches from amber to red.
            var colour = vs < -4f ? brakeRed : amber;
            DrawRect(barRect, colour, filled: true);
        }

        if (font != null)
        {
            var labelFont = Mathf.RoundToInt(8.5f * scale);
            var valFont = Mathf.RoundToInt(11f * scale);
            DrawTextCentered(font, new Vector2(pos.X, y - 8f * scale), "V/S M/S", labelFont, HoloStyle.Caption);
            // Same signed one-decimal format as the third-person V/S reading.
            var valText = $"{vs:+0.0;-0.0;0.0}";
            DrawTextCentered(fontNum ?? font, new Vector2(pos.X, y + barH + 12f * scale), valText, valFont, HoloStyle.Ink);

            if (vrs)
            {
                // Pulses from 0 to full fade alpha on the shared phase, in step with the
                // third-person VRS warning.
                var pulseAmt = 0.5f + 0.5f * Mathf.Sin(_pulse * 8f);
                var warnColor = new Color(brakeRed.R, brakeRed.G, brakeRed.B, pulseAmt * alpha);
                DrawTextCentered(font, new Vector2(pos.X, y - 18f * scale), "! VRS !", labelFont, warnColor);
            }
        }
    }

    /// <summary>
    /// Car cluster 460×96: pedal bars at the outer ends (±195 px), tachometer and speedometer dials
    /// inside them (±118 px), with a header line, steering and drift bar and inclinometer text down
    /// the middle.
    /// </summary>
    private void DrawCarDashboardHud(Vector2 clusterPos, float scale, float alpha, Car car, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color brakeRed, Color glass, Color glassDeep, Color edge, Font font, Font fontNum, Boolean inCockpit = false)
    {
        // Instrument cluster wide panel rect (460x96 pixels base size)
        var panelW = 460f * scale;
        var panelH = 96f * scale;
        var rect = new Rect2(clusterPos.X - panelW * 0.5f, clusterPos.Y - panelH * 0.5f, panelW, panelH);
        DrawRect(rect, glassDeep, filled: true);
        DrawRect(rect, edge, false, 1f);

        // With inCockpit set, a peaked outline and title sit above the panel; by default only a
        // straight cyan top edge is drawn.
        if (inCockpit)
        {
            var clipTL = new Vector2(rect.Position.X - 12f * scale, rect.Position.Y);
            var clipPeak = new Vector2(clusterPos.X, rect.Position.Y - 14f * scale);
            var clipTR = new Vector2(rect.Position.X + rect.Size.X + 12f * scale, rect.Position.Y);
            DrawLine(clipTL, clipPeak, cyan, 1.8f * scale, true);
            DrawLine(clipPeak, clipTR, cyan, 1.8f * scale, true);

            if (font != null)
            {
                var titleSize = Mathf.RoundToInt(9 * scale);
                DrawTextCentered(font, new Vector2(clusterPos.X, rect.Position.Y - 6f * scale), "COCKPIT DASHBOARD // TELEMETRY", titleSize, caption);
            }
        }
        else
        {
            DrawLine(new Vector2(rect.Position.X, rect.Position.Y), new Vector2(rect.Position.X + rect.Size.X, rect.Position.Y), cyan, 1.5f * scale, true);
        }

        // 1. Left Throttle Meter (GAS/REV)
        DrawCarPedalMeter(new Vector2(clusterPos.X - 195f * scale, clusterPos.Y), scale, alpha, car.Gear < 0 ? "REV" : "GAS", _smoothThrottle, car.BoostActive, thrustGreen, hot, glass, edge, caption, ink, font, fontNum);

        // 2. Right Brake Meter (BRAKE)
        DrawCarPedalMeter(new Vector2(clusterPos.X + 195f * scale, clusterPos.Y), scale, alpha, "BRAKE", _smoothBrake, false, brakeRed, brakeRed, glass, edge, caption,
            car.ParkingBrakeActive ? cyan : car.HandbrakeActive ? amber : car.BrakeMeter > 0.05f ? brakeRed : ink, font, fontNum);

        // 3. Left Tachometer Dial (RPM & Gear)
        DrawCarTachometerDial(new Vector2(clusterPos.X - 118f * scale, clusterPos.Y), scale, alpha, car, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);

        // 4. Right Speedometer Dial (km/h)
        DrawCarSpeedometerDial(new Vector2(clusterPos.X + 118f * scale, clusterPos.Y), scale, alpha, car, cyan, ink, caption, amber, hot, thrustGreen, glassDeep, edge, font, fontNum);

        // 5. Header Status Pill
        if (font != null)
        {
            var smallFont = Mathf.RoundToInt(8.5f * scale);
            var headerY = clusterPos.Y - 28f * scale;
            var headerPos = new Vector2(clusterPos.X, headerY);
            // Checked in order: parking brake, handbrake, boost, engine off, else the default
            // caption; only the first match shows.
            if (car.ParkingBrakeActive)
                DrawTextCentered(font, headerPos, "[ PARK ENGAGED ]", smallFont, cyan);
            else if (car.HandbrakeActive)
                DrawTextCentered(font, headerPos, "[ E-BRAKE ACTIVE ]", smallFont, amber);
            else if (car.BoostActive)
                DrawTextCentered(font, headerPos, ">> NITRO BOOST <<", smallFont, hot);
            else if (!car.EngineOn)
                DrawTextCentered(font, headerPos, "[ ENGINE OFF ]", smallFont, caption);
            else
                DrawTextCentered(font, headerPos, "DRIVE TELEMETRY", smallFont, caption);
        }

        // 6. Steering angle and Drift slip angle indicators
        DrawCarSteeringAndDrift(clusterPos, scale, alpha, car, cyan, ink, caption, amber, hot, glass, edge, font, fontNum);

        // 7. Roll, grade and rollover warnings
        DrawCarInclinometer(clusterPos, scale, alpha, car, cyan, ink, caption, amber, hot, font);
    }

    /// <summary>
    /// Eight-segment vertical bar centred on center, with a label above, a percentage below and a
    /// boost notice above the label; boostCol replaces activeCol for the fill while boosting.
    /// </summary>
    private void DrawCarPedalMeter(Vector2 center, float scale, float alpha, string label, float value, bool boost, Color activeCol, Color boostCol, Color glass, Color edge, Color caption, Color textCol, Font font, Font fontNum)
    {
        var barW = 12f * scale;
        var barH = 54f * scale;
        var x = center.X - barW * 0.5f;
        var y = center.Y - barH * 0.5f;

        var rect = new Rect2(x, y, barW, barH);
        // Only an outline is drawn here, no backing fill; unlit segments supply their own faint
        // fill.
        DrawRect(rect, edge, false, 1f);

        var segments = 8;
        var gap = 1.2f * scale;
        // (54 − 7 × 1.2) / 8 = 5.7 px per segment at scale 1.
        var segH = (barH - gap * (segments - 1)) / segments;
        var fillAmt = Mathf.Clamp(value, 0f, 1f);
        // Rounded lighting, so a value of 0.3 lights 2 of 8 segments.
        var litSegs = Mathf.RoundToInt(fillAmt * segments);
        var colour = boost ? boostCol : activeCol;

        for (var i = 0; i < segments; i++)
        {
            var segY = y + barH - (i + 1) * segH - i * gap;
            var segRect = new Rect2(x + 1.2f * scale, segY, barW - 2.4f * scale, segH);
            if (i < litSegs)
            {
                DrawRect(segRect, colour, filled: true);
            }
            else
            {
                DrawRect(segRect, new Color(glass.R, glass.G, glass.B, 0.35f * alpha), filled: true);
            }
        }

        if (font != null)
        {
            var labelFont = Mathf.RoundToInt(8.5f * scale);
            var valFont = Mathf.RoundToInt(10f * scale);
            DrawTextCentered(font, new Vector2(center.X, y - 7f * scale), label, labelFont, caption);
            // The percentage prints the unclamped value, so input outside 0–1 reads outside 0–100%
            // while the bar stays clamped.
            DrawTextCentered(fontNum ?? font, new Vector2(center.X, y + barH + 8f * scale), $"{value * 100f:0}%", valFont, textCol);
            if (boost)
            {
                DrawTextCentered(font, new Vector2(center.X, y - 16f * scale), "BOOST", labelFont, boostCol);
            }
        }
    }

    /// <summary>
    /// RPM dial on a fixed 0–6000 scale with amber and red zones from the car's shift-up and
    /// redline figures, a needle, and gear and RPM text in a centre cap.
    /// </summary>
    private void DrawCarTachometerDial(Vector2 center, float scale, float alpha, Car car, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var radius = 36f * scale;
        // In Godot's 2D space angles grow clockwise because Y points down, so starting at 135°
        // (lower left) and sweeping 270° ends at 405°, the lower right, leaving the gap at the
        // bottom.
        var startAngle = Mathf.DegToRad(135);
        var spanAngle = Mathf.DegToRad(270);
        var endAngle = startAngle + spanAngle;

        // Background track arc
        DrawCircle(center, radius, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.55f * alpha));
        DrawArc(center, radius, startAngle, endAngle, 40, new Color(edge.R, edge.G, edge.B, 0.65f * alpha), 1.5f * scale, true);
        DrawArc(center, radius - 3.5f * scale, startAngle, endAngle, 36, new Color(edge.R, edge.G, edge.B, 0.2f * alpha), 1f * scale, true);

        // Red and amber warning zone arcs on a 6000 RPM scale
        var maxRpm = 6000f;
        // A car reporting zero or less for either figure falls back to 5200 for redline and 4600
        // for shift-up.
        var redlineRpm = car.RedlineRpm > 0 ? car.RedlineRpm : 5200f;
        var amberRpm = car.ShiftUpRpm > 0 ? car.ShiftUpRpm : 4600f;

        // Red zone from redline to the end: 5200 / 6000 = 0.867 of the sweep puts its start at
        // 135° + 234° = 369°.
        var redlineFrac = Mathf.Clamp(redlineRpm / maxRpm, 0f, 1f);
        var redlineStart = startAngle + redlineFrac * spanAngle;
        DrawArc(center, radius - 1f * scale, redlineStart, endAngle, 16, new Color(hot.R, hot.G, hot.B, 0.85f * alpha), 2.5f * scale, true);

        // Amber fills from the shift-up point up to where red begins.
        var amberFrac = Mathf.Clamp(amberRpm / maxRpm, 0f, 1f);
        var amberStart = startAngle + amberFrac * spanAngle;
        DrawArc(center, radius - 1f * scale, amberStart, redlineStart, 12, new Color(amber.R, amber.G, amber.B, 0.65f * alpha), 2f * scale, true);

        // Ticks (0-6)
        var tickFont = Mathf.RoundToInt(7.5f * scale);
        // Major ticks every 1000 RPM labelled 0 to 6, with those at or past redline in hot; a
        // minor tick sits between each pair.
        for (var i = 0; i <= 6; i++)
        {
            var val = i * 1000f;
            var tickFrac = val / maxRpm;
            var tickAngle = startAngle + tickFrac * spanAngle;
            var dir = new Vector2(Mathf.Cos(tickAngle), Mathf.Sin(tickAngle));
            // With a 5200 redline only the 6 tick turns hot; a 4800 redline would colour 5 and 6.
            var isRedline = val >= redlineRpm;
            var tickCol = isRedline ? hot : ink;
            var innerPos = center + dir * radius;
            var outerPos = center + dir * (radius - 5f * scale);
            DrawLine(outerPos, innerPos, tickCol, 1.5f * scale, true);

            if (font != null)
            {
                var labelPos = center + dir * (radius - 10.5f * scale);
                DrawTextCentered(font, labelPos, $"{i}", tickFont, isRedline ? hot : caption);
            }

            // The last major tick has no half-step after it, since 6500 would be off the scale.
            if (i < 6)
            {
                var midVal = (i + 0.5f) * 1000f;
                var midFrac = midVal / maxRpm;
                var midAngle = startAngle + midFrac * spanAngle;
                var midDir = new Vector2(Mathf.Cos(midAngle), Mathf.Sin(midAngle));
                var midInner = center + midDir * radius;
                var midOuter = center + midDir * (radius - 3f * scale);
                DrawLine(midOuter, midInner, new Color(edge.R, edge.G, edge.B, 0.45f * alpha), 1f * scale, true);
            }
        }

        // Arc up to the current RPM
        var currentRpm = Mathf.Max(0f, _smoothRpm);
        // Smoothed RPM, floored at zero so the needle never swings past the start.
        var frac = Mathf.Clamp(currentRpm / maxRpm, 0f, 1f);
        // Under 1.5% of the scale (90 RPM) the active arc is skipped and only the needle shows.
        if (frac > 0.015f)
        {
            var activeEnd = startAngle + frac * spanAngle;
            var arcCol = currentRpm >= redlineRpm ? hot : currentRpm >= amberRpm ? amber : thrustGreen;
            // Segment count grows with the arc's length, 32 × frac with at least 6, so short arcs
            // stay smooth without wasting points.
            DrawArc(center, radius - 1.5f * scale, startAngle, activeEnd, Mathf.Max(6, Mathf.RoundToInt(32f * frac)), arcCol, 2.5f * scale, true);
        }

        // Engine needle
        var angle = startAngle + frac * spanAngle;
        // The needle runs from 10 px out to 3 px inside the rim, starting outside the centre cap.
        var dirN = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        var tip = center + dirN * (radius - 3f * scale);
        var tail = center + dirN * (10f * scale);
        var needleCol = currentRpm >= redlineRpm ? hot : ink;
        DrawLine(tail, tip, needleCol, 1.8f * scale, true);

        DrawCircle(tip, 1.5f * scale, currentRpm >= redlineRpm ? hot : thrustGreen);

        // Center cap & Gear readouts
        var capRadius = 14f * scale;
        DrawCircle(center, capRadius, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.9f * alpha));
        DrawArc(center, capRadius, 0f, Mathf.Pi * 2f, 24, edge, 1.2f * scale, true);

        if (font != null)
        {
            // Gear letter in order: parked shows P, negative gear R, engine off N, else the
            // number, so gear zero with the engine running shows "0".
            var gearStr = $"{car.Gear}";
            if (car.Parked)
                gearStr = "P";
            else if (car.Gear < 0)
                gearStr = "R";
            else if (!car.EngineOn)
                gearStr = "N";
            var gearCol = car.Parked ? cyan : car.Gear < 0 ? amber : !car.EngineOn ? caption : ink;
            DrawTextCentered(fontNum ?? font, center - new Vector2(0, 1 * scale), gearStr, Mathf.RoundToInt(15 * scale), gearCol);

            var rpmNumFont = Mathf.RoundToInt(8.5f * scale);
            // RPM number under the cap uses the smoothed value and turns hot from redline.
            DrawTextCentered(fontNum ?? font, center + new Vector2(0, 23f * scale), $"{currentRpm:0}", rpmNumFont, currentRpm >= redlineRpm ? hot : ink);
            DrawTextCentered(font, center + new Vector2(0, 31f * scale), "RPM x1k", Mathf.RoundToInt(6.5f * scale), caption);
        }
    }

    /// <summary>
    /// Speed dial on a fixed 0–140 km/h scale over the same 270° sweep as the tachometer, with a
    /// needle, the speed figure in a centre cap and a small status line beneath.
    /// </summary>
    private void DrawCarSpeedometerDial(Vector2 center, float scale, float alpha, Car car, Color cyan, Color ink, Color caption, Color amber, Color hot, Color thrustGreen, Color glassDeep, Color edge, Font font, Font fontNum)
    {
        var radius = 36f * scale;
        var startAngle = Mathf.DegToRad(135);
        var spanAngle = Mathf.DegToRad(270);
        var endAngle = startAngle + spanAngle;

        DrawCircle(center, radius, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.55f * alpha));
        DrawArc(center, radius, startAngle, endAngle, 40, new Color(edge.R, edge.G, edge.B, 0.65f * alpha), 1.5f * scale, true);
        DrawArc(center, radius - 3.5f * scale, startAngle, endAngle, 36, new Color(edge.R, edge.G, edge.B, 0.2f * alpha), 1f * scale, true);

        // Fixed scale; faster speeds pin the needle at the end of the sweep.
        var maxSpeed = 140f;
        // Forward speed as a magnitude converted from m/s, so reversing also moves the needle.
        var speedKmh = Mathf.Abs(car.ForwardSpeed) * 3.6f;

        // Ticks (0, 20, 40, 60, 80, 100, 120, 140)
        var tickFont = Mathf.RoundToInt(7f * scale);
        // Labelled ticks every 20 km/h from 0 to 140, with 100 and above in amber; minor ticks at
        // each 10 between them.
        for (var v = 0; v <= 140; v += 20)
        {
            var tickFrac = v / maxSpeed;
            var tickAngle = startAngle + tickFrac * spanAngle;
            var dir = new Vector2(Mathf.Cos(tickAngle), Mathf.Sin(tickAngle));
            var tickCol = v >= 100 ? amber : ink;
            var innerPos = center + dir * radius;
            var outerPos = center + dir * (radius - 5f * scale);
            DrawLine(outerPos, innerPos, tickCol, 1.5f * scale, true);

            if (font != null)
            {
                var labelPos = center + dir * (radius - 10.5f * scale);
                DrawTextCentered(font, labelPos, $"{v}", tickFont, v >= 100 ? amber : caption);
            }

            if (v < 140)
            {
                var midV = v + 10f;
                var midFrac = midV / maxSpeed;
                var midAngle = startAngle + midFrac * spanAngle;
                var midDir = new Vector2(Mathf.Cos(midAngle), Mathf.Sin(midAngle));
                var mInner = center + midDir * radius;
                var mOuter = center + midDir * (radius - 3f * scale);
                DrawLine(mOuter, mInner, new Color(edge.R, edge.G, edge.B, 0.45f * alpha), 1f * scale, true);
            }
        }

        // 70 km/h gives frac 0.5, putting the needle at 135° + 135° = 270°, straight up.
        var frac = Mathf.Clamp(speedKmh / maxSpeed, 0f, 1f);
        if (frac > 0.015f)
        {
            var activeEnd = startAngle + frac * spanAngle;
            // Arc is cyan below 70 km/h, amber from 70 and hot from 100.
            var arcCol = speedKmh >= 100f ? hot : speedKmh >= 70f ? amber : cyan;
            DrawArc(center, radius - 1.5f * scale, startAngle, activeEnd, Mathf.Max(6, Mathf.RoundToInt(32f * frac)), arcCol, 2.5f * scale, true);
        }

        var angle = startAngle + frac * spanAngle;
        var dirN = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        var tip = center + dirN * (radius - 3f * scale);
        var tail = center + dirN * (10f * scale);
        var needleCol = speedKmh >= 100f ? amber : ink;
        DrawLine(tail, tip, needleCol, 1.8f * scale, true);
        DrawCircle(tip, 1.5f * scale, cyan);

        var capRadius = 14f * scale;
        DrawCircle(center, capRadius, new Color(glassDeep.R, glassDeep.G, glassDeep.B, 0.9f * alpha));
        DrawArc(center, capRadius, 0f, Mathf.Pi * 2f, 24, edge, 1.2f * scale, true);

        if (font != null)
        {
            DrawTextCentered(fontNum ?? font, center - new Vector2(0, 1 * scale), $"{speedKmh:0}", Mathf.RoundToInt(14 * scale), ink);
            DrawTextCentered(font, center + new Vector2(0, 23f * scale), "KM/H", Mathf.RoundToInt(8 * scale), cyan);
            // The line under the unit shows REV in reverse, BOOST while boosting, otherwise the
            // signed forward speed in m/s.
            var gearTxt = car.Gear < 0 ? "REV" : car.BoostActive ? "BOOST" : $"{car.ForwardSpeed:0.0} M/S";
            var gearCol = car.Gear < 0 ? amber : car.BoostActive ? hot : caption;
            DrawTextCentered(font, center + new Vector2(0, 31f * scale), gearTxt, Mathf.RoundToInt(6.5f * scale), gearCol);
        }
    }

    /// <summary>
    /// Steering bar across the cluster centre: the filled area and diamond show smoothed requested
    /// turn, a ring shows the actual rack angle, with steering degrees above and a drift notice
    /// below.
    /// </summary>
    private void DrawCarSteeringAndDrift(Vector2 clusterPos, float scale, float alpha, Car car, Color cyan, Color ink, Color caption, Color amber, Color hot, Color glass, Color edge, Font font, Font fontNum)
    {
        var barW = 104f * scale;
        var halfW = barW * 0.5f;
        var barH = 8f * scale;
        // The 8-px bar sits 4 px above the cluster centre, between the header and the inclinometer
        // text.
        var y = clusterPos.Y - 4f * scale;

        var plate = new Rect2(clusterPos.X - halfW, y, barW, barH);
        DrawRect(plate, new Color(glass.R, glass.G, glass.B, 0.4f * alpha), filled: true);
        DrawRect(plate, edge, false, 1f);

        DrawLine(new Vector2(clusterPos.X, y - 2f * scale), new Vector2(clusterPos.X, y + barH + 2f * scale), cyan, 1.5f * scale, true);
        DrawLine(new Vector2(clusterPos.X - halfW, y), new Vector2(clusterPos.X - halfW, y + barH), edge, 1.5f * scale, true);
        DrawLine(new Vector2(clusterPos.X + halfW, y), new Vector2(clusterPos.X + halfW, y + barH), edge, 1.5f * scale, true);

        // Requested turn fill
        var requested = Mathf.Clamp(_smoothRequestedTurn, -1f, 1f);
        // Requested turn maps linearly across the 104-px bar: 0.5 puts the diamond 26 px right of
        // centre at scale 1.
        var reqX = clusterPos.X + requested * halfW;
        // Below ±0.02 the fill is skipped, leaving the diamond at centre.
        if (Mathf.Abs(requested) > 0.02f)
        {
            var barLeft = Mathf.Min(clusterPos.X, reqX);
            var barWidthAhead = Mathf.Abs(reqX - clusterPos.X);
            var barRect = new Rect2(barLeft, y + 1f * scale, barWidthAhead, barH - 2f * scale);
            DrawRect(barRect, new Color(cyan.R, cyan.G, cyan.B, 0.35f * alpha), filled: true);
        }

        // Steering angle indicator marker
        var mY = y + barH * 0.5f;
        var diamond = 4f * scale;
        Vector2[] marker =
        [
            new Vector2(reqX, mY - diamond),
            new Vector2(reqX + diamond, mY),
            new Vector2(reqX, mY + diamond),
            new Vector2(reqX - diamond, mY),
        ];
        DrawColoredPolygon(marker, cyan, null, null);
        DrawPolyline(marker, ink, 1f * scale, true);
        DrawLine(marker[3], marker[0], ink, 1f * scale, true);

        // Actual rack / wheel angle indicator
        var wheelPos = Mathf.Clamp(-car.RackAngle / Mathf.DegToRad(car.MaxSteerAngle), -1f, 1f);
        // wheelPos above divides the negated rack angle by the maximum steer angle converted to
        // radians: with a 35° maximum, a rack of −0.305 rad (−17.5°) gives 0.5, so the ring sits
        // 26 px right of centre.
        var actX = clusterPos.X + wheelPos * halfW;
        var ring = new Vector2(actX, mY);
        DrawArc(ring, 3f * scale, 0f, Mathf.Pi * 2f, 12, ink, 1.2f * scale, true);

        if (font != null)
        {
            var smallName = Mathf.RoundToInt(8.5f * scale);
            // Steering angle degrees text
            var steerDeg = car.SteerAngleDegrees;
            // Dead band of 0.6°; otherwise the side with an arrow, e.g. −8 reads "◀ STEER L 8.0°".
            var steerText = Mathf.Abs(steerDeg) < 0.6f ? "STEER 0°" : steerDeg > 0f ? $"STEER R {steerDeg:0.0}° ▶" : $"◀ STEER L {-steerDeg:0.0}°";
            DrawTextCentered(fontNum ?? font, new Vector2(clusterPos.X, y - 9f * scale), steerText, smallName, ink);

            // Drift slip angle indicator
            var slip = _smoothSlipAngle;
            // The value is forward speed converted to km/h, so the drift notice needs more than 12
            // km/h.
            var mph = Mathf.Abs(car.ForwardSpeed) * 3.6f;
            // Drift shows once the smoothed slip passes 6° above that speed and turns hot beyond
            // 18°; a positive slip reads as drift to the right.
            if (Mathf.Abs(slip) > 6f && mph > 12f)
            {
                var driftCol = Mathf.Abs(slip) > 18f ? hot : amber;
                var driftStr = slip > 0f ? $"DRIFT R {Mathf.Abs(slip):0}° ▶▶" : $"◀◀ DRIFT L {Mathf.Abs(slip):0}°";
                DrawTextCentered(font, new Vector2(clusterPos.X, y + barH + 9f * scale), driftStr, smallName, driftCol);
            }
        }
    }

    private void DrawCarInclinometer(Vector2 clusterPos, float scale, float alpha, Car car, Color cyan, Color ink, Color caption, Color amber, Color hot, Font font)
    {
        if (font == null) return;

        var smallFont = Mathf.RoundToInt(8f * scale);
        var infoY = clusterPos.Y + 28f * scale;

        var pDeg = Mathf.RadToDeg(car.PitchAngle);
        var rDeg = Mathf.RadToDeg(car.RollAngle);
        // Dead band of 0.6° on both readings; a positive pitch is labelled CLIMB and a negative
        // one DESC.
        var pitchStr = pDeg >= 0.6f ? $"GRADE +{pDeg:0.0}° (CLIMB)" : pDeg <= -0.6f ? $"GRADE {pDeg:0.0}° (DESC)" : $"GRADE 0°";
        var rollStr = rDeg >= 0.6f ? $"ROLL R {rDeg:0.0}°" : rDeg <= -0.6f ? $"ROLL L {-rDeg:0.0}°" : $"ROLL 0°";

        // Rollover warning if heavily leaned over
        if (Mathf.Abs(rDeg) > 28f)
        {
            // Beyond 28° of roll either way the caution replaces the grade and roll text, its
            // alpha pulsing between 0.2 and 1.0 of hot's at 31.5 radians per second of phase.
            var pulse = 0.6f + 0.4f * Mathf.Sin(_pulse * 7f);
            var dangerColor = new Color(hot.R, hot.G, hot.B, hot.A * pulse);
            DrawTextCentered(font, new Vector2(clusterPos.X, infoY), "! ROLLOVER CAUTION !", smallFont, dangerColor);
        }
        else
        {
            DrawTextCentered(font, new Vector2(clusterPos.X, infoY), pitchStr + "   " + rollStr, smallFont, caption);
        }
    }

    private void DrawTextCentered(Font font, Vector2 center, string text, int fontSize, Color color)
    {
        // Readability floor: no HUD text goes below MinText.
        fontSize = Mathf.Max(fontSize, MinText);
        // The string is measured at the already-floored size, so centring matches what is drawn;
        // e.g. a request for 7 px is drawn and measured at 11.
        var strSize = font.GetStringSize(text, alignment: HorizontalAlignment.Left, fontSize: fontSize);
        // DrawString positions by baseline, so dropping it by 35% of the string height puts the
        // text's visual middle near center.Y.
        var drawPos = new Vector2(center.X - strSize.X * 0.5f, center.Y + strSize.Y * 0.35f);
        // A 2-px dark outline at 75% of the text's own alpha is drawn first, so the fill lands on
        // top of it and fades with it.
        DrawStringOutline(font, drawPos, text, fontSize: fontSize, modulate: new Color(0.0f, 0.03f, 0.05f, 0.75f * color.A), size: 2);
        DrawString(font, drawPos, text, fontSize: fontSize, modulate: color);
    }

    /// <summary>
    /// Pitch ladder rungs every 10° from +90 to −90, skipping zero since the horizon wings mark
    /// level; positive entries are drawn as solid climb rungs, negative as split dive rungs.
    /// </summary>
    private readonly static float[] LadderRungs = [10f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f, -10f, -20f, -30f, -40f, -50f, -60f, -70f, -80f, -90f];
}
