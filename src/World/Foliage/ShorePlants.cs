using Godot;

namespace Zalteno.Core.World.Foliage;

/// Shore vegetation — reeds, cattails, waterlilies. Each kind is one generated
/// mesh, built on first use and cached until Reload.
///
/// Reeds and cattails grow where the water is shallow; lilypads are flat discs
/// that float on the water. Visual only, never solidity.
public static class ShorePlants
{
	/// Shallow margin — the shore strip reeds grow in.
	public const float MaxShallowDepth = 0.6f;

	/// A river this steep or steeper holds no reeds.
	public const float MaxRiverSlope = 0.06f;

	/// Factor 0..1 by depth: 1 at the water's edge, fading to nothing at
	/// MaxShallowDepth; dry ground reads zero.
	public static float ReedDepthFactor(float depth)
	{
		// Zero at depth 0 or below and at MaxShallowDepth or beyond, otherwise linear: depth 0.15
		// gives 0.75 and depth 0.3 gives 0.5.
		return depth <= 0f || depth >= MaxShallowDepth
			? 0f
			: 1f - depth / MaxShallowDepth;
	}

	/// Thickest on ponds; on rivers weaker, and the weaker the steeper the
	/// channel.
	public static float ShallowReedChance(
		float depth, bool isPond, float riverSlope = 0f, bool isSea = false)
	{
		// Salt water gets no reeds.
		if (isSea)
		{
			return 0f;
		}
		float factor = ReedDepthFactor(depth);
		if (factor <= 0f)
		{
			return 0f;
		}
		if (isPond)
		{
			// Ponds peak at 0.7, so depth 0.3 gives 0.35.
			return 0.7f * factor;
		}
		// This check comes before the division below, so flow stays above zero. A negative slope
		// clamps to flow 1.
		if (riverSlope >= MaxRiverSlope)
		{
			return 0f;
		}
		// Reduced strength at rest, none at the slope limit.
		float flow = 1f - Mathf.Max(0f, riverSlope / MaxRiverSlope);
		// Example: slope 0.03 gives flow 0.5, so depth 0.3 gives 0.45 × 0.5 × 0.5 = 0.1125.
		return 0.45f * factor * flow;
	}

	/// <summary>
	/// Each UV sits at the centre of one 16px quadrant of the 32px palette, so a whole mesh samples
	/// one flat colour.
	/// </summary>
	static readonly Vector2 ReedUv = new(0.25f, 0.25f);
	static readonly Vector2 CattailUv = new(0.75f, 0.25f);
	static readonly Vector2 PadUv = new(0.25f, 0.75f);
	static readonly Vector2 BloomUv = new(0.75f, 0.75f);

	static Texture2D? _palette;
	static Mesh? _reed, _cattail, _pad, _bloom;

	/// The shore vegetation's art — generated: four flat 16px quadrants, one
	/// colour each, sampled by the meshes' UVs.
	public static Texture2D Palette => _palette ??= BuildPalette();

	/// The mesh for a draw-entry index.
	public static Mesh MeshOf(int meshIndex)
	{
		// Only 17, 18 and 19 are matched; every other index, out of range or not, gets the bloom
		// mesh.
		return meshIndex switch
		{
			17 => _reed ??= BuildReed(),
			18 => _cattail ??= BuildCattail(),
			19 => _pad ??= BuildPad(false),
			_ => _bloom ??= BuildPad(true),
		};
	}

	/// <summary>
	/// Only drops the caches; the next Palette or MeshOf call rebuilds from scratch.
	/// </summary>
	public static void Reload()
	{
		_palette = null;
		_reed = _cattail = _pad = _bloom = null;
	}

	static Texture2D BuildPalette()
	{
		// Made with mipmap storage so GenerateMipmaps below can fill the smaller levels.
		var image = Image.CreateEmpty(32, 32, true, Image.Format.Rgba8);
		void Fill(int qx, int qy, Color colour)
		{
			for (int y = 0; y < 16; y++)
			{
				for (int x = 0; x < 16; x++)
				{
					image.SetPixel(qx * 16 + x, qy * 16 + y, colour);
				}
			}
		}

		Fill(0, 0, new Color(0.300f, 0.460f, 0.200f)); // reeds — pale tan-green
		Fill(1, 0, new Color(0.300f, 0.170f, 0.090f)); // cattails — dark wet brown
		Fill(0, 1, new Color(0.170f, 0.400f, 0.180f)); // pads — cool olive green
		Fill(1, 1, new Color(0.980f, 0.930f, 0.900f)); // blooms — white-pink
		image.GenerateMipmaps();
		return ImageTexture.CreateFromImage(image);
	}

