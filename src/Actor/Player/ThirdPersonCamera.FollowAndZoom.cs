/*
 * Places and aims a camera rig each frame and sets its zoom, in third person, in first person and
 * on rides. FollowTarget moves the node to a pivot above the target, pulls that pivot out of
 * walls, trails it with separate horizontal and vertical lags and then sets the pitch pivot's
 * shoulder and forward offsets. ApplyRotation puts yaw on the node and pitch on the pitch pivot,
 * or builds a full head basis from the seat and hull in a first-person ride. ApplyZoom smooths the
 * arm length, sweeps it against geometry and lets KeepToHeadSide place the camera on its own side
 * of water. CheckBodyBlocked and CheckBackToThirdPerson switch to first person when the boom
 * closes and back after a delay that grows on quick repeats, using shared state such as
 * _unaimedLength, _wallCeiling, _armFree and ArmReach.
 */
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;
using Zalteno.Core.Client.ScreenFx;

namespace Zalteno.Core.Actor.Player;

public partial class ThirdPersonCamera : Node3D
{
    /// <summary>
    /// Sets the pitch pivot's shoulder offset on X and forward offset on -Z, both eased.
    /// FollowTarget calls it as its last step.
    /// </summary>
    private void UpdatePitchPivotOffset(float dt)
    {
        if (_pitchPivot is null)
        {
            return;
        }

        // Clearing the smoothed offsets here means a later switch to third person eases them out
        // again from zero.
        if (IsFirstPerson)
        {
            _pitchPivot.Position = Vector3.Zero;
            _currentShoulderOffset = 0.0f;
            _currentForwardOffset = 0.0f;
            return;
        }

        // On foot the full offsets apply; on a ride they scale with BenchAimBlend.
        float aim = Ride is null ? 1.0f : BenchAimBlend;

        // Shortens the shoulder offset on short arms. With _unaimedLength 5 and _wallCeiling 1.5,
        // min 1.5 / 2.5 gives 0.6, so 60% of the offset; 10 m gives 4, clamped to 1; the scale
        // never drops below 0.35.
        float armScale = Mathf.Clamp((Ride is null ? Mathf.Min(_unaimedLength, _wallCeiling) : ArmReach) / 2.5f, 0.35f, 1f);

        float targetShoulder = ShoulderOffset * aim * armScale;
        float targetForward = ForwardOffset * aim;

        float resolvedShoulder = ResolveLateralShoulder(targetShoulder);

        // A lag of zero or less snaps to the target. Otherwise SmoothingWeight eases toward it,
        // and the forward offset uses the same lag.
        _currentShoulderOffset = SideOffsetLag <= 0f
            ? resolvedShoulder
            : Mathf.Lerp(_currentShoulderOffset, resolvedShoulder, SmoothingWeight(SideOffsetLag, dt));

        _currentForwardOffset = SideOffsetLag <= 0f
            ? targetForward
            : Mathf.Lerp(_currentForwardOffset, targetForward, SmoothingWeight(SideOffsetLag, dt));

        // While aiming a firearm on foot the offsets fade out with the aim blend.
        float aimFade = (Ride is null && _target is PlayerController { HoldingFirearm: true, HoldingBow: false }) ? _aimBlend : 0.0f;
        // Fully aimed with a firearm but no bow, the pivot sits at zero while the smoothed offsets
        // keep their values, so releasing aim brings them straight back.
        float viewBlend = 1f - aimFade;
        // Forward is negated because -Z points ahead in Godot.
        _pitchPivot.Position = new Vector3(_currentShoulderOffset * viewBlend, 0f, -_currentForwardOffset * viewBlend);
    }

