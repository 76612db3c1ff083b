/*
 * Each processed frame, every Marker node writes the engine's microsecond clock into one entry of
 * an array shared by all markers.
 */
using Godot;

namespace Zalteno.Core.Debug;

public sealed partial class PerfProbe : Node
{
    private sealed partial class FrameStart : Node
    {
    }

    private sealed partial class Marker : Node
    {
        public static readonly ulong[] Ticks = new ulong[512];
        /// <summary>
        /// Must be 0 to 511 or the write throws; markers given the same slot overwrite each other.
        /// </summary>
        public int Slot;
        public override void _Process(double delta) => Ticks[Slot] = Time.GetTicksUsec();
    }
}
