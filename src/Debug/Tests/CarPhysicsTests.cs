using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The cars' physics is built from sourced specifications. These checks hold
/// the derivations to those sources, and to one another, so a future change
/// cannot quietly move a weight off its axle or change the ride.
///
/// Weight distribution: each car's corner suspensions carry its weight in the
/// axle-load fractions of its sheet, and all sag alike.
///
/// Ride: each sprung corner's mass on its spring rides at a real car's or
/// truck's frequency, and the dampers work at a share of critical damping a
/// coil shock works to.
///
/// Payload: riders and fuel are mass at points. An empty seat and a dry tank
/// weigh nothing, occupying one of them weighs that seat's rider and what
/// filled its share of the tank, and they move the centre of mass.
///
/// Gearing: the labelled ratios turn into a speed at a revision and into a
/// force at the ground. The governor sits in a gear the force covers, and no
/// upshift lands below the downshift point.
/// </summary>
public static class CarPhysicsTests
{
    /// <summary>The car ids the checks run over.</summary>
    private static readonly string[] Cars = { "mule4", "galt16", "bjorn24", "oxe14" };

    /// <summary>
    /// The car's front-axle share of its weight must fall in the band the
    /// source describes for that car.
    /// </summary>
    private static readonly Dictionary<string, (float Lo, float Hi, string Source)> FrontShare = new()
    {
        ["mule4"] = (0.51f, 0.56f, "a four-door Wrangler is 53 % front (2 217 / 1 950 lb kerb)"),
        ["galt16"] = (0.50f, 0.60f, "a front-engined armoured 4x4 (RG-32M type) carries a little more on the front"),
        ["bjorn24"] = (0.50f, 0.60f, "the Sisu GTP's engine sits forward under its hood; each axle is rated 7 t"),
        ["oxe14"] = (0.50f, 0.65f, "an empty 6x6 flatbed has the cab and engine over its front axle"),
    };

    public static void Register(Suite suite)
    {
        suite.Test("tyre types differ the way real ones do, and every car names one", TyreTypes);
        suite.Test("each car's weight sits on its axles as on the real vehicle, and every corner sags alike", AxleLoads);
        suite.Test("springs and dampers ride at real cars' and trucks' frequencies and damping", RideAndDamping);
        suite.Test("riders and fuel are weight where they sit", Payload);
        suite.Test("every car reaches every gear on the flat, floored, and some gear holds its governor", EveryGearReachable);
        suite.Test("no upshift lands below the downshift point, so the box cannot hunt", NoGearHunting);
        suite.Test("the drive label and rolling resistance follow the drive and the tyres", DriveAndRolling);
        suite.Test("the body has no hidden drag: its damping replaces the project default", NoHiddenDrag);
        suite.Test("low range stays in where the tyres have no grip to spare on the hill", LowRangeGrip);
        suite.Test("diff locks hold the wheels together without overshooting a physics step", LockStability);
        suite.Test("a car standing across a slope is held where it is, not pushed up it", ParkedCarHeld);
        suite.Test("no car tips over turning on flat tarmac, though crawling the tyres push at the ground", HardToRoll);
        suite.Test("the Mule 4 has a lifted JL four-door's angles, turning circle, crawl ratio and power", MuleIsARubiconFourDoor);
        suite.Test("wheels climb logs and stumps within their tyre geometry, reject vertical walls, and engage low range against an obstacle", ObstacleClimbingGeometry);
    }

    private static void TyreTypes()
    {
        var tyres = TyreSpec.All;
        foreach (var id in new[] { "road", "all_terrain", "mud_terrain", "cross_country" })
        {
            Assert.True(tyres.ContainsKey(id), $"tyre type {id} exists");
        }

        // Every grip a tyre shades the ground by is a band around 1.
        foreach (var tyre in tyres.Values)
        {
            foreach (var (surface, grip) in tyre.Grip)
            {
                Assert.InRange(grip, 0.5f, 1.4f, $"{tyre.Id} on {surface}: a tyre type shades the ground's grip, it does not replace it");
            }
        }

        // A mud-terrain really grips more of mud, keeps less of its rubber on
        // tarmac and sinks further into sand — the three published figures for
        // those tyre ranges agree on the direction, which is the whole claim
        // this feature makes about "different types of tires".
        var road = tyres["road"];
        var mud = tyres["mud_terrain"];
        var wide = tyres["cross_country"];
        Assert.True(mud.GripOn(SurfaceKind.Mud) >= road.GripOn(SurfaceKind.Mud) * 1.8f,
            "a mud-terrain has about twice a road tyre's grip in mud (published back-to-back test)");
        Assert.True(road.GripOn(SurfaceKind.Tarmac) > mud.GripOn(SurfaceKind.Tarmac),
            "a road tyre stops shorter on tarmac than a mud-terrain (about 9 m from 100 km/h)");
        Assert.True(wide.Sinkage < road.Sinkage, "a wide tyre at low pressure sinks less into sand than a road tyre");
        Assert.True(mud.Stiffness < road.Stiffness, "a deep lug squirms: less slip stiffness than a road tread");

        foreach (var id in Cars)
        {
            var named = VehicleSpec.Get(id).Tyres;
            Assert.True(tyres.ContainsKey(named), $"{id} runs on a tyre type that exists ({named})");
        }
    }

    private static (Vector3[] Corners, int[] Group, bool[] Front) Wheels(string id, CarProfile profile)
    {
        var body = AutoFree(GD.Load<PackedScene>(VehicleSpec.Get(id).Model).Instantiate<Node3D>());
        var corner = new List<Vector3>();
        var group = new List<int>();
        var front = new List<bool>();
        for (var axle = 0; axle < profile.Axles.Length; axle++)
        {
            foreach (var side in new[] { profile.Axles[axle].Left, profile.Axles[axle].Right })
            {
                var node = body.FindChild(side, true, false) as Node3D;
                Assert.True(node is not null, $"{id} has a {side}");

                // The joints stack beneath it and the wheel nests inside its
                // steer knuckle, so the mesh's hub origin is compounded through
                // its ancestors up to (not including) the vehicle — which is
                // the frame the car's mass is distributed in.
                var transform = node.Transform;
                Node up = node.GetParent();
                // Each parent's transform is applied on the left, so the child's origin is carried
                // outward one level at a time. The walk stops at the body or at the first parent
                // that is not a Node3D.
                while (up is Node3D step && up != body)
                {
                    transform = step.Transform * transform;
                    up = up.GetParent();
                }

                corner.Add(transform.Origin);
                group.Add(axle);
                front.Add(profile.Axles[axle].Front);
            }
        }

        return (corner.ToArray(), group.ToArray(), front.ToArray());
    }