    private void FollowTarget(float dt)
    {
        if (_target is null)
        {
            return;
        }

        Vector3 goal = BasePivot();

        if (Ride is null && IsFirstPerson)
        {
            // Pulls the eye out of nearby walls, then asks the player whether the eye is inside
            // its own head, looking along -Z of a basis built from yaw and pitch plus sway.
            goal = ClearFirstPersonWalls(goal);

            if (_target is PlayerController guide)
            {
                Basis headBasis = new Basis(Vector3.Up, _yaw + _swayYaw) * new Basis(Vector3.Right, _pitch + _swayPitch);

                guide.SetHeadHiddenForWall(guide.IsEyeInsideHead(goal, -headBasis.Z, _aimBlend));
            }
        }
        else
        {
            // A stationary cockpit camera always hides the head. Every other case in this branch
            // shows it.
            if (IsFirstPerson && Ride is { StationaryCockpitCamera: true } && _target is PlayerController fpsGuide)
            {
                fpsGuide.SetHeadHiddenForWall(true);
            }
            else if (_target is PlayerController notGuide)
            {
                notGuide.SetHeadHiddenForWall(false);
            }

            // Clears the pivot of walls from the body centre, except while firearm aim has blended
            // in past 0.001.
            if (Ride is null && !(_aimBlend > 0.001f && _target is PlayerController { HoldingFirearm: true }))
            {
                goal = ClearOfWalls(BodyCentre(), goal);
            }
        }

        Vector3 desired = goal;

            // Lag applies at distance only; aiming a firearm blends it away.
            float aimBlend = (_target is PlayerController { HoldingFirearm: true } && _aimBlend > 0.001f) ? _aimBlend : 0f;
            // With FollowLag 0.2 and aim blend 0.5 the lag is 0.1. At full aim it reaches 0, and
            // the threshold below turns trailing off.
            float followLag = Mathf.Lerp(FollowLag, 0f, aimBlend);
            float followLagY = Mathf.Lerp(FollowLagY, 0f, aimBlend);

            // Trail needs the previous goal, so on the first frame the camera snaps to the goal.
            if (followLag > 0.0001f && Ride is null && !IsFirstPerson && _lastGoal is not null)
            {
                desired = Trail(goal, _lastGoal.Value, dt, followLag, followLagY);
            }

            GlobalPosition = desired;
            // Stores the unlagged goal, so Trail can read lastGoal minus GlobalPosition as how far
            // the camera trailed.
            _lastGoal = goal;

        UpdatePitchPivotOffset(dt);
    }

    // Where the camera must sit so that the lagged track, whose centre stood
    // at lastGoal while the camera was at GlobalPosition last frame, follows
    // the goal with separate horizontal and vertical lags.
    private Vector3 Trail(Vector3 goal, Vector3 lastGoal, float dt, float followLag, float followLagY)
    {
        // With no elapsed time the trailing offset stays as it was, and the camera moves rigidly
        // with the goal.
        if (dt <= 0f)
        {
            return goal - (lastGoal - GlobalPosition);
        }

        // Exact step of a first-order lag toward a goal moving linearly over the frame: the old
        // offset decays by b and the motion adds c. With lag 0.2 and dt 0.02, b is about 0.905 and
        // c about 0.952. A steady 1 m per frame then settles at an offset of 0.952 / 0.095, about
        // 10 m, which is speed times lag.
        float ax = Mathf.Max(followLag, 0.0001f);
        float bx = Mathf.Exp(-dt / ax);
        float cx = ax / dt * (1f - bx);
        // The vertical axis gets its own constant, so height can lag differently from ground
        // motion.
        float ay = Mathf.Max(followLagY, 0.0001f);
        float by = Mathf.Exp(-dt / ay);
        float cy = ay / dt * (1f - by);

        Vector3 offset = lastGoal - GlobalPosition;
        Vector3 motion = goal - lastGoal;

        float offX = (float)(offset.X * bx + motion.X * cx);
        float offY = (float)(offset.Y * by + motion.Y * cy);
        float offZ = (float)(offset.Z * bx + motion.Z * cx);

        // The new camera position is the goal minus the decayed offset.
        return new Vector3(goal.X - offX, goal.Y - offY, goal.Z - offZ);
    }

    /// <summary>
    /// Height lerps from 0.9 m standing to 0.6 m fully crouched; a crouch blend of 0.5 gives 0.75.
    /// </summary>
    private Vector3 BodyCentre()
    {
        // The body's centre, not its eye.
        return TargetPosition() + new Vector3(0f, Mathf.Lerp(0.9f, 0.6f, _crouchBlend), 0f);
    }

