/*
 * Drives a vehicle's tail lift one tick at a time, with the lift position running from 0 to 2:
 * from 0 to 1 the platform tilts about its hinge from upright to flat, and from 1 to 2 the arms
 * swing the flat platform down. StepTailLift moves the position toward LiftTarget and calls
 * PlaceLift to pose the platform, arms and collision shape. It takes the shape's world transform
 * before and after that move, so that players and dropped items on the platform can be carried
 * along. PlatformLowestAbove checks terrain clearance, and OnLiftReachedTarget syncs the settled
 * items once the platform stops.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Vehicles;

public sealed partial class Car : Vehicle
{
    // Moves the platform toward its target once per tick, keeping those on it there.
    private void StepTailLift(float dt)
    {
        // Cars without a tail lift skip all lift work, so none of the helpers below run for them.
        if (!HasTailLift)
            return;
        var spec = Profile.TailLift;
        var target = (float)LiftTarget;
        // On the first tick the lift jumps straight to its target with no animation, so a saved
        // lowered lift does not replay its travel.
        if (!_liftPlaced)
        {
            _liftAt = target;
            // If the target would sink the platform into the terrain, a bisection over 1..target
            // finds the lowest clear position. Twelve halvings leave a gap of (target-1)/4096,
            // about 0.00024 when the target is 2. `low` always stays on the clear side.
            if (target > 1f && PlatformLowestAbove(target) < 0f)
            {
                var low = 1f;
                var high = target;
                for (var i = 0; i < 12; i++)
                {
                    var mid = (low + high) * 0.5f;
                    if (PlatformLowestAbove(mid) < 0f)
                        high = mid;
                    else
                        low = mid;
                }
                _liftAt = low;
            }
            _liftPlaced = true;
            PlaceLift();
            return;
        }
        // The tick step is dt/seconds, so one whole unit of position takes `seconds` seconds. With
        // TiltSeconds = 2 and dt = 0.016, the position moves 0.008 per tick.
        if (!Mathf.IsEqualApprox(_liftAt, target))
        {
            // Exactly at 1, the tilt time is used only when heading below 1. Heading toward 2 from
            // 1 uses the lowering time.
            var seconds = _liftAt < 1f || (_liftAt <= 1f && target < 1f) ? spec.TiltSeconds : spec.LowerSeconds;
            var next = Mathf.MoveToward(_liftAt, target, dt / seconds);
            // A rising position lowers the arms. If the next step would put a corner below ground,
            // the lift stays put and is treated as arrived, though _liftAt never reaches target.
            if (next > _liftAt && next > 1f && PlatformLowestAbove(next) < 0f)
            {
                OnLiftReachedTarget(spec);
                return;
            }

            // The shape's world pose is taken before and after PlaceLift; the difference between
            // the two is what riders get carried by.
            var oldShapeWorld = _liftShape != null ? GlobalTransform * _liftShape.Transform : Transform3D.Identity;
            _liftAt = next;
            PlaceLift();
            var newShapeWorld = _liftShape != null ? GlobalTransform * _liftShape.Transform : Transform3D.Identity;

            if (_liftShape != null)
                CarryLiftPassengersAndCargo(oldShapeWorld, newShapeWorld, spec);
            if (Mathf.IsEqualApprox(_liftAt, target))
                OnLiftReachedTarget(spec);
        }
        else if (_liftAt >= 1f && _liftShape != null)
        {
            // While the lift is still and flat, players are pinned to its top face every tick.
            // Items are left to their own rest.
            HoldPassengersAndCargoOnLift(spec);
        }
    }

    // Carries what rests on the platform along with its move: players inside its
    // footprint are set onto its new top; items ride along once the platform is past
    // the tilt, while during the tilt the items on it are only woken.
    private void CarryLiftPassengersAndCargo(Transform3D oldShapeWorld, Transform3D newShapeWorld, TailLiftSpec spec)
    {
        if (oldShapeWorld.Origin.IsEqualApprox(newShapeWorld.Origin) &&
            oldShapeWorld.Basis.IsEqualApprox(newShapeWorld.Basis))
            return;

        // oldInverse maps world points into the platform's frame before the move, and deltaBasis
        // is the rotation the platform went through.
        var oldInverse = oldShapeWorld.AffineInverse();
        var deltaBasis = newShapeWorld.Basis * oldShapeWorld.Basis.Inverse();
        var halfW = spec.PlatformSize.X * 0.5f;
        var halfT = spec.PlatformSize.Y * 0.5f;
        var halfL = spec.PlatformSize.Z * 0.5f;

        MoveLiftPlayers(oldInverse, newShapeWorld, halfW, halfT, halfL);
        // _liftAt has already been updated here, so items ride along only when the position after
        // the move is at or past flat.
        if (_liftAt >= 1f)
            MoveLiftItems(oldInverse, newShapeWorld, deltaBasis, halfW, halfT, halfL);
        else
            AwakenTiltingItems(oldInverse, halfW, halfT, halfL);
    }

    private void HoldPassengersAndCargoOnLift(TailLiftSpec spec)
    {
        // Both transforms are the current pose, so a player is kept at its present platform spot
        // and only snapped onto the top face.
        var newShapeWorld = GlobalTransform * _liftShape.Transform;
        var oldInverse = newShapeWorld.AffineInverse();
        var halfW = spec.PlatformSize.X * 0.5f;
        var halfT = spec.PlatformSize.Y * 0.5f;
        var halfL = spec.PlatformSize.Z * 0.5f;
        HoldLiftPlayers(oldInverse, newShapeWorld, halfW, halfT, halfL);
    }

    private void HoldLiftPlayers(Transform3D shapeInverse, Transform3D shapeWorld, float halfW, float halfT, float halfL)
    {
        var session = GameSession.Current;
        // Without a session players root, only the local player is checked.
        if (session?.PlayersRoot != null)
        {
            foreach (var child in session.PlayersRoot.GetChildren())
                if (child is PlayerController player)
                    TryHoldPlayer(player, shapeInverse, shapeWorld, halfW, halfT, halfL);
        }
        else if (PlayerController.Local != null)
        {
            TryHoldPlayer(PlayerController.Local, shapeInverse, shapeWorld, halfW, halfT, halfL);
        }
    }

    private static void TryHoldPlayer(PlayerController player, Transform3D shapeInverse, Transform3D shapeWorld, float halfW, float halfT, float halfL)
    {
        // Seated, dead, unsimulated or freed players are not moved.
        if (!GodotObject.IsInstanceValid(player) || !player.Simulated || player.IsDead || player.IsSeated)
            return;
        var local = shapeInverse * player.GlobalPosition;
        // The footprint check allows 5 cm past the sides and the outer end, but only 1 cm past the
        // hinge end.
        if (Mathf.Abs(local.X) > halfW + 0.05f || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f)
            return;
        // A player counts as on the platform from 0.5 below its underside up to 0.15 above its
        // top. With halfT = 0.05 that is local Y from -0.55 to 0.2.
        if (local.Y < -halfT - 0.5f || local.Y > halfT + 0.15f)
            return;
        // The player keeps its X and Z on the platform, but its height is set to the top face
        // (local Y = halfT).
        var newWorld = shapeWorld * new Vector3(local.X, halfT, local.Z);
        player.GlobalPosition = newWorld;
        // Only downward velocity is cleared, so gravity does not build up against the platform
        // while a jump upward still works.
        if (player.Velocity.Y < 0f)
            player.Velocity = new Vector3(player.Velocity.X, 0f, player.Velocity.Z);
    }

    private void MoveLiftPlayers(Transform3D oldInverse, Transform3D newShapeWorld, float halfW, float halfT, float halfL)
    {
        var session = GameSession.Current;
        if (session?.PlayersRoot != null)
        {
            foreach (var child in session.PlayersRoot.GetChildren())
            {
                if (child is PlayerController player)
                    TryMovePlayer(player, oldInverse, newShapeWorld, halfW, halfT, halfL);
            }
        }
        else if (PlayerController.Local != null)
        {
            TryMovePlayer(PlayerController.Local, oldInverse, newShapeWorld, halfW, halfT, halfL);
        }
    }

    private static void TryMovePlayer(PlayerController player, Transform3D oldInverse, Transform3D newShapeWorld, float halfW, float halfT, float halfL)
    {
        if (!GodotObject.IsInstanceValid(player) || !player.Simulated || player.IsDead || player.IsSeated)
            return;
        var local = oldInverse * player.GlobalPosition;
        if (Mathf.Abs(local.X) > halfW + 0.05f || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f)
            return;
        // The window above the top is 0.35 here, wider than the 0.15 used for holding, so a player
        // a moving platform has just left behind is still caught.
        if (local.Y < -halfT - 0.5f || local.Y > halfT + 0.35f)
            return;
        var newWorld = newShapeWorld * new Vector3(local.X, halfT, local.Z);
        player.GlobalPosition = newWorld;
        if (player.Velocity.Y < 0f)
            player.Velocity = new Vector3(player.Velocity.X, 0f, player.Velocity.Z);
    }

    private void MoveLiftItems(Transform3D oldInverse, Transform3D newShapeWorld, Basis deltaBasis, float halfW, float halfT, float halfL)
    {
        var field = DropField.Current;
        if (field == null)
            return;
        foreach (var item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            var local = oldInverse * item.GlobalPosition;
            var bodyHeight = DroppedItem.BodySize(item.Stack.Definition).Y;
            var halfBody = bodyHeight * 0.5f;
            // Items are tested by the bottom of their body, not by their centre. The bottom must
            // lie from 5 cm under the top face to 15 cm over it.
            var bottomLocal = local.Y - halfBody;
            if (Mathf.Abs(local.X) > halfW + 0.05f || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f)
                continue;
            if (bottomLocal < halfT - 0.05f || bottomLocal > halfT + 0.15f)
                continue;
            // Applying the new pose to the old local point keeps the item at the same spot on the
            // platform. The item is also turned by the platform's rotation.
            var worldOffset = newShapeWorld * local - item.GlobalPosition;
            item.GlobalPosition += worldOffset;
            item.GlobalBasis = deltaBasis * item.GlobalBasis;
            // Settled items also have their drop record updated, so the stored pose follows the
            // move.
            item.Remember(item.GlobalPosition, item.GlobalRotation);
            if (item.Settled)
                field.UpdateDropRecord(item.DropId, item.GlobalPosition, item.GlobalRotation);
        }
    }

    // Items resting on the platform while it tilts are woken, so physics lets them
    // move with its sweeping face.
    private void AwakenTiltingItems(Transform3D oldInverse, float halfW, float halfT, float halfL)
    {
        var field = DropField.Current;
        if (field == null)
            return;
        foreach (var item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            var local = oldInverse * item.GlobalPosition;
            var bodyHeight = DroppedItem.BodySize(item.Stack.Definition).Y;
            var halfBody = bodyHeight * 0.5f;
            var bottomLocal = local.Y - halfBody;
            if (Mathf.Abs(local.X) > halfW + 0.05f || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f)
                continue;
            // The window is 0.25 over the top face, wider than the 0.15 for carrying, since a
            // tilting face can leave items higher above it.
            if (bottomLocal < halfT - 0.05f || bottomLocal > halfT + 0.25f)
                continue;
            // Woken drops are left to physics while the platform sweeps; they are not moved
            // directly.
            field.ServerAwakenDrop(item);
        }
    }

    // Once the platform has arrived past the tilt, every item resting on it is
    // synced as a settled drop at its current pose.
    private void OnLiftReachedTarget(TailLiftSpec spec)
    {
        // While the platform is still tilting nothing is synced, because items on it may still
        // slide.
        if (_liftShape == null || _liftAt < 1f)
            return;
        var field = DropField.Current;
        if (field == null)
            return;
        var shapeWorld = GlobalTransform * _liftShape.Transform;
        var shapeInverse = shapeWorld.AffineInverse();
        var halfW = spec.PlatformSize.X * 0.5f;
        var halfT = spec.PlatformSize.Y * 0.5f;
        var halfL = spec.PlatformSize.Z * 0.5f;
        foreach (var item in field.Items)
        {
            if (!GodotObject.IsInstanceValid(item))
                continue;
            var local = shapeInverse * item.GlobalPosition;
            var bodyHeight = DroppedItem.BodySize(item.Stack.Definition).Y;
            var halfBody = bodyHeight * 0.5f;
            var bottomLocal = local.Y - halfBody;
            if (Mathf.Abs(local.X) > halfW + 0.05f || local.Z < -halfL - 0.01f || local.Z > halfL + 0.05f)
                continue;
            if (bottomLocal < halfT - 0.05f || bottomLocal > halfT + 0.15f)
                continue;
            // Only items whose bottom rests on the top face at this pose are synced.
            field.SyncSettledDrop(item.DropId, item.GlobalPosition, item.GlobalRotation);
        }
    }

    // How far the platform's lowest corner hangs above the terrain when the
    // platform has reached `at`, found without moving anything.
    private float PlatformLowestAbove(float at)
    {
        var world = WorldRuntime.Current;
        var spec = Profile.TailLift;
        // With no world or no lift profile, 1 is returned, a positive value, so the lift is never
        // treated as blocked.
        if (world == null || spec == null)
            return 1f;
        // The arm angle is clamped the same way as in PlaceLift, so any position at or below 1
        // gives the raised-arm hinge.
        var angle = Mathf.Lerp(_armUp, _armDown, Mathf.Clamp(at - 1f, 0f, 1f));
        var hinge = new Vector3(_hingeRest.X, _pivot.Y + _armLength * Mathf.Sin(angle), _pivot.Z + _armLength * Mathf.Cos(angle));
        var transform = GlobalTransform;
        var lowest = float.MaxValue;
        // The corners lie on a flat platform, at the hinge line and at PlatformSize.Z out from it,
        // offset from the hinge in the car's frame. A negative result means some corner is under
        // ground.
        foreach (var corner in new[]
        {
            new Vector3(-spec.PlatformSize.X * 0.5f, 0f, 0f), new Vector3(spec.PlatformSize.X * 0.5f, 0f, 0f),
            new Vector3(-spec.PlatformSize.X * 0.5f, 0f, spec.PlatformSize.Z),
            new Vector3(spec.PlatformSize.X * 0.5f, 0f, spec.PlatformSize.Z),
        })
        {
            var point = transform * (hinge + corner);
            lowest = Mathf.Min(lowest, point.Y - world.HeightAt(point.X, point.Z));
        }
        return lowest;
    }

    // Poses the platform, its arms and its collision shape for the current
    // position: up to 1 the platform tilts about its hinge, beyond 1 the arms
    // swing the hinge down.
    private void PlaceLift()
    {
        var spec = Profile.TailLift;
        if (_liftPlatform == null || spec == null)
            return;
        // The tilt is -90° about X at 0, -45° at 0.5 and 0 at 1 or beyond.
        var tilt = -Mathf.Pi * 0.5f * (1f - Mathf.Clamp(_liftAt, 0f, 1f));
        var armAngle = Mathf.Lerp(_armUp, _armDown, Mathf.Clamp(_liftAt - 1f, 0f, 1f));
        // The hinge moves only past 1; before that the platform only pivots in place.
        var hingeNow = _liftAt <= 1f
            ? _hingeRest
            : new Vector3(_hingeRest.X, _pivot.Y + _armLength * Mathf.Sin(armAngle), _pivot.Z + _armLength * Mathf.Cos(armAngle));
        var tiltBasis = new Basis(Vector3.Right, tilt);
        // The hinge offset is expressed in the platform's parent space.
        var offset = _liftParentBasis.Inverse() * (hingeNow - _hingeRest);
        _liftPlatform.Transform = new Transform3D(
            tiltBasis * _liftPlatformRest.Basis, _liftPlatformRest.Origin + offset);
        // The arms turn by how far they have swung from _armUp, so at 1 or below their rest bases
        // stay as they are.
        var armSwing = new Basis(Vector3.Right, _armUp - armAngle);
        if (_liftArmLeft != null)
            _liftArmLeft.Basis = armSwing * _liftArmLeftRest;
        if (_liftArmRight != null)
            _liftArmRight.Basis = armSwing * _liftArmRightRest;
        if (_liftShape != null)
        {
            // The shape's centre lies half a thickness up and half a length out from the hinge.
            // Rotating that offset by the tilt makes the collider pivot about the hinge with the
            // platform mesh.
            var centreLocal = new Vector3(0f, spec.PlatformSize.Y * 0.5f, spec.PlatformSize.Z * 0.5f);
            _liftShape.Transform =
                new Transform3D(tiltBasis, hingeNow + tiltBasis * centreLocal);
        }
    }
}
