using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A boat on a reservoir. The RigidBody floats: the hull is sampled against the water
/// surface, and the <see cref="BoatHull"/> force set is stepped at the physics tick.
/// </summary>
public sealed partial class Boat : Vehicle
{
    void BuildSpray()
    {
        for (int i = 0; i < _motors.Length; i++)
        {
            Motor m = _motors[i];
            // Spray thrown up at each prop.
            WaterSpray splash = WaterSpray.CreateMist("PropSplash_" + m.Name, FlagVentilating,
                0.72f, Profile.IsWaterjet ? 0.92f : 0.72f, 0.34f);
            splash.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
            splash.EmissionSphereRadius = Profile.IsWaterjet ? 0.24f : 0.16f;
            splash.Direction = new Vector3(0f, 1f, 0.5f);
            splash.Spread = 24f;
            splash.InitialVelocityMin = 1.4f;
            splash.InitialVelocityMax = Profile.IsWaterjet ? 4.2f : 3.0f;
            splash.Gravity = new Vector3(0f, -9.2f, 0f);
            splash.DampingMin = 0.5f;
            splash.DampingMax = 1.2f;
            AddChild(splash);
            m.Splash = splash;

            if (Profile.IsWaterjet)
            {
                // Each motor's plume material is created with a different value: 0, 1.73 and so
                // on.
                ShaderMaterial jetMaterial = WaterjetPlume.CreateMaterial(i * 1.73f);
                MeshInstance3D plume = new()
                {
                    Name = "JetPlume_" + m.Name,
                    Mesh = WaterjetPlume.UnitTubeMesh(),
                    MaterialOverride = jetMaterial,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                    Visible = false,
                };
                // Plumes are children of the model, and the sprays are children of the body.
                Model.AddChild(plume);
                m.JetPlume = plume;
                m.JetMaterial = jetMaterial;

                // Mist around the jet column.
                WaterSpray jetSpray = WaterSpray.CreateMist("JetSpray_" + m.Name, 28,
                    0.38f, 0.42f, 0.28f);
                jetSpray.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                jetSpray.EmissionSphereRadius = Profile.JetNozzleRadius * 0.75f;
                jetSpray.Direction = Vector3.Back;
                jetSpray.Spread = 9f;
                jetSpray.InitialVelocityMin = 5f;
                jetSpray.InitialVelocityMax = 12f;
                jetSpray.Gravity = new Vector3(0f, -9.81f, 0f);
                jetSpray.DampingMin = 0.4f;
                jetSpray.DampingMax = 1.0f;
                AddChild(jetSpray);
                m.JetSpray = jetSpray;

                CpuParticles3D droplets = WaterSpray.CreateDroplets("JetDroplets_" + m.Name,
                    48, 0.48f);
                droplets.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                droplets.EmissionSphereRadius = Profile.JetNozzleRadius * 0.7f;
                droplets.Direction = Vector3.Back;
                droplets.Spread = 8.5f;
                droplets.InitialVelocityMin = 8f;
                droplets.InitialVelocityMax = 18f;
                AddChild(droplets);
                m.JetDroplets = droplets;
            }
        }
        float chinePuff = Profile.IsWaterjet ? 0.88f : 0.65f;
        _bowSprayL = CreateChineSpray("BowSpray_L", chinePuff);
        _bowSprayR = CreateChineSpray("BowSpray_R", chinePuff);
        AddChild(_bowSprayL);
        AddChild(_bowSprayR);
    }

    static WaterSpray CreateChineSpray(string name, float puffSize)
    {
        WaterSpray s = WaterSpray.CreateMist(name, 28, 0.48f, puffSize, 0.28f);
        s.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
        s.EmissionSphereRadius = puffSize * 0.2f;
        s.Spread = 18f;
        s.Gravity = new Vector3(0f, -9.81f, 0f);
        s.DampingMin = 0.55f;
        s.DampingMax = 1.3f;
        return s;
    }

    public override void ApplyRecord()
    {
        ApplyMounts();
        bool hullIntact  = Record.Has("hull");
        bool enginesIntact = Record.Has("engines");
        bool helmIntact  = Record.Has("helm");

        Show("HullDamage", !hullIntact);
        // Fender, screen and rails follow the hull panels they are bolted to.
        foreach (string part in new[] { "Fender", "Windscreen", "WindscreenFrame", "Rails" })
        {
            Show(part, hullIntact);
        }
        Show(Profile.MotorNode + "_L", enginesIntact);
        Show(Profile.MotorNode + "_R", enginesIntact);
        foreach (string part in new[] { "SteeringWheel", "Throttle", "Screens", "MastLight",
                                        "SearchLight" })
        {
            Show(part, helmIntact);
        }
        // A holed hull sits wrong in the water as well as looking it.
        _wreckList = hullIntact ? Basis.Identity
            : Basis.FromEuler(new Vector3(Mathf.DegToRad(1.5f), 0f, Mathf.DegToRad(-6f)),
                              EulerOrder.Yxz);

        // An unrepaired boat cannot keep an engine running or a start in progress.
        if (!Record.IsRepaired)
        {
            _engineOn = false;
            _startTimer = 0f;
        }
    }

