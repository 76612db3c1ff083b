/*
 * Runs the camera rig's look for each frame. UpdateLook reads the stick and routes it either into
 * the cockpit look angles or, through Orbit, into the target yaw and pitch. It then smooths the
 * look and movement rates and calls ride exclusion, chase, attitude chase, free aim and rotation
 * in that order. The target angles are what input, chase and recoil write, and UpdateRotation
 * eases the actual _yaw/_pitch toward them before applying the rotation. BasePivot separately
 * picks where the eye or orbit pivot sits, depending on ride, first person, aim and crouch state.
 */
using Godot;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player;

public partial class ThirdPersonCamera : Node3D
{
    /// <summary>
    /// The call order below matters: chase and free aim rewrite _targetYaw before UpdateRotation
    /// consumes it, and UpdateAimSway runs first so the facing sync in UpdateRotation sees this
    /// frame's sway.
    /// </summary>
    private void UpdateLook(float dt)
    {
        UpdateCabinView();
        if (InputEnabled)
        {
            // GetVector returns a deadzoned stick vector whose length is clamped to 1, so each
            // axis lies in [-1, 1].
            var look = Godot.Input.GetVector(Interned.Name("look_left"),
                Interned.Name("look_right"), Interned.Name("look_up"),
                Interned.Name("look_down"));
            // On the orbit path the stick pitch later also passes through InvertY in Orbit, so the
            // two flags compound there; the cockpit path honours only this one.
            if (_stickInvertY)
                look.Y = -look.Y;
            // A ride that flies by the stick takes the stick for itself.
            if (Ride is { StickFlies: true })
                look = Vector2.Zero;
            // A squared length of 0.0001 means a deflection under 0.01, which is ignored as
            // residual noise.
            if (look.LengthSquared() > 0.0001f)
            {
                // Radians turned per unit of deflection this frame; e.g. sensitivity 3, dt 0.016
                // and a zoom scale of 1 give 0.048 rad at full deflection.
                var step = StickSensitivity * dt * ZoomLookScale();
                // Cockpit look applies only in first person on a ride whose view is not aimed and
                // outside a station sight; on foot, in third person or in the aimed view the stick
                // orbits instead.
                if (IsFirstPerson && Ride is { ViewAimed: false } && !InStationSight)
                {
                    // The cockpit or bed offset is already where the eye
                    // should be; the analog look plays within that offset.
                    _cockpitLookYaw = (float)Mathf.Clamp(
                        _cockpitLookYaw - look.X * step,
                        -Mathf.DegToRad(120.0f), Mathf.DegToRad(120.0f));
                    _cockpitLookPitch = (float)Mathf.Clamp(
                        _cockpitLookPitch - look.Y * step,
                        -Mathf.DegToRad(55.0f), Mathf.DegToRad(70.0f));
                    // A two-second hold that suspends the car and boat recentering further down;
                    // it counts down once per frame.
                    _manualLook = 2.0f;
                }
                else
                {
                    // Both deltas are negated, so a positive look_right lowers yaw, and yaw grows
                    // turning left about Up with forward on −Z.
                    Orbit(-look.X * step, -look.Y * step);
                }
            }
            // HasAction guards against querying an action the input map does not define.
            bool toggleFirstPerson = InputMap.HasAction(Interned.Name(ActionToggleFirstPerson)) &&
                                   Input.IsActionJustPressed(Interned.Name(ActionToggleFirstPerson));
            // When both toggles fire in the same frame, the shoulder swap wins only while Alt is
            // held; otherwise first person toggles.
            if (InputMap.HasAction(Interned.Name(ActionToggleCameraShoulder)) &&
                Input.IsActionJustPressed(Interned.Name(ActionToggleCameraShoulder)) &&
                (!toggleFirstPerson || Input.IsKeyPressed(Key.Alt)))
            { ToggleShoulder(); }
            else if (toggleFirstPerson)
                ToggleFirstPerson();
        }

        // The yaw rate comes from the target's change since the last frame, wrapped so crossing ±π
        // gives no spike: 3.1 to −3.1 is a raw −6.2 but wraps to about +0.083.
        float lookYawRate = dt > 0.0001f
            ? (float)Mathf.Wrap(_targetYaw - _lastLoggedYaw, -Mathf.Pi, Mathf.Pi) / dt : 0f;
        // Pitch is clamped elsewhere and never wraps, so a plain difference is enough.
        float lookPitchRate = dt > 0.0001f ? (_targetPitch - _lastLoggedPitch) / dt : 0f;
        _lastLoggedYaw = _targetYaw;
        _lastLoggedPitch = _targetPitch;
        // The weight 1 − exp(−16·dt) makes the smoothing independent of frame rate; at 60 fps it
        // is about 0.234 per frame.
        LookVelocity = LookVelocity.Lerp(new Vector2(lookYawRate, lookPitchRate),
            1.0f - Mathf.Exp(-dt * 16f));

        if (_target is PlayerController movingPlayer)
        {
            // Rotating by the inverse yaw expresses the velocity in the camera's heading frame, so
            // X is sideways and Z runs along the view axis.
            var toLocal = new Basis(Vector3.Up, _yaw).Inverse();
            var localVelocity = toLocal * movingPlayer.Velocity;
            MovementInertia = MovementInertia.Lerp(
                new Vector2(localVelocity.X, localVelocity.Z),
                1.0f - Mathf.Exp(-dt * 12f));
        }
        else
        {
            // Without a moving player the inertia decays linearly toward zero with weight dt·10,
            // about 0.167 per frame at 60 fps.
            MovementInertia = MovementInertia.Lerp(Vector2.Zero, dt * 10.0f);
        }

        UpdateAimSway(dt);

        // The stick's own move wins: recentering only resumes once the hold
        // has run out.
        _manualLook = Mathf.Max(0.0f, _manualLook - dt);
        // A locally piloted helicopter without free look recenters at 5 rad/s whatever the hold;
        // cars and boats recenter at 3 rad/s once the hold has expired; other rides keep their
        // cockpit angles.
        if (IsFirstPerson && Ride is { } cockpitRide)
        {
            if (cockpitRide is Helicopter { FreeLook: false, IsLocallyPiloted: true })
            {
                _cockpitLookYaw = Mathf.MoveToward(_cockpitLookYaw, 0.0f, dt * 5.0f);
                _cockpitLookPitch = Mathf.MoveToward(_cockpitLookPitch, 0.0f, dt * 5.0f);
            }
            else if (cockpitRide is Car or Boat && _manualLook <= 0.0f)
            {
                _cockpitLookYaw = Mathf.MoveToward(_cockpitLookYaw, 0.0f, dt * 3.0f);
                _cockpitLookPitch = Mathf.MoveToward(_cockpitLookPitch, 0.0f, dt * 3.0f);
            }
        }
        // UpdateRideExclusion may square the angles on entering the aimed view, and UpdateFreeAim
        // may hand angles back on leaving it, so both run before UpdateRotation.
        UpdateRideExclusion();
        UpdateChase(dt);
        UpdateAttitudeChase(dt);
        UpdateFreeAim(dt);
        UpdateRotation(dt);
    }

