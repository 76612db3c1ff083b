using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Vehicles;

public sealed partial class Car : Vehicle
{
    // ----------------------------------------------------------------- body

    void ApplyAntiRoll(Vector3 up)
    {
        for (var a = 0; a < AxleCount; a++)
        {
            AntiRollAxle(LeftOf(a), RightOf(a), Profile.Axles[a].AntiRoll, up);
        }
    }

    void AntiRollAxle(Wheel left, Wheel right, float rate, Vector3 up)
    {
        // The spring compressions differ by right.Length − left.Length: a positive value pushes
        // the left side up and the right side down by the same amount, so the pair never adds net
        // lift.
        var force = (SuspensionTravel - left.Length - (SuspensionTravel - right.Length))
                  * rate;
        if (left.Grounded)
        {
            ApplyForce(up * force, left.Contact - GlobalPosition);
            // Load is kept non-negative so the grip budget built from it in ApplyTyreForces can
            // never turn negative.
            left.Load = Mathf.Max(left.Load + force, 0f);
        }
        if (right.Grounded)
        {
            ApplyForce(up * -force, right.Contact - GlobalPosition);
            right.Load = Mathf.Max(right.Load - force, 0f);
        }
    }

    // ------------------------------------------------------------- driving

    /// <summary>Torque into the driven tyres, in newton metres.</summary>
    float UpdateDrivetrain(float dt)
    {
        if (!_engineOn)
        {
            // While the starter runs the engine is cranked towards 300 rpm, otherwise it winds
            // down to zero at 2500 rpm per second.
            _engineRpm = Mathf.MoveToward(_engineRpm, _startTimer > 0f ? 300f : 0f,
                                          2500f * dt);
            return 0f;
        }
        _shiftTimer = Mathf.Max(_shiftTimer - dt, 0f);
        var reversing = _gear < 0;
        var ratio = reversing ? ReverseRatio
                              : GearRatios[Mathf.Clamp(_gear, 1, GearRatios.Length) - 1];
        _currentRatio = ratio;
        var omega = 0f;
        foreach (var wheel in _wheels)
        {
            omega += wheel.Omega;
        }
        // The average is taken before the magnitude, so wheels spinning opposite ways cancel
        // rather than add.
        omega = Mathf.Abs(omega / _wheels.Length);
        // Wheel rad/s through the gearing to rpm; for example 20 rad/s × 3.0 × 3.5 × 60 / 2π is
        // about 2005 rpm.
        var coupled = omega * ratio * FinalDrive * 60f / MathF.Tau;
        var stall = Mathf.Max(_throttle, _brake);
        // The converter floor rises from idle to stall rpm with the larger pedal, and fades out
        // linearly by 4 m/s, where the coupled rpm takes over.
        var floor = Mathf.Lerp(IdleRpm, ConverterStallRpm, stall)
                  * (1f - Mathf.Clamp(Mathf.Abs(ForwardSpeed) / 4f, 0f, 1f));
        _engineRpm = Mathf.Clamp(Mathf.Max(coupled, floor), IdleRpm, RedlineRpm);
        // Rocking back and forth selects the other direction, like a drive
        // lever: a car all but stopped with the brake held selects reverse.
        if (_brake > DirectionChangePedal && ForwardSpeed < 0.6f && !reversing)
        {
            // The gear changes here, but reversing and ratio stay as read this step, so the new
            // direction drives from the next step.
            _gear = -1;
        }
        else if (reversing && _throttle > DirectionChangePedal
                 && ForwardSpeed > -0.6f)
        {
            _gear = 1;
        }

        _holdGearTimer = Mathf.Max(_holdGearTimer - dt, 0f);
        if (!reversing && _shiftTimer <= 0f)
        {
            // Upshifts need throttle and more than 2 m/s, so a coasting or crawling car is not
            // walked up through the gears.
            if (coupled >= ShiftUpRpm && _gear < GearRatios.Length && _throttle > 0.05f
                && Mathf.Abs(ForwardSpeed) > 2f)
            {
                _gear++;
                _shiftTimer = 0.35f;
                // The hold keeps the new gear for 1.5 s against an immediate downshift, unless rpm
                // sinks below 90% of idle.
                _holdGearTimer = 1.5f;
            }
            else if (coupled <= ShiftDownRpm && _gear > 1
                     && (_holdGearTimer <= 0f || coupled < IdleRpm * 0.9f))
            {
                _gear--;
                _shiftTimer = 0.3f;
            }
        }
        // In reverse the brake pedal is the accelerator.
        var demand = reversing ? _brake : _throttle;
        if (demand <= 0.01f
            || (reversing && -ForwardSpeed > ReverseMaxSpeed)
            || (!reversing && ForwardSpeed > MaxForwardSpeed))
        {
            return 0f;    // no pedal or at the speed limit: no drive
        }
        // At idle the converter multiplies by its stall ratio and the curve gives 0.62 of peak
        // torque; both rise towards 1 with rpm.
        var torque = MaxTorqueNm * TorqueFraction(_engineRpm) * demand
                   * ConverterMultiplier(_engineRpm)
                   * (_boost ? 1f + BoostTorque : 1f);
        if (_shiftTimer > 0f)
        {
            torque *= 0.15f;      // shifting means nearly no drive torque
        }
        // The sign of the gear is applied last, so torque and speed limits are all worked on
        // magnitudes.
        var delivered = torque * ratio * FinalDrive * DriveEfficiency;
        return reversing ? -delivered : delivered;
    }

