using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Vehicles;

public sealed partial class Car : Vehicle
{
    public override void _ExitTree()
    {
        base._ExitTree();
        SkidMarks marks = SkidMarks.Current;
        if (marks is not null)
            for (int i = 0; i < _wheels.Length; i++)
                marks.Forget(SkidMarks.KeyOf(this, i));
    }

    protected override void OnSeatChanged(Seat seat)
    {
        if (seat.IsHelm)
            _lights = seat.Occupant is null ? LightMode.Off : LightMode.Daylight;
        // Every seat change starts the timer on that seat's door, including when a seat is
        // vacated.
        _doorTimer[DoorFor(seat.Local.Origin)] = 1.6f;
    }

    /// <summary>The door beside a seat: left or right by the seat's x, and the rear door of that
    /// side when the model has one and the seat lies behind it.</summary>
    private int DoorFor(Vector3 seat)
    {
        // A seat at X 0 counts as the right side.
        int rightSide = seat.X < 0 ? 0 : 1;
        // Door slots are 0 and 1 for left and right, and 2 and 3 for their rear doors. _doors
        // needs all four slots, with empty entries allowed.
        int doorIdx = rightSide + 2;
        Node3D door = _doors[doorIdx];
        return door is not null && seat.Z > door.Position.Z ? doorIdx : rightSide;
    }

    /// <summary>True when the model declared a tail lift and the build of it took.</summary>
    public bool HasTailLift => _liftPlatform is not null && Profile.TailLift is not null;

    /// <summary>The lift switches found on the model, outside and inside.</summary>
    public IReadOnlyList<LiftControl> LiftControls => _liftControls;

    /// <summary>Where the lift stands right now: 0 folded up, 1 level at the deck, up to 2
    /// lowered to the ground.</summary>
    public float LiftPosition => _liftAt;

    /// <summary>The position asked for: the record's lift stage, clamped into 0..2.</summary>
    public int LiftTarget => Mathf.Clamp(Record.Lift, LiftFolded, LiftGround);

    /// <summary>The concrete function of one lift switch in its current state, for an honest prompt.</summary>
    public string LiftLabel(LiftButton button)
    {
        // The tilt switch folds the lift up from both 1 and 2, so from 2 it asks for 0 and passes
        // through level.
        if (button == LiftButton.Tilt)
            return LiftTarget == LiftFolded ? "Tilt lift down" : "Fold lift up";

        // The lower switch lowers from both 0 and 1, so from 0 it asks for 2.
        return LiftTarget == LiftGround ? "Raise lift" : "Lower lift";
    }

    /// <summary>The position one switch asks for: the other end of its stage.</summary>
    public int LiftAfter(LiftButton button)
    {
        if (button == LiftButton.Tilt)
            return LiftTarget == LiftFolded ? LiftLevel : LiftFolded;

        return LiftTarget == LiftGround ? LiftLevel : LiftGround;
    }

