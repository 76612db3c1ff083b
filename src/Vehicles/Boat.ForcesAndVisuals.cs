/*
 * Detects crashes in the physics step and draws the boat every frame. _IntegrateForces measures
 * the hardest closing speed whenever the contact count rises, then defers Crash and ShowStrike out
 * of the physics callback. Present poses the motors, wheel and lever, then runs in order the idle
 * bob, the fender pendulums, the lights, the water effects and the engine audio. The water effects
 * cover keel-depth sampling, the hull wake, chine spray, and either propeller churn or waterjet
 * plumes. The _motors array, _tilt and _motorYaw are shared across these steps. Present updates
 * the last two only when the instance isn't simulating, and PoseControls, StirWater and
 * PresentWaterjets read them.
 */
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Water;
namespace Zalteno.Core.Vehicles {
    /// The player's powered boat on the WaterSystem: collision damage, the drawn controls,
    /// the hull's bob, hanging fenders, lights and what the hull and motors do to the water.
    public sealed partial class Boat : Vehicle {
        /// <summary>
        /// Runs inside the physics step. ClampRunaway runs first. The contact count and the stored
        /// velocity are updated before the IsSimulating check, so they stay current even when no
        /// damage is evaluated.
        /// </summary>
        public override void _IntegrateForces(PhysicsDirectBodyState3D state) {
            int contacts = state.GetContactCount();
            ClampRunaway(state);
            // Closing speeds use the velocity saved on the previous step, before this step's value
            // overwrites it.
            Vector3 previousVelocity = _lastVelocity;
            _lastVelocity = state.LinearVelocity;
            // Damage is judged only when the contact count rises, so resting against something
            // with an unchanged count doesn't hit again every step.
            bool newContact = contacts > _lastContacts;
            _lastContacts = contacts;
            if (!IsSimulating || !newContact) {
                return;
            }
            // The hardest closing speed among the fresh contacts; characters don't count.
            float worst = 0f;
            // Starting at zero and -1 means separating or sliding contacts, whose closing speed is
            // zero or negative, can never be picked.
            int worstIndex = -1;
            for (int i = 0; i < contacts; i++) {
                if (state.GetContactColliderObject(i) is not CharacterBody3D) {
                    Vector3 closing = previousVelocity - state.GetContactColliderVelocityAtPosition(i);
                    // This is the relative velocity projected onto the contact normal, then
                    // negated. For example, previousVelocity (10,0,0) against a still collider
                    // with normal (-1,0,0) gives a dot of -10, so the speed is 10.
                    float speed = (float)(-closing.Dot(state.GetContactLocalNormal(i)));
                    if (speed > worst) {
                        worst = speed;
                        worstIndex = i;
                    }
                }
            }
            if (worst > Profile.CrashSpeed) {
                // The damage is the excess over CrashSpeed divided by 14. With CrashSpeed 8 and a
                // worst speed of 15, that is 0.5. The call is deferred so it runs after the
                // physics callback, not inside it.
                CallDeferred(MethodName.Crash, (worst - Profile.CrashSpeed) / 14f, worst);
            }
            // The strike effect starts at half the crash speed, so milder knocks show an effect
            // without doing damage. Because worst only rises when worstIndex is set, a positive
            // worst means the index is valid.
            if (worstIndex >= 0 && worst > Profile.CrashSpeed * 0.5f) {
                // Point, normal, worst and hardness are copied into locals so the deferred lambda
                // captures plain values and not the direct body state, which is only meant for use
                // during this callback.
                Vector3 point = state.GetContactLocalPosition(worstIndex);
                Vector3 normal = state.GetContactLocalNormal(worstIndex);
                // Hardness is the speed as a fraction of the crash speed. For example, 6 m/s
                // against CrashSpeed 8 gives 0.75.
                float hardness = worst / Profile.CrashSpeed;
                Callable.From(() => {
                    ShowStrike(point, normal, worst, hardness);
                }).CallDeferred();
            }
        }

        /// Applies crash damage, at most once every 0.6 s.
        void Crash(float damage, float impact) {
            // Both the deferred contact path and OnGroundImpact come through here, so a single 600
            // ms window limits damage from either source.
            ulong now = Time.GetTicksMsec();
            if (now - _lastCrashMs < 600ul) {
                return;
            }
            _lastCrashMs = now;
            // The helm skill factor scales the damage before it is subtracted.
            damage *= HelmSkillFactor("crashDamage");
            // The new health is only computed here and handed to ReportDamage. When Field is null,
            // nothing beyond the log line happens.
            float health = Record.Health - damage;
            GD.Print($"[vehicles] {Record.Id} ran into something at {impact:0.0} m/s -> health {health:0.00}");
            Field?.ReportDamage(this, health, -1, health <= 0f ? "The hull is stove in." : "Holed!");
        }

        /// <summary>
        /// This uses the same excess-over-CrashSpeed divided by 14 formula as the contact path, but
        /// calls Crash directly with no deferral.
        /// </summary>
        protected override void OnGroundImpact(float speed) {
            if (speed > Profile.CrashSpeed) {
                Crash((speed - Profile.CrashSpeed) / 14f, speed);
            }
        }

        /// <summary>
        /// Returns the current spin angle of the motor at that index. An index outside _motors
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal float PropSpinAt(int motor) {
            return _motors[motor].Spin;
        }