    /// <summary>Between the wheels: each axle's drive splits evenly, then
    /// the limited-slip clutch trades some of it across the axle, the faster
    /// wheel giving torque to the slower, capped at the diff's lock torque.</summary>
    void SplitAxle(Wheel left, Wheel right, float axleTorque)
    {
        var pair = axleTorque * 0.5f;
        // The clutch torque grows with the speed difference and is capped at MaxDiffLockTorque
        // either way; it is subtracted from one wheel and added to the other, so the axle total
        // stays axleTorque.
        var transfer = Mathf.Clamp((right.Omega - left.Omega) * DiffLockRate,
                                   -MaxDiffLockTorque, MaxDiffLockTorque);
        left.DriveTorque = pair + transfer;
        right.DriveTorque = pair - transfer;
    }

    /// <summary>The torque converter's multiplication at an engine rpm: the
    /// stall ratio at idle, none once locked.</summary>
    float ConverterMultiplier(float rpm) =>
        Mathf.Lerp(ConverterStallRatio, 1f,
                   Mathf.Clamp(Mathf.InverseLerp(IdleRpm, ConverterLockRpm, rpm),
                                0f, 1f));

    float TorqueFraction(float rpm)
    {
        if (rpm <= PeakTorqueRpm)
        {
            // Below the peak the curve climbs from 0.62 at idle to 1; above it, it falls to 0.68
            // at the redline.
            return Mathf.Lerp(0.62f, 1f,
                               Mathf.InverseLerp(IdleRpm, PeakTorqueRpm, rpm));
        }
        return Mathf.Lerp(1f, 0.68f,
                           Mathf.InverseLerp(PeakTorqueRpm, RedlineRpm, rpm));
    }

    // -------------------------------------------------------------- tyres

