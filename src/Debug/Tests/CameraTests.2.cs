/*
 * Registers self-test checks with a SelfTest.Suite and runs them either against live scene
 * instances or against pure helpers. The camera tests instantiate the player camera scene, and
 * usually a player scene, under SelfTest.Host. They point the camera at the player through
 * TargetPath and drive mode switches, look angles and frame callbacks by hand. They then read back
 * skeleton poses, mesh shadow settings and world positions. These tests add their nodes to the
 * host before the try block and queue them for deletion in finally, while the panorama tests call
 * PanoramaStitcher directly on synthetic images and byte buffers with no scene tree.
 */
using Godot;

namespace Zalteno.Core.Debug.Tests;

using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

public static class CameraTests
{
	/// <summary>
	/// Every camera test instantiates a fresh camera from this scene, so no camera state carries
	/// over from one test to the next.
	/// </summary>
	private const string ScenePath = "res://Scenes/Player/PlayerCamera.tscn";

	/// <summary>
	/// Each entry pairs a description with a parameterless method for the suite to run.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("the boom stops at terrain, trunks, walls and salvage", ArmStopsAtObstacles);
		suite.Test("the boom does not stop at mobs, players or ragdolls", ArmIgnoresBodies);
		suite.Test("first person keeps the whole body, head included, and arms visible", FirstPersonVisualsKeepArms);
		suite.Test("first person female character keeps the head and arms visible", FirstPersonFemaleCharacter);
		suite.Test("first person weapon equipping keeps weapon visible", FirstPersonWeaponVisible);
		suite.Test("first person aiming aligns camera with firearm sight", FirstPersonAimAlignsWithSight);
		suite.Test("first person rifle aiming aligns camera with red dot sight", FirstPersonRifleAimAlignsWithSight);
		suite.Test("third person aiming aligns camera with firearm sight", ThirdPersonAimAlignsWithSight);
		suite.Test("switching back to third person restores head and original mesh settings", ThirdPersonRestoresVisuals);
		suite.Test("first person fast movement keeps body stationary", FirstPersonFastMovementKeepsBodyStationary);
		suite.Test("first person look up and down keeps body clear and upright", FirstPersonPitchLookKeepsBodyClear);
		suite.Test("first person when not aiming keeps body clear and upright", FirstPersonWhenNotAimingKeepsBodyClear);
		suite.Test("panorama 360 ray mapping maps cardinal directions correctly", PanoramaRayMappingCardinalDirections);
		suite.Test("panorama 360 stitches 6 faces into 2:1 equirectangular image", PanoramaStitcherEquirectangular);
		suite.Test("panorama 360 XMP injection produces valid PNG with Photosphere metadata", PanoramaXmpInjection);
	}

	/// <summary>
	/// Each assertion isolates one bit of the spring arm's collision mask with a bitwise AND, and a
	/// nonzero result means the arm's ray stops at bodies on that layer. For example, 128 is bit 7,
	/// which is layer 8 in Godot's one-based layer numbering.
	/// </summary>
	private static void ArmStopsAtObstacles() => WithArm(mask =>
	{
		SelfTest.Assert.True((mask & 1u) != 0, "the camera goes through the ground");
		SelfTest.Assert.True((mask & 128u) != 0, "the camera goes behind tree trunks");
		SelfTest.Assert.True((mask & 64u) != 0, "the camera goes through built walls");
		SelfTest.Assert.True((mask & 256u) != 0, "the camera goes inside salvage piles");
		SelfTest.Assert.True((mask & 4096u) != 0, "the camera goes through window glass");
	});

	/// <summary>
	/// These are the inverse of the obstacle checks: the bits must be clear so the arm passes
	/// through these bodies. A mask with value 8 set would make (mask &amp; 8u) equal 8 and fail
	/// the mob check.
	/// </summary>
	private static void ArmIgnoresBodies() => WithArm(mask =>
	{
		SelfTest.Assert.True((mask & 2u) == 0, "the boom collides with the player it follows");
		SelfTest.Assert.True((mask & 8u) == 0, "the view would lurch in whenever a mob walks behind");
		SelfTest.Assert.True((mask & 4u) == 0, "the boom collides with ragdoll bones");
	});

	/// <summary>
	/// Instantiates the camera, passes the spring arm's CollisionMask to check, and frees the
	/// camera afterwards. The mask is read right after AddChild, so it is whatever value the arm
	/// holds once the camera has entered the tree.
	/// </summary>
	private static void WithArm(System.Action<uint> check)
	{
		Node? host = SelfTest.Host;
		// Without a host there is no tree to add nodes to, so the test returns without running any
		// assertion.
		if (host == null)
			return;
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		// The flag is set before AddChild, because Godot runs _Ready when the node enters the
		// tree, and the value must already be in place by then.
		camera.CaptureMouseOnReady = false;
		host.AddChild(camera);
		try
		{
			// The path is relative to the camera root. GetNodeOrNull returns null rather than
			// erroring when the layout differs, which lets the assertion report the problem.
			SpringArm3D? arm = camera.GetNodeOrNull<SpringArm3D>("Pitch/SpringArm3D");
			SelfTest.Assert.True(arm != null, "the camera scene has no spring arm");
			check(arm!.CollisionMask);
		}
		finally
		{
			// The camera is freed in finally so it is queued even when check or an assertion
			// throws; Godot defers the actual deletion to the end of the frame.
			camera.QueueFree();
		}
	}

	/// <summary>
	/// Checks that switching to first person from the closest boom distance leaves the head and
	/// neck at full scale. It also checks that the body and eye meshes keep rendering rather than
	/// becoming shadow-only.
	/// </summary>
	private static void FirstPersonVisualsKeepArms()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		// Both nodes are added under the host before the camera receives its target, so
		// player.GetPath() returns a path the camera can resolve inside the tree.
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			// Pulls the boom to its minimum before switching, so first person is entered from the
			// nearest third-person distance.
			camera.SetDistance(camera.MinDistance);
			camera.SetFirstPerson(true);
			SelfTest.Assert.True(camera.IsFirstPerson, "camera failed to switch to first person");
			SelfTest.Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");

			// FindChild with recursive true and owned false searches the whole subtree, including
			// nodes that have no scene owner.
			Skeleton3D? skeleton = player.FindChild("GeneralSkeleton", true, false) as Skeleton3D;
			SelfTest.Assert.True(skeleton != null, "player has no GeneralSkeleton");

			// FindBone returns -1 for a missing bone name, so this index check has to pass before
			// the pose scale is read.
			int headIdx = skeleton.FindBone("Head");
			SelfTest.Assert.True(headIdx >= 0, "skeleton has no Head bone");
			// An exact Vector3.One scale shows the head was not shrunk away; any reduced scale
			// such as (0.001, 0.001, 0.001) fails this equality.
			var headScale = skeleton.GetBonePoseScale(headIdx);
			SelfTest.Assert.Equal(Vector3.One, headScale, "the head is never removed in first person");

			int neckIdx = skeleton.FindBone("Neck");
			SelfTest.Assert.True(neckIdx >= 0, "skeleton has no Neck bone");
			var neckScale = skeleton.GetBonePoseScale(neckIdx);
			SelfTest.Assert.Equal(Vector3.One, neckScale, "the neck is never removed in first person");

			MeshInstance3D? body = player.FindChild("PlayerMale", true, false) as MeshInstance3D;
			SelfTest.Assert.True(body != null, "player has no PlayerMale body mesh");
			// ShadowCastingSetting.On means the mesh both renders and casts shadows. ShadowsOnly
			// would hide the mesh from the camera while keeping its shadow.
			SelfTest.Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, body.CastShadow,
				"body mesh should remain visible in first person");

			MeshInstance3D? eyes = player.FindChild("PlayerMaleEyes", true, false) as MeshInstance3D;
			SelfTest.Assert.True(eyes != null, "player has no PlayerMaleEyes mesh");
			// Only ShadowsOnly counts as hidden here, so either On or Off passes for the eyes.
			SelfTest.Assert.True(eyes.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
				"the eyes are not hidden in first person");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Verifies that a pistol equipped in first person is instantiated as HeldWeapon and is
	/// visible, and that none of its meshes is shadow-only.
	/// </summary>
	private static void FirstPersonWeaponVisible()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);

			// Equipping happens after SetFirstPerson, so the test covers a weapon spawned while
			// the first-person visuals are already applied.
			player.UpdateHeldWeapon(new ItemStack("kloc7", Owner: 1, Condition: 1f, Ammo: 17));
			// owned false matters here: a node created at runtime has no scene owner, and
			// FindChild with owned true would skip it.
			Node3D? weapon = player.FindChild("HeldWeapon", true, false) as Node3D;
			SelfTest.Assert.True(weapon != null, "held weapon was not instantiated");
			SelfTest.Assert.True(weapon.Visible, "held weapon should be visible in first person");

			// The pattern "*" with type "MeshInstance3D" collects every mesh at any depth under
			// the weapon, and the is-check narrows each Node result.
			foreach (Node node in weapon.FindChildren("*", "MeshInstance3D", true, false))
			{
				if (node is MeshInstance3D mesh)
					SelfTest.Assert.True(mesh.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
						"weapon mesh should not be ShadowsOnly");
			}
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Checks that the first-person aim point equals the weapon's sight offset in world space,
	/// pushed back along the camera's +Z axis by the hold's eye relief.
	/// </summary>
	private static void FirstPersonAimAlignsWithSight()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			player.UpdateHeldWeapon(new ItemStack("kloc7", Owner: 1, Condition: 1f, Ammo: 17));
			
			// The same camera basis feeds both the aim query and the expected value, so both use
			// identical view axes.
			Basis basis = camera.GlobalTransform.Basis;
			Vector3? aimPos = player.GetFirstPersonAimPosition(basis);
			
			SelfTest.Assert.True(aimPos.HasValue, "GetFirstPersonAimPosition should return a valid position when holding firearm");
			
			Node3D? weapon = player.FindChild("HeldWeapon", true, false) as Node3D;
			SelfTest.Assert.True(weapon != null, "weapon should exist");
			
			// SightOffset and EyeRelief are taken from player.Hold, the hold data the pistol aim
			// point is expected to match.
			var sightOffset = player.Hold.SightOffset;
			var relief = player.Hold.EyeRelief;
			// weapon.GlobalTransform * sightOffset turns the weapon-local offset into a world
			// point. basis.Z is the camera's backward axis in Godot, so a relief of 0.08 puts the
			// expected point 8 cm behind the sight, toward the viewer.
			var expected = weapon.GlobalTransform * sightOffset + basis.Z * relief;
			
			// The 1 mm tolerance on each axis absorbs float rounding between two evaluations of
			// the same formula.
			SelfTest.Assert.Near(expected.X, aimPos.Value.X, 0.001f, "aim camera position X should match sight + relief");
			SelfTest.Assert.Near(expected.Y, aimPos.Value.Y, 0.001f, "aim camera position Y should match sight + relief");
			SelfTest.Assert.Near(expected.Z, aimPos.Value.Z, 0.001f, "aim camera position Z should match sight + relief");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Enters first person and then leaves it. It checks that the camera and the player both report
	/// third person again, with the head, neck and eye mesh back at their full settings.
	/// </summary>
	private static void ThirdPersonRestoresVisuals()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			SelfTest.Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");

			camera.SetFirstPerson(false);
			// Both flags must clear: the camera's own mode and the player's first-person visual
			// state.
			SelfTest.Assert.True(!camera.IsFirstPerson, "camera should no longer be in first person");
			SelfTest.Assert.True(!player.IsFirstPersonVisuals, "player should no longer be in first person visual mode");

			Skeleton3D skeleton = (Skeleton3D)player.FindChild("GeneralSkeleton", true, false)!;
			int headIdx = skeleton.FindBone("Head");
			var headScale = skeleton.GetBonePoseScale(headIdx);
			SelfTest.Assert.Equal(Vector3.One, headScale, "head bone scale should be restored to (1,1,1)");

			int neckIdx = skeleton.FindBone("Neck");
			var neckScale = skeleton.GetBonePoseScale(neckIdx);
			SelfTest.Assert.Equal(Vector3.One, neckScale, "neck bone scale should be restored to (1,1,1)");

			MeshInstance3D eyes = (MeshInstance3D)player.FindChild("PlayerMaleEyes", true, false)!;
			// The first-person check only rules out ShadowsOnly, but this restore check requires
			// exactly On.
			SelfTest.Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, eyes.CastShadow,
				"eyes mesh should have original shadow setting restored");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Runs the same checks as the male first-person test against the female scene, whose body and
	/// eye meshes carry their own node names.
	/// </summary>
	private static void FirstPersonFemaleCharacter()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		// The female scene instantiates as the same PlayerController type, so every camera and
		// skeleton call matches the male tests.
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/PlayerFemale.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			SelfTest.Assert.True(camera.IsFirstPerson, "camera failed to switch to first person");
			SelfTest.Assert.True(player.IsFirstPersonVisuals, "female player should be in first person visual mode");

			Skeleton3D? skeleton = player.FindChild("GeneralSkeleton", true, false) as Skeleton3D;
			SelfTest.Assert.True(skeleton != null, "female player has no GeneralSkeleton");

			int headIdx = skeleton.FindBone("Head");
			SelfTest.Assert.True(headIdx >= 0, "female skeleton has no Head bone");
			var headScale = skeleton.GetBonePoseScale(headIdx);
			SelfTest.Assert.Equal(Vector3.One, headScale, "the female head is never removed in first person");

			int neckIdx = skeleton.FindBone("Neck");
			SelfTest.Assert.True(neckIdx >= 0, "female skeleton has no Neck bone");
			var neckScale = skeleton.GetBonePoseScale(neckIdx);
			SelfTest.Assert.Equal(Vector3.One, neckScale, "the female neck is never removed in first person");

			MeshInstance3D? body = player.FindChild("PlayerFemale", true, false) as MeshInstance3D;
			SelfTest.Assert.True(body != null, "female player has no PlayerFemale body mesh");
			SelfTest.Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, body.CastShadow,
				"female body mesh should remain visible in first person");

			MeshInstance3D? eyes = player.FindChild("PlayerFemaleEyes", true, false) as MeshInstance3D;
			SelfTest.Assert.True(eyes != null, "female player has no PlayerFemaleEyes mesh");
			SelfTest.Assert.True(eyes.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
				"the female eyes are not hidden in first person");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// This rifle variant takes the expected point from the Sight marker node on the model rather
	/// than from the hold's SightOffset. Its eye relief may come from the sight spec instead of the
	/// hold.
	/// </summary>
	private static void FirstPersonRifleAimAlignsWithSight()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			// ark24 is the item whose model is expected to carry the Sight marker searched for
			// below.
			player.UpdateHeldWeapon(new ItemStack("ark24", Owner: 1, Condition: 1f, Ammo: 30));

			Basis basis = camera.GlobalTransform.Basis;
			Vector3? aimPos = player.GetFirstPersonAimPosition(basis);

			SelfTest.Assert.True(aimPos.HasValue,
				"GetFirstPersonAimPosition should return a valid position when holding rifle");

			Node3D? weapon = player.FindChild("HeldWeapon", true, false) as Node3D;
			SelfTest.Assert.True(weapon != null, "rifle should exist");

			// The optic is where the aperture sits — the Sight marker on it.
			Node3D? sight = weapon.FindChild("Sight", true, false) as Node3D;
			// Searching from the weapon node keeps the lookup inside the rifle model.
			SelfTest.Assert.True(sight != null, "the rifle model should carry a Sight marker on the optic");

			Vector3 sightPoint = sight.GlobalPosition;
			// Uses the sight's own eye relief when a sight exists and its relief is positive, and
			// falls back to the hold's relief when the sight is null or zero. For example,
			// Sight.EyeRelief 0 with Hold.EyeRelief 0.1 yields 0.1.
			float relief = player.Sight is { EyeRelief: > 0 } spec ? spec.EyeRelief : player.Hold.EyeRelief;
			var expected = sightPoint + basis.Z * relief;

			SelfTest.Assert.Near(expected.X, aimPos.Value.X, 0.001f, "rifle aim camera position X should match sight + relief");
			SelfTest.Assert.Near(expected.Y, aimPos.Value.Y, 0.001f, "rifle aim camera position Y should match sight + relief");
			SelfTest.Assert.Near(expected.Z, aimPos.Value.Z, 0.001f, "rifle aim camera position Z should match sight + relief");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Drives first person through look input and then a simulated sprint. It asserts instant angle
	/// updates, model yaw following the camera, the camera on the head's eye line and ahead of the
	/// chest and head, and head and neck at full scale throughout.
	/// </summary>
	private static void FirstPersonFastMovementKeepsBodyStationary()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			SelfTest.Assert.True(camera.IsFirstPerson, "camera failed to switch to first person");
			SelfTest.Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");
			// Pins the forward eye offset, because the eye-line check below scales this same
			// value.
			SelfTest.Assert.Equal<float>(0.22f, camera.FirstPersonEyeForwardOffset,
				"first person forward eye offset should be 0.22m");

			Skeleton3D skeleton = (Skeleton3D)player.FindChild("GeneralSkeleton", true, false)!;
			SelfTest.Assert.True(skeleton != null, "skeleton found");

			int headIdx = skeleton.FindBone("Head");
			int neckIdx = skeleton.FindBone("Neck");
			SelfTest.Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "the head is never removed");
			SelfTest.Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckIdx), "the neck is never removed");

			// Simulate a mouse look (left/right and up/down)
			float targetYaw = Mathf.DegToRad(45f);
			float targetPitch = Mathf.DegToRad(-10f);
			// Sets 45° yaw and -10° pitch, then runs one 16 ms camera frame. The angles must match
			// within 0.001 rad, so any smoothing that leaves part of the turn for later frames
			// fails.
			camera.SetAngles(targetYaw, targetPitch);

			// Process the camera once to apply the new angles
			((Node)camera)._Process(0.016);

			// Assert camera snapped immediately
			SelfTest.Assert.Near(targetYaw, camera.Yaw, 0.001f, "camera yaw should update instantly without lag in first person");
			SelfTest.Assert.Near(targetPitch, camera.Pitch, 0.001f, "camera pitch should update instantly without lag in first person");

			// Check the player model follows the camera yaw instantly too
			((Node)player)._Process(0.016);
			// ModelYaw is read only after the player's frame callback has run once with the new
			// camera angles.
			SelfTest.Assert.Near(targetYaw, player.ModelYaw, 0.001f, "player model yaw should match camera yaw in first person");

			// The camera holds at the head's own eye line, pulled forward along the
			// view only — no lateral drift from the skeletal shoulders.
			Basis viewBasis = new Basis(Vector3.Up, camera.Yaw) * new Basis(Vector3.Right, camera.Pitch);
			// The eye position is queried with 0.65 of the camera's forward offset, and the camera
			// is then required to lie on the view ray from that point.
			Vector3? eye = player.GetFirstPersonEyePosition(viewBasis, camera.FirstPersonEyeForwardOffset * 0.65f);
			SelfTest.Assert.True(eye.HasValue, "player.GetFirstPersonEyePosition must return a valid position");
			Vector3 viewDir = -viewBasis.Z;
			Vector3 fromEye = camera.GlobalPosition - eye!.Value;
			// Removes the along-view part of fromEye, leaving only sideways drift. For example,
			// fromEye (0.01, 0, -0.2) with viewDir (0, 0, -1) gives a dot product of 0.2 and a
			// lateral vector of (0.01, 0, 0), whose length of 0.01 already fails the strict < 0.01
			// test.
			Vector3 lateral = fromEye - viewDir * fromEye.Dot(viewDir);
			SelfTest.Assert.True(lateral.Length() < 0.01f,
				$"the camera drifted {lateral.Length():0.000} m off the head's eye line");
			// Allows 1 cm of rounding behind the eye; a larger negative projection means the
			// camera sits back inside the head.
			SelfTest.Assert.True(fromEye.Dot(viewDir) >= -0.01f,
				"the camera is behind the head's eye instead of ahead of it");

			// The weapon and body visibility checks run here, with the pistol in hand, before the
			// sprint starts.
			player.UpdateHeldWeapon(new ItemStack("kloc7", Owner: 1, Condition: 1f, Ammo: 17));
			Node3D? weapon = player.FindChild("HeldWeapon", true, false) as Node3D;
			SelfTest.Assert.True(weapon != null, "held pistol was not instantiated");
			SelfTest.Assert.True(weapon.Visible, "weapon should be visible in first person");

			MeshInstance3D? body = player.FindChild("PlayerMale", true, false) as MeshInstance3D;
			SelfTest.Assert.True(body != null, "body mesh should exist");
			SelfTest.Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, body.CastShadow,
				"body mesh should remain visible in first person");

			// Simulate sprinting — set velocity and process physics & tick animations
			player.Velocity = new Vector3(0f, 0f, -7.2f); // Fast running
			for (int i = 0; i < 20; i++)
			{
				((Node)player)._PhysicsProcess(0.016);
				// The lookup repeats on every iteration, and the null-conditional call skips the
				// animator tick when no PlayerAnimator node is found.
				var animator = player.FindChild("PlayerAnimator", true, false) as PlayerAnimator;
				animator?._PhysicsProcess(0.016);
			}
			((Node)player)._Process(0.016);
			((Node)camera)._Process(0.016);

			// spineIdx holds the Chest bone index here. Multiplying the bone's skeleton-space
			// origin by skeleton.GlobalTransform gives the chest in world space.
			int spineIdx = skeleton.FindBone("Chest");
			var chestTransform = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(spineIdx).Origin;
			
			// Camera must be ahead of chest by > 0.05m to prevent back face culling/clipping
			Vector3 forwardDirHoriz = new Vector3(-viewBasis.Z.X, 0f, -viewBasis.Z.Z);
			// Dropping Y and renormalizing measures distance ahead on the ground plane only, so
			// pitch does not shrink it. At -10° pitch the flattened vector has length cos 10° ≈
			// 0.985 before normalizing.
			Vector3 forwardHorizNorm = forwardDirHoriz.Normalized();
			Vector3 diff = camera.GlobalPosition - chestTransform;
			SelfTest.Assert.True(diff.Dot(forwardHorizNorm) > 0.05f,
				"camera must remain in front of the chest during fast movement to prevent body clipping");

			// The head needs its full global pose, basis and origin, unlike the chest, where only
			// the origin is used.
			int headBoneIdx = skeleton.FindBone("Head");
			var headBoneGlobal = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(headBoneIdx);
			
			Vector3 headPosition = headBoneGlobal.Origin;
			// The eye sits lifted along the head's own up axis.
			Vector3 headUp = headBoneGlobal.Basis.Y;
			// The eye point is lifted along the head bone's own up axis by FirstPersonEyeLift, so
			// it follows the head when the head tilts.
			Vector3 headEyePos = headPosition + headUp.Normalized() * camera.FirstPersonEyeLift;
			
			// Camera must be decisively in front of eyes along the current view ray
			// and not behind / within head volume boundary.
			diff = camera.GlobalPosition - headEyePos;
			var cam = camera.GlobalTransform;
			// Negating every component of the camera basis Z gives the full forward view vector,
			// pitch included, unlike the flattened vector used for the chest.
			Vector3 viewForward = new Vector3(-cam.Basis.Z.X, -cam.Basis.Z.Y, -cam.Basis.Z.Z);
			float distAhead = diff.Dot(viewForward);
			// After the sprint, the camera must sit at least 17 cm ahead of the lifted eye along
			// the view.
			SelfTest.Assert.True(distAhead >= 0.17f,
				$"the camera is only {distAhead:0.000} m ahead of the head along the view; the head is in the lens");

			// Verify head is NOT squashed (it belongs to the body and stays whole)
			SelfTest.Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "the head stays whole during sprint");
			SelfTest.Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckIdx), "the neck stays whole during sprint");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Pitches the view 70° each way from level with a pistol in hand, and checks both times that
	/// the camera stays more than 5 cm ahead of the chest horizontally.
	/// </summary>
	private static void FirstPersonPitchLookKeepsBodyClear()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);
			player.UpdateHeldWeapon(new ItemStack("kloc7", Owner: 1, Condition: 1f, Ammo: 17));

			Skeleton3D skeleton = (Skeleton3D)player.FindChild("GeneralSkeleton", true, false)!;
			SelfTest.Assert.True(skeleton != null, "skeleton found");

			int spineIdx = skeleton.FindBone("Spine");
			int chestIdx = skeleton.FindBone("Chest");

			// Test looking down
			float pitchDown = Mathf.DegToRad(-70f);
			// Each pose is applied by one player frame, one animator physics tick and one camera
			// frame, in that order, before the chest and camera positions are read.
			camera.SetAngles(0f, pitchDown);
			((Node)player)._Process(0.016);
			// The animator is looked up once and reused for both pitches. The as-cast yields null
			// when the node is missing or of another type, and the ?. call then skips the tick.
			var animatorNode = player.FindChild("PlayerAnimator", true, false);
			(animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
			((Node)camera)._Process(0.016);

			// Assert the camera stays ahead of the chest
			var chestDownPos = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
			var viewBasisDown = new Basis(Vector3.Up, camera.Yaw) * new Basis(Vector3.Right, camera.Pitch);
			// At 70° pitch the flattened forward vector still has length cos 70° ≈ 0.34, so
			// Normalized gives a usable horizontal unit vector.
			Vector3 horizDirDown = new Vector3(-viewBasisDown.Z.X, 0f, -viewBasisDown.Z.Z).Normalized();
			
			SelfTest.Assert.True((camera.GlobalPosition - chestDownPos).Dot(horizDirDown) > 0.05f,
				"camera must remain ahead of chest when looking down");

			// Test looking up
			float pitchUp = Mathf.DegToRad(70f);
			camera.SetAngles(0f, pitchUp);
			((Node)player)._Process(0.016);
			(animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
			((Node)camera)._Process(0.016);

			// The chest is read again after the new pose, because its world position may have
			// changed.
			var chestUpPos = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
			var viewBasisUp = new Basis(Vector3.Up, camera.Yaw) * new Basis(Vector3.Right, camera.Pitch);
			Vector3 horizDirUp = new Vector3(-viewBasisUp.Z.X, 0f, -viewBasisUp.Z.Z).Normalized();
			
			SelfTest.Assert.True((camera.GlobalPosition - chestUpPos).Dot(horizDirUp) > 0.05f,
				"camera must remain clear of chest when looking up");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Checks a barehanded pose and then a hip-held pistol pose while pitched. It asserts no spine
	/// or upper chest bend and the camera above and ahead of the chest. When the pistol has a Sight
	/// marker, it also checks the camera stays well away from the optic.
	/// </summary>
	private static void FirstPersonWhenNotAimingKeepsBodyClear()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			camera.SetFirstPerson(true);

			Skeleton3D skeleton = (Skeleton3D)player.FindChild("GeneralSkeleton", true, false)!;
			SelfTest.Assert.True(skeleton != null, "skeleton found");

			int spineIdx = skeleton.FindBone("Spine");
			int chestIdx = skeleton.FindBone("Chest");
			int upperChestIdx = skeleton.FindBone("UpperChest");

			// Barehanded, restore idle stance
			player.UpdateHeldWeapon(null);
			var animatorNode = player.FindChild("PlayerAnimator", true, false);

			float lookUpPitch = Mathf.DegToRad(-70f);
			camera.SetAngles(0f, lookUpPitch);
			((Node)player)._Process(0.016);
			(animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
			((Node)camera)._Process(0.016);

			// Spine bend must be completely cleared (0)
			var spinePoseRot = skeleton.GetBonePoseRotation(spineIdx);
			// Pose rotation is a quaternion, and X, Y and Z all near 0 means an identity rotation
			// with W ±1. That is, the bone's local pose carries no bend at all.
			SelfTest.Assert.Near(0f, spinePoseRot.X, 0.001f, "lumbar spine must not bend when barehanded");
			SelfTest.Assert.Near(0f, spinePoseRot.Y, 0.001f, "lumbar spine must not bend when barehanded");
			SelfTest.Assert.Near(0f, spinePoseRot.Z, 0.001f, "lumbar spine must not bend when barehanded");

			// FindBone returns -1 when the bone is missing, so skeletons without an UpperChest
			// skip this check; only the X component is checked for that bone.
			if (upperChestIdx >= 0)
			{
				var upperChestPoseRot = skeleton.GetBonePoseRotation(upperChestIdx);
				// Barehanded, upper chest must NOT be contorted
				SelfTest.Assert.Near(0f, upperChestPoseRot.X, 0.001f, "upper chest must not be contorted when barehanded");
			}

			// Check camera is clear of chest bone
			var chestGlobal = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
			// The camera must be more than 35 cm above the chest bone in world height.
			SelfTest.Assert.True(camera.GlobalPosition.Y > chestGlobal.Y + 0.35f,
				"camera must remain at true eye height above chest when barehanded");
			// horizDir is computed once from this pose and reused for the hip-held checks, since
			// SetAngles below restores the same yaw and pitch.
			var viewBasis = new Basis(Vector3.Up, camera.Yaw) * new Basis(Vector3.Right, camera.Pitch);
			Vector3 horizDir = new Vector3(-viewBasis.Z.X, 0f, -viewBasis.Z.Z).Normalized();
			SelfTest.Assert.True((camera.GlobalPosition - chestGlobal).Dot(horizDir) > 0.05f,
				"camera must remain ahead of chest when barehanded");

			// Simulate holding a firearm at hip/low ready
			player.UpdateHeldWeapon(new ItemStack("kloc7", Owner: 1, Condition: 1f, Ammo: 17));
			// Remote aim false, with the same pitch, puts the player in the not-aiming state while
			// holding the firearm.
			player.ApplyRemoteAim(false, lookUpPitch);
			camera.SetAngles(0f, lookUpPitch);
			((Node)player)._Process(0.016);
			(animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
			((Node)camera)._Process(0.016);

			// Spine and Chest must be clear
			spinePoseRot = skeleton.GetBonePoseRotation(spineIdx);
			SelfTest.Assert.Near(0f, spinePoseRot.X, 0.001f, "lumbar spine must not bend when hip firing");

			var chestGlobal2 = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
			SelfTest.Assert.True((camera.GlobalPosition - chestGlobal2).Dot(horizDir) > 0.05f,
				"camera must remain ahead of chest when holding weapon at hip");
			SelfTest.Assert.True(camera.GlobalPosition.Y > chestGlobal2.Y + 0.35f,
				"camera must remain at eye level when holding weapon at hip");
				
			// Camera must NOT drop to optic height when not aiming
			Node3D? hipSight = player.HeldWeaponInstance?.FindChild("Sight", true, false) as Node3D;
			// This check is skipped when there is no weapon instance or no Sight marker. Otherwise
			// the camera must be more than 15 cm from the optic, which rules out the sight-aligned
			// position.
			if (hipSight != null)
			{
				// Since non-aiming first person is at true eye view, the camera is NOT sight-aligned
				SelfTest.Assert.True(camera.GlobalPosition.DistanceTo(hipSight.GlobalPosition) > 0.15f,
					"camera must remain at hip eye view, not zoomed into optic when not aiming");
			}
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}

	/// <summary>
	/// Third-person aim with a rifle and all lags at zero: one frame must fully blend into aim,
	/// collapse the boom, put the camera on the first-person sight point and narrow the FOV by the
	/// sight's zoom. Releasing aim must blend back out within one camera frame.
	/// </summary>
	private static void ThirdPersonAimAlignsWithSight()
	{
		Node? host = SelfTest.Host;
		if (host == null)
			return;
		PlayerController player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn")
			.Instantiate<PlayerController>();
		ThirdPersonCamera camera = ResourceLoader.Load<PackedScene>(ScenePath)
			.Instantiate<ThirdPersonCamera>();
		camera.CaptureMouseOnReady = false;
		// Zero lag is set before the camera enters the tree, so a single 16 ms frame reaches each
		// target instead of easing toward it.
		camera.AimLag = 0f;
		camera.ZoomLag = 0f;
		camera.SideOffsetLag = 0f;
		camera.FollowLag = 0f;
		host.AddChild(player);
		host.AddChild(camera);

		try
		{
			camera.TargetPath = player.GetPath();
			// The third-person mode is set explicitly, so the test does not depend on the scene's
			// starting mode.
			camera.SetFirstPerson(false); // Third-person
			SelfTest.Assert.True(!camera.IsFirstPerson, "camera should be in third person mode");

			player.UpdateHeldWeapon(new ItemStack("ark24", Owner: 1, Condition: 1f, Ammo: 30));
			// Sets aiming with zero pitch; exactly one player frame and then one camera frame
			// follow before the checks.
			player.ApplyRemoteAim(true, 0f);

			((Node)player)._Process(0.016);
			((Node)camera)._Process(0.016);

			// Assert AimBlend is 1.0 and arm reach collapses to 0
			SelfTest.Assert.True(camera.AimBlend > 0.99f, "camera aim blend should be 1.0 when aiming");
			// An ArmReach near 0 means the spring arm no longer holds the camera back from the aim
			// point.
			SelfTest.Assert.Near(0f, camera.ArmReach, 0.01f, "arm reach must collapse to 0 when aiming with firearm");

			// Assert camera transform aligns with first-person sight
			Basis viewBasis = camera.GlobalTransform.Basis;
			// The camera's own basis after the frame is the view used for the query, so the camera
			// is compared with where first person would place it for that same view.
			Vector3? aimPos = player.GetFirstPersonAimPosition(viewBasis);
			SelfTest.Assert.True(aimPos != null, "aim position must exist");
			SelfTest.Assert.Near(aimPos.Value.X, camera.GlobalPosition.X, 0.01f, "camera X should align with sight line");
			SelfTest.Assert.Near(aimPos.Value.Y, camera.GlobalPosition.Y, 0.01f, "camera Y should align with sight line");
			SelfTest.Assert.Near(aimPos.Value.Z, camera.GlobalPosition.Z, 0.01f, "camera Z should align with sight line");

			// Assert FOV matches weapon zoom
			float halfFovRad = Mathf.DegToRad(camera.BaseFov) * 0.5f;
			// Zoom divides the tangent of the half angle, not the angle itself. For example, with
			// BaseFov 70 and Zoom 2: tan 35° ≈ 0.700, halved to 0.350, atan ≈ 19.3°, doubled ≈
			// 38.6°.
			float expectedFov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(halfFovRad) / player.Sight!.Zoom));
			SelfTest.Assert.Near(expectedFov, camera.Camera.Fov, 0.05f,
				"third person FOV should zoom by sight magnification");

			// Check restoration
			player.ApplyRemoteAim(false, 0f);
			((Node)camera)._Process(0.016);
			// Only one camera frame runs after release, with no player frame in between, and
			// AimBlend must already be below 0.01.
			SelfTest.Assert.True(camera.AimBlend < 0.01f, "aim blend should return to 0 when released");
		}
		finally
		{
			camera.QueueFree();
			player.QueueFree();
		}
	}
	
	/// <summary>
	/// Feeds the six axis-aligned unit rays to MapRayToFace and expects face indices 0 to 5 in
	/// front, back, right, left, up, down order. The face-local coordinates uf and vf must be 0,
	/// the face center, for each ray.
	/// </summary>
	private static void PanoramaRayMappingCardinalDirections()
	{
		// Test center directions of cube faces
		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 0f, -1f, out int fFront, out float ufFront, out float vfFront);
		SelfTest.Assert.Equal(0, fFront, "Front ray must map to FaceFront");
		SelfTest.Assert.Near(0f, ufFront, 0.001f, "Front ray uf must be 0");
		SelfTest.Assert.Near(0f, vfFront, 0.001f, "Front ray vf must be 0");

		// +Z is opposite Godot's -Z forward, so this ray must land on the back face, index 1.
		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 0f, 1f, out int fBack, out float ufBack, out float vfBack);
		SelfTest.Assert.Equal(1, fBack, "Back ray must map to FaceBack");
		SelfTest.Assert.Near(0f, ufBack, 0.001f, "Back ray uf must be 0");
		SelfTest.Assert.Near(0f, vfBack, 0.001f, "Back ray vf must be 0");

		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(1f, 0f, 0f, out int fRight, out float ufRight, out float vfRight);
		SelfTest.Assert.Equal(2, fRight, "Right ray must map to FaceRight");
		SelfTest.Assert.Near(0f, ufRight, 0.001f, "Right ray uf must be 0");
		SelfTest.Assert.Near(0f, vfRight, 0.001f, "Right ray vf must be 0");

		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(-1f, 0f, 0f, out int fLeft, out float ufLeft, out float vfLeft);
		SelfTest.Assert.Equal(3, fLeft, "Left ray must map to FaceLeft");
		SelfTest.Assert.Near(0f, ufLeft, 0.001f, "Left ray uf must be 0");
		SelfTest.Assert.Near(0f, vfLeft, 0.001f, "Left ray vf must be 0");

		// +Y maps to the up face, index 4, and -Y below maps to the down face, index 5.
		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 1f, 0f, out int fUp, out float ufUp, out float vfUp);
		SelfTest.Assert.Equal(4, fUp, "Up ray must map to FaceUp");
		SelfTest.Assert.Near(0f, ufUp, 0.001f, "Up ray uf must be 0");
		SelfTest.Assert.Near(0f, vfUp, 0.001f, "Up ray vf must be 0");

		Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, -1f, 0f, out int fDown, out float ufDown, out float vfDown);
		SelfTest.Assert.Equal(5, fDown, "Down ray must map to FaceDown");
		SelfTest.Assert.Near(0f, ufDown, 0.001f, "Down ray uf must be 0");
		SelfTest.Assert.Near(0f, vfDown, 0.001f, "Down ray vf must be 0");
	}

	/// <summary>
	/// Fills six 32×32 faces with distinct solid colors and stitches them at height 64. It then
	/// samples pixels whose view direction falls squarely inside one face, to check which face each
	/// pixel came from.
	/// </summary>
	private static void PanoramaStitcherEquirectangular()
	{
		// Create 6 cubemap face images of 32x32 pixels
		var faces = new Godot.Image[6];
		// Color index must equal face index: 0 Red front, 1 Green back, 2 Blue right, 3 Yellow
		// left, 4 Cyan up, 5 Magenta down. Reordering either list breaks the color checks.
		var colors = new Godot.Color[] { Godot.Colors.Red, Godot.Colors.Green, Godot.Colors.Blue, 
		                                 Godot.Colors.Yellow, Godot.Colors.Cyan, Godot.Colors.Magenta };
		for (int i = 0; i < 6; i++)
		{
			// Rgb8 without mipmaps stores 8 bits per channel, so solid primaries are stored at
			// channel extremes.
			faces[i] = Godot.Image.CreateEmpty(32, 32, false, Godot.Image.Format.Rgb8);
			faces[i].Fill(colors[i]);
		}

		// Stitch into 128x64 equirectangular panorama (2:1 proportion)
		var pano = Zalteno.Core.Client.PanoramaStitcher.Stitch(faces, 64);

		// Width is twice the requested height: 2 × 64 = 128.
		SelfTest.Assert.Equal(128, pano.GetWidth(), "Panorama width must be 2 * height");
		SelfTest.Assert.Equal(64, pano.GetHeight(), "Panorama height must match targetHeight");

		// Center pixel (Yaw=0, Pitch=0 which means dy=0) -> Front face (Red)
		Godot.Color centerColor = pano.GetPixel(64, 32);
		// Column 64 of 128 is the horizontal center and row 32 of 64 is the horizon. The 0.05
		// tolerance allows for sampling or blending while still separating full channels from
		// empty ones.
		SelfTest.Assert.Near(1f, centerColor.R, 0.05f, "Center pixel must be Red (Front face)");
		SelfTest.Assert.Near(0f, centerColor.G, 0.05f, "Center pixel must be Red (Front face)");
		SelfTest.Assert.Near(0f, centerColor.B, 0.05f, "Center pixel must be Red (Front face)");

		// Middle right (3/4 width index 96, dy=0) -> Right face (Blue)
		Godot.Color rightColor = pano.GetPixel(96, 32);
		// Column 96 is three quarters of the way across, a quarter turn from center, and must show
		// the right face's blue.
		SelfTest.Assert.Near(0f, rightColor.R, 0.05f, "Right pixel must be Blue (Right face)");
		SelfTest.Assert.Near(0f, rightColor.G, 0.05f, "Right pixel must be Blue (Right face)");
		SelfTest.Assert.Near(1f, rightColor.B, 0.05f, "Right pixel must be Blue (Right face)");

		// Middle left (1/4 width index 32, dy=0) -> Left face (Yellow)
		Godot.Color leftColor = pano.GetPixel(32, 32);
		// Column 32, a quarter of the way across, mirrors column 96 and must show the left face's
		// yellow, red plus green.
		SelfTest.Assert.Near(1f, leftColor.R, 0.05f, "Left pixel must be Yellow (Left face)");
		SelfTest.Assert.Near(1f, leftColor.G, 0.05f, "Left pixel must be Yellow (Left face)");
		SelfTest.Assert.Near(0f, leftColor.B, 0.05f, "Left pixel must be Yellow (Left face)");

		// Top-middle pixel (index 4 row, dy=1.0) -> Up face (Cyan)
		Godot.Color upColor = pano.GetPixel(64, 4);
		// Row 4 sits near the top edge, looking nearly straight up, so it samples the up face's
		// cyan, green plus blue.
		SelfTest.Assert.Near(0f, upColor.R, 0.05f, "Up pixel must be Cyan (Up face)");
		SelfTest.Assert.Near(1f, upColor.G, 0.05f, "Up pixel must be Cyan (Up face)");
		SelfTest.Assert.Near(1f, upColor.B, 0.05f, "Up pixel must be Cyan (Up face)");

		// Bottom-middle pixel (index 60 row, dy=-1.0) -> Down face (Magenta)
		Godot.Color downColor = pano.GetPixel(64, 60);
		// Row 60 sits near the bottom edge, looking nearly straight down, so it samples the down
		// face's magenta, red plus blue.
		SelfTest.Assert.Near(1f, downColor.R, 0.05f, "Down pixel must be Magenta (Down face)");
		SelfTest.Assert.Near(0f, downColor.G, 0.05f, "Down pixel must be Magenta (Down face)");
		SelfTest.Assert.Near(1f, downColor.B, 0.05f, "Down pixel must be Magenta (Down face)");
	}

	/// <summary>
	/// Checks that InjectPhotosphereXmp grows a PNG buffer and that the added bytes include two
	/// GPano tag names. It also checks that Godot still decodes the result at its original size.
	/// </summary>
	private static void PanoramaXmpInjection()
	{
		// Create base image
		var image = Godot.Image.CreateEmpty(64, 32, false, Godot.Image.Format.Rgb8);
		
		// Save as standard PNG
		byte[] basePng = image.SavePngToBuffer();
		// An empty Rgb8 image still encodes to a complete PNG, and its length is the baseline for
		// the growth check.
		SelfTest.Assert.True(basePng.Length > 0, "SavePngToBuffer must generate non-empty PNG");

		// Inject XMP Photosphere metadata
		byte[] injectedBytes = Zalteno.Core.Client.PanoramaStitcher.InjectPhotosphereXmp(basePng, 64, 32);
		
		// Verify that additions occurred (length is increased)
		SelfTest.Assert.True(injectedBytes.Length > basePng.Length, "Injected PNG must include additional XMP chunk bytes");

		// Decode to check that the XMP packet actually exists in the injected bytes
		string asciiStr = System.Text.Encoding.ASCII.GetString(injectedBytes);
		// ASCII decoding turns each byte above 0x7F into '?' but leaves ASCII tag text intact, so
		// a substring search finds the tags inside the raw PNG bytes.
		SelfTest.Assert.True(asciiStr.Contains("GPano:UsePanoramaViewer"), "Injected PNG must contain GPano:UsePanoramaViewer tag");
		SelfTest.Assert.True(asciiStr.Contains("GPano:ProjectionType"), "Injected PNG must contain GPano:ProjectionType tag");

		// Ensure Godot's PNG loader still decodes the injected image
		var reloaded = new Godot.Image();
		// Reloading checks that the PNG is still readable after injection. Width and height must
		// come back as 64 × 32, the same values passed to InjectPhotosphereXmp.
		var loadErr = reloaded.LoadPngFromBuffer(injectedBytes);
		SelfTest.Assert.Equal(Godot.Error.Ok, loadErr, "Injected PNG must remain fully decodable by Godot Image decoder");
		SelfTest.Assert.Equal(64, reloaded.GetWidth(), "Decoded PNG width must match");
		SelfTest.Assert.Equal(32, reloaded.GetHeight(), "Decoded PNG height must match");
	}
}
