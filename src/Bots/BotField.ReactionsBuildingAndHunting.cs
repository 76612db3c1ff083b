using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Bots
{
    /// <summary>
    /// Server-side bot population. Owns one <see cref="BotEntry"/> per bot and
    /// steps its orders, combat and survival on the server.
    /// </summary>
    public sealed partial class BotField : Node
    {
        // ==== teamwork convo reactions ====
        //
        // A bot bubble is heard by the other bots on the speaker's side. A wounded
        // call can send a listener to heal, a danger call rallies a listener to the
        // speaker, a Cold call lets a listener with the materials build a campfire
        // at the speaker's position, and a hunger or thirst call lets a nearby bot
        // with a spare ration hand one over. Each listener that reacts goes quiet
        // for ConvoCooldownSeconds.

        /// <summary>
        /// Lets every other bot on the speaker's side within range react to a heard
        /// bubble. Returns the number of peer bots that acted on it. Rally-type calls
        /// are answered by the first bot that responds.
        /// </summary>
        private int DispatchPeerBubbleResponses(BotEntry speaker, PlayerController speakerBody, BotBubbleKind heardBubble)
        {
            var pos = speakerBody.GlobalPosition;
            // Distances are compared squared to skip the square root, so 28 m becomes 784.
            float rangeSq = 28f * 28f;
            // A campfire can only be offered for a Cold call, and only when the speaker is not
            // already near one.
            bool noExposure = heardBubble == BotBubbleKind.Cold
                && !Session.Buildings.HasStation(pos, "campfire", false);
            // Only these call kinds stop the loop after the first peer that carries out its
            // reaction. Wounded, Cold, hunger and thirst calls can be answered by several peers in
            // one dispatch.
            bool oneRally =
                heardBubble == BotBubbleKind.Danger
                || heardBubble == BotBubbleKind.Attack
                || heardBubble == BotBubbleKind.Defense
                || heardBubble == BotBubbleKind.Follow;
            int answered = 0;
            foreach (var peer in _bots.Values)
            {
                if (peer.PeerId == speaker.PeerId) continue;
                // Only a reaction that was actually carried out sets ConvoCooldown, so a peer that
                // evaluated but failed to act is not silenced.
                if (peer.ConvoCooldown > 0f) continue;
                var peerBody = peer.Body;
                if (peerBody == null || peerBody.IsDead || !GodotObject.IsInstanceValid(peerBody)) continue;
                // Only bots on the speaker's side react to the bubble.
                if (!Session.Teams.SharesWith(speaker.PeerId, peer.PeerId)) continue;
                float distSq = (float)pos.DistanceSquaredTo(peerBody.GlobalPosition);
                if (distSq > rangeSq) continue;

                var vitals = peerBody.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                var inv = peerBody.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                // With no vitals node, or a MaxHealth of zero, the peer counts as fully healthy.
                // This also avoids dividing by zero.
                float hpFrac = vitals != null && vitals.MaxHealth > 0f ? vitals.CurrentHealth / vitals.MaxHealth : 1f;
                bool hurt = vitals != null && vitals.CurrentBleeding > 0.5f;
                bool hasFood = inv != null && BotReflexes.FindBestConsumable(inv.Main, null, true, false, false, false) >= 0;
                bool canBuildFire = noExposure && inv != null
                    && inv.Main.CountOf("wood_log") >= 5
                    && inv.Main.CountOf("stone") >= 6;
                // A ration is only offered from within RationShareRadius, and only when the peer
                // carries two or more matching units.
                bool hasRation = distSq <= RationShareRadius * RationShareRadius
                    && inv != null
                    && FindSpareRationSlot(inv.Main, heardBubble == BotBubbleKind.Thirsty) >= 0;
                bool isPolicePeer = peer.ProfileId.Equals("soldier", System.StringComparison.OrdinalIgnoreCase);

                var reaction = BotIntelligence.EvaluatePeerBubbleReaction(
                    heardBubble, speaker.Intelligence, peer.Intelligence, peer.HasOperatorOrder,
                    hpFrac, hurt, hasFood, canBuildFire, hasRation, isPolicePeer);
                if (reaction.Kind == BotIntelligence.PeerBubbleReactionKind.Ignore) continue;

                // When applying fails, there is no cooldown, no reply and no count. The loop moves
                // on, so another peer can still answer a rally-type call.
                if (ApplyPeerBubbleReaction(speaker, speakerBody, peer, peerBody, inv, heardBubble, reaction))
                {
                    peer.ConvoCooldown = ConvoCooldownSeconds;
                    QueueBubbleReply(peer, reaction.ReplyBubble, reaction.ReplyDelaySeconds, 2.8f);
                    answered++;
                    // The break happens only after a successful reaction, so a peer that could not
                    // act never uses up the single rally slot.
                    if (oneRally) break;
                }
            }
            return answered;
        }

        /// <summary>Apply one evaluated bubble reaction. Returns false when the
        /// response could not be carried out (e.g. no room to store a ration).</summary>
        private bool ApplyPeerBubbleReaction(BotEntry speaker, PlayerController speakerBody, BotEntry peer, PlayerController peerBody, PlayerInventory peerBag, BotBubbleKind heardBubble, BotIntelligence.PeerBubbleReaction rx)
        {
            switch (rx.Kind)
            {
                case BotIntelligence.PeerBubbleReactionKind.DeclineOrder:
                    // A refused order changes nothing on the refusing bot's side;
                    // the caller still voices the reply bubble.
                    return true;

                case BotIntelligence.PeerBubbleReactionKind.ObeyOrder:
                    // An obeyed order: attack and defense calls rally the peer to
                    // guard a point, a follow call makes it follow the speaker.
                    switch (heardBubble)
                    {
                        case BotBubbleKind.Attack:
                            peer.Stance = BotStance.Aggressive;
                            // Without an ActiveGoalPoint on the speaker, an Attack call only
                            // changes the peer's stance and leaves its goal untouched.
                            if (speaker.ActiveGoalPoint.HasValue)
                            {
                                peer.Goal = BotGoal.MakeGuard(new BotWaypoint(speaker.ActiveGoalPoint.Value, "rally attack"), 14f);
                                peer.Navigator.Clear();
                            }
                            break;
                        case BotBubbleKind.Defense:
                            peer.Stance = BotStance.Aggressive;
                            peer.Goal = BotGoal.MakeGuard(new BotWaypoint(speakerBody.GlobalPosition, "rally defense"), 16f);
                            peer.Navigator.Clear();
                            break;
                        case BotBubbleKind.Follow:
                            peer.Goal = BotGoal.MakeFollow(speaker.PeerId, speaker.Session.DisplayName, 4f);
                            peer.Navigator.Clear();
                            break;
                    }
                    return true;

                case BotIntelligence.PeerBubbleReactionKind.RushToHeal:
                    // A peer that is already healing keeps its current patient rather than
                    // switching to this speaker.
                    if (peer.Goal.Kind == BotGoalKind.Heal) return false;
                    peer.Goal = BotGoal.MakeHeal(speaker.PeerId, speaker.Session.DisplayName);
                    peer.Navigator.Clear();
                    ClearGatherNode(peer);
                    GD.Print($"[bots] {peer.Session.DisplayName} heard {speaker.Session.DisplayName}'s {heardBubble} bubble and is rushing to heal");
                    return true;

                case BotIntelligence.PeerBubbleReactionKind.RallyToDanger:
                    // A peer that already has a combat target is not pulled off its own fight.
                    if (!string.IsNullOrEmpty(peer.CombatTargetLabel)) return false;
                    peer.Stance = BotStance.Aggressive;
                    peer.Goal = BotGoal.MakeGuard(new BotWaypoint(speakerBody.GlobalPosition, "alert rally"), 15f);
                    peer.Navigator.Clear();
                    return true;

                case BotIntelligence.PeerBubbleReactionKind.BuildCampfire:
                    // An ongoing build is never replaced. The reaction also fails if the catalog
                    // has no campfire template.
                    if (peer.Goal.Kind == BotGoalKind.Build || !BotBuildCatalog.TryGet("campfire", out var campfire)) return false;
                    peer.Goal = BotGoal.MakeBuild(campfire, speakerBody.GlobalPosition, peerBody.ModelYaw, BotBuildMode.Gather);
                    peer.ActiveGoalPoint = speakerBody.GlobalPosition;
                    peer.Navigator.Clear();
                    ClearGatherNode(peer);
                    GD.Print($"[bots] {peer.Session.DisplayName} heard {speaker.Session.DisplayName}'s Cold bubble and is building a campfire");
                    return true;

                case BotIntelligence.PeerBubbleReactionKind.ShareRation:
                    if (peerBag == null) return false;
                    var listenerBag = speakerBody.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                    if (listenerBag == null) return false;
                    // The spare slot is looked up again at apply time, which still guarantees the
                    // giver keeps at least one unit.
                    int ownSpare = FindSpareRationSlot(peerBag.Main, heardBubble == BotBubbleKind.Thirsty);
                    if (ownSpare < 0) return false;
                    var ownStack = peerBag.Main[ownSpare];
                    if (ownStack == null || ownStack.IsEmpty) return false;
                    var handOff = new ItemStack(ownStack.ItemId, 1, ownStack.Condition, -1, FireMode.Single, null);
                    // The stack handed over has a count of 1, so any leftover from Add means
                    // nothing was stored.
                    if (listenerBag.Main.Add(handOff) > 0)
                        return false; // speaker's bag too full to take the handoff
                    // The giver's stack is only reduced after the speaker's bag accepted the unit,
                    // so a failed handoff loses nothing.
                    ownStack.Count -= 1;
                    // An emptied slot is set to null so that it reads as free.
                    if (ownStack.Count <= 0) peerBag.Main[ownSpare] = null;
                    peerBag.Main.NotifyChanged();
                    listenerBag.Main.NotifyChanged();
                    // The speaker acknowledges the gift, on top of the giver's own reply queued by
                    // the caller.
                    QueueBubbleReply(speaker, BotBubbleKind.Yes, 1.8f, 2.4f);
                    GD.Print($"[bots] {peer.Session.DisplayName} shared 1x {handOff.ItemId} with {speaker.Session.DisplayName}");
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Index of the first harmless consumable that restores thirst (or hunger),
        /// but only when at least two such units are carried, so the giver keeps one
        /// for itself. Returns -1 otherwise.
        /// </summary>
        private static int FindSpareRationSlot(Inventory bag, bool wantDrink)
        {
            int count = 0;
            int firstIndex = -1;
            int end = bag.Size;
            for (int i = 0; i < end; i++)
            {
                var stack = bag[i];
                if (stack == null || stack.IsEmpty) continue;
                var def = stack.Definition;
                if (!def.IsConsumable) continue;
                bool harmful = false;
                bool restoresTarget = false;
                foreach (var eff in def.Effects)
                {
                    if (eff.Stat == VitalStat.Health && eff.Amount < 0f) harmful = true;
                    // Small sanity penalties, down to -10, are tolerated. Anything that costs
                    // health counts as harmful.
                    if (eff.Stat == VitalStat.Sanity && eff.Amount < -10f) harmful = true;
                    if (wantDrink && eff.Stat == VitalStat.Thirst && eff.Amount > 0f) restoresTarget = true;
                    if (!wantDrink && eff.Stat == VitalStat.Hunger && eff.Amount > 0f) restoresTarget = true;
                }
                if (harmful) continue;
                if (!restoresTarget) continue;
                // Units are summed across all matching stacks. For example, one water in slot 3
                // and one in slot 7 give a count of 2, and slot 3 is returned.
                count += stack.Count;
                if (firstIndex < 0) firstIndex = i;
            }
            // A single unit in total returns -1, so a bot never gives away its last ration.
            return count >= 2 ? firstIndex : -1;
        }

        public void SetBuild(BotEntry bot, BotBuildTemplate template, Vector3 around, float siteYaw = 0f, BotBuildMode mode = BotBuildMode.Gather)
        {
            // The order is marked as explicit, and old navigation and gather state are dropped
            // before the new build goal takes over.
            MarkExplicitOrder(bot);
            bot.Navigator.Clear();
            ClearGatherNode(bot);
            bot.Goal = BotGoal.MakeBuild(template, around, siteYaw, mode);
            bot.ActiveGoalPoint = around;
        }

        /// <summary>
        /// Builder bots walk to each piece of their template in turn and place it
        /// through the same server placement path a player uses. In gather mode a
        /// missing ingredient pauses the build with a gather goal that resumes it.
        /// </summary>
        private void StepBuild(BotEntry bot, PlayerController body, WorldRuntime? world, TerrainField? field, IReadOnlyList<CampSite> camps, int activeTeams, float dt)
        {
            var bag = body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (bag == null || world == null || field == null) return;

            // GatherCooldown doubles as the build swing timer set below. It keeps cooling while
            // the bot walks.
            bot.GatherCooldown = System.Math.Max(0f, bot.GatherCooldown - dt);

            var goal = bot.Goal;
            if (!BotBuildCatalog.TryGet(goal.BuildTemplateId, out var template))
            {
                GD.Print($"[bots] {bot.Session.DisplayName} build template '{goal.BuildTemplateId}' not found");
                StopOrder(bot);
                return;
            }

            // Resolve the site before the first piece; if no flat footprint is found
            // nearby the order ends.
            if (!goal.BuildSiteResolved)
            {
                if (BotBuildCatalog.FindFlatSite(field, world.Surface.Height, goal.BuildSiteCenter, template.FootprintRadius, out var resolvedCenter, out var baseY))
                {
                    goal.BuildSiteCenter = resolvedCenter;
                    goal.BuildSiteBaseY = baseY;
                    goal.BuildSiteResolved = true;
                    GD.Print($"[bots] {bot.Session.DisplayName} chose build site for {template.Name} " +
                             $"at ({resolvedCenter.X:0.0}, {baseY:0.0}, {resolvedCenter.Z:0.0})");
                }
                else
                {
                    GD.Print($"[bots] {bot.Session.DisplayName} could not find a flat editable site " +
                             $"near ({goal.BuildSiteCenter.X:0.0}, {goal.BuildSiteCenter.Z:0.0}) for {template.Name}");
                    StopOrder(bot);
                    return;
                }
            }

            // Skipped pieces also advance the index, so BuildPlacedCount can end up lower than the
            // number of pieces.
            if (goal.BuildPieceIndex >= template.Pieces.Count)
            {
                GD.Print($"[bots] {bot.Session.DisplayName} finished building {template.Name} " +
                         $"({goal.BuildPlacedCount}/{template.Pieces.Count} pieces)");
                StopOrder(bot);
                return;
            }

            var piece = template.Pieces[goal.BuildPieceIndex];
            var (pos, yaw) = BotBuildCatalog.TransformPiece(goal.BuildSiteCenter, goal.BuildSiteBaseY,
                goal.BuildSiteYaw, piece, world.Surface.Height);
            bot.ActiveGoalPoint = pos;

            // Walk into reach of the piece first.
            var here = body.GlobalPosition;
            // Reach is measured horizontally; the height difference to the piece is ignored.
            var toPiece = new Vector2(pos.X - here.X, pos.Z - here.Z);
            float distance = toPiece.Length();
            float reach = 5.9f;
            if (distance > reach)
            {
                // The steering stop distance is max(2.2, 5.9 × 0.7) = 4.13 m. The bot halts well
                // inside the 5.9 m reach instead of hovering at its edge.
                SteerBotToward(bot, body, pos, System.Math.Max(2.2f, reach * 0.7f), world, field, camps, activeTeams, dt);
                return;
            }

            int builderTeam = Session.Teams.TeamOf(bot.PeerId);
            var facePoint = new Vector2(pos.X, pos.Z);
            // A zero move at idle pace holds the bot in place while it faces the piece.
            BotLocomotion.Step(bot, new BotSteerResult(Vector2.Zero, BotPace.Idle, true, false, facePoint), world, builderTeam, activeTeams, dt);
            var toFace = pos - here;
            // Facing is skipped within about 0.1 m horizontally, where the direction is
            // unreliable. The yaw treats -Z as forward.
            if (toFace.X * toFace.X + toFace.Z * toFace.Z > 0.01f)
                body.SetFacing(Mathf.Atan2(-toFace.X, -toFace.Z));

            // Hammer equipped to hand (so broadcasts show the hammer swing).
            EquipHammerIfCarried(body, bag);

            // Only one placement attempt happens per BuildSwingSeconds.
            if (bot.GatherCooldown > 0f) return;

            var plan = BuildPlans.For(piece.ItemId);
            // A piece with no recipe is skipped rather than ending the order.
            if (plan == null) { goal.BuildPieceIndex++; return; }
            if (plan.NeedsStation && !Session.Buildings.HasStation(pos, plan.StationId, true))
            {
                GD.Print($"[bots] {bot.Session.DisplayName} skipped {piece.ItemId}: needs nearby {plan.StationName}");
                goal.BuildPieceIndex++;
                return;
            }

            List<(DroppedItem, int)>? groundTakes = null;
            // Only Gather mode checks and spends materials. Other modes place pieces for free (see
            // the spend below).
            if (goal.BuildMode == BotBuildMode.Gather
                && !TryCheckBuildMaterials(bag, here, plan, out var missingItem, out var missingCount, out groundTakes))
            {
                if (missingItem != null && BotGather.TryResourceForItem(missingItem, out var resKind, out var resName))
                {
                    // The bot gathers a surplus. For example, 3 missing logs become a gather order
                    // for 12, and 3 missing stone become 8.
                    int gatherCount = System.Math.Max(missingCount, resKind == BotResourceKind.Wood ? 12 : 8);
                    GD.Print($"[bots] {bot.Session.DisplayName} pausing {template.Name} to gather {gatherCount}x {missingItem}");
                    var resume = BotGoal.MakeGather(resKind, resName, missingItem, gatherCount, false);
                    // The gather goal carries this build goal and resumes it once the gather is
                    // done.
                    resume.ResumeGoal = goal;
                    bot.Navigator.Clear();
                    ClearGatherNode(bot);
                    bot.Goal = resume;
                    return;
                }
                // A missing item with no known resource source ends the whole order.
                GD.Print($"[bots] {bot.Session.DisplayName} stopped building {template.Name}: missing {missingCount}x {missingItem}");
                StopOrder(bot);
                return;
            }

            bot.GatherCooldown = BuildSwingSeconds;
            // ComboStep alternates between 0 and 1, so consecutive swings differ.
            bot.ComboStep = (bot.ComboStep + 1) % 2;
            body.BotEmitSwing(bot.ComboStep, body.ModelYaw);

            // A positive result from ServerPlace means the piece was placed. Materials are spent
            // only then, and a rejected piece is skipped, not retried.
            if (Session.Buildings.ServerPlace(piece.ItemId, pos, yaw, bot.PeerId, out var lastPlace) > 0)
            {
                if (goal.BuildMode == BotBuildMode.Gather)
                    SpendBuildMaterials(bag, here, plan, groundTakes);
                goal.BuildPlacedCount++;
                goal.BuildPieceIndex++;
            }
            else
            {
                GD.Print($"[bots] {bot.Session.DisplayName} skipped piece #{goal.BuildPieceIndex} ({piece.ItemId}) in {template.Name}: {lastPlace}");
                goal.BuildPieceIndex++;
            }
        }

        private static void EquipHammerIfCarried(PlayerController body, PlayerInventory bag)
        {
            for (int i = 0; i < bag.Main.Size; i++)
            {
                var stack = bag.Main[i];
                if (stack == null || stack.IsEmpty || !stack.Definition.IsHammer) continue;
                // If the hammer is already held, nothing changes. Either way the first hammer
                // found ends the search.
                if (body.HeldItemId != stack.ItemId)
                {
                    // Selected is only moved for indices 0–8. A hammer further back is still put
                    // in hand through UpdateHeldWeapon.
                    if (i < 9) bag.Selected = i;
                    body.UpdateHeldWeapon(stack);
                }
                return;
            }
        }

        /// <summary>Check that the bag plus nearby ground drops cover every ingredient
        /// of one piece; the drops to use are returned in <paramref name="groundTakes"/>.</summary>
        private bool TryCheckBuildMaterials(PlayerInventory bag, Vector3 builderPos, RecipeDefinition plan,
            out string? missingItem, out int missingCount, out List<(DroppedItem, int)> groundTakes)
        {
            missingItem = null;
            missingCount = 0;
            // groundTakes is never null, even on failure. The caller only uses it after a
            // successful check.
            groundTakes = new List<(DroppedItem, int)>();

            const float searchRadiusSq = 8f * 8f;
            foreach (var ing in plan.Ingredients)
            {
                // The bag is counted first, and ground drops only cover the shortfall.
                int inBag = bag.Main.CountOf(ing.ItemId);
                int shortBy = ing.Count - inBag;
                if (shortBy <= 0) continue;
                foreach (var drop in Session.Drops.Items)
                {
                    if (shortBy <= 0) break;
                    if (!GodotObject.IsInstanceValid(drop) || drop.Stack.IsEmpty) continue;
                    if (drop.Stack.ItemId != ing.ItemId) continue;
                    if (drop.GlobalPosition.DistanceSquaredTo(builderPos) > searchRadiusSq) continue;
                    // A drop contributes at most what is still short. For example, needing 4 stone
                    // with 1 in the bag takes 3 from a drop of 10.
                    int take = System.Math.Min(shortBy, drop.Stack.Count);
                    groundTakes.Add((drop, take));
                    shortBy -= take;
                }
                if (shortBy > 0)
                {
                    missingItem = ing.ItemId;
                    missingCount = shortBy;
                    return false;
                }
            }
            return true;
        }

        /// <summary>Take the planned ground drops, then remove whatever the piece still
        /// needs from the bag.</summary>
        private void SpendBuildMaterials(PlayerInventory bag, Vector3 builderPos, RecipeDefinition plan, List<(DroppedItem, int)>? groundTakes)
        {
            if (groundTakes != null)
            {
                // Drops that became invalid since the check are skipped, and their planned amount
                // is not taken.
                foreach (var (drop, take) in groundTakes)
                {
                    if (GodotObject.IsInstanceValid(drop))
                        Session.Drops.ServerTake(drop.DropId, builderPos, take);
                }
            }
            foreach (var ing in plan.Ingredients)
            {
                int fromGround = 0;
                if (groundTakes != null)
                {
                    foreach (var (drop, take) in groundTakes)
                    {
                        if (GodotObject.IsInstanceValid(drop) && drop.Stack.ItemId == ing.ItemId)
                            fromGround += take;
                    }
                }
                // The bag pays whatever the planned ground takes do not cover. With 4 stone needed
                // and 3 planned from the ground, 1 comes from the bag.
                int fromBag = System.Math.Max(0, ing.Count - fromGround);
                if (fromBag > 0)
                    bag.Main.Remove(ing.ItemId, fromBag);
            }
            // The sync is pushed once, after all removals.
            bag.PushSync();
        }

        public void SetHuntAnimals(BotEntry bot, string? species = null)
        {
            MarkExplicitOrder(bot);
            bot.Navigator.Clear();
            // Each hunt order clears the old roam point, so the new hunt does not roam toward a
            // stale spot.
            bot.HuntRoamPoint = null;
            bot.Goal = BotGoal.MakeHuntAnimals(species);
        }

        public void SetHuntZombies(BotEntry bot)
        {
            MarkExplicitOrder(bot);
            bot.Navigator.Clear();
            bot.HuntRoamPoint = null;
            bot.Goal = BotGoal.MakeHuntZombies();
        }

        public void SetHuntTeam(BotEntry bot, int team)
        {
            MarkExplicitOrder(bot);
            bot.Navigator.Clear();
            bot.HuntRoamPoint = null;
            bot.Goal = BotGoal.MakeHuntTeam(team);
        }

        public void SetHuntPlayer(BotEntry bot, long targetPeerId, string name)
        {
            MarkExplicitOrder(bot);
            bot.Navigator.Clear();
            bot.HuntRoamPoint = null;
            bot.Goal = BotGoal.MakeHuntPlayer(targetPeerId, name);
        }

        /// <summary>A hostile act lands on a bot: its temper rises toward the
        /// ceiling of its stance.</summary>
        private static void Provoke(BotEntry bot)
        {
            // Provoke is told the stance's baseline, so the rise depends on the current stance.
            bot.Temper.Provoke(BotCombat.AggressionBaseline(bot.Stance));
        }

        /// <summary>Let the temper settle toward the stance's baseline, held up while
        /// the bot is engaged in a fight other than an animal hunt.</summary>
        private static void StepAggression(BotEntry bot, float dt)
        {
            float baseline = BotCombat.AggressionBaseline(bot.Stance);
            // An animal hunt does not count as engaged, so the temper still settles while hunting.
            bool engaged = !string.IsNullOrEmpty(bot.CombatTargetLabel)
                && (bot.Goal.Kind != BotGoalKind.Hunt || bot.Goal.HuntKind != BotHuntKind.Animals);
            bot.Temper.Settle(baseline, dt, engaged, false, 0.5f);
        }

        public void SetStance(BotEntry bot, BotStance stance)
        {
            bot.Stance = stance;
        }

        /// <summary>Called when a bot is hurt by a player. Remembers the attacker so
        /// <see cref="FindCombatTarget"/> can target that exact player even when
        /// nothing hostile is otherwise within scan range.</summary>
        public void NoteHurtByPlayer(long botPeerId, long attackerPeerId)
        {
            if (!_bots.TryGetValue(botPeerId, out var bot)) return;
            var host = Session.Host;
            // Without a host there is no uptime clock, so the hit is not recorded at all.
            if (host == null) return;
            bot.LastAttackerPeer = attackerPeerId;
            // Only one last attacker is remembered. Recording a player clears any animal attacker.
            bot.LastAttackerAnimal = 0;
            bot.LastHurtAt = host.UptimeSeconds;
            // Zeroing the scan timer forces a target sweep on the next combat step.
            bot.CombatScanTimer = 0f;
            Provoke(bot);
            var body = bot.Body;
            if (body != null && !body.IsDead && GodotObject.IsInstanceValid(body))
                TriggerBotTraumaSnap(bot, body, 1f, "taking fire");
        }

        /// <summary>Same as NoteHurtByPlayer but for animals: the attacker is the
        /// specific animal whose swing connected, not merely the nearest hostile.</summary>
        public void NoteHurtByAnimal(long botPeerId, int animalPackedId)
        {
            if (!_bots.TryGetValue(botPeerId, out var bot)) return;
            var host = Session.Host;
            if (host == null) return;
            bot.LastAttackerAnimal = animalPackedId;
            // Recording an animal attacker clears any remembered player.
            bot.LastAttackerPeer = 0;
            bot.LastHurtAt = host.UptimeSeconds;
            bot.CombatScanTimer = 0f;
            Provoke(bot);
            var body = bot.Body;
            if (body != null && !body.IsDead && GodotObject.IsInstanceValid(body))
                TriggerBotTraumaSnap(bot, body, 0.9f, "creature strike");
        }

        /// <summary>Per-frame combat and survival step: cools timers, runs reflex
        /// self-care, picks a target and fights it, or checks a recent loot cache.
        /// Returns true when this pre-empts the current goal.</summary>
        private bool StepBotCombatAndSurvival(BotEntry bot, PlayerController body,
            WorldRuntime? world, TerrainField? field,
            IReadOnlyList<CampSite> camps, int activeTeams, float dt)
        {
            double now = Session.Host?.UptimeSeconds ?? 0.0;

            if (bot.AttackCooldown > 0f)
                bot.AttackCooldown = System.Math.Max(0f, bot.AttackCooldown - dt);
            if (bot.ReloadTimer > 0f)
                bot.ReloadTimer = System.Math.Max(0f, bot.ReloadTimer - dt);
            if (bot.RecoilBloom > 0f)
                bot.RecoilBloom = System.Math.Max(0f, bot.RecoilBloom - dt * 2.4f);
            if (bot.ReflexCooldown > 0f) bot.ReflexCooldown = System.Math.Max(0f, bot.ReflexCooldown - dt);
            bot.StrafeTimer -= dt;
            if (bot.StrafeTimer <= 0f)
            {
                // Re-roll every 1.4–2.8s.
                bot.StrafeTimer = 1.4f + (float)(_rng.NextDouble() * 1.4);
                // The strafe direction flips on every re-roll, so the bot weaves from side to
                // side.
                bot.StrafeSign = -bot.StrafeSign;
            }

            StepAggression(bot, dt);

            // Reflex self-care. Cooldown keeps it from chain-eating across several ticks.
            var reflexInv = bot.Inventory;
            var reflexVitals = bot.Vitals;
            if (bot.ReflexCooldown <= 0f && reflexVitals is not null && reflexInv is not null)
            {
                var fix = BotReflexes.TrySurvive(reflexVitals, reflexInv.Main);
                if (fix is not null)
                {
                    // After a successful fix, reflexes wait 4 s. When nothing was needed, they
                    // check again after 0.6 s.
                    bot.ReflexCooldown = BotReflexes.UseCooldownSeconds;
                    GD.Print($"[bots] {bot.Session.DisplayName} used {fix} (HP {reflexVitals.CurrentHealth:0}/{reflexVitals.MaxHealth:0}, bleed {reflexVitals.CurrentBleeding:0})");
                }
                else
                {
                    bot.ReflexCooldown = 0.6f;
                }
            }

            // Sweep for a target only on the scan cadence, unless already fighting
            // or recently hurt.
            if (bot.CombatScanTimer > 0f)
                bot.CombatScanTimer = System.Math.Max(0f, bot.CombatScanTimer - dt);
            // A LastHurtAt of 0 means the bot has never been hurt. Hits count as recent for 12 s.
            bool wasHurtRecently = bot.LastHurtAt > 0.0 && (now - bot.LastHurtAt) <= BotCombat.RetaliateMemorySeconds;
            CombatTarget? target = null;
            // A bot that had a target, or was recently hurt, re-sweeps every tick. Otherwise it
            // only sweeps when the scan timer runs out.
            if (bot.HadCombatTarget | wasHurtRecently || bot.CombatScanTimer <= 0f)
            {
                int botTeam = Session.Teams.TeamOf(bot.PeerId);
                target = FindCombatTarget(bot, body, field, botTeam, now);
                bot.HadCombatTarget = target != null;
                // With no target found, the next sweep waits 0.2 s. A found target sets
                // HadCombatTarget instead, which keeps sweeps going every tick.
                if (target == null) bot.CombatScanTimer = 0.2f;
            }

            if (target != null)
            {
                // An empty label means the target is newly spotted. The Danger call is also held
                // back while the convo cooldown runs.
                if (string.IsNullOrEmpty(bot.CombatTargetLabel) && bot.ConvoCooldown <= 0f)
                {
                    bot.ConvoCooldown = ConvoCooldownSeconds;
                    // A bot that just spotted a hostile calls out once.
                    ShowBubble(bot, BotBubbleKind.Danger, 3.2f, false, true);
                }
                bot.CombatTargetLabel = target.Value.Label;
                bot.ActiveGoalPoint = target.Value.Position;
                ExecuteCombatTick(bot, body, reflexInv, target.Value,
                    world, field, camps, activeTeams, now, dt);
                return true; // combat pre-empts its goal for this tick
            }

            // Not fighting: if a recent hit left a loot cache behind, go check it
            // before resuming the goal. TryStepLoot returns false once the cache is
            // done, so the goal resumes on the following ticks.
            if (bot.LootPoint is Vector3 cache && reflexInv is not null)
            {
                // An expired cache is dropped, and the goal resumes this same tick.
                if (now > bot.LootUntil) bot.LootPoint = null;
                else if (TryStepLoot(bot, body, reflexInv, world, field, camps, activeTeams, dt))
                    return true; // looting pre-empts the goal for this tick
            }

            return false; // resume the current goal
        }

        /// <summary>
        /// Resolve which body, if any, this bot should fight on the current sweep:
        /// a hunt order's quarry first, then a recent attacker, then a player in PvP
        /// outside the camps, and finally an animal within the stance's radar.
        /// </summary>
        private CombatTarget? FindCombatTarget(BotEntry bot, PlayerController body,
            TerrainField? field, int botTeam, double now)
        {
            var botPos = body.GlobalPosition;
            bool recentlyHurt = bot.LastHurtAt > 0.0
                && (now - bot.LastHurtAt) <= BotCombat.RetaliateMemorySeconds;

            // Forget chases that were given up on once their time has passed.
            if (bot.Uncatchable.Count > 0)
            {
                // Expired keys are collected first, because entries cannot be removed while the
                // dictionary is being enumerated.
                List<long>? expired = null;
                foreach (var (key, until) in bot.Uncatchable)
                {
                    if (now >= until)
                        (expired ??= new List<long>()).Add(key);
                }
                if (expired != null)
                {
                    foreach (var key in expired)
                        bot.Uncatchable.Remove(key);
                }
            }

            if (bot.Goal.Kind == BotGoalKind.Hunt)
            {
                var hunted = bot.Goal.HuntKind switch
                {
                    BotHuntKind.Animals => FindSpottedAnimal(bot, body, BotCombat.HuntSearchRadius, false, bot.Goal.HuntSpecies, false, false, now),
                    BotHuntKind.Zombies => FindSpottedAnimal(bot, body, BotCombat.HuntSearchRadius, true, string.Empty, false, false, now),
                    BotHuntKind.Team => FindNearestEnemyPlayer(bot.PeerId, botPos, field, bot.Goal.HuntTeam, 0L, BotCombat.HuntSearchRadius, null, 0.0),
                    BotHuntKind.Player => FindNearestEnemyPlayer(bot.PeerId, botPos, field, 0, bot.Goal.HuntPeerId, BotCombat.HuntSearchRadius, null, 0.0),
                    _ => (CombatTarget?)null
                };
                // Quarry marked as uncatchable is ignored until its entry expires.
                if (hunted.HasValue && !bot.Uncatchable.ContainsKey(ChaseKey(hunted.Value))) return hunted;
                // A hunt order looks for nothing else.
                if (bot.Goal.HuntKind is BotHuntKind.Animals or BotHuntKind.Zombies or BotHuntKind.Team or BotHuntKind.Player) return null;
            }

            // A passive bot doesn't go looking for a fight.
            if (bot.Stance == BotStance.Passive) return null;

            // Remembered attacker beats the radar: we were just hit.
            if (recentlyHurt)
            {
                if (bot.LastAttackerPeer != 0)
                {
                    // A remembered attacker is looked for out to 64.4 m, beyond the normal radar
                    // range.
                    var attacker = FindNearestEnemyPlayer(bot.PeerId, botPos, field, 0, bot.LastAttackerPeer, 64.4f, null, 0.0);
                    if (attacker is not null) return attacker;
                }
                if (bot.LastAttackerAnimal != 0)
                {
                    // Find the specific animal by id rather than nearest-hostile, so a
                    // bot struck by a wolf next to a bear doesn't misattribute.
                    foreach (var a in Session.Animals.Animals)
                    {
                        if (a.IsDead) continue;
                        if (a.Id.Packed != bot.LastAttackerAnimal) continue;
                        if (a.Position.DistanceTo(botPos) > 64.4f) continue;
                        return ToAnimalTarget(a);
                    }
                }
            }

            // The radar covers 46 m when aggressive and 22 m otherwise, scaled by the temper's
            // ScanFactor.
            float range = (bot.Stance == BotStance.Aggressive ? 46f : 22f)
                * BotCombat.ScanFactor(bot.Temper.Level);

            // Players are only targets in PvP, and never while standing inside a camp.
            if (Session.Teams.Rules.IsPvP)
            {
                // Without a terrain field the camp check is skipped, so players can still be
                // targeted.
                if (field == null || !CampSites.Covers(field, botPos.X, botPos.Z, 0f))
                {
                    var playerTarget = FindNearestEnemyPlayer(bot.PeerId, botPos, field, 0, 0L, range, bot, now);
                    if (playerTarget is not null) return playerTarget;
                }
            }

            // Peaceful animals become targets at a temper of 0.45 or above, or always when
            // aggressive.
            bool targetPeaceful = bot.Temper.Level >= BotCombat.PredatorAggression || bot.Stance == BotStance.Aggressive;
            return FindSpottedAnimal(bot, body, range, false, string.Empty, true, targetPeaceful, now);
        }

        /// <summary>Whether a species matches a hunt: zombies only, or any non-zombie
        /// species (optionally limited to one id).</summary>
        private static bool Wanted(AnimalSpecies species, bool zombiesOnly, string speciesFilter)
        {
            // The zombie id is matched exactly, while the species filter ignores case.
            bool isZombie = species.Id == "zombie";
            if (!zombiesOnly)
                return !isZombie && (speciesFilter.Length == 0 || species.Id.Equals(speciesFilter, System.StringComparison.OrdinalIgnoreCase));
            return isZombie;
        }
    }
}