    private void BuildTailLift()
    {
        TailLiftSpec spec = Profile.TailLift;
        if (spec is null) return;
        Node3D platform = Part("TailLift");
        if (platform is null)
            return;
        _liftPlatform = platform;
        _liftPlatformRest = platform.Transform;
        // Scale is dropped from this basis by orthonormalizing it.
        _liftParentBasis = platform.GetParent() is Node3D parent
            ? RelativeTransform(parent, this).Basis.Orthonormalized()
            : Basis.Identity;
        _hingeRest = RelativeTransform(platform, this).Origin;
        _liftArmLeft = Part("LiftArm_L");
        _liftArmRight = Part("LiftArm_R");
        _liftArmLeftRest = _liftArmLeft?.Basis ?? Basis.Identity;
        _liftArmRightRest = _liftArmRight?.Basis ?? Basis.Identity;

        // The arm pivot comes from the left arm when the model has one, else from a default
        // offset below and ahead of the hinge.
        _pivot = _liftArmLeft is not null
            ? RelativeTransform(_liftArmLeft, this).Origin
            : _hingeRest + new Vector3(0f, -0.8f, -0.3f);
        // The arm geometry is kept in the car's YZ plane. X is carried over from the hinge.
        _pivot.X = 0f;
        // Ordered (Z, Y), so the arm angle is measured from +Z toward +Y.
        Vector2 reach = new Vector2(_hingeRest.Z - _pivot.Z, _hingeRest.Y - _pivot.Y);
        // The 0.1 floor keeps the division in the Asin below from being by zero.
        _armLength = Mathf.Max(reach.Length(), 0.1f);
        _armUp = Mathf.Atan2(reach.Y, reach.X);
        // Arm angle that puts the hinge at GroundHingeHeight. The clamp keeps Asin defined when
        // that height is out of reach. For example, pivot Y 1.0, ground 0.2 and length 0.8 give
        // -1, which is straight down.
        _armDown = Mathf.Asin(
            Mathf.Clamp((spec.GroundHingeHeight - _pivot.Y) / _armLength, -1f, 1f));

        // Control switches, `_Out` for outside controls and `_In` for inside ones, each facing
        // along its -Z. Missing ones are skipped.
        (string Path, LiftButton Button)[] buttonPaths =
        {
            ("LiftTilt_Out", LiftButton.Tilt),
            ("LiftLower_Out", LiftButton.Lower),
            ("LiftTilt_In", LiftButton.Tilt),
            ("LiftLower_In", LiftButton.Lower),
        };
        foreach ((string path, LiftButton button) in buttonPaths)
        {
            if (Model.FindChild(path, recursive: true, owned: false) is not Node3D switchNode)
                continue;
            Transform3D global = RelativeTransform(switchNode, this);
            _liftControls.Add(new LiftControl(button, global.Origin, -global.Basis.Z.Normalized()));
        }

        _liftShape = new CollisionShape3D
        {
            Name = "TailLift",
            Shape = new BoxShape3D { Size = spec.PlatformSize },
        };
        AddChild(_liftShape);
        // Places the lift at whatever _liftAt holds now. The first step then jumps it to the
        // target.
        PlaceLift();
    }

    private void StepTailLift(float dt)
    {
        if (!HasTailLift)
            return;
        TailLiftSpec spec = Profile.TailLift;
        float goal = LiftTarget;
        // The first step places the lift without animating, so it appears already at the record's
        // stage.
        if (!_liftPlaced)
        {
            // The first placement jumps straight to the target.
            _liftAt = goal;
            // Bisection between 1, which is assumed to be clear, and the sinking goal. Twelve
            // halvings of a gap of at most 1 leave an error under 1/4096 of a stage. safeLo is
            // only ever moved to positions that stay above ground.
            if (goal > 1f && PlatformLowestAbove(goal) < 0f)
            {
                // A lowered target that would sink the platform into the ground: search for the
                // furthest-lowered position that stays above it.
                float safeLo = 1f, unsafeHi = goal;
                for (int i = 0; i < 12; i++)
                {
                    float mid = (safeLo + unsafeHi) * 0.5f;
                    if (PlatformLowestAbove(mid) >= 0f) safeLo = mid; else unsafeHi = mid;
                }
                _liftAt = safeLo;
            }
            _liftPlaced = true;
            PlaceLift();
            return;
        }
        if (!Mathf.IsEqualApprox(_liftAt, goal))
        {
            // Below level, or leaving level downward, the platform tilts; above level it lowers.
            float rate = (_liftAt < 1f) || (_liftAt <= 1f && goal < 1f)
                ? 1f / spec.TiltSeconds
                : 1f / spec.LowerSeconds;
            float nextAt = Mathf.MoveToward(_liftAt, goal, rate * dt);

            // A lowering platform stops where it would reach the ground.
            if (nextAt > _liftAt && nextAt > 1f && PlatformLowestAbove(nextAt) < 0f)
            {
                OnLiftReachedTarget(spec);
                return;
            }

            // The shape's world pose must be taken before and after PlaceLift so riders can be
            // mapped from the old pose to the new one.
            Transform3D oldShape = _liftShape is not null
                ? GlobalTransform * _liftShape.Transform
                : Transform3D.Identity;
            _liftAt = nextAt;
            PlaceLift();
            Transform3D newShape = _liftShape is not null
                ? GlobalTransform * _liftShape.Transform
                : Transform3D.Identity;
            if (_liftShape is not null)
                CarryLiftPassengersAndCargo(oldShape, newShape, spec);

            // Settle the drops on it once the target is reached.
            if (Mathf.IsEqualApprox(_liftAt, goal))
                OnLiftReachedTarget(spec);
        }
        else if (_liftAt >= 1f && _liftShape is not null)
        {
            // At rest, level or lowered: keep the players standing on it on top of it.
            HoldPassengersAndCargoOnLift(spec);
        }
    }