    /// <summary>Slip ratio & slip angle with a friction circle: longitudinal
    /// and lateral force share one grip budget.</summary>
    void ApplyTyreForces(float dt, Vector3 up, Vector3 com, float axleTorque, int grounded)
    {
        for (var a = 0; a < AxleCount; a++)
        {
            // The drive is shared evenly between the axles before each axle splits its share.
            SplitAxle(LeftOf(a), RightOf(a), axleTorque / AxleCount);
        }
        // the rev limiter works on the driven wheels, which with a diff are
        // all of them: clamp every omega to the engine's redline
        var redlineOmega = RedlineRpm * MathF.Tau / 60f
                         / Mathf.Max(_currentRatio * FinalDrive, 0.01f);
        foreach (var wheel in _wheels)
        {
            // The service brake acts on every wheel, grounded or hanging.
            var brake = BrakeTorqueFor(wheel);
            if (!wheel.Grounded)
            {
                // A hanging wheel has no ground to resist it: drive and brake act on its inertia
                // alone, and no force reaches the body.
                wheel.Omega += wheel.DriveTorque * dt / WheelInertia;
                wheel.Omega = Mathf.Clamp(ApplyBrakeTorque(wheel.Omega, brake, dt,
                                                            WheelInertia),
                                           -redlineOmega, redlineOmega);
                wheel.SlipRatio = 0f;
                continue;
            }
            var rolling = (GlobalBasis * new Basis(Vector3.Up, wheel.Steer)).Z;
            var travel = -rolling;             // body forward along the roll
            var heading = travel.Slide(wheel.Normal);
            // With a steer lying along the contact normal there is no rolling direction, so no
            // tyre force is applied this step.
            if (heading.LengthSquared() < 0.0001f)
            {
                continue;      // the rolling direction lies along the contact normal
            }
            heading = heading.Normalized();
            var lateral = heading.Cross(wheel.Normal).Normalized();
            // Contact speed comes off the body's own motion: its linear
            // velocity plus spin about the same centre used for torques.
            var velocity = LinearVelocity + AngularVelocity.Cross(wheel.Contact - com);
            var longitudinal = velocity.Dot(heading);
            var side = velocity.Dot(lateral);
            RefreshSurface(wheel, wheel.Contact);  // own footprint
            // Grip scales with load, so an unloaded wheel transmits nothing.
            var grip = TyreGrip * wheel.Surface.TyreGrip * wheel.Load;
            var budget = grip * wheel.Radius;      // friction circle, as a torque
            var omega = wheel.Omega + wheel.DriveTorque * dt / WheelInertia;
            omega = ApplyBrakeTorque(omega, brake, dt, WheelInertia);
            var contactOmega = longitudinal / wheel.Radius;
            // This is the torque that would bring the tyre to rolling speed within one step;
            // clamping it to the budget lets the excess show up as wheelspin or lock.
            var demanded = (omega - contactOmega) * WheelInertia / dt;
            var longTorque = Mathf.Clamp(demanded, -budget, +budget);
            omega -= longTorque * dt / WheelInertia;
            wheel.Omega = Mathf.Clamp(omega, -redlineOmega, redlineOmega);
            var longForce = longTorque / wheel.Radius;
            // The slip denominator has a floor of SlipReferenceSpeed so slip ratio stays finite
            // near standstill.
            wheel.SlipRatio = (wheel.Omega * wheel.Radius - longitudinal)
                            / Mathf.Max(Mathf.Abs(longitudinal), SlipReferenceSpeed);
            // lateral force from slip angle, capped by the friction circle
            var slipAngle = Mathf.Atan2(side, Mathf.Abs(longitudinal) + 1f);
            var lateralForce = -Mathf.Sin(1.6f * Mathf.Atan(TyreStiffness * slipAngle)) * grip;
            // Lateral grip fades in with speed up to LateralGripSpeed, never below
            // LateralGripFloor, so a parked car is not shoved sideways.
            lateralForce *= Mathf.Clamp(Mathf.Abs(longitudinal) / Mathf.Max(LateralGripSpeed, 0.01f),
                                        LateralGripFloor, 1f);
            if (_handbrake && !wheel.Front)
            {
                lateralForce *= 0.45f;     // the rear axle is sacrificed
            }
            // Longitudinal force is taken from the budget first; lateral force gets only what
            // remains of the circle, zero when braking or driving at the limit.
            var capacity = Mathf.Sqrt(Mathf.Max(grip * grip - longForce * longForce, 0f));
            lateralForce = Mathf.Clamp(lateralForce, -capacity, +capacity);
            ApplyForce(heading * longForce + lateral * lateralForce,
                        wheel.Contact - GlobalPosition);
        }
        // Right after a shove none of the holding below is applied, so the car moves as pushed.
        if (RecentlyShoved) return;    // the shove decides: nothing brakes it
        if (grounded >= 3 && DrivePedal < 0.05f
            && Mathf.Abs(ForwardSpeed) < 0.7f)
        {
            // Static traction: hold the chassis against slope creep and gravity.
            var vertical = LinearVelocity - up * LinearVelocity.Dot(up);
            ApplyCentralForce(-vertical * Mass * 15f);
            ApplyTorque(-AngularVelocity * Mass * 0.5f);
        }
        if (_handbrake || FootBrake > 0.1f)
        {
            if (grounded >= 3 && DrivePedal < 0.05f
                && Mathf.Abs(ForwardSpeed) < 1.5f)
            {
                // This keeps only the velocity along up, stopping horizontal sliding outright
                // while braked at crawl speed.
                LinearVelocity = LinearVelocity - (LinearVelocity - up * LinearVelocity.Dot(up));
                AngularVelocity *= 0.4f;
            }
        }
    }

    float BrakeTorqueFor(Wheel wheel)
    {
        var fronts = 0;
        foreach (var w in _wheels)
        {
            fronts += w.Front ? 1 : 0;
        }
        var rears = Mathf.Max(_wheels.Length - fronts, 1);
        // The pedal's force is split 60/40 front to rear, each share divided among that axle's
        // wheels; the handbrake adds to the rears only.
        var torque = FootBrake > 0.01f ? FootBrake * BrakeForce : 0f;
        torque *= wheel.Front ? 0.6f / Mathf.Max(fronts, 1)
                              : 0.4f / rears;
        if (_handbrake && !wheel.Front)
        {
            torque += HandbrakeForce / rears;
        }
        return torque * wheel.Radius;
    }

