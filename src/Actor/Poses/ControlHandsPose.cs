using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Pseudo procedural animation layer which consumes vehicle data and
/// applies forward kinematics and inverse kinematics to skeleton bones.
/// Handles the arms and legs when controlling a vehicle, and the arms while under a parachute.
/// </summary>
[GlobalClass]
public partial class ControlHandsPose : SkeletonModifier3D
{
    /// <summary>
    /// Owning player. Drives which vehicle's control points to attach to.
    /// </summary>
    public PlayerController Character { get; set; }

    /// <summary>
    /// -2 means not looked up yet. FindBone returns -1 for a missing bone, so a missing bone is
    /// looked up once and never searched for again.
    /// </summary>
    private int _leftUpper = -2;
    private int _leftLower = -2;
    private int _leftHand = -2;
    private int _rightUpper = -2;
    private int _rightLower = -2;
    private int _rightHand = -2;

    private int _leftThigh = -2;
    private int _leftShin = -2;
    private int _leftFoot = -2;
    private int _rightThigh = -2;
    private int _rightShin = -2;
    private int _rightFoot = -2;

    /// <summary>How far the wrist hovers off the target, in the direction the hand goes, in metres.</summary>
    private const float WristBack = 0.06f;
    /// <summary>
    /// Arm length the grip offsets are written against. The in-hand offsets are authored against this
    /// length, and scaled by the actual arm over it before the IK runs, so the wrist sits in the same
    /// place on the glider whatever physique is standing there.
    /// </summary>
    private const float ReferenceArm = 0.55f;

    private Vehicle.ControlGrip _leftGrip;
    private Vehicle.ControlGrip _rightGrip;

    /// <summary>
    /// The skeleton's hand, at rest, as seen by the hand and by the forearm that carries it. Read once,
    /// for the same reason the rest pose from <see cref="BoneMath"/> is read once: by the time this ticks
    /// the bones hold the animation player's output, not the model's rest.
    /// </summary>
    private HandFrame _leftFrame;
    private HandFrame _rightFrame;

    private Vector3 _leftFootAt;
    private Vector3 _rightFootAt;

    private bool _haveHands;
    private bool _haveFeet;
    /// <summary>The parachute is held above the head, so the arms go up and back rather than forward and down onto it.</summary>
    private bool _overheadParachute;

    /// <summary>
    /// The hand as it sits in the rest pose, expressed the way IK works: the forearm knows how it
    /// holds the hand but not where the hand is pointing, and the hand goes wherever the forearm and
    /// upper arm have put it. Everything here is measured from the skeleton itself rather than assumed,
    /// because the skeleton can be anything - it is a glider now, it may be something else tomorrow.
    /// </summary>
    private sealed class HandFrame
    {
        public Basis LocalPalm;      // how the hand is held, in hand-local coordinates
        public Vector3 ForearmPalm;  // which way the palm faces, in the forearm's coordinates
        public bool Valid;
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        Skeleton3D skeleton = GetSkeleton();
        if (skeleton is null)
        {
            return;
        }

        // Everything we know about the world arrives in world space. The bones live in skeleton space,
        // so every target point and direction is brought down into it before the IK runs. Reading the
        // skeleton transform live means turning the glider around moves the generated places with it.
        Transform3D toSkeleton = skeleton.GlobalTransform.AffineInverse();
        // Points go through the full inverse, scale included. Directions only get its rotation, so
        // a scaled skeleton does not stretch or shrink a grip's finger and palm vectors.
        Basis rotToSkeleton = toSkeleton.Basis.Orthonormalized();

