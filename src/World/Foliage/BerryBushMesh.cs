/*
 * Builds one berry bush node: a squashed leaf sphere plus small berry spheres placed from hashes
 * of the bush's cell, so a given cell always gets the same berry layout. Leaf and fruit materials
 * are built once and shared by every bush. SetBushBends stores the bend map and count and pushes
 * them into materials that already exist, while BuildMaterial applies the stored values to
 * materials made later. Reload drops materials and bend state, so the next Create rebuilds the
 * materials and bends must be set again.
 */
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The cultured berry bush: a flattened leaf mound at the origin and 18 berries placed around it at hashed offsets derived from the bush's cell.
/// BushRoot is a per-instance shader parameter; the bend map and count are shared by the leaf and fruit materials.
/// </summary>
public static class BerryBushMesh
{
	private const float Height = 0.62f;
	private const int Berries = 18;
	private const int BerrySeed = 0x8E78;
	private const string ShaderPath = "res://Assets/Shaders/Foliage/BerryBush.gdshader";

	private static readonly StringName BushRoot = "bush_root";
	private static readonly StringName ParamBushBendCount = "bush_bend_count";
	private static readonly StringName ParamBushBendMap = "bush_bend_map";

	private static ShaderMaterial _leaf, _fruit;
	private static Texture2D _bushBendMap;
	private static int _bushBendCount;

	public static void SetBushBends(Texture2D map, int count)
	{
		_bushBendMap = map;
		_bushBendCount = count;
		ApplyBushBend(_leaf);
		ApplyBushBend(_fruit);
	}

	public static void Reload()
	{
		_leaf = null;
		_fruit = null;
		_bushBendMap = null;
		_bushBendCount = 0;
	}

	private static void ApplyBushBend(ShaderMaterial material)
	{
		if (material is null)
			return;
		// The count is always written, but the map is written only when one is stored; it is
		// cleared only when the count is also zero, so a null map with a nonzero count keeps
		// whatever map the material already had.
		material.SetShaderParameter(ParamBushBendCount, (float)_bushBendCount);
		if (_bushBendMap is not null)
			material.SetShaderParameter(ParamBushBendMap, _bushBendMap);
		else if (_bushBendCount == 0)
			material.SetShaderParameter(ParamBushBendMap, default);
	}

	private static ShaderMaterial BuildMaterial(Color color, float roughness, float metallic)
	{
		var material = new ShaderMaterial
		{
			Shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse)
		};
		material.SetShaderParameter("albedo_color", color);
		material.SetShaderParameter("roughness", roughness);
		material.SetShaderParameter("metallic", metallic);
		ApplyBushBend(material);
		return material;
	}

	public static Node3D Create(BerryPlacement bush)
	{
		var modelRoot = new Node3D
		{
			Name = bush.Id.ToString(),
			Position = bush.Position, Rotation = new Vector3(0f, bush.Yaw, 0f)
		};
		// The leaf material alone gets the mound flag, so it cannot use the same one-line lazy
		// build as the fruit.
		if (_leaf is null)
		{
			_leaf = BuildMaterial(new Color(0.16f, 0.32f, 0.15f), 0.94f, 0f);
			_leaf.SetShaderParameter("mound", true);
		}
		_fruit ??= BuildMaterial(new Color(0.42f, 0.09f, 0.46f), 0.34f, 0.18f);
		var leaves = new MeshInstance3D
		                   {
			                   Name = "Leaves",
			                   Mesh = new SphereMesh
			                          {
				                          Radius = 0.46f, Height = 1.05400f, RadialSegments = 10, Rings = 5, 
				                          Material = _leaf
			                          },
			                   Position = new Vector3(0f, 0.2604f, 0f),
			                   Scale = new Vector3(1f, 0.72f, 1f),
			                   CastShadow = GeometryInstance3D.ShadowCastingSetting.On
		                   };
		// The materials are shared, so each instance carries its bush's position as its own root
		// value.
		leaves.SetInstanceShaderParameter(BushRoot, bush.Position);
		modelRoot.AddChild(leaves);

		// One berry mesh is reused by every berry of this bush.
		var berryMesh = new SphereMesh
		{
			Radius = 0.058f, Height = 0.116f, RadialSegments = 6, Rings = 3,
			Material = _fruit
		};
		var (cx, cz) = bush.Id.Cell;

		for (var i = 0; i < Berries; i++)
		{
			// Each berry takes three hash slots, i*3 to i*3+2, so no two draws share input; berry
			// 2 uses slots 6, 7 and 8.
			var h1 = WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cz, i * 3));
			var h2 = WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cz, i * 3 + 1));
			var h3 = WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cz, i * 3 + 2));
			var angle = h1 * Mathf.Tau;
			var vert = 0.15f + h2 * 0.75f;
			var radius = 0.34f + h3 * 0.14f;
			// The horizontal spread shrinks as a berry rises, like a sphere's cross-section; for
			// vert 0.6, ring is 0.8, and Max keeps the root non-negative.
			var ring = Mathf.Sqrt(Mathf.Max(0f, 1f - vert * vert));
			// Height starts at the leaf centre 0.2604; for vert 0.6 the berry sits at 0.2604 + 0.6
			// × 0.62 × 0.52 ≈ 0.454.
			var berry = new MeshInstance3D
			                  {Name = $"Berry{i}", Mesh = berryMesh, Position = new Vector3(Mathf.Cos(angle) * radius * ring, 0.2604f + vert * Height * 0.52f, Mathf.Sin(angle) * radius * ring), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off};
			berry.SetInstanceShaderParameter(BushRoot, bush.Position);
			modelRoot.AddChild(berry);
		}

		return modelRoot;
	}
}
