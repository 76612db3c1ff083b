using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Gen;
using SkyTime = Zalteno.Core.World.Sky.TimeManager;
using TimePhase = Zalteno.Core.World.Sky.TimePhase;

namespace Zalteno.Core.Bots;

// A bot's own needs and comforts: what it carries and where its stores are, where it rests and
// where it runs to, how its nerve holds, and the rides it takes when the walk is long.
public sealed partial class BotField
{
    /// <summary>How far from a bot its camp's stores and chests count as within reach.</summary>
    private const float StoreReach = 120f;

    /// <summary>How far a frightened bot keeps from what frightened it.</summary>
    private const float FleeDistance = 28f;

    /// <summary>Dark out, by the world clock: dusk, night and midnight.</summary>
    private static bool IsNightForBots
        => SkyTime.Instance?.CurrentPhase is TimePhase.Dusk or TimePhase.Night or TimePhase.Midnight;

    /// <summary>How many of each item an inventory holds.</summary>
    private static Dictionary<string, int> Tally(Inventory main)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (main == null) return counts;
        for (int i = 0; i < main.Size; i++)
        {
            ItemStack? stack = main[i];
            if (stack == null || stack.IsEmpty) continue;
            counts[stack.ItemId] = counts.GetValueOrDefault(stack.ItemId) + stack.Count;
        }
        return counts;
    }

    /// <summary>The chests and the camp stores of admitted camps within reach, with what they hold.
    /// A camp store's id is minus its team, as the fetch order reads it.</summary>
    private List<BotRideStore> RideStores(Vector3 from, int team, int activeTeams, IReadOnlyList<CampSite> camps)
    {
        var stores = new List<BotRideStore>();
        if (Session.Buildings is not { } buildings) return stores;
        foreach (var (id, record) in buildings.RecordsById)
        {
            if (!buildings.IsChest(id) || record.Position.DistanceSquaredTo(from) > StoreReach * StoreReach) continue;
            if (buildings.ChestContents(id) is { } chest) stores.Add(new BotRideStore(id, record.Position, Tally(chest)));
        }
        foreach (var camp in camps)
        {
            if (!CampSites.Admits(camp.Team, team, activeTeams) || camp.Centre.DistanceSquaredTo(from) > StoreReach * StoreReach) continue;
            if (buildings.CampStoreContents(camp.Team) is { } store) stores.Add(new BotRideStore(-camp.Team, camp.Centre, Tally(store)));
        }
        return stores;
    }

    /// <summary>Stands where it is, facing <paramref name="facing"/>.</summary>
    private void HoldStill(BotEntry bot, PlayerController body, Vector3 facing, WorldRuntime world, int activeTeams, float dt)
    {
        BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, new Vector2(facing.X, facing.Z)),
            world, Session.Teams.TeamOf(bot.PeerId), activeTeams, dt);
    }

    /// <summary>
    /// A bot's own place by a camp's fire: one of eight seats round it, picked by its peer id so
    /// mates spread out, in camp-local coordinates.
    /// </summary>
    internal static (float X, float Z) CampFireSeat(long peerId)
    {
        float angle = Mathf.Tau * (int)((ulong)peerId % 8UL) / 8f;
        return (CampSites.FireLocalX + Mathf.Cos(angle) * 1.8f, CampSites.FireLocalZ + Mathf.Sin(angle) * 1.8f);
    }

    /// <summary>
    /// Where a hurt bot rests: by the fire of the nearest camp that admits it, on a seat of its own,
    /// or where it stands when no camp is near.
    /// </summary>
    private Vector3 ChooseRestPoint(BotEntry bot, Vector3 pos, WorldRuntime world, IReadOnlyList<CampSite> camps,
        int team, int activeTeams, out Vector3? nightSeat, out Vector3? fire)
    {
        nightSeat = null;
        fire = null;
        if (!TryFindAdmissibleCamp(pos, team, activeTeams, camps, out CampSite camp)
            || camp.Centre.DistanceTo(pos) > 250f)
            return pos;
        var (x, z) = CampFireSeat(bot.PeerId);
        Vector3 seat = camp.ToWorld(x, z);
        if (world != null) seat.Y = world.Surface.Height((float)seat.X, (float)seat.Z);
        nightSeat = seat;
        fire = camp.Fire;
        return seat;
    }

    /// <summary>
    /// Where a bot in danger runs: to an admitting camp within 250 m, else straight away from the
    /// danger, else it stays.
    /// </summary>
    private Vector3 ChooseSafetyPoint(BotEntry bot, Vector3 pos, Vector3? danger, WorldRuntime world,
        IReadOnlyList<CampSite> camps, int team)
    {
        if (TryFindAdmissibleCamp(pos, team, Session.Teams.Rules.Teams, camps, out CampSite camp)
            && camp.Centre.DistanceTo(pos) <= 250f)
            return camp.Centre;
        Vector3? from = danger ?? bot.PsychThreatPos;
        if (from is not { } threat) return pos;
        Vector3 away = pos - threat;
        away.Y = 0f;
        if (away.LengthSquared() < 1e-4f) away = Vector3.Forward;
        Vector3 safe = pos + away.Normalized() * FleeDistance;
        if (world != null) safe.Y = world.HeightAt((float)safe.X, (float)safe.Z);
        return safe;
    }

    /// <summary>
    /// The bot's nerve: twice a second its vitals and the nearest dangerous animal are read into
    /// the psych tracker. A frozen bot stands; one that must flee runs to safety. Answers whether
    /// this took the bot's movement this tick.
    /// </summary>
    private bool StepBotPsychology(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
        IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        Vector3 pos = body.GlobalPosition;
        bot.PsychAccum += dt;
        bot.PsychEvalTimer -= dt;
        if (bot.PsychEvalTimer <= 0f)
        {
            bot.PsychEvalTimer = 0.5f;
            if (bot.Vitals is not { IsDead: false } v)
            {
                bot.PsychReaction = BotVitalsReaction.ComposedDefault;
                bot.PsychAccum = 0f;
                return false;
            }
            bot.PsychThreatPos = null;
            bot.PsychNearestThreat = float.MaxValue;
            if (Session.Animals is { } animals)
            {
                foreach (AnimalRecord animal in animals.Animals)
                {
                    if (animal.IsDead || !(animal.Species.IsHunter || animal.Species.Temperament == Temperament.Aggressive)) continue;
                    float distance = (float)animal.Position.DistanceTo(pos);
                    if (distance >= bot.PsychNearestThreat) continue;
                    bot.PsychNearestThreat = distance;
                    bot.PsychThreatPos = animal.Position;
                }
            }
            bool nearFire = false, nearMate = false;
            foreach (var camp in camps)
                nearFire |= camp.Fire.DistanceTo(pos) < 6f;
            foreach (var mate in _bots.Values)
                nearMate |= mate.PeerId != bot.PeerId && mate.Body is { } other && GodotObject.IsInstanceValid(other)
                    && other.GlobalPosition.DistanceTo(pos) < 12f;
            float stamina = v.MaxStamina > 0f ? v.CurrentStamina / v.MaxStamina : 1f;
            var snap = new BotVitalsSnapshot(
                v.MaxHealth > 0f ? v.CurrentHealth / v.MaxHealth : 1f, stamina,
                CanRun: stamina > 0.15f, CanJog: stamina > 0.05f, StaminaPace: stamina,
                v.CurrentSanity, v.MaxSanity, v.CurrentComfort, v.FeltTemperatureC, v.IsFreezing, v.IsWarmed,
                v.CurrentPain, v.PainSpeedFactor, v.CurrentBleeding, v.CurrentHunger, v.CurrentThirst,
                bot.PsychNearestThreat, nearFire, nearMate, !IsNightForBots);
            bot.PsychReaction = bot.Psych.Evaluate(snap, bot.PsychAccum);
            bot.PsychAccum = 0f;
        }

        BotVitalsReaction reaction = bot.PsychReaction;
        if (reaction.FrozenInPlace)
        {
            HoldStill(bot, body, bot.PsychThreatPos ?? pos, world, activeTeams, dt);
            return true;
        }
        if (reaction.MustFlee && bot.PsychThreatPos is { } danger)
        {
            Vector3 safe = ChooseSafetyPoint(bot, pos, danger, world, camps, Session.Teams.TeamOf(bot.PeerId));
            if (safe.DistanceTo(pos) > 4f)
            {
                bot.ActiveGoalPoint = safe;
                WalkBotToward(bot, body, safe, 3f, world, field, camps, activeTeams, dt);
                return true;
            }
        }
        return false;
    }

    // ---- rides ---------------------------------------------------------------------------------

    /// <summary>
    /// On a long walk, a ready vehicle near enough to save time is taken instead. Answers whether
    /// a ride is under way (the caller then leaves the moving to <see cref="StepRideDrive"/>).
    /// </summary>
    private bool TryRide(BotEntry bot, PlayerController body, Vector3 dest, WorldRuntime world, TerrainField field,
        IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        if (bot.Ride != null) return StepRideDrive(bot, body, world, field, dt, camps, activeTeams);
        if (body.IsSeated || Session.Vehicles == null) return false;
        Vector3 pos = body.GlobalPosition;
        var ready = new List<BotRideCandidate>();
        foreach (Zalteno.Core.Vehicles.Vehicle vehicle in Session.Vehicles.Vehicles)
        {
            if (!GodotObject.IsInstanceValid(vehicle) || !IsControllableVehicle(vehicle) || IsAirVehicle(vehicle)) continue;
            if (!vehicle.Record.IsRepaired || vehicle.Record.Fuel <= 0f || vehicle.HelmSeat is not { IsFree: true }) continue;
            ready.Add(new BotRideCandidate(vehicle.VehicleId, vehicle.GlobalPosition, new Dictionary<string, int>()));
        }
        if (ready.Count == 0) return false;
        BotRideChoice? choice = BotRidePlanner.Choose(bot.Intelligence, pos, dest, ready,
            new Dictionary<string, int>(), Array.Empty<BotRideStore>());
        if (choice is not { } ride) return false;
        bot.Ride = new BotRide { VehicleId = ride.VehicleId, Goal = bot.Goal, Destination = dest, Phase = BotRidePhase.WalkToMarker };
        GD.Print($"[bots] {bot.Session.DisplayName} takes vehicle #{ride.VehicleId} ({ride.Seconds:0} s against {ride.WalkSeconds:0} s on foot)");
        return StepRideDrive(bot, body, world, field, dt, camps, activeTeams);
    }

    /// <summary>
    /// A ride under way: walk to the vehicle and board, drive to where the order goes, get out.
    /// Answers whether the ride took the bot's movement this tick.
    /// </summary>
    private bool StepRideDrive(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, float dt)
        => StepRideDrive(bot, body, world, field, dt, Array.Empty<CampSite>(), Session.Teams.Rules.Teams);

    private bool StepRideDrive(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field, float dt,
        IReadOnlyList<CampSite> camps, int activeTeams)
    {
        if (bot.Ride is not { } ride) return false;
        var vehicle = Session.Vehicles?.FindActive(ride.VehicleId);
        if (!ReferenceEquals(ride.Goal, bot.Goal) || vehicle == null || !GodotObject.IsInstanceValid(vehicle))
        {
            EndRide(bot, body);
            return false;
        }
        if (PilotedVehicleOf(body) != vehicle)
        {
            ride.Phase = BotRidePhase.WalkToMarker;
            if (body.IsSeated)
            {
                EndRide(bot, body);
                return false;
            }
            TryWalkAndBoardVehicle(bot, body, vehicle, -1, world, field, camps, activeTeams, dt);
            return bot.Ride != null;
        }
        ride.Phase = BotRidePhase.DriveToDestination;
        ride.Driven += dt;
        if (DriveVehicleToward(bot, vehicle, ride.Destination, 12f, world, field, dt))
        {
            ride.Phase = BotRidePhase.WalkToDestination;
            EndRide(bot, body);
        }
        return true;
    }

    // Out of the seat if it is in one, and the ride forgotten; the goal carries on on foot.
    private void EndRide(BotEntry bot, PlayerController body)
    {
        if (body.IsSeated)
        {
            bot.VehicleControl.Stop(handbrake: true);
            bot.VehiclePilot.Reset();
            Session.Vehicles?.ServerDisembarkBot(bot.PeerId);
        }
        bot.Ride = null;
    }
}
