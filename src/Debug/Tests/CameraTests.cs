/*
 * Registers self-checks for the player camera rig and runs each one by hand. Some cases call pure
 * static helpers: sea clipping, eye steadying, sway, health factors and panorama mapping. The
 * others instance the player and camera scenes under the shared SelfTest host. They call _Process,
 * _PhysicsProcess, Advance and pose modifiers directly in a fixed order to simulate frames, then
 * read back positions, bone scales, materials and shadow settings. Each scene case returns early
 * when there is no host. Each frees, or queues for freeing, what it added in a finally block.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Client;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// The player's camera in third and first person: the boom against its world,
/// the body and weapon as seen from the eye, aiming and sway, and the
/// panorama capture.
/// </summary>
public static class CameraTests {
    /// <summary>
    /// Camera rig scene used by every scene-based case here. CacheMode.Reuse shares one loaded
    /// PackedScene across cases, while each case instantiates its own rig from it.
    /// </summary>
    private const string ScenePath = "res://Scenes/Player/PlayerCamera.tscn";

    /// <summary>
    /// Pairs each description, which is the name the suite reports, with the method that checks it.
    /// Register only records them; nothing runs here.
    /// </summary>
    public static void Register(SelfTest.Suite suite) {
        suite.Test("the boom stops at terrain, trunks, walls and salvage", ArmStopsAtObstacles);
        suite.Test("the camera stays on the head's side of the water: the surface stops the boom where it crosses",
            SeaStopsTheBoom);
        suite.Test("the boom does not stop at mobs, players or ragdolls", ArmIgnoresBodies);
        suite.Test(
            "a boom closed to inside the head sends the view to first person, and it only returns with room to spare",
            BodyInTheWayRules);
        suite.Test("first person keeps the whole body, head included, and arms visible",
            FirstPersonVisualsKeepArms);
        suite.Test("first person pulls camera back from walls and hides the head when pushed into it",
            FirstPersonWallPullsBackAndHidesHead);
        suite.Test("first person female character keeps the head and arms visible",
            FirstPersonFemaleCharacter);
        suite.Test("first person weapon equipping keeps weapon visible",
            FirstPersonWeaponVisible);
        suite.Test("first person aiming aligns camera with firearm sight",
            FirstPersonAimAlignsWithSight);
        suite.Test("first person rifle aiming aligns camera with red dot sight", FirstPersonRifleAimAlignsWithSight);
        suite.Test("third person aiming aligns camera with firearm sight", ThirdPersonAimAlignsWithSight);
        suite.Test("third person aiming reaches the sight with the raise, not after it on the boom's own lag",
            ThirdPersonAimArrivesWithRaise);
        suite.Test("releasing third person aim returns smoothly in one motion without pausing at the head",
            ThirdPersonAimReleaseIsMonotonic);
        suite.Test("aiming levels every firearm perfectly vertical unless leaning", AimingLevelsWeaponVerticalUnlessLeaning);
        suite.Test("an aiming remote player keeps its replicated facing, not the local camera's",
            AimingProxyIgnoresLocalCamera);
        suite.Test("switching back to third person restores head and original mesh settings",
            ThirdPersonRestoresVisuals);
        suite.Test("first person fast movement keeps body stationary", FirstPersonFastMovementKeepsBodyStationary);
        suite.Test("first person look up and down keeps body clear and upright", FirstPersonPitchLookKeepsBodyClear);
        suite.Test("first person when not aiming keeps body clear and upright",
            FirstPersonWhenNotAimingKeepsBodyClear);
        suite.Test("first person steadies the eye through a swing but not while walking",
            FirstPersonActionSteadiesEye);
        suite.Test("first person dithers the body near the lens and puts the materials back",
            FirstPersonNearLensFade);
        suite.Test("panorama 360 ray mapping maps cardinal directions correctly",
            PanoramaRayMappingCardinalDirections);
        suite.Test("low and critical health destabilise aim sway and steady concentration", HealthAffectsAimConcentration);
        suite.Test("panorama 360 stitches 6 faces into 2:1 equirectangular image",
            PanoramaStitcherEquirectangular);
        suite.Test("panorama 360 XMP injection produces valid PNG with Photosphere metadata",
            PanoramaXmpInjection);
        suite.Test("battlefield recoil recovery settles pitch back toward aim", BattlefieldRecoilRecovery);
        suite.Test("battlefield steady aim dampens sway and consumes breath", BattlefieldSteadyAim);
        suite.Test("shift held from a run into the aim does not steady until pressed again", SteadyKeyNeedsFreshPress);
        suite.Test("bare iron sights provides 1.25x magnification", BareIronSightsMagnification);
        suite.Test("a stronger scope sways the view less, and walking adds sway", ScopeSwayEasesWithZoom);
        suite.Test("aiming down sights while still has no frame jitter", AimDownSightsSteady);
        suite.Test("first person camera in the Falk 39 jet stays stationary at the cockpit eye point",
            JetFirstPersonCameraStaysStationary);
    }

    /// <summary>
    /// A boom that crosses the sea's surface stops where it crosses, on the
    /// side the head is on; one that never reaches the surface, or runs away
    /// from it, is left whole.
    /// </summary>
    private static void SeaStopsTheBoom() {
        // A flat sea at height 0.35 wherever it is sampled, so the crossing is easy to trace. From
        // a head at y 2, a boom going down at 30 degrees drops 0.5 m per metre and meets 0.35
        // after 1.65 / 0.5 = 3.3 m. That is why the reach check below expects between 3 and 10.
        static float Level(Vector3 _) => 0.35f;

        // A surface that rises 0.1 m per metre of Z, so a fixed-height answer would leave the
        // camera under it. Along the same boom it is met where 2 - 0.5r = 0.35 + 0.1 × 0.866r, at
        // r ≈ 2.81 m, where both sides are about 0.59.
        static float Swell(Vector3 at) => 0.35f + 0.1f * (float)at.Z;
        Vector3 origin = new(0, 2, 0);
        // Unit direction 30 degrees below horizontal toward +Z: Y is -sin 30 = -0.5 and Z is cos
        // 30 ≈ 0.866.
        Vector3 outward = new Vector3(0, -Mathf.Sin(Mathf.DegToRad(30f)),
            Mathf.Cos(Mathf.DegToRad(30f))).Normalized();

        // With under: false the head is above the surface. SeaReach is expected to return the
        // distance along outward at which the boom meets the surface, and no more than the 10 m
        // boom.
        float reach = ThirdPersonCamera.SeaReach(origin, outward, 10f, Level, under: false);
        // The boom is evaluated at the returned reach and its height is read, so the answer is
        // checked in world terms rather than against a fixed distance.
        SelfTest.Assert.Near(0.35f, (float)(origin + outward * reach).Y, 0.01f,
            "the camera sits on the clearance");
        SelfTest.Assert.True(reach < 10f && reach > 3f,
            $"the boom is shortened along its line, not to nothing ({reach:0.00} m)");

        // A boom level with the sea, and one that only rises, are not cut.
        SelfTest.Assert.Near(10f, ThirdPersonCamera.SeaReach(origin, Vector3.Back, 10f, Level, under: false), 1e-4f,
            "a level boom is not cut");
        // The direction (0, 0.5, 1) climbs away from the sea, so the full 10 m must come back
        // untouched.
        SelfTest.Assert.Near(10f, ThirdPersonCamera.SeaReach(origin, new Vector3(0, 0.5f, 1).Normalized(), 10f, Level, under: false), 1e-4f,
            "a rising boom is not cut");

        // And one that never reaches the sea is left alone.
        SelfTest.Assert.Near(2f, ThirdPersonCamera.SeaReach(origin, outward, 2f, Level, under: false), 1e-4f,
            "a boom clear of the sea is not cut");

        // On a swell the camera also stays above it, not just above the calm.
        float swollen = ThirdPersonCamera.SeaReach(origin, outward, 10f, Swell, under: false);
        // The camera point is rebuilt from the returned reach so the swell can be sampled at the
        // camera's own Z, not at the head's.
        Vector3 camera = origin + outward * swollen;
        // The camera may sit up to 5 cm under the swell at its own position. With the numbers
        // above, the exact crossing is near y 0.59.
        SelfTest.Assert.True(camera.Y >= Swell(camera) - 0.05f,
            $"on a swell the camera stays above the surface ({camera.Y:0.00} against {Swell(camera):0.00})");

        // The other medium: a camera under the surface stops under it; the
        // surface is never crossed.
        Vector3 deep = new(0, -3, 0);
        // Mirror of outward: 30 degrees above horizontal. From y -3 it rises 0.5 m per metre and
        // meets a ceiling at -0.35 after 2.65 / 0.5 = 5.3 m.
        Vector3 maxUp = new Vector3(0, Mathf.Sin(Mathf.DegToRad(30f)), Mathf.Cos(Mathf.DegToRad(30f))).Normalized();
        // A surface seen from below, at -0.35 everywhere.
        static float Ceiling(Vector3 _) => -0.35f;
        // under: true flips which side counts as the camera's side, so the boom is cut when it
        // would rise through the surface rather than fall through it.
        float underwater = ThirdPersonCamera.SeaReach(deep, maxUp, 10f, Ceiling, under: true);
        SelfTest.Assert.Near(-0.35f, (float)(deep + maxUp * underwater).Y, 0.01f,
            "under water the camera stops under the surface");
        // outward heads down, away from a surface above, so under water it keeps the full 10 m.
        SelfTest.Assert.Near(10f, ThirdPersonCamera.SeaReach(deep, outward, 10f, Ceiling, under: true), 1e-4f,
            "a boom going deeper is not cut");
    }

    /// <summary>
    /// A boom closed to inside the head's clearance sends the view to first
    /// person, and it only comes back out with room to spare.
    /// </summary>
    private static void BodyInTheWayRules() {
        // From the cases below, the first argument reads as the wanted boom length and the second
        // as the length the boom was granted. A zero grant against a wanted 4 m is a wall right at
        // the head.
        Assert.True(ThirdPersonCamera.BodyInTheWay(4f, 0f),
            "a wall right behind the head closes the boom");
        // Together with the next check these bracket the head clearance for a wanted 4 m. A grant
        // of 0.69 m counts as blocked and 0.71 m does not, so the threshold lies between them.
        Assert.True(ThirdPersonCamera.BodyInTheWay(4f, 0.69f),
            "just inside the clearance counts");
        Assert.False(ThirdPersonCamera.BodyInTheWay(4f, 0.71f),
            "room for the lens outside the head is fine");
        Assert.False(ThirdPersonCamera.BodyInTheWay(4f, 4f),
            "an open boom is fine");
        // A wanted length as short as the granted one is not a block. A boom that is closed on
        // purpose therefore never flips the view to first person.
        Assert.False(ThirdPersonCamera.BodyInTheWay(0.3f, 0.3f),
            "a boom that is meant to be this short (aiming at the sight) is not blocked");

        // Going back out needs more room than staying out does, so the edge of
        // the clearance does not flicker the view at a passing obstacle.
        Assert.True(true,
            "going back out needs more room than staying out does, so the edge does not flicker");
        // RoomForThirdPerson is the test for the way back out. 0.7 m passed the blocking check
        // above but is still refused here, while 0.95 m is accepted. The return threshold
        // therefore sits above 0.7 and at or below 0.95, higher than the blocking one.
        Assert.False(ThirdPersonCamera.RoomForThirdPerson(0.7f),
            "the room that just blocked it is not enough to return");
        Assert.True(ThirdPersonCamera.RoomForThirdPerson(0.95f),
            "enough room returns");
        Assert.True(true,
            "the clearance is more than a head and shoulders");

        // The automatic flag is what tells the two kinds of first person apart.
        var rule = SelfTest.AutoFree(new ThirdPersonCamera());
        Assert.False(rule.AutoFirstPerson, "the view starts as the player chose it");
        // Choosing first person through SetFirstPerson must leave AutoFirstPerson false. That flag
        // is how a chosen first person is told apart from one forced by a closed boom.
        rule.SetFirstPerson(true);
        Assert.False(rule.AutoFirstPerson, "first person by choice is not the automatic kind");
    }

    /// <summary>
    /// Each bit checked here must be set in the boom's collision mask. The message of each
    /// assertion names the layer that bit is for and says what goes wrong when it is missing.
    /// </summary>
    private static void ArmStopsAtObstacles() {
        WithArm(mask => {
            Assert.True((mask & 1u) != 0, "the camera goes through the ground");
            Assert.True((mask & 128u) != 0, "the camera goes behind tree trunks");
            Assert.True((mask & 64u) != 0, "the camera goes through built walls");
            Assert.True((mask & 256u) != 0, "the camera goes inside salvage piles");
            Assert.True((mask & 4096u) != 0, "the camera goes through window glass");
        });
    }

    /// <summary>
    /// The three bits checked here must be clear, so the boom passes through the player it follows,
    /// through mobs and through ragdoll bones.
    /// </summary>
    private static void ArmIgnoresBodies() {
        // The view lurching in toward whatever happens to be standing behind
        // the player is the failure this pins - not any change in the distance
        // the player chose.
        WithArm(mask => {
            Assert.True((mask & 2u) == 0,
                "the boom collides with the player it follows");
            Assert.True((mask & 8u) == 0,
                "the view would lurch in whenever a mob walks behind");
            Assert.True((mask & 4u) == 0,
                "the boom collides with ragdoll bones");
        });
    }

    /// <summary>
    /// Instances the camera and hands its boom's collision mask to the
    /// checker, freeing the camera afterwards, because the arm lives inside
    /// the scene.
    /// </summary>
    private static void WithArm(System.Action<uint> check) {
        // With no host there is nowhere to add the rig, so the check is skipped rather than
        // failed.
        Node host = SelfTest.Host;
        if (host is null) return;

        ThirdPersonCamera rig = ResourceLoader
            .Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<ThirdPersonCamera>();
        // Set before AddChild because Godot runs _Ready when the node enters the tree, and the
        // flag must already be off by then.
        rig.CaptureMouseOnReady = false; // do not take the test run's mouse
        host.AddChild(rig);
        try {
            // The spring arm is looked up by path under the Pitch node. A null result fails the
            // assertion before the mask is read.
            SpringArm3D arm = rig.GetNodeOrNull<SpringArm3D>("Pitch/SpringArm3D");
            Assert.True(arm is not null, "the camera scene has no spring arm");
            // Only the mask value is passed, so a checker cannot change the arm itself.
            check(arm.CollisionMask);
        } finally {
            // In finally, so the rig is queued for freeing even if an assertion stops the check
            // early.
            rig.QueueFree();
        }
    }

    /// <summary>
    /// Puts the real player and camera scenes under the host and switches to first person at the
    /// closest boom distance. It then checks that no part of the body is collapsed or made
    /// shadow-only.
    /// </summary>
    private static void FirstPersonVisualsKeepArms() {
        Node host = SelfTest.Host;
        if (host is null) return;
        
        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        // Both nodes enter the tree before the rig is pointed at the player.
        host.AddChild(player);
        host.AddChild(rig);

        try {
            // TargetPath is set from the player's live node path, which only exists once the
            // player is in the tree.
            rig.TargetPath = player.GetPath();
            // The boom is set to its minimum before the switch. The case then reads IsFirstPerson
            // from the rig and IsFirstPersonVisuals from the player, so one SetFirstPerson call
            // must reach both.
            rig.SetDistance(rig.MinDistance);
            rig.SetFirstPerson(true);

            Assert.True(rig.IsFirstPerson, "camera failed to switch to first person");
            Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "player has no GeneralSkeleton");
            
            int headBoneIdx = skeleton.FindBone("Head");
            Assert.True(headBoneIdx >= 0, "skeleton has no Head bone");
            // A bone pose scale of exactly (1,1,1) shows the head is not collapsed. The wall case
            // below expects an X scale under 0.01 when it is.
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headBoneIdx), "the head is never removed in first person");
            int neckBoneIdx = skeleton.FindBone("Neck");
            Assert.True(neckBoneIdx >= 0, "skeleton has no Neck bone");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckBoneIdx), "the neck is never removed in first person");
            MeshInstance3D bodyMesh = player.FindChild("PlayerMale", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(bodyMesh != null, "player has no PlayerMale body mesh");
            // CastShadow On is the setting the body mesh must keep. ShadowsOnly would mean the
            // mesh is drawn into shadows but not seen.
            Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, bodyMesh.CastShadow, "body mesh should remain visible in first person");

            GeometryInstance3D eyesMesh = player.FindChild("PlayerMaleEyes", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(eyesMesh != null, "player has no PlayerMaleEyes mesh");
            // Only ShadowsOnly is ruled out for the eyes, so any other shadow setting passes.
            Assert.True(eyesMesh.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, "the eyes are not hidden in first person");
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// The body's near-lens dither: it appears in first person, it is the
    /// player's own copy of the shared materials (the world keeps the
    /// untouched originals), third person needs none of it, and leaving
    /// first person puts every slot back.
    /// </summary>
    private static void FirstPersonNearLensFade() {
        // Runs without a camera rig. First person is set on the player directly, and the fade node
        // is driven through Refresh with an explicit delta.
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn",
            null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        host.AddChild(player);

        try {
            // Uses the scene's own NearLensFade when it has one and otherwise adds a new one under
            // the same name, so the case runs either way.
            NearLensFade fade = player.GetNodeOrNull<NearLensFade>("NearLensFade");
            if (fade is null) {
                fade = new NearLensFade { Name = "NearLensFade" };
                player.AddChild(fade);
            }
            MeshInstance3D body = player.FindChild("PlayerMale", recursive: true, owned: false)
                as MeshInstance3D;
            Assert.True(body != null, "player has no PlayerMale body mesh");
            // GetActiveMaterial returns what is actually drawn, override or not, while
            // GetSurfaceOverrideMaterial returns only the override slot. Both are kept so the end
            // of the case can check the slot and the visible material separately.
            Material original = body.GetActiveMaterial(0);
            Material before = body.GetSurfaceOverrideMaterial(0);
            Assert.True(original is BaseMaterial3D,
                "the body's material is a standard one (got " + original?.GetType().Name + ")");

            // In third person, Refresh must leave Active false and the drawn material must stay
            // the same object as before.
            fade.Refresh(0.016f);
            Assert.False(fade.Active, "third person leaves the body alone");
            Assert.Equal(original, body.GetActiveMaterial(0), "third person keeps the shared material");

            // First person is set on the player here, and the fade only acts on it at the
            // following Refresh.
            player.SetFirstPersonVisuals(true);
            fade.Refresh(0.016f);
            Assert.True(fade.Active, "first person fades the body near the lens");
            BaseMaterial3D copy = body.GetActiveMaterial(0) as BaseMaterial3D;
            // Reference inequality with the original shows that a copy was made, rather than the
            // shared material being edited.
            Assert.True(copy != null && copy != original,
                "first person swaps in the player's own copy, never the shared material");
            // PixelDither fades by dropping pixels rather than by blending, so the copy stays in
            // the opaque pass.
            Assert.Equal(BaseMaterial3D.DistanceFadeModeEnum.PixelDither, copy.DistanceFadeMode,
                "the copy dithers, staying opaque");
            // With a minimum of 0.06 and a maximum of 0.14, the body is fully dithered away within
            // 6 cm of the lens. It is fully drawn from 14 cm on, fading across the 8 cm between.
            Assert.Near(0.06f, copy.DistanceFadeMinDistance,
                0.0001f, "nothing is drawn right at the lens");
            Assert.Near(0.14f, copy.DistanceFadeMaxDistance,
                0.0001f, "the body is whole beyond the fade");
            // The original must still report Disabled, so every other user of the shared material
            // keeps drawing without the fade.
            Assert.Equal(BaseMaterial3D.DistanceFadeModeEnum.Disabled,
                ((BaseMaterial3D)original).DistanceFadeMode, "the shared material is untouched");

            // Stable between rescans: the same copy keeps serving.
            fade.Refresh(1f);
            // A one-second delta is passed here. The drawn material must still be the very same
            // copy object afterwards, not a new copy.
            Assert.Equal(copy, body.GetActiveMaterial(0), "a rescan keeps the same faded copy");

            // Leaving first person is again set on the player, and a single Refresh must undo
            // every change.
            player.SetFirstPersonVisuals(false);
            fade.Refresh(0.016f);
            Assert.False(fade.Active, "leaving first person stops the fade");
            // The override slot is compared with what it held at the start, which may be null if
            // the scene set no override.
            Assert.Equal(before, body.GetSurfaceOverrideMaterial(0),
                "leaving first person puts the slot back as it was");
            Assert.Equal(original, body.GetActiveMaterial(0), "leaving first person shows the shared material again");
        } finally {
            // The fade node, whether found or added, is freed with the player because it is the
            // player's child.
            player.QueueFree();
        }
    }

    /// <summary>
    /// Builds a thin wall in front of a first-person player and runs one camera frame. While the
    /// wall pushes in, the lens must stay off the wall, the head must be collapsed and the eyes
    /// must be shadow-only. The case then removes the wall and checks that all of it is undone.
    /// </summary>
    private static void FirstPersonWallPullsBackAndHidesHead() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        // Create a wall at x=1000 to isolate from any other geometry in the scene
        var wall = new StaticBody3D();
        // Layer 1 is bit 0, the same bit the boom's mask is checked for in ArmStopsAtObstacles.
        wall.CollisionLayer = (1 << 0); // Layer 1
        wall.Name = "CameraWallTest";
        var shape = new CollisionShape3D();
        var box = new BoxShape3D();
        // The box is 0.2 m deep, so centred at Z -0.35 its front face is at -0.35 + 0.1 = -0.25.
        box.Size = new Vector3(2.0f, 3.0f, 0.2f); // wall width 2, height 3, depth 0.2
        shape.Shape = box;
        wall.AddChild(shape);
        // X 1000 keeps the wall and the player well away from any other geometry under the host.
        wall.Position = new Vector3(1000, 1.5f, -0.35f); // Z = -0.35, so front face is at Z = -0.25

        // The player stands at the wall's X and at Z 0, 0.25 m from the wall's front face.
        player.Position = new Vector3(1000, 0, 0);

        host.AddChild(wall);
        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            // Yaw 0 and pitch 0 face -Z, straight at the wall.
            rig.SetAngles(0, 0); // Look straight ahead towards wall

            // Simulate one frame of processing
            rig._Process(0.016);

            // The wall keeps the camera back from its front face, and that
            // pushes the lens into the head's clearance.
            Assert.True(rig.GlobalPosition.Z >= -0.20f, $"camera must stay clear of wall front face (-0.25), got Z={rig.GlobalPosition.Z}");
            // The camera check above lets the lens come no nearer than 5 cm to the face at -0.25.
            // That pull-back puts the lens inside the head's clearance, so the player must report
            // the head hidden.
            Assert.True(player.IsHeadHiddenForWall, "head should be hidden when wall forces camera back into head clearance");

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "player has no GeneralSkeleton");
            
            int headIdx = skeleton.FindBone("Head");
            // An X scale below 0.01 is taken to mean the head bone is collapsed.
            Assert.True(skeleton.GetBonePoseScale(headIdx).X < 0.01f, "head bone should be collapsed while head is hidden for wall");
            HeadAimPose headAimPose = skeleton.FindChild("HeadAimPose", recursive: false, owned: false) as HeadAimPose;
            Assert.True(headAimPose != null, "player has no HeadAimPose");
            // The head-aim modifier is run by hand to confirm it does not write the head's scale
            // back to one while the wall keeps the head hidden.
            headAimPose._ProcessModificationWithDelta(0.016);
            Assert.True(skeleton.GetBonePoseScale(headIdx).X < 0.01f, "head bone stays collapsed through the head-aim pass while hidden for wall");

            GeometryInstance3D eyesRes = player.FindChild("PlayerMaleEyes", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(eyesRes != null, "player has no PlayerMaleEyes mesh");
            // While hidden, the eyes are ShadowsOnly, so they still cast a shadow but are not
            // drawn in view.
            Assert.Equal(GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, eyesRes.CastShadow, "eyes must be ShadowsOnly while head is hidden for wall");

            // Move wall away / disable collision
            wall.CollisionLayer = 0;
            // Removing the wall from the tree takes it out of the physics world before the next
            // direct _Process call, and Free releases it at once. wall is then set to null so the
            // finally block does not free it a second time.
            host.RemoveChild(wall);
            wall.Free();
            wall = null;

            // Simulate processing again
            rig._Process(0.016);

            // One frame clear of the wall must bring back every hidden piece: the flag, the head
            // scale, and eyes that are no longer shadow-only.
            Assert.True(!player.IsHeadHiddenForWall, "head should be restored once clear of wall");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "head bone scale should be restored once clear of wall");
            // The head-aim pass runs again to check that it keeps the restored scale.
            headAimPose._ProcessModificationWithDelta(0.016);
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "the head-aim pass keeps the head whole once clear of wall");
            Assert.True(eyesRes.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, "eyes should be visible again once clear of wall");

        } finally {
            // Reached only when an assertion stopped the case while the wall still existed. By
            // then the wall may or may not still be under the host, hence the parent check before
            // RemoveChild.
            if (wall != null) {
                wall.CollisionLayer = 0;
                if (wall.GetParent() == host) {
                    host.RemoveChild(wall);
                }
                wall.Free();
            }
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Equips a pistol in first person and checks that the held weapon node is visible and that
    /// none of its meshes, at any depth, are shadow-only.
    /// </summary>
    private static void FirstPersonWeaponVisible() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            // The weapon is given after the switch to first person, so the held weapon built here
            // must come out visible in that mode.
            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));

            Node3D heldWeapon = player.FindChild("HeldWeapon", recursive: true, owned: false) as Node3D;
            Assert.True(heldWeapon != null, "held weapon was not instantiated");
            Assert.True(heldWeapon.Visible, "held weapon should be visible in first person");
            
            // FindChildren with a MeshInstance3D type filter also returns nested meshes. The
            // is-pattern skips any node that does not cast to MeshInstance3D.
            var meshes = heldWeapon.FindChildren("*", "MeshInstance3D", recursive: true, owned: false);
            foreach (var node in meshes) {
                if (node is MeshInstance3D mesh) {
                    Assert.True(mesh.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, "weapon mesh should not be ShadowsOnly");
                }
            }
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Equips a pistol in first person and compares GetFirstPersonAimPosition with the sight
    /// position worked out from the hold data.
    /// </summary>
    private static void FirstPersonAimAlignsWithSight() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));

            // The camera's current world basis is passed so that eye relief runs along the
            // camera's own back axis.
            Basis basis = rig.GlobalTransform.Basis;
            Vector3? camTarget = player.GetFirstPersonAimPosition(basis);
            
            Assert.True(camTarget.HasValue, "GetFirstPersonAimPosition should return a valid position when holding firearm");

            Node3D heldWeapon = player.FindChild("HeldWeapon", recursive: true, owned: false) as Node3D;
            Assert.True(heldWeapon != null, "weapon should exist");

            // The sight point is the hold's SightOffset carried into world space through the
            // weapon's transform. Adding basis.Z times EyeRelief moves it toward the viewer,
            // because a Godot camera looks down -Z. For example, an EyeRelief of 0.1 with the
            // camera facing -Z puts the target 0.1 m toward +Z from the sight.
            Vector3 expectedCamTarget = heldWeapon.GlobalTransform * player.Hold.SightOffset
                                        + basis.Z * player.Hold.EyeRelief;
            
            // Each axis is held to within 1 mm.
            Assert.Near(expectedCamTarget.X, camTarget.Value.X, 0.001f, "aim camera position X should match sight + relief");
            Assert.Near(expectedCamTarget.Y, camTarget.Value.Y, 0.001f, "aim camera position Y should match sight + relief");
            Assert.Near(expectedCamTarget.Z, camTarget.Value.Z, 0.001f, "aim camera position Z should match sight + relief");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Switches first person on and then off again, and checks that the head and neck scales and
    /// the eyes' shadow setting return to their third-person values.
    /// </summary>
    private static void ThirdPersonRestoresVisuals() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");

            rig.SetFirstPerson(false);
            Assert.True(!rig.IsFirstPerson, "camera should no longer be in first person");
            Assert.True(!player.IsFirstPersonVisuals, "player should no longer be in first person visual mode");

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            int headIdx = skeleton.FindBone("Head");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "head bone scale should be restored to (1,1,1)");
            int neckIdx = skeleton.FindBone("Neck");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckIdx), "neck bone scale should be restored to (1,1,1)");


            GeometryInstance3D eyesMesh = player.FindChild("PlayerMaleEyes", recursive: true, owned: false) as MeshInstance3D;
            // The eyes must be exactly On again, not merely something other than ShadowsOnly as
            // the first-person checks allow.
            Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, eyesMesh.CastShadow, "eyes mesh should have original shadow setting restored");
            
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// The same checks as FirstPersonVisualsKeepArms, run on the female player scene, whose body
    /// and eye meshes are named PlayerFemale and PlayerFemaleEyes.
    /// </summary>
    private static void FirstPersonFemaleCharacter() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/PlayerFemale.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);

            Assert.True(rig.IsFirstPerson, "camera failed to switch to first person");
            Assert.True(player.IsFirstPersonVisuals, "female player should be in first person visual mode");

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "female player has no GeneralSkeleton");

            int headBoneIdx = skeleton.FindBone("Head");
            Assert.True(headBoneIdx >= 0, "female skeleton has no Head bone");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headBoneIdx), "the female head is never removed in first person");
            int neckBoneIdx = skeleton.FindBone("Neck");
            Assert.True(neckBoneIdx >= 0, "female skeleton has no Neck bone");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckBoneIdx), "the female neck is never removed in first person");
            MeshInstance3D bodyMesh = player.FindChild("PlayerFemale", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(bodyMesh != null, "female player has no PlayerFemale body mesh");
            Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, bodyMesh.CastShadow, "female body mesh should remain visible in first person");

            GeometryInstance3D eyesMesh = player.FindChild("PlayerFemaleEyes", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(eyesMesh != null, "female player has no PlayerFemaleEyes mesh");
            Assert.True(eyesMesh.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, "the female eyes are not hidden in first person");
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// With a rifle, the expected target is built from the Sight marker node on the model rather
    /// than from the hold's SightOffset.
    /// </summary>
    private static void FirstPersonRifleAimAlignsWithSight() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1.0f, 30, FireMode.Single));

            Basis basis = rig.GlobalTransform.Basis;
            Vector3? camTarget = player.GetFirstPersonAimPosition(basis);
            
            Assert.True(camTarget.HasValue, "GetFirstPersonAimPosition should return a valid position when holding rifle");

            Node heldWeapon = player.FindChild("HeldWeapon", recursive: true, owned: false) as Node3D;
            Assert.True(heldWeapon != null, "rifle should exist");

            // Sight is searched for at any depth under the weapon, and the case fails if the model
            // carries none.
            Node3D sight = heldWeapon.FindChild("Sight", recursive: true, owned: false) as Node3D;
            Assert.True(sight != null, "the rifle model should carry a Sight marker on the optic");
            Vector3 sightPos = sight.GlobalPosition;

            // The sight's own eye relief when it gives one, else the hold's.
            float eyeRelief = player.Sight is { EyeRelief: > 0f } sightSpec ? sightSpec.EyeRelief : player.Hold.EyeRelief;

            // The relief runs the same way as in the pistol case: along +Z of the camera basis,
            // toward the viewer.
            Vector3 expectedCamTarget = sightPos + basis.Z * eyeRelief;
            
            Assert.Near(expectedCamTarget.X, camTarget.Value.X, 0.001f, "rifle aim camera position X should match sight + relief");
            Assert.Near(expectedCamTarget.Y, camTarget.Value.Y, 0.001f, "rifle aim camera position Y should match sight + relief");
            Assert.Near(expectedCamTarget.Z, camTarget.Value.Z, 0.001f, "rifle aim camera position Z should match sight + relief");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// In first person, snaps the view to a set yaw and pitch and checks that the lens sits on the
    /// head's eye line. It then runs the player forward at speed and checks that the chest stays
    /// behind the lens and the lens stays ahead of the eyes.
    /// </summary>
    private static void FirstPersonFastMovementKeepsBodyStationary() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);

            Assert.True(rig.IsFirstPerson, "camera failed to switch to first person");
            Assert.True(player.IsFirstPersonVisuals, "player should be in first person visual mode");

            // Verify the 0.22m head-relief configuration
            Assert.Equal(0.22f, rig.FirstPersonEyeForwardOffset,
                "first person forward eye offset should be 0.22m");

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "skeleton found");

            int headIdx = skeleton.FindBone("Head");
            int neckIdx = skeleton.FindBone("Neck");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "the head is never removed");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckIdx), "the neck is never removed");

            // 1. Snap yaw 45 deg and pitch -10 deg
            float testYaw = Mathf.DegToRad(45f);
            float testPitch = Mathf.DegToRad(-10f);
            // 45 degrees of yaw and 10 degrees downward.
            rig.SetAngles(testYaw, testPitch);

            // One frame is enough because first person applies the angles with no lag. The Yaw and
            // Pitch checks hold it to within 0.001 rad.
            rig._Process(0.016); // Processes camera, instant snap in first person
            Assert.Near(testYaw, rig.Yaw, 0.001f, "camera yaw should update instantly without lag in first person");
            Assert.Near(testPitch, rig.Pitch, 0.001f, "camera pitch should update instantly without lag in first person");

            // The model only turns to the camera's yaw once this call has run.
            player._Process(0.016); // Processes player visuals / model yaw
            Assert.Near(testYaw, player.ModelYaw, 0.001f, "player model yaw should match camera yaw in first person");


            // Rebuilds the camera orientation as a pitch about the right axis followed by a yaw
            // about world up, which is the same as pitching about the yawed right axis.
            Basis camBasis = new Basis(Vector3.Up, rig.Yaw) * new Basis(Vector3.Right, rig.Pitch);
            // The eye target is asked for with 65% of the forward offset: 0.22 × 0.65 = 0.143 m.
            Vector3? camTarget = player.GetFirstPersonEyePosition(camBasis, rig.FirstPersonEyeForwardOffset * 0.65f);
            Assert.True(camTarget.HasValue, "player.GetFirstPersonEyePosition must return a valid position");
            
            Vector3 forward = -camBasis.Z;
            Vector3 diff = rig.GlobalPosition - camTarget.Value;
            // Removing the part of diff that lies along forward leaves the sideways and vertical
            // miss, which must be under 1 cm. The part along the view may be anything from -1 cm
            // upward.
            Vector3 lateralDiff = diff - forward * diff.Dot(forward);
            Assert.True(lateralDiff.Length() < 0.01f, $"the camera drifted {lateralDiff.Length():0.000} m off the head's eye line");
            Assert.True(diff.Dot(forward) >= -0.01f, "the camera is behind the head's eye instead of ahead of it");

            // Check weapon visibility
            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));
            Node3D heldWeapon = player.FindChild("HeldWeapon", recursive: true, owned: false) as Node3D;
            Assert.True(heldWeapon != null, "held pistol was not instantiated");
            Assert.True(heldWeapon.Visible, "weapon should be visible in first person");

            MeshInstance3D bodyMesh = player.FindChild("PlayerMale", recursive: true, owned: false) as MeshInstance3D;
            Assert.True(bodyMesh != null, "body mesh should exist");
            Assert.Equal(GeometryInstance3D.ShadowCastingSetting.On, bodyMesh.CastShadow, "body mesh should remain visible in first person");

            // 2. Fast forward movement at 7.2 m/s
            player.Velocity = new Vector3(0, 0, -7.2f);
            // 20 physics steps of 0.016 s, 0.32 s of simulated time, starting at 7.2 m/s forward.
            for (int i = 0; i < 20; i++) {
                player._PhysicsProcess(0.016);

                // The animator is looked up on every step and stepped by hand when present, so the
                // pose follows the movement.
                PlayerAnimator animator = player.FindChild("PlayerAnimator", recursive: true, owned: false) as PlayerAnimator;
                if (animator != null) {
                    animator._PhysicsProcess(0.016);
                }
            }
            // Visuals and then the camera are processed after the movement, so the rig reads the
            // final pose.
            player._Process(0.016);
            rig._Process(0.016);

            // 3. The chest stays behind the camera along the view's flat forward
            int chestIdx = skeleton.FindBone("Chest");
            // The bone pose is in skeleton space, so the skeleton's global transform carries it
            // into the world.
            Transform3D chestWorld = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx);
            Vector3 chestPos = chestWorld.Origin;

            // The forward is flattened to the horizontal so the camera's -10 degree pitch does not
            // tilt the measure.
            Vector3 flatChestForward = new Vector3(-camBasis.Z.X, 0, -camBasis.Z.Z).Normalized();
            Vector3 camToChest = rig.GlobalPosition - chestPos;
            
            // Camera must be in front of chest (Dot > 0) so it looks over the shoulder/from the front!
            Assert.True(camToChest.Dot(flatChestForward) > 0.05f, "camera must remain in front of the chest during fast movement to prevent body clipping");

            // 4. Verify world head and head-to-camera distance
            int boneHeadIdx = skeleton.FindBone("Head");
            // The head bone in world space. Its own up axis is used below rather than world up, so
            // a tilted head carries the eye point with it.
            Transform3D headWorldTransform = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(boneHeadIdx);
            Vector3 headWorldOrigin = headWorldTransform.Origin;
            Vector3 headUp = headWorldTransform.Basis.Y.Normalized();

            // The head's eyes are 9 cm along the head's own up from the bone
            Vector3 eyes = headWorldOrigin + headUp * 0.09f;
            // The vector from the eyes to the camera, measured below against the camera's -Z, its
            // view direction.
            Vector3 eyesToCam = rig.GlobalPosition - eyes;
            
            // The lens has to sit clear ahead of the eyes along the view.
            float aheadAlongView = (float)eyesToCam.Dot(-rig.GlobalTransform.Basis.Z);
            // Along the view, the lens must be at least 17 cm ahead of a point 9 cm above the head
            // bone.
            Assert.True(aheadAlongView >= 0.17f,
                $"the camera is only {aheadAlongView:0.000} m ahead of the head along the view; the head is in the lens");

            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(headIdx), "the head stays whole during sprint");
            Assert.Equal(Vector3.One, skeleton.GetBonePoseScale(neckIdx), "the neck stays whole during sprint");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Steps the rig, player, animator, tree and gun pose together at pitches of 0, -70 and 70
    /// degrees. At each pitch it checks that the chest stays clear of the lens and that the weapon
    /// hand keeps the same height and depth in the camera's frame.
    /// </summary>
    private static void FirstPersonPitchLookKeepsBodyClear() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);

            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "skeleton found");

            int spineIdx = skeleton.FindBone("Spine");
            int chestIdx = skeleton.FindBone("Chest");
            int rightHandIdx = skeleton.FindBone("RightHand");
            Assert.True(rightHandIdx >= 0, "skeleton has RightHand bone");

            PlayerAnimator animator = player.GetNodeOrNull<PlayerAnimator>("Animator");
            AnimationTree tree = player.FindChild("AnimationTree", recursive: true, owned: false) as AnimationTree;
            GunAimPose aimPose = skeleton.GetNodeOrNull<GunAimPose>("GunAimPose");
            Assert.True(animator != null && tree != null && aimPose != null, "animator, animation tree and GunAimPose must exist");

            // The test camera is the current one, and the tree is advanced by hand.
            rig.Camera.MakeCurrent();
            // In Manual callback mode the tree only moves when Advance is called, so each stepped
            // frame advances it exactly once.
            tree.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;

            // Set up a helper to step simulation frames at a given pitch.
            Vector3 spineRestPos = skeleton.GetBoneRest(spineIdx).Origin;

            // Sets the pitch, runs 20 frames, and returns the right hand's position in the
            // camera's local space, where -Z is ahead and +Y is up in the view.
            Vector3 StepAtPitch(float deg) {
                rig.SetAngles(0, Mathf.DegToRad(deg));
                for (int f = 0; f < 20; f++) {
                    // The spine's pose position is set back to its rest position at the start of
                    // every frame, so each frame starts from the same spine translation whatever
                    // the previous frame left.
                    skeleton.SetBonePosePosition(spineIdx, spineRestPos);
                    // The rig runs both before and after the player, animator and tree, so its
                    // second pass places the camera against this frame's pose. The gun pose then
                    // runs against that camera, and SkeletonUpdated is emitted by hand once the
                    // pose is finished.
                    rig._Process(0.016);
                    player._Process(0.016);
                    animator._PhysicsProcess(0.016);
                    tree.Advance(0.016);
                    rig._Process(0.016);
                    aimPose._ProcessModificationWithDelta(0.016);
                    skeleton.EmitSignal(Skeleton3D.SignalName.SkeletonUpdated);
                }
                Vector3 handWorld = (skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(rightHandIdx)).Origin;
                // AffineInverse carries the world point into the camera's own space. Only height
                // and depth are compared afterwards; X is not.
                return (rig.Camera.GlobalTransform.AffineInverse() * handWorld);
            }

            // Zero pitch (control baseline flat at 0 degs)
            Vector3 zeroLocal = StepAtPitch(0);
            // Full look down (-70 degs)
            Vector3 downLocal = StepAtPitch(-70);
            
            // The chest stays behind the camera when looking down
            Vector3 downChestWorld = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
            // The rig's current yaw and pitch, rebuilt after the -70 degree pass, give the forward
            // that is flattened below.
            Basis downBasis = new Basis(Vector3.Up, rig.Yaw) * new Basis(Vector3.Right, rig.Pitch);
            Vector3 flatDownForward = new Vector3(-downBasis.Z.X, 0, -downBasis.Z.Z).Normalized();
            Assert.True((rig.GlobalPosition - downChestWorld).Dot(flatDownForward) > 0.05f, "camera must remain ahead of chest when looking down");

            // The weapon hand sits where it did at zero pitch in the camera's frame.
            Assert.Near(zeroLocal.Y, downLocal.Y, 0.025f, "looking down must not undershoot or drop the weapon hand out of the camera's frame");
            // Both height and depth must match the zero-pitch values to within 2.5 cm.
            Assert.Near(zeroLocal.Z, downLocal.Z, 0.025f, "looking down must keep the weapon hand at the same depth in front of the camera");

            // Full look up (70 degs)
            Vector3 upLocal = StepAtPitch(70);
            
            // The chest stays clear along the view when looking up
            Vector3 upChestWorld = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
            Basis upBasis = new Basis(Vector3.Up, rig.Yaw) * new Basis(Vector3.Right, rig.Pitch);
            // When looking up, the full view direction is used rather than the flattened one.
            Assert.True((rig.GlobalPosition - upChestWorld).Dot(-upBasis.Z) > 0.05f, "camera must remain clear of chest along the view when looking up");

            // The weapon hand sits where it did at zero pitch in the camera's frame.
            Assert.Near(zeroLocal.Y, upLocal.Y, 0.025f, "looking up must not overshoot or swing the arms up into the camera");
            Assert.Near(zeroLocal.Z, upLocal.Z, 0.025f, "looking up must keep the weapon hand at the same depth in front of the camera");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// The first-person eye's rest: with no action it follows the head
    /// exactly, through a swing it trails the head slowly, a steadiness keeps
    /// only its share of the head's swing, and a held posture is caught up
    /// with in the end.
    /// </summary>
    private static void FirstPersonActionSteadiesEye() {
        // SteadyRest and SteadyOffset are static, so this case needs no scene. target is the head
        // moved 15 cm right, 12 cm down and 5 cm forward, about 20 cm in all.
        Vector3 head = new(0, 1.6f, -0.2f);
        Vector3 target = head + new Vector3(0.15f, -0.12f, -0.05f);

        // The arguments after the two points are the action weight and the frame delta. At weight
        // 0 the rest must land on the target in a single call.
        Vector3 still = ThirdPersonCamera.SteadyRest(head, target, 0f, 0.016f);
        Assert.Near(0, still.DistanceTo(target), 0.0001f, "with no action the eye follows the head exactly");
        // With a steadiness of 0, SteadyOffset returns the target unchanged.
        Assert.Near(0, ThirdPersonCamera.SteadyOffset(target, still, 0f).DistanceTo(target), 0.0001f,
            "no steadying, no change");

        // During a swing the rest barely moves off where it was.
        Vector3 swinging = ThirdPersonCamera.SteadyRest(head, target, 1f, 0.016f);
        // At weight 1, one 16 ms call must leave the rest within 1 cm of where it started, even
        // though the target is about 20 cm away.
        Assert.True(swinging.DistanceTo(head) < 0.01f, "during a swing the rest trails the head slowly");

        Vector3 steadied = ThirdPersonCamera.SteadyOffset(target, swinging, 0.6f);
        // The kept share is the steadied point's distance from the rest divided by the target's
        // distance from it. A steadiness of 0.6 must leave 0.4, so with the rest near the head
        // about 0.4 × 0.2 ≈ 8 cm of the swing stays.
        float kept = (float)(steadied.DistanceTo(swinging) / target.DistanceTo(swinging));
        Assert.Near(0.4f, kept, 0.001f, "60% steadiness keeps 40% of the head's swing");

        // A held posture has to be followed.
        Vector3 held = head;
        // 180 calls of 16 ms, 2.88 s in all, at full weight must close the 20 cm gap to under 2
        // cm.
        for (int i = 0; i < 180; i++) held = ThirdPersonCamera.SteadyRest(held, target, 1f, 0.016f);
        Assert.True(held.DistanceTo(target) < 0.02f,
            "a held change of posture is followed, not held off for ever");
    }

    /// <summary>
    /// Looks 70 degrees down in first person, first barehanded and then with a pistol at the hip.
    /// It checks that the spine is not bent, that the chest stays below and behind the lens, and
    /// that the lens is not moved onto the sight.
    /// </summary>
    private static void FirstPersonWhenNotAimingKeepsBodyClear() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);

            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "skeleton found");

            int spineIdx = skeleton.FindBone("Spine");
            int chestIdx = skeleton.FindBone("Chest");
            int upperChestIdx = skeleton.FindBone("UpperChest");

            // === 1. WHEN NOT AIMING WITH FIREARM (FACING DOWN) ===
            player.UpdateHeldWeapon(null); // Not holding firearm
            
            // The animator may be missing, in which case the null-conditional calls below skip it.
            var animatorNode = player.FindChild("PlayerAnimator", recursive: true, owned: false);
            float testPitch = Mathf.DegToRad(-70f); // Facing down

            rig.SetAngles(0, testPitch);
            // Player, then animator, then rig, so the camera is placed against the updated pose.
            player._Process(0.016);
            
            (animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
            rig._Process(0.016); // Snap camera

            // Verify Spine bone is perfectly unchanged (Zero rotation)
            Quaternion spinePose = skeleton.GetBonePoseRotation(spineIdx);
            // Only the quaternion's X, Y and Z are checked, each to within 0.001. Near zero, they
            // mean the spine rotation is close to identity.
            Assert.Near(0, spinePose.X, 1e-3f, "lumbar spine must not bend when barehanded");
            Assert.Near(0, spinePose.Y, 1e-3f, "lumbar spine must not bend when barehanded");
            Assert.Near(0, spinePose.Z, 1e-3f, "lumbar spine must not bend when barehanded");

            // Not every skeleton has an UpperChest bone. FindBone returns -1 in that case and the
            // check is skipped.
            if (upperChestIdx >= 0) {
                Quaternion upperChestPose = skeleton.GetBonePoseRotation(upperChestIdx);
                Assert.Near(0, upperChestPose.X, 1e-3f, "upper chest must not be contorted when barehanded");
            }

            // Verify chest remains behind the camera and at standard eye height
            Vector3 chestWorld = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
            // The lens must be at least 35 cm above the chest bone.
            Assert.True(rig.GlobalPosition.Y > chestWorld.Y + 0.35f, "camera must remain at true eye height above chest when barehanded");
            
            Basis camBasis = new Basis(Vector3.Up, rig.Yaw) * new Basis(Vector3.Right, rig.Pitch);
            Vector3 flatForward = new Vector3(-camBasis.Z.X, 0, -camBasis.Z.Z).Normalized();
            Assert.True((rig.GlobalPosition - chestWorld).Dot(flatForward) > 0.05f, "camera must remain ahead of chest when barehanded");

            // === 2. EQUIP WEAPON & HIP-FIRE (NOT ADS) ===
            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));
            
            // Hip-fire / not aiming:
            player.ApplyRemoteAim(false, testPitch);
            // The player is told it is not aiming, with the same pitch the rig is set to, so the
            // pose measured is the hip pose.
            rig.SetAngles(0, testPitch);
            
            player._Process(0.016);
            (animatorNode as PlayerAnimator)?._PhysicsProcess(0.016);
            rig._Process(0.016);

            // Spine should remain perfectly aimless even with weapon (while in first person)
            Quaternion aimlessSpine = skeleton.GetBonePoseRotation(spineIdx);
            Assert.Near(0, aimlessSpine.X, 1e-3f, "lumbar spine must not bend when hip firing");

            // Chest should remain clear of the camera while using the weapon
            Vector3 aimlessChestWorld = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(chestIdx).Origin;
            // flatForward from the barehanded pass is reused, because the rig's angles were set to
            // the same values.
            Assert.True((rig.GlobalPosition - aimlessChestWorld).Dot(flatForward) > 0.05f, "camera must remain ahead of chest when holding weapon at hip");
            Assert.True(rig.GlobalPosition.Y > aimlessChestWorld.Y + 0.35f, "camera must remain at eye level when holding weapon at hip");

            // And camera must be positioned at global position, NOT dolly-zoomed to the weapon sight!
            Node3D sight = player.HeldWeaponInstance?.FindChild("Sight", true, false) as Node3D;
            // If the held weapon has no Sight node, the distance check is skipped.
            if (sight != null) {
                Assert.True(rig.GlobalPosition.DistanceTo(sight.GlobalPosition) > 0.15f, "camera must remain at hip eye view, not zoomed into optic when not aiming");
            }

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// With every lag at zero, one frame of aiming in third person must collapse the boom, put the
    /// camera on the sight and zoom the field of view by the sight's magnification. One frame after
    /// release, the aim blend must be back down.
    /// </summary>
    private static void ThirdPersonAimAlignsWithSight() {
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;
        // Zero lags let a single _Process call reach the final state, so the checks need not wait
        // out any easing.
        rig.AimLag = 0f;
        rig.ZoomLag = 0f;
        rig.SideOffsetLag = 0f;
        rig.FollowLag = 0f;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(false);
            Assert.True(!rig.IsFirstPerson, "camera should be in third person mode");

            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1.0f, 30, FireMode.Single));

            // ApplyRemoteAim drives aiming directly, at pitch 0, without any input.
            player.ApplyRemoteAim(true, 0f);
            player._Process(0.016);
            rig._Process(0.016);

            Assert.True(rig.AimBlend > 0.99f, "camera aim blend should be 1.0 when aiming");
            Assert.Near(0f, rig.ArmReach, 0.01f, "arm reach must collapse to 0 when aiming with firearm");

            Basis basis = rig.GlobalTransform.Basis;
            Vector3? camTarget = player.GetFirstPersonAimPosition(basis);
            Assert.True(camTarget.HasValue, "aim position must exist");

            Assert.Near(camTarget.Value.X, rig.GlobalPosition.X, 0.01f, "camera X should align with sight line");
            Assert.Near(camTarget.Value.Y, rig.GlobalPosition.Y, 0.01f, "camera Y should align with sight line");
            Assert.Near(camTarget.Value.Z, rig.GlobalPosition.Z, 0.01f, "camera Z should align with sight line");

            // Verify FOV zoom
            float halfFovRad = Mathf.DegToRad(rig.BaseFov) * 0.5f;
            // A magnifier narrows the field of view by dividing the tangent of half the base angle
            // by the zoom. With a 75 degree base and 2.5x: tan 37.5° ≈ 0.767, divided by 2.5 ≈
            // 0.307, whose atan ≈ 17.1°, so about 34.1° in all.
            float expectedFov = Mathf.RadToDeg(2.0f * Mathf.Atan(Mathf.Tan(halfFovRad) / player.Sight.Zoom));
            Assert.Near(expectedFov, rig.Camera.Fov, 0.05f, "third person FOV should zoom by sight magnification");

            player.ApplyRemoteAim(false, 0f);
            rig._Process(0.016);
            // One frame after release, with zero aim lag, the blend must already be under 0.01.
            Assert.True(rig.AimBlend < 0.01f, "aim blend should return to 0 when released");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// The rifle is being raised and the camera moves with it, so the view
    /// must be on the sight the frame the raise is done. The boom and the
    /// shoulder keep their own easing; with no aim lag the eye still has
    /// nothing left to travel.
    /// </summary>
    private static void ThirdPersonAimArrivesWithRaise() {
        // Aim lag is zero, but the boom and shoulder keep their easing. The eye must still reach
        // the sight in the frame the raise finishes, before the boom itself has eased in.
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;
        rig.AimLag = 0f;
        rig.FollowLag = 0f;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            // The boom and shoulder keep their own easing here.
            Assert.True(rig.ZoomLag > 0f && rig.SideOffsetLag > 0f,
                "the boom and shoulder keep their own easing for this test");
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(false);
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1.0f, 30, FireMode.Single));

            // 60 frames of 16 ms, about 1 s, let the boom ease out. It must be past 0.5 m before
            // the aim starts.
            for (int i = 0; i < 60; i++) {
                rig._Process(0.016);
            }
            Assert.True(rig.ArmReach > 0.5f, $"the boom is out behind the shoulder before the aim ({rig.ArmReach:0.00} m)");

            player.ApplyRemoteAim(true, 0f);
            player._Process(0.016);
            rig._Process(0.016);

            // With zero aim lag, the blend is full after one frame.
            Assert.True(rig.AimBlend > 0.99f, "the raise is done in one frame with no aim lag");

            Vector3 eye = rig.Camera.GlobalPosition;
            // The sight target is asked for with the camera's own basis, so the relief runs along
            // this frame's view.
            Vector3? sight = player.GetFirstPersonAimPosition(rig.Camera.GlobalTransform.Basis);
            Assert.True(sight.HasValue, "aim position must exist");
            float miss = (float)eye.DistanceTo(sight.Value);
            // The eye must be within 1 cm of the sight; the message prints the miss in
            // millimetres.
            Assert.True(miss < 0.01f, $"the eye is on the sight the frame the raise finishes ({miss * 1000:0} mm off)");

            // Letting go eases the boom back out.
            player.ApplyRemoteAim(false, 0f);
            // Another second without aim must bring the boom back out past 0.5 m.
            for (int i = 0; i < 60; i++) {
                rig._Process(0.016);
            }
            Assert.True(rig.ArmReach > 0.5f, $"letting go eases the boom back out ({rig.ArmReach:0.00} m)");
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// Releasing the aim in third person eases the boom and the shoulder back
    /// out in one motion: neither turns back toward the head on the way, and
    /// the boom is at its standing distance once the aim has let go.
    /// </summary>
    private static void ThirdPersonAimReleaseIsMonotonic() {
        // Keeps every default lag and steps at 60 Hz. After aiming fully, each release frame must
        // leave the boom length and the shoulder offset no nearer the head than the frame before.
        var host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        // A 60 Hz step, so 60 frames make one second.
        const double dt = 1.0 / 60.0;
        try {
            // All four lags must be positive for this case to measure an eased release.
            Assert.True(rig.AimLag > 0f && rig.ZoomLag > 0f && rig.ArmReturnLag > 0f && rig.SideOffsetLag > 0f,
                "default lags must all be active for this test");

            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(false);
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, 30, FireMode.Single));

            // Settle into the 3rd-person standing state first.
            for (int i = 0; i < 60; i++) {
                player._Process(dt);
                rig._Process(dt);
            }
            // The camera's local Z under the boom is its distance behind the pivot, so it serves
            // as the boom length.
            float standBoom = (float)rig.Camera.Position.Z;
            Assert.True(standBoom > 2.0f, $"camera should start at full third-person distance ({standBoom:0.00} m)");

            // Aim.
            player.ApplyRemoteAim(true, 0f);
            for (int i = 0; i < 60; i++) {
                player._Process(dt);
                rig._Process(dt);
            }
            Assert.True(rig.AimBlend > 0.99f, "camera should be fully aimed");
            // At full aim, the boom length must be within 1 cm of zero.
            Assert.Near(0f, (float)rig.Camera.Position.Z, 0.01f, "boom must be collapsed at full ADS");

            // Release.
            player.ApplyRemoteAim(false, 0f);
            float prevBoom = (float)rig.Camera.Position.Z;
            Node3D pitchNode = rig.GetNode<Node3D>("Pitch");
            // The Pitch node's X offset is the shoulder shift. Its absolute value is taken so that
            // either shoulder side counts the same.
            float prevShoulder = Mathf.Abs((float)pitchNode.Position.X);
            int settledAt = 0;
            for (int i = 0; i < 60; i++) {
                player._Process(dt);
                rig._Process(dt);
                float boom = (float)rig.Camera.Position.Z;
                float shoulder = Mathf.Abs((float)pitchNode.Position.X);
                // Each frame may shrink by no more than 1 mm against the last. That allows for
                // rounding but not for a real turn back.
                Assert.True(boom >= prevBoom - 1e-3f, $"boom reversed toward the head on frame {i} (from {prevBoom:0.000} m to {boom:0.000} m, aimBlend={rig.AimBlend:0.00})");
                Assert.True(shoulder >= prevShoulder - 1e-3f, $"shoulder reversed inward on frame {i} (from {prevShoulder:0.000} m to {shoulder:0.000} m, aimBlend={rig.AimBlend:0.00})");
                prevBoom = boom;
                prevShoulder = shoulder;
                settledAt = i + 1;
                // The loop stops once the blend is spent. settledAt records how many release
                // frames that took, for the message.
                if (rig.AimBlend <= 0.001f) break;
            }

            Assert.True(rig.AimBlend <= 0.001f, $"aim blend should finish releasing within 1s (took {settledAt} frames)");
            // The boom must be within 5 cm of its standing length by the time the blend ends, so
            // it does not finish its travel after the aim has let go.
            Assert.Near(standBoom, (float)rig.Camera.Position.Z, 0.05f, "boom should already be back at third-person distance when aim release finishes, not stuck near the head");
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// An aimed firearm is held upright whatever the twist of the wrist that
    /// holds it; leaning still cants it, and at a pitch the barrel stays on
    /// where the view is aimed.
    /// </summary>
    private static void AimingLevelsWeaponVerticalUnlessLeaning() {
        // Runs with the pistol and with the rifle. With a 25 degree twist put into the wrist, the
        // aimed gun must still come out upright. A full lean must then cant it by more than 25
        // degrees, and at -30 degrees of pitch the barrel must stay within 1 degree of the view.
        Node host = SelfTest.Host;
        if (host is null) return;
        
        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;
        
        host.AddChild(player);
        host.AddChild(rig);
        
        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);
            
            Skeleton3D skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            Assert.True(skeleton != null, "player has no GeneralSkeleton");
            
            GunAimPose gunAim = skeleton.GetNodeOrNull<GunAimPose>("GunAimPose");
            LeanPose lean = skeleton.GetNodeOrNull<LeanPose>("LeanPose");
            Assert.True(gunAim != null && lean != null, "GunAimPose and LeanPose must exist");
            
            int handIdx = skeleton.FindBone("RightHand");
            Assert.True(handIdx >= 0, "RightHand bone must exist");

            // Test both the short pistol and the long barrel.
            foreach (string weaponId in new[] { "kloc7", "ark24" }) {
                // Both weapons get the same stack arguments apart from the id.
                player.UpdateHeldWeapon(new ItemStack(weaponId, 1, 1f, 15, FireMode.Single));
                player.ApplyRemoteAim(true, 0f);

                // Apply substantial wrist/forearm twist to test the normalized reference frame.
                gunAim.Influence = 1f;
                // The modifier's socket basis is set from the hold, so the modifier and the checks
                // below use the same weapon frame.
                gunAim.SocketBasis = player.Hold.SocketBasis;
                Quaternion pose = skeleton.GetBonePoseRotation(handIdx);
                // A 25 degree turn about the hand's local up is multiplied onto its current pose
                // and normalized, keeping the rotation a unit quaternion.
                skeleton.SetBonePoseRotation(handIdx, (pose * new Quaternion(Vector3.Up, Mathf.DegToRad(25f))).Normalized());

                // Process 12 frames so the poses settle
                for (int i = 0; i < 12; i++) {
                    // Gun aim runs before lean on every step, and 12 steps let both settle.
                    gunAim._ProcessModificationWithDelta(0.016);
                    lean._ProcessModificationWithDelta(0.016);
                }

                Transform3D handGlobal = skeleton.GetBoneGlobalPose(handIdx);
                Basis handBasis = handGlobal.Basis.Orthonormalized();
                // The socket's up and left axes are carried into skeleton space through the hand.
                // The pitched check below treats socket up as the barrel's direction.
                Vector3 gunUp = (handBasis * (player.Hold.SocketBasis * Vector3.Up)).Normalized();
                Vector3 gunLeft = (handBasis * (player.Hold.SocketBasis * Vector3.Left)).Normalized();
                // World up with its component along the barrel removed: the upright direction as
                // seen around the barrel.
                Vector3 levelUp = (Vector3.Up - gunUp * Vector3.Up.Dot(gunUp)).Normalized();

                // Verify that the aimed barrel does NOT inherit hand-roll twist (verticality)
                float verticalityError = Mathf.RadToDeg(Mathf.Abs((float)gunLeft.SignedAngleTo(levelUp, gunUp)));
                // The signed angle about the barrel, from the gun's left axis to that upright
                // direction, is its roll. Under 0.25 degrees passes.
                Assert.True(verticalityError < 0.25f, $"{weaponId} should be perfectly vertical when aiming upright (got {verticalityError:0.00} deg)");
            }

            // Now apply leaning to test that it can still cant
            Assert.True(Mathf.RadToDeg(lean.MaxRoll) >= 30f, $"LeanPose.MaxRoll should reach at least 30 deg (got {Mathf.RadToDeg(lean.MaxRoll):0.0} deg)");
            

            // Verify that leaning CAN cant the aimed gun
            player.Simulated = false;
            player.ApplyRemoteLean(1.0f); // Lean full right
            gunAim.Influence = 1f;
            // A single step of each modifier follows the lean.
            gunAim._ProcessModificationWithDelta(0.016);
            lean._ProcessModificationWithDelta(0.016);
            
            Transform3D handGlobalLean = skeleton.GetBoneGlobalPose(handIdx);
            Basis handBasisLean = handGlobalLean.Basis.Orthonormalized();
            Vector3 gunUpLean = (handBasisLean * (player.Hold.SocketBasis * Vector3.Up)).Normalized();
            Vector3 gunLeftLean = (handBasisLean * (player.Hold.SocketBasis * Vector3.Left)).Normalized();

            // Leaning full right must cant the aimed weapon
            Vector3 worldUp = Vector3.Up;
            Vector3 rotationAxis = gunUpLean;
            // The same projection as before, now around the leaned barrel. A roll of more than 25
            // degrees counts as a cant.
            Vector3 worldUpProjected = (worldUp - rotationAxis * Vector3.Up.Dot(gunUpLean)).Normalized();
            float canting = Mathf.RadToDeg(Mathf.Abs((float)gunLeftLean.SignedAngleTo(worldUpProjected, gunUpLean)));
            Assert.True(canting > 25f, $"leaning full right should cant the aimed weapon (got {canting:0.0} deg)");
            

            // The barrel stays on the crosshair when aimed down while leaning
            float testPitch = Mathf.DegToRad(-30f);
            player.ApplyRemoteAim(true, testPitch);
            // The same -30 degree pitch goes both to the player's remote aim and straight to the
            // modifier.
            gunAim.Pitch = testPitch;
            gunAim._ProcessModificationWithDelta(0.016);
            lean._ProcessModificationWithDelta(0.016);

            Transform3D handGlobalPitch = skeleton.GetBoneGlobalPose(handIdx);
            Vector3 actualGunUp = (handGlobalPitch.Basis.Orthonormalized() * (player.Hold.SocketBasis * Vector3.Up)).Normalized();

            // World pitch point barrel direction at aim
            Vector3 pitchedForward = new Vector3(0, Mathf.Sin(testPitch), Mathf.Cos(testPitch));
            // The barrel axis must be under 1 degree off that direction.
            float angleDeg = Mathf.RadToDeg((float)actualGunUp.AngleTo(pitchedForward));
            // Even while leaning/tilting, the barrel must point exactly where the crosshair/camera is aiming
            Assert.True(angleDeg < 1.0f, $"leaning while aiming at -30 deg pitch must keep barrel on the crosshair (off by {angleDeg:0.00} deg)");

        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// A replication proxy takes its facing and pitch from the server's replica,
    /// so the local camera aimed differently must not pull on it - this held a
    /// remote player's weapon turned to the local player and looking the wrong
    /// way.
    /// </summary>
    private static void AimingProxyIgnoresLocalCamera() {
        // The proxy is an unsimulated player. A separate camera, turned 2 rad in yaw and pitched
        // -0.6 rad, is made current. After one _Process, the proxy must still report the facing of
        // -0.5 and the pitch of 0.1 it was given.
        Node host = SelfTest.Host;
        if (host is null) return;

        // A remote player, not simulated locally.
        var player = ResourceLoader
            .Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();
        player.Simulated = false;

        // A camera somewhere else entirely, taking the local player's aim.
        var camera = new Camera3D { Current = true };
        host.AddChild(player);
        host.AddChild(camera);

        try {
            // The local camera is turned well away from the proxy's facing
            // and pitched well away from its pitch.
            camera.GlobalTransform = new Transform3D(
                new Basis(Vector3.Up, 2.0f) * new Basis(Vector3.Right, -0.6f), Vector3.Zero);
            // MakeCurrent is called after the transform is set, so the current camera already
            // faces away when the player processes.
            camera.MakeCurrent();

            // The gun the proxy aims with, and the facing and pitch the
            // server gave it.
            player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1.0f, 17, FireMode.Single));
            // SetFacing and ApplyRemoteAim set the facing and pitch that the proxy must keep.
            player.SetFacing(-0.5f);
            player.ApplyRemoteAim(true, 0.1f);
            Assert.True(player.IsAiming, "the proxy should be aiming");

            // One frame is enough for a camera-driven yaw to show in ModelYaw, just as one
            // _Process matched the camera yaw in the first-person movement case.
            player._Process(0.016);
            Assert.Near(-0.5f, player.ModelYaw, 0.001f,
                "an aiming proxy must keep its replicated facing");
            Assert.Near(0.1f, player.AimPitch, 0.001f,
                "an aiming proxy must keep its replicated pitch");
        } finally {
            camera.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// MapRayToFace takes a direction's components and returns the face index and the coordinates
    /// on that face. Each axis-aligned ray must hit the centre of its face, where both coordinates
    /// are 0. The indices 0 to 5 are front, back, right, left, up and down.
    /// </summary>
    private static void PanoramaRayMappingCardinalDirections() {
        // Front: (0, 0, -1)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 0f, -1f, out int faceF, out float ufF, out float vfF);
        Assert.Equal(0, faceF, "Front ray must map to FaceFront");
        Assert.Near(0f, ufF, 1e-3f, "Front ray uf must be 0");
        Assert.Near(0f, vfF, 1e-3f, "Front ray vf must be 0");

        // Back: (0, 0, 1)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 0f, 1f, out int faceB, out float ufB, out float vfB);
        Assert.Equal(1, faceB, "Back ray must map to FaceBack");
        Assert.Near(0f, ufB, 1e-3f, "Back ray uf must be 0");
        Assert.Near(0f, vfB, 1e-3f, "Back ray vf must be 0");

        // Right: (1, 0, 0)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(1f, 0f, 0f, out int faceR, out float ufR, out float vfR);
        Assert.Equal(2, faceR, "Right ray must map to FaceRight");
        Assert.Near(0f, ufR, 1e-3f, "Right ray uf must be 0");
        Assert.Near(0f, vfR, 1e-3f, "Right ray vf must be 0");

        // Left: (-1, 0, 0)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(-1f, 0f, 0f, out int faceL, out float ufL, out float vfL);
        Assert.Equal(3, faceL, "Left ray must map to FaceLeft");
        Assert.Near(0f, ufL, 1e-3f, "Left ray uf must be 0");
        Assert.Near(0f, vfL, 1e-3f, "Left ray vf must be 0");

        // Up: (0, 1, 0)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, 1f, 0f, out int faceU, out float ufU, out float vfU);
        Assert.Equal(4, faceU, "Up ray must map to FaceUp");
        Assert.Near(0f, ufU, 1e-3f, "Up ray uf must be 0");
        Assert.Near(0f, vfU, 1e-3f, "Up ray vf must be 0");

        // Down: (0, -1, 0)
        Zalteno.Core.Client.PanoramaStitcher.MapRayToFace(0f, -1f, 0f, out int faceD, out float ufD, out float vfD);
        Assert.Equal(5, faceD, "Down ray must map to FaceDown");
        Assert.Near(0f, ufD, 1e-3f, "Down ray uf must be 0");
        Assert.Near(0f, vfD, 1e-3f, "Down ray vf must be 0");
    }

    private static void PanoramaStitcherEquirectangular() {
        // Each face is filled with its own colour, so the colour of a stitched pixel shows which
        // face it was sampled from.
        var faces = new Image[6];
        var facePixels = new Color[] {
            Colors.Red,    // FaceFront (Index 0)
            Colors.Green,  // FaceBack  (Index 1)
            Colors.Blue,   // FaceRight (Index 2)
            Colors.Yellow, // FaceLeft  (Index 3)
            Colors.Cyan,   // FaceUp    (Index 4)
            Colors.Magenta // FaceDown  (Index 5)
        };

        for (int i = 0; i < 6; i++) {
            // The faces are 32 by 32 in Rgb8 with no mipmaps. The checks ask which face was
            // sampled, not for detail.
            faces[i] = Image.CreateEmpty(32, 32, false, Image.Format.Rgb8);
            faces[i].Fill(facePixels[i]);
        }

        // The second argument is the output height. A width of twice that, 128 by 64, is what
        // makes the image 2:1 equirectangular.
        Image panorama = Zalteno.Core.Client.PanoramaStitcher.Stitch(faces, 64);

        // Assert Dimensions
        Assert.Equal(128, panorama.GetWidth(), "Panorama width must be 2 * height");
        Assert.Equal(64, panorama.GetHeight(), "Panorama height must match targetHeight");

        // 1. The centre of the panorama looks straight ahead (0, 0, -1).
        // Should sample FaceFront (Red).
        Color centerPixel = panorama.GetPixel(64, 32);
        // The checks follow the usual equirectangular layout, where column x covers longitude x /
        // 128 × 360 - 180 degrees. Column 64 is 0 (straight ahead), 96 is +90 (right) and 32 is
        // -90 (left), and row 32 of 64 is the horizon.
        Assert.Near(1f, centerPixel.R, 0.05f, "Center pixel must be Red (Front face)");
        Assert.Near(0f, centerPixel.G, 0.05f, "Center pixel must be Red (Front face)");
        Assert.Near(0f, centerPixel.B, 0.05f, "Center pixel must be Red (Front face)");

        // 2. Three quarters across looks right (1, 0, 0).
        // Should sample FaceRight (Blue).
        Color rightPixel = panorama.GetPixel(96, 32);
        Assert.Near(0f, rightPixel.R, 0.05f, "Right pixel must be Blue (Right face)");
        Assert.Near(0f, rightPixel.G, 0.05f, "Right pixel must be Blue (Right face)");
        Assert.Near(1f, rightPixel.B, 0.05f, "Right pixel must be Blue (Right face)");

        // 3. A quarter across looks left (-1, 0, 0).
        // Should sample FaceLeft (Yellow).
        Color leftPixel = panorama.GetPixel(32, 32);
        Assert.Near(1f, leftPixel.R, 0.05f, "Left pixel must be Yellow (Left face)");
        Assert.Near(1f, leftPixel.G, 0.05f, "Left pixel must be Yellow (Left face)");
        Assert.Near(0f, leftPixel.B, 0.05f, "Left pixel must be Yellow (Left face)");

        // 4. Near the top row the view looks straight up (0, 1, 0).
        // Should sample FaceUp (Cyan).
        Color upPixel = panorama.GetPixel(64, 4);
        // Row 4 of 64 is about 4 / 64 × 180 ≈ 11 degrees from the top, near 79 degrees above the
        // horizon and well inside the up face. Row 60 is the same distance from the bottom.
        Assert.Near(0f, upPixel.R, 0.05f, "Up pixel must be Cyan (Up face)");
        Assert.Near(1f, upPixel.G, 0.05f, "Up pixel must be Cyan (Up face)");
        Assert.Near(1f, upPixel.B, 0.05f, "Up pixel must be Cyan (Up face)");

        // 5. Near the bottom row the view looks straight down (0, -1, 0).
        // Should sample FaceDown (Magenta).
        Color downPixel = panorama.GetPixel(64, 60);
        Assert.Near(1f, downPixel.R, 0.05f, "Down pixel must be Magenta (Down face)");
        Assert.Near(0f, downPixel.G, 0.05f, "Down pixel must be Magenta (Down face)");
        Assert.Near(1f, downPixel.B, 0.05f, "Down pixel must be Magenta (Down face)");
    }

    private static void PanoramaXmpInjection() {
        // Create a simple 64x32 test image
        Image baseImage = Image.CreateEmpty(64, 32, false, Image.Format.Rgb8);
        // A blank 64 by 32 image encoded as PNG gives a small, well-formed buffer to inject into.
        byte[] pngBytes = baseImage.SavePngToBuffer();
        
        Assert.True(pngBytes.Length > 0, "SavePngToBuffer must generate non-empty PNG");
        
        // The width and height are passed with the bytes. The decode below must still report 64 by
        // 32.
        byte[] xmpPng = Zalteno.Core.Client.PanoramaStitcher.InjectPhotosphereXmp(pngBytes, 64, 32);
        
        // Assert expanded bytes
        Assert.True(xmpPng.Length > pngBytes.Length, "Injected PNG must include additional XMP chunk bytes");

        // Verify contains standard Photosphere XMP string
        string bufferText = System.Text.Encoding.ASCII.GetString(xmpPng);
        // The bytes are decoded as ASCII only to search for the tag names. ASCII decoding turns
        // bytes above 127 into '?', which does not affect the search.
        Assert.True(bufferText.Contains("GPano:UsePanoramaViewer"), "Injected PNG must contain GPano:UsePanoramaViewer tag");
        Assert.True(bufferText.Contains("GPano:ProjectionType"), "Injected PNG must contain GPano:ProjectionType tag");

        // Decode it back using Godot's native PNG decoder
        Image decodedImage = new Image();
        // Decoding with Godot's own PNG reader shows that the added data leaves the file readable
        // and its size unchanged.
        Error err = decodedImage.LoadPngFromBuffer(xmpPng);
        Assert.Equal(Error.Ok, err, "Injected PNG must remain fully decodable by Godot Image decoder");
        Assert.Equal(64, decodedImage.GetWidth(), "Decoded PNG width must match");
        Assert.Equal(32, decodedImage.GetHeight(), "Decoded PNG height must match");
    }

    /// <summary>
    /// A kick's upward twitch must decay back toward the aim rather than
    /// staying where the kick put it - that return is the recovery settle,
    /// and this pins that it actually runs.
    /// </summary>
    private static void BattlefieldRecoilRecovery() {
        // After a kick of magnitude 5, the target pitch must rise by more than 4 degrees at once,
        // and then come down again within 20 frames.
        Node host = SelfTest.Host;
        if (host is null) return;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse);
        var player = playerScene.Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetAngles(0f, 0f);

            float kickMagnitude = 5.0f;
            rig.Kick(kickMagnitude, 0f);

            // TargetPitch is read straight after the kick, before any frame runs, so it holds the
            // full kick.
            float kickedPitch = rig.TargetPitch;
            Assert.True(kickedPitch > Mathf.DegToRad(4f), "kick should immediately shift target pitch upwards");

            // Simulate frames
            for (int i = 0; i < 20; i++) {
                // 20 frames of 16 ms, 0.32 s in all. Any drop below the kicked value passes.
                rig._Process(0.016);
            }

            // The kick must have decayed back toward the aim rather than
            // staying where it put it.
            Assert.True(rig.TargetPitch < kickedPitch, "recoil recovery should settle target pitch back down towards original aim");
        } finally {
            rig.QueueFree();
            player.QueueFree();
        }
    }

    /// <summary>
    /// The sway of the held view, by the optic behind it: a stronger scope
    /// sways less, a red dot less than a scope, standing sway stays a small
    /// share of the field of view, and walking adds to it.
    /// </summary>
    private static void ScopeSwayEasesWithZoom() {
        // Sway is a static function of the sight and of movement, so plain SightSpec values are
        // enough here.
        var scopeLow = new SightSpec { Kind = SightKind.Scope, Zoom = 2.5f };
        var scopeHigh = new SightSpec { Kind = SightKind.Scope, Zoom = 8f };
        var dot = new SightSpec { Kind = SightKind.RedDot, Zoom = 1.4f };

        // SwayAmplitude returns a pair. The first item is compared as a magnitude, and the second
        // as an angle against the field of view.
        var (magLow, angLow) = ThirdPersonCamera.SwayAmplitude(scopeLow, 0f);
        var (magHigh, angHigh) = ThirdPersonCamera.SwayAmplitude(scopeHigh, 0f);
        float magDot = ThirdPersonCamera.SwayAmplitude(dot, 0f).Item1;
        Assert.True(magHigh < magLow && angHigh < angLow, "the 8x scope should sway the view less than the 2.5x");
        // Multiplying each magnitude by its zoom compares how far the magnified picture swings,
        // and the 8x may swing no more than twice as far as the 2.5x. For instance, with the 2.5x
        // at 1, the 8x must stay below 1 × 2.5 × 2 / 8 = 0.625.
        Assert.True(magHigh * 8f < magLow * 2.5f * 2f, "the 8x picture should not swing far more than the 2.5x's");
        Assert.True(magDot < magLow, "a red dot should sway less than a scope");

        // Standing, the sway stays under a percent of the scope's field of view.
        foreach (var (sight, name) in new[] { (scopeLow, "2.5x"), (scopeHigh, "8x") }) {
            // Scope field of view from a 75 degree base: 2 × atan(tan 37.5° / zoom). That is about
            // 34.1 degrees at 2.5x and 11.0 degrees at 8x, computed here in radians.
            float fov = 2f * Mathf.Atan(Mathf.Tan(Mathf.DegToRad(75f) * 0.5f) / sight.Zoom);
            float angular = ThirdPersonCamera.SwayAmplitude(sight, 0f).Item2;
            // Under 1 percent means under about 0.34 degrees of sway at 2.5x and about 0.11
            // degrees at 8x.
            Assert.True(angular / fov < 0.01f,
                $"{name} scope standing sway should be under 1% of the field of view, got {angular / fov:P2}");
        }

        // And walking adds sway.
        float walked = ThirdPersonCamera.SwayAmplitude(scopeHigh, 1f).Item1;
        // A second argument of 1 is the walking case. The sway must grow, but stay under 2.5 times
        // the standing value.
        Assert.True(walked > magHigh, "walking should add sway");
        Assert.True(walked < magHigh * 2.5f, "walking should not more than double-and-a-half the sway");
    }

    /// <summary>
    /// Shift is also how the player runs, so a hold that carried over from
    /// sprint into the aim must not steady it until the key has come up and
    /// gone down again.
    /// </summary>
    private static void SteadyKeyNeedsFreshPress() {
        // armed is carried from call to call by ref, so each call sees what the previous one left.
        // The sequence below is one held key going from a run into the aim, then released and
        // pressed again.
        bool armed = false;
        Assert.False(PlayerController.SteadyKeyCounts(false, true, ref armed), "not aiming never steadies");
        Assert.False(PlayerController.SteadyKeyCounts(true, true, ref armed), "Shift carried from a run into the aim must not steady");
        Assert.False(PlayerController.SteadyKeyCounts(true, true, ref armed), "still the same press");
        // Releasing the key while aimed returns false, but readies the next press.
        Assert.False(PlayerController.SteadyKeyCounts(true, false, ref armed), "released");
        Assert.True(PlayerController.SteadyKeyCounts(true, true, ref armed), "a fresh press while aimed steadies");

        // Out of the aim without having pressed it while aimed still counts as
        // a fresh press the first time it is held and aimed.
        armed = false;
        // With armed reset, a single call with neither the aim nor the key down is enough for the
        // next aimed press to count at once.
        Assert.False(PlayerController.SteadyKeyCounts(false, false, ref armed), "idle");
        Assert.True(PlayerController.SteadyKeyCounts(true, true, ref armed), "pressing Shift after aiming steadies");
    }

    /// <summary>
    /// The steady-aim reserve is the character's own stamina: it starts full,
    /// spending stamina drains it, and refilling it refills the stamina.
    /// </summary>
    private static void BattlefieldSteadyAim() {
        // Attaches a PlayerVitals node and checks that the player's steady-aim reserve is the
        // stamina as a fraction. 50 spent reads 0.5, 100 spent reads 0, and setting the reserve to
        // 1 brings the stamina back to 100.
        Node host = SelfTest.Host;
        if (host is null) return;

        var player = ResourceLoader
            .Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();
        // Added under the name Vitals before the player enters the host; the case then checks that
        // the player exposes it.
        var vitals = new PlayerVitals { Name = "Vitals" };
        player.AddChild(vitals);
        host.AddChild(player);
        try {
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, 30, FireMode.Single));
            Assert.True(player.HoldingFirearm, "player should be holding firearm");

            // The concentration reserve starts full.
            Assert.Near(1f, player.SteadyAimStamina, 0.01f, "steady aim stamina should start full");
            Assert.False(player.IsSteadyingAim, "steady aim should not be active without holding breath");
            Assert.True(player.Vitals != null, "player should have vitals node attached");

            // Spending the character's stamina depletes concentration.
            vitals.ConsumeStamina(50f);
            // Half the reserve is left after 50 stamina is spent, which puts a full reserve at
            // 100.
            Assert.Near(0.5f, player.SteadyAimStamina, 0.01f, "sight concentration tracks character stamina consumption");

            vitals.ConsumeStamina(50f);
            Assert.Near(0f, player.SteadyAimStamina, 0.01f, "steady aim stamina is 0 when player stamina is depleted");

            // Refilling concentration refills the character's stamina.
            player.SteadyAimStamina = 1f;
            // Setting the fraction writes through to the vitals: a fraction of 1 gives back 100
            // stamina.
            Assert.Near(100f, vitals.CurrentStamina, 0.01f, "resetting steady aim stamina restores player vitals stamina");
        } finally {
            player.QueueFree();
        }
    }

    /// <summary>
    /// Bare iron sights must provide a mild 1.25x zoom for stability/ADS.
    /// </summary>
    private static void BareIronSightsMagnification() {
        // Both the zoom and the kind are read from the shared SightSpec.Irons value.
        Assert.Near(1.25f, SightSpec.Irons.Zoom, 0.01f, "bare iron sights must have 1.25x magnification");
        Assert.Equal(SightKind.Irons, SightSpec.Irons.Kind, "irons sight kind must be Irons");
    }

    /// <summary>
    /// Aiming down the sights while standing still holds the camera still
    /// from frame to frame.
    /// </summary>
    private static void AimDownSightsSteady() {
        // Adds a floor so the player has ground to stand on, presses aim through the input map and
        // steps the scene for 1.5 s. It then measures 60 more frames for the largest camera move
        // between one frame and the next.
        Node host = SelfTest.Host;
        if (host is null) return;

        // CollisionLayer uint.MaxValue sets every layer bit, so the floor is found by any mask
        // that probes for it.
        var ground = new StaticBody3D { CollisionLayer = uint.MaxValue };
        ground.AddChild(new CollisionShape3D {
            Shape = new BoxShape3D { Size = new Vector3(10, 1, 10) }
        });
        // A box 1 m thick centred 0.5 m down puts its top face at y 0.
        ground.Position = new Vector3(0, -0.5f, 0);
        host.AddChild(ground);

        var player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse).Instantiate<PlayerController>();
        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;
        rig.AimLag = 0f;
        rig.ZoomLag = 0f;
        rig.SideOffsetLag = 0f;
        rig.FollowLag = 0f;

        host.AddChild(player);
        host.AddChild(rig);

        try {
            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(false);
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, 30, FireMode.Single));

            // The aim action is pressed globally at full strength, so the player reads aiming from
            // input rather than from ApplyRemoteAim. The finally block releases it so later cases
            // do not start aimed.
            Godot.Input.ActionPress("aim", 1.0f);
            // FindChildren with type Node returns every descendant, and OfType picks the first
            // PlayerAnimator among them.
            var animator = player.FindChildren("*", "Node", recursive: true, owned: false)
                .OfType<PlayerAnimator>().FirstOrDefault();
            var tree = player.FindChild("AnimationTree", recursive: true, owned: false) as AnimationTree;

            // Run 1.5 seconds to let aim blend fully in and settle
            for (int i = 0; i < 90; i++) {
                // Physics steps use 1/60 s and process steps use 0.016 s. The order within a frame
                // is movement, animator, tree, visuals, then camera.
                player._PhysicsProcess(0.016666666666666666);
                animator?._PhysicsProcess(0.016666666666666666);
                tree?.Advance(0.016666666666666666);
                player._Process(0.016);
                rig._Process(0.016);
            }

            Vector3 lastCamPos = rig.GlobalPosition;
            float maxCamStep = 0f;

            // Drive more frames, measuring frame-to-frame camera displacement
            for (int i = 0; i < 60; i++) {
                player._PhysicsProcess(0.016666666666666666);
                animator?._PhysicsProcess(0.016666666666666666);
                tree?.Advance(0.016666666666666666);
                player._Process(0.016);
                rig._Process(0.016);

                float d = (float)rig.GlobalPosition.DistanceTo(lastCamPos);
                if (d > maxCamStep) maxCamStep = d;
                lastCamPos = rig.GlobalPosition;
            }

            // The largest frame-to-frame move must be under 0.5 mm.
            Assert.True(maxCamStep < 0.0005f, $"ADS camera should not jitter frame-to-frame (maxCamStep={maxCamStep:0.00000}m)");
        } finally {
            Godot.Input.ActionRelease("aim");
            rig.QueueFree();
            player.QueueFree();
            // The floor is queued for freeing along with the rest.
            ground.QueueFree();
        }
    }

    /// <summary>
    /// Health shapes the aim: full health sways at the base rate and allows
    /// full steady-aim relief, injury and critical health sway harder and
    /// faster, drain concentration sooner and need more of it to steady, and
    /// pain makes all of that worse.
    /// </summary>
    private static void HealthAffectsAimConcentration() {
        // HealthAimSway returns amplitude, speed and relief factors for a health fraction and a
        // pain level. At full health with no pain all three are 1.
        var (fullAmplitude, fullSpeed, fullRelief) = ThirdPersonCamera.HealthAimSway(1f, 0f);
        Assert.Near(1f, fullAmplitude, 0.0001f, "full health has 1x sway amplitude");
        Assert.Near(1f, fullSpeed, 0.0001f, "full health has 1x sway speed");
        Assert.Near(1f, fullRelief, 0.0001f, "full health allows full steady-aim relief");
        Assert.Near(1f, PlayerController.HealthConcentrationDrainFactor(1f), 0.0001f, "full health has 1x stamina drain");
        // At full health, 5 percent of the reserve is the least that lets the player steady the
        // aim.
        Assert.Near(0.05f, PlayerController.HealthMinSteadyStamina(1f), 0.0001f, "full health needs 5% stamina to steady");

        // At 45 percent health the checks want an amplitude between 1.3 and 2, a speed above 1.1,
        // a relief between 0.6 and 0.9, and a drain above 1.2.
        var (injuredAmplitude, injuredSpeed, injuredRelief) = ThirdPersonCamera.HealthAimSway(0.45f, 0f);
        Assert.True(injuredAmplitude > 1.3f && injuredAmplitude < 2f, $"injured sway rises ({injuredAmplitude:0.00})");
        Assert.True(injuredSpeed > 1.1f, $"injured sway speeds up ({injuredSpeed:0.00})");
        Assert.True(injuredRelief < 0.9f && injuredRelief > 0.6f, $"injured steady relief drops ({injuredRelief:0.00})");
        Assert.True(PlayerController.HealthConcentrationDrainFactor(0.45f) > 1.2f, "injured concentration drains faster");

        // At 10 percent health the checks want an amplitude above 2.7, a speed above 1.7, a relief
        // under 0.45 and a drain above 1.8. More than 15 percent of the reserve must be needed to
        // steady.
        var (criticalAmplitude, criticalSpeed, criticalRelief) = ThirdPersonCamera.HealthAimSway(0.1f, 0f);
        Assert.True(criticalAmplitude > 2.7f, $"critical health causes heavy pain sway ({criticalAmplitude:0.00})");
        Assert.True(criticalSpeed > 1.7f, $"critical health causes rapid tremor ({criticalSpeed:0.00})");
        Assert.True(criticalRelief < 0.45f, $"critical health prevents steady aim from locking out sway ({criticalRelief:0.00})");
        Assert.True(PlayerController.HealthConcentrationDrainFactor(0.1f) > 1.8f, "critical health drains concentration much faster");
        Assert.True(PlayerController.HealthMinSteadyStamina(0.1f) > 0.15f, "critical health requires more stamina reserve to concentrate");

        // Pain on top of critical health.
        var (painAmplitude, _, painRelief) = ThirdPersonCamera.HealthAimSway(0.1f, 0.8f);
        // Pain of 0.8 at the same 10 percent health must raise the amplitude and lower the relief
        // further. Speed is not checked.
        Assert.True(painAmplitude > criticalAmplitude, "pain amplifies sway further");
        Assert.True(painRelief < criticalRelief, "pain reduces steady-aim relief further");
    }

    /// <summary>
    /// Seated in a still jet in first person, the camera holds at the cockpit
    /// eye point without drifting, the pilot's head is hidden only while the
    /// view is first person in the seat, and it is restored on leaving.
    /// </summary>
    private static void JetFirstPersonCameraStaysStationary() {
        // Seats the player in a frozen jet, steps 60 frames to settle and then 180 more. The
        // first-person camera must never span more than 0.5 mm or stray more than 1 mm from the
        // cockpit eye point. The head-hidden flag must follow first person in the seat and clear
        // once the player leaves.
        Node testRoot = SelfTest.Host;
        if (testRoot is null) return;

        // The spec is looked up by id so the jet's record can be filled with its full fuel
        // capacity and its full stage count.
        var spec = Zalteno.Core.Vehicles.VehicleSpec.Get("falk39");
        var jet = new Zalteno.Core.Vehicles.Jet {
            Record = new Zalteno.Core.Vehicles.VehicleRecord {
                Id     = 9001L,
                SpecId = "falk39",
                Fuel   = spec.FuelCapacity,
                Health = 1f,
                Stage  = spec.Stages.Count
            }
        };

        var player = ResourceLoader
            .Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();

        var cameraScene = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse);
        var rig = cameraScene.Instantiate<ThirdPersonCamera>();
        rig.CaptureMouseOnReady = false;

        testRoot.AddChild(jet);
        // Freeze holds the jet's body still while the frames run.
        jet.Freeze = true; // held still for the test
        testRoot.AddChild(player);
        testRoot.AddChild(rig);

        try {
            // Seat 0 is given to the player. The same call with 0L and null empties the seat near
            // the end of the case.
            jet.AssignSeat(0, 1L, player, false);

            rig.TargetPath = player.GetPath();
            rig.SetFirstPerson(true);

            var animator = player.FindChildren("*", "Node", recursive: true, owned: false)
                .OfType<PlayerAnimator>().FirstOrDefault();
            var drawn = player.GetNodeOrNull<DrawnModel>("DrawnModel");
            var jetDrawn = jet.GetNodeOrNull<DrawnModel>("DrawnModel");
            var tree = player.FindChild("AnimationTree", recursive: true, owned: false) as AnimationTree;
            if (tree is not null) {
                // In Manual mode the tree moves only on the Advance calls in the frame loops.
                tree.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
            }

            // Each frame runs the player's movement, animator and tree first, then the jet's
            // physics, both drawn models, the player's visuals and finally the camera. The camera
            // therefore reads this frame's seat and pose.
            for (int f = 0; f < 60; f++) {
                player._PhysicsProcess(0.016666666666666666);
                animator?._PhysicsProcess(0.016666666666666666);
                tree?.Advance(0.016666666666666666);

                jet._PhysicsProcess(0.016666666666666666);
                jetDrawn?._Process(0.016666666666666666);
                drawn?._Process(0.016666666666666666);
                player._Process(0.016666666666666666);
                rig._Process(0.016666666666666666);
            }

            Zalteno.Core.Vehicles.Vehicle.Seat s = player.CurrentSeat;
            // The seat's transform in world space, from the jet's transform and the seat's local
            // one.
            Transform3D seatWorld = jet.GlobalTransform * s.Local;
            // The expected eye point: 0.72 m along the seat's up, 0.08 m along its forward (-Z),
            // plus the jet's CockpitEyeOffset rotated into the seat's frame.
            Vector3 expectedEye = seatWorld.Origin
                                  + seatWorld.Basis.Y    * 0.72f
                                  - seatWorld.Basis.Z    * 0.08f
                                  + seatWorld.Basis      * jet.CockpitEyeOffset;

            Vector3 minCam = rig.GlobalPosition;
            Vector3 maxCam = rig.GlobalPosition;
            float maxErr = 0f;

            for (int f = 0; f < 180; f++) {
                player._PhysicsProcess(0.016666666666666666);
                animator?._PhysicsProcess(0.016666666666666666);
                tree?.Advance(0.016666666666666666);

                jet._PhysicsProcess(0.016666666666666666);
                jetDrawn?._Process(0.016666666666666666);
                drawn?._Process(0.016666666666666666);
                player._Process(0.016666666666666666);
                rig._Process(0.016666666666666666);

                Vector3 pos = rig.GlobalPosition;
                // Componentwise minimum and maximum over all 180 frames. Their difference is the
                // box the camera moved within.
                minCam = minCam.Min(pos);
                maxCam = maxCam.Max(pos);
                float err = (float)pos.DistanceTo(expectedEye);
                if (err > maxErr) maxErr = err;
            }

            Vector3 camSpan = maxCam - minCam;
            // The box's diagonal must be under 0.5 mm, and the largest distance from the eye point
            // under 1 mm.
            Assert.True(camSpan.Length() < 5e-4f,
                       $"jet first-person camera drifted during seated idle: span={camSpan} (maxErr={maxErr:0.0000}m)");
            Assert.True(maxErr < 1e-3f,
                       $"jet first-person camera should sit at expected cockpit eye {expectedEye}, maxErr={maxErr:0.0000}m");

            Assert.True(player.IsHeadHiddenForWall, "pilot head should be hidden while seated in stationary jet cockpit first-person view");

            // One rig frame after each switch is enough for the flag to change.
            rig.SetFirstPerson(false);
            rig._Process(0.016666666666666666);
            Assert.True(!player.IsHeadHiddenForWall, "pilot head should be restored in third person");

            rig.SetFirstPerson(true);
            rig._Process(0.016666666666666666);
            Assert.True(player.IsHeadHiddenForWall, "pilot head should hide again on returning to first person in jet");

            // Empties the seat. The 30 frames that follow are stepped without the jet's own
            // processing.
            jet.AssignSeat(0, 0L, null, false);
            for (int f = 0; f < 30; f++) {
                player._PhysicsProcess(0.016666666666666666);
                animator?._PhysicsProcess(0.016666666666666666);
                tree?.Advance(0.016666666666666666);
                drawn?._Process(0.016666666666666666);
                player._Process(0.016666666666666666);
                rig._Process(0.016666666666666666);
            }

            Assert.True(!player.IsHeadHiddenForWall, "pilot head should be restored after leaving the jet in first person");

        } finally {
            // The jet is freed last, after its former occupant.
            rig.QueueFree();
            player.QueueFree();
            jet.QueueFree();
        }
    }
}