    /// <summary>
    /// While the aimed view is up in first person, the ride's drawn hull is
    /// turned toward the view turn, eased in and out by the cabin lock.
    /// </summary>
    private void LockCabinToView(float dt)
    {
        // _viewTurnSet must be raised again before each call; it is cleared at the end, so the
        // lock fades out in any frame without a fresh view turn.
        bool wanted = _viewTurnSet && IsFirstPerson && Ride is { ViewAimed: true, FreeLook: false };
        // The lock ramps at 6 per second, so full engagement or release takes about 1/6 s.
        _cabinLock = Mathf.MoveToward(_cabinLock, wanted ? 1f : 0f, dt * 6f);
        // SmoothStep eases both ends of the ramp, and the slerp runs from the identity toward the
        // orthonormalised view turn.
        if (_cabinLock > 0f && _viewTurnSet && Ride is { ViewAimed: true } bench)
            // Ramping from the identity returns exactly to it on the way out.
            bench.TurnDrawn(GlobalPosition,
                new Basis(Quaternion.Identity
                    .Slerp(_viewTurn.Orthonormalized().GetRotationQuaternion(),
                        Mathf.SmoothStep(0f, 1f, _cabinLock))
                    .Normalized()));
        _viewTurnSet = false;
    }

    /// <summary>
    /// Tilts the camera down over a ride so the ride stays framed, and rolls
    /// it with the player's lean when on foot.
    /// </summary>
    private void ApplyRideLift(float dt)
    {
        // Without a camera node there is nothing to tilt.
        if (_camera == null)
            return;

        float target = 0f;
        // Worked case: RideHeight 2, RideFrameLift 0.5 and ArmReach 6 give atan2(1, 6) ≈ 0.165 rad
        // (≈9.5°), capped by RideFrameLiftMax; a reach of 0.5 or less leaves the target at zero.
        if (!IsFirstPerson && Ride != null && ArmReach > 0.5f)
        {
            target = Mathf.Min(
                Mathf.Atan2(RideHeight * RideFrameLift, ArmReach),
                Mathf.DegToRad(RideFrameLiftMax));
            // The lift fades out as the bench aim takes over.
            target *= 1f - BenchAimBlend;
        }
        _rideLift = Mathf.Lerp(_rideLift, target, SmoothingWeight(0.2f, dt));
        // Close enough to rest: drop the residue so an idle camera keeps
        // writing the exact zero it always wrote.
        if (Mathf.Abs(_rideLift) < 0.0001f && target == 0f)
            _rideLift = 0f;
        // In first person on a ride, the camera's local rotation is left to another path and not
        // written here.
        bool firstPersonWrites = IsFirstPerson && Ride != null;
        if (!firstPersonWrites)
        {
            float roll = 0f;
            if (Ride == null && _target is PlayerController lp)
            {
                // The roll share is full in first person, follows _aimBlend in third person with a
                // firearm, and is zero otherwise.
                float share = IsFirstPerson ? 1f : lp.HoldingFirearm ? _aimBlend : 0f;
                // E.g. lean 1, LeanRollDegrees 6 and share 0.5 give a roll of −3°.
                roll = -lp.Lean * Mathf.DegToRad(LeanRollDegrees) * share;
            }
            // X carries the ride tilt and Z the lean roll; yaw stays with the rig.
            _camera.Rotation = new Vector3(_rideLift, 0f, roll);
        }
    }

