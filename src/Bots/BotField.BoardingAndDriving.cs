/*
 * Moves bots into, around and out of vehicles on behalf of BotField. The public Set* methods clear
 * the navigator and pilot state and install a fresh BotGoal. The per-tick Step methods read that
 * goal, pick and board a vehicle through ResolveTargetVehicle and TryWalkAndBoardVehicle, and then
 * steer it with DriveVehicleToward. DriveVehicleToward plans a ground or water route, adds
 * ray-cast avoidance, writes the result into bot.VehicleControl and makes that the vehicle's
 * ControlSource; air vehicles go to StepAirVehicleToward instead. The goal object is mutated
 * across ticks (VehicleId, PickupStage, RouteIndex), so it carries progress from one call to the
 * next.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
    /// <summary>
    /// Distance in the XZ plane with height ignored; (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
        => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    /// <summary>
    /// Resets the navigator and all three pilots before installing the goal, so no route or pilot
    /// state from a previous order carries over. A vehicleId of 0 lets ResolveTargetVehicle choose
    /// by filter. A negative seatIndex together with wantGunnerSeat makes StepBoard look up a
    /// gunner seat; otherwise the index is passed to boarding unchanged.
    /// </summary>
    public void SetBoard(BotEntry bot, long vehicleId = 0, string vehicleFilter = "", int seatIndex = -1, bool wantGunnerSeat = false)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.HeliPilot.Reset();
        bot.JetPilot.Reset();
        BotGoal goal = BotGoal.MakeBoard(vehicleId, vehicleFilter, seatIndex);
        goal.WantGunnerSeat = wantGunnerSeat;
        bot.Goal = goal;
        // Left null here because TryWalkAndBoardVehicle sets it to the vehicle's position on each
        // tick.
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// Stops the vehicle before disembarking. Only Board, Goto and Route orders end here; drive and
    /// pickup goals stay set, so if the bot ends up on foot their step methods go looking for a
    /// vehicle again.
    /// </summary>
    public bool Disembark(BotEntry bot)
    {
        bot.VehicleControl.Stop(handbrake: true);
        bot.VehiclePilot.Reset();
        bool result = Session.Vehicles.ServerDisembarkBot(bot.PeerId);
        if (bot.Goal.Kind is BotGoalKind.Board or BotGoalKind.Goto or BotGoalKind.Route)
            StopOrder(bot);
        return result;
    }

    public void SetDriveWaypoint(BotEntry bot, BotWaypoint target, float arriveRadius = 8f)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.Goal = BotGoal.MakeDriveWaypoint(target, arriveRadius);
        // Set at once because a waypoint never moves; the live drive modes resolve their point
        // every tick instead.
        bot.ActiveGoalPoint = target.Position;
    }

    /// <summary>
    /// The destination is re-read every tick from the owner's or passenger's GPS target in
    /// ResolveDriveDestination.
    /// </summary>
    public void SetDriveLiveGps(BotEntry bot, long ownerPeerId, string ownerName)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.Goal = BotGoal.MakeDriveLiveGps(ownerPeerId, ownerName);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// The destination is re-read every tick from the live pings in ResolveDriveDestination.
    /// </summary>
    public void SetDriveLivePing(BotEntry bot, long ownerPeerId, string ownerName)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.Goal = BotGoal.MakeDriveLivePing(ownerPeerId, ownerName);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// Starts a pickup; StepPickup then advances the goal's PickupStage until the passenger is
    /// aboard.
    /// </summary>
    public void SetPickup(BotEntry bot, long passengerPeerId, string passengerName, string vehicleFilter = "")
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.Goal = BotGoal.MakePickup(passengerPeerId, passengerName, vehicleFilter);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// Returns a vehicle only when the body sits in a helm seat and the vehicle node is still
    /// valid. Passengers and gunners get null, which every step method treats as "not piloting".
    /// </summary>
    private static Zalteno.Core.Vehicles.Vehicle? PilotedVehicleOf(PlayerController body)
    {
        Zalteno.Core.Vehicles.Vehicle.Seat? seat = body.CurrentSeat;
        if (seat == null || !seat.IsHelm) return null;
        Zalteno.Core.Vehicles.Vehicle vehicle = seat.Vehicle;
        return vehicle != null && GodotObject.IsInstanceValid(vehicle) ? vehicle : null;
    }

    private static bool IsControllableVehicle(Zalteno.Core.Vehicles.Vehicle v) =>
        v is Car || v is Boat || v is Helicopter || v is Jet;

    private static bool IsAirVehicle(Zalteno.Core.Vehicles.Vehicle v) => v is Helicopter || v is Jet;

    /// <summary>
    /// Does nothing unless the bot holds the helm of a car, boat, helicopter or jet. Jets get false
    /// as the second Stop argument; every other kind gets true.
    /// </summary>
    private void HoldSeatedIdle(BotEntry bot, PlayerController body)
    {
        Zalteno.Core.Vehicles.Vehicle? vehicle = PilotedVehicleOf(body);
        if (vehicle == null || !IsControllableVehicle(vehicle)) return;
        vehicle.ControlSource = bot.VehicleControl;
        bot.VehicleControl.Stop(true, vehicle is not Jet);
    }

    private void StepBoard(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
                           IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        BotGoal goal = bot.Goal;
        if (body.IsSeated && (goal.VehicleId == 0
            || body.CurrentSeat?.Vehicle.VehicleId == goal.VehicleId))
        {
            HoldSeatedIdle(bot, body);
            StopOrder(bot);
            return;
        }

        var target = ResolveTargetVehicle(body.GlobalPosition, goal.VehicleId, goal.VehicleFilter, needPassengerSeat: false, needGunnerSeat: goal.WantGunnerSeat);
        if (target == null)
        {
            GD.Print($"[bots] {bot.Session.DisplayName} found no available vehicle to board");
            StopOrder(bot);
            return;
        }

        // A gunner seat is searched only when no explicit seat was given; FindFreeGunnerSeat can
        // still yield -1.
        int seatIndex = goal.VehicleSeatIndex;
        if (goal.WantGunnerSeat && seatIndex < 0)
            seatIndex = FindFreeGunnerSeat(target);
        goal.VehicleId = target.VehicleId;
        // True only on the tick boarding succeeds. If the bot got a controllable helm, it takes
        // control and stops the vehicle the same way HoldSeatedIdle does.
        if (TryWalkAndBoardVehicle(bot, body, target, seatIndex, world, field, camps, activeTeams, dt))
        {
            Zalteno.Core.Vehicles.Vehicle? v = PilotedVehicleOf(body);
            if (v != null && IsControllableVehicle(v))
            {
                v.ControlSource = bot.VehicleControl;
                bot.VehicleControl.Stop(true, v is not Jet);
            }

            GD.Print($"[bots] {bot.Session.DisplayName} boarded {target.Record.Spec.Name} #{target.VehicleId}");
            StopOrder(bot);
        }
    }

    /// <summary>
    /// Works in three phases. A bot seated somewhere other than a controllable helm disembarks
    /// first, and boarding follows on later ticks. A bot on foot picks a vehicle that needs only a
    /// helm and walks to it. A bot at the helm drives toward the resolved destination.
    /// </summary>
    private void StepDrive(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
                           IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        BotGoal goal = bot.Goal;
        Zalteno.Core.Vehicles.Vehicle? vehicle = PilotedVehicleOf(body);
        if (vehicle == null || !IsControllableVehicle(vehicle))
        {
            if (body.IsSeated)
            {
                Session.Vehicles.ServerDisembarkBot(bot.PeerId);
                return;
            }
            var target = ResolveTargetVehicle(body.GlobalPosition, goal.VehicleId, goal.VehicleFilter, needPassengerSeat: false);
            if (target == null)
            {
                GD.Print($"[bots] {bot.Session.DisplayName} has no available vehicle to pilot");
                StopOrder(bot);
                return;
            }
            goal.VehicleId = target.VehicleId;
            TryWalkAndBoardVehicle(bot, body, target, -1, world, field, camps, activeTeams, dt);
            return;
        }

        Vector3? dest = ResolveDriveDestination(bot, vehicle, goal, world);
        // With no destination (no GPS target or ping yet), the vehicle is held and the order stays
        // alive, so the live modes resume once a target appears.
        if (dest == null)
        {
            vehicle.ControlSource = bot.VehicleControl;
            bot.VehicleControl.Stop(true, true);
            bot.ActiveGoalPoint = null;
            return;
        }
        bot.ActiveGoalPoint = dest;

        bool arrived = DriveVehicleToward(bot, vehicle, dest.Value, goal.ArriveRadius, world, field, dt);
        // Only waypoint drives end on arrival; live GPS and ping modes keep following their moving
        // target.
        if (arrived && goal.DriveMode == BotDriveMode.Waypoint)
        {
            GD.Print($"[bots] {bot.Session.DisplayName} arrived driving to {goal.Target.Label}");
            StopOrder(bot);
        }
    }

    /// <summary>
    /// Runs the pickup stages. With no vehicle the stage is AcquireVehicle and a vehicle with a
    /// free passenger seat is required. At the helm the bot drives to the passenger, then switches
    /// to WaitForBoarding. Once the passenger sits in this vehicle, the goal is replaced by a
    /// live-GPS drive that follows that passenger.
    /// </summary>
    private void StepPickup(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
                            IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        BotGoal goal = bot.Goal;
        PlayerSession? passenger = FindPlayerByPeer(goal.ChauffeurPeerId);
        PlayerController? passengerBody = passenger?.Body3D as PlayerController;
        // Ends the pickup when the passenger's session or body is gone, holding the vehicle still
        // if the bot is at a helm.
        if (passengerBody == null || !GodotObject.IsInstanceValid(passengerBody))
        {
            GD.Print($"[bots] {bot.Session.DisplayName} pickup passenger {goal.ChauffeurTargetName} is no longer available");
            HoldSeatedIdle(bot, body);
            StopOrder(bot);
            return;
        }

        var vehicle = PilotedVehicleOf(body);
        if (vehicle == null || !IsControllableVehicle(vehicle))
        {
            goal.PickupStage = BotPickupStage.AcquireVehicle;
            if (body.IsSeated)
            {
                Session.Vehicles.ServerDisembarkBot(bot.PeerId);
                return;
            }
            var target = ResolveTargetVehicle(body.GlobalPosition, goal.VehicleId, goal.VehicleFilter, needPassengerSeat: true);
            if (target == null)
            {
                GD.Print($"[bots] {bot.Session.DisplayName} found no multi-seat vehicle for pickup");
                StopOrder(bot);
                return;
            }
            goal.VehicleId = target.VehicleId;
            TryWalkAndBoardVehicle(bot, body, target, -1, world, field, camps, activeTeams, dt);
            return;
        }

        var passSeat = passengerBody.CurrentSeat;
        if (passSeat != null && passSeat.Vehicle == vehicle)
        {
            GD.Print($"[bots] {passenger!.DisplayName} boarded {bot.Session.DisplayName}'s {vehicle.Record.Spec.Name} #{vehicle.VehicleId}");
            // Replaces the whole pickup goal, so no later stage logic runs for this order.
            SetDriveLiveGps(bot, passenger.PeerId, passenger.DisplayName);
            return;
        }

        Vector3 targetPos = passengerBody.GlobalPosition;
        float dist = vehicle.GlobalPosition.DistanceTo(targetPos);
        bot.ActiveGoalPoint = targetPos;

        if (goal.PickupStage == BotPickupStage.WaitForBoarding)
        {
            // Leaves the wait if the passenger moved away. A car whose passenger walks to 25 m
            // exceeds 22 m and drives again; a helicopter tolerates up to 55 m. The honk is
            // re-armed for the next arrival.
            if (dist > (vehicle is Helicopter ? 55f : 22f))
            {
                goal.PickupStage = BotPickupStage.DriveToPassenger;
                goal.PickupHonked = false;
                return;
            }
            vehicle.ControlSource = bot.VehicleControl;
            bot.VehicleControl.Stop(true, true);
            return;
        }
        // Reached from both AcquireVehicle and DriveToPassenger once the bot holds a controllable
        // helm.
        goal.PickupStage = BotPickupStage.DriveToPassenger;

        // Helicopters are asked to land beside the passenger; other vehicles use the normal arrive
        // radius.
        bool arrived = vehicle is Helicopter
            ? StepAirVehicleToward(bot, vehicle, targetPos, wantLand: true, world, field, dt)
            : DriveVehicleToward(bot, vehicle, targetPos, goal.ArriveRadius, world, field, dt);
        if (arrived)
        {
            goal.PickupStage = BotPickupStage.WaitForBoarding;
            // The honk and its log line fire only once per arrival because PickupHonked stays true
            // until the passenger moves off.
            if (!goal.PickupHonked)
            {
                goal.PickupHonked = true;
                // The sound is skipped in headless runs.
                if (!LaunchOptions.Headless)
                    Zalteno.Core.Audio.Sfx.Play(SfxCue.UiClick, vehicle.GlobalPosition, -2f);
                GD.Print($"[bots] {bot.Session.DisplayName} pulled up in {vehicle.Record.Spec.Name} #{vehicle.VehicleId} for {passenger!.DisplayName} (waiting for boarding)");
            }
        }
    }

    /// <summary>
    /// Returns false, doing nothing, when the bot is not at a controllable helm or the goal is not
    /// Idle, Goto or Route; otherwise it handles the tick and returns true.
    /// </summary>
    private bool TryStepPilotedTravelGoal(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, float dt)
    {
        Zalteno.Core.Vehicles.Vehicle? vehicle = PilotedVehicleOf(body);
        if (vehicle == null || !IsControllableVehicle(vehicle)) return false;
        BotGoal goal = bot.Goal;
        if (goal.Kind == BotGoalKind.Idle)
        {
            HoldSeatedIdle(bot, body);
            return true;
        }
        if (goal.Kind == BotGoalKind.Goto)
        {
            // The arrive radius is raised to at least 7 m for vehicles; a goal radius of 3 becomes
            // 7, while 10 stays 10.
            float arriveRadius = Math.Max(7f, goal.ArriveRadius);
            bot.ActiveGoalPoint = goal.Target.Position;
            if (DriveVehicleToward(bot, vehicle, goal.Target.Position, arriveRadius, world, field, dt))
            {
                GD.Print($"[bots] {bot.Session.DisplayName} drove to {goal.Target.Label}");
                StopOrder(bot);
            }
            return true;
        }
        if (goal.Kind == BotGoalKind.Route)
        {
            if (goal.RoutePoints.Count == 0) { HoldSeatedIdle(bot, body); StopOrder(bot); return true; }
            // The clamp keeps a stale index inside the list; RouteIndex 5 with 3 points drives to
            // index 2.
            int idx = Mathf.Clamp(goal.RouteIndex, 0, goal.RoutePoints.Count - 1);
            var point = goal.RoutePoints[idx];
            bot.ActiveGoalPoint = point.Position;
            // Route points use a fixed 9 m radius. The navigator is cleared on each advance so the
            // next leg is planned fresh.
            if (DriveVehicleToward(bot, vehicle, point.Position, 9f, world, field, dt))
            {
                if (idx + 1 < goal.RoutePoints.Count)
                {
                    goal.RouteIndex = idx + 1;
                    bot.Navigator.Clear();
                }
                else if (goal.RouteLoop)
                {
                    goal.RouteIndex = 0;
                    bot.Navigator.Clear();
                }
                else
                {
                    GD.Print($"[bots] {bot.Session.DisplayName} completed vehicle route");
                    StopOrder(bot);
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports arrival only when the pilot says Arrived and the forward speed is under 1.2 m/s, so
    /// passing the goal at speed does not count. The flag handed to StepAirVehicleToward is true
    /// for helicopters outside Route goals and false for jets and for routes.
    /// </summary>
    private bool DriveVehicleToward(BotEntry bot, Zalteno.Core.Vehicles.Vehicle vehicle, Vector3 dest, float arriveRadius,
                                    WorldRuntime world, TerrainField field, float dt)
    {
        if (IsAirVehicle(vehicle))
        {
            bool hoverAtGoal = vehicle is Helicopter && bot.Goal.Kind != BotGoalKind.Route;
            return StepAirVehicleToward(bot, vehicle, dest, hoverAtGoal, world, field, dt);
        }

        bool isBoat = vehicle is Boat;
        // Boats plan with the Boat travel mode and look 18 m ahead instead of 14 m.
        GpsTravelMode mode = isBoat ? GpsTravelMode.Boat : GpsTravelMode.Car;
        Vector3 pos = vehicle.GlobalPosition;
        var start = new Vector2(pos.X, pos.Z);
        var goal = new Vector2(dest.X, dest.Z);
        bot.Navigator.UpdateRoute(field, start, goal, dt, mode);

        float aheadDist = isBoat ? 18f : 14f;
        Vector2 lookahead = bot.Navigator.LookaheadPoint(start, goal, aheadDist);

        // Godot's forward is the negative basis Z. speed is the signed forward component, so it
        // turns negative while reversing.
        Vector3 forward = -vehicle.GlobalBasis.Z;
        Vector3 right = vehicle.GlobalBasis.X;
        var fwd2 = new Vector2(forward.X, forward.Z);
        var right2 = new Vector2(right.X, right.Z);
        float speed = (float)vehicle.LinearVelocity.Dot(forward);

        BotDriveCommand cmd = bot.VehiclePilot.Step(start, fwd2, right2, speed, lookahead, goal, arriveRadius, isBoat, dt);

        float witsScale = bot.Wits.AvoidScale;
        // Avoidance probes run only for land vehicles that are neither arriving nor reversing,
        // outside headless runs, and only when the bot's AvoidScale exceeds 0.05.
        if (!isBoat && !cmd.Arrived && !cmd.Reversing && !LaunchOptions.Headless && witsScale > 0.05f)
        {
            PhysicsDirectSpaceState3D? space = vehicle.GetWorld3D()?.DirectSpaceState;
            if (space != null)
            {
                var from = vehicle.GlobalPosition + Vector3.Up * 1.15f + forward * 2.2f;
                // The probe grows with speed: 5.5 m plus 0.45 m per m/s, with speed capped at
                // 16 m/s. At 10 m/s the ray reaches 10
                // m.
                float probeLen = 5.5f + Math.Clamp(Math.Abs(speed), 0f, 16f) * 0.45f;
                // The vehicle's own body is excluded, so the rays cannot hit it.
                var blockArr = new Godot.Collections.Array<Rid> { vehicle.GetRid() };
                var frontQuery = PhysicsRayQueryParameters3D.Create(from, from + forward * probeLen,
                    1051342u, blockArr);
                frontQuery.CollideWithAreas = false;
                if (space.IntersectRay(frontQuery).Count > 0)
                {
                    // The side probes point about 44 degrees off the nose (0.69 against 0.72) and
                    // reach 1.5 m further than the front probe.
                    Vector3 left = (forward * 0.72f - right * 0.69f).Normalized();
                    Vector3 rightSide = (forward * 0.72f + right * 0.69f).Normalized();
                    var leftQuery = PhysicsRayQueryParameters3D.Create(from, from + left * (probeLen + 1.5f),
                        1051342u, blockArr);
                    var rightQuery = PhysicsRayQueryParameters3D.Create(from, from + rightSide * (probeLen + 1.5f),
                        1051342u, blockArr);
                    leftQuery.CollideWithAreas = false;
                    rightQuery.CollideWithAreas = false;
                    bool leftBlocked = space.IntersectRay(leftQuery).Count > 0;
                    bool rightBlocked = space.IntersectRay(rightQuery).Count > 0;
                    // Only right blocked gives +0.85, only left blocked gives -0.85, and both or
                    // neither give 0.75. The cue is scaled by AvoidScale capped at 1 and added to
                    // the pilot's steer. For example, steer 0.4, only right blocked and scale 0.5
                    // give 0.825, and throttle drops to 65%.
                    float sideCue = !leftBlocked && rightBlocked ? 0.85f : (leftBlocked && !rightBlocked ? -0.85f : 0.75f);
                    float steer = Mathf.Clamp(cmd.Steer + sideCue * Math.Min(1f, witsScale), -1f, 1f);
                    cmd = cmd with { Steer = steer, Throttle = cmd.Throttle * 0.65f };
                }
            }
        }

        // Control is reassigned every tick, so the bot's inputs take effect even if the source was
        // changed elsewhere.
        vehicle.ControlSource = bot.VehicleControl;
        bot.VehicleControl.Throttle = cmd.Throttle;
        bot.VehicleControl.Brake = cmd.Brake;
        bot.VehicleControl.Steer = cmd.Steer;
        bot.VehicleControl.Handbrake = cmd.Handbrake;
        bot.VehicleControl.WantEngineOn = true;

        // Coarse applies only to coarse-tier bots whose vehicle stands where the world reports no
        // collision, or when world is null. The kinematic step then moves the vehicle directly,
        // replacing physics.
        bool coarse = bot.Tier == BotSimTier.Coarse && (world == null || !world.HasCollisionAt(vehicle.GlobalPosition));
        if ((LaunchOptions.Headless || coarse) && world != null)
            StepKinematicVehicle(vehicle, cmd, lookahead, goal, isBoat, world, field, dt);

        return cmd.Arrived && Math.Abs(speed) < 1.2f;
    }

    /// <summary>
    /// Moves a vehicle without physics. An empty tank or an unrepaired record zeroes velocity and
    /// nothing moves. The vehicle heads for the lookahead point unless it is within 0.5 m (0.25
    /// squared), in which case it heads for the final goal.
    /// </summary>
    private static void StepKinematicVehicle(Zalteno.Core.Vehicles.Vehicle vehicle, BotDriveCommand cmd, Vector2 lookahead,
                                             Vector2 finalGoal, bool isBoat, WorldRuntime world, TerrainField field, float dt)
    {
        if (vehicle.Record.Fuel <= 0f || !vehicle.Record.IsRepaired)
        {
            vehicle.LinearVelocity = Vector3.Zero;
            return;
        }

        Vector3 pos = vehicle.GlobalPosition;
        var here = new Vector2(pos.X, pos.Z);
        Vector2 target = (lookahead - here).LengthSquared() > 0.25f ? lookahead : finalGoal;
        float distGoal = (float)(target - here).Length();

        Vector3 forward = -vehicle.GlobalBasis.Z;
        // The yaw convention matches moveDir below, since a yaw of 0 moves along negative Z.
        float yaw = Mathf.Atan2(-forward.X, -forward.Z);
        float desiredSpeed = cmd.Arrived ? 0f : cmd.TargetSpeed;

        if (!cmd.Arrived && distGoal > 0.25f)
        {
            // Turn rate is capped at 1.75 rad/s for cars and 1.15 rad/s for boats; with dt 0.1 a
            // car turns at most 0.175 rad per tick.
            float stepTurn = isBoat ? 1.15f : 1.75f;
            float wanted = Mathf.Atan2(-(target - here).X, -(target - here).Y);
            // Wrapping picks the short way round: wanted 3.0 with yaw -3.0 gives 6.0, which wraps
            // to about -0.28.
            float dtAngle = (float)Mathf.Wrap(wanted - yaw, -Math.PI, Math.PI);
            yaw += Mathf.Clamp(dtAngle, -stepTurn * dt, stepTurn * dt);
        }

        var vel2 = new Vector2(vehicle.LinearVelocity.X, vehicle.LinearVelocity.Z);
        float currentSpeed = (float)vel2.Length();
        // Speeds up at 5.5 m/s² and slows at 8.5 m/s² toward the magnitude of the target speed.
        float rate = desiredSpeed >= currentSpeed ? 5.5f : 8.5f;
        float nextSpeed = Mathf.MoveToward(currentSpeed, Math.Abs(desiredSpeed), rate * dt);
        Vector3 moveDir = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        Vector3 next = pos + moveDir * nextSpeed * dt;
        float ground = world.Surface.Height(next.X, next.Z);
        // Land vehicles sit 0.45 m above the terrain. Boats ride at the water level where
        // WaterLevel finds water, but never lower than 0.35 m above the ground.
        float y = ground + 0.45f;
        if (isBoat && field != null && WaterLevel.At(field, next.X, next.Z, ground, out float waterY))
            y = Math.Max(ground + 0.35f, waterY);
        next.Y = y;

        vehicle.GlobalTransform = new Transform3D(Basis.FromEuler(new Vector3(0f, yaw, 0f)), next);
        vehicle.LinearVelocity = moveDir * nextSpeed;
        vehicle.AngularVelocity = Vector3.Zero;
        // Drains 0.04 fuel per second while moving faster than 0.5 m/s and a tenth of that
        // otherwise, never going below 0.
        vehicle.Record.Fuel = Math.Max(0f, vehicle.Record.Fuel - 0.04f * dt * (nextSpeed > 0.5f ? 1f : 0.1f));
    }

    /// <summary>
    /// Waypoint mode returns the fixed target. LiveGps follows the GPS of the first passenger
    /// seated in the vehicle, or of the goal's owner when no one is seated. The locally held
    /// GpsTarget is consulted only for peer 1, the server's peer id in Godot multiplayer. LivePing
    /// picks a ping as described below. Any other case returns null.
    /// </summary>
    private Vector3? ResolveDriveDestination(BotEntry bot, Zalteno.Core.Vehicles.Vehicle vehicle, BotGoal goal, WorldRuntime world)
    {
        if (goal.DriveMode == BotDriveMode.Waypoint)
            return goal.Target.Position;

        if (goal.DriveMode == BotDriveMode.LiveGps)
        {
            long passenger = FindPassengerPeer(vehicle);
            long peer = passenger > 0 ? passenger : goal.ChauffeurPeerId;
            PingField? pf = PingField.Current;
            if (pf != null && pf.TryGetGpsTarget(peer, out Vector3 gpsPos, out _))
                return GroundForVehicle(world, gpsPos);
            if (peer == 1)
            {
                Vector3? local = GpsTarget.Target;
                if (local != null)
                    return GroundForVehicle(world, local.Value);
            }
            return null;
        }

        if (goal.DriveMode == BotDriveMode.LivePing)
        {
            PingField? pf = PingField.Current;
            if (pf != null)
            {
                int team = Session.Teams.TeamOf(bot.PeerId);
                long passenger = FindPassengerPeer(vehicle);
                long me = passenger > 0 ? passenger : goal.ChauffeurPeerId;
                PingField.Ping? best = null;
                foreach (PingField.Ping ping in pf.Live)
                {
                    // On team games, pings not shared with the followed peer are skipped. A ping
                    // from that peer wins at once and ends the loop; otherwise the newest ping by
                    // Born is kept.
                    if (team > 0 && !Session.Teams.SharesWith(ping.Peer, me)) continue;
                    if (best == null || ping.Peer == me || ping.Born > best.Born)
                    {
                        best = ping;
                        if (ping.Peer == me) break;
                    }
                }
                if (best != null)
                    return GroundForVehicle(world, new Vector3(best.At.X, vehicle.GlobalPosition.Y, best.At.Y));
            }
        }

        return null;
    }

    /// <summary>
    /// Within BoardReach + 2 m it tries to board. When that fails, the bot walks in to 1.2 m if it
    /// is still farther than 1.6 m; otherwise it gives up, logs the reason and ends the order.
    /// Beyond that range it walks to 75% of the reach. For example, with BoardReach 4, boarding is
    /// tried at 6 m or less and the approach walk aims for 3 m.
    /// </summary>
    private bool TryWalkAndBoardVehicle(BotEntry bot, PlayerController body, Zalteno.Core.Vehicles.Vehicle target,
                                        int seatIndex, WorldRuntime world, TerrainField field,
                                        IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        Vector3 vp = target.GlobalPosition;
        bot.ActiveGoalPoint = vp;
        float dist = body.GlobalPosition.DistanceTo(vp);

        if (dist <= target.BoardReach + 2.0f)
        {
            if (Session.Vehicles.ServerBoardBot(bot.PeerId, target.VehicleId, seatIndex, out string reason))
            {
                bot.Navigator.Clear();
                return true;
            }
            if (dist > 1.6f)
            {
                WalkBotToward(bot, body, vp, 1.2f, world, field, camps, activeTeams, dt);
                return false;
            }
            GD.Print($"[bots] {bot.Session.DisplayName} could not board #{target.VehicleId}: {reason}");
            StopOrder(bot);
            return false;
        }

        WalkBotToward(bot, body, vp, target.BoardReach * 0.75f, world, field, camps, activeTeams, dt);
        return false;
    }

    /// <summary>
    /// A valid explicit id is returned directly, without checking kind, seats or filter. Otherwise
    /// every valid controllable vehicle becomes a candidate and
    /// BotVehicleController.PickBestVehicle chooses one, which is looked up again by id.
    /// </summary>
    private Zalteno.Core.Vehicles.Vehicle? ResolveTargetVehicle(Vector3 from, long explicitId, string filter,
                                                               bool needPassengerSeat, bool needGunnerSeat = false)
    {
        if (explicitId > 0)
        {
            Zalteno.Core.Vehicles.Vehicle? v = Session.Vehicles.FindActive(explicitId);
            if (v != null && GodotObject.IsInstanceValid(v)) return v;
        }

        var candidates = new List<BotVehicleCandidate>();
        foreach (Zalteno.Core.Vehicles.Vehicle vehicle in Session.Vehicles.Vehicles)
        {
            if (!GodotObject.IsInstanceValid(vehicle) || !IsControllableVehicle(vehicle)) continue;
            if (needGunnerSeat)
            {
                int seatIdx = FindFreeGunnerSeat(vehicle);
                if (seatIdx < 0) continue;
                // Gunner candidates are listed with a free helm and one passenger seat, and their
                // fuel is raised to at least 1 before scoring.
                candidates.Add(new BotVehicleCandidate(
                    vehicle.VehicleId, vehicle.Record.Spec.Id, vehicle.Record.Spec.Kind, vehicle.GlobalPosition,
                    vehicle.Record.IsRepaired, Math.Max(1f, vehicle.Record.Fuel), HelmFree: true, FreePassengerSeats: 1));
            }
            else
            {
                bool helmFree = vehicle.HelmSeat is { IsFree: true };
                int freePassengers = 0;
                foreach (Zalteno.Core.Vehicles.Vehicle.Seat s in vehicle.Seats)
                    if (!s.IsHelm && s.IsFree) freePassengers++;
                candidates.Add(new BotVehicleCandidate(
                    vehicle.VehicleId, vehicle.Record.Spec.Id, vehicle.Record.Spec.Kind, vehicle.GlobalPosition,
                    vehicle.Record.IsRepaired, vehicle.Record.Fuel, helmFree, freePassengers));
            }
        }

        BotVehicleCandidate? best = BotVehicleController.PickBestVehicle(candidates, from, filter, needPassengerSeat);
        if (best == null) return null;
        return Session.Vehicles.FindActive(best.Value.Id);
    }

    /// <summary>
    /// Returns the index of the first free non-helm seat, in Seats order, that has a gun; -1 if
    /// none.
    /// </summary>
    private static int FindFreeGunnerSeat(Zalteno.Core.Vehicles.Vehicle vehicle)
    {
        foreach (Zalteno.Core.Vehicles.Vehicle.Seat s in vehicle.Seats)
        {
            if (s.IsHelm || !s.IsFree) continue;
            if (vehicle.GunAt(s) != null) return s.Index;
        }
        return -1;
    }

    /// <summary>
    /// Returns the peer of the first occupied non-helm seat, or 0 when only the helm (or nobody) is
    /// aboard.
    /// </summary>
    private static long FindPassengerPeer(Zalteno.Core.Vehicles.Vehicle vehicle)
    {
        foreach (Zalteno.Core.Vehicles.Vehicle.Seat seat in vehicle.Seats)
        {
            if (seat.IsHelm) continue;
            if (seat.OccupantPeer > 0) return seat.OccupantPeer;
        }
        return 0;
    }

    /// <summary>
    /// Linear scan of the host's players; returns null when there is no host or no match.
    /// </summary>
    private PlayerSession? FindPlayerByPeer(long peerId)
    {
        GameHost? host = Session.Host;
        if (host == null) return null;
        foreach (PlayerSession ps in host.Players)
        {
            if (ps.PeerId == peerId) return ps;
        }
        return null;
    }

    /// <summary>
    /// Snaps the point's height to the terrain surface; with no world the point is returned
    /// unchanged.
    /// </summary>
    private static Vector3 GroundForVehicle(WorldRuntime world, Vector3 pos)
    {
        if (world == null) return pos;
        float gy = world.Surface.Height(pos.X, pos.Z);
        return new Vector3(pos.X, gy, pos.Z);
    }
}
