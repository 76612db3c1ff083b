using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// Where a held gun sits and how its reload plays out, per hold kind: the
/// socket pose, the sight line, and the points in the reload where the mag
/// comes out, goes in and the action is racked.
/// </summary>
public sealed class GunHold
{
    /// <summary>How many rounds visibly slip into the mag during a reload.</summary>
    public const int RoundTicks = 2;

    public FirearmHold Kind { get; private init; }
    /// <summary>
    /// Pistol and Rifle are shared static instances, so setting these changes the pose for every
    /// gun using that hold.
    /// </summary>
    public Vector3 SocketDegrees { get; set; }
    public Vector3 SocketPosition { get; set; }
    /// <summary>Socket position for the female rig; null where it has none.</summary>
    public Vector3? FemaleSocketPosition { get; set; }
    public Vector3 SightOffset { get; init; } = new(-0.045f, 0, 0);
    public float EyeRelief { get; init; } = 0.1f;

    /// <summary>
    /// Reload points are fractions of the reload, in the order MagOut ≤ HandMagFrom &lt; MagIn &lt;
    /// Rack. For the pistol, RoundTickAt gives 0.18 + 0.44/3 ≈ 0.327 for k=0 and ≈ 0.473 for k=1.
    /// </summary>
    public float MagOut { get; private init; }
    public float HandMagFrom { get; private init; }
    public float MagIn { get; private init; }
    /// <summary>
    /// When each round visibly slips into the mag, on its own tick between
    /// `MagOut` and `MagIn`. Evenly spaced, and kept off both ends.
    /// </summary>
    public float RoundTickAt(int k) => MagOut + (MagIn - MagOut) * (k + 1) / (RoundTicks + 1f);
    public float Rack { get; private init; }
    /// <summary>
    /// Only the rifle sets this.
    /// </summary>
    public bool GrabsMagazine { get; private init; }

    // Only the rifle is held two-handed.
    public bool TwoHanded { get; private init; }
    /// <summary>
    /// Rifle only: the support hand lets go at 0.051, before MagOut, and regrips at 0.897, after
    /// Rack.
    /// </summary>
    public float SupportLetGo { get; private init; }
    public float SupportRegrip { get; private init; }

    /// <summary>
    /// Only the pistol sets these; on the rifle they are null.
    /// </summary>
    public HandPlacement Cupped { get; private init; }
    public HandPlacement Torch { get; private init; }

    /// <summary>
    /// Degrees to radians, applied in YXZ order. It is recomputed on each read because
    /// SocketDegrees can be set.
    /// </summary>
    public Basis SocketBasis => Basis.FromEuler(
        SocketDegrees * Mathf.Pi / 180f, EulerOrder.Yxz);

    /// <summary>
    /// A null gun, or any hold other than Rifle, gets the pistol hold.
    /// </summary>
    public static GunHold For(FirearmSpec gun)
        => gun?.Hold == FirearmHold.Rifle ? Rifle : Pistol;

    // The hold for every gun that is not a rifle.
    public static readonly GunHold Pistol = new()
    {
        Kind = FirearmHold.Pistol,
        SocketDegrees = new Vector3(0.7f, 175.8f, -12.6f),
        SocketPosition = new Vector3(0.03f, 0.086f, 0.021f),
        FemaleSocketPosition = new Vector3(0.029f, 0.05f, 0.021f),

        SightOffset = new Vector3(-0.045f, -0.075f, 0),
        EyeRelief = 0.21f,

        // The mag drops out and the fresh one drives in before the slide cycles.
        MagOut = 0.18f, HandMagFrom = 0.30f, MagIn = 0.62f, Rack = 0.84f,

        Cupped = new HandPlacement
        {
            Wrist = new Vector3(-0.037f, -0.019f, 0.05f),
            Palm = new Vector3(0.1f, 0.2f, -1f),
            Fingers = new Vector3(0.45f, -0.5f, -0.75f),
        },

        Torch = new HandPlacement
        {
            Wrist = new Vector3(-0.047f, -0.069f, 0.04f),
            Palm = new Vector3(0, -1, 0),
            Fingers = new Vector3(0, 0.05f, -1f),
        },
    };

    // One two-handed hold for every long gun.
    public static readonly GunHold Rifle = new()
    {
        Kind = FirearmHold.Rifle,
        SocketDegrees = new Vector3(-5.6f, 176.6f, 0),
        SocketPosition = new Vector3(0.007f, 0.086f, 0.031f),
        SightOffset = new Vector3(-0.066f, -0.012f, 0),
        EyeRelief = 0.08f,

        MagOut = 0.21794872f, HandMagFrom = 0.21794872f, MagIn = 0.67948717f, Rack = 0.7948718f,

        GrabsMagazine = true, TwoHanded = true,
        SupportLetGo = 0.051282052f, SupportRegrip = 0.8974359f,
    };
}

/// <summary>
/// Where a hand sits on the gun: the wrist position, and the directions its
/// palm and fingers point.
/// </summary>
public sealed class HandPlacement
{
    public Vector3 Wrist { get; set; }
    public Vector3 Fingers { get; set; }
    public Vector3 Palm { get; set; }
}
