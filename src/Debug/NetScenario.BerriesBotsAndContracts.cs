/*
 * Runs four networked test scenarios from per-frame handlers: two clients agreeing on and picking
 * one berry clump, a PvP host whose scripted bots are seen and fought by a client, bots filling an
 * empty host's player slots, and a host watching a Clear Passage contract complete. Each handler
 * returns early until the objects it needs exist, then moves through stages recorded in shared
 * scenario fields, so the same method is simply called again on every frame. Host handlers spawn
 * bots, give them orders and read server state. Client handlers move the local body, press input
 * actions and check what was replicated. Every outcome is reported through Finish with a pass flag
 * and a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Bots;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug
{
    public sealed partial class NetScenario : Node
    {
        // --- "pickberry" --------------------------------------------------------------------------
        // Alice walks to a clump that both machines found by the same deterministic enumeration and
        // asks to pick it; Bob watches the same clump go.

        /// <summary>
        /// Alice: walk over to the chosen clump, then ask to pick it every 1.5 s, at most six times,
        /// as long as the prompt at her feet offers that same clump.
        /// </summary>
        private void BerryPicker(GameSession session, double delta)
        {
            // Any of these can still be null while the session or world is loading; the method
            // then returns and tries again on the next frame.
            PlayerController body = session.LocalClient?.Body;
            WorldRuntime runtime = WorldRuntime.Current;
            BushCutField cuts = BushCutField.Current;
            if (body == null || runtime == null || cuts == null)
                return;

            // Zero means no clump has been chosen yet. Once set, the id and centre stay fixed for
            // the rest of the run, so the enumeration repeats only until it first yields a clump.
            if (_berryTargetId == 0)
            {
                (long clumpId, Vector3 centre)? first = FindDeterministicBerries(runtime);
                // No clump found yet; nothing is recorded, so the next frame searches again.
                if (first is null)
                    return;
                (long clumpId, Vector3 centre) = first.Value;
                _berryTargetId = clumpId;
                _berryTargetPos = centre;
                GD.Print($"[scenario] alice: going to berry clump {_berryTargetId} at {_berryTargetPos.Snapped(Vector3.One * 0.1f)}");
            }

            // This check comes before any movement or request, so a pick that has already landed
            // ends the run even if Alice is far from the clump or has used up all her requests.
            if (BushCuts.IsCut(_berryTargetId))
            {
                // Picked: the clump must no longer be drawn near where it stood.
                List<GroundCover.BerryClump> nearby = new();
                // Gathers the clumps still offered around the old centre. Only the absence of the
                // target id matters for the pass, so other clumps standing nearby do not affect
                // the result.
                GroundCover.BerriesNear(runtime.Surface, _berryTargetPos, 0.5f, 1f, nearby);
                Finish(!nearby.Exists(c => c.Id == _berryTargetId),
                    $"alice: clump {_berryTargetId} is picked here and no longer offered");
                return;
            }

            // The standing point is 0.2 m east of the clump centre and 0.1 m above the ground
            // height there, so the body is not placed inside the terrain.
            Vector3 there = _berryTargetPos + new Vector3(0.2f, 0, 0);
            there.Y = runtime.Surface.Height((float)there.X, (float)there.Z) + 0.1f;
            // She is teleported rather than walked there. Each teleport resets the clock, so the
            // 1.5 s wait starts only once she is at the spot. Example: 3 m away she is moved and
            // the clock goes to 0; the next frame finds her within 0.5 m and starts counting.
            if (body.GlobalPosition.DistanceTo(there) > 0.5f)
            {
                body.GlobalPosition = there;
                body.Velocity = Vector3.Zero;
                _berryClock = 0;
                return;
            }

            _berryClock += delta;
            // Requests are at least 1.5 s of accumulated delta apart. After six requests the
            // method only waits for IsCut to turn true, and nothing in this method ends the run if
            // it never does.
            if (_berryClock < 1.5 || _berryRequests >= 6)
                return;
            _berryClock = 0;
            (long clumpId, Vector3 clumpCentre, int meshIndex, bool open)? offered =
                cuts.NearestForage(body.GlobalPosition);
            GD.Print($"[scenario] alice: offered {(offered is null ? "nothing" : $"{offered.Value.clumpId} (mesh {offered.Value.meshIndex})")}; picking {_berryTargetId}");
            // A pick is requested only when the nearest forage prompt at her feet names the target
            // clump. A different clump, or no prompt at all, fails the run at once.
            if (offered?.clumpId != _berryTargetId)
                Finish(false, $"alice: standing a step from clump {_berryTargetId}, the prompt offered {offered?.clumpId.ToString() ?? "nothing"}");
            else
            {
                // The counter goes up before the request is sent, so the six-request cap holds
                // whatever the request leads to.
                _berryRequests++;
                cuts.RequestPick(_berryTargetId, body.GlobalPosition);
            }
        }

        /// <summary>Bob: watch the same clump and pass once it is cut and no longer drawn here.</summary>
        private void BerryWatch(GameSession session, double delta)
        {
            // Bob needs a body and a world runtime; the pattern also binds runtime for the rest of
            // the method.
            if (session.LocalClient?.Body == null
                || WorldRuntime.Current is not { } runtime)
                return;

            // Bob calls the same FindDeterministicBerries as Alice, which is how both machines
            // settle on one id without exchanging it. He returns right after choosing, so the cut
            // check starts on the next frame.
            if (_berryTargetId == 0)
            {
                (long, Vector3)? first = FindDeterministicBerries(runtime);
                if (first is { } pick)
                {
                    _berryTargetId = pick.Item1;
                    _berryTargetPos = pick.Item2;
                    GD.Print($"[scenario] bob: watching berry clump {_berryTargetId}");
                }
                return;
            }

            // Bob passes on the same two conditions as Alice: the cut is known here and the clump
            // no longer shows up near its old centre. Until then the method does nothing.
            if (BushCuts.IsCut(_berryTargetId))
            {
                List<GroundCover.BerryClump> nearby = new();
                GroundCover.BerriesNear(runtime.Surface, _berryTargetPos, 0.5f, 1f, nearby);
                Finish(!nearby.Exists(c => c.Id == _berryTargetId),
                    $"bob: clump {_berryTargetId} picked by alice, and drawn bare here");
            }
        }

        // --- "bots": AI-controlled players on a PvP host, seen by a client ---------------------

        private void WatchBotsHost(GameSession session)
        {
            // _botsSpawned splits the method: the setup after this block runs once, and every
            // later call only checks the phases and returns.
            if (_botsSpawned)
            {
                // The enemy bot walked at least 4 m, took a PvP hit and fired back; the run passes
                // once every other phase is done as well.
                PlayerController shooter =
                    _scenarioBot?.Body;
                PlayerVitals vitals;
                // All of these must hold together: the bot has a Vitals node, stands at least 4 m
                // from where it spawned, the host counts at least one landed player hit, and the
                // bot is below full health.
                if (shooter != null
                    && (vitals = shooter.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"))) != null
                    && shooter.GlobalPosition.DistanceTo(_botStartPos) >= 4.0
                    && session.PlayerHits.Landed > 0 && vitals.CurrentHealth < vitals.MaxHealth)
                {
                    // Once: have the bot hunt alice back and show a Danger bubble.
                    PlayerController alice;
                    // The flag makes the retaliation orders go out once, even though this block is
                    // entered on every frame while its conditions hold.
                    if (!_botRetaliationOrdered && (alice = Named(session, MeshBuilder)) != null)
                    {
                        _botRetaliationOrdered = true;
                        // The enemy was spawned Passive; switching it to Defensive, hunting the
                        // MeshBuilder player and raising a Danger bubble for the peers is what
                        // should let Alice's client see the return fire and the bubble.
                        session.Bots.SetStance(_scenarioBot, BotStance.Defensive);
                        session.Bots.SetHuntPlayer(_scenarioBot, alice.PeerId, MeshBuilder);
                        session.Bots.ShowBubble(_scenarioBot, BotBubbleKind.Danger, 6, notifyPeers: true);
                        GD.Print($"[scenario] host ordered {_scenarioBot.Session.DisplayName} to retaliate against alice + emitted Danger bubble");
                    }

                    // A shot index above zero counts as the bot having fired back; from then on
                    // the delay adds frame time on each call that gets this far.
                    if (shooter.ShotIndex > 0)
                    {
                        _botShotDelay += GetProcessDeltaTime();
                        // The run passes only after 0.6 s of delay has built up and phases 4 to 7
                        // have each set their flag, so the checks below must succeed first.
                        // Example: the bot has fired and the delay passes 0.6 s, but with the
                        // builder at one piece the method keeps waiting.
                        if (_botShotDelay >= 0.6 && _crafterDone && _driverDone && _builderDone && _freeWillDone)
                        {
                            float walked = (float)(shooter.GlobalPosition.DistanceTo(_botStartPos));
                            // Driven distance falls back to 0 when no car was placed, so the
                            // message can still be built.
                            float driven = _driverCar == null ? 0 :
                                (float)(_driverCar.GlobalPosition.DistanceTo(_driverCarStart));
                            // Pieces built are the current record count minus the count taken just
                            // before the builder bot was spawned.
                            int built = session.Buildings.Records.Count() - _buildStartPieceCount;
                            Finish(true,
                                $"host verified bots: {_scenarioBot.Session.DisplayName} walked {walked:0.0}m, took PvP hit ({vitals.CurrentHealth:0.#}/{vitals.MaxHealth:0.#} HP) & returned fire (shots={shooter.ShotIndex}); " +
                                $"{_crafterBot?.Session.DisplayName} crafted torch & deposited logs; {_driverBot?.Session.DisplayName} drove mule4 {driven:0.0}m; " +
                                $"{_builderBot?.Session.DisplayName} built {built} piece(s); {_freeBot?.Session.DisplayName} free-will chose {_freeBot?.FreeWillAction}");
                        }
                    }
                }

                // Phase 7: the free-will bot logs its decision once.
                if (!_freeWillDone && _freeBot != null && _freeBot.FreeWillEnabled)
                {
                    // Both a chosen action and a non-idle goal are needed, so a bot that has
                    // picked an action but not yet set off on it does not count.
                    bool active = _freeBot.FreeWillAction != BotFreeWillAction.None && _freeBot.Goal.Kind != BotGoalKind.Idle;
                    if (active)
                    {
                        _freeWillDone = true;
                        GD.Print($"[scenario] {_freeBot.Session.DisplayName} (free:{_freeBot.ProfileId}) autonomously picked {_freeBot.FreeWillAction} -> {_freeBot.Order}");
                    }
                }

                // Phase 6: the builder is done once at least two pieces were placed and it went idle.
                if (!_builderDone && _builderBot != null)
                {
                    // This counts every record added since the snapshot, not only pieces placed by
                    // the builder.
                    int built = session.Buildings.Records.Count() - _buildStartPieceCount;
                    // The idle goal stands for the build order having ended; both checks together
                    // stop a build still in progress with two pieces from passing.
                    if (built >= 2 && _builderBot.Goal.Kind == BotGoalKind.Idle)
                    {
                        _builderDone = true;
                        GD.Print($"[scenario] {_builderBot.Session.DisplayName} finished live build ({built} piece(s) placed in BuildField)");
                    }
                }

                // Phase 5: the driver sits in the car, the host controls it, and the car has moved
                // at least 8 m.
                if (!_driverDone)
                {
                    PlayerController dBody = _driverBot?.Body;
                    // IsInstanceValid covers a car node that was freed after it was placed.
                    if (dBody != null && _driverCar != null && GodotObject.IsInstanceValid(_driverCar))
                    {
                        float driven = (float)(_driverCar.GlobalPosition.DistanceTo(_driverCarStart));
                        // Being seated in this car is not enough: ControllerPeer must also be 1,
                        // and the car must be at least 8 m from where it was placed.
                        bool inSeat = dBody.CurrentSeat?.Vehicle == _driverCar && _driverCar.ControllerPeer == 1;
                        if (inSeat && driven >= 8f)
                        {
                            _driverDone = true;
                            GD.Print($"[scenario] {_driverBot.Session.DisplayName} boarded mule4 #{_driverCar.VehicleId} and drove {driven:0.0} m");
                        }
                    }
                }

                // Phase 4: once the crafter holds a torch it is sent to the Team-2 camp; it is done
                // when that camp store holds at least 4 logs.
                if (!_crafterDone)
                {
                    PlayerController cBody = _crafterBot?.Body;
                    if (cBody != null)
                    {
                        PlayerInventory cInv = cBody.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                        // The dropoff order is sent once, on the first frame the crafter holds a
                        // torch; the else branch runs only on later frames, after that order.
                        if (cInv != null && !_crafterDropoffOrdered && cInv.CountOf("torch") >= 1)
                        {
                            _crafterDropoffOrdered = true;
                            session.Bots.SetDropoff(_crafterBot, BotDropoffMode.Camp);
                            GD.Print($"[scenario] {_crafterBot.Session.DisplayName} crafted torch; ordered dropoff at Team 2 camp tent");
                        }
                        else if (cInv != null && _crafterDropoffOrdered)
                        {
                            // The camp store has to hold the logs.
                            Inventory campStore = session.Buildings.CampStoreContents(2, null);
                            // The crafter was given exactly four logs at spawn, so reaching four
                            // needs all of them to arrive unless the team-2 store already held
                            // some.
                            if (campStore != null && campStore.CountOf("wood_log") >= 4)
                            {
                                _crafterDone = true;
                                GD.Print($"[scenario] {_crafterBot.Session.DisplayName} deposited {campStore.CountOf("wood_log")}x wood_log into Team 2 camp tent store");
                            }
                        }
                    }
                }
                // Every call after the spawn ends here, so the setup below never runs twice.
                return;
            }

            // Setup waits until the MeshBuilder player's body and inventory exist on the host,
            // since that player is armed below.
            PlayerController shooterBody = Named(session, MeshBuilder);
            PlayerInventory shooterBag = shooterBody?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (shooterBody == null || shooterBag == null)
                return;

            // Without PvP rules the run fails at once and names the launch features it needs.
            if (!(session.Teams.Rules).IsPvP)
            {
                Finish(false, $"the host is not PvP ({session.Teams.Rules.Describe()}); run with -features=pvp|teams=2");
                return;
            }
            // This start is kept when there is no runtime, or when all eight candidates lie inside
            // a camp site.
            Vector3 start = shooterBody.GlobalPosition + new Vector3(45, 0, 0);

            // Phase 3: start 45 m east of alice, stepping on 20 m at a time until the spot is clear
            // of every camp site.
            WorldRuntime runtime = session.Runtime;
            if (runtime != null)
            {
                const float clearOfTeamOne = 4f;
                // Tries points 45, 65, 85 and so on east of Alice; with k from 0 to 7 the last
                // candidate is 45 + 7 × 20 = 185 m.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 candidate = shooterBody.GlobalPosition
                        + new Vector3(45f + k * 20f, 0, 0);
                    // Each point is tested with a 4 m margin, and the first one no camp site
                    // covers wins.
                    if (!CampSites.Covers(runtime.Field, (float)candidate.X, (float)candidate.Z, clearOfTeamOne))
                    { start = candidate; break; }
                }
            }

            // The enemy joins team 2 with the hunter kit and is not persisted; a failed spawn ends
            // the run with the spawn error.
            if (!session.Bots.Spawn("Torsten", requestedTeam: 2, requestedKit: "hunter",
                    persist: false, at: start,
                    yaw: 0, out BotEntry enemy, out string error))
            {
                Finish(false, "host failed to spawn bot: " + error);
                return;
            }
            _scenarioBot = enemy;
            // Walking distance is measured from the spawned body's actual position, not from the
            // requested point.
            _botStartPos = enemy.Body.GlobalPosition;
            _botsSpawned = true;
            session.Bots.SetStance(enemy, BotStance.Passive);
            // The goto point lies 14 m east, leaving the 4 m walk check plenty of room to pass
            // before the bot arrives.
            Vector3 eastPatrol = _botStartPos + new Vector3(14, 0, 0);
            session.Bots.SetGoto(enemy, new BotWaypoint(eastPatrol, "patrol point"), arriveRadius: 2);

            // Alice gets a loaded rifle to start the fight with.
            shooterBag.ServerGive(new ItemStack(Rifle, 1, 1f, RifleRounds));

            // --- Phase 4: a crafter bot at the Team-2 camp tent crafts a torch --------------
            Vector3 crafterSpawn = start;
            if (runtime != null)
            {
                foreach (CampSite site in CampSites.Of(runtime.Field))
                {
                    // The crafter stands 1.5 m east of the first team-2 tent; without a team-2
                    // site it spawns at the enemy's start.
                    if (site.Team == 2) { crafterSpawn = CampSites.Tent(site) + new Vector3(1.5f, 0, 0); break; }
                }
            }
            // A failed spawn, a missing inventory or a missing torch recipe each fail the run and
            // stop the setup there.
            if (session.Bots.Spawn("Freja", requestedTeam: 2, requestedKit: "empty",
                    persist: false, at: crafterSpawn,
                    yaw: 0, out BotEntry crafterEntry, out string crafterError))
            {
                PlayerInventory cInv = crafterEntry?.Body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
                RecipeDefinition torchRecipe = RecipeDatabase.Get("torch");
                if (cInv != null && torchRecipe != null)
                {
                    _crafterBot = crafterEntry;
                    session.Bots.SetStance(crafterEntry, BotStance.Passive);
                    // Torch inputs plus the four logs the camp store should end up holding.
                    cInv.ServerGive(new ItemStack("cloth", 1));
                    cInv.ServerGive(new ItemStack("scrap_metal", 1, 1f));
                    cInv.ServerGive(new ItemStack("wood_log", 4));
                    // The items are handed over before the craft order, so the inputs are already
                    // in the bag when crafting is requested.
                    session.Bots.SetCraft(crafterEntry, torchRecipe);
                    GD.Print($"[scenario] host spawned {_crafterBot.Session.DisplayName} at Team 2 camp to craft torch and drop off logs");
                }
                else
                {
                    Finish(false, "host failed to set up Phase 4 crafter bot: " + crafterError);
                    return;
                }
            }
            else
            {
                Finish(false, "host failed to set up Phase 4 crafter bot: " + crafterError);
                return;
            }

            // --- Phase 5: a driver bot boards an empty mule4 parked 18 m north and drives it ---
            Vector3 mulePos = _botStartPos + new Vector3(0, 0, 18);
            // The car is placed 18 m along +Z from the enemy's start with yaw 0; a null placement
            // fails the run.
            Vehicle driverCar = session.Vehicles.ServerPlace(
                "mule4", mulePos, 0f);

            if (driverCar != null)
            {
                // The driver spawns 2.2 m east of the car; a failed spawn or a null entry fails
                // the run.
                if (session.Bots.Spawn("Astrid", requestedTeam: 2, requestedKit: "driver",
                        persist: false, at: mulePos + new Vector3(2.2f, 0, 0),
                        yaw: 0, out BotEntry driverEntry, out string driverError)
                    && driverEntry != null)
                {
                    _driverCar = driverCar;
                    // The car's start is read after placement, and phase 5 measures its 8 m from
                    // here.
                    _driverCarStart = driverCar.GlobalPosition;
                    _driverBot = driverEntry;
                    session.Bots.SetStance(driverEntry, BotStance.Passive);
                    // The drive target is 28 m beyond the car's placement point with a 5 m arrival
                    // radius, so reaching it means covering at least about 23 m, well past the 8 m
                    // check.
                    session.Bots.SetDriveWaypoint(driverEntry, new BotWaypoint(mulePos + new Vector3(0, 0, 28), "road point"), arriveRadius: 5);
                    GD.Print($"[scenario] host spawned {_driverBot.Session.DisplayName} + mule4 #{driverCar.VehicleId} for Phase 5 driving test");
                }
                else
                {
                    Finish(false, "host failed to set up Phase 5 driver bot + mule4");
                    return;
                }
            }
            else
            {
                Finish(false, "host failed to set up Phase 5 driver bot + mule4");
                return;
            }

            // --- Phase 6: a builder bot places a campfire, counted in the BuildField records ---
            _buildStartPieceCount = session.Buildings.Records.Count();
            // The builder spawns 12 m to the west and 18 m along −Z from the enemy's start, and
            // builds at its own spawn point.
            Vector3 builderSpawn = _botStartPos + new Vector3(-12, 0, -18);
            // An unknown campfire template fails the run just as a failed builder spawn does.
            if (BotBuildCatalog.TryGet("campfire", out BotBuildTemplate builderTemplate))
            {
                if (session.Bots.Spawn("Bjorn", requestedTeam: 2, requestedKit: "builder",
                        persist: false, at: builderSpawn,
                        yaw: 0, out BotEntry builderEntry, out string builderError)
                    && builderEntry != null)
                {
                    _builderBot = builderEntry;
                    session.Bots.SetStance(builderEntry, BotStance.Passive);
                    // "Supplied": the bot builds without gathering materials for the pieces.
                    session.Bots.SetBuild(builderEntry, builderTemplate, builderSpawn, 0f, BotBuildMode.Supplied);
                    GD.Print($"[scenario] host spawned {_builderBot.Session.DisplayName} to build {builderTemplate.Name} for Phase 6 test");
                }
                else
                {
                    Finish(false, "host failed to set up Phase 6 builder bot");
                    return;
                }
            }
            else
            {
                Finish(false, "host failed to set up Phase 6 builder bot");
                return;
            }

            // --- Phase 7: a bot left to its own free will (scout) -----------------------------
            Vector3 freeWillSpawn = _botStartPos + new Vector3(18, 0, -18);
            // This bot gets only a scout free-will profile and no order; phase 7 waits for it to
            // pick an action by itself.
            if (session.Bots.Spawn("Sigrid", requestedTeam: 2, requestedKit: "starter",
                    persist: false, at: freeWillSpawn,
                    yaw: 0, out BotEntry freeWillEntry, out string freeError)
                && freeWillEntry != null)
            {
                _freeBot = freeWillEntry;
                session.Bots.SetFreeWill(freeWillEntry, "scout");
                GD.Print($"[scenario] host spawned {_freeBot.Session.DisplayName} in autonomous free-will (scout) mode");
            }
            else
            {
                Finish(false, "host failed to set up Phase 7 free-will bot");
                return;
            }

            GD.Print($"[scenario] host spawned bot {enemy.Session.DisplayName} (peer {enemy.PeerId}, team 2), ordered goto +14m east, and armed alice");
        }

        private void BotsClient(GameSession session, double delta)
        {
            PlayerController local = session.LocalClient?.Body;
            PlayerInventory bag = session.LocalClient?.Inventory;
            PlayerController bot = Named(session, "Torsten");
            Combat.PlayerHitField combat = Combat.PlayerHitField.Current;
            // The client waits until its body, its bag, the replicated bot named Torsten and the
            // hit field all exist.
            if (local == null || bag == null || bot == null || combat == null)
                return;
            // A replicated bot must carry the bot flag and a negative peer id; anything else fails
            // at once.
            if (!bot.IsBot || bot.PeerId >= 0)
            {
                Finish(false, $"expected replicated bot to have negative PeerId, got {bot.PeerId}");
                return;
            }

            // Walking distance is measured here from the first position at which this client saw
            // the bot.
            if (!_clientSawBotStart)
            {
                _clientSawBotStart = true;
                _clientBotStartPos = bot.GlobalPosition;
            }
            if (!_botWalkedClient)
            {
                float walked = (float)(bot.GlobalPosition.DistanceTo(_clientBotStartPos));
                if (walked >= 4f)
                {
                    _botWalkedClient = true;
                    GD.Print($"[scenario] alice saw bot {GameSession.DisplayNameOf(bot)} walk {walked:0.0} m");
                }
            }

            // Firing waits for a loaded rifle, a bot seen walking 4 m, a released player (a null
            // runtime counts as released) and a nearly still bot: a squared speed of at most 0.05
            // is about 0.22 m/s.
            int rifle = FindLoadedRifle(bag);
            if (rifle < 0 || !_botWalkedClient || session.Runtime?.IsPlayerReleased == false
                || bot.Velocity.LengthSquared() > 0.05f)
                return;

            // Stage 0 uses one call per step: the first call moves the rifle to slot 8, and a
            // later call finds it there, selects it and moves to stage 1.
            if (_botsStage == 0)
            {
                // Put the rifle into slot 8 first, then select it.
                if (rifle != 8)
                {
                    bag.Perform(InventoryOp.Move, SlotRef.Main(rifle), SlotRef.Main(8));
                    return;
                }
                bag.Selected = rifle;
                _botsStage = 1;
                return;
            }

            // Phase 2: alice has hit the bot; pass once the bot fired back and its Danger bubble
            // arrived here.
            if (combat.Sent > 0)
            {
                // Once any hit has been sent, attack is released on every call and no further shot
                // is pressed; the method only waits from here on.
                Input.ActionRelease("attack");
                // Both replicated signals are needed: the bot's shot index above zero and a Danger
                // bubble as the last one received for its peer.
                if (bot.ShotIndex > 0 && session.Bots.LastReceivedBubble(bot.PeerId) == BotBubbleKind.Danger)
                {
                    Finish(true,
                        $"alice saw replicated bot {GameSession.DisplayNameOf(bot)} (peer {bot.PeerId}, team {session.Teams.TeamOf(bot.PeerId)}), " +
                        $"sent {combat.Sent} hit(s), received bot return fire (shots={bot.ShotIndex}), and received Danger bubble (Protocol 6)");
                }
                return;
            }

            _botsClock += delta;
            // Shooting needs the rifle in hand and the hit field allowing harm to this bot; until
            // both hold, the clock keeps running.
            if (!local.HoldingFirearm || !combat.MayHurt(bot))
            {
                // Once, five seconds in: say which half keeps the shot from opening.
                if (_botsClock > 5.0 && _botsClock - delta <= 5.0)
                    GD.Print($"[scenario] alice waiting on bot: rifle={local.HoldingFirearm}, mayHurt={combat.MayHurt(bot)}, botTeam={session.Teams.TeamOf(bot.PeerId)}");
                return;
            }

            // Alice is kept 6 m east of the bot and moved back whenever she is more than 0.5 m
            // from that point.
            Vector3 at = bot.GlobalPosition + new Vector3(6, 0, 0);
            if (local.GlobalPosition.DistanceTo(at) > 0.5f)
            {
                local.GlobalPosition = at;
                local.Velocity = Vector3.Zero;
                // Only the first move resets the clock and skips this call; later moves fall
                // through and may fire on the same call.
                if (!_aliceMovedToBot)
                {
                    _aliceMovedToBot = true;
                    _botsClock = 0;
                    return; // let the network catch up before firing at it
                }
            }
            // The yaw that makes the attack fire TOWARD the bot.
            Vector3 toBot = bot.GlobalPosition - local.GlobalPosition;
            // Godot bodies face −Z, so a yaw of Atan2(−x, −z) turns that forward along toBot.
            // Example: bot 6 m west gives toBot (−6, 0, 0) and yaw Atan2(6, 0) = π/2, which turns
            // −Z into −X.
            local.Rotation = new Vector3(0, Mathf.Atan2(-toBot.X, -toBot.Z), 0);
            // Each attack press is held for two calls and then released.
            if (_botsPress > 0)
            {
                if (--_botsPress == 0)
                    Input.ActionRelease("attack");
                return;
            }
            // Presses are spaced by more than ShotGap seconds of accumulated delta.
            if (_botsClock > ShotGap)
            {
                _botsClock = 0;
                Input.ActionPress("attack");
                _botsPress = 2;
            }
        }

        /// <summary>
        /// Returns the first main-slot index holding the Rifle item with at least one round loaded,
        /// or −1 when no slot does.
        /// </summary>
        private static int FindLoadedRifle(PlayerInventory bag)
        {
            for (int i = 0; i < bag.Main.Size; i++)
            {
                ItemStack stack = bag.Main[i];
                if (stack != null && stack.ItemId == Rifle && stack.RoundsLoaded > 0)
                    return i;
            }
            return -1;
        }

        // --- "botslots": bots fill an empty host's slots and make room when a player joins ------

        private void WatchBotSlotsHost(GameSession session)
        {
            if (session.Host == null || session.Runtime == null)
                return;

            // While the count is negative the fill has not run; it runs once and stores its count,
            // so later calls go on to the join check.
            if (_slotBotsFilled < 0)
            {
                // Stand the bots on the host's own ground, a few paces apart from its origin.
                Vector3 probe = new(0, session.Runtime.Surface.Height(0f, 0f), 0);
                int filled = 0;
                string lastRefusal = string.Empty;
                // Asks for two more bots than MaxPlayers, so the loop is meant to stop at a
                // refusal, whose text is kept for the log.
                for (int i = 0; i < session.MaxPlayers + 2; i++)       // over-ask on purpose
                {
                    // Bots stand 3 m apart along x from the origin, each at the ground height of
                    // its own spot.
                    Vector3 at = probe + new Vector3(i * 3.0f, 0, 0);
                    at.Y = session.Runtime.Surface.Height((float)at.X, (float)at.Z);
                    // Name, team and kit are left null for Spawn to choose, and the bots are not
                    // persisted.
                    if (!session.Bots.Spawn(null, null, null, false, at, 0f, out BotEntry _, out lastRefusal))
                        break;
                    filled++;
                }
                _slotBotsFilled = filled;
                GD.Print($"[scenario] host filled {filled} bot(s) of {session.MaxPlayers} slots with nobody on; next refused: {lastRefusal}");
                // With nobody on, the expected fill is MaxPlayers minus one. Example: an 8-slot
                // host should take 7 bots, and taking 6 or 8 fails the run.
                if (session.Host.HumansAndJoining == 0 && filled != session.MaxPlayers - 1)
                    Finish(false, $"an empty {session.MaxPlayers}-slot host took {filled} bot(s), expected {session.MaxPlayers - 1}");
                return;
            }

            // There is nothing to check until a human is playing or joining.
            if (session.Host.HumansAndJoining == 0)
                return;
            // BotSlots gives the bot count expected for this many humans; the run passes once the
            // bot count matches it and at least one human is fully in.
            int want = BotField.BotSlots(session.MaxPlayers, session.Host.HumansAndJoining);
            if (session.Bots.Count == want && session.Host.HumanPlayerCount > 0)
                Finish(true, $"a player joined: {session.Bots.Count} bot(s) left of {_slotBotsFilled}, {session.MaxPlayers - session.Host.HumanPlayerCount - session.Bots.Count} slot(s) free");
        }

        private void BotSlotsClient(GameSession session, double delta)
        {
            if (session.LocalClient?.Body == null)
                return;
            // Time only counts on calls where a body exists, so the pass needs 8 s of frames spent
            // in the world.
            _slotClientIn += delta;
            if (_slotClientIn >= 8.0)
                Finish(true, "joined a host that was full of bots");
        }

        // --- "contracts": the host watches a Clear Passage contract round complete -------------

        /// <summary>
        /// Picks the first spire whose seeded offer on the host is a Clear Passage contract.
        /// </summary>
        private static bool TryPickClearSpire(
            RootField roots,
            out RootNode chosen,
            out DeepContract offer)
        {
            // Both outs start at their defaults, so a false return leaves them at default.
            chosen = default;
            offer = default;
            RootNetwork network = roots.Network;
            if (network == null)
                return false;
            // Nodes are walked in network order. Nodes without an offer, or whose offer is not
            // ClearPassage, are skipped, and the first match is returned.
            foreach (RootNode node in network.Nodes)
            {
                DeepContract? candidate = roots.OfferAt(node.Id);
                if (candidate is not { } o || o.Kind != ContractKind.ClearPassage)
                    continue;
                chosen = node;
                offer = o;
                return true;
            }
            return false;
        }

        private void WatchContractsHost(GameSession session)
        {
            // Waits for a host session and a root network before doing anything.
            if (session.Host == null || session.Roots?.Network == null)
                return;
            // The MeshBuilder player must be both in the host's player list and present as a body.
            PlayerSession alice = session.Host.Players.FirstOrDefault(p => p.DisplayName == MeshBuilder);
            if (alice == null || Named(session, MeshBuilder) == null)
                return;
            // OpenWorldForContracts is called once, guarded by the flag, with RootEnding.Hold.
            if (!_contractsOpened)
            {
                _contractsOpened = true;
                string opened = session.Roots.OpenWorldForContracts(RootEnding.Hold);
                GD.Print($"[scenario] host opened contracts: {opened}");
            }
            // The spire is picked on the first call that finds a Clear Passage offer and stays
            // fixed; until then every call retries the search.
            if (!_contractNodePicked && TryPickClearSpire(session.Roots, out RootNode pickedNode, out DeepContract offer))
            {
                _contractNode = pickedNode.Id;
                _contractNodePicked = true;
                GD.Print($"[scenario] host watching ClearPassage contract {offer.Id} at spire {pickedNode.Id.Packed} (target {offer.Target})");
            }
            // Passes once the chosen spire's contract round reaches 1 or more.
            if (_contractNodePicked
                && session.Roots.ContractRoundOf(_contractNode) >= 1)
            {
                Finish(true, $"host completed Deep Contract at spire {_contractNode.Packed} (round {session.Roots.ContractRoundOf(_contractNode)})");
            }
        }
    }
}
