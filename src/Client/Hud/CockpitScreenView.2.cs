/*
 * Draws live instrument faces for a vehicle's cockpit screen on a control that fills its parent
 * and takes no mouse input. Each frame _Process eases the shown speed and, for a car, the dial
 * speed and revs toward the vehicle's current values, then queues a redraw. _Draw paints a shared
 * background and frame, then picks one drawing routine from the vehicle's runtime type and the
 * screen's role. Those routines share the layout helpers Title, Meter, Bar, UprightBar, Dial and
 * Text, which scale every size from the control's current size. RoleFor gives each screen in a
 * group its role, which is then fixed through ScreenRole.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud
{
    /// <summary>
    /// STYLIZED LIVE INSTRUMENTS for the cockpit screens. Each instrument owns role
    /// that never changes: aircraft get SYSTEMS / FLIGHT / HEIGHT, the car gets two
    /// dials.
    /// </summary>
    public sealed partial class CockpitScreenView : Control
    {
        /// <summary>
        /// A car draws its two dials whatever role it holds, and RoleFor hands out only Flight,
        /// Systems, Altitude and Lie.
        /// </summary>
        public enum Role { Flight, Systems, Altitude, Lie, Dials }

        /// <summary>
        /// Both properties must be set when the view is created, and _Draw picks its routine from
        /// the pair.
        /// </summary>
        public required Vehicle Vehicle { get; init; }
        public required Role ScreenRole { get; init; }

        /// <summary>The role a screen takes from its vehicle type and its place in the group.</summary>
        public static Role RoleFor(Vehicle vehicle, int index, int count) => count switch
        {
            1 => Role.Flight,
            2 => index == 0 ? Role.Flight : Role.Systems,
            _ => index switch { 0 => Role.Systems, 1 => Role.Flight, 2 => vehicle is Boat ? Role.Lie : Role.Altitude, _ => Role.Systems },
        };

        /// <summary>
        /// Fonts are resolved in _Ready; while either is null, _Draw paints nothing.
        /// </summary>
        private Font _label;
        private Font _numbers;
        /// <summary>
        /// Smoothed length of Vehicle.Motion, kept in the same units and turned to km/h only when
        /// shown.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Car-only smoothed values: dial speed already in km/h, and engine revs in raw RPM.
        /// </summary>
        private float _dialSpeed;
        private float _dialRpm;
        /// <summary>
        /// Godot's 2D Y axis points down, so angles grow clockwise; 135° is lower left and 135° +
        /// 270° = 405° (45°) is lower right, which leaves the gap at the bottom and puts the
        /// halfway mark straight up at 270°.
        /// </summary>
        private const float DialStart = 2.3561945f;   // 135 degrees, measured from +X
        private const float DialSweep = 4.712389f;      // 270 degrees, the instrument sweep

        public override void _Ready()
        {
            UiKit.Fill(this);
            MouseFilter = MouseFilterEnum.Ignore;
            _label = UiKit.FontUiBold ?? UiKit.FontHud;
            _numbers = HoloStyle.FontNumeric ?? _label;
        }

        public override void _Process(double delta)
        {
            // Frame-rate independent easing: at 60 fps, delta 1/60 gives 1 − e^−0.2 ≈ 0.18 of the
            // remaining gap per frame, and any frame rate covers the same share per second.
            float blend = 1f - Mathf.Exp(-(float)delta * 12f);
            // Motion's length is the full 3D speed, so the craft readout includes climb and
            // sideslip.
            _speed = Mathf.Lerp(_speed, Vehicle.Motion.Length(), blend);
            if (Vehicle is Car car)
            {
                // Forward speed is made positive, so reversing turns the needle up as well; ×3.6
                // turns m/s into km/h, so 25 m/s reads 90.
                _dialSpeed = Mathf.Lerp(_dialSpeed, Mathf.Abs(car.ForwardSpeed) * 3.6f, blend);
                // Revs ease faster than speed (rate 18, ≈ 0.26 per frame at 60 fps), so the needle
                // follows the engine closely.
                _dialRpm = Mathf.Lerp(_dialRpm, car.EngineRpm, 1f - Mathf.Exp(-(float)delta * 18f));
            }
            QueueRedraw();
        }

        private static readonly Color Back = new(0.012f, 0.045f, 0.055f, 1f);
        private static readonly Color Ok = new(0.38f, 0.92f, 0.76f, 1f);
        private static readonly Color Warn = HoloStyle.Amber;
        private static readonly Color Alarm = new(1f, 0.42f, 0.34f, 1f);

        public override void _Draw()
        {
            // Skips drawing until _Ready has set the fonts, and once the vehicle has been freed.
            if (_label == null || _numbers == null || !GodotObject.IsInstanceValid(Vehicle))
                return;
            Vector2 size = Size;
            DrawRect(new Rect2(Vector2.Zero, size), Back);
            // Inset 2 px so the 2 px outline sits fully inside the control.
            DrawRect(new Rect2(Vector2.One * 2.0f, size - Vector2.One * 4.0f), new Color(HoloStyle.Cyan, 0.35f), false, 2.0f);

            // Each type's role-guarded cases come before its bare case; in the other order the
            // bare case would catch every screen of that type.
            switch (Vehicle)
            {
                case Craft craft when ScreenRole == Role.Systems:
                    DrawCraftSystems(size, craft);
                    return;
                case Craft craft when ScreenRole == Role.Altitude:
                    DrawCraftAltitude(size, craft);
                    return;
                case Craft craft:
                    DrawCraftFlight(size, craft);
                    return;
                case Car car:
                    DrawCarDials(size, car);
                    return;
                case Helicopter heli when ScreenRole == Role.Systems:
                    DrawHeliSystems(size, heli);
                    return;
                case Helicopter heli when ScreenRole == Role.Altitude:
                    DrawHeliAltitude(size, heli);
                    return;
                case Helicopter heli:
                    DrawHeliFlight(size, heli);
                    return;
                case Boat boat when ScreenRole == Role.Systems:
                    // The label goes running, then starting, then off; only a running engine turns
                    // it to the OK colour.
                    DrawSystems(size, boat, boat.EngineOn ? "ENGINES" : boat.Starting ? "STARTING" : "ENGINES OFF", boat.EngineOn);
                    return;
                case Boat boat when ScreenRole == Role.Lie:
                    DrawBoatLie(size, boat);
                    return;
                case Boat boat:
                    DrawBoatHelm(size, boat);
                    return;
            }
        }

        /// <summary>A holographic speed readout with a redline bar.</summary>
        private void DrawCraftFlight(Vector2 size, Craft craft)
        {
            Title(size, "SPEED");
            // Shown in km/h with no decimals, taken from the smoothed speed.
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.45f), $"{_speed * 3.6f:0}", size.Y * 0.47f, HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.68f), "KM/H", size.Y * 0.12f, HoloStyle.Caption);
            // Bar fill is speed as a share of boost top speed, held to 0..1; the cruise tick sits
            // at MaxCruiseSpeed / MaxBoostSpeed, e.g. 0.6 when cruise is 60% of boost.
            float fraction = Mathf.Clamp(_speed / craft.MaxBoostSpeed, 0f, 1f);
            float cruise = craft.MaxCruiseSpeed / craft.MaxBoostSpeed;
            // The bar turns to the alarm colour only above 102% of cruise speed, so speed that
            // hovers at the cruise limit does not flicker it.
            Bar(new Rect2(size.X * 0.08f, size.Y * 0.78f, size.X * 0.84f, size.Y * 0.05f), fraction,
                _speed > craft.MaxCruiseSpeed * 1.02f ? Alarm : HoloStyle.Cyan, cruise);
            // Cloaking wins over surge; surge shows once Boost passes 0.05.
            string engine = craft.Cloaked ? "CLOAKED" : craft.Boost > 0.05f ? "FIELD SURGE" : "CRUISE";
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.91f), engine,
                size.Y * 0.125f, craft.Cloaked ? HoloStyle.Cyan : craft.Boost > 0.05f ? Alarm : HoloStyle.Caption);
        }

        /// <summary>Power state, the two things the pilot actually chooses to spend, and the body.</summary>
        private void DrawCraftSystems(Vector2 size, Craft craft)
        {
            Title(size, "SYSTEMS");
            Meter(size, 0.17f, "HULL", HullFraction(craft));
            Meter(size, 0.39f, "FUEL", FuelFraction(craft));
            // The field meter reads zero unless power is fully running, so a waking craft shows an
            // empty field.
            Meter(size, 0.61f, "FIELD", craft.Power == Craft.PowerState.Running ? craft.FieldStrength : 0f);
            string state = craft.Power switch
            {
                Craft.PowerState.Waking => "WAKING",
                Craft.PowerState.Running => craft.Cloaked ? "RUNNING  CLOAKED" : "RUNNING",
                _ => "DORMANT",
            };
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.90f), state,
                size.Y * 0.11f, craft.Power == Craft.PowerState.Running ? Ok : HoloStyle.Caption);
        }

        /// <summary>Height measured directly above the ground, against the field's ceiling.</summary>
        private void DrawCraftAltitude(Vector2 size, Craft craft)
        {
            Title(size, "HEIGHT");
            // World Y is shown as height above the sea and plotted in the column;
            // HeightAboveGround gives the large number.
            float altitude = craft.GlobalPosition.Y;
            float ceiling = craft.MaxCeilingMetres;
            float room = ceiling - altitude;
            // The column runs from 18% to 88% of the screen height; its top stands for the ceiling
            // and its bottom for zero.
            Rect2 column = new(size.X * 0.07f, size.Y * 0.18f, size.X * 0.07f, size.Y * 0.70f);
            DrawRect(column, new Color(HoloStyle.Cyan, 0.55f), false, 2.0f);

            // The last stretch below the ceiling.
            float bandHeight = 300.0f / ceiling * column.Size.Y;
            DrawRect(new Rect2(column.Position, new Vector2(column.Size.X, bandHeight)), new Color(Alarm, 0.3f));

            // Screen Y grows downward, so the marker is measured up from the column's bottom;
            // halfway to the ceiling lands mid-column, and heights outside 0..ceiling stick to the
            // ends.
            float position = column.End.Y - Mathf.Clamp(altitude / ceiling, 0f, 1f) * column.Size.Y;
            // The marker's colour follows field strength: below 0.5 alarm, below 0.98 warning,
            // otherwise OK.
            Color marker = craft.FieldStrength < 0.5f ? Alarm : craft.FieldStrength < 0.98f ? Warn : Ok;
            DrawLine(new Vector2(column.Position.X - 10.0f, position),
                new Vector2(column.End.X + 10.0f, position), marker, 5.0f);

            float x = size.X * 0.57f;
            Text(_numbers, new Vector2(x, size.Y * 0.36f), $"{craft.HeightAboveGround:0}", size.Y * 0.30f,
                craft.HeightAboveGround < 3.5f ? Warn : HoloStyle.Ink);
            Text(_label, new Vector2(x, size.Y * 0.53f), "M OVER GROUND", size.Y * 0.095f, HoloStyle.Caption);
            Text(_numbers, new Vector2(x, size.Y * 0.67f), $"{altitude:0} M", size.Y * 0.16f, HoloStyle.Ink);
            Text(_label, new Vector2(x, size.Y * 0.77f), "ABOVE THE SEA", size.Y * 0.09f, HoloStyle.Caption);
            // Remaining room is floored at 0 for display; under 150 m it shows the alarm colour
            // and under 400 m the warning colour.
            Text(_label, new Vector2(x, size.Y * 0.90f), $"CEILING IN {Mathf.Max(0f, room):0} M", size.Y * 0.105f,
                room < 150.0f ? Alarm : room < 400.0f ? Warn : HoloStyle.Caption);
        }

        private void DrawCarDials(Vector2 size, Car car)
        {
            // The radius fits both limits: under 44% of the height and under 27% of the width, so
            // two dials sit side by side.
            float radius = Mathf.Min(size.Y * 0.44f, size.X * 0.27f);
            float y = size.Y * 0.5f;
            string[] kmh = { "0", "20", "40", "60", "80", "100", "120", "140" };
            // The scale runs to 140 km/h, so 70 km/h gives 0.5 and points the needle straight up;
            // −1 means no red arc.
            Dial(new Vector2(size.X * 0.235f, y), radius, _dialSpeed / 140.0f, kmh, -1.0f,
                $"{_dialSpeed:0}", "KM/H");
            string[] rpm = { "0", "1", "2", "3", "4", "5", "6" };
            // A missing or zero redline falls back to 5200 RPM, which on the 6000 RPM scale starts
            // the red arc at 0.867 of the sweep.
            float redline = car.RedlineRpm > 0.0f ? car.RedlineRpm : 5200.0f;
            Dial(new Vector2(size.X * 0.765f, y), radius, _dialRpm / 6000.0f, rpm,
                redline / 6000.0f, $"{_dialRpm / 1000.0f:0.0}", "RPM x1000");

            // The gear, down the middle between the two dials.
            string gear = car.Parked ? "P" : car.Gear < 0 ? "R" : !car.EngineOn ? "N" : $"{car.Gear}";
            Color gearInk = car.Parked ? HoloStyle.Cyan : car.Gear < 0 ? Warn : !car.EngineOn ? HoloStyle.Caption : HoloStyle.Ink;
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.30f), gear, size.Y * 0.30f, gearInk);

            // Fuel and body condition.
            float fuel = FuelFraction(car);
            float body = HullFraction(car);
            // The two gauges sit on either side of the centre line, and their captions at 0.4625
            // and 0.5375 are the centres of the bars.
            UprightBar(new Rect2(size.X * 0.445f, size.Y * 0.50f, size.X * 0.035f, size.Y * 0.30f), fuel,
                fuel < 0.1f ? Alarm : fuel < 0.25f ? Warn : Ok);
            UprightBar(new Rect2(size.X * 0.52f, size.Y * 0.50f, size.X * 0.035f, size.Y * 0.30f), body,
                body < 0.25f ? Alarm : body < 0.5f ? Warn : Ok);
            Text(_label, new Vector2(size.X * 0.4625f, size.Y * 0.88f), "FUEL", size.Y * 0.07f, HoloStyle.Caption);
            Text(_label, new Vector2(size.X * 0.5375f, size.Y * 0.88f), "BODY", size.Y * 0.07f, HoloStyle.Caption);
        }

        /// <summary>A round instrument: face, redline arc, ticks, needle and reading.</summary>
        private void Dial(Vector2 centre, float radius, float value, string[] labels, float redFrom, string reading, string unit)
        {
            // Clamped to 1.05 so an over-range reading pushes the needle 5% (13.5°) past the last
            // mark rather than around the dial.
            value = Mathf.Clamp(value, 0.0f, 1.05f);
            DrawCircle(centre, radius, new Color(0.02f, 0.06f, 0.075f, 1f));
            DrawArc(centre, radius - 2.0f, 0.0f, Mathf.Tau, 64, new Color(HoloStyle.Cyan, 0.55f), 3.0f, true);
            // A negative redFrom skips the red arc; otherwise the arc runs from that share of the
            // sweep to the end of the scale.
            if (redFrom >= 0.0f)
                DrawArc(centre, radius * 0.88f, DialStart + redFrom * DialSweep, DialStart + DialSweep,
                    24, Alarm, radius * 0.07f, true);

            // Major ticks take the scale's labels; the halving marks between them are minors.
            int steps = labels.Length - 1;
            for (int i = 0; i <= steps; ++i)
            {
                float angle = DialStart + DialSweep * i / steps;
                Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle));
                DrawLine(centre + direction * radius * 0.8f, centre + direction * radius * 0.94f, HoloStyle.Ink, 3.0f, true);
                Text(_numbers, centre + direction * radius * 0.66f, labels[i], radius * 0.17f, HoloStyle.Ink);
                // The last major tick has no gap after it, so no minor tick is drawn there.
                if (i < steps)
                {
                    float mid = angle + DialSweep / steps * 0.5f;
                    Vector2 m = new(Mathf.Cos(mid), Mathf.Sin(mid));
                    DrawLine(centre + m * radius * 0.86f, centre + m * radius * 0.94f, new Color(HoloStyle.Caption, 0.8f), 2.0f, true);
                }
            }

            // The needle angle uses the same mapping as the ticks, so a value of 2/7 on the speed
            // dial lands on the 40 label.
            float hand = DialStart + DialSweep * value;
            Vector2 needle = new(Mathf.Cos(hand), Mathf.Sin(hand));
            // The needle turns to the alarm colour once it reaches the red arc's start; with no
            // arc it never does.
            bool redline = redFrom >= 0.0f && value >= redFrom;
            DrawLine(centre - needle * radius * 0.12f, centre + needle * radius * 0.84f,
                redline ? Alarm : Warn, 5.0f, true);
            DrawCircle(centre, radius * 0.07f, HoloStyle.Ink);
            // Reading and unit sit below the hub, where the open bottom of the sweep leaves space.
            Text(_numbers, centre + new Vector2(0.0f, radius * 0.42f), reading, radius * 0.30f, HoloStyle.Ink);
            Text(_label, centre + new Vector2(0.0f, radius * 0.68f), unit, radius * 0.13f, HoloStyle.Caption);
        }

        private void UprightBar(Rect2 track, float value, Color colour)
        {
            DrawRect(track, new Color(1f, 1f, 1f, 0.1f));
            // Fills from the bottom up; a value of 0.25 on a 120 px track fills the lowest 30 px.
            float filled = track.Size.Y * Mathf.Clamp(value, 0f, 1f);
            DrawRect(new Rect2(track.Position.X, track.End.Y - filled, track.Size.X, filled), colour);
            DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), false, 2.0f);
        }

        /// <summary>Airspeed, with heading decoded from the nose.</summary>
        private void DrawHeliFlight(Vector2 size, Helicopter heli)
        {
            Title(size, "AIRSPEED");
            // Speed along the nose (−Z is Godot's forward), made positive so flying backwards also
            // reads as speed; sideways and vertical motion are left out.
            float speed = Mathf.Abs(-heli.GlobalBasis.Z.Dot(heli.Motion)) * 3.6f;
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.47f), $"{speed:0}",
                size.Y * 0.47f, speed > 280.0f ? Alarm : speed > 220.0f ? Warn : HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.74f), "KM/H", size.Y * 0.12f, HoloStyle.Caption);
            // Atan2 gives −180..180 degrees; adding 360 and wrapping with PosMod keeps it in
            // 0..360, and the 000 format pads 7 to "007".
            float heading = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(-heli.GlobalBasis.Z.X, heli.GlobalBasis.Z.Z)) + 360f, 360f);
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.90f), $"HDG {heading:000}°",
                size.Y * 0.125f, HoloStyle.Cyan);
        }

        /// <summary>Height above ground, and the vertical speed that moves it.</summary>
        private void DrawHeliAltitude(Vector2 size, Helicopter heli)
        {
            Title(size, "RADAR ALT");
            float height = heli.HeightAboveGround;
            // Below 9.9 m one decimal is shown, so low hover shows changes a whole-metre readout
            // would hide.
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.42f), height < 9.9f ? $"{height:0.0}" : $"{height:0}",
                size.Y * 0.40f, height < 3.5f ? Alarm : height < 10.0f ? Warn : HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.67f), "M OVER GROUND", size.Y * 0.095f, HoloStyle.Caption);
            float vertical = heli.Motion.Y;
            // Drift within ±0.4 m/s shows no arrow; the format writes an explicit sign, and
            // exactly zero shows as 0.0.
            string arrow = vertical > 0.4f ? "▲ " : vertical < -0.4f ? "▼ " : "";
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.87f), $"{arrow}{vertical:+0.0;-0.0;0.0} M/S",
                size.Y * 0.14f, vertical < -6.0f ? Alarm : vertical < -3.0f ? Warn : HoloStyle.Ink);
        }

        /// <summary>Rotor speed, hull and fuel.</summary>
        private void DrawHeliSystems(Vector2 size, Helicopter heli)
        {
            Title(size, "SYSTEMS");
            // Rotor RPM is clamped to 0..1 and read as a share of full speed.
            Meter(size, 0.17f, "ROTOR", Mathf.Clamp(heli.Rpm, 0.0f, 1.0f));
            Meter(size, 0.39f, "HULL", HullFraction(heli));
            Meter(size, 0.61f, "FUEL", FuelFraction(heli));
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.91f), heli.EngineOn ? "ENGINE RUNNING" : "ENGINE OFF",
                size.Y * 0.11f, heli.EngineOn ? Ok : HoloStyle.Caption);
        }

        /// <summary>Forward speed in knots and the throttle lever, on one ruled track.</summary>
        private void DrawBoatHelm(Vector2 size, Boat boat)
        {
            Title(size, "HELM");
            // ×1.9438 turns m/s into knots: 10 m/s shows 19. Forward speed is made positive, and
            // the label tells astern below −0.3 m/s.
            float knots = Mathf.Abs(boat.ForwardSpeed) * 1.9438f;
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.45f), $"{knots:0}", size.Y * 0.40f, HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.68f), boat.ForwardSpeed < -0.3f ? "KNOTS ASTERN" : "KNOTS",
                size.Y * 0.095f, HoloStyle.Caption);
            // Lever: centre is neutral, ahead fills to the right, astern to the left.
            float lever = Mathf.Clamp(boat.Lever, -1f, 1f);
            Rect2 track = new(size.X * 0.08f, size.Y * 0.77f, size.X * 0.84f, size.Y * 0.05f);
            DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), false, 2.0f);
            float centre = track.Position.X + track.Size.X * 0.5f;
            DrawLine(new Vector2(centre, track.Position.Y - 6), new Vector2(centre, track.End.Y + 6), HoloStyle.Caption, 2.0f);
            Color ink = lever < 0.0f ? Warn : boat.BoostActive ? Alarm : Ok;
            // Half the track on each side of centre stands for full lever travel, so −0.5 on a 400
            // px track gives −100.
            float filled = lever * track.Size.X * 0.5f;
            // Rect2 needs a positive width, so a negative fill starts at centre + filled and uses
            // −filled as its width.
            DrawRect(filled >= 0.0f ? new Rect2(centre, track.Position.Y + 3, filled, track.Size.Y - 6)
                : new Rect2(centre + filled, track.Position.Y + 3, -filled, track.Size.Y - 6), ink);
            // Max with 1 keeps the divisor positive, so a zero MaxRpm cannot divide by zero.
            float revs = boat.EngineRpm / Mathf.Max(boat.Profile.MaxRpm, 1.0f);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.91f), $"{boat.EngineRpm:0} RPM", size.Y * 0.10f,
                revs > 0.9f ? Alarm : HoloStyle.Caption);
        }

        /// <summary>Roll, pitch and the clearance under the keel.</summary>
        private void DrawBoatLie(Vector2 size, Boat boat)
        {
            Title(size, "LIE");
            float roll = Mathf.RadToDeg(boat.RollAngle);
            float pitch = Mathf.RadToDeg(boat.PitchAngle);
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.30f), $"{roll:+0;-0;0}°", size.Y * 0.20f,
                Mathf.Abs(roll) > 25.0f ? Alarm : Mathf.Abs(roll) > 12.0f ? Warn : HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.44f), "HEEL", size.Y * 0.075f, HoloStyle.Caption);
            Text(_numbers, new Vector2(size.X * 0.5f, size.Y * 0.60f), $"{pitch:+0;-0;0}°", size.Y * 0.20f, HoloStyle.Ink);
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.74f), "TRIM", size.Y * 0.075f, HoloStyle.Caption);
            float depth = boat.DepthUnderKeel;
            // Infinite depth means no bottom found and reads as deep water; over 30 m the exact
            // figure is hidden. Infinity also falls through to the plain caption colour.
            string under = float.IsInfinity(depth) ? "DEEP WATER" : depth > 30.0f ? "UNDER KEEL >30 M" : $"UNDER KEEL {depth:0.0} M";
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.90f), under, size.Y * 0.095f,
                depth < 1.0f ? Alarm : depth < 2.5f ? Warn : HoloStyle.Caption);
        }

        /// <summary>Engines, hull and fuel.</summary>
        private void DrawSystems(Vector2 size, Vehicle vehicle, string state, bool running)
        {
            Title(size, "SYSTEMS");
            // The two meters sit higher and further apart than the three-meter layouts, since
            // there is no third row.
            Meter(size, 0.2f, "HULL", HullFraction(vehicle));
            Meter(size, 0.48f, "FUEL", FuelFraction(vehicle));
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.88f), state, size.Y * 0.12f, running ? Ok : HoloStyle.Caption);
        }

        /// <summary>
        /// Health is read as a 0..1 share and held to that range, so overflow or negative health
        /// still draws a valid bar.
        /// </summary>
        private static float HullFraction(Vehicle vehicle) => Mathf.Clamp(vehicle.Record.Health, 0.0f, 1.0f);
        private static float FuelFraction(Vehicle vehicle)
        {
            float capacity = vehicle.Record.Spec.FuelCapacity;
            // A tank capacity of zero or less reads as full, so vehicles without a tank show 100%
            // and never divide by zero.
            return capacity > 0.0f ? Mathf.Clamp(vehicle.Record.Fuel / capacity, 0.0f, 1.0f) : 1.0f;
        }

        private void Title(Vector2 size, string text)
        {
            Text(_label, new Vector2(size.X * 0.5f, size.Y * 0.08f), text, size.Y * 0.10f, HoloStyle.Caption);
        }

        private void Meter(Vector2 size, float y, string label, float value)
        {
            // Shared thresholds: 0.2 shows alarm, 0.3 warning, 0.6 OK.
            Color ink = value < 0.25f ? Alarm : value < 0.5f ? Warn : Ok;
            float top = size.Y * y;
            float readingY = top + size.Y * 0.105f;
            DrawString(_label, new Vector2(size.X * 0.07f, readingY), label, HorizontalAlignment.Left, -1f,
                Mathf.RoundToInt(size.Y * 0.105f), HoloStyle.Caption);
            string readout = $"{value * 100f:0}%";
            int height = Mathf.RoundToInt(size.Y * 0.16f);
            // The percentage is measured at its font size and then placed so it ends at 93% of the
            // width, right-aligned against the label.
            float width = _numbers.GetStringSize(readout, HorizontalAlignment.Left, -1f, height).X;
            DrawString(_numbers, new Vector2(size.X * 0.93f - width, readingY), readout,
                HorizontalAlignment.Left, -1f, height, ink);
            Bar(new Rect2(size.X * 0.07f, top + size.Y * 0.135f, size.X * 0.86f, size.Y * 0.07f), value, ink);
        }

        /// <summary>
        /// A negative tick, the default, draws no marker; a tick of 0..1 draws a short line across
        /// the track at that share.
        /// </summary>
        private void Bar(Rect2 track, float value, Color colour, float tick = -1.0f)
        {
            DrawRect(track, new Color(1f, 1f, 1f, 0.1f));
            DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * Mathf.Clamp(value, 0f, 1f), track.Size.Y)), colour);
            DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), false, 2.0f);
            if (tick >= 0.0f)
            {
                float x = track.Position.X + track.Size.X * tick;
                DrawLine(new Vector2(x, track.Position.Y - 6), new Vector2(x, track.End.Y + 6), HoloStyle.Caption, 2.0f);
            }
        }

        private void Text(Font font, Vector2 centre, string text, float pixels, Color colour)
        {
            // Sizes are rounded to whole pixels and never go below 8, so very small screens still
            // get readable text.
            int height = Mathf.Max(Mathf.RoundToInt(pixels), 8);
            Vector2 extent = font.GetStringSize(text, HorizontalAlignment.Left, -1f, height);
            // Centres the string on the given point: half the measured width goes left, and the
            // baseline drops 35% of the line height so the glyphs sit about level with the centre.
            Vector2 origin = new(centre.X - extent.X * 0.5f, centre.Y + extent.Y * 0.35f);
            DrawString(font, origin, text, HorizontalAlignment.Left, -1f, height, colour);
        }
    }
}
