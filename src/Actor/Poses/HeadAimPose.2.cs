using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Turns the neck and head toward a point in the world, limited to a largest
/// turn and eased over time, with the turn split between the two bones.
///
/// In first person the head and neck are scaled away instead.
/// </summary>
[GlobalClass]
public partial class HeadAimPose : Godot.SkeletonModifier3D
{
    /// <summary>
    /// Largest the head may turn from straight ahead. Neck plus head.
    /// </summary>
    [Export] public float MaxTurn { get; set; } = Mathf.DegToRad( 70.0f );

    /// <summary>
    /// How much of the turn the neck takes before the head takes the rest.
    /// </summary>
    [Export] public float NeckShare { get; set; } = 0.4f;

    /// <summary>
    /// World point to look at.
    /// </summary>
    public Vector3 LookAt { get; set; }

    public bool HasTarget { get; set; }

    public static bool Trace { get; set; }

    /// <summary>
    /// The body, which says whether first person is on.
    /// </summary>
    public Godot.Node Character { get; set; }

    /// <summary>How quickly the facing eases toward the wanted direction, per second.</summary>
    [Export] public float Ease { get; set; } = 10.0f;

    /// <summary>
    /// Minus two marks bones not yet looked up, apart from minus one, which the lookup returns for
    /// a missing bone.
    /// </summary>
    private int _neck = -2;
    private int _head = -2;

    /// <summary>
    /// Where the head is following, in model space, kept between frames.
    /// </summary>
    private Vector3 _facing = Vector3.Back;

    public override void _ProcessModificationWithDelta( double delta )
    {
        var skeleton = GetSkeleton();
        if ( skeleton is null ) return;

        if ( _head == -2 )
        {
            _head = skeleton.FindBone( "Head" );
            _neck = skeleton.FindBone( "Neck" );
        }

        // Without a head bone nothing is aimed and nothing is scaled.
        if ( _head < 0 ) return;

        if ( Character is Zalteno.Core.Actor.Player.PlayerController player && player.IsFirstPersonVisuals )
        {
            if ( _head >= 0 ) skeleton.SetBonePoseScale( _head, Vector3.Zero );
            if ( _neck >= 0 ) skeleton.SetBonePoseScale( _neck, Vector3.Zero );
            return;
        }

        // Scale is put back every frame out of first person, since the first-person branch leaves
        // both bones at zero scale.
        if ( _head >= 0 ) skeleton.SetBonePoseScale( _head, Vector3.One );
        if ( _neck >= 0 ) skeleton.SetBonePoseScale( _neck, Vector3.One );

        // Where the head currently points, in model space.
        var aim = skeleton.GetBoneGlobalPose( _head ).Basis.Orthonormalized();
        var world = skeleton.GlobalTransform.Basis.Orthonormalized().Inverse();

        // The model's forward is taken as +Z here; a head whose Back axis is not its face
        // direction will aim off.
        var current = ( aim * Vector3.Back ).Normalized();

        var desired = current;

        if ( HasTarget )
        {
            // Bring the direction to the target into the skeleton's frame.
            var model = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose( _head ).Origin;
            var toward = LookAt - model;
            // A target within 0.01 units of the head gives no usable direction, so the head keeps
            // its current facing.
            if ( toward.LengthSquared() > 1.0e-4f )
            {
                desired = ( world * toward ).Normalized();
            }
        }

        var angle = Mathf.Acos( Mathf.Clamp( desired.Dot( Vector3.Back ), -1.0f, 1.0f ) );
        if ( angle > MaxTurn )
        {
            // Clamping slerps from straight ahead by the ratio of limits; a 140 degree request
            // with a 70 degree limit is cut to half the way, 70 degrees.
            desired = Vector3.Back.Slerp( desired, MaxTurn / angle ).Normalized();
        }

        // Ease the facing toward the wanted direction.
        _facing = _facing.Slerp( desired, Mathf.Min( 1.0f, (float)delta * Ease ) ).Normalized();

        var axis = current.Cross( _facing );
        // An almost zero cross product means the head already faces the eased direction, or
        // exactly away, and no turn is applied.
        if ( axis.LengthSquared() < 1.0e-8f ) return;

        var amount = Mathf.Acos( Mathf.Clamp( current.Dot( _facing ), -1.0f, 1.0f ) );
        axis = axis.Normalized();

        if ( Trace )
        {
            GD.Print( $"[head] {Character?.Name ?? skeleton.Name} have={current.Snapped( Vector3.One * 0.01f )} " +
                $"want={desired.Snapped( Vector3.One * 0.01f )} " +
                $"turn={Mathf.RadToDeg( amount ):0.0} influence={Influence:0.00} target={HasTarget}" );
        }

        // The neck is turned first, and the two shares add up to the whole turn.
        Turn( skeleton, _neck, axis, amount * NeckShare );
        Turn( skeleton, _head, axis, amount * ( 1.0f - NeckShare ) );
    }

    /// <summary>
    /// Turn a bone about an axis given in model space. The axis is mapped
    /// into the bone's own frame before being applied.
    /// </summary>
    private static void Turn( Godot.Skeleton3D skeleton, int bone, Vector3 axis, float angle )
    {
        if ( bone < 0 || Mathf.IsZeroApprox( angle ) ) return;

        // The model-space axis is mapped through the bone's inverse global basis so it can be
        // combined with the bone's local rotation.
        var bind = skeleton.GetBoneGlobalPose( bone ).Basis.Orthonormalized().Inverse();
        var turn = skeleton.GetBonePoseRotation( bone ) * new Quaternion( ( bind * axis ).Normalized(), angle );
        skeleton.SetBonePoseRotation( bone, turn.Normalized() );
    }
}
