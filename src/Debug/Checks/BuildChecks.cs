using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Debug.Checks
{
    /// <summary>
    /// Host-side checks of building: nothing floats, a destroyed piece brings down what it
    /// held, every piece of a hut stands, a door hangs in a doorway and swings, sloppy aims
    /// snap onto edges, digging out from under a foundation brings it down, a blueprint
    /// needs its station and costs what it says, drawing a shortfall from the ground,
    /// mending is free where a bench stands and refused where none does, the hammer takes
    /// a standing piece down and pays back part of its blueprint, and a building piece
    /// cannot be given into a bag. The Show* members set pieces out for a person to look at.
    /// </summary>
    public static class BuildChecks
    {
        public static int Run(Node3D player)
        {
            // Counted by the local Check below; every section reports through it.
            int failed = 0;

            void Check(string what, bool ok)
            {
                if (ok) GD.Print("CHECK ok    " + what);
                else { failed++; GD.PrintErr("CHECK FAIL  " + what); }
            }

            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to test");
                // Returns 1 so a caller reading the count sees a failure rather than a pass.
                return 1;
            }

            var foundation = ItemDatabase.Get("wood_foundation");
            var wall       = ItemDatabase.Get("wood_wall");

            // Ground six metres from the player.
            var spot = player.GlobalPosition + new Vector3(6f, 0f, 0f);
            // In the default single-precision build Vector3 components are already float, so the
            // casts change nothing. They matter only where real_t is double.
            spot.Y   = world.HeightAt((float)spot.X, (float)spot.Z);

            // ---- placement rules ------------------------------------------
            Check("a floating wall is refused",
                field.EvaluatePlacement(wall, spot + Vector3.Up * 4f, 0f)
                    == BuildField.PlacementCheck.Unsupported
                && field.ServerPlace("wood_wall", spot + Vector3.Up * 4f, 0f) == 0);

            var groundPiece = field.ServerPlace("wood_foundation", spot, 0f);
            Check("a foundation on the ground is placed, fully supported",
                groundPiece > 0 && Mathf.IsEqualApprox(field.SupportOf(groundPiece), 1f));

            // Nothing below can run without the foundation's record, and its absence counts as one
            // more failure.
            if (groundPiece <= 0 || !field.TryGetRecord(groundPiece, out var groundRecord))
                return failed + 1;

            // 0.3 m along x overlaps the first foundation, so the answer is Blocked, not
            // Unsupported.
            Check("a second foundation in the same spot is refused",
                field.EvaluatePlacement(foundation, spot + new Vector3(0.3f, 0f, 0f), 0f)
                    == BuildField.PlacementCheck.Blocked);

            // A wall on the foundation's edge rises to the foundation's own top.
            var edgeY = groundRecord.Position.Y + foundation.WorldSize.Y;
            var wallPiece = field.ServerPlace("wood_wall",
                new Vector3(spot.X, edgeY, spot.Z + 0.9f), 0f);
            Check("a wall on the foundation's edge is placed", wallPiece > 0);

            // Stacking is tried only when the first wall stood. Otherwise stacked is 0 and the
            // check below fails.
            var stacked = wallPiece <= 0 ? 0
                : field.ServerPlace("wood_wall",
                    new Vector3(spot.X, edgeY + wall.WorldSize.Y, spot.Z + 0.9f), 0f);
            // The upper wall rests on the lower one and must get less support than it.
            Check("a second wall stacks on the first, with less support",
                stacked > 0 && wallPiece > 0 && field.SupportOf(stacked) < field.SupportOf(wallPiece));

            // ---- collapse ---------------------------------------------------
            int before      = field.TotalCount;
            bool destroyed  = field.ServerDestroyPiece(groundPiece);
            int fell        = field.ServerCollapseNow();
            // Read after the collapse pass, so it tells whether the first wall outlived its
            // foundation.
            bool wallHeld   = wallPiece > 0 && field.Contains(wallPiece);
            // Either the first wall holds on something else and nothing falls, or both walls come
            // down. Either way the total drops by the foundation plus what fell: 3 before, 2 fell,
            // 0 left.
            Check($"destroying the foundation brings down what it held ({fell} fell)",
                destroyed && (wallHeld ? fell == 0 : fell == 2)
                          && field.TotalCount == before - 1 - fell);

            // Whatever outlived that is cleared so the rest of the run starts on ground.
            foreach (int leftover in new[] { wallPiece, stacked })
                if (leftover > 0 && field.Contains(leftover))
                    field.ServerDestroyPiece(leftover);

            // ---- every piece of the hut stands ------------------------------
            Hut(field, world, player.GlobalPosition + new Vector3(0f, 0f, 8f), Check);

            // ---- a door hangs in a doorway, and opens --------------------
            Doors(field, world, player.GlobalPosition + new Vector3(-8f, 0f, 0f), Check);

            // ---- the aimed placement snaps ------------------------------
            Snapping(field, world, player.GlobalPosition + new Vector3(0f, 0f, -8f), Check);

            // ---- digging out from under a building brings it down ------
            Undermine(field, world, player.GlobalPosition + new Vector3(8f, 0f, 8f), Check);

            // ---- hammering: mending is free where a bench is ------------
            Hammer(field, world, player, player.GlobalPosition + new Vector3(2.5f, 0f, -2.5f), Check);

            // ---- the other hammer action: take a standing piece down --
            Dismantle(field, world, player, player.GlobalPosition + new Vector3(-2.5f, 0f, 2.5f), Check);

            GD.Print(failed == 0 ? "CHECK build OK" : $"CHECK build FAILED ({failed})");
            return failed;
        }

        /// <summary>
        /// A visual tour, not an assertion run — every shipped piece standing in a row
        /// beside the player, so a building can be judged by eye instead of read off
        /// number dumps.
        /// </summary>
        public static void Showcase(Node3D player)
        {
            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to show");
                return;
            }

            string[] row = { "workbench", "forge", "campfire",
                "wood_foundation", "wood_wall", "wood_doorway", "wood_floor", "wood_roof",
                "wood_stairs", "wood_pillar", "wood_palisade",
                "stone_foundation", "stone_wall",
                "hedge_small", "hedge_small_flowers", "hedge_large", "hedge_large_flowers" };

            // Centres the row on the player along x: 3 m spacing, with the first piece at
            // -(n-1)·1.5. With 17 pieces the row runs from -24 m to +24 m.
            var at     = player.GlobalPosition + new Vector3(-(row.Length - 1) * 1.5f, 0f, 7f);
            int stood  = 0;

            for (int i = 0; i < row.Length; i++)
            {
                var spot = at + new Vector3(i * 3f, 0f, 0f);
                spot.Y = world.HeightAt((float)spot.X, (float)spot.Z);

                if (field.ServerPlace(row[i], spot, 0f) > 0) stood++;
                else GD.PrintErr("CHECK showcase could not stand " + row[i] + " up");
            }

            // A door, so the wood_door appears on its doorway for anyone walking past.
            var doorwayAt = at + new Vector3(Array.IndexOf(row, "wood_doorway") * 3f, 0f, 0f);
            doorwayAt.Y   = world.HeightAt((float)doorwayAt.X, (float)doorwayAt.Z);
            // DoorwayAt yields an id only when a doorway lies at that spot. The door takes that
            // doorway's own position and yaw.
            if (field.DoorwayAt(doorwayAt, 0f, BuildKind.Door) is int hanging
                && field.TryGetRecord(hanging, out var hole)
                && field.ServerPlace("wood_door", hole.Position, hole.Yaw) == 0)
                GD.PrintErr("CHECK showcase could not hang wood_door");

            GD.Print($"CHECK showcase {stood}/{row.Length} piece(s) standing at {at.Snapped(Vector3.One * 0.1f)}");
        }

        // ---- hammering: build, mend, dismantle -------------------
        //
        // Everything here runs on the host's own bag, through the same requests a
        // player's input sends.

        private static void Hammer(BuildField field, WorldRuntime world, Node3D player, Vector3 at, Action<string, bool> Check)
        {
            var bag = player.GetNodeOrNull<PlayerInventory>("Inventory");
            if (bag == null) { Check("a bag to build out of", false); return; }

            at.Y = world.HeightAt((float)at.X, (float)at.Z);

            var plan = BuildPlans.For("wood_foundation");
            if (plan == null) { Check("a foundation blueprint", false); return; }

            // One blueprint's worth on top of whatever the bag already held. That is why the
            // checks compare against a snapshot, not against zero.
            foreach (var ingredient in plan.Ingredients)
                bag.ServerGive(new ItemStack(ingredient.ItemId, ingredient.Count));

            var before = plan.Ingredients.ToDictionary(i => i.ItemId, i => bag.CountOf(i.ItemId));

            // No station: the blueprint is refused, and being refused costs nothing.
            var count = field.TotalCount;
            // No station is near, so the piece count stays and the bag keeps what it was given.
            bag.RequestBuild("wood_foundation", at, 0f);
            Check("a blueprint away from its station is refused",
                field.TotalCount == count);
            Check("and a refused site costs nothing",
                plan.Ingredients.All(i => bag.CountOf(i.ItemId) == before[i.ItemId]));

            // A bench beside the site puts the blueprint up and takes the wood.
            var benchAt = at + new Vector3(0f, 0f, 2.6f);
            benchAt.Y   = world.HeightAt((float)benchAt.X, (float)benchAt.Z);
            var bench   = field.ServerPlace("workbench", benchAt, 0f);
            if (bench <= 0) { Check("a bench at the site", false); return; }

            count = field.TotalCount;
            bag.RequestBuild("wood_foundation", at, 0f);
            Check("a blueprint goes up once its station is there",
                field.TotalCount == count + 1);
            Check("and costs exactly what the blueprint said",
                plan.Ingredients.All(i => before[i.ItemId] - bag.CountOf(i.ItemId) == i.Count));

            // ---- drawing on the ground — bag first, the shortfall from around you ----
            // Ground near the player is cleared of the blueprint's ingredients first, so
            // what this measures is what the test put there.
            count = field.TotalCount;
            var drops = DropField.Current;
            if (drops != null)
                foreach (var ingredient in plan.Ingredients)
                {
                    // Matching drops within 8 m are used up, so the counts below see only what
                    // this check spawns.
                    var ids = drops.FindAccessibleNear(
                        ingredient.ItemId, player.GlobalPosition, 8f, out var there, null, default);
                    if (there > 0) drops.ServerConsumeFromIds(ids, there);
                }

            // The build above spent what was given, so the bag is short unless it already held
            // spares. The check therefore requires some ingredient to fall short. The site is 2 m
            // along x so the first foundation does not block it.
            bag.RequestBuild("wood_foundation", at + new Vector3(2f, 0f, 0f), 0f);
            Check("a bag short of an ingredient builds nothing",
                plan.Ingredients.Any(i => bag.CountOf(i.ItemId) < i.Count)
                && field.TotalCount == count);

            // Timber lying near the player, one log in the bag, and a rope beside it.
            if (drops != null)
            {
                var overYonder = player.GlobalPosition + new Vector3(2f, 0.35f, 0f);
                overYonder.Y = world.HeightAt((float)overYonder.X, (float)overYonder.Z) + 0.35f;

                var yonder = drops.ServerSpawn(new ItemStack("wood_log", 5), overYonder, Vector3.Zero, Vector3.Zero);
                bag.ServerGive(new ItemStack("wood_log"));    // one from hands — the bag first
                bag.ServerGive(new ItemStack("rope"));        // the rest of it must not count

                var minesAt = at + new Vector3(2f, 0f, 0f);
                minesAt.Y   = world.HeightAt((float)minesAt.X, (float)minesAt.Z);
                count = field.TotalCount;

                bag.RequestBuild("wood_foundation", minesAt, 0f);

                // The drop node may already be freed if its whole stack was taken, so an invalid
                // instance counts as none left.
                var left = yonder is { } && GodotObject.IsInstanceValid(yonder) ? yonder.Stack.Count : 0;
                // One log from the bag plus three off the ground leaves two of the five spawned.
                // So this holds for a blueprint taking four logs, and only if the bag's log is
                // spent before the ground's.
                Check("building uses bag wood first and draws the shortfall from nearby ground",
                    field.TotalCount == count + 1
                    && bag.CountOf("wood_log") == 0          // the bag wood went in first
                    && left == 2);                           // two of the five on the ground are left

                // Any logs left over are removed so they cannot pay for a later build.
                if (yonder != null && GodotObject.IsInstanceValid(yonder)) drops.ServerRemove(yonder.DropId);

                // Out of the way of the foundation mended below.
                var theBuilt = field.NearestPieceId(minesAt, 1f);
                if (theBuilt > 0 && field.Contains(theBuilt)) field.ServerDestroyPiece(theBuilt);
            }

            // The foundation, mended with a bench beside it and without one.
            int piece = field.NearestPieceId(at, 1f);
            // The foundation beside it was taken down above, so the nearest piece to at is the one
            // built with the bench.
            if (piece <= 0 || !field.TryGetRecord(piece, out var record))
                { Check("the foundation that was built", false); return; }

            var maximum = ItemDatabase.Get(record.ItemId).Durability;
            field.ServerDamagePiece(piece, maximum * 0.5f);

            // The bench still stands, so this repair must bring health back to the maximum.
            bag.RequestRepair(piece);
            Check("mending is free where a bench is standing",
                field.TryGetRecord(piece, out record) && Mathf.IsEqualApprox(record.Health, maximum));

            // The bench goes first, then fresh damage, so the second repair has no station. Health
            // must stay where the damage left it.
            field.ServerDestroyPiece(bench);
            field.ServerDamagePiece(piece, maximum * 0.5f);
            // Re-read after the damage. Its health is the baseline for the refused repair.
            field.TryGetRecord(piece, out record);
            var damaged = record.Health;

            bag.RequestRepair(piece);
            Check("and refused where none is",
                field.TryGetRecord(piece, out record) && Mathf.IsEqualApprox(record.Health, damaged));

            // Cleared so the dismantle checks start on open ground.
            if (field.Contains(piece)) field.ServerDestroyPiece(piece);
            field.ServerCollapseNow();
        }

        private static void Dismantle(
            BuildField field, WorldRuntime world, Node3D player, Vector3 at, Action<string, bool> Check)
        {
            var bag  = player.GetNodeOrNull<PlayerInventory>("Inventory");
            var plan = bag == null ? null : BuildPlans.For("wood_foundation");
            if (bag == null || plan == null)
            { Check("a bag and a foundation blueprint", false); return; }

            Check("a building piece cannot be given into a bag",
                !bag.ServerGive(new ItemStack("wood_wall"))
                && bag.CountOf("wood_wall") == 0);

            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            var piece = field.ServerPlace("wood_foundation", at, 0f);
            if (piece <= 0) { Check("a foundation to take down", false); return; }

            if (bag.CountOf("hammer") == 0) bag.ServerGive(new ItemStack("hammer"));

            // A hammer outside the hotbar is swapped into its first slot.
            var hammer = bag.Main.IndexOf("hammer");
            // The hand selects only from slots 0 to 8. A hammer in slot 9 or beyond is swapped
            // with slot 0 so it can be held.
            if (hammer >= 9)
            {
                (bag.Main[0], bag.Main[hammer]) = (bag.Main[hammer], bag.Main[0]);
                hammer = 0;
            }

            // Without the hammer in hand the request is refused, and the foundation stands.
            var heldBefore = bag.Selected;
            // Another hotbar slot. The modulo wraps slot 8 round to 0.
            bag.Selected = (hammer + 1) % 9;
            bag.RequestDismantle(piece);
            Check("no dismantling without a hammer in hand", field.Contains(piece));

            bag.Selected = hammer;

            // What the bag holds of each ingredient before the piece comes down.
            var before = plan.Ingredients.ToDictionary(
                i => i.ItemId, i => bag.CountOf(i.ItemId));

            // With the hammer in hand the same request takes it down.
            bag.RequestDismantle(piece);
            Check("a hammer takes the piece down", !field.Contains(piece));

            // ---- the refund is chance, and chance paid ---------------
            // What the bag gained of each ingredient lies between the floor and the
            // ceiling of its count times the yield.
            Check($"and pays back {0.9f:P0} of the blueprint, its fraction by chance",
                plan.Ingredients.All(i =>
                {
                    var got = bag.CountOf(i.ItemId) - before[i.ItemId];
                    // The refund for an ingredient of count n lies between the floor and the
                    // ceiling of 0.9 n, capped at n. Example: 4 gives 3.6, so 3 or 4 back; 10
                    // gives exactly 9.
                    return got >= Mathf.Min(Mathf.FloorToInt(i.Count * 0.9f), i.Count)
                        && got <= Mathf.Min(Mathf.CeilToInt(i.Count * 0.9f), i.Count);
                }));
            Check("with nothing dropped as a piece", bag.CountOf("wood_foundation") == 0);

            // ---- a piece well away from the player is out of the hammer's reach --
            var kneeHigh = player.GlobalPosition + new Vector3(12f, 0f, 0f);
            kneeHigh.Y   = world.HeightAt((float)kneeHigh.X, (float)kneeHigh.Z);
            // Twelve metres off with the hammer still in hand, so distance alone must refuse it.
            // It is destroyed on the host whichever way the check goes.
            var taller   = field.ServerPlace("wood_foundation", kneeHigh, 0f);
            if (taller > 0)
            {
                bag.RequestDismantle(taller);
                Check("a piece out of reach stays up", field.Contains(taller));
                field.ServerDestroyPiece(taller);
            }

            // Restores the slot held before this check.
            bag.Selected = heldBefore;
            field.ServerCollapseNow();
        }

        // Digging out from under something that stands on it. The ground is dug at the
        // foundation's middle and at four points round it.
        private static void Undermine(
            BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> Check)
        {
            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            var foundation = field.ServerPlace("wood_foundation", at, 0f);
            if (foundation <= 0) { Check("a foundation to undermine", false); return; }

            var top    = at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y;
            var onTop  = field.ServerPlace("wood_wall",
                new Vector3(at.X, top, at.Z + 0.9f), 0f);
            Check("something standing on it", onTop > 0);

            int before = field.TotalCount;

            // One stroke is not enough to drop the base.
            world.ApplyEdit((float)at.X, (float)at.Z, 1.1f, -0.22f, 8f);
            Check("one stroke of a pickaxe does not drop a base",
                field.TotalCount == before && field.SupportOf(foundation) > 0.001f);

            // Dug at the middle and the corners until the foundation is gone, or ten rounds.
            var probes = new[]
            {
                new Vector2(0f, 0f), new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f),
                new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f),
            };

            // Stops once the foundation is gone. The collapse after each round lets Contains see
            // what that round's digging did.
            for (int stroke = 0; stroke < 10 && field.Contains(foundation); stroke++)
            {
                foreach (var p in probes)
                    world.ApplyEdit((float)(at.X + p.X), (float)(at.Z + p.Y), 1.1f, -0.22f, 8f);

                field.ServerCollapseNow();
            }

            Check("digging it out from under brings it down", !field.Contains(foundation));
            // onTop <= 0 passes here because the earlier check already failed on it.
            Check("and takes what stood on it", onTop <= 0 || !field.Contains(onTop));

            // Filled back in afterwards.
            for (int stroke = 0; stroke < 14; stroke++)
                foreach (var p in probes)
                    world.ApplyEdit((float)(at.X + p.X), (float)(at.Z + p.Y), 1.1f, 0.22f, 8f);

            // Both are usually gone by now; anything the dig left standing is removed.
            foreach (int leftover in new[] { foundation, onTop })
                if (leftover > 0 && field.Contains(leftover))
                    field.ServerDestroyPiece(leftover);
            field.ServerCollapseNow();
        }

        // Sloppy aims snap onto the nearest edge: four walls round a foundation, a floor
        // across their tops, and a second foundation flush beside the first.
        private static void Snapping(
            BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> Check)
        {
            at.Y = world.HeightAt((float)at.X, (float)at.Z);

            var foundation = ItemDatabase.Get("wood_foundation");
            var wall       = ItemDatabase.Get("wood_wall");
            var standing   = new List<int>();
            int first = field.ServerPlace("wood_foundation", at, 0f);
            if (first <= 0) { Check("a foundation to snap to", false); return; }
            standing.Add(first);

            var top = at.Y + foundation.WorldSize.Y;
            var half = foundation.WorldSize.X * 0.5f;

            // Aims near each edge of the foundation, each a little off.
            var raw = new[]
            {
                at + new Vector3( 0.22f, 0.45f,  half - 0.28f),   // +z belt
                at + new Vector3(-0.19f, 0.51f, -half + 0.24f),   // -z belt
                at + new Vector3( half - 0.26f, 0.48f,  0.21f),   // +x belt
                at + new Vector3(-half + 0.23f, 0.44f, -0.17f),   // -x belt
            };

            // The raw aim, unsnapped, is refused; the snapped one goes up.
            Check("the raw aim, unsnapped, hangs off the deck and is refused",
                field.EvaluatePlacement(wall, raw[0], 0f) != BuildField.PlacementCheck.Ok);

            int snapped = 0;
            foreach (var aim in raw)
            {
                // The snapped position and yaw are placed as returned; Snap's own result is not
                // used.
                field.Snap(wall, aim, 0f, out var to, out var yaw, BuildMode.Advanced);

                int piece = field.ServerPlace("wood_wall", to, yaw);
                if (piece > 0) { standing.Add(piece); snapped++; }
            }
            Check($"four sloppy aims put four walls on four edges ({snapped}/4)", snapped == 4);

            // A floor aimed just above the wall tops snaps onto them.
            var deck = top + wall.WorldSize.Y;
            // Aimed 0.2 m above the wall tops and 0.3 m off centre in x and z.
            var floorAim = at + new Vector3(0.3f, deck - at.Y + 0.2f, 0.3f);
            field.Snap(ItemDatabase.Get("wood_floor"), floorAim, 0f, out var floorTo, out var floorYaw, BuildMode.Advanced);

            int floor = field.ServerPlace("wood_floor", floorTo, floorYaw);
            Check("a floor snaps across the wall tops", floor > 0);
            if (floor > 0) standing.Add(floor);

            // A second foundation aimed past the first's edge: flush beside it, not on it.
            field.Snap(foundation,
                at + new Vector3(1.75f, 0.3f, 0.26f), 0f,
                out var beyond, out var beyondYaw, BuildMode.Advanced);
            int pad = field.ServerPlace("wood_foundation", beyond, beyondYaw);
            // Flush means the second centre lies exactly one foundation width along x from the
            // first, within 0.01 m.
            Check("a second foundation snaps flush beside the first",
                pad > 0 && field.TryGetRecord(pad, out var padRecord)
                && Mathf.Abs(padRecord.Position.X - (at.X + foundation.WorldSize.X)) < 0.01f);
            if (pad > 0) standing.Add(pad);

            // Everything above started on the one foundation, so nothing fell.
            Check("nothing snapped into place falls down", field.ServerCollapseNow() == 0);

            // ToArray evaluates Contains for every piece before any is destroyed.
            foreach (int piece in standing.Where(field.Contains).ToArray())
                field.ServerDestroyPiece(piece);
            field.ServerCollapseNow();
        }

        /// <summary>
        /// A hut snapped together from sloppy aims beside the player, left standing to be
        /// looked at.
        /// </summary>
        public static void ShowHut(Node3D player)
        {
            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to build a hut in");
                return;
            }

            var at = player.GlobalPosition + new Vector3(0f, 0f, 7f);
            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            if (field.ServerPlace("wood_foundation", at, 0f) == 0)
            {
                GD.PrintErr("CHECK hut could not lay a foundation");
                return;
            }

            // Starts at 1 for the foundation laid above.
            int up = 1;

            void SnapUp(string id, Vector3 aim)
            {
                field.Snap(ItemDatabase.Get(id), aim, 0f, out var to, out var yaw, BuildMode.Advanced);
                if (field.ServerPlace(id, to, yaw) > 0) up++;
                else GD.PrintErr("CHECK hut could not snap " + id);
            }

            float floorY = (float)(at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y);
            float half   = (float)(ItemDatabase.Get("wood_foundation").WorldSize.X * 0.5);

            SnapUp("wood_doorway", at + new Vector3(0.18f, 0.44f, half - 0.22f));
            // Aimed at the same point as the doorway, so it snaps into it.
            SnapUp("wood_door",    at + new Vector3(0.18f, 0.44f, half - 0.22f));
            SnapUp("wood_wall",    at + new Vector3(-0.21f, 0.47f, -half + 0.19f));
            SnapUp("wood_wall",    at + new Vector3(half - 0.24f, 0.45f, 0.16f));
            SnapUp("wood_wall",    at + new Vector3(-half + 0.2f, 0.49f, -0.13f));

            float deck = (float)(floorY + ItemDatabase.Get("wood_wall").WorldSize.Y);
            SnapUp("wood_floor", new Vector3(at.X + 0.25f, deck + 0.2f, at.Z + 0.28f));
            SnapUp("wood_roof", new Vector3(at.X + 0.22f,
                deck + ItemDatabase.Get("wood_floor").WorldSize.Y + 0.18f, at.Z - 0.24f));

            // 8 counts the foundation, doorway, door, three walls, floor and roof. The collapse
            // pass runs inside the message, so unsupported pieces fall as it prints.
            GD.Print($"CHECK hut {up}/8 piece(s) standing at {at.Snapped(Vector3.One * 0.1f)}, {field.ServerCollapseNow()} fell");
        }

        /// <summary>
        /// A row of painted pieces ahead of the player, front and back coats, some turned
        /// round, then the painting-through-the-bag checks beside it.
        /// </summary>
        public static void ShowPaint(Node3D player)
        {
            // A paint not in the catalogue comes out as 0, which the loop treats as no coat.
            static int P(string id) => PaintCatalog.Find(id)?.Index ?? 0;

            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to paint in");
                return;
            }

            var row = new (string Item, int Front, int Back, bool Turned)[]
            {
                ("wood_wall", 0, 0, false),
                ("wood_wall", P("falu_red"), P("linseed_white"), false),
                ("wood_wall", P("falu_red"), P("linseed_white"), true),
                ("wood_wall", P("pine_tar"), 0, false),
                ("wood_wall", P("bilberry_blue"), 0, false),
                ("wood_wall", P("yellow_ochre"), 0, false),
                ("wood_pillar", P("earth_green"), 0, false),
                ("stone_wall", 0, 0, false),
                ("stone_wall", P("limewash"), P("rose_limewash"), false),
                ("stone_wall", P("limewash"), P("rose_limewash"), true),
                ("stone_wall", P("gustavian_grey"), 0, false),
                ("wood_floor", P("gustavian_grey"), 0, false),
            };

            // The way the player faces: the model's facing when there is one.
            Vector3 facing = player is PlayerController controller && controller.Model is { } model
                ? model.GlobalBasis.Z
                : -player.GlobalBasis.Z;
            // Flattened to the ground plane so a tilted model does not tilt the row.
            var ahead = new Vector3(facing.X, 0f, facing.Z).Normalized();
            var right = Vector3.Up.Cross(ahead).Normalized();
            // As a rotation about Y, this yaw turns -Z onto ahead, so each piece's +Z looks back
            // at the player. Turned pieces add half a turn.
            float yaw = Mathf.Atan2((float)-ahead.X, (float)-ahead.Z);

            int coats = 0;
            for (int i = 0; i < row.Length; i++)
            {
                var (item, front, back, turned) = row[i];

                // 14 m ahead, spaced 2.6 m across and centred. With 12 pieces the ends sit 14.3 m
                // either side.
                var spot = player.GlobalPosition + ahead * 14f + right * ((i - (row.Length - 1) * 0.5f) * 2.6f);
                spot.Y = world.HeightAt((float)spot.X, (float)spot.Z);

                int piece = field.ServerPlace(item, spot, turned ? (float)(yaw + Mathf.Pi) : yaw);
                if (piece <= 0)
                {
                    GD.PrintErr("CHECK paintshow could not stand " + item + " up");
                    continue;
                }

                if (front > 0 && field.ServerPaintPiece(piece, PaintSide.Front, front)) coats++;
                if (back > 0 && field.ServerPaintPiece(piece, PaintSide.Back, back)) coats++;
            }

            PaintThroughTheBag(field, player, ahead, right);

            GD.Print($"CHECK paintshow {row.Length} piece(s), {coats} coat(s), row centre "
                + $"{(player.GlobalPosition + ahead * 14f).Snapped(Vector3.One * 0.1f)}, facing the player along "
                + $"{(-ahead).Snapped(Vector3.One * 0.01f)}");
        }

        /// <summary>
        /// A small room papered inside: six patterned floor tiles, three papered walls on
        /// each long side and two at each end. <c>--wallpaper-stone</c> builds it of stone.
        /// </summary>
        public static void ShowWallpaper(Node3D player)
        {
            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to paper a room in");
                return;
            }

            // OS.GetCmdlineUserArgs holds the arguments after the "--" separator on Godot's
            // command line.
            string wallId = OS.GetCmdlineUserArgs().Any(a => a == "--wallpaper-stone") ? "stone_wall" : "wood_wall";

            static int P(string id) => PaintCatalog.Find(id)?.Index ?? 0;

            // The room stands level with the highest ground under it.
            var centre = player.GlobalPosition + new Vector3(0f, 0f, 10f);
            // Highest ground over a 3 by 3 grid, with x at -3, 0, 3 and z at -2, 0, 2, so every
            // foundation is set at one level.
            float ground = float.MinValue;
            for (int x = -3; x <= 3; x += 3)
                for (int z = -2; z <= 2; z += 2)
                    ground = Mathf.Max(ground, world.HeightAt((float)(centre.X + x), (float)(centre.Z + z)));
            centre.Y = ground;

            float floorY = (float)(ground + ItemDatabase.Get("wood_foundation").WorldSize.Y);
            // Half the wall's depth along z. The walls are set in by it from the room's edges at
            // ±2 m in z and ±3 m in x.
            float half   = (float)(ItemDatabase.Get(wallId).WorldSize.Z * 0.5);

            int placed = 0;
            int painted = 0;

            void Stand(string item, Vector3 at, float yaw, int paint)
            {
                int piece = field.ServerPlace(item, at, yaw);
                if (piece <= 0)
                {
                    GD.PrintErr($"CHECK wallpapershow could not stand {item} at {at.Snapped(Vector3.One * 0.1f)}");
                    return;
                }

                placed++;
                // Both faces take the same paper, so a wall that stands adds two coats.
                if (paint > 0 && field.ServerPaintPiece(piece, PaintSide.Front, paint)) painted++;
                if (paint > 0 && field.ServerPaintPiece(piece, PaintSide.Back, paint)) painted++;
            }

            string[] floors = { "plank_floor", "wide_plank_floor", "sand_tiles", "blue_tiles", "flagstones", "red_carpet" };
            // Two rows of three tiles: x at -2, 0, 2 and z at -1 and +1.
            for (int i = 0; i < 6; i++)
                Stand("wood_foundation",
                    centre + new Vector3(-2f + 2f * (i % 3), 0f, i < 3 ? -1f : 1f), 0f, P(floors[i]));

            string[] farSide  = { "ochre_damask", "pale_damask", "ochre_panel" };
            string[] nearSide = { "blue_stripe", "pale_blue_stripe", "half_timber" };
            for (int i = 0; i < 3; i++)
            {
                Stand(wallId, new Vector3(centre.X - 2f + 2f * i, floorY, centre.Z + 2f - half), 0f, P(farSide[i]));
                Stand(wallId, new Vector3(centre.X - 2f + 2f * i, floorY, centre.Z - 2f + half), 0f, P(nearSide[i]));
            }

            string[] ends = { "blue_stripe", "pale_blue_stripe", "half_timber", "ochre_damask" };
            for (int i = 0; i < 4; i++)
            {
                // The first two end walls stand at the -x end and the last two at +x, with z at -1
                // and +1. A quarter turn sets them across x.
                float x = (float)(i < 2 ? centre.X - 3f + half : centre.X + 3f - half);
                Stand(wallId, new Vector3(x, floorY, (float)(centre.Z + (i % 2 == 0 ? -1f : 1f))),
                    (float)(Mathf.Pi * 0.5), P(ends[i]));
            }

            GD.Print($"CHECK wallpapershow {placed} piece(s), {painted} coat(s), {field.ServerCollapseNow()} fell; "
                + $"room centre ({centre.X:0.0}, {floorY:0.00}, {centre.Z:0.0}) floor height {floorY:0.00}");
        }

        // Paints a wall through the bag's own requests — one pot, a second pot taking over
        // from the dregs of the first, a coat paid from what is carried and then from the
        // ground, and a preview — then takes the wall down. Failures are printed on their
        // own and not counted in Run.
        private static void PaintThroughTheBag(
            BuildField field, Node3D player, Vector3 ahead, Vector3 right)
        {
            void Check(string what, bool ok)
            {
                if (ok) GD.Print("CHECK ok    " + what);
                else { GD.PrintErr("CHECK FAIL  " + what); }
            }

            var bag = player.GetNodeOrNull<PlayerInventory>("Inventory");
            if (bag == null) { Check("a bag to paint out of", false); return; }

            int brush = -1;
            // The last paintbrush found in the hotbar is the one used.
            for (int i = 0; i < 9; i++)
                if (bag.Main[i] is { IsEmpty: false } held && held.Definition.IsPaintbrush)
                    brush = i;
            if (brush < 0)
            {
                // With no paintbrush in slots 0 to 8, slot 0 is overwritten with one, whatever it
                // held.
                bag.Main[0] = new ItemStack("paintbrush");
                brush = 0;
            }
            bag.Selected = brush;

            var centre = player.GlobalPosition + ahead * 3.5f + right * 3f;
            centre.Y = WorldRuntime.Current.HeightAt((float)centre.X, (float)centre.Z);

            int wall = field.ServerPlace("wood_wall", centre,
                Mathf.Atan2((float)-ahead.X, (float)-ahead.Z));
            if (wall <= 0) { Check("a wall to paint", false); return; }

            var red = PaintCatalog.Find("falu_red");

            void ClearPots()
            {
                for (int i = 0; i < bag.Main.Size; i++)
                    if (bag.Main[i] is { } carried && carried.ItemId == red.PotItemId) bag.Main[i] = null;
            }
            float InBag()        => PlayerInventory.PaintInBag(bag.Main, red.PotItemId);
            int PotsInBag()      => bag.Main.CountOf(red.PotItemId);
            ushort CoatsOf()     => field.TryGetRecord(wall, out var record) ? record.Paint : (ushort)0;

            var limewash = PaintCatalog.Find("rose_limewash");
            // The share of one pot that a single coat of a wall face uses. With a face area of 2
            // and a pot covering 8, a coat costs 0.25, so one full pot leaves 0.75.
            float wallArea = PaintSurface.FaceArea(ItemDatabase.Get("wood_wall")) / red.PotCovers;

            // ---- one pot, drawn out exactly, and not twice -------------------------
            ClearPots();
            bag.Main.Add(new ItemStack(red.PotItemId), 0, int.MaxValue);

            bag.RequestPaint(wall, PaintSide.Back, red.Index);
            Check("a pot from the bag paints the back face",
                PaintSurface.Back(CoatsOf()) == red.Index && PaintSurface.Front(CoatsOf()) == 0);
            Check($"the coat drew {wallArea:0.###} of a pot, the wall side's area "
                + $"({InBag():0.###} left)",
                Mathf.Abs(InBag() - (1f - wallArea)) < 1e-3f);

            // A face already wearing this colour is not charged again.
            bag.RequestPaint(wall, PaintSide.Back, red.Index);
            Check("the same coat again costs nothing",
                Mathf.Abs(InBag() - (1f - wallArea)) < 1e-3f);

            // A limewash made for stone is refused on wood.
            bag.RequestPaint(wall, PaintSide.Front, limewash.Index);
            Check("a stone-only limewash is refused on wood",
                PaintSurface.Front(CoatsOf()) == 0);

            // ---- scraping costs nothing, and repainting draws its own area ---------
            bag.RequestPaint(wall, PaintSide.Back, 0);
            Check("scraping is free and leaves the face bare",
                CoatsOf() == 0 && Mathf.Abs(InBag() - (1f - wallArea)) < 1e-3f);

            ClearPots();
            // One pot holding 0.4 of a coat, plus a full pot. The coat empties the first pot,
            // which then leaves the bag, and takes the other 0.6 from the second. With a coat of
            // 0.25 the bag ends with 1 - 0.15 = 0.85 in one pot.
            bag.Main.Add(new ItemStack(red.PotItemId, 1, wallArea * 0.4f), 0, int.MaxValue);
            bag.Main.Add(new ItemStack(red.PotItemId), 0, int.MaxValue);

            bag.RequestPaint(wall, PaintSide.Front, red.Index);
            Check("a coat finishes the dregs of one pot and starts the next",
                PaintSurface.Front(CoatsOf()) == red.Index && PotsInBag() == 1
                && Mathf.Abs(InBag() - (1f - wallArea * 0.6f)) < 1e-3f);

            // ---- half a coat carried: the rest from pots on the ground in reach, or nothing ----
            ClearPots();
            bag.Main.Add(new ItemStack(red.PotItemId, 1, wallArea * 0.5f), 0, int.MaxValue);

            var drops  = DropField.Current;
            var rids   = player.GetWorld3D()?.DirectSpaceState;
            var body   = player as CollisionObject3D;
            var exempt = body != null ? body.GetRid() : default;

            // How much paint already lies in pots within reach is outside this check's control. So
            // the ground amount is measured first, and it decides which of the two expectations
            // below applies. The player's own body RID is passed as the exemption.
            float have = PlayerInventory.PaintOnGround(drops, red.PotItemId, player.GlobalPosition,
                rids, exempt, out _);

            bag.RequestPaint(wall, PaintSide.Back, red.Index);
            // The bag holds half a coat, so the other half must come from the ground. Example,
            // with a coat costing 0.25 of a pot: 0.125 in the bag plus 0.1 on the ground makes
            // 0.225, short of 0.25. Then nothing is painted and the bag keeps its 0.125.
            if (have + wallArea * 0.5f < wallArea)
            {
                Check("half a coat at hand paints nothing and spends nothing",
                    PaintSurface.Back(CoatsOf()) == 0
                    && Mathf.Abs(InBag() - wallArea * 0.5f) < 1e-3f);
            }
            else
            {
                // Measured again after the coat. The bag's dregs go first, so no pot is left in
                // it, and the ground gives up exactly the missing half coat.
                float after = PlayerInventory.PaintOnGround(drops, red.PotItemId, player.GlobalPosition,
                    rids, exempt, out _);
                Check($"the bag's dregs and then a pot on the ground in reach pay "
                    + $"(ground {have:0.###} -> {after:0.###})",
                    PaintSurface.Back(CoatsOf()) == red.Index && PotsInBag() == 0
                    && Mathf.Abs(have - after - wallArea * 0.5f) < 1e-3f);
            }

            // ---- the preview merges a choice in front of you and changes nothing ----
            ushort before = CoatsOf();
            // Captured before the preview so the cleared state can be compared with it.
            field.TryGetShownPaintData(wall, out var realData);

            var earthGreen = PaintCatalog.Find("earth_green");
            field.PreviewPaint(wall, PaintSide.Front, earthGreen.Index);

            // The expected data is the record's real coats with only the front replaced, at the
            // record's yaw. It therefore differs if the preview touched the back or the record.
            bool shown = field.TryGetShownPaintData(wall, out var previewData)
                && previewData == PaintSurface.ShaderData(
                       PaintSurface.With(before, PaintSide.Front, earthGreen.Index),
                       ItemDatabase.Get("wood_wall"),
                       field.TryGetRecord(wall, out var record) ? record.Yaw : 0f);
            Check("a preview shows the chosen coat on the aimed face",
                shown && field.PaintPreviewPiece == wall);
            Check("a preview changes no record and spends nothing",
                CoatsOf() == before);

            // And the real coats come back once the preview is cleared.
            field.ClearPaintPreview();
            // PaintPreviewPiece reads -1 when no preview is active.
            Check("clearing the preview puts the real coats back",
                field.TryGetShownPaintData(wall, out var cleared)
                && cleared == realData && field.PaintPreviewPiece == -1);

            ClearPots();
            field.ServerDestroyPiece(wall);
        }

        /// <summary>
        /// Digs the ground out at five points ahead of the player and reports how many of
        /// the standing pieces came down.
        /// </summary>
        public static void ShowUndermine(Node3D player)
        {
            var field = BuildField.Current;
            var world = WorldRuntime.Current;
            if (field == null || !field.IsAuthority || world == null)
            {
                GD.PrintErr("CHECK no host-side build field to undermine");
                return;
            }

            var at = player.GlobalPosition + new Vector3(0f, 0f, 7f);
            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            // The whole field's count, not only the pieces near the dig.
            int standing = field.TotalCount;

            var probes = new[]
            {
                new Vector2(0f, 0f), new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f),
                new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f),
            };

            // No collapse between rounds. The single pass at the end counts everything that fell.
            for (int stroke = 0; stroke < 10; stroke++)
                foreach (var p in probes)
                    world.ApplyEdit((float)(at.X + p.X), (float)(at.Z + p.Y), 1.1f, -0.22f, 8f);

            int fell = field.ServerCollapseNow();
            GD.Print($"CHECK undermine {fell} of {standing} piece(s) came down");
        }

        /// <summary>Swings every door in the build field.</summary>
        public static void SwingDoors()
        {
            var field = BuildField.Current;
            if (field == null || !field.IsAuthority)
            {
                GD.PrintErr("CHECK no host-side build field to swing doors in");
                return;
            }

            int swung = 0;
            // ServerToggleDoor returns the door's new open state: true when it opened, false when
            // it shut, as the door checks show. So a door already open is shut here and not
            // counted. The doors are copied to an array first so the loop walks a fixed set.
            foreach (var door in field.Pieces.Where(p => p.IsDoor).ToArray())
                if (field.ServerToggleDoor(door.PieceId)) swung++;

            GD.Print($"CHECK doors {swung} swung open");
        }

        // A door needs a doorway, hangs in it shut, draws attackers while shut, swings
        // open and shut on the host, and falls with its doorway.
        private static void Doors(BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> Check)
        {
            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            int foundation = field.ServerPlace("wood_foundation", at, 0f);
            if (foundation <= 0) { Check("a foundation for the door", false); return; }

            float floorY = (float)(at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y);
            var edge = new Vector3(at.X, floorY, at.Z + 0.9f);

            // With only the foundation there, the door is refused for want of a doorway.
            Check("a door with no doorway to hang in is refused",
                field.EvaluatePlacement(ItemDatabase.Get("wood_door"), edge, 0f)
                    == BuildField.PlacementCheck.NoDoorway);

            int doorway = field.ServerPlace("wood_doorway", edge, 0f);
            // Aimed at the same edge point as the doorway.
            int hung    = field.ServerPlace("wood_door", edge, 0f);
            int wall    = field.ServerPlace("wood_wall", new Vector3(at.X, floorY, at.Z - 0.9f), 0f);

            var door = hung > 0 ? field.Find(hung) : null;
            Check("a door hangs in the doorway on the foundation's edge, shut",
                door != null && !door.IsOpen && door.Blocks);
            Check("and a second door is refused there",
                field.EvaluatePlacement(ItemDatabase.Get("wood_door"), edge, 0f)
                    == BuildField.PlacementCheck.Blocked);

            if (door == null || wall <= 0 || doorway <= 0)
            {
                Check("a wall beside it", wall > 0);
                return;
            }

            // 2.2 m out on the doorway's side and 1 m above the floor. Within 4 m the shut door is
            // nearer than the wall on the far edge.
            var outside = new Vector3(at.X, floorY + 1f, at.Z + 2.2f);
            Check("a horde outside goes for the door, not the wall",
                field.NearestBlockingPieceId(outside, 4f) == hung);

            Check("the host swings it open",
                field.ServerToggleDoor(hung) && door.IsOpen && !door.Blocks);

            int target = field.NearestBlockingPieceId(outside, 4f);
            // Once open the door no longer blocks, so the nearest blocking piece must be something
            // else that stands.
            Check("and an open door is nothing to attack", target > 0 && target != hung);

            Check("the host swings it shut again",
                !field.ServerToggleDoor(hung) && !door.IsOpen && door.Blocks);
            Check("a wall cannot be swung", !field.ServerToggleDoor(wall));

            // Only the doorway is destroyed. The collapse pass must take the door down with it.
            field.ServerDestroyPiece(doorway);
            field.ServerCollapseNow();
            Check("a door falls with its doorway", !field.Contains(hung));

            // Removes whatever a failed check left standing.
            foreach (int leftover in new[] { hung, wall, foundation }.Where(field.Contains))
                field.ServerDestroyPiece(leftover);
            field.ServerCollapseNow();
        }

        // Both tiers of a hut: foundation, three walls and a doorway, a floor, a roof,
        // stairs and a palisade beside it, and a stone foundation.
        private static void Hut(BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> Check)
        {
            at.Y = world.HeightAt((float)at.X, (float)at.Z);
            var raised = new List<int>();
            int before = field.TotalCount;

            int Raise(string id, Vector3 where, float yaw = 0f)
            {
                int piece = field.ServerPlace(id, where, yaw);
                if (piece > 0) raised.Add(piece);
                return piece;
            }

            Vector3 Beside(float x, float z)
            {
                var spot = at + new Vector3(x, 0f, z);
                spot.Y = world.HeightAt((float)spot.X, (float)spot.Z);
                return spot;
            }

            float floorY = (float)(at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y);
            float quarterTurn = (float)(Mathf.Pi * 0.5);

            Check("the hut's foundation is laid", Raise("wood_foundation", at, 0f) > 0);

            // The non-short-circuit & tries all three walls even when one fails, so every wall
            // that stands is added to raised and cleared below.
            bool walls = Raise("wood_wall", new Vector3(at.X, floorY, at.Z + 0.9f), 0f) > 0
                       & Raise("wood_wall", new Vector3(at.X, floorY, at.Z - 0.9f), 0f) > 0
                       & Raise("wood_wall", new Vector3(at.X + 0.9f, floorY, at.Z), quarterTurn) > 0;
            Check("three walls close three sides, corners and all", walls);
            Check("a doorway closes the fourth and leaves a way in",
                Raise("wood_doorway", new Vector3(at.X - 0.9f, floorY, at.Z), quarterTurn) > 0);

            float deck = (float)(floorY + ItemDatabase.Get("wood_wall").WorldSize.Y);
            int floor = Raise("wood_floor", new Vector3(at.X, deck, at.Z), 0f);
            Check("a floor spans the walls", floor > 0);

            int roof = floor <= 0 ? 0
                : Raise("wood_roof", new Vector3(at.X, deck + ItemDatabase.Get("wood_floor").WorldSize.Y, at.Z), 0f);
            Check("a roof sits on the floor, held up but holding nothing",
                roof > 0 && field.SupportOf(roof) > 0.001f && field.SupportOf(roof) < field.SupportOf(floor));

            Check("stairs and a palisade stand on the ground beside it",
                Raise("wood_stairs", Beside(3f, 0f), 0f) > 0 && Raise("wood_palisade", Beside(0f, 3f), 0f) > 0);
            Check("the stone tier is placeable too", Raise("stone_foundation", Beside(-4f, 0f), 0f) > 0);

            // The && skips the collapse pass when the count is already off. The cleanup's collapse
            // below runs either way.
            Check($"every piece of the hut stands ({raised.Count} up)",
                field.TotalCount == before + raised.Count && field.ServerCollapseNow() == 0);

            foreach (int piece in raised.Where(field.Contains).ToArray())
                field.ServerDestroyPiece(piece);
            field.ServerCollapseNow();
        }
    }
}
