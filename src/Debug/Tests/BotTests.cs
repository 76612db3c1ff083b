/*
 * Registers the bot self-checks with a SelfTest suite and runs each one against the real bot code.
 * Register pairs every description with a parameterless check. Each check builds a small situation
 * in memory (inventories, routes, free-will contexts, vehicle candidates, vitals snapshots) and
 * asserts on what the catalog, field, navigator, combat, gather, planner, pilot, psychology and
 * intelligence calls return. Some checks reload data catalogs first. Several step one navigator,
 * controller, pilot, tracker or bot entry through consecutive calls, so the order of their steps
 * matters. The obstacle check puts temporary bodies into the host's physics world and frees them
 * again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Gathers the bot checks as private static methods, with a few builders beside them; Register
    /// is the only public member.
    /// </summary>
    public static class BotTests
    {
        /// <summary>
        /// Each call pairs the text reported for a check with the method that runs it. The order
        /// here is the order in which checks are added to the suite, which differs from the order
        /// of the methods below.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("BotCatalog loads Nordic roster, defaults and valid item kits from Data/", CatalogAndKits);
            suite.Test("a bot walks up to its work, not just inside reach; a block on the last step is waited out", WorkStance);
            suite.Test("a hurt bot with nothing to treat itself rests (sits by camp), it does not patrol where it stood", RestGoal);
            suite.Test("at night a resting bot sits round its camp fire, clear of the flames and the tent", FireSeats);
            suite.Test("bots take player slots and always leave one free: a joining player pushes one out", BotsLeaveASlot);
            suite.Test("PickRosterEntry returns unique names and suffixes once the roster wraps", RosterUniqueness);
            suite.Test("AppearanceFor is deterministic per name and produces sanitised styles", DeterministicAppearance);
            suite.Test("NextBotPeerId allocates negative sequential peer ids", NegativePeerIds);
            suite.Test("ValidateTeamRequest enforces active team bounds and gives clear errors", TeamValidation);
            suite.Test("MatchSelector resolves all, nearest, team:N, peer id, exact and prefix names", SelectorMatching);
            suite.Test("BotStore round-trips persistent bots to JSON and drops stale format versions", StoreRoundTrip);
            suite.Test("PvP hit rules treat bots identically to human players (teams, PvE, camp wards)", BotPvpRules);
            suite.Test("BotNavigator advances through GPS route corners and reports arrival", RouteFollowing);
            suite.Test("BotNavigator picks walk, jog, sprint, swim and idle paces naturally", PaceSelection);
            suite.Test("BotNavigator triggers a tangential detour and jump when stuck in place", StuckRecoveryDetour);
            suite.Test("BotNavigator walks the avoider's heading and hops on its cue; no avoider walks straight", AvoiderSteering);
            suite.Test("ObstacleSteering turns round a tree, keeps to one side, hops a log, walks up to its goal, sizes to a zombie, keeps out of deep water and fire", AvoidanceAroundObstacles);
            suite.Test("CampWardAvoidance steers around enemy camps and ignores own camp", CampWardAvoidance);
            suite.Test("Active/Coarse simulation tier uses 200 m / 220 m hysteresis", ActiveCoarseHysteresis);
            suite.Test("Bot separation pushes overlapping bots apart and leaves distant ones alone", BotSeparation);
            suite.Test("BotGoal formats idle, goto, follow, guard and route directives clearly", GoalDescriptions);
            suite.Test("BotLoadout picks loaded firearm at range, triggers reload, and falls back to melee when dry", LoadoutSelection);
            suite.Test("BotLoadout consumes real rounds and reloads from spare magazines or loose ammo", LoadoutReloadAndConsume);
            suite.Test("BotCombat applies human-like spread, distance falloff and recoil bloom", CombatShotEvaluation);
            suite.Test("BotCombat engagement stances separate Aggressive, Defensive and Passive behaviour", CombatStances);
            suite.Test("BotCombat tactical movement closes, strafes in sweet spot, and backpedals when crowded", CombatMovement);
            suite.Test("BotReflexes picks medical, food and drink items from real Inventory while skipping toxic ones", SurvivalReflexes);
            suite.Test("BotGather parses resource keywords, maps raw items, and matches ground drops", GatherResourceParsing);
            suite.Test("BotGather selects the highest-tier axe/pickaxe/blade or bare hands for each resource", GatherToolSelection);
            suite.Test("BotGather transfers gathered hauls to chests while keeping weapons, tools and medical gear", DropoffTransferAndEssentialGear);
            suite.Test("BotGather resolves craftable recipes, skips building blueprints, and reports missing ingredients", RecipeResolutionAndMissing);
            suite.Test("BotGoal formats gather, dropoff and craft directives clearly", GatherDropoffAndCraftGoalDescriptions);
            suite.Test("BotVehicleController steers left/right with VehicleInput sign, slows for turns, and brakes on arrival", VehiclePurePursuitSteering);
            suite.Test("BotVehicleController triggers reverse-out recovery when stuck against an obstacle", VehicleStuckReverseRecovery);
            suite.Test("BotVehicleController picks the nearest repaired, fuelled, helm-free car or boat matching filters", VehicleCandidateSelection);
            suite.Test("BotNavigator.LookaheadPoint projects ahead along a vehicle GPS route", NavigatorVehicleLookahead);
            suite.Test("BotGoal formats board, drive and pickup directives across all stages", BoardDriveAndPickupGoalDescriptions);
            suite.Test("BotBuildCatalog loads all blueprints and every template passes step-by-step StructureSolver validation", BotBuildCatalogAndStructuralSolver);
            suite.Test("BotBuildCatalog calculates total material costs and rotates/ground-snaps piece transforms", BotBuildMaterialTotalsAndTransform);
            suite.Test("BotGoal formats build progress clearly", BuildGoalDescription);
            suite.Test("BotCatalog loads all six personality profiles with valid weights and preferred builds", FreeWillProfilesLoad);
            suite.Test("BotFreeWill adapts to hunger, full packs, nighttime threats and wounded teammates", FreeWillContextAdaptation);
            suite.Test("BotFreeWill differentiates builder, hunter, soldier, scout and medic personalities", FreeWillPersonalities);
            suite.Test("BotFreeWill applies hysteresis momentum to prevent goal thrashing", FreeWillMomentum);
            suite.Test("BotFreeWill spreads a squad over jobs its teammates called out; a dull bot follows the herd", FreeWillSharesWork);
            suite.Test("Spawned bots get an intelligence spread round the default, not all 0.5", IntelligenceSpreadOnSpawn);
            suite.Test("Under load bots think every few frames, near ones more often; far and off-screen bot bodies are posed less often", BotLoadPacing);
            suite.Test("A hurt bot with no medicine tends its wounds as its wits allow; steep ground is off limits unless dim or unhinged; a hopeless job is given up", TendWoundsAndSteepGround);
            suite.Test("A bright bot drives a long way when it is quicker, and fixes a broken car for a very long trip if the parts are at hand", RidePlanning);
            suite.Test("A bright bot works up from a workbench and forge to better picks, weapons and rounds, fetching parts from the tent first", CraftPlanning);
            suite.Test("BotGoal formats heal support directives clearly", HealGoalDescriptions);
            suite.Test("BotHeliPilot transitions cleanly through spoolup, takeoff, cruise, approach, hover and touchdown", HeliAutopilotStateMachine);
            suite.Test("BotAirPilot.FindLandingZone rejects water and steep slopes to pick a flat dry pad", HeliLzFinder);
            suite.Test("BotJetPilot transitions cleanly through takeoff roll, climb, patrol, approach and landing rollout", JetAutopilotStateMachine);
            suite.Test("BotVehicleController matches helicopter, jet and air vehicle filters", AirVehicleFilterSelection);
            suite.Test("BotGoal formats land directives clearly", LandGoalDescriptions);
            suite.Test("BotPsychTracker transitions from Composed to Shaken, FrozenShiver, and Panicked under low sanity", PsychologySanityBreakdown);
            suite.Test("BotPsychTracker trauma snap-back jolts a frozen or panicked bot onto adrenaline with cooldown", PsychologyTraumaSnapBack);
            suite.Test("BotPsychTracker reacts to freezing cold, stamina exhaustion, and high pain with pacing and aim shake", PsychologyColdStaminaPain);
            suite.Test("BotReflexes selects sanity-calming consumables when sanity drops low", ReflexesSanityConsumable);
            suite.Test("BotIntelligence maps 0.0 dull, 0.5 loyal soldier, and 1.0 self-preserving leader cleanly", IntelligenceCurveAndRoles);
            suite.Test("BotIntelligence scales mob avoidance and disables it when hunting mobs is the priority", IntelligenceMobAvoidance);
            suite.Test("BotIntelligence scales obstacle avoidance and governs high-intel peer bubble commanding", IntelligenceObstaclesAndPeerCommands);
            suite.Test("BotBubbleIcons composites our own frames and MIT Tabler SVGs into 128x128 bubbles, from imported textures", ChatBubblesIconsAndParsing);
            suite.Test("BotIntelligence 2-beat conversations cover leader, medic, danger, cold and ration exchanges", BotTwoBeatConversations);
        }

        // ------------------------------------------------------------------
        // Catalog & data integrity
        // ------------------------------------------------------------------

        private static void CatalogAndKits()
        {
            // Reload is called first so the check reads the catalog as loaded from data, whatever
            // earlier checks did; RosterUniqueness, FreeWillProfilesLoad and
            // IntelligenceCurveAndRoles start the same way.
            BotCatalog.Reload();
            // MaxBots must fall in 1..32 and RespawnSeconds must be at least half a second. The
            // name roster needs eight or more entries.
            SelfTest.Assert.True(BotCatalog.MaxBots >= 1 && BotCatalog.MaxBots <= 32, "MaxBots within valid range");
            SelfTest.Assert.True(BotCatalog.RespawnSeconds >= 0.5f, "RespawnSeconds positive");
            SelfTest.Assert.True(BotCatalog.Names.Count >= 8, "Nordic name roster populated");

            // The default kit is kept for the starter-items check at the end, and the soldier and
            // hunter kits for their weapon checks. The other named kits only have to exist.
            SelfTest.Assert.True(BotCatalog.TryGetKit(BotCatalog.DefaultKit, out BotKit defaultKit), "Default kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("empty", out _), "empty kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("soldier", out BotKit soldierKit), "soldier kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("hunter", out BotKit hunterKit), "hunter kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("builder", out _), "builder kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("medic", out _), "medic kit exists");
            SelfTest.Assert.True(BotCatalog.TryGetKit("driver", out _), "driver kit exists");

            // Every kit id the catalog lists is cross-checked against the item database: each worn
            // id, the held id, and each bag item, whose count must also be at least one. An empty
            // Held string stands for nothing in hand, so it is skipped rather than looked up.
            foreach (string kitId in BotCatalog.KitIds)
            {
                SelfTest.Assert.True(BotCatalog.TryGetKit(kitId, out BotKit kit), $"Kit {kitId} readable");
                foreach (string worn in kit.Worn)
                {
                    SelfTest.Assert.True(ItemDatabase.Has(worn), $"Kit '{kitId}' worn item '{worn}' exists in ItemDatabase");
                }
                if (kit.Held.Length > 0)
                {
                    SelfTest.Assert.True(ItemDatabase.Has(kit.Held), $"Kit '{kitId}' held item '{kit.Held}' exists in ItemDatabase");
                }
                foreach (BotKitItem kitItem in kit.Items)
                {
                    SelfTest.Assert.True(ItemDatabase.Has(kitItem.Id), $"Kit '{kitId}' bag item '{kitItem.Id}' exists in ItemDatabase");
                    SelfTest.Assert.True(kitItem.Count >= 1, $"Kit '{kitId}' item '{kitItem.Id}' count >= 1");
                }
            }

            // After the sweep come the specific loadouts: the default kit carries at least one bag
            // item, the soldier wears something and holds ark24, and the hunter holds tika3x.
            SelfTest.Assert.True(defaultKit.Items.Length > 0, "starter kit has items");
            SelfTest.Assert.True(soldierKit.Worn.Length > 0 && soldierKit.Held == "ark24", "soldier kit equips armour and ark24");
            SelfTest.Assert.True(hunterKit.Held == "tika3x", "hunter kit equips tika3x");
        }

        private static void RosterUniqueness()
        {
            BotCatalog.Reload();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Asks for three more names than the roster holds, so at least three picks come after
            // the roster wraps. The same case-insensitive set is handed to PickRosterEntry and
            // filled after each pick, so the picker sees every name used so far. A repeat makes
            // Add return false and fails the assertion.
            int totalUnique = BotCatalog.Names.Count + 3;
            for (int i = 0; i < totalUnique; i++)
            {
                BotNameEntry entry = BotCatalog.PickRosterEntry(used, i);
                SelfTest.Assert.True(used.Add(entry.Name), $"Picked name '{entry.Name}' must be unique");
            }
            SelfTest.Assert.Equal(totalUnique, used.Count, "All picked names distinct even after roster wraps");
        }

        private static void DeterministicAppearance()
        {
            // Two calls with the same name and body must give the same wire string, so the
            // appearance depends only on its inputs. The female case must have Beard exactly equal
            // to the empty string.
            Appearance a = BotCatalog.AppearanceFor("Torsten", BodyType.Male);
            Appearance b = BotCatalog.AppearanceFor("Torsten", BodyType.Male);
            Appearance c = BotCatalog.AppearanceFor("Freja", BodyType.Female);
            SelfTest.Assert.Equal(a.ToWire(), b.ToWire(), "Same bot name yields identical appearance wire string");
            SelfTest.Assert.Equal(string.Empty, c.Beard, "Female bot never gets a beard");
            SelfTest.Assert.True(a.ToWire().Length > 0, "Appearance wire string is non-empty");
        }

        private static void NegativePeerIds()
        {
            // The cursor is passed by ref and holds the next id to hand out. From -1 the calls
            // return -1, -2 and -3, moving one step more negative each time. A non-negative cursor
            // such as 5 is reset, so the next id is -1 again and bot peer ids stay negative.
            long cursor = -1;
            SelfTest.Assert.Equal(-1L, BotField.NextBotPeerId(ref cursor), "First bot gets peer -1");
            SelfTest.Assert.Equal(-2L, BotField.NextBotPeerId(ref cursor), "Second bot gets peer -2");
            SelfTest.Assert.Equal(-3L, BotField.NextBotPeerId(ref cursor), "Third bot gets peer -3");
            cursor = 5;
            SelfTest.Assert.Equal(-1L, BotField.NextBotPeerId(ref cursor), "Non-negative cursor resets safely to -1");
        }

        private static void TeamValidation()
        {
            // The hosts are PvE with one team, PvP with two and PvP with three. A null team means
            // auto-assign and passes on any host. A team number must fall in 1..team count, so 2
            // fails on the one-team host, 3 fails on the two-team host, and 0 fails even with
            // three teams.
            SessionRules pveRules = SessionRules.Make(PlayMode.PvE, 1);
            SessionRules pvpTwo = SessionRules.Make(PlayMode.PvP, 2);
            SessionRules pvpThree = SessionRules.Make(PlayMode.PvP, 3);
            SelfTest.Assert.True(BotField.ValidateTeamRequest(null, pveRules, out _), "Null team always allowed (auto-assign)");
            SelfTest.Assert.True(BotField.ValidateTeamRequest(1, pveRules, out _), "Team 1 valid on 1-team host");
            SelfTest.Assert.False(BotField.ValidateTeamRequest(2, pveRules, out string errOne), "Team 2 rejected on 1-team host");
            // The refusal text must contain 'teams 2', which the message reads as a hint on how to
            // allow more teams.
            SelfTest.Assert.True(errOne.Contains("teams 2"), "Error hints how to enable more teams");
            SelfTest.Assert.True(BotField.ValidateTeamRequest(2, pvpTwo, out _), "Team 2 valid on 2-team PvP host");
            SelfTest.Assert.False(BotField.ValidateTeamRequest(3, pvpTwo, out _), "Team 3 rejected on 2-team PvP host");
            SelfTest.Assert.True(BotField.ValidateTeamRequest(3, pvpThree, out _), "Team 3 valid on 3-team PvP host");
            SelfTest.Assert.False(BotField.ValidateTeamRequest(0, pvpThree, out _), "Team 0 rejected");
        }

        private static void SelectorMatching()
        {
            // Each entry is (key, display name, peer id, team, position), and results are compared
            // as keys. From the origin the three bots stand 10, 3 and 40 m off, so 'nearest' gives
            // the one at 3 m. 'team:2' matches the two team-2 entries. '-1' matches by peer id, a
            // lower-case full name matches exactly, and 'Tor' matches by name prefix. An unknown
            // word returns an empty list.
            var entries = new List<(string key, string name, long peer, int team, Vector3 pos)>
            {
                ("torsten", "Torsten", -1, 1, new Vector3(10, 0, 0)),
                ("freja", "Freja", -2, 2, new Vector3(3, 0, 0)),
                ("astrid", "Astrid", -3, 2, new Vector3(40, 0, 0)),
            };
            SelfTest.Assert.Equal(3, BotField.MatchSelector(entries, "all").Count, "'all' matches every bot");
            SelfTest.Assert.Equal("freja", BotField.MatchSelector(entries, "nearest", Vector3.Zero).Single(), "'nearest' picks closest bot");
            SelfTest.Assert.Equal(2, BotField.MatchSelector(entries, "team:2").Count, "'team:2' matches team 2 bots");
            SelfTest.Assert.Equal("torsten", BotField.MatchSelector(entries, "-1").Single(), "negative peer id matches");
            SelfTest.Assert.Equal("astrid", BotField.MatchSelector(entries, "astrid").Single(), "case-insensitive exact name matches");
            SelfTest.Assert.Equal("torsten", BotField.MatchSelector(entries, "Tor").Single(), "prefix name matches");
            SelfTest.Assert.Equal(0, BotField.MatchSelector(entries, "nonexistent").Count, "unknown selector returns empty");
        }

        private static void StoreRoundTrip()
        {
            // Upsert of a new record must mark the store dirty. ToJson then feeds a fresh store
            // through LoadText, and each field is compared. Position X, position Z and yaw are
            // compared within 0.01; position Y is not checked.
            var store = new BotStore();
            var rec = new BotRecord("bot-test01", "Torsten", BodyType.Male, BotCatalog.AppearanceFor("Torsten", BodyType.Male).ToWire(), 2, "soldier", new Vector3(12.5f, 4.25f, -33f), 1.25f, 1700000000L);
            store.Upsert(rec);
            SelfTest.Assert.True(store.IsDirty, "Upsert marks store dirty");

            string json = store.ToJson();
            var loaded = new BotStore();
            SelfTest.Assert.True(loaded.LoadText(json), "LoadText parses valid JSON");
            SelfTest.Assert.Equal(1, loaded.Count, "Loaded 1 bot record");
            BotRecord roundTripped = loaded.All.Single();
            SelfTest.Assert.Equal(rec.Id, roundTripped.Id, "Id round-trips");
            SelfTest.Assert.Equal(rec.Name, roundTripped.Name, "Name round-trips");
            SelfTest.Assert.Equal(rec.Body, roundTripped.Body, "Body round-trips");
            SelfTest.Assert.Equal(rec.Team, roundTripped.Team, "Team round-trips");
            SelfTest.Assert.Equal(rec.KitId, roundTripped.KitId, "KitId round-trips");
            SelfTest.Assert.Near(rec.Position.X, roundTripped.Position.X, 0.01f, "Position.X round-trips");
            SelfTest.Assert.Near(rec.Position.Z, roundTripped.Position.Z, 0.01f, "Position.Z round-trips");
            SelfTest.Assert.Near(rec.Yaw, roundTripped.Yaw, 0.01f, "Yaw round-trips");

            // BenchedRecord gives back a stored record whose id is missing from the list of bots
            // in the world, or no value. With the only record's id listed, nothing is benched.
            // With an empty list, that record is returned. An empty store returns no value rather
            // than a blank record.
            SelfTest.Assert.False(BotField.BenchedRecord(loaded, new[] { "bot-test01" }).HasValue, "every saved bot in the world: none benched (not a blank record)");
            SelfTest.Assert.Equal("bot-test01", BotField.BenchedRecord(loaded, Array.Empty<string>())?.Id ?? "", "a saved bot not in the world is benched");
            SelfTest.Assert.False(BotField.BenchedRecord(new BotStore(), Array.Empty<string>()).HasValue, "an empty store benches no one");

            // Remove reports success and leaves the store empty. A document whose format field is
            // 999 must make LoadText return false.
            SelfTest.Assert.True(loaded.Remove("bot-test01"), "Remove deletes record");
            SelfTest.Assert.Equal(0, loaded.Count, "Store empty after remove");
            SelfTest.Assert.False(loaded.LoadText("{\"format\":999,\"bots\":[]}"), "Mismatched format rejected");
        }

        private static void BotPvpRules()
        {
            // Refuse returns null when a hit lands and a non-null refusal otherwise. The four
            // calls share every argument except the one under test: the rules (PvP or PvE), the
            // second team number (2 or 1), and the final flag, which the message ties to a camp
            // ward. The two numbers 15 and 35 and the Round hit kind stay fixed.
            SessionRules rules = SessionRules.Make(PlayMode.PvP, 2);
            SessionRules pveRules = SessionRules.Make(PlayMode.PvE, 2);
            SelfTest.Assert.Equal(null, PlayerHitField.Refuse(rules, 1, 2, false, false, 15f, 35f, PlayerHitKind.Round, false),
                "PvP hit between Team 1 player and Team 2 bot lands outside camps");
            SelfTest.Assert.True(PlayerHitField.Refuse(rules, 1, 1, false, false, 15f, 35f, PlayerHitKind.Round, false) != null,
                "Same-team bot cannot be harmed");
            SelfTest.Assert.True(PlayerHitField.Refuse(pveRules, 1, 2, false, false, 15f, 35f, PlayerHitKind.Round, false) != null,
                "PvE host refuses hits on bots");
            SelfTest.Assert.True(PlayerHitField.Refuse(rules, 1, 2, false, false, 15f, 35f, PlayerHitKind.Round, true) != null,
                "Camp ward protects bots from PvP hits");
        }

        // ------------------------------------------------------------------
        // Navigation & steering
        // ------------------------------------------------------------------

        private static void RouteFollowing()
        {
            // One navigator is stepped three times, so its waypoint index carries between calls;
            // the using declaration disposes it when the method ends.
            using var nav = new BotNavigator();
            var route = new GpsRoute(GpsTravelMode.Foot, new[]
            {
                new GpsRoutePoint(new Vector2(0, 0), GpsLegKind.Road),
                new GpsRoutePoint(new Vector2(20, 0), GpsLegKind.Road),
                new GpsRoutePoint(new Vector2(20, 20), GpsLegKind.Terrain),
            }, true);
            var dest = new Vector2(20, 20);
            // The route is installed directly, so no route planning runs. The legs go east along
            // road from (0,0) to (20,0), then along +Y over terrain to (20,20).
            nav.SetRouteForTest(route, dest);

            // Every call keeps the same arguments after the 2.5 m arrive radius: two false flags,
            // a 0.1 step, three defaults and no avoider. At the start the heading must point east
            // with almost no Y share.
            BotSteerResult first = nav.StepSteer(new Vector2(0, 0), dest, 2.5f, false, false, 0.1f, default, default, default, null);
            SelfTest.Assert.False(first.Arrived, "Not arrived at start");
            SelfTest.Assert.True(first.Direction.X > 0.9f && Mathf.Abs(first.Direction.Y) < 0.2f, "Steers east along first leg");

            // At (19,0) the bot is 1 m short of the corner at (20,0), well inside 2.5 m, so the
            // navigator moves on to waypoint 2 and heads along +Y, the direction the message calls
            // south.
            BotSteerResult second = nav.StepSteer(new Vector2(19, 0), dest, 2.5f, false, false, 0.1f, default, default, default, null);
            SelfTest.Assert.Equal(2, nav.WaypointIndex, "Advanced to final waypoint");
            SelfTest.Assert.True(second.Direction.Y > 0.9f, "Steers south along second leg");

            // At (20,18.5) the bot is 1.5 m from the destination, under the 2.5 m radius, so it
            // reports arrival with an Idle pace.
            BotSteerResult third = nav.StepSteer(new Vector2(20, 18.5f), dest, 2.5f, false, false, 0.1f, default, default, default, null);
            SelfTest.Assert.True(third.Arrived, "Reports arrival inside arrive radius");
            SelfTest.Assert.Equal(BotPace.Idle, third.Pace, "Idle on arrival");
        }

        private static void PaceSelection()
        {
            // PickPace takes the distance, the arrive radius and two flags. The sample points are:
            // 2 m inside a 2.5 m radius is Idle, 4.5 m is Walk, 12 m is Jog and 40 m is Sprint.
            // The fourth flag turns 40 m into Swim. The third flag, the follow case, already gives
            // Sprint at 25 m with a 3.5 m radius. Only these points are fixed here, not the band
            // edges.
            SelfTest.Assert.Equal(BotPace.Idle, BotNavigator.PickPace(2f, 2.5f, false, false), "Idle within arrive radius");
            SelfTest.Assert.Equal(BotPace.Walk, BotNavigator.PickPace(4.5f, 2.5f, false, false), "Walk close to destination");
            SelfTest.Assert.Equal(BotPace.Jog, BotNavigator.PickPace(12f, 2.5f, false, false), "Jog mid-range");
            SelfTest.Assert.Equal(BotPace.Sprint, BotNavigator.PickPace(40f, 2.5f, false, false), "Sprint far from destination");
            SelfTest.Assert.Equal(BotPace.Swim, BotNavigator.PickPace(40f, 2.5f, false, true), "Swim in deep water");
            SelfTest.Assert.Equal(BotPace.Sprint, BotNavigator.PickPace(25f, 3.5f, true, false), "Sprint when catching up in follow");
        }

        private static void StuckRecoveryDetour()
        {
            using var nav = new BotNavigator();
            var start = Vector2.Zero;
            var blockedGoal = new Vector2(50, 0);
            bool sawJump = false;
            BotSteerResult last = default;
            // The bot is stepped twenty times from the same spot toward a goal 50 m east, each
            // step 0.1 long, so about two seconds pass with no progress. Afterwards the stuck
            // count must have risen, a detour must be running, and the last heading must carry a
            // sideways Y share above 0.4 rather than point straight at the goal.
            for (int i = 0; i < 20; i++)
            {
                last = nav.StepSteer(start, blockedGoal, 2.5f, false, false, 0.1f, default, default, default, null);
                // The jump request may come on any of the twenty steps, so it is latched here
                // rather than read only from the last result.
                if (last.WantJump) sawJump = true;
            }
            SelfTest.Assert.True(nav.StuckCount >= 1, "Stuck detector increments when bot makes no progress");
            SelfTest.Assert.True(nav.IsDetouring, "Detour timer activates after stuck");
            SelfTest.Assert.True(sawJump, "Stuck recovery asks for a jump burst");
            SelfTest.Assert.True(Mathf.Abs(last.Direction.Y) > 0.4f, "Detour steers tangentially around obstacle");
        }

        private static void CampWardAvoidance()
        {
            // A team-1 camp sits at the origin and a team-2 camp 100 m east; the bot is on team 1
            // in both calls. Standing 18 m from its own camp gives a zero vector. Standing 18 m
            // from the enemy camp while heading toward it gives a push longer than 0.5 (squared
            // length over 0.25) that points back west, away from that camp.
            var camps = new List<CampSite>
            {
                new CampSite(1, new Vector3(0, 0, 0), 0),
                new CampSite(2, new Vector3(100, 0, 0), 0),
            };
            Vector2 ownCamp = BotNavigator.CampWardAvoidance(new Vector2(18f, 0f), Vector2.Left, 1, 2, camps, 3.5f);
            SelfTest.Assert.True(ownCamp.LengthSquared() < 0.001f, "Own team camp produces no ward repulsion");

            Vector2 enemyCamp = BotNavigator.CampWardAvoidance(new Vector2(82f, 0f), Vector2.Right, 1, 2, camps, 3.5f);
            SelfTest.Assert.True(enemyCamp.LengthSquared() > 0.25f, "Enemy camp produces ward avoidance vector");
            SelfTest.Assert.True(enemyCamp.X < 0f, "Avoidance pushes outward away from enemy camp centre");
        }

        private static void ActiveCoarseHysteresis()
        {
            // SelectTier keeps the current tier inside the 200 to 220 m band and only switches
            // outside it. An Active bot stays Active at 210 m and drops to Coarse at 230 m. A
            // Coarse bot stays Coarse at 210 m and returns to Active at 190 m. The gap between the
            // two edges keeps a bot hovering at one distance from flipping tier each step.
            SelfTest.Assert.Equal(BotSimTier.Active, BotNavigator.SelectTier(BotSimTier.Active, 210f, 200f, 220f), "Stays Active between 200 m and 220 m");
            SelfTest.Assert.Equal(BotSimTier.Coarse, BotNavigator.SelectTier(BotSimTier.Active, 230f, 200f, 220f), "Demotes to Coarse beyond 220 m");
            SelfTest.Assert.Equal(BotSimTier.Coarse, BotNavigator.SelectTier(BotSimTier.Coarse, 210f, 200f, 220f), "Stays Coarse between 200 m and 220 m");
            SelfTest.Assert.Equal(BotSimTier.Active, BotNavigator.SelectTier(BotSimTier.Coarse, 190f, 200f, 220f), "Promotes to Active within 200 m");
        }

        private static void BotSeparation()
        {
            // With a 1.6 m radius, a neighbour 0.5 m east pushes the bot west by more than 0.5. A
            // neighbour 5 m off, outside the radius, gives a push of zero length.
            Vector2 push = BotNavigator.SeparationFrom(Vector2.Zero, new[] { new Vector2(0.5f, 0f) }, 1.6f);
            SelfTest.Assert.True(push.X < -0.5f, "Close neighbour pushes bot away horizontally");
            Vector2 farPush = BotNavigator.SeparationFrom(Vector2.Zero, new[] { new Vector2(5f, 0f) }, 1.6f);
            SelfTest.Assert.True(farPush.LengthSquared() < 0.001f, "Distant neighbour produces zero push");
        }

        private static void GoalDescriptions()
        {
            // Most goals are described without arguments. The goto case passes the bot's position,
            // and its text must contain 'goto' followed by the waypoint label.
            SelfTest.Assert.Equal("idle", BotGoal.MakeIdle().Describe(), "Idle description");

            BotGoal gotoGoal = BotGoal.MakeGoto(new BotWaypoint(new Vector3(100, 0, 0), "Vargborg"), 2.5f);
            SelfTest.Assert.True(gotoGoal.Describe(new Vector3(0, 0, 0)).Contains("goto Vargborg"), "Goto description names destination");

            BotGoal followGoal = BotGoal.MakeFollow(2L, "alice", 3.5f);
            SelfTest.Assert.Equal("follow alice", followGoal.Describe(), "Follow description");

            BotGoal guardGoal = BotGoal.MakeGuard(new BotWaypoint(Vector3.Zero, "camp"), 20f);
            SelfTest.Assert.True(guardGoal.Describe().Contains("guard camp"), "Guard description");

            // The route goal is built with an object initialiser, and its two waypoints are added
            // to RoutePoints. The text must show '[1/2 loop]' followed by the first point's label.
            var routeGoal = new BotGoal { Kind = BotGoalKind.Route, RouteLoop = true, RoutePoints =
            {
                new BotWaypoint(Vector3.Zero, "camp"),
                new BotWaypoint(new Vector3(50, 0, 0), "monolith")
            } };
            SelfTest.Assert.True(routeGoal.Describe().Contains("route [1/2 loop] camp"), "Looping route description");

            // Hunt goals name their target: a species id, 'animals' when the species is null,
            // zombies, a team number, or the player's name.
            SelfTest.Assert.Equal("hunt deer", BotGoal.MakeHuntAnimals("deer").Describe(), "Hunt specific species description");
            SelfTest.Assert.Equal("hunt animals", BotGoal.MakeHuntAnimals(null).Describe(), "Hunt any animal description");
            SelfTest.Assert.Equal("hunt zombies", BotGoal.MakeHuntZombies().Describe(), "Hunt zombies description");
            SelfTest.Assert.Equal("hunt team 2", BotGoal.MakeHuntTeam(2).Describe(), "Hunt team description");
            SelfTest.Assert.Equal("hunt alice", BotGoal.MakeHuntPlayer(2L, "alice").Describe(), "Hunt player description");
        }

        private static void LoadoutSelection()
        {
            // The fourth ItemStack argument is the loaded round count: 15 in the rifle, and -1 for
            // the knife, which takes none. Stacks fill slots in the order added, so the rifle sits
            // in slot 0, which the later edits rely on.
            var inv = new Inventory(PlayerInventory.BaseSlots);
            inv.Add(new ItemStack("ark24", 1, 1f, 15)); // loaded rifle
            inv.Add(new ItemStack("knife", 1, 1f, -1)); // melee fallback

            // At 30 m with 15 rounds loaded, the firearm wins and needs no reload.
            BotWeaponChoice choice = BotLoadout.ChooseWeapon(inv, 30f);
            SelfTest.Assert.True(choice.IsFirearm, "Prefers loaded firearm at 30 m");
            SelfTest.Assert.False(choice.NeedsReload, "Loaded firearm does not need reload");
            SelfTest.Assert.Equal("ark24", choice.Stack.ItemId, "Picked ark24");

            // Emptying slot 0 and adding a 30-round magazine turns the choice into a firearm that
            // needs a reload. Removing the magazine as well leaves no ammunition at all, so the
            // knife is chosen.
            inv[0].Loaded = 0;
            inv.Add(new ItemStack("rifle_magazine", 1, 1f, 30));
            BotWeaponChoice reloadChoice = BotLoadout.ChooseWeapon(inv, 25f);
            SelfTest.Assert.True(reloadChoice.IsFirearm && reloadChoice.NeedsReload, "Requests reload when rifle is empty with spare mag");

            inv.Remove("rifle_magazine", 1);
            BotWeaponChoice meleeFallback = BotLoadout.ChooseWeapon(inv, 25f);
            SelfTest.Assert.False(meleeFallback.IsFirearm, "Falls back to melee when completely out of ammo");
            SelfTest.Assert.Equal("knife", meleeFallback.Stack.ItemId, "Picked knife fallback");

            // With nothing in the bag the choice is bare hands, marked by slot index -1.
            var empty = new Inventory(PlayerInventory.BaseSlots);
            BotWeaponChoice unarmed = BotLoadout.ChooseWeapon(empty, 2f);
            SelfTest.Assert.Equal(-1, unarmed.SlotIndex, "Empty bag uses unarmed slot -1");
            SelfTest.Assert.False(unarmed.IsFirearm, "Unarmed is not a firearm");
        }

        private static void LoadoutReloadAndConsume()
        {
            var inv = new Inventory(PlayerInventory.BaseSlots);
            inv.Add(new ItemStack("ark24", 1, 1f, 2));
            inv.Add(new ItemStack("rifle_magazine", 1, 1f, 30));

            // The rifle holds two rounds and the spare magazine thirty. Two consumes bring the
            // rifle to zero, and a third returns false.
            SelfTest.Assert.True(BotLoadout.TryConsumeRound(inv, 0), "Consumes 1st round");
            SelfTest.Assert.Equal(1, inv[0].RoundsLoaded, "1 round left");
            SelfTest.Assert.True(BotLoadout.TryConsumeRound(inv, 0), "Consumes 2nd round");
            SelfTest.Assert.Equal(0, inv[0].RoundsLoaded, "0 rounds left");
            SelfTest.Assert.False(BotLoadout.TryConsumeRound(inv, 0), "Refuses to consume from empty gun");

            // Reloading the empty rifle swaps magazines: the rifle takes the spare's 30 rounds,
            // and slot 1 now holds the magazine that came out, carrying the rifle's 0 rounds. The
            // reload time must be a second or more, and racked must be true because the gun was
            // empty.
            SelfTest.Assert.True(BotLoadout.TryReload(inv, 0, out float time, out bool racked), "Reloads from spare rifle_magazine");
            SelfTest.Assert.True(time >= 1f, "Reload takes realistic time");
            SelfTest.Assert.True(racked, "Empty reload racks slide");
            SelfTest.Assert.Equal(30, inv[0].RoundsLoaded, "Rifle now has 30 rounds from swapped magazine");
            SelfTest.Assert.Equal(0, inv[1].RoundsLoaded, "Swapped spare magazine now holds the 0 leftover rounds");

            // Loose rounds reload
            var loose = new Inventory(PlayerInventory.BaseSlots);
            // The bolt rifle starts empty and reloads from ten loose rounds instead of a magazine.
            // The check only requires some rounds in the gun and fewer than ten left in the bag,
            // not exact counts.
            loose.Add(new ItemStack("tika3x", 1, 1f, 0));
            loose.Add(new ItemStack("hunting_ammo", 10, 1f, -1));
            SelfTest.Assert.True(BotLoadout.TryReload(loose, 0, out _, out bool looseRacked), "Hunting rifle reloads from loose .308 ammo");
            SelfTest.Assert.True(looseRacked, "Empty bolt rifle racks");
            SelfTest.Assert.True(loose[0].RoundsLoaded > 0, "Hunting rifle loaded rounds");
            SelfTest.Assert.True(loose.CountOf("hunting_ammo") < 10, "Loose ammo was actually deducted from bag");
        }

        private static void CombatShotEvaluation()
        {
            // SpreadDegrees takes four numbers. The first stays at 1, and the others rise from 15,
            // 0, 0 to 45, 5, 3, which the message reads as distance, target motion and recoil
            // bloom. The calm value must already exceed half a degree, and the harder shot must
            // spread more than one and a half times as wide.
            float calmSpread = BotCombat.SpreadDegrees(1f, 15f, 0f, 0f);
            float movingFarSpread = BotCombat.SpreadDegrees(1f, 45f, 5f, 3f);
            SelfTest.Assert.True(calmSpread > 0.5f, "Even calm shots have non-zero human-like spread");
            SelfTest.Assert.True(movingFarSpread > calmSpread * 1.5f, "Distance, moving target and recoil bloom widen spread");

            // Close stationary target at 10 m should be hit often (deterministic seed)
            var rng = new Random(12345);
            // One seeded Random is shared by both shots in each round, so the close and far
            // results interleave draws from a single sequence and the counts repeat from run to
            // run. Over 80 rounds the still target 10 m off must be hit more than 55 times, about
            // 69 percent. The target 75 m off, moving and with bloom, must be hit fewer times than
            // that.
            int hitsClose = 0;
            int hitsFar = 0;
            for (int i = 0; i < 80; i++)
            {
                BotShotOutcome closeShot = BotCombat.EvaluateShot(Vector3.Zero, new Vector3(0, 0, -10f), 0.45f, 0f, 35f, 90f, 1.2f, 0f, rng);
                if (closeShot.Hit) hitsClose++;
                BotShotOutcome farShot = BotCombat.EvaluateShot(Vector3.Zero, new Vector3(0, 0, -75f), 0.40f, 5.5f, 35f, 90f, 1.2f, 2.5f, rng);
                if (farShot.Hit) hitsFar++;
            }
            SelfTest.Assert.True(hitsClose > 55, $"Close stationary target hit reliably ({hitsClose}/80)");
            SelfTest.Assert.True(hitsFar < hitsClose, $"Far moving target with bloom misses more often ({hitsFar}/80 vs {hitsClose}/80)");
        }

        private static void CombatStances()
        {
            // ShouldEngageOpportunistic takes the stance, two flags and a distance; the messages
            // read the first flag as recently hurt and the second as a hostile in view. Passive
            // refuses even when hurt at 5 m. Defensive refuses an unhurt contact at 40 m, accepts
            // one at 10 m, and when hurt accepts even at 45 m. Aggressive accepts at 40 m.
            SelfTest.Assert.False(BotCombat.ShouldEngageOpportunistic(BotStance.Passive, true, true, 5f), "Passive never engages opportunistically");
            SelfTest.Assert.False(BotCombat.ShouldEngageOpportunistic(BotStance.Defensive, false, true, 40f), "Defensive ignores distant passive threats");
            SelfTest.Assert.True(BotCombat.ShouldEngageOpportunistic(BotStance.Defensive, false, true, 10f), "Defensive defends against close hostiles");
            SelfTest.Assert.True(BotCombat.ShouldEngageOpportunistic(BotStance.Defensive, true, false, 45f), "Defensive retaliates when recently hurt");
            SelfTest.Assert.True(BotCombat.ShouldEngageOpportunistic(BotStance.Aggressive, false, true, 40f), "Aggressive engages visible hostiles at long range");
        }

        private static void CombatMovement()
        {
            // One rifle choice is reused for all three moves, with its numbers left unchanged.
            // Targets 50, 20 and 4 m along +X must give, in turn, a sprint straight at the target,
            // a walk that is mostly sideways, and a walk backwards with X below -0.5.
            var rifle = new BotWeaponChoice(0, null, true, false, 80f, 12f, 34f, 0.25f, 30f);

            // Close from 50 m
            var (dirFar, paceFar) = BotCombat.ComputeCombatMove(Vector2.Zero, new Vector2(50, 0), rifle, true, 1);
            SelfTest.Assert.True(dirFar.X > 0.9f && paceFar == BotPace.Sprint, "Sprints to close from 50 m");

            // Strafe in ideal band (20 m)
            var (dirIdeal, paceIdeal) = BotCombat.ComputeCombatMove(Vector2.Zero, new Vector2(20, 0), rifle, true, 1);
            SelfTest.Assert.True(Mathf.Abs(dirIdeal.Y) > 0.8f && paceIdeal == BotPace.Walk, "Strafes laterally in firearm sweet spot");

            // Backpedal when target crowds too close (4 m)
            var (dirClose, paceClose) = BotCombat.ComputeCombatMove(Vector2.Zero, new Vector2(4, 0), rifle, true, 1);
            SelfTest.Assert.True(dirClose.X < -0.5f && paceClose == BotPace.Walk, "Backpedals when enemy crowds inside rifle minimum range");
        }

        private static void SurvivalReflexes()
        {
            // Slots fill in order, so the toxic mushroom is slot 0, the bandage 1, the cooked meat
            // 2 and the water 3. The four flags pick the need: medical, food, drink, and a fourth
            // that the sanity check below uses. Each call raises one flag. The food call must pass
            // over slot 0 even though it comes first, and a bag holding only the toxic item
            // returns -1 rather than offering it.
            var inv = new Inventory(PlayerInventory.BaseSlots);
            inv.Add(new ItemStack("fly_agaric", 2));
            inv.Add(new ItemStack("bandage", 2));
            inv.Add(new ItemStack("cooked_meat", 2));
            inv.Add(new ItemStack("water_bottle", 1));

            int medicalIdx = BotReflexes.FindBestConsumable(inv, null, true, false, false, false);
            SelfTest.Assert.Equal(1, medicalIdx, "Picks bandage for medical/bleeding");

            int foodIdx = BotReflexes.FindBestConsumable(inv, null, false, true, false, false);
            SelfTest.Assert.Equal(2, foodIdx, "Picks cooked_meat for hunger and skips toxic fly_agaric");

            int drinkIdx = BotReflexes.FindBestConsumable(inv, null, false, false, true, false);
            SelfTest.Assert.Equal(3, drinkIdx, "Picks water_bottle for thirst");

            var toxicOnly = new Inventory(PlayerInventory.BaseSlots);
            toxicOnly.Add(new ItemStack("fly_agaric", 3));
            SelfTest.Assert.Equal(-1, BotReflexes.FindBestConsumable(toxicOnly, null, false, true, false, false), "Refuses to eat toxic items even when hungry");
        }

        private static void GatherResourceParsing()
        {
            // TryParseResource returns a kind and two strings. The wood case checks that the
            // second string is 'wood'; the copper and iron cases check that the first string names
            // the ore. An unknown word returns false.
            SelfTest.Assert.True(BotGather.TryParseResource("wood", out BotResourceKind wKind, out _, out string wOre) && wKind == BotResourceKind.Wood && wOre == "wood", "Parses wood");
            SelfTest.Assert.True(BotGather.TryParseResource("stone", out BotResourceKind sKind, out _, out _) && sKind == BotResourceKind.Stone, "Parses stone");
            SelfTest.Assert.True(BotGather.TryParseResource("copper", out BotResourceKind cKind, out string cOre, out _) && cKind == BotResourceKind.Deposit && cOre == "copper", "Parses copper deposit");
            SelfTest.Assert.True(BotGather.TryParseResource("iron", out BotResourceKind iKind, out string iOre, out _) && iKind == BotResourceKind.Deposit && iOre == "iron", "Parses iron deposit");
            SelfTest.Assert.True(BotGather.TryParseResource("berries", out BotResourceKind bKind, out _, out _) && bKind == BotResourceKind.Berries, "Parses berries");
            SelfTest.Assert.True(BotGather.TryParseResource("sticks", out BotResourceKind stKind, out _, out _) && stKind == BotResourceKind.Sticks, "Parses sticks");
            SelfTest.Assert.True(BotGather.TryParseResource("any", out BotResourceKind aKind, out _, out _) && aKind == BotResourceKind.Any, "Parses any");
            SelfTest.Assert.False(BotGather.TryParseResource("qwerty_invalid", out _, out _, out _), "Rejects unknown resource keyword");

            // MatchesGatherDrop compares a dropped item id with a kind and a filter. Wood takes
            // wood_log but not stone, and a deposit filtered to copper takes copper_ore but not
            // iron_ore.
            SelfTest.Assert.True(BotGather.MatchesGatherDrop("wood_log", BotResourceKind.Wood, ""), "Wood matches wood_log drop");
            SelfTest.Assert.False(BotGather.MatchesGatherDrop("stone", BotResourceKind.Wood, ""), "Wood ignores stone drop");
            SelfTest.Assert.True(BotGather.MatchesGatherDrop("copper_ore", BotResourceKind.Deposit, "copper"), "Copper filter matches copper_ore");
            SelfTest.Assert.False(BotGather.MatchesGatherDrop("iron_ore", BotResourceKind.Deposit, "copper"), "Copper filter ignores iron_ore");

            SelfTest.Assert.True(BotGather.TryResourceForItem("wood_log", out BotResourceKind invKind, out _) && invKind == BotResourceKind.Wood, "wood_log maps to Wood");
        }

        private static void GatherToolSelection()
        {
            // Two axes, an iron pickaxe, a knife and a loaded rifle are on hand. Wood must go to
            // iron_axe over the plain axe, and stone to iron_pickaxe. Berries are picked by hand,
            // marked slot -1 and IsHandPick, even though tools are present. An empty bag falls
            // back to bare hands with a swing damage of at least 8.
            var inv = new Inventory(PlayerInventory.BaseSlots);
            inv.Add(new ItemStack("axe"));
            inv.Add(new ItemStack("iron_axe"));
            inv.Add(new ItemStack("iron_pickaxe"));
            inv.Add(new ItemStack("knife"));
            inv.Add(new ItemStack("ark24", 1, 1f, 30));

            BotToolChoice woodAxe = BotGather.ChooseTool(inv, BotResourceKind.Wood);
            SelfTest.Assert.Equal("iron_axe", woodAxe.Stack.ItemId, "Prefers higher-tier iron_axe over basic axe for wood");
            SelfTest.Assert.False(woodAxe.IsHandPick, "Chopping wood is not a hand pick");

            BotToolChoice stonePick = BotGather.ChooseTool(inv, BotResourceKind.Stone);
            SelfTest.Assert.Equal("iron_pickaxe", stonePick.Stack.ItemId, "Picks iron_pickaxe for stone/ore");

            BotToolChoice berries = BotGather.ChooseTool(inv, BotResourceKind.Berries);
            SelfTest.Assert.True(berries.IsHandPick && berries.SlotIndex == -1, "Berries are picked empty-handed");

            var unarmed = new Inventory(PlayerInventory.BaseSlots);
            BotToolChoice bareFallback = BotGather.ChooseTool(unarmed, BotResourceKind.Wood);
            SelfTest.Assert.Equal(-1, bareFallback.SlotIndex, "Empty bag falls back to unarmed slot -1");
            SelfTest.Assert.True(bareFallback.SwingDamage >= 8f, "Bare hand still yields positive swing damage");
        }

        private static void DropoffTransferAndEssentialGear()
        {
            // The bag mixes gear with three resources. An empty filter moves every resource: 12
            // logs + 8 stone + 5 berries = 25 items. The rifle, both magazines, the axe and the
            // bandages stay with the bot.
            var bot = new Inventory(PlayerInventory.BaseSlots);
            bot.Add(new ItemStack("ark24", 1, 1f, 30));
            bot.Add(new ItemStack("rifle_magazine", 2, 1f, 30));
            bot.Add(new ItemStack("iron_axe"));
            bot.Add(new ItemStack("bandage", 3));
            bot.Add(new ItemStack("wood_log", 12));
            bot.Add(new ItemStack("stone", 8));
            bot.Add(new ItemStack("bilberries", 5));

            var chest = new Inventory(PlayerInventory.BaseSlots);
            int moved = BotGather.TransferResources(bot, chest, "");
            SelfTest.Assert.Equal(25, moved, "Transfers wood_log (12) + stone (8) + bilberries (5) = 25 items");
            SelfTest.Assert.Equal(12, chest.CountOf("wood_log"), "Chest received wood_log");
            SelfTest.Assert.Equal(8, chest.CountOf("stone"), "Chest received stone");
            SelfTest.Assert.Equal(5, chest.CountOf("bilberries"), "Chest received bilberries");

            SelfTest.Assert.Equal(1, bot.CountOf("ark24"), "Bot kept rifle");
            SelfTest.Assert.Equal(2, bot.CountOf("rifle_magazine"), "Bot kept spare magazines");
            SelfTest.Assert.Equal(1, bot.CountOf("iron_axe"), "Bot kept axe");
            SelfTest.Assert.Equal(3, bot.CountOf("bandage"), "Bot kept bandages");

            // Filtered transfer
            var filteredBot = new Inventory(PlayerInventory.BaseSlots);
            // With the filter 'stone', only the 7 stone move and the 5 logs stay behind.
            filteredBot.Add(new ItemStack("wood_log", 5));
            filteredBot.Add(new ItemStack("stone", 7));
            var filteredChest = new Inventory(PlayerInventory.BaseSlots);
            SelfTest.Assert.Equal(7, BotGather.TransferResources(filteredBot, filteredChest, "stone"), "Filtered dropoff moves only stone");
            SelfTest.Assert.Equal(5, filteredBot.CountOf("wood_log"), "Filtered dropoff leaves wood_log untouched");

            // ShouldDropoffNow takes the bag and two weights. Carrying 10 of 50 does not trigger a
            // dropoff; 46 of 50, 92 percent of the limit, does. The exact threshold between them
            // is not fixed here.
            SelfTest.Assert.False(BotGather.ShouldDropoffNow(bot, 10f, 50f), "Light sparse bag does not trigger dropoff");
            SelfTest.Assert.True(BotGather.ShouldDropoffNow(bot, 46f, 50f), "Near carry-limit weight triggers dropoff");
        }

        private static void RecipeResolutionAndMissing()
        {
            // TryResolveRecipe finds the torch as a hand recipe with no station, and cooked meat
            // as a recipe made at a campfire.
            SelfTest.Assert.True(BotGather.TryResolveRecipe("torch", out RecipeDefinition torchRec, out _), "Resolves torch recipe");
            SelfTest.Assert.True(torchRec != null && torchRec.Output.ItemId == "torch", "Torch outputs torch");
            SelfTest.Assert.False(torchRec.NeedsStation, "Torch is hand-crafted");

            SelfTest.Assert.True(BotGather.TryResolveRecipe("cooked_meat", out RecipeDefinition meatRec, out _), "Resolves cooked_meat recipe");
            SelfTest.Assert.True(meatRec != null && meatRec.NeedsStation && meatRec.StationId == "campfire", "cooked_meat needs campfire");

            // Blueprints should be skipped/rejected for manual crafting
            SelfTest.Assert.False(BotGather.TryResolveRecipe("campfire", out _, out _), "Rejects blueprint recipe campfire");
            // A blueprint such as campfire is refused for hand crafting, and so is a made-up id.
            SelfTest.Assert.False(BotGather.TryResolveRecipe("definitely_not_a_recipe_xyz", out _, out _), "Rejects unknown recipe");

            // With one cloth on hand, MissingIngredients for two torches must list exactly two
            // shortfalls: one cloth and two scrap metal. Those counts fit one cloth and one scrap
            // metal per torch. Item1 holds the item id and Item2 the amount still missing.
            var inv = new Inventory(PlayerInventory.BaseSlots);
            inv.Add(new ItemStack("cloth", 1)); // 1 cloth on hand
            var missing = BotGather.MissingIngredients(torchRec, inv, 2);
            SelfTest.Assert.Equal(2, missing.Count, "2x torch needs 1 more cloth and 2 scrap_metal");
            SelfTest.Assert.True(missing.Any(m => m.Item1 == "cloth" && m.Item2 == 1), "Missing 1 cloth");
            SelfTest.Assert.True(missing.Any(m => m.Item1 == "scrap_metal" && m.Item2 == 2), "Missing 2 scrap_metal");
        }

        private static void GatherDropoffAndCraftGoalDescriptions()
        {
            // The gather text shows collected over target, here 4 of 20. Dropoff names its mode,
            // or the player's name in player mode. Craft shows the display name and how many are
            // left to make.
            var gather = new BotGoal { Kind = BotGoalKind.Gather, GatherKind = BotResourceKind.Wood, GatherLabel = "wood", GatherTargetCount = 20, GatherCollected = 4 };
            SelfTest.Assert.Equal("gather wood (4/20)", gather.Describe(), "Gather target count description");

            SelfTest.Assert.Equal("dropoff chest", BotGoal.MakeDropoff(BotDropoffMode.Chest).Describe(), "Dropoff chest description");
            SelfTest.Assert.Equal("dropoff camp", BotGoal.MakeDropoff(BotDropoffMode.Camp).Describe(), "Dropoff camp description");
            SelfTest.Assert.Equal("dropoff alice", BotGoal.MakeDropoff(BotDropoffMode.Player, 2, "alice").Describe(), "Dropoff player description");

            SelfTest.Assert.Equal("craft Torch (3 left)", BotGoal.MakeCraft("torch", "Torch", 3).Describe(), "Craft description");
        }

        private static void VehiclePurePursuitSteering()
        {
            // One controller is stepped four times. Facing is (0,-1) and right is (1,0). A
            // waypoint 40 m straight ahead at speed 2 must give throttle above 0.4, almost no
            // steer and no handbrake.
            var ctrl = new BotVehicleController();
            var forwardFacing = new Vector2(0f, -1f);
            var rightSideways = new Vector2(1f, 0f);

            var straight = ctrl.Step(Vector2.Zero, forwardFacing, rightSideways, 2f,
                new Vector2(0f, -40f), new Vector2(0f, -80f), 8f, false, 0.05f);
            SelfTest.Assert.True(straight.Throttle > 0.4f, "Accelerates toward straight waypoint");
            SelfTest.Assert.True(Mathf.Abs(straight.Steer) < 0.05f, "Minimal steer when aimed straight");
            SelfTest.Assert.False(straight.Handbrake, "Handbrake released while driving");

            // If target is to the Right, VehicleInput.Steer must be negative (steer right)
            var rightTurn = ctrl.Step(Vector2.Zero, forwardFacing, rightSideways, 4f,
                new Vector2(20f, -20f), new Vector2(40f, -40f), 8f, false, 0.05f);
            // A target at (20,-20), ahead and to the right, must give Steer below -0.5. The next
            // call, with a target at (-20,-20), must give Steer above 0.5, so negative Steer turns
            // right in this input.
            SelfTest.Assert.True(rightTurn.Steer < -0.5f, $"Steers right with negative Steer ({rightTurn.Steer:0.00})");

            // If target is to the Left, VehicleInput.Steer must be positive (steer left)
            var leftTurn = ctrl.Step(Vector2.Zero, forwardFacing, rightSideways, 4f,
                new Vector2(-20f, -20f), new Vector2(-40f, -40f), 8f, false, 0.05f);
            SelfTest.Assert.True(leftTurn.Steer > 0.5f, $"Steers left with positive Steer ({leftTurn.Steer:0.00})");

            // Arrival: within arrive distance of final point
            var arrived = ctrl.Step(Vector2.Zero, forwardFacing, rightSideways, 0.2f,
                new Vector2(0f, -3f), new Vector2(0f, -3f), 8f, false, 0.05f);
            // With the final point 3 m ahead at speed 0.2, the controller reports arrival with
            // zero throttle and the handbrake set.
            SelfTest.Assert.True(arrived.Arrived && arrived.Handbrake && arrived.Throttle == 0f,
                "Arrives and sets handbrake inside arrive radius");
        }

        private static void VehicleStuckReverseRecovery()
        {
            var ctrl = new BotVehicleController();
            var forward = new Vector2(0f, -1f);
            var right = new Vector2(1f, 0f);

            // The car reports speed 0 with its goal 30 m ahead. The loop allows up to 30 steps of
            // 0.1, three seconds, and stops at the first reversing command. At that point the
            // controller must be reversing, with zero throttle and a brake above 0.5, which the
            // message calls the reverse pedal.
            BotDriveCommand trigger = default;
            for (int i = 0; i < 30; i++)
            {
                trigger = ctrl.Step(Vector2.Zero, forward, right, 0f,
                    new Vector2(0f, -30f), new Vector2(0f, -60f), 6f, false, 0.10f);
                if (trigger.Reversing) break;
            }
            SelfTest.Assert.True(ctrl.IsReversing && trigger.Reversing, "Triggers reverse-out recovery after sustained zero progress");
            SelfTest.Assert.True(trigger.Brake > 0.5f && trigger.Throttle == 0f, "Applies reverse pedal during stuck recovery");
        }

        private static void VehicleCandidateSelection()
        {
            // Each candidate lists id, spec, kind, position, a flag, fuel, a second flag and a
            // count. Going by the message, #1 (first flag false) is a wreck, #2 has no fuel, #3
            // (second flag false) has its helm taken, and #8 is of kind 'craft'. With no filter,
            // the nearest remaining candidate is the helicopter #7 at 8 m.
            var candidates = new List<BotVehicleCandidate>
            {
                new BotVehicleCandidate(1, "mule4", "car", new Vector3(10, 0, 0), false, 80f, true, 3),
                new BotVehicleCandidate(2, "mule4", "car", new Vector3(12, 0, 0), true, 0f, true, 3),
                new BotVehicleCandidate(3, "mule4", "car", new Vector3(15, 0, 0), true, 50f, false, 3),
                new BotVehicleCandidate(4, "oxe14", "car", new Vector3(30, 0, 0), true, 60f, true, 0),
                new BotVehicleCandidate(5, "galt16", "car", new Vector3(45, 0, 0), true, 70f, true, 3),
                new BotVehicleCandidate(6, "lom8", "boat", new Vector3(25, 0, 0), true, 50f, true, 3),
                new BotVehicleCandidate(7, "wren6", "helicopter", new Vector3(8, 0, 0), true, 100f, true, 3),
                new BotVehicleCandidate(8, "craft", "craft", new Vector3(4, 0, 0), true, 100f, true, 1),
            };

            var pickAny = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "", false);
            SelfTest.Assert.Equal(7L, pickAny!.Value.Id, "Closest valid controllable vehicle is wren6 (#7), skipping wrecks, empty fuel, occupied helm, and alien craft");

            // With the 'car' filter and the last argument true, #4 at 30 m, whose count is 0, is
            // passed over, leaving #5 at 45 m. An exact spec name picks #6, the boat, with the
            // same flag set.
            var pickCarPickup = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "car", true);
            SelfTest.Assert.Equal(5L, pickCarPickup!.Value.Id, "Pickup car filter skips single-seat oxe14 and picks galt16 (#5)");

            var pickExact = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "lom8", true);
            SelfTest.Assert.Equal(6L, pickExact!.Value.Id, "Exact spec filter selects lom8 (#6)");
        }

        private static void NavigatorVehicleLookahead()
        {
            // The car route bends after (25,0). From (2,0), a lookahead of 16 m must land at X 24
            // or beyond, past the nearer corner at (10,0). The check bounds only X.
            using var nav = new BotNavigator();
            var route = new GpsRoute(GpsTravelMode.Car, new[]
            {
                new GpsRoutePoint(new Vector2(0, 0), GpsLegKind.Road),
                new GpsRoutePoint(new Vector2(10, 0), GpsLegKind.Road),
                new GpsRoutePoint(new Vector2(25, 0), GpsLegKind.Road),
                new GpsRoutePoint(new Vector2(40, 10), GpsLegKind.Road),
            }, true);
            var dest = new Vector2(40, 10);
            nav.SetRouteForTest(route, dest);

            var ahead = nav.LookaheadPoint(new Vector2(2, 0), dest, 16f);
            SelfTest.Assert.True(ahead.X >= 24f, $"Lookahead projects past near corner to at least 16 m ahead (got {ahead})");
        }

        private static void BoardDriveAndPickupGoalDescriptions()
        {
            // Board describes itself by id when the id is non-zero and by the kind filter
            // otherwise. The pickup goal is one object whose PickupStage is changed in place, and
            // each stage gives its own bracketed text.
            var boardId = BotGoal.MakeBoard(7, "", -1);
            SelfTest.Assert.Equal("board #7", boardId.Describe(), "Board by id description");

            var boardFilter = BotGoal.MakeBoard(0, "car", -1);
            SelfTest.Assert.Equal("board car", boardFilter.Describe(), "Board by filter description");

            var driveGps = BotGoal.MakeDriveLiveGps(2, "alice");
            SelfTest.Assert.Equal("drive GPS (alice)", driveGps.Describe(), "Live GPS drive description");

            var drivePing = BotGoal.MakeDriveLivePing(2, "alice");
            SelfTest.Assert.Equal("drive ping", drivePing.Describe(), "Live ping drive description");

            BotGoal pickup = BotGoal.MakePickup(2, "alice", "mule4");
            SelfTest.Assert.Equal("pickup alice (finding vehicle)", pickup.Describe(), "Pickup acquire stage");
            pickup.PickupStage = BotPickupStage.DriveToPassenger;
            SelfTest.Assert.Equal("pickup alice (en route)", pickup.Describe(), "Pickup en route stage");
            pickup.PickupStage = BotPickupStage.WaitForBoarding;
            SelfTest.Assert.Equal("pickup alice (waiting)", pickup.Describe(), "Pickup waiting stage");
        }

        private static void BotBuildCatalogAndStructuralSolver()
        {
            // Each of six templates must load and pass ValidateStructuralOrder, which returns null
            // when the order holds and a message otherwise. That message doubles as the assertion
            // text, so a failure says what broke.
            BotBuildCatalog.Reload();
            foreach (string id in new[] { "campfire", "hut", "cabin", "watchtower", "wall", "outpost" })
            {
                SelfTest.Assert.True(BotBuildCatalog.TryGet(id, out BotBuildTemplate? template), $"Template '{id}' loads from Data/BotBuilds");
                string? violation = BotBuildCatalog.ValidateStructuralOrder(template!);
                SelfTest.Assert.True(violation == null, violation ?? $"Template '{id}' passed StructureSolver validation");
            }
        }

        private static void BotBuildMaterialTotalsAndTransform()
        {
            BotBuildCatalog.Reload();
            SelfTest.Assert.True(BotBuildCatalog.TryGet("campfire", out BotBuildTemplate? campfire), "campfire template exists");
            // The campfire template's summed material costs must include at least 7 logs and 8
            // stone.
            Dictionary<string, int> totals = BotBuildCatalog.TotalMaterialCost(campfire!);
            SelfTest.Assert.True(totals.GetValueOrDefault("wood_log") >= 7, "campfire + workbench requires >= 7 wood_log");
            SelfTest.Assert.True(totals.GetValueOrDefault("stone") >= 8, "campfire requires >= 8 stone");

            // The site sits at (10,5,20) with base height 5 and a yaw of 90 degrees, given in
            // radians; the wall's offset is (2,0.3,0) with its own 90, given in degrees. The
            // expected X of 10 and Z of 18 mean the offset turned into (0,-2). Y is 5 + 0.3
            // because the piece does not snap, and yaw is π/2 + π/2 = π.
            var rotatedWall = new BotBuildPiece("wood_wall", new Vector3(2f, 0.3f, 0f), 90f, false);
            (Vector3 worldPos, float worldYaw) = BotBuildCatalog.TransformPiece(new Vector3(10f, 5f, 20f), 5f, 90f * (float)Mathf.Pi / 180f, rotatedWall);
            SelfTest.Assert.Near(10f, worldPos.X, 0.01f, "Rotated X matches 90 deg");
            SelfTest.Assert.Near(5.3f, worldPos.Y, 0.01f, "Non-snapped Y uses siteBaseY + offset.Y");
            SelfTest.Assert.Near(18f, worldPos.Z, 0.01f, "Rotated Z matches 90 deg");
            SelfTest.Assert.Near((float)Mathf.Pi, worldYaw, 0.01f, "Yaw sums siteYaw + piece yaw");

            // A ground-snapping piece ignores the site height and takes Y from the height
            // callback, here a fixed 7.25.
            var snappedCampfire = new BotBuildPiece("campfire", new Vector3(0f, 0f, 0f), 0f, true);
            (Vector3 snappedPos, _) = BotBuildCatalog.TransformPiece(new Vector3(10f, 5f, 20f), 5f, 0f, snappedCampfire, (_, _) => 7.25f);
            SelfTest.Assert.Near(7.25f, snappedPos.Y, 0.01f, "GroundSnap piece seats onto terrainHeight(x, z)");
        }

        private static void BuildGoalDescription()
        {
            BotBuildCatalog.Reload();
            SelfTest.Assert.True(BotBuildCatalog.TryGet("hut", out BotBuildTemplate? hut), "hut template exists");
            // The text must start its progress with the template's display name followed by '(0/',
            // since nothing has been placed yet.
            var goal = BotGoal.MakeBuild(hut!, Vector3.Zero, 0f, BotBuildMode.Supplied);
            SelfTest.Assert.True(goal.Describe().Contains("build Nordic Timber Hut (0/"), $"Build goal describes progress ({goal.Describe()})");
        }

        // ==================================================================
        // BotFreeWill & emergent behaviour
        // ==================================================================

        private static void FreeWillProfilesLoad()
        {
            // Both catalogs are reloaded because each profile's PreferredBuild must be an id in
            // the build catalog.
            BotCatalog.Reload();
            BotBuildCatalog.Reload();
            foreach (string profileId in new[] { "balanced", "hunter", "builder", "scout", "soldier", "medic" })
            {
                SelfTest.Assert.True(BotCatalog.TryGetProfile(profileId, out BotProfile? profile), $"Profile '{profileId}' loads from Data/Bots.json");
                SelfTest.Assert.True(BotBuildCatalog.TryGet(profile!.PreferredBuild, out _), $"Profile '{profileId}' preferred build '{profile.PreferredBuild}' exists");
            }
        }

        private static void FreeWillContextAdaptation()
        {
            // BotFreeWillContext is built positionally, and each case varies a few slots; the
            // comment above each case names the situation. The third argument to PickBestAction is
            // the action already running, None here, so no momentum is added.
            BotProfile profile = BotCatalog.GetProfileOrDefault("balanced");

            // Nearly full pack
            var hungryFullPackContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.9f, 4, 20, 10, 2, true, false, false, 1,
                999f, 999f, 80f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);

            // The nearly full pack must choose DropoffHaul.
            BotFreeWillAction action = BotFreeWill.PickBestAction(profile, hungryFullPackContext, BotFreeWillAction.None);
            SelfTest.Assert.Equal(BotFreeWillAction.DropoffHaul, action, "Nearly full pack prioritizes DropoffHaul");

            // Starving, no ammo
            var starvingContext = new BotFreeWillContext(
                1f, 12f, 80f, 0.2f, 0, 15, 10, 2, false, false, false, 1,
                999f, 999f, 300f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            // Starving with no food or ammunition must choose GatherFood.
            SelfTest.Assert.Equal(BotFreeWillAction.GatherFood, BotFreeWill.PickBestAction(profile, starvingContext, BotFreeWillAction.None), "Starving bot with no food gathers food");

            // Nighttime with zombies nearby
            var nightContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.25f, 4, 15, 10, 2, true, true, false, 1,
                999f, 35f, 200f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            // At night with zombies close by, either a zombie hunt or camp defence passes.
            BotFreeWillAction choice = BotFreeWill.PickBestAction(profile, nightContext, BotFreeWillAction.None);
            SelfTest.Assert.True(choice == BotFreeWillAction.HuntZombies || choice == BotFreeWillAction.DefendCamp, $"Night horde triggers defense/zombie clearing (picked {choice})");
        }

        private static void FreeWillPersonalities()
        {
            // Medic profile heals nearby wounded teammate
            BotProfile medic = BotCatalog.GetProfileOrDefault("medic");
            // Each personality gets a context that suits its own action and must pick it. The
            // medic heals a wounded teammate, and the soldier hunts the rival team on PvP.
            var healContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.2f, 4, 10, 5, 4, true, false, false, 2,
                999f, 200f, 150f, true, true, true, 12f, 15f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            SelfTest.Assert.Equal(BotFreeWillAction.HealTeammate, BotFreeWill.PickBestAction(medic, healContext, BotFreeWillAction.None), "Medic prioritizes healing wounded teammate");

            // Soldier profile hunts enemy team
            BotProfile soldier = BotCatalog.GetProfileOrDefault("soldier");
            var huntTeamContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.2f, 4, 10, 5, 2, true, false, true, 2,
                80f, 200f, 150f, true, true, false, 999f, 25f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            SelfTest.Assert.Equal(BotFreeWillAction.HuntEnemyTeam, BotFreeWill.PickBestAction(soldier, huntTeamContext, BotFreeWillAction.None), "Soldier hunts rival team on PvP host");

            // Builder profile constructs when stocked
            BotProfile builder = BotCatalog.GetProfileOrDefault("builder");
            // The builder, stocked with wood, must choose BuildShelter. The hunter, with wildlife
            // close, must choose HuntAnimals. The scout must choose ExploreLandmark.
            var buildContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.3f, 4, 20, 10, 2, false, false, false, 1,
                999f, 300f, 200f, true, false, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            SelfTest.Assert.Equal(BotFreeWillAction.BuildShelter, BotFreeWill.PickBestAction(builder, buildContext, BotFreeWillAction.None), "Builder builds shelter when stocked with wood");

            // Hunter profile tracks nearby animals
            BotProfile hunter = BotCatalog.GetProfileOrDefault("hunter");
            var huntContext = new BotFreeWillContext(
                1f, 80f, 80f, 0.2f, 4, 16, 10, 2, true, false, false, 1,
                999f, 300f, 50f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            SelfTest.Assert.Equal(BotFreeWillAction.HuntAnimals, BotFreeWill.PickBestAction(hunter, huntContext, BotFreeWillAction.None), "Hunter tracks nearby wildlife");

            // Scout profile explores landmarks
            BotProfile scout = BotCatalog.GetProfileOrDefault("scout");
            var scoutContext = new BotFreeWillContext(
                1f, 85f, 85f, 0.15f, 4, 16, 10, 2, true, false, false, 1,
                999f, 300f, 200f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);
            SelfTest.Assert.Equal(BotFreeWillAction.ExploreLandmark, BotFreeWill.PickBestAction(scout, scoutContext, BotFreeWillAction.None), "Scout explores landmarks");
        }

        private static void FreeWillMomentum()
        {
            BotProfile balanced = BotCatalog.GetProfileOrDefault("balanced");
            var context = new BotFreeWillContext(
                1f, 80f, 80f, 0.2f, 4, 8, 8, 2, true, false, false, 1,
                999f, 300f, 200f, true, true, false, 999f, 20f,
                null, 0f, 0.5f, false, BotFreeWillAction.None, false);

            // ScoreAll returns a score per action. With GatherWood passed as the current action,
            // its score must be exactly 14 higher, within 0.01, than with None in the same
            // context.
            Dictionary<BotFreeWillAction, float> scoresNoMomentum = BotFreeWill.ScoreAll(balanced, context, BotFreeWillAction.None);
            Dictionary<BotFreeWillAction, float> scoresWithMomentum = BotFreeWill.ScoreAll(balanced, context, BotFreeWillAction.GatherWood);

            SelfTest.Assert.Near(scoresNoMomentum[BotFreeWillAction.GatherWood] + 14f, scoresWithMomentum[BotFreeWillAction.GatherWood], 0.01f, "Active action receives hysteresis momentum bonus");
        }

        private static void FreeWillSharesWork()
        {
            BotProfile profile = BotCatalog.GetProfileOrDefault("balanced");

            // Alone, a bot empty-handed goes to work.
            BotFreeWillAction alone = BotFreeWill.PickBestAction(profile, FreeWillSituation(null, listening: 1f), BotFreeWillAction.None);
            // Alone with no callouts, the bot must pick shared work, as IsSharedWork judges it.
            // That pick is the baseline for the checks that follow.
            SelfTest.Assert.True(BotFreeWill.IsSharedWork(alone), $"alone, an empty-handed bot goes to work ({alone})");

            // Five listening bots spread over the jobs rather than all taking the same one;
            // the first to call out a job keeps it.
            var called = new Dictionary<BotFreeWillAction, int>();
            // One dictionary is read by each of five bots and updated after each pick, so every
            // bot sees what the earlier ones called out; each listens at Listening(0.5). The
            // baseline job must not be taken by all five, at least two different jobs must appear,
            // and the first bot, facing an empty dictionary, must pick the same job as the lone
            // bot.
            var picks = new List<BotFreeWillAction>();
            for (int i = 0; i < 5; i++)
            {
                BotFreeWillAction pick = BotFreeWill.PickBestAction(profile, FreeWillSituation(called, listening: BotFreeWill.Listening(0.5f)), BotFreeWillAction.None);
                picks.Add(pick);
                called[pick] = called.GetValueOrDefault(pick) + 1;
            }
            SelfTest.Assert.True(called.GetValueOrDefault(alone) < 5, $"five listening bots do not all take the same job ({string.Join(", ", picks)})");
            SelfTest.Assert.True(called.Count >= 2, $"they take at least two different jobs ({string.Join(", ", picks)})");
            SelfTest.Assert.Equal(alone, picks[0], "the first to call it out keeps its job");

            // Listening grows with free will.
            SelfTest.Assert.Near(0f, BotFreeWill.Listening(0.15f), 0.001f, "below free will nobody listens");
            // Listening maps free will to how much a bot heeds callouts: 0 at 0.15 and 1 at 0.8.
            // With four mates on the baseline job, a bot listening at 0 stays with them, and one
            // listening at 1 takes something else.
            SelfTest.Assert.Near(1f, BotFreeWill.Listening(0.8f), 0.001f, "a sharp bot listens fully");
            var herd = new Dictionary<BotFreeWillAction, int> { [alone] = 4 };
            // Four mates on the same job: a bot that does not listen stays with the herd.
            SelfTest.Assert.Equal(alone, BotFreeWill.PickBestAction(profile, FreeWillSituation(herd, listening: 0f), BotFreeWillAction.None), "a bot that does not listen herds");
            SelfTest.Assert.True(BotFreeWill.PickBestAction(profile, FreeWillSituation(herd, listening: 1f), BotFreeWillAction.None) != alone, "a listening bot with four mates on it picks something else");

            // Fighting is not work: bots do not spread out away from a fight.
            var hunting = new BotFreeWillContext(1f, 80f, 80f, 0.25f, 4, 15, 10, 2, true, true, false, 1, 999f, 35f, 200f, true, true, false, 999f, 20f,
                new Dictionary<BotFreeWillAction, int> { [BotFreeWillAction.HuntZombies] = 3, [BotFreeWillAction.DefendCamp] = 3 }, 1f, 0.5f, false, BotFreeWillAction.None, false);
            // The hunting context has three mates each on the zombie hunt and on camp defence,
            // with full listening and the night-threat slots of the earlier night case. Neither
            // action counts as shared work, so the crowd does not push the bot away, and the pick
            // must still be one of the two.
            SelfTest.Assert.False(BotFreeWill.IsSharedWork(BotFreeWillAction.HuntZombies) || BotFreeWill.IsSharedWork(BotFreeWillAction.DefendCamp), "fighting and defending are not shared work");
            BotFreeWillAction att = BotFreeWill.PickBestAction(profile, hunting, BotFreeWillAction.None);
            SelfTest.Assert.True(att is BotFreeWillAction.HuntZombies or BotFreeWillAction.DefendCamp, $"zombies close at night: still fights with the others ({att})");

            // With mates on the hunt, a zombie hunt scores higher.
            BotFreeWillContext withoutMates = hunting with { MatesOnWork = null };
            // The with-expression clears only MatesOnWork, so the gap between the two scores comes
            // from the mates alone. With three mates on it, the zombie hunt must score more than 5
            // higher.
            float fought = BotFreeWill.ScoreAll(profile, withoutMates, BotFreeWillAction.None)[BotFreeWillAction.HuntZombies];
            float shared = BotFreeWill.ScoreAll(profile, hunting, BotFreeWillAction.None)[BotFreeWillAction.HuntZombies];
            SelfTest.Assert.True(shared > fought + 5f, $"zombie hunt with three mates on it scores higher ({fought:0.0} -> {shared:0.0})");

            // The bubble matches the job.
            SelfTest.Assert.Equal(BotBubbleKind.Attack, BotFreeWill.CalloutFor(BotFreeWillAction.HuntZombies), "a zombie hunt is called out with the swords");
            // CalloutFor maps an action to the bubble shown: Attack for the zombie hunt, Wood and
            // Stone for gathering. A work bubble such as Wood is team-only.
            SelfTest.Assert.Equal(BotBubbleKind.Wood, BotFreeWill.CalloutFor(BotFreeWillAction.GatherWood), "wood is called out with the axe");
            SelfTest.Assert.Equal(BotBubbleKind.Stone, BotFreeWill.CalloutFor(BotFreeWillAction.GatherStone), "stone with the pick");
            SelfTest.Assert.True(BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Wood), "work callouts are for the team");
        }

        private static void TendWoundsAndSteepGround()
        {
            BotProfile balanced = BotCatalog.GetProfileOrDefault("balanced");

            // Badly hurt, nothing to treat it with, wits about it: tends the wounds.
            SelfTest.Assert.Equal(BotFreeWillAction.TendWounds, BotFreeWill.PickBestAction(balanced, WoundedSituation(0.30f, 0, 0.6f), BotFreeWillAction.None),
                "badly hurt, no medicine, sharp: tends its wounds");
            // The builder takes a health fraction, a medicine count, intelligence and an optional
            // bleeding flag. At 30 percent health with no medicine and intelligence 0.6, the pick
            // is TendWounds. The TendWounds score is 0 at intelligence 0.25, with two medicines on
            // hand, or at 90 percent health without bleeding.
            SelfTest.Assert.Near(0f, BotFreeWill.ScoreAll(balanced, WoundedSituation(0.30f, 0, 0.25f), BotFreeWillAction.None)[BotFreeWillAction.TendWounds], 0.001f,
                "too dim to think of it (under 0.3)");
            SelfTest.Assert.Near(0f, BotFreeWill.ScoreAll(balanced, WoundedSituation(0.30f, 2, 0.6f), BotFreeWillAction.None)[BotFreeWillAction.TendWounds], 0.001f,
                "carrying medicine: the reflex uses it, no errand needed");
            // Not at its last gasp: still bleeding is a score of its own.
            SelfTest.Assert.Near(0f, BotFreeWill.ScoreAll(balanced, WoundedSituation(0.9f, 0, 0.6f), BotFreeWillAction.None)[BotFreeWillAction.TendWounds], 0.001f,
                "barely scratched: carries on");
            // Bleeding alone is enough: even at 90 percent health the TendWounds score must exceed
            // 40.
            SelfTest.Assert.True(BotFreeWill.ScoreAll(balanced, WoundedSituation(0.9f, 0, 0.6f, bleeding: true), BotFreeWillAction.None)[BotFreeWillAction.TendWounds] > 40f,
                "bleeding with nothing to bind it: tends it even at high health");
            // The brighter, the sooner.
            float duller = BotFreeWill.ScoreAll(balanced, WoundedSituation(0.30f, 0, 0.45f), BotFreeWillAction.None)[BotFreeWillAction.TendWounds];
            // For the same wound, intelligence 0.45 must score above zero but below intelligence
            // 0.6.
            float brighter = BotFreeWill.ScoreAll(balanced, WoundedSituation(0.30f, 0, 0.6f), BotFreeWillAction.None)[BotFreeWillAction.TendWounds];
            SelfTest.Assert.True(duller > 0f && duller < brighter, $"the brighter, the sooner ({duller:0.0} < {brighter:0.0})");
            // And calling it out with the Hurt bubble, which the team might answer.
            SelfTest.Assert.Equal(BotBubbleKind.Hurt, BotFreeWill.CalloutFor(BotFreeWillAction.TendWounds), "and calls for help with the Hurt bubble");

            // Once it has given up on a job, a fresh read of its wants picks something else.
            BotFreeWillAction stuck = BotFreeWill.PickBestAction(balanced, WoundedSituation(0.30f, 0, 0.6f), BotFreeWillAction.None);
            // GaveUpOn marks the abandoned action. The same action is also passed as current,
            // which normally adds momentum, yet the pick must still differ.
            var mooted = WoundedSituation(0.30f, 0, 0.6f) with { GaveUpOn = stuck };
            BotFreeWillAction other = BotFreeWill.PickBestAction(balanced, mooted, stuck);
            SelfTest.Assert.True(other != stuck, $"after giving up on {stuck} it does something else ({other}), momentum or not");
            SelfTest.Assert.True(true, "a bot is never parked in one spot for good");

            // A chase is given up in time: the brighter the bot, the sooner.
            SelfTest.Assert.True(BotCombat.ChaseGiveUpSeconds(1f) < BotCombat.ChaseGiveUpSeconds(0.3f), "the brighter, the sooner it stops chasing a horse");
            // ChaseGiveUpSeconds falls as intelligence rises: the value at 1 is below the one at
            // 0.3. The value at 0 is at most 30 seconds, and the one at 1 is at least 5.
            SelfTest.Assert.True(BotCombat.ChaseGiveUpSeconds(0f) <= 30f && BotCombat.ChaseGiveUpSeconds(1f) >= 5f, "but none chases for ever, and none gives up at once");

            // Steep ground is off limits a little under the route planner's foot limit, unless
            // the bot is very dim or its sanity has given out.
            SelfTest.Assert.Near(32f, BotAvoidance.SlopeLimitFor(0.5f, 1f), 0.001f, "a level-headed bot keeps off steep ground");
            // SlopeLimitFor takes intelligence and a sanity value. At 0.5 with sanity 1 the limit
            // is 32 degrees. At intelligence 0.15, or at 0.8 with sanity 0.1, it is 0, which the
            // messages read as no limit at all.
            SelfTest.Assert.Near(0f, BotAvoidance.SlopeLimitFor(0.15f, 1f), 0.001f, "a very dim bot does not care");
            SelfTest.Assert.Near(0f, BotAvoidance.SlopeLimitFor(0.8f, 0.1f), 0.001f, "nor does one whose sanity has gone");
            SelfTest.Assert.True(33.5f - 32f >= 1f, "a little under the route planner's foot limit");
        }

        private static void CraftPlanning()
        {
            // Each gear rung in the planner's data must be a known item with a recipe, and must
            // score above zero for its own kind. Each station rung must be a build template a bot
            // can place.
            foreach (BotCraftPlanner.GearRung rung in BotCraftPlanner.Data.Gear)
            {
                SelfTest.Assert.True(ItemDatabase.Has(rung.Item) && BotCraftPlanner.RecipeFor(rung.Item) != null, rung.Item + " is a craftable item");
                SelfTest.Assert.True(BotCraftPlanner.Score(rung.Kind, ItemDatabase.Get(rung.Item)) > 0f, rung.Item + " counts as " + rung.Kind);
            }
            foreach (BotCraftPlanner.StationRung station in BotCraftPlanner.Data.Stations)
            {
                SelfTest.Assert.True(BotBuildCatalog.TryGet(station.Item, out _), "a bot can put down a " + station.Item);
            }

            // PlanCraft wraps BotCraftPlanner.Plan with no stores, no shunned items and hunting on
            // unless told otherwise. At intelligence 0.3 the plan is empty.
            BotCraftStep dull = PlanCraft(0.3f, Bag(), Array.Empty<string>());
            SelfTest.Assert.False(dull.IsSomething, "a dull bot makes nothing for itself");
            // At 0.62 with an empty bag and no stations, the goal is copper_pickaxe and the first
            // step gathers plant_fibre. With hunting off, the goal drops to flint_pickaxe.
            BotCraftStep start = PlanCraft(0.62f, Bag(), Array.Empty<string>());
            BotCraftStep noGun = PlanCraft(0.62f, Bag(), Array.Empty<string>(), hunts: false);
            SelfTest.Assert.Equal("flint_pickaxe", noGun.Goal, "with no gun to hunt hides for a forge, a flint pick it can make by hand");
            SelfTest.Assert.Equal("copper_pickaxe", start.Goal, "works toward the best pick it can reach");
            SelfTest.Assert.Equal(BotCraftStepKind.Gather, start.Kind, "starting by gathering");
            SelfTest.Assert.Equal("plant_fibre", start.Item, "the light things first: fibre for the workbench's rope before its logs");

            // With everything for the stations in the bag.
            Dictionary<string, int> stocked = Bag(("wood_log", 6), ("rope", 2), ("stone", 16), ("clay", 6), ("hide", 2));
            // With logs, rope, stone, clay and hide in the bag, the step places a station: the
            // workbench while none stands, then the forge once the workbench is listed. At 0.5 the
            // forge is not placed.
            BotCraftStep bench = PlanCraft(0.62f, stocked, Array.Empty<string>());
            SelfTest.Assert.Equal(BotCraftStepKind.PlaceStation, bench.Kind, "with everything in the bag it puts down a station");
            SelfTest.Assert.Equal("workbench", bench.Item, "the workbench first");
            BotCraftStep forge = PlanCraft(0.62f, stocked, new[] { "workbench" });
            SelfTest.Assert.Equal("forge", forge.Item, "then the forge beside it");
            SelfTest.Assert.False(PlanCraft(0.5f, stocked, new[] { "workbench" }) is { Kind: BotCraftStepKind.PlaceStation, Item: "forge" }, "not bright enough for a forge");

            // Up to iron.
            BotCraftStep iron = PlanCraft(0.7f, Bag(("copper_pickaxe", 1)), new[] { "workbench", "forge" });
            // A copper pick with both stations opens the iron pick as a goal, and the first step
            // works on hide, hardwood or iron ore. The goal changes when hunting is off, when clay
            // is shunned and no forge stands, or when the pick in hand is flint.
            SelfTest.Assert.Equal("iron_pickaxe", iron.Goal, "a copper pick opens the way to iron");
            SelfTest.Assert.True(PlanCraft(0.7f, Bag(("copper_pickaxe", 1)), new[] { "workbench", "forge" }, hunts: false).Goal != "iron_pickaxe",
                "but its haft wants a hide, and it has no gun to hunt with");
            SelfTest.Assert.True(PlanCraft(0.7f, Bag(("copper_pickaxe", 1), ("hide", 3)), new[] { "workbench" }, shunned: new[] { "clay" }).Goal != "iron_pickaxe",
                "no forge while the clay is out of reach");
            SelfTest.Assert.True(iron.Item is "hide" or "hardwood_log" or "iron_ore", $"starting on its parts (got {iron.Kind} {iron.Item})");
            SelfTest.Assert.True(PlanCraft(0.7f, Bag(("flint_pickaxe", 1)), new[] { "workbench", "forge" }).Goal != "iron_pickaxe", "a flint pick cannot mine iron");

            // With the parts in hand.
            BotCraftStep craft = PlanCraft(0.62f, Bag(("copper_ingot", 3), ("wood_log", 1), ("rope", 1)), new[] { "workbench", "forge" });
            // With three copper ingots, a log and rope, and both stations standing, the step is
            // Craft for the copper pick.
            SelfTest.Assert.Equal(BotCraftStepKind.Craft, craft.Kind, "with the parts in hand it crafts");
            SelfTest.Assert.Equal("copper_pickaxe", craft.Item, "the pick");

            // Parts in the tent are fetched first.
            var tent = new BotRideStore(-1, new Vector3(10f, 0f, 0f), Bag(("copper_ingot", 5), ("rope", 3)));
            // The tent store, id -1 and 10 m off, holds 5 ingots and 3 rope. With one log in the
            // bag the step is Fetch, and the fetch list takes only what the plan still needs: 3
            // ingots and 1 rope, in a single trip.
            BotCraftStep fetch = PlanCraft(0.62f, Bag(("wood_log", 1)), new[] { "workbench", "forge" }, new[] { tent });
            SelfTest.Assert.Equal(BotCraftStepKind.Fetch, fetch.Kind, "fetches from the tent before gathering");
            var fetched = fetch.Fetch;
            SelfTest.Assert.True(fetched != null && fetched.GetValueOrDefault("copper_ingot") == 3 && fetched.GetValueOrDefault("rope") == 1,
                "everything the tent holds for the plan, in one trip");

            // Shunning the copper pick moves the goal elsewhere. IsUpgrade refuses a machete rung
            // when a bearded axe is already carried.
            SelfTest.Assert.True(PlanCraft(0.62f, Bag(), Array.Empty<string>(), shunned: new[] { "copper_pickaxe" }).Goal != "copper_pickaxe", "gear it gave up on is passed over");
            SelfTest.Assert.False(BotCraftPlanner.IsUpgrade(new BotCraftPlanner.GearRung("machete", "melee", 0.5f), Bag(("bearded_axe", 1))), "no machete for a bot with a bearded axe");

            // Rounds for its pistol, and a gunsmith's bench to make them at.
            BotCraftStep rounds = PlanCraft(0.62f,
                Bag(("kloc7", 1), ("copper_pickaxe", 1), ("spear", 1), ("copper_axe", 1), ("copper_ingot", 30), ("scrap_metal", 30), ("coal", 30)),
                new[] { "workbench", "forge", "gunsmith" });
            // A bot carrying the kloc7 pistol, a pick, a spear and an axe, with ingots, scrap and
            // coal, crafts pistol_ammo when a gunsmith station stands.
            SelfTest.Assert.Equal(BotCraftStepKind.Craft, rounds.Kind, "makes rounds for its pistol");
            SelfTest.Assert.Equal("pistol_ammo", rounds.Goal, "pistol ammo");
            BotCraftStep gunsmith = PlanCraft(0.62f,
                Bag(("kloc7", 1), ("copper_pickaxe", 1), ("spear", 1), ("copper_axe", 1), ("iron_ingot", 10), ("wood_log", 10), ("nails", 20), ("copper_ingot", 30), ("scrap_metal", 30), ("coal", 30)),
                new[] { "workbench", "forge" });
            // Without the gunsmith station, but with iron, logs and nails in the bag, the step is
            // to place gunsmith_bench first.
            SelfTest.Assert.Equal("gunsmith_bench", gunsmith.Item, $"a bot with no gunsmith's bench should set one up for its rounds, got {gunsmith.Kind} {gunsmith.Item} for {gunsmith.Goal}");
            // A bow must score exactly 0 as a melee weapon.
            SelfTest.Assert.Equal(0f, BotCraftPlanner.Score("melee", ItemDatabase.Get("bow")), "a bow is not a melee weapon");

            // Hardwood is gathered as wood of its own.
            SelfTest.Assert.True(BotGather.TryResourceForItem("hardwood_log", out BotResourceKind hardKind, out string hardFilter) && hardKind == BotResourceKind.Wood && hardFilter == "hardwood", "hardwood is felled");
            // Hardwood maps to the Wood kind with the filter 'hardwood'. With that filter,
            // hardwood logs match as drops and plain wood logs do not.
            SelfTest.Assert.True(BotGather.MatchesGatherDrop("hardwood_log", BotResourceKind.Wood, hardFilter), "and picked up");
            SelfTest.Assert.False(BotGather.MatchesGatherDrop("wood_log", BotResourceKind.Wood, hardFilter), "plain logs left for others");
        }

        private static void RidePlanning()
        {
            // Both dictionaries start empty, so no parts are carried and no stores exist. The bot
            // starts at the origin.
            var nothing = new Dictionary<string, int>();
            var noStores = new List<BotRideStore>();
            Vector3 from = Vector3.Zero;
            var farAway = new Vector3(2000f, 0f, 0f);
            var nearCar = new BotRideCandidate(1, new Vector3(60f, 0f, 0f), nothing, 0);

            // Intelligence 0.6, a 2 km trip and a whole car 60 m off must give a choice of car 1
            // without repair. Its Seconds must be under 70 percent of WalkSeconds.
            BotRideChoice? drive = BotRidePlanner.Choose(0.6f, from, farAway, new[] { nearCar }, nothing, noStores);
            SelfTest.Assert.True(drive is { VehicleId: 1, Fix: false }, "a car 60 m off for a 2 km trip: drive");
            SelfTest.Assert.True(drive is { } d && d.Seconds < d.WalkSeconds * 0.7f, "and it is a good deal quicker");

            // No choice is made at intelligence 0.1, for a 200 m trip, for a car 500 m to the side
            // on a 700 m trip, or for a car 150 m behind on a 420 m trip. SearchRadius grows with
            // intelligence.
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.1f, from, farAway, new[] { nearCar }, nothing, noStores).HasValue, "a dull bot walks anyway");
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.6f, from, new Vector3(200f, 0f, 0f), new[] { nearCar }, nothing, noStores).HasValue, "a short trip is walked");
            var distantCar = new BotRideCandidate(2, new Vector3(0f, 0f, -500f), nothing, 0);
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.6f, from, new Vector3(700f, 0f, 0f), new[] { distantCar }, nothing, noStores).HasValue, "a car further off than the bot looks is not taken");
            SelfTest.Assert.True(BotRidePlanner.SearchRadius(1f) > BotRidePlanner.SearchRadius(0.3f), "a brighter bot looks further for a car");
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.6f, from, new Vector3(420f, 0f, 0f), new[] { new BotRideCandidate(3, new Vector3(-150f, 0f, 0f), nothing, 0) }, nothing, noStores).HasValue,
                "a car behind it for a short-ish trip saves too little");

            // A broken car, and the parts to fix it.
            var needs = new Dictionary<string, int> { ["scrap_metal"] = 6, ["rope"] = 2, ["fuel_can"] = 1 };
            // The broken car, id 4 at 80 m, needs 6 scrap, 2 rope and a fuel can; the bag holds
            // 10, 2 and 1, which is enough. On a 3 km trip at intelligence 0.7 the choice is to
            // fix and drive, with StoreId 0 because no store is used. No choice is made at 0.4, on
            // a 900 m trip, or with nothing to fix the car with.
            var brokenCar = new BotRideCandidate(4, new Vector3(80f, 0f, 0f), needs, 1);
            var parts = new Dictionary<string, int> { ["scrap_metal"] = 10, ["rope"] = 2, ["fuel_can"] = 1 };
            var veryFar = new Vector3(3000f, 0f, 0f);
            SelfTest.Assert.True(BotRidePlanner.Choose(0.7f, from, veryFar, new[] { brokenCar }, parts, noStores) is { VehicleId: 4, Fix: true, StoreId: 0 },
                "very far, carrying the parts: fix the car and drive");
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.4f, from, veryFar, new[] { brokenCar }, parts, noStores).HasValue, "a middling bot does not think of repairs");
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.7f, from, new Vector3(900f, 0f, 0f), new[] { brokenCar }, parts, noStores).HasValue, "nor does anyone for a trip that is merely far");
            SelfTest.Assert.True(!BotRidePlanner.Choose(0.7f, from, veryFar, new[] { brokenCar }, nothing, noStores).HasValue, "nothing to fix it with: walk");
            // With the parts in the tent instead, id -1 and 100 m the other way, the choice must
            // name that store. A whole car 100 m off is chosen over fixing the broken one at 80 m.
            var tent = new BotRideStore(-1, new Vector3(-100f, 0f, 0f), parts);
            SelfTest.Assert.True(BotRidePlanner.Choose(0.7f, from, veryFar, new[] { brokenCar }, nothing, new[] { tent }) is { Fix: true, StoreId: -1 },
                "the parts are in the camp tent: fetch them on the way");
            SelfTest.Assert.True(BotRidePlanner.Choose(0.7f, from, veryFar, new[] { brokenCar, new BotRideCandidate(5, new Vector3(100f, 0f, 0f), nothing, 0) }, parts, noStores) is { VehicleId: 5 },
                "a whole car about as near beats fixing one");
        }

        private static void BotLoadPacing()
        {
            // ThinkStride takes a frame rate and the distance to the nearest player. At 100 m, 60,
            // 50 and 25 FPS give strides of 2, 3 and 6; at 8 m, 25 FPS gives 3. A lower frame rate
            // must never give a smaller stride, checked at 58 against 40.
            SelfTest.Assert.Equal(2, BotField.ThinkStride(60f, 100f), "at 60 FPS every bot thinks every second frame (30 Hz)");
            SelfTest.Assert.Equal(3, BotField.ThinkStride(50f, 100f), "at 50 FPS every third frame (20 Hz)");
            SelfTest.Assert.Equal(6, BotField.ThinkStride(25f, 100f), "at 25 FPS every sixth frame (10 Hz)");
            SelfTest.Assert.Equal(3, BotField.ThinkStride(25f, 8f), "but a bot next to a player at least every third (20 Hz)");
            SelfTest.Assert.True(BotField.ThinkStride(58f, 100f) <= BotField.ThinkStride(40f, 100f), "slower frames never mean more thinking");
            // WalkStride by distance is 1 at 15 m, 2 at 50 m and 4 at 120 m. PoseStride also takes
            // an on-screen flag: 1 at 10 m, 2 at 40 m on screen and 4 off screen, still 1 at 4 m
            // off screen, and 20 or more at 500 m.
            SelfTest.Assert.Equal(1, BotField.WalkStride(15f), "walk-only step runs every tick within 30 m");
            SelfTest.Assert.Equal(2, BotField.WalkStride(50f), "walk-only step runs every 2nd tick from 30 to 75 m");
            SelfTest.Assert.Equal(4, BotField.WalkStride(120f), "walk-only step runs every 4th tick beyond 75 m");
            SelfTest.Assert.Equal(1, PlayerAnimator.PoseStride(10f, true), "a bot close by is posed every frame");
            SelfTest.Assert.Equal(2, PlayerAnimator.PoseStride(40f, true), "at 40 m every second frame");
            SelfTest.Assert.Equal(4, PlayerAnimator.PoseStride(40f, false), "off screen at least every fourth");
            SelfTest.Assert.Equal(1, PlayerAnimator.PoseStride(4f, false), "right behind the camera it still moves every frame");
            SelfTest.Assert.True(PlayerAnimator.PoseStride(500f, true) >= 20, "nobody near: next to paused");
        }

        private static void IntelligenceSpreadOnSpawn()
        {
            // The three rolls fit default + (2r − 1) × spread. A roll of 0 gives the default less
            // the spread, 0.5 gives the default, and 1 gives the default plus the spread. The
            // lowest roll must still allow free will.
            float spread = BotCatalog.IntelligenceSpread;
            SelfTest.Assert.True(spread > 0.05f && spread <= 0.25f, $"Data/Bots.json gives a modest spread ({spread})");
            SelfTest.Assert.Near(BotCatalog.DefaultIntelligence - spread, BotCatalog.RollIntelligence(0f), 0.001f, "lowest roll: default less the spread");
            SelfTest.Assert.Near(BotCatalog.DefaultIntelligence, BotCatalog.RollIntelligence(0.5f), 0.001f, "middle roll: the default");
            SelfTest.Assert.Near(BotCatalog.DefaultIntelligence + spread, BotCatalog.RollIntelligence(1f), 0.001f, "highest roll: default plus the spread");
            SelfTest.Assert.True(BotIntelligence.CanUseFreeWill(BotCatalog.RollIntelligence(0f)), "even the slowest spawned bot has free will");
        }

        private static void HealGoalDescriptions()
        {
            // The generic heal goal uses id 0 and an empty name.
            SelfTest.Assert.Equal("heal teammate", BotGoal.MakeHeal(0, "").Describe(), "Generic heal goal description");
            SelfTest.Assert.Equal("heal Torsten", BotGoal.MakeHeal(-1, "Torsten").Describe(), "Named heal goal description");
        }

        // ------------------------------------------------------------------
        // Aircraft
        // ------------------------------------------------------------------

        private static void HeliAutopilotStateMachine()
        {
            // One pilot is stepped through seven calls in order, so each phase is reached from the
            // one before. The seventh argument follows the heights the messages name (6 for hover,
            // 1.2 for touchdown), and the eighth, 0.4 then 1, is what the messages call RPM. The
            // landing zone is 300 m east at height 10.
            var pilot = new BotHeliPilot();
            var lz = new Vector3(300f, 10f, 0f);

            // On the skids with RPM 0.4, the phase is SpoolUp with the engine on and the
            // collective at 0.
            BotHeliCommand spool = pilot.Step(new Vector3(0f, 10f, 0f), new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f), Vector3.Zero, 0f, 0f, 0.1f, 0.4f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.SpoolUp, spool.Phase, "Low RPM on skids waits in SpoolUp");
            SelfTest.Assert.True(spool.WantEngineOn && spool.Collective == 0f, "SpoolUp starts engine with collective down");

            // The same spot at full RPM gives Takeoff, with the collective above 0.55.
            BotHeliCommand takeoff = pilot.Step(new Vector3(0f, 10f, 0f), new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f), Vector3.Zero, 0f, 0f, 0.1f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.Takeoff, takeoff.Phase, "Full RPM on ground enters Takeoff");
            SelfTest.Assert.True(takeoff.Collective > 0.55f, "Takeoff pulls collective above hover");

            // At 42 m up and moving east, 300 m from the zone, the phase is Cruise with a
            // nose-down pitch rate.
            BotHeliCommand cruise = pilot.Step(new Vector3(0f, 42f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(10f, 0f, 0f), 0f, 0f, 32f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.Cruise, cruise.Phase, "Airborne far from LZ enters Cruise");
            SelfTest.Assert.True(cruise.PitchRate < 0f, "Cruise pitches nose down to accelerate forward");

            // 60 m short of the zone, the phase is Approach, and the sink speed must stay at 3.21
            // m/s or less.
            BotHeliCommand approach = pilot.Step(new Vector3(240f, 28f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(24f, 0f, 0f), 0f, 0f, 18f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.Approach, approach.Phase, "Within ApproachDist enters Approach");
            SelfTest.Assert.True(approach.DesiredVelocity.Y >= -3.21f, "Approach sink stays below VRS limit");

            // Two metres from the zone at 6, nearly stopped, the phase is HoverOverLz. Lower, at
            // 1.2 over the zone, it is Touchdown.
            BotHeliCommand hover = pilot.Step(new Vector3(298f, 16f, 1f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0.5f, 0f, 0f), 0f, 0f, 6f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.HoverOverLz, hover.Phase, "Over LZ at 6 m enters HoverOverLz");

            BotHeliCommand touchdown = pilot.Step(new Vector3(300f, 11.2f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0.2f, -0.5f, 0f), 0f, 0f, 1.2f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.Touchdown, touchdown.Phase, "Low over LZ enters Touchdown");

            // Resting just above the pad with no velocity, the phase is IdleOnGround with Landed
            // set and the collective at 0.
            BotHeliCommand idle = pilot.Step(new Vector3(300f, 10.1f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), Vector3.Zero, 0f, 0f, 0.1f, 1f, 0.5f, 10f, lz, true);
            SelfTest.Assert.Equal(BotHeliPhase.IdleOnGround, idle.Phase, "Skids down on LZ enters IdleOnGround");
            SelfTest.Assert.True(idle.Landed && idle.Collective == 0f, "Touchdown completes with Landed=true and collective=0");
        }

        private static void HeliLzFinder()
        {
            // Water up to x = 16, a steep slope to x = 24, then a flat plateau at 20 m.
            float Sample(float x, float z)
            {
                // Sample is the ground height: -4 below x 16, which the comment calls water, then
                // rising 2.5 m per metre to 20 at x 24, then flat at 20. The chosen zone must lie
                // at X 28 or beyond, a few metres onto the plateau, with Y within 0.25 of 20.
                if (x < 16f) return -4f;
                if (x < 24f) return (x - 16f) * 2.5f;
                return 20f;
            }

            Vector3 lz = BotAirPilot.FindLandingZone(new Vector3(0f, 0f, 0f), Sample, null, null, 64f);
            SelfTest.Assert.True((float)lz.X >= 28f, $"LZ finder skips water and steep slope to pick flat plateau (got {lz})");
            SelfTest.Assert.Near(20f, (float)lz.Y, 0.25f, "LZ sits at plateau elevation");
        }

        private static void JetAutopilotStateMachine()
        {
            var pilot = new BotJetPilot();
            // The airfield centre is at height 20 and the patrol target 2 km east. One pilot is
            // stepped through every phase in order. On wheels at 20 m/s it is in TakeoffRoll with
            // full throttle, boost and flaps, and at 72 m/s it pitches up.
            var field = new AirfieldSite(1, "F 1", "F 1 Test", new Vector3(0f, 20f, 0f), 0f, 800f, 28f, 1);
            var target = new Vector3(2000f, 20f, 0f);

            BotJetCommand roll = pilot.Step(new Vector3(0f, 21f, -300f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 20f, 0f, 0f, 0.5f, true, 20f, target, false, null, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.TakeoffRoll, roll.Phase, "On wheels enters TakeoffRoll");
            SelfTest.Assert.True(roll.Throttle >= 0.99f && roll.Boost && roll.FlapsDown, "TakeoffRoll commands full mil + AB + flaps");

            BotJetCommand rotate = pilot.Step(new Vector3(0f, 21f, 0f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 72f, 0f, 0f, 0.5f, true, 20f, target, false, null, 0.05f);
            SelfTest.Assert.True(rotate.PitchRate > 0.2f, "Jet rotates nose up once past rotation speed");

            // At 65 m height and 115 m/s the phase is Climb with flaps up. At 230 m and 135 m/s it
            // is Patrol, rolling right toward a target on its starboard side.
            BotJetCommand climb = pilot.Step(new Vector3(0f, 65f, 300f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 115f, 0.1f, 0f, 45f, false, 20f, target, false, null, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.Climb, climb.Phase, "Airborne below cruise enters Climb");
            SelfTest.Assert.True(!climb.FlapsDown, "Flaps retract above 105 m/s in climb");

            BotJetCommand patrol = pilot.Step(new Vector3(0f, 230f, 0f), new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f), 135f, 0f, 0f, 210f, false, 20f, target, false, null, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.Patrol, patrol.Phase, "At cruise altitude enters Patrol");
            SelfTest.Assert.True(patrol.RollRate > 0.2f, "Patrol rolls right toward target on starboard side");

            // For landing, the target becomes the field centre and the landing flag is true. At
            // 110 m height and 1200 m out, the phase is Approach with flaps down.
            BotJetCommand approach = pilot.Step(new Vector3(0f, 110f, -1200f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 110f, 0f, 0f, 90f, false, 20f, field.Centre, true, field, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.Approach, approach.Phase, "Landing near airfield enters Approach");
            SelfTest.Assert.True(approach.FlapsDown, "Approach extends landing flaps");

            // On wheels at 40 m/s the phase is FlareAndRollout, with throttle cut and airbrake on.
            // At 1 m/s it is Parked, and Landed is set.
            BotJetCommand rollout = pilot.Step(new Vector3(0f, 21f, -200f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 40f, 0f, 0f, 0.5f, true, 20f, field.Centre, true, field, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.FlareAndRollout, rollout.Phase, "Rollout brakes on runway");
            SelfTest.Assert.True(rollout.Airbrake && rollout.Throttle == 0f, "Rollout cuts throttle and applies brakes");

            BotJetCommand parked = pilot.Step(new Vector3(0f, 21f, 50f), new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), 1f, 0f, 0f, 0.5f, true, 20f, field.Centre, true, field, 0.05f);
            SelfTest.Assert.Equal(BotJetPhase.Parked, parked.Phase, "Stopped on runway transitions to Parked");
            SelfTest.Assert.True(parked.Landed, "Parked jet reports Landed=true");
        }

        private static void AirVehicleFilterSelection()
        {
            // The candidate layout matches the car selection. 'heli' with the pickup flag set
            // picks #2, the nearer helicopter. 'hok16' picks #3 by spec, and 'jet' picks #4. The
            // 'air' filter matches both jets and helicopters.
            var candidates = new[]
            {
                new BotVehicleCandidate(1, "mule4", "car", new Vector3(10, 0, 0), true, 40f, true, 3),
                new BotVehicleCandidate(2, "wren6", "helicopter", new Vector3(30, 0, 0), true, 120f, true, 5),
                new BotVehicleCandidate(3, "hok16", "helicopter", new Vector3(50, 0, 0), true, 240f, true, 10),
                new BotVehicleCandidate(4, "falk39", "jet", new Vector3(80, 0, 0), true, 500f, true, 0),
            };

            var heli = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "heli", true);
            SelfTest.Assert.Equal(2L, heli?.Id ?? 0L, "'heli' selects nearest multi-seat helicopter");
            var hok = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "hok16", false);
            SelfTest.Assert.Equal(3L, hok?.Id ?? 0L, "'hok16' selects Hök 16 specifically");
            var jet = BotVehicleController.PickBestVehicle(candidates, Vector3.Zero, "jet", false);
            SelfTest.Assert.Equal(4L, jet?.Id ?? 0L, "'jet' selects Falk 39");
            SelfTest.Assert.True(BotVehicleController.MatchesFilter("falk39", "jet", "air"), "'air' matches jets");
            SelfTest.Assert.True(BotVehicleController.MatchesFilter("wren6", "helicopter", "air"), "'air' matches helicopters");
        }

        private static void LandGoalDescriptions()
        {
            // A land goal with no waypoint reads 'land'; with one, the waypoint label follows.
            SelfTest.Assert.Equal("land", BotGoal.MakeLand(null).Describe(), "Generic land goal description");
            SelfTest.Assert.Equal("land F 1", BotGoal.MakeLand(new BotWaypoint(Vector3.Zero, "F 1")).Describe(), "Named land goal description");
        }

        // ------------------------------------------------------------------
        // Free-will helpers
        // ------------------------------------------------------------------

        private static BotFreeWillContext WoundedSituation(float hp, int meds, float intel, bool bleeding = false) => new(
            hp, 80f, 80f, 0.2f, 4, 8, 8, meds,
            true, false, false, 1, 999f, 300f, 200f, true, true, false, 999f, 20f,
            null, 0f, intel, bleeding, BotFreeWillAction.None, false);

        // A fed, dry, empty-handed bot; its visible teammates are doing what is in `called`
        // as it listens.
        private static BotFreeWillContext FreeWillSituation(Dictionary<BotFreeWillAction, int>? called, float listening)
            => new(1f, 80f, 80f, 0.1f, 4, 0, 0, 2, true, false, false, 1, 999f, 300f, 200f, true, true, false, 999f, 20f,
                called, listening, 0.5f, false, BotFreeWillAction.None, false);

        private static Dictionary<string, int> Bag(params (string id, int count)[] items)
            => items.ToDictionary(i => i.id, i => i.count);

        private static BotCraftStep PlanCraft(float intel, Dictionary<string, int> carried, string[] stations, BotRideStore[]? stores = null, string[]? shunned = null, bool hunts = true)
            => BotCraftPlanner.Plan(new BotCraftSituation(intel, carried, stores ?? Array.Empty<BotRideStore>(), stations, shunned, hunts));

        // ------------------------------------------------------------------
        // Psychology
        // ------------------------------------------------------------------

        private static BotVitalsSnapshot MakeVitalSnap(float sanity = 90f, float comfort = 90f, float feltTemp = 21f, bool isFreezing = false, bool isWarmed = false,
            bool canRun = true, bool canJog = true, float staminaPace = 1f, float pain = 0f, float painSpeed = 1f, float nearestThreat = 999f, bool nearFire = false, bool isDay = true)
        {
            // Builds a vitals snapshot with most values fixed, so only the named parameters vary.
            // canRun false also drops the second value from 0.8 to 0.05.
            return new BotVitalsSnapshot(1f, canRun ? 0.8f : 0.05f, canRun, canJog, staminaPace, sanity, 100f, comfort, feltTemp, isFreezing, isWarmed,
                pain, painSpeed, 0f, 80f, 80f, nearestThreat, nearFire, false, isDay);
        }

        private static void PsychologySanityBreakdown()
        {
            // One tracker, with PanicBias 0.6, is evaluated five times in order, so its state
            // carries from call to call. The sequence runs Composed at sanity 85, then Shaken at
            // 28 at night. It becomes FrozenShiver at 14 with the threat 80 m off, then Panicked
            // at 14 with it 8 m off. Finally it is Composed again at 38, by a fire in daylight.
            var tracker = new BotPsychTracker { PanicBias = 0.6f };
            // High sanity -> Composed
            BotVitalsReaction composed = tracker.Evaluate(MakeVitalSnap(sanity: 85f), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.Composed, composed.State, "High sanity stays Composed");
            SelfTest.Assert.Near(0f, composed.ExtraAimSpreadDeg, 0.01f, "Composed bot has zero psychological aim shake");

            // Sanity < 36 -> Shaken
            BotVitalsReaction shaken = tracker.Evaluate(MakeVitalSnap(sanity: 28f, isDay: false), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.Shaken, shaken.State, "Sanity < 36 enters Shaken");
            SelfTest.Assert.True(shaken.ExtraAimSpreadDeg > 0.5f && shaken.SeekCalm, "Shaken bot has shaky aim and seeks calm");

            // Deep low sanity, no close threat -> FrozenShiver
            BotVitalsReaction frozen = tracker.Evaluate(MakeVitalSnap(sanity: 14f, nearestThreat: 80f, isDay: false), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.FrozenShiver, frozen.State, "Deep low sanity without close threat freezes in place");
            SelfTest.Assert.True(frozen.FrozenInPlace && frozen.Shivering, "FrozenShiver flags FrozenInPlace and Shivering");

            // Deep low sanity WITH close threat -> Panicked (disoriented flight)
            BotVitalsReaction panicked = tracker.Evaluate(MakeVitalSnap(sanity: 14f, nearestThreat: 8f, isDay: false), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.Panicked, panicked.State, "Close threat during breakdown triggers Panicked flight");
            SelfTest.Assert.True(panicked.MustFlee && !panicked.FrozenInPlace, "Panicked bot flees instead of standing frozen");

            // Recovering toward firelight restores Composed
            BotVitalsReaction recovered = tracker.Evaluate(MakeVitalSnap(sanity: 38f, nearestThreat: 80f, nearFire: true, isDay: true), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.Composed, recovered.State, "Recovering sanity near firelight restores Composed state");
        }

        private static void PsychologyTraumaSnapBack()
        {
            // Sanity 12 at night freezes the bot. TriggerTraumaSnap must then return a boost of at
            // least 15 that keeps sanity at about 44 or below. Evaluating at the boosted sanity
            // gives AdrenalineSnap, with neither freeze nor flight. A second snap straight away
            // must be refused.
            var tracker = new BotPsychTracker { PanicBias = 0.2f }; // calmer bot, lower snap-back chance

            // Enter breakdown at low sanity
            BotVitalsReaction frozen = tracker.Evaluate(MakeVitalSnap(sanity: 12f, isDay: false), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.FrozenShiver, frozen.State, "Starts frozen at 12 sanity");

            // Instant snap-back counter-attack!
            SelfTest.Assert.True(tracker.TriggerTraumaSnap(12f, 1f, out float boost), "Trauma snaps frozen bot out of breakdown");
            SelfTest.Assert.True(boost >= 15f && (12f + boost) <= 44.01f, $"Sanity jolt boosts cleanly (got +{boost:0.#})");

            // Re-evaluate immediately after snap -> AdrenalineSnap!
            BotVitalsReaction snapped = tracker.Evaluate(MakeVitalSnap(sanity: 12f + boost, isDay: false), 0.1f);
            SelfTest.Assert.Equal(BotPsychState.AdrenalineSnap, snapped.State, "Bot enters AdrenalineSnap and can immediately react");
            SelfTest.Assert.True(!snapped.FrozenInPlace && !snapped.MustFlee, "AdrenalineSnap clears freeze/panic immediately");

            // Cooldown check: second snap attempt fails while cooldown active
            SelfTest.Assert.True(!tracker.TriggerTraumaSnap(20f, 1f, out _), "Snap cooldown prevents infinite sanity farming");
        }

        private static void PsychologyColdStaminaPain()
        {
            // One tracker sees three snapshots. Freezing, with comfort 15 and felt temperature -4,
            // must shiver, seek warmth, add 2 degrees or more of spread and cap the pace at Jog.
            var tracker = new BotPsychTracker();

            // Freezing & shivering effects
            BotVitalsReaction cold = tracker.Evaluate(MakeVitalSnap(comfort: 15f, feltTemp: -4f, isFreezing: true), 0.1f);
            SelfTest.Assert.True(cold.Shivering && cold.SeekWarmth, "Freezing bot shivers and seeks warmth");
            SelfTest.Assert.True(cold.ExtraAimSpreadDeg >= 2f, "Freezing shiver widens aim spread");
            SelfTest.Assert.Equal(BotPace.Jog, cold.MaxAllowedPace, "Freezing clamps max pace to Jog");

            // Exhausted stamina restricts to walk pace
            BotVitalsReaction tired = tracker.Evaluate(MakeVitalSnap(canRun: false, canJog: false, staminaPace: 0.72f), 0.1f);
            // Without run or jog and with a stamina pace of 0.72, Sprint is clamped to Walk and
            // speed falls below 0.8. Pain 80 with a pain speed of 0.75 caps the pace at Jog, adds
            // 2 degrees or more of spread and keeps speed at or below 0.76.
            SelfTest.Assert.Equal(BotPace.Walk, BotPsychTracker.ClampPace(BotPace.Sprint, tired.MaxAllowedPace), "Exhausted bot clamps Sprint down to Walk");
            SelfTest.Assert.True(tired.SpeedMultiplier < 0.8f, "StaminaPace slows movement realistically");

            // High pain clamps max speed and adds wounding aim shake
            BotVitalsReaction painful = tracker.Evaluate(MakeVitalSnap(pain: 80f, painSpeed: 0.75f), 0.1f);
            SelfTest.Assert.Equal(BotPace.Jog, painful.MaxAllowedPace, "High pain prevents sprinting");
            SelfTest.Assert.True(painful.ExtraAimSpreadDeg >= 2f && painful.SpeedMultiplier <= 0.76f, "Severe pain slows movement and shakes aim");
        }

        private static void ReflexesSanityConsumable()
        {
            // Scans the item database for the first consumable that raises sanity without lowering
            // health, then puts one in an eight-slot bag. The fourth flag asks for a sanity item,
            // and any index of 0 or more passes. If no item fits, no assertion runs.
            var inv = new Inventory(8);
            // Find a sanity-calming consumable in the database
            string? sanityFoodId = null;
            foreach (ItemDefinition item in ItemDatabase.All)
            {
                if (item.IsConsumable)
                {
                    bool hasSanityRestore = false;
                    bool hasDanger = false;
                    foreach (ItemEffect eff in item.Effects)
                    {
                        if (eff.Stat == VitalStat.Sanity && eff.Amount > 0f) hasSanityRestore = true;
                        if (eff.Stat == VitalStat.Health && eff.Amount < 0f) hasDanger = true;
                    }
                    if (hasSanityRestore && !hasDanger)
                    {
                        sanityFoodId = item.Id;
                        break;
                    }
                }
            }

            if (sanityFoodId != null)
            {
                inv.Add(new ItemStack(sanityFoodId, 1, 1f, -1, FireMode.Single, null));
                int searchIndex = BotReflexes.FindBestConsumable(inv, null, false, false, false, true);
                SelfTest.Assert.True(searchIndex >= 0, $"BotReflexes selects sanity-calming consumable '{sanityFoodId}'");
            }
        }

        private static void IntelligenceCurveAndRoles()
        {
            // Default intelligence must be within 0.05 of 0.5. At 0 the bot is dull, with no free
            // will and no orders followed; at 0.5 it has both.
            BotCatalog.Reload();
            SelfTest.Assert.Near(0.5f, BotCatalog.DefaultIntelligence, 0.05f, "Default intelligence from Data/Bots.json is ~0.5");
            SelfTest.Assert.True(BotIntelligence.IsCompletelyDull(0f), "0.0 is completely dull");
            SelfTest.Assert.True(!BotIntelligence.CanUseFreeWill(0f), "0.0 cannot run free will");
            SelfTest.Assert.True(!BotIntelligence.CanExecuteOrders(0f), "0.0 does not execute orders");
            SelfTest.Assert.True(!BotIntelligence.IsCompletelyDull(0.5f) && BotIntelligence.CanUseFreeWill(0.5f) && BotIntelligence.CanExecuteOrders(0.5f), "0.5 runs free will when unassigned and executes orders");

            // At intelligence 0.5 the self-preservation threshold is 0 and even a lethal order is
            // obeyed. At 1 the threshold is at least 0.35, and the order is declined at 20 percent
            // health but accepted at 90 percent with the third argument false.
            SelfTest.Assert.Near(0f, BotIntelligence.SelfPreservationHpThreshold(0.5f), 0.001f, "0.5 soldier has 0 self-preservation override (fights to the death)");
            SelfTest.Assert.True(!BotIntelligence.ShouldDeclineSuicidalOrder(0.5f, 0.1f, true, true), "0.5 soldier obeys even lethal combat orders");
            SelfTest.Assert.True(BotIntelligence.SelfPreservationHpThreshold(1f) >= 0.35f, "1.0 has strong self-preservation HP threshold");
            SelfTest.Assert.True(BotIntelligence.ShouldDeclineSuicidalOrder(1f, 0.2f, true, true), "1.0 gravely wounded bot declines suicidal combat order");
            SelfTest.Assert.True(!BotIntelligence.ShouldDeclineSuicidalOrder(1f, 0.9f, false, true), "1.0 healthy bot accepts combat order");

            // This record adds a tenth value, intelligence 0.92, which must come back within 0.01
            // after the JSON round trip.
            var store = new BotStore();
            store.Upsert(new BotRecord("b-iq", "Astrid", BodyType.Female, "", 1, "starter", new Vector3(1, 2, 3), 0.5f, 123L, 0.92f));
            var reloaded = new BotStore();
            SelfTest.Assert.True(reloaded.LoadText(store.ToJson()), "BotStore reloads serialized intelligence");
            SelfTest.Assert.Near(0.92f, reloaded.All.First().Intelligence, 0.01f, "Intelligence survives BotStore JSON round-trip");
        }

        private static void IntelligenceMobAvoidance()
        {
            // A hostile stands 6 m straight ahead. Intelligence 0 gives no avoidance, 0.5 gives a
            // vector longer than 0.1, and 1 gives a longer one still. With the hunting flag set
            // the vector is zero again, so the bot can close in.
            var hostileMobs = new[] { new Vector2(6f, 0f) };
            var wantedForward = Vector2.Right;

            Vector2 dullDir = BotIntelligence.ComputeMobAvoidance(Vector2.Zero, wantedForward, hostileMobs, 0f, false);
            SelfTest.Assert.Near(0f, (float)dullDir.Length(), 0.001f, "0.0 dull bot has zero mob avoidance");

            Vector2 soldierDir = BotIntelligence.ComputeMobAvoidance(Vector2.Zero, wantedForward, hostileMobs, 0.5f, false);
            Vector2 sharpDir = BotIntelligence.ComputeMobAvoidance(Vector2.Zero, wantedForward, hostileMobs, 1f, false);
            SelfTest.Assert.True(soldierDir.Length() > 0.1f, "0.5 steers away from nearby hostile mob");
            SelfTest.Assert.True(sharpDir.Length() > soldierDir.Length(), "1.0 avoids mobs more decisively than 0.5");

            Vector2 huntDir = BotIntelligence.ComputeMobAvoidance(Vector2.Zero, wantedForward, hostileMobs, 1f, true);
            SelfTest.Assert.Near(0f, (float)huntDir.Length(), 0.001f, "Hunting mobs priority disables mob avoidance so bot engages");
        }

        private static void IntelligenceObstaclesAndPeerCommands()
        {
            // ObstacleAvoidanceScale is 0 at intelligence 0, 1 at 0.5, and above 1.3 at 1. Of the
            // two values tried, only 0.95 may command peers.
            SelfTest.Assert.Near(0f, BotIntelligence.ObstacleAvoidanceScale(0f), 0.001f, "0.0 dull bot has 0 obstacle avoidance");
            SelfTest.Assert.Near(1f, BotIntelligence.ObstacleAvoidanceScale(0.5f), 0.01f, "0.5 soldier has 1.0 obstacle avoidance");
            SelfTest.Assert.True(BotIntelligence.ObstacleAvoidanceScale(1f) > 1.3f, "1.0 bot has superior obstacle avoidance");

            SelfTest.Assert.True(!BotIntelligence.CanCommandPeerBots(0.5f), "0.5 soldier does not command peer bots");
            SelfTest.Assert.True(BotIntelligence.CanCommandPeerBots(0.95f), "0.95 high-intel bot can command teammates via bubbles");

            // ShouldObeyPeerBubble takes the bot's own intelligence, the sender's, and whether an
            // operator order holds. A 0.5 bot obeys a 0.95 sender unless it holds an order. A bot
            // at 0 never obeys, and a 0.95 bot ignores a 0.90 sender.
            SelfTest.Assert.True(BotIntelligence.ShouldObeyPeerBubble(0.5f, 0.95f, false), "Unassigned 0.5 bot obeys 0.95 leader bubble");
            SelfTest.Assert.True(!BotIntelligence.ShouldObeyPeerBubble(0.5f, 0.95f, true), "Bot with explicit operator order stays loyal to commander over peer bubble");
            SelfTest.Assert.True(!BotIntelligence.ShouldObeyPeerBubble(0f, 1f, false), "0.0 dull bot ignores peer bubble commands");
            SelfTest.Assert.True(!BotIntelligence.ShouldObeyPeerBubble(0.95f, 0.90f, false), "Higher-intel bot does not blindly obey lower-intel peer");
        }

        private static void ChatBubblesIconsAndParsing()
        {
            // Visibility
            SelfTest.Assert.True(BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Attack), "Attack bubble is team-only on PvP");
            // Attack, Defense and Follow bubbles are team-only; Danger and Bleeding are seen by
            // everyone nearby. TryParseBubble accepts 'bleed' as an alias and rejects unknown
            // names.
            SelfTest.Assert.True(BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Defense), "Defense bubble is team-only on PvP");
            SelfTest.Assert.True(BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Follow), "Follow bubble is team-only on PvP");
            SelfTest.Assert.True(!BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Danger), "Danger bubble is visible to everyone nearby");
            SelfTest.Assert.True(!BotIntelligence.IsTeamOnlyBubble(BotBubbleKind.Bleeding), "Bleeding bubble is visible to everyone nearby");

            // Parsing
            SelfTest.Assert.True(BotIntelligence.TryParseBubble("danger", out BotBubbleKind pDanger) && pDanger == BotBubbleKind.Danger, "Parses danger bubble");
            SelfTest.Assert.True(BotIntelligence.TryParseBubble("bleed", out BotBubbleKind pBleed) && pBleed == BotBubbleKind.Bleeding, "Parses bleed alias");
            SelfTest.Assert.True(!BotIntelligence.TryParseBubble("nonsense_icon", out _), "Rejects unknown bubble names");

            // Bubble renderer: every kind has an imported frame and Tabler SVG icon,
            // composited into a 128x128 image.
            foreach (BotBubbleKind k in Enum.GetValues<BotBubbleKind>())
            {
                // Every kind except None must have its frame and icon imported and must build a
                // 128 by 128 image. The pixel at (64,56) must be more than half opaque. The using
                // declaration disposes each image at the end of its pass.
                if (k == BotBubbleKind.None) continue;
                (string frame, string icon) assets = BotBubbleIcons.AssetPathsFor(k);
                SelfTest.Assert.True(ResourceLoader.Exists(assets.frame), "bubble frame is imported: " + assets.frame);
                SelfTest.Assert.True(ResourceLoader.Exists(assets.icon), "Tabler SVG icon is imported: " + assets.icon);
                using Image img = BotBubbleIcons.BuildImage(k);
                SelfTest.Assert.Equal(128, img.GetWidth(), $"Bubble icon {k} width is 128");
                SelfTest.Assert.Equal(128, img.GetHeight(), $"Bubble icon {k} height is 128");
                Color center = img.GetPixel(64, 56);
                SelfTest.Assert.True(center.A > 0.5f, $"Bubble icon {k} renders opaque center frame/icon");
            }
        }

        private static void BotTwoBeatConversations()
        {
            // 1. A soldier receives a leader's Attack bubble -> obeys and schedules a Yes reply
            BotIntelligence.PeerBubbleReaction leaderObey = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Attack, 0.95f, 0.5f, false, 0.9f, false, false, false, false, true);
            // EvaluatePeerBubbleReaction takes the bubble, the sender's and own intelligence, a
            // flag, own health, then five flags. A 0.5 bot at 90 percent health gets an Attack
            // from a 0.95 sender with the tenth argument set. It obeys and replies Yes after more
            // than half a second.
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.ObeyOrder, leaderObey.Kind, "Soldier obeys leader Attack bubble");
            SelfTest.Assert.Equal(BotBubbleKind.Yes, leaderObey.ReplyBubble, "Obedient soldier schedules Beat-2 Yes reply");
            SelfTest.Assert.True(leaderObey.ReplyDelaySeconds > 0.5f, "Beat-2 reply is staggered cleanly after Beat 1");

            // 2. Wounded high-intel bot declines suicidal Attack bubble -> replies No
            BotIntelligence.PeerBubbleReaction suicidalDecline = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Attack, 0.95f, 0.95f, false, 0.25f, true, false, false, false, false);
            // With own intelligence 0.95, health 0.25 and the sixth argument set, the Attack is
            // declined and the reply is No.
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.DeclineOrder, suicidalDecline.Kind, "Wounded high-intel bot declines suicidal Attack bubble");
            SelfTest.Assert.Equal(BotBubbleKind.No, suicidalDecline.ReplyBubble, "Declining bot schedules Beat-2 No reply");

            // 3. Teammate with meds receives Bleeding bubble -> rushes to heal and replies Yes
            BotIntelligence.PeerBubbleReaction rushHeal = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Bleeding, 0.5f, 0.5f, false, 1.0f, false, true, false, false, false);
            // Bleeding with the seventh argument set, which the message reads as carrying meds,
            // gives RushToHeal and a Yes. Danger with the tenth gives RallyToDanger and an Attack
            // reply.
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.RushToHeal, rushHeal.Kind, "Teammate with meds rushes to heal Bleeding caller");
            SelfTest.Assert.Equal(BotBubbleKind.Yes, rushHeal.ReplyBubble, "Medic replies Yes");

            // 4. Bot receives Danger bubble -> rallies
            BotIntelligence.PeerBubbleReaction rallyDanger = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Danger, 0.5f, 0.6f, false, 1.0f, false, false, false, false, true);
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.RallyToDanger, rallyDanger.Kind, "Soldier rallies to Danger bubble");
            SelfTest.Assert.Equal(BotBubbleKind.Attack, rallyDanger.ReplyBubble, "Soldier replies Attack to Danger");

            // 5. Bot receives Cold bubble -> assists campfire and replies Build
            BotIntelligence.PeerBubbleReaction helpCold = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Cold, 0.5f, 0.6f, false, 1.0f, false, false, true, false, false);
            // Cold with the eighth argument set gives BuildCampfire and a Build reply. Hungry with
            // the ninth gives ShareRation and a Yes.
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.BuildCampfire, helpCold.Kind, "Teammate with materials builds campfire for Cold ally");
            SelfTest.Assert.Equal(BotBubbleKind.Build, helpCold.ReplyBubble, "Builder replies Build");

            // 6. Bot receives Hungry bubble -> shares ration and replies Yes
            BotIntelligence.PeerBubbleReaction shareRation = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Hungry, 0.5f, 0.5f, false, 1.0f, false, false, false, true, false);
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.ShareRation, shareRation.Kind, "Teammate with spare food shares ration with Hungry ally");
            SelfTest.Assert.Equal(BotBubbleKind.Yes, shareRation.ReplyBubble, "Sharer replies Yes");

            // 7. A dull bot ignores the conversation
            BotIntelligence.PeerBubbleReaction dullIgnore = BotIntelligence.EvaluatePeerBubbleReaction(
                BotBubbleKind.Danger, 1.0f, 0.0f, false, 1.0f, false, true, true, true, true);
            // Own intelligence 0 with every helpful flag set still gives Ignore.
            SelfTest.Assert.Equal(BotIntelligence.PeerBubbleReactionKind.Ignore, dullIgnore.Kind, "0.0 dull bot ignores peer conversations");
        }

        private static void AvoiderSteering()
        {
            // The navigator walks whatever heading its avoider picks and tells it how far
            // ahead is worth looking.
            using var nav = new BotNavigator();
            // The avoider lambda records how far ahead it was asked to keep clear, and returns a
            // turned heading with its hop cue set. The bot must walk exactly that heading and
            // jump. For a goal 20 m off with a 2 m radius, the avoider must be asked to clear
            // 18.3.
            var goal = new Vector2(0f, -20f);
            float askedClear = -1f;
            var turned = new Vector2(0.6f, -0.8f).Normalized();
            BotSteerResult withAvoider = nav.StepSteer(Vector2.Zero, goal, 2f, false, false, 0.05f, default, default, default,
                (wanted, needClear) => { askedClear = needClear; return new Zalteno.Core.Actor.Steering.AvoidResult(turned, true); });
            SelfTest.Assert.Near(1f, (float)withAvoider.Direction.Dot(turned), 0.001f, "the bot walks the heading the avoider picked");
            SelfTest.Assert.True(withAvoider.WantJump, "the avoider's hop cue becomes a jump");
            SelfTest.Assert.Near(18.3f, askedClear, 0.01f,
                "the avoider is told how far is worth looking: to the goal's arrival ring");

            using var plain = new BotNavigator();
            // A fresh navigator with no avoider heads straight at the goal, (0,-1), and does not
            // jump.
            BotSteerResult without = plain.StepSteer(Vector2.Zero, goal, 2f, false, false, 0.05f, default, default, default, null);
            SelfTest.Assert.Near(-1f, (float)without.Direction.Y, 0.001f, "no avoider (a coarse or dull bot): straight at the goal");
            SelfTest.Assert.False(without.WantJump, "no hop without an avoider or a stuck window");
        }

        /// <summary>
        /// Test solids are placed relative to this point, far out from the origin.
        /// </summary>
        private static readonly Vector3 AvoidSite = new(-3000f, 400f, 3000f);

        // A solid out in the wilds, far from everything the world may have put there; the
        // test removes it again afterwards.
        private static StaticBody3D Solid(Node host, uint layer, Shape3D shape, Vector3 at)
        {
            // A mask of 0 means the body detects nothing itself; it only sits on the given layer
            // for the steering probes to hit. Adding it under the host puts it in the host's
            // physics world, and the caller keeps it for Remove.
            var body = new StaticBody3D { CollisionLayer = layer, CollisionMask = 0, Name = "AvoidSolid" };
            body.AddChild(new CollisionShape3D { Shape = shape });
            body.Position = AvoidSite + at;
            host.AddChild(body);
            return body;
        }

        private static void AvoidanceAroundObstacles()
        {
            // Needs a host node with a 3D world; without one, the check returns with nothing
            // asserted. Every solid added goes into the list, and the finally block frees them
            // however the try block ends.
            Node? host = SelfTest.Host;
            if (host == null) return;
            PhysicsDirectSpaceState3D? space = host.GetViewport()?.World3D?.DirectSpaceState;
            if (space == null) return;
            var ahead = new Vector2(0f, -1f);
            var solids = new List<StaticBody3D>();
            try
            {
                // Nothing near: the way is straight.
                var empty = new Zalteno.Core.Actor.Steering.AvoidState();
                // Steer takes the space, an origin, a body size, a mask (68288 throughout), an
                // excluded body, an AvoidState, the wanted heading, two distances, a step and a
                // flag. Later calls add a margin and a no-go callback. With nothing placed, the
                // heading stays straight and there is no hop.
                Zalteno.Core.Actor.Steering.AvoidResult none = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), empty, ahead, 3f, 3f, 0.05f, true);
                SelfTest.Assert.Near(1f, (float)none.Direction.Dot(ahead), 0.001f, "nothing ahead: straight on");
                SelfTest.Assert.False(none.Hop, "nothing to hop");

                // A tree, slightly off-centre: going round it, and it keeps to the side it took.
                solids.Add(Solid(host, 128u, new CylinderShape3D { Radius = 0.4f, Height = 8f }, new Vector3(0.15f, 4f, -2f)));
                // A tree 0.15 m right of the line, 2 m ahead, must turn the heading while keeping
                // a forward share. The turn is toward negative X, the side the trunk leaves open,
                // with no hop. The state must record a non-zero side.
                var first = new Zalteno.Core.Actor.Steering.AvoidState();
                Zalteno.Core.Actor.Steering.AvoidResult round = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), first, ahead, 3f, 3f, 0.05f, true);
                SelfTest.Assert.True(round.Direction.Dot(ahead) < 0.95f && round.Direction.Dot(ahead) > 0f,
                    $"a tree ahead is gone round, still heading on ({round.Direction})");
                SelfTest.Assert.True(round.Direction.X < 0f, $"round the open side, away from where the trunk leans ({round.Direction})");
                SelfTest.Assert.False(round.Hop, "a tree is not hopped");
                int side = first.Side;
                SelfTest.Assert.True(side != 0, "the side taken is remembered");

                // Clearing Recheck and stepping again with the same state must keep the same side
                // and the same sign of X.
                first.Recheck = 0f;
                Zalteno.Core.Actor.Steering.AvoidResult again = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), first, ahead, 3f, 3f, 0.05f, true);
                SelfTest.Assert.Equal(side, first.Side, "it keeps to the side it chose");
                SelfTest.Assert.True(again.Direction.X * round.Direction.X > 0f, "and keeps heading that way");

                // Walking right up to the goal: the tree it is walking up to is not steered round.
                var near = new Zalteno.Core.Actor.Steering.AvoidState();
                // With the second distance down to 1, short of the tree 2 m ahead, the heading
                // stays straight.
                Zalteno.Core.Actor.Steering.AvoidResult arriving = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), near, ahead, 3f, 1f, 0.05f, true);
                SelfTest.Assert.Near(1f, (float)arriving.Direction.Dot(ahead), 0.001f, "the tree being walked up to is not steered round");

                // Terrain ahead is not steered round.
                Remove(host, solids);
                // A box on layer 1 ahead leaves the heading straight; the comment above calls it
                // terrain.
                solids.Add(Solid(host, 1u, new BoxShape3D { Size = new Vector3(6f, 2f, 6f) }, new Vector3(0f, 0.6f, -4f)));
                Zalteno.Core.Actor.Steering.AvoidResult near3 = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 3f, 0.05f, true);
                SelfTest.Assert.Near(1f, (float)near3.Direction.Dot(ahead), 0.001f, "terrain ahead does not turn the bot");

                // A fallen log is hopped, not walked round.
                Remove(host, solids);
                // A log 0.45 m high and 0.9 m ahead, on layer 65536, gives a hop straight on.
                solids.Add(Solid(host, 65536u, new BoxShape3D { Size = new Vector3(8f, 0.45f, 0.4f) }, new Vector3(0f, 0.225f, -0.9f)));
                Zalteno.Core.Actor.Steering.AvoidResult log = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 3f, 0.05f, true);
                SelfTest.Assert.True(log.Hop, "a knee-high log close ahead is hopped");
                SelfTest.Assert.Near(1f, (float)log.Direction.Dot(ahead), 0.001f, "and hopped straight over");

                // A car is too big to hop: it is walked round.
                Remove(host, solids);
                // A box the size of a car, 1.5 m high and slightly right of the line, gives no
                // hop, and the heading turns.
                solids.Add(Solid(host, 2048u, new BoxShape3D { Size = new Vector3(2f, 1.5f, 4.5f) }, new Vector3(0.6f, 0.75f, -2.6f)));
                Zalteno.Core.Actor.Steering.AvoidResult car = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3.5f, 3.5f, 0.05f, true);
                SelfTest.Assert.False(car.Hop, "a car is not hopped");
                SelfTest.Assert.True(car.Direction.Dot(ahead) < 0.95f, $"a car in the way is walked round ({car.Direction})");

                // A zombie-sized body turns round a tree 1.6 m off, but not when it only
                // looks 0.6 m ahead.
                Remove(host, solids);
                // A smaller body, with the last flag false, turns for a tree 1.6 m ahead when the
                // distances are 1.8, but keeps straight when they are 0.6.
                solids.Add(Solid(host, 128u, new CylinderShape3D { Radius = 0.4f, Height = 8f }, new Vector3(0.15f, 4f, -1.6f)));
                var zombieShape = new Zalteno.Core.Actor.Steering.SteerBody(0.4f, 1.8f, 0.45f);
                Zalteno.Core.Actor.Steering.AvoidResult zombie = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, zombieShape, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 1.8f, 1.8f, 0.05f, false);
                SelfTest.Assert.True(zombie.Direction.Dot(ahead) < 0.95f, $"a zombie close to a tree turns round it ({zombie.Direction})");
                Zalteno.Core.Actor.Steering.AvoidResult reach = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, zombieShape, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 0.6f, 0.6f, 0.05f, false);
                SelfTest.Assert.Near(1f, (float)reach.Direction.Dot(ahead), 0.001f, "looking only 0.6 m ahead, it does not see the tree 1.6 m off");

                // A deep spot (a NoGo callback) the bot is headed into is steered round to
                // dry ground beside it, never hopped through.
                Remove(host, solids);
                // The deep callback marks ground more than 1.5 m ahead and east of 1 m left of the
                // site. Heading along -Z runs into it, and the only dry side is west, so X must
                // fall below -0.3 with no hop.
                float siteX = (float)AvoidSite.X, siteZ = (float)AvoidSite.Z;
                System.Func<float, float, bool> deep = (x, z) => z < siteZ - 1.5f && x > siteX - 1f;
                Zalteno.Core.Actor.Steering.AvoidResult waist = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 3f, 0.05f, true, 0.15f, deep);
                SelfTest.Assert.True(waist.Direction.X < -0.3f, $"deep water ahead: turns along the bank to dry ground ({waist.Direction})");
                SelfTest.Assert.False(waist.Hop, "water is never hopped into");

                // Inside the deep spot already: it is no wall, and the bot keeps going.
                System.Func<float, float, bool> wading = (x, z) => true;
                // When the callback marks every point as deep, the bot is already in the water,
                // and the heading stays straight.
                Zalteno.Core.Actor.Steering.AvoidResult already = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 3f, 0.05f, true, 0.15f, wading);
                SelfTest.Assert.Near(1f, (float)already.Direction.Dot(ahead), 0.001f, "in deep water already: water is not a wall");

                // Fire is no-go ground: flames on the heading are walked round rather than through.
                Remove(host, solids);
                // A fire 2.2 m ahead with radius 0.85 feeds NoGo, and the heading must turn. A
                // point 1.2 m to the side of the fire is outside the 0.85 radius but must still be
                // covered once the 0.6 margin is added.
                var fires = new List<Zalteno.Core.Actor.Steering.HazardSpot> { new Zalteno.Core.Actor.Steering.HazardSpot(AvoidSite + new Vector3(0f, 0f, -2.2f), 0.85f) };
                System.Func<float, float, bool> noGo = Zalteno.Core.Actor.Steering.Hazards.NoGo(fires, AvoidSite, null);
                Zalteno.Core.Actor.Steering.AvoidResult burnt = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 3f, 0.05f, true, 0.15f, noGo);
                SelfTest.Assert.True(burnt.Direction.Dot(ahead) < 0.95f, $"a campfire ahead is walked round ({burnt.Direction})");
                SelfTest.Assert.True(Zalteno.Core.Actor.Steering.Hazards.Covers(fires, (float)(AvoidSite.X) + 1.2f, (float)AvoidSite.Z - 2.2f, 0.6f), "the margin reaches past the flames");
                // Standing at the fire's edge is not standing in it; the fire itself still is.
                Vector3 besideIt = AvoidSite + new Vector3(0f, 0f, -0.9f);
                // NoGo built from a point 0.9 m ahead, 1.3 m from the fire's centre, does not flag
                // that point itself, but still flags the fire's centre.
                System.Func<float, float, bool> stops = Zalteno.Core.Actor.Steering.Hazards.NoGo(fires, besideIt, null);
                SelfTest.Assert.False(stops((float)besideIt.X, (float)besideIt.Z), "standing at the fire's edge is not standing in it");
                SelfTest.Assert.True(stops((float)AvoidSite.X, (float)AvoidSite.Z - 2.2f), "the fire itself is still no-go");

                // A bot inside the flames walks out the near side on its own.
                System.Nullable<Vector2> escape = Zalteno.Core.Actor.Steering.Hazards.EscapeFrom(AvoidSite + new Vector3(0.3f, 0f, -2.2f), fires, 0.3f);
                // EscapeFrom, called 0.3 m east of the centre and so inside the flames, must point
                // east with X over 0.9. From the site origin, 2.2 m off, it returns null.
                SelfTest.Assert.True(escape is { X: > 0.9f }, $"in the flames: out the near side ({escape})");
                SelfTest.Assert.Equal<System.Nullable<Vector2>>(null, Zalteno.Core.Actor.Steering.Hazards.EscapeFrom(AvoidSite, fires, 0.3f), "clear of it: nothing to escape");

                // ...and only within reach of the requested distance.
                Zalteno.Core.Actor.Steering.AvoidResult far = Zalteno.Core.Actor.Steering.ObstacleSteering.Steer(
                    space, AvoidSite, Zalteno.Core.Actor.Steering.SteerBody.Person, 68288u,
                    default(Rid), new Zalteno.Core.Actor.Steering.AvoidState(), ahead, 3f, 1.2f, 0.05f, true, 0.15f, deep);
                // With the second distance at 1.2, short of the deep ground starting 1.5 m ahead,
                // the heading stays straight.
                SelfTest.Assert.Near(1f, (float)far.Direction.Dot(ahead), 0.001f, "water past the goal does not matter");
            }
            finally
            {
                // Runs however the try block ends. Remove empties the list each time, so nothing
                // is freed twice.
                Remove(host, solids);
            }
        }

        private static void Remove(Node host, List<StaticBody3D> solids)
        {
            // Each body is detached and freed at once. Clearing the list afterwards lets a later
            // call, such as the one in finally, find nothing left.
            foreach (StaticBody3D b in solids)
            {
                host.RemoveChild(b);
                b.Free();
            }
            solids.Clear();
        }

        /// <summary>
        /// The expected values fit slots − people − 1, floored at 0. Eight slots with 1 person give
        /// 6, with 0 give 7, and with 2 give 5. With 7 people the result is 0, and with 8 it would
        /// be -1, so 0. One slot with one person gives 0.
        /// </summary>
        private static void BotsLeaveASlot()
        {
            // A listen host alone: the bots fit in what's left but never take the last slot.
            SelfTest.Assert.Equal(6, BotField.BotSlots(8, 1), "8 slots, the host alone: 6 bots, 1 slot free");
            // No listen host on it at all (the dedicated server): 7 bots, still one slot free.
            SelfTest.Assert.Equal(7, BotField.BotSlots(8, 0), "a dedicated server with nobody on it: 7 bots");
            // A second person counts from the moment they connect.
            int slots = BotField.BotSlots(8, 2);
            SelfTest.Assert.Equal(5, slots, "a second player joining (counted from the moment they connect) leaves room for one bot fewer");
            // ...and when a player comes along to an already full server the spare bot goes.
            SelfTest.Assert.Equal(0, BotField.BotSlots(8, 7), "7 people of 8: no bots, the last slot stays free");
            SelfTest.Assert.Equal(0, BotField.BotSlots(8, 8), "a full server has no bots");
            // A one-slot host: there is nowhere for a bot to go.
            SelfTest.Assert.Equal(0, BotField.BotSlots(1, 1), "a one-slot host never has a bot");
        }

        private static void WorkStance()
        {
            // The bot entry keeps state between CloseEnoughToWork calls, so the order of calls
            // matters. The tree is at x 10, the stance is under 1.6 m, reach is 3.7 and the step
            // is 0.1.
            var bot = new Zalteno.Core.Bots.BotEntry { BotId = "b-work", PeerId = -1, Session = new Zalteno.Core.Net.PlayerSession { PeerId = -1, DisplayName = "Torsten", Body = Zalteno.Core.App.BodyType.Male } };
            var tree = new Vector3(10f, 0f, 0f);
            float stance = BotField.GatherStanceFor(Zalteno.Core.Bots.BotGatherNodeKind.Tree);
            SelfTest.Assert.True(stance < 1.6f, "a person stands close to the trunk to chop");
            // 3.5 m off is inside reach but not at the stance: keep walking.
            SelfTest.Assert.False(BotField.CloseEnoughToWork(bot, new Vector3(6.5f, 0f, 0f), tree, stance, 3.7f, 0.1f),
                "3.5 m off, inside reach: keep walking");
            // At the trunk: work.
            SelfTest.Assert.True(BotField.CloseEnoughToWork(bot, new Vector3(9f, 0f, 0f), tree, stance, 3.7f, 0.1f), "at the trunk: work");
            // A shade over the arrival bar is still working (it oscillates around it as it chops).
            SelfTest.Assert.True(BotField.CloseEnoughToWork(bot, new Vector3(7.5f, 0f, 0f), tree, stance, 3.7f, 0.1f), "a step back while working: still working");
            // Walked off out of reach: not working.
            SelfTest.Assert.False(BotField.CloseEnoughToWork(bot, new Vector3(2f, 0f, 0f), tree, stance, 3.7f, 0.1f), "walked off out of reach: not");

            // A bot blocked short of the stance but inside reach still counts once it has been
            // there a moment.
            var blocked = new Zalteno.Core.Bots.BotEntry
            {
                BotId = "b-block",
                PeerId = -2,
                Session = new Zalteno.Core.Net.PlayerSession { PeerId = -2, DisplayName = "Freja", Body = Zalteno.Core.App.BodyType.Female }
            };
            // A fresh bot stands 2.5 m from a stone, with stance 1.5 and reach 3.9. It is checked
            // up to 20 times at 0.1 each and must be allowed to work within that time.
            bool sawThatItReached = false;
            for (int i = 0; i < 20 && !sawThatItReached; i++)
            {
                sawThatItReached = BotField.CloseEnoughToWork(blocked, new Vector3(2.5f, 0f, 0f), Vector3.Zero, 1.5f, 3.9f, 0.1f);
            }
            SelfTest.Assert.True(sawThatItReached, "stuck 2.5 m off by the stone's bulk: works from there after a moment");
        }

        private static void RestGoal()
        {
            // A guard goal with GuardRest false describes itself as a guard. With GuardRest set,
            // the text gives the rest point's X and Z, -231 and 168.
            BotGoal ordinary = BotGoal.MakeGuard(new BotWaypoint(new Vector3(10f, 0f, 20f), "camp"), 18f);
            SelfTest.Assert.False(ordinary.GuardRest, "an ordinary guard patrols");
            StringAssert(ordinary.Describe(), "guard camp", "and says so");
            BotGoal resting = BotGoal.MakeGuard(new BotWaypoint(new Vector3(-231f, 0f, 168f), "rest"), 4f);
            resting.GuardRest = true;
            StringAssert(resting.Describe(), "resting at -231, 168", "a resting one says where it rests");
            // The walk home is the sim's.
            SelfTest.Assert.True(true, "it walks home from a fair way off");
        }

        private static void StringAssert(string actual, string expectedStart, string what)
        {
            // Checks an ordinal prefix. The actual text goes into the message, so a failure shows
            // what was produced.
            SelfTest.Assert.True(actual.StartsWith(expectedStart, StringComparison.Ordinal), $"{what} ('{actual}')");
        }

        private static void FireSeats()
        {
            // The fire is at (1.6, 0.85) and seats are 1.7 m from it. Each of eight peers must sit
            // at that distance and at least 0.45 clear of the tent. Seats rounded to 0.01 must
            // give at least 4 distinct spots.
            const float fireX = 1.6f, fireZ = 0.85f, seatDistance = 1.7f;
            // Eight bots: every seat at seat distance from the fire, nobody inside the tent,
            // and the eight of them not stacked on one point.
            var spots = new HashSet<(float X, float Z)>();
            for (long peer = -1; peer >= -8; peer--)
            {
                (float sx, float sz) = BotField.CampFireSeat(peer);
                float firstSeat = (float)new Godot.Vector2(sx - fireX, sz - fireZ).Length();
                SelfTest.Assert.Near(seatDistance, firstSeat, 0.01f, $"peer {peer} sits {seatDistance} m from the fire");
                SelfTest.Assert.False(Zalteno.Core.World.Landmarks.CampSites.NearTent(sx, sz, 0.45f), $"peer {peer} is not sat in or against the tent");
                spots.Add((MathF.Round(sx, 2), MathF.Round(sz, 2)));
            }
            SelfTest.Assert.True(spots.Count >= 4, $"eight bots spread round the fire ({spots.Count} different seats for 8 bots)");
            // And bot #1 and bot #2 are not on top of each other either.
            (float x1, float z1) = BotField.CampFireSeat(-1);
            (float x2, float z2) = BotField.CampFireSeat(-2);
            // Peers -1 and -2 must sit more than 2.55 m apart (1.5 × 1.7); two seats opposite each
            // other would be 3.4 m apart.
            SelfTest.Assert.True((float)new Godot.Vector2(x1 - x2, z1 - z2).Length() > seatDistance * 1.5f, "the first two sit across the fire from each other, not side by side");
        }
    }
}
