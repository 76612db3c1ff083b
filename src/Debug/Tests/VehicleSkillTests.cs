using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Helm skills and the car's loose-going grip. The skill data is read from disk and the
/// grip and the distance arithmetic are handed their values straight in, so nothing here
/// asks whether a car won a fight or a skill levelled, which is tuning and not a result
/// to regress.
/// </summary>
public static class VehicleSkillTests
{
    /// <summary>
    /// Collision layers are bit flags. 2048 is the single bit 1 &lt;&lt; 11, and the terrain uses
    /// bit 1.
    /// </summary>
    private const uint CarrierLayer = 2048;
    private const uint TerrainLayer = 1;

    public static void Register(Suite suite)
    {
        suite.Test("Every helm skill is defined, in the transport group, paying the event the host grants",
            HelmSkillsLoad);
        suite.Test("Helm XP is the distance covered, capped at a vehicle's top speed, nothing for a jump or a crawl",
            HelmDistance);
        suite.Test("A vehicle resting on another (a car on a boat's deck) is carried, not driven",
            Carried);
        suite.Test("Driving's grip helps on slippery ground only, and never past dry going",
            LooseGrip);
        suite.Test("Level 100 gains: a fifth less fuel and a quarter less crash damage at every helm",
            Gains);
    }

    /// <summary>One helm per transport the game has a skill for.</summary>
    private static readonly string[] Helms = { "driving", "seamanship", "piloting" };

    private static void HelmSkillsLoad()
    {
        SkillDatabase.UseForTests(null);

        foreach (var id in Helms)
        {
            var skill = SkillDatabase.Get(id);
            Assert.True(skill != null, $"skill '{id}' is defined");
            Assert.Equal("transport", skill!.Group, $"{id} is a transport skill");

            // Every helm must be able to pay the event a vehicle publishes, and that
            // event's increment must be one its own data prices — otherwise driving
            // would teach nothing.
            var source = SkillField.HelmEvent(id);
            // The event must exist and be a key in the skill's own XP table.
            Assert.True(source != null && skill.Xp.ContainsKey(source!), $"{id} pays '{source}', which its data prices");
        }

        Assert.True(SkillField.HelmEvent("run") == null, "a body skill pays nothing at a helm");
    }

    private static void HelmDistance()
    {
        const float vehicleTopSpeed = SkillField.MaxVehicleSpeed, step = 0.25f;

        // Covering the ground pays the driver's own verb, whatever the dynamics say.
        var driving = SkillField.HelmXp("driving", 5f, 0.25f);
        Assert.True(driving.HasValue && driving!.Value.Event == "driveMeter", "a car at 20 m/s pays Driving distance");
        Assert.Near(5f, driving.Value.Times, 1e-4f, "the whole 5 m");

        // Past a vehicle's own top speed is a fall: it pays top speed over the step and no more.
        var falling = SkillField.HelmXp("piloting", vehicleTopSpeed * step * 1.5f, step);
        Assert.Near(vehicleTopSpeed * step, falling.Value.Times, 1e-4f, "past top speed pays top speed over the step");
        Assert.Equal("flyMeter", falling.Value.Event, "flying pays flyMeter");

        Assert.True(SkillField.HelmXp("seamanship", vehicleTopSpeed * step * 2.5f, step) == null,
            "a jump far past any vehicle (a respawn) pays nothing");
        Assert.True(SkillField.HelmXp("seamanship", 0.05f, 0.25f) == null, "sitting still pays nothing");
        Assert.True(SkillField.HelmXp("run", 5f, 0.25f) == null, "a skill no helm trains pays nothing");
    }