    /// <summary>Carries the players standing on the platform from the shape's pose before the move
    /// to after. While lowering, the drops resting on the bed move with it; while tilting, they are
    /// woken instead.</summary>
    private void CarryLiftPassengersAndCargo(
        Transform3D oldShapeWorld,
        Transform3D newShapeWorld,
        TailLiftSpec spec)
    {
        if (oldShapeWorld.Origin.IsEqualApprox(newShapeWorld.Origin)
            && oldShapeWorld.Basis.IsEqualApprox(newShapeWorld.Basis))
            return;

        Transform3D oldInverse = oldShapeWorld.AffineInverse();
        // The world rotation from the old pose to the new one. It is applied on top of each
        // carried item's orientation.
        Basis deltaBasis = newShapeWorld.Basis * oldShapeWorld.Basis.Inverse();
        float halfW = spec.PlatformSize.X * 0.5f;
        float halfT = spec.PlatformSize.Y * 0.5f;
        float halfL = spec.PlatformSize.Z * 0.5f;

        MoveLiftPlayers(oldInverse, newShapeWorld, halfW, halfT, halfL);
        // _liftAt has already advanced at this point. At 1 or above, the drops ride along with the
        // bed; below 1, they are only woken.
        if (_liftAt >= 1f)
            MoveLiftItems(oldInverse, newShapeWorld, deltaBasis, halfW, halfT, halfL);
        else
            AwakenTiltingItems(oldInverse, halfW, halfT, halfL);
    }

    /// <summary>Keeps the players standing on a resting platform on top of it.</summary>
    private void HoldPassengersAndCargoOnLift(TailLiftSpec spec)
    {
        Transform3D shapeWorld = GlobalTransform * _liftShape.Transform;
        Transform3D oldInverse = shapeWorld.AffineInverse();
        float halfW = spec.PlatformSize.X * 0.5f;
        float halfT = spec.PlatformSize.Y * 0.5f;
        float halfL = spec.PlatformSize.Z * 0.5f;
        HoldLiftPlayers(oldInverse, shapeWorld, halfW, halfT, halfL);
    }

    private void HoldLiftPlayers(
        Transform3D shapeInverse, Transform3D shapeWorld,
        float halfW, float halfT, float halfL)
    {
        GameSession session = GameSession.Current;
        if (session?.PlayersRoot is not null)
        {
            foreach (Node child in session.PlayersRoot.GetChildren())
                if (child is PlayerController controller)
                    TryHoldPlayer(controller, shapeInverse, shapeWorld, halfW, halfT, halfL);
            return;
        }

        if (PlayerController.Local is { } solo)
            TryHoldPlayer(solo, shapeInverse, shapeWorld, halfW, halfT, halfL);
    }

    private static void TryHoldPlayer(
        PlayerController player, Transform3D shapeInverse, Transform3D shapeWorld,
        float halfW, float halfT, float halfL)
    {
        // Players who are rising (upward speed over 0.1), just jumped, seated, dead or not
        // simulated are left free.
        if (!GodotObject.IsInstanceValid(player)
            || !player.Simulated || player.IsDead || player.IsSeated
            || player.JumpedThisFrame || player.Velocity.Y > 0.1f)
            return;
        Vector3 local = shapeInverse * player.GlobalPosition;
        // Local box test. It allows 0.05 of slack at the sides and at the +Z end, only 0.01 at the
        // hinge end, and up to 0.5 below or 0.15 above the top.
        if (Mathf.Abs(local.X) > halfW + 0.05f
            || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f
            || local.Y < -halfT - 0.5f || local.Y > halfT + 0.15f)
            return;
        // Snaps the player onto the top face at the same local X/Z. Downward speed is cleared so
        // gravity does not build up while standing on the lift.
        Vector3 top = shapeWorld * new Vector3(local.X, halfT, local.Z);
        player.GlobalPosition = top;
        if (player.Velocity.Y < 0f)
            player.Velocity = new Vector3(player.Velocity.X, 0f, player.Velocity.Z);
    }

    private void MoveLiftPlayers(
        Transform3D oldInverse, Transform3D newShapeWorld,
        float halfW, float halfT, float halfL)
    {
        GameSession session = GameSession.Current;
        if (session?.PlayersRoot is not null)
        {
            foreach (Node child in session.PlayersRoot.GetChildren())
                if (child is PlayerController controller)
                    TryMovePlayer(controller, oldInverse, newShapeWorld, halfW, halfT, halfL);
            return;
        }

        if (PlayerController.Local is { } solo)
            TryMovePlayer(solo, oldInverse, newShapeWorld, halfW, halfT, halfL);
    }

