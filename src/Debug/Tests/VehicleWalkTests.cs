using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;
using static Zalteno.Core.Debug.SelfTest;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Walking straight into each vehicle's outer side from standing positions,
/// and the collision exceptions between hulls, riders and broken pieces.
/// </summary>
public static class VehicleWalkTests
{
    /// <summary>Every regression from the collision overhaul, in one place: walking in, ragdoll bounds, hull coverage on every spec, seat exceptions, and a piece broken through not leaving a stale exception after it is freed.</summary>
    public static void Register(Suite suite)
    {
        suite.Test("a walker is stopped by the Oxe 14's bed and cab from either side", WalkerStoppedByTruck);
        suite.Test("a ragdoll collides with vehicles, so a stumble cannot carry a body through a hull", RagdollHitsVehicles);
        suite.Test("vehicle profiles have walkable collision hulls without fall-through gaps", VehicleHullsComplete);
        suite.Test("a walker and a wolf are stopped by every vehicle spec (intact and wrecked)", AllVehiclesStopWalkersAndMobs);
        suite.Test("exiting a boat seat clears the hull collision exception immediately", BoatExitClearsCollisionException);
        suite.Test("moving across seats and getting out leaves no hull collision exception behind", SeatSwapLeavesNoException);
        suite.Test("a piece the hull broke through leaves its collision exceptions when it is freed", BrokenPieceLeavesNoStaleException);
        suite.Test("a rider freed while seated, or a hull deleted with a rider in it, leaves no freed body in the other's exceptions", FreedRiderOrHullLeavesNoStaleException);
    }

