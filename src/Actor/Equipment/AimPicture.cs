using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// The sight picture of a held gun: how far behind the sight the eye sits, where the sight is on
/// the gun, and how much the barrel tilts so a sight raised above the bore looks level.
/// </summary>
public static class AimPicture
{
    /// <summary>How far the bore reaches when the gun has no muzzle marker.</summary>
    private const float DefaultReach = 0.5f;

    /// <summary>The eye's distance behind the sight: the optic's own relief, else the hold's.</summary>
    public static float EyeRelief(FirearmSpec gun, GunHold hold)
        => gun != null && gun.Sight.EyeRelief > 0f ? gun.Sight.EyeRelief : hold.EyeRelief;

    /// <summary>A node's transform in <paramref name="root"/>'s own space.</summary>
    public static Transform3D FrameOf(Node3D root, Node3D node)
    {
        var frame = Transform3D.Identity;
        for (Node walk = node; walk != null && walk != root; walk = walk.GetParent())
            if (walk is Node3D three) frame = three.Transform * frame;
        return frame;
    }

    /// <summary>The sight in the gun's own space: the sight marker, else the hold's sight offset.</summary>
    public static Vector3 SightPoint(Node3D gun, GunHold hold)
        => WeaponModules.SightMarker(gun) is { } marker ? FrameOf(gun, marker).Origin : hold.SightOffset;

    /// <summary>
    /// The barrel tilt, in radians, that keeps the front sight on the line of fire when the eye
    /// rides <paramref name="eyeLift"/> above the rear sight. The gun's bore runs along its +Y,
    /// and the front sight stands level with the rear one at the muzzle.
    /// </summary>
    public static float Tilt(Node3D gun, Vector3 sight, float eyeLift)
    {
        float reach = WeaponModules.Muzzle(gun) is { } muzzle
            ? (float)(FrameOf(gun, muzzle).Origin.Y - sight.Y) : DefaultReach;
        return Mathf.Asin(Mathf.Clamp(eyeLift / Mathf.Max(reach, 0.05f), -1f, 1f));
    }

    /// <summary>
    /// The view's forward and up in the gun's space when the gun is tipped up by
    /// <paramref name="tilt"/>: the bore is +Y and the gun's up is -X.
    /// </summary>
    public static (Vector3 Axis, Vector3 Up) ViewAxes(float tilt)
    {
        Vector3 bore = Vector3.Up, up = Vector3.Left;
        float c = Mathf.Cos(tilt), s = Mathf.Sin(tilt);
        return (bore * c - up * s, up * c + bore * s);
    }

    /// <summary>The eye in the gun's space: <paramref name="relief"/> behind the sight along the view, lifted along its up.</summary>
    public static Vector3 Eye(Vector3 sight, float relief, float eyeLift, float tilt)
    {
        var (axis, up) = ViewAxes(tilt);
        return sight - axis * relief + up * eyeLift;
    }
}
