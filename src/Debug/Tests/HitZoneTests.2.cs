namespace Zalteno.Core.Debug.Tests;

using Zalteno.Core.World.Life;
using Godot;
using Assert = SelfTest.Assert;

/// <summary>
/// Where a blow lands, and what it is worth.
/// </summary>
public static class HitZoneTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("an upright creature is head at the top, legs at the bottom", UprightZones);
        suite.Test("a four-legged creature keeps its head in front", QuadrupedZones);
        suite.Test("the multipliers are double and half", Multipliers);
        suite.Test("an aim line lands where it is pointed", AimedZones);
        suite.Test("species stance is read from the file, and guessed without one", StanceFromData);
    }

    static AnimalSpecies Body(float radius, float height, bool upright) => new()
    {
        Id = "test",
        BodyRadius = radius,
        BodyHeight = height,
        Upright = upright,
    };

    /// <summary>
    /// Stands at the origin with full health; only the species and yaw change between cases.
    /// </summary>
    static AnimalRecord Standing(AnimalSpecies species, float yaw = 0f) => new()
    {
        Id = AnimalId.Make(0, 0, 0),
        Species = species,
        Home = Vector3.Zero,
        Herd = 0,
        Position = Vector3.Zero,
        Yaw = yaw,
        Health = species.MaxHealth,
    };

    static void UprightZones()
    {
        var zombie = Body(0.35f, 1.80f, upright: true);
        var facingZ = Standing(zombie, yaw: 0f);

        Assert.Equal(HitZone.Head, HitZones.Classify(facingZ, new Vector3(0f, 1.70f, 0f)), "the skull");
        Assert.Equal(HitZone.Body, HitZones.Classify(facingZ, new Vector3(0f, 1.20f, 0f)), "the chest");
        Assert.Equal(HitZone.Limb, HitZones.Classify(facingZ, new Vector3(0f, 0.40f, 0f)), "the shin");
        // 0.30 m to the side is inside the 0.35 m body radius, yet at chest height it counts as an
        // arm.
        Assert.Equal(HitZone.Limb, HitZones.Classify(facingZ, new Vector3(0.30f, 1.20f, 0f)), "an outstretched arm");

        // Turn it: the face is where the face is, not where the
        // creature was spawned facing.
        var turned = Standing(zombie, Mathf.Pi / 2f);
        Assert.Equal(HitZone.Head, HitZones.Classify(turned, new Vector3(0f, 1.70f, 0f)), "the skull, turned");
    }

    static void QuadrupedZones()
    {
        var boar = Body(0.40f, 1.05f, upright: false);
        var facingZ = Standing(boar, yaw: 0f);

        // At yaw 0 the head is at negative z, ahead of the body.
        Assert.Equal(HitZone.Head, HitZones.Classify(facingZ, new Vector3(0f, 0.95f, -0.35f)), "the head, out front");
        Assert.Equal(HitZone.Body, HitZones.Classify(facingZ, new Vector3(0f, 0.95f, 0.35f)), "the rump, same height");
        Assert.Equal(HitZone.Body, HitZones.Classify(facingZ, new Vector3(0f, 0.60f, 0f)), "the flank");
        Assert.Equal(HitZone.Limb, HitZones.Classify(facingZ, new Vector3(0f, 0.25f, -0.20f)), "a foreleg");

        // A half turn swaps front and back, so the head and rump points trade places.
        var turned = Standing(boar, Mathf.Pi);
        Assert.Equal(HitZone.Head, HitZones.Classify(turned, new Vector3(0f, 0.95f, 0.35f)), "the head, turned");
        Assert.Equal(HitZone.Body, HitZones.Classify(turned, new Vector3(0f, 0.95f, -0.35f)), "the rump, turned");
    }

    static void Multipliers()
    {
        // Head doubles, limb halves, body is unchanged.
        Assert.Near(20f, HitZones.Apply(10f, HitZone.Head), 0.001f, "a headshot doubles");
        Assert.Near(5f, HitZones.Apply(10f, HitZone.Limb), 0.001f, "a limb halves");
        Assert.Near(10f, HitZones.Apply(10f, HitZone.Body), 0.001f, "a body hit is the weapon's number");
    }

    /// <summary>
    /// The aim line is what the marksman actually asks, and it is the
    /// one that earns a headshot — a pointed finger has to be able to
    /// travel the creature's height, or the multiplier is dead code.
    /// </summary>
    static void AimedZones()
    {
        var zombie = Body(0.35f, 1.80f, upright: true);
        var facingZ = Standing(zombie, yaw: 0f);
        // The target stands 4 m down +z, so the level aim points back along -z.
        var target = new Vector3(0f, 1.5f, 4f);

        Assert.Equal(HitZone.Body, HitZones.Aimed(facingZ, target, new Vector3(0, 0, -1)), "aiming level");

        // A rise of 0.06 per metre over 4 m lifts the line about 0.24 m, into the head; a drop of
        // 0.29 per metre lowers it about 1.16 m, into the legs.
        Assert.Equal(HitZone.Head, HitZones.Aimed(facingZ, target, new Vector3(0, 0.06f, -1).Normalized()), "aiming high");
        Assert.Equal(HitZone.Limb, HitZones.Aimed(facingZ, target, new Vector3(0, -0.29f, -1).Normalized()), "aiming low");

        // Aiming away from the target must still return some zone and not throw.
        var zero = HitZones.Aimed(facingZ, target, new Vector3(0, 0, 1));
        Assert.True(zero == HitZone.Body || zero == HitZone.Head || zero == HitZone.Limb, "a blow aimed away still names a zone");
    }

    /// <summary>
    /// Stance is a property of the species, read from the catalogue
    /// file, and falls back to four legs for a species that does not say.
    /// </summary>
    static void StanceFromData()
    {
        // Reloads first so the check reads the catalogue file as it is now.
        AnimalDatabase.Reload();

        // If the catalogue has no zombie, this check is skipped.
        if (AnimalDatabase.Has("zombie"))
            Assert.True(AnimalDatabase.Get("zombie").Upright, "the zombie stands on two legs");

        // Every species other than the zombie walks on four legs.
        foreach (var species in AnimalDatabase.All)
        {
            if (species.Id != "zombie")
                Assert.False(species.Upright, species.Id + " walks on four legs");
        }
    }
}