    /// <summary>
    /// Two collision slabs, a vehicle's deck and plain ground, stand in for the world, and
    /// the test asks what answers a downward ray from over each.
    /// </summary>
    private static void Carried()
    {
        var host = SelfTest.Host;
        // Without a host there is no physics space, so the test passes with no assertions.
        if (host == null)
            return;

        // The slabs sit far from the origin and 50 m apart, so each ray can only meet the slab
        // beneath it.
        var deckTop = new Vector3(2000f, 0, 2000f);
        var carrier = Slab("CarrierDeck", CarrierLayer, deckTop);
        var ground = Slab("CarrierGround", TerrainLayer, deckTop + new Vector3(50, 0, 0));
        try
        {
            host.AddChild(carrier);
            host.AddChild(ground);
            var space = host.GetViewport().World3D.DirectSpaceState;
            // The slab's top face is 0.25 m above its centre, so this point is 0.95 m clear of the
            // deck, and the 5.5 m case below is 5.25 m clear.
            var over = Vector3.Up * 1.2f;

            // A default Rid excludes no body from the ray.
            Assert.True(SkillField.RestsOnVehicle(space, deckTop + over, default),
                "a car a metre over a vehicle's deck is carried");
            Assert.False(SkillField.RestsOnVehicle(space, deckTop + Vector3.Right * 50f + over, default),
                "over the ground it is driving");
            Assert.False(SkillField.RestsOnVehicle(space, deckTop + over, carrier.GetRid()),
                "a vehicle never carries itself");
            // Five and a half metres over the boat reads as flying past it, not as being on it.
            Assert.False(SkillField.RestsOnVehicle(space, deckTop + Vector3.Up * 5.5f, default),
                "a helicopter flying well over a boat is not carried by it");
        }
        finally
        {
            foreach (var body in new StaticBody3D[] { carrier, ground })
            {
                // Clearing the layer first takes the body out of queries before it leaves the
                // tree.
                body.CollisionLayer = 0;
                host.RemoveChild(body);
                body.Free();
            }
        }
    }

    /// <summary>A flat collision slab: wide enough that the downward rays always hit it.</summary>
    private static StaticBody3D Slab(string name, uint layer, Vector3 at)
    {
        var body = new StaticBody3D { Name = name, CollisionLayer = layer, Position = at };
        // The box is centred on the body, 6 m square and 0.5 m thick.
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(6f, 0.5f, 6f) } });
        return body;
    }

    /// <summary>
    /// A driver with the skill gets more of what the road has left, and the road's own
    /// friction is never raised past dry going nor cut by a factor under one.
    /// </summary>
    private static void LooseGrip()
    {
        Assert.Near(1f, Car.LooseGrip(1f, 1.15f), 1e-4f, "dry going is the same for a practised driver");
        Assert.Near(1.2f, Car.LooseGrip(1.2f, 1.15f), 1e-4f, "and grippier-than-dry going too");
        // Below dry going the friction is multiplied by the factor: 0.3 × 1.15 = 0.345.
        Assert.Near(0.3f * 1.15f, Car.LooseGrip(0.3f, 1.15f), 1e-4f, "ice grips 15 % better at Driving 100");
        // 0.95 × 1.15 = 1.0925, which is clamped to 1.
        Assert.Near(1f, Car.LooseGrip(0.95f, 1.15f), 1e-4f, "never past dry going");
        Assert.Near(0.3f, Car.LooseGrip(0.3f, 1f), 1e-4f, "untrained, ice is ice");
        // A factor below one is treated as one.
        Assert.Near(0.3f, Car.LooseGrip(0.3f, 0.5f), 1e-4f, "a factor under one never costs grip");
    }

    private static void Gains()
    {
        SkillDatabase.UseForTests(null);

        // A helm spends fewer litres and a hull takes less from the same ground at 100,
        // at every transport.
        foreach (var id in Helms)
        {
            var skill = SkillDatabase.Get(id)!;
            // These effects are fractions at level 100: -0.20 is a fifth less fuel.
            Assert.Near(-0.20f, skill.Effects["fuelBurn"], 1e-4f, $"{id} burns a fifth less fuel at 100");
            Assert.Near(-0.25f, skill.Effects["crashDamage"], 1e-4f, $"{id} takes a quarter less from a crash at 100");
        }
        // 1 + 0.15 is the 1.15 the grip test hands to Car.LooseGrip.
        Assert.Near(0.15f, SkillDatabase.Get("driving")!.Effects["looseGrip"], 1e-4f, "Driving's grip");
        Assert.Near(0.15f, SkillDatabase.Get("seamanship")!.Effects["steerRate"], 1e-4f, "Seamanship's steering");
    }
}
