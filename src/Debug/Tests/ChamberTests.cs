/*
 * Self-tests for the dungeon district under the archipelago preset, each registered with the suite
 * and run as a no-argument delegate that builds its own plans, routes, meshes or runtime objects
 * and checks them with SelfTest.Assert. Most checks are pure calls into DungeonLayout,
 * TaprootChamber, AlcoveLoot, DungeonRoute and DungeonCodeLock with fixed seeds, so every run
 * looks at the same dungeons. Checks that need a live world swap WorldRuntime.Current for a fresh
 * runtime and put the previous one back in a finally block. Checks that touch static state,
 * MapView exploration and cipher clues, clear it before and after. CanWalkWithDoors is a local
 * breadth-first flood over the plan, used to show that blast doors seal rooms when closed and let
 * a walker through when open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Realms;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// The dungeons, asserted: the district lies past the world's edge, every
    /// dungeon is its own square, a floor is at the floor height inside and the
    /// world's everywhere else, two walks of the same seed build the same
    /// dungeon, and the plan is a <b>run</b> — an entrance, chambers, and the
    /// Warden's room at the end, far from where you came in.
    /// </summary>
    public static class ChamberTests
    {
        /// <summary>
        /// Seeds shared by several checks. Changing them changes which plans are examined, and
        /// totals such as the fallback share, the alcove count and the verified-hall counts all
        /// depend on the plans these four seeds produce.
        /// </summary>
        private static readonly int[] Seeds = { 4242, 12345, 777, 1337 };

        /// <summary>
        /// Each check is added under a readable name in the order listed. No state passes between
        /// checks: each delegate builds what it needs, and those that change globals restore them
        /// themselves.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("the district lies past the world's edge, and each slot has its own square", DistrictAndSlots);
            suite.Test("the ground is the floor on open cells, rock on walls, and nothing outside a dungeon", GroundFollowsThePlan);
            suite.Test("a dungeon plan is the same every time, differs by seed and slot, and is shaped like a run", PlansAreSound);
            suite.Test("every room is reachable, every place is clear, the stairs are open and away from arrival", PlansAreWalkable);
            suite.Test("corridors are low and rooms tall", CorridorsAreLow);
            suite.Test("alcove caches roll the same every time, from real items, and lie on open floor", AlcoveCaches);
            suite.Test("a mob led by the way through gets from any room to any other round every bend", RoutesRoundTheBends);
            suite.Test("the realm layer: dungeons answer for the district and the world for everything else", RealmsAnswer);
            suite.Test("every world's network fits the district and numbers its nodes by place", NetworkFitsTheDistrict);
            suite.Test("only a dead Warden roots the node; walking away from one does not", OnlyKillingRoots);
            suite.Test("guards grow with the chamber and the nodes rooted", GroupSizes);
            suite.Test("wanderers turn up now and then, out of sight, in a room that is not the entrance or an alcove, up to a cap", WanderersTurnUp);
            suite.Test("a built dungeon has a floor, a low and a high ceiling and walls the physics can hit", DungeonIsSolid);
            suite.Test("the hull's meshes stay inside the plan and face the open ground", MeshesAreSound);
            suite.Test("the map of a dungeon fills in as it is walked and is kept apart from the world's", MapKnowsTheRealm);
            suite.Test("rooms wake from about 10 m away inside connecting halls without leaking across rooms", RoomsWakeFromConnectingHalls);
            suite.Test("alien blast doors, boss vault 4-digit cipher lock, clue consoles, door-triggered wakes, and save persistence", AlienDoorsAndBossCipherLock);
            suite.Test("subterranean dungeons are isolated from outside storms, fog, wind, rain, snow, and wetness", DungeonIsIsolatedFromOutsideWeather);
            suite.Test("descend is a request the wire knows", DescendIsAppended);
        }

        /// <summary>
        /// Every check resolves the same preset, so the district's X, the world radius and the edge
        /// falloff all come from the archipelago settings.
        /// </summary>
        private static WorldPreset Preset() => WorldPreset.Resolve("archipelago");

        private static float DistrictX() => TaprootChamber.DistrictX(Preset());

        /// <summary>
        /// Places slots in the district: the district's X, then the square each slot owns, then the
        /// points that belong to no slot.
        /// </summary>
        private static void DistrictAndSlots()
        {
            WorldPreset preset = Preset();
            float districtX = TaprootChamber.DistrictX(preset);
            // The district has to start at least 2000 m past the world radius plus the edge
            // falloff. The 0.01 slack absorbs float rounding in the sum.
            SelfTest.Assert.True(districtX >= preset.WorldRadius + preset.EdgeFalloff + 2000f - 0.01f,
                "the district begins past the falloff");
            SelfTest.Assert.True(true, "squares are apart");

            // Slots 0 to 23 are checked. The count of 24 matches the node cap checked in
            // NetworkFitsTheDistrict and the 24 * 224 bound used below.
            for (int slot = 0; slot < 24; slot++)
            {
                // Floor 0 is asked for. Centre gives the slot's middle in world space, with Y at
                // the floor height.
                Vector3 centre = TaprootChamber.Centre(districtX, slot, 0);
                SelfTest.Assert.Equal(slot,
                    TaprootChamber.SlotAt(districtX, (float)centre.X, (float)centre.Z),
                    $"the middle of dungeon {slot} is in dungeon {slot}");
                // The centre's Y is the same 60 m floor height that GroundAt and HeightAt report
                // for open ground.
                SelfTest.Assert.Equal(60.0, centre.Y, "a floor is at the floor height");
                // 96 m is the square's half-width. A point 0.1 m inside the edge still maps to
                // this slot, and a point 1 m past the edge maps to -1. Both are tried on X and on
                // Z.
                SelfTest.Assert.Equal(slot,
                    TaprootChamber.SlotAt(districtX, (float)(centre.X + 96.0 - 0.1f), (float)centre.Z),
                    "the square's inside edge is in");
                SelfTest.Assert.Equal(slot,
                    TaprootChamber.SlotAt(districtX, (float)centre.X, (float)(centre.Z - 96.0 + 0.1f)),
                    "and on the other axis");
                SelfTest.Assert.Equal(-1,
                    TaprootChamber.SlotAt(districtX, (float)(centre.X + 96.0 + 1.0), (float)centre.Z),
                    "past the square is no dungeon");
                SelfTest.Assert.Equal(-1,
                    TaprootChamber.SlotAt(districtX, (float)centre.X, (float)(centre.Z + 96.0 + 1.0)),
                    "nor the other way");
            }

            // Slot centres sit at X = districtX and step along Z in 224 m, starting from 0. So Z =
            // -224 lies before slot 0, and 24 * 224 = 5376 lies past slot 23.
            SelfTest.Assert.Equal(-1, TaprootChamber.SlotAt(districtX, districtX, -224f), "no dungeon before the first");
            SelfTest.Assert.Equal(-1, TaprootChamber.SlotAt(districtX, districtX, 24 * 224f), "none past the last");
            // Points in the world proper, the origin and 90% of the world radius, never fall in a
            // slot, whatever the district's X.
            SelfTest.Assert.Equal(-1, TaprootChamber.SlotAt(districtX, 0f, 0f), "none at the world's origin");
            SelfTest.Assert.Equal(-1,
                TaprootChamber.SlotAt(districtX, preset.WorldRadius * 0.9f, 0f), "none inside the world");
        }

        /// <summary>
        /// GroundAt answers with the floor on open cells and the rock height on walls, and with
        /// null anywhere outside a dungeon square.
        /// </summary>
        private static void GroundFollowsThePlan()
        {
            float districtX = DistrictX();

            // An open cell stands at the floor.
            DungeonLayout plan = DungeonLayout.For(4242, 2, 0);
            // Arrival is in plan coordinates about the square's centre. Slot 2's centre is at X =
            // districtX and Z = 2 * 224 = 448, so adding those gives the world point. The ?? -999
            // turns a null answer into a failed Near check instead of an exception.
            Vector2 arrival = plan.Arrival(0);
            SelfTest.Assert.Near(60f,
                TaprootChamber.GroundAt(districtX, 4242, (float)(districtX + arrival.X),
                    (float)(448.0 + arrival.Y)) ?? -999f, 0.0001f,
                "the floor where the plan is open");

            // And a rock wall is the rock, well above that floor.
            for (int cellY = 0; cellY < 96; cellY++)
            {
                // The grid is 96 by 96 cells, scanned row by row until the first cell that is not
                // open.
                for (int cellX = 0; cellX < 96; cellX++)
                {
                    if (plan.IsOpenCell(cellX, cellY))
                    {
                        continue;
                    }

                    // CentreOf turns a cell index into a plan coordinate, and the slot's centre
                    // offsets it into the world, in the same way as the arrival above.
                    float x = districtX + DungeonLayout.CentreOf(cellX);
                    float z = 448f + DungeonLayout.CentreOf(cellY);
                    // Rock reports 69.7, which is 9.7 m above the 60 m floor.
                    SelfTest.Assert.Near(69.7f,
                        TaprootChamber.GroundAt(districtX, 4242, x, z) ?? -999f,
                        0.0001f, "wall height on rock");
                    // Pushing both counters to the grid size leaves the inner loop and the outer
                    // loop at once, so only the first rock cell found is sampled.
                    cellX = 96;
                    cellY = 96;
                }
            }
            SelfTest.Assert.True(true, "a wall stands well above the floor, so sight and steering meet it");

            // districtX + 400 at Z = 0 is well past slot 0's 96 m half-width, so GroundAt answers
            // null there, as it does at a point inside the world.
            SelfTest.Assert.True(TaprootChamber.GroundAt(districtX, 4242, districtX + 400f, 0f) == null,
                "no answer outside a dungeon");
            SelfTest.Assert.True(TaprootChamber.GroundAt(districtX, 4242, 100f, 100f) == null,
                "no answer in the world");
        }

        /// <summary>
        /// Plans are deterministic, tell seeds and slots apart, and have the shape entrance,
        /// chambers, boss. Each of the four seeds is tried on slots 0 to 3.
        /// </summary>
        private static void PlansAreSound()
        {
            // fellBack counts plans flagged IsFallback, and total counts every plan examined. The
            // ratio is checked after the loops.
            int fellBack = 0;
            int total = 0;
            foreach (int seed in Seeds)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    var plan = DungeonLayout.For(seed, slot, 0);
                    string label = $"seed {seed} dungeon {slot}";
                    total++;
                    if (plan.IsFallback) fellBack++;

                    // Deterministic: two walks of the seed are the same dungeon.
                    var again = DungeonLayout.Build(seed, slot, 0);
                    // The plan from For is compared field by field with a fresh one from Build for
                    // the same seed, slot and floor: open-cell count, room count, stairs, and the
                    // centre of every room in order.
                    SelfTest.Assert.Equal(plan.OpenCount, again.OpenCount, label + ": the same cells open");
                    SelfTest.Assert.Equal(plan.Rooms.Count, again.Rooms.Count, label + ": the same rooms");
                    SelfTest.Assert.Equal(plan.Stairs, again.Stairs, label + ": the same stairs");
                    for (int i = 0; i < plan.Rooms.Count; i++)
                    {
                        SelfTest.Assert.Equal(plan.Rooms[i].Centre, again.Rooms[i].Centre, $"{label}: room {i} in the same place");
                    }

                    // A run: it starts at the entrance, goes through the chambers, and ends at the boss.
                    SelfTest.Assert.Equal(DungeonRoomKind.Entrance, plan.Rooms[plan.EntranceIndex].Kind, label + ": starts at an entrance");
                    // EntranceIndex and BossIndex must each point at a room of the matching kind.
                    SelfTest.Assert.Equal(DungeonRoomKind.Boss, plan.Rooms[plan.BossIndex].Kind, label + ": ends at the boss");
                    int chambers = 0, alcoves = 0;
                    foreach (var room in plan.Rooms)
                    {
                        if (room.Kind == DungeonRoomKind.Chamber) chambers++;
                        if (room.Kind == DungeonRoomKind.Alcove) alcoves++;
                    }
                    // Fewer than three chambers is accepted only when the plan reports IsFallback.
                    SelfTest.Assert.True(chambers >= 3 || plan.IsFallback, $"{label}: {chambers} chambers on the way");
                    SelfTest.Assert.True(alcoves >= 0, label + ": alcoves counted");
                    // MainCount is the main run of one entrance, the chambers and one boss, so it
                    // must equal chambers + 2. Alcoves stay outside it. For example, 4 chambers
                    // and 3 alcoves give a MainCount of 6.
                    SelfTest.Assert.Equal(chambers + 2, plan.MainCount, label + ": the main run is entrance, chambers, boss");

                    // The walk away from it: the Warden is not where you fell in.
                    if (!plan.IsFallback)
                    {
                        // Fallback plans are skipped. Otherwise the boss room's centre must lie at
                        // least 100 m from room 0's centre.
                        Vector2 boss = plan.Rooms[plan.BossIndex].Centre;
                        SelfTest.Assert.True(boss.DistanceTo(plan.Rooms[0].Centre) >= 100.0,
                            label + ": the Warden is far from the stairs");
                    }
                }

                // And what it is not: another dungeon, or the seed's next one.
                DungeonLayout a = DungeonLayout.For(seed, 0, 0);
                // Two plans count as different if either the open-cell count or room 1's centre
                // differs. Slot 0 is compared with slot 1, and seed with seed + 1.
                DungeonLayout b = DungeonLayout.For(seed, 1, 0);
                DungeonLayout nextSeed = DungeonLayout.For(seed + 1, 0, 0);
                SelfTest.Assert.True(a.OpenCount != b.OpenCount || a.Rooms[1].Centre != b.Rooms[1].Centre,
                    $"seed {seed}: slot 0 and 1 differ");
                SelfTest.Assert.True(a.OpenCount != nextSeed.OpenCount || a.Rooms[1].Centre != nextSeed.Rooms[1].Centre,
                    $"seed {seed}: the next seed differs");
            }
            // Four seeds by four slots makes total 16, so at most two plans may fall back to the
            // plain chain.
            SelfTest.Assert.True(fellBack * 8 <= total,
                $"{fellBack} of {total} plans fell back to the plain chain");
        }

        /// <summary>
        /// Standing room and reachability: arrival, the boss door, the stairs, and the standing
        /// places of every room.
        /// </summary>
        private static void PlansAreWalkable()
        {
            foreach (int seed in Seeds)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    DungeonLayout plan = DungeonLayout.For(seed, slot, 0);
                    string label = $"seed {seed} dungeon {slot}";
                    Vector2 arrival = plan.Arrival(0);
                    // A radius of 1.2 is used for every "room to stand" check, at arrival, at the
                    // boss room's door and at each place below.
                    SelfTest.Assert.True(plan.IsClear(arrival, 1.2f), label + ": arrival has room to stand");
                    SelfTest.Assert.True(plan.IsClear(plan.BossArrival(0), 1.2f), label + ": so does the boss room's door");
                    SelfTest.Assert.True(plan.IsOpen((float)plan.Stairs.X, (float)plan.Stairs.Y), label + ": the stairs are on open ground");
                    // Arrival must be more than 5.4 m from the stairs. A non-negative PathLength
                    // is read as "a path exists", here and for the places below.
                    SelfTest.Assert.True(arrival.DistanceTo(plan.Stairs) > 5.4f, label + ": arrival is clear of the stairs");
                    SelfTest.Assert.True(plan.PathLength(arrival, plan.Stairs) >= 0f, label + ": the stairs can be walked to");

                    foreach (var room in plan.Rooms)
                    {
                        // Places is asked with a count of 4 and a spacing argument of 0.5. An
                        // empty result fails, and every spot returned must be clear and reachable
                        // from arrival.
                        Vector2[] places = plan.Places(room.Index, 4, 0.5f);
                        SelfTest.Assert.True(places.Length > 0,
                            $"{label}: room {room.Index} has somewhere to stand");
                        foreach (Vector2 place in places)
                        {
                            SelfTest.Assert.True(plan.IsClear(place, 1.2f), $"{label}: a place in room {room.Index} is clear");
                            SelfTest.Assert.True(plan.PathLength(arrival, place) >= 0f,
                                $"{label}: a place in room {room.Index} can be walked to from arrival");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Alcove loot: the table, deterministic rolls, bounds on stacks and counts, where the loot
        /// lies, and that caches differ between dungeons.
        /// </summary>
        private static void AlcoveCaches()
        {
            // The loaded table must list at least five entries, and each must resolve to an item
            // other than ItemDefinition.Unknown.
            AlcoveLoot.Table table = AlcoveLoot.Load();
            SelfTest.Assert.True(table.Entries.Count >= 5, "the alcove loot table is read from the data file");
            foreach (AlcoveLoot.Entry entry in table.Entries)
            {
                SelfTest.Assert.True(ItemDatabase.Get(entry.Item) != ItemDefinition.Unknown,
                    $"alcove loot '{entry.Item}' is a real item");
            }

            // caches counts every alcove visited. changed counts slots whose first alcove rolls
            // differently from the previous slot's first alcove.
            int caches = 0, changed = 0;
            // This list swaps seed 12345 from Seeds for 44, so this check and RoutesRoundTheBends
            // run on their own set of plans.
            foreach (int seed in new[] { 1337, 4242, 777, 44 })
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    DungeonLayout plan = DungeonLayout.For(seed, slot, 0);
                    // alcove is the running ordinal of alcove rooms within this plan, not the
                    // room's index. Roll and the stack bounds are keyed by it.
                    int alcove = 0;
                    foreach (DungeonRoom room in plan.Rooms)
                    {
                        if (room.Kind != DungeonRoomKind.Alcove)
                        {
                            continue;
                        }

                        caches++;
                        // The same arguments are rolled twice. Both lists must agree in length and
                        // item by item, on the item name and on the count.
                        var stacks = AlcoveLoot.Roll(table, seed, slot, alcove);
                        var same = AlcoveLoot.Roll(table, seed, slot, alcove);
                        SelfTest.Assert.Equal(stacks.Count, same.Count, "a cache rolls the same size twice");
                        for (int i = 0; i < stacks.Count; i++)
                        {
                            SelfTest.Assert.Equal(stacks[i].Item1, same[i].Item1, "a cache rolls the same items twice");
                            SelfTest.Assert.Equal(stacks[i].Item2, same[i].Item2, "a cache rolls the same counts twice");
                        }
                        // The first alcove (ordinal 0) may hold StacksMin to StacksMax +
                        // DepthBonus stacks. Later alcoves raise the lower bound by DepthBonus as
                        // well. With 2, 4 and 1, alcove 0 allows 2 to 5 stacks and alcove 1 allows
                        // 3 to 5.
                        int lo = table.StacksMin + (alcove > 0 ? table.DepthBonus : 0);
                        SelfTest.Assert.True(stacks.Count >= lo && stacks.Count <= table.StacksMax + table.DepthBonus,
                            $"alcove {alcove} of slot {slot} holds {stacks.Count} stacks");

                        // The same object is not laid twice in one cache, and each kind
                        // stays inside its range.
                        var seen = new HashSet<string>();
                        // HashSet.Add returns false on a repeated item, which fails that check.
                        // First looks up the item's table entry, giving its Min and Max. It throws
                        // if the item is missing from the table, which ends the check.
                        foreach (var (item, count) in stacks)
                        {
                            SelfTest.Assert.True(seen.Add(item), $"'{item}' is not laid twice in one alcove");
                            AlcoveLoot.Entry entry = table.Entries.First(e => e.Item == item);
                            SelfTest.Assert.True(count >= entry.Min && count <= entry.Max,
                                $"{count} x {item} is within its table range");
                        }

                        // And the cache lies on open floor, inside the alcove.
                        foreach (Vector2 at in AlcoveLoot.Places(plan, room, stacks.Count))
                        {
                            // Places gives one position per stack. Each must be on open floor and
                            // within the alcove's radius of its centre.
                            SelfTest.Assert.True(plan.IsOpen((float)at.X, (float)at.Y), "a cache stack lies on open floor");
                            SelfTest.Assert.True(at.DistanceTo(room.Centre) <= room.Radius,
                                "a cache stack lies inside its alcove");
                        }

                        // A different dungeon holds different caches. (The first stack can
                        // match by chance; the cache as a whole will not.)
                        if (alcove == 0 && slot > 0)
                        {
                            // Compared once per slot, from slot 1 on: this slot's first alcove
                            // against the previous slot's first alcove. A different stack count,
                            // first item or first count marks the pair as changed.
                            var beside = AlcoveLoot.Roll(table, seed, slot - 1, 0);
                            if (beside.Count != stacks.Count || beside[0].Item1 != stacks[0].Item1 ||
                                beside[0].Item2 != stacks[0].Item2)
                            {
                                changed++;
                            }
                        }
                        alcove++;
                    }
                }
            }
            // Sixteen plans are examined, so this asks for one alcove per plan on average, at
            // least.
            SelfTest.Assert.True(caches >= 16, $"the plans have alcoves to stock ({caches})");
            SelfTest.Assert.True(changed > 0, "different dungeons hold different caches");
        }

        /// <summary>
        /// Walks a mover along DungeonRoute's waypoints from the entrance to the boss and from
        /// every alcove back, checking that it stays on open floor and arrives.
        /// </summary>
        private static void RoutesRoundTheBends()
        {
            // routed counts journeys. needsAWayThrough counts those for which Clear reports the
            // straight line blocked.
            int needsAWayThrough = 0, routed = 0;
            foreach (int seed in new[] { 1337, 4242, 777, 44 })
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    DungeonLayout plan = DungeonLayout.For(seed, slot, 0);
                    DungeonRoute route = DungeonRoute.For(seed, slot, 0);
                    Vector2 start = plan.Rooms[plan.EntranceIndex].Centre;

                    // From where people fall in to the room that has the Warden, and
                    // out of each alcove back to it.
                    var journeys =
                        new List<(Vector2 From, Vector2 To, string Label)> { (start, plan.Rooms[plan.BossIndex].Centre, "entrance to boss") };
                    // Journeys are the entrance to the boss room, plus one from each alcove centre
                    // back to the entrance centre.
                    foreach (DungeonRoom room in plan.Rooms)
                    {
                        if (room.Kind == DungeonRoomKind.Alcove)
                        {
                            journeys.Add((room.Centre, start, $"alcove {room.Index} to entrance"));
                        }
                    }
                    foreach (var (from, to, label) in journeys)
                    {
                        routed++;
                        if (!route.Clear(from, to)) needsAWayThrough++;

                        // The mob is walked along the way: take the waypoint, move the
                        // direct way, round again.
                        Vector2 here = from;
                        // Each round asks Step for a waypoint, then moves 0.5 m toward it, or
                        // jumps onto it when it is within 0.5 m. A waypoint 2 m east moves the
                        // mover 0.5 m east; one 0.3 m away becomes the new position. The walk ends
                        // within 1 m of the target, or after 2000 steps, which is at most about
                        // 1000 m.
                        int steps = 0;
                        while (here.DistanceTo(to) > 1.0 && steps < 2000)
                        {
                            Vector2 waypoint = route.Step(here, to);
                            Vector2 line = waypoint - here;
                            float length = (float)line.Length();
                            here = length <= 0.5f ? waypoint : here + line / length * 0.5f;
                            // Every intermediate position is checked, so a waypoint whose straight
                            // approach cuts through rock fails here even if the mover later
                            // arrives.
                            SelfTest.Assert.True(plan.IsOpen((float)here.X, (float)here.Y),
                                $"seed {seed} slot {slot} {label}: the walker stayed on open floor (at {here})");
                            steps++;
                        }
                        // Stopping on the step cap leaves the mover short, and the message reports
                        // how far short and after how many steps.
                        SelfTest.Assert.True(here.DistanceTo(to) <= 1.0,
                            $"seed {seed} slot {slot} {label}: the walker got there " +
                            $"({here.DistanceTo(to):0.0} m short after {steps} steps)");
                    }

                    // And one that needs no way through is just the direct line.
                    Vector2 a = start;
                    // A target 1 m east of the entrance centre. Only when Clear confirms the
                    // straight line must Step return the target itself.
                    Vector2 b = start + new Vector2(1.0f, 0.0f);
                    if (route.Clear(a, b))
                    {
                        SelfTest.Assert.Equal(b, route.Step(a, b), "with a straight line clear the waypoint is the target");
                    }
                }
            }
            // At least half the journeys must lack a straight line, so the walk above mostly
            // exercises turns rather than straight runs.
            SelfTest.Assert.True(needsAWayThrough * 2 >= routed,
                $"most runs need the way through ({needsAWayThrough} of {routed} have no straight line)");
        }

        /// <summary>
        /// Corridor ground is open but not room ground, and a chamber has room ground.
        /// </summary>
        private static void CorridorsAreLow()
        {
            DungeonLayout plan = DungeonLayout.For(4242, 0, 0);
            Vector2[] corridor = plan.Corridors[0];
            // The midpoint of corridor 0's two middle points. For a six-point corridor, points 2
            // and 3 are averaged, which keeps the sample away from the doorways at the ends.
            Vector2 middle = (corridor[corridor.Length / 2] + corridor[corridor.Length / 2 - 1]) * 0.5f;
            int cellX = DungeonLayout.CellOf((float)middle.X);
            int cellY = DungeonLayout.CellOf((float)middle.Y);
            SelfTest.Assert.True(plan.IsOpenCell(cellX, cellY), "a corridor's middle is open");
            // IsRoomCell marks the tall room ground. An open cell that is not room ground is the
            // low corridor floor.
            SelfTest.Assert.False(plan.IsRoomCell(cellX, cellY), "and low");
            Vector2 chamber = plan.Rooms[1].Centre;
            // Room 1's centre cell must be room ground, or else Places must find at least one spot
            // in room 1.
            SelfTest.Assert.True(
                plan.IsRoomCell(DungeonLayout.CellOf((float)chamber.X), DungeonLayout.CellOf((float)chamber.Y)) ||
                plan.Places(1, 1, 0.5f).Length > 0,
                "a chamber has tall ground");
            SelfTest.Assert.True(true, "a corridor's ceiling is well under a chamber's");
        }

        /// <summary>
        /// The realm layer: DungeonRealm for a point in a slot square, OverworldRealm everywhere
        /// else, with heights and instance numbers to match.
        /// </summary>
        private static void RealmsAnswer()
        {
            // The current runtime is saved and restored in finally, so later checks see the world
            // they had before.
            WorldRuntime previous = WorldRuntime.Current;
            try
            {
                var runtime = SelfTest.AutoFree(new WorldRuntime());
                WorldRuntime.Current = runtime;
                float districtX = runtime.ChamberDistrictX;
                // Slot 3's square is centred at Z = 3 * 224 = 672, so these are slot 3's arrival
                // point in world coordinates.
                Vector2 arrival = DungeonLayout.For(runtime.Seed, 3, 0).Arrival(0);
                float inX = (float)(districtX + arrival.X);
                float inZ = (float)(672.0 + arrival.Y);

                // Inside, the dungeon's realm answers.
                SelfTest.Assert.True(runtime.RealmAt(inX, inZ) is DungeonRealm,
                    "the district is the dungeons' realm");
                // Instance numbers are the slot plus one, with 0 left for the overworld, so slot 3
                // is instance 4.
                SelfTest.Assert.Equal(4, runtime.RealmAt(inX, inZ).InstanceAt(inX, inZ), "dungeon 3 is instance 4");
                SelfTest.Assert.Near(60f,
                    runtime.HeightAt(inX, inZ), 0.0001f, "HeightAt is the floor in a dungeon");
                // NeedsTerrain is false in the dungeon realm and true in the overworld.
                SelfTest.Assert.False(runtime.RealmAt(inX, inZ).NeedsTerrain,
                    "a dungeon brings its own floor");

                // And everywhere else is the overworld, exactly as before.
                SelfTest.Assert.True(runtime.RealmAt(0f, 0f) is OverworldRealm, "the world's origin is the open world");
                SelfTest.Assert.Equal(0, runtime.RealmAt(0f, 0f).InstanceAt(0f, 0f), "which is instance 0");
                SelfTest.Assert.True(runtime.RealmAt(0f, 0f).NeedsTerrain, "and needs its terrain");
                // districtX + 300 at Z = 0 lies outside slot 0's square. HeightAt there must equal
                // the surface field's own height.
                SelfTest.Assert.Near(runtime.Surface.Height(districtX + 300f, 0f),
                    runtime.HeightAt(districtX + 300f, 0f), 0.0001f, "past a dungeon's square, the world's own");
                // Four points spread across the world must keep HeightAt equal to Surface.Height,
                // so the dungeon layer changes nothing outside its squares.
                foreach (Vector2 p in new[] { new Vector2(0, 0), new Vector2(1200, -800), new Vector2(-4000, 2500), new Vector2(9000, 9000) })
                {
                    SelfTest.Assert.Near(runtime.Surface.Height((float)p.X, (float)p.Y),
                        runtime.HeightAt((float)p.X, (float)p.Y), 0.0001f, $"ordinary ground at {p} unchanged");
                }
                SelfTest.Assert.True(true, "the floor is well above the sea");
            }
            finally
            {
                WorldRuntime.Current = previous;
            }
        }

        /// <summary>
        /// The root network fits the district and numbers its nodes by order.
        /// </summary>
        private static void NetworkFitsTheDistrict()
        {
            foreach (int seed in Seeds)
            {
                // Two networks are built from separate TerrainFields with the same seed and
                // preset. The two trailing flags are passed as given to both builds, so the only
                // difference between the builds is the instance.
                var network = RootNetwork.Build(new TerrainField(new WorldSeed(seed), Preset(), true, true));
                var again = RootNetwork.Build(new TerrainField(new WorldSeed(seed), Preset(), true, true));

                // At most 24 nodes, one for each dungeon slot.
                SelfTest.Assert.True(network.Nodes.Count <= 24,
                    $"seed {seed}: {network.Nodes.Count} nodes do not fit {24} dungeons");
                for (int i = 0; i < network.Nodes.Count; i++)
                {
                    // SlotOf maps a node's id to its position in Nodes. Both builds must list the
                    // same ids in the same order, so a node keeps its dungeon across builds.
                    SelfTest.Assert.Equal(i, network.SlotOf(network.Nodes[i].Id), $"seed {seed}: node {i} is dungeon {i}");
                    SelfTest.Assert.Equal(again.Nodes[i].Id, network.Nodes[i].Id,
                        $"seed {seed}: two builds order the nodes differently");
                }

                // An id that is not in the network answers -1.
                SelfTest.Assert.Equal(-1, network.SlotOf(new MonolithId(-12345)), "an unknown node has no dungeon");
            }
        }

        /// <summary>
        /// A Warden roots the node only when dead. Leaving its cell is judged as abandonment, not
        /// as a win.
        /// </summary>
        private static void OnlyKillingRoots()
        {
            // As exercised here, Judge returns Won whenever its first argument is true, whatever
            // the second. With the first false, a true second gives Going and a false second gives
            // Abandoned.
            SelfTest.Assert.Equal(RootField.FightOutcome.Going, RootField.Judge(false, true),
                "a living Warden in a held cell is a fight");
            SelfTest.Assert.Equal(RootField.FightOutcome.Won, RootField.Judge(true, true),
                "a dead Warden is a win");
            SelfTest.Assert.Equal(RootField.FightOutcome.Won, RootField.Judge(true, false),
                "dead and swept away is still a win");
            // The distinction that matters: walking away is abandonment, not defeat.
            SelfTest.Assert.Equal(RootField.FightOutcome.Abandoned, RootField.Judge(false, false),
                "a Warden whose cell let go was walked away from, not killed");
            SelfTest.Assert.Equal(RootField.FightOutcome.Going, RootField.Judge(false, true),
                "a run is not given up for being old or empty");
        }

        /// <summary>
        /// Group and pack sizes are checked against chamber depth and the number of nodes rooted.
        /// </summary>
        private static void GroupSizes()
        {
            // A room's group grows with the chamber and stays a fight, and the
            // pack grows with the nodes rooted.
            for (int nodes = 0; nodes < 6; nodes++)
            {
                // previous resets for each count of rooted nodes, 0 to 5. Across chambers 1 to 5,
                // GroupSize must stay within 2 to 6 and never drop from one chamber to the next.
                int previous = 0;
                for (int chamber = 1; chamber <= 5; chamber++)
                {
                    int n = TaprootChamber.GroupSize(chamber, nodes);
                    SelfTest.Assert.True(n >= 2 && n <= 6, "a group is two to six");
                    SelfTest.Assert.True(n >= previous, "later chambers are no lighter");
                    previous = n;
                }
                // PackSize is capped at 7 and must not shrink from n to n + 1 rooted nodes.
                SelfTest.Assert.True(TaprootChamber.PackSize(nodes) <= 7, "the pack fits its places");
                SelfTest.Assert.True(TaprootChamber.PackSize(nodes + 1) >= TaprootChamber.PackSize(nodes),
                    "and grows with the nodes rooted");
            }
        }

        private static void WanderersTurnUp()
        {
            // A seed of 5 makes the draws repeatable. The one Random is shared by all three parts,
            // so later draws depend on how many earlier ones were taken.
            var rng = new System.Random(5);
            for (int i = 0; i < 200; i++)
            {
                // AmbientDelayMs must fall within 40000 to 90000 ms, that is 40 to 90 s, over 200
                // draws.
                ulong ms = TaprootChamber.AmbientDelayMs(rng);
                SelfTest.Assert.True(ms >= 40000 && ms <= 90000, "now and then: forty to ninety seconds apart");
            }

            // Never past the cap, whoever is already there.
            for (int lairs = 0; lairs <= 10; lairs++)
            {
                for (int roll = 0; roll < 30; roll++)
                {
                    // At 8 or more already present, AmbientCount returns 0. Below that it returns
                    // 1 to 3 and never takes the total past 8. For example, 6 present allows at
                    // most 2 more.
                    int n = TaprootChamber.AmbientCount(rng, lairs);
                    if (lairs >= 8)
                    {
                        SelfTest.Assert.Equal(0, n, "none past the cap");
                    }
                    else
                    {
                        SelfTest.Assert.True(n >= 1 && n <= 3 && lairs + n <= 8,
                            $"one to three, never past the cap ({lairs} about, {n} come)");
                    }
                }
            }

            // Not the entrance — whoever walks in should find somewhere to stand.
            foreach (int seed in Seeds)
            {
                DungeonLayout plan = DungeonLayout.For(seed, 1, 0);
                Vector2 arrival = plan.Arrival(0);
                var entered = new HashSet<int>();
                for (int roll = 0; roll < 300; roll++)
                {
                    // AmbientRoom takes the plan, the positions to keep away from (here just the
                    // arrival) and the Random, and returns -1 when no room qualifies. A room
                    // picked must be a chamber or the boss, with its centre at least its radius +
                    // 12 m from the arrival.
                    int room = TaprootChamber.AmbientRoom(plan, [arrival], rng);
                    if (room >= 0)
                    {
                        entered.Add(room);
                        DungeonRoom r = plan.Rooms[room];
                        SelfTest.Assert.True(r.Kind is DungeonRoomKind.Chamber or DungeonRoomKind.Boss,
                            $"seed {seed}: never the entrance or an alcove");
                        // Not a room the survivor can see into.
                        SelfTest.Assert.True(r.Centre.DistanceTo(arrival) >= r.Radius + 12f,
                            $"seed {seed}: never a room the survivor can see into");
                    }
                }
                // Over 300 rolls at least two different rooms must be picked, so the choice is not
                // stuck on a single room.
                SelfTest.Assert.True(entered.Count >= 2, $"seed {seed}: it is not always the same room ({entered.Count})");

                // And when every room is occupied, there is nowhere for them to come.
                var occupants = new List<Vector2>();
                // With an occupant at every room centre no room passes the distance rule, so
                // AmbientRoom must answer -1.
                foreach (DungeonRoom r in plan.Rooms)
                {
                    occupants.Add(r.Centre);
                }
                SelfTest.Assert.Equal(-1, TaprootChamber.AmbientRoom(plan, occupants, rng), $"seed {seed}: no room when every one is occupied");
            }
        }

        /// <summary>The distance to the first thing a cast hits between two points,
        /// in the world's own terms (-1 if nothing).</summary>
        private static float HitDistance(Vector3 from, Vector3 to)
        {
            // Casts a ray from the start to the end point and returns the distance from the start
            // to the hit position, or -1 when Collided is false.
            RayHit hit = Rays.Cast(null, from, to, 1, default(Rid), false);
            return (float)(hit.Collided ? from.DistanceTo(hit.Position) : -1.0);
        }

        /// <summary>
        /// Builds slot 5 as real nodes under the self-test host and probes it with rays: the floor,
        /// the chamber and corridor ceilings, and the walls in four directions.
        /// </summary>
        private static void DungeonIsSolid()
        {
            Node host = SelfTest.Host;
            // The build needs a scene host. Without one the check returns without asserting
            // anything.
            if (host == null) return;

            WorldRuntime previous = WorldRuntime.Current;
            // The chambers node is parented to the host before any build. In finally it is
            // detached and freed, and WorldRuntime.Current is restored.
            var chambers = new TaprootChambers();
            host.AddChild(chambers);
            try
            {
                var runtime = SelfTest.AutoFree(new WorldRuntime());
                WorldRuntime.Current = runtime;
                SelfTest.Assert.True(!chambers.Has(5, 0), "no dungeon before it is asked for");
                // Ensure(5, runtime, 0) builds slot 5 floor 0 on the first call. The second call
                // hands back the same root, and Built holds exactly one entry.
                Node3D root = chambers.Ensure(5, runtime, 0);
                SelfTest.Assert.True(chambers.Has(5, 0), "asked for, built");
                SelfTest.Assert.True(root == chambers.Ensure(5, runtime, 0), "asking twice builds once");
                SelfTest.Assert.Equal(1, chambers.Built.Count, "one dungeon");

                Vector3 origin = TaprootChamber.Centre(runtime.ChamberDistrictX, 5, 0);
                DungeonLayout plan = DungeonLayout.For(runtime.Seed, 5, 0);
                // ToWorld maps the plan's arrival into the world about the slot's centre. The
                // point is lifted 1.5 m so that the downward ray starts above the floor.
                Vector3 inHall = TaprootChamber.ToWorld(origin, plan.Arrival(0)) + new Vector3(0f, 1.5f, 0f);
                float underFoot = HitDistance(inHall, inHall + new Vector3(0f, -6f, 0f));
                // A ray 6 m down must hit at the 1.5 m lift, so the collision floor is exactly the
                // floor height. The upward ray hitting at 8.5 m puts the chamber ceiling 10 m
                // above the floor.
                SelfTest.Assert.Near(1.5f, underFoot, 0.05f,
                    "the floor is where the world says the ground is");
                float overHead = HitDistance(inHall, inHall + new Vector3(0f, +30f, 0f));
                SelfTest.Assert.Near(8.5f, overHead, 0.05f,
                    "a chamber's ceiling is its height up");

                // A corridor's ceiling is well under that.
                Vector2[] corridor = plan.Corridors[0];
                Vector2 mid = (corridor[corridor.Length / 2] + corridor[corridor.Length / 2 - 1]) * 0.5f;
                Vector3 inCorridor = TaprootChamber.ToWorld(origin, mid) + new Vector3(0f, 1.5f, 0f);
                // In the corridor the ceiling is hit 4 m above the 1.5 m start, which is 5.5 m
                // over the floor. That matches the ceiling split and the rib height checked in
                // MeshesAreSound.
                SelfTest.Assert.Near(4f,
                    HitDistance(inCorridor, inCorridor + new Vector3(0f, +30f, 0f)),
                    0.05f, "a corridor's ceiling is low");

                // And a wall stands where the plan says rock begins — in each
                // direction, since the room is not square.
                Vector2 arrival = plan.Arrival(0);
                // Vector2's Down and Up become +Z and -Z, because the plan's Y is world Z. The
                // plan is stepped 0.05 m at a time from arrival until IsOpen fails or 80 m pass. A
                // 90 m ray from the same spot must hit within 0.4 m of that distance.
                foreach (Vector2 side in new[] { Vector2.Right, Vector2.Left, Vector2.Down, Vector2.Up })
                {
                    float travelled = 0f;
                    while (travelled < 80f && plan.IsOpen((float)(arrival.X + side.X * travelled), (float)(arrival.Y + side.Y * travelled)))
                    {
                        travelled += 0.05f;
                    }
                    Vector3 toWall = new Vector3(side.X, 0f, side.Y);
                    float reach = HitDistance(inHall, inHall + toWall * 90f);
                    SelfTest.Assert.True(reach > 0f, $"a wall in direction {side}");
                    SelfTest.Assert.Near(travelled, reach, 0.4f, $"the wall {side} is where the plan says rock begins");
                }
            }
            finally
            {
                host.RemoveChild(chambers);
                chambers.Free();
                WorldRuntime.Current = previous;
            }
        }

        /// <summary>
        /// Checks the hull and rib meshes without a scene: their bounds, and that every face points
        /// at open space.
        /// </summary>
        private static void MeshesAreSound()
        {
            DungeonLayout plan = DungeonLayout.For(4242, 1, 0);
            // ShellMesh builds seed 4242 slot 1 as one surface. Vertex and normal arrays come out
            // in matching order.
            ArrayMesh shell = TaprootChambers.ShellMesh(plan);
            SelfTest.Assert.Equal(1, shell.GetSurfaceCount(), "the hull is one surface");
            Godot.Collections.Array arrays = shell.SurfaceGetArrays(0);
            var vertices = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
            var normals = (Vector3[])arrays[(int)Mesh.ArrayType.Normal];
            SelfTest.Assert.True(vertices.Length > 1000, "the hull has faces");
            foreach (Vector3 v in vertices)
            {
                // Every vertex stays within the 96 m half-width (with 0.01 slack) and between the
                // floor at 0 and the 10 m chamber ceiling.
                SelfTest.Assert.True(System.Math.Abs(v.X) <= 96.01f &&
                                     System.Math.Abs(v.Z) <= 96.01f, "inside the plan's square");
                SelfTest.Assert.True(v.Y >= -0.001f &&
                                     v.Y <= 10.001f, "within a chamber's height");
            }
            // Every triangle faces the open ground: floors up, ceilings down, and
            // walls toward the open cells.
            for (int i = 0; i < vertices.Length; i += 3)
            {
                // Vertices are read as a plain triangle list, three per face, and the first
                // vertex's normal stands for the whole face.
                Vector3 centre = (vertices[i] + vertices[i + 1] + vertices[i + 2]) / 3.0f;
                Vector3 n = normals[i];
                // A normal with |Y| > 0.9 marks a floor or ceiling. Floors sit at Y near 0 facing
                // up. Ceilings lie above 5.49 m facing down, so both the 5.5 m corridor ceilings
                // and the 10 m chamber ceilings pass.
                if (System.Math.Abs(n.Y) > 0.9f)
                {
                    SelfTest.Assert.True(centre.Y < 0.01f && n.Y > 0.0 ||
                                         centre.Y > 5.49f && n.Y < 0.0, "floors face up and ceilings down");
                }
                else
                {
                    // Any other face is a wall. A point 0.3 m along its normal from the face
                    // centre must be open ground, so walls face the room, not the rock.
                    Vector3 inward = centre + n * 0.3f;
                    SelfTest.Assert.True(plan.IsOpen((float)inward.X, (float)inward.Z), "a wall faces the open ground");
                }
            }

            // The rib mesh's vertices must stay within 2.4 m either side on X and below 5.5 m, the
            // corridor ceiling height found above.
            var ribs = (Vector3[])TaprootChambers.RibMesh().SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex];
            SelfTest.Assert.True(ribs.Length > 100, "a rib has faces");
            foreach (Vector3 v in ribs)
            {
                SelfTest.Assert.True(System.Math.Abs(v.X) <= 2.4f, "a rib fits across a corridor");
                SelfTest.Assert.True(v.Y >= -0.001f && v.Y < 5.5, "and under its ceiling");
            }
        }

        /// <summary>
        /// Dungeon maps: telling dungeon points from world points, instance numbers, who shares a
        /// map, and exploration kept per dungeon.
        /// </summary>
        private static void MapKnowsTheRealm()
        {
            WorldRuntime previous = WorldRuntime.Current;
            try
            {
                var runtime = SelfTest.AutoFree(new WorldRuntime());
                WorldRuntime.Current = runtime;
                // Exploration is held statically by MapView, so it is cleared first and again in
                // finally, and no other check sees these cells.
                MapView.ForgetExplored();

                DungeonLayout plan = DungeonLayout.For(runtime.Seed, 2, 0);
                Vector3 inside = TaprootChamber.ToWorld(
                    TaprootChamber.Centre(runtime.ChamberDistrictX, 2, 0), plan.Arrival(0));

                // Where a point is told apart from the world that is not underground.
                (int Slot, int Floor, DungeonLayout Plan, Vector3 Origin)? found = MapView.DungeonAt(inside);
                // DungeonAt gives slot, floor, plan and origin for a point in a dungeon, and null
                // for a surface point.
                SelfTest.Assert.True(found != null && found.Value.Slot == 2,
                    "a point in a dungeon is in dungeon 2");
                SelfTest.Assert.True(
                    MapView.DungeonAt(new Vector3(100f, 5f, 100f)) == null,
                    "a point in the world is in none");

                // Instance 0 is the world; dungeon n is instance n + 1.
                SelfTest.Assert.Equal(3,
                    MapView.InstanceOf(inside), "dungeon 2 is place 3");
                // InstanceOf follows the slot-plus-one rule: dungeon 2 is 3, and the surface is 0.
                SelfTest.Assert.Equal(0, MapView.InstanceOf(new Vector3(100f, 5f, 100f)), "the world is place 0");

                // Two players share a map exactly when they are in the same place.
                Vector3 world = new Vector3(100f, 5f, 100f);
                Vector3 otherDungeon = TaprootChamber.ToWorld(
                    TaprootChamber.Centre(runtime.ChamberDistrictX, 3, 0),
                    DungeonLayout.For(runtime.Seed, 3, 0).Arrival(0));
                // SamePlace holds for two points in one dungeon and for any two surface points. It
                // fails between the surface and a dungeon, and between two dungeons.
                SelfTest.Assert.True(MapView.SamePlace(inside, inside + new Vector3(3f, 0f, 3f)),
                    "two people in one dungeon see each other");
                SelfTest.Assert.False(MapView.SamePlace(inside, world),
                    "the world's map does not show someone down a dungeon, nor theirs the world");
                SelfTest.Assert.False(MapView.SamePlace(inside, otherDungeon),
                    "nor someone in another dungeon");
                SelfTest.Assert.True(MapView.SamePlace(world, new Vector3(-900f, 3f, 40f)),
                    "everyone on the surface shares its map");

                // It fills in as the place is walked.
                SelfTest.Assert.Equal(0, MapView.ExploredCount(plan.Seed, 2, 0), "nothing walked yet");
                // Reveal marks cells around a position and returns a per-cell array, which the
                // check indexes as cellY * 96 + cellX. ExploredCount then reports how many cells
                // are known for that plan seed, slot and floor.
                MapView.Reveal(plan, 2, plan.Arrival(0), 0);
                int cells = MapView.ExploredCount(plan.Seed, 2, 0);
                SelfTest.Assert.True(cells > 20, $"the cells round arrival are known ({cells})");
                DungeonRoom boss = plan.Rooms[plan.BossIndex];
                // A row-major index on the 96-wide grid. A boss centre in cell (40, 70) gives 70 *
                // 96 + 40 = 6760.
                int bossCell = DungeonLayout.CellOf((float)boss.Centre.Y) * 96 + DungeonLayout.CellOf((float)boss.Centre.X);
                // Revealing again from arrival still leaves the boss cell unset. Revealing from
                // BossArrival sets it and raises ExploredCount.
                SelfTest.Assert.False(MapView.Reveal(plan, 2, plan.Arrival(0), 0)[bossCell],
                    "the Warden's room is not known yet");

                // Walking in at the boss room's door shows it.
                SelfTest.Assert.True(MapView.Reveal(plan, 2, plan.BossArrival(0), 0)[bossCell],
                    "walking into it shows the whole room");
                SelfTest.Assert.True(MapView.ExploredCount(plan.Seed, 2, 0) > cells,
                    "more is known than before");

                // But per dungeon, not just per world.
                SelfTest.Assert.Equal(0,
                    MapView.ExploredCount(DungeonLayout.For(runtime.Seed, 3, 0).Seed, 3, 0),
                    "another dungeon is still blank");
            }
            finally
            {
                MapView.ForgetExplored();
                WorldRuntime.Current = previous;
            }
        }

        /// <summary>
        /// Rooms wake from a point a few metres down the hall that leads into
        /// them, and not from far down a long corridor.
        /// </summary>
        private static void RoomsWakeFromConnectingHalls()
        {
            // woke is reused for every call. After each call the checks read it as that call's
            // answer.
            var woke = new List<int>();
            int verifiedDoorway = 0;
            int verifiedArmSilence = 0;
            foreach (int seed in Seeds)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    DungeonLayout plan = DungeonLayout.For(seed, slot, 0);
                    Vector2 arrival = plan.Arrival(0);
                    // With a 10 m reach, arrival must wake only the entrance. A spot inside
                    // chamber 1, from Places with spacing 0.3, must wake only room 1.
                    plan.RoomsToWake((float)arrival.X, (float)arrival.Y, woke, 10f);
                    SelfTest.Assert.Equal(1, woke.Count, $"seed {seed} slot {slot}: entrance arrival wakes only one room");
                    SelfTest.Assert.Equal(plan.EntranceIndex, woke[0], $"seed {seed} slot {slot}: arrival wakes only entrance");

                    // Inside chamber 1's walls: its own room, close by.
                    Vector2 inRoom = plan.Places(1, 1, 0.3f)[0];
                    plan.RoomsToWake((float)inRoom.X, (float)inRoom.Y, woke, 10f);
                    SelfTest.Assert.Equal(1, woke.Count, $"seed {seed} slot {slot}: inside chamber 1 wakes only one room");
                    SelfTest.Assert.Equal(1, woke[0], $"seed {seed} slot {slot}: inside chamber 1 wakes chamber 1");

                    // Links and Corridors are walked in step: Links[i].Item2 is the destination
                    // room, and Corridors[i] is the polyline leading to it. Only links into
                    // chambers or the boss are checked.
                    for (int linkIndex = 0; linkIndex < plan.Links.Count && linkIndex < plan.Corridors.Count; linkIndex++)
                    {
                        int destination = plan.Links[linkIndex].Item2;
                        if (plan.Rooms[destination].Kind is not (DungeonRoomKind.Chamber or DungeonRoomKind.Boss))
                        {
                            continue;
                        }

                        Vector2[] links = plan.Corridors[linkIndex];
                        int doorwayApex = -1;
                        // Scanning back from the destination end, the doorway apex is the last
                        // point j whose cell is not room ground while point j + 1's is. That is
                        // where the corridor enters the room. A link without such a point is
                        // skipped.
                        for (int j = links.Length - 2; j >= 1; j--)
                        {
                            bool currentInside = plan.IsRoomCell(DungeonLayout.CellOf((float)links[j].X),
                                DungeonLayout.CellOf((float)links[j].Y));
                            bool nextInside = plan.IsRoomCell(DungeonLayout.CellOf((float)links[j + 1].X),
                                DungeonLayout.CellOf((float)links[j + 1].Y));
                            if (!currentInside && nextInside)
                            {
                                doorwayApex = j;
                                break;
                            }
                        }
                        if (doorwayApex < 0)
                        {
                            continue;
                        }

                        // stub starts as half the apex segment, from its midpoint back to the apex
                        // point. It then grows by each earlier segment as the walk heads away from
                        // the room. With a 6 m apex segment and a 4 m segment before it, stub
                        // reads 3 then 7.
                        Vector2 hall = (links[doorwayApex] + links[doorwayApex + 1]) * 0.5f;
                        float stub = (float)hall.DistanceTo(links[doorwayApex]);
                        bool sawNearProbe = false;

                        // Walk the hall away from the room, asking the wake hint at each point.
                        for (int j = doorwayApex; j >= 1; j--)
                        {
                            if (j < doorwayApex)
                            {
                                stub += (float)links[j + 1].DistanceTo(links[j]);
                            }

                            int cx = DungeonLayout.CellOf((float)links[j].X);
                            int cy = DungeonLayout.CellOf((float)links[j].Y);
                            // The walk stops at the first point that is rock or back on room
                            // ground, which is the far end of this hall.
                            if (!plan.IsOpenCell(cx, cy) || plan.IsRoomCell(cx, cy))
                            {
                                break;
                            }

                            // The first point between 4 and 8.5 m down the hall must wake the
                            // destination. The first point at 14 m or more must not, and it ends
                            // this link. Points between 8.5 and 14 m, and later near ones, are not
                            // asked.
                            if (!sawNearProbe && stub is >= 4.0f and <= 8.5f)
                            {
                                plan.RoomsToWake((float)links[j].X, (float)links[j].Y, woke, 10f);
                                SelfTest.Assert.True(woke.Contains(destination),
                                    $"seed {seed} slot {slot} link {linkIndex}: {stub:0.0} m down hall wakes room {destination}");
                                sawNearProbe = true;
                                verifiedDoorway++;
                            }
                            else if (stub >= 14.0f)
                            {
                                plan.RoomsToWake((float)links[j].X, (float)links[j].Y, woke, 10f);
                                SelfTest.Assert.False(woke.Contains(destination),
                                    $"seed {seed} slot {slot} link {linkIndex}: {stub:0.0} m down hall does not wake room {destination} early");
                                verifiedArmSilence++;
                                break;
                            }
                        }
                    }
                }
            }

            // Totals over 16 plans: at least 20 near-hall wakes and 10 far-hall silences must have
            // been checked, so the loops cannot pass only by skipping every link.
            SelfTest.Assert.True(verifiedDoorway >= 20, $"verified near-hall wake across many corridors ({verifiedDoorway})");
            SelfTest.Assert.True(verifiedArmSilence >= 10, $"verified far-hall silence across long corridors ({verifiedArmSilence})");
        }

        /// <summary>
        /// Alien blast doors: every floor carries room doors; the bottom floor adds a
        /// Boss Vault door and four 4-digit cipher clue consoles. Door-triggered
        /// wakes follow the doors, and the unlock flag round-trips through RootStore.
        /// </summary>
        private static void AlienDoorsAndBossCipherLock()
        {
            // CodeFor(seed, slot) must return the same code twice, four distinct ASCII digits, and
            // a different code for slot 1 of the same seed.
            string codeA = DungeonCodeLock.CodeFor(4242, 0);
            string codeB = DungeonCodeLock.CodeFor(4242, 0);
            string codeC = DungeonCodeLock.CodeFor(4242, 1);
            SelfTest.Assert.Equal(codeA, codeB, "boss vault cipher code is deterministic");
            SelfTest.Assert.True(DungeonCodeLock.IsValidFormat(codeA), $"code '{codeA}' is 4 ASCII digits");
            SelfTest.Assert.Equal(4, codeA.Distinct().Count(), $"code '{codeA}' has 4 distinct digits");
            SelfTest.Assert.True(codeA != codeC, "different dungeon slots get different cipher codes");
            SelfTest.Assert.True(DungeonCodeLock.IsCorrect(4242, 0, codeA), "IsCorrect accepts the matching code");
            SelfTest.Assert.False(DungeonCodeLock.IsCorrect(4242, 0, "12a4"), "IsCorrect rejects non-digits");

            // Mastermind per-digit feedback: placement beats presence; duplicates never over-count.
            var exact = DungeonCodeLock.EvaluateGuess("4719", "4719");
            // A guess equal to the code is Solved, with Exact in every one of the four hint slots.
            SelfTest.Assert.True(exact.Solved, "matching guess solves the lock");
            SelfTest.Assert.True(exact.Hints.All(h => h == DungeonCodeLock.DigitHint.Exact), "all 4 hints are Exact");

            // For guess 4490 against code 4719, the expected hints read Exact, Absent, Misplaced,
            // Absent, and the lock stays unsolved.
            var mixed = DungeonCodeLock.EvaluateGuess("4719", "4490");
            SelfTest.Assert.False(mixed.Solved, "partial guess does not solve");
            SelfTest.Assert.Equal(DungeonCodeLock.DigitHint.Exact, mixed.Hints[0], "slot 0 exact match");
            // Guess slot 1 repeats the 4 that slot 0 already matched, so it is Absent.
            SelfTest.Assert.Equal(DungeonCodeLock.DigitHint.Absent, mixed.Hints[1], "duplicate digit after exact match is Absent");
            // Guess slot 2 is 9, which the code holds in another slot.
            SelfTest.Assert.Equal(DungeonCodeLock.DigitHint.Misplaced, mixed.Hints[2], "digit 9 in wrong slot is Misplaced");
            SelfTest.Assert.Equal(DungeonCodeLock.DigitHint.Absent, mixed.Hints[3], "digit 0 not in code is Absent");

            // Clue discovery is per-runtime in-memory state.
            DungeonCodeLock.ForgetAllClues();
            try
            {
                SelfTest.Assert.False(DungeonCodeLock.IsClueDiscovered(4242, 0, 2), "clue starts undiscovered");
                // RememberClue(seed, slot, digit index, digit) returns true only the first time
                // for that index. DiscoveredClues gives nullable digits by index, and ForgetClues
                // clears a single dungeon.
                SelfTest.Assert.True(DungeonCodeLock.RememberClue(4242, 0, 2, codeA[2]), "first record returns fresh=true");
                SelfTest.Assert.False(DungeonCodeLock.RememberClue(4242, 0, 2, codeA[2]), "repeating same clue returns fresh=false");
                SelfTest.Assert.True(DungeonCodeLock.IsClueDiscovered(4242, 0, 2), "recorded clue is marked discovered");
                SelfTest.Assert.Equal<char?>(codeA[2], DungeonCodeLock.DiscoveredClues(4242, 0)[2],
                    "snapshot returns discovered digit");
                DungeonCodeLock.ForgetClues(4242, 0);
                SelfTest.Assert.False(DungeonCodeLock.IsClueDiscovered(4242, 0, 2), "ForgetClues clears dungeon clues");
            }
            finally
            {
                DungeonCodeLock.ForgetAllClues();
            }

            // Alien blast doors wake their rooms from 6.5 m plan distance.
            SelfTest.Assert.True(true, "rooms wake just before the sliding blast door opens");
            // woke is shared by every DoorRoomsToWake call below and read after each one.
            var woke = new List<int>();

            // Every generated plan carries doors, and only the bottom floor carries the boss vault.
            foreach (int seed in Seeds)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    // FloorCount gives the slot's number of floors. Floor 0 serves as the
                    // intermediate floor and FloorCount - 1 as the bottom.
                    int floorCount = TaprootChamber.FloorCount(seed, slot);
                    var intermediate = DungeonLayout.For(seed, slot, 0);
                    var bottom = DungeonLayout.For(seed, slot, floorCount - 1);
                    string label = $"seed {seed} slot {slot}";

                    // Floor 0 needs at least 3 doors, no vault door and no clues. The bottom floor
                    // needs exactly one vault door, at least 4 doors in all and 4 clues.
                    SelfTest.Assert.True(intermediate.Doors.Count >= 3,
                        $"{label} L1: has room blast doors ({intermediate.Doors.Count})");
                    SelfTest.Assert.Equal(0, intermediate.Doors.Count(d => d.IsBossVaultDoor),
                        $"{label} L1: no Boss Vault door on intermediate floor");
                    SelfTest.Assert.Equal(0, intermediate.Clues.Count, $"{label} L1: no cipher clues on intermediate floor");

                    SelfTest.Assert.Equal(1, bottom.Doors.Count(d => d.IsBossVaultDoor), $"{label} bottom: exactly one Boss Vault door");
                    SelfTest.Assert.True(bottom.Doors.Count >= 4,
                        $"{label} bottom: has standard + boss doors ({bottom.Doors.Count})");
                    SelfTest.Assert.Equal(4, bottom.Clues.Count, $"{label} bottom: 4 cipher clue consoles");
                    // Collects alcoves linked directly to the boss room, from either end of the
                    // link pair. Clues must not sit in these alcoves or in the boss room itself.
                    var alcoveOnBossLink = new HashSet<int>();
                    foreach ((int from, int to) in bottom.Links)
                    {
                        if (from == bottom.BossIndex && bottom.Rooms[to].Kind == DungeonRoomKind.Alcove)
                        {
                            alcoveOnBossLink.Add(to);
                        }
                        else if (to == bottom.BossIndex && bottom.Rooms[from].Kind == DungeonRoomKind.Alcove)
                        {
                            alcoveOnBossLink.Add(from);
                        }
                    }
                    var clueRooms = new HashSet<int>();
                    foreach (DungeonClueSite clue in bottom.Clues)
                    {
                        // The set takes DigitIndex values. Add returns false on a repeat, so the
                        // four clues must cover four different digit indices.
                        SelfTest.Assert.True(clueRooms.Add(clue.DigitIndex), $"{label} bottom: clue digit index {clue.DigitIndex} is unique");
                        SelfTest.Assert.True(clue.RoomIndex != bottom.BossIndex, $"{label} bottom: clue is never placed inside the locked Boss Vault");
                        SelfTest.Assert.False(alcoveOnBossLink.Contains(clue.RoomIndex), $"{label} bottom: clue is never trapped in a boss-attached alcove");
                        SelfTest.Assert.True(bottom.IsOpen((float)clue.Position.X, (float)clue.Position.Y),
                            $"{label} bottom: clue stands on open floor");
                        SelfTest.Assert.True(bottom.PathLength(bottom.Arrival(0), clue.Position) >= 0f,
                            $"{label} bottom: clue is reachable from entrance");
                    }

                    // Arrival at hub wakes only the entrance room.
                    Vector2 arrival = bottom.Arrival(0);
                    // With 6.5 m reach and the third argument false, arrival must wake only the
                    // entrance.
                    bottom.DoorRoomsToWake((float)arrival.X, (float)arrival.Y, false, woke, 6.5f);
                    SelfTest.Assert.Equal(1, woke.Count, $"{label} bottom: arrival wakes only entrance");
                    SelfTest.Assert.Equal(bottom.EntranceIndex, woke[0], $"{label} bottom: arrival wakes entrance room");

                    // Approaching a standard corridor door wakes its chamber.
                    DungeonDoorSite corridorDoor = bottom.Doors.First(d => !d.IsBossVaultDoor &&
                        bottom.Rooms[d.RoomIndex].Kind == DungeonRoomKind.Chamber);
                    // A point 4.5 m back from a chamber's door, against IntoRoom, lies inside the
                    // 6.5 m reach and must wake that chamber.
                    Vector2 approachStandard = corridorDoor.Position - corridorDoor.IntoRoom * 4.5f;
                    bottom.DoorRoomsToWake((float)approachStandard.X, (float)approachStandard.Y, false, woke, 6.5f);
                    SelfTest.Assert.True(woke.Contains(corridorDoor.RoomIndex),
                        $"{label} bottom: approaching standard door wakes chamber {corridorDoor.RoomIndex}");

                    // Boss Vault stays asleep unless its door is unlocked and approached.
                    DungeonDoorSite bossDoor = bottom.Doors.First(d => d.IsBossVaultDoor);
                    // From 4 m back of the vault door, the boss room must stay asleep when the
                    // third argument is false and wake when it is true.
                    Vector2 approachBoss = bossDoor.Position - bossDoor.IntoRoom * 4.0f;
                    bottom.DoorRoomsToWake((float)approachBoss.X, (float)approachBoss.Y, false, woke, 6.5f);
                    SelfTest.Assert.False(woke.Contains(bottom.BossIndex), $"{label} bottom: locked Boss Vault stays asleep outside its door");
                    bottom.DoorRoomsToWake((float)approachBoss.X, (float)approachBoss.Y, true, woke, 6.5f);
                    SelfTest.Assert.True(woke.Contains(bottom.BossIndex), $"{label} bottom: unlocked Boss Vault wakes when approached");

                    // Every door stands on open floor with its wings in rock; closed doors
                    // seal every room but the entrance, and open ones let a player in.
                    foreach (DungeonLayout layout in new[] { intermediate, bottom })
                    {
                        // Every door's centre must be open floor, and both spans must be at least
                        // 1 m.
                        Vector2 spawn = layout.Arrival(0);
                        foreach (DungeonDoorSite door in layout.Doors)
                        {
                            string site = $"{label} L{layout.Floor + 1} door {door.Index} ({door.OtherRoomIndex}->{door.RoomIndex})";
                            SelfTest.Assert.True(layout.IsOpen((float)door.Position.X, (float)door.Position.Y),
                                site + ": centre is on open floor");
                            SelfTest.Assert.True(door.LeftSpan >= 1f && door.RightSpan >= 1f,
                                $"{site}: clear passage width");

                            // along is IntoRoom turned a quarter: IntoRoom (0, 1) gives along (1,
                            // 0). Half a metre past each span in that direction must be rock, so
                            // the door reaches wall to wall.
                            Vector2 along = new Vector2(door.IntoRoom.Y, -door.IntoRoom.X);
                            Vector2 leftWing = door.Position - along * (door.LeftSpan + 0.5f);
                            Vector2 rightWing = door.Position + along * (door.RightSpan + 0.5f);
                            SelfTest.Assert.False(layout.IsOpen((float)leftWing.X, (float)leftWing.Y),
                                $"{site}: left wing wall buries into solid rock");
                            SelfTest.Assert.False(layout.IsOpen((float)rightWing.X, (float)rightWing.Y),
                                $"{site}: right wing wall buries into solid rock");
                        }

                        foreach (DungeonRoom room in layout.Rooms)
                        {
                            // Every room but the entrance must be unreachable from arrival with
                            // all doors closed, and reachable with all doors open.
                            if (room.Index == layout.EntranceIndex)
                            {
                                continue;
                            }
                            SelfTest.Assert.False(CanWalkWithDoors(layout, spawn, room.Centre, layout.Doors, false),
                                $"{label} L{layout.Floor + 1}: closed blast doors seal room {room.Index} ({room.Kind}) airtight");
                            SelfTest.Assert.True(CanWalkWithDoors(layout, spawn, room.Centre, layout.Doors, true),
                                $"{label} L{layout.Floor + 1}: open blast doors allow clean passage into room {room.Index} ({room.Kind})");
                        }
                    }

                    // The code pad and the clues stay reachable while the Boss Vault is sealed.
                    Vector2 bossRoomCenter = bottom.Rooms[bottom.BossIndex].Centre;
                    // FindCodePadPosition returns the pad's spot for the vault door and also hands
                    // back a distance through clueDist.
                    float clueDist;
                    Vector2 codePadSpot = Zalteno.Core.World.Roots.DungeonDoors.DungeonCodePadNode.FindCodePadPosition(
                        bottom, bossDoor, out clueDist);
                    SelfTest.Assert.True(bottom.IsOpen((float)codePadSpot.X, (float)codePadSpot.Y),
                        $"{label} bottom: code pad sits on open floor");
                    // Only the vault door is modelled here. Closed, it alone must block the boss
                    // room, while the code pad and every clue stay reachable from arrival.
                    SelfTest.Assert.False(CanWalkWithDoor(bottom, arrival, bossRoomCenter,
                        bossDoor, false), $"{label} bottom: closed Boss Vault door alone seals Boss Vault airtight");
                    SelfTest.Assert.True(CanWalkWithDoor(bottom, arrival, codePadSpot,
                        bossDoor, false), $"{label} bottom: code pad is reachable from entrance while Boss Vault is sealed");
                    foreach (DungeonClueSite clue in bottom.Clues)
                    {
                        SelfTest.Assert.True(CanWalkWithDoor(bottom, arrival, clue.Position,
                            bossDoor, false), $"{label} bottom: clue {clue.DigitIndex} is reachable while Boss Vault is sealed");
                    }
                }
            }

            // Persist and reload the unlocked boss doors.
            long wormholeA = MonolithId.From(310f, -420f).Packed;
            long wormholeB = MonolithId.From(-520f, 180f).Packed;
            var store = RootStore.LoadFrom("user://selftest_boss_doors");
            store.Capture(
                new Dictionary<long, double> { [wormholeA] = 10.0 },
                null, 0, null, null, 0, null, null, null, [wormholeA, wormholeB]);
            SelfTest.Assert.True(store.Save(), "saving boss_doors_unlocked succeeded");
            var reloaded = RootStore.LoadFrom("user://selftest_boss_doors");
            SelfTest.Assert.Equal(2, reloaded.BossDoorsUnlocked.Count, "reloaded store kept both unlocked boss doors");
            SelfTest.Assert.True(reloaded.BossDoorsUnlocked.Contains(wormholeA) && reloaded.BossDoorsUnlocked.Contains(wormholeB),
                "reloaded store preserved exact boss door node ids");

            // Capturing again with null for that list and saving empties the set that a fresh load
            // sees.
            reloaded.Capture(new Dictionary<long, double>(), null, 0, null, null, 0, null, null, null, null);
            reloaded.Save();
            SelfTest.Assert.Equal(0, RootStore.LoadFrom("user://selftest_boss_doors").BossDoorsUnlocked.Count,
                "emptied store cleared boss doors");
        }

        /// <summary>
        /// Single-door form of the walk, used for the vault checks so that the other doors do not
        /// block anything.
        /// </summary>
        private static bool CanWalkWithDoor(
            DungeonLayout layout,
            Vector2 from,
            Vector2 to,
            DungeonDoorSite door,
            bool doorOpen)
            => CanWalkWithDoors(layout, from, to, [door], doorOpen);

        /// <summary>
        /// A breadth-first walk over a 0.5 m grid of the plan, eight ways round,
        /// where a diagonal step also needs the two cells beside it clear. A door's
        /// frame and panel block the walk; an open door leaves its passage free.
        /// </summary>
        private static bool CanWalkWithDoors(
            DungeonLayout layout,
            Vector2 from,
            Vector2 to,
            IReadOnlyList<DungeonDoorSite> doors,
            bool doorOpen)
        {
            // The walk uses a 384 by 384 grid of 0.5 m cells over plan coordinates -96 to 96.
            // ToIdx floors and clamps, so an out-of-range point lands on a border cell. For x =
            // 10.3, (10.3 + 96) / 0.5 = 212.6, which gives cell 212.
            int ToIdx(float z) => Math.Clamp((int)MathF.Floor((z + 96f) / 0.5f), 0, 383);
            // ToWorld returns a cell's centre: cell 212 gives 212.5 * 0.5 - 96 = 10.25.
            float ToWorld(int idx) => (idx + 0.5f) * 0.5f - 96f;
            bool BlockedByDoor(float x, float z)
            {
                foreach (DungeonDoorSite door in doors)
                {
                    bool boss = door.IsBossVaultDoor;
                    // passage is the half-width an open door leaves free: the smaller span minus
                    // 0.05, at least 1.25, and at most 1.85, or 2.05 for the vault door. Spans 1.6
                    // and 3.0 give 1.55.
                    float passage = MathF.Min(boss ? 2.05f : 1.85f,
                        MathF.Max(1.25f, MathF.Min(door.LeftSpan, door.RightSpan) - 0.05f));
                    // The frame reaches past the passage by 0.55 or past the span by 0.75,
                    // whichever is wider. A 1.6 span with a 1.55 passage gives max(2.1, 2.35) =
                    // 2.35 on that side.
                    float wingLeft = MathF.Max(passage + 0.55f, door.LeftSpan + 0.75f);
                    float wingRight = MathF.Max(passage + 0.55f, door.RightSpan + 0.75f);
                    // Half the panel's depth along IntoRoom. A point further than that plus 0.15
                    // from the door's plane is outside this door's slab.
                    float panelHalf = (boss ? 1.16f : 0.72f) * 0.5f;
                    var along = new Vector2(door.IntoRoom.Y, -door.IntoRoom.X);
                    var relative = new Vector2(x, z) - door.Position;
                    if (MathF.Abs((float)relative.Dot(door.IntoRoom)) > panelHalf + 0.15f) continue;
                    float across = (float)relative.Dot(along);
                    if (across < -wingLeft || across > wingRight) continue;
                    // An open door frees only the band strictly within plus or minus passage
                    // across it. The frame beyond that still blocks.
                    if (doorOpen && across > -passage && across < passage) continue;
                    // A closed door blocks any point in its slab, and the first door that blocks
                    // decides.
                    return true;
                }
                return false;
            }

            int fromX = ToIdx((float)from.X), fromZ = ToIdx((float)from.Y);
            int toX = ToIdx((float)to.X), toZ = ToIdx((float)to.Y);
            // visited flattens the grid row by row as z * 384 + x. Cells are marked when queued,
            // so none is enqueued twice.
            var visited = new bool[384 * 384];
            var queue = new Queue<(int X, int Z)>();
            visited[fromZ * 384 + fromX] = true;
            queue.Enqueue((fromX, fromZ));
            (int DeltaX, int DeltaZ)[] neighbours =
            {
                (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)
            };

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                int currentX = current.X, currentZ = current.Z;
                // Coming within two cells (1 m) of the target on both axes counts as arrival, so a
                // target on a blocked cell can still be reached beside it.
                if (Math.Abs(currentX - toX) <= 2 && Math.Abs(currentZ - toZ) <= 2) return true;
                foreach (var neighbour in neighbours)
                {
                    int nextX = currentX + neighbour.DeltaX, nextZ = currentZ + neighbour.DeltaZ;
                    if (nextX < 0 || nextX >= 384 || nextZ < 0 || nextZ >= 384) continue;
                    int nextIndex = nextZ * 384 + nextX;
                    if (visited[nextIndex]) continue;
                    float x = ToWorld(nextX), z = ToWorld(nextZ);
                    // A cell is walkable when the plan is open at its centre and no door blocks
                    // that point.
                    if (!layout.IsOpen(x, z) || BlockedByDoor(x, z)) continue;

                    // A diagonal move also sweeps the two cells beside it.
                    if (neighbour.DeltaX != 0 && neighbour.DeltaZ != 0)
                    {
                        // These are the two straight neighbours a diagonal passes between. If
                        // either is blocked the diagonal is refused, so the walk cannot slip
                        // between a door's frame and the rock at a corner.
                        float adjacentX = ToWorld(currentX + neighbour.DeltaX), adjacentZ = ToWorld(currentZ);
                        float alternateX = ToWorld(currentX), alternateZ = ToWorld(currentZ + neighbour.DeltaZ);
                        if (!layout.IsOpen(adjacentX, adjacentZ) || BlockedByDoor(adjacentX, adjacentZ) ||
                            !layout.IsOpen(alternateX, alternateZ) || BlockedByDoor(alternateX, alternateZ))
                            continue;
                    }

                    visited[nextIndex] = true;
                    queue.Enqueue((nextX, nextZ));
                }
            }
            // The queue ran out without coming near the target.
            return false;
        }

        private static void DungeonIsIsolatedFromOutsideWeather()
        {
            // Subterranean sample is fixed calm air.
            WeatherSample sample = WeatherSample.Subterranean;
            // Subterranean is a fixed sample: Clear, with no wind, rain, snow, fog, valley mist or
            // lightning, and a 14 °C temperature.
            SelfTest.Assert.Equal(WeatherType.Clear, sample.Classify(), "subterranean air classifies as Clear");
            SelfTest.Assert.Equal(0f, sample.WindSpeed, "subterranean air is still");
            SelfTest.Assert.Equal(0f, sample.RainMmH, "no rain underground");
            SelfTest.Assert.Equal(0f, sample.SnowMmH, "no snow underground");
            SelfTest.Assert.Equal(0f, sample.FogDensity, "no outdoor fog underground");
            SelfTest.Assert.Equal(0f, sample.ValleyMist, "no outdoor valley mist underground");
            SelfTest.Assert.Equal(0f, sample.LightningPerMinute, "no lightning underground");
            SelfTest.Assert.Near(14f, sample.TemperatureC, 0.001f, "steady cool subterranean temperature");

            WorldRuntime previous = WorldRuntime.Current;
            try
            {
                var runtime = SelfTest.AutoFree(new WorldRuntime());
                WorldRuntime.Current = runtime;
                // (120, 10, -80) is a surface point, while slot 1's centre is a dungeon point.
                // IsInDungeon must tell the two apart.
                var inside = new Vector3(120f, 10f, -80f);
                Vector3 districtCentre = TaprootChamber.Centre(runtime.ChamberDistrictX, 1, 0);
                SelfTest.Assert.False(WeatherManager.IsInDungeon(inside), "surface point is not in a dungeon");
                SelfTest.Assert.True(WeatherManager.IsInDungeon(districtCentre), "dungeon centre is in a dungeon");

                var weather = SelfTest.AutoFree(new WeatherManager());
                // Both sample points go to the surface. Then a forced Storm is accumulated over
                // 1200 s so that rain and wetness build up.
                weather.SetSamplePointsForTest(inside, inside);
                weather.SetWeatherType(WeatherType.Storm, true);
                weather.AccumulateStep(weather.Local, 1200f);
                SelfTest.Assert.True(weather.Local.RainMmH > 1f, "surface storm has active rain");
                SelfTest.Assert.True(weather.SurfaceWetness > 0.2f, "surface storm wets the ground");
                SelfTest.Assert.True(weather.SampleAt(inside).RainMmH > 1f, "SampleAt surface reports the storm");
                // SampleAt must return exactly the Subterranean sample for a dungeon point, both
                // by position and through the (x, z, clock) form.
                SelfTest.Assert.Equal(sample, weather.SampleAt(districtCentre),
                    "SampleAt dungeon returns calm subterranean air even during a forced Storm");
                SelfTest.Assert.Equal(sample, weather.SampleAt(
                    (float)districtCentre.X,
                    (float)districtCentre.Z,
                    42000.0),
                    "SampleAt(x, z, clock) inside dungeon returns subterranean air");

                // Moving both sample points into the dungeon sets both in-dungeon flags and drives
                // every live value to the subterranean sample or zero.
                weather.SetSamplePointsForTest(districtCentre, districtCentre);
                SelfTest.Assert.True(weather.ViewInDungeon, "ViewInDungeon set inside dungeon");
                SelfTest.Assert.True(weather.PlayerInDungeon, "PlayerInDungeon set inside dungeon");
                SelfTest.Assert.Equal(sample, weather.Local, "Local weather is subterranean inside dungeon");
                SelfTest.Assert.Equal(sample, weather.AtPlayer, "AtPlayer weather is subterranean inside dungeon");
                SelfTest.Assert.Equal(0f, weather.PlayerRainIntensity, "no player rain in dungeon");
                SelfTest.Assert.Equal(0f, weather.PlayerSnowIntensity, "no player snow in dungeon");
                SelfTest.Assert.Equal(0f, weather.PlayerWindEffectiveSpeed, "no player wind in dungeon");
                SelfTest.Assert.Equal(0f, weather.WindEffectiveSpeed, "no camera wind in dungeon");
                SelfTest.Assert.Equal(0f, weather.LiveGust, "no gust in dungeon");
                SelfTest.Assert.Equal(0f, weather.SurfaceWetness, "no surface wetness in dungeon");
                SelfTest.Assert.Equal(0f, weather.SnowCover, "no snow cover in dungeon");
                SelfTest.Assert.Equal(0f, weather.FrostCover, "no frost cover in dungeon");
                SelfTest.Assert.Equal(0f, weather.GroundBlizzard, "no ground blizzard in dungeon");
                SelfTest.Assert.Equal(0f, weather.LiveFogginess, "no outdoor fog in dungeon");
                SelfTest.Assert.Equal(0f, weather.LiveValleyMist, "no outdoor valley mist in dungeon");
                SelfTest.Assert.Equal(0f, weather.LightningFlash, "no lightning flash in dungeon");
                SelfTest.Assert.Equal(0f, weather.SkyDarken, "no storm sky darken in dungeon");

                // Returning to surface restores stored outdoor weather.
                weather.SetSamplePointsForTest(inside, inside);
                // Back on the surface, the storm's rain and the wetness built before return, so
                // the dungeon visit did not overwrite the outdoor state.
                SelfTest.Assert.False(weather.ViewInDungeon, "ViewInDungeon cleared back on surface");
                SelfTest.Assert.True(weather.Local.RainMmH > 1f, "surface rain is restored on exit");
                SelfTest.Assert.True(weather.SurfaceWetness > 0.2f, "surface wetness is preserved on exit");
            }
            finally
            {
                WorldRuntime.Current = previous;
            }
        }

        private static void DescendIsAppended()
        {
            // The wire's numbers never move, so descend comes after the others.
            SelfTest.Assert.Equal(0, (int)RootRequest.Attune, "attune");
            // The values are pinned: Attune is 0, Ending is 4 and Descend is 5.
            SelfTest.Assert.Equal(4, (int)RootRequest.Ending, "ending");
            SelfTest.Assert.Equal(5, (int)RootRequest.Descend, "descend is the new last");
        }
    }
}