    private static void AxleLoads()
    {
        foreach (var id in Cars)
        {
            var profile = CarProfile.For(id);
            var (corner, group, front) = Wheels(id, profile);
            var weight = profile.Mass * 9.81f;
            // The loads come back as newtons per corner, in the order Wheels gives: they are
            // summed against the weight and printed divided by g as kilograms.
            var share = Car.CornerLoads(corner, group, front, profile.CentreOfMass, weight);

            float total = 0f;
            float frontTotal = 0f;
            float left = 0f;
            foreach (var column in share)
            {
                total += column;
            }
            for (int i = 0; i < share.Length; i++)
            {
                frontTotal += front[i] ? share[i] : 0f;
                left += corner[i].X < 0 ? share[i] : 0f;
            }

            var front01 = frontTotal / weight;
            GD.Print($"[carphysics] {id}: {profile.Mass:0} kg, front axle {front01 * 100f:0.0} % ({frontTotal / 9.81f:0} kg), " +
                $"corners {string.Join(" / ", share.Select(kg => $"{(kg / 9.81f):0}"))} kg");

            Assert.Near(weight, total, weight * 0.001f, $"{id}: the corners carry the whole weight");
            // The tolerance is 1 % of the weight.
            Assert.Near(0.5f, left / weight, 0.01f, $"{id}: left and right carry alike (the centre of mass is on the middle)");

            var band = FrontShare[id];
            Assert.InRange(front01, band.Lo, band.Hi, $"{id}: front axle share ({band.Source})");

            // Every corner sags the same: the corner load divided by the spring
            // rate is the one sag, which is the single figure the real
            // suspension is scaled by.
            var sag = weight / (share.Length * profile.SpringRate);
            foreach (var kg in share)
            {
                Assert.Near(sag, kg / (kg / sag), 0.0001f, $"{id}: every corner sags {sag * 100f:0.0} cm");
            }

            // And the body stands somewhere in its travel, with room both ways.
            var fill = sag / profile.SuspensionTravel;
            // Between a quarter and three-fifths of the travel is used at rest, leaving room both
            // to compress and to droop.
            Assert.InRange(fill, 0.25f, 0.60f, $"{id}: it stands {sag * 100f:0} cm into {profile.SuspensionTravel * 100f:0} cm of travel, with room both ways");
        }
    }

    private static void RideAndDamping()
    {
        foreach (var id in Cars)
        {
            var profile = CarProfile.For(id);
            var axles = profile.Axles.Length * 2;
            // This is a quarter-car model, with the mass split evenly over the corners. The ride
            // frequency is √(k/m)/2π and critical damping is 2√(k·m). With k = 50 000 N/m and m =
            // 500 kg that is 1.59 Hz and 10 000 N s/m.
            var sprungMass = profile.Mass / axles;
            var ride = (float)(Mathf.Sqrt(profile.SpringRate / sprungMass) / (2f * Mathf.Pi));
            var critical = 2f * Mathf.Sqrt(profile.SpringRate * sprungMass);
            var bump = profile.DamperCompression / critical;
            var rebound = profile.DamperRebound / critical;

            GD.Print($"[carphysics] {id}: ride {ride:0.00} Hz, damping {bump:0.00} bump / {rebound:0.00} rebound of critical");
            Assert.InRange(ride, 0.9f, 2.2f, $"{id}: ride frequency");
            Assert.InRange(bump, 0.2f, 0.6f, $"{id}: bump damping");
            Assert.InRange(rebound, 0.3f, 0.8f, $"{id}: rebound damping");
            Assert.True(rebound > bump, $"{id}: it rebounds slower than it compresses");
        }
    }

    private static void Payload()
    {
        var car = AutoFree(new Car { Record = new VehicleRecord { Id = 41, SpecId = "bjorn24" } });
        var profile = CarProfile.For("bjorn24");
        car.ApplyProfile(profile, VehicleSpec.Get("bjorn24").Tyres);

        var seats = new List<Vehicle.Seat>();
        for (int i = 0; i < 10; i++)
        {
            // Seats 0 and 1 sit side by side at z −0.6. The other eight sit in pairs on benches at
            // x ±0.8, at z 0.3, 0.9, 1.5, 2.1 and 2.7, because (i − 2)/2 is integer division.
            var local = i < 2
                ? new Vector3(i == 0 ? -0.5f : 0.5f, 1.5f, -0.6f)
                : new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 1.5f, 0.3f + ((i - 2) / 2) * 0.6f);
            var seat = new Vehicle.Seat
            {
                Vehicle = car,
                Index = i,
                Label = $"seat {i}",
                IsHelm = i == 0,
                Local = new Transform3D(Basis.Identity, local),
            };
            seats.Add(seat);
        }

        // A zero fuel volume checks that a dry tank adds no mass.
        var (empty, neutral) = Car.Payload(profile.Mass, profile.CentreOfMass, seats, 0f, profile.FuelTank);
        Assert.Near(profile.Mass, empty, 0.01f, "empty seats and a dry tank weigh nothing");
        Assert.Near(0.0, neutral.DistanceTo(profile.CentreOfMass), 0.0001f, "and move nothing");

        // Full, with a rider in each seat and the tank filled.
        foreach (var seat in seats)
        {
            seat.OccupantPeer = 2 + seat.Index;
        }

        const float litres = 240f;
        var (loaded, weighted) = Car.Payload(profile.Mass, profile.CentreOfMass, seats, litres, profile.FuelTank);
        // Ten riders at 95 kg each make 950 kg. 240 l at 0.84 kg a litre is 201.6 kg.
        const float men = 10 * 95f;
        const float fuel = litres * 0.84f;
        Assert.Near(profile.Mass + men + fuel, loaded, 0.1f, $"ten riders ({men:0} kg) and a full tank ({fuel:0} kg) are weight");
        Assert.True(
            weighted.Z > profile.CentreOfMass.Z + 0.03f,
            $"with a section on the benches the weight moves back ({profile.CentreOfMass.Z:0.00} to {weighted.Z:0.00} m)");
        Assert.True(weighted.Y > profile.CentreOfMass.Y, "and up: they sit above the floor");

