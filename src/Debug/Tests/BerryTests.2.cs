using System.Collections.Generic;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Tests;

/// <summary>What the bushes have to keep true:
///
///  * <b>every world gets fed</b> — several seeds, each one finds at least one bush within the
///    survey radius of the origin;
///  * <b>a bush grows where it says it does</b> — above the water, and on a biome with the chance
///    behind it;
///  * <b>the same world puts the same bushes in the same places</b>, every time it is asked;
///  * <b>a cell and its id are the one place</b> — and a bush re-derives from its own cell;
///  * <b>a bush is worth picking</b> — its yield stays within a middling handful.</summary>
public static class BerryTests
{
    /// <summary>How far out the camp survey looks, in metres.</summary>
    private const float Survey = 1400f;

    /// <remarks>Several, not one: a test that passes on one seed can still not hold.</remarks>
    private static readonly int[] Seeds = [4242, 12345, 777];

    /// <summary>
    /// Fields are cached per seed, so every test after the first on a seed reuses the same field
    /// instead of rebuilding its terrain.
    /// </summary>
    private static readonly Dictionary<int, TerrainField> Fields = [];

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a world grows berries somewhere", WorldsHaveBushes);
        suite.Test("bushes keep out of the sea and off the rocks", BushesGrowWhereTheyShould);
        suite.Test("siting is a pure function of the seed", Deterministic);
        suite.Test("a cell names its own bush", IdRoundTrips);
        suite.Test("a bush is worth picking", YieldIsInRange);
    }

    private static void WorldsHaveBushes()
    {
        foreach (int seed in Seeds)
            SelfTest.Assert.True(SurveyCamp(seed).Count > 0, $"seed {seed} grows no berries within {Survey:0} m of the origin — the one food source nobody can find");
    }

    private static void BushesGrowWhereTheyShould()
    {
        foreach (int seed in Seeds)
        {
            TerrainField field = FieldFor(seed);
            foreach (BerryPlacement b in SurveyCamp(seed))
            {
                // Y above zero is taken as being above the water line.
                SelfTest.Assert.True(b.Position.Y > 0f, $"seed {seed}: a bush at {b.Position.Y:0.0} m is under water");

                BiomeTable.Biome biome = field.SurfaceBiome(b.Position.X, b.Position.Z);
                SelfTest.Assert.True(BerryBushes.ChanceIn(biome) > 0f,
                    $"seed {seed}: a bush grew in {biome}, which should grow none");
            }
        }
    }

    private static void Deterministic()
    {
        // Two separate fields rather than the cached one, so a matching result cannot come from
        // shared state inside a single field.
        TerrainField a = new(new WorldSeed(Seeds[0]), WorldPreset.Resolve("archipelago"), true, true);
        TerrainField b = new(new WorldSeed(Seeds[0]), WorldPreset.Resolve("archipelago"), true, true);

        var fa = new List<BerryPlacement>();
        var fb = new List<BerryPlacement>();
        BerryBushes.Near(a, 0f, 0f, Survey, fa);
        BerryBushes.Near(b, 0f, 0f, Survey, fb);

        SelfTest.Assert.Equal(fa.Count, fb.Count, "two fields off one seed disagree on how many bushes there are");

        // The comparison is by index, so it also requires Near to return bushes in the same order
        // each time, not just the same set.
        for (int i = 0; i < fa.Count; i++)
        {
            SelfTest.Assert.Equal(fa[i].Id.Packed, fb[i].Id.Packed, $"bush {i} has a different id the second time");
            // Y is not compared; only the id and the horizontal siting are held to be a pure
            // function of the seed.
            SelfTest.Assert.Near(fa[i].Position.X, fb[i].Position.X, 0.001f, $"bush {i} moved in X");
            SelfTest.Assert.Near(fa[i].Position.Z, fb[i].Position.Z, 0.001f, $"bush {i} moved in Z");
        }
    }

    private static void IdRoundTrips()
    {
        // Pairs of (X, Z) cells, read two at a time, so the array length must stay even. They
        // cover the origin, both signs, mixed signs and the ends of a signed 12-bit range (2047,
        // -2048), where packing is likeliest to lose a sign bit.
        int[] cells = [0, 0, 5, -7, -461, -312, 2047, -2048, -1, 1];
        for (int i = 0; i < cells.Length; i += 2)
        {
            (int cx, int cz) = BerryId.From(cells[i], cells[i + 1]).Cell;
            SelfTest.Assert.Equal(cells[i], cx, $"cell X of ({cells[i]}, {cells[i + 1]}) came back as {cx}");
            SelfTest.Assert.Equal(cells[i + 1], cz, $"cell Z of ({cells[i]}, {cells[i + 1]}) came back as {cz}");
        }

        // And every surveyed bush re-derives from its own cell, to the same id.
        TerrainField field = FieldFor(Seeds[0]);
        foreach (BerryPlacement b in SurveyCamp(Seeds[0]))
        {
            (int cx, int cz) = b.Id.Cell;

            // Re-growing from the cell is the path that checks a bush is real before it is picked,
            // so a surveyed bush that fails here could never be picked.
            SelfTest.Assert.True(BerryBushes.TryGrow(field, cx, cz, out BerryPlacement again),
                $"{b.Id} does not re-derive from its own cell — the host would refuse to pick it");

            SelfTest.Assert.Equal(b.Id.Packed, again.Id.Packed, "a bush re-derived to a different id");
        }
    }

    private static void YieldIsInRange()
    {
        foreach (BerryPlacement b in SurveyCamp(Seeds[0]))
        {
            int yield = BerryBushes.YieldOf(b.Id);
            // Both ends are inclusive, so a yield of 3 or 6 passes.
            SelfTest.Assert.True(yield >= 3 && yield <= 6, $"{b.Id} is worth {yield} berries, outside {3}-{6}");
        }
    }

    // ---------------------------------------------------------------- shared

    private static TerrainField FieldFor(int seed)
    {
        if (!Fields.TryGetValue(seed, out TerrainField? field))
        {
            field = new(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
            Fields[seed] = field;
        }

        return field;
    }

    private static List<BerryPlacement> SurveyCamp(int seed)
    {
        var found = new List<BerryPlacement>();
        // The survey is centred on the world origin, where the camp is assumed to be.
        BerryBushes.Near(FieldFor(seed), 0f, 0f, Survey, found);
        return found;
    }
}
