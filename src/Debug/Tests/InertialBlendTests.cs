using Godot;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Checks InertialBlend decay, its frame-rate independence, rotation-vector conversions, and the
/// half-lives PlayerAnimator picks.
/// </summary>
public static class InertialBlendTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("an offset lets go to about 60 per cent in a half-life and under 3 in four", LetsGo);
		suite.Test("an offset at rest never overshoots zero", NeverOvershoots);
		suite.Test("the same second cut into 60 or 240 frames lets go the same", FrameRateIndependent);
		suite.Test("an offset carries its starting speed for the first moments", CarriesSpeed);
		suite.Test("a turn dropped for a raised gun lets its arm pose go quickly", TurnLetGoForGun);
		suite.Test("an offset moving past zero comes back instead of staying away", CarriedPastComesBack);
		suite.Test("a rotation vector round trips and takes the short way round", RotationVectors);
		suite.Test("an offset taken between two rotations puts the first back on the second", OffsetRebuildsRotation);
	}

	/// <summary>
	/// Integrates Decay over seconds in equal steps of seconds / steps and returns only the offset.
	/// </summary>
	private static Vector3 Run(Vector3 x, Vector3 v, float halfLife, float seconds, int steps)
	{
		float dt = seconds / steps;
		for (int i = 0; i < steps; i++)
		{
			var step = InertialBlend.Decay(x, v, halfLife, dt);
			x = step.X;
			v = step.V;
		}
		return x;
	}

	private static void LetsGo()
	{
		var start = new Vector3(1f, 0f, 0f);
		// Starting from rest, about 0.597 (±0.01) is expected after one half-life, not 0.5.
		SelfTest.Assert.Near(0.597f, Run(start, Vector3.Zero, 0.1f, 0.1f, 60).X, 0.01f, "after one half-life");
		SelfTest.Assert.True(Run(start, Vector3.Zero, 0.1f, 0.4f, 240).X < 0.03f, "after four half-lives it is still more than 3 per cent");
		// 0.4 s is eight half-lives of 0.05 s, so the offset must fall below 0.1%.
		SelfTest.Assert.True(Run(start, Vector3.Zero, 0.05f, 0.4f, 240).X < 0.001f, "a quicker half-life is not quicker");
	}

	private static void NeverOvershoots()
	{
		Vector3 x = new Vector3(0.8f, -0.4f, 0.2f);
		Vector3 v = Vector3.Zero;
		for (int i = 0; i < 300; i++)
		{
			var step = InertialBlend.Decay(x, v, 0.1f, 1f / 120f);
			x = step.X;
			v = step.V;
			// Each axis must keep its starting sign. Y starts negative, so it is bounded from
			// above.
			SelfTest.Assert.True(x.X >= -1e-5f && x.Y <= 1e-5f && x.Z >= -1e-5f, $"the offset crossed zero at frame {i}");
		}
	}

	private static void FrameRateIndependent()
	{
		Vector3 start = new Vector3(0.6f, 0.2f, -0.3f);
		Vector3 v = new Vector3(-2f, 1f, 0.5f);
		// 18 and 72 steps over 0.3 s stand for 60 and 240 fps. The two runs must agree within
		// 1e-4, so Decay's result cannot depend on step size.
		Vector3 quarter = Run(start, v, 0.12f, 0.3f, 18);
		Vector3 fine = Run(start, v, 0.12f, 0.3f, 72);
		SelfTest.Assert.True(quarter.DistanceTo(fine) < 0.0001f, $"the frame rate changed the result by {quarter.DistanceTo(fine):0.00000}");
	}

	private static void CarriesSpeed()
	{
		Vector3 start = new Vector3(0.1f, 0f, 0f);
		// One 5 ms step from 0.1 moving at 3 should land near 0.115.
		Vector3 after = InertialBlend.Decay(start, new Vector3(3f, 0f, 0f), 0.1f, 0.005f).X;
		SelfTest.Assert.Near(start.X + 3f * 0.005f, after.X, 0.003f, "the starting speed was not carried");
	}

	private static void CarriedPastComesBack()
	{
		// At -4 units/s the offset crosses zero within about 12.5 ms. After 4 s it must have gone
		// past zero, come back within 0.001, and stayed above -0.1.
		Vector3 x = new Vector3(0.05f, 0f, 0f), v = new Vector3(-4f, 0f, 0f);
		float lowest = (float)x.X;
		for (int i = 0; i < 480; i++)
		{
			var step = InertialBlend.Decay(x, v, 0.1f, 1f / 120f);
			x = step.X;
			v = step.V;
			lowest = (float)Mathf.Min(lowest, x.X);
		}
		SelfTest.Assert.True(lowest < 0f, "it never went past zero at all");
		SelfTest.Assert.True(Mathf.Abs(x.X) < 0.001f, $"it stayed {x.X:0.0000} away");
		SelfTest.Assert.True(lowest > -0.1f, $"it went {lowest:0.000} past zero, a wild swing");
	}

	private static void RotationVectors()
	{
		Vector3 axis = new Vector3(0.4f, -0.7f, 0.9f);
		SelfTest.Assert.True(InertialBlend.Log(InertialBlend.Exp(axis)).DistanceTo(axis) < 0.0001f, "log of exp is not the vector back");
		var q = new Quaternion(Vector3.Up, 2.9f);
		var same = new Quaternion(-q.X, -q.Y, -q.Z, -q.W);
		SelfTest.Assert.True(InertialBlend.Log(q).DistanceTo(InertialBlend.Log(same)) < 0.0001f, "a rotation and its negative are two offsets");
		// 350° about Up must come out as -10°, the short way round.
		Vector3 long_way = InertialBlend.Log(new Quaternion(Vector3.Up, Mathf.DegToRad(350f)));
		SelfTest.Assert.Near(-10f, Mathf.RadToDeg(long_way.Y), 0.01f, "the long way round was taken");
		SelfTest.Assert.True(InertialBlend.Log(Quaternion.Identity).Length() < 1e-6f, "no rotation has an offset");
	}

	private static void OffsetRebuildsRotation()
	{
		var last = new Quaternion(new Vector3(1f, 2f, 3f).Normalized(), 1.1f);
		var now = new Quaternion(new Vector3(-2f, 1f, 0.5f).Normalized(), 0.4f);
		Quaternion back = InertialBlend.Exp(InertialBlend.Log(last * now.Inverse())) * now;
		// Abs because q and -q are the same rotation.
		SelfTest.Assert.True(Mathf.Abs(back.Dot(last)) > 0.99999f, "the offset does not carry the new pose back to the old one");
	}

	private static void TurnLetGoForGun()
	{
		float dropped = PlayerAnimator.HalfLife("TurnLeft", "Ground", false);
		float gun = PlayerAnimator.HalfLife("TurnRight", "Ground", true);
		// 0.06 is under half of 0.26, as the last check requires.
		SelfTest.Assert.Near(0.26f, dropped, 0.001f, "a turn ending without a gun changed");
		SelfTest.Assert.Near(0.06f, gun, 0.001f, "a turn dropped for a gun is not let go quickly");
		SelfTest.Assert.True(gun < dropped * 0.5f, "the gun case is not clearly quicker");
	}
}