        /// <summary>
        /// Turns each propeller while the engine runs. When the engine is off, the props hold their
        /// last angle.
        /// </summary>
        protected override void PresentFrame(float dt) {
            if (!EngineOn) {
                return;
            }
            float lever = Lever;
            foreach (Motor motor in _motors) {
                if (motor.Prop != null) {
                    // Rpm is a fraction of MaxRpm, halved to turns per second. For example, Rpm
                    // 0.5 and MaxRpm 6000 give 3000 rpm, which is 50 rev/s, halved to 25. The
                    // lever's sign sets the direction, and neutral counts as forward.
                    float turnsPerSecond = Rpm * Profile.MaxRpm / 60f / 2f * Mathf.Sign(lever == 0f ? 1f : lever);
                    // The turn rate is converted to radians per second, and the spin angle is
                    // applied about the prop's local Back axis on top of its rest basis.
                    motor.Spin = Spin.Advance(motor.Spin, (float)(turnsPerSecond * Mathf.Tau), dt, (float)Mathf.Tau);
                    motor.Prop.Basis = motor.PropRest * new Basis(Vector3.Back, motor.Spin);
                }
            }
        }

        /// <summary>
        /// When this instance isn't simulating, it derives motor yaw, tilt, ForwardSpeed and the
        /// anchored flag itself from SteerFraction, Motion and StateFlags. The posing steps then
        /// run for every instance.
        /// </summary>
        protected override void Present(float dt) {
            PresentRingGun(dt);
            float steerFraction = SteerFraction;
            float lever = Lever;
            bool running = EngineOn;
            if (!IsSimulating) {
                _motorYaw = steerFraction * Mathf.DegToRad(Profile.MaxSteerDegrees);
                // The motors tilt up (target 1) only when the engine is neither running nor
                // starting.
                float tiltTarget = running || Starting ? 0f : 1f;
                // Lowering uses a step of dt per second, so a full drop takes 1 s. Raising uses
                // dt/2.5, so it takes 2.5 s. At dt 0.1, lowering from 1 to 0 takes 10 frames and
                // raising takes 25.
                _tilt = Mathf.MoveToward(_tilt, tiltTarget, dt / (tiltTarget < _tilt ? 1f : 2.5f));
                ProbeReplayedSlam(dt);
                Vector3 forward = -GlobalBasis.Z;
                ForwardSpeed = (float)Motion.Dot(forward);
                // The anchored state is copied from StateFlags only when a controlling peer is
                // set.
                if (ControllerPeer != 0L) {
                    Record.Anchored = (StateFlags & FlagAnchored) != 0;
                }
            }
            PoseControls(dt, steerFraction, lever, running);
            PoseBob(dt);
            PoseFenders(dt);
            PresentLights();
            PresentWater(dt);
            PresentAnchor();
            // While running, the audio gets at least the idle fraction IdleRpm/MaxRpm. For
            // example, 800/6000 gives 0.133, even if Rpm reads lower.
            _audio?.Drive(running ? Mathf.Max(Rpm, Profile.IdleRpm / Profile.MaxRpm) : Rpm, Mathf.Abs(lever), running);
        }