    /// <summary>
    /// Keeps the current ride out of the arm's collision and takes its camera
    /// distances when the ride changes. When the ride's aimed view comes up,
    /// the view is squared behind the ride's heading.
    /// </summary>
    private void UpdateRideExclusion()
    {
        if (_arm == null)
            return;
        // ORing the 2048 bit in on every call is idempotent.
        _arm.CollisionMask |= 2048u;
        var ride = Ride;
        var viewAimed = ride is { ViewAimed: true };
        // Only on the rising edge of the aimed view is the yaw squared to the ride's heading and
        // the pitch zeroed; a forward of (0, 0, −1) gives atan2(0, 1) = 0.
        if (viewAimed && !_wasAimed && ride != null)
        {
            var basis = RideTransform(ride).Basis;
            var forward = -basis.Z;
            SetAngles(Mathf.Atan2(-forward.X, -forward.Z), 0.0f);
        }
        _wasAimed = viewAimed;
        // The rest runs only when the ride changes, including the change to or from null.
        if (ride == _excludedRide)
            return;

        // IsInstanceValid skips removal for a ride that has already been freed.
        if (_excludedRide != null && GodotObject.IsInstanceValid(_excludedRide))
            _arm.RemoveExcludedObject(_excludedRide.GetRid());
        // The arm probe is dropped on every ride change.
        _armProbe = null;
        if (ride != null)
        {
            _arm.AddExcludedObject(ride.GetRid());
            // The ride's distances are copied once per change and are not tracked afterwards.
            RideDistance = ride.CameraDistance;
            RideHeight = ride.CameraHeight;
        }
        _excludedRide = ride;
    }

    /// <summary>Eases the yaw to follow the ride's heading behind the player.</summary>
    private void UpdateChase(float dt)
    {
        if (IsFirstPerson)
            return;
        // While parachuting on foot with no manual hold, the target yaw drifts toward the model
        // yaw the short way round: model 3.0 against target −3.0 wraps to a drift of about −0.283.
        if (Ride == null && _target is PlayerController player && player.IsParachuting &&
            _manualLook <= 0.0f)
        {
            float drift = (float)Mathf.Wrap(player.ModelYaw - _targetYaw, -Mathf.Pi, Mathf.Pi);
            _targetYaw = (float)Mathf.Wrap(
                _targetYaw + drift * SmoothingWeight(0.55f, dt),
                -Mathf.Pi,
                Mathf.Pi);
            return;
        }
        // Outside the parachute case the chase needs Chasing and a ride.
        if (!Chasing || Ride is not { } ride)
            return;

        var transform = RideTransform(ride);
        var forward = -transform.Basis.Z;
        // A planar length under 0.1 means the ride points nearly straight up or down, where its
        // heading is undefined, so the yaw is left alone.
        if (new Vector2(forward.X, forward.Z).LengthSquared() < 0.01f)
            return;

        float ahead = (float)Mathf.Atan2(-forward.X, -forward.Z);
        float delta = (float)Mathf.Wrap(ahead - _targetYaw, -Mathf.Pi, Mathf.Pi);
        // The target moves a SmoothingWeight(ChaseLag) share of the wrapped gap each frame and is
        // rewrapped into ±π.
        _targetYaw = (float)Mathf.Wrap(
            _targetYaw + delta * SmoothingWeight(ChaseLag, dt),
            -Mathf.Pi, Mathf.Pi);
    }

    /// <summary>
    /// Eases the chased attitude behind the ride's own, and keeps easing it
    /// while the blend fades out so it still matches the ride.
    /// </summary>
    private void UpdateAttitudeChase(float dt)
    {
        // Only third-person chasing of a helicopter or jet whose ChasesAttitude is set turns the
        // attitude chase on.
        bool chasesAttitude = !IsFirstPerson && Chasing &&
            (Ride is Helicopter { ChasesAttitude: true } ||
             Ride is Jet { ChasesAttitude: true });
        // With no ride the blend drops to zero at once, with no fade.
        if (Ride is not { } ride)
        {
            _attitudeBlend = 0f;
            return;
        }

        // The attitude keeps updating while the blend fades, so it stays near the ride's own.
        if (chasesAttitude || _attitudeBlend > 0f)
        {
            var full = RideTransform(ride).Basis.Orthonormalized().GetRotationQuaternion().Normalized();
            // When the blend was zero or the stored quaternion is near zero length (such as a zero
            // default), it is seeded with the ride's full rotation instead of slerped.
            _attitude = _attitudeBlend <= 0f || _attitude.LengthSquared() < 0.5f
                ? full
                : _attitude.Normalized().Slerp(full,
                    SmoothingWeight(ChaseLag * 0.5f, dt)).Normalized();
        }

        // The blend moves at 2.5 per second, so a full fade in or out takes 0.4 s.
        _attitudeBlend = Mathf.MoveToward(_attitudeBlend, chasesAttitude ? 1f : 0f, dt * 2.5f);
    }

