using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zalteno.Core.World.Gen
{
	/// <summary>
	/// What biomes are, and how to decide them.
	///
	/// <para><b>Weights and a cascade, not a ladder.</b> Every biome gets a number in 0..1.
	/// Colour blends every palette row by its weight, so a border between two biomes is a
	/// fade by construction. The cascade hands each rule a share of what the rules above it
	/// left over; whatever remains at the end goes to the fallback biome.</para>
	/// </summary>
	public static class BiomeTable
	{
		public const int Count = 15;
		public const float JitterFraction = 0.35f;
		public const float JitterFineFrequency = 0.021f;
		public const float JitterCoarseFrequency = 0.0073f;

		public readonly record struct Band(string Name, float Lo, float Hi)
		{
			public float At(float x) => TerrainNoise.SmoothStep(Lo, Hi, x);
			public float Below(float x) => 1f - TerrainNoise.SmoothStep(Lo, Hi, x);

			/// <summary>
			/// The same band, its edges wandered by <paramref name="jitter"/>. Blend is a fade
			/// across the band; this makes the band SHIFT, so the fade happens over a
			/// wandering line.
			/// </summary>
			public float At(float x, float jitter) => TerrainNoise.SmoothStep(Lo, Hi, x - jitter * (Hi - Lo));

			public float Below(float x, float jitter) => 1f - At(x, jitter);
		}

		/// <summary>
		/// One door into a biome: a band read against one input. Bands ARE direction-carrying
		/// (<see cref="Band.At(float)" /> rises with x, <see cref="Band.Below(float)" /> falls),
		/// so a gate states BOTH which band and which way.
		/// </summary>
		public readonly record struct Gate(Band Band, Input On, bool Below)
		{
			public static Gate Above(Band band, Input on) => new(band, on, false);
			public static Gate Under(Band band, Input on) => new(band, on, true);
		}

		public readonly record struct Rule(Biome Target, Gate[] Gates);

		public enum Input { Height, Temperature, Moisture, Slope }
		public enum Biome
		{
			Beach, Rock, Snow, Glacier, Tundra, Taiga, Forest, Rainforest,
			Swamp, Meadow, Plains, Grassland, Savanna, Desert, Volcanic,
		}

		public static Jitter Sample(int seed, float x, float z) =>
			new(Channel(seed, x, z, 0f),
				Channel(seed + 1, x + 137.2f, z - 91.5f, 0f),
				Channel(seed + 2, x - 58.9f, z + 214.6f, 0f));

		private static float Channel(int seed, float x, float z, float offset)
		{
			float fine = TerrainNoise.Value(seed, x * JitterFineFrequency + offset, z * JitterFineFrequency);
			float coarse = TerrainNoise.Value(seed + 977, x * JitterCoarseFrequency, z * JitterCoarseFrequency);
			return (fine * 0.45f + coarse * 0.55f) * JitterFraction;
		}

		public static void Weights(float height, float temperature, float moisture, float slopeDegrees, Jitter jitter, Span<float> weights)
		{
			weights.Slice(0, Count).Clear();
			float budget = 1f;
			foreach (Rule rule in Cascade)
			{
				float factor = 1f;
				foreach (Gate gate in rule.Gates)
				{
					factor *= Read(gate, height, temperature, moisture, slopeDegrees, jitter);
					if (factor <= 0f)
						break;
				}
				if (factor <= 0f)
					continue;

				float claim = budget * factor;
				weights[(int)rule.Target] += claim;
				budget -= claim;
				if (budget <= 0f)
					return;
			}
			weights[(int)Fallback] += budget;
		}

		public static Biome Classify(float height, float temperature, float moisture, float slopeDegrees, Jitter jitter)
		{
			Span<float> weights = stackalloc float[Count];
			Weights(height, temperature, moisture, slopeDegrees, jitter, weights);
			int best = 0;
			for (int i = 1; i < Count; i++)
			{
				if (weights[i] > weights[best])
					best = i;
			}
			return (Biome)best;
		}

		private static float Read(Gate gate, float height, float temperature, float moisture, float slopeDegrees, Jitter jitter)
		{
			(float value, float wander) = gate.On switch
			{
				Input.Height => (height, jitter.Height),
				Input.Temperature => (temperature, jitter.Temperature),
				Input.Moisture => (moisture, jitter.Moisture),
				_ => (slopeDegrees, 0f),
			};
			return gate.Below ? gate.Band.Below(value, wander) : gate.Band.At(value, wander);
		}

		/// <summary>
		/// Every distinct band the cascade uses, in first-use order.
		/// </summary>
		public static IReadOnlyList<Band> Bands
		{
			get
			{
				var bands = new List<Band>();
				foreach (Rule rule in Cascade)
				{
					foreach (Gate gate in rule.Gates)
					{
						if (!bands.Contains(gate.Band))
							bands.Add(gate.Band);
					}
				}
				return bands;
			}
		}

		public static string FolderFor(Biome biome) => biome.ToString();

		public static (float, float, float) Colour(Biome biome) => Palette[(int)biome];

		public static (float, float, float) BlendedColour(float height, float temperature, float moisture, float slopeDegrees, Jitter jitter)
		{
			Span<float> weights = stackalloc float[Count];
			Weights(height, temperature, moisture, slopeDegrees, jitter, weights);
			float r = 0f, g = 0f, b = 0f;
			for (int i = 0; i < Count; i++)
			{
				float w = weights[i];
				if (w <= 0f)
					continue;
				var (pr, pg, pb) = Palette[i];
				r += pr * w;
				g += pg * w;
				b += pb * w;
			}
			return (r, g, b);
		}

		public static (float, float, float) BlendPalette(ReadOnlySpan<float> weights)
		{
			float r = 0f, g = 0f, b = 0f;
			for (int i = 0; i < Count; i++)
			{
				float w = weights[i];
				if (w <= 0f)
					continue;
				var (pr, pg, pb) = Palette[i];
				r += pr * w;
				g += pg * w;
				b += pb * w;
			}
			return (r, g, b);
		}

		/// <summary>
		/// The cascade as GLSL, so the GPU decides biomes exactly as the CPU does.
		/// </summary>
		public static string ToGlsl()
		{
			var sb = new StringBuilder();
			sb.AppendLine("// GENERATED by BiomeTable.ToGlsl() — do not edit.");
			sb.AppendLine("// Run the game with --emit-biome-shader after changing the cascade.");
			sb.AppendLine($"// fingerprint {Fingerprint():X8}");
			sb.AppendLine();
			sb.AppendLine($"const int BIOME_COUNT = {Count};");
			foreach (Biome biome in Enum.GetValues<Biome>())
				sb.AppendLine($"const int B_{biome.ToString().ToUpperInvariant()} = {(int)biome};");
			sb.AppendLine();

			foreach (Band band in Bands)
				sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"uniform vec2 band_{band.Name} = vec2({band.Lo:0.0####}, {band.Hi:0.0####});"));
			sb.AppendLine();

			sb.AppendLine("float band_above(vec2 b, float x, float jitter) {");
			sb.AppendLine("\treturn smoothstep(b.x, b.y, x - jitter * (b.y - b.x));");
			sb.AppendLine("}");
			sb.AppendLine();
			sb.AppendLine("float band_below(vec2 b, float x, float jitter) {");
			sb.AppendLine("\treturn 1.0 - band_above(b, x, jitter);");
			sb.AppendLine("}");
			sb.AppendLine();
			sb.AppendLine("void biome_weights(float height, float temperature, float moisture,");
			sb.AppendLine("                   float slope, vec3 jitter, out float w[BIOME_COUNT]) {");
			sb.AppendLine("\tfor (int i = 0; i < BIOME_COUNT; i++) { w[i] = 0.0; }");
			sb.AppendLine("\tfloat budget = 1.0;");
			sb.AppendLine("\tfloat gate;");
			sb.AppendLine("\tfloat claim;");
			foreach (Rule rule in Cascade)
			{
				sb.AppendLine();
				sb.Append("\tgate = ");
				for (int i = 0; i < rule.Gates.Length; i++)
				{
					if (i > 0)
						sb.Append(" * ");
					sb.Append(GlslGate(rule.Gates[i]));
				}
				sb.AppendLine(";");
				sb.AppendLine("\tclaim = budget * gate;");
				sb.AppendLine($"\tw[B_{rule.Target.ToString().ToUpperInvariant()}] += claim;");
				sb.AppendLine("\tbudget -= claim;");
			}
			sb.AppendLine();
			sb.AppendLine($"\tw[B_{Fallback.ToString().ToUpperInvariant()}] += budget;");
			sb.AppendLine("}");
			return sb.ToString();
		}

		/// <summary>
		/// FNV-1a over the cascade, so a shader generated from an older cascade can be spotted.
		/// </summary>
		public static uint Fingerprint()
		{
			static uint Fold(uint hash, uint value) => (hash ^ value) * 16777619u;

			uint hash = 2166136261u;
			foreach (Rule rule in Cascade)
			{
				hash = Fold(hash, (uint)rule.Target);
				foreach (Gate gate in rule.Gates)
				{
					hash = Fold(hash, (uint)gate.On);
					hash = Fold(hash, gate.Below ? 1u : 0u);
					hash = Fold(hash, BitConverter.SingleToUInt32Bits(gate.Band.Lo));
					hash = Fold(hash, BitConverter.SingleToUInt32Bits(gate.Band.Hi));
					foreach (char c in gate.Band.Name)
						hash = (hash ^ c) * 16777619u;
				}
			}
			return Fold(hash, (uint)Fallback);
		}

		private static string GlslGate(Gate gate)
		{
			string function = gate.Below ? "band_below" : "band_above";
			(string value, string wander) = gate.On switch
			{
				Input.Height => ("height", "jitter.x"),
				Input.Temperature => ("temperature", "jitter.y"),
				Input.Moisture => ("moisture", "jitter.z"),
				_ => ("slope", "0.0"),
			};
			return $"{function}(band_{gate.Band.Name}, {value}, {wander})";
		}

		// The bands, named by meaning.
		private static readonly Band RockSlope = new("rock_slope", 32f, 46f);
		private static readonly Band Abyss = new("abyss", -90f, -35f);
		private static readonly Band BeachTop = new("beach_top", 1.5f, 5.5f);
		private static readonly Band Polar = new("polar", -0.62f, -0.44f);
		private static readonly Band GlacierAltitude = new("glacier_altitude", 150f, 300f);
		private static readonly Band SnowLine = new("snow_line", 170f, 230f);
		private static readonly Band Alpine = new("alpine", 230f, 290f);
		private static readonly Band Hot = new("hot", 0.46f, 0.62f);
		private static readonly Band Scorch = new("scorch", 0.9f, 0.97f);
		private static readonly Band VolcanicAltitude = new("volcanic_altitude", 6f, 24f);
		private static readonly Band Boreal = new("boreal", -0.3f, -0.16f);
		private static readonly Band Lowland = new("lowland", 2f, 16f);
		private static readonly Band Sodden = new("sodden", 0.89f, 0.95f);
		private static readonly Band Wet = new("wet", 0.76f, 0.88f);
		private static readonly Band Damp = new("damp", 0.62f, 0.74f);
		private static readonly Band Moderate = new("moderate", 0.46f, 0.58f);
		private static readonly Band Dry = new("dry", 0.32f, 0.44f);
		private static readonly Band Arid = new("arid", 0.18f, 0.3f);

		/// <summary>
		/// The biome CASCADE — category masks first, refinements after.
		/// </summary>
		private static readonly Rule[] Cascade =
		{
			new Rule(Biome.Rock, new[] { Gate.Above(RockSlope, Input.Slope) }),
			new Rule(Biome.Rock, new[] { Gate.Under(Abyss, Input.Height) }),
			new Rule(Biome.Beach, new[] { Gate.Under(BeachTop, Input.Height) }),
			new Rule(Biome.Glacier, new[] { Gate.Under(Polar, Input.Temperature), Gate.Above(GlacierAltitude, Input.Height) }),
			new Rule(Biome.Snow, new[] { Gate.Under(Polar, Input.Temperature) }),
			new Rule(Biome.Volcanic, new[] { Gate.Above(Scorch, Input.Temperature), Gate.Above(VolcanicAltitude, Input.Height) }),
			new Rule(Biome.Rock, new[] { Gate.Above(Alpine, Input.Height) }),
			new Rule(Biome.Snow, new[] { Gate.Above(SnowLine, Input.Height) }),
			new Rule(Biome.Desert, new[] { Gate.Above(Hot, Input.Temperature), Gate.Under(Dry, Input.Moisture) }),
			new Rule(Biome.Savanna, new[] { Gate.Above(Hot, Input.Temperature) }),
			new Rule(Biome.Tundra, new[] { Gate.Under(Boreal, Input.Temperature), Gate.Under(Damp, Input.Moisture) }),
			new Rule(Biome.Taiga, new[] { Gate.Under(Boreal, Input.Temperature) }),
			new Rule(Biome.Swamp, new[] { Gate.Under(Lowland, Input.Height), Gate.Above(Damp, Input.Moisture) }),
			new Rule(Biome.Swamp, new[] { Gate.Above(Sodden, Input.Moisture) }),
			new Rule(Biome.Rainforest, new[] { Gate.Above(Wet, Input.Moisture) }),
			new Rule(Biome.Meadow, new[] { Gate.Above(Damp, Input.Moisture) }),
			new Rule(Biome.Forest, new[] { Gate.Above(Moderate, Input.Moisture) }),
			new Rule(Biome.Plains, new[] { Gate.Above(Dry, Input.Moisture) }),
			new Rule(Biome.Grassland, new[] { Gate.Above(Arid, Input.Moisture) }),
		};

		private static readonly Biome Fallback = Biome.Savanna;

		// One colour per biome, in enum order.
		private static readonly (float, float, float)[] Palette =
		{
			(0.78f, 0.69f, 0.58f), // Beach
			(0.6f, 0.58f, 0.55f),  // Rock
			(0.93f, 0.94f, 0.96f), // Snow
			(0.84f, 0.9f, 0.95f),  // Glacier
			(0.57f, 0.51f, 0.4f),  // Tundra
			(0.38f, 0.41f, 0.32f), // Taiga
			(0.4f, 0.45f, 0.27f),  // Forest
			(0.33f, 0.46f, 0.25f), // Rainforest
			(0.43f, 0.47f, 0.32f), // Swamp
			(0.45f, 0.53f, 0.3f),  // Meadow
			(0.56f, 0.55f, 0.36f), // Plains
			(0.53f, 0.54f, 0.3f),  // Grassland
			(0.69f, 0.58f, 0.41f), // Savanna
			(0.85f, 0.66f, 0.51f), // Desert
			(0.41f, 0.36f, 0.33f), // Volcanic
		};

		// How far each band's edges wander at a given spot; see Sample.
		public readonly record struct Jitter(float Height, float Temperature, float Moisture)
		{
			/// <summary>
			/// No wander.
			/// </summary>
			public static readonly Jitter None = new(0f, 0f, 0f);
		}
	}
}