        Vehicle.Seat seat = Character?.CurrentSeat;
        if (seat != null)
        {
            // A seat takes precedence over a parachute, so the overhead pose is cleared as soon as
            // the character is seated.
            _overheadParachute = false;
            if (seat.Vehicle.HandGrips(seat, out Vehicle.ControlGrip left, out Vehicle.ControlGrip right))
            {
                _haveHands = true;
                _leftGrip = ToSkeletonSpace(left, toSkeleton, rotToSkeleton);
                _rightGrip = ToSkeletonSpace(right, toSkeleton, rotToSkeleton);
            }
            else
            {
                _haveHands = false;
            }

            Vector3 left_foot = Vector3.Zero;
            Vector3 right_foot = Vector3.Zero;
            // Feet are only tried when the hands have grips. A failed foot lookup clears the feet
            // but leaves the hands solving.
            _haveFeet = _haveHands && seat.Vehicle.FootTargets(seat, out left_foot, out right_foot);
            if (_haveFeet)
            {
                _leftFootAt = toSkeleton * left_foot;
                _rightFootAt = toSkeleton * right_foot;
            }
        }
        else
        {
            // Out of a seat, a deployed parachute gives the hands its toggles to hold. Otherwise the
            // last targets are kept until the modifier has faded out.
            PlayerController player = Character;
            if (player != null && player.IsParachuting && player.ParachuteToggleTargets(
                    out Vector3 leftToggle, out Vector3 rightToggle))
            {
                _overheadParachute = true;
                _haveHands = true;
                _haveFeet = false;
                _leftGrip = Vehicle.ControlGrip.Unoriented(toSkeleton * leftToggle);
                _rightGrip = Vehicle.ControlGrip.Unoriented(toSkeleton * rightToggle);
            }
            else if (Influence <= 0.001f)
            {
                _haveHands = false;
                _haveFeet = false;
                _overheadParachute = false;
            }
        }

        if (!_haveHands)
        {
            return;
        }

        // Bones and hand frames are read once, the first time the hands have something to hold.
        // The frames come from the rest pose, so reading them later would give the same result.
        if (_leftUpper == -2)
        {
            _leftUpper = skeleton.FindBone("LeftUpperArm");
            _leftLower = skeleton.FindBone("LeftLowerArm");
            _leftHand = skeleton.FindBone("LeftHand");
            _rightUpper = skeleton.FindBone("RightUpperArm");
            _rightLower = skeleton.FindBone("RightLowerArm");
            _rightHand = skeleton.FindBone("RightHand");

            _leftFrame = ReadHandFrame(skeleton, "Left", _leftLower, _leftHand);
            _rightFrame = ReadHandFrame(skeleton, "Right", _rightLower, _rightHand);
        }
        // If any arm bone is missing, both arms are left as the animation posed them.
        if (_leftUpper < 0 || _leftLower < 0 || _leftHand < 0
            || _rightUpper < 0 || _rightLower < 0 || _rightHand < 0)
        {
            return;
        }

        // Shoulders and a pole vector for each arm. Which way each elbow opens is entirely in the
        // choice of pole.
        Vector3 leftShoulder = skeleton.GetBoneGlobalPose(_leftUpper).Origin;
        Vector3 shoulders = (skeleton.GetBoneGlobalPose(_rightUpper).Origin - leftShoulder).Normalized();
        Vector3 up = Vector3.Up;
        // Forward is measured from the current shoulder line, so the pole hints below turn with
        // the body.
        Vector3 forward = up.Cross(shoulders).Normalized();

        if (_overheadParachute)
        {
            // Reaching up for the toggles, the elbows are pushed out to the sides, a little forward and down.
            Vector3 to_left = -shoulders * 0.75f + forward * 0.45f - up * 0.48f;
            Vector3 to_right = shoulders * 0.75f + forward * 0.45f - up * 0.48f;
            // The toggles give the hands no attitude of their own, so the hands turn with the forearms.
            SolveArm(skeleton, _leftUpper, _leftLower, _leftHand, _leftGrip, _leftFrame, to_left, followForearm: true);
            SolveArm(skeleton, _rightUpper, _rightLower, _rightHand, _rightGrip, _rightFrame, to_right, followForearm: true);
        }
        else
        {
            Vector3 to_left = -shoulders * 0.65f - up * 0.75f - forward * 0.15f;
            Vector3 to_right = shoulders * 0.65f - up * 0.75f - forward * 0.15f;
            SolveArm(skeleton, _leftUpper, _leftLower, _leftHand, _leftGrip, _leftFrame, to_left);
            SolveArm(skeleton, _rightUpper, _rightLower, _rightHand, _rightGrip, _rightFrame, to_right);
        }

