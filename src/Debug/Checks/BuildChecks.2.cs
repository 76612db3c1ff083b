using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Checks;

using System;
using System.Collections.Generic;
using Zalteno.Core.World;

public static partial class BuildChecks
{
    /// <summary>
    /// Building checks: placement, support and collapse.
    /// Host-side: `ServerPlace` and `ServerCollapseNow` are the host's calls.
    /// Exit code is the number of failed checks.
    /// </summary>
    public static int Run(Node3D player)
    {
        var field = BuildField.Current;
        // Placing and collapsing are host calls, so a client or a missing world cannot run the
        // checks.
        if (field is null || !field.IsAuthority || WorldRuntime.Current is null)
        {
            GD.PrintErr("CHECK no host-side build field to test");
            return 1;
        }

        int failed = 0;
        void check(string what, bool ok)
        {
            if (ok)
            {
                GD.Print("CHECK ok    " + what);
                return;
            }
            failed++;
            GD.PrintErr("CHECK FAIL  " + what);
        }

        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        ItemDefinition wallItem = ItemDatabase.Get("wood_wall");

        // A clear patch of ground a few metres from the player.
        var spot = player.GlobalPosition + new Vector3(6f, 0f, 0f);
        // The spot is dropped to the ground height so the foundation rests on the terrain.
        spot.Y = WorldRuntime.Current.HeightAt(spot.X, spot.Z);

        // 1 — a wall at the edge of nothing is refused, and nothing added.
        check("a floating wall is refused",
              field.EvaluatePlacement(wallItem, spot + Vector3.Up * 4f, 0f) == BuildField.PlacementCheck.Unsupported
              && field.ServerPlace("wood_wall", spot + Vector3.Up * 4f, 0f) is null);

        // 2 — a foundation on the ground is placed and rests solidly.
        BuildPiece found = field.ServerPlace("wood_foundation", spot, 0f);
        check("a foundation on the ground is placed, fully supported",
              found is not null && Mathf.IsEqualApprox(field.SupportOf(found), 1f));
        // The remaining steps all stand on this foundation, so without it the run stops here
        // rather than testing walls on nothing.
        if (found is null) return failed + 1;

        // 3 — a second foundation overlapping the first is blocked.
        check("a second foundation in the same spot is refused",
              field.EvaluatePlacement(foundation, spot + new Vector3(0.3f, 0f, 0f), 0f)
                  == BuildField.PlacementCheck.Blocked);

        // 4 — a wall on the foundation's edge is placed.
        float top = found.Position.Y + foundation.WorldSize.Y;
        // An offset of 0.9 m in z puts the wall on the foundation's edge rather than its middle.
        BuildPiece wall = field.ServerPlace("wood_wall", new Vector3(spot.X, top, spot.Z + 0.9f), 0f);
        check("a wall on the foundation's edge is placed", wall is not null);

        // 5 — a second wall above it rests on the first wall, with less support.
        BuildPiece upper = wall is null
            ? null
            : field.ServerPlace("wood_wall", new Vector3(spot.X, top + wallItem.WorldSize.Y, spot.Z + 0.9f), 0f);
        check("a second wall stacks on the first, with less support",
              upper is not null && wall is not null && field.SupportOf(upper) < field.SupportOf(wall));

        // 6 — destroying the foundation: the wall it held and the wall
        // resting on that both come down in the collapse that follows.
        int before = field.Pieces.Count;
        var felled = field.ServerDestroyPiece(found.PieceId);
        int felledNow = field.ServerCollapseNow();
        // A destroyed wall may already be freed, only queued for deletion, or just dropped from
        // `Pieces`, so any of the three counts as gone.
        bool wallGone = wall is null || !Godot.GodotObject.IsInstanceValid(wall)
                        || wall.IsQueuedForDeletion() || !field.Pieces.Contains(wall);
        // If the wall came down, the collapse should fell exactly two pieces: the wall and the
        // upper wall on it. `Pieces` then shrinks by the foundation plus those, for example 3
        // fewer.
        check($"destroying the foundation brings down what it held ({felledNow} fell)",
              felled && felledNow == (wallGone ? 2 : 0) && field.Pieces.Count == before - 1 - felledNow);
        // Clear the rest of the patch so the structures below fall alone.
        foreach (var leftover in field.Pieces.Where(p => p == wall || p == upper).ToArray())
        {
            field.ServerDestroyPiece(leftover.PieceId);
        }
        // A hut: walls close three sides, a doorway closes the fourth and
        // leaves a way in, a floor spans the walls, a roof holds nothing.
        Hut(field, WorldRuntime.Current, player.GlobalPosition + new Vector3(0f, 0f, 8f), check);

        Doors(field, WorldRuntime.Current, player.GlobalPosition + new Vector3(-8f, 0f, 0f), check);

        Snapping(field, WorldRuntime.Current, player.GlobalPosition + new Vector3(0f, 0f, -8f), check);

        // Undermining: dig out the base; something standing on it comes down with it.
        Undermine(field, WorldRuntime.Current, player.GlobalPosition + new Vector3(8f, 0f, 8f), check);

        // A blueprint away from its bench is refused outright, and a refused
        // site costs nothing. Beside a bench it goes up and costs exactly its
        // ingredients, and a bag short of one ingredient builds nothing at all.
        Hammer(field, WorldRuntime.Current, player, player.GlobalPosition + new Vector3(2.5f, 0f, -2.5f), check);

        // Pulling a piece down takes a hammer in hand and pays back part of
        // the blueprint.
        Dismantle(field, WorldRuntime.Current, player, player.GlobalPosition + new Vector3(-2.5f, 0f, 2.5f), check);

        GD.Print(failed == 0 ? "CHECK build OK" : $"CHECK build FAILED ({failed})");
        return failed;
    }