	/// One reed clump: 22 blades scattered over a small disc, each leaning its
	/// own way with its own height and bow.
	static Mesh BuildReed()
	{
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		// The fixed seed gives the same clump on every build. Reordering or adding Next calls
		// reshapes it.
		var grove = new Rng(11);
		for (int i = 0; i < 22; i++)
		{
			float angle = (float)(grove.Next() * Mathf.Tau);
			// The square root spreads roots evenly over the disc's area instead of bunching them
			// at the centre.
			float reach = Mathf.Sqrt(grove.Next()) * 0.34f;
			var at = new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
			float height = Mathf.Lerp(0.75f, 1.4f, grove.Next());
			AddBlade(
				st,
				at,
				angle + (grove.Next() - 0.5f) * 0.8f,
				height,
				0.05f,
				height * Mathf.Lerp(0.15f, 0.4f, grove.Next()),
				ReedUv);
		}
		return st.Commit();
	}

	/// One cattail clump: a ring of leaf blades around a few tall stems, each
	/// stem topped with a drum head.
	static Mesh BuildCattail()
	{
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		var grove = new Rng(23);
		const float Radius = 0.22f;
		for (int i = 0; i < 9; i++)
		{
			float angle = (float)(grove.Next() * Mathf.Tau);
			float reach = Mathf.Sqrt(grove.Next()) * Radius;
			var at = new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
			AddBlade(
				st,
				at,
				angle,
				Mathf.Lerp(0.55f, 1f, grove.Next()),
				0.055f,
				0.3f,
				ReedUv);
		}
		// A few straight stems among them, each topped with the drum head;
		// the bow is slight.
		const float Moor = 0.14f;
		// Stems draw from the same generator after the leaves, so changing the leaf count moves
		// the stems too.
		for (int i = 0; i < 6; i++)
		{
			float angle = (float)(grove.Next() * Mathf.Tau);
			float reach = Mathf.Sqrt(grove.Next()) * Moor;
			var at = new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
			float height = Mathf.Lerp(1.25f, 1.65f, grove.Next());
			float lean = (float)(grove.Next() * Mathf.Tau);
			float bow = height * 0.1f;
			AddBlade(st, at, lean, height, 0.016f, bow, ReedUv, tapered: false);
			// The head sits on the stem's curve at t = 0.8: sideways bow × 0.8² = bow × 0.64, up
			// height × 0.8, matching AddBlade's centre formula.
			AddHead(
				st,
				at
					+ new Vector3(Mathf.Cos(lean), 0f, Mathf.Sin(lean))
						* bow
						* 0.64f
					+ Vector3.Up * height * 0.8f,
				0.17f,
				0.03f);
		}
		return st.Commit();
	}