        if (!_haveFeet)
        {
            return;
        }

        if (_leftThigh == -2)
        {
            _leftThigh = skeleton.FindBone("LeftUpperLeg");
            _leftShin = skeleton.FindBone("LeftLowerLeg");
            _leftFoot = skeleton.FindBone("LeftFoot");
            _rightThigh = skeleton.FindBone("RightUpperLeg");
            _rightShin = skeleton.FindBone("RightLowerLeg");
            _rightFoot = skeleton.FindBone("RightFoot");
        }
        if (_leftThigh < 0 || _leftShin < 0 || _leftFoot < 0
            || _rightThigh < 0 || _rightShin < 0 || _rightFoot < 0)
        {
            return;
        }

        // With back at 0, each foot is aimed exactly at its foot point.
        SolveLimb(skeleton, _leftThigh, _leftShin, _leftFoot, _leftFootAt, 0.0f);
        SolveLimb(skeleton, _rightThigh, _rightShin, _rightFoot, _rightFootAt, 0.0f);
    }

    /// <summary>Brings a grip out of world space and into the skeleton's own, directions included.</summary>
    private static Vehicle.ControlGrip ToSkeletonSpace(Vehicle.ControlGrip world,
        Transform3D toSkeleton, Basis rotToSkeleton)
    {
        Vector3 point = toSkeleton * world.Point;
        if (!world.Oriented)
        {
            return Vehicle.ControlGrip.Unoriented(point);
        }

        Vector3 fingers = (rotToSkeleton * world.Fingers).Normalized();
        Vector3 palm = (rotToSkeleton * world.Palm).Normalized();
        return new Vehicle.ControlGrip(point, fingers, palm, world.AlongOffset, world.PalmOffset);
    }