    /// <summary>
    /// Pulls pivot back toward head along their line: first by a ray, then by a sphere swept from
    /// head.
    /// </summary>
    private Vector3 ClearOfWalls(Vector3 head, Vector3 pivot)
    {
        Vector3 back = pivot - head;

        // Returns the pivot unchanged when there is no arm, the span is under about 1 mm, or the
        // node is outside the tree.
        if (_arm is null || back.LengthSquared() < 1e-6f || !IsInsideTree())
        {
            return pivot;
        }

        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;

        if (space is null)
        {
            return pivot;
        }

        float armRadius = _arm.Shape is SphereShape3D armSphere ? armSphere.Radius : 0.2f;
        // Excludes the target's own collider, or a default Rid when the target has none.
        Godot.Collections.Array<Rid> clearingExclude = new(){ _target is CollisionObject3D clearingSelf ? clearingSelf.GetRid() : default };

        var clearing = space.IntersectRay(PhysicsRayQueryParameters3D.Create(head, pivot, _arm.CollisionMask, clearingExclude));

        if (clearing.Count > 0)
        {
            Vector3 met = (Vector3)clearing["position"];
            float clearingDistance = (float)head.DistanceTo(met);
            // Stops the arm radius plus 0.05 short of the hit. A hit at 2 m with radius 0.2 leaves
            // 1.75 m.
            float clearingStop = Mathf.Max(0.0f, clearingDistance - (armRadius + 0.05f));
            pivot = head + back.Normalized() * clearingStop;
            back = pivot - head;
            if (back.LengthSquared() < 1e-6f)
            {
                return pivot;
            }
        }

        // The probe is built once, and its exclusion is fixed at that time. Its radius matches the
        // ray's stopping margin.
        if (_pivotProbe is null)
        {
            _pivotProbe = new PhysicsShapeQueryParameters3D{ Shape = new SphereShape3D{ Radius = armRadius + 0.05f } };
            if (_target is CollisionObject3D targetCollider)
            {
                _pivotProbe.Exclude = new Godot.Collections.Array<Rid>{ targetCollider.GetRid() };
            }
        }

        _pivotProbe.CollisionMask = _arm.CollisionMask;
        _pivotProbe.Transform = new Transform3D(Basis.Identity, head);
        _pivotProbe.Motion = back;

        // The first element is the safe fraction of the motion. An empty result keeps the pivot.
        float[] hits = space.CastMotion(_pivotProbe);

        return hits.Length == 0 ? pivot : head + back * hits[0];
    }

    // Pull the first-person eye out of any wall beside the head, so the
    // camera never renders from inside the ground or a wall.
    private Vector3 ClearFirstPersonWalls(Vector3 eye)
    {
        PhysicsDirectSpaceState3D space;

        if (!IsInsideTree() || (space = GetWorld3D()?.DirectSpaceState) is null)
        {
            return eye;
        }

        Vector3 target = TargetPosition();
        // The neck shares the eye's height, so only the eye's horizontal reach out from the body
        // axis is tested.
        Vector3 neck = new(target.X, eye.Y, target.Z);
        Vector3 exposed = eye - neck;

        if (exposed.LengthSquared() < 1e-6f)
        {
            return eye;
        }

        // The radius the eye keeps from a surface.
        float headClearance = (float)((_camera?.Near ?? 0.05f) + 0.03f);

        // Uses the arm's mask, or this node's own mask when there is no arm.
        uint viewMask = _arm?.CollisionMask ?? CollisionMask;

        // The rider's own body is no wall to its eye.
        Godot.Collections.Array<Rid> exclude = _target is CollisionObject3D self
            ? new Godot.Collections.Array<Rid> { self.GetRid() }
            : new Godot.Collections.Array<Rid>();

        // Casts a ray from the neck to the eye; a hit moves the eye back to the clearance distance
        // short of it.
        var path = space.IntersectRay(PhysicsRayQueryParameters3D.Create(neck, eye, viewMask, exclude));

        if (path.Count > 0)
        {
            Vector3 met = (Vector3)path["position"];
            float metDistance = (float)neck.DistanceTo(met);
            float stop = Mathf.Max(0f, metDistance - headClearance);

            eye = neck + exposed.Normalized() * stop;
            exposed = eye - neck;

            if (exposed.LengthSquared() < 1e-6f)
            {
                return eye;
            }
        }

        // The sphere shape is cached, but its radius is refreshed on every call to follow the
        // current Near. The exclusion is fixed at the first call.
        if (_firstPersonProbe is null || _firstPersonProbeShape is null)
        {
            _firstPersonProbeShape = new SphereShape3D { Radius = headClearance };
            _firstPersonProbe = new PhysicsShapeQueryParameters3D { Shape = _firstPersonProbeShape, Exclude = exclude };
        }
        else
        {
            _firstPersonProbeShape.Radius = headClearance;
        }

        _firstPersonProbe.CollisionMask = viewMask;
        _firstPersonProbe.Transform = new Transform3D(Basis.Identity, neck);
        _firstPersonProbe.Motion = exposed;

        float[] hits = space.CastMotion(_firstPersonProbe);

        // The swept sphere catches walls a thin ray slips past, such as edges beside the line.
        return hits.Length == 0 ? eye : neck + exposed * hits[0];
    }

