using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Keeps a held item clear of the world. It pushes the grip out of whatever lies between the chest
/// and the hand, and slides the grip back along the item's line when that line would pass through a
/// surface. If sliding is not enough, it turns the item away from the surface.
///
/// Runs as a skeleton modifier after the pose. It re-solves the arm to the cleared grip and hands
/// the player the shift it put on the hand.
/// </summary>
[GlobalClass]
public partial class HeldItemClearance : SkeletonModifier3D
{
    public PlayerController? Character { get; set; }

    /// <summary>Backwards along the natural weapon line, player space — scales with the rig.</summary>
    public const float MaxPull = 0.15f;

    /// <summary>Turn away from the natural weapon line.</summary>
    public const float MaxTilt = 1.25f;

    /// <summary>How quickly the turn works itself back out, radians per second.</summary>
    public const float TiltRelease = 2.5f;

    /// <summary>
    /// Length behind the grip that a long gun adds to the lever the turn is measured on.
    /// </summary>
    public const float StockBehind = 0.22f;

    /// <summary>Gap kept between the item's tip and the surface ahead of it.</summary>
    private const float Margin = 0.04f;

    /// <summary>Reach the clearance tuning was measured on; a longer reach scales it up.</summary>
    private const float ReferenceArm = 0.55f;

    /// <summary>World normal of the last surface the item's line ran into.</summary>
    private Vector3 _normal = Vector3.Back;

    /// <summary>How far the grip has slid from its resting mount.</summary>
    public float Pull { get; private set; }

    /// <summary>How far the item has turned away from its natural line.</summary>
    public float Tilt { get; private set; }

    /// <summary>
    /// -2 means the bones have not been looked up yet. It is kept apart from the -1 a missing bone
    /// gives, so a failed lookup is not repeated every frame.
    /// </summary>
    private int _upper = -2;
    private int _lower;
    private int _hand;
    private int _root;

    private float _gripDepth;
    private Vector3 _gripNormal = Vector3.Back;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        var player = Character;
        // Cleared before any early return, so the player never keeps a shift from an earlier
        // frame.
        if (player != null)
            player.HeldClearanceShift = Transform3D.Identity;
        if (skeleton == null || player == null || !IsInsideTree())
            return;

        if (_upper == -2)
        {
            _upper = skeleton.FindBone("RightUpperArm");
            _lower = skeleton.FindBone("RightLowerArm");
            _hand = skeleton.FindBone("RightHand");
            _root = skeleton.FindBone("Hips");
        }

        var dt = (float)delta;

        if (_upper < 0 || _lower < 0 || _hand < 0
            || !player.PoseClearable || player.IsAttacking
            || player.HeldTipInHand is not { } tip
            || !LimbClearance.NearCamera(skeleton))
        {
            // Dropping state here means clearance starts from rest once it applies again.
            Pull = Tilt = _gripDepth = 0f;
            return;
        }

        var direct = skeleton.GetWorld3D()?.DirectSpaceState;
        if (direct == null)
            return;

        // Push the grip out of whatever lies between the chest and the hand before casting along
        // the item, so the cast starts from where the grip will actually be.
        var xf = skeleton.GlobalTransform;
        var restRot = skeleton.GetBoneGlobalPose(_hand).Basis;
        var restGlobal = xf.Basis.Inverse();
        var rest = skeleton.GetBoneGlobalPose(_hand).Origin;

        // Overlap radius, margin and pull are tuned for a 55 cm arm; a longer arm scales them up.
        var upper = skeleton.GetBoneGlobalPose(_upper).Origin;
        var lower = skeleton.GetBoneGlobalPose(_lower).Origin;
        // Example: a 0.30 upper arm and 0.25 forearm at rig scale 1 give 0.55 / 0.55 = 1. The
        // result is clamped to 0.5–2.
        var scale = (float)Mathf.Clamp(
            (upper.DistanceTo(lower) + lower.DistanceTo(rest)) * xf.Basis.Scale.Y / ReferenceArm, 0.5, 2);
        var root = _root >= 0 ? skeleton.GetBoneGlobalPose(_root).Origin : Vector3.Zero;
        // A point at upper-arm height above the hips, so the overlap runs from the body's centre
        // line to the hand.
        var chest = xf * new Vector3(root.X, upper.Y, root.Z);
        if (LimbClearance.Overlap(direct, chest, xf * rest,
            0.05f * scale, 9153u, out var backing, out var paddingNormal))
            _gripNormal = paddingNormal;
        else
            backing = 0f;
        _gripDepth = LimbClearance.Settle(_gripDepth, backing, dt);

        // The grip normal is in world space; the inverse basis brings the push into skeleton
        // space.
        var lift = restGlobal * (_gripNormal * _gripDepth);
        var hand = rest + lift;
        var tipLocal = hand + restRot * tip;
        var nearLocal = tipLocal - hand;
        var natural = (float)nearLocal.Length();
        var pull = 0f;
        var tilt = 0f;

