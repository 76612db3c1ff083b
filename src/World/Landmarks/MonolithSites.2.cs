using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Landmarks {
    /// <summary>
    /// The Monolith Arch's pure math: where each site stands, what it touches, and how calm it radiates. No
    /// nodes and no save state, so it tests headless, and both the voxel shell and the node layer must agree
    /// on these exact points. Milestone I: docs/rqcats/8-landmarks.md §3.
    /// </summary>
    public static class MonolithSites {
        /// <summary>Only sites on dry ground may stand. A stone shaft in the sea would read as a stone in a wave.</summary>
        public const float MinPadHeight = 38f;

        /// <summary>A site's meaning derives from its landmark's own seed. This salt keeps the placement stream
        /// apart from the name stream, so tuning one never moves the other.</summary>
        private const int SiteSeed = 0x4D4F4E;

        /// <summary>Redrawn as the wayfarer moves. Generous against landmark cell size so a site never pops in.</summary>
        public const float StreamRadius = 3000f;

        /// <summary>Containment as well as collision. The shaft is heavier than the body, so the body yields.</summary>
        public const float PlinthRadius = 11.8f;
        /// <summary>
        /// Only the heights test uses this: a position more than this far above the ground at the
        /// centre is treated as over the stone, not in it.
        /// </summary>
        public const float PlinthHeight = 2.3f;

        /// <summary>The calm an unattuned sanctum radiates. Calm §7: soft between 16 and 40 out.</summary>
        public const float CalmRadius = 40f;
        /// <summary>
        /// Inside this distance calm is full; it eases to zero at CalmRadius. Both scale by the
        /// same reach, so an attuned site runs 24 to 60.
        /// </summary>
        public const float CalmCore = 16f;

        /// <summary>An attuned sanctum's calm reaches this much further. There is no warp between sanctums (Q1),
        /// so what attunement buys is space in which the prime environment is dampened without hiding the wind.</summary>
        public const float AttunedReach = 1.5f;

        /// <summary>True where the site exists and belongs to you. Outposts share the Landmark's grid and shape
        /// source, so this is the whole filter.</summary>
        public static bool StandsOn(LandmarkFeature landmark) {
            // Both conditions must hold; a landmark of any other kind never stands, whatever its
            // pad height.
            return landmark.Kind == LandmarkKind.Outpost && landmark.PadHeight >= MinPadHeight;
        }

        /// <summary>Whether (x, z) falls within a monolith's footing. The build shell asks this before it places
        /// anything, so nothing ever grows inside the stone. Cheap on request: one feature lookup, no node in sight.</summary>
        public static bool Covers(TerrainField field, float x, float z, float margin) {
            var landmark = field.Features.LandmarkAt(x, z);
            if (landmark == null || !StandsOn(landmark)) return false;
            var (cx, cz) = landmark.Centre;
            // Strict less-than, so a point exactly on reach counts as outside. With margin 0 and a
            // point 11.8 from the centre, this returns false.
            float reach = PlinthRadius + margin;
            float dx = x - cx, dz = z - cz;
            return dx * dx + dz * dz < reach * reach;
        }

        /// <summary>Moves a position off the site's footing if it stands inside it, as close to the wall as allowed. The
        /// wayfarer calls this only while walking in: in flight the shaft simply passes underneath, as a mountain does.</summary>
        public static bool PushOut(TerrainField field, Vector3 at, Func<float, float, float> heightAt, out Vector3 moved, float margin = 1.5f) {
            moved = at;
            var landmark = field.Features.LandmarkAt(at.X, at.Z);
            if (landmark == null || !StandsOn(landmark)) return false;
            var (cx, cz) = landmark.Centre;
            float dx = at.X - cx, dz = at.Z - cz;
            float reach = PlinthRadius + margin;
            // At or above the shaft there is nothing to walk into: the platform edge catches a falling body.
            if (dx * dx + dz * dz >= reach * reach || at.Y > heightAt(cx, cz) + PlinthHeight) return false;
            // Only reached when the squared distance is under reach squared, so n is below reach
            // and the point moves outward.
            float n = Mathf.Sqrt(dx * dx + dz * dz);
            // Within 0.01 of the centre there is no usable direction, so the push falls back to +X
            // rather than dividing by a near-zero length.
            float ux = n > 0.01f ? dx / n : 1f, uz = n > 0.01f ? dz / n : 0f;
            float x = cx + ux * reach, z = cz + uz * reach;
            // The new height comes from the ground at the new spot plus 1, not from the old Y, so
            // the body lands on the terrain outside the wall.
            moved = new Vector3(x, heightAt(x, z) + 1f, z);
            return true;
        }

        /// <summary>Places a site. False on shallow water: there is simply no monolith there, which is a correct result (§3.3).</summary>
        public static bool TryPlace(LandmarkFeature landmark, Func<float, float, float> heightAt, out MonolithPlacement placement) {
            placement = default;
            if (!StandsOn(landmark)) return false;
            var (cx, cz) = landmark.Centre;
            // keyed on the ground rather than Row.Ix/Iz, so no shared per-feature scratch changes hands mid-walk
            int ix = (int)Mathf.Round(cx), iz = (int)Mathf.Round(cz);
            // Fixed salt and stream index 11 make the yaw the same every time for the same centre,
            // in the range 0 to Tau.
            float facing = WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, ix, iz, 11)) * Mathf.Tau;
            // The position's Y is the ground height at the centre, queried fresh on each call
            // rather than stored.
            placement = new MonolithPlacement(MonolithId.From(cx, cz), new Vector3(cx, heightAt(cx, cz), cz), facing);
            return true;
        }

        /// <summary>The calm one is standing in, out of 1: the strongest sanctum calm that reaches. An attuned
        /// site reaches past its 40 rather than subtracting anything, so being near it never makes the air less calm. To
        /// everything else a monolith is still just a hill, which keeps it rare enough to mean something (Q1, Q9).</summary>
        public static float CalmAt(TerrainField field, Vector3 at, Func<float, float, float> heightAt, Func<MonolithId, bool> isAttuned = null) {
            float calmest = 0f;
            // 60 is CalmRadius times AttunedReach; the wider search is only needed when some site
            // could be attuned.
            float search = isAttuned == null ? CalmRadius : 60f;
            foreach (var f in field.Features.Enumerate(at.X, at.Z, search)) {
                // Landmarks that fail TryPlace contribute nothing, so with no valid site in range
                // the result stays 0.
                if (f is not LandmarkFeature lm || !TryPlace(lm, heightAt, out var site)) continue;
                float dx = site.Position.X - at.X, dz = site.Position.Z - at.Z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                float reach = isAttuned != null && isAttuned(site.Id) ? AttunedReach : 1f;
                // Example, unattuned: dist 28 is halfway between 16 and 40, SmoothStep gives 0.5,
                // calm 0.5. At dist 40 or more calm is 0.
                float inTerm = 1f - Mathf.SmoothStep(CalmCore * reach, CalmRadius * reach, dist);
                // Max, not sum: overlapping sanctums never add up past the strongest one, so the
                // result stays within 0 to 1.
                calmest = Mathf.Max(calmest, inTerm);
            }
            return calmest;
        }

        /// <summary>Every site whose stone lies within a radius, for the spawner's own grid. Struct, not node,
        /// so a stream reconcile allocates nothing beyond the list.</summary>
        public static void Near(TerrainField field, float x, float z, float radius, Func<float, float, float> heightAt, List<MonolithPlacement> into) {
            // The enumeration is by radius, but candidates are still tested against the exact
            // squared distance; the boundary counts as inside.
            float r2 = radius * radius;
            foreach (var f in field.Features.Enumerate(x, z, radius)) {
                if (f is not LandmarkFeature lm || !TryPlace(lm, heightAt, out var site)) continue;
                float dx = site.Position.X - x, dz = site.Position.Z - z;
                // The list is appended to, never cleared here; the caller owns emptying it between
                // calls.
                if (dx * dx + dz * dz <= r2) into.Add(site);
            }
        }
    }
}
