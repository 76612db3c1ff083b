using System;
using System.Buffers;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A growable run of floats held in arrays rented from the shared pool.
/// </summary>
internal struct PooledFloats {
	public float[] Items;
	public int Length;

	public PooledFloats(int capacity) {
		Items = ArrayPool<float>.Shared.Rent(capacity);
		Length = 0;
	}

	public void Add(float value) {
		// Rent may return more than asked, so growth is decided against the array's real length.
		if (Length == Items.Length) {
			// Doubling starts from at least 4, so an empty rented array can still grow.
			var grown = ArrayPool<float>.Shared.Rent(Math.Max(Items.Length * 2, 4));
			Array.Copy(Items, grown, Length);
			ArrayPool<float>.Shared.Return(Items, false);
			Items = grown;
		}

		Items[Length++] = value;
	}
}
