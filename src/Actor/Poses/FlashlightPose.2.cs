namespace Zalteno.Core.Actor.Poses
{
    using Godot;
    using Zalteno.Core.Actor.Equipment;
    using Zalteno.Core.Actor.Player;

    /// The torch in the off hand. The torch belongs to the hand: its grip is
    /// the off hand and its beam follows from where that hand points, so
    /// moving the torch aims the beam and the posing of the hand never
    /// depends on where the beam wished it was. `Raise` moves the hand from
    /// its animated place toward the shoulder aim, with the arm following for
    /// reach. `UnderPistol` slides the raised hand toward a place just under
    /// and beside the right hand, where the butt falls into the support
    /// hand's cupped palm. `OnLongGun` drops the torch a little and turns it
    /// toward the aim.
    [GlobalClass]
    public partial class FlashlightPose : SkeletonModifier3D
    {
        /// Least share of the horizontal aim kept ahead of the body, so
        /// aiming to the side fans the beam forward instead of letting the
        /// hand swing into the body.
        private const float MinAhead = 0.17f;

        /// Arm length the place offsets below are authored for; they are
        /// scaled by the measured arm's own length.
        private const float ReferenceArm = 0.55f;

        public PlayerController? Character { get; set; }

        /// 0 is the animated carry, 1 the shoulder aim.
        public float Raise { get; set; }

        /// 0 is the base place, along the carry line; 1 the place just under
        /// and beside the right hand, cupping the pistol's butt.
        public float UnderPistol { get; set; }

        /// Drops the torch a little below the hand and turns it toward the
        /// aim, for a support hand on a long gun.
        public float OnLongGun { get; set; }

        public static bool Trace { get; set; }

        /// <summary>
        /// -2 marks bones not looked up yet; after the lookup a missing bone is -1, so the lookup
        /// runs once and a missing arm makes every later frame return early.
        /// </summary>
        private int _upper = -2;
        private int _lower;
        private int _hand;
        private int _gunHand;
        private int _head;
        private int _rightUpper;
        private int _chest;

        public override void _ProcessModificationWithDelta(double delta)
        {
            var skeleton = GetSkeleton();
            var character = Character;
            var flashlight = character?.OffHandFlashlight;
            if (skeleton == null || flashlight == null)
            {
                return;
            }

            // Visibility is set before the bone checks, so a stowed torch is hidden even on a
            // skeleton without a left arm.
            flashlight.Visible = !character!.FlashlightStowed;
            if (!flashlight.Visible)
            {
                return;
            }

            if (_upper == -2)
            {
                _upper = skeleton.FindBone("LeftUpperArm");
                _lower = skeleton.FindBone("LeftLowerArm");
                _hand = skeleton.FindBone("LeftHand");
                _gunHand = skeleton.FindBone("RightHand");
                _head = skeleton.FindBone("Head");
                _rightUpper = skeleton.FindBone("RightUpperArm");
                _chest = skeleton.FindBone("UpperChest");
                // A skeleton without an upper chest falls back to the chest bone for the seated
                // brace.
                if (_chest < 0)
                {
                    _chest = skeleton.FindBone("Chest");
                }
            }
            if (_upper < 0 || _lower < 0 || _hand < 0)
            {
                return;
            }

            var modelT = skeleton.GlobalTransform;
            var modelInv = modelT.Basis.Orthonormalized().Inverse();
            var shoulder = skeleton.GetBoneGlobalPose(_upper).Origin;
            // Measured arm length over 0.55; an arm of 0.66 gives 1.2, so every authored offset
            // grows by a fifth.
            var reference = (shoulder.DistanceTo(
                    skeleton.GetBoneGlobalPose(_lower).Origin)
                + skeleton.GetBoneGlobalPose(_lower).Origin.DistanceTo(
                    skeleton.GetBoneGlobalPose(_hand).Origin))
                / FlashlightPose.ReferenceArm;
            var head = _head >= 0 ? skeleton.GetBoneGlobalPose(_head).Origin : shoulder;
            var aim = (modelInv * character!.ViewDirection)
                .Normalized();

            // The model's own left across the line from the right shoulder to
            // the left: skeleton-left at rest, the tilt follows the actor's
            // sway because the right shoulder rides the rotated pelvis.
            var up = Vector3.Up;
            var leftRef = _rightUpper >= 0
                ? shoulder - skeleton.GetBoneGlobalPose(_rightUpper).Origin
                : Vector3.Right;
            // The shoulder line is flattened onto the horizontal plane so a tilted torso still
            // gives a level lateral axis.
            var lateral = (leftRef - (up * leftRef.Dot(up)))
                .Normalized();
            var forward = lateral.Cross(up).Normalized();
            // The cross product's sign depends on the shoulder line, so forward is flipped to the
            // skeleton's +Z side.
            if (forward.Dot(Vector3.Back) < 0.0f)
            {
                forward = -forward;
            }

            var target = aim;
            var horizontal = aim - (up * aim.Dot(up));
            if (horizontal.LengthSquared() > 1e-6f)
            {
                var h = horizontal.Normalized();
                // A horizontal aim less than 0.17 ahead of the body is swapped for a direction
                // exactly 0.17 ahead, on the same side and with the same horizontal length and
                // vertical part.
                if (h.Dot(forward) < FlashlightPose.MinAhead)
                {
                    var side = horizontal.Dot(lateral) >= 0.0f
                        ? lateral
                        : -lateral;
                    var mixed = ((forward * FlashlightPose.MinAhead)
                            + (side * Mathf.Sqrt(
                                1.0f
                                - (FlashlightPose.MinAhead * FlashlightPose.MinAhead))))
                        * horizontal.Length()
                        + (up * aim.Dot(up));
                    target = mixed.Normalized();
                }
            }

            // The beam's aim point sits 20 arm-scaled units out from the head, so the torch
            // converges on what the view looks at, not a line parallel to the eye.
            var eyeOrigin = head + (target * 20.0f * reference);

            // Trace prints once every 60 frames.
            if (FlashlightPose.Trace
                && Engine.GetProcessFrames() % 60 == 0)
            {
                var actorOrigin = character.GlobalPosition;
                var look = new Vector3(
                        character.ViewDirection.X,
                        0.0f,
                        character.ViewDirection.Z)
                    .Normalized();
                var toward = Vector3.Up.Cross(look);
                var leftShoulder = (modelT * shoulder)
                    - actorOrigin;
                var right = (modelT * skeleton.GetBoneGlobalPose(_rightUpper).Origin)
                    - actorOrigin;
                var left = (modelT * skeleton.GetBoneGlobalPose(_hand).Origin)
                    - actorOrigin;
                GD.Print(
                    $"[flashlight] Lshoulder left={leftShoulder.Dot(toward):0.00}"
                    + $" Rshoulder left={right.Dot(toward):0.00}"
                    + $" Lhand left={left.Dot(toward):0.00}"
                    + $" ahead={left.Dot(look):0.00}"
                    + $" skelLeft={(modelT.Basis * lateral).Normalized().Dot(toward):0.00}"
                    + $" skelFwd={(modelT.Basis * forward).Normalized().Dot(look):0.00}");
            }

            // Seated, the torch is braced at a fixed chest offset, and Raise, UnderPistol and
            // OnLongGun are ignored.
            if (character.IsSeated && _chest >= 0)
            {
                var brace = skeleton.GetBoneGlobalPose(_chest).Origin
                    + ((forward * 0.15f) + (lateral * 0.085f) + (up * 0.03f)) * reference;
                flashlight.Place(skeleton, brace, target);
                return;
            }

            if (Raise > 0.001f)
            {
                // At least 0.4 of the hold aim is kept forward and only 35% of the side aim is
                // taken, so the raised hand stays in front of the shoulder.
                var holdForward = Mathf.Max(target.Dot(forward), 0.4f);
                var holdAim = ((forward * holdForward)
                    + (lateral * (target.Dot(lateral) * 0.35f))
                    + (up * target.Dot(up))).Normalized();
                var raisePlace = shoulder
                    + (holdAim * 0.4f * reference)
                    + ((lateral * 0.06f) + (up * -0.12f)) * reference;

                if (UnderPistol > 0.001f && _gunHand >= 0)
                {
                    var gunHand = skeleton.GetBoneGlobalPose(_gunHand).Origin;
                    var over = gunHand
                        + ((lateral * 0.035f) + (up * -0.065f) + (forward * -0.02f)) * reference;
                    // UnderPistol blends the raised place toward a point just below and beside the
                    // gun hand; it only takes effect while Raise is above zero.
                    raisePlace = raisePlace.Lerp(over, UnderPistol);
                }

                var basePlace = skeleton.GetBoneGlobalPose(_hand).Origin;
                // The animated hand place is read before the arm is solved, so Raise 0 keeps the
                // animation and 1 reaches the raised place.
                var goal = basePlace.Lerp(raisePlace, Raise);
                var solved = BoneMath.SolveTwoBone(
                    skeleton,
                    _upper,
                    _lower,
                    _hand,
                    goal,
                    Vector3.Zero,
                    (lateral * 0.8f) - up - (forward * 0.2f));
                var clavicle = solved.Item2;
                var handBefore = clavicle * new Basis(skeleton.GetBonePoseRotation(_hand));
                // The hand's Y axis is turned toward the eye point only by the share Raise gives,
                // so the turn fades in with the raise.
                var align = Quaternion.Identity.Slerp(
                    BoneMath.Arc(handBefore.Y, eyeOrigin - goal),
                    Raise);
                BoneMath.SetGlobalRotation(
                    skeleton,
                    _hand,
                    new Basis(align) * handBefore,
                    clavicle);
            }

            // Re-read after solving, so the torch sits on the posed hand whether or not Raise ran.
            var hand = skeleton.GetBoneGlobalPose(_hand);
            var axis = hand.Basis.Y.Normalized();
            // The torch sits 0.075 arm-scaled units along the hand's Y axis; OnLongGun lowers it
            // by up to 0.035.
            var placePoint = hand.Origin + (axis * (0.075f * reference));
            placePoint += up * (-0.035f * reference * OnLongGun);
            // Whichever of Raise and OnLongGun is larger decides how far the beam turns from the
            // hand axis toward the eye point.
            var travel = Mathf.Max(Raise, OnLongGun);
            var aim2 = eyeOrigin - placePoint;
            var carried = axis.Lerp(aim2.Normalized(), travel);
            flashlight.Place(skeleton, placePoint, carried);
        }
    }
}