    public void ToggleShoulder()
    {
        // Flips the shoulder side. UpdatePitchPivotOffset then eases across unless SideOffsetLag
        // is zero or less.
        ShoulderOffset = -ShoulderOffset;
    }

    public Vector3 GetAimPoint(float maxDistance = 500f, System.Nullable<uint> mask = null)
    {
        // On a miss this is the point maxDistance along the view.
        return GetAimHit(maxDistance, mask).Point;
    }

    public AimHit GetAimHit(float maxDistance = 500f, System.Nullable<uint> mask = null)
    {
        // Without a camera, the miss point lies along the node's local -Z from its global
        // position.
        if (_camera is null || !IsInsideTree())
        {
            Vector3 pos = GlobalPosition;
            Vector3 missAt = pos - Transform.Basis.Z * maxDistance;
            return new AimHit(false, missAt, Vector3.Up, null, default);
        }

        Vector3 from = _camera.GlobalPosition;

        Vector3 toward = -_camera.GlobalTransform.Basis.Z;
        Vector3 to = from + toward * maxDistance;

        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;

        if (space is null)
        {
            return new AimHit(false, to, Vector3.Up, null, default);
        }

        Rid rid = _target is CollisionObject3D collider ? collider.GetRid() : default;
        // The default mask is this node's CollisionMask with the 4096 bit cleared. The target's
        // own body is skipped through its Rid.
        uint rayMask = mask ?? (CollisionMask & ~4096u);
        RayHit hit = Rays.Cast(space, from, to, rayMask, rid, false);

        if (hit.Collided)
        {
            return new AimHit(true, hit.Position, hit.Normal, hit.Collider, hit.Rid);
        }

        return new AimHit(false, to, Vector3.Up, null, default);
    }

    private void ApplyRotation()
    {
        // In a first-person ride the whole node takes a head basis built here, and its children
        // are reset below.
        if (IsFirstPerson && Ride is not null)
        {
            Vehicle.Seat seat = (_target as PlayerController)?.CurrentSeat;
            Transform3D model = RideTransform(Ride);
            // The seat's local transform is applied on top of the ride's, so the eye follows the
            // seat.
            Transform3D eyeParent = (seat is not null) ? model * seat.Local : model;
            // Orthonormalizing keeps any scale or skew in the model out of the view basis.
            Basis hull = eyeParent.Basis.Orthonormalized();

            // In station sight, world yaw and pitch are used. An aimed view uses free aim when on,
            // else yaw and pitch. Otherwise the cockpit look angles are applied relative to the
            // hull.
            Basis headBasis = InStationSight
                ? new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch)
                : (Ride.ViewAimed
                    ? (_freeAimOn ? _freeAim : new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch))
                    : hull * new Basis(Vector3.Up, _cockpitLookYaw) * new Basis(Vector3.Right, _cockpitLookPitch));

            if (_freeAimOn && Ride is { ViewAimed: true, ViewRollsWithHull: true })
            {
                // Roll the free-aimed view so its horizon matches the hull's.
                Vector3 ridden = -headBasis.Z;
                // Projects the head's and the hull's right vectors onto the plane across the view
                // axis and rolls the head by the signed angle between them.
                Vector3 axis = ridden.Normalized();
                Vector3 driven = headBasis.X - axis * headBasis.X.Dot(axis);
                Vector3 horizon = driven.Normalized();

                Vector3 face = hull.X - axis * hull.X.Dot(axis);
                // Skipped when the hull's right vector nearly lies along the view axis, where the
                // angle is undefined.
                if (face.LengthSquared() > 0.001f)
                {
                    float swing = (float)horizon.SignedAngleTo(face.Normalized(), axis);
                    headBasis = new Basis(axis, swing) * headBasis;
                }
            }
            else if (Ride is { ViewAimed: true, ViewRollsWithHull: true })
            {
                Vector3 ahead = -hull.Z;
                // Ahead crossed with up is the level right vector. The hull's roll is its angle to
                // hull X about ahead, and that roll is then applied about the view axis.
                Vector3 level = ahead.Cross(Vector3.Up);
                if (level.LengthSquared() > 0.001f)
                {
                    float swing = level.Normalized().SignedAngleTo(hull.X, ahead);
                    headBasis = new Basis((-headBasis.Z).Normalized(), swing) * headBasis;
                }
            }

