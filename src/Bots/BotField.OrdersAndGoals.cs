/*
 * Takes player orders for a bot (goto, follow, guard, route, stop) and runs each bot's per-tick
 * goal step, which works through a fixed priority chain: hazard escape, the passive freeze,
 * low-health retreat, free will, vehicle goals, a held gun seat, psychology, combat, task goals,
 * and finally on-foot steering toward a resolved target point. The order setters and the tick
 * share state on each BotEntry: Goal, Navigator and ActiveGoalPoint. Each setter clears the
 * navigator before installing a new goal so no stale path survives. Gather-node stance and reach
 * radii feed a settle latch that decides when a bot is close enough to work. A trauma-shock entry
 * point lets nearby bots snap back on adrenaline.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Bots;

public sealed partial class BotField : Node
{
    /// <summary>
    /// Inner radius of the work band for a gather node. Inside it CloseEnoughToWork accepts the
    /// position at once. Trunks, bushes and unknown kinds share ChestStance, and stone uses
    /// StationStance.
    /// </summary>
    public static float GatherStanceFor(BotGatherNodeKind kind) => kind switch
    {
        BotGatherNodeKind.Tree => 1.25f,
        BotGatherNodeKind.FallenTrunk => ChestStance,
        BotGatherNodeKind.Stone => StationStance,
        BotGatherNodeKind.DigGround => 1.1f,
        BotGatherNodeKind.Deposit => 2.2f,
        BotGatherNodeKind.Forage => 0.9f,
        BotGatherNodeKind.Bush => ChestStance,
        _ => ChestStance,
    };

    /// <summary>
    /// Uses horizontal distance only and has three bands. Within stance it always succeeds. Beyond
    /// reach it fails. Between the two it succeeds once this target is latched, or after the bot
    /// has stopped closing in for 1.5 s.
    /// </summary>
    public static bool CloseEnoughToWork(BotEntry bot, Vector3 pos, Vector3 target, float stance, float reach, float dt)
    {
        float d = new Vector2(target.X - pos.X, target.Z - pos.Z).Length();
        // Latched means a stored work spot lies within 0.5 m of this target (0.25 is that distance
        // squared).
        bool settled = bot.WorkSpot is {} ws && ws.DistanceSquaredTo(target) < 0.25f;
        if (d <= stance)
        {
            // Storing the target as WorkSpot latches it, so later calls anywhere in the band
            // return true without waiting again.
            bot.WorkSpot = target;
            bot.WorkSettle = 0f;
            return true;
        }
        if (d > reach)
        {
            // Leaving the reach keeps an existing latch, so a bot nudged out and back is still
            // settled; without a latch, progress tracking starts over.
            if (!settled)
            {
                bot.WorkSettle = 0f;
                bot.WorkClosest = float.MaxValue;
            }
            return false;
        }
        if (settled) return true;
        // Only gains of more than 5 cm count as progress and restart the timer: 2.40 to 2.30 m
        // resets it, while 2.40 to 2.38 m lets it keep running.
        if (d < bot.WorkClosest - 0.05f)
        {
            bot.WorkClosest = d;
            bot.WorkSettle = 0f;
            return false;
        }
        // A bot that has stalled in the band, say at 2.0 m from a tree with stance 1.25 and reach
        // 3.7, latches after 1.5 s of settle time.
        bot.WorkSettle += dt;
        if (bot.WorkSettle >= 1.5f)
        {
            bot.WorkSpot = target;
            bot.WorkSettle = 0f;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Outer radius of the work band handed to CloseEnoughToWork as reach. Past it the bot is never
    /// accepted, however long it stalls.
    /// </summary>
    private static float GatherReachFor(BotGatherNodeKind kind) => kind switch
    {
        // A touch past the trunk/stone stance: the lumberyard's fallen
        // mother tree is ~1.9 wide, so from 1.25 the chest point is only
        // 0.8 m from the bole and the swing hangs up on it.
        BotGatherNodeKind.Tree => 3.7f,
        BotGatherNodeKind.FallenTrunk => 3.7f,
        // Same class of fix: the headland's heaviest rocks (half 1.6.. 2.9)
        // put the closest chest stance at 0.83–1.39 under the 2.8 reach.
        BotGatherNodeKind.Stone => 3.9f,
        BotGatherNodeKind.DigGround => 3.9f,
        BotGatherNodeKind.Deposit => 4.9f,
        BotGatherNodeKind.Forage => 2.1000001f,
        BotGatherNodeKind.Bush => 3.2f,
        _ => 2.8f
    };

    /// <summary>
    /// Cycles Wood, Stone, Sticks, Berries, then back to Wood; any other kind maps to Wood.
    /// </summary>
    private static BotResourceKind NextAnyResource(BotResourceKind current) => current switch
    {
        BotResourceKind.Wood => BotResourceKind.Stone,
        BotResourceKind.Stone => BotResourceKind.Sticks,
        BotResourceKind.Sticks => BotResourceKind.Berries,
        _ => BotResourceKind.Wood,
    };

    /// <summary>
    /// Any direct player order must preempt the free-will agent entirely:
    /// otherwise a night patrol keeps yanking the bot back to its campfire,
    /// and a strafe leaves one drifting (no real alignment) while it fires
    /// long with free will off. <see cref="_inFreeWillDispatch"/> lets the
    /// agent's own dispatch set goals through this without clearing itself.
    /// </summary>
    private void MarkExplicitOrder(BotEntry bot)
    {
        if (!_inFreeWillDispatch)
        {
            bot.FreeWillEnabled = false;
            bot.FreeWillAction = BotFreeWillAction.None;
            bot.HasOperatorOrder = true;
        }
    }

    /// <summary>
    /// The navigator is cleared so the old path isn't reused, and ActiveGoalPoint is set now so it
    /// shows the new target before the next tick runs.
    /// </summary>
    public void SetGoto(BotEntry bot, BotWaypoint target, float arriveRadius = 2.5f)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.Goal = BotGoal.MakeGoto(target, arriveRadius);
        bot.ActiveGoalPoint = target.Position;
    }

    /// <summary>
    /// ActiveGoalPoint stays null because the target moves; ResolveCurrentTarget reads the followed
    /// body's position on every tick.
    /// </summary>
    public void SetFollow(BotEntry bot, long targetPeerId, string targetName, float distance = 3.5f)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.Goal = BotGoal.MakeFollow(targetPeerId, targetName, distance);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// The anchor is both the leash centre and the centre for the random patrol spots picked in
    /// OnGoalPointReached.
    /// </summary>
    public void SetGuard(BotEntry bot, BotWaypoint anchor, float radius = 12f)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        bot.Goal = BotGoal.MakeGuard(anchor, radius);
        bot.ActiveGoalPoint = anchor.Position;
    }

    /// <summary>
    /// An empty waypoint list leaves ActiveGoalPoint null, and ResolveCurrentTarget turns the goal
    /// to Idle on the next tick.
    /// </summary>
    public void SetRoute(BotEntry bot, IEnumerable<BotWaypoint> waypoints, bool loop)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        var goal = new BotGoal { Kind = BotGoalKind.Route, RouteLoop = loop, RouteIndex = 0 };
        goal.RoutePoints.AddRange(waypoints);
        bot.Goal = goal;
        bot.ActiveGoalPoint = goal.RoutePoints.Count > 0 ? goal.RoutePoints[0].Position : null;
    }

    /// <summary>
    /// Unlike the other setters this does not call MarkExplicitOrder. If the bot has no route yet,
    /// it starts a new one-point route, and loop defaults to false.
    /// </summary>
    public void AddRoutePoint(BotEntry bot, BotWaypoint waypoint, bool? loop = null)
    {
        if (bot.Goal.Kind != BotGoalKind.Route)
        {
            var goal = new BotGoal { Kind = BotGoalKind.Route, RouteLoop = loop ?? false, RouteIndex = 0 };
            goal.RoutePoints.Add(waypoint);
            bot.Goal = goal;
            bot.Navigator.Clear();
            bot.ActiveGoalPoint = waypoint.Position;
            return;
        }
        // Appending to an existing route leaves the navigator alone, so the current leg carries
        // on. A null loop keeps the current loop setting.
        bot.Goal.RoutePoints.Add(waypoint);
        if (loop.HasValue) bot.Goal.RouteLoop = loop.Value;
    }

    public bool SetRouteLoop(BotEntry bot, bool loop)
    {
        // Returns false without any change when there is no route or the route has no points.
        if (bot.Goal.Kind != BotGoalKind.Route || bot.Goal.RoutePoints.Count == 0) return false;
        bot.Goal.RouteLoop = loop;
        return true;
    }

    /// <summary>
    /// Also releases any gather node. Free-will fields are reset only on request, and that path
    /// clears HasOperatorOrder, whereas MarkExplicitOrder sets it.
    /// </summary>
    public void StopOrder(BotEntry bot, bool clearFreeWill = false)
    {
        bot.Navigator.Clear();
        ClearGatherNode(bot);
        bot.Goal = BotGoal.MakeIdle();
        bot.ActiveGoalPoint = null;
        if (clearFreeWill)
        {
            bot.FreeWillEnabled = false;
            bot.FreeWillAction = BotFreeWillAction.None;
            bot.HasOperatorOrder = false;
        }
    }

    /// <summary>
    /// Does nothing without a debug drawer. A null bot clears every watch rather than one.
    /// </summary>
    public void SetDebug(BotEntry bot, bool enabled)
    {
        if (_debugDraw == null) return;
        if (bot == null) { _debugDraw.Clear(); return; }
        if (enabled) _debugDraw.Watch(bot.PeerId);
        else _debugDraw.Unwatch(bot.PeerId);
    }

    public bool IsDebugWatched(long peerId) => _debugDraw?.IsWatched(peerId) == true;

    /// <summary>
    /// Resets RestSitting each tick and, in the finally block, stands the body up unless some step
    /// this tick set it again. The finally block runs on every early return inside the core, so a
    /// bot leaving guard rest gets up.
    /// </summary>
    private void StepBotGoal(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
        IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        Vector3 pos = body.GlobalPosition;
        Vector2 pos2 = new(pos.X, pos.Z);
        int botTeam = Session.Teams.TeamOf(bot.PeerId);
        bot.RestSitting = false;
        try
        {
            StepBotGoalCore(bot, body, world, field, camps, activeTeams, dt, pos, pos2, botTeam);
        }
        finally
        {
            if (!bot.RestSitting && body.IsSittingOnGround) body.StandFromGround();
        }
    }

    /// <summary>
    /// Ordered priority chain: the first layer that handles the tick returns, and later layers are
    /// skipped for that tick.
    /// </summary>
    private void StepBotGoalCore(BotEntry bot, PlayerController body, WorldRuntime world, TerrainField field,
        IReadOnlyList<CampSite> camps, int activeTeams, float dt, Vector3 pos, Vector2 pos2, int botTeam)
    {
        StepBotBubblesAndPeerCommands(bot, body, dt);
        if (!body.IsSeated)
        {
            // Hazard escape outranks everything except being seated. The bot sprints along the
            // escape direction with its aim dropped.
            Vector2? flee = Hazards.EscapeFrom(pos, Session.Animals, body);
            if (flee != null)
            {
                Vector2 dir = flee.Value;
                body.BotSetAim(false, 0f);
                ShowBubble(bot, BotBubbleKind.Danger, 2f);
                // The steering point is put 4 m ahead along the escape direction.
                BotLocomotion.Step(bot,
                    new BotSteerResult(dir, BotPace.Sprint, false, false, pos2 + dir * 4f),
                    world, botTeam, activeTeams, dt);
                return;
            }
        }
        // Structurally passive personality (DULL): freeze in place and never
        // engage — no aim, no weapon use, no targeting. Self-preservation,
        // below, is the only reaction. Cleared target label too, so the
        // status line doesn't lie while the bot is frozen.
        if (BotIntelligence.IsCompletelyDull(bot.Intelligence))
        {
            body.BotSetAim(false, 0f);
            bot.CombatTargetLabel = null;
            bot.ActiveGoalPoint = null;
            BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, pos2),
                world, botTeam, activeTeams, dt);
            return;
        }
        // A threshold at or below 0.01 turns retreat off. With 0.3, a bot at 25 of 100 health
        // (ratio 0.25) retreats.
        float survivalThreshold = BotIntelligence.SelfPreservationHpThreshold(bot.Intelligence);
        if (survivalThreshold > 0.01f && !body.IsSeated && bot.Vitals is { IsDead: false } v
            && v.MaxHealth > 0 && v.CurrentHealth / v.MaxHealth < survivalThreshold)
        {
            PlayerInventory inv = bot.Inventory;
            // A non-null result from TrySurvive starts the cooldown. While the cooldown runs, the
            // bot still retreats but uses no item.
            if (inv != null && bot.ReflexCooldown <= 0f
                && BotReflexes.TrySurvive(v, inv.Main) is not null)
            {
                bot.ReflexCooldown = BotReflexes.UseCooldownSeconds; // don't re-fire the same potion every second
            }
            ShowBubble(bot, v.CurrentBleeding > 0.5f ? BotBubbleKind.Bleeding : BotBubbleKind.Danger, 3.5f);
            Vector3 safe = ChooseSafetyPoint(bot, pos, null, world, camps, botTeam);
            // Within 4 m of the safety point the bot falls through to its normal goal, so retreat
            // does not pin it in place.
            if (pos.DistanceTo(safe) > 4f)
            {
                body.BotSetAim(false, 0f);
                SteerBotToward(bot, body, safe, 3f, world, field, camps, activeTeams, dt);
                return;
            }
        }
        // Stuck watch and free will run before the goal is read, so free will can swap bot.Goal in
        // time for the dispatch below.
        StepStuckWatch(bot, body, dt);
        StepFreeWill(bot, body, world, field, camps, activeTeams, dt);
        // Boarding, driving, pickup and landing goals take the whole tick, ahead of seat,
        // psychology and combat handling.
        if (bot.Goal.Kind == BotGoalKind.Board)
        {
            StepBoard(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Drive)
        {
            StepDrive(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Pickup)
        {
            StepPickup(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Land)
        {
            StepLand(bot, body, world, field, dt);
            return;
        }
        // Each of these returns true when it has handled the tick itself.
        if (StepRideDrive(bot, body, world, field, dt)) return;
        if (TryStepPilotedTravelGoal(bot, body, world, field, dt)) return;
        if (body.IsSeated)
        {
            // A seated bot whose gunner step succeeds keeps the gun only on Idle, Guard or Hunt.
            // Idle otherwise just holds the seat. Any other goal disembarks and carries on below
            // in the same tick.
            if (TryStepSeatedGunner(bot, body, field, dt))
            {
                // Idle, guard and hunt duties keep the gun.
                bool duty = bot.Goal.Kind is BotGoalKind.Idle or BotGoalKind.Guard or BotGoalKind.Hunt;
                if (duty)
                {
                    return;
                }
            }
            if (bot.Goal.Kind == BotGoalKind.Idle)
            {
                HoldSeatedIdle(bot, body);
                return;
            }
            // Any other order: leave the seat and carry on with the task.
            Session.Vehicles.ServerDisembarkBot(bot.PeerId);
        }
        // Personality-driven needs: panic / social reaction before combat, so a
        // traumatised pacifist only "speaks" instead of fighting (and healers
        // patch the wounded they pick up on).
        if (StepBotPsychology(bot, body, world, field, camps, activeTeams, dt)) return;
        // Combat layers on top of every goal: a bot that can see a hostile engages
        // it before (or instead of) continuing its errand, then resumes.
        if (StepBotCombatAndSurvival(bot, body, world, field, camps, activeTeams, dt)) return;
        // Reached only when combat did not handle the tick, so leftover aim and target label are
        // cleared here.
        body.BotSetAim(false, 0f);
        bot.CombatTargetLabel = null;
        if (bot.Goal.Kind == BotGoalKind.Hunt)
        {
            StepHuntSearch(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Gather)
        {
            StepGather(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Dropoff)
        {
            StepDropoff(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Fetch)
        {
            StepFetch(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Craft)
        {
            StepCraft(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Build)
        {
            StepBuild(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        if (bot.Goal.Kind == BotGoalKind.Heal)
        {
            StepHeal(bot, body, world, field, camps, activeTeams, dt);
            return;
        }
        // Idle steers with a zero direction, so the bot stands in place.
        if (bot.Goal.Kind == BotGoalKind.Idle)
        {
            bot.ActiveGoalPoint = null;
            BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, pos2),
                world, botTeam, activeTeams, dt);
            return;
        }

        // Only Goto, Follow, Guard and Route yield a point here. A null result (follow target
        // gone, guard waiting or resting) makes the bot stand still this tick.
        Vector3? target = ResolveCurrentTarget(bot, pos, world, dt, out float arriveRadius, out bool isFollow);
        if (target == null)
        {
            BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, pos2),
                world, botTeam, activeTeams, dt);
            return;
        }
        bot.ActiveGoalPoint = target.Value;

        // TryRide may hand the trip to a vehicle, in which case on-foot steering is skipped.
        if (TryRide(bot, body, target.Value, world, field, camps, activeTeams, dt)) return;

        Vector2 target2 = new(target.Value.X, target.Value.Z);
        // The foot route is refreshed every tick toward the current target.
        bot.Navigator.UpdateRoute(field, pos2, target2, dt, GpsTravelMode.Foot);

        // Find nearby peer bodies to avoid bumping into each other. Bodies, not
        // sessions; skip self and skip the follow target (the bot wants to sit on
        // top of them).
        _peerScratch.Clear();
        GameHost host = Session.Host;
        if (host != null)
        {
            foreach (PlayerSession other in host.Players)
            {
                if (other.PeerId == bot.PeerId) continue;
                Node3D otherBody = other.Body3D;
                if (otherBody == null || !GodotObject.IsInstanceValid(otherBody)) continue;
                if (bot.Goal.Kind == BotGoalKind.Follow && other.PeerId == bot.Goal.FollowPeerId) continue;
                var op = new Vector2(otherBody.GlobalPosition.X, otherBody.GlobalPosition.Z);
                // Only peers within 3 m (9 squared) count, and separation is weighted with a 1.6
                // spacing.
                if (op.DistanceSquaredTo(pos2) < 9f) _peerScratch.Add(op);
            }
        }
        Vector2 sep = BotNavigator.SeparationFrom(pos2, _peerScratch, 1.6f);

        // Compute currentDirection for the ward avoidance to bias perpendicular.
        Vector2 toTarget = target2 - pos2;
        // Falls back to a fixed direction when the bot sits on its target, because a zero vector
        // can't be normalised.
        Vector2 currentDir = toTarget.LengthSquared() > 0.0001f ? toTarget.Normalized() : Vector2.Right;
        Vector2 camp = BotNavigator.CampWardAvoidance(pos2, currentDir, botTeam, activeTeams, camps);

        // Threat-perception steering: nearby aggressive mobs (zombies, hostile
        // animals, PvP-hostile peers) get an avoidance push. Cautious and fearful
        // personalities deviate further; bold roughly ignores. Hunters after
        // zombies or wolves bypass this — they want the fight.
        Vector2 mob = new Vector2();
        bool aggressiveHunter = bot.Goal.Kind == BotGoalKind.Hunt
            && (bot.Goal.HuntKind == BotHuntKind.Zombies || bot.Goal.HuntSpecies == "wolf");
        if (!aggressiveHunter && BotIntelligence.MobAvoidanceWeight(bot.Intelligence) > 0.01f)
        {
            _mobScratch.Clear();
            float radius = BotIntelligence.MobAvoidanceRadius(bot.Intelligence);
            float radiusSq = radius * radius;
            foreach (AnimalRecord animal in Session.Animals.Animals)
            {
                if (animal.IsDead) continue;
                // A mob counts as a threat if it is a zombie or a wolf, a hunter species, or has
                // an aggressive temperament. Dead animals are skipped.
                bool threat = animal.Species.Id == "zombie"
                              || animal.Species.Id == "wolf"
                              || animal.Species.IsHunter
                              || animal.Species.Temperament == Temperament.Aggressive;
                if (!threat) continue;
                var ap = new Vector2(animal.Position.X, animal.Position.Z);
                if (ap.DistanceSquaredTo(pos2) < radiusSq) _mobScratch.Add(ap);
            }
            mob = BotIntelligence.ComputeMobAvoidance(pos2, currentDir, _mobScratch, bot.Intelligence, aggressiveHunter);
        }

        // The bot swims when the water surface is at least 1.15 m above the ground at its
        // position; without a terrain field it never swims.
        bool swimming = false;
        if (field != null)
        {
            float gy = world.Surface.Height(pos2.X, pos2.Y);
            if (WaterLevel.At(field, pos2.X, pos2.Y, gy, out float sy)) swimming = sy - gy >= 1.15f;
        }

        BotSteerResult result = bot.Navigator.StepSteer(
            pos2, target2, arriveRadius, isFollow, swimming, dt, sep, camp, mob,
            BotLocomotion.AvoiderFor(bot, body, dt));

        // Arrival is handled before the steering step, so a Goto or finished Route turns Idle
        // while this tick's steering result is still applied.
        if (result.Arrived) OnGoalPointReached(bot, pos, world);

        BotLocomotion.Step(bot, result, world, botTeam, activeTeams, dt);
    }

    /// <summary>
    /// arriveRadius starts from the goal's own value, and Follow, Guard and Route each override it
    /// below.
    /// </summary>
    private Vector3? ResolveCurrentTarget(BotEntry bot, Vector3 botPos, WorldRuntime world, float dt,
        out float arriveRadius, out bool isFollow)
    {
        arriveRadius = bot.Goal.ArriveRadius;
        isFollow = false;
        switch (bot.Goal.Kind)
        {
            case BotGoalKind.Goto:
                return bot.Goal.Target.Position;

            case BotGoalKind.Follow:
                isFollow = true;
                arriveRadius = bot.Goal.FollowDistance;
                // The follow target must be a valid, living PlayerController; otherwise the bot
                // holds still and keeps the Follow goal.
                if (Session.Bodies.TryGetValue(bot.Goal.FollowPeerId, out Node3D fb)
                    && fb is PlayerController fp && GodotObject.IsInstanceValid(fp) && !fp.IsDead)
                    return fp.GlobalPosition;
                return null;

            case BotGoalKind.Guard:
            {
                arriveRadius = 2f;
                Vector3 anchor = bot.Goal.Target.Position;
                // Keep the patrol point near the anchor.
                var toSpot = new Vector2(botPos.X - anchor.X, botPos.Z - anchor.Z);
                float d = (float)toSpot.Length();
                // Night first: a camper bot goes back to where it worked today
                // and sleeps there — the fire "stays lit" because its home is
                // where the day's labour was.
                if (bot.Goal.GuardRest || IsNightForBots && bot.Goal.RestNightSeat.HasValue)
                {
                    bool camped = IsNightForBots && bot.Goal.RestNightSeat is {};
                    // At night with a seat, home is the seat, with a tight 0.8 m tolerance and a
                    // 0.5 m arrive radius. Otherwise home is the anchor, with 2.5 m and 2 m.
                    Vector3 home = camped ? bot.Goal.RestNightSeat!.Value : anchor;
                    var toHome = new Vector2(botPos.X - home.X, botPos.Z - home.Z);
                    if (toHome.Length() > (camped ? 0.8f : 2.5f))
                    {
                        arriveRadius = camped ? 0.5f : 2f;
                        return home;
                    }
                    // Arrived: sit down at the seat. Stand back up once resting ends.
                    bot.RestSitting = true;
                    PlayerController restBody = bot.Body;
                    if (restBody is {IsSittingOnGround: false} && restBody.CanSitOnGround())
                    {
                        if (camped && bot.Goal.RestFire is {} fire)
                        {
                            Vector3 toFire = fire - botPos;
                            // Turns the body to face the fire before sitting, using the negated
                            // offset to match the body's facing convention.
                            restBody.SetFacing(Mathf.Atan2(-toFire.X, -toFire.Z));
                        }
                        restBody.SitOnGround();
                    }
                    return null;
                }
                // Leash: with the default radius of 12, a bot more than 16 m from the anchor drops
                // its patrol spot and walks straight back.
                if (d > bot.Goal.GuardRadius + 4f)
                {
                    bot.Goal.GuardSpot = anchor;
                    bot.Goal.GuardWait = 0f;
                    return anchor;
                }
                // While the pause after reaching a patrol spot counts down, the bot stands still.
                if (bot.Goal.GuardWait > 0f)
                {
                    bot.Goal.GuardWait = Math.Max(0f, bot.Goal.GuardWait - dt);
                    return null;
                }
                return bot.Goal.GuardSpot;
            }

            case BotGoalKind.Route:
            {
                arriveRadius = 3f;
                if (bot.Goal.RoutePoints.Count == 0)
                {
                    bot.Goal = BotGoal.MakeIdle();
                    return null;
                }
                // The index is clamped so a route that changed size can never index out of range.
                int idx = Mathf.Clamp(bot.Goal.RouteIndex, 0, bot.Goal.RoutePoints.Count - 1);
                return bot.Goal.RoutePoints[idx].Position;
            }

            default:
                return null;
        }
    }

    private void OnGoalPointReached(BotEntry bot, Vector3 currentPos, WorldRuntime world)
    {
        switch (bot.Goal.Kind)
        {
            case BotGoalKind.Goto:
                string label = bot.Goal.Target.Label;
                bot.Navigator.Clear();
                bot.Goal = BotGoal.MakeIdle();
                bot.ActiveGoalPoint = null;
                GD.Print($"[bots] {bot.Session.DisplayName} arrived at {label}");
                break;
            case BotGoalKind.Guard:
                // Pauses 2 to 5.5 s, then picks a new spot. The square root spreads spots evenly
                // over the disc's area rather than bunching them at the centre, and they stay
                // within 85% of the radius (10.2 m for radius 12).
                bot.Goal.GuardWait = 2f + (float)(_rng.NextDouble() * 3.5);
                double a = _rng.NextDouble() * Math.PI * 2.0;
                float r = (float)(Math.Sqrt(_rng.NextDouble()) * bot.Goal.GuardRadius * 0.85f);
                Vector3 anchor = bot.Goal.Target.Position;
                float gx = anchor.X + (float)(Math.Cos(a) * r);
                float gz = anchor.Z + (float)(Math.Sin(a) * r);
                // Height comes from the terrain surface when a world is given, otherwise the
                // anchor's height is kept.
                float gy = world != null ? world.Surface.Height(gx, gz) : anchor.Y;
                bot.Goal.GuardSpot = new Vector3(gx, gy, gz);
                bot.Navigator.Clear();
                break;
            case BotGoalKind.Route:
                if (bot.Goal.RoutePoints.Count == 0) { bot.Goal = BotGoal.MakeIdle(); break; }
                // Moves to the next waypoint. At the end a looping route wraps to 0; otherwise the
                // bot goes Idle and logs completion.
                int next = bot.Goal.RouteIndex + 1;
                if (next < bot.Goal.RoutePoints.Count) { bot.Goal.RouteIndex = next; bot.Navigator.Clear(); }
                else if (bot.Goal.RouteLoop) { bot.Goal.RouteIndex = 0; bot.Navigator.Clear(); }
                else { bot.Navigator.Clear(); bot.Goal = BotGoal.MakeIdle(); bot.ActiveGoalPoint = null;
                    GD.Print($"[bots] {bot.Session.DisplayName} completed route"); }
                break;
            case BotGoalKind.Follow:
                // Keep moving toward the follow target — Follow is persistent.
                break;
        }
    }

    private float NearestHumanDistance(Vector3 botPos)
    {
        // Returns infinity when the scratch list holds no humans. Otherwise it compares squared
        // distances and takes a single square root at the end.
        if (_humanScratch.Count == 0) return float.PositiveInfinity;
        float best = float.MaxValue;
        foreach (Vector3 h in _humanScratch)
        {
            float dsq = (float)botPos.DistanceSquaredTo(h);
            if (dsq < best) best = dsq;
        }
        return Mathf.Sqrt(best);
    }

    /// <summary>
    /// A derailment or crash jolted this point: every living bot body within
    /// the radius gets a trauma snap, which may bring it back on adrenaline.
    /// </summary>
    public void NoteTraumaShock(Vector3 origin, float radius = 18f, float intensity = 0.85f)
    {
        // Compared squared: the default 18 m radius becomes 324.
        float r2 = radius * radius;
        foreach (BotEntry bot in _bots.Values)
        {
            PlayerController b = bot.Body;
            if (b is {IsDead: false} && GodotObject.IsInstanceValid(b)
                && b.GlobalPosition.DistanceSquaredTo(origin) <= r2)
            {
                TriggerBotTraumaSnap(bot, b, intensity, "shockwave");
            }
        }
    }

    /// <summary>
    /// Skips bots with no vitals or that are dead. On a successful snap, a brace above 0.1 adds
    /// sanity capped at MaxSanity, the psych evaluation timer resets, and a team callout is
    /// attempted.
    /// </summary>
    private void TriggerBotTraumaSnap(BotEntry bot, PlayerController body, float intensity, string reason)
    {
        PlayerVitals v = bot.Vitals;
        if (v == null || v.IsDead)
        {
            return;
        }
        if (bot.Psych.TriggerTraumaSnap(v.CurrentSanity, intensity, out float brace))
        {
            if (brace > 0.1f)
            {
                v.CurrentSanity = Math.Min(v.MaxSanity, v.CurrentSanity + brace);
            }
            bot.PsychEvalTimer = 0f;
            GD.Print($"[bots] {bot.Session.DisplayName} snapped back on adrenaline " +
                     $"({reason}, +{brace:0.#} sanity -> {v.CurrentSanity:0.#})");
            TryTeamCallout(bot, "Snapped out of it — back in the fight!");
        }
    }
}
