using System.Collections.Generic;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Tests {
    /// <summary>
    /// <para>
    /// Berry bushes — the one food source a player has to be able to find.
    /// These tests run against the terrain field alone, built straight from a
    /// seed, and survey the ground around the origin.
    /// </para>
    /// <para>
    /// What they pin is the four things a berry has to be: present somewhere
    /// (<see cref="WorldsHaveBushes"/>), on land a plant belongs on
    /// (<see cref="BushesGrowWhereTheyShould"/>), the same plant every time
    /// two clients ask (<see cref="Deterministic"/>), and worth picking
    /// (<see cref="YieldIsInRange"/>) — and that the id a bush is named by
    /// still leads back to it (<see cref="IdRoundTrips"/>), which is what the
    /// host's pick is checked against.
    /// </para>
    /// </summary>
    public static class BerryTests {
        /// <summary>
        /// Three seeds, so a pass cannot rest on one lucky world.
        /// </summary>
        private static readonly int[] Seeds = { 4242, 12345, 777 };
        /// <summary>
        /// Survey radius in metres around the origin; every survey here covers the same 1400 m
        /// reach.
        /// </summary>
        private const float Survey = 1400f;

        /// <summary>
        /// One field per seed, shared by every test that asks for that seed. Deterministic builds
        /// its own two fields so a shared instance cannot make it agree by construction.
        /// </summary>
        private static readonly Dictionary<int, TerrainField> Fields = new Dictionary<int, TerrainField>();

        private static TerrainField FieldFor(int seed) {
            if (!Fields.TryGetValue(seed, out TerrainField field)) {
                // Deterministic repeats these exact arguments, so its fields match what the other
                // tests survey.
                field = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
                Fields[seed] = field;
            }
            return field;
        }

        /// <summary>
        /// The berry bushes within <see cref="Survey"/> of the origin in the world of one seed.
        /// </summary>
        private static List<BerryPlacement> SurveyBushes(int seed) {
            var found = new List<BerryPlacement>();
            // Always a fresh list, so each call returns only this survey's bushes.
            BerryBushes.Near(FieldFor(seed), 0, 0, Survey, found);
            return found;
        }

        public static void Register(SelfTest.Suite suite) {
            suite.Test("a world grows berries somewhere", WorldsHaveBushes);
            suite.Test("bushes keep out of the sea and off the rocks", BushesGrowWhereTheyShould);
            suite.Test("siting is a pure function of the seed", Deterministic);
            suite.Test("a cell names its own bush", IdRoundTrips);
            suite.Test("a bush is worth picking", YieldIsInRange);
        }

        private static void WorldsHaveBushes() {
            foreach (int seed in Seeds) {
                SelfTest.Assert.True(SurveyBushes(seed).Count > 0,
                    $"seed {seed} grows no berries within {Survey:0} m of the origin — the one food source nobody can find");
            }
        }

        private static void BushesGrowWhereTheyShould() {
            foreach (int seed in Seeds) {
                TerrainField field = FieldFor(seed);
                foreach (BerryPlacement bush in SurveyBushes(seed)) {
                    // A bush at exactly 0 m also fails, because it must sit strictly above zero.
                    SelfTest.Assert.True(bush.Position.Y > 0, $"seed {seed}: a bush at {bush.Position.Y:0.0} m is under water");
                    BiomeTable.Biome biome = field.SurfaceBiome((float)bush.Position.X, (float)bush.Position.Z);
                    // A bush is accepted only in a biome whose chance is above zero, so one grown
                    // where the chance is zero fails.
                    SelfTest.Assert.True(BerryBushes.ChanceIn(biome) > 0,
                        $"seed {seed}: a bush grew in {biome}, which should grow none");
                }
            }
        }

        private static void Deterministic() {
            const int seed = 4242;
            // These are fresh fields, not FieldFor's cached one, so agreement has to come from the
            // seed alone.
            var a = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
            var b = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);

            var left = new List<BerryPlacement>();
            var right = new List<BerryPlacement>();
            BerryBushes.Near(a, 0, 0, Survey, left);
            BerryBushes.Near(b, 0, 0, Survey, right);

            SelfTest.Assert.Equal(left.Count, right.Count, "two fields off one seed disagree on how many bushes there are");
            // Compared index by index, so Near must return bushes in the same order, not just the
            // same set. Only X and Z are checked.
            for (int i = 0; i < left.Count; i++) {
                SelfTest.Assert.Equal(left[i].Id.Packed, right[i].Id.Packed,
                    $"bush {i} has a different id the second time");
                SelfTest.Assert.Near(left[i].Position.X, right[i].Position.X, 0.001f,
                    $"bush {i} moved in X");
                SelfTest.Assert.Near(left[i].Position.Z, right[i].Position.Z, 0.001f,
                    $"bush {i} moved in Z");
            }
        }

        private static void IdRoundTrips() {
            // Zero, positive and negative cells, including pairs where X and Z differ in sign, so
            // the packing has to carry each sign through.
            foreach ((int cx, int cz) in new[] { (0, 0), (5, -7), (-461, -312), (2047, -2048), (-1, 1) }) {
                (int x, int z) = BerryId.From(cx, cz).Cell;
                SelfTest.Assert.Equal(cx, x, $"cell X of ({cx}, {cz}) came back as {x}");
                SelfTest.Assert.Equal(cz, z, $"cell Z of ({cx}, {cz}) came back as {z}");
            }

            // And the real thing: the id of an actual bush re-derives to that
            // bush, which is what the host's pick is checked against.
            TerrainField field = FieldFor(Seeds[0]);
            foreach (BerryPlacement bush in SurveyBushes(Seeds[0])) {
                (int cx, int cz) = bush.Id.Cell;
                // TryGrow gets only the cell. Whether a bush stands there must follow from the
                // cell and field, with no stored state.
                SelfTest.Assert.True(BerryBushes.TryGrow(field, cx, cz, out BerryPlacement again),
                    $"{bush.Id} does not re-derive from its own cell — the host would refuse to pick it");
                SelfTest.Assert.Equal(bush.Id.Packed, again.Id.Packed, "a bush re-derived to a different id");
            }
        }

        private static void YieldIsInRange() {
            // Yield comes from the id alone. Accepted range is 3 to 6 inclusive.
            foreach (BerryPlacement bush in SurveyBushes(Seeds[0])) {
                int yield = BerryBushes.YieldOf(bush.Id);
                SelfTest.Assert.True(yield >= 3 && yield <= 6,
                    $"{bush.Id} is worth {yield} berries, outside 3-6");
            }
        }
    }
}
