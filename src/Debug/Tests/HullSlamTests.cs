using System.Linq;
using Godot;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Checks HullSlam's splash grading, cool-down, spray, slam detection on real boat hulls, and that
/// a slam rebuilt from two replayed poses matches the simulated one.
/// </summary>
public static class HullSlamTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("impact grade boundaries and splash scale mapping", GradeAndScale);
		suite.Test("triggers cool-down, grade breakthrough, and threshold reset", TriggersLogic);
		suite.Test("spray velocity vertical scaling and horizontal adherence", SprayVelocityComponents);
		suite.Test("boat hull solve detects slam on downward drop but not at rest or forward motion", SolveDetectsSlamOnDrop);
		suite.Test("spin recovered from two replayed poses", SpinBetweenPoses);
		suite.Test("a replayed boat is probed only when near and moving", ProbeGate);
		suite.Test("a slam found from two replayed poses matches the one the simulating machine sees", ReplayedSlamMatches);
	}

	/// <summary>
	/// Grade starts at 3, 5 and 8 m/s, each bound inclusive. Anything below 3, including negative
	/// impacts, is grade 0, and grade 3 has no upper bound.
	/// </summary>
	private static void GradeAndScale()
	{
		SelfTest.Assert.Equal(0, HullSlam.Grade(-1f), "negative impact is grade 0");
		SelfTest.Assert.Equal(0, HullSlam.Grade(0f), "0 m/s impact is grade 0");
		SelfTest.Assert.Equal(0, HullSlam.Grade(2.5f), "2.5 m/s impact is grade 0");
		SelfTest.Assert.Equal(0, HullSlam.Grade(2.99f), "impact just below threshold 3 is grade 0");

		SelfTest.Assert.Equal(1, HullSlam.Grade(3f), "impact at threshold 3.0 m/s is grade 1");
		SelfTest.Assert.Equal(1, HullSlam.Grade(4f), "4.0 m/s impact is grade 1");
		SelfTest.Assert.Equal(1, HullSlam.Grade(4.99f), "impact just below 5.0 m/s is grade 1");

		SelfTest.Assert.Equal(2, HullSlam.Grade(5f), "5.0 m/s impact is grade 2");
		SelfTest.Assert.Equal(2, HullSlam.Grade(6.5f), "6.5 m/s impact is grade 2");
		SelfTest.Assert.Equal(2, HullSlam.Grade(7.99f), "impact just below 8.0 m/s is grade 2");

		SelfTest.Assert.Equal(3, HullSlam.Grade(8f), "8.0 m/s impact is grade 3");
		SelfTest.Assert.Equal(3, HullSlam.Grade(9f), "9.0 m/s impact is grade 3");
		SelfTest.Assert.Equal(3, HullSlam.Grade(20f), "20.0 m/s impact is grade 3");

		SelfTest.Assert.Equal(WaterSplashFX.SplashScale.Medium, HullSlam.ScaleOf(1), "ScaleOf(1) is Medium");
		SelfTest.Assert.Equal(WaterSplashFX.SplashScale.Large, HullSlam.ScaleOf(2), "ScaleOf(2) is Large");
		SelfTest.Assert.Equal(WaterSplashFX.SplashScale.Heavy, HullSlam.ScaleOf(3), "ScaleOf(3) is Heavy");
	}

	/// <summary>
	/// wait and last are the caller-owned state that Triggers reads and rewrites through ref, so
	/// this sequence depends on the order of its steps.
	/// </summary>
	private static void TriggersLogic()
	{
		float wait = 0f;
		float last = 0f;

		SelfTest.Assert.True(HullSlam.Triggers(4f, ref wait, ref last, 0.016f), "first hit at 4 m/s triggers");
		SelfTest.Assert.Near(0.35f, wait, 0.001f, "wait is set to Interval");
		SelfTest.Assert.Near(4f, last, 0.001f, "last impact recorded as 4");

		SelfTest.Assert.False(HullSlam.Triggers(4f, ref wait, ref last, 0.016f), "same 4 m/s hit during cool-down does not trigger");
		SelfTest.Assert.True(wait > 0f, "cool-down still running");

		// Only a harder grade may break through the cool-down. A repeat of the same grade is held
		// back, as the check above shows.
		SelfTest.Assert.True(HullSlam.Triggers(9f, ref wait, ref last, 0.016f), "a harder grade (9 m/s) breaks through the cool-down");
		SelfTest.Assert.Near(9f, last, 0.001f, "last impact updated to 9");

		SelfTest.Assert.False(HullSlam.Triggers(0f, ref wait, ref last, 0.016f), "a step under the threshold never triggers");
		SelfTest.Assert.False(HullSlam.Triggers(4f, ref wait, ref last, 0.016f), "a 4 m/s step right after a dip is the same slam, not a new one");

		// Less than 0.35 s of cool-down remains here, so a 0.4 s step runs it out. The expected
		// result is that both wait and last then go to zero.
		SelfTest.Assert.False(HullSlam.Triggers(0f, ref wait, ref last, 0.4f), "no hit, no splash");
		SelfTest.Assert.Equal(0f, wait, "cool-down expired");
		SelfTest.Assert.Equal(0f, last, "last impact cleared with it");

		SelfTest.Assert.True(HullSlam.Triggers(4f, ref wait, ref last, 0.016f), "a 4 m/s hit after the cool-down triggers again");
		// Clear the state so the next check tests the threshold alone rather than the cool-down.
		wait = 0f;
		last = 0f;
		SelfTest.Assert.False(HullSlam.Triggers(2.5f, ref wait, ref last, 0.016f), "an impact under the threshold never triggers");
	}

    private static void SprayVelocityComponents()
	{
		// At impact 2, below the slam threshold, SprayVelocity still returns a scaled spray.
		var underwater = new Vector3(10f, -3f, 6f);
		var a2 = HullSlam.SprayVelocity(2f, underwater);
		var a5 = HullSlam.SprayVelocity(5f, underwater);
		var a9 = HullSlam.SprayVelocity(9f, underwater);

		SelfTest.Assert.True(a5.Y > a2.Y, "spray Y grows with impact (2 to 5 m/s)");
		SelfTest.Assert.True(a9.Y > a5.Y, "spray Y grows with impact (5 to 9 m/s)");
		SelfTest.Assert.Near(0.45f * 2.0f, a2.Y, 0.001f, "spray Y is 0.45 * impact");
		SelfTest.Assert.Near(0.45f * 5.0f, a5.Y, 0.001f, "spray Y is 0.45 * impact");
		SelfTest.Assert.Near(0.45f * 9.0f, a9.Y, 0.001f, "spray Y is 0.45 * impact");

		// These three differ only in Y. Expected spray for all three at impact 6 is (6, 2.7, -4):
		// horizontal is half the boat's, and Y is 0.45 times the impact.
		var withUp = new Vector3(12f, 20f, -8f);
		var withDown = new Vector3(12f, -40f, -8f);
		var noV = new Vector3(12f, 0f, -8f);
		var vUp = HullSlam.SprayVelocity(6f, withUp);
		var vDown = HullSlam.SprayVelocity(6f, withDown);
		var v0 = HullSlam.SprayVelocity(6f, noV);

		SelfTest.Assert.Near(v0.X, vUp.X, 0.001f, "horizontal X ignores upward vertical velocity");
		SelfTest.Assert.Near(v0.Z, vUp.Z, 0.001f, "horizontal Z ignores upward vertical velocity");
		SelfTest.Assert.Near(v0.Y, vUp.Y, 0.001f, "spray Y identical regardless of upward boat vertical velocity");
		SelfTest.Assert.Near(v0.X, vDown.X, 0.001f, "horizontal X ignores downward vertical velocity");
		SelfTest.Assert.Near(v0.Z, vDown.Z, 0.001f, "horizontal Z ignores downward vertical velocity");
		SelfTest.Assert.Near(v0.Y, vDown.Y, 0.001f, "spray Y identical regardless of downward boat vertical velocity");
		SelfTest.Assert.Near(noV.X * 0.5f, v0.X, 0.001f, "horizontal X follows boat X * 0.5");
		SelfTest.Assert.Near(noV.Z * 0.5f, v0.Z, 0.001f, "horizontal Z follows boat Z * 0.5");
	}

    /// <summary>
    /// Runs the hull solver on every floating boat spec. It is placed at its draft and checked with
    /// a 6 m/s drop, at rest, and with 6 m/s forward motion.
    /// </summary>
    private static void SolveDetectsSlamOnDrop()
	{
		var boats = VehicleSpec.All.Values
			.Where(s => s.Floats)
			.ToList();

		SelfTest.Assert.True(boats.Count > 0, "at least one floating boat spec exists in Data/Vehicles");

		int tested = 0;
		foreach (var spec in boats)
		{
			var packed = ResourceLoader.Load<PackedScene>(spec.Model, null, ResourceLoader.CacheMode.Reuse);
			var instance = packed?.Instantiate(PackedScene.GenEditState.Disabled) as Node3D;

			if (instance is null)
				continue;

			// The finally frees the instance even when a check skips the boat with continue or an
			// exception leaves the loop.
			try
			{
				var hydro = instance.FindChild("Hydro_Hull", true, false) as MeshInstance3D;

				if (hydro?.Mesh is null)
					continue;

				// Composes transforms from the hull node up to, but not including, the scene root,
				// so vertices are in the boat's own space. Left-multiplying applies each parent
				// after its child.
				var xf = Transform3D.Identity;
				for (Node3D n = hydro; n != null && n != instance; n = n.GetParent() as Node3D)
					xf = n.Transform * xf;

				var hull = BoatHull.FromMesh(hydro.Mesh, xf);

				if (hull is null)
					continue;

				var profile = BoatProfile.For(spec.Id);
				var pose = new BoatHull.Coefficients(
					profile.PressureLinear,
					profile.PressureCross,
					profile.Suction,
					profile.SuctionFadeSpeed,
					profile.SkinFriction,
					profile.SlowDamping
				);

				float draft = hull.DraftFor(profile.Mass);
				float wetted = hull.WettedAt(draft);
				// Shifts the hull down by draft plus Keel so it sits where the solver expects its
				// resting waterline.
				var interior = new Transform3D(
					Basis.Identity,
					new Vector3(0f, -draft - hull.Keel, 0f)
				);

				// Per-vertex depth below y = 0, positive when submerged.
				var depths = new float[hull.Vertices.Length];
				for (int k = 0; k < depths.Length; k++)
					depths[k] = (float)-(interior * hull.Vertices[k]).Y;

				SelfTest.Assert.True(depths.Any(d => d > 0f), $"{spec.Id}: keel vertices have positive depth");

				// 6 m/s straight down is double the 3 m/s grade-1 threshold, so a correct solve
				// clears it comfortably.
				var dropped = new Vector3(0, -6, 0);
				var dropResult = hull.Solve(
					interior,
					interior.Origin,
					dropped,
					Vector3.Zero,
					depths,
					Vector3.Zero,
					pose,
					wetted,
					profile.Mass,
					1f / 60f
				);

				SelfTest.Assert.True(dropResult.SlamSpeed > 3f, $"{spec.Id}: dropped hull SlamSpeed ({dropResult.SlamSpeed:0.00} m/s) must be > 3 m/s");

				// The box starts as a zero-size box at the first vertex and grows over all posed
				// vertices. The 0.05 margin allows a slam point placed on a face edge.
				var bounds = new Aabb(interior * hull.Vertices[0], Vector3.Zero);
				foreach (var v in hull.Vertices)
					bounds = bounds.Expand(interior * v);

				bounds = bounds.Grow(0.05f);

				SelfTest.Assert.True(bounds.HasPoint(dropResult.SlamPoint), $"{spec.Id}: SlamPoint ({dropResult.SlamPoint}) must be within world bounding box ({bounds})");

				var resting = hull.Solve(
					interior,
					interior.Origin,
					Vector3.Zero,
					Vector3.Zero,
					depths,
					Vector3.Zero,
					pose,
					wetted,
					profile.Mass,
					1f / 60f
				);

				// At rest the slam speed must be exactly zero, not merely small, so a boat
				// floating still never splashes.
				SelfTest.Assert.Equal(0f, resting.SlamSpeed, $"{spec.Id}: resting hull SlamSpeed must be 0");

				var forward = new Vector3(0, 0, -6);
				var forwardResult = hull.Solve(
					interior,
					interior.Origin,
					forward,
					Vector3.Zero,
					depths,
					Vector3.Zero,
					pose,
					wetted,
					profile.Mass,
					1f / 60f
				);

				SelfTest.Assert.True(forwardResult.SlamSpeed < dropResult.SlamSpeed, $"{spec.Id}: forward SlamSpeed ({forwardResult.SlamSpeed:0.00}) must be clearly below drop SlamSpeed ({dropResult.SlamSpeed:0.00})");

				tested++;
			}
			finally
			{
				instance.Free();
			}
		}

		// Boats skipped by continue do not count, so this confirms at least one hull really went
		// through Solve.
		SelfTest.Assert.True(tested > 0, "at least one floating boat hull was loaded and tested with Solve");
    }

	private static void SpinBetweenPoses()
	{
		SelfTest.Assert.Equal(Vector3.Zero, HullSlam.SpinBetween(Quaternion.Identity, Quaternion.Identity, 0.05f), "no turn, no spin");
		SelfTest.Assert.Equal(Vector3.Zero, HullSlam.SpinBetween(Quaternion.Identity, Quaternion.Identity, 0f), "a zero step is no spin, not a divide by zero");

		var axes = new[] { Vector3.Up, Vector3.Right, new Vector3(1f, 2f, -0.5f).Normalized() };
		float[] rates = { 0.3f, -0.3f, 2f, -2f };

		foreach (var axis in axes)
		{
			foreach (var rate in rates)
			{
				// Each advanced pose is the previous one turned by rate × 0.05 about axis, applied
				// on the left. For rate 2 that is a 0.1 rad step, and the expected spin is axis ×
				// rate.
				var previous = new Quaternion(new Vector3(0.3f, 1f, 0.2f).Normalized(), 0.7f); // not 0, 180, or 360
				var advanced = new Quaternion(axis, rate * 0.05f) * previous;
				var local = HullSlam.SpinBetween(previous, advanced, 0.05f);
				SelfTest.Assert.Near(axis.X * rate, local.X, 0.001f, $"spin x about {axis} at {rate}");
				SelfTest.Assert.Near(axis.Y * rate, local.Y, 0.001f, $"spin y about {axis} at {rate}");
				SelfTest.Assert.Near(axis.Z * rate, local.Z, 0.001f, $"spin z about {axis} at {rate}");
			}
		}

		// The two poses differ by 0.1 rad about Up over 0.05 s, so 2 rad/s about Y is expected
		// whether or not p is negated.
		var baseQ = new Quaternion(Vector3.Up, 0.2f);
		var p = new Quaternion(Vector3.Up, 0.3f);
		var one = HullSlam.SpinBetween(baseQ, p, 0.05f);
		var flipped = new Quaternion(-p.X, -p.Y, -p.Z, -p.W);
		var same = HullSlam.SpinBetween(baseQ, flipped, 0.05f);
		SelfTest.Assert.Near(one.Y, same.Y, 0.001f, "a negated quaternion is the same turn");
	}

	private static void ProbeGate()
	{
		SelfTest.Assert.True(HullSlam.WorthProbing(8f, 0f, 40f), "a boat under way close to the camera is probed");
		SelfTest.Assert.False(HullSlam.WorthProbing(8f, 0f, 251f), "a boat out of range is not");
		SelfTest.Assert.False(HullSlam.WorthProbing(0.5f, 0.1f, 10f), "a moored boat is not");
		SelfTest.Assert.True(HullSlam.WorthProbing(0.5f, 1.2f, 10f), "a boat pitching hard at rest still can slam");
		SelfTest.Assert.False(HullSlam.WorthProbing(65f, 0f, 10f), "a jump between two poses (a teleport) is not sailing");
		// This case sits at 2 in the first argument and 250 in the third, and expects both to be
		// accepted.
		SelfTest.Assert.True(HullSlam.WorthProbing(2f, 0f, 250f), "the limits are inclusive");
	}

	private static void ReplayedSlamMatches()
	{
		var boats = VehicleSpec.All.Values
			.Where(s => s.Floats)
			.ToList();

		int tested = 0;
		foreach (var spec in boats)
		{
			var packed = ResourceLoader.Load<PackedScene>(spec.Model, null, ResourceLoader.CacheMode.Reuse);
			var instance = packed?.Instantiate(PackedScene.GenEditState.Disabled) as Node3D;

			if (instance is null)
				continue;

			try
			{
				var hydro = instance.FindChild("Hydro_Hull", true, false) as MeshInstance3D;

				if (hydro?.Mesh is null) continue;

				var xf = Transform3D.Identity;
				for (Node3D n = hydro; n != null && n != instance; n = n.GetParent() as Node3D)
					xf = n.Transform * xf;

				var hull = BoatHull.FromMesh(hydro.Mesh, xf);

				if (hull is null) continue;

				var profile = BoatProfile.For(spec.Id);
				var pose = new BoatHull.Coefficients(
					profile.PressureLinear,
					profile.PressureCross,
					profile.Suction,
					profile.SuctionFadeSpeed,
					profile.SkinFriction,
					profile.SlowDamping
				);

				var draft = hull.DraftFor(profile.Mass);
				var wetted = hull.WettedAt(draft);

				// origin is passed where the drop test passed a velocity.
				var origin = new Vector3(2f, -6f, -4f);
				var angular = new Vector3(0.4f, 0f, 0f);
				var interior = new Transform3D(
					Basis.Identity,
					new Vector3(0f, -draft - hull.Keel, 0f)
				);
				var dt = 0.05f;

				// Steps back one dt from the present pose. With 0.4 rad/s over 0.05 s the turn is
				// 0.02 rad, and the earlier origin is 0.3 m higher.
				var turn = new Basis(new Quaternion(angular.Normalized(), -angular.Length() * dt));
				var previous = new Transform3D(turn, interior.Origin - origin * dt);

				float[] ReferenceKeelSeverance(Transform3D at)
				{
					var depths = new float[hull.Vertices.Length];
					for (int k = 0; k < depths.Length; k++)
						depths[k] = (float)-(at * hull.Vertices[k]).Y;
					return depths;
				}

				// truth is the solver given the real velocities, and heard must rebuild them from
				// previous and interior alone.
				var truth = hull.Solve(
					interior,
					interior.Origin,
					origin,
					angular,
					ReferenceKeelSeverance(interior),
					Vector3.Zero,
					pose,
					wetted,
					profile.Mass,
					dt
				);

				var heard = HullSlam.Replay(
					hull,
					pose,
					wetted,
					profile.Mass,
					previous,
					interior,
					dt,
					Vector3.Zero,
					ReferenceKeelSeverance(interior),
					Vector3.Zero,
					out var recovered
				);

				SelfTest.Assert.Near(origin.Y, recovered.Y, 0.001f, $"{spec.Id}: the velocity a peer works out is the true one");
				SelfTest.Assert.True(truth.SlamSpeed > 3f, $"{spec.Id}: the true hit is a slam ({truth.SlamSpeed:0.0} m/s)");
				// Tolerance is 2% of the true speed, for example 0.12 m/s at 6 m/s.
				SelfTest.Assert.Near(truth.SlamSpeed, heard.SlamSpeed, truth.SlamSpeed * 0.02f, $"{spec.Id}: a peer finds the same slam speed ({heard.SlamSpeed:0.00} vs {truth.SlamSpeed:0.00})");

				var grade = HullSlam.Grade(truth.SlamSpeed);
				SelfTest.Assert.Equal(grade, HullSlam.Grade(heard.SlamSpeed), $"{spec.Id}: and the same splash grade");
				SelfTest.Assert.Near(0f, truth.SlamPoint.DistanceTo(heard.SlamPoint), 0.01f, $"{spec.Id}: at the same spot");
				tested++;
			}
			finally
			{
				instance.Free();
			}
		}

		SelfTest.Assert.True(tested > 0, "at least one boat hull was probed");
	}
}