        if (natural > 0.05f)
        {
            var dir = nearLocal / natural;
            var from = xf * hand;
            var reach = xf * (tipLocal + dir * (Margin * scale));
            var hit = Rays.Cast(direct, from, reach, 9153u);
            if (hit.Collided
                && hit.Normal.LengthSquared() > 1e-6f
                && -hit.Normal.Normalized().Dot((xf.Basis * dir).Normalized()) > 0.05f)
            {
                var distance = (float)from.DistanceTo(reach);
                var toTip = (float)from.DistanceTo(hit.Position);
                _normal = hit.Normal.Normalized();

                var longGun = player.HoldingLongGun;
                // A long gun may slide the full MaxPull × scale; anything else only half (0.075 at
                // scale 1).
                pull = Mathf.Min(distance - toTip, MaxPull * scale * (longGun ? 1f : 0.5f));
                var leftover = distance - toTip - pull;
                if (leftover > 0f)
                {
                    var tipIn = (float)from.DistanceTo(xf * tipLocal)
                        + (longGun ? StockBehind * scale : 0f);
                    // Turning the lever by θ shortens its reach by tipIn × (1 − cos θ), so this θ
                    // takes up the leftover with 5% spare. Example: leftover 0.1 on a 0.4 lever
                    // gives acos(0.75) × 1.05 ≈ 0.76 rad.
                    tilt = Mathf.Min(
                        Mathf.Acos((float)Mathf.Clamp(1f - leftover / Mathf.Max(tipIn, 0.05f), -1f, 1f))
                            * 1.05f,
                        MaxTilt);
                }
            }
        }

        Pull = LimbClearance.Settle(Pull, pull, dt);
        // Tilt rises at once to avoid clipping, but falls only at TiltRelease. A full 1.0 rad turn
        // takes 0.4 s to clear.
        Tilt = tilt >= Tilt
            ? tilt
            : Mathf.MoveToward(Tilt, tilt, TiltRelease * dt);

        // With nothing to clear, the posed arm is left untouched.
        if (Pull < 1e-4f && Tilt < 1e-4f && _gripDepth < 1e-4f)
            return;

        // When the tip sits too close to the grip to give a line, the hand's Y axis stands in.
        var heldDir = natural > 0.05f ? nearLocal / natural
            : restRot.Y.Normalized();
        var up = (restGlobal * _normal).Normalized();

        // A firearm turns only about a horizontal axis: against a floor or a ceiling it pitches,
        // against a wall it turns about the axis across the item and up. Anything else turns
        // straight away from the surface it ran into.
        Vector3 turnToward;
        if (player.HoldingFirearm)
        {
            var flat = new Vector3(heldDir.X, 0, heldDir.Z);
            turnToward = up.Y > 0.5f ? (flat.LengthSquared() > 1e-6f ? flat.Normalized() : up)
                : up.Y < -0.5f ? Vector3.Down
                : Vector3.Up;
        }
        else
            turnToward = up;
        // Fallbacks for when the chosen direction is parallel to the item line, where the cross
        // product vanishes.
        var axis = heldDir.Cross(turnToward);
        if (axis.LengthSquared() < 1e-6f)
            axis = heldDir.Cross(Vector3.Up);
        if (axis.LengthSquared() < 1e-6f)
            axis = Vector3.Right;

        var turn = new Basis(axis.Normalized(), Tilt);
        // Pull is in player space, so it is divided by the rig scale; the floor keeps a zero scale
        // from dividing by zero.
        var scaleY = Mathf.Max((float)xf.Basis.Scale.Y, 1e-3f);
        var pulled = hand - heldDir * (Pull / scaleY);
        // A long gun turns about the point of its line level with the shoulder when the shoulder
        // lies behind the grip, so the stock stays at the shoulder instead of swinging through it.
        var lifted = player.HoldingLongGun
            ? pulled + heldDir * Mathf.Min((float)(upper - pulled).Dot(heldDir), 0f)
            : pulled;
        var pivot = lifted + turn * (pulled - lifted);
        var aim = turn * restRot;
        var gripShift = pivot - hand;
        var gripDir = (pivot - upper).Normalized();
        // The part of the upper-to-lower arm vector square to the shoulder–grip line.
        var gripPole = lower - upper - gripDir * (lower - upper).Dot(gripDir);
        // Keep the elbow on the side it already bends to; a straight arm points it down.
        var lowerPole = gripPole.LengthSquared() > 1e-6f
            ? gripPole
            : Vector3.Down - gripDir * Vector3.Down.Dot(gripDir);
        var clearUpper = BoneMath.SolveTwoBone(skeleton, _upper, _lower, _hand, pivot,
            Vector3.Zero, lowerPole).Item2;
        BoneMath.SetGlobalRotation(skeleton, _hand, aim, clearUpper);

        // Hand the player the shift the clearance put on the hand, in world space.
        var bone = skeleton.GetBoneGlobalPose(_hand);
        // Current hand pose times the inverse rest pose: the move from rest to cleared, in
        // skeleton space.
        var shown = new Transform3D(bone.Basis.Orthonormalized(), bone.Origin)
            * new Transform3D(restRot.Orthonormalized(), rest).AffineInverse();
        player.HeldClearanceShift = xf * shown * xf.AffineInverse();
    }
}
