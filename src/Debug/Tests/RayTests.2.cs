/*
 * Checks the RayHit value type and the Rays casting helpers, registered into a Suite under
 * readable names. The value tests build RayHit directly, either through its constructor or from a
 * Godot Dictionary, and need no scene. The physics tests need SelfTest.Host and return without
 * asserting when it is null. Each one mounts a 2x2x2 box StaticBody3D at its own X offset, from
 * 1000 to 5000, and casts along -Z from z=0 to z=-10. A finally block then clears the box's layer,
 * removes it from the tree and frees it.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using static SelfTest;
using Zalteno.Core.World;

namespace Zalteno.Core.Debug.Tests
{
	public static class RayTests
	{
		/// <summary>
		/// Each test is added with a description string; the physics-backed ones count as passing
		/// without a host because they return before any assert runs.
		/// </summary>
		public static void Register(Suite suite)
		{
			suite.Test("miss hit returns false and count 0", MissHitProperties);
			suite.Test("populated hit retains position normal and collider", PopulatedHitProperties);
			suite.Test("drop-in dictionary compatibility accessors work", DictionaryCompatibilityAccessors);
			suite.Test("zero-length cast produces a miss", ZeroLengthCastProducesMiss);
			suite.Test("shared raycast node mounts in scene tree", SharedRayCastNodeMounts);
			suite.Test("cast hits static body and returns hit values", CastHitsBodyInPhysicsSpace);
			suite.Test("cast respects collision masks", CastRespectsCollisionMask);
			suite.Test("cast respects rid exclusions", CastRespectsRidExclusion);
			suite.Test("cast respects multiple rid exclusions", CastRespectsArrayRidExclusions);
			suite.Test("from dictionary round trips values cleanly", FromDictionaryRoundTrip);
			suite.Test("cast dictionary legacy returns populated dictionary", CastDictionaryLegacy);
		}

		private static void MissHitProperties()
		{
			// Miss must behave like an empty engine result: not collided, Count 0, false as a
			// bool, null collider and no position key. Code that treats RayHit like the engine's
			// dictionary can then test it the same way.
			RayHit miss = RayHit.Miss;
			Assert.False(miss.Collided, "miss hit should not be collided");
			Assert.Equal(0, miss.Count, "miss count should be 0");
			Assert.False(miss, "miss implicit bool should be false");
			Assert.Equal(null, miss.Collider, "miss collider should be null");

			Assert.False(miss.TryGetValue(Interned.Key("position"), out _), "miss should have no position key");
		}

		private static void PopulatedHitProperties()
		{
			Vector3 position = new Vector3(10, 2, -5);
			Vector3 normal = Vector3.Up;
			// The last argument, 2, comes back through Shape, and Count is 1 even with a null
			// collider, so Count follows Collided rather than whether a collider is set.
			var hit = new RayHit(true, position, normal, null, default, 2);

			Assert.True(hit.Collided, "hit should be collided");
			Assert.Equal(1, hit.Count, "hit count should be 1");
			Assert.True(hit, "hit implicit bool should be true");
			Assert.Equal(position, hit.Position, "hit position mismatch");
			Assert.Equal(normal, hit.Normal, "hit normal mismatch");
			Assert.Equal(2, hit.Shape, "hit shape mismatch");
		}

		private static void DictionaryCompatibilityAccessors()
		{
			Vector3 position = new Vector3(1, 2, 3);
			Vector3 normal = Vector3.Back;
			// The shape argument is left out here, so this call relies on an overload or a default
			// parameter value.
			var hit = new RayHit(true, position, normal, null, default);

			// Lookups go through both Interned.Key and the plain string indexer, so both paths
			// must reach the same stored position and normal values.
			Assert.True(hit.TryGetValue(Interned.Key("position"), out var pVal), "should find position key");
			Assert.Equal(position, pVal.AsVector3(), "position variant value mismatch");

			Assert.True(hit.TryGetValue(Interned.Key("normal"), out var nVal), "should find normal key");
			Assert.Equal(normal, nVal.AsVector3(), "normal variant value mismatch");

			Assert.Equal(position, hit[Interned.Key("position")].AsVector3(), "bracket key access for position mismatch");
			Assert.Equal(normal, hit["normal"].AsVector3(), "string indexer access for normal mismatch");
		}

		private static void ZeroLengthCastProducesMiss()
		{
			Vector3 origin = new Vector3(5, 5, 5);
			// Origin and target are the same point, so the cast has zero length; it must report a
			// miss even with null as the first argument and an all-bits mask.
			var result = Rays.Cast(null, origin, origin, uint.MaxValue, default(Rid), false);
			Assert.False(result.Collided, "zero length raycast should miss");
		}

		private static void SharedRayCastNodeMounts()
		{
			// EnsureSharedRay is called even without a host, but its result is checked only when
			// SelfTest.Host exists.
			RayCast3D ray = Rays.EnsureSharedRay();
			if (SelfTest.Host != null)
			{
				Assert.True(ray != null, "shared ray node should exist when SelfTest.Host is mounted");
				Assert.True(ray.IsInsideTree(), "shared ray node should be inside scene tree");
				// The node is expected to stay disabled so it only updates when driven by hand.
				Assert.False(ray.Enabled, "shared raycast node should have Enabled = false (manual updates only)");
			}
		}

		private static void CastHitsBodyInPhysicsSpace()
		{
			var tree = SelfTest.Host;
			// Without a host there is no tree or physics space to place a body in.
			if (tree == null) return;

			var body = new StaticBody3D();
			body.CollisionLayer = 1;
			body.Name = "RayTestBody1";

			var coll = new CollisionShape3D();
			coll.Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) };
			body.AddChild(coll);
			// X=1000 keeps this box apart from the boxes of the other tests at 2000 to 5000, so a
			// cast here cannot hit a body another test left behind.
			body.Position = new Vector3(1000, 0, -5);

			try
			{
				tree.AddChild(body);

				// Origin: (1000, 0, 0). Target: (1000, 0, -10).
				// Box: Center at (1000, 0, -5), near Z face at -4, far Z face at -6.
				RayHit hit = Rays.Cast(null, new Vector3(1000, 0, 0), new Vector3(1000, 0, -10), 1u, default(Rid), false);
				
				// Layer 1 and mask 1u share bit 0, so the box is visible to the cast; the Z check
				// allows 0.05 either side of the near face.
				Assert.True(hit.Collided, "ray should hit the static body");
				Assert.Equal(body, hit.Collider, "collider should match the static body");
				Assert.Near(-4f, hit.Position.Z, 0.05f, "collision point Z should be around front face at -4");
			}
			finally
			{
				// The finally block runs even when an assert throws, so the body is always taken
				// out of the tree and freed before the next test.
				body.CollisionLayer = 0;
				tree.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsCollisionMask()
		{
			var tree = SelfTest.Host;
			if (tree == null) return;

			var body = new StaticBody3D();
			body.CollisionLayer = 4; // Layer 3 (bit 2)
			body.Name = "RayTestMaskBody";

			var coll = new CollisionShape3D();
			coll.Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) };
			body.AddChild(coll);
			body.Position = new Vector3(2000, 0, -5);

			try
			{
				tree.AddChild(body);

				// Using mask 1 (Layer 1) should MISS this body (which is on layer 3)
				RayHit missHit = Rays.Cast(null, new Vector3(2000, 0, 0), new Vector3(2000, 0, -10), 1u, default(Rid), false);
				// Mask 1 AND layer 4 is 0, so the cast should skip the body even though the ray
				// passes straight through it.
				Assert.False(missHit.Collided, $"ray with mask 1 should miss body on layer 4, hit={missHit.Collider}");

				// Using mask 4 (Layer 3 / bit 2) should HIT this body
				RayHit hitHit = Rays.Cast(null, new Vector3(2000, 0, 0), new Vector3(2000, 0, -10), 4u, default(Rid), false);
				// Mask 4 AND layer 4 is 4, so the same ray should now report this body.
				Assert.True(hitHit.Collided, "ray with mask 4 should hit body on layer 4");
				Assert.Equal(body, hitHit.Collider, "collider should match layer 4 body");
			}
			finally
			{
				body.CollisionLayer = 0;
				tree.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsRidExclusion()
		{
			var tree = SelfTest.Host;
			if (tree == null) return;

			var body = new StaticBody3D();
			body.CollisionLayer = 1; // Layer 1 (maskable by 1)
			body.Name = "RayTestExcludeBody";

			var coll = new CollisionShape3D();
			coll.Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) };
			body.AddChild(coll);
			body.Position = new Vector3(3000, 0, -5);

			try
			{
				tree.AddChild(body);

				// The body's Rid is passed through the single-Rid exclusion overload, while
				// default(Rid) in the other calls still lets the body be hit.
				Rid bodyRid = body.GetRid();

				// Excluding the body's RID with a scalar RID in exclude
				RayHit missHit = Rays.Cast(null, new Vector3(3000, 0, 0), new Vector3(3000, 0, -10), 1u, bodyRid, false);
				Assert.False(missHit.Collided, $"ray excluding the body's RID should miss, hit={missHit.Collider}");

				// Without exclusion it should hit
				RayHit hitHit = Rays.Cast(null, new Vector3(3000, 0, 0), new Vector3(3000, 0, -10), 1u, default(Rid), false);
				Assert.True(hitHit.Collided, "ray without exclusion should hit");
				Assert.Equal(body, hitHit.Collider, "collider should match");
			}
			finally
			{
				body.CollisionLayer = 0;
				tree.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsArrayRidExclusions()
		{
			var tree = SelfTest.Host;
			if (tree == null) return;

			var body = new StaticBody3D();
			body.CollisionLayer = 1; // Layer 1
			body.Name = "RayTestArrayExcludeBody";

			var coll = new CollisionShape3D();
			coll.Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) };
			body.AddChild(coll);
			body.Position = new Vector3(4000, 0, -5);

			try
			{
				tree.AddChild(body);

				Rid bodyRid = body.GetRid();
				// Both the Godot Array<Rid> overload and the IReadOnlyList<Rid> overload are
				// exercised, and each must exclude the same body.
				Array<Rid> exArray = new Array<Rid> { bodyRid };

				// Excluding via Godot.Collections.Array<Rid>
				RayHit missHit = Rays.Cast(null, new Vector3(4000, 0, 0), new Vector3(4000, 0, -10), 1u, exArray, false);
				Assert.False(missHit.Collided, "ray excluding the body's RID via Array should miss");

				// Excluding via standard IReadOnlyList<Rid>
				IReadOnlyList<Rid> readOnlyExArray = new List<Rid> { bodyRid };
				RayHit missHitST = Rays.Cast(null, new Vector3(4000, 0, 0), new Vector3(4000, 0, -10), 1u, readOnlyExArray, false);
				Assert.False(missHitST.Collided, "ray excluding the body's RID via IReadOnlyList should miss");
			}
			finally
			{
				body.CollisionLayer = 0;
				tree.RemoveChild(body);
				body.Free();
			}
		}

		private static void FromDictionaryRoundTrip()
		{
			// Keys use the same interned names as the engine's ray results, with shape stored as
			// the integer 5 and read back through Shape.
			var dict = new Dictionary
			{
				[Interned.Key("position")] = new Vector3(12, 34, 56),
				[Interned.Key("normal")] = Vector3.Down,
				[Interned.Key("shape")] = 5
			};

			RayHit hit = RayHit.FromDictionary(dict);
			Assert.True(hit.Collided, "dict hit should be collided");
			Assert.Equal(new Vector3(12, 34, 56), hit.Position, "position mismatch");
			Assert.Equal(Vector3.Down, hit.Normal, "normal mismatch");
			Assert.Equal(5, hit.Shape, "shape mismatch");

			// Test miss
			RayHit miss = RayHit.FromDictionary(new Dictionary());
			Assert.False(miss.Collided, "empty dict should produce miss");
		}

		private static void CastDictionaryLegacy()
		{
			var tree = SelfTest.Host;
			if (tree == null) return;

			var body = new StaticBody3D();
			body.CollisionLayer = 1;
			body.Name = "RayTestLegacyDictBody";

			var coll = new CollisionShape3D();
			coll.Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) };
			body.AddChild(coll);
			body.Position = new Vector3(5000, 0, -5);

			try
			{
				tree.AddChild(body);
				// The legacy path takes a direct space state; if the world or state is missing,
				// the test returns early and finally still frees the body.
				var state = body.GetWorld3D()?.DirectSpaceState;
				if (state == null) return;

				var dict = Rays.CastDictionary(state, new Vector3(5000, 0, 0), new Vector3(5000, 0, -10), 1u, default(Rid), false);
				// CastDictionary returns a Godot Dictionary rather than a RayHit, so a hit is
				// judged by a non-zero Count and a position key.
				Assert.True(dict.Count > 0, "legacy CastDictionary should return populated dictionary on hit");
				Assert.True(dict.ContainsKey(Interned.Key("position")), "should contain position key");
			}
			finally
			{
				body.CollisionLayer = 0;
				tree.RemoveChild(body);
				body.Free();
			}
		}
	}
}
