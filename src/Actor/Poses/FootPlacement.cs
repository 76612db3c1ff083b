/*
 * Keeps a humanoid's feet on uneven floor. Each frame a vertical ray is cast under each foot, and
 * the results are smoothed into a floor offset, a planted weight and a floor normal per foot. The
 * hips drop by what the neediest planted foot requires, and each leg is then solved as a two-bone
 * chain to its floor target, with the foot tilted toward the floor. While the character stands and
 * turns in place, PlanTurn holds feet fixed in world space and steps whichever foot has twisted
 * most. Those steps drive a sideways hip shift and a torso roll. Bone indices are looked up by
 * name once, and `_hips` also records whether that lookup has run or failed.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Poses;

/// Keeps the feet on the floor: the hips drop until the lowest planted foot reaches
/// the floor, and each leg is solved from the hip down to that floor.
public partial class FootPlacement : SkeletonModifier3D
{
    /// <summary>
    /// The ray spans from ReachUp above the drawn floor to ReachDown below it. ReachDown also caps
    /// how far the pelvis may drop.
    /// </summary>
    private const float ReachUp = 0.55f;
    private const float ReachDown = 0.60f;
    /// <summary>
    /// Used as 1 - exp(-Ease * dt); at dt = 1/60 that gives a blend of about 0.21 per frame.
    /// </summary>
    private const float Ease = 14f;
    private const float PoleEase = 16f;
    /// <summary>
    /// Subtracted from the leg's slack so the hips stop lowering a little before the leg is fully
    /// straight.
    /// </summary>
    private const float LegSlackMargin = 0.03f;
    /// <summary>
    /// Largest foot tilt toward the floor normal, in radians.
    /// </summary>
    private const float MaxTilt = 0.5f;
    private const uint GroundMask = 2369u;
    private int _traceTick;
    /// <summary>
    /// Static, so the non-finite knee warning is pushed once for all instances together.
    /// </summary>
    private static bool _warnedNotFinite;
    public PlayerController? Character
    {
        get; set;
    }
    public bool ClipTurn
    {
        get; set;
    }
    public static bool Trace
    {
        get; set;
    }
    /// <summary>
    /// Smoothed vertical hip offset in world units. It stays within [-ReachDown, 0] because it only
    /// eases toward values inside that range.
    /// </summary>
    private float _pelvis;
    internal const float StepTime = 0.20f;
    private const float StepLift = 0.09f;
    internal const float LoadTime = 0.09f;
    /// <summary>
    /// A turn step lasts 0.29 s: 0.09 s of loading followed by 0.20 s of swing.
    /// </summary>
    internal const float StepTotal = StepTime + LoadTime;
    private const float UnloadTime = 0.12f;
    private const float ShiftReach = 0.05f;
    private const float ShiftEase = 12f;
    /// <summary>
    /// Eased toward _weightTarget. It is negative while the left foot steps and positive while the
    /// right one does.
    /// </summary>
    private float _weightShift;
    private float _weightTarget;
    private float _turnWeight;
    private bool _turnActive;
    private const float PlantedLift = 0.03f;
    private const float SwingLift = 0.12f;

    /// <summary>
    /// Ramps from 0 to 1 over the first LoadTime and back to 0 over the last UnloadTime of a step.
    /// For example, elapsed 0.15 gives 1, and elapsed 0.29 gives 0.
    /// </summary>
    internal static float WeightOff(float elapsed) =>
        Mathf.SmoothStep(0f, LoadTime, elapsed) *
        (1f - Mathf.SmoothStep(StepTotal - UnloadTime, StepTotal, elapsed));

    /// <summary>
    /// Godot calls this hook. The delta overload lets a caller drive the modifier with its own time
    /// step.
    /// </summary>
    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton == null || Character is not PlayerController body || !GodotObject.IsInstanceValid(body))
        {
            return;
        }
        // A value of -2 means not yet bound. A failed Bind leaves -1, so later frames return below
        // without looking the bones up again.
        if (_hips == -2 && !Bind(skeleton))
        {
            return;
        }
        if (_hips < 0)
        {
            return;
        }
        var step = (float)delta;
        var blend = 1f - Mathf.Exp(-Ease * step);
        var skeletonToWorld = skeleton.GlobalTransform;
        var worldToSkeleton = skeletonToWorld.AffineInverse();
        // Ray heights and foot offsets are measured relative to the floor height the body reports.
        var floor = body.DrawnFloorY;
        var space = skeleton.GetWorld3D().DirectSpaceState;
        var raised = 0f;
        foreach (var foot in _feet)
        {
            var further = skeleton.GetBoneGlobalPose(foot.End).Origin;
            var world = skeletonToWorld * further;
            var from = new Vector3(world.X, floor + ReachUp, world.Z);
            var to = new Vector3(world.X, floor - ReachDown, world.Z);
            var offset = 0f;
            var floorNormal = Vector3.Up;
            var hit = Rays.Cast(space, from, to, GroundMask);
            if (hit.Collided)
            {
                // Positive when the ground under this foot is higher than the drawn floor.
                offset = (float)(hit.Position.Y - floor);
                var normal = hit.Normal;
                // Normals with Y of 0.8 or less (steeper than about 37°) are ignored, and the foot
                // stays level.
                floorNormal = normal.Y > 0.8f ? normal : Vector3.Up;
            }
            // How much of the offset the leg is asked for: full when the foot is resting on
            // the floor at rest, easing to zero as the clip lifts it clear.
            var clearance = (float)(skeletonToWorld.Basis * (further - skeleton.GetBoneGlobalRest(foot.End).Origin)).Y;
            // Equals 1 when the clip holds the foot at most 0.03 above its rest height, and 0 when
            // it is 0.12 or more above.
            var planted = 1f - Mathf.SmoothStep(PlantedLift, SwingLift, clearance);
            foot.Offset = Mathf.Lerp(foot.Offset, offset, blend);
            foot.Planted = Mathf.Lerp(foot.Planted, planted, blend);
            // As the foot lifts, its target normal bends back toward Up, so a swinging foot does
            // not keep the floor's tilt.
            foot.Normal = foot.Normal.Lerp(floorNormal.Slerp(Vector3.Up, 1f - foot.Planted), blend).Normalized();
            foot.Clearance = clearance;
            var upper = skeleton.GetBoneGlobalPose(foot.Upper).Origin;
            var lower = skeleton.GetBoneGlobalPose(foot.Lower).Origin;
            // Slack is the bent leg's length minus the straight hip-to-foot distance, less the
            // margin. With offset -0.2 and slack 0.05, the hips need to drop only 0.15, because
            // the leg extends for the rest.
            var rest = upper.DistanceTo(lower) + lower.DistanceTo(further) - upper.DistanceTo(further) - LegSlackMargin;
            var needed = (float)(foot.Offset + Mathf.Max(0, rest * skeletonToWorld.Basis.Scale.Y));
            // `raised` starts at 0 and takes the minimum, so the hips only ever go down, by the
            // amount the most demanding planted foot needs.
            raised = Mathf.Min(raised, needed * foot.Planted);
        }
        _pelvis = Mathf.Lerp(_pelvis, Mathf.Max(raised, -ReachDown), blend);
        // Prints every 30th frame.
        if (Trace && _traceTick++ % 30 == 0)
        {
            GD.Print($"[feet] floor {floor:0.00} left {_feet[0].Offset:0.00} ({_feet[0].Planted:0.0}) " +
                $"right {_feet[1].Offset:0.00} ({_feet[1].Planted:0.0}) pelvis {_pelvis:0.00} influence {Influence:0.00}");
        }
        // Runs before the hips are placed so that _weightTarget reflects this frame's step.
        PlanTurn(body, skeleton, skeletonToWorld, step);
        _weightShift = Mathf.Lerp(_weightShift, _weightTarget, 1f - Mathf.Exp(-ShiftEase * step));
        var yaw = body.ModelYaw;
        // The body's forward direction (-Z turned by ModelYaw), brought into skeleton space.
        var facing = (worldToSkeleton.Basis * new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw))).Normalized();
        var up = (worldToSkeleton.Basis * Vector3.Up).Normalized();
        var scale = (float)skeletonToWorld.Basis.Scale.Y;
        var drop = worldToSkeleton.Basis * new Vector3(0f, _pelvis, 0f);
        var slide = up.Cross(facing).Normalized();
        // Divided by scale so the world-space sideways shift is _weightShift * ShiftReach.
        var shift = slide * (_weightShift * ShiftReach / Mathf.Max(scale, 0.0001f));
        var placed = drop + shift;
        var hip = skeleton.GetBoneGlobalPose(_hips);
        var parent = skeleton.GetBoneParent(_hips);
        var local = hip.Origin + placed;
        // Bone pose positions are parent-local, so the skeleton-space target goes through the
        // parent's inverse global pose. A root bone takes it directly.
        skeleton.SetBonePosePosition(_hips, parent < 0 ? local : skeleton.GetBoneGlobalPose(parent).AffineInverse() * local);
        var settled = Mathf.SmoothStep(0f, 1f, _turnWeight);
        foreach (var foot in _feet)
        {
            var ankle = skeleton.GetBoneGlobalPose(foot.End);
            // A planted foot aims for its floor offset. A swinging foot follows the pelvis, which
            // keeps the clip's motion.
            var soleOffset = Mathf.Lerp(_pelvis, foot.Offset, foot.Planted);
            // Keeps a lifted foot's target no lower than the floor minus its clip clearance, so it
            // cannot sink into raised ground.
            var depth = foot.Offset - Mathf.Max(0f, foot.Clearance);
            // Measured relative to the pelvis, because the ankle already moved with the hips. With
            // pelvis -0.1, a planted foot with offset 0 gets +0.1.
            var correction = Mathf.Max(soleOffset, depth) - _pelvis;
            // The shift is taken back out so the feet stay put while the hips slide sideways.
            var target = (ankle.Origin - shift) + worldToSkeleton.Basis * new Vector3(0f, correction, 0f);
            if (_turnWeight > 0.001f)
            {
                var worldTarget = skeletonToWorld * target;
                // The horizontal position is pulled toward the held or stepping spot, while the
                // height keeps its floor target plus the step's lift.
                var onTheSpot = new Vector3(foot.TurnAt.X, worldTarget.Y + foot.TurnLift,
                    foot.TurnAt.Y);
                target = worldToSkeleton * worldTarget.Lerp(onTheSpot, settled);
            }
            var upperPose = skeleton.GetBoneGlobalPose(foot.Upper).Origin;
            var lowerPose = skeleton.GetBoneGlobalPose(foot.Lower).Origin;
            var axis = (ankle.Origin - shift - upperPose).Normalized();
            var bent = lowerPose - upperPose;
            var across = bent - (axis * bent.Dot(axis));
            // Knee side comes from the clip's bend perpendicular to the hip-to-foot axis. Below
            // 0.01 world units of bend it falls back to the facing direction, blending in up to
            // 0.05.
            var pole = (float)Mathf.SmoothStep(0.01f, 0.05f, across.Length() * scale);
            var towards = across.Normalized() * pole + facing * (1f - pole);
            if (_turnWeight > 0.001f && !Mathf.IsZeroApprox(foot.TurnYaw))
            {
                // The knee turns with the foot's held yaw, so it stays over the toes.
                towards = new Quaternion(up, foot.TurnYaw * settled) * towards;
            }
            towards = towards.Normalized();
            if (!towards.IsFinite())
            {
                // The pole is zeroed, so the next valid frame takes the new direction at once
                // instead of slerping from a bad one.
                foot.Pole = Vector3.Zero;
                if (!_warnedNotFinite)
                {
                    _warnedNotFinite = true;
                    GD.PushWarning($"[feet] {body.Name}: no finite knee side (hip {upperPose}, knee {lowerPose}, foot {ankle.Origin}, facing {facing}, shift {placed}, pelvis {_pelvis}, yaw {yaw}); clip leg kept");
                }
                continue;
            }
            // A squared length under 0.5 means the pole is zero (first frame or after a reset), so
            // it snaps to the new direction. Otherwise it eases at PoleEase.
            foot.Pole = foot.Pole.LengthSquared() < 0.5f || !foot.Pole.IsFinite() ? towards : foot.Pole.Slerp(towards, 1f - Mathf.Exp(-PoleEase * step)).Normalized();
            towards = foot.Pole;
            var (_, pose) = BoneMath.SolveTwoBone(skeleton, foot.Upper, foot.Lower, foot.End, target, Vector3.Zero, towards);
            var rolled = (worldToSkeleton.Basis * foot.Normal).Normalized();
            var roll = BoneMath.Arc(up, rolled);
            if (roll.GetAngle() > MaxTilt)
            {
                // Scales the tilt down to MaxTilt; for example, an angle of 0.7 is slerped by
                // 0.5/0.7 to give 0.5 rad.
                roll = Quaternion.Identity.Slerp(roll, MaxTilt / roll.GetAngle());
            }
            // The tilt is applied in skeleton space on top of the foot's orientation from the
            // clip.
            var basis = new Basis(roll) * ankle.Basis;
            if (_turnWeight > 0.001f && !Mathf.IsZeroApprox(foot.TurnYaw))
            {
                basis = new Basis(new Quaternion(up, foot.TurnYaw * settled)) * basis;
            }
            BoneMath.SetGlobalRotation(skeleton, foot.End, basis, pose);
        }
        // When ClipTurn is set, the clip supplies the turn, so no torso lead is added.
        RollTorso(skeleton, up, ClipTurn ? 0f : body.TorsoLead);
    }

    private void PlanTurn(PlayerController body, Skeleton3D skeleton, Transform3D toWorld, float dt)
    {
        // Turn handling applies only while standing on the ground, moving at 0.3 or slower, and
        // not in any of the listed states.
        var held = !body.IsFirstPersonVisuals && !body.IsSeated && !body.IsSleeping && !body.IsSittingDown &&
                   !body.IsDead && !body.IsTripped && body.Medium == PlayerController.MovementMedium.Ground &&
                   body.PlanarSpeed <= 0.3f && !ClipTurn;
        var turning = held && Mathf.Abs(body.TurnRate) > TurnOnRate;
        var yaw = body.ModelYaw;
        _weightTarget = 0f;
        if (!held)
        {
            _turnActive = false;
        }
        else if (turning && !_turnActive)
        {
            _turnActive = true;
            foreach (var foot in _feet)
            {
                foot.HeldAt = NaturalAt(skeleton, toWorld, foot);
                foot.HeldYaw = yaw;
                foot.StepT = -1f;
            }
        }
        // Fades in or out at 10 per second, so it reaches full weight in 0.1 s.
        _turnWeight = Mathf.MoveToward(_turnWeight, _turnActive ? 1f : 0f, dt * 10f);
        // Once fully faded, per-foot turn state is cleared so no stale lift or yaw remains.
        if (!_turnActive && _turnWeight <= 0.001f)
        {
            _turnWeight = 0f;
            foreach (var foot in _feet)
            {
                foot.StepT = -1f;
                foot.TurnLift = 0f;
                foot.TurnYaw = 0f;
            }
            return;
        }
        // Above 320°/s, the feet are re-anchored to the clip every frame instead of stepping.
        if (turning && Mathf.Abs(body.TurnRate) > QuickTurnRate)
        {
            foreach (var foot in _feet)
            {
                foot.StepT = -1f;
                foot.HeldAt = NaturalAt(skeleton, toWorld, foot);
                foot.HeldYaw = yaw;
                foot.TurnAt = foot.HeldAt;
                foot.TurnLift = 0f;
                foot.TurnYaw = 0f;
            }
            return;
        }
        var swinging = false;
        foreach (var foot in _feet)
        {
            swinging |= foot.StepT >= 0f;
        }
        foreach (var foot in _feet)
        {
            if (foot.StepT >= 0f)
            {
                continue;
            }
            var turned = (float)Mathf.Wrap(yaw - foot.HeldYaw, -Mathf.Pi, Mathf.Pi);
            // Caps a planted foot's twist: if the body is 50° past it, HeldYaw becomes yaw - 36°,
            // and the foot is dragged along.
            foot.HeldYaw = yaw - Mathf.Clamp(turned, -MaxTwist, MaxTwist);
        }
        if (_turnActive && !swinging)
        {
            Foot? lagging = null;
            var strongest = 0f;
            foreach (var foot in _feet)
            {
                var drift = (float)System.Math.Abs(Mathf.Wrap(yaw - foot.HeldYaw, -Mathf.Pi, Mathf.Pi));
                if (drift > strongest)
                {
                    strongest = drift;
                    lagging = foot;
                }
            }
            // Only one foot steps at a time: the most twisted foot, once it passes 24° while
            // turning or 8° after turning stops, which squares the stance up.
            if (lagging != null && strongest > (turning ? StepTwist : SettleTwist))
            {
                lagging.StepT = 0f;
                lagging.StepFrom = lagging.HeldAt;
                lagging.StepYawFrom = lagging.HeldYaw;
                swinging = true;
            }
        }
        // The turn ends when the body has stopped turning and no foot is mid-step.
        if (_turnActive && !turning && !swinging)
        {
            _turnActive = false;
        }
        foreach (var foot in _feet)
        {
            if (foot.StepT >= 0f)
            {
                foot.StepT += dt / StepTotal;
                // The step lands where the clip currently places the foot, as read before this
                // frame's hip and leg changes.
                var closing = NaturalAt(skeleton, toWorld, foot);
                if (foot.StepT >= 1f)
                {
                    foot.StepT = -1f;
                    foot.HeldAt = closing;
                    foot.HeldYaw = yaw;
                }
                else
                {
                    var elapsed = foot.StepT * StepTotal;
                    // Stays at 0 during loading, then runs from 0 to 1 over StepTime. For example,
                    // StepT 0.5 gives elapsed 0.145 and step 0.275.
                    var step = Mathf.Clamp((elapsed - LoadTime) / StepTime, 0f, 1f);
                    var arrive = Mathf.SmoothStep(0f, 1f, step);
                    foot.TurnAt = foot.StepFrom.Lerp(closing, arrive);
                    // The foot lifts along a half sine, peaking at StepLift mid-swing.
                    foot.TurnLift = (float)(Mathf.Sin(Mathf.Pi * step) * StepLift);
                    // The foot's yaw relative to the body unwinds to zero as the foot arrives.
                    foot.TurnYaw = (1f - arrive) *
                                   (float)Mathf.Wrap(foot.StepYawFrom - yaw, -Mathf.Pi, Mathf.Pi);
                    _weightTarget += WeightOff(elapsed) * (foot == _feet[0] ? -1f : 1f);
                    continue;
                }
            }
            foot.TurnAt = foot.HeldAt;
            foot.TurnLift = 0f;
            // A held foot keeps its world yaw while the body turns above it.
            foot.TurnYaw = (float)Mathf.Wrap(foot.HeldYaw - yaw, -Mathf.Pi, Mathf.Pi);
        }
    }

    private static Vector2 NaturalAt(Skeleton3D skeleton, Transform3D toWorld, Foot foot)
    {
        // Horizontal world position of the foot bone as the pose stood before this frame's hip and
        // leg changes.
        var world = toWorld * skeleton.GetBoneGlobalPose(foot.End).Origin;
        return new Vector2(world.X, world.Z);
    }

    private static readonly float StepTwist = Mathf.DegToRad(24f);
    private static readonly float SettleTwist = Mathf.DegToRad(8f);
    private static readonly float MaxTwist = Mathf.DegToRad(36f);
    private static readonly float TurnOnRate = Mathf.DegToRad(20f);
    private static readonly float QuickTurnRate = Mathf.DegToRad(320f);
    private static readonly float ShiftRoll = Mathf.DegToRad(6f);
    private static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };
    /// <summary>
    /// Spine bones that are not found stay at -1 and are skipped.
    /// </summary>
    private readonly int[] _spine = { -1, -1, -1 };

    private readonly Basis[] _spineGlobals = new Basis[3];
    /// <summary>
    /// -2 means unbound, -1 means binding failed, and anything else is the hip bone index.
    /// </summary>
    private int _hips = -2;
    private readonly Foot[] _feet =
    {
        new("Left"),
        new("Right"),
    };

    private void RollTorso(Skeleton3D skeleton, Vector3 up, float lead)
    {
        if (Mathf.Abs(_weightShift) < 0.001f && Mathf.Abs(lead) < 0.001f)
        {
            return;
        }
        var upper = 0;
        for (var i = 0; i < _spine.Length; i++)
        {
            if (_spine[i] >= 0)
            {
                // All spine globals are read before any rotation is written, so that rolling a
                // lower bone does not change the frames used for the ones above.
                _spineGlobals[i] = skeleton.GetBoneGlobalPose(_spine[i]).Basis.Orthonormalized();
                upper++;
            }
        }
        if (upper == 0)
        {
            return;
        }
        // The roll is split evenly across the spine bones found; with _weightShift 1 and three
        // bones, each leans -2° against the shift.
        var shift = -_weightShift * ShiftRoll / upper;
        var co = lead / upper;
        for (var i = 0; i < _spine.Length; i++)
        {
            if (_spine[i] >= 0)
            {
                // The inverse of the orthonormal global basis turns skeleton-space axes into
                // bone-local ones, which the right-multiplied quaternions rotate about.
                var local = _spineGlobals[i].Inverse();
                var rotation = skeleton.GetBonePoseRotation(_spine[i]) *
                    new Quaternion((local * Vector3.Back).Normalized(), shift) *
                    new Quaternion((local * up).Normalized(), co);
                skeleton.SetBonePoseRotation(_spine[i], rotation.Normalized());
            }
        }
    }

    /// <summary>
    /// Per-leg bone indices, smoothed floor state and turn-step state.
    /// </summary>
    private sealed class Foot
    {
        public readonly string Side;
        public int Upper;
        public int Lower;
        public int End;
        public float Offset;
        public Vector3 Normal;
        public float Planted;
        public float Clearance;
        public Vector2 HeldAt;
        public float HeldYaw;
        /// <summary>
        /// -1 means not stepping; otherwise it is the step's progress from 0 to 1.
        /// </summary>
        public float StepT;
        public Vector2 StepFrom;
        public float StepYawFrom;
        public Vector2 TurnAt;
        public float TurnYaw;
        public float TurnLift;
        public Vector3 Pole;

        public Foot(string side)
        {
            Side = side;
            Normal = Vector3.Up;
            Planted = 1f;
            StepT = -1f;
        }
    }

    private bool Bind(Skeleton3D skeleton)
    {
        _hips = skeleton.FindBone("Hips");
        for (var i = 0; i < SpineBones.Length; i++)
        {
            _spine[i] = skeleton.FindBone(SpineBones[i]);
        }
        foreach (var foot in _feet)
        {
            foot.Upper = skeleton.FindBone(foot.Side + "UpperLeg");
            foot.Lower = skeleton.FindBone(foot.Side + "LowerLeg");
            foot.End = skeleton.FindBone(foot.Side + "Foot");
            if (foot.Upper < 0 || foot.Lower < 0 || foot.End < 0)
            {
                // If any leg bone is missing, binding fails and the modifier stays off.
                _hips = -1;
            }
        }
        return _hips >= 0;
    }
}