	/// One blade of `height` rising from its root, bowed by `bow` toward
	/// `direction` at the top — `width` across at the root; `tapered` blades
	/// narrow toward their tip more than straight ones.
	static void AddBlade(
		SurfaceTool st,
		Vector3 root,
		float direction,
		float height,
		float width,
		float bow,
		Vector2 uv,
		bool tapered = true)
	{
		const int Rows = 4;
		var fall = new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction));
		var across = new Vector3(-fall.Z, 0f, fall.X);
		var left = new Vector3[Rows + 1];
		var right = new Vector3[Rows + 1];
		for (int row = 0; row <= Rows; row++)
		{
			float t = row / (float)Rows;
			// The sideways offset grows with t², so the blade leaves the root upright and bends
			// most near the tip.
			var centre = root + fall * bow * t * t + Vector3.Up * height * t;
			// Tapered tips end at 10% of root width, straight ones at 75%. Width 0.05 gives a
			// half-span of 0.025 at the root and 0.0025 at a tapered tip.
			float span = width * (tapered ? 1f - 0.9f * t : 1f - 0.25f * t) * 0.5f;
			left[row] = centre - across * span;
			right[row] = centre + across * span;
		}

		// One normal for the blade, tilted toward the way it leans.
		var normal = (Vector3.Up + fall * 0.35f).Normalized();
		// Two triangles per row, so 4 rows make 8 triangles per blade.
		for (int row = 0; row < Rows; row++)
		{
			Tri(st, left[row], right[row], left[row + 1], normal, uv);
			Tri(st, right[row], right[row + 1], left[row + 1], normal, uv);
		}
	}

	/// A stem's head: a 6-sided ring of sides up to `length` over its base,
	/// capped with a low point.
	static void AddHead(
		SurfaceTool st, Vector3 baseCentre, float length, float radius)
	{
		const int Sides = 6;
		for (int i = 0; i < Sides; i++)
		{
			float a0 = i / (float)Sides * Mathf.Tau;
			float a1 = (i + 1) / (float)Sides * Mathf.Tau;
			var p0 = baseCentre + new Vector3(Mathf.Cos(a0) * radius, 0f, Mathf.Sin(a0) * radius);
			var p1 = baseCentre + new Vector3(Mathf.Cos(a1) * radius, 0f, Mathf.Sin(a1) * radius);
			var t0 = p0 + Vector3.Up * length;
			var t1 = p1 + Vector3.Up * length;
			// Faces outward through the middle of the side, tipped slightly up.
			var normal = new Vector3(Mathf.Cos((a0 + a1) * 0.5f), 0.2f, Mathf.Sin((a0 + a1) * 0.5f)).Normalized();
			Tri(st, p0, p1, t0, normal, CattailUv);
			Tri(st, p1, t1, t0, normal, CattailUv);
			// The cap: one flat triangle per side.
			Tri(st, t0, t1, baseCentre + Vector3.Up * (length + radius * 1.5f), Vector3.Up, CattailUv);
		}
	}

	/// One waterlily: a disc flat on the water with a cut sector. Blooms add
	/// two rings of petals over the disc.
	static Mesh BuildPad(bool bloom)
	{
		const float Radius = 0.4f;
		const int Sides = 24;

		Vector3 Rim(int i)
		{
			float angle = i / (float)Sides * Mathf.Tau;
			return new Vector3(
				Mathf.Cos(angle) * Radius,
				0.035f,
				Mathf.Sin(angle) * Radius);
		}

		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);

		// The disc — a fan around a slightly lower centre.
		var centre = new Vector3(0f, 0.012f, 0f);
		// Slices 0 and 1 are skipped, leaving a 2/24 = 30° notch. Rim(24) lands on Rim(0)'s angle,
		// so the fan closes on the notch edge.
		for (int i = 2; i < Sides; i++) // the first two slices are the cut
		{
			Tri(st, centre, Rim(i), Rim(i + 1), Vector3.Up, PadUv);
		}

		if (bloom)
		{
			// Petals: two rings of triangles rising from the middle of the disc.
			for (int ring = 0; ring < 2; ring++)
			{
				int count = ring == 0 ? 9 : 7;
				float tipRadius = ring == 0 ? 0.15f : 0.09f;
				float tipHeight = ring == 0 ? 0.11f : 0.17f;
				for (int i = 0; i < count; i++)
				{
					// The second ring is turned half of its own step.
					float angle = (i + ring * 0.5f) / count * Mathf.Tau;
					var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
					var across = new Vector3(-outward.Z, 0f, outward.X);
					var root = outward * 0.02f + Vector3.Up * 0.04f;
					var tip = outward * tipRadius + Vector3.Up * tipHeight;
					var normal = (Vector3.Up + outward * 0.5f).Normalized();
					Tri(st, root + across * 0.028f, root - across * 0.028f, tip, normal, BloomUv);
				}
			}
		}

		return st.Commit();
	}

	static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 uv)
	{
		// SurfaceTool takes the current normal and UV at each AddVertex, so both are set before
		// every vertex.
		foreach (var point in new[] { a, b, c })
		{
			st.SetNormal(normal);
			st.SetUV(uv);
			st.AddVertex(point);
		}
	}

	/// A small xorshift generator, so the meshes come out the same every run.
	struct Rng
	{
		uint _state;

		/// <summary>
		/// Seed 0 maps to state 1; a zero state would make xorshift return 0 forever.
		/// </summary>
		public Rng(uint seed) => _state = seed * 2654435761u + 1u;

		public Rng(int seed)
			: this((uint)seed) { }

		public float Next()
		{
			_state ^= _state << 13;
			_state ^= _state >> 17;
			_state ^= _state << 5;
			// The low 24 bits over 2^24 fit a float exactly, so the result is never 1.
			return (_state & 0xFFFFFF) / 16777216f; // [0,1)
		}
	}
}
