using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor.Player;
namespace Zalteno.Core.Debug.Tests;

public static class SwimTests {
	public static void Register(Suite suite) {
		// Swimming has to feel like swimming, and the hardest test of that is looking around:
		// while swimming forward, glancing down at the water is not a dive.
		suite.Test("a third-person look down at the surface does not sink the swimmer", SurfaceLookIsNoDive);
		suite.Test("looking well down while swimming forward dives", SteepLookDives);
		suite.Test("under water the stroke follows the look, up and down", UnderwaterFollowsLook);
		suite.Test("looking up at the surface or treading water does not climb", NoClimbAtTheSurface);
		suite.Test("a hard crawl is about 15 % faster and costs more than twice the stamina", SprintCrawl);
		suite.Test("the body pitches with the stroke, head down into a dive", BodyTilt);
		suite.Test("the real player body tips head-first into a dive", RealBodyTips);
		suite.Test("a wave crest lifts a surface swimmer; only a diver drifts up slowly", RidesTheSwell);
	}

	// ---- The look-aligned stroke --------------------------------------------------

	private static void SurfaceLookIsNoDive() {
		// The third-person camera aims a degree or two short of the straight ahead at
		// the surface, and the camera-relative stick adds a few degrees of its own.
		Assert.Equal(0f, PlayerController.SwimDive(1f, -0.34f, underwater: false),
				"20° down at the surface");
	}

	private static void SteepLookDives() {
		// -0.87 is about sin 60°; -0.34 is about sin 20°.
		float dive = PlayerController.SwimDive(1f, -0.87f, underwater: false);
		Assert.True(dive < -0.5f, $"60° down at the surface dives ({dive:0.00})");
		Assert.True(PlayerController.SwimDive(0.5f, -0.87f, underwater: false) > dive,
				"half forward dives less steeply");
	}

	private static void UnderwaterFollowsLook() {
		Assert.True(PlayerController.SwimDive(1f, -0.34f, underwater: true) < -0.1f,
				"20° down under water goes down");
		Assert.True(PlayerController.SwimDive(1f, 0.34f, underwater: true) > 0.1f,
				"20° up under water goes up");
		// A look about 6° up is still held level under water.
		Assert.Equal(0f, PlayerController.SwimDive(1f, 0.1f, underwater: true), "a level look keeps the depth");
		Assert.Equal(-1f, PlayerController.SwimDive(1f, -1f, underwater: true), "straight down is straight down");
	}

	private static void NoClimbAtTheSurface() {
		Assert.Equal(0f, PlayerController.SwimDive(1f, 0.9f, underwater: false), "looking up at the surface");
		Assert.Equal(0f, PlayerController.SwimDive(0f, -0.9f, underwater: true), "no forward, no dive");
		Assert.Equal(0f, PlayerController.SwimDive(-1f, -0.9f, underwater: true), "backing off does not dive");
	}

	// ---- Sprint-swimming ----------------------------------------------------------

	private static void SprintCrawl() {
		// Run (Shift) is the crawl.
		Assert.Near(1.15f, PlayerController.SwimSprintMultiplier, 1e-6f, "Run swims 15 % faster");
		Assert.True(PlayerController.SwimSprintMultiplier < 1.3f, "far less of a boost than running is on land");
		// A fresh instance, so the ratio is taken against the default drain.
		float drain = SelfTest.AutoFree(new PlayerVitals()).SwimStaminaDrain;
		Assert.True(PlayerController.SwimSprintStaminaDrain >= drain * 2, "a hard crawl drains at least twice the plain stroke");
	}

	// ---- The body pitches with the stroke -----------------------------------------

	private static void BodyTilt() {
		// SwimMaxTilt is in degrees, while SwimTiltFor answers in radians.
		float steep = Mathf.DegToRad(PlayerController.SwimMaxTilt);
		// Full forward speed into a dive: 45° down at the surface.
		Assert.Near(Mathf.DegToRad(-45f), PlayerController.SwimTiltFor(new Vector3(0, -1, -1)),
				0.0001f, "a 45° dive pitches the head 45° down");
		// Horizontal speed may lie on any axis. atan(0.5) is about 0.46 rad.
		Assert.True(PlayerController.SwimTiltFor(new Vector3(1f, 0.5f, 0)) > 0.3f,
				"swimming up and forward pitches the head up");
		// Straight down on the Crouch key is not a lean into a dive that is not there.
		Assert.Equal(0f, PlayerController.SwimTiltFor(new Vector3(0, -1.5f, 0)), "straight down on Crouch stays level");
		Assert.Equal(0f, PlayerController.SwimTiltFor(new Vector3(1.2f, 0f, 0)), "level swimming stays level");
		// A steep dive is capped at the steepest the body gets.
		Assert.Near(-steep, PlayerController.SwimTiltFor(new Vector3(0, -2f, 0.8f)), 1e-4f, "a steep dive is capped");
		// This is a steep angle, but the tilt must stay under 0.01 rad because forward speed is
		// tiny.
		Assert.True(Mathf.Abs(PlayerController.SwimTiltFor(new Vector3(0.1f, -0.5f, 0))) < 0.01f,
				"barely moving forward barely tilts");
	}

