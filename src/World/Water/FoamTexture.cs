using System;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Tileable breaking-foam noise, built once on the CPU. It stands in for the part of a
/// whitecap that the simulation can only hint at: the churned water right behind a crest that
/// has already folded over on itself stays visible for a second or two.
/// </summary>
public static class FoamTexture
{
	public const int Size = 512;
	private static ImageTexture _cached;

	/// <summary>Drops the cached texture, so the next <see cref="Get"/> builds it again.</summary>
	public static void Clear()
	{
		_cached = null;
	}

	/// <summary>
	/// Foam is not a random pattern. It gathers along the edges where cells of water meet, so
	/// the field is built from:
	///   - FRONTS: the borders of a Worley cell pattern at two scales, their positions
	///     wobbled by low frequency noise so a streak is not a hard line,
	///   - POOLS: finer blobs, strongest next to the fronts,
	///   - a low frequency BASIN that varies the cover over larger areas.
	/// All of it then goes through a CUMULATIVE distribution rather than a threshold: each
	/// pixel's byte is its rank, so the histogram is flat and a threshold at level X covers
	/// exactly that fraction of the texture.
	/// </summary>
	public static ImageTexture Get()
	{
		// The field is built once and reused until Clear; every caller shares the same texture
		// instance.
		if (_cached != null) return _cached;

		var field = new float[Size * Size];
		for (int y = 0; y < Size; y++)
		{
			// Samples pixel centres, so u and v stay strictly inside 0..1. For y = 0, v = 0.5 /
			// 512 ≈ 0.00098.
			float v = (y + 0.5f) / Size;
			int row = y * Size;
			for (int x = 0; x < Size; x++)
			{
				float u = (x + 0.5f) / Size;

				// The wobble is its own low frequency noise rather than a second Worley,
				// because a second Worley would have regular seams: a straight front is just
				// where the warped distance happens to be small. A front still depends on
				// both layers because its distance is measured through the wobbled positions.
				float wobbleU = (Noise(u, v, 6, 25) - 0.5f) * 0.055f
							  + (Noise(u, v, 14, 71) - 0.5f) * 0.020f;
				float wobbleV = (Noise(u, v, 6, 49) - 0.5f) * 0.055f
							  + (Noise(u, v, 14, 109) - 0.5f) * 0.020f;

				// Each wobble is at most 0.5 * 0.055 + 0.5 * 0.020 = 0.0375 in uv, about 19
				// pixels. A shifted coordinate may leave 0..1, which is harmless because every
				// layer wraps its cell indices.
				float su = u + wobbleU, sv = v + wobbleV;

				float broad = Walls(su, sv, 10, 81, width: 0.24f);
				float fine  = Walls(su, sv, 26, 163, width: 0.28f);

				float blob = Noise(su, sv, 52, 119) * 0.65f + Noise(su, sv, 96, 185) * 0.35f;

				// Blobs are strongest next to the walls, so the pools gather along the fronts.
				float marked = MathF.Max(broad, fine * 0.85f);
				float pool = blob * (0.45f + 0.55f * marked);

				float basin = Noise(u, v, 4, 19) * 0.46f + Noise(u, v, 8, 41) * 0.32f
							+ Noise(u, v, 16, 59) * 0.22f;

				// The weights sum to 1.0. Only their ratios matter, because the ranking below
				// discards absolute values.
				field[row + x] = basin * 0.44f + broad * 0.25f + fine * 0.19f + pool * 0.12f;
			}
		}

		// Rank → byte. Order-preserving, so a byte value is exactly the fraction of the
		// texture that lies below it.
		int n = field.Length;
		var ranked = new int[n];
		for (int i = 0; i < n; i++) ranked[i] = i;
		// Sorts the field and carries each pixel index along with its value. The field is left
		// sorted and is not used again. Equal values get neighbouring ranks in no defined order.
		Array.Sort(field, ranked);

		var bytes = new byte[n];
		// n = 262144, so rank 0 maps to 0 and rank n - 1 maps to 255. Each byte level covers about
		// 1028 pixels.
		float scale = 255f / (n - 1);
		for (int rank = 0; rank < n; rank++)
			bytes[ranked[rank]] = (byte)(rank * scale);

		var image = Image.CreateFromData(Size, Size, false, Image.Format.L8, bytes);
		image.GenerateMipmaps();
		return _cached = ImageTexture.CreateFromImage(image)!;
	}