    /// <summary>
    /// Solves one arm. Reaching for the control point is a two-bone problem - shoulder, elbow and wrist
    /// can only span so far - and once the reach is solved the forearm's roll is still free, because
    /// twisting it does not move the hand. That is what lets the wrist match the grip's attitude as
    /// well as its position.
    /// </summary>
    private static void SolveArm(Skeleton3D skeleton, int upperBone, int lowerBone, int handBone,
        Vehicle.ControlGrip grip, HandFrame handFrame, Vector3 poleHint,
        bool followForearm = false)
    {
        Transform3D upperWorld = skeleton.GetBoneGlobalPose(upperBone);
        Transform3D lowerWorld = skeleton.GetBoneGlobalPose(lowerBone);
        Transform3D handWorld = skeleton.GetBoneGlobalPose(handBone);

        Vector3 shoulder = upperWorld.Origin;
        Vector3 elbow = lowerWorld.Origin;
        Vector3 wrist = handWorld.Origin;

        float upperLength = (float)shoulder.DistanceTo(elbow);
        float lowerLength = (float)elbow.DistanceTo(wrist);
        // A zero-length bone would divide by zero in the cosine rule below.
        if (upperLength < 1e-4f || lowerLength < 1e-4f)
        {
            return;
        }

        // Authored in units of the reference arm. The model and the seat bolt onto whatever physique is
        // enabled, which is hardly ever quite one they were measured against; measuring the arm here
        // keeps the wrist on the handlebar, and on the wingtip and the toggle, for every one of them.
        bool gripped = grip.Oriented && handFrame is not null && handFrame.Valid;
        Vector3 target;
        if (gripped)
        {
            // Offsets scale with the real arm. For example, an upper arm of 0.36 and a forearm of
            // 0.30 give 0.66 / 0.55 = 1.2, so every offset grows by a fifth.
            float reference = (upperLength + lowerLength) / ReferenceArm;
            target = ComputeWristTarget(grip.Point, grip.Fingers, grip.Palm,
                grip.AlongOffset * reference, grip.PalmOffset * reference);
        }
        else
        {
            // An unoriented grip has no hand frame to set the wrist back by. Pulling the target back
            // along the reach puts the wrist a hand's width off the point; a point closer than that is
            // left exactly where it is.
            Vector3 offset = grip.Point - shoulder;
            // The 6 cm threshold matches WristBack. A point nearer the shoulder than that cannot
            // be pulled back along the reach without passing behind it.
            target = offset.LengthSquared() > 0.06f * 0.06f
                ? grip.Point - offset.Normalized() * WristBack
                : grip.Point;
        }

        Vector3 to_target = target - shoulder;
        // Reach is kept strictly between |upper - lower| and upper + lower, with a 1 mm margin.
        // This guarantees the triangle below exists and the arm never locks dead straight. With
        // 0.30 and 0.25 the range is 0.051 to 0.549.
        float distance = (float)Mathf.Clamp(to_target.Length(),
            Mathf.Abs(upperLength - lowerLength) + 0.001f,
            upperLength + lowerLength - 0.001f);
        Vector3 direction = to_target.Normalized();

        // Only the part of the hint across the reach can bend the elbow. If the hint lies along
        // the reach, the elbow instead keeps the plane it currently bends in.
        Vector3 pole = poleHint - direction * poleHint.Dot(direction);
        if (pole.LengthSquared() < 1e-8f)
        {
            pole = (elbow - shoulder).Cross(wrist - shoulder);
            pole = pole.Cross(direction);
        }
        pole = pole.Normalized();

        // Cosine rule for the angle at the shoulder. With 0.30, 0.25 and a reach of 0.40: (0.09 +
        // 0.16 - 0.0625) / 0.24 = 0.781. The clamp absorbs rounding just past ±1.
        float elbowAngle = Mathf.Clamp(
            (upperLength * upperLength + distance * distance - lowerLength * lowerLength)
                / (2.0f * upperLength * distance),
            -1.0f, 1.0f);
        // The elbow sits upper * cos along the reach and upper * sin out toward the pole.
        Vector3 bentElbow = shoulder
            + direction * (upperLength * elbowAngle)
            + pole * (upperLength * Mathf.Sqrt(1.0f - elbowAngle * elbowAngle));
        Vector3 reachedWrist = shoulder + direction * distance;

        Quaternion upperAim = BoneMath.Arc(elbow - shoulder, bentElbow - shoulder);
        Basis upperBasis = new Basis(upperAim) * upperWorld.Basis;
        // The forearm is carried by the upper arm's turn before it gets its own turn, just as a
        // child bone would be.
        Basis lowerBasis = new Basis(upperAim) * lowerWorld.Basis;

        // The forearm's old direction is first moved by the upper arm's turn, so this arc starts
        // from where the forearm now points.
        Quaternion lowerAim = BoneMath.Arc(upperAim * (wrist - elbow), reachedWrist - bentElbow);
        Basis lowerBasisFinal = new Basis(lowerAim) * lowerBasis;

        // At this point the two bones have found the wrist and stopped. The hand still points however
        // it was pointing, and the forearm is still turned about the axis that does not move the wrist
        // at all. Both are decided here: the hand is made to match the grip, and the forearm turns so
        // the palm the hand then presents is the one the glider's palm wants.
        Basis handBasis;
        if (gripped)
        {
            // LocalPalm comes from Frame and is orthonormal, so its transpose is its inverse. The
            // result maps the hand's measured rest grip onto the grip's frame.
            Basis wanted = Frame(grip.Fingers, grip.Palm) * handFrame.LocalPalm.Transposed();

            // Rolling about the forearm bone only changes the part of the palm across the bone, so
            // both palms are flattened onto that plane before they are compared.
            Vector3 bone = (reachedWrist - bentElbow).Normalized();
            Vector3 heldPalm = lowerBasisFinal * handFrame.ForearmPalm;
            heldPalm -= bone * heldPalm.Dot(bone);

            Vector3 wantedPalm = grip.Palm;
            wantedPalm -= bone * wantedPalm.Dot(bone);

            // If either palm lies along the forearm, the roll is undefined and the forearm keeps
            // its turn.
            if (heldPalm.LengthSquared() > 1e-6f && wantedPalm.LengthSquared() > 1e-6f)
            {
                float twist = ((float)heldPalm.Normalized().SignedAngleTo(wantedPalm.Normalized(), bone)) * 0.55f;
                float limit = Mathf.DegToRad(65f);
                // Forearm roll never exceeds 65 degrees either way, whatever the grip asks for.
                twist = Mathf.Clamp(twist, -limit, limit);
                lowerBasisFinal = new Basis(new Quaternion(bone, twist)) * lowerBasisFinal;
            }

            handBasis = wanted;
        }
        else
        {
            // Following the forearm, the hand takes both arm rotations and keeps its rest attitude
            // relative to the forearm. Otherwise it keeps the attitude the animation gave it.
            handBasis = followForearm ? new Basis(lowerAim) * new Basis(upperAim) * handWorld.Basis : handWorld.Basis;
        }

        // Parents are written before children, and each child is given its parent's new basis.
        // Reversing the order would set children against stale parents.
        BoneMath.SetGlobalRotation(skeleton, upperBone, upperBasis);
        BoneMath.SetGlobalRotation(skeleton, lowerBone, lowerBasisFinal, parentGlobal: upperBasis);
        BoneMath.SetGlobalRotation(skeleton, handBone, handBasis, parentGlobal: lowerBasisFinal);
    }

