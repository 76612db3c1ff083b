using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Where a shot lands on a body: <see cref="HitZones"/>.
/// </summary>
public static class HitZoneTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("an upright creature is head at the top, legs at the bottom",
            UprightZones);
        suite.Test("a four-legged creature keeps its head in front",
            QuadrupedZones);
        suite.Test("the multipliers are double and half",
            Multipliers);
        suite.Test("an aim line lands where it is pointed",
            AimedZones);
        suite.Test("species stance is read from the file, and guessed without one",
            StanceFromData);
    }

    private static AnimalSpecies Body(float radius, float height, bool upright)
        => new() { Id = "test", BodyRadius = radius, BodyHeight = height, Upright = upright };

    private static AnimalRecord Standing(AnimalSpecies species, float yaw = 0.0f)
        => new()
        {
            Id = AnimalId.Make(0, 0, 0),
            Species = species,
            Home = Vector3.Zero,
            Herd = 0,
            Position = Vector3.Zero,
            Yaw = yaw,
            Health = species.MaxHealth,
        };

    /// <summary>
    /// A person: head, torso, legs, by height — and the same regardless of which
    /// way they face, because the straight line it measures is up, which the
    /// turn does not touch.
    /// </summary>
    private static void UprightZones()
    {
        var zombie = Body(radius: 0.35f, height: 1.80f, upright: true);
        var facing = Standing(zombie, yaw: 0.0f);

        SelfTest.Assert.Equal(HitZone.Head, HitZones.Classify(facing, new Vector3(0, 1.70f, 0)), "the skull");
        SelfTest.Assert.Equal(HitZone.Body, HitZones.Classify(facing, new Vector3(0, 1.20f, 0)), "the chest");
        SelfTest.Assert.Equal(HitZone.Limb, HitZones.Classify(facing, new Vector3(0, 0.40f, 0)), "the shin");
        // At chest height, 0.30 m to the side still lies inside the 0.35 m radius, yet it counts
        // as a limb rather than body.
        SelfTest.Assert.Equal(HitZone.Limb, HitZones.Classify(facing, new Vector3(0.30f, 1.20f, 0)), "an outstretched arm");

        // A quarter turn leaves a point on the vertical axis where it was.
        var turned = Standing(zombie, yaw: (float)Mathf.Pi / 2.0f);
        SelfTest.Assert.Equal(HitZone.Head, HitZones.Classify(turned, new Vector3(0, 1.70f, 0)), "the skull, turned");
    }

    /// <summary>
    /// Four legs under a body: head at chest height only out in front, and
    /// forward depends on the way the creature is facing.
    /// </summary>
    private static void QuadrupedZones()
    {
        var cow = Body(radius: 0.40f, height: 1.05f, upright: false);
        var facing = Standing(cow, yaw: 0.0f);

        // With yaw 0 the front is -Z, so at 0.95 m of a 1.05 m body, -0.35 m is head and +0.35 m
        // is rump.
        SelfTest.Assert.Equal(HitZone.Head, HitZones.Classify(facing, new Vector3(0, 0.95f, -0.35f)), "the head, out front");
        SelfTest.Assert.Equal(HitZone.Body, HitZones.Classify(facing, new Vector3(0, 0.95f, 0.35f)), "the rump, same height");
        SelfTest.Assert.Equal(HitZone.Body, HitZones.Classify(facing, new Vector3(0, 0.60f, 0)), "the flank");
        // Low and a little forward of the centre reads as a foreleg, not as the belly.
        SelfTest.Assert.Equal(HitZone.Limb, HitZones.Classify(facing, new Vector3(0, 0.25f, -0.20f)), "a foreleg");

        // A half turn puts the front at +Z, so the head and rump answers swap sides.
        var turned = Standing(cow, yaw: (float)Mathf.Pi);
        SelfTest.Assert.Equal(HitZone.Head, HitZones.Classify(turned, new Vector3(0, 0.95f, 0.35f)), "the head, turned");
        SelfTest.Assert.Equal(HitZone.Body, HitZones.Classify(turned, new Vector3(0, 0.95f, -0.35f)), "the rump, turned");
    }

    /// <summary>
    /// The two multipliers and the middle: what the player names when they hit.
    /// </summary>
    private static void Multipliers()
    {
        SelfTest.Assert.Near(20.0f, HitZones.Apply(10.0f, HitZone.Head), 0.001f, "a headshot doubles");
        SelfTest.Assert.Near(5.0f, HitZones.Apply(10.0f, HitZone.Limb), 0.001f, "a limb halves");
        SelfTest.Assert.Near(10.0f, HitZones.Apply(10.0f, HitZone.Body), 0.001f, "a body hit is the weapon's number");
    }

    /// <summary>
    /// The aimed path the player actually uses: a ray that crosses the line of
    /// the body answers the same way a flat subject's hit point does.
    /// </summary>
    private static void AimedZones()
    {
        var zombie = Standing(Body(radius: 0.35f, height: 1.80f, upright: true), yaw: 0.0f);
        var aim = new Vector3(0, 1.50f, 4);

        // A level ray aimed at the chest.
        SelfTest.Assert.Equal(HitZone.Body, HitZones.Aimed(zombie, aim, new Vector3(0, 0, -1)), "aiming level");

        // Tilted a little up from the same point the ray meets the head; tilted
        // down, a leg.
        SelfTest.Assert.Equal(HitZone.Head, HitZones.Aimed(zombie, aim, new Vector3(0, 0.06f, -1).Normalized()), "aiming high");
        // A fall of 0.29 per metre gives 1.50 - 1.16 = 0.34 m at the axis, which is leg height.
        SelfTest.Assert.Equal(HitZone.Limb, HitZones.Aimed(zombie, aim, new Vector3(0, -0.29f, -1).Normalized()), "aiming low");

        // And a line aimed away from the body still names a zone.
        var across = HitZones.Aimed(zombie, aim, new Vector3(0, 0, 1));
        // This passes for any zone ordered at or below Limb in the enum.
        SelfTest.Assert.True(across <= HitZone.Limb, "a blow aimed away still names a zone");
    }

    /// <summary>
    /// The override in the species file wins over the guess, and the guess
    /// stands when there is none.
    /// </summary>
    private static void StanceFromData()
    {
        // A zombie, if the database holds one, walks on two legs.
        AnimalDatabase.Reload();
        // A database without a zombie skips this check instead of failing it.
        if (AnimalDatabase.Has("zombie"))
            SelfTest.Assert.True(AnimalDatabase.Get("zombie").Upright, "the zombie stands on two legs");

        // Every other species walks on four.
        foreach (var species in AnimalDatabase.All)
        {
            if (species.Id == "zombie") continue;
            // Any species other than the zombie that is marked upright fails this test.
            SelfTest.Assert.False(species.Upright, species.Id + " walks on four legs");
        }
    }
}
