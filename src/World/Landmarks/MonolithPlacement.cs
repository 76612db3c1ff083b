using Godot;

namespace Zalteno.Core.World.Landmarks {
    /// <summary>
    /// A monolith's stable identity. Derived from the landmark cell that bore it, so it is consistent across
    /// saves and games while every tuning constant in the world can still change: placement archives store
    /// this, never draw order, cell size, or spawn position.
    /// </summary>
    public readonly record struct MonolithId(long Packed) {
        public static MonolithId From(float centreX, float centreZ) {
            // 22 bits per axis, two's complement masked: -1 becomes 0x3FFFFF. Coordinates outside
            // -2097152 to 2097151 wrap and can collide.
            long qx = (long)Mathf.Round(centreX) & 0x3FFFFF;
            long qz = (long)Mathf.Round(centreZ) & 0x3FFFFF;
            // X sits in the upper 22 bits, Z in the lower 22, so Packed never goes negative and
            // uses 44 bits.
            return new MonolithId((qx << 22) | qz);
        }

        /// <summary>Back to world space for the cell whose centre sits at or near this point. The rebuild shell
        /// uses this to rebuild the cells around the attunement moments it remembers, without keeping the sites.</summary>
        public (float X, float Z) Centre {
            get {
                // Undoes the mask: values at or above 0x200000 are read as negative, so 0x3FFFFF
                // returns -1.
                static float Extend(long bits) => bits >= 0x200000 ? bits - 0x400000 : bits;
                // Shift before mask because & binds looser than >>; the result is the rounded
                // centre, not the original float.
                return (Extend(Packed >> 22 & 0x3FFFFF), Extend(Packed & 0x3FFFFF));
            }
        }

        /// <summary>
        /// Hex of the packed value, so equal ids always print the same text.
        /// </summary>
        public override string ToString() => $"M{Packed:X}";
    }

    /// <summary>
    /// Where a monolith stands and what it means. Everything here is derived from the world seed, so it is
    /// not stored anywhere: two pilgrims standing at the same cell see the same stone, and the node layer may
    /// evict and redraw one freely without losing anything. Only the Attuned archive is player state.
    /// </summary>
    public readonly record struct MonolithPlacement(MonolithId Id, Vector3 Position, float Yaw);
}
