using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

// How someone holds a gun, and the points in a reload that move it.
public sealed class GunHold
{
    public FirearmHold Kind { get; private init; }

    // Socket rotation in degrees, applied in YXZ order.
    public Vector3 SocketDegrees { get; set; }

    public Vector3 SocketPosition { get; set; }

    // Where the sights sit over the view axis on screen (+X right, +Y up; metres).
    public Vector3 SightOffset { get; init; } = new(-0.045f, 0f, 0f);

    // Metres of camera pull-back along the view.
    public float EyeRelief { get; init; } = 0.100f;

    /// <summary>
    /// Reload events as fractions of the reload, from 0 to 1, in the order they happen.
    /// </summary>
    public float MagOut { get; private init; }

    /// <summary>
    /// For the pistol the hand reaches the new magazine after the old one leaves; for the rifle
    /// both happen at the same moment.
    /// </summary>
    public float HandMagFrom { get; private init; }

    public float MagIn { get; private init; }

    public float Rack { get; private init; }

    public bool GrabsMagazine { get; private init; }

    public bool TwoHanded { get; private init; }

    // Where the support hand lets go of the gun during a reload, and where it grips again.
    public float SupportLetGo { get; private init; }

    public float SupportRegrip { get; private init; }

    // Where the support hand cups the main wrist; null when it does not.
    public System.Nullable<Vector3> CuppedWrist { get; private init; }

    public Basis SocketBasis => Basis.FromEuler(
        SocketDegrees * Mathf.DegToRad(1f),
        EulerOrder.Yxz);

    // Rifles get the rifle hold; everything else, including no gun, the pistol's.
    public static GunHold For(FirearmSpec gun) => gun?.Hold == FirearmHold.Rifle ? Rifle : Pistol;

    /// <summary>
    /// Shared instances: SocketDegrees and SocketPosition are settable, so a change made through
    /// one caller is seen by every user of that hold.
    /// </summary>
    public static readonly GunHold Pistol = new()
    {
        Kind = FirearmHold.Pistol,
        SocketDegrees = new Vector3(0.7f, 175.8f, -12.6f),
        SocketPosition = new Vector3(0.007f, 0.06f, 0.02f),
        SightOffset = new Vector3(-0.045f, -0.075f, 0f),
        EyeRelief = 0.110f,
        MagOut = 0.18f, HandMagFrom = 0.30f, MagIn = 0.62f, Rack = 0.84f,
        CuppedWrist = new Vector3(-0.064f, -0.072f, 0.020f)
    };

    public static readonly GunHold Rifle = new()
    {
        Kind = FirearmHold.Rifle,
        SocketDegrees = new Vector3(-5.6f, 176.6f, 0f),
        SocketPosition = new Vector3(0.007f, 0.086f, 0.031f),
        SightOffset = new Vector3(-0.066f, -0.012f, 0f),
        EyeRelief = 0.080f,
        MagOut = 0.21794872f, HandMagFrom = 0.21794872f, MagIn = 0.67948717f, Rack = 0.7948718f,
        GrabsMagazine = true,
        TwoHanded = true,
        SupportLetGo = 0.051282052f,
        SupportRegrip = 0.8974359f
    };

}
