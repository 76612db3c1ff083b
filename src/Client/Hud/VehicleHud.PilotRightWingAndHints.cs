/*
 * Refreshes the vehicle HUD each time it is called: the pilot's right-wing readouts, switched by
 * vehicle kind; the passenger pod; and the bottom hint banner. Most text goes through SetLabel
 * with a matching `_last…` field passed by ref, so each label has its own cache field that must be
 * passed alongside it. The hint banner keeps a wider key in the `_hint…` fields and rebuilds its
 * text only when that key changes; Balanced then splits the text onto two rows. The static
 * builders at the end create the divider, progress bar and chip controls, and FormatCardinalTape
 * supplies the compass strip shown under the heading.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Weather;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Client-side heads-up display for all vehicle pilots and passengers.
/// Pilot displays: heading, grid position, altitude, terrain/airfield/depth sounding, weather, wind and trip readouts.
/// Passenger displays: hull, fuel, speed, navigation, driver and rider roster.
/// Built out of plain Godot.Control components that ignore mouse events so they never capture camera input.
/// </summary>
public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// Refreshes the pilot's right-wing readouts: heading, cardinal tape, grid, altitude, the vehicle-specific
    /// terrain sounding, weather, wind components and trip metrics. Labels are only re-set when their text or
    /// colour changes.
    /// </summary>
    private void UpdatePilotRightWing(Vehicle vehicle, Vector3 pos, int hdgInt, string cardinal, Basis basis, Vector3 forward)
    {
        // Three-digit heading with the cardinal passed in by the caller, e.g. 7 and "N" give "007°
        // N".
        SetLabel(_hdgVal, ref _lastHdgVal, $"{hdgInt:000}° {cardinal}");
        SetLabel(_cardinalTape, ref _lastCardinalTape, FormatCardinalTape(hdgInt));
        // The "+0;-0;0" format puts an explicit sign on non-zero values and rounds to whole
        // metres, e.g. X = 12.4 shows "+12".
        SetLabel(_coordsLabel, ref _lastCoordsLabel, $"GRID: X {pos.X:+0;-0;0}   Z {pos.Z:+0;-0;0}");
        SetLabel(_altMslLabel, ref _lastAltMslLabel, $"{pos.Y:0.0} M MSL");

        // Sounding readout based on vehicle category
        if (vehicle is Jet jet)
        {
            // Every branch below writes the same four labels (title, nav mode, caption, value). A
            // vehicle matching none of these types leaves whatever text the last matching vehicle
            // set.
            SetLabel(_rightTitle, ref _lastRightTitle, "AVIONICS // ILS & RADAR");
            SetLabel(_navMode, ref _lastNavMode, "ILS LOCK");

            SetLabel(_terrainCaption, ref _lastTerrainCaption, "RADAR AGL  ·  NEAREST AIRFIELD");
            float aglHud = jet.HeightAboveGround;

            // Fallback text, kept whenever there is no terrain field or TryNearest finds no site.
            string ilsText = "NO AIRFIELD";
            // Any null link in this chain yields null, and the readout then stays on "NO
            // AIRFIELD".
            TerrainField? fieldHud = jet.Field?.Session.Runtime?.Field;
            if (fieldHud is not null && AirfieldSites.TryNearest(fieldHud, (float)pos.X, (float)pos.Z, out AirfieldSite nearSiteHud, out float distHud))
            {
                // Distances switch to kilometres at 1000 m, e.g. 640 shows "640 M" and 2400 shows
                // "2.4 KM".
                string distStrHud = distHud >= 1000f ? $"{distHud / 1000f:0.0} KM" : $"{distHud:0} M";
                ilsText = $"{nearSiteHud.Code} ({nearSiteHud.RunwayLabel()}) · {distStrHud}";
            }

            // Warning colours apply only while airborne: 10 m in flight is Hot and 30 m is Amber.
            // With weight on wheels the readout stays Cyan whatever the radar height reads.
            Color aglColor = !jet.WeightOnWheels && aglHud < 15f
                ? HoloStyle.Hot
                : !jet.WeightOnWheels && aglHud < 45f
                    ? HoloStyle.Amber
                    : HoloStyle.Cyan;

            SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0} M AGL   ·   {ilsText}", ref _lastTerrainValColor, aglColor);
        }
        else if (vehicle is Helicopter h)
        {
            SetLabel(_rightTitle, ref _lastRightTitle, "AVIONICS // TACTICAL NAV");
            SetLabel(_navMode, ref _lastNavMode, "TERRAIN RADAR");

            SetLabel(_terrainCaption, ref _lastTerrainCaption, "RADAR TERRAIN CLEARANCE");
            float aglHud = h.HeightAboveGround;

            // Below 10 m the height keeps one decimal; above that it is whole metres. For example,
            // 2.8 m is Hot "LOW ALTITUDE", 7 m is Amber "TERRAIN PROX" and 40 m is Cyan "CLEAR".
            if (aglHud < 3.5f)
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0.0} M AGL   [ LOW ALTITUDE ]", ref _lastTerrainValColor, HoloStyle.Hot);
            }
            else if (aglHud < 10f)
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0.0} M AGL   [ TERRAIN PROX ]", ref _lastTerrainValColor, HoloStyle.Amber);
            }
            else
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0} M AGL   [ CLEAR ]", ref _lastTerrainValColor, HoloStyle.Cyan);
            }
        }
        else if (vehicle is Craft c)
        {
            SetLabel(_rightTitle, ref _lastRightTitle, "NAV // FIELD SOUNDING");
            SetLabel(_navMode, ref _lastNavMode, "FIELD LOCK");

            SetLabel(_terrainCaption, ref _lastTerrainCaption, "HEIGHT OVER GROUND  ·  CEILING");
            float aglHud = c.HeightAboveGround;

            // Ceiling is measured from a fixed 1500 m world height, so Y = 1400 leaves 100. The
            // text clamps at 0, but the colour test uses the unclamped value.
            float ceiling = (float)(1500d - c.GlobalPosition.Y);
            string ceilingStr = $"CEILING {Mathf.Max(0f, ceiling):0} M";

            if (aglHud < 3.5f)
            {
                // Near the ground the readout is Amber regardless of the ceiling; the under-150 m
                // ceiling warning applies only in the clear branch.
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0.0} M AGL   [ GROUND EFFECT ]   {ceilingStr}", ref _lastTerrainValColor, HoloStyle.Amber);
            }
            else
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{aglHud:0} M AGL   [ CLEAR ]   {ceilingStr}", ref _lastTerrainValColor, ceiling < 150f ? HoloStyle.Hot : HoloStyle.Cyan);
            }
        }
        else if (vehicle is Boat b)
        {
            SetLabel(_rightTitle, ref _lastRightTitle, "NAV // DEPTH SOUNDER");
            SetLabel(_navMode, ref _lastNavMode, "SONAR");

            SetLabel(_terrainCaption, ref _lastTerrainCaption, "WATER UNDER THE KEEL");
            float depth = b.DepthUnderKeel;
            // Positive infinity is read as "no water under the keel", so it is handled before the
            // numeric thresholds.
            if (float.IsPositiveInfinity(depth))
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, "AGROUND / DRY", ref _lastTerrainValColor, HoloStyle.Amber);
            }
            else if (depth < 0.6f)
            {
                // Depth bands: 0.4 m is Hot "SHOAL", 1.8 m is Amber "SHALLOW", and 6 m is Cyan
                // "DEEP" in whole metres.
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{depth:0.0} M   [ SHOAL ]", ref _lastTerrainValColor, HoloStyle.Hot);
            }
            else if (depth < 2.5f)
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{depth:0.0} M   [ SHALLOW ]", ref _lastTerrainValColor, HoloStyle.Amber);
            }
            else
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{depth:0} M   [ DEEP ]", ref _lastTerrainValColor, HoloStyle.Cyan);
            }
        }
        else if (vehicle is Car car)
        {
            SetLabel(_rightTitle, ref _lastRightTitle, "NAV // TRIP COMPUTER");
            SetLabel(_navMode, ref _lastNavMode, "GPS LOCK");

            SetLabel(_terrainCaption, ref _lastTerrainCaption, "TERRAIN INCLINE & GRADE");
            float pitchDeg = Mathf.RadToDeg(car.PitchAngle);
            // Grade is rise over run as a percentage, e.g. a 10° pitch gives tan ≈ 0.176, which
            // shows as 18%.
            float grade = Mathf.Tan(car.PitchAngle) * 100f;

            // Pitches within ±1° read as fixed "LEVEL" text, so tiny jitters do not flicker the
            // sign.
            if (Mathf.Abs(pitchDeg) < 1f)
            {
                SetLabel(_terrainVal, ref _lastTerrainVal, "LEVEL 0°   [ 0% GRADE ]", ref _lastTerrainValColor, HoloStyle.Ink);
            }
            else if (pitchDeg > 0f)
            {
                // The literal "+" and the "+0" grade format give signed climb text. Climbs steeper
                // than 20° turn Amber.
                SetLabel(_terrainVal, ref _lastTerrainVal, $"+{pitchDeg:0.0}° CLIMB   [ {grade:+0}% GRADE ]", ref _lastTerrainValColor, pitchDeg > 20f ? HoloStyle.Amber : HoloStyle.Ink);
            }
            else
            {
                // Negative values carry their own minus sign here, and descents steeper than −20°
                // turn Hot.
                SetLabel(_terrainVal, ref _lastTerrainVal, $"{pitchDeg:0.0}° DESCENT   [ {grade:0}% GRADE ]", ref _lastTerrainValColor, pitchDeg < -20f ? HoloStyle.Hot : HoloStyle.Ink);
            }
        }

        // Atmospheric weather and temperature sensors
        WeatherManager? wm = WeatherManager.Instance;
        // Without a weather manager, fixed placeholder texts are shown through the text-only
        // SetLabel call.
        if (wm is not null)
        {
            WeatherSample sampleHud = wm.AtPlayer;
            WeatherType wtype = sampleHud.Classify();
            // The discard arm covers any WeatherType value not listed above.
            string wName = wtype switch
            {
                WeatherType.Clear => "CLEAR SKY",
                WeatherType.PartlyCloudy => "PARTLY CLOUDY",
                WeatherType.Cloudy => "CLOUDY",
                WeatherType.Overcast => "OVERCAST",
                WeatherType.Fog => "DENSE FOG",
                WeatherType.Rain => "RAIN",
                WeatherType.HeavyRain => "HEAVY RAIN",
                WeatherType.Storm => "THUNDERSTORM",
                WeatherType.Snow => "SNOWFALL",
                WeatherType.Blizzard => "BLIZZARD",
                WeatherType.Windy => "STRONG WIND",
                _ => "CLEAR"
            };

            // Temperature is rounded before the colour test, so −0.4 °C becomes 0 and shows Cold.
            // 28 °C and above shows Hot.
            int oatInt = Mathf.RoundToInt(sampleHud.TemperatureC);
            SetLabel(_envVal, ref _lastEnvVal, $"OAT {oatInt:+0;-0;0}°C   //   {wName}", ref _lastEnvValColor, oatInt <= 0 ? HoloStyle.Cold : oatInt >= 28 ? HoloStyle.Hot : HoloStyle.Ink);

            // Wind vector, m/s converted to km/h
            Vector2 windVec = new Vector2(sampleHud.Wind.X, sampleHud.Wind.Y);
            // Wind X and Y are taken as the horizontal components in m/s, and × 3.6 converts to
            // km/h, e.g. (3, 4) gives 5 m/s, or 18 km/h.
            float windSpeedKmh = (float)(windVec.Length() * 3.6f);

            // Below 3 km/h no direction is worked out at all.
            if (windSpeedKmh < 3f)
            {
                SetLabel(_windVal, ref _lastWindVal, "WIND: CALM (< 3 KM/H)", ref _lastWindValColor, HoloStyle.Caption);
            }
            else
            {
                // Headwind and crosswind components relative to the vehicle's heading
                Vector2 fwd2 = new Vector2(forward.X, forward.Z).Normalized();
                // The basis X column is flattened onto the ground plane as the vehicle's right
                // vector, in the same way forward is flattened.
                Vector2 right2 = new Vector2(basis.X.X, basis.X.Z).Normalized();

                // The dot product is negated so air moving against the nose counts as headwind.
                // With forward (0, 1) and wind (0, −5) m/s, the dot is −5, giving a headwind of
                // +18 km/h.
                float headwindKmh = (float)(-windVec.Dot(fwd2) * 3.6f);
                float crosswindKmh = (float)(-windVec.Dot(right2) * 3.6f);

                string windDesc;
                // Headwind is reported unless the crosswind is more than 1.25 times larger. With a
                // head component of 10, a cross of 12 still reads headwind (10 ≥ 9.6), but a cross
                // of 13 reads crosswind (10 < 10.4).
                if (Mathf.Abs(headwindKmh) >= Mathf.Abs(crosswindKmh) * 0.8f)
                {
                    windDesc = headwindKmh >= 0f ? $"HEADWIND {headwindKmh:0} KM/H" : $"TAILWIND {-headwindKmh:0} KM/H";
                }
                else
                {
                    // A positive value means the air moves against the right vector, i.e. it comes
                    // from the right side.
                    windDesc = crosswindKmh >= 0f ? $"CROSSWIND (R) {crosswindKmh:0} KM/H" : $"CROSSWIND (L) {-crosswindKmh:0} KM/H";
                }

                // Total wind above 35 km/h turns Amber, whichever component is named.
                SetLabel(_windVal, ref _lastWindVal, $"WIND: {windSpeedKmh:0} KM/H ({windDesc})", ref _lastWindValColor, windSpeedKmh > 35f ? HoloStyle.Amber : HoloStyle.Ink);
            }
        }
        else
        {
            SetLabel(_envVal, ref _lastEnvVal, "ATMOSPHERE: NOMINAL");
            SetLabel(_windVal, ref _lastWindVal, "WIND: CALM");
        }

        // Trip metrics display
        int tripMin = (int)(_tripSeconds / 60f);
        // The time split is not capped at hours, e.g. 125.7 s shows "02:05" and 6000 s shows
        // "100:00".
        int tripSec = (int)(_tripSeconds % 60f);

        // Distance is kept in metres and shown in kilometres with two decimals.
        SetLabel(_tripLabel, ref _lastTripLabel, $"TRIP: {(_tripDistanceMeters / 1000f):0.00} KM");
        SetLabel(_tripTimeLabel, ref _lastTripTimeLabel, $"TIME: {tripMin:00}:{tripSec:00}");
    }

    /// <summary>
    /// Renders hull health, fuel, speed, navigation, driver and rider roster for passengers and gunners.
    /// </summary>
    private void UpdatePassengerPod(Vehicle vehicle, VehicleRecord record, float speedKmh, Vector3 pos, int hdgInt, string cardinal, float hpPercent, Color hpColor, float fuelPct, Color fuelColor, string driverName, int occupiedSeats)
    {
        // Derive descriptive screen title
        string seatName = Body.CurrentSeat?.Label.ToUpperInvariant() ?? "PASSENGER";
        // The title joins the spec name and the seat label, with "PASSENGER" used when no seat is
        // set.
        SetLabel(_passengerTitle, ref _lastPassengerTitle, record.Spec.Name.ToUpperInvariant() + " // " + seatName);

        // Stored here so the gun-status row's visibility below matches the badge decision.
        bool hasCrewGun = Body.MountedGun is not null;
        // Badge priority: the mounted gun's own role first, then "RIFLEMAN" for a drawn bench gun,
        // then "CO-PILOT" if the uppercased seat label names one, otherwise "PASSENGER".
        SetLabel(_passengerBadge, ref _lastPassengerBadge, Body.MountedGun is { } gun ? gun.Role : (Body.BenchGunDrawn ? "RIFLEMAN" : (seatName.Contains("COPILOT") || seatName.Contains("CO-PILOT") ? "CO-PILOT" : "PASSENGER")));

        SetLabel(_passengerSpeedVal, ref _lastPassengerSpeedVal, $"SPEED: {speedKmh:0} KM/H");
        SetLabel(_passengerNavVal, ref _lastPassengerNavVal, $"HDG: {hdgInt:000}° {cardinal}   ·   ALT: {pos.Y:0} M");

        // Health vitals
        _passengerHealthBar.Value = hpPercent;
        // Bar values and fill colours are written on every call; only the text labels go through
        // the change check.
        _passengerHealthFill.BgColor = hpColor;
        SetLabel(_passengerHealthVal, ref _lastPassengerHealthVal, $"HULL: {hpPercent:0}%");

        // Fuel gauge vitals
        _passengerFuelBar.Value = fuelPct;
        _passengerFuelFill.BgColor = fuelColor;
        SetLabel(_passengerFuelVal, ref _lastPassengerFuelVal, $"FUEL: {fuelPct:0}%");

        // Roster details
        SetLabel(_passengerDriverVal, ref _lastPassengerDriverVal, "DRIVER: " + driverName.ToUpperInvariant());
        // Capacity counts every seat on the vehicle, while the occupied count comes from the
        // caller.
        int capacity = vehicle.Seats.Count;
        SetLabel(_passengerRidersVal, ref _lastPassengerRidersVal, $"RIDERS: {occupiedSeats} / {capacity}");

        // Visibility toggles
        _passengerGunStatus.Visible = hasCrewGun;
        // Leave progress is scaled to a percentage, e.g. 0.5 gives 50. The row stays hidden until
        // progress is above zero.
        _passengerLeaveBar.Value = vehicle.LeaveProgress * 100f;
        _passengerLeaveRow.Visible = vehicle.LeaveProgress > 0f;

        // Leave caption text
        SetLabel(_passengerLeaveCaption, ref _lastPassengerLeaveCaption, vehicle is Helicopter hp && hp.HeightAboveGround > 3f ? "EJECTING..." : "EXITING...");
    }

    /// <summary>
    /// These are looked up on every access rather than stored, so a rebind shows on the next banner
    /// check.
    /// </summary>
    private static string Leave => ActionKeys.Of("interact");
    private static string CameraKey => ActionKeys.Of("toggle_first_person");
    private static string Light => ActionKeys.Of("flashlight");

    /// <summary>
    /// Rebuilds the help banner bottom prompt only when vehicle driving discipline, target seats, mounted weapons, or custom rebinds update.
    /// Caches configurations to ensure zero duplicate updates or memory allocations.
    /// </summary>
    private void UpdateHintBanner(Vehicle vehicle, bool pilot)
    {
        // The values gathered here form the banner's cache key; each one changes the text built
        // below.
        Type vType = vehicle.GetType();
        int seatIdx = Body.CurrentSeat?.Index ?? -1;
        object? mounted = Body.MountedGun;
        bool benchGun = Body.BenchGunDrawn;
        bool benchClear = Body.BenchAimClear;
        bool advanced = vehicle is Craft cFlight && cFlight.AdvancedFlight;
        bool flir = vehicle is Helicopter hFlir && Body.CurrentSeat is { } s && hFlir.CanUseFlir(s);
        string leaveStr = Leave;
        string lightStr = Light;
        string camStr = CameraKey;

        // The gun is compared by reference, so swapping to a different gun object rebuilds the
        // banner even if it is of the same type.
        if (_hintKeyValid && _hintVehicleType == vType && _hintPilot == pilot && _hintSeatIndex == seatIdx
            && ReferenceEquals(_hintMountedGun, mounted) && _hintBenchGunDrawn == benchGun
            && _hintBenchAimClear == benchClear && _hintAdvancedFlight == advanced
            && _hintCanFlir == flir && _hintLeave == leaveStr
            && _hintLight == lightStr && _hintCamera == camStr)
        {
            return;
        }

        // The key is stored before the text is built, so the next call with the same inputs
        // returns early.
        _hintKeyValid = true;
        _hintVehicleType = vType;
        _hintPilot = pilot;
        _hintSeatIndex = seatIdx;
        _hintMountedGun = mounted;
        _hintBenchGunDrawn = benchGun;
        _hintBenchAimClear = benchClear;
        _hintAdvancedFlight = advanced;
        _hintCanFlir = flir;
        _hintLeave = leaveStr;
        _hintLight = lightStr;
        _hintCamera = camStr;

        string helpString;
        if (pilot)
        {
            // The guarded Craft arm must stay above the plain Craft arm, or advanced-flight hints
            // would never be chosen.
            helpString = vehicle switch
            {
                Car => $"[W/S] Drive & Brake  ·  [A/D] Steer  ·  [SHIFT] Boost  ·  [SPACE] Handbrake  ·  [X] Engine  ·  [{Light}/L] Lights  ·  [{Leave}] Leave (Hold)",
                Boat => $"[W/S] Ahead & Astern  ·  [A/D] Steer  ·  [SHIFT] Full Lever  ·  [SPACE] Anchor  ·  [X] Engines  ·  [{Light}/L] Lights  ·  [{Leave}] Leave (Hold)",
                Craft c when c.AdvancedFlight =>
                    $"3D ACRO  ·  [W/S] Along Your Sight  ·  [A/D] Slide  ·  [SPACE/CTRL] Up & Down  ·  [MOUSE] Aim  ·  [Q/E] Roll  ·  [RMB] Free Look  ·  [SHIFT] Surge  ·  [Z] Cloak  ·  [X] Field  ·  [H] Easy Flight  ·  [" + Leave + "] Leave (Hold)",
                Craft => "[W/S] Fore & Aft  ·  [A/D] Slide  ·  [SPACE/CTRL] Climb & Descend  ·  [MOUSE] Turn  ·  [RMB] Free Look  ·  [SHIFT] Surge  ·  [Z] Cloak  ·  [X] Field  ·  [H] Advanced Flight  ·  [" + Leave + "] Leave (Hold)",
                Helicopter => $"[MOUSE] Cyclic  ·  [W/S] Collective  ·  [A/D] Pedals  ·  [RMB] Free Look  ·  [{Light}] Spotlight  ·  [SHIFT] Boost  ·  [X] Engine  ·  [{Leave}] Leave (Hold)",
                Jet => $"[MOUSE] Stick  ·  [W/S] Throttle  ·  [SHIFT] Afterburner  ·  [A/D] Rudder/Steer  ·  [SPACE] Brake  ·  [G] Gear  ·  [N] Flaps  ·  [{Light}/L] Lights  ·  [X] Engine  ·  [Hold {Leave} / Ctrl+E] Eject",
                _ => "[" + Leave + "] Leave (Hold)"
            };
        }
        else
        {
            // StationGun is tested first because its hint names the item. Any other mounted gun
            // gets the generic door-gun text.
            if (Body.MountedGun is StationGun sg)
            {
                helpString = $"[LMB] Fire {sg.ItemName}  ·  [MOUSE] Aim  ·  [{CameraKey}] Camera / Outside  ·  [RMB] Zoom  ·  [{Leave}] Leave Vehicle (Hold)";
            }
            else if (Body.MountedGun is not null)
            {
                helpString = $"[LMB] Fire Door Gun  ·  [MOUSE] Aim  ·  [{Leave}] Leave Vehicle (Hold)  ·  [{CameraKey}] Camera View";
            }
            else if (Body.BenchGunDrawn)
            {
                // A drawn bench gun shows fire controls only when the aim is clear; otherwise it
                // explains why firing is blocked.
                helpString = Body.BenchAimClear
                    ? $"[LMB] Fire  ·  [RMB] Aim  ·  [R] Reload  ·  [{Leave}] Leave Vehicle (Hold)  ·  [{CameraKey}] Camera View"
                    : $"Can't fire across the cabin  ·  [{Leave}] Leave Vehicle (Hold)  ·  [{CameraKey}] Camera View";
            }
            else
            {
                helpString = $"[{Leave}] Leave Vehicle (Hold)  ·  [{CameraKey}] Camera View  ·  [MOUSE] Look Around";
            }
        }

        // Only helicopter seats with index 0 or 1 get the extras. The spotlight is added only for
        // non-pilots, since the pilot string already lists it; FLIR is added whenever CanUseFlir
        // allows it.
        if (vehicle is Helicopter hLight && Body.CurrentSeat is { Index: <= 1 } seatDesc)
        {
            if (!pilot) helpString += "  ·  [" + Light + "] Spotlight";
            if (hLight.CanUseFlir(seatDesc)) helpString += "  ·  [T] FLIR";
        }

        // Balancing happens only on a rebuild, so the split text is cached with the rest.
        SetLabel(_hint, ref _lastHintText, Balanced(helpString));
    }

    /// <summary>
    /// Breaks a long "  ·  "-delimited help line onto two roughly even rows (single line when it
    /// already fits in ~96 chars). Rebuilt only when the help string changes; the banner anchors from
    /// its bottom edge so the taller block just grows upward. This keeps the full instructions legible
    /// and unclipped at the smallest supported window sizes (which otherwise ellipsize the tail).
    /// </summary>
    private static string Balanced(string line)
    {
        const int singleLineMax = 96;
        // Lines of 96 characters or fewer are returned unchanged.
        if (line.Length <= singleLineMax) return line;

        int target = line.Length / 2;
        int best = -1;
        // Each separator start is scored by its distance from the midpoint. With a strict
        // less-than, a tie keeps the earlier separator.
        for (int i = line.IndexOf("  ·  ", StringComparison.Ordinal); i >= 0; i = line.IndexOf("  ·  ", i + 1, StringComparison.Ordinal))
        {
            if (best < 0 || Math.Abs(i - target) < Math.Abs(best - target))
            {
                best = i;
            }
        }

        // The whole five-character separator is replaced by the newline. A long line with no
        // separator is returned as it is.
        return best >= 0 ? line[..best] + "\n" + line[(best + "  ·  ".Length)..] : line;
    }

    // --- Static UI constructors kept for structural modularity and aesthetics ---

    private static ColorRect CreateDivider() => new()
    {
        CustomMinimumSize = new Vector2(0, 1),
        Color = HoloStyle.Edge,
        MouseFilter = MouseFilterEnum.Ignore
    };

    /// <summary>
    /// The bar's range is 0–100 and it starts full. The fill stylebox is handed back so callers can
    /// recolour it later.
    /// </summary>
    private static ProgressBar CreateBar(out StyleBoxFlat fillBox, Color fillColor, int height = 4)
    {
        var bg = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.06f, 0.08f, 0.65f),
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2
        };
        fillBox = new StyleBoxFlat
        {
            BgColor = fillColor,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2
        };

        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 100,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, height),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // "background" and "fill" are the ProgressBar theme stylebox names these boxes replace.
        bar.AddThemeStyleboxOverride("background", bg);
        bar.AddThemeStyleboxOverride("fill", fillBox);
        return bar;
    }

    /// <summary>Creates a small bordered chip panel holding a centered caption label.</summary>
    private static (PanelContainer pod, Label label) CreateChip(string initialText)
    {
        var pod = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 18)
        };
        // Both the border and the content margins are set to 1–2 px so text fits inside the 18 px
        // minimum height.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.06f, 0.08f, 0.55f),
            BorderColor = new Color(0.42f, 0.86f, 0.92f, 0.22f),
            BorderWidthLeft = 1,
            BorderWidthRight = 1,
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 2,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = 2,
            ContentMarginLeft = 2,
            ContentMarginRight = 2,
            ContentMarginTop = 1,
            ContentMarginBottom = 1
        };
        pod.AddThemeStyleboxOverride("panel", box);

        // Size 8 is passed to the caption label builder, and the label is centred on both axes
        // within the chip.
        var label = HoloStyle.CaptionLabel(initialText, 8);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        pod.AddChild(label);
        return (pod, label);
    }

    /// <summary>Translates a numerical heading into its one- or two-letter compass direction.</summary>
    private static string CardinalDirection(int deg)
    {
        // 8 compass sectors
        return deg switch
        {
            >= 338 or < 23 => "N",
            >= 23 and < 68 => "NE",
            >= 68 and < 113 => "E",
            >= 113 and < 158 => "SE",
            >= 158 and < 203 => "S",
            >= 203 and < 248 => "SW",
            >= 248 and < 293 => "W",
            _ => "NW"
        };
    }

    /// <summary>Shows 5 adjacent heading readings (at 22.5° cardinal/intercardinal intervals) centered on current heading.</summary>
    private static string FormatCardinalTape(int heading)
    {
        // There are 16 slots at 22.5° each, with a "·" marking every minor point between the named
        // directions.
        string[] dirs = ["N", "·", "NE", "·", "E", "·", "SE", "·", "S", "·", "SW", "·", "W", "·", "NW", "·"];
        // The heading is rounded to the nearest slot, e.g. 100 / 22.5 ≈ 4.44, which rounds to 4
        // ("E"); 355 rounds to 16, which wraps to 0 ("N").
        int step = Mathf.RoundToInt(heading / 22.5f) % 16;
        // A negative heading gives a negative remainder, e.g. −30 gives −1, which becomes 15 ("·"
        // before N).
        if (step < 0) step += 16;

        // Adding 16 before the modulo keeps the neighbour indices from going negative near N.
        int p2 = (step - 2 + 16) % 16;
        int p1 = (step - 1 + 16) % 16;
        int c = step;
        int n1 = (step + 1) % 16;
        int n2 = (step + 2) % 16;

        // Each entry is right-padded to width 2, so the bracketed centre stays in the same
        // position, e.g. heading 100 gives "NE    ·   [ E]    ·   SE".
        return $"{dirs[p2],2}   {dirs[p1],2}   [{dirs[c],2}]   {dirs[n1],2}   {dirs[n2],2}";
    }
}