    private static void TryMovePlayer(
        PlayerController player, Transform3D oldInverse, Transform3D newShapeWorld,
        float halfW, float halfT, float halfL)
    {
        if (!GodotObject.IsInstanceValid(player)
            || !player.Simulated || player.IsDead || player.IsSeated
            || player.JumpedThisFrame || player.Velocity.Y > 0.1f)
            return;
        Vector3 local = oldInverse * player.GlobalPosition;
        // Same test as holding, but it reaches 0.35 above the top so riders are not lost while the
        // bed drops away beneath them.
        if (Mathf.Abs(local.X) > halfW + 0.05f
            || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f
            || local.Y < -halfT - 0.5f || local.Y > halfT + 0.35f)
            return;
        Vector3 top = newShapeWorld * new Vector3(local.X, halfT, local.Z);
        player.GlobalPosition = top;
        if (player.Velocity.Y < 0f)
            player.Velocity = new Vector3(player.Velocity.X, 0f, player.Velocity.Z);
    }

    private void MoveLiftItems(
        Transform3D oldInverse, Transform3D newShapeWorld, Basis deltaBasis,
        float halfW, float halfT, float halfL)
    {
        DropField field = DropField.Current;
        if (field is null)
            return;

        foreach (DroppedItem item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            Vector3 local = oldInverse * item.GlobalPosition;

            // Only items whose bottom rests on the bed's top.
            float halfSize = (float)(DroppedItem.BodySize(item.Stack.Definition).Y * 0.5);
            float localBottom = (float)(local.Y - halfSize);
            if (Mathf.Abs(local.X) > halfW + 0.05f
                || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f
                || localBottom < halfT - 0.05f || localBottom > halfT + 0.15f)
                continue;

            Vector3 delta = newShapeWorld * local - item.GlobalPosition;
            item.GlobalPosition += delta;
            item.GlobalBasis = deltaBasis * item.GlobalBasis;
            item.Remember(item.GlobalPosition, item.GlobalRotation);
            // The drop record is only updated for items that are settled.
            if (item.Settled)
                field.UpdateDropRecord(item.DropId, item.GlobalPosition, item.GlobalRotation);
        }
    }

    /// <summary>Wakes the drops resting on a tilting platform, those whose bottom lies within
    /// ClimbMinHubClearance above its top, so they react to the moving bed.</summary>
    private void AwakenTiltingItems(
        Transform3D oldInverse, float halfW, float halfT, float halfL)
    {
        DropField field = DropField.Current;
        if (field is null)
            return;

        foreach (DroppedItem item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            Vector3 local = oldInverse * item.GlobalPosition;
            float halfSize = (float)(DroppedItem.BodySize(item.Stack.Definition).Y * 0.5);
            float localBottom = (float)(local.Y - halfSize);
            if (Mathf.Abs(local.X) > halfW + 0.05f
                || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f
                || localBottom < halfT - 0.05f || localBottom > halfT + ClimbMinHubClearance)
                continue;
            field.ServerAwakenDrop(item);
        }
    }

    /// <summary>Once the lift stops level or lowered, syncs the settled drops resting on the
    /// platform where they now are.</summary>
    private void OnLiftReachedTarget(TailLiftSpec spec)
    {
        // A stop while tilted syncs nothing. This is only done when the lift is level or lowered.
        if (_liftShape is null || (_liftAt < 1f) || DropField.Current is not { } field)
            return;

        Transform3D shapeWorld = GlobalTransform * _liftShape.Transform;
        Transform3D shapeInverse = shapeWorld.AffineInverse();
        float halfW = spec.PlatformSize.X * 0.5f;
        float halfT = spec.PlatformSize.Y * 0.5f;
        float halfL = spec.PlatformSize.Z * 0.5f;

        foreach (DroppedItem item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            Vector3 local = shapeInverse * item.GlobalPosition;
            float halfSize = (float)(DroppedItem.BodySize(item.Stack.Definition).Y * 0.5);
            float localBottom = (float)(local.Y - halfSize);
            if (Mathf.Abs(local.X) > halfW + 0.05f
                || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f
                || localBottom < halfT - 0.05f || localBottom > halfT + 0.15f)
                continue;
            field.SyncSettledDrop(item.DropId, item.GlobalPosition, item.GlobalRotation);
        }
    }