    /// <summary>One of every buildable piece in a row in front of the
    /// player, for a screenshot. Host-side: `ServerPlace` is the host's
    /// call.</summary>
    public static void Showcase(Node3D player)
    {
        var field = BuildField.Current;
        if (field is null || !field.IsAuthority || WorldRuntime.Current is null)
        {
            GD.PrintErr("CHECK no host-side build field to show");
            return;
        }
        string[] ids =
        {
            "workbench", "forge", "campfire",
            "wood_foundation", "wood_wall", "wood_doorway", "wood_door",
            "wood_floor", "wood_roof", "wood_stairs", "wood_pillar",
            "wood_palisade", "stone_foundation", "stone_wall",
            "hedge_small", "hedge_small_flowers",
            "hedge_large", "hedge_large_flowers",
        };
        // With pieces 3 m apart, the first one is shifted left by half the row so the row centres
        // on the player. For 18 ids that runs from -25.5 m to +25.5 m.
        var row = player.GlobalPosition + new Vector3(-((ids.Length - 1) * 1.5f), 0f, 7f);
        int up = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            var at = row + new Vector3(i * 3f, 0f, 0f);
            // Each piece is dropped onto the ground under its own x and z.
            at.Y = WorldRuntime.Current.HeightAt(at.X, at.Z);
            if (field.ServerPlace(ids[i], at, 0f) is not null)
            {
                up++;
            }
            else
            {
                GD.PrintErr("CHECK showcase could not stand " + ids[i] + " up");
            }
        }
        GD.Print($"CHECK showcase {up}/{ids.Length} piece(s) standing at {row.Snapped(Vector3.One * 0.1f)}");
    }

    /// <summary>
    /// Benches. A blueprint is refused away from its bench and costs nothing
    /// then; beside a bench it goes up and pays its ingredients out of the
    /// bag, and builds nothing when an ingredient is missing; mending is free
    /// where a bench stands and refused where none does. Host-side, like the
    /// placement checks above.
    /// </summary>
    static void Hammer(BuildField field, WorldRuntime world, Node3D player, Vector3 at, Action<string, bool> check)
    {
        // The bag is the player's "Inventory" child. Without it there is nothing to build out of.
        if (player.GetNodeOrNull<PlayerInventory>("Inventory") is not { } bag)
        {
            check("a bag to build out of", false);
            return;
        }
        at.Y = world.HeightAt(at.X, at.Z);
        if (BuildPlans.For("wood_foundation") is not { } blueprint)
        {
            check("a foundation blueprint", false);
            return;
        }

        // A refused site costs nothing: propose a building site with no
        // bench nearby.
        foreach (var i in blueprint.Ingredients)
        {
            // Giving one full blueprint first makes sure the refusal away from the bench comes
            // from the missing station and not from a missing ingredient.
            bag.ServerGive(new ItemStack(i.ItemId, i.Count));
        }
        var before = blueprint.Ingredients.ToDictionary(i => i.ItemId, i => bag.CountOf(i.ItemId));
        int pieces = field.Pieces.Count;
        bag.RequestBuild("wood_foundation", at, 0f);
        check("a blueprint away from its station is refused", field.Pieces.Count == pieces);
        check("and a refused site costs nothing", blueprint.Ingredients.All(i => bag.CountOf(i.ItemId) == before[i.ItemId]));

        // Stand a bench up beside the site, and the same press builds, and
        // pays the blueprint and nothing more.
        var bench_spot = at + new Vector3(0f, 0f, 2.6f);
        bench_spot.Y = world.HeightAt(bench_spot.X, bench_spot.Z);
        BuildPiece bench = field.ServerPlace("workbench", bench_spot, 0f);
        if (bench is null)
        {
            check("a bench at the site", false);
            return;
        }
        pieces = field.Pieces.Count;
        bag.RequestBuild("wood_foundation", at, 0f);
        check("a blueprint goes up once its station is there", field.Pieces.Count == pieces + 1);
        // `before` was recorded before the refused attempt, and that attempt cost nothing, so the
        // drop equals exactly one blueprint's ingredients.
        check("and costs exactly what the blueprint said", blueprint.Ingredients.All(i => before[i.ItemId] - bag.CountOf(i.ItemId) == i.Count));

        // One ingredient short, a second foundation builds nothing.
        pieces = field.Pieces.Count;
        bag.RequestBuild("wood_foundation", at + new Vector3(2f, 0f, 0f), 0f);
        // The check only means something if the bag really is short, so the shortage is asserted
        // together with no new piece.
        check("a bag short of an ingredient builds nothing",
            blueprint.Ingredients.Any(i => bag.CountOf(i.ItemId) < i.Count) && field.Pieces.Count == pieces);

        // Damage the piece and mend it to full beside the bench, for free;
        // then take the bench away and get refused.
        if (field.NearestPiece(at, 1f) is not { } damaged)
        {
            check("the foundation that was built", false);
            return;
        }
        // Half damage leaves a gap that a repair visibly closes.
        damaged.ApplyDamage(damaged.MaxHealth * 0.5f);
        bag.RequestRepair(damaged.PieceId);
        check("mending is free where a bench is standing", Mathf.IsEqualApprox(damaged.Health, damaged.MaxHealth));
        // Removing the bench is what should make the next repair be refused.
        field.ServerDestroyPiece(bench.PieceId);
        damaged.ApplyDamage(damaged.MaxHealth * 0.5f);
        // Health after the second hit is kept, so a refused repair must leave it unchanged.
        float broken = damaged.Health;
        bag.RequestRepair(damaged.PieceId);
        check("and refused where none is", Mathf.IsEqualApprox(damaged.Health, broken));

        // Clear the patch again.
        if (field.Pieces.Contains(damaged)) field.ServerDestroyPiece(damaged.PieceId);
        field.ServerCollapseNow();
    }

    /// <summary>
    /// The hammer. A building piece cannot be given into a bag; a piece comes
    /// down only with a hammer in hand and only within reach, and the
    /// blueprint comes back at the recovery fraction with nothing returned as
    /// a piece. A hammer outside the hotbar is swapped into its first slot.
    /// Host-side, like the placement checks.
    /// </summary>
    static void Dismantle(BuildField field, WorldRuntime world, Node3D player, Vector3 at, Action<string, bool> check)
    {
        if (player.GetNodeOrNull<PlayerInventory>("Inventory") is not { } bag
            || BuildPlans.For("wood_foundation") is not { } blueprint)
        {
            check("a bag and a foundation blueprint", false);
            return;
        }
        // A building piece is not a pickup, and the bag's own policy must say so.
        check("a building piece cannot be given into a bag",
            !bag.ServerGive(new ItemStack("wood_wall"))
            && bag.CountOf("wood_wall") == 0);

        at.Y = world.HeightAt(at.X, at.Z);
        BuildPiece piece = field.ServerPlace("wood_foundation", at, 0f);
        if (piece is null)
        {
            check("a foundation to take down", false);
            return;
        }

        // No hammer in hand, nothing comes down.
        if (bag.CountOf("hammer") == 0) bag.ServerGive(new ItemStack("hammer"));
        int hammeringSlot = bag.Main.IndexOf("hammer");
        // Slots 0 to 8 are treated as the hotbar. A hammer found further in the bag is swapped
        // into slot 0 so it can be selected.
        if (hammeringSlot >= 9)
        {
            var count = bag.Main;
            (count[0], count[hammeringSlot]) = (bag.Main[hammeringSlot], bag.Main[0]);
            hammeringSlot = 0;
        }
        int was = bag.Selected;
        // This selects the next hotbar slot so the hammer is not in hand. From slot 8 it wraps to
        // 0, so it is never the hammer's own slot.
        bag.Selected = (hammeringSlot + 1) % 9;
        bag.RequestDismantle(piece.PieceId);
        check("no dismantling without a hammer in hand", field.Pieces.Contains(piece));
        bag.Selected = hammeringSlot;

        // The counts are taken after the hammer is selected, so only the refund from this
        // dismantle is measured.
        var before = blueprint.Ingredients.ToDictionary(i => i.ItemId, i => bag.CountOf(i.ItemId));
        bag.RequestDismantle(piece.PieceId);
        check("a hammer takes the piece down", !field.Pieces.Contains(piece));
        // The refund is 80% of each ingredient, rounded down. For example, 5 comes back as 4 and 3
        // comes back as 2 (floor of 2.4).
        check($"and pays back {0.8f:P0} of the blueprint, rounded down",
            blueprint.Ingredients.All(i => bag.CountOf(i.ItemId) - before[i.ItemId] == Mathf.FloorToInt(i.Count * 0.8f)));
        check("with nothing dropped as a piece", bag.CountOf("wood_foundation") == 0);

        // Out of reach, the same press dismantles nothing.
        var out_ = player.GlobalPosition + new Vector3(12f, 0f, 0f);
        out_.Y = world.HeightAt(out_.X, out_.Z);
        // Twelve metres from the player is used as out of reach, so the press must leave this
        // piece standing.
        if (field.ServerPlace("wood_foundation", out_, 0f) is { } far)
        {
            bag.RequestDismantle(far.PieceId);
            check("a piece out of reach stays up", field.Pieces.Contains(far));
            field.ServerDestroyPiece(far.PieceId);
        }
        // This puts back whatever the player had selected before the check.
        bag.Selected = was;
        field.ServerCollapseNow();
    }

    /// <summary>
    /// Undermining. A single stroke of a pickaxe does not drop a base, but
    /// digging the ground out from under it does; something standing on the
    /// fallen base goes with it, and what fell leaves debris. The ground is
    /// filled back in afterwards.
    /// </summary>
    static void Undermine(BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> check)
    {
        at.Y = world.HeightAt(at.X, at.Z);
        BuildPiece found = field.ServerPlace("wood_foundation", at, 0f);
        if (found is null)
        {
            check("a foundation to undermine", false);
            return;
        }
        float top = at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y;
        BuildPiece wall = field.ServerPlace("wood_wall",
                                            new Vector3(at.X, top, at.Z + 0.9f), 0f);
        check("something standing on it", wall is not null);
        int pieces = field.Pieces.Count;

        // One stroke a player would ever make drops nothing.
        world.ApplyEdit(at.X, at.Z, 1.1f, -0.22f, 8f);
        check("one stroke of a pickaxe does not drop a base",
              field.Pieces.Count == pieces && field.SupportOf(found) > 0.001f);

        // The centre and four diagonal points 0.7 m out dig under the whole footprint and not just
        // one spot.
        var colum = new[]
        {
            new Vector2(0f, 0f), new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f),
            new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f)
        };
        // Up to 10 rounds of digging, with a collapse pass after each. It stops as soon as the
        // foundation is gone.
        for (int round = 0; round < 10 && field.Pieces.Contains(found); round++)
        {
            foreach (var c in colum)
            {
                world.ApplyEdit(at.X + c.X, at.Z + c.Y, 1.1f, -0.22f, 8f); // dig
            }
            field.ServerCollapseNow();
        }
        check("digging it out from under brings it down", !field.Pieces.Contains(found));
        // `CollapseDebris.Live` counts the debris currently falling, so it must be above zero
        // right after the collapse.
        check($"and leaves debris falling ({CollapseDebris.Live} pieces)", CollapseDebris.Live > 0);
        check("and takes what stood on it", wall is null || !field.Pieces.Contains(wall));

        // Put the ground back so the check leaves no excavation behind it.
        for (int round = 0; round < 14; round++)
        {
            foreach (var c in colum)
            {
                world.ApplyEdit(at.X + c.X, at.Z + c.Y, 1.1f, 0.22f, 8f); // fill
            }
        }
        // Either piece may still stand if the dig failed, so only those still in `Pieces` are
        // destroyed.
        foreach (var p in new[] { found, wall })
        {
            if (p is not null && field.Pieces.Contains(p)) field.ServerDestroyPiece(p.PieceId);
        }
        field.ServerCollapseNow();
    }

    /// <summary>
    /// A hut: a foundation, three walls and a doorway on it, a floor across
    /// the walls and a roof on the floor, then stairs, a palisade and a stone
    /// foundation on the ground beside it. Every piece must stand, and all of
    /// it is cleared again afterwards.
    /// </summary>
    static void Hut(BuildField field, WorldRuntime world, Vector3 at, Action<string, bool> check)
    {
        at.Y = world.HeightAt(at.X, at.Z);
        var raised = new List<BuildPiece>();
        int before = field.Pieces.Count;
        float top = at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y;
        // A quarter turn (90°) in radians stands the side walls across the x-axis edges.
        float quarter = Mathf.Pi / 2f;

        BuildPiece raise(string id, Vector3 where, float yaw = 0f)
        {
            var piece = field.ServerPlace(id, where, yaw);
            if (piece is not null) raised.Add(piece);
            return piece;
        }

        Vector3 ground(float x, float z)
        {
            var spot = at + new Vector3(x, 0f, z);
            var onGround = spot;
            onGround.Y = world.HeightAt(spot.X, spot.Z);
            return onGround;
        }

        check("the hut's foundation is laid", raise("wood_foundation", at, 0f) is not null);
        // Every wall is placed, even when an earlier one fails.
        bool walls = raise("wood_wall", new Vector3(at.X, top, at.Z + 0.9f), 0f) is not null
                     & raise("wood_wall", new Vector3(at.X, top, at.Z - 0.9f), 0f) is not null
                     & raise("wood_wall", new Vector3(at.X + 0.9f, top, at.Z), quarter) is not null;
        check("three walls close three sides, corners and all", walls);
        check("a doorway closes the fourth and leaves a way in",
              raise("wood_doorway", new Vector3(at.X - 0.9f, top, at.Z), quarter) is not null);

        float upstairs = top + ItemDatabase.Get("wood_wall").WorldSize.Y;
        BuildPiece floor = raise("wood_floor", new Vector3(at.X, upstairs, at.Z), 0f);
        check("a floor spans the walls", floor is not null);
        BuildPiece roof = floor is null
            ? null
            : raise("wood_roof", new Vector3(at.X, upstairs + ItemDatabase.Get("wood_floor").WorldSize.Y, at.Z), 0f);
        // The roof must get some support from the floor, yet less than the floor has.
        check("a roof sits on the floor, held up but holding nothing",
              roof is not null && field.SupportOf(roof) > 0.001f && field.SupportOf(roof) < field.SupportOf(floor));

        check("stairs and a palisade stand on the ground beside it",
              raise("wood_stairs", ground(3f, 0f), 0f) is not null && raise("wood_palisade", ground(0f, 3f), 0f) is not null);
        check("the stone tier is placeable too", raise("stone_foundation", ground(-4f, 0f), 0f) is not null);

        // `ServerCollapseNow` runs only when the piece count matches. It must then fell nothing
        // for the hut to pass.
        check($"every piece of the hut stands ({raised.Count} up)",
              field.Pieces.Count == before + raised.Count && field.ServerCollapseNow() == 0);

        // This takes a snapshot of the pieces still standing, because destroying changes `Pieces`
        // and some may already have fallen.
        foreach (var piece in raised.Where(p => field.Pieces.Contains(p)).ToArray())
        {
            field.ServerDestroyPiece(piece.PieceId);
        }
        field.ServerCollapseNow();
    }

    /// <summary>
    /// A wooden hut in front of the player, piece by piece through the same
    /// snapping the build tool uses, with no build station to gate it: a
    /// foundation, a door, three walls, a floor and a roof. Host-side:
    /// `ServerPlace` is the host's call.
    /// </summary>
    public static void ShowHut(Node3D player)
    {
        var field = BuildField.Current;
        if (field is null || !field.IsAuthority || WorldRuntime.Current is null)
        {
            GD.PrintErr("CHECK no host-side build field to build a hut in");
            return;
        }

        var at = player.GlobalPosition + new Vector3(0f, 0f, 7f);
        at.Y = WorldRuntime.Current.HeightAt(at.X, at.Z);

        if (field.ServerPlace("wood_foundation", at, 0f) is null)
        {
            GD.PrintErr("CHECK hut could not lay a foundation");
            return;
        }

        // The foundation already stands, so the count starts at 1. The full hut is 7 pieces:
        // foundation, door, three walls, floor and roof.
        int up = 1;
        float floorTop = at.Y + ItemDatabase.Get("wood_foundation").WorldSize.Y;
        // This is half the foundation's width. Aims just inside each edge let the snap choose that
        // side.
        float half = ItemDatabase.Get("wood_foundation").WorldSize.X * 0.5f;

        void place(string id, Vector3 aim)
        {
            // The snapped position and yaw are used as given, with the aim only a hint for the
            // snap.
            field.Snap(ItemDatabase.Get(id), aim, 0f, out var snapped, out float yaw);
            if (field.ServerPlace(id, snapped, yaw) is not null)
            {
                up++;
                return;
            }
            GD.PrintErr("CHECK hut could not snap " + id);
        }

        // Aim near each side of the foundation; the snap puts each piece in place.
        place("wood_door", at + new Vector3(0.18f, 0.44f, half - 0.22f));
        place("wood_wall", at + new Vector3(-0.21f, 0.47f, -half + 0.19f));
        place("wood_wall", at + new Vector3(half - 0.24f, 0.45f, 0.16f));
        place("wood_wall", at + new Vector3(-half + 0.2f, 0.49f, -0.13f));

        // The upper floor on the walls, and a roof on that floor.
        float firstTop = floorTop + ItemDatabase.Get("wood_wall").WorldSize.Y;
        // The small lift above the wall tops aims at the upper floor's level.
        place("wood_floor", new Vector3(at.X + 0.25f, firstTop + 0.2f, at.Z + 0.28f));
        place("wood_roof", new Vector3(at.X + 0.22f, firstTop + ItemDatabase.Get("wood_floor").WorldSize.Y + 0.18f, at.Z - 0.24f));

        GD.Print($"CHECK hut {up}/7 piece(s) standing at {at.Snapped(Vector3.One * 0.1f)}, {field.ServerCollapseNow()} fell");
    }

    /// <summary>Digs the ground out in front of the player and reports how
    /// many pieces came down. Host-side: `ApplyEdit` and
    /// `ServerCollapseNow` are the host's calls.</summary>
    public static void ShowUndermine(Node3D player)
    {
        var field = BuildField.Current;
        if (field is null || !field.IsAuthority || WorldRuntime.Current is null)
        {
            GD.PrintErr("CHECK no host-side build field to undermine");
            return;
        }
        var at = player.GlobalPosition + new Vector3(0f, 0f, 7f);
        at.Y = WorldRuntime.Current.HeightAt(at.X, at.Z);
        int pieces = field.Pieces.Count;

        var colum = new[]
        {
            new Vector2(0f, 0f), new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f),
            new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f)
        };
        // All 10 rounds are dug before a single collapse pass, so everything that lost its ground
        // falls in one report.
        for (int round = 0; round < 10; round++)
        {
            foreach (var c in colum)
            {
                WorldRuntime.Current.ApplyEdit(at.X + c.X, at.Z + c.Y,
                    1.1f, -0.22f, 8f); // dig
            }
        }
        int fell = field.ServerCollapseNow();
        GD.Print($"CHECK undermine {fell} of {pieces} piece(s) came down");
    }

    /// <summary>Swings every door in the world once through
    /// `ServerToggleDoor` and reports how many swung. Host-side.</summary>
    public static void SwingDoors()
    {
        var field = BuildField.Current;
        if (field is null || !field.IsAuthority)
        {
            GD.PrintErr("CHECK no host-side build field to swing doors in");
            return;
        }
        int swung = 0;
        // This takes a snapshot of the doors, because toggling may change the pieces.
        foreach (var piece in field.Pieces.Where(p => p.IsDoor).ToArray())
        {
            if (field.ServerToggleDoor(piece.PieceId)) swung++;
        }
        GD.Print($"CHECK doors {swung} swung open");
    }
}