        void PoseControls(float dt, float steerFraction, float lever, bool running) {
            // Tilt is applied in the motor's own frame after its rest basis, then yaw about Up.
            // Reversing yaw * tilt would tilt about an already-yawed axis.
            Basis tilt = new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));
            Basis yaw = new Basis(Vector3.Up, _motorYaw);
            foreach (Motor motor in _motors) {
                if (motor.Node != null) {
                    motor.Node.Basis = yaw * tilt * motor.Rest;
                }
            }
            if (_wheel != null) {
                float rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
                // The wheel's spin axis is Up leaned toward +Z by the rake angle. A rake of 0
                // gives a vertical axis.
                Vector3 axis = new Vector3(0f, Mathf.Cos(rake), Mathf.Sin(rake));
                _wheel.Basis = _wheelRest * new Basis(axis, SteeringWheelAngle(steerFraction));
            }
            if (_lever3D != null) {
                // Full lever (±1) rotates the handle by ±LeverDegrees about Right, negated.
                _lever3D.Basis = _leverRest * new Basis(Vector3.Right, -lever * Mathf.DegToRad(Profile.LeverDegrees));
            }
        }

        /// Presentation only: an idle, unridden boat bobs and rocks with the waves under it.
        void PoseBob(float dt) {
            // The targets stay zero while the boat is controlled or ridden, so the smoothing below
            // eases the model back to rest.
            Vector3 lift = Vector3.Zero;
            Vector3 tilt = Vector3.Zero;
            if (ControllerPeer == 0L && !HasRider()) {
                WaterSystem water = WaterSystem.Instance;
                if (water != null && IsInsideTree()) {
                    Transform3D xf = GlobalTransform;
                    float rideLevel = water.WaterLevel - Profile.Draft;
                    // The boat bobs only in water deeper than its draft plus 0.25 m, and only when
                    // its origin is within 0.5 m of the expected ride level.
                    if (water.GetWaterDepth(xf.Origin) > Profile.Draft + 0.25f && Mathf.Abs(xf.Origin.Y - rideLevel) < 0.5) {
                        // Waves are sampled at four points, ±31% of the length along Z and ±36% of
                        // the beam along X, all in the body's frame.
                        float halfLength = Length * 0.31f;
                        float halfBeam = Beam * 0.36f;
                        float bow = water.GetWaveHeight(xf * new Vector3(0f, 0f, -halfLength));
                        float stern = water.GetWaveHeight(xf * new Vector3(0f, 0f, halfLength));
                        float port = water.GetWaveHeight(xf * new Vector3(-halfBeam, 0f, 0f));
                        float starboard = water.GetWaveHeight(xf * new Vector3(halfBeam, 0f, 0f));
                        float mean = (bow + stern + port + starboard) * 0.25f;
                        // The drawn model rises by 85% of the mean wave offset from WaterLevel.
                        lift = new Vector3(0f, (mean - water.WaterLevel) * 0.85f, 0f);
                        // Pitch comes from the bow-stern slope scaled by 0.7, and roll from the
                        // port-starboard slope scaled by 0.35. For example, a bow 0.2 m above the
                        // stern over 3 m gives atan(0.2/3) ≈ 0.067 rad, which becomes 0.047 rad.
                        tilt = new Vector3(Mathf.Atan2(bow - stern, halfLength * 2f) * 0.7f, 0f, Mathf.Atan2(port - starboard, halfBeam * 2f) * 0.35f);
                    }
                }
            }
            // This is frame-rate-independent exponential smoothing with a 0.25 s time constant. At
            // dt 1/60, blend is about 0.064.
            float blend = 1f - Mathf.Exp(-dt * 4f);
            _bob = _bob.Lerp(lift, blend);
            _bobTilt = _bobTilt.Lerp(tilt, blend);
            Basis pose = Basis.FromEuler(_bobTilt, EulerOrder.Yxz) * _wreckList;
            // Only the drawn model moves; the physics body is untouched. The wreck list is applied
            // after the bob tilt, and both are applied on top of the model's rest pose.
            Drawn.Local = new Transform3D(pose * _modelRest.Basis, _modelRest.Origin + _bob);
        }

        /// <summary>
        /// Finds up to 8 fenders named HangingFender_0 onward and stops at the first missing index,
        /// so a gap in the numbering hides every later fender. Clearing first keeps repeat calls
        /// from adding duplicates.
        /// </summary>
        void FindFenders() {
            _fenders.Clear();
            for (int i = 0; i < 8; i++) {
                Node3D node = Part($"HangingFender_{i}");
                if (node == null) {
                    break;
                }
                // Length cycles 0.44, 0.47 and 0.50 m with i % 3. Damping is 3.1 + ((i*7) % 3) *
                // 0.25, giving 3.1, 3.35 and 3.6 for i = 0, 1, 2. The rest basis is stored so
                // swings stay relative to the authored pose.
                _fenders.Add(new HangingFender { Node = node, Rest = node.Basis, Length = 0.44f + i % 3 * 0.03f, Damping = 3.1f + i * 7 % 3 * 0.25f });
            }
        }

        /// Each fender swings as a damped pendulum off its pivot, pushed by the hull's motion,
        /// the airflow and the water when it dips in.
        void PoseFenders(float dt) {
            // A zero frame is skipped because it would divide by dt.
            if (_fenders.Count == 0 || dt <= 0f || !IsInsideTree()) {
                return;
            }
            // dt is capped at 0.05 s, so a frame hitch becomes one bounded integration step
            // instead of a large jump.
            dt = Mathf.Min(dt, 0.05f);
            Basis toModel = Model.GlobalBasis.Inverse();
            // Pivot velocity is smoothed with a 0.04 s time constant before being differentiated
            // into acceleration.
            float smoothing = 1f - Mathf.Exp(-dt / 0.04f);
            foreach (HangingFender fender in _fenders) {
                Vector3 pivot = fender.Node.GlobalPosition;
                // On its first frame a fender only records its pivot and takes the hull's Motion
                // as its velocity. Without this, the first difference would come from an unset
                // previous position.
                if (!fender.Primed) {
                    fender.PrevPivotWorld = pivot;
                    fender.PivotVel = Motion;
                    fender.Primed = true;
                } else {
                    Vector3 rawVelocity = (pivot - fender.PrevPivotWorld) / dt;
                    fender.PrevPivotWorld = pivot;
                    Vector3 velocity = fender.PivotVel.Lerp(rawVelocity, smoothing);
                    Vector3 acceleration = (velocity - fender.PivotVel) / dt;
                    fender.PivotVel = velocity;
                    // 324 is 18 squared, so the pivot acceleration is capped at 18 m/s².
                    if (acceleration.LengthSquared() > 324f) {
                        acceleration = acceleration.Normalized() * 18f;
                    }
                    // Gravity minus the pivot's acceleration is the apparent gravity felt at the
                    // pivot, expressed in model space.
                    Vector3 force = toModel * (Vector3.Down * 9.81f - acceleration);
                    Vector3 localVelocity = toModel * velocity;
                    // Quadratic airflow drag opposes the local velocity, clamped to ±6 along Z and
                    // ±4 along X.
                    force.Z += Mathf.Clamp(-localVelocity.Z * Mathf.Abs(localVelocity.Z) * 0.045f, -6f, 6f);
                    force.X += Mathf.Clamp(-localVelocity.X * Mathf.Abs(localVelocity.X) * 0.03f, -4f, 4f);
                    float damping = fender.Damping;
                    WaterSystem water = WaterSystem.Instance;
                    if (water != null) {
                        // The tip sample sits at a fixed offset in the fender's frame.
                        Vector3 tip = pivot + fender.Node.GlobalBasis * new Vector3(-0.25f, -0.45f, 0f);
                        float submerged = (float)(water.GetWaveHeight(tip) - tip.Y);
                        if (submerged > 0f) {
                            // Wetness ramps from 0 to 1 over 0.35 m of submersion. For example,
                            // 0.175 m gives 0.5, which pushes X by -2.25 and adds 2.5 to the
                            // damping.
                            float wetness = Mathf.Clamp(submerged / 0.35f, 0f, 1f);
                            force.X -= wetness * 4.5f;
                            force.Z += wetness * Mathf.Clamp(-localVelocity.Z * 1.2f, -4f, 4f);
                            damping += wetness * 5f;
                        }
                    }
                    // Each axis uses a pendulum equation: the force component tangent to the
                    // swing, divided by the fender's length, minus damping times angular velocity.
                    float pitchAccel = (float)((-force.Z * Mathf.Cos(fender.Pitch) + force.Y * Mathf.Sin(fender.Pitch)) / fender.Length - damping * fender.VelPitch);
                    float rollAccel = (float)((force.X * Mathf.Cos(fender.Roll) + force.Y * Mathf.Sin(fender.Roll)) / fender.Length - damping * fender.VelRoll);
                    // The velocity is updated and clamped to ±4 rad/s before the angle is
                    // advanced, so the angle moves with the new velocity.
                    fender.VelPitch = Mathf.Clamp(fender.VelPitch + pitchAccel * dt, -4f, 4f);
                    fender.VelRoll = Mathf.Clamp(fender.VelRoll + rollAccel * dt, -4f, 4f);
                    fender.Pitch += fender.VelPitch * dt;
                    fender.Roll += fender.VelRoll * dt;
                    // Roll is held between -0.65 and 0.04. Hitting a limit while still moving
                    // outward reverses the velocity, keeping 25% at the upper limit and 15% at the
                    // lower.
                    if (fender.Roll > 0.04f) {
                        fender.Roll = 0.04f;
                        if (fender.VelRoll > 0f) {
                            fender.VelRoll = -fender.VelRoll * 0.25f;
                        }
                    } else if (fender.Roll < -0.65f) {
                        fender.Roll = -0.65f;
                        if (fender.VelRoll < 0f) {
                            fender.VelRoll = -fender.VelRoll * 0.15f;
                        }
                    }
                    // Pitch is held between -0.65 and LeaveHoldSeconds. Either limit reverses
                    // outward motion at 15%.
                    if (fender.Pitch < -0.65f) {
                        fender.Pitch = -0.65f;
                        if (fender.VelPitch < 0f) {
                            fender.VelPitch = -fender.VelPitch * 0.15f;
                        }
                    } else if (fender.Pitch > LeaveHoldSeconds) {
                        fender.Pitch = LeaveHoldSeconds;
                        if (fender.VelPitch > 0f) {
                            fender.VelPitch = -fender.VelPitch * 0.15f;
                        }
                    }
                    // Roll about Back is applied before pitch about Right, both on top of the rest
                    // basis.
                    fender.Node.Basis = fender.Rest * new Basis(Vector3.Back, fender.Roll) * new Basis(Vector3.Right, fender.Pitch);
                }
            }
        }

        void PresentLights() {
            bool piloted = Pilot != null;
            // The default LightMode counts as off, and a boat with no pilot is always dark apart
            // from its cabin lamps.
            LightMode mode = piloted ? Lights : default;
            // Nav materials glow at 3 and mast materials at 4.2. The search materials glow at 8
            // only in Search mode.
            float glow = mode == default ? 0f : 3f;
            foreach (StandardMaterial3D material in _navMaterials) {
                material.EmissionEnergyMultiplier = glow;
            }
            foreach (StandardMaterial3D material in _mastMaterials) {
                material.EmissionEnergyMultiplier = glow * 1.4f;
            }
            bool searching = mode == LightMode.Search;
            foreach (StandardMaterial3D material in _searchMaterials) {
                material.EmissionEnergyMultiplier = searching ? 8f : 0f;
            }
            if (_searchLamp != null) {
                _searchLamp.Visible = searching;
            }
            // The cabin lamps stay lit for a rider even when nobody pilots the boat.
            bool cabinLit = piloted || HasRider();
            foreach (OmniLight3D lamp in _cabinLamps) {
                lamp.Visible = cabinLit;
            }
        }

        void PresentWater(float dt) {
            // The depth under the keel is sampled four times a second.
            _depthIn -= dt;
            if (_depthIn <= 0f) {
                _depthIn = 0.25f;
                Vector3 position = GlobalPosition;
                WorldRuntime world = WorldRuntime.Current;
                // Depth is measured only when the water surface is above 0.2 m below the boat's
                // origin. It is the origin's height over the terrain, floored at 0. Otherwise it
                // is infinite.
                if (world != null && SurfaceAt(position, out float level) && level > position.Y - 0.2f) {
                    DepthUnderKeel = (float)Mathf.Max(0f, position.Y - world.HeightAt((float)position.X, (float)position.Z));
                } else {
                    DepthUnderKeel = float.PositiveInfinity;
                }
            }
            Vector3 centre = GlobalPosition;
            // The centre counts as wet if the surface is within 5 cm below it. If not, a point at
            // keel height 65% of the waterline half-length aft (+Z) is tried, which can still be
            // wet when the centre isn't.
            bool inWater = SurfaceAt(centre, out float surface) && surface > centre.Y - 0.05f;
            if (!inWater && _hull != null) {
                Vector3 stern = GlobalTransform * new Vector3(0f, _hull.Keel, _waterlineHalf.Y * 0.65f);
                if (SurfaceAt(stern, out float sternSurface) && sternSurface > stern.Y - 0.05f) {
                    inWater = true;
                    surface = sternSurface;
                }
            }
            WaterSystem ocean = WaterSystem.Instance;
            if (inWater && ocean != null) {
                StirWater(ocean, surface, dt);
            } else {
                // Feeding zero lets each spray wind down without being reset. The same zero feed
                // appears in StirWater.
                _bowSprayL?.Feed(0f, default, dt);
                _bowSprayR?.Feed(0f, default, dt);
                if (!Profile.IsWaterjet) {
                    foreach (Motor motor in _motors) {
                        motor.Splash?.Feed(0f, default, dt);
                    }
                }
            }
            // Waterjets are presented whether or not the hull is wet, because their intake check
            // happens per motor. ocean may be null here.
            if (Profile.IsWaterjet) {
                PresentWaterjets(ocean, dt);
            }
        }

        /// The hull's wake and the propellers' churn and splash.
        void StirWater(WaterSystem ocean, float surface, float dt) {
            // A hull can only displace water once _hull is set.
            if (_hull == null) {
                return;
            }
            Vector3 motion = Motion;
            bool running = EngineOn;
            // With the engine off and horizontal-plus-vertical speed under 0.1 m/s (0.01 squared),
            // no wake or churn is added and the sprays are fed zero.
            if (!running && motion.LengthSquared() < 0.01f) {
                _bowSprayL?.Feed(0f, default, dt);
                _bowSprayR?.Feed(0f, default, dt);
                if (!Profile.IsWaterjet) {
                    foreach (Motor motor in _motors) {
                        motor.Splash?.Feed(0f, default, dt);
                    }
                }
                return;
            }
            Transform3D xf = GlobalTransform;
            ulong id = GetInstanceId();
            // Immersion is the surface height above the keel, clamped to 0..2×draft, then divided
            // by the draft. The divisor is floored at 0.05 to avoid dividing by zero. For example,
            // draft 0.4 and immersed 0.2 give 0.5.
            float immersed = (float)Mathf.Clamp(surface - (xf.Origin.Y + _hull.Keel), 0f, _draft * 2f);
            float immersion = Mathf.Clamp(immersed / Mathf.Max(_draft, 0.05f), 0f, 1f);
            // The wake's half-length grows from LeaveHoldSeconds times the waterline half-length
            // up to the full half-length as immersion goes from 0 to 1.
            float halfSpan = (float)(_waterlineHalf.Y * Mathf.Lerp(LeaveHoldSeconds, 1f, immersion));
            float shift = (float)(Mathf.Clamp(ForwardSpeed / 6f, -1f, 1f) * _waterlineHalf.Y * 0.15f);
            // Adding (half − halfSpan) keeps the aft end of the footprint fixed while the forward
            // end retracts. The shift moves the footprint aft (+Z) with forward speed, reaching
            // 15% of the half-length at 6 m/s; at 3 m/s it is 7.5%.
            Vector3 hullCentre = xf * new Vector3(_waterlineCentre.X, 0f, _waterlineCentre.Y + (_waterlineHalf.Y - halfSpan) + shift);
            float horizSpeed = (float)new Vector2(motion.X, motion.Z).Length();
            // The wake strength comes from mass, draft, immersion and horizontal speed. The hull
            // footprint passed on is 90% of the wake span by 85% of the waterline half-beam.
            WaterDisplacement.BoatWake wake = WaterDisplacement.ForBoat((float)Mass, _draft, immersed, horizSpeed);
            ocean.AddHull(id, hullCentre, -xf.Basis.Z, motion, halfSpan * 0.9f, (float)(_waterlineHalf.X * 0.85f), wake.Depth, wake.Foam, wake.Push);
            PresentChineSpray(horizSpeed, immersion, dt);
            // Waterjet boats stop here; their nozzle splash and churn come from PresentWaterjets.
            if (Profile.IsWaterjet) {
                return;
            }
            float throttle = Mathf.Abs(Lever);
            // This uses the same yaw-then-tilt mount as PoseControls, so the churn point follows
            // the drawn propeller.
            Basis mount = new Basis(Vector3.Up, _motorYaw) * new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));
            for (int i = 0; i < _motors.Length; i++) {
                Motor motor = _motors[i];
                // A prop gives no splash or churn unless the engine runs and its Wet value is at
                // least 0.2.
                if (!running || motor.Wet < 0.2f) {
                    motor.Splash?.Feed(0f, default, dt);
                } else {
                    Vector3 prop = xf * (motor.Pivot + mount * motor.PropOffset);
                    WaterSpray splash = motor.Splash;
                    if (splash != null) {
                        // The splash sits on the water surface at the prop, or at the prop's own
                        // height when no surface is found there.
                        float splashY = (float)(SurfaceAt(prop, out float level) ? level : prop.Y);
                        splash.GlobalPosition = new Vector3(prop.X, splashY, prop.Z);
                        // Splash strength reaches full at about 71% throttle (1/1.4), scaled by
                        // how wet the motor is.
                        splash.Feed(Mathf.Clamp(throttle * 1.4f, 0f, 1f) * motor.Wet, new Color(0.88f, 0.94f, 0.97f, 1f), dt);
                    }
                    float speed = Mathf.Abs(ForwardSpeed);
                    float foam = (0.25f + throttle * 2.2f) * wake.ChurnFoamScale;
                    float radius = (LeaveHoldSeconds + speed * 0.045f) * wake.ChurnRadiusScale;
                    float turbulence = (0.6f + throttle * 2.5f + speed * 0.08f) * wake.ChurnTurbulenceScale * motor.Wet;
                    // The boat's instance id is XORed with the constant times (i + 1), a per-motor
                    // key for this churn. Multiplication binds before XOR.
                    ocean.AddChurn(id ^ 11400714819323198485ul * (ulong)(i + 1), prop, motion, radius, foam * motor.Wet, turbulence);
                }
            }
        }

        /// Spray thrown off both chines near the bow once the boat is up to speed.
        void PresentChineSpray(float horizSpeed, float immersion, float dt) {
            if (_bowSprayL == null || _bowSprayR == null || _hull == null) {
                return;
            }
            // Spray fades in smoothly between 3.5 and 18 m/s of horizontal speed. It needs more
            // than 0.02 of that ramp and more than 5% immersion.
            float speedFrac = Mathf.SmoothStep(3.5f, 18f, horizSpeed);
            if (speedFrac <= 0.02f || immersion <= 0.05f) {
                _bowSprayL.Feed(0f, default, dt);
                _bowSprayR.Feed(0f, default, dt);
                return;
            }
            // The drawn model's transform is used, so the chine points ride with the bob and wreck
            // list.
            Transform3D drawnXf = Model.GlobalTransform;
            Color sea = WaterSplashFX.SeaHue();
            // The spray tint is near-white moved 26% toward the current sea hue.
            Color tint = new Color(Mathf.Lerp(0.88f, sea.R, 0.26f), Mathf.Lerp(0.95f, sea.G, 0.26f), Mathf.Lerp(0.98f, sea.B, 0.26f), 1f);
            // The spray point sits 45% of the half-length forward of the waterline centre at low
            // speed and moves aft to 10% at full speed. Sideways it sits at 92% of the half-beam.
            float chineZ = (float)(_waterlineCentre.Y - _waterlineHalf.Y * Mathf.Lerp(0.45f, 0.1f, speedFrac));
            float chineX = (float)(_waterlineHalf.X * 0.92f);
            float chineY = _hull.Keel + _draft * LeaveHoldSeconds;
            UpdateOneChineSpray(_bowSprayL, drawnXf, new Vector3(-chineX, chineY, chineZ), -1f, horizSpeed, speedFrac, tint, dt);
            UpdateOneChineSpray(_bowSprayR, drawnXf, new Vector3(chineX, chineY, chineZ), 1f, horizSpeed, speedFrac, tint, dt);
        }

        void UpdateOneChineSpray(WaterSpray spray, Transform3D drawnXf, Vector3 localChine, float sideSign, float horizSpeed, float speedFrac, Color tint, float dt) {
            Vector3 chine = drawnXf * localChine;
            // A chine more than 0.45 m above the surface, or with no surface under it, gives no
            // spray.
            if (!SurfaceAt(chine, out float surface) || chine.Y > surface + 0.45f) {
                spray.Feed(0f, tint, dt);
                return;
            }
            // Strength runs from 0 at 0.45 m above the surface to 1 at 0.2 m below it. For
            // example, 0.2 m above gives 0.25/0.65 ≈ 0.38.
            float depth = Mathf.Clamp((float)((surface + 0.45f - chine.Y) / 0.65f), 0f, 1f);
            spray.GlobalPosition = new Vector3(chine.X, surface + 0.06f, chine.Z);
            spray.GlobalBasis = Basis.Identity;
            // The spray is thrown outward on its side, upward and aft. Launch speeds grow with
            // boat speed; at 10 m/s they range from 3.2 to 6.2.
            Vector3 direction = (drawnXf.Basis.X * (sideSign * 0.82f) + Vector3.Up * 0.42f + drawnXf.Basis.Z * 0.36f).Normalized();
            spray.Direction = direction;
            spray.InitialVelocityMin = 1.6f + horizSpeed * 0.16f;
            spray.InitialVelocityMax = 3.2f + horizSpeed * 0.3f;
            spray.Feed(speedFrac * depth * 0.9f, tint, dt);
        }

        /// The water jets: plume, spray and droplets at the nozzle, splash and churn where the
        /// jet lands, and fires under it suppressed.
        void PresentWaterjets(WaterSystem ocean, float dt) {
            Transform3D drawnXf = Model.GlobalTransform;
            // The jets are powered only when the engine is on and the record has "engines".
            bool powered = EngineOn && Record.Has("engines");
            float lever = Lever;
            float speed = Mathf.Abs(ForwardSpeed);
            // Full thrust is floored at 1 so the drive ratio never divides by zero.
            float fullThrust = Mathf.Max(Profile.ThrustPerMotor * _motors.Length, 1f);
            // A simulating boat reads its actual thrust as a fraction of full, allowing up to
            // 1.15. Other instances use the lever's magnitude.
            float drive = IsSimulating ? Mathf.Clamp(Mathf.Abs(_thrust) / fullThrust, 0f, 1.15f) : Mathf.Abs(lever);
            Basis yaw = new Basis(Vector3.Up, _motorYaw);
            ulong id = GetInstanceId();
            Color sea = WaterSplashFX.SeaHue();
            WaterSpray.TintDroplets(sea);
            Vector3 jetTint = new Vector3(Mathf.Lerp(0.28f, sea.R, 0.65f), Mathf.Lerp(0.56f, sea.G, 0.65f), Mathf.Lerp(0.64f, sea.B, 0.65f));
            Color foamTint = new Color(Mathf.Lerp(0.88f, sea.R, 0.24f), Mathf.Lerp(0.95f, sea.G, 0.24f), Mathf.Lerp(0.98f, sea.B, 0.24f), 1f);
            // The churn scales assume the hull is immersed to its full draft.
            WaterDisplacement.BoatWake wake = WaterDisplacement.ForBoat((float)Mass, _draft, _draft, speed);
            for (int i = 0; i < _motors.Length; i++) {
                Motor motor = _motors[i];
                Vector3 intake = drawnXf * motor.IntakeLocal;
                float wetness = SurfaceAt(intake, out float intakeSurface) ? WaterjetPlume.IntakeWetness(intakeSurface, (float)intake.Y) : 0f;
                if (!IsSimulating) {
                    // Instances that aren't simulating take the motor's Wet value from this intake
                    // sample, and StirWater reads it.
                    motor.Wet = wetness;
                }
                motor.JetPrime = WaterjetPlume.StepPrime(motor.JetPrime, wetness, dt);
                WaterjetPlume.State jet = WaterjetPlume.ComputeState(powered, lever, drive, motor.JetPrime);
                // Below 0.01 flow, the plume is hidden, droplets stop and both sprays are fed
                // zero.
                if (jet.Flow <= 0.01f) {
                    if (motor.JetPlume != null) {
                        motor.JetPlume.Visible = false;
                    }
                    if (motor.JetDroplets != null) {
                        motor.JetDroplets.Emitting = false;
                    }
                    motor.JetSpray?.Feed(0f, foamTint, dt);
                    motor.Splash?.Feed(0f, foamTint, dt);
                } else {
                    // The nozzle sits JetNozzleDistance along the motor's yawed +Z, aft of the
                    // pivot. When reversing, the jet points down and forward; otherwise it points
                    // straight aft.
                    Vector3 nozzle = motor.Pivot + yaw * new Vector3(0f, 0f, Profile.JetNozzleDistance);
                    Vector3 localDirection = jet.Reversing ? (yaw * new Vector3(0f, -0.78f, -0.62f)).Normalized() : yaw * Vector3.Back;
                    Vector3 nozzleWorld = drawnXf * nozzle;
                    Vector3 direction = (drawnXf.Basis * localDirection).Normalized();
                    // The probe, ahead along the jet by 45% of its reach capped at 3 m, decides
                    // whether the jet lands on water or follows a free arc under 9.81 m/s²
                    // gravity.
                    Vector3 probe = nozzleWorld + direction * Mathf.Min(jet.Reach * 0.45f, 3f);
                    bool overWater = SurfaceAt(probe, out float waterY);
                    Vector3 hit = overWater
                        ? WaterjetPlume.SurfaceHitPoint(nozzleWorld, direction, jet.JetSpeed, jet.Reach, waterY, out _)
                        : WaterjetPlume.ArcPoint(nozzleWorld, direction, jet.JetSpeed, jet.Reach, 9.81f);
                    // Over water the plume runs to the hit point plus LeaveHoldSeconds, clamped to
                    // 0.6..reach. Otherwise it uses the full reach.
                    float jetLength = overWater ? Mathf.Clamp((float)nozzleWorld.DistanceTo(hit) + LeaveHoldSeconds, 0.6f, jet.Reach) : jet.Reach;
                    MeshInstance3D plume = motor.JetPlume;
                    if (plume != null) {
                        ShaderMaterial material = motor.JetMaterial;
                        if (material != null) {
                            // A near-vertical jet uses Forward as its up vector, because LookingAt
                            // needs an up vector that isn't parallel to the look direction.
                            Vector3 up = Mathf.Abs(localDirection.Y) > 0.95f ? Vector3.Forward : Vector3.Up;
                            // Looking at -localDirection points the plume's +Z along the jet.
                            Basis plumeBasis = Basis.LookingAt(-localDirection, up);
                            plume.Transform = new Transform3D(plumeBasis, nozzle);
                            Basis plumeWorld = drawnXf.Basis * plumeBasis;
                            // Gravity is expressed in the plume's own frame so the shader can bend
                            // the stream.
                            Vector3 gravityLocal = plumeWorld.Inverse() * (Vector3.Down * 9.81f);
                            material.SetShaderParameter(ParamJetFlow, jet.Flow);
                            material.SetShaderParameter(ParamJetSpeed, jet.JetSpeed);
                            material.SetShaderParameter(ParamJetLength, jetLength);
                            material.SetShaderParameter(ParamJetRadius, Profile.JetNozzleRadius * jet.RadiusScale);
                            material.SetShaderParameter(ParamGravityLocal, gravityLocal);
                            material.SetShaderParameter(ParamSeaTint, jetTint);
                            plume.Visible = true;
                        }
                    }
                    WaterSpray jetSpray = motor.JetSpray;
                    if (jetSpray != null) {
                        jetSpray.GlobalPosition = nozzleWorld;
                        jetSpray.GlobalBasis = Basis.Identity;
                        jetSpray.Direction = direction;
                        jetSpray.InitialVelocityMin = jet.JetSpeed * 0.35f;
                        jetSpray.InitialVelocityMax = jet.JetSpeed * 0.62f;
                        jetSpray.Feed(Mathf.Clamp(jet.Flow * 0.85f, 0f, 1f), foamTint, dt);
                    }
                    CpuParticles3D droplets = motor.JetDroplets;
                    if (droplets != null) {
                        droplets.GlobalPosition = nozzleWorld;
                        // The identity basis leaves the world-space Direction unrotated by the
                        // emitter's orientation.
                        droplets.GlobalBasis = Basis.Identity;
                        droplets.Direction = direction;
                        droplets.InitialVelocityMin = jet.JetSpeed * 0.52f;
                        droplets.InitialVelocityMax = jet.JetSpeed * 0.88f;
                        // Droplets emit only above 0.12 flow and while the node is visible.
                        droplets.Emitting = jet.Flow > 0.12f && IsVisibleInTree();
                    }
                    if (jet.Flow > 0.2f) {
                        FireField fire = FireField.Current;
                        if (fire != null) {
                            // The suppression cooldown counts down only while flow exceeds 0.2 and
                            // a fire field exists. When it expires, a 4.5 m request at 72% of the
                            // flow goes out, at most every 0.28 s.
                            motor.JetSuppressCooldown -= dt;
                            if (motor.JetSuppressCooldown <= 0f) {
                                motor.JetSuppressCooldown = 0.28f;
                                fire.RequestSuppress(hit, 4.5f, jet.Flow * 0.72f, 0f);
                            }
                        }
                    }
                    // The splash and churn appear only when the jet lands within 0.25 m above the
                    // water it was probed over.
                    if (overWater && hit.Y <= waterY + 0.25f) {
                        WaterSpray splash = motor.Splash;
                        if (splash != null) {
                            splash.GlobalPosition = new Vector3(hit.X, waterY, hit.Z);
                            splash.GlobalBasis = Basis.Identity;
                            splash.Direction = (direction * 0.55f + Vector3.Up * 0.85f).Normalized();
                            splash.InitialVelocityMin = 1.4f + jet.Flow * 2f;
                            splash.InitialVelocityMax = 2.8f + jet.Flow * 4.5f;
                            splash.Feed(Mathf.Clamp(jet.Flow * 1.05f, 0f, 1f), foamTint, dt);
                        }
                        if (ocean != null) {
                            float foam = (0.45f + jet.Flow * 2.8f) * wake.ChurnFoamScale;
                            float radius = (0.65f + speed * 0.048f) * wake.ChurnRadiusScale;
                            float turbulence = (0.9f + jet.Flow * 3f + speed * 0.08f) * wake.ChurnTurbulenceScale;
                            // This uses the same per-motor key as the propeller churn in
                            // StirWater, which returns before that churn on waterjet boats.
                            ocean.AddChurn(id ^ 11400714819323198485ul * (ulong)(i + 1), hit, Motion, radius, foam, turbulence);
                            motor.JetRippleCooldown -= dt;
                            // The ripple cooldown counts down only while the jet lands on water.
                            // Ripples need more than 0.25 flow, and they repeat faster as flow
                            // rises, from 0.28 s down to 0.14 s.
                            if (jet.Flow > 0.25f && motor.JetRippleCooldown <= 0f) {
                                motor.JetRippleCooldown = Mathf.Lerp(0.28f, 0.14f, jet.Flow);
                                ocean.RegisterSplash(hit, WaterDisplacement.ForImpact(jet.JetSpeed * 0.25f, 180f * jet.Flow, LeaveHoldSeconds + jet.Flow * 0.45f));
                            }
                        }
                    } else {
                        motor.Splash?.Feed(0f, foamTint, dt);
                    }
                }
            }
        }

        /// The drawn steering wheel's angle (radians) for a steer fraction in -1..1.
        public static float SteeringWheelAngle(float steerFraction) {
            // The fraction is negated, clamped to -1..1 and scaled by MaxSteeringWheelDegrees. For
            // example, if that were 90, a steer of 0.5 would give -45°, about -0.785 rad.
            return Mathf.Clamp(-steerFraction, -1f, 1f) * Mathf.DegToRad(MaxSteeringWheelDegrees);
        }
    }
}
