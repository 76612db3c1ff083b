/*
 * Draws one cockpit instrument screen for the vehicle it is bound to. The Vehicle and ScreenRole
 * are set once at creation, and RoleFor can pick the role from the screen's index and the number
 * of screens. While processing runs, _Process eases the shown speed, car dial speed and RPM toward
 * the vehicle's live values and asks for a redraw. _Draw then paints the background and border and
 * chooses a painter by vehicle type and role. Each painter builds its layout from fractions of the
 * control's size using the shared helpers Title, Text, Meter, Bar, UprightBar and Dial.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// One cockpit screen and what the pilot reads on it: speed on one
/// screen, systems on another, and the dials on a car's dashboard.
/// </summary>
public sealed partial class CockpitScreenView : Control
{
    /// <summary>
    /// The kind of readout a screen shows; each vehicle type reads it in its own way in _Draw, and
    /// roles a vehicle has no painter for fall back to that vehicle's default page.
    /// </summary>
    public enum Role
    {
        Flight,
        Systems,
        Altitude,
        Lie,
        Dials,
    }

    /// <summary>
    /// The near-black panel fill, and the green, amber and red used for good, caution and alarm
    /// readings.
    /// </summary>
    static readonly Color Back = new(0.012f, 0.045f, 0.055f, 1f);
    static readonly Color Ok = new(0.38f, 0.92f, 0.76f, 1f);
    static readonly Color Warn = HoloStyle.Amber;
    static readonly Color Alarm = new(1f, 0.42f, 0.34f, 1f);

    /// <summary>
    /// Both fonts are null until _Ready assigns them, and _Draw draws nothing while either is null.
    /// </summary>
    Font? _label;
    Font? _numbers;

    /// <summary>
    /// Both are required init properties, so the vehicle and role must be given when the view is
    /// created and cannot change afterward.
    /// </summary>
    public required Vehicle Vehicle { get; init; }
    public required Role ScreenRole { get; init; }

    /// One screen shows flight; two add systems; the third shows altitude,
    /// or the lie on a boat, and any further screen shows systems.
    public static Role RoleFor(Vehicle vehicle, int index, int count)
    {
        // With three or more screens, index 0 shows systems, 1 shows flight, 2 shows the lie on a
        // boat or altitude on anything else, and every later index shows systems again; a count of
        // zero or less also takes that branch.
        var boat = vehicle is Boat;
        return count switch
        {
            1 => Role.Flight,
            2 => index == 0 ? Role.Flight : Role.Systems,
            _ => index switch
            {
                0 => Role.Systems,
                1 => Role.Flight,
                2 => boat ? Role.Lie : Role.Altitude,
                _ => Role.Systems,
            },
        };
    }

    /// <summary>
    /// Smoothed magnitude of the vehicle's Motion in metres per second; the craft flight page
    /// multiplies it by 3.6 for km/h.
    /// </summary>
    float _speed;

    public override void _Ready()
    {
        this.Fill();
        // With Ignore, the screen takes no mouse input, so clicks reach whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        _label = UiKit.FontUiBold ?? UiKit.FontHud;
        // The numerals are the one precise face in the cockpit: metre
        // reads on the meters, wind, the watch and the dials all set
        // their numbers in it. Everything around them stays in the HUD
        // voice.
        _numbers = HoloStyle.FontNumeric ?? _label;
        // Processing starts off, so the smoothed values and per-frame redraws stay idle until
        // processing is enabled.
        SetProcess(false);
    }

    float _dialSpeed;
    float _dialRpm;

    public override void _Process(double delta)
    {
        // Exponential easing that does not depend on frame rate: at 60 fps the delta is about
        // 0.0167 s, giving a blend of about 0.18, so each frame closes roughly 18% of the gap to
        // the live value.
        var blend = 1 - Mathf.Exp(-(float)delta * 12);
        _speed = (float)Mathf.Lerp(_speed, Vehicle.Motion.Length(), blend);
        if (Vehicle is Car carDial)
        {
            // The speedometer takes the absolute forward speed, so reversing still moves the
            // needle up. The tachometer eases at rate 18 (about 26% per frame at 60 fps), so it
            // follows the engine faster than speed does.
            _dialSpeed = Mathf.Lerp(_dialSpeed, Mathf.Abs(carDial.ForwardSpeed) * 3.6f, blend);
            _dialRpm = Mathf.Lerp(_dialRpm, carDial.EngineRpm, 1 - Mathf.Exp(-(float)delta * 18));
        }
        // Redraws every processed frame, because the readouts change continuously.
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Bails out before _Ready has set the fonts, or once the vehicle has been freed, so the
        // painters below never touch a dead node.
        if (_label is null || _numbers is null || !GodotObject.IsInstanceValid(Vehicle)) return;
        var size = Size;
        // The full panel fill, then a 2 px outline inset by 2 px on each side.
        DrawRect(new Rect2(Vector2.Zero, size), Back);
        DrawRect(new Rect2(Vector2.One * 2, size - Vector2.One * 4),
            new Color(HoloStyle.Cyan, 0.35f), filled: false, width: 2);

        // Chooses the painter by runtime type, and the first matching case wins. A vehicle that
        // matches none of these gets only the panel and border. The car and jet pages ignore the
        // role.
        switch (Vehicle)
        {
            case Craft craft:
                switch (ScreenRole)
                {
                    case Role.Systems: DrawCraftSystems(size, craft); break;
                    case Role.Altitude: DrawCraftAltitude(size, craft); break;
                    default: DrawCraftFlight(size, craft); break;
                }
                break;
            case Vehicles.Car car:
                DrawCarDials(size, car);
                break;
            case Helicopter heli:
                switch (ScreenRole)
                {
                    case Role.Systems: DrawHeliSystems(size, heli); break;
                    case Role.Altitude: DrawHeliAltitude(size, heli); break;
                    default: DrawHeliFlight(size, heli); break;
                }
                break;
            case Boat boat:
                switch (ScreenRole)
                {
                    // Boats reuse the generic systems page, and the caption goes from ENGINES to
                    // STARTING to ENGINES OFF; it is only green while the engine runs.
                    case Role.Systems: DrawSystems(size, boat, boat.EngineOn ? "ENGINES" : boat.Starting ? "STARTING" : "ENGINES OFF", boat.EngineOn); break;
                    case Role.Lie: DrawBoatLie(size, boat); break;
                    default: DrawBoatHelm(size, boat); break;
                }
                break;
            case Jet jet:
                DrawJetWad(size, jet);
                break;
        }
    }

    void DrawCraftFlight(Vector2 size, Craft craft)
    {
        Title(size, "SPEED");
        // The smoothed speed in m/s times 3.6 gives km/h, rounded to a whole number.
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.45f), $"{_speed * 3.6f:0}", size.Y * 0.47f, HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.68f), "KM/H", size.Y * 0.12f, HoloStyle.Caption);
        // The bar runs up to the boost top speed, and its tick marks cruise. With cruise 50 and
        // boost 80, the tick sits at 0.625. A speed of 51.5 m/s is past 1.02 × 50 = 51, so the bar
        // turns red.
        var fraction = Mathf.Clamp(_speed / craft.MaxBoostSpeed, 0, 1);
        Bar(new Rect2(size.X * 0.08f, size.Y * 0.78f, size.X * 0.84f, size.Y * 0.05f),
            fraction,
            _speed > craft.MaxCruiseSpeed * 1.02f ? Alarm : HoloStyle.Cyan,
            craft.MaxCruiseSpeed / craft.MaxBoostSpeed);
        // What the drive is doing to the speed above.
        var drive = craft.Cloaked ? "CLOAKED" : craft.Boost > 0.05f ? "FIELD SURGE" : "CRUISE";
        // Uses the same order as the caption: cyan when cloaked, red during a surge, grey at
        // cruise.
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.91f), drive, size.Y * 0.125f, craft.Cloaked ? HoloStyle.Cyan : craft.Boost > 0.05f ? Alarm : HoloStyle.Caption);
    }

    void DrawCraftSystems(Vector2 size, Craft craft)
    {
        Title(size, "SYSTEMS");
        Meter(size, 0.17f, "HULL", HullFraction(craft));
        Meter(size, 0.39f, "FUEL", FuelFraction(craft));
        // The field gauge shows the bubble itself: its strength while
        // running, 0 otherwise.
        Meter(size, 0.61f, "FIELD", craft.Power == Craft.PowerState.Running ? craft.FieldStrength : 0f);
        // Waking takes priority, then Running, with or without the cloak. Any other power state
        // reads DORMANT.
        var state = craft.Power == Craft.PowerState.Waking ? "WAKING"
            : craft.Power == Craft.PowerState.Running
                ? craft.Cloaked ? "RUNNING  CLOAKED" : "RUNNING"
                : "DORMANT";
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.9f), state, size.Y * 0.11f,
            craft.Power == Craft.PowerState.Running ? Ok : HoloStyle.Caption);
    }

    void DrawCraftAltitude(Vector2 size, Craft craft)
    {
        Title(size, "HEIGHT");
        // The node's world Y serves as height above the sea, and the ceiling is measured on the
        // same scale.
        var sea = (float)craft.GlobalPosition.Y;
        var ceiling = craft.MaxCeilingMetres;
        var headroom = ceiling - sea;
        var track = new Rect2(size.X * 0.07f, size.Y * 0.18f, size.X * 0.07f, size.Y * 0.7f);
        DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), filled: false, width: 2);
        // The last 300 m below the ceiling.
        var bandTop = (float)(300f / ceiling * track.Size.Y);
        DrawRect(new Rect2(track.Position, new Vector2(track.Size.X, bandTop)), new Color(Alarm, 0.3f));
        // The cursor climbs from the bottom of the track in proportion to height over ceiling and
        // is clamped to the track. With a 1200 m ceiling, 600 m puts it halfway, and the red band
        // at the top then covers 300/1200, a quarter of the track.
        var cursorY = (float)(track.End.Y - Mathf.Clamp(sea / ceiling, 0f, 1f) * track.Size.Y);
        // The cursor colour tracks field strength rather than height: red below 0.5, amber below
        // 0.98, green otherwise.
        var cursorColour = craft.FieldStrength < 0.5f ? Alarm
            : craft.FieldStrength < 0.98f ? Warn
            : Ok;
        DrawLine(new Vector2(track.Position.X - 10, cursorY), new Vector2(track.End.X + 10, cursorY), cursorColour, 5);
        var right = size.X * 0.57f;
        // Height over ground turns amber below 3.5 m.
        Text(_numbers!, new Vector2(right, size.Y * 0.36f), $"{craft.HeightAboveGround:0}", size.Y * 0.30f,
            craft.HeightAboveGround < 3.5f ? Warn : HoloStyle.Ink);
        Text(_label!, new Vector2(right, size.Y * 0.53f), "M OVER GROUND", size.Y * 0.095f, HoloStyle.Caption);
        Text(_numbers!, new Vector2(right, size.Y * 0.67f), $"{sea:0} M", size.Y * 0.16f, HoloStyle.Ink);
        Text(_label!, new Vector2(right, size.Y * 0.77f), "ABOVE THE SEA", size.Y * 0.090f, HoloStyle.Caption);
        // Negative headroom shows as 0. It turns amber under 400 m of headroom and red under 150
        // m.
        Text(_label!, new Vector2(right, size.Y * 0.90f), $"CEILING IN {Mathf.Max(0, headroom):0} M", size.Y * 0.105f,
            headroom < 150 ? Alarm : headroom < 400 ? Warn : HoloStyle.Caption);
    }

    // ------------------------------------------------------ car dials
    // Real instruments: a speedometer arc and a tachometer arc on the
    // dashboard, the gear on the panel. Needles sweep rather than snap,
    // the way a gauge does.
    const float DialStart = Mathf.Pi * 0.75f; // 135°
    /// <summary>
    /// Angles are in Godot's y-down screen space, so the scale starts at the lower left, runs
    /// clockwise over the top and ends at the lower right, at 405°, which is the same as 45°.
    /// </summary>
    const float DialSweep = Mathf.Pi * 1.5f;  // 270°

    void DrawCarDials(Vector2 size, Vehicles.Car car)
    {
        // The radius takes the smaller of two limits, so the two dials fit side by side on wide
        // screens and top to bottom on short ones.
        var radius = Mathf.Min(size.Y * 0.44f, size.X * 0.27f);
        var centre = new Vector2(size.X * 0.235f, size.Y * 0.5f);
        var kph = new[] { "0", "20", "40", "60", "80", "100", "120", "140" };
        // 140 km/h is full scale. At 70 km/h the value is 0.5 and the needle sits at 135° + 135° =
        // 270°, pointing straight up. The -1 turns off the speedometer's red band.
        Dial(centre, radius, _dialSpeed / 140f, kph, -1f, $"{_dialSpeed:0}", "KM/H");
        var rpm = new[] { "0", "1", "2", "3", "4", "5", "6" };
        // Uses 5200 rpm when the car reports no positive redline. Over the 6000 rpm scale, 5200
        // puts the red arc from about 0.87 of the sweep to its end.
        var redline = car.RedlineRpm > 0 ? car.RedlineRpm : 5200f;
        Dial(new Vector2(size.X * 0.765f, size.Y * 0.5f), radius, _dialRpm / 6000f, rpm, redline / 6000f,
            $"{_dialRpm / 1000f:0.0}", "RPM x1000");
        // The selected ratio, big, next to the dials.
        var gear = car.Parked ? "P" : car.Gear < 0 ? "R" : car.EngineOn ? $"{car.Gear}{(car.InLowRange ? "L" : "")}" : "N";
        var colour = car.Parked ? HoloStyle.Cyan : car.Gear < 0 ? Warn : car.EngineOn ? HoloStyle.Ink : HoloStyle.Caption;
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.3f), gear, size.Y * 0.3f, colour);
        // The drive mode, amber with the lockers in.
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.08f),
            car.DriveLabel, size.Y * 0.07f,
            car.LockersIn ? Warn : HoloStyle.Caption);
        // Fuel and the car's own body, as upright bars.
        var fuel = FuelFraction(car);
        var hull = HullFraction(car);
        // Fuel turns amber below 25% and red below 10%. The body bar uses stricter limits, amber
        // below 50% and red below 25%.
        UprightBar(new Rect2(size.X * 0.445f, size.Y * 0.5f, size.X * 0.035f, size.Y * 0.3f), fuel, fuel < 0.1f ? Alarm : fuel < 0.25f ? Warn : Ok);
        UprightBar(new Rect2(size.X * 0.520f, size.Y * 0.5f, size.X * 0.035f, size.Y * 0.3f), hull, hull < 0.25f ? Alarm : hull < 0.5f ? Warn : Ok);
        Text(_label!, new Vector2(size.X * 0.4625f, size.Y * 0.88f), "FUEL", size.Y * 0.07f, HoloStyle.Caption);
        Text(_label!, new Vector2(size.X * 0.5375f, size.Y * 0.88f), "BODY", size.Y * 0.07f, HoloStyle.Caption);
    }

    void Dial(Vector2 centre, float radius, float value, string[] labels, float redFrom, string reading, string unit)
    {
        // The clamp stops at 1.05 rather than 1, so an over-range reading carries the needle 13.5°
        // past the last figure instead of pinning it there.
        value = Mathf.Clamp(value, 0f, 1.05f);
        DrawCircle(centre, radius, new Color(0.02f, 0.06f, 0.075f));
        // The rim, the red band, the ticks, the figures.
        DrawArc(centre, radius - 2, 0, Mathf.Tau, 64, new Color(HoloStyle.Cyan, 0.55f), 3, true);
        // A negative redFrom means the dial has no red band. The band runs from that fraction of
        // the sweep to the end of the scale.
        if (redFrom >= 0)
            DrawArc(centre, radius * 0.88f, DialStart + redFrom * DialSweep, DialStart + DialSweep, 24,
                Alarm, radius * 0.07f, true);
        for (var i = 0; i <= labels.Length - 1; i++)
        {
            // The figures are spread evenly across the sweep. With seven RPM labels, each step is
            // 270° / 6 = 45°, so "3" lands straight up.
            var angle = DialStart + DialSweep * i / (labels.Length - 1);
            var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            DrawLine(centre + outward * radius * 0.8f, centre + outward * radius * 0.94f, HoloStyle.Ink, 3, true);
            Text(_numbers!, centre + outward * radius * 0.66f, labels[i], radius * 0.17f, HoloStyle.Ink);
            // A minor tick halfway between each pair of figures; the last figure has none after
            // it.
            if (i < labels.Length - 1)
            {
                var mid = angle + DialSweep / (labels.Length - 1) * 0.5f;
                var midOutward = new Vector2(Mathf.Cos(mid), Mathf.Sin(mid));
                DrawLine(centre + midOutward * radius * 0.86f, centre + midOutward * radius * 0.94f,
                    new Color(HoloStyle.Caption, 0.8f), 2, true);
            }
        }
        // The needle, with its counterweight behind the hub.
        var needleAngle = DialStart + DialSweep * value;
        var needle = new Vector2(Mathf.Cos(needleAngle), Mathf.Sin(needleAngle));
        // The needle turns red once its value reaches the red band, and it stays amber on dials
        // without one. The line starts 12% of the radius behind the hub as the counterweight.
        var red = redFrom >= 0 && value >= redFrom;
        DrawLine(centre - needle * radius * 0.12f, centre + needle * radius * 0.84f, red ? Alarm : Warn, 5, true);
        DrawCircle(centre, radius * 0.07f, HoloStyle.Ink);
        // The reading and its unit, as if read off the dial.
        Text(_numbers!, centre + new Vector2(0, radius * 0.42f), reading, radius * 0.30f, HoloStyle.Ink);
        Text(_label!, centre + new Vector2(0, radius * 0.68f), unit, radius * 0.13f, HoloStyle.Caption);
    }

    // A vertical meter that fills upward — the fuel/body pair, which the
    // horizontal `Bar` can't draw upright.
    void UprightBar(Rect2 track, float value, Color colour)
    {
        DrawRect(track, new Color(1f, 1f, 1f, 0.1f));
        // The fill is anchored to the bottom edge and grows upward. A value of 0.4 fills the lower
        // 40% of the track.
        var height = (float)(track.Size.Y * Mathf.Clamp(value, 0f, 1f));
        DrawRect(new Rect2(track.Position.X, track.End.Y - height, track.Size.X, height), colour);
        DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), filled: false, width: 2);
    }

    void DrawHeliFlight(Vector2 size, Helicopter heli)
    {
        Title(size, "AIRSPEED");
        // The forward component of motion along -Z, ignoring sign, times 3.6. It turns amber above
        // 220 and red above 280, shown under a KM/H caption.
        var knots = Mathf.Abs(-heli.GlobalBasis.Z.Dot(heli.Motion)) * 3.6f;
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.47f), $"{knots:0}", size.Y * 0.47f, knots > 280 ? Alarm : knots > 220 ? Warn : HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.74f), "KM/H", size.Y * 0.12f, HoloStyle.Caption);
        // A compass heading from the forward direction. Adding 360 and then PosMod keeps it in
        // 0–360, and it prints as three digits, such as "HDG 045°".
        var heading = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(-heli.GlobalBasis.Z.X, heli.GlobalBasis.Z.Z)) + 360f, 360);
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.90f), $"HDG {heading:000}°", size.Y * 0.125f, HoloStyle.Cyan);
    }

    void DrawHeliAltitude(Vector2 size, Helicopter heli)
    {
        Title(size, "RADAR ALT");
        // Below 9.9 m the reading shows one decimal. It turns amber under 10 m and red under 3.5
        // m.
        var agl = heli.HeightAboveGround;
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.42f),
            agl < 9.9f ? $"{agl:0.0}" : $"{agl:0}",
            size.Y * 0.40f, agl < 3.5f ? Alarm : agl < 10 ? Warn : HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.67f), "M OVER GROUND", size.Y * 0.095f, HoloStyle.Caption);
        // Vertical speed as a climb/descend tape reading.
        var vs = (float)heli.Motion.Y;
        // The arrow only appears beyond ±0.4 m/s, so hovering shows no direction. The format's
        // three sections give an explicit sign, as in "+1.2" or "-3.0", and a bare "0.0".
        var arrow = vs > 0.4f ? "▲ " : vs < -0.4f ? "▼ " : "";
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.87f),
            $"{arrow}{vs:+0.0;-0.0;0.0} M/S", size.Y * 0.14f,
            vs < -6 ? Alarm : vs < -3 ? Warn : HoloStyle.Ink);
    }

    void DrawHeliSystems(Vector2 size, Helicopter heli)
    {
        Title(size, "SYSTEMS");
        // The rotor value is clamped to 0–1, so the meter reads it as a percentage of full speed.
        Meter(size, 0.17f, "ROTOR", Mathf.Clamp(heli.Rpm, 0f, 1f));
        Meter(size, 0.39f, "HULL", HullFraction(heli));
        Meter(size, 0.61f, "FUEL", FuelFraction(heli));
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.91f), heli.EngineOn ? "ENGINE RUNNING" : "ENGINE OFF", size.Y * 0.11f,
            heli.EngineOn ? Ok : HoloStyle.Caption);
    }

    void DrawBoatHelm(Vector2 size, Boat boat)
    {
        Title(size, "HELM");
        // Forward speed in m/s times 1.9438 gives knots. Going astern shows the same magnitude,
        // and the caption changes once speed falls below -0.3 m/s.
        var speed = Mathf.Abs(boat.ForwardSpeed) * 1.9438f;
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.45f), $"{speed:0}", size.Y * 0.40f, HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.68f),
            boat.ForwardSpeed < -0.3f ? "KNOTS ASTERN" : "KNOTS", size.Y * 0.095f, HoloStyle.Caption);
        // The combi lever as a bar with astern to one side.
        var lever = Mathf.Clamp(boat.Lever, -1f, 1f);
        // A centre-zero bar: ahead fills right of the centre line and astern fills left. Each full
        // lever deflection covers half the track.
        var track = new Rect2(size.X * 0.08f, size.Y * 0.77f, size.X * 0.84f, size.Y * 0.05f);
        DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), filled: false, width: 2);
        var centre = (float)(track.Position.X + track.Size.X * 0.5f);
        DrawLine(new Vector2(centre, track.Position.Y - 6), new Vector2(centre, track.End.Y + 6), HoloStyle.Caption, 2);
        var colour = lever < 0 ? Warn : boat.BoostActive ? Alarm : Ok;
        // The fill width carries the sign. For a lever at -0.5, fill is -0.25 of the track width,
        // so the rectangle starts that far left of centre and has a positive width of -fill.
        var fill = (float)(lever * track.Size.X * 0.5f);
        DrawRect(fill >= 0
            ? new Rect2(centre, track.Position.Y + 3, fill, track.Size.Y - 6)
            : new Rect2(centre + fill, track.Position.Y + 3, -fill, track.Size.Y - 6), colour);
        // Max with 1 keeps the ratio defined when the profile gives no max RPM. The text turns red
        // above 90% of the maximum.
        var rpm = boat.EngineRpm / Mathf.Max(boat.Profile.MaxRpm, 1f);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.91f), $"{boat.EngineRpm:0} RPM", size.Y * 0.10f,
            rpm > 0.9f ? Alarm : HoloStyle.Caption);
    }

    void DrawBoatLie(Vector2 size, Boat boat)
    {
        Title(size, "LIE");
        // Angles come in radians and are shown in whole degrees with an explicit sign. Heel turns
        // amber beyond 12° and red beyond 25°, either way.
        var roll = Mathf.RadToDeg(boat.RollAngle);
        var pitch = Mathf.RadToDeg(boat.PitchAngle);
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.30f), $"{roll:+0;-0;0}°", size.Y * 0.20f,
            Mathf.Abs(roll) > 25 ? Alarm : Mathf.Abs(roll) > 12 ? Warn : HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.44f), "HEEL", size.Y * 0.075f, HoloStyle.Caption);
        Text(_numbers!, new Vector2(size.X * 0.5f, size.Y * 0.60f), $"{pitch:+0;-0;0}°", size.Y * 0.20f, HoloStyle.Ink);
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.74f), "TRIM", size.Y * 0.075f, HoloStyle.Caption);
        // What is under the keel.
        var depth = boat.DepthUnderKeel;
        // An infinite depth reads as deep water, and anything over 30 m is capped in the text.
        // Infinity also fails both colour tests below, so it stays grey.
        var depthText = float.IsInfinity(depth) ? "DEEP WATER" : depth > 30 ? "UNDER KEEL >30 M" : $"UNDER KEEL {depth:0.0} M";
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.90f), depthText, size.Y * 0.095f,
            depth < 1 ? Alarm : depth < 2.5 ? Warn : HoloStyle.Caption);
    }

    // Three columns separated by vertical grid lines
    // (left: digital pitch/speed PFD; centre: tactical map compass and
    // runway guidance; right: thrust, spool and fuel bars).
    void DrawJetWad(Vector2 size, Jet jet)
    {
        // The screen is split into three equal columns, and every column layout is built from w, h
        // and colW.
        float w = (float)size.X;
        float h = (float)size.Y;
        var colW = w / 3f;

        // Column border lines
        DrawLine(new Vector2(colW, h * 0.06f), new Vector2(colW, h * 0.94f), new Color(HoloStyle.Cyan, 0.28f), width: 2);
        DrawLine(new Vector2(colW * 2f, h * 0.06f), new Vector2(colW * 2f, h * 0.94f), new Color(HoloStyle.Cyan, 0.28f), width: 2);

        // ==========================================
        // LEFT COLUMN: PFD (Pitch, Roll, Speed)
        // ==========================================
        var lx = colW * 0.5f;
        Text(_label!, new Vector2(lx, h * 0.08f), "PFD // FLIGHT", h * 0.075f, HoloStyle.Caption);

        // Forward speed in m/s times 1.94384 gives knots. The figure turns red while stalling, and
        // the Mach line turns amber under afterburner.
        var knots = jet.ForwardSpeed * 1.94384f;
        Text(_numbers!, new Vector2(lx, h * 0.28f), $"{knots:0}", h * 0.26f, jet.IsStalling ? Alarm : Ok);
        Text(_label!, new Vector2(lx, h * 0.44f), $"KN   M {jet.Mach:0.00}", h * 0.08f, jet.Afterburner > 0.08f ? Warn : HoloStyle.Cyan);

        var pfdA = new Rect2(w * 0.03f, h * 0.52f, colW - w * 0.06f, h * 0.22f);
        DrawRect(pfdA, new Color(0.03f, 0.11f, 0.14f, 0.85f));
        DrawRect(pfdA, new Color(HoloStyle.Cyan, 0.45f), filled: false, width: 1.5f);
        
        var pfdCenter = pfdA.GetCenter();
        var roll = jet.RollAngle;
        // Each degree of pitch moves the horizon 1.2% of the box height, clamped to ±35%. In a 100
        // px box, 10° of pitch gives 12 px. Screen y points down, so nose-up pushes the line down.
        var pitchOffset = Mathf.Clamp(Mathf.RadToDeg(jet.PitchAngle) * pfdA.Size.Y * 0.012f, -pfdA.Size.Y * 0.35f, pfdA.Size.Y * 0.35f);

        // The horizon's half-length turns against the roll, so the line banks opposite to the
        // aircraft, and the line spans 72% of the box width.
        var horizonSide = Vector2.Right.Rotated(-roll) * (pfdA.Size.X * 0.36f);
        var hp1 = pfdCenter + new Vector2(0, pitchOffset) - horizonSide;
        var hp2 = pfdCenter + new Vector2(0, pitchOffset) + horizonSide;
        DrawLine(hp1, hp2, Ok, 2.5f, antialiased: true);

        // A fixed 20 px aircraft mark at the box centre that the horizon moves against.
        DrawLine(pfdCenter + new Vector2(-10, 0), pfdCenter + new Vector2(10, 0), Warn, 2f, antialiased: true);

        Text(_numbers!, new Vector2(lx, h * 0.85f), $"G {jet.CurrentG:0.0}  ·  α {jet.AngleOfAttackDeg:+0;-0;0}°", h * 0.085f,
            jet.IsStalling ? Alarm : Mathf.Abs(jet.CurrentG) > 6.5f ? Warn : HoloStyle.Ink);


        // ==========================================
        // CENTER COLUMN: MAP, COMPASS & ILS
        // ==========================================
        var cx = colW * 1.5f;
        Text(_label!, new Vector2(cx, h * 0.08f), "TACTICAL // ILS", h * 0.075f, HoloStyle.Caption);

        var forward = -jet.GlobalBasis.Z;
        // The same heading math as the helicopter page, written through the forward vector.
        var heading = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(forward.X, -forward.Z)) + 360f, 360);

        var compassCenter = new Vector2(cx, h * 0.45f);
        var compassR = Mathf.Min(colW * 0.36f, h * 0.28f);
        DrawArc(compassCenter, compassR, 0, Mathf.Tau, 40, new Color(HoloStyle.Cyan, 0.55f), 2f, antialiased: true);

        // The aircraft symbol always points up, so the compass is heading-up and only the runway
        // pointer turns.
        var pShape = new[] {
            compassCenter + new Vector2(0, -compassR * 0.32f),
            compassCenter + new Vector2(compassR * 0.24f, compassR * 0.24f),
            compassCenter + new Vector2(0, compassR * 0.12f),
            compassCenter + new Vector2(-compassR * 0.24f, compassR * 0.24f)
        };
        DrawColoredPolygon(pShape, Ok);

        // Any missing link in the chain yields null and skips the runway guidance. The
        // nearest-site lookup uses horizontal X/Z position only.
        var field = jet.Field?.Session.Runtime?.Field;
        if (field is not null && AirfieldSites.TryNearest(field, (float)jet.GlobalPosition.X, (float)jet.GlobalPosition.Z, out var site, out var dist))
        {
            var guidance = VehicleMetersView.ComputeIlsApproach(jet.GlobalPosition, site);
            var relBrg = Mathf.DegToRad(guidance.BearingDeg - heading);
            // The bearing relative to the heading is mapped so 0 points up and 90 points right. A
            // runway bearing of 100 with a heading of 70 puts the pointer 30° clockwise from the
            // top.
            var dir = new Vector2(Mathf.Sin(relBrg), -Mathf.Cos(relBrg));

            DrawLine(compassCenter + dir * compassR * 0.45f, compassCenter + dir * compassR * 0.96f, HoloStyle.Cyan, 3f, antialiased: true);
            DrawCircle(compassCenter + dir * compassR * 0.96f, 5f, Warn);

            // Distances from 1000 m up switch to km with one decimal, so 2450 m reads "2.5 KM".
            var distStr = dist >= 1000 ? $"{dist / 1000f:0.0} KM" : $"{dist:0} M";
            Text(_numbers!, new Vector2(cx, h * 0.80f), $"{site.Code} · RWY {guidance.ActiveRunway}", h * 0.095f, HoloStyle.Cyan);
            // Rounding can give 360, and the modulo turns that into 000.
            Text(_numbers!, new Vector2(cx, h * 0.90f), $"HDG {Mathf.RoundToInt(heading) % 360:000}°  ·  {distStr}", h * 0.08f, HoloStyle.Ink);
        }
        else
        {
            Text(_numbers!, new Vector2(cx, h * 0.85f), $"HDG {Mathf.RoundToInt(heading) % 360:000}°", h * 0.11f, HoloStyle.Cyan);
        }


        // ==========================================
        // RIGHT COLUMN: RM16 ENGINES & SYSTEMS
        // ==========================================
        var rx = colW * 2f + w * 0.025f;
        var rw = colW - w * 0.05f;

        // A local helper that captures the right column's x, width and the screen height. It
        // places a left-aligned caption with a minimum 8 px font above a horizontal bar.
        void JetBar(float yFrac, string caption, float val, Color col)
        {
            var y = h * yFrac;
            DrawString(_label!, new Vector2(rx, y + h * 0.065f), caption, HorizontalAlignment.Left, -1, Mathf.Max(Mathf.RoundToInt(h * 0.07f), 8), HoloStyle.Caption);
            Bar(new Rect2(rx, y + h * 0.085f, rw, h * 0.055f), val, col);
        }

        Text(_label!, new Vector2(colW * 2.5f, h * 0.08f), "RM16 // SYSTEMS", h * 0.075f, HoloStyle.Caption);
        
        // Stack the bars: thrust, spool, fuel.
        JetBar(0.14f, jet.Afterburner > 0.08f ? "THRUST  [A/B]" : "THRUST  [MIL]", jet.Afterburner > 0.08f ? 1f : jet.ThrottleLever, jet.Afterburner > 0.08f ? Alarm : Ok);
        // Under afterburner the thrust bar pins full and turns red instead of following the
        // throttle lever.
        var rpmY = 0.32f;
        JetBar(rpmY, $"N2 SPOOL  {jet.Rpm * 100f:0}%", jet.Rpm, jet.EngineOn ? HoloStyle.Cyan : HoloStyle.Caption);
        var fuel = FuelFraction(jet);
        var fuelY = 0.50f;
        JetBar(fuelY, $"FUEL  {fuel * 100f:0}%", fuel, fuel < 0.15f ? Alarm : fuel < 0.30f ? Warn : Ok);
        
        // Dashes fill each slot that is off, so the three fields keep their places.
        var configStr = $"{(jet.GearDown ? "GEAR" : "----")}  {(jet.FlapsDown ? "FLAP" : "----")}  {(jet.AirbrakeDeploy > 0.1f ? "BRK" : "---")}";
        Text(_label!, new Vector2(colW * 2.5f, h * 0.77f), configStr, h * 0.085f, HoloStyle.Cyan);

        // A stall outranks reheat, and reheat outranks the running engine's height readout. The
        // colour follows the same order.
        var statusMsg = jet.IsStalling ? "! STALL !" : jet.Afterburner > 0.08f ? "REHEAT ACTIVE" : jet.EngineOn ? $"ALT {jet.HeightAboveGround:0} M AGL" : "ENGINE OFF";
        Text(_label!, new Vector2(colW * 2.5f, h * 0.90f), statusMsg, h * 0.085f, jet.IsStalling ? Alarm : jet.Afterburner > 0.08f ? Warn : Ok);
    }

    /// <summary>
    /// The generic systems page: hull and fuel meters and one status line, green only when running
    /// is true.
    /// </summary>
    void DrawSystems(Vector2 size, Vehicle vehicle, string state, bool running)
    {
        Title(size, "SYSTEMS");
        Meter(size, 0.2f, "HULL", HullFraction(vehicle));
        Meter(size, 0.48f, "FUEL", FuelFraction(vehicle));
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.88f), state, size.Y * 0.12f,
            running ? Ok : HoloStyle.Caption);
    }

    /// <summary>
    /// Health is clamped to 0–1 and read directly as a fraction.
    /// </summary>
    static float HullFraction(Vehicle vehicle) => Mathf.Clamp(vehicle.Record.Health, 0f, 1f);
    static float FuelFraction(Vehicle vehicle)
    {
        var capacity = vehicle.Record.Spec.FuelCapacity;
        // A capacity of zero or less reads as full rather than dividing by zero. Fuel 30 with
        // capacity 60 gives 0.5.
        return capacity > 0 ? Mathf.Clamp(vehicle.Record.Fuel / capacity, 0f, 1f) : 1f;
    }

    /// <summary>
    /// The page heading, centred near the top in the caption colour.
    /// </summary>
    void Title(Vector2 size, string text) =>
        Text(_label!, new Vector2(size.X * 0.5f, size.Y * 0.08f), text, size.Y * 0.10f, HoloStyle.Caption);

    /// A labelled meter with its percentage, the screen's bread and butter.
    void Meter(Vector2 size, float y, string label, float value)
    {
        // Below 25% is red, below 50% amber, and green otherwise. A value of 0.3 is amber and
        // prints "30%".
        var colour = value < 0.25f ? Alarm : value < 0.5f ? Warn : Ok;
        var rowY = (float)(size.Y * y);
        var labelFont = size.Y * 0.105f;
        // The label rides the left, the percentage the right, both above
        // the bar.
        DrawString(_label!, new Vector2(size.X * 0.07f, rowY + labelFont), label, HorizontalAlignment.Left,
            -1, Mathf.RoundToInt(labelFont), HoloStyle.Caption);
        var readout = $"{value * 100:0}%";
        var readoutFont = Mathf.RoundToInt(size.Y * 0.16f);
        // The readout is measured so its right edge lands at 93% of the width, and it stays
        // right-aligned whatever its digit count.
        var width = _numbers!.GetStringSize(readout, HorizontalAlignment.Left, -1, readoutFont).X;
        DrawString(_numbers, new Vector2(size.X * 0.93f - width, rowY + labelFont), readout, HorizontalAlignment.Left,
            -1, readoutFont, colour);
        // The bar sits below both texts and covers the same 7%–93% span.
        Bar(new Rect2(size.X * 0.07f, rowY + size.Y * 0.135f, size.X * 0.86f, size.Y * 0.07f), value, colour);
    }

    /// <summary>
    /// A horizontal fill from the left over a faint track, with an outline on top. A tick of zero
    /// or more adds a marker that fraction along the track, and the default -1 draws none.
    /// </summary>
    void Bar(Rect2 track, float value, Color colour, float tick = -1)
    {
        DrawRect(track, new Color(1, 1, 1, 0.1f));
        DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * Mathf.Clamp(value, 0f, 1f), track.Size.Y)), colour);
        DrawRect(track, new Color(HoloStyle.Cyan, 0.55f), filled: false, width: 2);
        if (tick >= 0)
        {
            var x = (float)(track.Position.X + track.Size.X * tick);
            DrawLine(new Vector2(x, track.Position.Y - 6), new Vector2(x, track.End.Y + 6), HoloStyle.Caption, 2);
        }
    }

    void Text(Font font, Vector2 centre, string text, float pixels, Color colour)
    {
        // Sizes are rounded to whole pixels, with 8 px as the floor, so tiny screens still get
        // readable text.
        var font_size = Mathf.Max(Mathf.RoundToInt(pixels), 8);
        var measured = font.GetStringSize(text, HorizontalAlignment.Left, -1, font_size);
        // Centres the text horizontally on the given point. Dropping the baseline by 35% of the
        // measured height puts the glyphs roughly on the point vertically, since DrawString places
        // text from its baseline.
        var baseline = new Vector2(centre.X - measured.X * 0.5f, centre.Y + measured.Y * 0.35f);
        DrawString(font, baseline, text, HorizontalAlignment.Left, -1, font_size, colour);
    }
}
