using System;
using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Curls the hand's fingers around a held item.
///
/// Shapes are authored as per-joint curl angles in degrees, and each joint is
/// rotated about its own axis. The axis is found from the rest positions of the
/// hand bones and brought into the bone's local frame. The fingers curl about
/// the palm normal; the thumb curls about a tilt between the palm normal and
/// the line across the knuckles.
/// </summary>
[GlobalClass]
public partial class HandGripPose : Godot.SkeletonModifier3D
{
    private static readonly string[] Fingers = [ "Index", "Middle", "Ring", "Little" ];
    private static readonly string[] Segments = [ "Proximal", "Intermediate", "Distal" ];
    private static readonly string[] ThumbSegments = [ "Metacarpal", "Proximal", "Distal" ];

    /// Degrees of curl per joint, four fingers of three then the thumb of three.
    private static readonly float[][] Table = [
        Angles( Grip.Power ),
        Angles( Grip.Trigger ),
        Angles( Grip.Controls ),
        Angles( Grip.Rest ),
    ];

    /// <summary>
    /// How the fingers hold.
    /// </summary>
    public enum Grip
    {
        Power,
        Trigger,
        Controls,
        Rest,
    }

    private sealed class Hand
    {
        public bool Valid;
        public readonly int[] Bones = new int[ 15 ];
        public readonly Quaternion[] Rest = new Quaternion[ 15 ];
        public readonly Vector3[] Axis = new Vector3[ 15 ];
    }

    private Hand _right;
    private Hand _left;

    /// <summary>Weight of the effect on the right hand, zero to one.</summary>
    public float Right { get; set; }
    /// <summary>Weight of the effect on the left hand, zero to one.</summary>
    public float Left { get; set; }

    /// <summary>What the right hand is holding.</summary>
    public Grip RightGrip { get; set; }

    /// <summary>What the left hand is holding.</summary>
    public Grip LeftGrip { get; set; } = Grip.Rest;

    /// <summary>
    /// Each row holds fifteen angles in the slot order Build uses, finger times three plus segment,
    /// with the thumb in slots 12 to 14. Index differs between Power and Trigger only, so the
    /// trigger finger stays nearly straight.
    /// </summary>
    private static float[] Angles( Grip grip ) => grip switch
    {
        //                    mcp  pip  dip
        //                    idx            mid            ring           little         thumb
        Grip.Power    => [ 62, 78, 45,  72, 82, 48,  78, 82, 48,  84, 80, 45,  22, 30, 32 ],
        Grip.Trigger  => [ 18, 14,  6,  72, 82, 48,  78, 82, 48,  84, 80, 45,  22, 30, 32 ],
        Grip.Controls => [ 55, 66, 38,  62, 70, 40,  66, 70, 40,  70, 68, 38,  18, 24, 26 ],
        _             => [ 16, 24, 14,  20, 28, 16,  24, 30, 16,  28, 30, 16,   6,  8, 10 ],
    };

    public static bool Trace { get; set; }

    public override void _ProcessModificationWithDelta( double delta )
    {
        var skeleton = GetSkeleton();
        if ( skeleton is null ) return;

        // Each hand is built once, on the first frame a skeleton is present, and kept even when
        // bones are missing, so a hand that fails stays skipped.
        _right ??= Build( skeleton, "Right" );
        _left ??= Build( skeleton, "Left" );

        Apply( skeleton, _right, RightGrip, Right );
        Apply( skeleton, _left, LeftGrip, Left );
    }

