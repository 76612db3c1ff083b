/*
 * Refreshes the pilot-side left wing of the vehicle HUD from the live vehicle object and its
 * record: title and class text, hull or airframe health, fuel with an estimated burn rate, an
 * engine badge, four status chips, crew and helm labels, a single warning line and the exit
 * progress row. Every text update goes through SetLabel, paired with the matching cached _last
 * field passed by reference. The warning text is collected in one local: each alert check requires
 * it to still be null, so the first match wins. Vehicle-specific alerts therefore outrank
 * maintenance and damage, which outrank fuel, and "ALL SYSTEMS NOMINAL" shows only when nothing
 * matched.
 */
using System;
using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// Called with values the caller has already derived (health and fuel percentages and colours,
    /// capacity, occupied seat count). The method type-tests the vehicle as Car, Boat, Craft,
    /// Helicopter or Jet and picks text and formulas per type.
    /// </summary>
    private void UpdatePilotLeftWing(Vehicle vehicle, VehicleRecord record, float hpPercent, Color hpColor, float fuelPct, Color fuelColor, float maxFuel, int occupiedSeats)
    {
        // The title and class labels depend only on the spec, so they are rebuilt only when the
        // spec id differs from the one last shown, such as after a vehicle switch.
        if (_lastSpecIdLeft != record.SpecId)
        {
            _lastSpecIdLeft = record.SpecId;
            SetLabel(_leftTitle, ref _lastLeftTitle, record.Spec.Name.ToUpperInvariant());

            // The id is lowercased before matching, so "MULE4" and "mule4" give the same line.
            // Unlisted ids fall back to a generic line chosen by testing Jet, then Helicopter,
            // then Boat, with anything else shown as a ground vehicle.
            string model = record.SpecId.ToLowerInvariant() switch
            {
                "mule4" => "4X4 RECON // LIGHT UTILITY",
                "oxe14" => "6X6 LOGISTICS // HEAVY FLATBED",
                "galt16" => "4X4 PATROL // MINE-PROTECTED",
                "bjorn24" => "4X4 TROOP CARRIER // PROTECTED",
                "wren6" => "LIGHT OBSERVATION // SCOUT ROTORCRAFT",
                "hok16" => "TACTICAL TRANSPORT // ASSAULT ROTORCRAFT",
                "lom8" => "8M ASSAULT BOAT // TWIN OUTBOARD",
                "skarv7" => "7.8M TACTICAL RHIB // TWIN OUTBOARD",
                "gadda16" => "16M ASSAULT CRAFT // TWIN WATERJET",
                "irrbloss" => "UNKNOWN ORIGIN // FIELD CRAFT",
                "falk39" => "SUPERSONIC MULTIROLE // CANARD-DELTA",
                _ => vehicle is Jet ? "FIXED-WING FIGHTER" : (vehicle is Helicopter ? "ROTORCRAFT AIRFRAME" : (vehicle is Boat ? "SMALL CRAFT" : "GROUND MOTOR VEHICLE"))
            };
            SetLabel(_classLabel, ref _lastClassLabel, model);
        }

        // Health mapping
        _healthBar.Value = hpPercent;
        SetLabel(_healthVal, ref _lastHealthVal, $"{hpPercent:0}%", ref _lastHealthValColor, hpColor);
        // Cars, boats and craft report hull integrity, while helicopters and jets report airframe
        // integrity.
        SetLabel(_healthCaption, ref _lastHealthCaption, (vehicle is Car || vehicle is Boat || vehicle is Craft) ? "HULL INTEGRITY" : "AIRFRAME INTEGRITY");
        _healthFill.BgColor = hpColor;

        // Thresholds are checked from the top down, so 45% fails the 99 and 60 tests and reads
        // "STRUCTURAL: COMPROMISED", while anything under 30% is critical.
        string status = hpPercent >= 99.0f ? "STRUCTURAL: OPTIMAL" :
                        hpPercent >= 60.0f ? "STRUCTURAL: MINOR WEAR" :
                        hpPercent >= 30.0f ? "STRUCTURAL: COMPROMISED" :
                        "CRITICAL STRUCTURAL FAILURE";
        SetLabel(_healthCondition, ref _lastHealthCondition, status, ref _lastHealthConditionColor, hpColor);

        // Fuel mapping
        _fuelBar.Value = fuelPct;
        // Craft fuel is shown as a percentage, other vehicles in litres. For example, Fuel 42.37
        // with a capacity of 80 reads "42.4 / 80 L".
        SetLabel(_fuelVal, ref _lastFuelVal, vehicle is Craft ? $"{record.Fuel:0.0} / {maxFuel:0} %" : $"{record.Fuel:0.0} / {maxFuel:0} L", ref _lastFuelValColor, fuelColor);
        _fuelFill.BgColor = fuelColor;
        
        // Fuel burn telemetry
        float burnRate = 0f;
        // Only the branch matching the vehicle's type runs, and only while its engine is on (for a
        // helicopter, bit 0x01 of StateFlags). Otherwise burnRate stays 0.
        if (vehicle is Car burnCar && burnCar.EngineOn)
        {
            // The base draw of 0.06 grows with throttle times RPM fraction. For example, throttle
            // 0.5 at half redline with a scale of 1 gives 0.06 + 0.75 × 0.5 × 0.5 = 0.2475.
            burnRate = (0.06f + 0.75f * burnCar.ThrottleMeter * (burnCar.EngineRpm / burnCar.Profile.RedlineRpm)) * burnCar.Profile.FuelBurnScale;
        }
        else if (vehicle is Boat burnBoat && burnBoat.EngineOn)
        {
            float absLever = Mathf.Abs(burnBoat.Lever);
            // The magnitude is used, so astern and ahead burn alike. The 1.5 exponent makes half
            // lever cost about 35% of the full-lever extra.
            burnRate = burnBoat.Profile.FuelIdle + burnBoat.Profile.FuelFull * Mathf.Pow(absLever, 1.5f);
        }
        else if (vehicle is Craft burnCraft && burnCraft.EngineOn)
        {
            // Throttle is mapped to a nominal speed and then to a 0..1 responsiveness. At full
            // throttle that is 60 / 140 ≈ 0.43, so the rate is 0.5 + 1.6 × 0.28 ≈ 0.95 with no
            // boost, and up to 2.2 times that at full boost.
            float fwdSpeedKmh = burnCraft.Throttle * 60f;
            float responsiveness = Mathf.Clamp(fwdSpeedKmh / 140f, 0f, 1f);
            burnRate = (0.5f + 1.6f * Mathf.Pow(responsiveness, 1.5f)) * Mathf.Lerp(1f, 2.2f, burnCraft.Boost);
        }
        else if (vehicle is Helicopter burnHeli && (burnHeli.StateFlags & 0x01) != 0)
        {
            burnRate = (burnHeli.Profile.FuelIdle + burnHeli.Profile.FuelCollective * burnHeli.Collective) * Mathf.Lerp(1f, burnHeli.Profile.BoostFuelFactor, burnHeli.Boost);
        }
        else if (vehicle is Jet burnJet && burnJet.EngineOn)
        {
            // Throttle lever blends idle flow into dry flow, and afterburner adds the gap between
            // afterburner and dry flow. At full lever and full afterburner the result equals the
            // afterburner flow.
            burnRate = Mathf.Lerp(burnJet.Profile.FuelIdleLpm, burnJet.Profile.FuelDryLpm, burnJet.ThrottleLever) + (burnJet.Profile.FuelAfterburnerLpm - burnJet.Profile.FuelDryLpm) * burnJet.Afterburner;
        }

        // Rates at or below 0.02 are treated as negligible, so no endurance is estimated from a
        // near-zero divisor.
        if (burnRate > 0.02f)
        {
            // For example, 30 units of fuel at 0.2475 per minute gives about 121 minutes.
            float estMinutes = record.Fuel / burnRate;
            SetLabel(_fuelTelemetry, ref _lastFuelTelemetry, $"FLOW: {burnRate:0.0} {(vehicle is Craft ? "%" : "L")}/M   ·   EST: ~{estMinutes:0} MIN");
        }
        else
        {
            // A running engine whose computed rate was negligible gets fixed idle text instead of
            // a number.
            if (vehicle.EngineOn)
            {
                SetLabel(_fuelTelemetry, ref _lastFuelTelemetry, "FLOW: ~0.1 L/M (IDLE)   ·   EST: HIGH");
            }
            else
            {
                SetLabel(_fuelTelemetry, ref _lastFuelTelemetry, "FLOW: 0.0 L/M (ENG OFF)");
            }
        }

        // Per-vehicle engine badge, status chips and alerts
        string hud = null;

        if (vehicle is Helicopter heli)
        {
            // The flag bits used here mean running (0x01), starting (0x02), vortex (0x04) and
            // boost (0x08). Boost takes precedence in the badge and in chip 4.
            bool running = (heli.StateFlags & 0x01) != 0;
            bool starting = (heli.StateFlags & 0x02) != 0;
            bool boost = (heli.StateFlags & 0x08) != 0;
            bool vortex = (heli.StateFlags & 0x04) != 0;

            // G1: Engine status badge
            SetLabel(_engineBadge, ref _lastEngineBadge, boost ? "OVERBOOST" : (running ? "TURBINES RUN" : (starting ? "STARTING" : "ENG OFF")), ref _lastEngineBadgeColor, boost ? HoloStyle.Hot : (running ? HoloStyle.Cyan : (starting ? HoloStyle.Amber : HoloStyle.Caption)));

            // G2: Chips
            SetLabel(_chip1, ref _lastChip1, running ? "GOV ON" : (starting ? "GOV START" : "GOV OFF"), ref _lastChip1Color, running ? HoloStyle.Cyan : (starting ? HoloStyle.Amber : HoloStyle.Caption));
            bool spot = heli.SearchlightOn;
            SetLabel(_chip2, ref _lastChip2, spot ? "SPOT ON" : (running ? "BEACON ON" : "LIGHTS OFF"), ref _lastChip2Color, spot || running ? HoloStyle.Cyan : HoloStyle.Caption);
            SetLabel(_chip3, ref _lastChip3, vortex ? "! VRS !" : "VRS SAFE", ref _lastChip3Color, vortex ? HoloStyle.Hot : HoloStyle.Caption);
            // Rotor RPM above 0.8 reads as locked. Alerts below use 0.85 for low rotor RPM, so
            // values between 0.8 and 0.85 show "ROTOR LOCK" alongside a "LOW ROTOR RPM" alert when
            // airborne.
            SetLabel(_chip4, ref _lastChip4, boost ? "OVERBOOST" : (heli.Rpm > 0.8f ? "ROTOR LOCK" : "ROTOR IDLE"), ref _lastChip4Color, boost ? HoloStyle.Hot : (heli.Rpm > 0.8f ? HoloStyle.Cyan : HoloStyle.Caption));

            // Telemetry alerts
            if (vortex && hud == null)
            {
                hud = "VORTEX RING - FLY FORWARD";
            }
            else if (!running && !starting && heli.HeightAboveGround > 3.0f && heli.Rpm > 0.1f && hud == null)
            {
                // Only when above 3 units of ground clearance with the rotor still turning and
                // neither running nor starting.
                hud = "ENGINE OUT - LOWER COLLECTIVE";
            }
            else if (heli.Rpm < 0.85f && heli.HeightAboveGround > 3.0f && hud == null)
            {
                hud = "LOW ROTOR RPM";
            }
        }
        else if (vehicle is Jet jet)
        {
            bool running = jet.Engine == Jet.EngineState.Running;
            bool starting = jet.Engine == Jet.EngineState.Starting;
            // Afterburner counts as active above 0.08, and it outranks running or starting in the
            // badge.
            bool ab = jet.Afterburner > 0.08f;

            // G1: Engine status badge
            SetLabel(_engineBadge, ref _lastEngineBadge, ab ? "AFTERBURNER" : (running ? "MIL POWER" : (starting ? "SPOOLING" : "ENG OFF")), ref _lastEngineBadgeColor, ab ? HoloStyle.Hot : (running ? HoloStyle.Cyan : (starting ? HoloStyle.Amber : HoloStyle.Caption)));

            // G2: Chips
            SetLabel(_chip1, ref _lastChip1, jet.GearDeploy > 0.95f ? "GEAR DOWN" : (jet.GearDeploy < 0.05f ? "GEAR UP" : "GEAR TRANSIT"), ref _lastChip1Color, jet.GearDeploy > 0.95f || jet.GearDeploy < 0.05f ? (jet.GearDeploy > 0.95f ? HoloStyle.Cyan : HoloStyle.Caption) : HoloStyle.Amber);
            SetLabel(_chip2, ref _lastChip2, jet.FlapsDown ? "FLAPS DOWN" : "FLAPS UP", ref _lastChip2Color, jet.FlapsDown ? HoloStyle.Cyan : HoloStyle.Caption);
            SetLabel(_chip3, ref _lastChip3, jet.AirbrakeDeploy > 0.1f ? "AIRBRAKE" : (jet.BrakeMeter > 0.2f ? "BRAKES" : "CLEAN"), ref _lastChip3Color, (jet.AirbrakeDeploy > 0.1f || jet.BrakeMeter > 0.2f) ? HoloStyle.Amber : HoloStyle.Caption);
            SetLabel(_chip4, ref _lastChip4, jet.LightsOn ? "LIGHTS ON" : "LIGHTS OFF", ref _lastChip4Color, jet.LightsOn ? HoloStyle.Cyan : HoloStyle.Caption);

            // Telemetry alerts
            if (jet.IsStalling && hud == null)
            {
                hud = "STALL WARNING - NOSE DOWN";
            }
            else if (!running && !starting && !jet.WeightOnWheels && jet.HeightAboveGround > 4.0f && hud == null)
            {
                hud = "ENGINE OUT - GLIDE TO RUNWAY";
            }
            else if (!jet.GearDown && !jet.WeightOnWheels && jet.HeightAboveGround < 45.0f && jet.Motion.Y < -2.0 && jet.ForwardSpeed < 105.0f && hud == null)
            {
                hud = "GEAR UP - LOW ALTITUDE";
            }
        }
        else if (vehicle is Car car)
        {
            SetLabel(_engineBadge, ref _lastEngineBadge, car.EngineOn ? "DIESEL RUN" : "ENG OFF", ref _lastEngineBadgeColor, car.EngineOn ? HoloStyle.Cyan : HoloStyle.Caption);
            // The 6X6 text is chosen by a case-insensitive spec id comparison. All other cars show
            // "AWD LOCK", coloured by engine state.
            SetLabel(_chip1, ref _lastChip1, string.Equals(record.SpecId, "oxe14", StringComparison.OrdinalIgnoreCase) ? "6X6 DRIVE" : "AWD LOCK", ref _lastChip1Color, car.EngineOn ? HoloStyle.Cyan : HoloStyle.Caption);
            
            string carLight = car.Lights switch {
                Car.LightMode.Daylight => "DRL ON",
                Car.LightMode.Headlights => "HEADLIGHTS",
                _ => "LIGHTS OFF"
            };
            SetLabel(_chip2, ref _lastChip2, carLight, ref _lastChip2Color, car.Lights != Car.LightMode.Off ? HoloStyle.Cyan : HoloStyle.Caption);
            // Parked is tested before the handbrake, so a parked car shows "PARKED" even with the
            // handbrake on.
            SetLabel(_chip3, ref _lastChip3, car.Parked ? "PARKED" : (car.HandbrakeOn ? "HANDBRAKE" : "DRIVE"), ref _lastChip3Color, car.Parked ? HoloStyle.Cyan : (car.HandbrakeOn ? HoloStyle.Amber : HoloStyle.Caption));
            SetLabel(_chip4, ref _lastChip4, car.LockersIn ? "DIFF LOCK" : "DIFF NOM", ref _lastChip4Color, car.LockersIn ? HoloStyle.Amber : HoloStyle.Caption);
        }
        else if (vehicle is Craft craft)
        {
            // Craft state bits used here: running 0x01, starting 0x02, surge 0x04 and cloaked
            // 0x10.
            bool running = (craft.StateFlags & 0x01) != 0;
            bool starting = (craft.StateFlags & 0x02) != 0;
            bool surge = (craft.StateFlags & 0x04) != 0;
            bool cloaked = (craft.StateFlags & 0x10) != 0;

            // G1: Engine status badge
            SetLabel(_engineBadge, ref _lastEngineBadge, surge ? "FIELD SURGE" : (running ? "FIELD UP" : (starting ? "WAKING" : "DORMANT")), ref _lastEngineBadgeColor, surge ? HoloStyle.Hot : (running ? HoloStyle.Cyan : (starting ? HoloStyle.Amber : HoloStyle.Caption)));

            // G2: Chips
            SetLabel(_chip1, ref _lastChip1, running ? "LIFT HELD" : (starting ? "LIFT RISING" : "LIFT OFF"), ref _lastChip1Color, running ? HoloStyle.Cyan : (starting ? HoloStyle.Amber : HoloStyle.Caption));
            SetLabel(_chip2, ref _lastChip2, craft.HeightAboveGround > 2.0f ? "GEAR STOWED" : "GEAR DOWN", ref _lastChip2Color, craft.HeightAboveGround > 2.0f ? HoloStyle.Cyan : HoloStyle.Caption);
            // Field strength of 0.98 or more reads full. For example, 0.72 shows "FIELD 72%" in
            // amber, and below 0.5 it turns hot and also raises the thin-field alert.
            SetLabel(_chip3, ref _lastChip3, craft.FieldStrength >= 0.98f ? "FIELD FULL" : $"FIELD {craft.FieldStrength * 100f:0}%", ref _lastChip3Color, craft.FieldStrength >= 0.98f ? HoloStyle.Caption : (craft.FieldStrength >= 0.5f ? HoloStyle.Amber : HoloStyle.Hot));
            SetLabel(_chip4, ref _lastChip4, cloaked ? "CLOAKED" : (surge ? "SURGE" : "CRUISE"), ref _lastChip4Color, cloaked ? HoloStyle.Cyan : (surge ? HoloStyle.Hot : HoloStyle.Caption));

            // Telemetry alerts
            if (craft.FieldStrength < 0.5f && hud == null)
            {
                hud = "THIN FIELD - CEILING NEAR";
            }
            else if (!running && !starting && craft.HeightAboveGround > 3.0f && craft.Rpm > 0.1f && hud == null)
            {
                hud = "FIELD COLLAPSING";
            }
        }
        else if (vehicle is Boat boat)
        {
            bool running = boat.EngineOn;
            SetLabel(_engineBadge, ref _lastEngineBadge, boat.BoostActive ? "FULL AHEAD" : (running ? "OUTBOARDS RUN" : (boat.Starting ? "STARTING" : "ENG OFF")), ref _lastEngineBadgeColor, boat.BoostActive ? HoloStyle.Hot : (running ? HoloStyle.Cyan : (boat.Starting ? HoloStyle.Amber : HoloStyle.Caption)));
            // Trim text follows running or starting, but the cyan colour follows running only.
            SetLabel(_chip1, ref _lastChip1, running || boat.Starting ? "TRIM DOWN" : "TILTED UP", ref _lastChip1Color, running ? HoloStyle.Cyan : HoloStyle.Caption);
            
            string bLight = boat.Lights switch {
                Boat.LightMode.Running => "NAV LIGHTS",
                Boat.LightMode.Search => "SEARCHLIGHT",
                _ => "LIGHTS OFF"
            };
            SetLabel(_chip2, ref _lastChip2, bLight, ref _lastChip2Color, boat.Lights != Boat.LightMode.Off ? HoloStyle.Cyan : HoloStyle.Caption);
            
            // C3: Lever position
            float lever = boat.Lever;
            // A ±0.05 dead band counts as neutral. For example, lever -0.3 reads "ASTERN 30%" in
            // amber, and the anchored text appears only inside the band.
            bool neutral = Mathf.Abs(lever) <= 0.05f;
            SetLabel(_chip3, ref _lastChip3, lever > 0.05f ? $"AHEAD {lever * 100f:0}%" : (lever < -0.05f ? $"ASTERN {-lever * 100f:0}%" : (boat.Anchored ? "ANCHORED" : "NEUTRAL")), ref _lastChip3Color, lever < -0.05f ? HoloStyle.Amber : (lever > 0.05f ? HoloStyle.Cyan : (neutral && boat.Anchored ? HoloStyle.Cyan : HoloStyle.Caption)));
            // This anchor alert is set before the ventilation, flooding and shallow-water checks,
            // so it outranks them.
            if (boat.Anchored && !neutral && hud == null)
            {
                hud = "ANCHOR DOWN";
            }

            // G3: Bilge water mapping
            SetLabel(_chip4, ref _lastChip4, boat.Flooded <= 0.05f ? "BILGE DRY" : $"BILGE {boat.Flooded * 100f:0}%", ref _lastChip4Color, boat.Flooded > 0.30f ? HoloStyle.Hot : (boat.Flooded > 0.05f ? HoloStyle.Amber : HoloStyle.Caption));

            // Telemetry alerts
            if (boat.Ventilating && hud == null)
            {
                hud = "PROPS OUT OF WATER";
            }
            else if (boat.Flooded > 0.30f && hud == null)
            {
                hud = "TAKING ON WATER";
            }
            else if (boat.DepthUnderKeel < 0.6f && running && hud == null)
            {
                hud = "SHALLOW WATER";
            }
        }

        // Crew and helm
        SetLabel(_crewLabel, ref _lastCrewLabel, $"CREW: {occupiedSeats} / {vehicle.Seats.Count} SEATS");
        SetLabel(_helmRoleLabel, ref _lastHelmRoleLabel, vehicle is Helicopter || vehicle is Craft || vehicle is Jet ? "HELM: PILOT" : (vehicle is Boat ? "HELM: COXSWAIN" : "HELM: DRIVER"));

        // Maintenance and fuel warnings
        if (!record.IsRepaired)
        {
            if (hud == null)
            {
                // The null-conditional leaves the stage name null when there is no current stage,
                // and concatenation then yields just "MAINT: ".
                hud = "MAINT: " + record.CurrentStage?.Name.ToUpperInvariant();
            }
        }
        else if (record.Health < 0.25f && hud == null)
        {
            hud = "CRITICAL DAMAGE";
        }

        if (record.Fuel <= 0f)
        {
            if (hud == null)
            {
                hud = "FUEL EMPTY";
            }
        }
        else if (record.Fuel < (record.Spec.FuelCapacity * 0.15f) && hud == null)
        {
            hud = "LOW FUEL CAUTION";
        }

        // Warning blink
        if (hud != null)
        {
            SetLabel(_warn, ref _lastWarn, hud, ref _lastWarnColor, HoloStyle.Hot);
            // The warning is visible for the first 0.7 of each whole unit of _blink and hidden for
            // the rest, which produces the blink.
            _warn.Visible = (_blink % 1.0f) < 0.7f;
        }
        else
        {
            SetLabel(_warn, ref _lastWarn, "ALL SYSTEMS NOMINAL", ref _lastWarnColor, HoloStyle.Cyan);
            // Visibility is forced back on so that a blink-hidden state cannot carry over into the
            // nominal message.
            _warn.Visible = true;
        }

        // Leave progress
        _leaveBar.Value = vehicle.LeaveProgress * 100f;
        // The row is shown only while an exit is in progress. The bar runs 0..100 from the 0..1
        // progress.
        _leaveRow.Visible = vehicle.LeaveProgress > 0f;
        // Helicopters, craft and jets more than 3 units above ground show ejecting, and every
        // other case shows exiting.
        string leaveAction = vehicle is Helicopter h && h.HeightAboveGround > 3.0f || vehicle is Craft c && c.HeightAboveGround > 3.0f || vehicle is Jet j && j.HeightAboveGround > 3.0f ? "EJECTING..." : "EXITING...";
        SetLabel(_leaveCaption, ref _lastLeaveCaption, leaveAction);
    }
}
