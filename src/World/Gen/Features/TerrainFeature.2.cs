using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features
{
    /// <summary>
    /// Something that changes the ground over a small area, such as a river riding its
    /// own bed.
    ///
    /// Each one is a deterministic surface over a bounded area, which is what lets it do
    /// exactly what it has to without a chunk boundary ever needing to know what the
    /// chunks on either side decided.
    /// </summary>
    public abstract class TerrainFeature
    {
        /// <summary>
        /// Bounds must contain every point where Evaluate can return true, because callers use
        /// Touches to skip features.
        /// </summary>
        public abstract (float minX, float minZ, float maxX, float maxZ) Bounds { get; }

        /// <param name="surface">Where the ground was pulled to, if it was.</param>
        /// <param name="influence">
        /// How strongly this feature displaces the procedural terrain, 0..1. Features are
        /// blended together by this, so two features standing side by side do not step.
        /// </param>
        public abstract bool Evaluate(float x, float z, float baseHeight,
            out float surface, out float influence);

        /// <summary>False for a feature that is only expressed as water, which has to
        /// stay behind the solid shape rather than cut it.</summary>
        public abstract bool IsCarving { get; }

        /// <summary>
        /// Whether a voxel at this column is one this feature has laid down and must
        /// not be removed again.
        /// </summary>
        public virtual bool Protects(float x, float z) => false;

        /// <summary>Adds any water this feature holds to the chunk's water table, for
        /// the patches it owns rather than a copy of each per chunk it overlaps.</summary>
        public virtual void CollectWater(List<WaterPatch> into) { }

        /// <summary>
        /// The edges count as inside, so a point exactly on the bounds still touches the feature.
        /// </summary>
        public bool Touches(float x, float z)
        {
            var (minX, minZ, maxX, maxZ) = Bounds;
            return x >= minX && x <= maxX && z >= minZ && z <= maxZ;
        }
    }
}