    /// <summary>
    /// Where the wrist has to be for the fingertips to land on the grip, and the palm of the hand to
    /// face along <paramref name="palmDir"/>: the wrist is set back down the finger axis until the
    /// fingertips reach the point, and down the palm normal until the phalanges sit on top of whatever
    /// they are resting on rather than through it.
    /// </summary>
    internal static Vector3 ComputeWristTarget(Vector3 gripPoint, Vector3 fingersDir, Vector3 palmDir,
        float alongOffset, float palmOffset)
    {
        return gripPoint
            - fingersDir.Normalized() * alongOffset
            - palmDir.Normalized() * palmOffset;
    }

    /// <summary>
    /// Measures the hand as the rest pose has it, in the two terms IK is written in. The fingertips say
    /// which way the fingers lie; across the knuckles gives a side, which names the palm once it is made
    /// orthogonal. Taking both from the skeleton - rather than from the glider - means the technique
    /// keeps working whatever mesh happens to be riding on the rig.
    /// </summary>
    private static HandFrame ReadHandFrame(Skeleton3D skeleton, string side, int lowerBone, int handBone)
    {
        var frame = new HandFrame();
        int index = skeleton.FindBone(side + "IndexProximal");
        int middle = skeleton.FindBone(side + "MiddleProximal");
        int little = skeleton.FindBone(side + "LittleProximal");
        if (lowerBone < 0 || handBone < 0 || index < 0 || middle < 0 || little < 0)
        {
            return frame;
        }

        Transform3D hand = skeleton.GetBoneGlobalRest(handBone);
        Transform3D forearm = skeleton.GetBoneGlobalRest(lowerBone);

        Vector3 fingers = (skeleton.GetBoneGlobalRest(middle).Origin - hand.Origin).Normalized();
        Vector3 across = skeleton.GetBoneGlobalRest(index).Origin - skeleton.GetBoneGlobalRest(little).Origin;
        // The sign of this cross product depends on the side, since index and little finger swap
        // across the body. The check below settles it either way.
        Vector3 palm = fingers.Cross(across).Normalized();

        // Points away from the body when the arms hang down, which is out the back of the hand. The
        // glider wants the palms against it, so a palm that came out the wrong way round is flipped.
        if (palm.Y > 0.0)
        {
            palm = -palm;
        }

        // The same two measurements in the frames the hand and the forearm actually carry their bases
        // in, so the comparison against a grip's frame is made in a basis that does not move.
        Basis handBasis = hand.Basis.Orthonormalized().Inverse();
        Basis forearmBasis = forearm.Basis.Orthonormalized().Inverse();

        frame.LocalPalm = Frame(handBasis * fingers, handBasis * palm);
        frame.ForearmPalm = (forearmBasis * palm).Normalized();
        frame.Valid = true;
        return frame;
    }