    /// <summary>The lowest height above the terrain of the platform's four corners at the lift
    /// position `at`; 1 when there is no world or no lift.</summary>
    private float PlatformLowestAbove(float at)
    {
        WorldRuntime world = WorldRuntime.Current;
        TailLiftSpec spec = Profile.TailLift;
        if (world is null || spec is null)
            return 1f;
        // The corners are taken with a flat platform, which matches the pose only from position 1
        // upward. Their Y of 0 puts them on the bottom face at hinge height.
        float angle = Mathf.Lerp(_armUp, _armDown, Mathf.Clamp(at - 1f, 0f, 1f));
        Vector3 hinge = new Vector3(
            _hingeRest.X,
            _pivot.Y + _armLength * Mathf.Sin(angle),
            _pivot.Z + _armLength * Mathf.Cos(angle));
        Transform3D body = GlobalTransform;
        float lowest = float.MaxValue;
        float halfW = spec.PlatformSize.X * 0.5f;
        Vector3[] corners =
        {
            new Vector3(-halfW, 0f, 0f), new Vector3(halfW, 0f, 0f),
            new Vector3(-halfW, 0f, spec.PlatformSize.Z), new Vector3(halfW, 0f, spec.PlatformSize.Z),
        };
        foreach (Vector3 c in corners)
        {
            Vector3 point = body * (hinge + c);
            // Height above the terrain under each corner in world space. A negative value means
            // that corner would be below ground.
            lowest = Mathf.Min(lowest, (float)(point.Y - world.HeightAt((float)point.X, (float)point.Z)));
        }
        return lowest;
    }

    private void PlaceLift()
    {
        if (_liftPlatform is null || Profile.TailLift is not { } spec)
            return;
        // Folding angle about X across the tilt stage: -π/2 (upright) at 0, -π/4 at 0.5, and 0
        // (flat) from 1 upward. The tilt stays flat throughout the lowering stage.
        float folded = -Mathf.Pi * 0.5f * (1f - Mathf.Clamp(_liftAt, 0f, 1f));
        // Arm angle across the lowering stage only: _armUp at 1 and below, _armDown at 2, and
        // halfway between them at 1.5.
        float angle = Mathf.Lerp(_armUp, _armDown, Mathf.Clamp(_liftAt - 1f, 0f, 1f));
        // At position 1 the arm formula gives back _hingeRest, since _armUp was taken from the
        // same pivot-to-hinge vector. So the hinge moves continuously when the platform passes
        // from tilting to lowering.
        Vector3 hinge = _liftAt <= 1f
            ? _hingeRest
            : new Vector3(
                _hingeRest.X,
                _pivot.Y + _armLength * Mathf.Sin(angle),
                _pivot.Z + _armLength * Mathf.Cos(angle));
        Basis tilt = new Basis(Vector3.Right, folded);
        // The hinge offset is in car space. It is turned into the platform parent's frame so the
        // platform moves correctly when the parent is rotated. The parent's scale is not applied
        // because that basis was orthonormalized.
        Vector3 localHinge = _liftParentBasis.Inverse() * (hinge - _hingeRest);
        _liftPlatform.Transform = new Transform3D(
            tilt * _liftPlatformRest.Basis,
            _liftPlatformRest.Origin + localHinge);

        // Turns the arms by the same angle the hinge has swung. At or below position 1 this is
        // zero, so the arms stay at rest.
        Basis counterTilt = new Basis(Vector3.Right, _armUp - angle);
        if (_liftArmLeft is not null)
            _liftArmLeft.Basis = counterTilt * _liftArmLeftRest;
        if (_liftArmRight is not null)
            _liftArmRight.Basis = counterTilt * _liftArmRightRest;

        if (_liftShape is not null)
        {
            Vector3 half = new Vector3(0f, spec.PlatformSize.Y * 0.5f, spec.PlatformSize.Z * 0.5f);
            // The box is offset half its thickness up and half its length along +Z from the hinge,
            // so the hinge sits on its bottom edge at the local -Z end. _liftShape is a child of
            // the car, so this transform is in car space.
            _liftShape.Transform = new Transform3D(tilt, hinge + tilt * half);
        }
    }
}
