using Godot;
using Zalteno.Core.Combat;

namespace Zalteno.Core.Vehicles;

public sealed partial class Boat : Vehicle
{
    public override bool HandGrips(Seat seat, out ControlGrip left, out ControlGrip right)
    {
        // The man AT the ring gun holds the ring and the grip instead of the helm's wheel.
        if (RingGunGripPoses(seat, out left, out right))
            return true;

        // Only the HELM holds the wheel and the lever.
        if (!seat.IsHelm || _wheel == null || _lever3D == null
            || !_wheel.IsInsideTree() || !_wheel.Visible)
        {
            right = left = default;
            return false;
        }
        // Profile gives degrees, but Cos and Sin take radians. A rake of 0 gives aheadDev = (0, 1,
        // 0), and 90 gives (0, 0, 1).
        float rakeDeg = Mathf.DegToRad(Profile.SteeringRakeDegrees);
        Vector3 aheadDev = new(0f, Mathf.Cos(rakeDeg), Mathf.Sin(rakeDeg));
        Vector3 sideDev = Vector3.Right;               // the wheel normal: +X in its device space
        Vector3 inPlane = aheadDev.Cross(sideDev).Normalized(); // the spoke/rim plane, ⟂ to the axis
        // The cross product's sign follows the rake, so flip it to keep the in-plane direction
        // pointing up.
        if (inPlane.Y < 0f) inPlane = -inPlane;        // run the hands over the TOP of the rim

        const float gripDeg = 60f;
        float rim = Profile.SteeringRimRadius;
        // This leans 60° from the rim plane toward -X: about 0.866 of the rim radius toward -X and
        // 0.5 up the plane.
        Vector3 dir = -sideDev * Mathf.Sin(Mathf.DegToRad(gripDeg))
            + inPlane * Mathf.Cos(Mathf.DegToRad(gripDeg));

        Basis wheelRestInv = _wheelRest.Inverse();
        Transform3D wheelNow = _wheel.GlobalTransform;
        // This is the wheel's turn since rest, with scale removed, so directions defined in rest
        // space follow the current steering angle.
        Basis control = wheelNow.Basis.Orthonormalized() * wheelRestInv;
        // Undo the rest pose first, then apply the live transform, so the grip point rides the rim
        // as it turns.
        Vector3 leftPoint = wheelNow * (wheelRestInv * (dir * rim));

        // The left hand grips the rim at the computed point.
        Vector3 ahead = (control * aheadDev).Normalized();
        Vector3 outward = (control * dir).Normalized();
        Vector3 along = outward.Cross(ahead).Normalized();
        // Tilt the palm a quarter toward the wheel axis rather than facing straight inward.
        Vector3 across = (-outward + ahead * 0.25f).Normalized();
        left = ControlGrip.ForLeftCylinder(leftPoint, along, across, 0.08f, 0.03f);

        // The right hand holds the lever near its top.
        Basis leverRestInv = _leverRest.Inverse();
        Transform3D leverNow = _lever3D.GlobalTransform;
        Basis navigation = leverNow.Basis.Orthonormalized() * leverRestInv;
        // This point is 0.16 up the lever in rest space, so it moves as the lever is thrown.
        Vector3 shoulder = leverNow * (leverRestInv * new Vector3(0f, 0.16f, 0f));
        Vector3 alongShaft = (navigation * Vector3.Left).Normalized();
        Vector3 palmUp = (navigation * Vector3.Down).Normalized();
        right = ControlGrip.ForRightCylinder(shoulder, alongShaft, palmUp, 0.075f, 0.026f);
        return true;
    }

    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        if (HandGrips(seat, out ControlGrip l, out ControlGrip r))
        {
            left = l.Point; right = r.Point;
            return true;
        }
        left = right = Vector3.Zero;
        return false;
    }

    protected override void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach)
    {
        // A ring buoy and the order-board, both flung free of the splintered hull.
        AddWreckPiece(new TorusMesh { InnerRadius = 0.22f, OuterRadius = 0.36f, Rings = 16, RingSegments = 8 },
            new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.32f, 0.10f), Roughness = 0.7f },
            rng, reach, 0.07f, new Vector3(rng.RandfRange(-0.1f, 0.1f), 0f, rng.RandfRange(-0.1f, 0.1f)));
        AddWreckPiece(new BoxMesh { Size = new Vector3(0.36f, 0.48f, 0.18f) }, DarkMetal(),
            rng, reach, 0.09f, new Vector3(Mathf.Pi / 2f, rng.RandfRange(0f, Mathf.Tau), 0f));
    }

    // ------------------------------------------------------------------ the ring gun

    /// <summary>The ring-mounted MG34, or null if the scene has none.</summary>
    public RingGun Ring => _ringGun;

    /// <summary>Looks up the ring gun, but only when this boat's layout has a seat for it.</summary>
    void FindRingGun()
    {
        if (HasSeatNode(RingGunSeat))
            _ringGun = RingGun.Find(this, Model, RingGunSeat);
    }

    /// <summary>Whether this boat's layout seats a man at <paramref name="node"/>.</summary>
    bool HasSeatNode(string node)
    {
        foreach (SeatSpec spec in SeatLayout)
            if (spec.Node == node)
                return true;
        return false;
    }

    public override MountedGun GunAt(Seat seat)
    {
        RingGun ring = _ringGun;
        // The reference check rejects seats of other vehicles, and the index check guards against
        // a seat beyond the layout.
        return ring != null && ReferenceEquals(seat.Vehicle, this) && seat.Index < SeatLayout.Count
            && SeatLayout[seat.Index].Node == ring.SeatNode
                ? ring
                : base.GunAt(seat);
    }

    /// <summary>Hands the ring gun whoever occupies its seat, or null when nobody does.</summary>
    void PresentRingGun(float dt)
    {
        RingGun ring = _ringGun;
        if (ring == null)
            return;

        Zalteno.Core.Actor.Player.PlayerController operator_ = null;
        // Stop at the first seat using the gun's node. An empty seat, or no match, passes null.
        for (int i = 0; i < SeatLayout.Count && i < Seats.Count; i++)
            if (SeatLayout[i].Node == ring.SeatNode)
            {
                operator_ = Seats[i].Occupant;
                break;
            }

        ring.Present(operator_, dt);
    }

    /// <summary>The ring gun's grips for the drawn body; every other gun reports none.</summary>
    bool RingGunGripPoses(Seat seat, out ControlGrip left, out ControlGrip right)
    {
        // Out parameters must be set even when the seat has no ring gun.
        right = left = default;
        return GunAt(seat) is RingGun ring && ring.GripPoses(DrawnBody, out left, out right);
    }
}
