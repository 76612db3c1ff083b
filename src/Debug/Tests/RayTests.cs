/*
 * Checks the RayHit result value and the Rays cast helpers, with each check handed to the
 * self-test suite by Register. The first few tests build RayHit values directly and need no scene.
 * The rest add a StaticBody3D under SelfTest.Host and simply return when no host is mounted. Each
 * such body holds a 2x2x2 box centred at z = -5 and sits at its own X offset (1000 to 5000), so
 * bodies from different tests never lie on each other's ray. Every cast runs from z = 0 to z =
 * -10, and a finally block clears the layer, detaches the body and frees it whether or not an
 * assertion throws.
 */
using System;
using Godot;
using Godot.Collections;
using Zalteno.Core.World;

namespace Zalteno.Core.Debug.Tests
{
	public static class RayTests
	{
		/// <summary>
		/// The order of these calls is the order the suite records the tests; the value-only checks
		/// come first and the scene-dependent casts after.
		/// </summary>
		public static void Register(SelfTest.Suite suite)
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
			// RayHit.Miss is the shared "no hit" value, so every accessor on it must report empty:
			// not collided, Count 0, false as a bool, no collider and no position key.
			var miss = RayHit.Miss;
			SelfTest.Assert.False(miss.Collided, "miss hit should not be collided");
			SelfTest.Assert.Equal(0, miss.Count, "miss count should be 0");
			SelfTest.Assert.False((bool)miss, "miss implicit bool should be false");
			SelfTest.Assert.Equal(null, miss.Collider, "miss collider should be null");
			SelfTest.Assert.False(miss.TryGetValue(Interned.Key("position"), out _), "miss should have no position key");
		}

		private static void PopulatedHitProperties()
		{
			var pos = new Vector3(10, 2, -5);
			var normal = Vector3.Up;
			// The final argument is the shape index, as the Shape assertion below confirms; the
			// collider is left null and the fifth argument is left at default.
			var hit = new RayHit(true, pos, normal, null, default, 2);
			
			SelfTest.Assert.True(hit.Collided, "hit should be collided");
			// A collided hit is expected to report Count 1, against 0 for a miss.
			SelfTest.Assert.Equal(1, hit.Count, "hit count should be 1");
			SelfTest.Assert.True((bool)hit, "hit implicit bool should be true");
			SelfTest.Assert.Equal(pos, hit.Position, "hit position mismatch");
			SelfTest.Assert.Equal(normal, hit.Normal, "hit normal mismatch");
			SelfTest.Assert.Equal(2, hit.Shape, "hit shape mismatch");
		}

		private static void DictionaryCompatibilityAccessors()
		{
			var pos = new Vector3(1, 2, 3);
			var normal = Vector3.Back;
			var hit = new RayHit(true, pos, normal, null, default, 0);

			// TryGetValue and the indexers let a RayHit stand in for code that reads the engine's
			// ray-result dictionary. These checks confirm the stored vectors come back unchanged
			// as Variants.
			SelfTest.Assert.True(hit.TryGetValue(Interned.Key("position"), out var posVariant), "should find position key");
			SelfTest.Assert.Equal(pos, posVariant.AsVector3(), "position variant value mismatch");

			SelfTest.Assert.True(hit.TryGetValue(Interned.Key("normal"), out var normVariant), "should find normal key");
			SelfTest.Assert.Equal(normal, normVariant.AsVector3(), "normal variant value mismatch");

			// Bracket accessors
			SelfTest.Assert.Equal(pos, hit[Interned.Key("position")].AsVector3(), "bracket key access for position mismatch");
			// This uses the plain string indexer rather than an interned key, so both lookup paths
			// must resolve to the same entry.
			SelfTest.Assert.Equal(normal, hit["normal"].AsVector3(), "string indexer access for normal mismatch");
		}

		private static void ZeroLengthCastProducesMiss()
		{
			var p = new Vector3(5, 5, 5);
			// The start and end points are the same and the mask has every bit set, so the miss
			// can only come from the zero-length case.
			var hit = Rays.Cast(null, p, p, uint.MaxValue);
			SelfTest.Assert.False(hit.Collided, "zero length raycast should miss");
		}