    void Show(string name, bool visible)
    {
        if (Part(name) is Node3D n)
        {
            n.Visible = visible;
        }
    }

    public override void ToggleEngine()
    {
        // A second press during cranking cancels the start.
        if (_engineOn || _startTimer > 0f)
        {
            _engineOn = false;
            _startTimer = 0f;
            return;
        }
        if (!Record.IsRepaired)
        {
            Field?.Tell(Pilot, "It will not start until it is repaired.");
            return;
        }
        if (Record.Fuel <= 0f)
        {
            Field?.Tell(Pilot, "The tank is dry.");
            return;
        }
        if (!IntakeClear)
        {
            Field?.Tell(Pilot, "The motors are under water.");
            return;
        }
        _startTimer = 1.2f;
    }

    protected override bool MustHoldToLeave(Seat seat)
    {
        // Stepping off a boat that is making way is its own accident otherwise.
        return Motion.Length() > 3.0;
    }

    protected override void RiderKeys(Seat seat)
    {
        if (!seat.IsHelm)
        {
            return;
        }
        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine")))
        {
            ToggleEngine();
        }
        // The else stops a jump press and a throttle press in the same frame from toggling the
        // anchor twice.
        if (Input.IsActionJustPressed(Interned.Name("jump")))
        {
            ToggleAnchor();
        }
        else if (_anchored && VehicleInput.ThrottleJustPressed)
        {
            // Pushing the lever to go is how one gets the hook up again.
            ToggleAnchor();
        }
        // A throttle or brake press starts a stopped engine. When anchored, the same press also
        // weighs the anchor.
        if (!_engineOn && _startTimer <= 0f && Record.IsRepaired && Record.Fuel > 0f
            && (VehicleInput.ThrottleJustPressed || VehicleInput.BrakeJustPressed))
        {
            ToggleEngine();
        }
        if (Input.IsActionJustPressed(Interned.Name("vehicle_lights"))
            || Input.IsActionJustPressed(Interned.Name("flashlight")))
        {
            _lights = _lights switch
            {
                LightMode.Off => LightMode.Running,
                LightMode.Running => LightMode.Search,
                _ => LightMode.Off,
            };
        }
    }

    protected override void DrownEngine()
    {
        _engineOn = false;
        _startTimer = 0f;
    }

    protected override void OnSeatChanged(Seat seat)
    {
        if (seat.IsHelm)
        {
            // Taking the helm turns on the running lights, and leaving it turns every light off.
            _lights = seat.Occupant == null ? LightMode.Off : LightMode.Running;
        }
    }

    internal override void OnControlChanged()
    {
        _restTimer = 0f;
        _lever = 0f;
        bool simulating = IsSimulating;
        // This runs only on the step the hull starts being simulated again. The anchor state comes
        // from the record and is laid half a swing radius ahead.
        if (simulating && !_wasSimulating)
        {
            // Still holding where it was let go while it was not simulated.
            _anchored = Record.Anchored;
            if (_anchored)
            {
                _anchorAt = AnchorSpot(GlobalTransform, 0.5f);
            }
        }
        _wasSimulating = simulating;
        // _anchored stays live when the helm drives off — the hook is still down in
        // the lake, and only ToggleAnchor() lifts it.
    }

    void ToggleAnchor()
    {
        if (_anchored)
        {
            _anchored = false;
            Field?.Tell(Pilot, "Anchor weighed.");
            return;
        }
        // The same limit applies to bot pilots, who ask only under 1.5 m/s.
        if (Mathf.Abs(ForwardSpeed) > AnchorDropSpeed)
        {
            Field?.Tell(Pilot, "Too fast to let the anchor go.");
            return;
        }
        Transform3D xf = GlobalTransform;
        Vector3 bow = xf * _stemHead;
        if (!SurfaceAt(bow, out float surface) || WorldRuntime.Current == null)
        {
            Field?.Tell(Pilot, "There is no water under the bow.");
            return;
        }
        Vector3 spot = AnchorSpot(xf, 0f);
        float depth = (float)(surface - spot.Y);
        // Depth is measured from the surface at the bow down to the bottom 1 m ahead.
        if (depth > AnchorMaxDepth)
        {
            Field?.Tell(Pilot, $"The rode does not reach the bottom: {depth:0} m of water.");
            return;
        }
        _anchorAt = spot;
        _anchored = true;
        WaterSystem.Instance?.RegisterRipple(
            new Vector3(bow.X, surface, bow.Z), 1f);
        // Over ground higher than the surface, the depth is shown as 0 rather than negative.
        Field?.Tell(Pilot, $"Anchor down in {Mathf.Max(depth, 0f):0} m of water.");
    }

