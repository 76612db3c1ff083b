using System.Linq;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Tests
{
	/// <summary>
	/// Tests for the per-biome moss seeded into the scattered rocks and ore boulders
	/// (<see cref="StoneScatter.MossFor"/>, the <c>OreRock.gdshader</c> moss parameters),
	/// and the 3D world-noise seam fix (the value-noise hash uses integer lattice hashing,
	/// not <c>fract(p * 0.1031)</c>).
	/// </summary>
	public static class RockMossTests
	{
		public static void Register(SelfTest.Suite suite)
		{
			suite.Test(
				"StoneScatter.MossFor is bounded 0..1 for all biomes",
				MossForIsBounded);

			suite.Test(
				"StoneScatter.MossFor dampness hierarchy matches climate expectations",
				MossForHierarchy);

			suite.Test(
				"OreRock shader loads and declares moss parameters",
				OreRockShaderLoads);

			suite.Test(
				"World-space 3D noise in terrain, boulder and ore shaders uses an integer lattice hash",
				WorldNoiseUsesIntegerHash);
		}

		private static void MossForIsBounded()
		{
			// Every enum value is checked, so any newly added biome must also return a value in
			// 0..1.
			foreach (var biome in System.Enum.GetValues<BiomeTable.Biome>())
			{
				float m = StoneScatter.MossFor(biome);
				SelfTest.Assert.True(m >= 0f && m <= 1f,
					$"moss for biome {biome} is within 0..1 (got {m})");
			}
		}

		private static void MossForHierarchy()
		{
			// Rainforest and Swamp are the mossiest biomes.
			float rainforest = StoneScatter.MossFor(BiomeTable.Biome.Rainforest);
			float swamp = StoneScatter.MossFor(BiomeTable.Biome.Swamp);
			float forest = StoneScatter.MossFor(BiomeTable.Biome.Forest);
			float meadow = StoneScatter.MossFor(BiomeTable.Biome.Meadow);
			float plains = StoneScatter.MossFor(BiomeTable.Biome.Plains);
			float snow = StoneScatter.MossFor(BiomeTable.Biome.Snow);
			float desert = StoneScatter.MossFor(BiomeTable.Biome.Desert);

			// Rainforest and Swamp are each higher than Forest.
			SelfTest.Assert.True(rainforest > forest, "rainforest > forest");
			SelfTest.Assert.True(swamp > forest, "swamp > forest");

			// Hierarchy: Rainforest, Swamp > Forest > Meadow > Plains > Snow > Desert = 0.
			SelfTest.Assert.True(forest > meadow, "forest > meadow");
			SelfTest.Assert.True(meadow > plains, "meadow > plains");
			SelfTest.Assert.True(plains > snow, "plains > snow");
			// Desert must be exactly zero, not just the lowest value.
			SelfTest.Assert.Equal(0f, desert, "desert is 0");
		}

		private static void OreRockShaderLoads()
		{
			var shader = GD.Load<Shader>("res://Assets/Shaders/Terrain/OreRock.gdshader");
			SelfTest.Assert.True(shader != null, "OreRock.gdshader loaded");
			// Material instances use `instance uniform` overrides on this one shared shader.
			string code = shader.Code;
			// These are plain substring checks on the shader source. Renaming the uniform or
			// changing its spacing fails the test.
			SelfTest.Assert.True(code.Contains("instance uniform float moss"),
				"OreRock shader has 'instance uniform float moss'");
			SelfTest.Assert.True(code.Contains("moss_colour"),
				"OreRock shader has 'moss_colour'");
		}

		// The 3D value-noise hash must be an integer lattice hash: the float hash
		// `fract(p * 0.1031)` is a ramp that seams far from the world origin, because only the
		// low fractional bits of the lattice coordinate survive the fract(). The integer hash
		// has no such seam. This source-level check guards
		// against the float ramp creeping back into any of the three shaders.
		private static void WorldNoiseUsesIntegerHash()
		{
			string[] shaders =
			{
				"res://Assets/Shaders/Terrain/Terrain.gdshader",
				"res://Assets/Shaders/Terrain/Boulder.gdshader",
				"res://Assets/Shaders/Terrain/OreRock.gdshader",
			};
			foreach (string path in shaders)
			{
				var shader = GD.Load<Shader>(path);
				SelfTest.Assert.True(shader != null, path + " loaded");
				string code = shader.Code;
				// Only the literal text "vec3(0.1031" is matched.
				SelfTest.Assert.False(code.Contains("vec3(0.1031"),
					path + " must not use a float fract(p * 0.1031) hash that seams far from the origin");
				// Any occurrence of "ivec3" anywhere in the source satisfies this check.
				SelfTest.Assert.True(code.Contains("ivec3"),
					path + " uses an integer lattice hash for world-space 3D noise");
			}
		}
	}
}