	/// <summary>Smooth tileable value noise with smoothstep interpolation between hashed corners.</summary>
	private static float Noise(float u, float v, int cells, uint salt)
	{
		// Wraps negative indices as well as overflowing ones (x = -1 with 10 cells gives 9), so
		// the noise tiles with period 1 in u and v.
		float Corner(int x, int y) => (Hash((uint)(((x % cells) + cells) % cells),
											(uint)(((y % cells) + cells) % cells), salt) & 0xFFFF) / 65535f;

		float fx = u * cells, fy = v * cells;
		int ix = (int)MathF.Floor(fx), iy = (int)MathF.Floor(fy);
		float tx = fx - ix, ty = fy - iy;
		// Smoothstep has zero slope at the corners, so no creases show along cell borders.
		tx = tx * tx * (3f - 2f * tx);
		ty = ty * ty * (3f - 2f * ty);

		float a = Mathf.Lerp(Corner(ix, iy),     Corner(ix + 1, iy),     tx);
		float b = Mathf.Lerp(Corner(ix, iy + 1), Corner(ix + 1, iy + 1), tx);
		return Mathf.Lerp(a, b, ty);
	}

	/// <summary>
	/// The borders of a tileable Worley pattern with <paramref name="cells"/> cells per side:
	/// 1 where the nearest and second-nearest points are equally far, fading to 0 once their
	/// difference reaches <paramref name="width"/>.
	/// </summary>
	private static float Walls(float u, float v, int cells, uint salt, float width)
	{
		Distances(u, v, cells, salt, out float f1, out float f2);
		// Smaller is more foam, and the width is in 0..1 cell units rather than squared
		// distance: dividing by the square of a sub-cell width would put this in the
		// thousands and saturate the whole texture.
		float t = Mathf.Clamp((f2 - f1) / width, 0f, 1f);
		// Inverted smoothstep: 1 where f1 equals f2, easing to 0 once the gap reaches the width.
		return 1f - t * t * (3f - 2f * t);
	}

	/// <summary>
	/// Nearest and second-nearest feature point distances of a tileable Worley pattern: one
	/// hashed point per cell, searched over the surrounding 3x3 cells.
	/// </summary>
	private static void Distances(float u, float v, int cells, uint salt, out float f1, out float f2)
	{
		float x = u * cells, y = v * cells;
		int cellX = (int)MathF.Floor(x), cellY = (int)MathF.Floor(y);
		f1 = f2 = float.MaxValue;

		// One point per cell means the nearest two lie within the 3x3 neighbourhood in practice,
		// because distances are in cell units.
		for (int oy = -1; oy <= 1; oy++)
			for (int ox = -1; ox <= 1; ox++)
			{
				int ccx = cellX + ox, ccy = cellY + oy;
				uint hash = Hash((uint)(((ccx % cells) + cells) % cells),
								 (uint)(((ccy % cells) + cells) % cells), salt);
				// The low and high 16 bits give independent offsets in 0..1, placing the feature
				// point anywhere inside its cell.
				float px = ccx + (hash & 0xFFFF) / 65535f;
				float py = ccy + (hash >> 16) / 65535f;

				float dx = px - x, dy = py - y;
				float d = MathF.Sqrt(dx * dx + dy * dy);
				if (d < f1) { f2 = f1; f1 = d; }
				else if (d < f2) f2 = d;
			}
	}

	private static uint Hash(uint x, uint y, uint salt)
	{
		// An unchecked integer mix; the multiplications wrap modulo 2^32 by design of C#'s default
		// arithmetic.
		uint m = x * 2376512323u ^ y * 3625334849u ^ salt * 3407524639u;
		m = (m ^ (m >> 15)) * 739982445u;
		m = (m ^ (m >> 12)) * 695872825u;
		return m ^ (m >> 15);
	}
}