    /// <summary>
    /// Where an anchor lets go: the bottom a short way ahead of the bow.
    /// <paramref name="share"/> is how much of the swing radius to lay out ahead,
    /// for a hook already on the bottom.
    /// </summary>
    Vector3 AnchorSpot(Transform3D xf, float share)
    {
        Vector3 bow = xf * _stemHead;
        Vector3 ahead = -xf.Basis.Z;
        ahead.Y = 0f;
        // When the bow points straight up or down there is no horizontal heading, so world forward
        // is used.
        ahead = ahead.LengthSquared() > 1e-4f ? ahead.Normalized() : Vector3.Forward;
        WorldRuntime world = WorldRuntime.Current;
        // With no world loaded, the bottom is taken as 5 m below the bow.
        float under = (float)(world?.HeightAt((float)bow.X, (float)bow.Z) ?? bow.Y - 5.0);
        // With share 0 the hook goes 1 m ahead of the bow. With share 0.5 and 5 m of water, the
        // swing radius is 10 and the spot is 6 m ahead, so a restored hook starts inside the free
        // circle and exerts no pull at once.
        Vector3 spot = bow + ahead * (1f + SwingRadius((float)(bow.Y - under)) * share);
        spot.Y = world?.HeightAt((float)spot.X, (float)spot.Z) ?? under;
        return spot;
    }

    /// <summary>
    /// Horizontal reach of the rode for a given depth at the bow: twice the depth,
    /// never under four metres.
    /// </summary>
    static float SwingRadius(float depth) => Mathf.Max(depth * 2f, 4f);

    /// <summary>
    /// The hook. While it is taut on the rode its point does not move, and a bow blown
    /// past the free swing circle is hauled back in by a force along the rode —
    /// including the part of its drift that is swinging it away — with the point
    /// dragged along if there is not enough rode in it to hold.
    /// </summary>
    void StepAnchor(float dt, Transform3D xf, Vector3 com)
    {
        if (!_anchored)
        {
            return;
        }
        Vector3 bow = xf * _stemHead;
        Vector3 drift = new(bow.X - _anchorAt.X, 0.0f, bow.Z - _anchorAt.Z);
        float spread = (float)drift.Length();
        float free = SwingRadius((float)(bow.Y - _anchorAt.Y));
        if (spread <= free)
        {
            return;
        }
        Vector3 outward = drift / spread;
        // This is the velocity of the bow point itself, including what the hull's spin adds there.
        Vector3 velocity = LinearVelocity + AngularVelocity.Cross(bow - com);
        float stretch = (float)velocity.Dot(outward);
        // Pull grows with how far the bow is past the free circle and with how fast it is moving
        // away. For 1000 kg, 2 m past and not moving out, that is 3000 N, under the 4414.5 N that
        // the bottom holds at 0.45 × 9.81 × 1000.
        float tension = (float)(Mass * (1.5 * (spread - free)
                                        + 1.5 * Mathf.Max(stretch, 0f)));
        // The bottom holds up to 0.45 of the craft's weight.
        float holdingPower = (float)(Mass * 9.81 * 0.45);
        if (tension > holdingPower)
        {
            tension = holdingPower;
            // Too much pull for the holding power: the point is dragged along behind.
            Vector3 run = outward * (Mathf.Max(stretch, 0.2f) * dt);
            _anchorAt.X += run.X;
            _anchorAt.Z += run.Z;
        }
        ApplyForce(-outward * tension, bow - xf.Origin);
    }

