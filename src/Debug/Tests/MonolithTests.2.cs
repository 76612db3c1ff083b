/*
 * Self-tests for monolith siting in the archipelago preset. Survey is the shared helper behind
 * most tests: it builds a fresh TerrainField for a seed, walks every landmark pad within the world
 * radius, and asks MonolithSites to place a spire on each pad. The tests then check where spires
 * may stand, that ids are distinct and unpack to the spire's place, how calm fades with distance,
 * and how PushOut handles points in the plinth. Two tests load the monolith model instead, and
 * each frees its instanced tree in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class MonolithTests
{
	/// <summary>
	/// The multi-seed tests loop over all three seeds. The determinism, id, calm and push-out tests
	/// use only the first.
	/// </summary>
	private static readonly int[] Seeds = { 4242, 12345, 777 };

	public static void Register(SelfTest.Suite suite)
	{
		// Each entry pairs a message with a parameterless test method. The nine entries are added
		// in this order.
		suite.Test("every world has a monolith in it", EveryWorldHasOne);
		suite.Test("a monolith only stands on high outpost ground", OnlyHighOutposts);
		suite.Test("siting is a pure function of the seed", Deterministic);
		suite.Test("each pad names its own monolith", IdsAreDistinct);
		suite.Test("the model is there and is tall", ModelStandsUp);
		suite.Test("a spire is solid, not scenery", SpiresAreSolid);
		suite.Test("an id carries the place back", IdRoundTrips);
		suite.Test("a spire steadies the mind at its foot", CalmFallsOffWithDistance);
		suite.Test("nothing is left inside a plinth", PushOutClearsThePlinth);
	}

	private static void EveryWorldHasOne()
	{
		foreach (int seed in Seeds)
		{
			Assert.True(Survey(seed, out _).Count > 0, $"seed {seed} has no monolith anywhere in the world");
		}
	}

	private static void OnlyHighOutposts()
	{
		foreach (int seed in Seeds)
		{
			Survey(seed, out List<LandmarkFeature> pads);
			foreach (LandmarkFeature pad in pads)
			{
				// Pads that StandsOn rejects are skipped, so the Outpost kind and the 38 m floor
				// are only required of pads that StandsOn accepts.
				if (!MonolithSites.StandsOn(pad))
				{
					continue;
				}
				Assert.Equal(LandmarkKind.Outpost, pad.Kind, $"seed {seed}: a monolith on a {pad.Kind} pad");
				Assert.True(pad.PadHeight >= 38f,
					$"seed {seed}: a monolith at {pad.PadHeight:0.0} m, under the {38f:0} m floor");
			}
		}
	}

	private static void Deterministic()
	{
		// The two calls build separate terrain fields, so matching results show that nothing
		// carries over between runs. Comparing by index also requires the same enumeration order
		// both times.
		List<MonolithPlacement> a = Survey(Seeds[0], out _);
		List<MonolithPlacement> b = Survey(Seeds[0], out _);
		Assert.Equal(a.Count, b.Count, "two fields off one seed disagree on how many monoliths there are");
		for (int i = 0; i < a.Count; i++)
		{
			Assert.Equal(a[i].Id.Packed, b[i].Id.Packed, $"monolith {i} has a different id the second time");
			Assert.Near(a[i].Position.X, b[i].Position.X, 0.001f, $"monolith {i} moved in X");
			Assert.Near(a[i].Position.Y, b[i].Position.Y, 0.001f, $"monolith {i} moved in Y");
			Assert.Near(a[i].Position.Z, b[i].Position.Z, 0.001f, $"monolith {i} moved in Z");
			Assert.Near(a[i].Yaw, b[i].Yaw, 0.001f, $"monolith {i} turned");
		}
	}

	private static void IdsAreDistinct()
	{
		foreach (int seed in Seeds)
		{
			// The set is rebuilt for each seed, so ids only have to be unique within one world.
			// HashSet.Add returns false on a repeat.
			var seen = new HashSet<long>();
			foreach (MonolithPlacement m in Survey(seed, out _))
			{
				Assert.True(seen.Add(m.Id.Packed), $"seed {seed}: two monoliths share the id {m.Id}");
			}
		}
	}

	private static void ModelStandsUp()
	{
		Assert.True(ResourceLoader.Exists("res://Assets/Landmarks/monolith/monolith.glb"), "no monolith model at 'res://Assets/Landmarks/monolith/monolith.glb'");
		// CacheMode.Reuse shares the loaded PackedScene, but Instantiate builds a new node tree,
		// and the finally block frees that tree.
		Node root = ResourceLoader.Load<PackedScene>("res://Assets/Landmarks/monolith/monolith.glb", null, ResourceLoader.CacheMode.Reuse).Instantiate();
		try
		{
			// The any flag keeps the default zero box out of the merge; merging it would drag the
			// bounds to the origin.
			Aabb bounds = default;
			bool any = false;
			Measure(root, ref bounds, ref any);
			Assert.True(any, "the monolith model has no mesh in it");
			Assert.True(bounds.Size.Y > 40f, $"the monolith is only {bounds.Size.Y:0.0} m tall");
			// The base must lie within half a metre of the origin, so the model's origin is at its
			// foot.
			Assert.True(Mathf.Abs(bounds.Position.Y) < 0.5f, $"the monolith's base sits at {bounds.Position.Y:0.00} m, not on its origin");
		}
		finally
		{
			root.Free();
		}
	}

	private static void SpiresAreSolid()
	{
		Node root = ResourceLoader.Load<PackedScene>("res://Assets/Landmarks/monolith/monolith.glb", null, ResourceLoader.CacheMode.Reuse).Instantiate();
		try
		{
			// Solidify runs on the instanced tree, and the test then walks that tree for
			// StaticBody3D nodes.
			MonolithField.Solidify(root);

			var bodies = new List<StaticBody3D>();
			Collect(root, bodies);
			Assert.True(bodies.Count > 0, "an instanced monolith has no collision body");

			int faces = 0;
			foreach (StaticBody3D body in bodies)
			{
				// CollisionLayer is a bitmask. 1u means bit one alone is set.
				Assert.Equal(1u, body.CollisionLayer, "a monolith is not on the terrain layer");
				foreach (Node child in body.GetChildren())
				{
					if (child is CollisionShape3D shape && shape.Shape is ConcavePolygonShape3D collider)
					{
						// GetFaces returns three vertices per triangle, so this counts vertices.
						// Only a nonzero total matters.
						faces += collider.GetFaces().Length;
					}
				}
			}
			Assert.True(faces > 0, "the monolith's collision shape has no faces in it");
		}
		finally
		{
			root.Free();
		}
	}

	private static void IdRoundTrips()
	{
		// The samples cover the origin, mixed signs, points near ±12000 and points one unit off
		// the origin, each held to 0.001.
		foreach ((float x, float z) in new[] { (0f, 0f), (2822f, -7896f), (-7272f, -1846f), (-11999f, 11999f), (1f, -1f) })
		{
			MonolithId id = MonolithId.From(x, z);
			(float cx, float cz) = id.Centre;
			Assert.Near(x, cx, 0.001f, $"X of ({x}, {z}) came back as {cx}");
			Assert.Near(z, cz, 0.001f, $"Z of ({x}, {z}) came back as {cz}");
		}

		// Placed spires are only held to 1 m, so an id need only locate its spire within a metre.
		foreach (MonolithPlacement m in Survey(Seeds[0], out _))
		{
			(float x, float z) = m.Id.Centre;
			Assert.Near(m.Position.X, x, 1f, $"{m.Id} unpacks to the wrong X");
			Assert.Near(m.Position.Z, z, 1f, $"{m.Id} unpacks to the wrong Z");
		}
	}

	private static void CalmFallsOffWithDistance()
	{
		WorldPreset preset = WorldPreset.Resolve("archipelago");
		var terrain = new TerrainField(new WorldSeed(Seeds[0]), preset, @base: true, features: true);
		List<MonolithPlacement> spires = Survey(Seeds[0], out _);
		Assert.True(spires.Count > 0, "no monolith to stand at");
		MonolithPlacement spire = spires[0];

		// All probes are along +X at the spire's own height. Calm is full at 0 and 15 m and zero
		// at 41 m, and it must be strictly between 0.05 and 0.95 at 28 m, so the falloff lies
		// between 15 and 41 m and is not a step.
		Assert.Near(1f, MonolithSites.CalmAt(terrain, spire.Position, terrain.Height, null), 0.001f, "at the foot of a spire the calm is not full");
		Assert.Near(1f, MonolithSites.CalmAt(terrain, spire.Position + new Vector3(15f, 0f, 0f), terrain.Height, null), 0.001f, "inside the core the calm is not full");

		float far = MonolithSites.CalmAt(terrain, spire.Position + new Vector3(41f, 0f, 0f), terrain.Height, null);
		Assert.Near(0f, far, 0.001f, $"past the rim the calm is still {far:0.00}");

		float mid = MonolithSites.CalmAt(terrain, spire.Position + new Vector3(28f, 0f, 0f), terrain.Height, null);
		Assert.True(mid > 0.05f && mid < 0.95f, $"halfway out the calm is {mid:0.00}, so it is a threshold and not a falloff");

		// This point is 4000 m off on both axes, about 5657 m away, at Y 0. It is checked only if
		// every spire is over 80 m from it; otherwise the check is skipped without failing.
		var nowhere = new Vector3(spire.Position.X + 4000f, 0f, spire.Position.Z + 4000f);
		bool nowhereNear = true;
		foreach (MonolithPlacement m in spires)
		{
			nowhereNear &= m.Position.DistanceTo(nowhere) > 80f;
		}
		if (nowhereNear)
		{
			Assert.Near(0f, MonolithSites.CalmAt(terrain, nowhere, terrain.Height, null), 0.001f, "open country four kilometres from any spire is calm");
		}
	}

	/// <summary>
	/// Collect walks depth-first and includes the starting node itself.
	/// </summary>
	private static void Collect(Node node, List<StaticBody3D> into)
	{
		if (node is StaticBody3D body)
		{
			into.Add(body);
		}
		foreach (Node child in node.GetChildren())
		{
			Collect(child, into);
		}
	}

	/// <summary>
	/// Mesh AABBs are merged in each mesh's own space, and node transforms are not applied.
	/// </summary>
	private static void Measure(Node node, ref Aabb bounds, ref bool any)
	{
		if (node is MeshInstance3D mesh && mesh.Mesh is { } resource)
		{
			Aabb local = resource.GetAabb();
			bounds = any ? bounds.Merge(local) : local;
			any = true;
		}
		foreach (Node child in node.GetChildren())
		{
			Measure(child, ref bounds, ref any);
		}
	}

	private static void PushOutClearsThePlinth()
	{
		WorldPreset preset = WorldPreset.Resolve("archipelago");
		var terrain = new TerrainField(new WorldSeed(Seeds[0]), preset, @base: true, features: true);
		// Indexing [0] throws if the seed has no spire. EveryWorldHasOne covers this seed.
		MonolithPlacement spire = Survey(Seeds[0], out _)[0];

		// A point one metre up the shaft must be moved and end at least 11.8 m from the spire's
		// axis, measured in XZ only.
		Assert.True(MonolithSites.PushOut(terrain, spire.Position + Vector3.Up, terrain.Height, out Vector3 clear, 1.5f),
			"a point in the shaft was not moved");
		var offset = new Vector2(clear.X - spire.Position.X, clear.Z - spire.Position.Z);
		Assert.True(offset.Length() >= 11.8f, "the point was moved but not out of the plinth");

		// Points are moved 9.8 m out and 0.5 m up, but not 3 m out and 3.3 m up, nor 17.8 m out
		// and 1 m up. These bounds bracket the plinth's reach.
		Vector3 step = spire.Position + new Vector3(9.8f, 0.5f, 0f);
		Assert.True(MonolithSites.PushOut(terrain, step, terrain.Height, out _, 1.5f), "a point in the steps was not moved");

		Vector3 above = spire.Position + new Vector3(3f, 3.3f, 0f);
		Assert.False(MonolithSites.PushOut(terrain, above, terrain.Height, out _, 1.5f), "a point above the plinth was moved");
		Vector3 away = spire.Position + new Vector3(17.8f, 1f, 0f);
		Assert.False(MonolithSites.PushOut(terrain, away, terrain.Height, out _, 1.5f), "a point outside the plinth was moved");
	}

	// The placement the runtime would build, out of the pads the detection enumerates.
	private static List<MonolithPlacement> Survey(int seed, out List<LandmarkFeature> pads)
	{
		WorldPreset preset = WorldPreset.Resolve("archipelago");
		var terrain = new TerrainField(new WorldSeed(seed), preset, @base: true, features: true);

		pads = new List<LandmarkFeature>();
		var spires = new List<MonolithPlacement>();
		// Features are enumerated around the world origin out to the preset radius.
		foreach (TerrainFeature feature in terrain.Features.Enumerate(0f, 0f, preset.WorldRadius))
		{
			if (feature is not LandmarkFeature pad)
			{
				continue;
			}
			// Every landmark pad is recorded whether or not it takes a spire, so OnlyHighOutposts
			// can judge StandsOn on all of them.
			pads.Add(pad);
			// Spires are kept in pad enumeration order, which Deterministic compares index by
			// index.
			if (MonolithSites.TryPlace(pad, terrain.Height, out MonolithPlacement spire))
			{
				spires.Add(spire);
			}
		}
		return spires;
	}
}