		private static void SharedRayCastNodeMounts()
		{
			// EnsureSharedRay is called even in headless runs, so it must not throw when no host
			// is mounted; only the assertions below are skipped.
			var ray = Rays.EnsureSharedRay();
			// SelfTest.Host may be unset under headless runs;
			// we check if it is non-null before asserting.
			if (SelfTest.Host != null)
			{
				SelfTest.Assert.True(ray != null, "shared ray node should exist when SelfTest.Host is mounted");
				SelfTest.Assert.True(ray.IsInsideTree(), "shared ray node should be inside scene tree");
				// The shared node is expected to stay disabled, so it casts only when updated on
				// demand.
				SelfTest.Assert.False(ray.Enabled, "shared raycast node should have Enabled = false (manual updates only)");
			}
		}

		private static void CastHitsBodyInPhysicsSpace()
		{
			var parent = SelfTest.Host;
			if (parent == null)
				return; // Skip if no host in headless runs

			var body = new StaticBody3D
			{
				CollisionLayer = 1u,
				Name = "RayTestBody1"
			};

			var col = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) }
			};
			body.AddChild(col);
			body.Position = new Vector3(1000, 0, -5);

			try
			{
				parent.AddChild(body);

				var from = new Vector3(1000, 0, 0);
				var to = new Vector3(1000, 0, -10);
				// Even with null as the first argument, the cast is expected to find a body placed
				// in the host's world.
				var hit = Rays.Cast(null, from, to, 1u);

				SelfTest.Assert.True(hit.Collided, "ray should hit the static body");
				SelfTest.Assert.Equal(body, hit.Collider, "collider should match the static body");
				// The box centre is at z = -5 and its half-size is 1, so its faces lie at -4 and
				// -6. A ray travelling from 0 toward -10 meets -4 first, within a tolerance of
				// 0.05.
				SelfTest.Assert.Near(-4.0f, hit.Position.Z, 0.05f, "collision point Z should be around front face at -4");
			}
			finally
			{
				// Remove from physics space before freeing so it does not throw PhysicsServer errors on Free()
				body.CollisionLayer = 0u;
				parent.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsCollisionMask()
		{
			var parent = SelfTest.Host;
			if (parent == null)
				return;

			var body = new StaticBody3D
			{
				CollisionLayer = 4u, // Layer 3 (bit 2)
				Name = "RayTestMaskBody"
			};

			var col = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) }
			};
			body.AddChild(col);
			body.Position = new Vector3(2000, 0, -5);

			try
			{
				parent.AddChild(body);

				var from = new Vector3(2000, 0, 0);
				var to = new Vector3(2000, 0, -10);

				var missHit = Rays.Cast(null, from, to, 1u);
				// Mask 1 ANDed with layer 4 gives 0, so this cast should ignore the body even
				// though it lies on the ray's path.
				SelfTest.Assert.False(missHit.Collided, $"ray with mask 1 should miss body on layer 4, hit={missHit.Collider}");

				// Mask 4 shares bit 2 with the body's layer, so the same segment that missed above
				// must now report this body.
				var hitHit = Rays.Cast(null, from, to, 4u);
				SelfTest.Assert.True(hitHit.Collided, "ray with mask 4 should hit body on layer 4");
				SelfTest.Assert.Equal(body, hitHit.Collider, "collider should match layer 4 body");
			}
			finally
			{
				body.CollisionLayer = 0u;
				parent.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsRidExclusion()
		{
			var parent = SelfTest.Host;
			if (parent == null)
				return;

			var body = new StaticBody3D
			{
				CollisionLayer = 1u,
				Name = "RayTestExcludeBody"
			};

			var col = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) }
			};
			body.AddChild(col);
			body.Position = new Vector3(3000, 0, -5);

			try
			{
				parent.AddChild(body);
				var rid = body.GetRid();

				var from = new Vector3(3000, 0, 0);
				var to = new Vector3(3000, 0, -10);

				// The body's RID is passed as an exclusion, so the body it names is skipped even
				// though its layer matches the mask.
				var missHit = Rays.Cast(null, from, to, 1u, rid);
				SelfTest.Assert.False(missHit.Collided, $"ray excluding the body's RID should miss, hit={missHit.Collider}");

				// Repeating the cast without the exclusion shows that the miss above came from the
				// exclusion and not from the geometry.
				var hitHit = Rays.Cast(null, from, to, 1u);
				SelfTest.Assert.True(hitHit.Collided, "ray without exclusion should hit");
				SelfTest.Assert.Equal(body, hitHit.Collider, "collider should match");
			}
			finally
			{
				body.CollisionLayer = 0u;
				parent.RemoveChild(body);
				body.Free();
			}
		}

		private static void CastRespectsArrayRidExclusions()
		{
			var parent = SelfTest.Host;
			if (parent == null)
				return;

			var body = new StaticBody3D
			{
				CollisionLayer = 1u,
				Name = "RayTestArrayExcludeBody"
			};

			var col = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) }
			};
			body.AddChild(col);
			body.Position = new Vector3(4000, 0, -5);

			try
			{
				parent.AddChild(body);
				var rid = body.GetRid();

				var from = new Vector3(4000, 0, 0);
				var to = new Vector3(4000, 0, -10);

				// Test with Godot Array<Rid>
				var exclusionsArray = new Array<Rid> { rid };
				// Cast has separate overloads for a Godot Array<Rid> and an IReadOnlyList<Rid>,
				// and each must honour the exclusion on its own.
				var missHitArray = Rays.Cast(null, from, to, 1u, exclusionsArray);
				SelfTest.Assert.False(missHitArray.Collided, "ray excluding the body's RID via Array should miss");

				// Test with IReadOnlyList<Rid>
				System.Collections.Generic.IReadOnlyList<Rid> exclusionsList = new System.Collections.Generic.List<Rid> { rid };
				var missHitList = Rays.Cast(null, from, to, 1u, exclusionsList);
				SelfTest.Assert.False(missHitList.Collided, "ray excluding the body's RID via IReadOnlyList should miss");
			}
			finally
			{
				body.CollisionLayer = 0u;
				parent.RemoveChild(body);
				body.Free();
			}
		}

		private static void FromDictionaryRoundTrip()
		{
			// The dictionary holds only position, normal and shape, with no collider entry, yet it
			// is still expected to produce a collided hit.
			var dict = new Dictionary
			{
				[Interned.Key("position")] = new Vector3(12f, 34f, 56f),
				[Interned.Key("normal")] = Vector3.Down,
				[Interned.Key("shape")] = 5
			};

			var hit = RayHit.FromDictionary(dict);
			SelfTest.Assert.True(hit.Collided, "dict hit should be collided");
			SelfTest.Assert.Equal(new Vector3(12f, 34f, 56f), hit.Position, "position mismatch");
			SelfTest.Assert.Equal(Vector3.Down, hit.Normal, "normal mismatch");
			SelfTest.Assert.Equal(5, hit.Shape, "shape mismatch");

			// Empty dictionary should result in miss
			var emptyDict = new Dictionary();
			// An empty dictionary, which is what a missed query returns, must map to a
			// non-collided hit.
			var missHit = RayHit.FromDictionary(emptyDict);
			SelfTest.Assert.False(missHit.Collided, "empty dict should produce miss");
		}

		private static void CastDictionaryLegacy()
		{
			var parent = SelfTest.Host;
			if (parent == null)
				return;

			var body = new StaticBody3D
			{
				CollisionLayer = 1u,
				Name = "RayTestLegacyDictBody"
			};

			var col = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = new Vector3(2, 2, 2) }
			};
			body.AddChild(col);
			body.Position = new Vector3(5000, 0, -5);

			try
			{
				parent.AddChild(body);
				var from = new Vector3(5000, 0, 0);
				var to = new Vector3(5000, 0, -10);

				// World.DirectSpaceState is needed for static direct access
				var spaceState = body.GetWorld3D()?.DirectSpaceState;
				// When the body has no world or direct space state, the test ends without
				// asserting anything.
				if (spaceState != null)
				{
					// CastDictionary takes an explicit space state and returns the raw dictionary
					// form, so a hit should yield entries including position.
					var dict = Rays.CastDictionary(spaceState, from, to, 1u);
					SelfTest.Assert.True(dict.Count > 0, "legacy CastDictionary should return populated dictionary on hit");
					SelfTest.Assert.True(dict.ContainsKey(Interned.Key("position")), "should contain position key");
				}
			}
			finally
			{
				body.CollisionLayer = 0u;
				parent.RemoveChild(body);
				body.Free();
			}
		}
	}
}