	// Runs in the running game so that the ragdoll, the IK chain and the rig's own
	// skin are real. 0.1 s frames so the head comes around in 20 frames.
	private static void RealBodyTips() {
		var host = SelfTest.Host;
		// Without a running game host there is no scene tree to load the player into, so the test
		// returns and passes.
		if (host == null) return;
		var player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn").Instantiate<PlayerController>();
		player.Simulated = false;
		host.AddChild(player);
		try {
			var skeleton = (Skeleton3D)player.FindChild("GeneralSkeleton", true, false);

			// World space: the controller is not rotated, so a bone's global pose
			// is already where the ragdoll and the IK chain work it out from.
			Vector3 Bone(int i) => skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(i).Origin;
			var head = skeleton.FindBone("Head");
			var hips = skeleton.FindBone("Hips");
			var toeBone = skeleton.FindBone("LeftToes");
			if (toeBone < 0) toeBone = skeleton.FindBone("LeftFoot");
			Vector3 heel = Bone(skeleton.FindBone("LeftFoot"));
			Vector3 toe = Bone(toeBone);
			Vector3 along = new Vector3(toe.X - heel.X, 0, toe.Z - heel.Z).Normalized();
			// With no toe bone, heel and toe are the same point. A toe straight above the heel
			// gives no horizontal span either. Normalizing a zero vector yields zero, so fall back
			// to Forward.
			if (toeBone == skeleton.FindBone("LeftFoot") || along.LengthSquared() < 0.5f) along = Vector3.Forward;

			Vector3 Neck() => Bone(head) - Bone(hips);
			var upright = Neck();

			// The state the tilt reads, set by reflection.
			typeof(PlayerController).GetProperty(nameof(PlayerController.Medium))
					.SetValue(player, PlayerController.MovementMedium.Water);
			// One forward and one down is a 45° dive along the body's facing.
			player.Velocity = along * 1f + Vector3.Down * 1f;
			for (int i = 0; i < 20; i++) player.UpdateSwimTilt(0.1f);
			var down = Neck();
			// The head must gain at least half the neck length along the facing. For a 0.6 m
			// hips-to-head span, that is 0.3 m.
			Assert.True(down.Dot(along) > upright.Dot(along) + upright.Length() * 0.5f,
					$"the head goes forward over the hips (along facing {upright.Dot(along):0.00} -> {down.Dot(along):0.00} m)");
			// The head must drop below 80 % of its upright height above the hips.
			Assert.True(down.Y < upright.Y * 0.8f, $"and down ({upright.Y:0.00} -> {down.Y:0.00} m)");

			// And back up when the dive does.
			player.Velocity = along * 1f + Vector3.Up * 1f;
			// This runs twice the frames of the dive because the head swings from down, past
			// level, to back.
			for (int i = 0; i < 40; i++) player.UpdateSwimTilt(0.1f);
			Assert.True(Neck().Dot(along) < upright.Dot(along) - upright.Length() * 0.5f, "climbing tips the head back");
		} finally {
			// Freed in finally so that a failed assertion does not leave a player in the host.
			player.QueueFree();
		}
	}

	// ---- Riding the waves ---------------------------------------------------------

	private static void RidesTheSwell() {
		// A surface swimmer follows the water: the crest lifts them.
		float crest = PlayerController.SwimRiseTarget(error: 1f, surfaceRise: 1.2f, diving: false,
				stiffness: 4f, maxSpeed: 1.6f);
		Assert.True(crest > 2.5f, $"the swimmer rises with the wave ({crest:0.00} m/s)");
		// With the first argument at zero, the result is exactly the wave's value.
		Assert.Near(1.2f, PlayerController.SwimRiseTarget(0f, 1.2f, false, 4f, 1.6f), 1e-5f,
			"on the float line they move with the surface");
		// A diver still comes up, but slowly.
		Assert.Near(0.35f, PlayerController.SwimRiseTarget(error: 3f, surfaceRise: 0f, diving: true,
			stiffness: 4f, maxSpeed: 1.6f), 1e-5f, "a diver 3 m down drifts up slowly");
	}
}