            GlobalTransform = new Transform3D(headBasis, GlobalPosition);
            // Keeps the head's turn relative to the hull, as head times the hull's inverse.
            _viewTurn = headBasis * hull.Inverse();
            _viewTurnSet = true;
            // Resetting children means the node's GlobalTransform alone places the eye.
            if (_pitchPivot is not null)
            {
                _pitchPivot.Transform = Transform3D.Identity;
            }
            if (_arm is not null)
            {
                _arm.Transform = Transform3D.Identity;
            }
            if (_camera is not null)
            {
                _camera.Transform = Transform3D.Identity;
            }
            return;
        }

        if (_freeAimOn && Ride is { ViewAimed: true })
        {
            // The whole node takes the free-aim basis, and the pivot's rotation is cleared so
            // pitch is not added twice.
            GlobalTransform = new Transform3D(_freeAim, GlobalPosition);
            if (_pitchPivot is not null)
            {
                _pitchPivot.Rotation = Vector3.Zero;
            }
            return;
        }

        float appliedYaw = _yaw + _swayYaw;
        float appliedPitch = _pitch + _swayPitch;

        // The eye carries the vehicle's attitude beyond yaw once it has been
        // blended in.
        if (_attitudeBlend > 0f && Ride is not null && _attitude.LengthSquared() > 0.5f)
        {
            // Slerps from a level yaw-only turn toward the ride's attitude, with the blend
            // smoothstepped; 0.5 lands halfway. The length check skips a zero attitude.
            Quaternion levelTurn = new(Vector3.Up, appliedYaw);
            Quaternion headed = levelTurn.Slerp(_attitude.Normalized(), Mathf.SmoothStep(0f, 1f, _attitudeBlend));

            Quaternion = headed.Normalized();
        }
        else
        {
            Rotation = new Vector3(0f, appliedYaw, 0f);
        }

        if (_pitchPivot is not null)
        {
            // Only pitch on the pivot — yaw and roll live on the actor.
            _pitchPivot.Rotation = new Vector3(appliedPitch, 0f, 0f);
        }
    }

    // ====================================================================
    // ZOOM
    // ====================================================================
    public void SetDistance(float distance)
    {
        // On a ride only RideDistance changes, clamped to the ride range.
        if (Ride is not null)
        {
            RideDistance = Mathf.Clamp(distance, RideMinDistance, RideMaxDistance);
            return;
        }
        else
        {
            // On foot a distance below MinDistance lowers the minimum, but MaxDistance is not
            // raised.
            MinDistance = Mathf.Min(MinDistance, distance);
        }

        // Setting every arm value at once moves the camera there without easing from the old
        // length.
        _targetDistance = distance;
        _unaimedLength = distance;
        _wallCeiling = distance;
        ArmReach = distance;

        if (_arm is not null)
        {
            _arm.SpringLength = distance;
        }
    }

    private void SetZoom(float distance)
    {
        // ApplyZoom eases the arm toward this clamped value.
        _targetDistance = Mathf.Clamp(distance, MinDistance, MaxDistance);
    }

    private float TargetSpeed()
    {
        if (_target is not CharacterBody3D body)
        {
            // A target that is not a CharacterBody3D counts as standing still.
            return 0f;
        }

        return ScreenFxModel.TravelSpeed(body.Velocity, Ride?.Motion);
    }

    // Widens with speed, narrows when aiming.
    private void ApplyZoom(float dt)
    {
        // Speed feel stretches the arm only in third person. The field-of-view feel takes the
        // larger of the ride's value and the target's speed.
        _speedFeel = Mathf.Lerp(_speedFeel, IsFirstPerson ? 0f : Ride?.SpeedFeel ?? 0f, SmoothingWeight(0.35f, dt));
        _fovSpeedFeel = Mathf.Lerp(_fovSpeedFeel, Mathf.Max(Ride?.SpeedFeel ?? 0f, ScreenFxModel.Speed(TargetSpeed())), SmoothingWeight(0.5f, dt));

        // The speed feel keeps updating even without an arm or camera.
        if (_arm is null || _camera is null)
        {
            return;
        }

        if (IsFirstPerson)
        {
            // First person collapses the arm. The return check runs only when first person was
            // forced by CheckBodyBlocked.
            _unaimedLength = 0f;
            _arm.SpringLength = 0f;
            ArmReach = 0f;
            _camera.Position = Vector3.Zero;

            KeepToHeadSide(dt);

            if (_autoFirstPerson)
            {
                CheckBackToThirdPerson(dt);
            }
            return;
        }

        // Parachuting keeps at least 6.8 m of arm.
        float desired = Ride is null ? (_target is PlayerController { IsParachuting: true } ? Mathf.Max(_targetDistance, 6.8f) : _targetDistance) : RideDistance;
        _unaimedLength = ZoomLag <= 0f ? desired : Mathf.Lerp(_unaimedLength, desired, SmoothingWeight(ZoomLag, dt));

        float aim = _target is PlayerController { HoldingFirearm: true } ? _aimBlend : 0f;

        // On a ride with unaimed 8, AimDistance 4, BenchAimBlend 0.5 and speed feel 0.2, the goal
        // is 6 + 1.4 = 7.4. On foot, a firearm shrinks the arm to 0 at full aim; otherwise aim
        // pulls it toward AimDistance.
        float goal = Ride is not null
            ? Mathf.Lerp(_unaimedLength, Mathf.Min(_unaimedLength, AimDistance), BenchAimBlend) + 7f * _speedFeel
            : aim > 0f
                ? Mathf.Lerp(_unaimedLength, 0f, aim)
                : Mathf.Lerp(_unaimedLength, Mathf.Min(_unaimedLength, AimDistance), _aimBlend);

        _arm.SpringLength = goal;
        // SweepArm reads _armDt and sets _armFree and ArmReach. CheckBodyBlocked and
        // KeepToHeadSide read those, so this order matters.
        _armDt = dt;
        SweepArm(goal);
        CheckBodyBlocked(goal);

        KeepToHeadSide(dt);
    }

    // Places the camera at the end of the arm, pulled in so that it stays on
    // its own side of the water surface, with a smoothed lift off the surface.
    private void KeepToHeadSide(float dt)
    {
        if (_camera is null || _arm is null)
        {
            return;
        }

        Transform3D arm = _arm.GlobalTransform;
        Vector3 pivot = arm.Origin;
        // The arm's +Z points back from the pivot toward the camera.
        Vector3 back = arm.Basis.Z.Normalized();

        float reach = ArmReach;
        float lift = 0f;
        WaterVolume water = null;
        Vector3 end = pivot + back * reach;

        bool under = false;
        if (_target is PlayerController body)
        {
            // Seated, the pivot stands in for the head; otherwise the head is 1.65 m up, or 1.15 m
            // crouched.
            Vector3 head = body.CurrentSeat is not null ? pivot : body.GlobalPosition + Vector3.Up * (body.IsCrouching ? 1.15f : 1.65f);

            // A water volume the body stands in wins when not seated. Otherwise the global water
            // system counts only if the head or the arm's end is in water.
            water = body.CurrentSeat is null && body.InWater is { } standing ? standing
                : WaterSystem.Instance is { } sea && (sea.HasWaterAt(head) || sea.HasWaterAt(end)) ? sea : null;

            under = water is not null && water.DepthAt(head) > 0f;
        }

        // Crossing the surface drops the held lift and reach; float.MaxValue means no reach is
        // held.
        if (under != _keptUnder)
        {
            _keptUnder = under;
            _seaLift = 0f;
            _seaReach = float.MaxValue;
        }

        if (water is not null)
        {
            float sign = under ? -1f : 1f;
            // The waterline sits SeaClearance above the surface, or below it when under water.
            float waterline(Vector3 at) => water.SurfaceAt(at) + sign * SeaClearance;

            reach = SeaReach(pivot, back, reach, waterline, under);
            end = pivot + back * reach;

            // Above water a positive lift raises an end that sank below the line. Under water a
            // negative lift lowers it.
            lift = under ? Mathf.Min(0f, waterline(end) - (float)end.Y) : Mathf.Max(0f, waterline(end) - (float)end.Y);
        }

        bool barred = reach < ArmReach - 0.001f;

        // A shorter reach is taken at once, while a longer one eases back over ArmReturnLag. The
        // hold is released within 1 cm of the full reach.
        if (barred && reach <= _seaReach)
        {
            _seaReach = reach;
        }
        else if (_seaReach < ArmReach)
        {
            _seaReach = Mathf.Lerp(_seaReach, barred ? reach : ArmReach, SmoothingWeight(ArmReturnLag, dt));

            if (!barred && _seaReach > ArmReach - 0.01f)
            {
                _seaReach = float.MaxValue;
            }
        }
        else
        {
            _seaReach = float.MaxValue;
        }

        // A larger lift applies at once, and a smaller one eases over 0.6 s, so the camera drops
        // back gently.
        _seaLift = Mathf.Abs(lift) >= Mathf.Abs(_seaLift) ? lift : Mathf.Lerp(_seaLift, lift, SmoothingWeight(0.6f, dt));
        if (Mathf.Abs(_seaLift) < 1e-3f)
        {
            _seaLift = 0f;
        }

        // This can only shorten ArmReach, never lengthen it.
        if (_seaReach < ArmReach)
        {
            ArmReach = _seaReach;
        }

        _camera.GlobalPosition = pivot + back * ArmReach + Vector3.Up * _seaLift;
    }

    internal static float SeaReach(Vector3 origin, Vector3 back, float reach, System.Func<Vector3, float> level, bool under = false)
    {
        // Climb is positive when the arm heads toward the surface from the camera's own side.
        float climb = (float)(under ? back.Y : -back.Y);
        Vector3 end = origin + back * reach;

        if ((under ? end.Y > level(end) : end.Y < level(end)) && climb > 0.01f)
        {
            for (int step = 0; step < 3; step++)
            {
                // Intersects the arm with the level at the current end, repeated three times since
                // the level varies with position. From Y 2 with back.Y -0.5, reach 6 and level
                // 0.5, the new reach is (0.5 - 2) / -0.5 = 3. The clamp never lengthens the reach.
                reach = Mathf.Clamp((float)((level(end) - origin.Y) / back.Y), 0f, reach);
                end = origin + back * reach;
            }
        }

        return reach;
    }

    // How far the boom currently reaches along the view.
    public float ArmReach { get; private set; }

    private void SweepArm(float goal)
    {
        if (_arm is null || _camera is null || !IsInsideTree() || GetWorld3D()?.DirectSpaceState is null)
        {
            return;
        }

        Transform3D armOrigin = _arm.GlobalTransform;
        Vector3 origin = armOrigin.Origin;
        Vector3 back = armOrigin.Basis.Z.Normalized();
        // Measures the full unaimed length, so aiming does not shrink the wall ceiling itself.
        float length = (float)Mathf.Max(_unaimedLength, goal);

        float free = MeasureFree(origin, back, length);
        _armFree = free;

        // Closing in uses ArmSnapInLag, and near zero it snaps. Opening up eases over
        // ArmReturnLag.
        if (free <= _wallCeiling)
        {
            _wallCeiling = ArmSnapInLag <= 0.0001f
                ? free
                : Mathf.Lerp(_wallCeiling, free, SmoothingWeight(ArmSnapInLag, _armDt));
        }
        else
        {
            _wallCeiling = ArmReturnLag <= 0f
                ? free
                : Mathf.Lerp(_wallCeiling, free, SmoothingWeight(ArmReturnLag, _armDt));
        }

        // The camera stops where either the caller asks or the boom runs out.
        ArmReach = Mathf.Min(goal, _wallCeiling);
        // The camera sits at ArmReach along local +Z, behind the pivot.
        _camera.Position = new Vector3(0f, 0f, ArmReach);
    }

    // How far from `origin` along `back` the boom can run before something it
    // cannot see past, with the camera's own exclusions.
    private float MeasureFree(Vector3 origin, Vector3 back, float length)
    {
        PhysicsDirectSpaceState3D space;

        if (_arm is null || (space = GetWorld3D()?.DirectSpaceState) is null)
        {
            return length;
        }

        // The probe is built once, with the arm's shape or a 0.2 sphere. It excludes the target
        // and a valid _excludedRide, fixed at that time.
        if (_armProbe is null)
        {
            _armProbe = new PhysicsShapeQueryParameters3D
            {
                Shape = _arm.Shape ?? new SphereShape3D { Radius = 0.2f },
            };

            Godot.Collections.Array<Rid> exclude = new();

            if (_target is CollisionObject3D self)
            {
                exclude.Add(self.GetRid());
            }

            if (_excludedRide is not null && GodotObject.IsInstanceValid(_excludedRide))
            {
                exclude.Add(_excludedRide.GetRid());
            }

            _armProbe.Exclude = exclude;
        }

        Vector3 sweep = back * length;

        _armProbe.CollisionMask = _arm.CollisionMask;
        _armProbe.Margin = 0f;
        _armProbe.Transform = new Transform3D(Basis.Identity, origin);
        _armProbe.Motion = sweep;

        float[] hits = space.CastMotion(_armProbe);
        // Free length is the sweep's safe fraction times length, or the full length when nothing
        // is hit.
        float sweepFree = length * (hits.Length != 0 ? hits[0] : 1f);

        RayHit ray = Rays.Cast(space, origin, origin + sweep, _arm.CollisionMask, _armProbe.Exclude, false);

        if (ray.Collided)
        {
            Vector3 met = ray.Position;
            float along = (float)origin.DistanceTo(met);
            // A ray along the boom axis also limits the result, ArmMargin short of its hit.
            float fromRay = Mathf.Max(0f, along - ArmMargin);

            sweepFree = Mathf.Min(sweepFree, fromRay);
        }

        // Nothing may stand between the body's centre and the camera.
        Vector3 body = BodyCentre();
        Vector3 headCentre = origin + back * sweepFree;
        RayHit bodyHit = Rays.Cast(space, body, headCentre, _arm.CollisionMask, _armProbe.Exclude, false);

        if (bodyHit.Collided)
        {
            Vector3 met = bodyHit.Position;
            Vector3 normal = bodyHit.Normal;

            // Projects the hit point, pushed ArmMargin out along its normal, onto the boom axis
            // and clamps the result.
            sweepFree = Mathf.Clamp((float)(met + normal * ArmMargin - origin).Dot(back), 0f, sweepFree);
        }

        return sweepFree;
    }

    public bool AutoFirstPerson => _autoFirstPerson;

    /// <summary>
    /// True only when the arm is wanted beyond BodyClearance but has less than that free.
    /// </summary>
    public static bool BodyInTheWay(float goal, float free) => goal > BodyClearance && free < BodyClearance;

    public static bool RoomForThirdPerson(float free) => free >= 0.95f;

    private void CheckBodyBlocked(float goal)
    {
        if (Ride is not null || _target is not PlayerController || !BodyInTheWay(goal, _armFree))
        {
            return;
        }

        // Repeats within 1.5 s of returning double the delay scale, 1 to 2 to 4 to 8. Later ones
        // reset it to 1.
        _delayScale = Time.GetTicksMsec() - _returnedAt < 1500ul
            ? Mathf.Min(_delayScale * 2.0f, 8.0f)
            : 1.0f;
        SetFirstPerson(true);
        _autoFirstPerson = true;
        _clearFor = 0f;

        GD.Print($"[camera] t={Time.GetTicksMsec() / 1000.0:0.0} boom closed to {_armFree:0.00} m: first person until there is room");
    }

    // The free arm length the third-person rig would have, measured the way
    // the boom is measured.
    private float ThirdPersonFree()
    {
        // Rebuilds the unsmoothed third-person pivot, so the check does not depend on the
        // collapsed first-person rig.
        float heightOffset = Mathf.Lerp(HeightOffset, CrouchHeightOffset, _crouchBlend);
        Vector3 goal = TargetPosition() + new Vector3(0f, heightOffset, 0f) + LeanShift();

        Vector3 wanted = ClearOfWalls(BodyCentre(), goal);

        Basis planar = new(Vector3.Up, _yaw);
        float shoulder = ResolveLateralShoulder(ShoulderOffset, wanted, planar.X);

        Vector3 headPivot = wanted + planar * new Vector3(shoulder, 0f, -ForwardOffset);
        // Z of yaw times pitch is the arm's back direction.
        Vector3 lookAt = (planar * new Basis(Vector3.Right, _pitch)).Z;

        return MeasureFree(headPivot, lookAt, Mathf.Max(_targetDistance, MinDistance));
    }

    private void CheckBackToThirdPerson(float dt)
    {
        float free = ThirdPersonFree();

        // Any frame without room resets the timer, so room must last for ReturnDelay times
        // _delayScale in a row.
        if (!(RoomForThirdPerson(free)))
        {
            _clearFor = 0f;
            return;
        }

        _clearFor += dt;

        if (_clearFor >= ReturnDelay * _delayScale)
        {
            // Records when third person came back, for the backoff in CheckBodyBlocked.
            _returnedAt = Time.GetTicksMsec();
            SetFirstPerson(false);
            GD.Print($"[camera] t={Time.GetTicksMsec() / 1000.0:0.0} room behind the head again ({free:0.00} m): third person");
        }
    }

    // Per-frame weight for an exponential move with `lag` as its lag constant.
    private static float SmoothingWeight(float lag, float dt) => 1f - Mathf.Exp(-dt / Mathf.Max(lag, 0.0001f));
}