    /// <summary>Decelerate by magnitude only: clamp at zero so braking never
    /// reverses spin direction.</summary>
    static float ApplyBrakeTorque(float omega, float brakeTorque, float dt, float inertia)
    {
        if (brakeTorque <= 0f)
        {
            return omega;
        }
        var accel = brakeTorque * dt / inertia;
        // If one step's deceleration would pass zero the wheel simply stops.
        return Mathf.Abs(omega) <= accel ? 0f : omega - Mathf.Sign(omega) * accel;
    }

    /// <summary>Mild yaw damping + counter-steer when tail-happy.</summary>
    void ApplyStabilityAssist(Vector3 up, int grounded)
    {
        if (grounded < 3 || Mathf.Abs(ForwardSpeed) < 1.5f)
        {
            return;
        }
        var steer = (LeftOf(0).Steer + RightOf(0).Steer) * 0.5f;
        // The yaw rate a rolling bicycle model expects from speed, mean front steer and wheelbase;
        // the error is clamped to ±1.2 rad/s.
        var expectedYaw = ForwardSpeed * Mathf.Tan(steer) / Mathf.Max(_wheelbase, 0.1f);
        var correction = Mathf.Clamp(expectedYaw - AngularVelocity.Dot(up),
                                     -1.2f, +1.2f);
        // Assist scales with grounded wheels over four, so it weakens as the car leaves the
        // ground.
        ApplyTorque(up * (correction * YawAssist * Mass * (grounded / 4f)));
    }

    /// <summary>Aero + rolling resistance (opposing travel).</summary>
    void ApplyResistance(int grounded)
    {
        var velocity = LinearVelocity;
        var speed = velocity.Length();
        if (speed < 0.05f)
        {
            return;
        }
        ApplyCentralForce(-velocity.Normalized() * (0.6f * DragArea * speed * speed));
        if (grounded > 0)
        {
            var rolling = 0f;
            foreach (var wheel in _wheels)
            {
                if (wheel.Grounded)
                {
                    // Each grounded wheel adds a quarter of its coefficient, so four grounded
                    // wheels give the full coefficient times weight.
                    rolling += (RollingResistance + wheel.Surface.Rolling) * 0.25f;
                }
            }
            ApplyCentralForce(-velocity.Normalized() * (rolling * Mass * 9.81f));
        }
    }

    /// <summary>The runaway clamp's ceiling: twice the top speed.</summary>
    protected override float SpeedCeiling => Profile.MaxForwardSpeed * 2f;

    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        ClampRunaway(state);    // the base: the shared velocity budget
        var touching = state.GetContactCount();
        var previous = _lastVelocity;
        _lastVelocity = state.LinearVelocity;
        // Only a rise in contact count is treated as a hit, so a resting contact is not counted
        // again every step.
        var gotHit = touching > _lastContacts;   // new touches only, each hit once
        _lastContacts = touching;

