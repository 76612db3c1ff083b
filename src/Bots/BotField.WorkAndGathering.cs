/*
 * Runs bots' free-will work and resource gathering on the host. DispatchFreeWillAction turns a
 * chosen free-will action into an ordinary goal through setters such as SetGather, SetDropoff,
 * SetCraft, SetGuard, SetBuild or SetGoto. When an action cannot be carried out, it falls back to
 * an explore waypoint. Per-tick steppers then run those goals: StepHeal walks to a wounded
 * teammate and spends one medical item, and StepGather picks up matching drops, finds or rechecks
 * a gather node, walks to it, equips a tool and strikes on a cooldown. The scratch collections
 * _matesOnWork and _mateClaims are cleared and refilled on each call, and node searches are
 * throttled by _gatherScansThisTick and a per-bot rescan timer.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Bots;

/// <summary>
/// Host-authoritative bot population. Spawns simulated players, runs navigation /
/// conversation, then hands delivery to the existing player replicators.
/// </summary>
public sealed partial class BotField : Node
{
    /// <summary>
    /// Counts, per work type, the living teammates within 60 units of pos that are busy with some
    /// work. The result lets the caller see how crowded each kind of work already is.
    /// </summary>
    private Dictionary<BotFreeWillAction, int> MatesOnWorkNear(BotEntry bot, Vector3 pos)
    {
        // The returned dictionary is this shared field, so the next call overwrites it and callers
        // must not keep it between calls.
        _matesOnWork.Clear();
        foreach (var mate in _bots.Values)
        {
            if (ReferenceEquals(mate, bot))
                continue;
            var pc = mate.Body;
            if (pc == null || !GodotObject.IsInstanceValid(pc) || pc.IsDead)
                continue;
            if (!Session.Teams.SharesWith(bot.PeerId, mate.PeerId))
                continue;
            // Compares squared distances, so 60f * 60f = 3600 is a 60-unit radius without a square
            // root.
            if (pc.GlobalPosition.DistanceSquaredTo(pos) > 60f * 60f)
                continue;
            var act = WorkOf(mate);
            if (act == BotFreeWillAction.None)
                continue;
            // A mate on the same free-will action is counted only if it started earlier, or
            // started at the same moment with a lower peer id. So of two bots that pick the same
            // work together, only one sees the other. For example, with peers 5 and 7 both
            // starting at the same time, bot 7 counts bot 5, but bot 5 does not count bot 7.
            if (!mate.FreeWillEnabled || act != bot.FreeWillAction
                || mate.FreeWillSinceMs < bot.FreeWillSinceMs
                || (mate.FreeWillSinceMs == bot.FreeWillSinceMs && mate.PeerId < bot.PeerId))
                _matesOnWork[act] = _matesOnWork.GetValueOrDefault(act) + 1;
        }
        return _matesOnWork;
    }

    /// <summary>The work a bot is about to do, or None when idle. Deliver orders
    /// belong to no free-will work — deliveries are orders.</summary>
    private static BotFreeWillAction WorkOf(BotEntry bot)
    {
        // An idle goal means no work, even for a free-will bot with an action still set.
        if (bot.Goal.Kind == BotGoalKind.Idle)
            return BotFreeWillAction.None;
        // Free-will bots report their declared action whatever goal kind is currently running.
        if (bot.FreeWillEnabled)
            return bot.FreeWillAction;
        // Non-free-will gather orders carry the same intent.
        if (bot.Goal.Kind == BotGoalKind.Gather)
            return bot.Goal.GatherKind switch
            {
                BotResourceKind.Wood => BotFreeWillAction.GatherWood,
                BotResourceKind.Stone or BotResourceKind.Ore or BotResourceKind.Deposit => BotFreeWillAction.GatherStone,
                BotResourceKind.Berries or BotResourceKind.Mushrooms or BotResourceKind.Herbs => BotFreeWillAction.GatherFood,
                _ => BotFreeWillAction.None,
            };
        return BotFreeWillAction.None;
    }

    // ----- Free will dispatch: pick a candidate, hand the bot a real goal -----

    /// <summary>
    /// Hand a free-will action to the bot using the ordinary goal vocabulary.
    /// Free will adds no machinery: the specialist subsystems execute what
    /// manual orders already drive.
    /// </summary>
    private void DispatchFreeWillAction(
        BotEntry bot, PlayerController body,
        BotProfile profile, BotFreeWillAction action,
        WorldRuntime? world, TerrainField? field,
        IReadOnlyList<CampSite> camps, int activeTeams,
        PlayerSession? woundedAlly, int enemyTeamHint)
    {
        var pos = body.GlobalPosition;
        // The bot's own team, used below for camps, rest points and choosing an enemy.
        var ownTeam = Session.Teams.TeamOf(bot.PeerId);

        switch (action)
        {
            case BotFreeWillAction.HealTeammate:
                // The wounded ally is chosen by the caller and may be null if it vanished between
                // choosing and dispatch.
                if (woundedAlly != null)
                {
                    SetHeal(bot, woundedAlly.PeerId, woundedAlly.DisplayName);
                    TryTeamCallout(bot, $"Moving to patch up {woundedAlly.DisplayName}!");
                    break;
                }
                // The ally is gone; fall back to exploring rather than idling.
                goto default;

            case BotFreeWillAction.DropoffHaul:
                SetDropoff(bot, BotDropoffMode.Auto);
                break;

            case BotFreeWillAction.GatherFood:
                // Food runs aim for 8 berries and turn auto-dropoff off. Reaching the count, or
                // filling the pack, then ends the order instead of starting a haul.
                SetGather(bot, BotResourceKind.Berries, "", "berries", 8, false);
                break;
            case BotFreeWillAction.GatherWood:
                // Wood aims for 16 and stone for 12, both with the default auto-dropoff. Finishing
                // therefore sends the bot to an automatic dropoff if it carries deliverable items.
                SetGather(bot, BotResourceKind.Wood, "", "wood", 16);
                break;
            case BotFreeWillAction.GatherStone:
                SetGather(bot, BotResourceKind.Stone, "", "stone", 12);
                break;

            case BotFreeWillAction.HuntAnimals:
                SetHuntAnimals(bot, "");
                break;

            case BotFreeWillAction.HuntZombies:
                SetHuntZombies(bot);
                TryTeamCallout(bot, "Clearing nearby zombies.");
                ShowBubble(bot, BotBubbleKind.Attack, 3f);
                break;

            case BotFreeWillAction.TendWounds:
            {
                var main = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                RecipeDefinition? healer = null;
                // The first station-free recipe that can be crafted from the pack wins, in the
                // order listed, so a poultice is preferred over a bandage.
                foreach (var id in new[] { "herbal_poultice", "herbal_poultice_purple", "bandage" })
                {
                    var r = RecipeDatabase.Get(id);
                    // The property pattern also rejects a null lookup result, so unknown recipe
                    // ids are skipped.
                    if (r is { NeedsStation: false } && main != null && r.IsCraftable(main.CountOf))
                    {
                        healer = r;
                        break;
                    }
                }
                if (healer != null)
                    SetCraft(bot, healer);
                else
                {
                    // With no remedy to craft, the bot guards a rest spot within 4 units, flagged
                    // as resting with the seat and fire chosen by ChooseRestPoint, and switches to
                    // a defensive stance.
                    var restSpot = ChooseRestPoint(bot, pos, world, camps, ownTeam, activeTeams,
                        out var nightSeat, out var fire);
                    SetGuard(bot, new BotWaypoint(restSpot, "rest"), 4f);
                    bot.Goal.GuardRest = true;
                    bot.Goal.RestNightSeat = nightSeat;
                    bot.Goal.RestFire = fire;
                    bot.Stance = BotStance.Defensive;
                }
                ShowBubble(bot, BotBubbleKind.Hurt, 3.5f, force: true);
                TryTeamCallout(bot, healer != null ? $"Patching myself up ({healer.DisplayName})." : "Hurt, resting up. Anyone got a bandage?");
                break;
            }

            case BotFreeWillAction.DefendCamp:
            {
                // Guards the centre of an admissible camp within 18 units, labelled "Team N camp".
                // If no camp qualifies, it guards the bot's current position.
                var base_ = TryFindAdmissibleCamp(pos, ownTeam, activeTeams, camps, out var camp)
                    ? new BotWaypoint(camp.Centre, $"Team {camp.Team} camp")
                    : new BotWaypoint(pos, "position");
                SetGuard(bot, base_, 18f);
                // At the team's own camp, rest by its fire.
                if (base_.Label.StartsWith("Team", StringComparison.Ordinal) && camp.Team == ownTeam)
                {
                    // CampFireSeat gives a per-peer seat in camp-local coordinates. ToWorld
                    // converts it, and its height is snapped to the terrain surface when a world
                    // is available.
                    var (fx, fz) = CampFireSeat(bot.PeerId);
                    var firePos = camp.ToWorld(fx, fz);
                    bot.Goal.RestNightSeat = world != null
                        ? new Vector3(firePos.X, world.Surface.Height((float)firePos.X, (float)firePos.Z), firePos.Z)
                        : firePos;
                    bot.Goal.RestFire = camp.Fire;
                }
                ShowBubble(bot, BotBubbleKind.Defense, 3f);
                break;
            }

            case BotFreeWillAction.HuntEnemyTeam:
            {
                int target;
                // The hint is used only if it is positive and not the bot's own team. Otherwise
                // team 1 hunts team 2 and every other team hunts team 1; for example, team 3 with
                // hint 0 targets team 1.
                if (enemyTeamHint > 0 && enemyTeamHint != ownTeam)
                    target = enemyTeamHint;
                else
                    target = ownTeam == 1 ? 2 : 1;
                SetHuntTeam(bot, target);
                TryTeamCallout(bot, $"Hunting {SessionRules.TeamName(target)}!");
                ShowBubble(bot, BotBubbleKind.Attack, 3f);
                break;
            }

            case BotFreeWillAction.BuildCamp:
                // If the catalog has no campfire template, no goal is set and the bot keeps
                // whatever goal it already had.
                if (BotBuildCatalog.TryGet("campfire", out var camp_build))
                {
                    SetBuild(bot, camp_build, pos, body.ModelYaw, BotBuildMode.Gather);
                    ShowBubble(bot, BotBubbleKind.Build, 3f);
                }
                break;

            case BotFreeWillAction.BuildShelter:
            {
                // The profile's preferred build is used if the catalog knows it, otherwise "hut".
                // If even that lookup fails, nothing is dispatched.
                var templateId = BotBuildCatalog.TryGet(profile.PreferredBuild, out _) ? profile.PreferredBuild : "hut";
                if (BotBuildCatalog.TryGet(templateId, out var template))
                {
                    SetBuild(bot, template, pos, body.ModelYaw, BotBuildMode.Gather);
                    TryTeamCallout(bot, $"Building a {template.Name}.");
                    ShowBubble(bot, BotBubbleKind.Build, 3f);
                }
                break;
            }

            case BotFreeWillAction.CraftGear:
                // DispatchCraftGear reports false when it set no craft goal, and the bot then
                // explores instead.
                if (DispatchCraftGear(bot, body, world, camps, activeTeams))
                    break;
                goto default;

            default:
                // Unknown actions, a missing heal target and failed gear crafting all end here,
                // with a 6-unit arrival radius.
                SetGoto(bot, PickExploreLandmark(pos, world, field), 6f);
                break;
        }
    }

    /// <summary>A settlement worth walking to, or failing that a random
    /// patrol point some distance away.</summary>
    private BotWaypoint PickExploreLandmark(Vector3 from, WorldRuntime? world, TerrainField? field)
    {
        if (field != null && field.Civil.Settlements.Count > 0)
        {
            // Settlements are picked uniformly at random. The height comes from the live surface
            // if possible, otherwise from the settlement's stored plane height.
            var pick = field.Civil.Settlements[_rng.Next(field.Civil.Settlements.Count)];
            var py = world?.Surface.Height(pick.X, pick.Z) ?? pick.PlaneY;
            return new BotWaypoint(new Vector3(pick.X, py, pick.Z), pick.Name);
        }
        var angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
        // Without settlements, the patrol point lies 50 to 130 units away in a random direction.
        // For example, angle 0 and range 50 puts it 50 units along +X from the bot.
        var range = 50.0f + (float)(_rng.NextDouble() * 80.0);
        var x = (float)from.X + Mathf.Cos(angle) * range;
        var z = (float)from.Z + Mathf.Sin(angle) * range;
        // Without a world, the bot's own height is kept, since no surface can be sampled.
        var y = world?.Surface.Height(x, z) ?? (float)from.Y;
        return new BotWaypoint(new Vector3(x, y, z), "patrol point");
    }

    // ----- Healing a mate ------------------------------------------------

    /// <summary>
    /// Walk over to a wounded teammate and treat them through their own
    /// <see cref="PlayerVitals.ServerTreat"/> path, spending a medical item
    /// from the bot's own pack.
    /// </summary>
    private void StepHeal(BotEntry bot, PlayerController body, WorldRuntime? world,
        TerrainField? field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
    {
        var inv = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        // Without an inventory nothing can be spent, so the order ends at once.
        if (inv == null)
        {
            StopOrder(bot);
            return;
        }
        // Nothing medical left to spend, abandon the job rather than hovering by them.
        var medStack = BotReflexes.FindBestConsumable(inv.Main, null, true, false, false, false);
        // The pattern also binds the stack as med and treats an empty stack like a missing one.
        if (medStack < 0 || inv.Main[medStack] is not { IsEmpty: false } med)
        {
            GD.Print($"[bots] {bot.Session.DisplayName} has no medical items left to heal teammates");
            StopOrder(bot);
            return;
        }
        // An explicit heal target takes precedence. A HealPeerId of 0 means the most wounded
        // nearby teammate is chosen again on every tick.
        var target = bot.Goal.HealPeerId != 0
            ? FindPlayerByPeer(bot.Goal.HealPeerId)
            : FindMostWoundedTeammate(bot, body.GlobalPosition);
        var mateBody = target?.Body3D as PlayerController;
        if (mateBody == null || !GodotObject.IsInstanceValid(mateBody) || mateBody.IsDead)
        {
            StopOrder(bot);
            return;
        }
        var vitals = mateBody.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // The patient counts as treated once bleeding is at most 0.2 and health is at least 92% of
        // max. For example, 93 of 100 health with 0.1 bleeding stops the order.
        if (vitals == null || (vitals.CurrentBleeding <= 0.2f && vitals.CurrentHealth >= vitals.MaxHealth * 0.92f))
        {
            StopOrder(bot); // They are all patched up, done helping!
            return;
        }

        var mpos = mateBody.GlobalPosition;
        bot.ActiveGoalPoint = mpos;
        var hdist = (float)body.GlobalPosition.DistanceTo(mpos);
        // The bot treats from up to 2.8 units away but steers to 2.2. It therefore arrives inside
        // treating range and does not stall at the edge.
        if (hdist > 2.8f)
        {
            // Close the distance first.
            SteerBotToward(bot, body, mpos, 2.2f, world, field, camps, activeTeams, dt);
            return;
        }

        // Spend one medical item on them.
        var item = med.Definition;
        // The item is only used up when the patient can take it and the server treatment succeeds.
        // A rejected item stays in the pack.
        if (vitals.CanConsume(item) && vitals.ServerTreat(item))
        {
            med.Count--;
            // An emptied slot is set to null. NotifyChanged and PushSync then publish the pack
            // change.
            if (med.Count <= 0)
                inv.Main[medStack] = null;
            inv.Main.NotifyChanged();
            inv.PushSync();
            GD.Print($"[bots] {bot.Session.DisplayName} applied {item.Name} to {target!.DisplayName}");
            TryTeamCallout(bot, $"Patched up {target.DisplayName} with {item.Name}.");
            // If the patient is itself a bot, a "yes" bubble reply is queued on it.
            if (_bots.TryGetValue(target.PeerId, out var tgt))
                QueueBubbleReply(tgt, BotBubbleKind.Yes, 0.7f, 2.5f);
        }
        // The order ends after one treatment attempt, whether it succeeded or not.
        StopOrder(bot);
    }

    /// <summary>The nearby teammate most in need of healing, or null.</summary>
    private PlayerSession? FindMostWoundedTeammate(BotEntry bot, Vector3 from)
    {
        var host = Session.Host;
        if (host == null)
            return null;
        PlayerSession? best = null;
        // Starts at 0.9, so only teammates whose urgency score falls below 0.9 can be chosen.
        // Because the comparison is strict, ties keep the earlier player in host order.
        float worst = 0.9f; // Only healing those below certain levels
        foreach (var other in host.Players)
        {
            if (other.PeerId == bot.PeerId || !Session.Teams.SharesWith(bot.PeerId, other.PeerId))
                continue;
            if (other.Body3D is not PlayerController mateBody || !GodotObject.IsInstanceValid(mateBody) || mateBody.IsDead)
                continue;
            // Uses true distance here, a 75-unit radius, unlike the squared checks elsewhere.
            if (from.DistanceTo(mateBody.GlobalPosition) > 75f)
                continue;
            var vitals = mateBody.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
            if (vitals == null || vitals.IsDead || vitals.MaxHealth <= 0f)
                continue;
            // The score is the health fraction, less 0.3 for heavy bleeding, and the lowest score
            // wins. For example, 80/100 health with bleeding 1.0 scores 0.5 and beats 60/100 with
            // no bleeding at 0.6.
            float frac = vitals.CurrentHealth / vitals.MaxHealth;
            if (vitals.CurrentBleeding > 0.5f)
                frac -= 0.3f; // Heavy bleeding counts as more urgent
            if (frac < worst)
            {
                worst = frac;
                best = other;
            }
        }
        return best;
    }

    /// <summary>Set gather orders: harvest a resource type.</summary>
    public void SetGather(BotEntry bot, BotResourceKind kind, string depositFilter, string label,
        int targetCount = 0, bool autoDropoff = true)
    {
        // The order setters share one sequence: mark the order explicit, drop the planned path and
        // the gather node so nothing stale carries over, install the new goal, then clear the goal
        // point.
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        ClearGatherNode(bot);
        // A target count of 0 means no limit, since StepGather only checks counts above zero.
        bot.Goal = BotGoal.MakeGather(kind, depositFilter, label, targetCount, autoDropoff);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>Set dropoff orders: deliver carried items to a target.</summary>
    public void SetDropoff(BotEntry bot, BotDropoffMode mode, long targetPeerId = 0,
        string targetName = "", string itemFilter = "", BotGoal? resumeGoal = null)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        ClearGatherNode(bot);
        bot.Goal = BotGoal.MakeDropoff(mode, targetPeerId, targetName, itemFilter, resumeGoal);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>Set craft orders: craft a recipe (possibly multiple times).</summary>
    public void SetCraft(BotEntry bot, RecipeDefinition recipe, int count = 1)
    {
        MarkExplicitOrder(bot);
        bot.Navigator.Clear();
        ClearGatherNode(bot);
        bot.Goal = BotGoal.MakeCraft(recipe.Id, recipe.DisplayName, count);
        bot.ActiveGoalPoint = null;
    }

    /// <summary>
    /// Forgets the current gather node entirely. The rescan timer is zeroed so the next StepGather
    /// may search at once, subject to the per-tick scan cap.
    /// </summary>
    private static void ClearGatherNode(BotEntry bot)
    {
        bot.GatherNodeKind = BotGatherNodeKind.None;
        bot.GatherNodePos = null;
        bot.GatherNodeId = 0;
        bot.GatherNodePiece = 0;
        bot.GatherTreeId = default;
        bot.GatherRescanTimer = 0f;
    }

    private void StepGather(
        BotEntry bot,
        PlayerController body,
        WorldRuntime? world,
        TerrainField? field,
        IReadOnlyList<CampSite> camps,
        int activeTeams,
        float dt)
    {
        var bag = bot.Inventory;
        // Gathering needs the bag, the world and the terrain. Without them the tick does nothing,
        // and the order stays in place.
        if (bag == null || world == null || field == null)
            return;
        // Both timers count down by the frame time and are clamped at zero.
        bot.GatherCooldown = Math.Max(0f, bot.GatherCooldown - dt);
        bot.GatherRescanTimer = Math.Max(0f, bot.GatherRescanTimer - dt);

        var goal = bot.Goal;
        var pos = body.GlobalPosition;
        var ownTeam = Session.Teams.TeamOf(bot.PeerId);

        // Target count reached: stop, or resume the goal that asked for materials.
        if (goal.GatherTargetCount > 0 && goal.GatherCollected >= goal.GatherTargetCount)
        {
            GD.Print($"[bots] {bot.Session.DisplayName} finished gathering {goal.GatherCollected} {goal.GatherLabel}");
            var resume = goal.ResumeGoal;
            // A resume goal, such as work that asked for materials, takes over directly without
            // marking a new explicit order.
            if (resume != null)
            {
                bot.Navigator.Clear();
                ClearGatherNode(bot);
                bot.Goal = resume;
                bot.ActiveGoalPoint = null;
            }
            else if (goal.GatherAutoDropoff && HasDeliverableItems(bag.Main))
                SetDropoff(bot, BotDropoffMode.Auto);
            else
                StopOrder(bot);
            return;
        }

        // Pack full: hand off or stop.
        if (BotGather.ShouldDropoffNow(bag.Main, bag.TotalWeight, bag.CarryLimit * goal.GatherCarryFactor))
        {
            if (goal.GatherAutoDropoff && HasDeliverableItems(bag.Main))
            {
                GD.Print($"[bots] {bot.Session.DisplayName} pack full ({bag.Main.UsedSlots}/{bag.Main.Size}, "
                    + $"{bag.TotalWeight:0.#}/{bag.CarryLimit:0.#} kg); heading to dropoff");
                var resume = goal;
                SetDropoff(bot, BotDropoffMode.Auto, resumeGoal: resume);
            }
            else
                StopOrder(bot);
            return;
        }

        // Matching drops nearby come before node work. While one is being walked to or picked up,
        // the rest of the tick is skipped.
        if (TryCollectNearbyGatherDrop(bot, body, bag, goal, world, field, camps, activeTeams, dt))
            return;

        // Ensure current node is still harvestable
        if (!IsGatherNodeValid(bot, world))
        {
            ClearGatherNode(bot);
            // All bots together may run at most one node scan per tick, and each bot at most one
            // every 1.25 seconds. Bots that cannot scan roam in the meantime.
            if (bot.GatherRescanTimer <= 0f && _gatherScansThisTick < 1)
            {
                _gatherScansThisTick += 1;
                bot.GatherRescanTimer = 1.25f;
                // "Any" goals search one resource kind at a time. A failed search moves the cycle
                // on to the next kind.
                var wanted = goal.GatherKind == BotResourceKind.Any ? bot.GatherAnyCycle : goal.GatherKind;
                if (!TryFindGatherNode(bot, pos, world, wanted, goal.GatherDepositFilter))
                {
                    if (goal.GatherKind == BotResourceKind.Any)
                        bot.GatherAnyCycle = NextAnyResource(bot.GatherAnyCycle);
                    StepGatherRoam(bot, body, world, field, camps, activeTeams, dt);
                    return;
                }
            }
            else
            {
                StepGatherRoam(bot, body, world, field, camps, activeTeams, dt);
                return;
            }
        }

        if (bot.GatherNodePos is not { } nodePos)
            return;
        bot.ActiveGoalPoint = nodePos;
        // Work begins once CloseEnoughToWork accepts the node's stance distance and reach.
        // Otherwise the bot steers to 80% of the stance distance so it arrives well inside.
        var reach = GatherReachFor(bot.GatherNodeKind);
        if (!CloseEnoughToWork(bot, pos, nodePos, GatherStanceFor(bot.GatherNodeKind), reach, dt))
        {
            SteerBotToward(bot, body, nodePos, GatherStanceFor(bot.GatherNodeKind) * 0.8f, world, field, camps, activeTeams, dt);
            return;
        }

        var there = new Vector2(nodePos.X, nodePos.Z);
        // An idle, zero-movement steer result pointed at the node's flat position, passed to
        // locomotion while the bot stands and works.
        var pace = new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, there);
        BotLocomotion.Step(bot, pace, world, ownTeam, activeTeams, dt);

        // Face the node
        var toNode = nodePos - pos;
        // Facing is skipped when the node is within 0.1 units horizontally, where the direction is
        // meaningless. Atan2 of the negated offset yields the yaw toward the node.
        if (toNode.X * toNode.X + toNode.Z * toNode.Z > 0.01f)
            body.SetFacing((float)Mathf.Atan2(-toNode.X, -toNode.Z));

        // Select and hold tool for the node type
        BotResourceKind kind;
        // Maps the node type to the resource kind used to choose a tool. Bushes count as sticks
        // and forage as berries; other nodes fall back to the goal's kind.
        switch (bot.GatherNodeKind)
        {
            case BotGatherNodeKind.Tree:
            case BotGatherNodeKind.FallenTrunk:
                kind = BotResourceKind.Wood;
                break;
            case BotGatherNodeKind.Stone:
            case BotGatherNodeKind.DigGround:
                kind = BotResourceKind.Stone;
                break;
            case BotGatherNodeKind.Deposit:
                kind = BotResourceKind.Deposit;
                break;
            case BotGatherNodeKind.Bush:
                kind = BotResourceKind.Sticks;
                break;
            case BotGatherNodeKind.Forage:
                kind = BotResourceKind.Berries;
                break;
            default:
                kind = goal.GatherKind;
                break;
        }

        var tool = BotGather.ChooseTool(bag.Main, kind);
        var toolItemId = tool.Stack?.ItemId ?? string.Empty;
        // The held item is swapped only when it differs. The selected slot changes only for tool
        // slots 0 to 8; other slots are held without selecting them.
        if (body.HeldItemId != toolItemId)
        {
            if (tool.SlotIndex >= 0 && tool.SlotIndex < 9)
                bag.Selected = tool.SlotIndex;
            body.UpdateHeldWeapon(tool.Stack);
        }

        // Strikes are gated by the cooldown, which each swing resets to the tool's swing interval.
        // For example, a 0.8 interval at dt 0.1 allows a swing every eighth tick.
        if (bot.GatherCooldown > 0f)
            return;
        bot.GatherCooldown = tool.SwingInterval;

        ExecuteGatherAction(bot, body, bag, goal, tool, nodePos);
    }

    private void ExecuteGatherAction(BotEntry bot, PlayerController body, PlayerInventory bag,
        BotGoal goal, BotToolChoice tool, Vector3 nodePos)
    {
        var origin = body.GlobalPosition;
        // Tool hits alternate the two swing animations like the player does.
        if (!tool.IsHandPick)
        {
            // ComboStep toggles between 0 and 1. Hand picking emits no swing.
            bot.ComboStep = (bot.ComboStep + 1) % 2;
            body.BotEmitSwing(bot.ComboStep, body.ModelYaw);
        }

        switch (bot.GatherNodeKind)
        {
            // In each case the node is cleared when the strike reports it finished or the node is
            // already gone, so the next StepGather looks for a new one.
            case BotGatherNodeKind.Tree:
                if (Session.Felling.ServerChop(bot.GatherTreeId, tool.SwingDamage, origin, bot.PeerId)
                    || Session.Felling.IsFelled(bot.GatherTreeId))
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.FallenTrunk:
                if (Session.Felling.ServerCutTrunk(bot.GatherTreeId, tool.SwingDamage, origin, bot.PeerId)
                    || Session.Felling.FallenTrunk(bot.GatherTreeId) == null)
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.Stone:
                var stones = StoneField.Current;
                if (stones != null)
                {
                    if (stones.ServerStrike(bot.GatherNodeId, bot.GatherNodePiece, tool.SwingDamage, origin))
                        ClearGatherNode(bot);
                }
                else
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.Deposit:
                if (Session.Deposits.ServerStrike(bot.GatherNodeId, bot.GatherNodePiece, tool.SwingDamage, origin))
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.Bush:
                if (Session.BushCuts.ServerCut(bot.GatherNodeId, tool.SwingDamage, origin, false, bot.PeerId)
                    || BushCuts.IsCut(bot.GatherNodeId))
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.Forage:
                // Forage cuts put items straight into the bag, so the gain is measured as the
                // change in bag count. Other node types raise GatherCollected only when their
                // drops are picked up.
                var before = CountBagItems(bag.Main);
                var done = Session.BushCuts.ServerCut(bot.GatherNodeId, tool.SwingDamage, origin, true, bot.PeerId);
                var after = CountBagItems(bag.Main);
                var gainedForage = Math.Max(0, after - before);
                if (gainedForage > 0)
                    goal.GatherCollected += gainedForage;
                if (done || BushCuts.IsCut(bot.GatherNodeId))
                    ClearGatherNode(bot);
                break;
            case BotGatherNodeKind.DigGround:
                if (MineField.Current is { } mine)
                    mine.ServerDig(nodePos, origin, 0.4f, MiningMode.Dig, bot.PeerId);
                ClearGatherNode(bot); // One dig per spot, then look for the next
                break;
        }

        // Once an "Any" goal's node is cleared, the cycle moves on so the next search tries a
        // different resource.
        if (goal.GatherKind == BotResourceKind.Any && bot.GatherNodeKind == BotGatherNodeKind.None)
            bot.GatherAnyCycle = NextAnyResource(bot.GatherAnyCycle);
    }

    /// <summary>Walk to a nearby matching drop. Pickup stays host-authoritative.</summary>
    private bool TryCollectNearbyGatherDrop(
        BotEntry bot,
        PlayerController body,
        PlayerInventory bag,
        BotGoal goal,
        WorldRuntime world,
        TerrainField field,
        IReadOnlyList<CampSite> camps,
        int activeTeams,
        float dt)
    {
        var pos = body.GlobalPosition;
        DroppedItem? best = null;
        // Only drops within 14 units count, measured as a full 3D squared distance.
        var bestFlat = 14.0f * 14.0f;
        foreach (var item in Session.Drops.Items)
        {
            if (!GodotObject.IsInstanceValid(item) || item.Stack.IsEmpty)
                continue;
            // A drop is ignored if it does not match the goal's resource and filter, or if the
            // pack has no room for it.
            if (!BotGather.MatchesGatherDrop(item.Stack.ItemId, goal.GatherKind, goal.GatherDepositFilter)
                || bag.Main.RoomFor(item.Stack) <= 0)
                continue;
            var flat = (float)item.GlobalPosition.DistanceSquaredTo(pos);
            if (flat < bestFlat)
            {
                bestFlat = flat;
                best = item;
            }
        }
        if (best == null)
            return false;

        var dropPos = best.GlobalPosition;
        // Within 3 units, the bot takes as much as fits, the smaller of free room and stack size.
        // ServerTake may hand back nothing, and the tick is still spent on the drop.
        if (pos.DistanceTo(dropPos) <= 3.0f)
        {
            var room = bag.Main.RoomFor(best.Stack);
            if (room > 0)
            {
                var want = Math.Min(room, best.Stack.Count);
                var got = Session.Drops.ServerTake(best.DropId, pos, want);
                if (got != null)
                {
                    bag.Main.Add(got, 0, int.MaxValue);
                    bag.PushSync();
                    goal.GatherCollected += got.Count;
                }
            }
            return true;
        }

        bot.ActiveGoalPoint = dropPos;
        // The bot steers to 2.1 units so it arrives inside the 3-unit pickup range.
        SteerBotToward(bot, body, dropPos, 2.1f, world, field, camps, activeTeams, dt);
        return true;
    }

    // ----- Gather node helpers -----

    private bool IsGatherNodeValid(BotEntry bot, WorldRuntime? world)
    {
        if (bot.GatherNodeKind == BotGatherNodeKind.None || bot.GatherNodePos == null)
            return false;

        switch (bot.GatherNodeKind)
        {
            case BotGatherNodeKind.Tree:
                return !Session.Felling.IsFelled(bot.GatherTreeId);

            case BotGatherNodeKind.FallenTrunk:
                var trunk = Session.Felling.FallenTrunk(bot.GatherTreeId);
                if (trunk != null && GodotObject.IsInstanceValid(trunk))
                {
                    // A fallen trunk can move, so its current position is copied into the node on
                    // every check.
                    bot.GatherNodePos = trunk.GlobalPosition;
                    return true;
                }
                return false;

            case BotGatherNodeKind.Stone:
                var stones = StoneField.Current;
                if (stones == null)
                    return false;
                // Each bit of the break mask marks one broken piece. The node stays valid while
                // its own piece's bit is clear; piece 2, for example, tests bit value 4.
                stones.Ledger.TryGet(bot.GatherNodeId, BreakLedger.Now(), out var sMask, out _);
                return (sMask & (1 << bot.GatherNodePiece)) == 0;

            case BotGatherNodeKind.Deposit:
                Session.Deposits.Ledger.TryGet(bot.GatherNodeId, BreakLedger.Now(), out var dMask, out _);
                return (dMask & (1 << bot.GatherNodePiece)) == 0;

            case BotGatherNodeKind.Bush:
            case BotGatherNodeKind.Forage:
                return !BushCuts.IsCut(bot.GatherNodeId);

            case BotGatherNodeKind.DigGround:
                var p = bot.GatherNodePos.Value;
                // A dig spot stays valid while the mine field still allows mining at its x and z.
                return MineField.CanMine((float)p.X, (float)p.Z);

            default:
                return false;
        }
    }

    private bool TryFindGatherNode(BotEntry bot, Vector3 pos, WorldRuntime? world, BotResourceKind kind, string depositFilter)
    {
        // Mates' claims are collected first so the node finders can steer clear of nodes already
        // being worked.
        CollectMateClaims(bot, pos);
        // The fallback tries wood, then stone, then sticks, and stops at the first kind that finds
        // a node.
        return kind switch
        {
            BotResourceKind.Wood => FindNearestWoodNode(bot, pos, world, depositFilter),
            BotResourceKind.Stone => FindNearestStoneNode(bot, pos, world),
            BotResourceKind.Ore or BotResourceKind.Deposit => FindNearestDepositNode(bot, pos, world, depositFilter),
            BotResourceKind.Berries => FindNearestBerryNode(bot, pos, world),
            BotResourceKind.Mushrooms or BotResourceKind.Herbs or BotResourceKind.Sticks
                => FindNearestPropNode(bot, pos, world, kind),
            _ => FindNearestWoodNode(bot, pos, world, "") || FindNearestStoneNode(bot, pos, world) || FindNearestPropNode(bot, pos, world, BotResourceKind.Sticks),
        };
    }

    /// <summary>Snapshot the gather nodes comrades are working, rebuilt once per
    /// search so the node scans can dodge what is already spoken for. Only bots
    /// that listen to their mates take part.</summary>
    private void CollectMateClaims(BotEntry bot, Vector3 pos)
    {
        _mateClaims.Clear();
        // Bots with no listening score skip this and leave the claim set empty, so they ignore
        // their mates' nodes.
        if (BotFreeWill.Listening(bot.Intelligence) <= 0f)
            return;
        foreach (var mate in _bots.Values)
        {
            if (ReferenceEquals(mate, bot) || mate.GatherNodeKind == BotGatherNodeKind.None)
                continue;
            var pc = mate.Body;
            if (pc == null || !GodotObject.IsInstanceValid(pc) || pc.IsDead)
                continue;
            if (!Session.Teams.SharesWith(bot.PeerId, mate.PeerId))
                continue;
            if (pc.GlobalPosition.DistanceSquaredTo(pos) > 60f * 60f)
                continue;
            // Each claim records node kind, node id and tree id, taken from living teammates
            // within the same 60-unit radius used by MatesOnWorkNear.
            _mateClaims.Add((mate.GatherNodeKind, mate.GatherNodeId, mate.GatherTreeId));
        }
    }
}
