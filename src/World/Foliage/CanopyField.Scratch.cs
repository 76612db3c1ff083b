namespace Zalteno.Core.World.Foliage;

public sealed partial class CanopyField
{
    /// <summary>
    /// Buffers reused by every bake, so a bake allocates nothing on its own.
    /// </summary>
    private sealed class Scratch
    {
        /// <summary>
        /// One set of buffers is shared by all bakes, so two bakes must never run at once. Pixels
        /// is also the array a bake returns.
        /// </summary>
        public readonly float[] Open = new float[Size * Size];
        public readonly float[] Cover = new float[Size * Size];
        public readonly float[] Tmp = new float[Size * Size];
        public readonly float[] Mid = new float[Size * Size];
        public readonly float[] Near = new float[Size * Size];
        public readonly float[] Deep = new float[Size * Size];

        public readonly float[] ConiferWeight = new float[Size * Size];
        public readonly float[] TotalWeight = new float[Size * Size];

        public readonly byte[] Pixels = new byte[Size * Size * 4];
    }
}