    /// <summary>
    /// A right-handed frame with its x along the fingers and its y along the palm normal, orthogonalised
    /// so that asking for the frame of a direction which has crept off perpendicular still gives a real
    /// rotation.
    /// </summary>
    internal static Basis Frame(Vector3 fingers, Vector3 palm)
    {
        Vector3 x = fingers.Normalized();
        // The palm direction is made perpendicular to the fingers, so the three axes form a proper
        // rotation even when the inputs are slightly off square.
        Vector3 y = (palm - x * palm.Dot(x)).Normalized();
        return new Basis(x, y, x.Cross(y));
    }

    private static void SolveLimb(Skeleton3D skeleton, int upperBone, int lowerBone, int endBone,
        Vector3 grip, float back)
    {
        Transform3D upperWorld = skeleton.GetBoneGlobalPose(upperBone);
        Transform3D lowerWorld = skeleton.GetBoneGlobalPose(lowerBone);
        Transform3D endWorld = skeleton.GetBoneGlobalPose(endBone);

        Vector3 upper = upperWorld.Origin;
        Vector3 lower = lowerWorld.Origin;
        Vector3 end = endWorld.Origin;

        float upperLength = (float)upper.DistanceTo(lower);
        float lowerLength = (float)lower.DistanceTo(end);
        if (upperLength < 1e-4f || lowerLength < 1e-4f)
        {
            return;
        }

        // Pull the target back along the direction of approach by the given distance. A target already
        // closer than that is left exactly where it is.
        Vector3 approach = grip - upper;
        // Pulling back only happens for a positive distance and a target beyond it. Otherwise the
        // target is the point itself.
        Vector3 target = (back > 0.0f && approach.LengthSquared() > back * back
            ? grip - approach.Normalized() * back
            : grip) - upper;
        float distance = (float)Mathf.Clamp(target.Length(),
            Mathf.Abs(upperLength - lowerLength) + 0.001f,
            upperLength + lowerLength - 0.001f);
        Vector3 direction = target.Normalized();

        // The knee keeps bending the way it already bends, so that is where it is pushed out to.
        Vector3 to_lower = lower - upper;
        // The pole is the current knee position taken across the reach, so the knee keeps bending
        // the way it already bends. If the thigh lies along the reach, the leg's current bend
        // plane is used instead.
        Vector3 pole = to_lower - direction * to_lower.Dot(direction);
        if (pole.LengthSquared() < 1e-8f)
        {
            Vector3 up = lower - upper;
            up = up.Cross(end - upper);
            pole = up.Cross(direction);
        }
        pole = pole.Normalized();

        float angle = Mathf.Clamp(
            (upperLength * upperLength + distance * distance - lowerLength * lowerLength)
                / (2.0f * upperLength * distance),
            -1.0f, 1.0f);
        Vector3 bentLo = upper
            + direction * (upperLength * angle)
            + pole * (upperLength * Mathf.Sqrt(1.0f - angle * angle));
        Vector3 reached = upper + direction * distance;

        Quaternion upperAim = BoneMath.Arc(lower - upper, bentLo - upper);
        Basis upperBasis = new Basis(upperAim) * upperWorld.Basis;
        Basis lowerBasis = new Basis(upperAim) * lowerWorld.Basis;

        Quaternion lowerAim = BoneMath.Arc(upperAim * (end - lower), reached - bentLo);
        Basis lowerBasisFinal = new Basis(lowerAim) * lowerBasis;

        BoneMath.SetGlobalRotation(skeleton, upperBone, upperBasis);
        BoneMath.SetGlobalRotation(skeleton, lowerBone, lowerBasisFinal, parentGlobal: upperBasis);
        // The foot keeps the attitude the animation gave it. Only its parent changes under it.
        BoneMath.SetGlobalRotation(skeleton, endBone, endWorld.Basis, parentGlobal: lowerBasisFinal);
    }
}
