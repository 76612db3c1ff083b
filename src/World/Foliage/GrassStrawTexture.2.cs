using System;
using Godot;
using Color = Godot.Color;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A tuft of straw drawn as a field in alpha over a square texture: a few blades
/// side by side, each widening at its root and easing to a point.
///
/// Every texel belongs to its nearest blade: red holds that blade's shade, green
/// how far up the blade the texel is, blue how far across from its spine, and
/// alpha the coverage.
/// </summary>
public static class GrassStrawTexture {
	/// <summary>
	/// The blades drawn into the texture.
	/// </summary>
	public const int StrawCount = 7;

	const int Size = 256;

	/// <summary>
	/// The card's extents, scaling the distance field across and up.
	/// </summary>
	const float CardWidth = 0.30f;
	const float CardHeight = 0.34f;

	static ImageTexture? _texture;

	/// <summary>
	/// Built on first use.
	/// </summary>
	public static ImageTexture Texture => _texture ??= Build();

	/// <summary>
	/// Let the next Texture rebuild.
	/// </summary>
	public static void Reload() => _texture = null;

	static Straw[] Layout() {
		// A fixed seed keeps the tuft identical on every build and Reload.
		var random = new Random(22435);
		var straw = new Straw[StrawCount];

		for (int i = 0; i < StrawCount; i++) {
			// Straws sit evenly across 0.17..0.83 of the card, each jittered by up to ±0.02.
			float x = 0.17f + 0.66f * ((i + 0.5f) / StrawCount)
				+ ((float)random.NextDouble() - 0.5f) * 0.04f;

			// Straws stand tallest near the middle of the card.
			float middle = 1.0f - MathF.Abs(x - 0.5f) * 1.2f;

			float height = Mathf.Lerp(0.55f, 1.0f, middle)
				+ ((float)random.NextDouble() - 0.5f) * 0.25f;

			straw[i] = new Straw(
				X: x,

				// The middle straw stands in full.
				Height: i == StrawCount / 2 ? 1.0f : Math.Clamp(height, 0.5f, 1.0f),

				HalfWidth: Mathf.Lerp(0.062f, 0.082f, (float)random.NextDouble()),

				// Straws lean away from the card's middle.
				Lean: (x - 0.5f) * 0.22f + ((float)random.NextDouble() - 0.5f) * 0.10f,

				Shade: Mathf.Lerp(0.78f, 1.0f, (float)random.NextDouble())
			);
		}

		return straw;
	}

	/// <summary>
	/// The spine of a straw, right through the middle of it.
	/// </summary>
	static float Centre(in Straw s, float v) => s.X + s.Lean * v * v;

	/// <summary>
	/// Half the width of a straw at a height above its root: full through most of
	/// its length and gone at the tip.
	/// </summary>
	static float HalfWidth(in Straw s, float v) {
		// The 0.55 power holds the width near full up the stalk and pinches it only near the tip,
		// reaching zero at Height.
		return s.HalfWidth * MathF.Pow(MathF.Max(1.0f - v / s.Height, 0.0f), 0.55f);
	}

	static float Distance(in Straw s, float u, float v) {
		if (v <= s.Height) {
			// Negative inside the blade and positive outside, so the nearest blade wins even where
			// blades overlap.
			return (MathF.Abs(u - Centre(in s, v)) - HalfWidth(in s, v)) * CardWidth;
		}

		// Past the tip, the distance to the tip itself, scaled to the card's
		// aspect.
		float du = (u - Centre(in s, s.Height)) * CardWidth;
		float dv = (v - s.Height) * CardHeight;

		return MathF.Sqrt(du * du + dv * dv);
	}

	static ImageTexture Build() {
		var straw = Layout();

		var image = Image.CreateEmpty(Size, Size, true, Image.Format.Rgba8);

		for (int row = 0; row < Size; row++) {
			// Row 0 is the top of the image.
			float v = 1.0f - (row + 0.5f) / Size;

			for (int col = 0; col < Size; col++) {
				float u = (col + 0.5f) / Size;

				// Each texel belongs to the nearest blade.
				int belongs = 0;
				float nearest = float.MaxValue;

				for (int s = 0; s < straw.Length; s++) {
					float d = Distance(in straw[s], u, v);

					if (d < nearest) {
						nearest = d;
						belongs = s;
					}
				}

				var blade = straw[belongs];

				float up = Math.Clamp(v / blade.Height, 0.0f, 1.0f);

				// A floor of 0.004 keeps the division finite at the tip, where the width is zero.
				float half = MathF.Max(HalfWidth(in blade, MathF.Min(v, blade.Height)), 0.004f);
				float across = Math.Clamp(
					MathF.Abs(u - Centre(in blade, MathF.Min(v, blade.Height))) / half,
					0.0f, 1.0f
				);

				// A half texel of card width ramps coverage from 1 to 0 over one texel, centred on
				// the blade's edge.
				float cover = Math.Clamp(
					0.5f - nearest / (0.30f / 256f),
					0.0f, 1.0f
				);

				image.SetPixel(col, row, new Color(blade.Shade, up, across, cover));
			}
		}

		// Mipmaps are built from the finished pixels, so they must come after every SetPixel.
		image.GenerateMipmaps();

		return ImageTexture.CreateFromImage(image);
	}

	readonly record struct Straw(float X, float Height, float HalfWidth, float Lean, float Shade);
}
