using System;

namespace Zalteno.Core.World.Gen {
    /// <summary>
    /// The four bands the soil research is read in: home, the islands nearby, the islands out past them, and the
    /// deep sea beyond all of it. Lifted out of <see cref="SoilResearch"/> because two things stopped agreeing
    /// without it. The Claim is contested only inside the first two (a far isle cannot be reached just by standing
    /// on the Start Island), and <see cref="WorldPoint"/>'s Island and Deep Sea names are the same line.
    ///
    /// The Spire sits in Outer Reaches: that is where parchment holds the Concept of the Spire, and that is the
    /// whole reason it conducts more (spec 13.3, rQcat 9 §9, research Q7).
    /// </summary>
    public static class Frontier {
        /// <summary>The number of bands, so <see cref="SoilResearch"/> can size its stock arrays by what they describe.</summary>
        public const int Count = 4;

        /// <summary>The bands, from home outward.</summary>
        public enum Ring { StartIsland, NearIsles, FarIsles, OuterReaches }

        /// <summary>
        /// Home ends this far out along z = 0, in multiples of the start-island radius. The cove lies between the Start
        /// Islands, so crossing it still reads as home; the whole bank and the City Banks sit inside this reach.
        /// </summary>
        public const float StartIslandReach = 1.4f;

        /// <summary>The Far Isles begin at this fraction of the world radius unless home reaches further out than that.</summary>
        public const float FarIslesFrom = 0.5f;

        /// <summary>The Outer Reaches begin at this fraction of the world radius, unless the Far Isles reach further out than that.</summary>
        public const float OuterReachesFrom = 0.75f;

        /// <summary>
        /// The inner boundary of a band's journey stock: how far out from the Start Island its recipe runs, measured along
        /// z = 0. Home's is zero (there is nowhere nearer to be at home); the Far and Outer bounds are guarded against an
        /// ascending overlap, so on a degenerate preset a band is left empty rather than inverted, just as the ordered edge
        /// rings once were.
        /// </summary>
        public static float InnerEdge(WorldPreset preset, Ring ring) => ring switch {
            Ring.StartIsland => 0f,
            Ring.NearIsles => preset.StartIslandRadius * StartIslandReach,
            Ring.FarIsles => Math.Max(preset.WorldRadius * FarIslesFrom, InnerEdge(preset, Ring.NearIsles) + 1f),
            _ => Math.Max(preset.WorldRadius * OuterReachesFrom, InnerEdge(preset, Ring.FarIsles) + 1f),
        };

        /// <summary>Which band a point lies in, by how far out from the origin it is.</summary>
        public static Ring RingAt(WorldPreset preset, float x, float z) {
            // Outermost first: testing from the far edge in means a point falls to its real band rather than to the
            // innermost one.
            float dist = MathF.Sqrt(x * x + z * z);
            // Each edge is at least one unit past the one inside it, so these tests can never skip
            // a band out of order.
            if (dist >= InnerEdge(preset, Ring.OuterReaches)) return Ring.OuterReaches;
            if (dist >= InnerEdge(preset, Ring.FarIsles)) return Ring.FarIsles;
            if (dist >= InnerEdge(preset, Ring.NearIsles)) return Ring.NearIsles;
            // Negative distance is impossible, so anything under the Near Isles edge is home,
            // including the origin.
            return Ring.StartIsland;
        }

        /// <summary>
        /// Richness per ring. The eastern frontier is the resource dungeon: deeper alloys, harder vents, and more of
        /// both where the dynamic complications volunteer themselves. Bands that never reach full richness are the
        /// mistake this replaces (spec 13.3).
        /// </summary>
        public static float Richness(Ring ring) => 1f + 0.25f * (int)ring;

        /// <summary>A ring's name, by what the shore calls those bands on the default start.</summary>
        public static string NameOf(Ring ring, WorldPreset preset) =>
            preset.Shape == WorldPreset.LandShape.Continent ? NameOf(ring) switch {
                // The continent's bands are landmark vocabulary, not map bands: where you stand decides the
                // band, and the mainland runs Clarinus to Vishang with nothing archipelagic about it.
                "the Start Island" => "the Homeland",
                "the Near Isles" => "the Near Country",
                "the Far Isles" => "the Far Country",
                _ => "the Outer Reaches",
            } : NameOf(ring);

        /// <summary>
        /// The continent overload maps from these exact strings, so renaming one here changes which
        /// continent name it falls to.
        /// </summary>
        public static string NameOf(Ring ring) => ring switch {
            Ring.StartIsland => "the Start Island",
            Ring.NearIsles => "the Near Isles",
            Ring.FarIsles => "the Far Isles",
            _ => "the Outer Reaches",
        };
    }
}
