using System.Linq;
using Godot;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// The weapon station fitted to a vehicle: the mount point on the hull model, the item that
/// goes on it, the record that remembers it, and the gun that comes out of it.
/// </summary>
public static class VehicleMountTests
{
    // One frame at 60 Hz, the rate the station is laid at.
    private const float Step = 1f / 60f;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test(
            "the Galt 16, Björn 24 and Gädda 16 have a weapon-station mount whose anchor is in their models",
            MountsAreDeclaredAndAnchored);
        suite.Test(
            "the weapon station is an item that fits those mounts",
            StationItemFits);
        suite.Test(
            "what is fitted survives the wire and the save, and old saves load empty",
            MountedRoundTrips);
        suite.Test(
            "fitting takes the station from the bag; taking it off puts it back",
            FitAndTakeOff);
        suite.Test(
            "a wreck's mount takes nothing until its body is repaired",
            WreckRefusesAFit);
        suite.Test(
            "each weapon-station mount is worked from a seat the vehicle has",
            OperatorSeatsExist);
        suite.Test(
            "the station's model has a turret, a gun and a muzzle to work",
            StationModelHasItsParts);
        suite.Test(
            "the station's barrel overheats held down and cools again",
            StationBarrelHeats);
        suite.Test(
            "the station's camera looks from its sensor head, converged on the bore, and elevates with the gun",
            StationCameraOnSensorHead);
        suite.Test(
            "the station's own gun is hidden from its camera and drawn for every other",
            StationGunHiddenFromItsCamera);
        suite.Test(
            "the camera feed's fields run 45° to 30x, a sensor switch keeps the nearest, and the slew stops short of straight up",
            StationFeedFieldsAndSlew);
        suite.Test(
            "the station holds its bore on the mark while the hull turns and pitches under it",
            StationHoldsBoreAsHullTurns);
        suite.Test(
            "the station's servo eases onto a demand without overshooting it",
            StationServoEases);
        suite.Test(
            "the station is drawn on the drawn hull, between the bore of two steps",
            StationDrawnBetweenSteps);
        suite.Test(
            "a slow hand lays the station finely and a sweep slews it",
            StationHandGain);
        suite.Test(
            "the Gädda 16's ring gun is in its model with its muzzle on the bore, worked from Seat_RingGun",
            RingGunInModel);
        suite.Test(
            "the ring gun's traverse and elevation point the bore where it was asked",
            RingGunSolves);
        suite.Test(
            "Vapenstation 01 fits onto the Gädda 16's roof mount alongside its ring gun without conflict",
            Gadda16StationAndRingGunCoexist);
    }

    /// <summary>
    /// The weapon station is worked from a seat the vehicle has: the Galt 16 from its
    /// Commander seat at Seat_Passenger, the Björn 24 from its Commander seat at
    /// Seat_Commander, and the Gädda 16 from the Seat_Commander its hull has.
    /// </summary>
    private static void OperatorSeatsExist()
    {
        Assert.Equal("Seat_Passenger", VehicleSpec.Get("galt16").Mounts[0].Operator,
            "the Galt 16's commander works its station");
        Assert.True(CarProfile.For("galt16").Seats.Any(s => s.Name == "Seat_Passenger" && s.Anchor == "Commander"),
            "the Galt 16 has a Commander seat at Seat_Passenger");

        Assert.Equal("Seat_Commander", VehicleSpec.Get("bjorn24").Mounts[0].Operator,
            "the Björn 24's commander works its station");
        Assert.True(CarProfile.For("bjorn24").Seats.Any(s => s.Name == "Seat_Commander" && s.Anchor == "Commander"),
            "the Björn 24 has a Commander seat");

        Assert.Equal("Seat_Commander", VehicleSpec.Get("gadda16").Mounts[0].Operator,
            "the Gädda 16's commander works its station");
        // The Gädda 16 seat is read off a built Boat, because its Seat_Commander comes from the
        // hull and is not a Commander seat in a car profile.
        Assert.True(AutoFree(new Boat { Record = new VehicleRecord { Id = 4245, SpecId = "gadda16" } }).SeatNodes
            .Contains("Seat_Commander"), "the Gädda 16 has a Seat_Commander");
    }

    /// <summary>The station over its model, built on a Galt 16 the way an entered vehicle builds it.</summary>
    private static StationGun Station(out Node3D model)
    {
        model = ResourceLoader.Load<PackedScene>(ItemDatabase.Get("rws").ModelPath).Instantiate<Node3D>();
        var host = AutoFree(new Car { Record = new VehicleRecord { Id = 4246, SpecId = "galt16" } });
        // Find returns null when a part is missing. The checks that follow rely on the model
        // having all its parts.
        return StationGun.Find(host, model, "Seat_Passenger", ItemDatabase.Get("rws").DisplayName)!;
    }

    /// <summary>
    /// The station is worked and drawn from its turret, its gun and its muzzle; none of them
    /// may be missing or the mount silently has nothing to point. The barrel points down its
    /// -Z, the way a coaxial gun on a turret ring points.
    /// </summary>
    private static void StationModelHasItsParts()
    {
        var station = Station(out var model);
        Assert.True(station is not null, "RWS_Base, RWS_Turret, RWS_Gun and Muzzle_RWS are all in rws.glb");
        // A half arc of 180° means the turret turns through the full circle.
        Assert.Equal(180f, station!.ArcHalfDegrees, "it turns all the way round");
        Assert.True(station.Turret.IsAncestorOf(station.Gun) && station.Gun.IsAncestorOf(station.Muzzle),
            "the gun elevates inside the turret and the muzzle rides on the gun");
        Assert.True(station.Muzzle.Position.Z < -0.8f, $"the barrel runs forward along the gun's -Z (muzzle at {station.Muzzle.Position})");
        Assert.True(station.Spec.Range >= 1000f && station.Damage > 55f,
            "a 12.7 mm outranges and outhits the door guns' 7.62");
        model.Free();
    }

    /// <summary>
    /// Held down it overheats after five to fifteen seconds of fire and stops, and it can
    /// fire again within six seconds of cooling.
    /// </summary>
    private static void StationBarrelHeats()
    {
        var station = Station(out var model);
        int rounds = 0;
        // The 1000-round cap ends the loop even if the barrel never overheats; the burst check
        // below then fails. Each round is one fire interval of heating.
        while (!station.Overheated && rounds < 1000)
        {
            station.Tick(station.Spec.FireInterval);
            station.Fired(station.Spec.FireInterval); rounds++;
        }

        // The burst is rounds times the interval. For example, 600 rounds at 0.01 s is 6 s, inside
        // the 5 to 15 s band.
        float burst = rounds * station.Spec.FireInterval;
        Assert.True(burst > 5f && burst < 15f,
            $"held down it fires {burst:0.0} s ({rounds} rounds) before it must cool");

        float cooling = 0f;
        // Cooling is counted in 0.1 s ticks, so it is measured to 0.1 s. The 30 s cap ends a
        // barrel that never cools.
        while (station.Overheated && cooling < 30f)
        {
            station.Tick(0.1f); cooling += 0.1f;
        }
        Assert.True(!station.Overheated && cooling < 6f, $"it can fire again after {cooling:0.0} s");
        model.Free();
    }

    /// <summary>
    /// The camera feed's sight is laid along the gun: the eye sits on the sensor head, left of
    /// the gun and ahead of its trunnions, and at 25, 300 and 1200 m the sight meets the bore
    /// and looks within a degree of it. Raise the gun and the sight elevates with it.
    /// </summary>
    private static void StationCameraOnSensorHead()
    {
        var arena = SelfTest.Host;
        // Global transforms need the model inside a scene tree, so without a host the test returns
        // and passes with nothing checked.
        if (arena is null) return;

        var station = Station(out var model);
        arena.AddChild(model);
        try
        {
            Assert.True(station.Demand is null, "nobody looks through it yet");

            var gunToWorld = station.Gun.GlobalTransform;
            var bore = -gunToWorld.Basis.Z.Normalized();

            // At each range the sight meets the bore and looks where it points.
            foreach (float range in new[] { 25f, 300f, 1200f })
            {
                var view = station.SightView(range);
                var eye = view.Origin;

                // This puts the eye in the gun's own frame, where -X is left and -Z is forward of
                // the gun's origin. X < -0.2 means at least 20 cm left of the bore.
                var eyeInGun = gunToWorld.AffineInverse() * eye;
                Assert.True(eyeInGun.X < -0.2f && eyeInGun.Z < -0.2f,
                    $"the eye is on the sensor head, left of the gun and ahead of the trunnions ({eyeInGun})");

                var aim = station.Muzzle.GlobalPosition + bore * range;
                var along = view.Basis * Vector3.Forward;
                // The cross product with a unit direction gives the perpendicular distance from
                // the aim point to the sight line. This holds while the view basis is unscaled.
                float off = (float)(aim - eye).Cross(along).Length();
                Assert.True(off < 0.01f, $"at {range} m the sight meets the bore within 1 cm ({off * 100:0.00} cm)");
                Assert.True(along.AngleTo(bore) < Mathf.DegToRad(1f), $"and looks within a degree of it ({Mathf.RadToDeg(along.AngleTo(bore)):0.00}°)");
            }

            // And it elevates with the gun: raise it and the line it is held along goes up.
            var raised = station.Gun.Transform;
            // The rotation is post-multiplied, so the 30° is about the gun's own X. A positive
            // angle about +X turns -Z upward: the bore becomes (0, sin 30°, -cos 30°).
            station.Gun.Transform = new Transform3D(raised.Basis * new Basis(Vector3.Right, Mathf.DegToRad(30f)), raised.Origin);
            var view30 = station.SightView(300f);
            var along30 = -view30.Basis.Z;
            // Asin of the Y gives 30° only while the turret and hull above the gun are level, as
            // they are in a fresh model.
            Assert.Near(30f, Mathf.RadToDeg(Mathf.Asin(along30.Y)), 1f, "the sight elevates with the gun");
            // The gun is put back so the model is left as it was laid.
            station.Gun.Transform = raised;
        }
        finally { model.QueueFree(); }
    }

    /// <summary>
    /// The hull turning at 0.8 rad/s, pitching six degrees each way one and a half times a
    /// second, and driving on at 5 m/s.
    /// </summary>
    private static Transform3D Rocking(float t) => new(
        new Basis(Vector3.Up, 0.8f * t) * new Basis(Vector3.Right, Mathf.DegToRad(6f) * Mathf.Sin(3f * Mathf.Pi * t)),
        new Vector3(0f, 0f, -5f * t));

    /// <summary>
    /// What stabilisation is: the turret turns so the bore stays on the mark as the hull turns
    /// under it, and the gun pitches so it stays on it as the hull pitches. Unmanned it goes
    /// back and parks on the hull.
    /// </summary>
    private static void StationHoldsBoreAsHullTurns()
    {
        var station = Station(out var model);
        try
        {
            var mark = new Vector3(-0.6f, 0.08f, -1f).Normalized();

            // First it gets off its parked aim, lined up with the hull's own.
            for (int i = 0; i < 180; i++) station.Lay(Transform3D.Identity, mark, Step);
            Assert.True(station.Stabilised, "manned, the station is stabilised");
            Assert.True(station.HeldBore.AngleTo(mark) < Mathf.DegToRad(0.02f),
                $"laid on the mark ({Mathf.RadToDeg(station.HeldBore.AngleTo(mark)):0.000}°)");

            float errAtRoll = 0f;
            float yaw0 = station.Yaw;

            // Starting at i = 1 continues on from the still hull, since Rocking(0) is the
            // identity. 120 steps is 2 s.
            for (int i = 1; i <= 120; i++)
            {
                float t = i * Step;
                station.Lay(Rocking(t), mark, Step);
                // This keeps the worst error over the whole two seconds, not the last one.
                errAtRoll = (float)Mathf.Max(errAtRoll, station.HeldBore.AngleTo(mark));
            }

            Assert.True(errAtRoll < Mathf.DegToRad(0.05f),
                $"with the hull turning and pitching under it, the bore stays within {Mathf.RadToDeg(errAtRoll):0.000}° of the mark");

            // The hull's yaw is (0.8 rad/s) × 2 s = 1.6 rad; the turret turned that back.
            float turret = (float)Mathf.RadToDeg(Mathf.Wrap(station.Yaw - yaw0, -Mathf.Pi, Mathf.Pi));
            // -1.6 rad is about -91.7°. The turret yaws opposite to the hull so the bore stays
            // fixed in the world.
            Assert.Near(-Mathf.RadToDeg(1.6f), turret, 1f, "the turret turned back against the hull's turn to do it");

            station.Settle(Step);
            Assert.False(station.Stabilised, "unmanned, it parks on the hull");
        }
        finally { model.Free(); }
    }

    /// <summary>
    /// The servo, exercised at a frame rate: it gathers speed rather than jumping to full,
    /// slews at its top speed between, and lands on the demand without swinging past it.
    /// </summary>
    private static void StationServoEases()
    {
        var station = Station(out var model);
        try
        {
            var target = Vector3.Left;
            // Forward to Left is a quarter turn, π/2 ≈ 1.571 rad. At the 1.6 rad/s peak that alone
            // takes about 0.98 s, before any easing in or out.
            float aimedOff = (float)Vector3.Forward.AngleTo(target);
            float elapsed = 0f;
            float peakRate = 0f, firstRate = -1f;
            bool swungPast = false;

            // The 0.01° stop and the 4 s cap together keep the loop finite whether or not the
            // servo settles.
            while (elapsed < 4f && station.HeldBore.AngleTo(target) > Mathf.DegToRad(0.01f))
            {
                station.Lay(Transform3D.Identity, target, Step);
                elapsed += Step;

                var off = (float)station.HeldBore.AngleTo(target);
                // This is the angular speed closed in this step. The first step is measured from
                // Forward, so it reads as if the bore started on -Z.
                float rate = (aimedOff - off) / Step;
                // -1 marks the first rate as not yet taken, so only the first step's rate is kept.
                firstRate = firstRate < 0 ? rate : firstRate;
                peakRate = Mathf.Max(peakRate, rate);
                // The target Left is (-1, 0, 0). Z rising above zero means the bore has swung past
                // it, and X going positive means it turned the wrong way round. The 1e-3 lets it
                // sit on the mark with rounding noise.
                swungPast |= station.HeldBore.X > 0 || station.HeldBore.Z > 1e-3f;
                aimedOff = off;
            }

            Assert.True(firstRate < 0.2f, $"it gathers speed, not jumping to full ({firstRate:0.00} rad/s in the first step)");
            Assert.Near(1.6f, peakRate, 0.05f, "it slews at its top speed between");
            Assert.False(swungPast, "it lands on the mark without swinging past");
            // The loop leaves either on the mark or at the 4 s cap, so this bound also catches a
            // servo that never lands. The number itself is not derived anywhere in this file.
            Assert.True(elapsed < 1.4817476896176298,
                $"and is on it in {elapsed:0.00} s");
        }
        finally { model.Free(); }
    }

    /// <summary>
    /// The station is drawn on the hull's <em>drawn</em> attitude, between the bore of two
    /// steps: PoseDrawn takes the fraction through the step — at its start the pose the step
    /// before left, at its end exactly the pose this step settled.
    /// </summary>
    private static void StationDrawnBetweenSteps()
    {
        var station = Station(out var model);
        try
        {
            var mark = new Vector3(0.5f, 0.10f, -1f).Normalized();

            // A beat of the hull moving and the station holding with it.
            for (int i = 0; i < 120; i++) station.Lay(Rocking(i * Step), mark, Step);

            var settled = station.Turret.Transform;
            var settledGun = station.Gun.Transform;

            // The next step's hull has moved on, and the settle has swung the parts to it.
            station.Lay(Rocking(2f), mark + new Vector3(0f, 0.05f, 0f), Step);
            var swung = station.Turret.Transform;
            var swungGun = station.Gun.Transform;

            // Fraction 0 with the previous step's hull must reproduce the pose the step before
            // left.
            station.PoseDrawn(Rocking(2f - Step), 0f);
            Assert.True(Assert.Close(station.Turret.Transform, settled, 1e-5f) && Assert.Close(station.Gun.Transform, settledGun, 1e-5f),
                "drawn at the start of a step, it is posed as the step before left it");

            // Fraction 1 with this step's hull must reproduce the pose the step settled.
            station.PoseDrawn(Rocking(2f), 1f);
            Assert.True(Assert.Close(station.Turret.Transform, swung, 1e-5f) && Assert.Close(station.Gun.Transform, swungGun, 1e-5f),
                "and at its end, as this step does");
        }
        finally { model.Free(); }
    }

    /// <summary>
    /// The sight's hand gain follows how fast the pointer moves: a crawling hand lays the line
    /// at under 0.4 of the plain rate, an ordinary one at the plain rate, and a sweep at up to
    /// 1.6 times it, never falling as the hand speeds up (HandGain).
    /// </summary>
    private static void StationHandGain()
    {
        // These are pointer speeds in px/s. At 0 the hand is still, 600 is the plain rate, and
        // 5000 is past the top of the curve.
        const float slow = 0f, steady = 600f, fast = 5000f;
        float crawl = StationSightView.HandGain(slow);
        float plain = StationSightView.HandGain(steady);
        float slew = StationSightView.HandGain(fast);

        Assert.True(crawl < 0.4f, $"a crawling hand moves the line at {crawl:0.00} of the plain rate");
        Assert.Near(1f, plain, 1e-3f, "an ordinary one at the plain rate");
        Assert.Near(1.6f, slew, 1e-3f, "a sweep at up to 1.6 times it");

        // Monotone up: the faster the hand, the faster the line.
        float last = 0f;
        // 50 px/s steps up to 2000 px/s. Because last starts at 0, any negative gain also fails
        // the check.
        for (float px = 0f; px <= 2000f; px += 50f)
        {
            float g = StationSightView.HandGain(px);
            Assert.True(g >= last, $"the faster the hand, the faster the line ({px} px/s)");
            last = g;
        }
    }

    /// <summary>
    /// The station's own gun is hidden from its camera: the sight looks down the bore, and a
    /// gun drawn in its own camera would sit across the view. Every mesh of the gun shares no
    /// layer with the feed's camera yet is still drawn by every other, and only the gun — the
    /// turret stays in every camera.
    /// </summary>
    private static void StationGunHiddenFromItsCamera()
    {
        // These masks cover the 20 render layers and differ only in bit 18 (0x40000). A gun mesh
        // that passes both checks must carry bit 18 and no other of those 20 bits.
        const uint stationCameraLayers = 0xBFFFF, everyCameraLayers = 0xFFFFF;
        var station = Station(out var model);

        int drawn = 0;
        // owned: false also finds meshes with no owner set, such as the nodes inside the instanced
        // model.
        foreach (var mesh in station.Gun.FindChildren("*", "GeometryInstance3D", recursive: true, owned: false).Cast<GeometryInstance3D>())
        {
            drawn++;
            Assert.True((mesh.Layers & stationCameraLayers) == 0,
                $"{mesh.Name} shares no layer with the station's camera (layers {mesh.Layers:X})");
            Assert.True((mesh.Layers & everyCameraLayers) != 0, $"{mesh.Name} is still drawn by every other camera");
        }

        // The gun itself may be a mesh too, and is hidden likewise.
        if (station.Gun is GeometryInstance3D own)
        {
            drawn++;
            Assert.True((own.Layers & stationCameraLayers) == 0, "the gun's own mesh is hidden from it too");
        }
        // Without this count, a gun with no meshes would pass the loop above unchecked.
        Assert.True(drawn > 0, "the gun has meshes");

        // And nothing else is: the turret is in every camera still.
        if (station.Turret is GeometryInstance3D turret)
            Assert.True((turret.Layers & stationCameraLayers) != 0, "the turret is not: only the gun is hidden");

        model.Free();
    }

    /// <summary>
    /// The camera feed's fields: the day camera starts at a 45° wide field and zooms 30x or
    /// more, each sensor's fields narrow in order, a sensor switch keeps the nearest field,
    /// and the slew can never tip the sight past straight up.
    /// </summary>
    private static void StationFeedFieldsAndSlew()
    {
        float[] day = StationSightView.DayFovs, thermal = StationSightView.ThermalFovs;

        Assert.Equal(45f, day[0], "the day camera's wide field is the Protector's 45°");
        // day[^1] is the narrowest field. For example, a last field of 1.5° gives 45 / 1.5 = 30x.
        Assert.True(day[0] / day[^1] >= 30f, $"and it zooms 30x or more ({day[0] / day[^1]:0}x)");
        for (int i = 1; i < day.Length; i++) Assert.True(day[i] < day[i - 1], "the day fields narrow in order");
        for (int i = 1; i < thermal.Length; i++) Assert.True(thermal[i] < thermal[i - 1], "the thermal fields narrow in order");

        // Switching never jumps the view by more than the sensors apart have to.
        Assert.Equal(0, StationSightView.NearestField(thermal, 45), "day wide becomes thermal wide");
        Assert.Equal(1, StationSightView.NearestField(thermal, 4.5f), "day narrow becomes thermal narrow");
        Assert.Equal(2, StationSightView.NearestField(day, 6), "thermal narrow becomes day narrow");

        // Thirty degrees left: a positive slew of the line about the up.
        var turned = StationSightView.Slew(Vector3.Forward, Mathf.DegToRad(30f), 0f);
        Assert.True(turned.X < -0.49f && turned.X > -0.51f && Mathf.Abs(turned.Y) < 1e-4f,
            $"a positive slew turns the line left about the up ({turned})");

        // And it cannot tip past the zenith, however far it is pulled.
        var tipped = StationSightView.Slew(Vector3.Forward, 0f, Mathf.DegToRad(120f));
        Assert.True(tipped.Y < 1f && Mathf.RadToDeg(Mathf.Asin(tipped.Y)) <= 89.6f,
            "the line never tips past straight up");
        Assert.Near(1f, tipped.Length(), 1e-4f, "and stays a unit direction");
    }

    // --- The ring gun: an emplacement in the model, worked from its seat -----------------

    /// <summary>
    /// The Gädda 16 has a ring gun worked from Seat_RingGun, which the Lom 8 lacks: its model
    /// has the seat and a RingGun with its muzzle 1.5 m out from the trunnion along the bore,
    /// the spade grips behind the trunnion, worked by the ring gunner.
    /// </summary>
    private static void RingGunInModel()
    {
        var hull = AutoFree(new Boat { Record = new VehicleRecord { Id = 4247, SpecId = "gadda16" } });
        Assert.True(hull.SeatNodes.Contains("Seat_RingGun"), "the Gädda 16 has a ring gunner's place");
        Assert.True(!AutoFree(new Boat { Record = new VehicleRecord { Id = 4248, SpecId = "lom8" } })
            .SeatNodes.Contains("Seat_RingGun"), "the Lom 8 has none");

        var model = ResourceLoader.Load<PackedScene>(VehicleSpec.Get("gadda16").Model).Instantiate<Node3D>();
        try
        {
            Assert.True(model.FindChild("Seat_RingGun", recursive: true) is Node3D, "the model has the gunner's Seat_RingGun");
            var ring = RingGun.Find(hull, model, "Seat_RingGun");
            Assert.True(ring is not null, "the model has a RingGun with Muzzle_RingGun under it");
            // 1.5 m straight along -Z from the trunnion means the muzzle lies on the bore at rest.
            Assert.Near(1.5f, ring!.MuzzleLocal.Length(), 0.01f, "the muzzle is 1.5 m out from the trunnion");
            Assert.True(ring.MuzzleLocal.Normalized().AngleTo(Vector3.Forward) < 0.01f,
                $"the bore runs forward (-Z) at rest, got {ring.MuzzleLocal}");
            // +Z is behind the trunnion, opposite the bore.
            Assert.True(ring.GripLocal.Z > 0.3f, $"the spade grips are behind the trunnion, got {ring.GripLocal}");
            Assert.Equal("RING GUNNER", ring.Role, "who works it");
        }
        finally { model.Free(); }
    }

    /// <summary>
    /// The aim: solved in the ring frame (x right, y up), the bore must point along it after
    /// Turned(traverse, elevation).
    /// </summary>
    private static void RingGunSolves()
    {
        // The aims are left unnormalized, including one above and behind (z = 0.4), so Solve is
        // tried on any length and on rear arcs. Only the direction is compared.
        var aims = new[]
        {
            new Vector3(0, 0, -1), new Vector3(1, 0.2f, -0.5f), new Vector3(-0.7f, -0.1f, -0.3f),
            new Vector3(0.9f, 0.4f, 0.4f), new Vector3(0f, 0.8f, -0.6f)
        };
        foreach (var aim in aims)
        {
            var (traverse, elevation) = RingGun.Solve(aim);
            var pointed = RingGun.Turned(traverse, elevation) * Vector3.Forward;
            Assert.True(pointed.AngleTo(aim.Normalized()) < 1e-3f,
                $"asked for {aim.Normalized()}, the bore points {pointed}");
        }
        var level = RingGun.Solve(new Vector3(0, 0, -1));
        Assert.Near(0f, level.Yaw, 1e-5f, "straight ahead is no traverse");
        Assert.Near(0f, level.Pitch, 1e-5f, "and no elevation");
        // +X is starboard. A positive turn about +Y swings -Z toward -X, so starboard needs a
        // negative traverse.
        Assert.True(RingGun.Solve(new Vector3(1, 0, 0)).Yaw < 0f, "to starboard is a negative traverse (about +Y)");
    }

    // --- The mount: a declaration on the spec, a model empty, an item that goes on it ---

    private static void MountsAreDeclaredAndAnchored()
    {
        foreach (var id in new[] { "galt16", "bjorn24", "gadda16" })
        {
            var spec = VehicleSpec.Get(id);
            Assert.Equal(1, spec.Mounts.Count, $"{id} has one mount");
            Assert.Equal("Mount_RWS", spec.Mounts[0].Anchor, $"{id} mount anchor");
            Assert.Equal("weapon_station", spec.Mounts[0].Accepts, $"{id} mount takes a weapon station");

            // A model that fails to load leaves null here, and the next assertion reports it.
            var model = (ResourceLoader.Load<PackedScene>(spec.Model)?.Instantiate() as Node3D)!;
            Assert.True(model is not null, $"{id} model loads");
            Assert.True(model.FindChild("Mount_RWS", recursive: true) is Node3D,
                $"{id} model has a Mount_RWS empty");
            model.Free();
        }
        Assert.Equal(0, VehicleSpec.Get("mule4").Mounts.Count, "the Mule 4 has no mount");
    }

    private static void StationItemFits()
    {
        Assert.True(ItemDatabase.Has("rws"), "the rws item exists");
        var item = ItemDatabase.Get("rws");
        Assert.True(item.Tags.Contains("weapon_station"), "it carries the weapon_station tag");
        Assert.Equal(1, item.MaxStack, "one per slot");
        Assert.True(ResourceLoader.Exists(item.ModelPath), $"its model {item.ModelPath} exists");
        Assert.True(ResourceLoader.Exists(item.IconPath) || FileAccess.FileExists(item.IconPath),
            $"its icon {item.IconPath} exists");
    }

    private static VehicleRecord WholeGalt(long id)
    {
        var galt = new VehicleRecord { Id = id, SpecId = "galt16" };
        galt.KnockBackTo(galt.Spec.Stages.Count); // assembled: the body is repaired
        return galt;
    }

    private static void MountedRoundTrips()
    {
        var galt = WholeGalt(4242);
        galt.SetMounted(0, "rws");

        // Wire: through ToArray / FromArray.
        var wire = VehicleRecord.FromArray(galt.ToArray()!);
        Assert.True(wire is not null, "the wire array reads back");
        Assert.Equal("rws", wire!.MountedAt(0), "fitted item over the wire");

        // Save: through ToJson / FromJson.
        var save = VehicleRecord.FromJson(galt.ToJson());
        Assert.True(save is not null, "the save reads back");
        Assert.Equal("rws", save!.MountedAt(0), "fitted item through a save");

        // A save from before mounts: the key is not there, the mount is empty.
        var dict = galt.ToJson();
        dict.Remove("mounted");
        // With no "mounted" key, the read falls back to an empty mount rather than failing.
        Assert.Equal("", VehicleRecord.FromJson(dict)!.MountedAt(0), "a save from before mounts loads with the mount empty");

        // An index the spec does not have is dropped, not an error.
        galt.SetMounted(5, "rws");
        Assert.Equal(1, galt.Mounted.Length, "a mount the spec does not have is ignored");
    }

    private static void FitAndTakeOff()
    {
        var galt = WholeGalt(4243);
        var bag = new Inventory(8, "test_bag");

        // A slot of -1 means nothing in the bag can be fitted.
        Assert.Equal(-1, VehicleField.FittableFrom(galt, bag).Mount, "nothing to fit from an empty bag");
        // Fit and Unfit return an error message. An empty string is success; any text is a
        // refusal.
        Assert.True(VehicleField.Fit(galt, 0, bag).Length > 0, "fitting from an empty bag is refused");

        bag.Add(new ItemStack("rws", 1));
        Assert.Equal(0, VehicleField.FittableFrom(galt, bag).Mount, "a station in the bag offers the roof mount");

        Assert.Equal("", VehicleField.Fit(galt, 0, bag), "fitting succeeds");
        Assert.Equal("rws", galt.MountedAt(0), "the roof carries the station");
        Assert.Equal(0, bag.CountOf("rws"), "it left the bag");
        Assert.Equal(0, VehicleField.FittedMount(galt), "the roof mount reads as fitted");

        // A full mount is defended against: a second station in the bag cannot go on it.
        bag.Add(new ItemStack("rws", 1));
        Assert.True(VehicleField.Fit(galt, 0, bag).Length > 0, "a second station cannot go on a full mount");
        Assert.Equal(1, bag.CountOf("rws"), "and stays in the bag");

        Assert.Equal("", VehicleField.Unfit(galt, 0, bag), "taking it off succeeds");
        Assert.Equal("", galt.MountedAt(0), "the roof is empty again");
        // The first station comes back from the roof and joins the second one that was refused.
        Assert.Equal(2, bag.CountOf("rws"), "both stations are in the bag");
        Assert.True(VehicleField.Unfit(galt, 0, bag).Length > 0, "taking off from an empty mount is refused");
    }

    private static void WreckRefusesAFit()
    {
        // Without KnockBackTo the record stays a wreck, so the body counts as unrepaired.
        var galt = new VehicleRecord { Id = 4244, SpecId = "galt16" }; // never knocked back: the wreck
        var bag = new Inventory(8, "test_bag");
        bag.Add(new ItemStack("rws", 1));

        Assert.Equal(-1, VehicleField.FittableFrom(galt, bag).Mount, "a wreck offers no fit");
        Assert.True(VehicleField.Fit(galt, 0, bag).Length > 0, "and the host refuses one");
        Assert.Equal(1, bag.CountOf("rws"), "the station stays in the bag");
    }

    /// <summary>
    /// Fitting Vapenstation 01 (rws) onto a repaired Gädda 16's roof mount does not touch the
    /// boat's ring gun: <see cref="RingGun"/> is still found on the gunner's
    /// <tt>Seat_RingGun</tt> in the hull model, <see cref="StationGun"/> is found on
    /// <tt>Seat_Commander</tt> in the station's model, and the two use distinct seats.
    /// </summary>
    private static void Gadda16StationAndRingGunCoexist()
    {
        // The boat, repaired: the roof mount takes the station.
        var gadda = new VehicleRecord { Id = 4249, SpecId = "gadda16" };
        gadda.KnockBackTo(gadda.Spec.Stages.Count);
        var bag = new Inventory(8, "gadda_bag");
        bag.Add(new ItemStack("rws", 1));
        Assert.Equal("", VehicleField.Fit(gadda, 0, bag), "Vapenstation 01 fits onto a repaired Gädda 16");
        Assert.Equal("rws", gadda.MountedAt(0), "roof mount holds rws");

        // Both guns built over the same hull, each reading its own node.
        var hull = AutoFree(new Boat { Record = gadda });
        var model = ResourceLoader.Load<PackedScene>(VehicleSpec.Get("gadda16").Model).Instantiate<Node3D>();
        var item = ResourceLoader.Load<PackedScene>(ItemDatabase.Get("rws").ModelPath).Instantiate<Node3D>();
        try
        {
            var ring = RingGun.Find(hull, model, "Seat_RingGun");
            var stn = StationGun.Find(hull, item, "Seat_Commander", ItemDatabase.Get("rws").DisplayName);

            Assert.True(ring is not null, "Gädda 16 keeps its ring gun on Seat_RingGun");
            Assert.True(stn is not null, "Gädda 16 builds a StationGun on Seat_Commander");
            // Distinct seat nodes mean the commander and the ring gunner each work their own gun.
            Assert.True(ring!.SeatNode != stn!.SeatNode, "Commander RWS and RingGun use distinct seats");
        }
        finally { item.Free(); model.Free(); }
    }
}
