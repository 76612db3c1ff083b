using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features
{
    /// <summary>
    /// One stretch of one river. It belongs to exactly one spring and holds the traced
    /// nodes around the chunk it was made for, so every chunk that carves it carves the
    /// same channel.
    /// </summary>
    public sealed class RiverFeature : TerrainFeature
    {
        /// <summary>
        /// Nodes are shared with no copy made, so changing an element would change it for every
        /// chunk holding the same slice.
        /// </summary>
        private readonly RiverNode[] _nodes;
        /// <summary>
        /// Water is owned only for segments that start at an index from _ownedFrom to _ownedTo
        /// inclusive; _ownedFrom greater than _ownedTo means the stretch owns no water.
        /// </summary>
        private readonly int _ownedFrom, _ownedTo;

        // Identifies the river, so a stretch of water that the mouth of one river happens
        // to run into is not welded onto another.
        private readonly long _run;

        // Fixed at construction rather than recomputed. A chunk asks whether it overlaps us
        // and what is there thousands of times, and all of it is answered from this alone.
        private readonly (float minX, float minZ, float maxX, float maxZ) _bounds;

        /// <summary>
        /// How far above the water the ground at the waterline is lifted, so the margin of
        /// the channel meets the water slightly above its surface.
        /// </summary>
        private const float LipRise = 0.35f;

        /// <summary>
        /// How far out from the water a river may still reach into a chunk that is looking
        /// for it.
        /// </summary>
        public const float MaxReach = 21f;

        // The carved channel spreads beyond the water this far, as a share of the water's
        // half width, because a riverbed settles into what is already there and a drawn
        // channel is allowed to be narrower than an eroded one.
        private const float BankSpread = 1.4f;

        // The floor of the bank in metres, so that even a young, narrow river has a bank
        // and not a seam in the heightmap.
        private const float MinBankWidth = 3f;

        // Past this the channel is not wider at all, however wide the river has become.
        private const float MaxBankWidth = 9f;
        /// <summary>
        /// The result is the square root of how much of the height from bed to lifted waterline
        /// lies under the water. A bed at 0 with water at 1 gives sqrt(1 / 1.35), about 0.86.
        /// </summary>
        private static float WaterlineFraction(float bedY, float waterY) =>
            // Where the cross-section stops being water, as a fraction of how high above
            // the bed the water is.
            waterY <= bedY ? 0f : MathF.Sqrt((waterY - bedY) / (waterY + LipRise - bedY));

        /// <summary>
        /// Bounds are built from nodes, so an empty array leaves them inverted (min at
        /// float.MaxValue) and Touches is then false for every point.
        /// </summary>
        public RiverFeature(RiverNode[] nodes, int ownedFrom, int ownedTo, long run)
        {
            _nodes = nodes;
            _ownedFrom = ownedFrom;
            _ownedTo = ownedTo;
            _run = run;

            float minX = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var n in nodes)
            {
                // MaxBankWidth is the widest a bank can ever be, so this radius covers the whole
                // carved channel at that node.
                float r = n.HalfWidth + MaxBankWidth;
                minX = Math.Min(minX, n.X - r); minZ = Math.Min(minZ, n.Z - r);
                maxX = Math.Max(maxX, n.X + r); maxZ = Math.Max(maxZ, n.Z + r);
            }
            _bounds = (minX, minZ, maxX, maxZ);
        }

        public override (float minX, float minZ, float maxX, float maxZ) Bounds => _bounds;
        public override bool IsCarving => true;

        public override bool Evaluate(float x, float z, float baseHeight,
            out float surface, out float influence)
        {
            surface = 0f; influence = 0f;
            // Nearest finds nothing only when there are fewer than two nodes.
            if (!Nearest(x, z, out float dist, out float bedY, out float waterY, out float halfWidth))
                return false;

            // Inside the channel the ground runs from the bed at the middle up to just above
            // the water's surface at the margin.
            float waterline = waterY + LipRise;

            // A halfWidth of zero would make t NaN here, but the widths RiverNetwork lerps are
            // never below 2.
            if (dist <= halfWidth)
            {
                // t runs from 0 at the centre line to 1 at the edge of the water.
                float t = dist / halfWidth;
                // Ease in towards the margin so the shore does not meet the water at an angle.
                surface = TerrainNoise.Lerp(bedY, waterline, t * t);
                influence = 1f;
                return true;
            }

            // The channel goes further than the water does, as a bank held at the waterline
            // that fades back into the ground around it.
            float banks = Math.Clamp(halfWidth * BankSpread, MinBankWidth, MaxBankWidth);
            // Past the bank the feature has no effect at all, so no influence is reported there.
            if (dist >= halfWidth + banks) return false;
            surface = waterline;
            // Influence falls smoothly from 1 at the water's edge to 0 at the outer edge of the
            // bank.
            influence = 1f - TerrainNoise.SmoothStep(halfWidth, halfWidth + banks, dist);
            return true;
        }

        public override void CollectWater(List<WaterPatch> into)
        {
            // The a + 1 bound keeps the last owned node from reading past the slice, because a
            // segment needs a node after it.
            for (int a = _ownedFrom; a <= _ownedTo && a + 1 < _nodes.Length; a++)
            {
                RiverNode n0 = _nodes[a], n1 = _nodes[a + 1];

                // The patch's depth runs from the lower bed to the lower water surface,
                // with a little to spare.
                float surface = MathF.Min(n0.WaterY, n1.WaterY);
                // A bed above the water would make the depth negative, and the extra 0.5 added
                // below covers only part of that.
                float bottom = MathF.Min(n0.BedY, n1.BedY);

                // Where the cross-section stops being water, as a fraction of how high above the
                // bed the water is - because the surface has risen by LipRise and the channel
                // does not know about that.
                float fill0 = WaterlineFraction(n0.BedY, n0.WaterY);
                float fill1 = WaterlineFraction(n1.BedY, n1.WaterY);

                // This averages the two half widths and then scales by the mean fill fraction.
                // Half widths of 4 and 6 with fills of 0.8 and 0.9 give 5 × 0.85 = 4.25.
                float width = (n0.HalfWidth + n1.HalfWidth) * 0.5f * (fill0 + fill1) * 0.5f;
                into.Add(new WaterPatch(
                    n0.X, n0.Z, n1.X, n1.Z,
                    width,
                    n0.WaterY, n1.WaterY,
                    surface - bottom + 0.5f,
                    _run, a));
            }
        }

        /// <summary>
        /// Every segment is tested, so the answer is the nearest point on the whole polyline and
        /// not only on the nearest node. Height and width come from interpolating along that
        /// segment.
        /// </summary>
        private bool Nearest(float x, float z, out float distance, out float bedY, out float waterY, out float halfWidth)
        {
            distance = float.MaxValue;
            bedY = waterY = halfWidth = 0f;
            for (int i = 0; i + 1 < _nodes.Length; i++)
            {
                RiverNode a = _nodes[i], b = _nodes[i + 1];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float len2 = dx * dx + dz * dz;
                // A segment of zero length falls back to its start node, which keeps the division
                // by len2 from happening.
                float t = len2 <= 0f ? 0f : Math.Clamp(((x - a.X) * dx + (z - a.Z) * dz) / len2, 0f, 1f);
                float cx = a.X + dx * t, cz = a.Z + dz * t;
                float ddx = x - cx, ddz = z - cz;
                float d = MathF.Sqrt(ddx * ddx + ddz * ddz);
                // On an exact tie the earlier segment wins, so the result does not depend on
                // evaluation order.
                if (d < distance)
                {
                    distance = d;
                    bedY = TerrainNoise.Lerp(a.BedY, b.BedY, t);
                    waterY = TerrainNoise.Lerp(a.WaterY, b.WaterY, t);
                    halfWidth = TerrainNoise.Lerp(a.HalfWidth, b.HalfWidth, t);
                }
            }
            return distance < float.MaxValue;
        }

    }
}
