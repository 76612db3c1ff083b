/*
 * Builds the passenger pod and hint banner, and each frame decides which cockpit panels are shown
 * and feeds them derived readings. `_Process` uses these panels and the pilot wings without null
 * checks, so the build methods need to have run first. With no seat vehicle or a dead body, it
 * hides everything and forgets the cached vehicle and seat. Otherwise it tracks time in the seat,
 * trip time and trip distance, then derives heading, ground speed, hull and fuel percentages with
 * threshold colours, and the occupied seat count. It routes these to the pilot wings or the
 * passenger pod according to piloting and the adaptive-HUD setting, then refreshes the hint
 * banner.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Vehicles;
using Zalteno.Core.Net;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>The walking player's in-vehicle cockpit readouts, laid out as two
/// dashboard wings and a seat schematic rather than one pill strip: the pilot
/// gets DRIVE (left) and NAV (right) instruments around the schematic; a
/// passenger gets a single compact pod, since only the pilot flies.</summary>
public sealed partial class VehicleHud : Control
{
    /// <summary>
    /// Creates the passenger pod and keeps its labels and bars in fields for per-frame updates. The
    /// texts given here are only what shows before the first update.
    /// </summary>
    void BuildPassengerPod()
    {
        _passengerPanel = new PanelContainer
        {
            Name = "VehiclePassengerPod",
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(248, 156),
        };
        _passengerPanel.AddThemeStyleboxOverride("panel", HoloStyle.Panel());
        // The anchored size matches `CustomMinimumSize`, so the pod sits at 16 px from the left
        // edge and 345 px above the bottom, spanning 248 by 156 px.
        UiKit.AnchorBottomLeft(_passengerPanel, new Vector2(16, -345), new Vector2(248, 156));
        AddChild(_passengerPanel);

        var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.AddThemeConstantOverride("separation", 3);
        _passengerPanel.AddChild(root);

        // Row 1: Vehicle Title + PASSENGER Badge
        var row1 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row1.AddThemeConstantOverride("separation", 6);
        _passengerTitle = HoloStyle.CaptionLabel("VEHICLE // PASSENGER", 11);
        _passengerTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerTitle.ClipText = true;
        _passengerBadge = HoloStyle.ValueLabel("PASSENGER", 9);
        _passengerBadge.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        row1.AddChild(_passengerTitle);
        row1.AddChild(_passengerBadge);
        root.AddChild(row1);

        root.AddChild(CreateDivider());

        // Row 2: SPEED + NAV
        var row2 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerSpeedVal = HoloStyle.ValueLabel("SPEED: 0 KM/H", 12);
        _passengerSpeedVal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerNavVal = HoloStyle.CaptionLabel("HDG: 000° N · ALT: 0 M", 9);
        row2.AddChild(_passengerSpeedVal);
        row2.AddChild(_passengerNavVal);
        root.AddChild(row2);

        // Row 3: HULL + FUEL
        var row3 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row3.AddThemeConstantOverride("separation", 8);

        var hullCol = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hullCol.AddThemeConstantOverride("separation", 1);
        _passengerHealthVal = HoloStyle.CaptionLabel("HULL: 100%", 9);
        // `CreateBar` returns the bar and hands back its fill through the out parameter. The
        // initial hull colour equals the colour `_Process` uses above 50% hull.
        _passengerHealthBar = CreateBar(out _passengerHealthFill, new Color(0.35f, 0.88f, 0.7f, 1f), 3);
        hullCol.AddChild(_passengerHealthVal);
        hullCol.AddChild(_passengerHealthBar);
        row3.AddChild(hullCol);

        var fuelCol = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        fuelCol.AddThemeConstantOverride("separation", 1);
        _passengerFuelVal = HoloStyle.CaptionLabel("FUEL: 100%", 9);
        _passengerFuelBar = CreateBar(out _passengerFuelFill, new Color(0.35f, 0.85f, 0.9f, 1f), 3);
        fuelCol.AddChild(_passengerFuelVal);
        fuelCol.AddChild(_passengerFuelBar);
        row3.AddChild(fuelCol);

        root.AddChild(row3);

        // Row 4: PILOT + RIDERS
        var row4 = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerDriverVal = HoloStyle.ValueLabel("DRIVER: ACTIVE", 9);
        _passengerDriverVal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _passengerRidersVal = HoloStyle.CaptionLabel("RIDERS: 1 / 4", 9);
        row4.AddChild(_passengerDriverVal);
        row4.AddChild(_passengerRidersVal);
        root.AddChild(row4);

        // Hidden by default; only shown once updated for a seat with a mounted gun.
        _passengerGunStatus = HoloStyle.ValueLabel("[DOOR GUN MOUNTED // READY - LMB FIRE]", 9);
        _passengerGunStatus.AddThemeColorOverride("font_color", HoloStyle.Cyan);
        _passengerGunStatus.HorizontalAlignment = HorizontalAlignment.Center;
        _passengerGunStatus.Visible = false;
        root.AddChild(_passengerGunStatus);

        _passengerLeaveRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _passengerLeaveRow.AddThemeConstantOverride("separation", 6);
        _passengerLeaveCaption = HoloStyle.CaptionLabel("EXITING...", 9);
        // The leave bar's fill is discarded, so only the bar itself is kept.
        _passengerLeaveBar = CreateBar(out _, HoloStyle.Amber, 4);
        _passengerLeaveRow.AddChild(_passengerLeaveCaption);
        _passengerLeaveRow.AddChild(_passengerLeaveBar);
        _passengerLeaveRow.Visible = false;
        root.AddChild(_passengerLeaveRow);
    }

    void BuildHintBanner()
    {
        // Anchors are all at the bottom centre, so the banner is a 22 px tall strip from 114 to 92
        // px above the screen bottom, centred horizontally.
        _hintPanel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _hintPanel.AddThemeStyleboxOverride("panel", HoloStyle.Inset(3));
        _hintPanel.AnchorLeft = 0.5f;
        _hintPanel.AnchorRight = 0.5f;
        _hintPanel.AnchorTop = 1f;
        _hintPanel.AnchorBottom = 1f;
        _hintPanel.OffsetTop = -114;
        _hintPanel.OffsetBottom = -92;
        AddChild(_hintPanel);
        // Starts empty; its text is set each frame.
        _hint = HoloStyle.CaptionLabel("", 12);
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hintPanel.AddChild(_hint);
    }

    public override void _Process(double delta)
    {
        var vehicle = Body.CurrentSeat?.Vehicle;
        bool alive = vehicle != null && !Body.IsDead;
        // Covers both leaving the vehicle and dying while seated.
        if (vehicle is null || !alive)
        {
            _leftPanel.Visible = false;
            _rightPanel.Visible = false;
            _passengerPanel.Visible = false;
            _hintPanel.Visible = false;
            _seatMap.Follow(null, 0f);
            // Resetting to -1 makes the next boarding look like a change, even into the same seat
            // of the same vehicle. That restarts both the seat timer and the trip counters.
            _lastVehicleId = -1; _lastSeat = -1;
            return;
        }
        int seatIndex = Body.CurrentSeat?.Index ?? -1;
        // Only `_lastSeat` is updated here. `_lastVehicleId` is left for the trip block below, so
        // that block still sees the vehicle change on this frame.
        if (seatIndex != _lastSeat || vehicle.VehicleId != _lastVehicleId) {
            _lastSeat = seatIndex;
            _seatedFor = 0f;
        }
        _seatedFor += (float)delta;
        _blink += (float)delta;

        _seatMap.Follow(vehicle, (float)delta);

        bool piloting = Body.IsPiloting;
        VehicleRecord record = vehicle.Record;
        Vector3 velocity = vehicle.Motion;
        Basis basis = vehicle.GlobalBasis;
        Vector3 forward = -basis.Z;
        Vector3 pos = vehicle.GlobalPosition;

        // Forward is -Z, so facing -Z gives 0° and facing +X gives `atan2(1, 0)` = 90°, a
        // clockwise compass bearing.
        float headingDegrees = Mathf.RadToDeg(Mathf.Atan2(forward.X, -forward.Z));
        // `PosMod` maps negative angles into 0..360, so -90° becomes 270. Rounding 359.6 gives
        // 360, which the next line folds back to 0.
        int headingValue = Mathf.RoundToInt(Mathf.PosMod(headingDegrees, 360f));
        if (headingValue == 360) headingValue = 0;
        string compass = CardinalDirection(headingValue);

        Vector2 horizontalVel = new Vector2(velocity.X, velocity.Z);
        // Only horizontal speed counts, converted from m/s to km/h. A motion of (10, -5, 0) shows
        // 36 km/h.
        float kph = horizontalVel.Length() * 3.6f;

        if (_lastVehicleId != vehicle.VehicleId)
        {
            _lastVehicleId = vehicle.VehicleId;
            _tripSeconds = 0f;
            _tripDistanceMeters = 0f;
            _lastVehiclePos = pos;
        }
        else
        {
            _tripSeconds += (float)delta;
            float frameDistance = (float)pos.DistanceTo(_lastVehiclePos);
            // A single-frame jump of 200 m or more is left out of the trip distance. The position
            // is still re-based, so the next frame measures from the new spot.
            if (frameDistance < 200f) _tripDistanceMeters += frameDistance;
            _lastVehiclePos = pos;
        }

        // Health is scaled by 100 and clamped. A health of 0.4 gives 40%, which falls in the amber
        // band (above 25, not above 50); 25% or less is red.
        float hullPct = Mathf.Clamp(record.Health * 100f, 0f, 100f);
        Color hullColor = hullPct > 50f ? new Color(0.35f, 0.88f, 0.7f, 1f) : (hullPct > 25f ? HoloStyle.Amber : new Color(0.95f, 0.32f, 0.28f, 1f));

        float fuelMax = record.Spec.FuelCapacity;
        // A zero or negative capacity reads as a full tank. Fuel 30 of 200 gives 15%, which is
        // amber (above 12, not above 25); 12% or less uses the hot colour.
        float fuelPct = Mathf.Clamp(fuelMax > 0f ? (record.Fuel / fuelMax) * 100f : 100f, 0f, 100f);
        Color fuelColor = fuelPct > 25f ? new Color(0.35f, 0.85f, 0.9f, 1f) : (fuelPct > 12f ? HoloStyle.Amber : HoloStyle.Hot);

        int occupied = 0;
        foreach (var s in vehicle.Seats) if (!s.IsFree) occupied++;
        // A local pilot is named. Otherwise a non-zero controller peer means someone remote
        // drives, and neither means the vehicle is parked.
        string driverName = vehicle.Pilot is { } pilot ? GameSession.DisplayNameOf(pilot) : (vehicle.ControllerPeer != 0 ? "REMOTE DRIVER" : "NO DRIVER (PARKED)");

        bool adaptive = GameSettings.HudAdaptive;
        // With the adaptive HUD on, neither the pilot wings nor the passenger pod is shown or
        // updated.
        bool showLeft = piloting && !adaptive;
        _leftPanel.Visible = showLeft;
        _rightPanel.Visible = showLeft;
        _passengerPanel.Visible = !piloting && !adaptive;

        if (showLeft) {
            UpdatePilotLeftWing(vehicle, record, hullPct, hullColor, fuelPct, fuelColor, fuelMax, occupied);
            UpdatePilotRightWing(vehicle, pos, headingValue, compass, basis, forward);
        } else if (!piloting && !adaptive) {
            UpdatePassengerPod(vehicle, record, kph, pos, headingValue, compass, hullPct, hullColor, fuelPct, fuelColor, driverName, occupied);
        }

        // Runs before the visibility and countdown logic below, so on the adaptive HUD the
        // countdown overwrites whatever text this set.
        UpdateHintBanner(vehicle, piloting);

        bool leaving = vehicle.LeaveProgress > 0f;
        // The banner also stays up while a bench gun is drawn without a clear aim.
        bool hintAim = Body.BenchGunDrawn && !Body.BenchAimClear;
        // On the adaptive HUD the banner is a transient tip; the leave
        // countdown keeps it up for as long as the key is held.
        _hintPanel.Visible = !adaptive || _seatedFor < HintSeconds || leaving || hintAim;
        if (adaptive && leaving)
        {
            // Leave progress becomes ten blocks. A progress of 0.46 rounds to 5 filled and 5
            // empty; clamping keeps the counts within 0..10.
            int steps = Mathf.Clamp(Mathf.RoundToInt(vehicle.LeaveProgress * 10f), 0, 10);
            // The label says EJECTING when the vehicle reports that leaving this seat ejects the
            // player.
            bool eject = Body.CurrentSeat != null && vehicle.ShouldEjectOnLeave(Body.CurrentSeat);
            _hintKeyValid = false;
            SetLabel(_hint, ref _lastHintText,
                $"{(eject ? "EJECTING" : "LEAVING")}  {new string('▮', steps)}{new string('▯', 10 - steps)}  ·  LET GO OF [{Leave}] TO STAY");
        }
    }
}