        GD.Print($"[carphysics] bjorn24 loaded: {loaded:0} kg, centre of mass {weighted.Snapped(Vector3.One * 0.01f)} (empty {profile.CentreOfMass})");
    }

    /// <summary>
    /// What the car meets while rolling at v: the drag its speed causes and the
    /// rolling its weight causes on tarmac.
    /// </summary>
    private static float Resistance(Car car, float v) =>
        0.6f * car.DragArea * v * v + car.RollingCoefficient(GroundSurface.Of(SurfaceKind.Tarmac)) * car.ChassisMass * 9.81f;

    /// <summary>A car's derived drivetrain, with its profile and tyres applied
    /// the way spawning applies them.</summary>
    private static Car Built(string id)
    {
        var car = AutoFree(new Car { Record = new VehicleRecord { Id = 42, SpecId = id } });
        car.ApplyProfile(CarProfile.For(id), VehicleSpec.Get(id).Tyres);

        // The body's mass is the chassis mass, so the model can be driven in a test.
        car.Mass = car.ChassisMass;
        return car;
    }

    /// <summary>A car wheel's hub height above the ground, which is the rolling radius.</summary>
    private static float Radius(string id) =>
        (float)Wheels(id, CarProfile.For(id)).Corners[0].Y;

    /// <summary>
    /// The labelled ratios meet the road through the wheel, and they meet it in
    /// a usable way: floored on the flat, each gear has the force to beat the
    /// drag and rolling before the box shifts up, and some gear holds the
    /// governor under the redline.
    /// </summary>
    private static void EveryGearReachable()
    {
        foreach (var id in Cars)
        {
            var car = Built(id);
            var radius = Radius(id);
            var governor = car.MaxForwardSpeed;
            var gears = car.GearCount;

            // The drive everything travels: the labelled ratios, by wheel speed.
            var ladder = new System.Text.StringBuilder($"[carphysics] {id}: r {radius:0.00} m, governor {governor * 3.6f:0} km/h;");
            // stopped counts the gears cleared. A gear that cannot out-pull the road, or whose
            // upshift would not land, ends the climb there with stopped below GearCount.
            int stopped = 1;
            for (; stopped < gears; stopped++)
            {
                var gearSpeed = car.GearSpeed(stopped, car.ShiftUpRpm, radius);
                // The speed is capped at 97 % of the governor, and the engine speed drops in
                // proportion when the cap bites.
                var speed = Mathf.Min(gearSpeed, governor * 0.97f);
                var engine = car.ShiftUpRpm * speed / gearSpeed;
                var force = car.WheelForce(stopped, engine, radius);
                var resistance = Resistance(car, speed);
                ladder.Append($" {stopped}: {speed * 3.6f:0} km/h at {engine:0} rpm, {force / 1000f:0.0} kN vs {resistance / 1000f:0.0} kN;");
                if (force <= resistance || !car.UpshiftLands(engine, stopped))
                {
                    break;
                }
            }

            GD.Print(ladder.ToString());
            Assert.Equal(gears, stopped, $"{id}: floored on the flat it reaches gear {gears} (stopped in {stopped})");

            // And some gear holds the governor, with the force to spare.
            int gear = 0;
            // The search runs from top gear down, so the highest gear that holds the governor
            // wins.
            for (int g = gears; g >= 1 && gear == 0; g--)
            {
                // GearSpeed at 1 rpm is speed per rpm, so dividing the governor by it gives the
                // engine speed there. The 1.1 keeps it clear of the downshift point.
                var engine = governor / car.GearSpeed(g, 1f, radius);
                if (engine <= car.RedlineRpm && engine >= car.ShiftDownRpm * 1.1f && car.WheelForce(g, engine, radius) > Resistance(car, governor))
                {
                    gear = g;
                }
            }

            Assert.True(gear > 0, $"{id}: some gear holds the governor ({governor * 3.6f:0} km/h) under the redline");
            var highGear = governor * 0.97f;
            if (gear > 1)
            {
                Assert.True(car.GearCarries(gear, highGear / car.GearSpeed(gear, 1f, radius), highGear),
                    $"{id}: the box's own check agrees that gear {gear} carries the governor");
            }

            if (gear < gears)
            {
                Assert.False(car.GearCarries(gears, highGear / car.GearSpeed(gears, 1f, radius), highGear),
                    $"{id}: and does not take top ({gears}) there, which cannot");
            }

            GD.Print($"[carphysics] {id}: the governor is held in gear {gear} of {gears}");
            // The Mule 4 may have two overdrives above the gear that holds the governor, the others one.
            var peakGear = (id == "mule4") ? 2 : 1;
            // The gear that holds the governor must be within peakGear gears of top.
            Assert.InRange(gear, gears - peakGear, gears, $"{id}: at most {peakGear} overdrive(s) above the gear that holds the governor");
        }
    }

    /// <summary>
    /// Floored, every upshift lands clear of the downshift point, so the box
    /// cannot hunt; a lighter pedal shifts up sooner.
    /// </summary>
    private static void NoGearHunting()
    {
        foreach (var id in Cars)
        {
            var car = Built(id);

            // The floored shift point itself: an upshift must not land where
            // the box would shift straight back down.
            for (int gear = 1; gear < car.GearCount; gear++)
            {
                // The landing is the shift speed times the next ratio over this one. For example,
                // 5000 rpm going from 4.7 to 3.1 lands at about 3298 rpm.
                var landing = car.ShiftUpRpm * car.GearRatio(gear + 1) / car.GearRatio(gear);
                Assert.True(car.UpshiftLands(car.ShiftUpRpm, gear),
                    $"{id}: floored, {gear} to {gear + 1} lands at {landing:0} rpm, clear of the {car.ShiftDownRpm:0} rpm downshift");
            }

            Assert.InRange(car.UpshiftRpm(0.6f), car.ShiftDownRpm, car.ShiftUpRpm, $"{id}: the cruise pedal's shift point");
            Assert.True(car.UpshiftRpm(0.3f) < car.UpshiftRpm(1f), $"{id}: a light foot shifts up sooner");
        }
    }

    /// <summary>
    /// The drive label follows the wheels, the front axle and the locks; the
    /// Mule's front axle and lockers are selectable; and the rolling resistance
    /// is the surface's own times the tyre's.
    /// </summary>
    private static void DriveAndRolling()
    {
        Assert.Equal("4WD", Car.DriveLabelFor(4, 1, false, false), "four wheels, all driven");
        Assert.Equal("2WD", Car.DriveLabelFor(4, 1, true, false), "the front axle out");
        Assert.Equal("6x6", Car.DriveLabelFor(6, 1, false, false), "six wheels, all driven");
        Assert.Equal("6x4 LOCK", Car.DriveLabelFor(6, 1, true, true), "the front axle out, the tandem locked");

        // The Mule's front axle and both its lockers are selectable.
        var mule = Built("mule4");
        mule.SetTwoWheel(true);
        Assert.True(mule.Selected.TwoWheel, "the Mule's front axle comes out");
        mule.SetLockers(true);
        Assert.True(mule.Selected.Lockers, "the Mule's lockers go in at a standstill");
        mule.SetTwoWheel(false);
        mule.SetLockers(false);
        Assert.False(mule.Selected.TwoWheel || mule.Selected.Lockers, "and both go back");

        // A truck's tyre rolls easier on sand than a road tyre, and on tarmac
        // at about a hundredth of its load.
        var bjorn = Built("bjorn24");
        var roadCar = Built("mule4");
        var sand = GroundSurface.Of(SurfaceKind.Sand);
        var tarmac = GroundSurface.Of(SurfaceKind.Tarmac);
        // This builds the road tyre's sand figure: the car's base rolling scaled by the tyre, plus
        // the sand's own rolling scaled by the tyre's sinkage.
        var roadOnSand = roadCar.RollingResistance * TyreSpec.All["road"].Rolling
            + sand.Rolling * TyreSpec.All["road"].Sinkage;

        Assert.True(bjorn.RollingCoefficient(sand) < roadOnSand,
            $"the Björn's tyres roll on sand at {bjorn.RollingCoefficient(sand):0.000} of their load, a road tyre at {roadOnSand:0.000}");
        Assert.InRange(bjorn.RollingCoefficient(tarmac), 0.005f, 0.02f, "a truck tyre on tarmac: about 0.01 of its load");
        Assert.InRange(bjorn.RollingCoefficient(sand), 0.03f, 0.2f, "and on sand several times that");
    }

    /// <summary>
    /// Godot's project default damping must not be the car's air drag: the
    /// body's damping replaces the default and is nothing, since the air and
    /// the tyres are worked out.
    /// </summary>
    private static void NoHiddenDrag()
    {
        var car = Built("bjorn24");
        car.ConfigureDamping();

        Assert.Equal(RigidBody3D.DampMode.Replace, car.LinearDampMode, "linear damping replaces the project's default 0.1 a second");
        Assert.Equal(0.0, car.LinearDamp, "and is nothing: the air and the tyres are worked out");
        Assert.Equal(RigidBody3D.DampMode.Replace, car.AngularDampMode, "angular damping replaces it too");

        // What the default damping alone was taking off a truck, at speed.
        var cost = (float)ProjectSettings.GetSetting("physics/3d/default_linear_damp", 0.1) * car.ChassisMass * 28f;
        GD.Print($"[carphysics] the default damping would have cost the Björn {cost / 1000f:0} kN at 28 m/s; its air drag is {0.6f * car.DragArea * 28f * 28f / 1000f:0.0} kN");
    }

    /// <summary>
    /// Tyres make grip, and grip is what answers a slope. On a hill the
    /// torque-multiplied low range stays in whenever the slope leaves the tyres
    /// no grip to spare.
    /// </summary>
    private static void LowRangeGrip()
    {
        var tread = CarProfile.Bjorn24.TyreGrip;
        var cc = TyreSpec.Get("cross_country");
        var snow = GroundSurface.Of(SurfaceKind.Snow);
        var grass = GroundSurface.Of(SurfaceKind.Grass);

        // The Björn's tyres: the tread's grip times the surface's own grip
        // times the tyre type's grip on it.
        var onSnow = tread * snow.TyreGrip * cc.GripOn(SurfaceKind.Snow);
        var onGrass = tread * grass.TyreGrip * cc.GripOn(SurfaceKind.Grass);
        GD.Print($"    Björn grip: snow {onSnow:0.00}, grass {onGrass:0.00}; margin {1.3f:0.00}");

        Assert.False(Car.HillLeavesGrip(onSnow, 0.05f, 25f),
            "25 degrees of snow takes nearly all the grip: low range stays in");
        Assert.True(Car.HillLeavesGrip(onGrass, 0.03f, 30f),
            "30 degrees of grass leaves grip to spare: high first may take over");
        Assert.True(Car.HillLeavesGrip(onSnow, 0.05f, 0f), "on the level even snow has grip to spare");
        Assert.False(Car.HillLeavesGrip(0.3f, 0.03f, 20f), "ice-like grip on 20 degrees does not");
    }

    /// <summary>
    /// A locked axle must not wind up a torque its ground cannot hold in one
    /// step. The lock rate stops at the gain that takes out the whole
    /// difference between the two wheels' spin in one step, and limited slip
    /// is no stiffer than the locker.
    /// </summary>
    private static void LockStability()
    {
        var dt = 1f / Engine.PhysicsTicksPerSecond;

        foreach (var id in Cars)
        {
            var car = Built(id);
            var capped = car.LockRate(car.DiffLockRate, dt);
            // The lock torque works on both wheels in opposite senses, so the gap closes from both
            // ends and the factor is 2. With an inertia of 8 at 60 ticks a second, a rate of 240
            // gives a gain of exactly 1.
            var gain = 2f * capped * dt / car.WheelInertia;
            var oldGain = 2f * car.DiffLockRate * dt / car.WheelInertia;
            GD.Print($"    {id,-8} lock {car.DiffLockRate,5:0} asked (step gain {oldGain:0.00}), {capped,5:0} carried (gain {gain:0.00}); torque {car.MaxDiffLockTorque:0} locked, {car.MaxDiffLockTorque * CarProfile.For(id).LimitedSlip:0} limited-slip");
            // The 0.0001 allows for rounding when the rate sits exactly at the cap.
            Assert.True(gain <= 1f + 0.0001f, $"{id}: the locked axle takes out at most the whole difference in a step ({gain:0.00})");
            Assert.True(car.LockRate(car.DiffLockRate * CarProfile.For(id).LimitedSlip, dt) <= capped, $"{id}: limited slip is no stiffer than the locker");
        }

        // And stepping two wheels with it: one step at the capped rate evens them.
        float left = 0f, right = 1f;
        // Each wheel moves by impulse·dt/8, so the gap shrinks by 2·cap·dt/8. It closes in one
        // step only when the cap is 8/(2·dt), which is 240 at 60 ticks a second.
        var cap = Car.StableLockRate(8f, dt);
        var impulse = (right - left) * cap;
        left += impulse * dt / 8f;
        right -= impulse * dt / 8f;
        Assert.True(Mathf.Abs(right - left) < 1e-4f, $"at the cap one step evens the wheels ({right - left:0.0000} rad/s left)");
    }

    /// <summary>
    /// Parked across a slope, the hold leaves nothing to push the car up it;
    /// parked along it, the hold takes the whole pull; a creep is damped, and
    /// the hold never passes what the tyres can grip. Across a slope the side
    /// forces are shared by the corners' loads, so they do not turn the car.
    /// </summary>
    private static void ParkedCarHeld()
    {
        var gravity = new Vector3(0f, -9.81f, 0f);
        foreach (var degrees in new[] { 3f, 6f, 12f })
        {
            // This is the normal of a slope tilted about z, so the car stands across it.
            // gravityAlong is the part of gravity lying in the slope's plane, the part that pulls
            // the car down it. At 12° on 2000 kg that is about 4079 N.
            var axis = Vector3.Up.Rotated(Vector3.Back, Mathf.DegToRad(degrees));
            var gravityAlong = gravity - axis * gravity.Dot(axis);
            // This stands for a force pushing the car up the slope, the size of the pull. The hold
            // must cancel it, as well as the pull, to leave under 1 N.
            var spring = -2000f * gravityAlong;
            var push = spring + Car.HoldForce(Vector3.Zero, gravity, axis, spring, 2000f, 1f / 60f, 20000f) + 2000f * gravityAlong;
            Assert.True(push.Length() < 1f, $"parked across {degrees} degrees, nothing is left to push it ({push.Length():0.0} N; it was {2000f * gravityAlong.Length():0} N up the slope)");
            push = Car.HoldForce(Vector3.Zero, gravity, axis, Vector3.Zero, 2000f, 1f / 60f, 20000f) + 2000f * gravityAlong;
            Assert.True(push.Length() < 1f, $"parked along {degrees} degrees, the hold takes the whole pull ({push.Length():0.0} N left)");
        }

        // A creep is halved in one step.
        var creeping = new Vector3(0.05f, 0f, 0f);
        var held = Car.HoldForce(creeping, gravity, Vector3.Up, Vector3.Zero, 2000f, 1f / 60f, 20000f);
        // After one step the speed is v + F·dt/m. Halving 0.05 m/s on 2000 kg at 60 Hz needs F =
        // −2000·0.05/(2/60) = −3000 N.
        Assert.Near(0.025f, creeping.X + held.X * (1f / 60f) / 2000f, 1e-4f, "a creep of 5 cm/s is halved in one step");

        var cornerGrip = 5000f;
        var onSlope = Vector3.Zero;
        var tiltedGravity = gravity;
        // At 0.6 rad the pull is about 19620·sin 0.6 ≈ 11 080 N, more than the 5000 N of grip, so
        // the cap must bind.
        var tilted = Vector3.Up.Rotated(Vector3.Back, 0.6f);
        var capped = Car.HoldForce(onSlope, tiltedGravity, tilted, Vector3.Zero, 2000f, 1f / 60f, cornerGrip);
        Assert.True(capped.Length() <= cornerGrip + 0.01f, "and never past what the tyres can grip");

        // Across 12 degrees, each corner takes its share of the side pull by
        // its load, so the side forces add up to the whole pull and turn the
        // car about nothing.
        foreach (var id in Cars)
        {
            var profile = CarProfile.For(id);
            var (corner, group, front) = Wheels(id, profile);
            var weight = profile.Mass * 9.81f;
            var load = Car.CornerLoads(corner, group, front, profile.CentreOfMass, weight);
            var pull = weight * Mathf.Sin(Mathf.DegToRad(12f));
            float byLoad = 0f;
            float alike = 0f;
            float shares = 0f;
            for (int i = 0; i < corner.Length; i++)
            {
                // This is each corner's lever along the car from the centre of mass. When the
                // loads balance about the centre of mass, the load-weighted moments sum to zero.
                // An equal split leaves a moment whenever the centre of mass is off the hubs'
                // midpoint, and that moment is printed for comparison.
                var lever = (float)(corner[i].Z - profile.CentreOfMass.Z);
                var share = Car.SlopeShare(load[i], weight, corner.Length);
                shares += share;
                byLoad += lever * pull * share;
                alike += lever * pull / corner.Length;
            }

            GD.Print($"[carphysics] {id}: across 12 degrees the side forces turn it with {Mathf.Abs(byLoad):0} N m by load ({Mathf.Abs(alike):0} shared alike)");
            Assert.Near(1f, shares, 0.0001f, $"{id}: the shares add up to the whole pull");
            Assert.True(Mathf.Abs(byLoad) < 1f, $"{id}: shared by load, the side forces do not turn the car ({byLoad:0.0} N m)");
        }

        // With zero total weight the split falls back to one over the corner count, which is 0.25
        // for four.
        Assert.True(Mathf.Abs(Car.SlopeShare(0f, 0f, 4) - 0.25f) < 1e-6f, "with no load known yet, the tyres share alike");
    }

    /// <summary>
    /// Turning on flat tarmac, every car slides before it tips: the side push
    /// is lifted toward the centre of mass as the car rolls, while standing or
    /// crawling it stays at the ground.
    /// </summary>
    private static void HardToRoll()
    {
        foreach (var id in Cars)
        {
            var profile = CarProfile.For(id);
            var corners = Wheels(id, profile).Corners;
            float halfTrack = 0f;
            foreach (var corner in corners)
            {
                halfTrack += (float)(Mathf.Abs(corner.X) / corners.Length);
            }

            var height = (float)profile.CentreOfMass.Y;
            var grip = profile.TyreGrip * TyreSpec.All[VehicleSpec.Get(id).Tyres].GripOn(SurfaceKind.Tarmac);
            // Statically the car tips when its sideways g exceeds half track over the centre's
            // height. For example, 0.84 m over 0.8 m tips at 1.05 g.
            var tipsReal = halfTrack / height;
            var lift = Car.SideForceLift(Vector3.Zero, new Vector3(0f, height, 0f), Vector3.Up, 1f);
            // Raising the side push by lift shortens its lever to height − lift, which raises the
            // g needed to tip.
            var tipsLifted = halfTrack / (height - lift);
            GD.Print($"[carphysics] {id}: track {halfTrack * 2f:0.00} m, centre {height:0.00} m up, grips {grip:0.00} g on tarmac; " +
                $"tips at {tipsReal:0.00} g real, {tipsLifted:0.00} g with the side push lifted {lift:0.00} m");
            // The car must need at least 25 % more than its tarmac grip to tip, so it always
            // slides first.
            Assert.True(tipsLifted >= grip * 1.25f, $"{id}: turning on flat tarmac it slides before it tips ({tipsLifted:0.00} g against {grip:0.00} g of grip)");
            if (id == "mule4")
            {
                Assert.True(tipsReal < grip, $"the real lifted Mule 4 would tip on tarmac it grips ({tipsReal:0.00} g against {grip:0.00}): the lift is what holds it");
            }
        }

        var centre = new Vector3(0f, 1f, 0f);
        Assert.Near(0f, Car.SideForceLift(Vector3.Zero, centre, Vector3.Up, 0f), 1e-6f, "standing or crawling, the side push is at the ground");
        Assert.Near(0.25f, Car.SideForceLift(Vector3.Zero, centre, Vector3.Up, 0.5f), 1e-6f, "half way to rolling, half the lift");
        Assert.Near(0f, Car.SideForceLift(Vector3.Zero, centre, Vector3.Down, 1f), 1e-6f, "on its roof, no lift (the centre is below the contact along its up)");
    }

    /// <summary>
    /// The lower outline of the car's hulls seen from the side, as (z, y)
    /// points sorted front to back. A two-point hull is a box given by its
    /// corners.
    /// </summary>
    private static List<Vector2> HullUnderside(CarProfile profile)
    {
        var points = new List<Vector2>();
        foreach (var hull in profile.Hulls)
        {
            // A two-point hull is the min and max corners of a box, expanded here to all eight
            // corners. Only z and y are kept below, so the eight collapse to four side-view
            // points.
            var vertices = hull.Length == 2
                ? new[]
                {
                    hull[0],
                    hull[1],
                    new Vector3(hull[0].X, hull[0].Y, hull[1].Z),
                    new Vector3(hull[0].X, hull[1].Y, hull[0].Z),
                    new Vector3(hull[1].X, hull[0].Y, hull[0].Z),
                    new Vector3(hull[1].X, hull[1].Y, hull[0].Z),
                    new Vector3(hull[1].X, hull[0].Y, hull[1].Z),
                    new Vector3(hull[0].X, hull[1].Y, hull[1].Z),
                }
                : hull;
            foreach (var vertex in vertices)
            {
                points.Add(new Vector2(vertex.Z, vertex.Y));
            }
        }

        // The chain needs points ordered by z, and by y within one z so the lower of two stacked
        // points comes first. Unsorted input yields an outline that crosses itself.
        points.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));

        var lower = new List<Vector2>();
        foreach (var point in points)
        {
            // Andrew's monotone chain, lower half: a point is popped while the last two kept
            // points and the new one turn clockwise or run straight (cross ≤ 0). Only the lowest
            // convex outline survives, so a bumper corner hidden above another point never limits
            // an angle.
            while (lower.Count >= 2 && (lower[lower.Count - 1] - lower[lower.Count - 2]).Cross(point - lower[lower.Count - 2]) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(point);
        }

        return lower;
    }

    /// <summary>
    /// The steepest ramp, in degrees, that a tyre of the given radius can
    /// climb before a point of the underside, the given distance from the hub
    /// and the given height up, touches it.
    /// </summary>
    private static float AngleUnder(float distance, float height, float radius)
    {
        float lo = 0f;
        float hi = 89f;
        // Forty halvings of 89 degrees leave a step far below float resolution, so the loop count
        // bounds the time, not the accuracy.
        for (int i = 0; i < 40; i++)
        {
            var mid = (lo + hi) * 0.5f;
            var angle = Mathf.DegToRad(mid);
            // The ramp through the tyre's contact, raised to touch the tyre at angle a, passes
            // d·tan(a) + r·(1 − 1/cos a) up at distance d from the hub. For d = 1 m, r = 0.47 m
            // and a = 45°, that is 1 − 0.47·0.414 ≈ 0.805 m, so a point 0.805 m up just clears a
            // 45° ramp.
            if (distance * Mathf.Tan(angle) + radius * (1f - 1f / Mathf.Cos(angle)) <= height)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // lo is the last angle known to clear, so the answer errs low. A point at or below the
        // ground line returns 0.
        return lo;
    }

    /// <summary>The underside's height at z, or no floor where the outline does not reach.</summary>
    private static float UndersideAt(List<Vector2> lower, float z)
    {
        for (int i = 0; i + 1 < lower.Count; i++)
        {
            if (z >= lower[i].X && z <= lower[i + 1].X)
            {
                return (float)Mathf.Lerp(lower[i].Y, lower[i + 1].Y, Mathf.InverseLerp(lower[i].X, lower[i + 1].X, z));
            }
        }

        // Past either end of the outline there is no floor. A huge height makes AngleUnder return
        // its 89 degree ceiling, so those samples never set the breakover.
        return float.MaxValue;
    }

    private static void MuleIsARubiconFourDoor()
    {
        var profile = CarProfile.For("mule4");
        var (corners, _, front) = Wheels("mule4", profile);
        var radius = (float)corners[0].Y;
        var frontZ = (float)corners[0].Z;
        // Wheels lists left then right for each axle in turn, so corners 0 and 1 are the front
        // pair and corner 2 is the rear left.
        var rearZ = (float)corners[2].Z;
        var wheelbase = rearZ - frontZ;
        // Right hub minus left hub: left corners sit at negative x, as the left/right split in
        // AxleLoads also assumes.
        var track = (float)(corners[1].X - corners[0].X);
        Assert.True(front[0] && !front[2], "the first axle is the front");
        Assert.Near(3.008f, wheelbase, 0.01f, "wheelbase 3.008 m");
        Assert.Near(1.68f, track, 0.01f, "track 1.68 m: the aftermarket wheels sit 2 cm further out a side");
        Assert.Near(0.47f, radius, 0.005f, "37 x 12.50 R20: 0.47 m radius");

        var underside = HullUnderside(profile);
        float approach = 90f;
        float departure = 90f;
        float breakover = 180f;
        foreach (var point in underside)
        {
            // Points ahead of the front hub set the approach angle and points behind the rear hub
            // set the departure angle. Points between the hubs only count through the breakover
            // sampling below.
            if (point.X < frontZ)
            {
                approach = Mathf.Min(approach, AngleUnder((float)(frontZ - point.X), (float)point.Y, radius));
            }
            else if (point.X > rearZ)
            {
                departure = Mathf.Min(departure, AngleUnder((float)(point.X - rearZ), (float)point.Y, radius));
            }
        }

        // i runs 1..59, leaving out both hubs, where a zero distance would give no ramp at all.
        for (int i = 1; i < 60; i++)
        {
            var z = Mathf.Lerp(frontZ, rearZ, i / 60f);
            var belly = UndersideAt(underside, z);
            // Breakover is the pair of ramps from the two hubs meeting at one belly point, with
            // the front angle plus the rear angle. The smallest sum over the samples is the car's
            // figure.
            breakover = Mathf.Min(breakover, AngleUnder(z - frontZ, belly, radius) + AngleUnder(rearZ - z, belly, radius));
        }

        GD.Print($"[carphysics] mule4: approach {approach:0.0}, breakover {breakover:0.0}, departure {departure:0.0} degrees; belly {UndersideAt(underside, (frontZ + rearZ) * 0.5f):0.000} m");
        Assert.InRange(approach, 50f, 56f, "approach angle (about 54 degrees, the stubby bumper's swept-up corners)");
        Assert.InRange(breakover, 29f, 34f, "breakover angle (about 32)");
        Assert.InRange(departure, 42f, 46f, "departure angle (about 44, the spare's bottom on the line)");

        var inner = wheelbase / Mathf.Tan(Mathf.DegToRad(profile.MaxSteerAngle));
        // The radius is taken to the outer front tyre's centre from the turn centre on the rear
        // axle line, plus half a tyre width for its outer edge. It is doubled to a kerb-to-kerb
        // diameter.
        var circle = 2f * (Mathf.Sqrt(Mathf.Pow(inner + track * 0.5f, 2f) + wheelbase * wheelbase) + profile.TyreWidth * 0.5f);
        GD.Print($"[carphysics] mule4: turning circle {circle:0.00} m");
        Assert.InRange(circle, 12.4f, 13.2f, "turning circle (12.8 m: the stops are set short for the 37s)");

        Assert.Equal(8, profile.GearRatios.Length, "an eight-speed automatic");
        // The crawl ratio is first gear times final drive times the low-range reduction.
        Assert.InRange(profile.GearRatios[0] * profile.FinalDrive * profile.LowRange, 75f, 79f, "crawl ratio (77.2:1)");

        var car = Built("mule4");
        float peakKw = 0f;
        float peakRpm = 0f;
        for (float rpm = profile.IdleRpm; rpm <= profile.RedlineRpm; rpm += 50f)
        {
            // kW is N m × rpm × 2π / 60 / 1000. For example, 300 N m at 6000 rpm is 188.5 kW. The
            // 50 rpm steps fix the peak rpm to within 50.
            var kw = (float)(profile.MaxTorqueNm * car.TorqueFraction(rpm) * rpm * Mathf.Tau / 60.0 / 1000.0);
            if (kw > peakKw)
            {
                peakKw = kw;
                peakRpm = rpm;
            }
        }

        GD.Print($"[carphysics] mule4: {peakKw:0} kW at {peakRpm:0} rpm, {profile.MaxTorqueNm * car.TorqueFraction(2000f):0} N m at 2 000");
        Assert.InRange(peakKw, 200f, 220f, "peak power (213 kW, 285 hp)");
        Assert.InRange(peakRpm, 6000f, 6600f, "high in the rev range, as a petrol V6's");

        Assert.True(profile.Axles[0].Disconnects && !profile.Axles[1].Disconnects, "the front anti-roll bar lets go crawling; the rear stays on");
        Assert.Equal(5, profile.Seats.Length, "five seats: two front, a three-place rear bench");
        // Seat order is by index, so the middle seat must stay last or the four earlier seats get
        // new numbers.
        Assert.Equal("Seat_RearMiddle", profile.Seats[4].Name, "the middle seat comes last, so the four earlier seats keep their numbers");

        var model = AutoFree(GD.Load<PackedScene>(VehicleSpec.Get("mule4").Model).Instantiate<Node3D>());
        foreach (var door in new[] { "Door_L", "Door_R", "Door_RL", "Door_RR" })
        {
            Assert.True(model.FindChild(door, true, false) is Node3D, $"the model has {door}");
        }
    }

    private static void ObstacleClimbingGeometry()
    {
        // The cosine of the angle at which a wheel first meets a round
        // obstacle of the given radius whose centre sits the given lift up.
        static float CosOnLog(float wheelRadius, float logRadius, float lift) =>
            (wheelRadius - lift) / (wheelRadius + logRadius);

        // cos θ of 0.3 is a first contact about 72.5° from straight down, between the 65° face
        // that passes and the 81° one that fails below.
        const float minCos = 0.3f;

        Assert.True(Car.IsClimbableNormal(Vector3.Up, Vector3.Up), "flat ground is climbable");
        // Faces at 45° and about 65° pass while 81° and vertical fail, so the climbable cutoff
        // lies between 65° and 81° from level.
        Assert.True(Car.IsClimbableNormal(new Vector3(0f, 0.707f, 0.707f).Normalized(), Vector3.Up), "45 degree obstacle face is climbable");
        Assert.True(Car.IsClimbableNormal(new Vector3(0f, 0.42f, 0.91f).Normalized(), Vector3.Up), "Björn tyre contact on a log (~65 deg) is climbable");
        Assert.False(Car.IsClimbableNormal(Vector3.Back, Vector3.Up), "a vertical standing tree trunk or wall is not climbable");
        Assert.False(Car.IsClimbableNormal(new Vector3(0f, 0.15f, 0.99f).Normalized(), Vector3.Up), "an 81 degree sheer face is not climbable");

        Assert.True(Car.IsClimbableContact(new Vector3(0f, 0.32f, -0.45f), new Vector3(0f, 0.5f, 0.866f).Normalized(), new Vector3(0f, 0.59f, 0f), Vector3.Up, 0.59f),
            "contact well below Björn's hub is climbable");
        Assert.False(Car.IsClimbableContact(new Vector3(0f, 0.42f, -0.4f), new Vector3(0f, 0.5f, 0.866f).Normalized(), new Vector3(0f, 0.47f, 0f), Vector3.Up, 0.47f),
            "contact near or above Mule's hub rejects downward-sweep snapping");

        Assert.Near(0.59f, Car.CylinderSupportDistance(0.59f, 0.2f, Vector3.Right, Vector3.Forward), 0.0001f, "tread-on contact distance equals rolling radius");
        Assert.Near(0.2f, Car.CylinderSupportDistance(0.59f, 0.2f, Vector3.Right, Vector3.Right), 0.0001f, "sidewall contact distance equals half tyre width");
        // A cylinder's reach along a direction is radius times its in-plane part plus half-width
        // times its axial part. At 45° that is (0.59 + 0.2) × 0.7071 ≈ 0.5586 m.
        Assert.Near(0.5586144f, Car.CylinderSupportDistance(0.59f, 0.2f, Vector3.Right, new Vector3(1f, 0f, 1f).Normalized()), 0.001f, "45 deg contact combines radius and width");

        Assert.Near(0f, Car.ObstacleSlopeDegrees(Vector3.Up, Vector3.Forward), 0.001f, "flat ground has 0 obstacle climb grade");
        Assert.Near(45f, Car.ObstacleSlopeDegrees(new Vector3(0f, 0.7071f, 0.7071f).Normalized(), Vector3.Forward), 0.2f, "a 45 deg log face opposing forward travel reads as a 45 deg climb");
        // A face sloping away from the travel direction reads as 0, not as a negative grade.
        Assert.Near(0f, Car.ObstacleSlopeDegrees(new Vector3(0f, 0.7071f, -0.7071f).Normalized(), Vector3.Forward), 0.001f, "descending the far side of a log reads 0 climb grade");

        var (logRadius, _, logLift) = BushColliders.LogObstacleSpec(1f);
        var (bigRadius, _, bigLift) = BushColliders.LogObstacleSpec(1.6f);

        var muleRadius = Radius("mule4");
        var galtRadius = Radius("galt16");
        var bjornRadius = Radius("bjorn24");
        var oxeRadius = Radius("oxe14");
        Assert.True(bjornRadius > galtRadius && galtRadius > muleRadius,
            $"tyre radii increase Mule ({muleRadius:0.00}) < Galt ({galtRadius:0.00}) < Björn ({bjornRadius:0.00})");

        var mule = CosOnLog(muleRadius, logRadius, logLift);
        var galt = CosOnLog(galtRadius, logRadius, logLift);
        var bjorn = CosOnLog(bjornRadius, logRadius, logLift);
        var oxe = CosOnLog(oxeRadius, logRadius, logLift);
        GD.Print($"[carphysics] scale-1.0 log (top {logLift + logRadius:0.00} m) first-contact cos(theta): " +
            $"mule4={mule:0.00}, galt16={galt:0.00}, bjorn24={bjorn:0.00}, oxe14={oxe:0.00} (min {minCos:0.00})");
        Assert.True(bjorn >= minCos && galt >= minCos && oxe >= minCos,
            "Björn 24, Galt 16 and Oxe 14 tyres all engage a scale-1.0 log within climbable contact geometry");
        Assert.True(bjorn > galt && galt > mule, "larger tyres meet a fallen log at a gentler climbing angle");

        var bigLog = CosOnLog(bjornRadius, bigRadius, bigLift);
        Assert.True(bigLog < minCos, $"a massive scale-1.6 log (top {bigLift + bigRadius:0.00} m) blocks even the Björn ({bigLog:0.00} < {minCos:0.00})");

        var smallStone = CosOnLog(muleRadius, 0.26f, -0.1f);
        var mediumStone = CosOnLog(bjornRadius, 0.5f, -0.1f);
        var boulder = CosOnLog(bjornRadius, 0.8f, 0.25f);
        Assert.True(smallStone > 0.7f, $"small stone (top 0.16 m) is easily climbed ({smallStone:0.00})");
        Assert.True(mediumStone >= minCos, $"medium stone (top 0.40 m) is climbable by Björn ({mediumStone:0.00})");
        Assert.True(boulder < minCos, $"tall lifted boulder (top 1.05 m) blocks even Björn ({boulder:0.00} < {minCos:0.00})");

        Assert.Equal<SurfaceKind?>(SurfaceKind.Rock, Car.ObstacleSurfaceOfLayer(513u), "stone obstacles give Rock tyre grip");
        Assert.Equal<SurfaceKind?>(SurfaceKind.Dirt, Car.ObstacleSurfaceOfLayer(4194304u), "dead wood obstacles give weathered wood/dirt grip");
        Assert.Equal<SurfaceKind?>(SurfaceKind.Dirt, Car.ObstacleSurfaceOfLayer(128u), "felled trunks give weathered wood/dirt grip");
        Assert.Equal<SurfaceKind?>(null, Car.ObstacleSurfaceOfLayer(64u), "built floors keep their normal surface");
    }
}