    /// <summary>Walks a body straight at the truck and reports the track position it stopped at. Sign is the side to come from; the truck body is 2.4 m wide, so its face is at 1.2.</summary>
    private static float WalkAt(Node3D host, Car car, float z, float y, float sign, float speed,
        float radius, float height)
    {
        // Layer 0 puts the walker on no layer, so nothing else detects it. Only its mask decides
        // what stops it.
        CharacterBody3D walker = new()
        {
            CollisionLayer = 0,
            CollisionMask = 2049,
            SafeMargin = 0.02f,
        };
        walker.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = radius, Height = height },
            Position = new Vector3(0, height * 0.5f, 0),
        });
        host.AddChild(walker);
        // Starts 4 m out on the chosen side, well clear of the 1.2 face.
        walker.GlobalPosition = new Vector3(4.0f * sign, y, z);

        // Negative sign times speed points the step toward x = 0. At 60 steps a second, 5.5 m/s
        // moves about 0.092 m per call. Even 1.3 m/s covers 3.9 m in 180 calls, enough to cross
        // the 1.2 face from 4.0 if nothing stops it.
        float step = -sign * speed * (1f / 60f);

        for (int i = 0; i < 180; i++)
        {
            KinematicCollision3D colliding = walker.MoveAndCollide(new Vector3(step, 0, 0));
            if (colliding == null)
                continue;

            // A contact is slid along its normal once, as a character controller would. A glancing
            // hit keeps moving along the side rather than stopping dead, so only a face that truly
            // blocks the body holds it out.
            Vector3 slid = colliding.GetRemainder().Slide(colliding.GetNormal());
            walker.MoveAndCollide(slid);
        }

        // Absolute value lets both sides be checked against the same 1.2 face.
        float reached = (float)Mathf.Abs(walker.GlobalPosition.X);
        Discard(walker);
        return reached;
    }

    private static void RagdollHitsVehicles()
    {
        // Each check is a bitwise AND of layer masks. A non-zero result means the two share a bit.
        Assert.True((Ragdoll.RagdollMask & Vehicle.VehicleLayer) != 0, "ragdoll bones collide with the vehicle layer");
        Assert.True((Ragdoll.RagdollMask & 1u) != 0, "ragdoll bones still collide with the terrain");
        Assert.True((Ragdoll.RagdollMask & BuildPiece.BuildLayer) != 0, "ragdoll bones still collide with buildings");
        Assert.True((Ragdoll.RagdollMask & TreeColliders.TreeLayer) != 0, "ragdoll bones still collide with trees");
        // Bones sharing a bit with their own layer would collide with each other, so this one must
        // be zero.
        Assert.True((Ragdoll.RagdollMask & Ragdoll.RagdollLayer) == 0, "ragdoll bones still do not collide with each other");
    }

    private static void WalkerStoppedByTruck()
    {
        Node host = Host;
        Assert.True(host != null, "the test host exists");

        Node3D stage = new() { Name = "VehicleWalk" };
        host.AddChild(stage);

        try
        {
            Car truck = new Car { Record = new VehicleRecord { Id = 77, SpecId = "oxe14" } };
            // Setting the stage to Stages.Count makes the truck intact.
            truck.Record.Stage = truck.Record.Spec.Stages.Count;
            stage.AddChild(truck);
            truck.GlobalPosition = Vector3.Zero;

            foreach (float sign in new float[] { 1, -1 })
            {
                foreach (float z in new float[] { -2.5f, -1.0f, 0f, 1.5f, 3.0f })
                {
                    foreach (float speed in new float[] { 1.3f, 5.5f }) // walking, and running flat out
                    {
                        // A standing body 1.68 m tall, 0.28 m in radius, lifted 2 cm so it does
                        // not start touching the ground.
                        float reachedStanding = WalkAt(stage, truck, z, 0.02f, sign, speed, 0.28f, 1.68f);

                        GD.Print($"[walk] side {sign:+0;-0} z {z,5:0.0} speed {speed,3:0.0} -> stopped at |x| {reachedStanding:0.00}");

                        // Anything at or inside 1.2 has reached the 2.4 m wide body.
                        Assert.True(reachedStanding > 1.2f,
                            $"walker at z {z} from side {sign} (speed {speed}) got to |x| {reachedStanding:0.00}, into the truck");
                    }
                }
            }
        }
        finally { Discard(stage); }
    }
    /// <summary>
    /// The hull is what the body meets. A gap between two hulls, or one hull
    /// that does not overlap its decorated counterpart, is a place to fall
    /// through or stand a body inside a wheel.
    /// </summary>
    private static void VehicleHullsComplete()
    {
        CarProfile oxe = CarProfile.For("oxe14");
        Assert.True(oxe.Hulls.Length >= 8, "Oxe 14 has cab, cab-bed closure, bed floor, walls, and frame rails");

        // A standing body walking along the bed should meet a hull, not the
        // cab face or nothing at all at the closure step.
        float bedHullMaxZ = float.MinValue;
        foreach (Vector3[] hull in oxe.Hulls)
            foreach (Vector3 corner in hull)
                if (corner.Y > 1.2f && corner.Y < 1.6f && corner.Z > bedHullMaxZ)
                    bedHullMaxZ = (float)corner.Z;
        Assert.True(bedHullMaxZ >= 4.51f,
            $"Oxe 14 bed floor extends to {bedHullMaxZ:0.00} m, seamlessly meeting the tail lift at 4.51 m");

        CarProfile galt = CarProfile.For("galt16");
        Assert.Equal(3, galt.Hulls.Length, "Galt 16 has V-belly, capsule, and nose/hood hulls");
        bool hoodHull = false;
        // Index 2 relies on the hull order the count check above names: V-belly, capsule, then
        // nose/hood.
        foreach (Vector3 corner in galt.Hulls[2])
            if (corner.Z < -2 && corner.Y > 1.3f)
            {
                hoodHull = true;
                break;
            }
        Assert.True(hoodHull, "Galt 16 has solid hood collision over the engine bay");

        Assert.True(BoatProfile.For("lom8").Hulls is { Length: > 0 }, "Lom 8 defines collision hulls in profile");
        Assert.True(BoatProfile.For("gadda16").Hulls is { Length: > 0 }, "Gädda 16 defines collision hulls in profile");
        Assert.True(BoatProfile.For("skarv7").Hulls is { Length: > 0 }, "Skarv 7 defines collision hulls in profile");
        Assert.True(HelicopterProfile.For("hok16").Hulls is { Length: > 0 }, "Hök 16 defines collision hulls in profile");
    }

    /// <summary>
    /// Every spec, intact and fully knocked back, walked into from the outer
    /// side at a standing player's height, and again with a wolf.
    /// </summary>
    private static void AllVehiclesStopWalkersAndMobs()
    {
        Node host = Host;
        Assert.True(host != null, "the test host exists");

        AnimalDatabase.Reload();
        AnimalSpecies wolf = AnimalDatabase.Get("wolf");
        Node3D stage = new() { Name = "AllVehicleWalk" };
        host.AddChild(stage);

        try
        {
            // One floor strip under the whole test.
            StaticBody3D floor = new() { Name = "Floor", CollisionLayer = 1 };
            floor.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(200, 1, 1200) },
                Position = new Vector3(0, -0.5f, 500),
            });
            stage.AddChild(floor);

            int slot = 0;
            List<string> failures = [];
            foreach (VehicleSpec spec in VehicleSpec.All.Values)
                // Intact and fully knocked back.
                foreach (bool wrecked in new[] { false, true })
                {
                    // Post-increment: z uses the old slot, so the first vehicle sits at 0, and ids
                    // use the new one, starting at 801. Forty metres apart keeps each walker clear
                    // of its neighbours.
                    float z = slot++ * 40f;
                    VehicleRecord record = new() { Id = 800 + slot, SpecId = spec.Id };
                    // Stages.Count is the intact stage and 0 the fully knocked-back one.
                    record.KnockBackTo(wrecked ? 0 : spec.Stages.Count);

                    Vehicle vehicle = spec.Kind switch
                    {
                        "car" => new Car { Record = record },
                        "boat" => new Boat { Record = record },
                        "craft" => new Craft { Record = record },
                        "jet" => new Jet { Record = record },
                        _ => new Helicopter { Record = record },
                    };
                    vehicle.Transform = new Transform3D(Basis.Identity, new Vector3(0, 0, z));
                    stage.AddChild(vehicle);
                    vehicle.Park(new Vector3(0, 0, z), Quaternion.Identity);

                    CharacterBody3D walker = new()
                    {
                        CollisionLayer = 0,
                        CollisionMask = 2049,
                        SafeMargin = 0.02f,
                    };
                    walker.AddChild(new CollisionShape3D
                    {
                        Shape = new CapsuleShape3D { Radius = 0.30f, Height = 1.81f },
                        Position = new Vector3(0, 1.81f * 0.5f, 0),
                    });
                    stage.AddChild(walker);
                    // Starts 8 m out. At 5/60 m per call, 180 calls cover 15 m, far enough to pass
                    // the vehicle if its hull lets the body through.
                    walker.GlobalPosition = new Vector3(8, 0.02f, z);
                    for (int i = 0; i < 180; i++)
                    {
                        KinematicCollision3D colliding = walker.MoveAndCollide(new Vector3(-5f / 60f, 0, 0));
                        if (colliding != null)
                        {
                            Vector3 slid = colliding.GetRemainder().Slide(colliding.GetNormal());
                            // Dropping the vertical part keeps the slide level, so a sloped face
                            // cannot lift the walker over the hull. The result then measures being
                            // stopped at standing height.
                            slid.Y = 0;
                            walker.MoveAndCollide(slid);
                        }
                    }
                    float player = (float)walker.GlobalPosition.X;
                    Discard(walker);

                    Animal animal = Animal.Create(new AnimalRecord
                    {
                        Id = new AnimalId(9900 + slot),
                        Species = wolf,
                        Position = new Vector3(8, 0.02f, z),
                        Home = new Vector3(8, 0.02f, z),
                        Herd = 0,
                    }, true);
                    stage.AddChild(animal);
                    animal.GlobalPosition = new Vector3(8, 0.02f, z);
                    for (int i = 0; i < 180; i++)
                    {
                        KinematicCollision3D colliding = animal.MoveAndCollide(new Vector3(-5f / 60f, 0, 0));
                        if (colliding != null)
                        {
                            Vector3 slid = colliding.GetRemainder().Slide(colliding.GetNormal());
                            slid.Y = 0;
                            animal.MoveAndCollide(slid);
                        }
                    }
                    float mob = (float)animal.GlobalPosition.X;
                    Discard(animal);

                    // Anything at or below x = 0.5 has got into or past the vehicle. Failures are
                    // gathered rather than asserted so one run lists every spec that lets a body
                    // through.
                    if (player <= 0.5f) failures.Add($"{spec.Id} (wrecked={wrecked}) player x={player:0.00}");
                    if (mob <= 0.5f) failures.Add($"{spec.Id} (wrecked={wrecked}) wolf x={mob:0.00}");

                    // Each vehicle is discarded before the next is built, so only one stands on
                    // the floor at a time.
                    Discard(vehicle);
                }

            Assert.True(failures.Count == 0, "Walk-through failures: " + string.Join("; ", failures));
        }
        finally { Discard(stage); }
    }

    /// <summary>
    /// Exiting a boat seat has to clear the hull's collision exception
    /// immediately — not after the next seat assignment. Without this, the
    /// player remains untouchable by the hull until they happen to move seats
    /// again, letting them walk straight through the boat body.
    /// </summary>
    private static void BoatExitClearsCollisionException()
    {
        Node host = Host;
        Assert.True(host != null, "the test host exists");

        Node3D stage = new() { Name = "BoatExitTest" };
        host.AddChild(stage);

        try
        {
            Boat boat = new Boat { Record = new VehicleRecord { Id = 910, SpecId = "lom8" } };
            boat.Record.KnockBackTo(boat.Record.Spec.Stages.Count);
            stage.AddChild(boat);

            PlayerController rider = new();
            rider.AddChild(new CollisionShape3D
            {
                Shape = new CapsuleShape3D { Radius = 0.30f, Height = 1.81f },
                Position = new Vector3(0, 1.81f * 0.5f, 0),
            });
            stage.AddChild(rider);

            boat.AssignSeat(0, 1, rider);

            bool excepted = false;
            // Compared by reference against the rider node.
            foreach (Godot.PhysicsBody3D e in boat.GetCollisionExceptions())
                if (e == rider) { excepted = true; break; }

            Assert.True(excepted, "seated rider has collision exception with boat");

            // Checked straight after the exit, with no further seat assignment in between, since
            // the exception must go at once.
            boat.AssignSeat(0, 0, null);

            bool stillExcepted = false;
            foreach (Godot.PhysicsBody3D e in boat.GetCollisionExceptions())
                if (e == rider) { stillExcepted = true; break; }

            Assert.True(!stillExcepted, "exiting a boat seat immediately removes the hull collision exception");
        }
        finally { Discard(stage); }
    }

    /// <summary>
    /// A piece the hull broke through is excepted by the hull. When it is
    /// freed, the exception must not keep naming a body that no longer
    /// exists. The piece is freed here because that is what the world does.
    /// </summary>
    private static void BrokenPieceLeavesNoStaleException()
    {
        Node host = Host;
        Node3D stage = new() { Name = "BrokenPieceTest" };
        host.AddChild(stage);

        try
        {
            Boat boat = new Boat { Record = new VehicleRecord { Id = 912, SpecId = "lom8" } };
            stage.AddChild(boat);

            StaticBody3D piece = new() { Name = "Fence" };
            piece.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Vector3.One } });
            stage.AddChild(piece);

            // The hull broke through this piece, which is what puts it on the
            // passable list in the first place.
            System.Reflection.FieldInfo impacts = typeof(Vehicle).GetField("_impacts", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            VehicleImpacts onIt = (VehicleImpacts)impacts.GetValue(boat)!;
            System.Reflection.MethodInfo settle = typeof(VehicleImpacts).GetMethod("Settle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            // Settle is private and called by reflection with positional arguments. A change to
            // its parameter list breaks only at run time, and a renamed field or method fails on
            // the null-forgiving lookups above.
            settle.Invoke(onIt, [piece, "fence", Vector3.Forward, 5f, 100f, 10f, true, 0f, "Hit a fence!"]);

            // Exactly one copy: breaking through must except the piece once, not once per contact.
            Assert.Equal(1, Copies(boat, piece), "breaking through lets the hull pass the piece");

            // Free, not a queued free, so the piece is gone before the count below runs in the
            // same frame.
            stage.RemoveChild(piece);
            piece.Free();

            // Counts the whole list, so the boat must carry no other exception here. It has no
            // rider and no other broken piece.
            Assert.Equal(0, boat.GetCollisionExceptions().Count, "the freed piece leaves the hull's exception list");
        }
        finally { Discard(stage); }
    }

    /// <summary>
    /// Counts every copy rather than testing presence, so a body listed twice shows up as 2.
    /// </summary>
    private static int Copies(PhysicsBody3D owner, PhysicsBody3D other)
    {
        int n = 0;
        foreach (Godot.PhysicsBody3D e in owner.GetCollisionExceptions())
            if (e == other)
                n++;
        return n;
    }

    /// <summary>
    /// Moving across seats and getting out must leave exactly one exception
    /// on each side while seated, and none on either side once out, counted
    /// on the hull and on the rider alike.
    /// </summary>
    private static void SeatSwapLeavesNoException()
    {
        Node host = Host;
        Assert.True(host != null, "the test host exists");

        Node3D stage = new() { Name = "SeatSwapTest" };
        host.AddChild(stage);

        try
        {
            Boat boat = new Boat { Record = new VehicleRecord { Id = 911, SpecId = "gadda16" } };
            boat.Record.KnockBackTo(boat.Record.Spec.Stages.Count);
            stage.AddChild(boat);

            Assert.True(boat.Seats.Count >= 3, "the Gädda 16 has seats to move across");

            PlayerController rider = new();
            rider.AddChild(new CollisionShape3D
            {
                Shape = new CapsuleShape3D { Radius = 0.30f, Height = 1.81f },
                Position = new Vector3(0, 1.81f * 0.5f, 0),
            });
            stage.AddChild(rider);

            // The same rider is assigned three times; every call after the first must replace its
            // exception, not add one.
            boat.AssignSeat(0, 1, rider);
            boat.AssignSeat(1, 1, rider);
            boat.AssignSeat(2, 1, rider);

            // Both directions are counted, because an exception left on either body alone still
            // lets them pass.
            Assert.Equal(1, Copies(boat, rider), "the hull excepts the rider once, after two seat changes");
            Assert.Equal(1, Copies(rider, boat), "the rider excepts the hull once, after two seat changes");

            boat.AssignSeat(2, 0, null);

            Assert.Equal(0, Copies(boat, rider), "out of the boat, the hull collides with the rider again");
            Assert.Equal(0, Copies(rider, boat), "out of the boat, the rider collides with the hull again");
        }
        finally { Discard(stage); }
    }

    /// <summary>
    /// Builds a 1.81 m, 0.30 m radius capsule rider and adds it under the given parent.
    /// </summary>
    private static PlayerController Rider(Node parent)
    {
        PlayerController rider = new();
        rider.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D { Radius = 0.30f, Height = 1.81f },
            Position = new Vector3(0, 1.81f * 0.5f, 0),
        });
        parent.AddChild(rider);
        return rider;
    }

    /// <summary>
    /// A rider freed while seated must not stay in the hull's exception list,
    /// and a hull freed with a rider in it must not stay in the rider's.
    /// </summary>
    private static void FreedRiderOrHullLeavesNoStaleException()
    {
        Node3D stage = new() { Name = "FreedRiderTest" };
        Host.AddChild(stage);

        try
        {
            Boat boat = new Boat { Record = new VehicleRecord { Id = 913, SpecId = "gadda16" } };
            stage.AddChild(boat);

            PlayerController first = Rider(stage);
            boat.AssignSeat(0, 1, first);
            Assert.Equal(1, Copies(boat, first), "the seated rider passes through the hull");

            // Removed and freed at once while still seated, without leaving the seat first.
            stage.RemoveChild(first);
            first.Free();

            PlayerController second = Rider(stage);
            boat.AssignSeat(0, 2, second);

            // A count of exactly one proves both that the freed rider is gone and that the new one
            // is not listed twice.
            Assert.Equal(1, boat.GetCollisionExceptions().Count, "the freed rider is gone from the hull's list; only the new one is in it");
            Assert.Equal(1, Copies(boat, second), "and the new rider is excepted once");

            stage.RemoveChild(boat);
            // The hull is freed while the second rider is still seated, so only the freeing can
            // clear the rider's list.
            boat.Free();

            Assert.Equal(0, second.GetCollisionExceptions().Count, "a hull deleted with a rider in it leaves the rider's list");
        }
        finally { Discard(stage); }
    }
}