    private static void Apply( Skeleton3D skeleton, Hand hand, Grip grip, float weight )
    {
        // A weight at or below 0.001 leaves the clip pose untouched; above 1 it is clamped, so the
        // slerp never overshoots the target.
        if ( !hand.Valid || weight <= 0.001f ) return;

        // The enum value indexes the table, so the order of Grip members and of the table rows
        // must match; a new grip needs a row in both places.
        var angles = Table[ (int)grip ];
        weight = Mathf.Min( weight, 1.0f );

        for ( int i = 0; i < hand.Bones.Length; i++ )
        {
            var bone = hand.Bones[ i ];
            // A missing joint is stored as a negative index and skipped, while the rest of the
            // hand still curls.
            if ( bone < 0 ) continue;

            // Aimed at the rest rotation with the curl applied, not added on top
            // of whatever the clip pose already rotates it by.
            var target = hand.Rest[ i ] * new Quaternion( hand.Axis[ i ], Mathf.DegToRad( angles[ i ] ) );
            var pose = skeleton.GetBonePoseRotation( bone );
            skeleton.SetBonePoseRotation( bone, pose.Slerp( target, weight ).Normalized() );
        }
    }

    /// <summary>
    /// The curl axis for every joint, in the joint's own frame, and the bone's
    /// rest rotation.
    /// </summary>
    private static Hand Build( Skeleton3D skeleton, string side )
    {
        var result = new Hand();

        Vector3 Spot( int bone )
        {
            var t = skeleton.GetBoneGlobalRest( bone );
            return t.Origin;
        }

        var hand = skeleton.FindBone( side + "Hand" );
        var index = skeleton.FindBone( side + "IndexProximal" );
        var middle = skeleton.FindBone( side + "MiddleProximal" );
        var little = skeleton.FindBone( side + "LittleProximal" );

        // Without these four bones the palm frame cannot be formed; the returned hand stays not
        // Valid and Apply ignores it.
        if ( hand < 0 || index < 0 || middle < 0 || little < 0 )
            return result;

        // Along the hand toward the fingers, and across the knuckles.
        var forward = ( Spot( middle ) - Spot( hand ) ).Normalized();
        var across = Spot( index ) - Spot( little );
        var normal = forward.Cross( across ).Normalized();

        // Make sure it is the palm side and not the back.
        if ( normal.Y > 0 ) normal = -normal;

        // The thumb curls about a mix of the palm normal and the knuckle line.
        var along = ( Spot( little ) - Spot( index ) ).Normalized();
        // The weights 0.6 and 0.8 make a unit-length mix of two perpendicular unit vectors,
        // tilting the thumb axis about 53 degrees from the palm normal toward the knuckle line.
        var thumbAxis = ( normal * 0.6f + along * 0.8f ).Normalized();

        if ( Trace ) GD.Print( $"[grip] {side} palm normal {normal.Snapped( Vector3.One * 0.01f )} along {forward.Snapped( Vector3.One * 0.01f )}" );

        for ( int f = 0; f < 5; f++ )
        {
            for ( int p = 0; p < 3; p++ )
            {
                int slot = f * 3 + p;
                var name = f < 4 ? side + Fingers[ f ] + Segments[ p ] : side + "Thumb" + ThumbSegments[ p ];
                var bone = skeleton.FindBone( name );

                result.Bones[ slot ] = bone;
                if ( bone < 0 ) continue;

                // The bone's roll is not known ahead; its rest basis says which
                // way it points.
                var t = skeleton.GetBoneGlobalRest( bone );
                var direction = t.Basis.Y.Normalized();
                var wanted = f < 4 ? normal : thumbAxis;

                // The curl axis is perpendicular to both the bone and the wanted bend direction;
                // when the bone lies along that direction the cross product vanishes and the
                // hand's forward is used instead.
                var axis = direction.Cross( wanted );
                if ( axis.LengthSquared() < 1.0e-6f ) axis = forward.Cross( wanted );

                // Into the bone's local frame, pose rotations are about local axes.
                var rest = t.Basis.Orthonormalized();
                result.Axis[ slot ] = ( rest.Inverse() * axis ).Normalized();
                // The local rest rotation, not the global one, is stored because pose rotations
                // are set relative to the parent.
                result.Rest[ slot ] = skeleton.GetBoneRest( bone ).Basis.GetRotationQuaternion().Normalized();
            }
        }

        result.Valid = true;
        return result;
    }
}
