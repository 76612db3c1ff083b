/*
 * Registers self-test cases for the parachute. Most of them deploy a ParachutePhysics.State, let
 * it settle under neutral input, then apply one control and compare the resulting velocity and
 * canopy angles with ranges. The State is passed by ref, so inflation, yaw, bank and pitch carry
 * over from one Simulate call to the next. Other cases check the deploy and auto-deploy rules,
 * NetPlayer flag packing, item and recipe data, and the harness and brake-flap transform math. The
 * last case loads the player model under SelfTest.Host. Forward is -Z and up is +Y throughout, so
 * speeds are read as negated components.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>Checks for the parachute canopy model, its network flags, item data and visuals.</summary>
    public static class ParachutePhysicsTests
    {
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test(
                "full-flight trim settles at ~11.5 m/s forward and ~4.2 m/s sink (~2.7:1 glide)",
                TrimGlide);
            suite.Test(
                "left and right steering toggles turn heading, bank canopy, and increase sink",
                ToggleSteeringAndBank);
            suite.Test(
                "front-riser dive accelerates forward speed and sink rate",
                FrontRiserDive);
            suite.Test(
                "symmetric brake flare converts airspeed into soft landing lift (< 2 m/s sink)",
                LandingFlare);
            suite.Test(
                "wind drifts the canopy track (downwind fast, upwind slow)",
                WindDrift);
            suite.Test(
                "deployment gating and Martin-Baker AAD auto-deploy rules",
                DeployAndAadRules);
            suite.Test(
                "parachute state, bank, and brake round-trip cleanly in NetPlayer flags",
                NetworkFlagRoundTrip);
            suite.Test(
                "parachute item and workbench recipe exist and are reusable",
                ParachuteItemAndRecipe);
            suite.Test(
                "harness body tilt pivots around shoulders without slipping out of risers",
                HarnessBodyPivotKeepsShouldersLocked);
            suite.Test(
                "trailing-edge brake flap hinge curls aft edge downward when pulled",
                BrakeFlapCurlsTrailingEdgeDownward);
             suite.Test(
                 "harness and pack follow the animated neck, not a fixed standing height",
                 HarnessFollowsAnimatedNeck);
        }

        /// <summary>
        /// Advances st by round(seconds / dt) fixed steps, feeding each step's velocity into the
        /// next, and returns the final velocity. For example, 4.0 s at 0.02 s is 200 steps.
        /// Rounding instead of truncating keeps float error in the division from dropping a step.
        /// </summary>
        static Vector3 Simulate(ref ParachutePhysics.State st, Vector3 vel, ParachutePhysics.Input input, Vector3 wind, float seconds, float dt = 0.02f)
        {
            int steps = (int)MathF.Round(seconds / dt);
            for (int i = 0; i < steps; i++)
                vel = ParachutePhysics.Step(ref st, vel, input, wind, dt);
            return vel;
        }

        private static void TrimGlide()
        {
            // The first argument is the heading and the second the entry velocity: a fast freefall
            // of 35 m/s down and 12 m/s forward. The 4 s run must therefore cover both inflation
            // and the slowdown to trim.
            var st = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -35, -12));
            Vector3 vel = Simulate(ref st, new Vector3(0, -35, -12), new ParachutePhysics.Input(0f, 0f, 0f), Vector3.Zero, 4.0f, 0.02f);

            Assert.Near(1f, st.Inflation, 0.01f, "canopy fully inflates");

            // Both speeds are negated to positive values. For example, 11.5 m/s forward over 4.2
            // m/s sink gives about 2.74, inside the 2.3 to 3.2 band.
            float vFwd = (float)-vel.Z;
            float vSink = (float)-vel.Y;
            Assert.InRange(vFwd, 10.5f, 12.5f, $"trim forward speed ({vFwd:0.0} m/s)");
            Assert.InRange(vSink, 3.7f, 4.7f, $"trim sink rate ({vSink:0.0} m/s)");

            float ratio = vFwd / vSink;
            Assert.InRange(ratio, 2.3f, 3.2f, $"glide ratio ({ratio:0.00}:1)");
        }

        private static void ToggleSteeringAndBank()
        {
            // Right toggle.
            var st = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -4, -11.5f));
            // Two seconds of neutral input let the canopy inflate and settle, so the turn is
            // measured from trim rather than from the deploy transient.
            Vector3 vel = Simulate(ref st, new Vector3(0, -4, -11.5f), new ParachutePhysics.Input(0f, 0f, 0f), Vector3.Zero, 2.0f, 0.02f);

            // Input's first slot is the toggle (-1 left, +1 right), the second is front riser and
            // the third is brake.
            var right = new ParachutePhysics.Input(1f, 0f, 0f);
            Vector3 turning = Simulate(ref st, vel, right, Vector3.Zero, 1.2f, 0.02f);

            // A right turn shows as negative yaw and positive bank; the left case below checks the
            // mirror signs.
            Assert.True(st.Yaw < -0.5f, $"right toggle turns heading clockwise/right (yaw {st.Yaw:0.00} rad)");
            Assert.True(st.BankRad > Mathf.DegToRad(18f), $"right toggle banks canopy right ({Mathf.RadToDeg(st.BankRad):0.0}°)");
            // The sink during the turn must exceed the settled trim sink by more than 0.8 m/s.
            Assert.True(-turning.Y > -vel.Y + 0.8f, $"banked turn increases sink rate ({-turning.Y:0.0} vs {-vel.Y:0.0} m/s)");

            // Left toggle.
            var st2 = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -4, -11.5f));
            Simulate(ref st2, new Vector3(0, -4, -11.5f), new ParachutePhysics.Input(0f, 0f, 0f), Vector3.Zero, 2.0f, 0.02f);
            var left = new ParachutePhysics.Input(-1f, 0f, 0f);
            // The settled velocity is discarded and a fixed 4.2 m/s-sink start is used instead.
            // Only st2 carries over, and it is all the asserts below read.
            Simulate(ref st2, new Vector3(0, -4.2f, -11.5f), left, Vector3.Zero, 1.2f, 0.02f);

            Assert.True(st2.Yaw > 0.5f, $"left toggle turns heading counter-clockwise/left (yaw {st2.Yaw:0.00} rad)");
            Assert.True(st2.BankRad < -Mathf.DegToRad(18f), $"left toggle banks canopy left ({Mathf.RadToDeg(st2.BankRad):0.0}°)");
        }

        private static void FrontRiserDive()
        {
            var st = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -4.2f, -11.5f));
            Vector3 vel = Simulate(ref st, new Vector3(0, -4.2f, -11.5f), new ParachutePhysics.Input(0f, 0f, 0f), Vector3.Zero, 2.0f, 0.02f);

            vel = Simulate(ref st, vel, new ParachutePhysics.Input(0f, 1f, 0f), Vector3.Zero, 2.5f, 0.02f);
            Assert.True(-vel.Z > 15f, $"front-riser dive accelerates forward speed ({-vel.Z:0.0} m/s)");
            Assert.True(-vel.Y > 6.8f, $"front-riser dive increases descent rate ({-vel.Y:0.0} m/s)");
            // Negative pitch is nose-down; the flare case below expects positive pitch for
            // nose-up.
            Assert.True(st.PitchRad < -Mathf.DegToRad(8f), $"canopy pitches nose-down ({Mathf.RadToDeg(st.PitchRad):0.0}°)");
        }

        private static void LandingFlare()
        {
            var st = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -4.2f, -11.5f));
            Vector3 vel = Simulate(ref st, new Vector3(0, -4.2f, -11.5f), new ParachutePhysics.Input(0f, 0f, 0f), Vector3.Zero, 2.0f, 0.02f);

            // Keeps the lowest sink seen over 60 steps (1.2 s) of full brakes rather than the last
            // value, so a flare that dips below 2.1 m/s and then rises again still passes.
            float minSink = float.MaxValue;
            for (int i = 0; i < 60; i++)
            {
                vel = ParachutePhysics.Step(ref st, vel, new ParachutePhysics.Input(0f, 0f, 1f), Vector3.Zero, 0.02f);
                minSink = MathF.Min(minSink, (float)-vel.Y);
            }
            Assert.True(minSink < 2.1f, $"landing flare arrests sink rate below 2.1 m/s for soft touchdown (min {minSink:0.00} m/s)");
            Assert.True(st.PitchRad > 0f, "flaring pitches the canopy nose-up");

            // Three more seconds of held brakes check the steady deep-brake state after the flare
            // has played out.
            vel = Simulate(ref st, vel, new ParachutePhysics.Input(0f, 0f, 1f), Vector3.Zero, 3.0f, 0.02f);
            Assert.True(-vel.Z < 4.5f, $"deep brakes slow forward groundspeed ({-vel.Z:0.0} m/s)");
        }

        private static void WindDrift()
        {
            // The wind blows along -Z, the direction a heading-0 canopy flies, so it is a tailwind
            // for the first run.
            var wind = new Vector3(0f, 0f, -10f);

            var stDownwind = ParachutePhysics.BeginDeploy(0f, new Vector3(0, -4.2f, -11.5f));
            Vector3 downwind = Simulate(ref stDownwind, new Vector3(0, -4.2f, -11.5f), new ParachutePhysics.Input(0f, 0f, 0f), wind, 3f);

            // A heading of π with +Z entry velocity flies the same trim straight into the wind.
            var stUpwind = ParachutePhysics.BeginDeploy(MathF.PI, new Vector3(0, -4.2f, 11.5f));
            Vector3 upwind = Simulate(ref stUpwind, new Vector3(0, -4.2f, 11.5f), new ParachutePhysics.Input(0f, 0f, 0f), wind, 3f);

            // This is horizontal groundspeed only. If groundspeed were simply airspeed plus wind,
            // trim near 11.5 m/s would give about 21.5 downwind and 1.5 upwind, so the 8 m/s
            // margin is loose.
            float dragDown = (float)new Vector2(downwind.X, downwind.Z).Length();
            float dragUp = (float)new Vector2(upwind.X, upwind.Z).Length();
            Assert.True(dragDown > dragUp + 8f, $"flying downwind ({dragDown:0.0} m/s) is much faster over ground than into headwind ({dragUp:0.0} m/s)");
        }

        private static void DeployAndAadRules()
        {
            // The fourth argument is the height checked against MinDeployAgl (1.5 fails, 15
            // passes) and the fifth is vertical speed. The third call is higher and faster than
            // the second, so its failure can only come from the second flag, the parachute-or-seat
            // condition.
            Assert.False(ParachutePhysics.CanDeploy(true, true, false, 1.5f, -4f, false, 0f), "cannot deploy below MinDeployAgl");
            Assert.True(ParachutePhysics.CanDeploy(true, true, false, 15f, -6f, false, 0f), "can deploy while falling above MinDeployAgl");
            Assert.False(ParachutePhysics.CanDeploy(true, false, false, 100f, -20f, false, 0f), "requires a parachute or jet ejection seat");

            // The third argument acts as time since ejection, the fourth as altitude and the fifth
            // as vertical velocity. At 0.3 s, still climbing at 18 m/s, it must not fire. At 1.5
            // s, near apex at 42 m, it fires. At 2.0 s and 400 m, falling at 25 m/s, it must not
            // fire.
            Assert.False(ParachutePhysics.ShouldAutoDeployAfterEject(true, false, 0.3f, 20f, 18f), "AAD does not fire during initial rocket burn");
            Assert.True(ParachutePhysics.ShouldAutoDeployAfterEject(true, false, 1.5f, 42f, -1f), "AAD fires automatically at apex on low-altitude / zero-zero eject");
            Assert.False(ParachutePhysics.ShouldAutoDeployAfterEject(true, false, 2.0f, 400f, -25f), "AAD lets high-altitude pilots freefall until low altitude or manual pull");
        }

        private static void NetworkFlagRoundTrip()
        {
            // The trailing group sets parachuting on, brake 0.75 and bank -0.57 rad. The
            // round-trip tolerances are 0.02 for brake and 0.16 for bank, so bank is allowed to
            // come back much coarser.
            int flags = Zalteno.Core.Net.NetPlayer.PackFlags(
                Zalteno.Core.Actor.Player.PlayerController.MovementMedium.Air,
                false, false, false, false, false, false,
                0f,
                true, 0.75f, false, -0.57f, 5);

            Assert.True(Zalteno.Core.Net.NetPlayer.IsParachutingOf(flags), "flags report parachuting active");
            // Parachuting shares the ground-sit field as a sentinel value, so GroundSitOf must
            // report 0 rather than decode it as a pose.
            Assert.Equal(0, Zalteno.Core.Net.NetPlayer.GroundSitOf(flags), "parachuting sentinel does not read as a ground-sit pose");

            Zalteno.Core.Net.NetPlayer.UnpackFlags(
                flags, out var medium, out _, out _, out _, out _, out _, out _, out _,
                out bool brakeOn, out float brake, out _, out float bank);
            Assert.True(brakeOn, "brake flag rides in charging bit");
            Assert.Near(0.75f, brake, 0.02f, "brake level round-trips");
            Assert.Near(-0.57f, bank, 0.16f, "canopy bank angle round-trips");
        }

        private static void ParachuteItemAndRecipe()
        {
            // Both databases are reloaded first so the lookups do not depend on state left by
            // earlier cases.
            Zalteno.Core.Items.ItemDatabase.Reload();
            Zalteno.Core.Items.RecipeDatabase.Reload();

            Assert.True(Zalteno.Core.Items.ItemDatabase.Has("parachute"), "parachute item exists in ItemDatabase");
            Assert.True(Zalteno.Core.Items.ItemDatabase.Get("parachute").Tags.Contains("reusable"), "parachute item is tagged reusable");
            Assert.True(Zalteno.Core.Items.RecipeDatabase.Has("parachute"), "parachute workbench recipe exists");
        }

        static void HarnessBodyPivotKeepsShouldersLocked()
        {
            // Shoulder pivot in body-local space.
            var pivot = new Vector3(0f, 1.44f, 0f);
            // The loops cover 4 × 3 × 3 = 36 yaw, bank and pitch combinations, including a
            // half-turn yaw. Each must map the shoulder pivot onto itself within 1e-4, which makes
            // the transform a pure rotation about the shoulders.
            float[] yaws = { 0f, 0.7f, -1.9f, MathF.PI };
            float[] banks = { -0.55f, 0f, 0.55f };
            float[] pitches = { -0.3f, 0f, 0.35f };

            foreach (float yaw in yaws)
            {
                foreach (float bank in banks)
                {
                    foreach (float pitch in pitches)
                    {
                        Transform3D T = PlayerController.ComputeHarnessBodyLocal(yaw, bank, pitch, 180f);
                        Vector3 shoulders = T * pivot;
                        Assert.Near(pivot.X, (float)shoulders.X, 1e-4f, $"shoulder X pinned (yaw={yaw:0.0} bank={bank:0.0} pitch={pitch:0.0})");
                        Assert.Near(pivot.Y, (float)shoulders.Y, 1e-4f, $"shoulder Y pinned (yaw={yaw:0.0} bank={bank:0.0} pitch={pitch:0.0})");
                        Assert.Near(pivot.Z, (float)shoulders.Z, 1e-4f, $"shoulder Z pinned (yaw={yaw:0.0} bank={bank:0.0} pitch={pitch:0.0})");
                    }
                }
            }

            // Right lean: torso up-axis tilts toward +X, rotating and swinging the pelvis
            // outward toward -X.
            Transform3D rightLean = PlayerController.ComputeHarnessBodyLocal(0f, 0.45f, 0f, 180f);
            // Basis.Y is the rotated torso up axis and Origin is where the body root lands. With
            // the shoulders fixed, tilting the top right has to push the root left.
            Assert.True(rightLean.Basis.Y.X > 0.25f, $"right turn leans torso up-axis right ({rightLean.Basis.Y.X:0.00})");
            Assert.True(rightLean.Origin.X < -0.35f, $"right turn swings feet outward left ({rightLean.Origin.X:0.00} m)");
            // The 180 argument is the model offset; here it must leave the model's +Z axis mapped
            // onto canopy forward -Z.
            Assert.True(rightLean.Basis.Z.Z < -0.95f, $"180° model forward stays aligned with canopy -Z ({rightLean.Basis.Z.Z:0.00})");

            // Forward flare: pivot rotation about shoulders swings the feet forward
            // under the canopy and reclines the torso.
            Transform3D flare = PlayerController.ComputeHarnessBodyLocal(0f, 0f, 0.3f, 180f);
            // Positive pitch rotates about the fixed shoulders, so the root moves to -Z (forward)
            // while the up axis gains +Z (leaning back).
            Assert.True(flare.Origin.Z < -0.15f, $"flare swings feet forward under canopy ({flare.Origin.Z:0.00} m)");
            Assert.True(flare.Basis.Y.Z > 0.15f, $"flare reclines torso slightly back ({flare.Basis.Y.Z:0.00})");
        }

        static void BrakeFlapCurlsTrailingEdgeDownward()
        {
            // The brake level 0..1 maps to a hinge angle about the flap's local X axis.
            float restRad = ParachuteVisual.ComputeBrakeFlapPitchRad(0f);
            float fullRad = ParachuteVisual.ComputeBrakeFlapPitchRad(1f);
            Assert.Near(0f, restRad, 1e-5f, "zero brake pull leaves flap level");

            // The aft edge sits at +Z. Pulling brakes must curl that aft edge down.
            Vector3 aftEdge = new Vector3(0f, 0f, 0.38f);
            // Rotates a point 0.38 m aft of the hinge by the full-brake angle. Y below -0.25 needs
            // |sin| above 0.66, and Z above 0.2 needs cos above 0.53. Together they allow a
            // downward curl of roughly 41° to 58°.
            Vector3 curled = new Basis(Vector3.Right, fullRad) * aftEdge;
            Assert.True(curled.Y < -0.25f, $"full brake pull curls aft trailing edge downward ({curled.Y:0.00} m)");
            Assert.True(curled.Z > 0.2f, $"trailing edge remains aft of hinge ({curled.Z:0.00} m)");
        }

        static void HarnessFollowsAnimatedNeck()
        {
            // The root sits away from the origin, so the neck comparison must use world space, not
            // the bone's local pose.
            var root = new Node3D { Name = "ChuteModel", Position = new Vector3(12f, 40f, -7f) };
            root.AddChild(GD.Load<PackedScene>("res://Assets/Models/Characters/PlayerMale.glb").Instantiate());
            Node? host = SelfTest.Host;
            // Without a host node there is no scene tree to enter, so the case frees the
            // unparented root and returns with no assertions.
            if (host == null)
            {
                root.Free();
                return;
            }
            host.AddChild(root);
            var visual = new ParachuteVisual();
            try
            {
                // At rest, the harness hangs from the neck bone.
                Skeleton3D skeleton = (Skeleton3D)root.FindChild("GeneralSkeleton", true, false)
                    ?? throw new SelfTest.AssertionException("no skeleton");
                // The model is already in the tree when it is bound. The later read of
                // ShoulderPivotWorld must reflect the moved hips bone, not a value captured at
                // bind time.
                visual.BindDrawnModel(root);
                int neck = skeleton.FindBone("Neck"), hips = skeleton.FindBone("Hips");
                Assert.True(neck >= 0 && hips >= 0, "player rig has Neck and Hips bones");
                Vector3 tracked = visual.ShoulderPivotWorld;
                Vector3 neckBasis = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(neck).Origin;
                Assert.Near(0f, (float)tracked.DistanceTo(neckBasis), 1e-3f, "harness hangs from the neck bone");

                // Lowering the hips by 0.4 m in world space (scaled into skeleton space)
                // must drop the harness with the body.
                Vector3 hipsPose = skeleton.GetBonePosePosition(hips);
                // Bone pose positions are in skeleton space, so the 0.4 m world drop is divided by
                // the skeleton's Y scale, floored at 0.01 to avoid dividing by zero. For example,
                // a scale of 0.5 moves the bone 0.8 units.
                float inv = 0.4f / Mathf.Max(0.01f, (float)skeleton.GlobalBasis.Scale.Y);
                skeleton.SetBonePosePosition(hips, hipsPose - new Vector3(0f, inv, 0f));
                Vector3 sat = visual.ShoulderPivotWorld;
                Assert.Near(-0.4f, (float)(sat.Y - tracked.Y), 0.05f, "harness drops with the seated body");
            }
            finally
            {
                // The finally block frees the visual and detaches the root before freeing it, so a
                // failed assert does not leave the model attached to the host.
                visual.Free();
                root.GetParent()?.RemoveChild(root);
                root.Free();
            }
        }
    }
}
