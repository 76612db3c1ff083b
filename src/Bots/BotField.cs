/*
 * Drives bot piloting of aircraft, seated mounted-gun fire and speech bubbles on the authority.
 * StepLand picks a destination and calls StepAirVehicleToward, which hands off to the helicopter
 * or jet step. Each of those reads the airframe state, asks the bot's pilot object for a command
 * and writes it into bot.VehicleControl. Headless or coarse-tier bots also have their airframe
 * moved by a simple kinematic integration. ShowBubble plays an emote, displays the bubble locally
 * and sends it by RPC to peers, holding team-only kinds back from other teams under PvP;
 * StepBotBubblesAndPeerCommands ticks per-bot cooldowns and raises periodic bubbles. State carried
 * between calls lives on BotEntry (cooldowns, cached landing zone, goal point) and in
 * _receivedBubbles.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Combat;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
    // Periodic bot bubble cadence (seconds).
    private const float VitalBubbleIntervalSeconds = 12f;
    // Peer nudge cadence (leader -> followers).
    private const float PeerCommandCooldownSeconds = 18f;
    // Inter-bot chat cooldown per speaker.
    private const float ConvoCooldownSeconds = 16f;
    private const float PeerCommandRadius = 28f;
    private const float RationShareRadius = 14f;
    private const float BuildSwingSeconds = 0.55f;
    private const int SpotRays = 4;
    private const double SpotMemorySeconds = 5.0;

    public const float CraftStationRadius = 120f;
    private const ulong CraftRepeatWindowMs = 90_000UL;
    private const int CraftRepeatLimit = 3;
    private const ulong CraftShunMs = 300_000UL;
    public const float CraftCarryFactor = 1.7f;

    public const string NodeName = "Bots";

    private const double SaveInterval = 15.0;
    private const float CoarseStepSeconds = 0.25f;

    private ulong _thinkTick;
    private long _thinkTicks;
    private long _walkTicks;
    private BotDebugDraw _debugDraw;
    private BotStore _store;
    private int _nameCursor;

    private bool _restored;
    private double _slotCheckIn;
    private const float FreeWillReevalSeconds = 8f;
    private const float CalloutMinGapSeconds = 25f;

    public const float StuckRadius = 5f;
    public const float StuckSeconds = 40f;
    public const float GiveUpSeconds = 90f;
    public const float ChatterMetres = 18f;
    public const float EarshotMetres = 60f;
    private int _gatherScansThisTick;
    private const int MaxGatherScansPerTick = 1;

    public const float ChestStance = 1.3f;
    public const float TentStance = 2.0f;
    public const float StationStance = 1.5f;
    private bool _inFreeWillDispatch;

    private const float PsychEvalIntervalSeconds = 0.25f;

    public const float RestHomeRange = 450f;
    public const float FireSeatRadius = 1.7f;

    private const float PanicLookahead = 12f;
    private const float PanicRun = 26f;

    public const float RideDismountMetres = 45f;
    private const float RideRethinkSeconds = 12f;
    private const float RideRestSeconds = 90f;
    private const float RideStallSeconds = 20f;
    private const float RideShunSeconds = 300f;

    /// <summary>
    /// Clears navigation and resets all three pilot controllers before setting the land goal, so
    /// state left from an earlier order does not steer the landing. With a null target,
    /// ActiveGoalPoint becomes null and StepLand chooses the destination itself.
    /// </summary>
    public void SetLand(BotEntry bot, BotWaypoint? target = null)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.VehiclePilot.Reset();
        bot.HeliPilot.Reset();
        bot.JetPilot.Reset();
        bot.Goal = BotGoal.MakeLand(target);
        bot.ActiveGoalPoint = target?.Position;
    }

    // ===================== Flight brains =====================

    private bool StepAirVehicleToward(
        BotEntry bot,
        Vehicle vehicle,
        Vector3 rawDest,
        bool wantLand,
        WorldRuntime? world,
        TerrainField? field,
        float dt)
    {
        // Returns true once the aircraft has arrived: landed when landing, otherwise within a
        // horizontal radius. Any vehicle that is neither helicopter nor jet returns false, so the
        // caller never sees it as arrived.
        if (vehicle is Helicopter heli)
        {
            return StepHelicopterFlight(bot, heli, rawDest, wantLand, world, field, dt);
        }

        if (vehicle is Jet jet)
        {
            return StepJetFlight(bot, jet, rawDest, wantLand, world, field, dt);
        }

        return false;
    }

    // Cache the resolved landing point and only redo the scan when the target moves.
    private bool StepHelicopterFlight(
        BotEntry bot,
        Helicopter heli,
        Vector3 rawDest,
        bool wantLand,
        WorldRuntime? world,
        TerrainField? field,
        float dt)
    {
        Vector3 position = heli.GlobalPosition;
        Basis basis = heli.GlobalBasis.Orthonormalized();
        Vector3 fwd = -basis.Z;
        Vector3 right = basis.X;
        // Without a world, ground is taken as the aircraft's own height, so altitude above ground
        // works out to zero.
        float ground = world != null
            ? world.Surface.Height((float)position.X, (float)position.Z)
            : (float)position.Y;
        // Headless runs use only the terrain difference; otherwise the smaller of the vehicle's
        // reported height and the terrain difference is used, clamped at zero. For example, 12 m
        // reported over a 15 m terrain gap gives 12.
        float altitudeAboveGround = LaunchOptions.Headless
            ? MathF.Max(0f, (float)position.Y - ground)
            : MathF.Min(heli.HeightAboveGround, MathF.Max(0f, (float)position.Y - ground));

        Vector3 lz = rawDest;
        if (wantLand && world != null)
        {
            // The landing-zone search runs only when nothing is cached or the destination has
            // moved more than 10 m (squared distance 100); smaller moves reuse the cached point.
            if (bot.CachedLzOrigin == null || bot.CachedLzOrigin.Value.DistanceSquaredTo(rawDest) > 100.0)
            {
                bot.CachedLzOrigin = rawDest;
                // FindLandingZone receives a terrain height sampler, a rejection predicate, an
                // optional water-depth sampler (null without a terrain field) and a search radius
                // of 80.
                bot.CachedLzPoint = BotAirPilot.FindLandingZone(
                    rawDest,
                    (x, z) => world.Surface.Height(x, z),
                    (float x, float z) => (field == null || !AirfieldSites.OnTarmac(field, x, z, -4f)) && false,
                    field != null
                        ? (System.Func<float, float, float>)((float x, float z) =>
                        {
                            float surface = world.Surface.Height(x, z);
                            // Depth is zero where there is no water; otherwise it is water level
                            // minus surface, floored at zero, so water at 3.5 over ground at 2
                            // gives 1.5.
                            if (!WaterLevel.At(field, x, z, surface, out float water))
                            {
                                return 0f;
                            }

                            return MathF.Max(0f, water - surface);
                        })
                        : null,
                    80f);
            }

            // Falls back to the raw destination when the search found no point.
            lz = bot.CachedLzPoint ?? rawDest;
        }
        else if (world != null)
        {
            // When not landing, the destination is snapped onto the terrain so the goal point sits
            // on the ground.
            lz = new Vector3(rawDest.X, world.Surface.Height((float)rawDest.X, (float)rawDest.Z), rawDest.Z);
        }

        bot.ActiveGoalPoint = lz;

        // Pitch comes from the forward vector's vertical part; the clamp keeps Asin defined if
        // rounding pushes the value past ±1.
        float pitch = MathF.Asin(Math.Clamp((float)fwd.Y, -1f, 1f));
        float roll = heli.RollAngle;
        bool kinematic = LaunchOptions.Headless || bot.Tier == BotSimTier.Coarse;
        // Kinematic bots with fuel and a repaired airframe report full rotor speed to the pilot,
        // because their rotor is not simulated.
        float rpm = kinematic && heli.Record.Fuel > 0f && heli.Record.IsRepaired ? 1f : heli.Rpm;
        BotHeliCommand command = bot.HeliPilot.Step(
            position,
            fwd,
            right,
            heli.LinearVelocity,
            pitch,
            roll,
            altitudeAboveGround,
            rpm,
            heli.HoverCollective,
            ground,
            lz,
            wantLand);

        // The helicopter reads its inputs from bot.VehicleControl; the handbrake is held once the
        // pilot reports landed.
        heli.ControlSource = bot.VehicleControl;
        bot.VehicleControl.Collective = command.Collective;
        bot.VehicleControl.PitchRate = command.PitchRate;
        bot.VehicleControl.RollRate = command.RollRate;
        bot.VehicleControl.YawRate = command.YawRate;
        bot.VehicleControl.Boost = command.Boost;
        bot.VehicleControl.WantEngineOn = command.WantEngineOn;
        bot.VehicleControl.Handbrake = command.Landed;

        // Headless or coarse-tier bots integrate the airframe kinematically.
        if (kinematic && world != null)
        {
            StepKinematicHelicopter(heli, command, lz, ground, dt);
        }

        // When landing, arrival means the pilot reports landed. Otherwise it means being within 28
        // m horizontally, measured from the position at the start of this step.
        if (wantLand)
        {
            return command.Landed;
        }

        return
            new Vector2(
                    (float)(position.X - lz.X),
                    (float)(position.Z - lz.Z))
                .Length() <= 28f;
    }

    /// <summary>
    /// Moves the helicopter directly without physics forces. Without fuel or repair, velocity is
    /// zeroed and it does not move.
    /// </summary>
    private static void StepKinematicHelicopter(
        Helicopter heli,
        BotHeliCommand cmd,
        Vector3 lz,
        float groundBelow,
        float dt)
    {
        if (heli.Record.Fuel <= 0f
            || !heli.Record.IsRepaired)
        {
            heli.LinearVelocity = Vector3.Zero;
            return;
        }

        Vector3 pos = heli.GlobalPosition;
        // Velocity approaches the pilot's desired velocity by at most 14 m/s per second, for
        // example up to 3.5 m/s at dt 0.25.
        Vector3 velocity = heli.LinearVelocity.MoveToward(cmd.DesiredVelocity, 14f * dt);
        Vector3 after = pos + velocity * dt;
        // Keeps 0.12 m of clearance above the ground, cancels downward speed there and stops all
        // motion once landed.
        if (after.Y < groundBelow + 0.12f)
        {
            after.Y = groundBelow + 0.12f;
            if (velocity.Y < 0.0)
            {
                velocity.Y = 0.0f;
            }

            if (cmd.Landed)
            {
                velocity = Vector3.Zero;
            }
        }

        Vector3 nose = -heli.GlobalBasis.Z;
        // Yaw follows the -Z forward convention. Turning toward the landing zone happens only more
        // than 3 m away (squared 9), at no more than 1.35 rad/s.
        float yaw = (float)Mathf.Atan2(-nose.X, -nose.Z);
        Vector2 toLz = new((float)(lz.X - pos.X), (float)(lz.Z - pos.Z));
        if (!cmd.Landed && toLz.LengthSquared() > 9.0)
        {
            // Wrapping the difference into [-π, π] makes the turn go the short way round.
            float desired = (float)Mathf.Wrap(
                (float)Mathf.Atan2(-toLz.X, -toLz.Y) - yaw,
                -Math.PI,
                Math.PI);
            yaw += Mathf.Clamp(desired, -1.35f * dt, 1.35f * dt);
        }

        // Nose-down pitch scales with horizontal speed and saturates at 30 m/s; 15 m/s gives -0.09
        // rad. Roll and angular velocity are always zero.
        float spd = Math.Clamp((float)new Vector2(velocity.X, velocity.Z).Length() / 30f, 0f, 1f);
        float pitch = cmd.Landed ? 0f : -0.18f * spd;
        heli.GlobalTransform = new Transform3D(
            Basis.FromEuler(new Vector3(pitch, yaw, 0f)),
            after);
        heli.LinearVelocity = velocity;
        heli.AngularVelocity = Vector3.Zero;
        // Burns 0.06 fuel per second, never going below zero.
        heli.Record.Fuel = Math.Max(
            0f,
            heli.Record.Fuel - 0.06f * dt);
    }

    private bool StepJetFlight(
        BotEntry bot,
        Jet jet,
        Vector3 rawDest,
        bool wantLand,
        WorldRuntime? world,
        TerrainField? field,
        float dt)
    {
        Vector3 position = jet.GlobalPosition;
        Basis basis = jet.GlobalBasis.Orthonormalized();
        Vector3 fwd = -basis.Z;
        Vector3 right = basis.X;
        float ground = world != null
            ? world.Surface.Height((float)position.X, (float)position.Z)
            : (float)position.Y;
        float altitudeAboveGround = LaunchOptions.Headless
            ? MathF.Max(0f, (float)position.Y - ground)
            : MathF.Min(jet.HeightAboveGround, MathF.Max(0f, (float)position.Y - ground));

        // Landing goal resolves to the nearest airfield.
        AirfieldSite? airfield = null;
        if (wantLand && field != null)
        {
            // A jet landing resolves to the airfield nearest the destination. If there is no field
            // or no airfield, the airfield stays null and the goal point is not updated here.
            if (AirfieldSites.TryNearest(field, (float)rawDest.X, (float)rawDest.Z,
                    out AirfieldSite found, out _))
            {
                airfield = found;
                bot.ActiveGoalPoint = found.Centre;
            }
        }
        else
        {
            // Outside a landing, the goal point is the raw destination, not snapped to terrain as
            // in the helicopter step.
            bot.ActiveGoalPoint = rawDest;
        }

        float pitch = MathF.Asin(Math.Clamp((float)fwd.Y, -1f, 1f));
        float roll = jet.RollAngle;
        bool kinematic = LaunchOptions.Headless || bot.Tier == BotSimTier.Coarse;
        // Kinematic airspeed is the forward part of the velocity, floored at zero so flying
        // backwards reads as 0.
        float airspeed = kinematic
            ? (float)Math.Max(0.0, jet.LinearVelocity.Dot(fwd))
            : jet.ForwardSpeed;
        // Kinematic bots count as taxiing below 1.2 m above ground; physics bots use the wheels'
        // ground contact.
        bool taxi = kinematic
            ? altitudeAboveGround < 1.2f
            : jet.WeightOnWheels;

        // The pilot gets the raw destination plus the resolved airfield, which is null when none
        // was found or the jet is not landing.
        BotJetCommand command = bot.JetPilot.Step(
            position,
            fwd,
            right,
            airspeed,
            pitch,
            roll,
            altitudeAboveGround,
            taxi,
            ground,
            rawDest,
            wantLand,
            airfield,
            dt);

        jet.ControlSource = bot.VehicleControl;
        bot.VehicleControl.Throttle = command.Throttle;
        bot.VehicleControl.PitchRate = command.PitchRate;
        bot.VehicleControl.RollRate = command.RollRate;
        bot.VehicleControl.YawRate = command.YawRate;
        bot.VehicleControl.Boost = command.Boost;
        bot.VehicleControl.FlapsDown = command.FlapsDown;
        bot.VehicleControl.Airbrake = command.Airbrake;
        bot.VehicleControl.Handbrake = command.Landed;
        bot.VehicleControl.WantEngineOn = command.WantEngineOn;

        if (kinematic && world != null)
        {
            // The kinematic step steers to the airfield centre when one was found, else to the raw
            // destination.
            StepKinematicJet(jet, command, airfield?.Centre ?? rawDest, ground, dt);
        }

        if (wantLand)
        {
            return command.Landed;
        }

        // Non-landing arrival uses a 220 m radius, much wider than the helicopter's 28 m.
        return
            new Vector2(
                    position.X - rawDest.X,
                    position.Z - rawDest.Z)
                .Length()
                <= 220f;
    }

    /// <summary>
    /// Moves the jet kinematically toward a target speed and altitude. Without fuel or repair,
    /// velocity is zeroed and nothing moves.
    /// </summary>
    private static void StepKinematicJet(
        Jet jet,
        BotJetCommand cmd,
        Vector3 target,
        float groundBelow,
        float dt)
    {
        if (jet.Record.Fuel <= 0f
            || !jet.Record.IsRepaired)
        {
            jet.LinearVelocity = Vector3.Zero;
            return;
        }

        Vector3 pos = jet.GlobalPosition;
        Vector3 nose = -jet.GlobalBasis.Z;
        float yaw = (float)Mathf.Atan2(-nose.X, -nose.Z);
        float speed = (float)jet.LinearVelocity.Length();
        // Speeds up at 22 m/s² and slows at 28 m/s². For example, 50 toward 80 at dt 0.25 gives
        // 55.5.
        float val = cmd.TargetSpeed >= speed
            ? 22f
            : 28f;
        val = Mathf.MoveToward(speed, cmd.TargetSpeed, val * dt);
        Vector2 toTarget = new(
            (float)(target.X - pos.X), (float)(target.Z - pos.Z));
        // Turns only when more than 5 m from the target (squared 25) and above 15 m/s, at no more
        // than 0.85 rad/s.
        if (!cmd.Landed
            && toTarget.LengthSquared() > 25.0
            && val > 15f)
        {
            float desired = (float)Mathf.Wrap(
                (float)Mathf.Atan2(-toTarget.X, -toTarget.Y) - yaw, -Math.PI, Math.PI);
            yaw += Mathf.Clamp(desired, -0.85f * dt, 0.85f * dt);
        }

        Vector3 heading = new(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        // Climb rate is 0.45 times the altitude error, clamped to -18..24 m/s, with a floor of 0.9
        // m above ground. Being 40 m below target gives 18 m/s; once landed the target is the
        // floor itself.
        float climbRate = Math.Clamp(
            ((cmd.Landed ? groundBelow + 0.9f : MathF.Max(groundBelow + 0.9f, cmd.TargetAltitude)) - (float)pos.Y) * 0.45f,
            -18f,
            24f);
        // During the takeoff roll there is no climb until 66 m/s.
        if (cmd.Phase == BotJetPhase.TakeoffRoll && val < 66f)
        {
            climbRate = 0f;
        }

        Vector3 velocity = heading * val + Vector3.Up * climbRate;
        Vector3 next = pos + velocity * dt;
        // Holds 0.9 m of clearance and cancels any downward speed there.
        if (next.Y < groundBelow + 0.9f)
        {
            next.Y = groundBelow + 0.9f;
            if (velocity.Y < 0.0)
            {
                velocity.Y = 0.0f;
            }
        }

        // Pitch follows the flight-path angle, clamped to -0.25..0.28 rad, and stays flat at 20
        // m/s or less.
        float pitch = val > 20f
            ? Math.Clamp(MathF.Atan2(climbRate, val), -0.25f, 0.28f)
            : 0f;
        jet.GlobalTransform = new Transform3D(
            Basis.FromEuler(new Vector3(pitch, yaw, 0f)),
            next);
        jet.LinearVelocity = velocity;
        jet.AngularVelocity = Vector3.Zero;
        // Burns 0.14 fuel per second, more than twice the helicopter rate, floored at zero.
        jet.Record.Fuel = Math.Max(
            0f,
            jet.Record.Fuel - 0.14f * dt);
    }

    // ===================== Land piloting =====================

    private void StepLand(
        BotEntry bot,
        PlayerController body,
        WorldRuntime? world,
        TerrainField? field,
        float dt)
    {
        // Only a piloted helicopter or jet can land; anything else ends the order.
        Vehicle? vehicle = PilotedVehicleOf(body);
        if (vehicle is not (Helicopter or Jet))
        {
            StopOrder(bot);
            return;
        }

        // The destination is chosen in order: an explicit target; for a jet, the airfield nearest
        // its current position; otherwise the spot where it is now, so it sets down in place.
        Vector3 dest;
        if (bot.Goal.HasExplicitLandTarget)
        {
            dest = bot.Goal.Target.Position;
        }
        else if (
            vehicle is Jet
            && field != null
            && AirfieldSites.TryNearest(
                field,
                (float)vehicle.GlobalPosition.X,
                (float)vehicle.GlobalPosition.Z,
                out AirfieldSite home,
                out _))
        {
            dest = home.Centre;
        }
        else
        {
            dest = vehicle.GlobalPosition;
        }

        // Called every step until landed. Then the bot holds its seat and the order ends.
        if (StepAirVehicleToward(bot, vehicle, dest, true, world, field, dt))
        {
            GD.Print(
                $"[bots] {bot.Session.DisplayName} landed {vehicle.Record.Spec.Name} #{vehicle.VehicleId}");
            HoldSeatedIdle(bot, body);
            StopOrder(bot);
        }
    }

    // A bot in a non-helm seat with a mounted gun tracks, aims and fires it.
    private bool TryStepSeatedGunner(
        BotEntry bot,
        PlayerController body,
        TerrainField? field,
        float dt)
    {
        // Returns false when the bot is not a gunner, so the caller can run other behaviour. True
        // means this method handled the tick, even if it found no target or did not fire.
        Vehicle.Seat? slot = body.CurrentSeat;
        if (slot is not { IsHelm: false })
        {
            return false;
        }

        Vehicle? vehicle = slot.Vehicle;
        if (vehicle == null || !GodotObject.IsInstanceValid(vehicle))
        {
            return false;
        }

        MountedGun? gun = vehicle.GunAt(slot);
        if (gun == null)
        {
            return false;
        }

        // Attack cooldown and recoil bloom decay here while seated; bloom decays at 2.2 per
        // second.
        if (bot.AttackCooldown > 0)
        {
            bot.AttackCooldown = Math.Max(0f, bot.AttackCooldown - dt);
        }

        if (bot.RecoilBloom > 0)
        {
            bot.RecoilBloom = Math.Max(0f, bot.RecoilBloom - dt * 2.2f);
        }

        // With no host, time reads as 0.
        double now = Session.Host?.UptimeSeconds ?? 0;
        int ourOwner = Session.Teams.TeamOf(bot.PeerId);
        if (FindCombatTarget(bot, body, field, ourOwner, now)
            is not { } target)
        {
            bot.CombatTargetLabel = null;
            return true;
        }

        gun.Bore(out Vector3 muzzle, out Vector3 barrelDir);
        // Aims at 55% of the target's height above its position.
        Vector3 aim = target.Position + Vector3.Up * (target.Height * 0.55f);
        Vector3 toAim = aim - muzzle;
        float range = (float)toAim.Length();
        // Skips targets beyond the gun's range (capped at 240) or closer than 1.5 m; the lower
        // bound also keeps the division below well defined.
        if (range > MathF.Min(240f, gun.Spec.Range) || range < 1.5f)
        {
            return true;
        }

        Vector3 dir = toAim / range;
        // Yaw and pitch drive the body's aim pose. The horizontal length is floored so Atan2 stays
        // defined when aiming straight up or down.
        float headYaw = (float)Mathf.Atan2(-dir.X, -dir.Z);
        float horiz = MathF.Max(
            0.001f,
            MathF.Sqrt((float)((dir.X * dir.X) + (dir.Z * dir.Z))));
        float aimPitch = MathF.Atan2((float)dir.Y, horiz);
        body.BotSetAim(true, aimPitch);
        body.ApplyNetworkState(
            body.GlobalPosition,
            headYaw,
            headYaw,
            vehicle.LinearVelocity,
            PlayerController.MovementMedium.Ground,
            true);

        gun.AimAlong(dir, dt);
        bot.CombatTargetLabel = target.Label;
        bot.ActiveGoalPoint = target.Position;

        // The barrel may have moved while aiming; re-read it before firing.
        gun.Bore(out muzzle, out barrelDir);
        // Fires only when the barrel is within about 26° of the aim direction (dot ≥ 0.9) and the
        // gun and bot cooldowns have expired.
        bool aligned = (float)barrelDir.Dot(dir) >= 0.9f;
        if (!gun.Overheated
            && !gun.AtLimit
            && aligned
            && gun.Cooldown <= 0f
            && bot.AttackCooldown <= 0f)
        {
            // The shot is resolved by BotCombat, with the gun's spread widened by 1.4 and the
            // current bloom applied.
            BotShotOutcome shot = BotCombat.EvaluateShot(
                muzzle,
                aim,
                target.Radius,
                (float)target.Velocity.Length(),
                gun.Damage,
                gun.Spec.Range,
                gun.Spec.AimSpread + 1.4f,
                bot.RecoilBloom,
                _rng);
            gun.Fired(gun.Spec.FireInterval);
            // Each shot adds 0.35 bloom (capped at 3.5) and sets the cooldown to the fire interval
            // plus up to 0.04 s of jitter.
            bot.RecoilBloom = Math.Min(3.5f, bot.RecoilBloom + 0.35f);
            bot.AttackCooldown = gun.Spec.FireInterval + (float)(_rng.NextDouble() * 0.04);

            // The shot effect is emitted on both hits and misses; only a hit applies damage.
            body.BotEmitShot(muzzle, shot.ImpactPoint, -shot.AimDirection, shot.Hit ? GunFx.Impact.Flesh : GunFx.Impact.Ground);
            if (shot.Hit)
            {
                ApplyBotAttackHit(bot, target, shot.Damage, shot.Zone,
                    shot.AimDirection * gun.Knockback, PlayerHitKind.Round, now);
            }
        }

        return true;
    }

    /// <summary>
    /// Gives the last bubble kind applied locally for that bot, or None if there has been none.
    /// </summary>
    public BotBubbleKind LastReceivedBubble(long botPeerId)
    {
        return _receivedBubbles.TryGetValue(botPeerId, out BotBubbleKind kind) ? kind : BotBubbleKind.None;
    }

    /// <summary>
    /// Holds one pending reply; a later call overwrites an unflushed one. The delay is at least
    /// 0.15 s, and StepBotBubblesAndPeerCommands flushes it.
    /// </summary>
    public void QueueBubbleReply(BotEntry bot, BotBubbleKind kind, float delaySeconds, float durationSeconds = 3.0f)
    {
        if (kind == BotBubbleKind.None)
        {
            return;
        }

        bot.PendingBubbleKind = kind;
        bot.PendingBubbleDelay = Math.Max(0.15f, delaySeconds);
        bot.PendingBubbleDuration = durationSeconds;
    }

    /// <summary>
    /// Maps a bubble kind to an emote id; 0 means no emote.
    /// </summary>
    public static int EmoteForBubble(BotBubbleKind kind)
    {
        return kind switch
        {
            BotBubbleKind.Follow => 1,
            BotBubbleKind.Danger or BotBubbleKind.Attack => 2,
            BotBubbleKind.Build => 3,
            BotBubbleKind.No => 4,
            BotBubbleKind.Yes => 5,
            _ => 0,
        };
    }

    /// <summary>Local speech bubble + broadcast to peers (authority only).</summary>
    public void ShowBubble(
        BotEntry bot,
        BotBubbleKind kind,
        float durationSeconds = 3.5f,
        bool force = false,
        bool notifyPeers = false)
    {
        if (!Session.IsAuthority || kind == BotBubbleKind.None)
        {
            return;
        }

        // Repeating the same kind within the 2 s cooldown is suppressed unless forced; a different
        // kind still shows.
        if (!force && bot.BubbleCooldown > 0f && bot.LastBubbleKind == kind)
        {
            return;
        }

        bot.LastBubbleKind = kind;
        bot.BubbleCooldown = 2.0f;

        // teamOnly bubbles never bleed across team lines when teams are
        // toggled on; public bubbles still reach everyone.
        bool teamOnly = BotIntelligence.IsTeamOnlyBubble(kind);
        int emoteId = EmoteForBubble(kind);
        // The emote plays only for a live, valid body.
        if (emoteId != 0
            && bot.Body is { IsDead: false } emoteBody
            && GodotObject.IsInstanceValid(emoteBody))
        {
            emoteBody.PlayEmote(emoteId);
        }

        // Local display on the host.
        ApplyBubbleLocally(bot.PeerId, kind, durationSeconds, teamOnly);

        if (NetworkService.Instance.IsOnline)
        {
            int owner = Session.Teams.TeamOf(bot.PeerId);
            foreach (int peer in Multiplayer.GetPeers())
            {
                long id = peer;
                // Non-positive peer ids are skipped.
                if (id <= 0)
                {
                    continue;
                }

                // Team-only bubbles are not sent to peers on other teams under PvP when the bot
                // has a team.
                if (teamOnly && Session.Teams.Rules.IsPvP && owner > 0
                    && Session.Teams.TeamOf(id) != owner)
                {
                    continue;
                }

                RpcId(id,
                    MethodName.ClientShowBotBubble,
                    bot.PeerId,
                    (int)kind,
                    durationSeconds,
                    teamOnly);
            }
        }

        // notifyPeers lets nearby teammate bots react to this bubble.
        if (notifyPeers && bot.Body is { IsDead: false } leaderBody
            && GodotObject.IsInstanceValid(leaderBody))
        {
            DispatchPeerBubbleResponses(bot, leaderBody, kind);
        }
    }

    [Rpc(
        MultiplayerApi.RpcMode.AnyPeer,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ClientShowBotBubble(
        long botPeerId,
        int kindInt,
        float durationSeconds,
        bool teamOnly)
    {
        // Any peer may call this RPC, so unknown kind values are dropped.
        if (!Enum.IsDefined(typeof(BotBubbleKind), kindInt))
        {
            return;
        }

        ApplyBubbleLocally(botPeerId, (BotBubbleKind)kindInt, durationSeconds, teamOnly);
    }

    private void ApplyBubbleLocally(long botPeerId, BotBubbleKind kind,
        float durationSeconds, bool teamOnly)
    {
        long local = NetworkService.Instance.LocalPeerId;
        // The receiving side repeats the team filter, rejecting only when both teams are known and
        // they differ.
        if (teamOnly && Session.Teams.Rules.IsPvP && local > 0L)
        {
            int owner = Session.Teams.TeamOf(botPeerId);
            int mine = Session.Teams.TeamOf(local);
            if (owner > 0 && mine > 0 && owner != mine)
            {
                return;
            }
        }

        // The kind is recorded before the avatar lookup, so LastReceivedBubble updates even when
        // no body is present.
        _receivedBubbles[botPeerId] = kind;
        if (!Session.Bodies.TryGetValue(botPeerId, out Node3D? avatar)
            || avatar is not PlayerController pc
            || !GodotObject.IsInstanceValid(pc))
        {
            return;
        }

        // Creates the bubble view once per avatar and reuses it afterwards.
        BotBubbleView? bubble = pc.GetNodeOrNull<BotBubbleView>("BotBubbleView");
        if (bubble == null)
        {
            bubble = new BotBubbleView { Name = "BotBubbleView" };
            pc.AddChild(bubble);
        }

        bubble.ShowBubble(kind, durationSeconds);
    }

    /// <summary>
    /// Periodic bot-initiated speech - vitals state chatter plus one peer
    /// leader; followers answer per outcome (see DispatchPeerBubbleResponses).
    /// </summary>
    private void StepBotBubblesAndPeerCommands(BotEntry bot, PlayerController body, float dt)
    {
        if (bot.BubbleCooldown > 0f)
        {
            bot.BubbleCooldown = Math.Max(0f, bot.BubbleCooldown - dt);
        }

        if (bot.VitalBubbleTimer > 0f)
        {
            bot.VitalBubbleTimer = Math.Max(0f, bot.VitalBubbleTimer - dt);
        }

        if (bot.PeerOrderCooldown > 0f)
        {
            bot.PeerOrderCooldown = Math.Max(0f, bot.PeerOrderCooldown - dt);
        }

        if (bot.ConvoCooldown > 0f)
        {
            bot.ConvoCooldown = Math.Max(0f, bot.ConvoCooldown - dt);
        }

        // Counts down the queued reply. The flush is forced so it is not suppressed as a repeat of
        // the last bubble.
        if (bot.PendingBubbleKind != BotBubbleKind.None)
        {
            bot.PendingBubbleDelay -= dt;
            if (bot.PendingBubbleDelay <= 0f)
            {
                BotBubbleKind flushKind = bot.PendingBubbleKind;
                float flushDur = bot.PendingBubbleDuration;
                bot.PendingBubbleKind = BotBubbleKind.None;
                ShowBubble(bot, flushKind, flushDur, force: true, notifyPeers: false);
            }
        }

        // About every 12 seconds a live bot voices its most urgent need. Peers are notified only
        // once the conversation cooldown has run out, which then restarts.
        if (bot.VitalBubbleTimer <= 0f)
        {
            bot.VitalBubbleTimer = VitalBubbleIntervalSeconds;
            PlayerVitals? vitals = bot.Vitals;
            if (vitals != null && !vitals.IsDead)
            {
                BotBubbleKind vital = PickVitalBubble(vitals, bot.PsychReaction);
                if (vital != BotBubbleKind.None)
                {
                    bool notify = bot.ConvoCooldown <= 0f;
                    ShowBubble(bot, vital, 3.8f, notifyPeers: notify);
                    if (notify)
                    {
                        bot.ConvoCooldown = ConvoCooldownSeconds;
                    }
                }
            }
        }

        // Only bots intelligent enough, and off peer-order cooldown, try to lead.
        if (!BotIntelligence.CanCommandPeerBots(bot.Intelligence)
            || bot.PeerOrderCooldown > 0f)
        {
            return;
        }

        TryIssuePeerBubbleCommand(bot, body);
    }

    private static BotBubbleKind PickVitalBubble(
        PlayerVitals vitals, BotVitalsReaction psych)
    {
        // Priority runs fear, then bleeding above 0.5, health below 45%, cold, thirst below 30 and
        // hunger below 30; the first match wins.
        if (psych.State is BotPsychState.Panicked or BotPsychState.FrozenShiver)
        {
            return BotBubbleKind.Fear;
        }

        if (vitals.CurrentBleeding > 0.5f)
        {
            return BotBubbleKind.Bleeding;
        }

        if (vitals.MaxHealth > 0f && vitals.CurrentHealth < vitals.MaxHealth * 0.45f)
        {
            return BotBubbleKind.Hurt;
        }

        if (psych.SeekWarmth || vitals.IsFreezing)
        {
            return BotBubbleKind.Cold;
        }

        if (vitals.CurrentThirst < 30f)
        {
            return BotBubbleKind.Thirsty;
        }

        if (vitals.CurrentHunger < 30f)
        {
            return BotBubbleKind.Hungry;
        }

        return BotBubbleKind.None;
    }

    /// <summary>
    /// Leader shouts one coarse intent to its teammates.
    /// </summary>
    private void TryIssuePeerBubbleCommand(BotEntry leader, PlayerController leaderBody)
    {
        // The directive priority is attack when a combat target exists, then defense, then follow.
        BotBubbleKind directive = BotBubbleKind.None;

        if (!string.IsNullOrEmpty(leader.CombatTargetLabel))
        {
            directive = BotBubbleKind.Attack;
        }
        else if (leader.Goal.Kind == BotGoalKind.Guard
                 || leader.FreeWillAction == BotFreeWillAction.DefendCamp)
        {
            directive = BotBubbleKind.Defense;
        }
        else if (leader.Goal.Kind is BotGoalKind.Goto or BotGoalKind.Follow)
        {
            directive = BotBubbleKind.Follow;
        }

        if (directive == BotBubbleKind.None)
        {
            return;
        }

        // Cooldown and bubble apply only when at least one teammate responded; otherwise the
        // leader tries again on a later tick.
        int responded = DispatchPeerBubbleResponses(leader, leaderBody, directive);
        if (responded <= 0)
        {
            return;
        }

        leader.PeerOrderCooldown = PeerCommandCooldownSeconds;
        ShowBubble(leader, directive, 4.0f, force: true, notifyPeers: false);
        GD.Print(
            $"[bots] {leader.Session.DisplayName} (intel {leader.Intelligence:0.00}) signalled {directive} bubble to {responded} teammate bot(s)");
    }
}