    void BuildRode()
    {
        // TopLevel lets the rope be placed in world space, free of the boat's transform.
        _rode = new MeshInstance3D
        {
            Name = "Rode", TopLevel = true, Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Mesh = new CylinderMesh
            {
                TopRadius = 0.012f, BottomRadius = 0.012f, Height = 1f,
                RadialSegments = 5, Rings = 1, CapTop = false, CapBottom = false,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.36f, 0.33f, 0.27f), Roughness = 0.9f,
            },
        };
        AddChild(_rode);
    }

    /// <summary>
    /// The laid rode, from the bow roller to the bottom. The point it ends at is the one
    /// the simulation is bending to; while the hull is not simulated the hook is shown
    /// a short way ahead of the bow, on the bottom.
    /// </summary>
    void PresentAnchor()
    {
        if (_rode == null)
        {
            return;
        }
        bool visible = Anchored && IsInsideTree();
        _rode.Visible = visible;
        if (!visible)
        {
            return;
        }
        // _stemHead is in body space. Undoing the model's rest transform and applying its current
        // global transform puts the top of the rope on the drawn bow.
        Vector3 bow = Model.GlobalTransform * (_modelRest.AffineInverse() * _stemHead);
        Vector3 bottom;
        if (IsSimulating)
        {
            bottom = _anchorAt;
        }
        else
        {
            // Between visits the hook is shown ahead of the bow, at the depth the world
            // gives there.
            Vector3 ahead = -GlobalBasis.Z;
            ahead.Y = 0f;
            ahead = ahead.LengthSquared() > 1e-4f ? ahead.Normalized() : Vector3.Forward;
            // Away from simulation the shown depth is held to 1..8 m, and is 4 m when no world is
            // loaded.
            float depth = (float)(WorldRuntime.Current is WorldRuntime world
                ? Mathf.Clamp(bow.Y - world.HeightAt((float)bow.X, (float)bow.Z), 1.0, 8.0) : 4.0);
            bottom = bow + ahead * depth * 1.2f + Vector3.Down * depth;
        }
        Vector3 run = bottom - bow;
        float length = (float)run.Length();
        // A rope this short would give a degenerate basis, so it is hidden instead.
        if (length < 0.05f)
        {
            _rode.Visible = false;
            return;
        }
        Vector3 axis = run / length;
        // A reference axis nearly parallel to the rope would make the cross product vanish.
        Vector3 ref1 = Mathf.Abs(axis.Dot(Vector3.Right)) < 0.9f ? Vector3.Right : Vector3.Forward;
        Vector3 side = ref1.Cross(axis).Normalized();
        Vector3 face = side.Cross(axis);
        // The cylinder is 1 m tall along Y and centred, so scaling the Y column by the length and
        // placing it at the midpoint spans bow to bottom. The unit side and face columns keep the
        // radius.
        _rode.GlobalTransform = new Transform3D(new Basis(side, axis * length, face), bow + run * 0.5f);
    }

    // --- Driving. ------------------------------------------------------------

    void ReadInput(float dt)
    {
        PlayerController player = Pilot;
        bool local = player != null && player == LocalPlayer
                     && player.InputEnabled && !player.IsDead;
        float demand = 0f, steer = 0f;
        if (local)
        {
            demand = LeverDemand(VehicleInput.Throttle, VehicleInput.Brake);
            steer = VehicleInput.Steer;
        }
        else if (IsBotPiloted && ControlSource is { } drive)
        {
            if (drive.WantEngineOn && !_engineOn && _startTimer <= 0f
                && Record.IsRepaired && Record.Fuel > 0f)
            {
                ToggleEngine();
            }
            demand = LeverDemand(drive.Throttle, drive.Brake);
            steer = Mathf.Clamp(drive.Steer, -1f, 1f);
            // Any throttle or brake over 0.05 from a bot lifts the anchor.
            if (_anchored && (drive.Throttle > 0.05f || drive.Brake > 0.05f))
            {
                ToggleAnchor();
            }
            else if (!_anchored && drive.Handbrake && Mathf.Abs(ForwardSpeed) < 1.5f)
            {
                ToggleAnchor();
            }
        }
        _leverTarget = demand;
        // The lever moves toward its demand at LeverRate per second.
        _lever = Mathf.MoveToward(_lever, demand, Profile.LeverRate * dt);
        _steerInput = steer;
    }

    /// <summary>Lever demand from the shared pedals: throttle ahead, brake astern.</summary>
    internal static float LeverDemand(float ahead, float astern)
    {
        return Mathf.Clamp(ahead - astern, -1f, 1f);
    }

    void StepEngine(float dt)
    {
        if (_startTimer > 0f)
        {
            _startTimer -= dt;
            // While cranking, rpm climbs toward 350. It becomes idle only when the 1.2 s start set
            // by ToggleEngine has run out.
            _rpm = Mathf.MoveToward(_rpm, 350f, 900f * dt);
            if (_startTimer <= 0f)
            {
                _engineOn = true;
                _rpm = Profile.IdleRpm;
            }
        }

        if (_engineOn)
        {
            if (!Record.IsRepaired || Record.Fuel <= 0f)
            {
                _engineOn = false;
                Field?.Tell(Pilot, Record.Fuel <= 0f ? "Out of fuel." : "The motors have died.");
            }
        }
        // This keys on Pilot alone. A rider in another seat does not keep the motors running.
        if (Pilot == null && (_engineOn || _startTimer > 0f))
        {
            // Nobody at the helm: the motors stop.
            _engineOn = false;
            _startTimer = 0f;
        }
        if (!_engineOn)
        {
            // With the engine off, the lever returns to neutral.
            _lever = Mathf.MoveToward(_lever, 0f, Profile.LeverRate * dt);
            _rpm = Mathf.MoveToward(_rpm, _startTimer > 0f ? 350f : 0f, 2500f * dt);
            return;
        }

        // Load: thrust demanded, how wet the props are, and the speed already made.
        float loadShare = (_motors[0].Wet + _motors[1].Wet) * 0.5f;
        float demand = Mathf.Abs(_lever);
        // With idle 800, max 5800 and full lever, this gives 4900 rpm at rest and 5800 rpm at the
        // pitch speed.
        float rigRpm = Profile.IdleRpm
                     + (Profile.MaxRpm - Profile.IdleRpm) * demand
                       * (0.82f + 0.18f * Mathf.Clamp(Mathf.Abs(ForwardSpeed)
                                                          / Profile.PitchSpeed, 0f, 1f));
        // Props out of the water run toward an unloaded target of up to 1.04 × max, already
        // reached at 0.625 lever. Wetness blends from that target to the loaded one.
        float target = Mathf.Lerp(Profile.IdleRpm + (Profile.MaxRpm * 1.04f - Profile.IdleRpm)
                                                     * Mathf.Min(1f, demand * 1.6f),
                                  rigRpm, loadShare);
        _rpm = Mathf.MoveToward(_rpm, target, (target > _rpm ? 3200f : 2400f) * dt);

        float fuelFlow = (Profile.FuelIdle + Profile.FuelFull * Mathf.Pow(demand, 1.5f))
                         * HelmSkillFactor("fuelBurn");
        // The fuel rates are per minute. Once Fuel is 0, the next step stops the engine with "Out
        // of fuel".
        Record.Fuel = Mathf.Max(0f, Record.Fuel - fuelFlow * dt / 60f);
    }

    void StepSteering(float dt)
    {
        // Speed-compensated steering: full lock at rest, easing to the high-speed lock
        // as the craft gathers way.
        float speed = Mathf.Abs(ForwardSpeed);
        // With a 30° lock at rest, a 10° high-speed lock and a 10 m/s falloff, the lock is 20° at
        // 5 m/s. The Max keeps a zero falloff from dividing by zero.
        float lockDeg = Mathf.Lerp(Profile.MaxSteerDegrees, Profile.HighSpeedSteerDegrees,
                                   Mathf.Clamp(speed / Mathf.Max(Profile.SteerFalloffSpeed, 0.1f),
                                               0f, 1f));
        float targetAngle = -_steerInput * Mathf.DegToRad(lockDeg);
        _motorYaw = Mathf.MoveToward(_motorYaw, targetAngle,
                                     Mathf.DegToRad(Profile.SteerRate) * HelmSkillFactor("steerRate") * dt);

        bool up = !_engineOn && _startTimer <= 0f;
        float want = up ? 1f : 0f;
        // The motors come down in 1 s and go up in 2.5 s. They are up only when the engine is off
        // and not cranking.
        _tilt = Mathf.MoveToward(_tilt, want, dt / (want < _tilt ? 1f : 2.5f));
    }

    /// <summary>
    /// One physics step: input and engine, the <see cref="BoatHull"/> force set against
    /// the sampled depths, the planing hump, low-speed drag, roll damping and chine lift,
    /// then steering, flooding, motors, anchor and coming to rest.
    /// </summary>
    protected override void Simulate(float dt)
    {
        if (dt <= 0f)
        {
            return;
        }
        Transform3D xf = GlobalTransform;
        Vector3 com = xf * CenterOfMass;

        // Input comes before the engine so the lever it moves is this step's.
        ReadInput(dt);
        StepEngine(dt);
        ulong traceAt = Trace ? Time.GetTicksUsec() : 0UL;

        Vector3 flow = Vector3.Zero;
        bool water = SampleDepths(xf);
        InWater = water;
        if (water && _hull != null)
        {
            // The water's own flow at the hull.
            flow = WaterFlowAt(xf.Origin);
            BoatHull.Load load = _hull.Solve(xf, com, LinearVelocity, AngularVelocity, _depths,
                                             flow, in _water, _restWetted, (float)Mass, dt);
            ApplyCentralForce(load.Force);
            ApplyTorque(load.Torque);
            _immersion = load.Immersion;
            _load = load;
            ThrowSlamSpray(in load, dt, LinearVelocity);
            ApplyHump(flow, load.Immersion);

            // A low-speed drag through the water, fading out by 3 m/s.
            Vector3 throughWater = LinearVelocity - flow;
            Vector3 flatWater = throughWater;
            flatWater.Y = 0f;
            // The factor is 1 at rest, 0.5 at 1.5 m/s and 0 from 3 m/s on.
            float slowInWater = (float)Mathf.Clamp(1.0 - flatWater.Length() / 3.0, 0.0, 1.0);
            ApplyCentralForce(-flatWater * (Mass * Profile.SlowDrag * slowInWater
                                            * Mathf.Clamp(load.Immersion, 0f, 1f)));

            // Roll response to the wetted area: a narrow wetted band lowers the roll
            // damping, the full band at rest gives all of it.
            Vector3 forward = -xf.Basis.Z;
            // A wetted area half the rest value halves the roll damping. It never drops below a
            // quarter.
            float rollScale = Mathf.Clamp(load.WettedArea / Mathf.Max(_restWetted, 0.1f),
                                          0.25f, 1.0f);
            ApplyTorque(-forward * ((float)AngularVelocity.Dot(forward)
                                    * Profile.RollDamping * rollScale));
            ApplyTorque(ChineLiftTorque(xf.Basis, LinearVelocity - flow,
                                        load.Immersion, Profile.ChineLift));
        }
        else
        {
            _immersion = 0f;
        }

        // Speed is measured through the water, not over the ground. ReadInput and StepEngine above
        // still see the previous step's value.
        ForwardSpeed = (float)(LinearVelocity - flow).Dot(-xf.Basis.Z);

        StepSteering(dt);
        StepFlooding(dt, xf);
        StepMotors(xf, com, flow);
        StepAnchor(dt, xf, com);
        StepRest(dt, flow);

        if (Trace)
        {
            _traceIn -= dt;
            if (_traceIn <= 0f)
            {
                _traceIn = TraceEvery;
                Vector3 euler = xf.Basis.GetEuler(EulerOrder.Yxz);
                // Keel height against the water surface: the first thing to look at when
                // a hull is wrong.
                float keelSurface = SurfaceAt(xf.Origin, out float keelSur)
                    ? keelSur - (float)xf.Origin.Y : float.NaN;
                GD.Print($"[boat] pos={GlobalPosition.Snapped(Vector3.One * 0.01f)} "
                    + $"v={ForwardSpeed:0.0} m/s ({ForwardSpeed * 1.944f:0} kn) "
                    + $"side={(LinearVelocity - flow).Dot(xf.Basis.X):0.0} trim={Mathf.RadToDeg(euler.X):0.0} heel={Mathf.RadToDeg(euler.Z):0.0} "
                    + $"yawrate={Mathf.RadToDeg(AngularVelocity.Y):0} keel={keelSurface:0.00} immersion={_immersion:0.00} "
                    + $"lever={_lever:0.00} rpm={_rpm:0} thrust={_thrust:0} wet={_motors[0].Wet:0.0}/{_motors[1].Wet:0.0} "
                    + $"steer={Mathf.RadToDeg(_motorYaw):0} tilt={_tilt:0.00} flooded={Flooded:0.00} eng={_engineOn} "
                    + $"solve={(Time.GetTicksUsec() - traceAt) / 1000.0:0.00}ms");
                Vector3 back = -xf.Basis.Z;
                GD.Print($"[boat]   drag N: dynamic={-_load.Dynamic.Dot(back):0} "
                    + $"static={-_load.Static.Dot(back):0} friction={-_load.Friction.Dot(back):0} "
                    + $"damping={-_load.Damping.Dot(back):0} hump={_humpForce:0} | "
                    + $"lift N: dynamic={_load.Dynamic.Y:0} "
                    + $"static={_load.Static.Y:0} damping={_load.Damping.Y:0} weight={Mass * 9.81:0} "
                    + $"wetted={_load.WettedArea:0.0}m2");
            }
        }

        // The fraction is measured against the full lock at rest, so at speed, where the lock
        // eases off, it never reaches ±1. The clamp keeps the packed byte in 1..255.
        int steerByte = Mathf.Clamp(Mathf.RoundToInt(SteerFractionLocal() * 127f), -127, 127) + 128;
        int leverByte = Mathf.Clamp(Mathf.RoundToInt(_lever * 127f), -127, 127) + 128;
        bool ventilating = _engineOn && Mathf.Abs(_lever) > 0.2f
                           && _motors[0].Wet + _motors[1].Wet < 1f;
        Rpm = _rpm / Profile.MaxRpm;
        Throttle = Mathf.Abs(_lever);
        // Written every step, so the anchor survives the craft being unloaded.
        Record.Anchored = _anchored;       // part of the record, and not only while loaded
        // Bits 0 to 4 are fixed flags, and the steer and lever bytes sit in bits 8 to 15 and 16 to
        // 23, so FlagVentilating and FlagAnchored must stay below bit 8. Each byte is offset by
        // 128: a value of -1 packs as 1, 0 as 128 and 1 as 255.
        StateFlags = (_engineOn ? FlagEngineOn : 0)
                   | ((_lights != LightMode.Off) ? FlagRunningLights : 0)
                   | ((_lights == LightMode.Search) ? FlagSearchLight : 0)
                   | (_engineOn && _lever >= FullAheadLever ? FlagBoost : 0)
                   | (_startTimer > 0f ? FlagStarting : 0)
                   | (ventilating ? FlagVentilating : 0)
                   | (_anchored ? FlagAnchored : 0)
                   | (steerByte << SteerShift) | (leverByte << LeverShift);
    }

    /// <summary>
    /// Roll torque from the chines biting when the hull slides sideways through the
    /// water: it grows with both the sideways and the forward speed, and fades in with
    /// immersion up to 0.3.
    /// </summary>
    internal static Vector3 ChineLiftTorque(Basis body, Vector3 throughWater,
                                            float immersion, float chineLift)
    {
        float transverse = (float)throughWater.Dot(body.X);
        float along = Mathf.Abs((float)throughWater.Dot(-body.Z));
        // Immersion 0.15 gives half the chine torque, and 0.3 or more gives all of it.
        float wetted = Mathf.Clamp(immersion / 0.3f, 0f, 1f);
        return body.Z * (chineLift * transverse * along * wetted);
    }

    float SteerFractionLocal() => _motorYaw / Mathf.DegToRad(Profile.MaxSteerDegrees);

    /// <summary>
    /// The planing hump: a Gaussian drag peak around the hump speed, scaled to the
    /// craft's weight and immersion and faded in from rest.
    /// </summary>
    void ApplyHump(Vector3 flow, float immersion)
    {
        Vector3 through = LinearVelocity - flow;
        through.Y = 0f;
        float speed = (float)through.Length();
        // This also keeps the division by speed further down away from zero.
        if (speed < 0.2f || Profile.HumpDrag <= 0f)
        {
            return;
        }
        // The width of the peak is HumpSpeed × LeaveHoldSeconds.
        float band = (speed - Profile.HumpSpeed)
                   / (Profile.HumpSpeed * LeaveHoldSeconds);
        float shaped = Mathf.Exp(-band * band) * Mathf.Clamp(immersion, 0f, 1.2f);
        float wetFan = Mathf.Clamp(speed / Profile.HumpSpeed, 0f, 1f);
        // At the hump speed, with immersion 1, HumpDrag 0.1 and 1000 kg, this is 981 N. Below the
        // hump speed, wetFan squared fades it in.
        _humpForce = (float)(Profile.HumpDrag * Mass * 9.81 * shaped * wetFan * wetFan);
        ApplyCentralForce(-through / speed * _humpForce);
    }

    /// <summary>
    /// The bilge. Water comes in over an awash gunwale and, faster, through a holed or
    /// badly damaged hull; the bilge pump takes it out. The water aboard weighs the
    /// craft down low and aft.
    /// </summary>
    void StepFlooding(float dt, Transform3D xf)
    {
        if (_hull == null)
        {
            return;
        }

        int awash = 0;
        foreach (int g in _gunwale)
        {
            awash += _depths[g] > 0f ? 1 : 0;
        }
        // This is the share of gunwale samples under the surface. An empty gunwale list gives 0
        // and avoids a division by zero. With all of them awash, inflow is 0.35 per second, which
        // fills the boat in under 3 s.
        float coaming = _gunwale.Length > 0 ? (float)awash / _gunwale.Length : 0f;

        float swamp = Mathf.Max(Profile.SwampMass, 1f);
        float inflowKg = coaming * 0.35f;
        if (InWater && (!Record.Has("hull") || Record.Health < 0.25f))
        {
            // 0.4 / 36 ≈ 0.0111 of the swamp mass per second, which is 90 s from dry to full.
            inflowKg += 0.4f / 36f;      // a full hole has the craft awash in 90 seconds
        }
        // Flooded is a 0..1 share of SwampMass, so the pump's rate is divided by that mass. The
        // Max keeps the divisor at least 1.
        float outflowKg = Profile.BilgePump / swamp;
        Flooded = Mathf.Clamp(Flooded + (inflowKg - outflowKg) * dt, 0f, 1f);

        if (Flooded > 0.001f)
        {
            // Water in the bilge sits low and aft and drags the bow down with it.
            Vector3 bilge = xf * (Profile.CentreOfMass * new Vector3(0f, 0.8f, 0.66f));
            // At Flooded 0.5 with an 800 kg swamp mass, this is 3924 N pressing down at the bilge
            // point.
            ApplyForce(Vector3.Down * (Flooded * swamp * 9.81f), bilge - xf.Origin);
        }
    }

    /// <summary>
    /// Each prop is mostly submerged or out entirely, by the column under its blades and
    /// the motor cowls, and thrust goes where the water is.
    /// </summary>
    void StepMotors(Transform3D xf, Vector3 com, Vector3 flow)
    {
        _thrust = 0f;
        bool driving = _engineOn && _tilt < 0.15f;
        Basis rig = new Basis(Vector3.Up, _motorYaw)
                    * new Basis(Vector3.Right, -_tilt * Mathf.DegToRad(Profile.TiltUpDegrees));

        foreach (Motor m in _motors)
        {
            Vector3 pivot = xf * (m.Pivot + rig * m.PropOffset);

            if (Profile.IsWaterjet)
            {
                // How much of the intake is below the water surface.
                Vector3 intakePoint = xf * m.IntakeLocal;
                m.Wet = SurfaceAt(intakePoint, out float intakeSur)
                    ? WaterjetPlume.IntakeWetness(intakeSur, (float)intakePoint.Y)
                    : 0f;
            }
            else
            {
                float depth = SurfaceAt(pivot, out float motorSur)
                    ? motorSur - (float)pivot.Y : -1f;
                // Wetness runs from 0 at the surface to 1 at 0.22 m deep. With no surface, depth
                // is -1, which gives 0.
                m.Wet = Mathf.SmoothStep(0f, 0.22f, depth);
            }

            Vector3 chord = xf.Basis * (rig * Vector3.Forward);   // unit surge thrust direction
            Vector3 water = LinearVelocity + AngularVelocity.Cross(pivot - com) - flow;
            LowerUnit(m, pivot, chord, water, xf);

            if (!driving || Mathf.Abs(_lever) < 0.01f)
            {
                continue;
            }

            // Blade thrust falls off as the speed through the water nears the pitch
            // speed; astern is weaker and fades when already going ahead.
            float along = (float)water.Dot(chord);
            float demand = Mathf.Abs(_lever);
            float pitchLoss = Mathf.Clamp(along / Profile.PitchSpeed, -1f, 1.1f);
            // Ahead at full lever, thrust is 1 at rest, 0.75 at half the pitch speed, 0 at the
            // pitch speed, and down to -0.2 above it. Astern, the factor is 1 at rest, 0 once
            // moving astern at half the pitch speed, and capped at 1.2 when moving ahead.
            float engineered = _lever > 0f
                ? Mathf.Clamp(demand * demand - pitchLoss * Mathf.Abs(pitchLoss),
                              -0.2f * demand, 1.2f)
                : -Profile.AsternFactor * demand * demand
                  * Mathf.Clamp(1f + along / (Profile.PitchSpeed * 0.5f), 0f, 1.2f);
            // Thrust fades linearly to nothing as the tilt reaches 0.15, which is also where
            // driving stops.
            float thrust = Profile.ThrustPerMotor * engineered * m.Wet * (1f - _tilt / 0.15f);
            ApplyForce(chord * thrust, pivot - xf.Origin);
            _thrust += thrust;
        }
    }

    /// <summary>
    /// The submerged lower unit as a fin: side lift to its angle against the flow,
    /// scaled by how wet and how far down the unit is, and falling off past the stall.
    /// </summary>
    void LowerUnit(Motor motor, Vector3 at, Vector3 chord, Vector3 water, Transform3D xf)
    {
        float cavitation = 1f - _tilt;
        // Tilt cuts the fin area by its square, so at half tilt only a quarter of the area works.
        float area = Profile.FinArea * motor.Wet * cavitation * cavitation;
        float speed = (float)water.Length();
        // Below 0.3 m/s the angle of attack is not meaningful, so no lift is produced.
        if (area <= 0f || speed < 0.3f)
        {
            return;
        }

        // Athwartship axis of the unit.
        Vector3 across = xf.Basis.Y.Cross(chord);
        Vector3 athwart = across.Normalized();
        float sideFlow = (float)water.Dot(athwart);
        float fore = (float)Mathf.Abs(water.Dot(chord));
        float alpha = (float)Mathf.Atan2(sideFlow, fore);
        float stall = Mathf.DegToRad(18f);              // then the fin lets go
        // Past 18° the lift falls linearly and stays at no less than 0.35 of the stall value from
        // 36° on.
        float cLift = Mathf.Abs(alpha) <= stall
            ? Profile.FinLiftSlope * alpha
            : Mathf.Sign(alpha) * Profile.FinLiftSlope * stall
              * Mathf.Max(0.35f, 1f - (Mathf.Abs(alpha) - stall) / stall);

        // Q = 0.5 * rho * V^2 * A, with rho = 1025 kg/m^3.
        float lift = 512.5f * speed * speed * area * cLift;
        ApplyForce(-athwart * lift, at - xf.Origin);
    }

    // --- Mooring and floating free. ------------------------------------------

    /// <summary>
    /// Once nobody is aboard and the boat has lain still for a moment, it is handed to
    /// the field to be parked: afloat at its draft below the calm surface, otherwise
    /// where it lies.
    /// </summary>
    void StepRest(float dt, Vector3 flow)
    {
        // Anyone aboard, the motors running or a recent shove keeps it live.
        if (Pilot != null || _engineOn || _startTimer > 0f || RecentlyShoved || HasRider())
        {
            _restTimer = 0f;
            return;
        }
        // Touching anything counts as aground.
        bool grounded = GetContactCount() > 0;
        bool floating = InWater && !grounded && _hull != null;
        Vector3 through = LinearVelocity - flow;
        bool still = floating
            ? new Vector2(through.X, through.Z).Length() < 0.6f && AngularVelocity.Length() < 0.4f
            : LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.10f;
        _restTimer = still ? _restTimer + dt : 0f;
        // A floating hull must lie still for 2.5 s, and a grounded one for 1.5 s.
        if (_restTimer < (floating ? 2.5f : 1.5f))
        {
            return;
        }
        // Negative infinity stops the park from being requested again until something resets the
        // timer.
        _restTimer = float.NegativeInfinity;
        // Afloat on calm water: parked upright at its draft below the surface, keeping
        // its heading. Anywhere else takes the generic park.
        if (floating && CalmSurfaceAt(GlobalPosition, out float surface))
        {
            // Water aboard adds its weight to the displacement that sets the draft.
            float draft = _hull.DraftFor((float)(Mass + Flooded * Profile.SwampMass));
            Vector3 here = GlobalPosition;
            float yaw = VehicleField.YawOf(GlobalBasis.GetRotationQuaternion());
            // Only the heading is kept, and trim and heel are zeroed. The keel offset puts the
            // hull's reference at draft below the calm surface.
            Field?.RequestPark(this, new Vector3(here.X, surface - draft - _hull.Keel,
                                                  here.Z),
                               new Basis(Vector3.Up, yaw).GetRotationQuaternion());
        }
        else
        {
            Field?.RequestPark(this);
        }
    }

    bool HasRider()
    {
        foreach (Seat seat in Seats)
        {
            if (!seat.IsFree)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The body is held to twice the pitch speed and 8 for spin.
    /// </summary>
    protected override float SpeedCeiling => Profile.PitchSpeed * 2f;
    protected override float SpinCeiling => 8f;
}