        if (!IsSimulating || !gotHit)
        {
            return;
        }
        // The closing speed at each new contact: the velocity before this
        // step against the collider's velocity there, along the contact normal.
        var worst = 0f;
        var worstAt = -1;
        for (var i = 0; i < touching; i++)
        {
            // The velocity from before this step is used because the solver has already absorbed
            // the impact in the current one.
            var closing = previous - state.GetContactColliderVelocityAtPosition(i);
            var along = -closing.Dot(state.GetContactLocalNormal(i));
            if (along > worst)
            {
                worst = along;
                worstAt = i;
            }
        }
        if (worst > Profile.CrashSpeed)
        {
            // Crash is deferred out of the physics callback; damage rises by 1 per 18 m/s above
            // the crash speed.
            CallDeferred(MethodName.Crash,
                         (worst - Profile.CrashSpeed) / 18f, worst);
        }
        // A visible strike only for a hard enough knock (half the crash
        // speed), shown at the contact point once the physics step is done.
        if (worstAt >= 0 && worst > Profile.CrashSpeed * 0.5f)
        {
            var at = state.GetContactLocalPosition(worstAt);
            var normal = state.GetContactLocalNormal(worstAt);
            var hardness = worst / Profile.CrashSpeed;
            Callable.From(() => ShowStrike(at, normal, worst, hardness))
                    .CallDeferred();
        }
    }

    /// <summary>
    /// A hard enough knock costs health: filed at most once every 600 ms,
    /// through the field. At zero the vehicle is a write-off.
    /// </summary>
    void Crash(float damage, float impact)
    {
        var now = Time.GetTicksMsec();
        // Hits within 600 ms of the last filed one are dropped, so one collision spread over
        // several contacts costs health once.
        if (now - _lastCrashMs < 600ul)
        {
            return;
        }
        _lastCrashMs = now;
        var left = Record.Health - damage;
        GD.Print($"[vehicles] {Record.Id} hit at {impact:0.0} m/s -> health {left:0.00}");
        // all damage goes through the field
        Field?.ReportDamage(this, left, -1, left <= 0f ? "It is a write-off." : "Crash!");
    }

    /// <summary>A hard landing counts as a crash, on the same scale.</summary>
    protected override void OnGroundImpact(float speed)
    {
        if (speed > Profile.CrashSpeed)
        {
            Crash((speed - Profile.CrashSpeed) / 18f, speed);
        }
    }

    /// <summary>A car nobody drives, sitting still for 1.5 s, is handed
    /// to the field to park.</summary>
    void StepRest(float dt)
    {
        var stopped = Pilot == null && !_engineOn && !AfloatAndSettling
                   && LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.1f;
        _restTimer = stopped ? _restTimer + dt : 0f;
        if (_restTimer > 1.5f)
        {
            // Negative infinity stops the timer from passing 1.5 s again until OnControlChanged
            // resets it.
            _restTimer = float.NegativeInfinity;   // once
            Field?.RequestPark(this);
        }
    }

    internal override void OnControlChanged()
    {
        _restTimer = 0f;
        foreach (var w in _wheels)
        {
            // Zeroing spin keeps a car handed over from replaying wheel speed left from before.
            w.Omega = 0f;
        }
    }

    /// <summary>The wheels and axles go where the kinematics put them: each
    /// wheel's ride height and steer angle, set on the node's own
    /// Position/Basis, never its global transform.</summary>
    void PoseWheels()
    {
        foreach (var wheel in _wheels)
        {
            if (wheel.Node != null)
            {
                wheel.Node.Position = wheel.MountLocal + Vector3.Down * wheel.Length;
                wheel.Node.Basis = new Basis(Vector3.Up, wheel.Steer)
                                 * new Basis(Vector3.Right, wheel.Spin) * wheel.RestBasis;
            }
        }
        for (var a = 0; a < AxleCount; a++)
        {
            PoseAxle(_axleNodes[a], LeftOf(a), RightOf(a));
        }
    }

    void PoseAxle(Node3D axle, Wheel left, Wheel right)
    {
        if (axle == null)
        {
            return;
        }
        var leftHeight = left.MountLocal.Y - left.Length;
        var rightHeight = right.MountLocal.Y - right.Length;
        axle.Position = new Vector3(axle.Position.X, (leftHeight + rightHeight) * 0.5f,
                                    axle.Position.Z);
        // Axle roll from the height difference across the track, with a floor of 0.1 on the track
        // against division by zero.
        axle.Rotation = new Vector3(0f, 0f,
                                    Mathf.Atan2(rightHeight - leftHeight,
                                                Mathf.Max(_track, 0.1f)));
    }

    /// <summary>
    /// Every frame, air or sleeping: the wheels do not stop turning because
    /// the body went still.
    /// </summary>
    protected override void PresentFrame(float dt)
    {
        foreach (var wheel in _wheels)
        {
            // Spin is wrapped within ±2π so it never grows without bound.
            wheel.Spin = Mathf.Wrap(wheel.Spin - wheel.Omega * dt,
                                    -MathF.Tau, +MathF.Tau);
            if (wheel.Node != null)
            {
                wheel.Node.Basis = new Basis(Vector3.Up, wheel.Steer)
                                 * new Basis(Vector3.Right, wheel.Spin) * wheel.RestBasis;
            }
        }
    }

    /// <summary>
    /// Steering wheel, lights, doors, dust, marks and engine sound.
    /// </summary>
    protected override void Present(float dt)
    {
        StepTailLift(dt);
        // Bits 8–15 of the state flags hold the steer offset by 128: 255 gives +1 and 1 gives −1.
        float steer = ((StateFlags >> 8) & 255) - 128;
        steer /= 127f;

        // Not simulating: no physics ran, so the wheels follow the body's
        // motion and the steer carried in the state flags.
        if (!IsSimulating)
        {
            var forward = -GlobalBasis.Z;
            var motion = Motion;
            var along = motion.Dot(forward);
            var steerAngle = steer * Mathf.DegToRad(MaxSteerAngle);
            foreach (var wheel in _wheels)
            {
                wheel.Omega = along / wheel.Radius;
                wheel.Steer = wheel.Steered ? steerAngle : 0f;
                // Without physics each wheel sits at static sag.
                wheel.Length = SuspensionTravel - _staticSag;
            }
            PoseWheels();
            ForwardSpeed = along;
        }
        // The steering wheel turns about its raked column by the road wheels'
        // angle times the steering ratio, at most 135 degrees either way.
        // Local basis only: it spins about its own axle.
        if (_steeringWheel != null)
        {
            var rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
            var axis = new Vector3(0f, Mathf.Sin(rake), Mathf.Cos(rake));
            var turn = Mathf.Clamp(steer * Mathf.DegToRad(MaxSteerAngle)
                                       * SteeringWheelRatio, -2.3561945f,
                                   +2.3561945f);
            _steeringWheel.Basis = _steeringRest * new Basis(axis, turn);
        }

        var inside = Pilot != null;
        // With nobody inside, every light is off whatever the mode.
        var mode = inside ? Lights : LightMode.Off;
        var headlights = mode == LightMode.Headlights;
        // Bit 2 of the state flags carries the brake light.
        var brake = inside && (StateFlags & 4) != 0;
        if (_lampLeft != null && _lampRight != null) // authored lamps: a model may not have them
        {
            var lit = mode != LightMode.Off;
            var energy = headlights ? 5f : 0.6f;
            var range = headlights ? 65f : 16f;
            foreach (var lamp in new[] { _lampLeft, _lampRight })
            {
                lamp.Visible = lit;
                lamp.LightEnergy = energy;
                lamp.SpotRange = range;
            }
        }
        // The light bar only lives under the full headlights.
        if (_lampBar != null)
        {
            _lampBar.Visible = headlights;
        }
        if (_headLightMaterial != null)
        {
            _headLightMaterial.EmissionEnergyMultiplier = mode switch
            {
                LightMode.Daylight   => 2.2f,
                LightMode.Headlights => 6f,
                _ => 0f,
            };
        }
        if (_lightBarMaterial != null)
        {
            _lightBarMaterial.EmissionEnergyMultiplier = headlights ? 7f : 0f;
        }
        if (_tailLightMaterial != null)
        {
            _tailLightMaterial.EmissionEnergyMultiplier = brake
                ? 4f : mode == LightMode.Off ? 0f
                : headlights ? 1.2f : 0.6f;        // brighter under the headlights, brightest under braking
        }

        _doorLeftTimer = Mathf.Max(0f, _doorLeftTimer - dt);
        _doorRightTimer = Mathf.Max(0f, _doorRightTimer - dt);
        _doorLeftOpen = Mathf.MoveToward(_doorLeftOpen, _doorLeftTimer > 0f ? 1f : 0f, 4.5f * dt);
        _doorRightOpen = Mathf.MoveToward(_doorRightOpen, _doorRightTimer > 0f ? 1f : 0f, 4.5f * dt);
        if (_doorLeft != null)
        {
            _doorLeft.Rotation = new Vector3(0f, -Mathf.DegToRad(DoorOpenAngle) * _doorLeftOpen, 0f);
        }
        if (_doorRight != null)
        {
            _doorRight.Rotation = new Vector3(0f, Mathf.DegToRad(DoorOpenAngle) * _doorRightOpen, 0f);
        }

        // Dust takes the rear wheels' surface, or the ground dust's own pick
        // below zero height; it thickens with speed, and a standing burnout
        // throws some too.
        if (_dustLeft != null && _dustRight != null)
        {
            var speed = Mathf.Abs(ForwardSpeed);
            var terrain = Zalteno.Core.World.WorldRuntime.Current;
            var onLand = terrain != null && GlobalPosition.Y
                       - terrain.HeightAt(GlobalPosition.X, GlobalPosition.Z) < 0.6f;
            var tyreType = LeftOf(AxleCount - 1).Surface;
            var color = tyreType.DustTint;
            var thickness = tyreType.Dustiness;
            if (terrain != null && terrain.HeightAt(GlobalPosition.X, GlobalPosition.Z) < 0f)
            {
                (color, thickness) = GroundDust.SurfaceAt(GlobalPosition);
            }
            // Below 6 m/s with the engine on, throttle alone throws up to 0.6 of full dust.
            var burnout = speed < 6f && EngineOn ? Throttle * 0.6f : 0f;
            var flow = onLand
                ? Mathf.Max(Mathf.SmoothStep(2f, 16f, speed), burnout) : 0f;
            _dustLeft.Feed(flow, color, thickness, dt);
            _dustRight.Feed(flow, color, thickness, dt);
        }
        LayMarks(dt);

        _audio?.Drive(
            EngineOn ? Mathf.Max(Rpm, IdleRpm / RedlineRpm) : Rpm,
            Throttle, EngineOn);
    }

    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        right = left = Vector3.Zero;
        if (!seat.IsHelm || _steeringWheel == null || !_steeringWheel.IsInsideTree())
        {
            return false;
        }

        // The rim in the wheel's own frame: its axle follows the column's rake.
        var tilt = Mathf.DegToRad(Profile.SteeringRakeDegrees);
        var axis = new Vector3(0f, Mathf.Sin(tilt), Mathf.Cos(tilt));
        var side = Vector3.Right;
        var down = (axis.Cross(side)).Normalized();
        // The sign is chosen so the down vector points up the rim, whatever the handedness of the
        // cross product.
        if (down.Y < 0f) down = -down;              // which way round the basis is
        // Each hand grips the rim 58 degrees off its top, one either side.
        var radius = Profile.SteeringRimRadius;
        var outward = Mathf.Sin(Mathf.DegToRad(58f));   // sideways share
        var above = Mathf.Cos(Mathf.DegToRad(58f));     // upward share
        var ruleExtent = _steeringRest.Inverse();        // undo the rest pose
        var tip = _steeringWheel.GlobalTransform;
        // Undoing the rest pose before the global transform puts the grips on the rim as turned,
        // not as authored.
        left = tip * (ruleExtent * (((-side * outward) + (down * above)) * radius));
        right = tip * (ruleExtent * (((side * outward) + (down * above)) * radius));
        return true;
    }

    protected override Color HullColour => Profile.HullColour;

    protected override void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach)
    {
        var tyreR = _wheels.Length > 0 ? _wheels[0].Radius : 0.42f;
        var tyre = new CylinderMesh
        {
            TopRadius = tyreR, BottomRadius = tyreR, Height = Profile.TyreWidth,
            RadialSegments = 18,
        };
        AddWreckPiece(tyre, Rubber(), rng, reach, Profile.TyreWidth * 0.5f,
                      new Vector3(rng.RandfRange(-0.08f, +0.08f),
                                  rng.RandfRange(0f, MathF.Tau),
                                  rng.RandfRange(-0.08f, +0.08f)));
    }

    protected override Vector3 AirIntake => Profile.AirIntake;

    protected override float FloodSeconds => Profile.FloodSeconds;

    protected override void DrownEngine()
    {
        _engineOn = false;
        _startTimer = 0f;
    }

    protected override bool OwnsGlow(MeshInstance3D mesh)
    {
        string name = mesh.Name;
        return name == "Headlights" || name == "Taillights" || name == "LightBar";
    }

    /// <summary>Skid marks and ruts under each wheel, from the wheel's own
    /// ground speed, sideways slip and slip ratio.</summary>
    void LayMarks(float dt)
    {
        var marks = SkidMarks.Current;
        var terrain = Zalteno.Core.World.WorldRuntime.Current;
        if (marks == null || terrain == null || dt <= 0f)
        {
            return;
        }
        var bodyUp = GlobalBasis.Y;
        for (var i = 0; i < _wheels.Length; i++)
        {
            var wheel = _wheels[i];
            var key = SkidMarks.KeyOf(this, i);
            Vector3 at;
            Vector3 normal;
            bool grounded;
            if (IsSimulating)
            {
                at = wheel.Contact;
                normal = wheel.Normal;
                grounded = wheel.Grounded;
            }
            else
            {
                // Without physics the contact is estimated one radius below the hub along the
                // body's up, and counts as grounded only when upright and within 0.3 m of the
                // ground.
                at = GlobalTransform * wheel.HubLocal - bodyUp * wheel.Radius;
                var ground = terrain.HeightAt(at.X, at.Z);
                grounded = bodyUp.Y > 0.5f && at.Y - ground < 0.3f;
                at.Y = ground;
                normal = Vector3.Up;
                RefreshSurface(wheel, at);
            }
            // The first sample after priming has no previous point, so it reports zero speed and
            // lays no mark.
            var velocity = wheel.MarkPrimed ? (at - wheel.MarkFrom) / dt : Vector3.Zero;
            wheel.MarkFrom = at;
            wheel.MarkPrimed = true;
            var speed = velocity.Length();
            // Speeds above 80 m/s are taken as a teleport, not motion, and end the mark.
            if (!grounded || speed < 0.6f || speed > 80f || terrain.HeightAt(at.X, at.Z) < 0f)
            {
                marks.Stop(key, at);
                continue;
            }
            var heading = -(GlobalBasis * new Basis(Vector3.Up, wheel.Steer)).Z;
            var lateral = heading.Cross(normal).Normalized();
            // Sideways slip up to 1.2 m/s leaves no mark; full strength arrives at 4.2 m/s.
            var skid = Mathf.Clamp((Mathf.Abs(velocity.Dot(lateral)) - 1.2f) / 3f, 0f, 1f);
            if (IsSimulating)
            {
                skid = Mathf.Max(skid, Mathf.Clamp((Mathf.Abs(wheel.SlipRatio) - 0.2f) / 0.6f, 0f, 1f));
                if (_handbrake && !wheel.Front && speed > 2f)
                {
                    skid = 1f;
                }
            }
            var surface = wheel.Surface;
            var rut = surface.Ruts ? 0.7f * Mathf.Clamp(speed / 3f, 0f, 1f) : 0f;
            var strength = Mathf.Max(skid, rut);
            if (strength < 0.05f)
            {
                marks.Stop(key, at);
            }
            else
            {
                marks.Lay(key, at, normal, TyreWidth, in surface, strength);
            }
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        var marks = SkidMarks.Current;
        if (marks != null)
        {
            for (var i = 0; i < _wheels.Length; i++)
            {
                // Each wheel's mark key is released so a strip is not left open after the car
                // leaves the tree.
                marks.Forget(SkidMarks.KeyOf(this, i));
            }
        }
    }

    protected override void OnSeatChanged(Seat seat)
    {
        if (seat.IsHelm)
        {
            _lights = seat.Occupant == null ? LightMode.Off : LightMode.Daylight;
        }
        // Seats left of centre open the left door, all others the right.
        if (seat.Local.Origin.X < 0f)
        {
            _doorLeftTimer = 1.6f;
            return;
        }
        _doorRightTimer = 1.6f;
    }

    // ----------------------------------------------------------- tail lift

    public bool HasTailLift => _liftPlatform != null && Profile.TailLift != null;

    public IReadOnlyList<LiftControl> LiftControls => _liftControls;

    public float LiftPosition => _liftAt;

    /// <summary>
    /// The stored lift state is clamped to the three positions 0, 1 and 2.
    /// </summary>
    public int LiftTarget => Mathf.Clamp(Record.Lift, 0, 2);

    public string LiftLabel(LiftButton button)
    {
        if (button == LiftButton.Tilt)
        {
            return LiftTarget == 0 ? "Tilt lift down" : "Fold lift up";
        }
        return LiftTarget == 2 ? "Raise lift" : "Lower lift";
    }

    public int LiftAfter(LiftButton button)
    {
        if (button == LiftButton.Tilt)
        {
            return LiftTarget == 0 ? 1 : 0;
        }
        return LiftTarget == 2 ? 1 : 2;
    }

    void BuildTailLift()
    {
        var spec = Profile.TailLift;
        if (spec == null)
        {
            return;
        }
        var platform = Part("TailLift");
        if (platform == null)
        {
            return;
        }
        _liftPlatform = platform;
        _liftPlatformRest = platform.Transform;
        _liftParentBasis = platform.GetParent() is Node3D parent
            ? RelativeTransform(parent, this).Basis.Orthonormalized()
            : Basis.Identity;
        _hingeRest = RelativeTransform(platform, this).Origin;
        _liftArmLeft = Part("LiftArm_L");
        _liftArmRight = Part("LiftArm_R");
        _liftArmLeftRest = _liftArmLeft?.Basis ?? Basis.Identity;
        _liftArmRightRest = _liftArmRight?.Basis ?? Basis.Identity;
        _pivot = _liftArmLeft != null
            ? RelativeTransform(_liftArmLeft, this).Origin
            : _hingeRest + new Vector3(0f, -0.8f, -0.3f);
        // The pivot is put on the centre line, so the arm swings in the body's Y–Z plane.
        _pivot.X = 0f;
        var arm = new Vector2(_hingeRest.Z - _pivot.Z, _hingeRest.Y - _pivot.Y);
        _armLength = Mathf.Max(arm.Length(), 0.1f);
        _armUp = Mathf.Atan2(arm.Y, arm.X);
        // The down angle is the one that brings the hinge to the ground height, clamped into
        // asin's domain.
        _armDown = Mathf.Asin(Mathf.Clamp((spec.GroundHingeHeight - _pivot.Y) / _armLength, -1f, 1f));
        var controls = new (string Name, LiftButton Button)[]
        {
            ("LiftTilt_Out", LiftButton.Tilt),
            ("LiftLower_Out", LiftButton.Lower),
            ("LiftTilt_In", LiftButton.Tilt),
            ("LiftLower_In", LiftButton.Lower),
        };
        foreach (var (name, button) in controls)
        {
            if (Model.FindChild(name, true, false) is Node3D control)
            {
                var local = RelativeTransform(control, this);
                // Each control faces along its own −Z.
                _liftControls.Add(new LiftControl(button, local.Origin, -local.Basis.Z.Normalized()));
            }
        }
        _liftShape = new CollisionShape3D
        {
            Name = "TailLift",
            Shape = new BoxShape3D { Size = spec.PlatformSize },
        };
        AddChild(_liftShape);
        PlaceLift();
    }
}