    /// <summary>
    /// Lets the view turn freely, roll included, while the aimed view is up
    /// on a ride with a free attitude; hands the heading back on the way out.
    /// </summary>
    private void UpdateFreeAim(float dt)
    {
        // The free basis starts from the current yaw and pitch on entry.
        bool freeAim = Ride is { ViewAimed: true, ViewFreeAttitude: true };
        if (freeAim && !_freeAimOn)
        {
            _freeAim = new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch);
            _freeAimOn = true;
        }
        else if (!freeAim && _freeAimOn)
        {
            // On exit the free forward is converted back into yaw and pitch and any roll is
            // discarded; the clamp keeps Asin inside its domain when rounding pushes Y just past
            // ±1.
            _freeAimOn = false;
            var handed = -_freeAim.Z;
            SetAngles(Mathf.Atan2(-handed.X, -handed.Z), (float)Mathf.Asin(Mathf.Clamp(handed.Y, -1.0, 1.0)));
        }

        // Roll input is read only while the mouse is captured.
        if (_freeAimOn && InputEnabled && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            float roll = Input.GetAxis(Interned.Name("lean_left"), Interned.Name("lean_right"))
                * FreeAimRollRate * dt;
            // Multiplying on the right rolls about the view's own forward axis; Orthonormalized
            // keeps repeated products from drifting.
            if (roll != 0.0f)
                _freeAim = (_freeAim * new Basis(Vector3.Forward, roll)).Orthonormalized();
        }
    }

    /// <summary>
    /// With physics interpolation on, the interpolated transform follows the drawn pose between
    /// physics ticks.
    /// </summary>
    private static Transform3D RideTransform(Node3D ride) =>
        ride.IsPhysicsInterpolatedAndEnabled()
            ? ride.GetGlobalTransformInterpolated()
            : ride.GlobalTransform;

    /// <summary>
    /// Adds deltas to the target angles; yaw wraps into ±π and pitch clamps to the configured
    /// degree range.
    /// </summary>
    internal void Orbit(float yawDelta, float pitchDelta)
    {
        _targetYaw = (float)Mathf.Wrap(_targetYaw + yawDelta, -Mathf.Pi, Mathf.Pi);
        _targetPitch = Mathf.Clamp(_targetPitch + (InvertY ? -pitchDelta : pitchDelta),
            Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
        // userPitch is the negative of the applied pitch change, so it is positive when the view
        // is pulled down; that amount comes off the recoil still to be recovered, e.g. 0.05
        // recoverable less 0.02 leaves 0.03.
        float userPitch = InvertY ? pitchDelta : -pitchDelta;
        if (userPitch > 0f && _recoilRecoverablePitch > 0f)
            _recoilRecoverablePitch = Mathf.Max(0f, _recoilRecoverablePitch - userPitch);
        bool microBlending = SmoothMicroMovements && _microBlendTimer > 0f;
        // With no lag and no micro blending the actual angles snap at once, so input shows in the
        // same frame.
        if (RotationLag <= 0.0001f && !microBlending)
        {
            _yaw = _targetYaw;
            _pitch = _targetPitch;
        }
    }

    /// <summary>
    /// Sway amplitude of the aim per axis in radians, by sight kind. A scope's
    /// sway is damped with its zoom; moving faster scales the sway up.
    /// </summary>
    public static (float Yaw, float Pitch) SwayAmplitude(Items.SightSpec? sight, float speedRatio)
    {
        // Returns half-ranges in radians, later scaled by skill, health, crouch and aim.
        float yaw, pitch;
        if (sight is { Kind: Items.SightKind.Scope })
        {
            // damp = zoom^−0.75 with zooms below 1 treated as 1; zoom 4 gives 1/2.83 ≈ 0.354, so
            // the yaw sway is about 0.134°.
            float damp = 1.0f / Mathf.Pow(Mathf.Max(sight.Zoom, 1.0f), 0.75f);
            yaw = Mathf.DegToRad(0.38f) * damp;
            pitch = Mathf.DegToRad(0.5f) * damp;
        }
        else if (sight is { Kind: Items.SightKind.RedDot or Items.SightKind.Holo })
        {
            // An open or peep sight sways less than bare iron.
            yaw = Mathf.DegToRad(0.18f);
            pitch = Mathf.DegToRad(0.34f);
        }
        else
        {
            // Any other sight kind, or no sight, takes the iron-sight values.
            yaw = Mathf.DegToRad(0.22f);
            pitch = Mathf.DegToRad(0.4f);
        }
        // The speed ratio is clamped to [0, 1.5], so the scale runs from 1 to 2.2.
        float scale = 1.0f + Mathf.Clamp(speedRatio, 0f, 1.5f) * 0.8f;
        return (yaw * scale, pitch * scale);
    }

    /// <summary>
    /// How injury and pain worsen the aim: a multiplier on the sway's size,
    /// one on its tempo, and how much steadying still helps.
    /// </summary>
    internal static (float SwayMultiplier, float TempoMultiplier, float ReturnSpeed) HealthAimSway(
        float healthFraction, float painFraction = 0f)
    {
        // Both inputs are clamped to [0, 1] before use.
        float health = Mathf.Clamp(healthFraction, 0f, 1f);
        float pain = Mathf.Clamp(painFraction, 0f, 1f);
        // Injury ramps from 0 at 70% health to 1 at 25%; action ramps from 0 at 25% to 1 at 0%.
        float injury = Mathf.Clamp((0.7f - health) / 0.45f, 0f, 1f);
        float action = Mathf.Clamp((0.25f - health) / 0.25f, 0f, 1f);
        float exertion = action * action;
        // Worked case at health 0.1 and no pain: injury 1, action 0.6, exertion 0.36, giving sway
        // ≈ 2.76, tempo 1.8 and return speed 0.43.
        float sway = 1f + injury * 0.9f + action * 1.05f + exertion * 0.65f + pain * 0.8f;
        float tempo = 1f + injury * 0.35f + action * 0.75f + pain * 0.35f;
        // Steadying never falls below a 0.15 share.
        float returnSpeed = Mathf.Clamp(1f - injury * 0.3f - action * 0.45f - pain * 0.25f, 0.15f, 1f);
        return (sway, tempo, returnSpeed);
    }

    private void UpdateAimSway(float dt)
    {
        // Sway is built only while aiming a firearm on foot; otherwise it decays at 2 rad/s and
        // steadying resets.
        if (_aimBlend <= 0.001f
            || _target is not PlayerController p
            || !p.HoldingFirearm
            || Ride != null)
        {
            _swayYaw = Mathf.MoveToward(_swayYaw, 0f, dt * 2f);
            _swayPitch = Mathf.MoveToward(_swayPitch, 0f, dt * 2f);
            _steadyFactor = 0f;
            return;
        }

        float healthFraction = 1f, pain = 0f;
        if (p.Vitals is { } hv)
        {
            // A MaxHealth of zero or less counts as full health.
            healthFraction = hv.MaxHealth > 0f ? Mathf.Clamp(hv.CurrentHealth / hv.MaxHealth, 0f, 1f) : 1f;
            // Pain is read on a 0–100 scale and mapped to [0, 1].
            pain = Mathf.Clamp(hv.CurrentPain / 100f, 0f, 1f);
        }
        var (healthMul, tempoMul, returnSpeed) = HealthAimSway(healthFraction, pain);
        // The sway clock runs faster as the tempo multiplier grows.
        _swayClock += dt * tempoMul;

        bool steadying = p.IsSteadyingAim;
        // Steadying eases in and out at 8 per second.
        _steadyFactor = Mathf.MoveToward(_steadyFactor, steadying ? 1f : 0f, dt * 8f);

        // Speed is measured against walk speed; the 0.1 floor avoids dividing by zero.
        var (yawAmp, pitchAmp) = SwayAmplitude(p.Sight,
            p.PlanarSpeed / Mathf.Max(0.1f, p.WalkSpeed));
        float skill = p.HeldSkillFactor("sway");
        yawAmp *= skill * healthMul;
        pitchAmp *= skill * healthMul;
        if (p.IsCrouching)
        {
            yawAmp *= 0.75f;
            pitchAmp *= 0.75f;
        }
        // Pitch runs at twice the yaw frequency, tracing a figure-eight.
        float phase = _swayClock * 2f;
        float targetYaw = Mathf.Sin(phase) * yawAmp;
        float targetPitch = Mathf.Sin(phase * 2f) * pitchAmp;
        // Tremor comes from the stronger of the low-health action and 70% of pain.
        float action = Mathf.Max(
            Mathf.Clamp((0.25f - healthFraction) / 0.25f, 0f, 1f),
            pain * 0.7f);
        if (action > 0.001f)
        {
            // The extra frequencies 4.7× and 5.9× layer a faster shake on top of the base loop.
            targetYaw += Mathf.Sin(phase * 4.7f + 0.6f) * yawAmp * 0.28f * action;
            targetPitch += Mathf.Cos(phase * 5.9f) * pitchAmp * 0.32f * action;
        }

        // Steadying the aim settles the sway; so does focus.
        float steading = Mathf.Max(
            _steadyFactor,
            Mathf.Clamp(p.AimFocus, 0f, 1f) * 0.65f) * returnSpeed;
        // E.g. steadying 1 with return speed 0.43 leaves 57% of the sway; focus alone can remove
        // at most 65% before the return-speed factor.
        targetYaw *= 1f - steading;
        targetPitch *= 1f - steading;

        // The sway scales in with the aim blend.
        targetYaw *= _aimBlend;
        targetPitch *= _aimBlend;

        // Exponential easing, about 0.18 per frame at 60 fps.
        _swayYaw = Mathf.Lerp(_swayYaw, targetYaw, 1f - Mathf.Exp(-dt * 12f));
        _swayPitch = Mathf.Lerp(_swayPitch, targetPitch, 1f - Mathf.Exp(-dt * 12f));
    }

    private void UpdateRotation(float dt)
    {
        _microBlendTimer = Mathf.Max(0f, _microBlendTimer - dt);
        bool microBlending = SmoothMicroMovements && _microBlendTimer > 0f;
        const float recoverRate = 8.0f;
        // Recovery is proportional with a floor so it finishes: 0.05 left, aimed rate 14 and dt
        // 1/60 give (0.7 + 0.04)/60 ≈ 0.0123 this frame, never more than remains.
        if (_recoilRecoverablePitch > 0.0001f)
        {
            float recoveryRate = _aimBlend > 0.25f ? recoverRate * 1.75f : recoverRate;
            float dp = Mathf.Min(_recoilRecoverablePitch, (_recoilRecoverablePitch * recoveryRate + 0.04f) * dt);
            _targetPitch = Mathf.Clamp(_targetPitch - dp, Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
            // The actual pitch takes 70% of the step directly; the remainder arrives through the
            // lag easing below.
            _pitch = Mathf.Clamp(_pitch - dp * 0.7f, Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
            _recoilRecoverablePitch -= dp;
        }
        // Yaw recoil is signed and recovers toward zero at rate 12 with a 0.02 floor, capped by
        // the remaining magnitude.
        if (Mathf.Abs(_recoilRecoverableYaw) > 0.0001f)
        {
            float sgn = Mathf.Sign(_recoilRecoverableYaw);
            float dy = (Mathf.Abs(_recoilRecoverableYaw) * 12f + 0.02f) * dt;
            dy = Mathf.Min(Mathf.Abs(_recoilRecoverableYaw), dy) * sgn;
            _targetYaw = (float)Mathf.Wrap(_targetYaw - dy, -Mathf.Pi, Mathf.Pi);
            _yaw = (float)Mathf.Wrap(_yaw - dy * 0.7f, -Mathf.Pi, Mathf.Pi);
            _recoilRecoverableYaw -= dy;
        }
        float lag = RotationLag;
        // Micro blending with no configured lag substitutes a short lag of 0.012.
        if (lag <= 0.0001f && microBlending)
            lag = 0.012f;
        if (lag <= 0.0001f)
        {
            _yaw = _targetYaw;
            _pitch = _targetPitch;
        }
        else
        {
            float k = SmoothingWeight(lag, dt);
            float deltaYaw = (float)Mathf.Wrap(_targetYaw - _yaw, -Mathf.Pi, Mathf.Pi);
            // Within 1e-5 of the target the angle snaps, ending an endless tiny approach.
            if (Mathf.Abs(deltaYaw) < 0.00001f) _yaw = _targetYaw;
            else _yaw = (float)Mathf.Wrap(_yaw + deltaYaw * k, -Mathf.Pi, Mathf.Pi);
            if (Mathf.Abs(_targetPitch - _pitch) < 0.00001f) _pitch = _targetPitch;
            else _pitch = Mathf.Lerp(_pitch, _targetPitch, k);
        }
        // On foot, when not sleeping, sitting or parachuting, the body takes the swayed view
        // angles in first person or while aiming a firearm.
        if (Ride == null && _target is PlayerController p && !p.IsSleeping && !p.IsSittingDown && !p.IsParachuting)
        {
            if (IsFirstPerson || (_aimBlend > 0.001f && p.HoldingFirearm))
                p.SyncFirstPersonFacing(_yaw + _swayYaw, _pitch + _swayPitch);
        }

        ApplyRotation();
    }

    public void LookAtDirection(Vector3 dir)
    {
        var n = dir.Normalized();
        // Actual and target are set together, so nothing eases afterwards.
        _pitch = _targetPitch = (float)Mathf.Clamp(Mathf.Asin(n.Y),
            Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
        // Atan2(−x, −z) matches the rig's yaw convention with forward on −Z.
        _yaw = _targetYaw = (float)Mathf.Atan2(-n.X, -n.Z);
        ApplyRotation();
    }

    /// <summary>
    /// Sets the orbit angles. Used when another script is driving the camera
    /// but the rig still needs a settled starting heading.
    /// </summary>
    public void SetAngles(float yaw, float pitch)
    {
        // Yaw is wrapped and pitch clamped before both pairs are set.
        _yaw = _targetYaw = (float)Mathf.Wrap(yaw, -Mathf.Pi, Mathf.Pi);
        _pitch = _targetPitch = Mathf.Clamp(pitch,
            Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
        ApplyRotation();
    }

    /// <summary>
    /// Settles both the actual and target rotations so a freshly toggled
    /// third/first person camera starts rendering from the current heading
    /// without a one-frame lag.
    /// </summary>
    public void SnapRotation()
    {
        // Copies the target angles into the actual ones and applies the rotation at once.
        _yaw = _targetYaw;
        _pitch = _targetPitch;
        ApplyRotation();
    }

    private Vector3 BasePivot()
    {
        // With no target the rig's own position is the pivot.
        if (_target == null) return GlobalPosition;
        var ride = Ride;
        if (ride != null)
        {
            // In first person, a mounted gun's sight point takes precedence over every seat eye.
            if (IsFirstPerson && _target is PlayerController weaponPilot &&
                weaponPilot.MountedGun is { SightPoint: { } sight })
                return sight;
            if (IsFirstPerson)
            {
                var mount = (_target as PlayerController)?.CurrentSeat;
                var rideTransform = RideTransform(ride);
                var seatTransform = mount != null ? rideTransform * mount.Local : rideTransform;
                // A standing seat uses the configured eye height; any other seat uses 0.72.
                float statureEye = mount is { Standing: true } ? FirstPersonEyeHeight : 0.72f;
                // The eye sits at stature height in the seat frame, 0.08 toward the seat's forward
                // (−Z), plus the ride's cockpit offset in that frame.
                var displayedEye = seatTransform.Origin +
                    seatTransform.Basis.Y * statureEye -
                    seatTransform.Basis.Z * 0.08f +
                    seatTransform.Basis * ride.CockpitEyeOffset;
                if (ride.StationaryCockpitCamera)
                    return displayedEye;
                // The aimed view uses the free basis or the yaw/pitch basis; otherwise the seat
                // basis is turned by the cockpit look angles.
                var crewBasis = ride.ViewAimed
                    ? _freeAimOn ? _freeAim
                                 : new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch)
                    : seatTransform.Basis.Orthonormalized() *
                      new Basis(Vector3.Up, _cockpitLookYaw) *
                      new Basis(Vector3.Right, _cockpitLookPitch);
                if (_target is not PlayerController eyePlayer)
                    return displayedEye;
                return eyePlayer.KeepEyeOutOfHead(displayedEye,
                    -crewBasis.Z, _aimBlend);
            }

            // The rear pivot is lifted along the free-aim up, along the rig basis up while the
            // attitude chase is blending, or along world up otherwise.
            var up = _freeAimOn
                ? _freeAim.Y
                : _attitudeBlend > 0f
                    ? Basis.Y
                    : Vector3.Up;
            var rear = RideTransform(ride).Origin + up * RideHeight;
            // As the bench view takes over, the rear chase eases from the
            // ride's pivot up to the seated eye.
            float bench = BenchAimBlend;
            if (bench > 0.001f && (_target as PlayerController)?.CurrentSeat is { } benchSeat)
            {
                var seat = RideTransform(ride) * benchSeat.Local;
                // The seated eye is taken 0.95 above the bench seat.
                return rear.Lerp(seat.Origin + seat.Basis.Y * 0.95f, bench);
            }
            return rear;
        }

        if (IsFirstPerson)
        {
            var headRot = new Basis(Vector3.Up, _yaw + _swayYaw) * new Basis(Vector3.Right, _pitch + _swayPitch);
            // The eye is pushed forward by 65% of the configured offset, or by 0.14 when none is
            // set.
            float eyeForward = FirstPersonEyeForwardOffset > 0.0001f ? FirstPersonEyeForwardOffset * 0.65f : 0.14f;
            Vector3 headPos;
            if (_target is PlayerController playerEye && playerEye.GetFirstPersonEyePosition(headRot, eyeForward) is { } rigEye)
                headPos = SteadyActionEye(playerEye, rigEye);
            else
            {
                // No rig eye: fall back to the capsule pivot.
                float height = Mathf.Lerp(FirstPersonEyeHeight, FirstPersonCrouchEyeHeight, _crouchBlend);
                // Forward on the ground plane for the current yaw, with no sway.
                var fwd = new Vector3(-Mathf.Sin(_yaw), 0f, -Mathf.Cos(_yaw));
                headPos = TargetPosition() + new Vector3(0f, height, 0f) + fwd * FirstPersonEyeForwardOffset;
            }
            headPos += LeanShift();
            if (_target is PlayerController eyePlayer)
            {
                // The eye is pushed out of the head with an aim share of zero here; the aim blend
                // follows below.
                var adjusted = eyePlayer.KeepEyeOutOfHead(headPos, -headRot.Z, 0.0f);
                // Aiming a firearm blends the eye toward the aim position by _aimBlend.
                if (_aimBlend > 0.001f && eyePlayer.HoldingFirearm)
                {
                    var aimPos = eyePlayer.GetFirstPersonAimPosition(headRot);
                    if (aimPos is { } aimWorld)
                        return adjusted.Lerp(aimWorld, _aimBlend);
                }
                return adjusted;
            }
            return headPos;
        }

        // Third-person pivot height blends from standing to crouch.
        var third = Mathf.Lerp(HeightOffset, CrouchHeightOffset, _crouchBlend);
        // Parachuting lifts the pivot by a further 0.95.
        if (_target is PlayerController parachutePlayer && parachutePlayer.IsParachuting)
            third += 0.95f;
        var pivot = TargetPosition() + new Vector3(0f, third, 0f) + LeanShift();

        // While aiming a firearm, the third-person pivot blends toward the first-person aim
        // position.
        if (_aimBlend > 0.001f)
        {
            if (_target is PlayerController p && p.HoldingFirearm)
            {
                var headRot = new Basis(Vector3.Up, _yaw + _swayYaw) * new Basis(Vector3.Right, _pitch + _swayPitch);
                Vector3? rigPivot = p.GetFirstPersonAimPosition(headRot);
                if (rigPivot is { } world)
                    return pivot.Lerp(world, _aimBlend);
            }
        }
        return pivot;
    }

    /// <summary>
    /// Steadies the first-person eye during an attack, charge or pickup by
    /// holding it toward a slowly following rest offset from the actor.
    /// </summary>
    private Vector3 SteadyActionEye(PlayerController player, Vector3 eye)
    {
        var actor = TargetPosition();
        var offset = eye - actor;
        var frame = Engine.GetProcessFrames();
        // The state advances at most once per process frame, so repeated calls in one frame do not
        // smooth twice.
        if (frame != _actionEyeFrame)
        {
            float dt = (float)GetProcessDeltaTime();
            // Attacks, charges and pickups count only when a firearm is not being aimed.
            bool action = !(player.HoldingFirearm && _aimBlend > 0.001f) &&
                          (player.IsAttacking || player.IsCharging || player.IsPickingUp);
            float steadyTarget = action ? ActionSteadyIn : ActionSteadyOut;
            _actionSteady = Mathf.Lerp(_actionSteady, action ? 1f : 0f,
                SmoothingWeight(steadyTarget, dt));
            // A fully faded steadiness snaps to exactly zero.
            if (!action && _actionSteady < 0.001f)
                _actionSteady = 0f;
            // The first use, while the frame still holds ulong.MaxValue, seeds the rest offset
            // with the live offset.
            _actionEyeRest = _actionEyeFrame == ulong.MaxValue ? offset : SteadyRest(_actionEyeRest, offset, _actionSteady, dt);
            _actionEyeFrame = frame;
        }
        return actor + SteadyOffset(offset, _actionEyeRest,
            _actionSteady * FirstPersonActionSteadiness);
    }

    internal static Vector3 SteadyRest(Vector3 rest, Vector3 offset, float steady, float dt)
    {
        // Steadiness 0 gives a blend of 1, so the rest jumps to the live offset; at 1 it trails
        // with the baseline lag.
        var blend = Mathf.Lerp(1f, SmoothingWeight(ActionEyeBaselineLag, dt),
            Mathf.Clamp(steady, 0f, 1f));
        return rest.Lerp(offset, blend);
    }

    /// <summary>
    /// Share 1 returns the rest and share 0 the live offset; share 0.75 gives rest + 0.25·(offset −
    /// rest).
    /// </summary>
    internal static Vector3 SteadyOffset(Vector3 offset, Vector3 rest, float share)
        => rest + (offset - rest) * (1f - Mathf.Clamp(share, 0f, 1f));

    /// <summary>The held lean's side-step, playing as lateral eye travel.</summary>
    private Vector3 LeanShift()
        => _target is PlayerController p ? p.LeanEyeShift : Vector3.Zero;

    private Vector3 TargetPosition()
    {
        // The interpolated origin keeps the pivot on the drawn body between physics ticks.
        var result = _target.IsPhysicsInterpolatedAndEnabled()
            ? _target.GetGlobalTransformInterpolated().Origin
            : _target.GlobalPosition;
        // The player's visual step offset keeps the eye with the drawn body.
        return _target is PlayerController p ? result + new Vector3(0.0f, p.StepVisualOffset, 0.0f) : result;
    }

    /// <summary>
    /// Pulls the shoulder offset in when a wall stands to that side: casts
    /// from the pivot along the camera's right toward the wanted offset and
    /// stops short of what it hits.
    /// </summary>
    private float ResolveLateralShoulder(float desiredShoulder)
    {
        // Casts from the rig's own position along its right axis.
        var cameraTransform = GlobalTransform;
        return ResolveLateralShoulder(desiredShoulder, GlobalPosition, cameraTransform.Basis.X);
    }

    private float ResolveLateralShoulder(float desiredShoulder, Vector3 from, Vector3 camRight)
    {
        // No check is made when the check is disabled, the offset is near zero, or the node is not
        // in the tree.
        if (!ShoulderObstructionCheck || Mathf.Abs(desiredShoulder) < 0.0001f || !IsInsideTree())
            return desiredShoulder;
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
            return desiredShoulder;

        // The target's own collider is excluded when it is a collision object; otherwise an empty
        // Rid is passed.
        var exclude = _target is not CollisionObject3D collision ? new Rid() : collision.GetRid();
        float side = Mathf.Sign(desiredShoulder);
        float wanted = Mathf.Abs(desiredShoulder);
        var normal = camRight * side;
        // The ray reaches ArmMargin past the wanted offset to keep a gap from the wall.
        var stop = from + normal * (wanted + ArmMargin);
        var hit = Rays.Cast(space, from, stop, CollisionMask, exclude);
        if (hit.Collided)
        {
            // E.g. wanted 0.6 and margin 0.2 give a 0.8 cast; a hit at 0.5 returns 0.3 on the same
            // side, and a hit closer than the margin returns 0.
            float distance = (float)from.DistanceTo(hit.Position);
            return Mathf.Max(0.0f, distance - ArmMargin) * side;
        }
        return desiredShoulder;
    }
}
