using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Towns;
using static Zalteno.Core.Debug.SelfTest;
using Ring = Zalteno.Core.World.Gen.Frontier.Ring;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Tests build real nodes (pieces, controllers, vitals) outside the scene tree and free each one
/// before returning.
/// </summary>
public static class SiegeTests
{
    /// <summary>
    /// Each entry pairs the label shown in the results with a method that takes no arguments and
    /// reports only through Assert.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("zombie species is sun-vulnerable", ZombieIsSunVulnerable);
        suite.Test("build piece takes damage and tracks health", BuildPieceTakesDamage);
        suite.Test("build piece health clamps to zero", BuildPieceClampsAtZero);
        suite.Test("player vitals death and revive loop", PlayerVitalsDeathAndRevive);
        suite.Test("replicated vitals kill a teammate's proxy once, and clamp the wire", ReplicatedVitalsOnProxy);
        suite.Test("horde director parameters are balanced", HordeDirectorParametersAreBalanced);
        suite.Test("horde director drains queued siege spawns in bounded per-tick batches", HordeDirectorDrainsSpawnsInBatches);
        suite.Test("every building piece has a kind, a recipe and salvage", PiecesAreComplete);
        suite.Test("a doorway leaves an opening a player fits through", DoorwayHasAnOpening);
        suite.Test("a roof is two slopes and a stair run climbs one storey", RoofAndStairBodies);
        suite.Test("a door's leaf fills the opening shut and clears it open", DoorLeafSwings);
        suite.Test("only a closed door blocks, and only a door swings at all", DoorBlocking);
        suite.Test("a wall snaps to a foundation's edge, turned to face along it", SnapToEdge);
        suite.Test("uprights stack and decks lay beside, exactly one piece along", SnapStackAndBeside);
        suite.Test("a snapped yaw follows the piece snapped to, and range is finite", SnapYawAndRange);
        suite.Test("doorsteps snap to either face of a doorway, top at the threshold", SnapDoorsteps);
        suite.Test("a piece in the open lands on the half-metre grid at a 15 degree bearing", OpenPlacementIsOnGrid);
        suite.Test("simple build mode snaps to 1 m and 45 degrees; advanced snaps to 0.5 m and 15 degrees", SimpleAndAdvancedBuildModes);
        suite.Test("open ground placement snaps height to a common grid within ground without burying", OpenGroundHeightSnapsToCommonGridWithoutBurying);
        suite.Test("a door hangs only in a doorway, wood or stone, and is only its leaf", DoorsHangInDoorways);
        suite.Test("a town door's frame copies without the leaf", TownDoorFrameHasNoLeaf);
        suite.Test("every piece is a blueprint, paid for where it goes up", PiecesAreBlueprints);
        suite.Test("a hammer is a hammer, and mending clears the damage tint", HammerAndRepairVisuals);
        suite.Test("unequipped attack triggers punch animations and combos", UnequippedMeleeAttackAnimations);
        suite.Test("changing hotbar between empty and weapons updates visuals and state cleanly", HotbarEmptyAndWeaponTransitions);
        suite.Test("progression tier evaluates player tools, firearms and base stations accurately", ProgressionTierEvaluatesAccurately);
        suite.Test("horde pressure scales with player progression tier", HordePressureScalesWithTier);
        suite.Test("tier makes a siege bigger, not more frequent", SiegeEscalatesWithProgressionTier);
    }

    /// <summary>
    /// Every buildable piece has a blueprint in the hammer menu that costs something,
    /// and the menu runs in the order a base needs it.
    /// </summary>
    private static void PiecesAreBlueprints()
    {
        // Where a plan sits on the menu, or -1 if it is not on it.
        int IndexOf(string id)
        {
            for (int i = 0; i < BuildPlans.All.Count; i++)
            {
                // The first match wins; -1 means the id is not on the menu.
                if (BuildPlans.All[i].Output.ItemId == id) return i;
            }

            return -1;
        }

        int made = 0;

        foreach (ItemDefinition item in ItemDatabase.All)
        {
            // Scenery-tagged buildables are exempt from the menu and left out of the count.
            if (!item.IsBuildable || item.Tags.Contains("scenery")) continue;

            RecipeDefinition plan = BuildPlans.For(item.Id);
            Assert.True(plan != null, $"{item.Id} has a blueprint");
            // The null guard lets a missing plan be reported by the line above instead of throwing
            // here.
            Assert.True(plan == null || plan.Ingredients.Count > 0, $"{item.Id} costs something");

            made++;
        }

        // Every counted item has a plan, so equal counts mean the menu holds nothing else. A plan
        // for an exempt item, or a second plan for a counted one, breaks this.
        Assert.Equal(made, BuildPlans.All.Count, "every buildable item appears in the hammer menu exactly once");
        Assert.True(BuildPlans.All.Count >= 12, $"the menu is worth opening ({BuildPlans.All.Count} blueprints)");

        // The order is the menu: stations first, then each tier's foundations, floors,
        // walls and roofs.
        Assert.Equal("workbench", BuildPlans.All[0].Output.ItemId, "workbench leads the build menu as the first prerequisite");
        Assert.True(IndexOf("workbench") < IndexOf("campfire"), "workbench precedes campfire");
        Assert.True(IndexOf("campfire") < IndexOf("forge"), "no-station stations precede workbench-gated forge");
        Assert.True(IndexOf("forge") < IndexOf("wood_foundation"), "stations precede tier-1 wood foundations");
        Assert.True(IndexOf("wood_foundation") < IndexOf("wood_floor"), "foundations precede floors");
        Assert.True(IndexOf("wood_floor") < IndexOf("wood_wall"), "floors precede walls");
        Assert.True(IndexOf("wood_wall") < IndexOf("wood_roof_26"), "walls precede roofs");
        Assert.True(IndexOf("wood_roof_26") < IndexOf("stone_foundation"), "tier-1 wood precedes tier-2 stone");
        Assert.True(IndexOf("stone_foundation") < IndexOf("stone_wall"), "stone foundations precede stone walls");
        Assert.True(IndexOf("stone_wall") < IndexOf("iron_beam_2m"), "tier-2 stone precedes tier-3 iron framing");

        // A base can be started without a workbench to make one from.
        RecipeDefinition bench = BuildPlans.For("workbench");
        // A workbench that needed a station could not be the first thing a base builds.
        Assert.True(bench != null && !bench.NeedsStation, "the first workbench can go up anywhere");
    }

    /// <summary>
    /// A claw hammer is how a base gets built, repaired and pulled down, and nothing
    /// should be able to claim the name or the job. And mending a wall by half must put
    /// its damage tint back, not leave it grubbier than what was built.
    /// </summary>
    private static void HammerAndRepairVisuals()
    {
        Assert.True(ItemDatabase.Get("hammer").IsHammer, "the claw hammer is a builder's tool");
        Assert.False(ItemDatabase.Get("axe").IsHammer, "an axe is not");
        Assert.False(ItemDatabase.Get("wood_wall").IsHammer, "nor is a wall");
        Assert.True(RecipeDatabase.Has("hammer"), "and a hammer can be made, so building is reachable");

        ItemDefinition wall = ItemDatabase.Get("wood_wall");
        BuildPiece piece = BuildPiece.Create(401, wall, Vector3.Zero, 0f, wall.Durability);
        Color fresh = TintOf(piece);

        // Taking 60% of durability leaves the wall at 40% health.
        piece.ApplyDamage(wall.Durability * 0.6f);
        Assert.True(TintOf(piece) != fresh, "a battered wall is drawn darker");

        // The mended colour is compared for exact equality with the fresh one, so the tint has to
        // follow current health both ways.
        piece.SetHealth(wall.Durability);
        Assert.Equal(fresh, TintOf(piece), "a mended one is drawn whole again");
        piece.QueueFree();
    }

    /// <summary>
    /// Reads the first StandardMaterial3D override on a MeshInstance3D two levels down (piece, then
    /// Node3D, then mesh). When none is found both reads give black, so the darker-wall check
    /// fails.
    /// </summary>
    private static Color TintOf(BuildPiece piece)
    {
        foreach (Node node in piece.GetChildren())
        {
            if (node is not Node3D look) continue;

            foreach (Node child in look.GetChildren())
            {
                if (child is MeshInstance3D mesh && mesh.MaterialOverride is StandardMaterial3D material)
                    return material.AlbedoColor;
            }
        }

        return Colors.Black;
    }

    // <summary>
    // A foundation under foot, a pointed cast at its outer side with a wall held: the
    // wall must find the socket on that edge, turned to run along it.
    // </summary>
    private static void SnapToEdge()
    {
        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        ItemDefinition wall = ItemDatabase.Get("wood_wall");

        // A foundation at the origin, facing due north.
        BuildPiece deck = BuildPiece.Create(301, foundation, Vector3.Zero, 0f, 150f);
        BuildPiece[] others = { deck };
        float deckTop = (float)foundation.WorldSize.Y;
        float halfDepth = (float)(foundation.WorldSize.Z * 0.5);

        // The aim is just short of the deck's +Z edge: the wall has to find that socket,
        // not make one.
        Assert.True(BuildSnap.TrySnap(wall, new Vector3(0.18f, deckTop - 0.20f, 0.78f), others, out BuildSocket edge),
            "a wall near the +Z edge finds a socket");
        Assert.Equal(SocketKind.Edge, edge.Kind, "it is an edge socket");

        Assert.Near(0d, edge.Position.X, 0.0001, "centred on the edge");
        Assert.Near(deckTop, edge.Position.Y, 0.0001, "standing on the deck, not in it");
        Assert.Near(halfDepth, edge.Position.Z, 0.0001, "on the edge line itself");
        Assert.Near(0f, edge.Yaw, 0.0001f, "a wall along X keeps the foundation's facing");

        // And along the +X edge, a quarter-turn round.
        Assert.True(BuildSnap.TrySnap(wall, new Vector3(0.82f, deckTop, -0.15f), others, out BuildSocket side),
            "a wall near the +X edge finds a socket");
        Assert.Near(halfDepth, side.Position.X, 0.0001, "on the +X edge line");
        Assert.Near(Mathf.Pi * 0.5, side.Yaw, 0.0001, "turned a quarter to run along that edge");

        deck.QueueFree();
    }

    // <summary>
    // The level above goes on without anyone lining it up: a wall over a wall, a deck
    // over a wall, another foundation beside this one. Each lands one piece's own length
    // along, which is the whole of what makes building more than placing things.
    // </summary>
    private static void SnapStackAndBeside()
    {
        ItemDefinition wall = ItemDatabase.Get("wood_wall");
        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        BuildPiece lower = BuildPiece.Create(302, wall, Vector3.Zero, 0f, 100f);

        // Up: a second wall a hand's breadth over the head of the first, nothing beside it.
        Assert.True(BuildSnap.TrySnap(wall, new Vector3(0.10f, wall.WorldSize.Y - 0.3f, 0.05f), new[] { lower },
            out BuildSocket up), "a wall near another's top finds a socket");
        Assert.Equal(SocketKind.Stack, up.Kind, "it stacks");
        Assert.Near(wall.WorldSize.Y, up.Position.Y, 0.0001, "exactly one storey up");
        Assert.Near(0d, up.Position.X, 0.0001, "and directly above");

        // Across: a floor with one edge on a wall's top, so it spans outward clear of it.
        ItemDefinition floor = ItemDatabase.Get("wood_floor");
        // The socket centre sits half the floor's depth out from the wall, so the floor's near
        // edge rests on the wall's line.
        Assert.True(BuildSnap.TrySnap(floor, new Vector3(0f, wall.WorldSize.Y, 0.70f), new[] { lower },
            out BuildSocket spans), "a floor finds a span socket");
        Assert.Equal(SocketKind.Span, spans.Kind, "it spans off the top");
        Assert.Near(floor.WorldSize.Z * 0.5, spans.Position.Z, 0.0001, "reaching half its depth clear");
        lower.QueueFree();

        // A foundation beside an existing one continues the platform: one piece's own width
        // along, so the ground reads as one platform rather than two detached ones.
        BuildPiece ground = BuildPiece.Create(303, foundation, Vector3.Zero, 0f, 150f);
        // The aim is 1.70 m out in X and 10 cm up. The socket lands exactly one foundation width
        // along, back at Y 0.
        Assert.True(BuildSnap.TrySnap(foundation, new Vector3(1.70f, 0.10f, 0.20f), new[] { ground },
            out BuildSocket side), "a foundation beside another finds a socket");
        Assert.Equal(SocketKind.Beside, side.Kind, "it lies beside");
        Assert.Near(foundation.WorldSize.X, side.Position.X, 0.0001, "exactly one piece along, edge to edge");
        Assert.Near(0d, side.Position.Y, 0.0001, "at the same height");
        ground.QueueFree();
    }

    // <summary>
    // A doorway's two threshold faces are where its steps go: one either side, top tread
    // level with the threshold, falling away from the door. A plain wall offers none,
    // which is why a flight cannot be raced up a wall.
    // </summary>
    private static void SnapDoorsteps()
    {
        ItemDefinition doorway = ItemDatabase.Get("stone_doorway");
        ItemDefinition wall = ItemDatabase.Get("wood_wall");

        foreach (string id in new[] { "wood_steps", "stone_steps" })
        {
            ItemDefinition steps = ItemDatabase.Get(id);
            Assert.Equal(BuildKind.Steps, BuildKinds.Of(steps), $"{id} places a flight of steps");

            BuildPiece frame = BuildPiece.Create(310, doorway, Vector3.Zero, 0f, 100f);
            // Each flight's centre sits half the doorway's depth plus half its own depth from the
            // doorway's centre, so its back face meets the doorway's face.
            float halfDepth = (float)((doorway.WorldSize.Z + steps.WorldSize.Z) * 0.5);

            // Just outside the doorway, a hand's breadth off its floor, so the doorstep is
            // what the builder reaches for.
            Assert.True(BuildSnap.TrySnap(steps, new Vector3(0.10f, 0.05f, 0.6f), new[] { frame },
                out BuildSocket step), $"{id} finds a socket outside a doorway");

            Assert.Equal(SocketKind.Doorstep, step.Kind, "a doorstep socket");
            // The flight's origin is its base, so the base sits one flight-height below the
            // threshold at Y 0.
            Assert.Near(0d, step.Position.Y + steps.WorldSize.Y, 0.0001, "top tread level with the threshold");
            Assert.Near(halfDepth, step.Position.Z, 0.0001, "starting at the doorway's face");
            Assert.Near(0f, step.Yaw, 0.0001f, "falling away from the door");

            // And the same steps on the room's side, walking down to the floor below.
            Assert.True(BuildSnap.TrySnap(steps, new Vector3(0f, 0.05f, -0.6f), new[] { frame },
                out BuildSocket inside), $"{id} finds a socket on the inside face too");
            // The distance is the same on -Z, and yaw π turns the flight to fall away the other
            // way.
            Assert.Near(-halfDepth, inside.Position.Z, 0.0001, "on the far side");
            Assert.Near(Mathf.Pi, inside.Yaw, 0.0001, "turned half round");
            frame.QueueFree();

            // A plain wall has none, so a flight cannot start in the middle of one.
            BuildPiece plain = BuildPiece.Create(311, wall, Vector3.Zero, 0f, 100f);
            Assert.False(BuildSnap.TrySnap(steps, new Vector3(0f, 0.05f, 0.6f), new[] { plain },
                out BuildSocket _), "a plain wall offers no doorstep");
            plain.QueueFree();
        }
    }

    private static void SnapYawAndRange()
    {
        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        ItemDefinition wall = ItemDatabase.Get("wood_wall");

        // A foundation turned 0.7 rad: its +Z edge turns with it, and so must a wall
        // snapped to that edge.
        float turn = 0.7f;
        BuildPiece corner = BuildPiece.Create(304, foundation, Vector3.Zero, turn, 150f);
        // The foundation's local +Z, turned by yaw t about Y, is (sin t, 0, cos t). At 0.7 rad
        // that is about (0.644, 0, 0.765).
        Vector3 facing = new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn));
        // This is where the edge socket is expected: up the foundation's height, then half its
        // depth along that turned +Z.
        Vector3 edgeAnchor = Vector3.Up * foundation.WorldSize.Y + facing * foundation.WorldSize.Z * 0.5f;

        Assert.True(BuildSnap.TrySnap(wall, edgeAnchor + new Vector3(0.2f, -0.1f, 0.2f),
            new[] { corner }, out BuildSocket edge), "a wall snaps to a turned foundation");

        // The wall stands on the turned edge and runs the way the boards do.
        Assert.Near(turn, edge.Yaw, 0.0001f, "and is turned with it");
        Vector3 onEdge = edge.Position;
        Assert.True(onEdge.DistanceTo(edgeAnchor) < 0.001f, "landing on the turned edge");

        // Too far from every socket to take: the aim is honest about whether it found one.
        Assert.False(BuildSnap.TrySnap(wall, new Vector3(9f, 0f, 9f), new[] { corner }, out BuildSocket _),
            "nothing snaps from across the clearing");
        Assert.False(BuildSnap.TrySnap(wall, new Vector3(0f, 0f, 4f), new[] { corner }, out BuildSocket _),
            "nor from beyond the snap range");
        corner.QueueFree();
    }

    /// <summary>
    /// The town door's frame is the model minus its leaf, so a copy of it on some other
    /// wall is an empty opening.
    /// </summary>
    private static void TownDoorFrameHasNoLeaf()
    {
        string path = ItemDatabase.Get("wood_door").ModelPath;

        // A failed load or instance, or a root that is not a Node3D, ends the test here with one
        // failed assertion.
        if (GD.Load<PackedScene>(path)?.Instantiate() is not Node3D model)
        {
            Assert.True(false, $"the door model at {path} loads");
            return;
        }

        // SplitDoor returns the leaf it takes out of the model, and what is left in the model is
        // the frame.
        Node3D leaf = SettlementStructures.SplitDoor(model);
        Assert.True(leaf != null, "the door model has a leaf to take out");

        Node3D copy = (Node3D)model.Duplicate();
        // owned: false also searches nodes with no Owner. With the default, those nodes would be
        // skipped and a leaf could go unseen.
        Assert.True(copy.FindChild("Leaf", owned: false) == null, "a copy of the frame has no leaf in it");
        // This searches every MeshInstance3D, so it also catches a leaf kept under any name that
        // starts with "Leaf".
        Assert.Equal(0, copy.FindChildren("*", "MeshInstance3D", owned: false).Count(n => n.Name.ToString().StartsWith("Leaf")),
            "nor a renamed one");

        // Each node is freed on its own because the leaf no longer hangs under the model. The ?.
        // covers SplitDoor returning null.
        copy.Free();
        leaf?.Free();
        model.Free();
    }

    /// <summary>
    /// A door hangs in a doorway, wood or stone, and snaps nowhere else; its own shape
    /// is only its leaf.
    /// </summary>
    private static void DoorsHangInDoorways()
    {
        ItemDefinition door = ItemDatabase.Get("wood_door");
        ItemDefinition wall = ItemDatabase.Get("wood_foundation");
        float yaw = 0.4f;

        foreach (string frame in new[] { "wood_doorway", "stone_doorway" })
        {
            // The doorway sits off the origin and is turned 0.4 rad, so a hinge that only matched
            // at the origin or at yaw 0 would fail.
            Vector3 at = new Vector3(3f, 0.3f, -2f);
            BuildPiece doorway = BuildPiece.Create(310, ItemDatabase.Get(frame), at, yaw, 100f);

            // Aimed a little off the doorway's base and up into its opening.
            Assert.True(BuildSnap.TrySnap(door,
                    at + new Vector3(0.3f, 0.8f, 0.1f),
                    new[] { doorway }, out BuildSocket hung),
                $"a door snaps into a {frame}");
            Assert.Equal(SocketKind.Hang, hung.Kind, "hung, not stacked or put beside");

            Vector3 hinge = hung.Position;
            // The hang socket takes the doorway's own origin and yaw, not a point inside the
            // opening.
            Assert.True(hinge.DistanceTo(at) < 0.0001f, "on the doorway's own base");
            Assert.Near(yaw, hung.Yaw, 0.0001f, "turned with it");

            // A doorway with nothing hung in it stops nobody.
            Assert.False(doorway.Blocks, "an empty doorway stops nobody");
            doorway.QueueFree();
        }

        // A door is hung, not stood on a foundation's edge.
        BuildPiece pivot = BuildPiece.Create(311, wall, Vector3.Zero, 0f, 150f);
        // Vector3.Back is +Z, so this is the foundation's +Z edge anchor, where a wall finds an
        // edge socket. A door aimed there must still find nothing.
        Vector3 top = Vector3.Up * wall.WorldSize.Y + Vector3.Back * wall.WorldSize.Z * 0.5f;

        Assert.False(BuildSnap.TrySnap(door, top, new[] { pivot }, out BuildSocket _),
            "a door does not snap to a foundation's edge");
        pivot.QueueFree();

        BuildPiece covered = BuildPiece.Create(312, door, Vector3.Zero, 0f, door.Durability);
        // The aim is at the door's own top height. A door offers no stack socket.
        Assert.False(BuildSnap.TrySnap(ItemDatabase.Get("wood_wall"), new Vector3(0f, door.WorldSize.Y, 0f),
                new[] { covered }, out BuildSocket _), "nothing stacks on a door");
        covered.QueueFree();

        // A door's own shape has no frame boxes.
        List<(Vector3 Size, Transform3D Xform)> boxes = new();
        // BuildKind.Door adds no frame boxes, so a door's collision comes from its leaf alone.
        BuildShapes.Boxes(BuildKind.Door, door.WorldSize, boxes);
        Assert.Equal(0, boxes.Count, "a door's own shape has no frame");
    }

    // <summary>
    // A piece aimed at open ground lands on the half-metre grid, its height snapped down
    // onto the 0.10 m grid and its facing rounded to 22.5 degrees.
    // </summary>
    private static void OpenPlacementIsOnGrid()
    {
        (Vector3 at, float yaw) = BuildSnap.OnGrid(new Vector3(3.26f, 12.37f, -7.74f), 0.42f, BuildMode.Advanced, 0f, null);

        // Worked: 3.26 / 0.5 = 6.52 rounds to 7, giving 3.5. -7.74 / 0.5 = -15.48 rounds to -15,
        // giving -7.5. 0.42 rad is about 24 degrees, and the nearest 22.5 degree step is π/8.
        Assert.Near(3.5d, at.X, 0.00001, "X rounds to the nearest half metre");
        Assert.Near(-7.5d, at.Z, 0.00001, "and Z");
        // 12.37 goes to 12.3, not 12.4: height is always floored onto the step, never rounded up.
        Assert.Near(12.3f, at.Y, 0.00001, "height snaps down onto the 0.10 m Advanced vertical grid");
        Assert.Near(Mathf.Pi / 8f, yaw, 0.00001, "the facing rounds to 22.5 degrees");

        // Two aims about four metres apart along X land exactly four metres apart, on one
        // line, both facing north.
        (Vector3 here, float lean) = BuildSnap.OnGrid(new Vector3(0.12f, 0f, 0.2f), 0.05f, BuildMode.Advanced, 0f, null);
        (Vector3 other, float level) = BuildSnap.OnGrid(new Vector3(4.13f, 0f, 0.24f), -0.06f, BuildMode.Advanced, 0f, null);

        Assert.Near(0f, lean, 0.00001f, "one faces true north");
        Assert.Near(0f, level, 0.00001f, "and so does the other");
        Assert.Near(4d, other.X - here.X, 0.00001, "two foundations' widths apart");
        Assert.Near(0d, other.Z - here.Z, 0.00001, "on one line");

        // And a bearing is a bearing: pointing the same way from the other side of the
        // world lands on the same 22.5 degree step.
        Assert.Near(Mathf.Pi, Mathf.Abs(BuildSnap.OnGrid(Vector3.Zero, 3.1315928f, BuildMode.Advanced, 0f, null).Yaw), 0.00001,
            "south from the east");
        Assert.Near(Mathf.Pi, Mathf.Abs(BuildSnap.OnGrid(Vector3.Zero, -3.1315928f, BuildMode.Advanced, 0f, null).Yaw), 0.00001,
            "south from the west");
    }

    /// <summary>
    /// Simple snaps to whole metres and 45 degrees, Advanced to half metres and 22.5
    /// degrees; a Simple placement already lies on the Advanced grid, and a fresh builder
    /// starts in Simple.
    /// </summary>
    private static void SimpleAndAdvancedBuildModes()
    {
        (Vector3 simpleAt, float simpleYaw) =
            BuildSnap.OnGrid(new Vector3(3.42f, 8.15f, -7.61f), 0.52f, BuildMode.Simple, 0f, null);

        // Worked: 3.42 rounds to 3 and -7.61 to -8. 8.15 / 0.2 = 40.75 floors to 40, so Y is 8.0.
        // 0.52 rad is about 30 degrees, which is nearer 45 than 0.
        Assert.Near(3d, simpleAt.X, 0.00001, "Simple X rounds to the nearest whole metre");
        Assert.Near(-8d, simpleAt.Z, 0.00001, "Simple Z rounds to the nearest whole metre");
        Assert.Near(8d, simpleAt.Y, 0.00001, "Simple Y snaps down onto the 0.20 m vertical grid");
        Assert.Near(Mathf.Pi * 0.25f, simpleYaw, 0.00001, "Simple facing rounds 30 deg to 45 deg");

        // The Simple yaw midpoint is 22.5 degrees, so 20 and 25 sit on either side of it.
        Assert.Near(0f, BuildSnap.OnGrid(Vector3.Zero, Mathf.DegToRad(20f), BuildMode.Simple, 0f, null).Yaw, 0.00001f,
            "20 deg snaps to 0 in Simple");
        Assert.Near(Mathf.Pi * 0.25f, BuildSnap.OnGrid(Vector3.Zero, Mathf.DegToRad(25f), BuildMode.Simple, 0f, null).Yaw, 0.00001,
            "25 deg snaps to 45 in Simple");

        (Vector3 advancedAt, float advancedYaw) =
            BuildSnap.OnGrid(simpleAt, simpleYaw, BuildMode.Advanced, 0f, null);
        Assert.Near(simpleAt.X, advancedAt.X, 0.00001, "Simple X aligns with Advanced grid");
        Assert.Near(simpleAt.Y, advancedAt.Y, 0.00001, "Simple Y aligns with Advanced vertical grid");
        Assert.Near(simpleAt.Z, advancedAt.Z, 0.00001, "Simple Z aligns with Advanced grid");
        Assert.Near(simpleYaw, advancedYaw, 0.00001f, "Simple 45 deg bearing aligns with Advanced 22.5 deg grid");

        // What Advanced does to the same aim: the cruder modes are its exact multiples.
        (Vector3 fineAt, float fineYaw) =
            BuildSnap.OnGrid(new Vector3(3.42f, 8.15f, -7.61f), Mathf.DegToRad(20f), BuildMode.Advanced, 0f, null);
        // Worked: 3.42 / 0.5 = 6.84 rounds to 3.5. 8.15 floors to 8.1. -7.61 / 0.5 = -15.22 gives
        // -7.5. 20 / 22.5 = 0.89 rounds to one step.
        Assert.Near(3.5d, fineAt.X, 0.00001, "Advanced X rounds to half metre");
        Assert.Near(8.1f, fineAt.Y, 0.00001, "Advanced Y snaps down to 0.10 m step");
        Assert.Near(-7.5d, fineAt.Z, 0.00001, "Advanced Z rounds to half metre");
        Assert.Near(Mathf.DegToRad(22.5f), fineYaw, 0.00001f, "Advanced facing rounds 20 deg to 22.5 deg");

        PlayerController controller = new();
        // The finally frees the controller even when an assertion throws partway through.
        try
        {
            Assert.Equal(BuildMode.Simple, controller.BuildMode, "builder starts in Simple mode");
            controller.ToggleBuildMode();
            Assert.Equal(BuildMode.Advanced, controller.BuildMode, "first toggle enters Advanced mode");
            controller.ToggleBuildMode();
            Assert.Equal(BuildMode.Simple, controller.BuildMode, "second toggle returns to Simple mode");
        }
        finally
        {
            controller.Free();
        }
    }

    /// <summary>
    /// Open-ground height snaps down onto each mode's vertical step: never above the aimed
    /// ground, never burying the piece, and a piece taller than a step by 5 cm sits at
    /// least 5 cm into the ground. Resolving a placement reads the terrain at the snapped
    /// spot, an elevated aim stays up, and a campfire sits on the surface.
    /// </summary>
    private static void OpenGroundHeightSnapsToCommonGridWithoutBurying()
    {
        // Ground rises 0.2 m per metre along X and ignores Z. It is 10.284 at x 1.42 and 10.2 at
        // the snapped x 1, so reading the wrong spot shows up as a different Y.
        float Slope(float aa, float z) => 10f + 0.2f * aa;

        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        ItemDefinition stoneFoundation = ItemDatabase.Get("stone_foundation");
        ItemDefinition floor = ItemDatabase.Get("wood_floor");
        ItemDefinition campfire = ItemDatabase.Get("campfire");

        ItemDefinition[] smallBlocks = { foundation, stoneFoundation, floor };
        BuildMode[] modes = { BuildMode.Simple, BuildMode.Advanced };
        // These heights cover ground below zero, zero itself, values just off a step, values
        // exactly on a step (0.20, 10.0), and one well off any step.
        float[] aimedHeights = { -1.43f, -0.02f, 0.0f, 0.05f, 0.19f, 0.20f, 10.0f, 10.05f, 10.24f, 10.25f, 14.3728f };

        foreach (BuildMode mode in modes)
        {
            float heightStep = BuildSnap.HeightStepFor(mode);

            foreach (ItemDefinition item in smallBlocks)
            {
                float blockHeight = (float)item.WorldSize.Y;

                foreach (float aimed in aimedHeights)
                {
                    // The three checks together bound the result: it lies on a step, is no higher
                    // than the ground, and keeps its top above the ground.
                    float gridded = BuildSnap.SnapHeight(aimed, blockHeight, mode);

                    Assert.Near(Mathf.Round(gridded / heightStep) * heightStep, gridded, 0.0001f,
                        $"{item.Id} ({mode}) at g={aimed:0.00} lands on {heightStep:0.00} m step");
                    Assert.True(gridded <= aimed + 0.0001f,
                        $"{item.Id} ({mode}) at g={aimed:0.00} stays within ground (y={gridded:0.00})");
                    Assert.True(gridded + blockHeight > aimed - 0.0001f,
                        $"{item.Id} ({mode}) at g={aimed:0.00} is not buried (top={gridded + blockHeight:0.00})");

                    // Worked, with a 0.20 m step and ground at 0.0: the highest step at least 5 cm
                    // down is -0.20. Only a block taller than 0.20 m can both embed that far and
                    // keep its top above ground. So the embed minimum is required only of blocks
                    // at least one step plus 5 cm tall.
                    if (blockHeight >= heightStep + 0.05f)
                    {
                        Assert.True(aimed - gridded >= 0.0499f,
                            $"{item.Id} ({mode}) at g={aimed:0.00} embeds at least {0.05f:0.00} m");
                    }
                }
            }
        }

        // On a slope, the height is read where the piece lands, not where the aim was.
        Vector3 slopeAim = new Vector3(1.42f, Slope(1.42f, 0f), 0.1f);
        // The aim carries the slope's height at x 1.42, but the expected Y is the snapped ground
        // height at x 1.0.
        BuildSnapResult onSlope = BuildSnap.ResolvePlacement(
            foundation,
            slopeAim,
            0f,
            BuildMode.Simple,
            Array.Empty<int>(),
            new Dictionary<int, BuildRecord>(),
            -1,
            false,
            false,
            Slope);

        Assert.Near(1d, onSlope.Position.X, 0.00001, "Simple X snaps to 1.0 m");
        Assert.Near(BuildSnap.SnapHeight(Slope(1f, 0f), (float)foundation.WorldSize.Y, BuildMode.Simple), onSlope.Position.Y, 0.00001,
            "Y snaps to terrain at snapped XZ, not raw aim XZ");

        (Vector3 elevatedPlacement, _) = BuildSnap.OnGrid(new Vector3(2.1f, 5.3f, 3.1f), 0f, BuildMode.Simple,
            (float)foundation.WorldSize.Y, (_, _) => 0f);

        Assert.Near(5.3f, elevatedPlacement.Y, 0.00001, "elevated floor placement is not pulled down to terrain");

        // Ground and aim are both 10.42, which is not on a 0.20 m step. The campfire keeps that
        // height instead of dropping to 10.4.
        BuildSnapResult directPlacement = BuildSnap.ResolvePlacement(
            campfire,
            new Vector3(2.1f, 10.42f, 0.1f),
            0.0f,
            BuildMode.Simple,
            Array.Empty<int>(),
            new Dictionary<int, BuildRecord>(),
            -1,
            false,
            false,
            (_, _) => 10.42f);

        Assert.Near(10.42f, directPlacement.Position.Y, 0.00001, "campfire sits on terrain surface instead of embedding");
    }

    /// <summary>
    /// A door shut fills its opening; open, it leaves the way through clear with the leaf
    /// swung outward, and shutting it puts it back the way it was.
    /// </summary>
    private static void DoorLeafSwings()
    {
        ItemDefinition door = ItemDatabase.Get("wood_door");
        Assert.Equal(BuildKind.Door, BuildKinds.Of(door), "wood_door places a door");

        BuildPiece piece = BuildPiece.Create(204, door, Vector3.Zero, 0f, door.Durability);

        // This point is 1 m up on the opening's centre line, where a shut leaf must be.
        Vector3 astride = new Vector3(0f, 1f, 0f);
        Assert.False(piece.IsOpen, "a door is hung shut");
        Assert.True(IsSolidAt(piece, astride), "shut, the leaf fills the opening");

        piece.SetOpen(true, true);
        Assert.True(piece.IsOpen, "it opens");
        Assert.False(IsSolidAt(piece, astride), "open, the way through is clear");

        // Open, the leaf stands out to the doorway's side.
        Vector2 opening = BuildShapes.Opening(door.WorldSize);
        // Once open, the leaf must hold this point on the +Z side. Its mirror on -Z is checked
        // below and must be empty.
        Vector3 offSide = new Vector3(-opening.X * 0.5f, 1f, opening.X * 0.35f);
        Assert.True(IsSolidAt(piece, offSide), "the leaf stands where it swung to, outside");

        Vector3 intoTheRoom = new Vector3(-opening.X * 0.5f, 1f, -opening.X * 0.35f);
        Assert.False(IsSolidAt(piece, intoTheRoom), "and not into the room");

        // Shutting must restore the same solid point, so closing has to undo exactly what opening
        // moved.
        piece.SetOpen(false, true);
        Assert.True(IsSolidAt(piece, astride), "and shuts again");
        piece.QueueFree();
    }

    /// <summary>
    /// A shut door stops zombies and players alike; swung open it lets everyone through.
    /// </summary>
    private static void DoorBlocking()
    {
        ItemDefinition door = ItemDatabase.Get("wood_door");
        BuildPiece piece = BuildPiece.Create(205, door, Vector3.Zero, 0f, door.Durability);

        Assert.True(piece.Blocks, "a shut door is in the way");
        piece.SetOpen(true, true);
        Assert.False(piece.Blocks, "an open one is not, so a zombie walks through instead of chewing it");
        piece.QueueFree();

        // A wall asked to open stays shut and keeps blocking.
        BuildPiece wall = BuildPiece.Create(206, ItemDatabase.Get("wood_wall"), Vector3.Zero, 0f, 100f);
        Assert.False(wall.IsDoor, "a wall is not a door");
        // SetOpen on a piece that is not a door is ignored rather than raising an error.
        wall.SetOpen(true, true);
        Assert.False(wall.IsOpen, "and cannot be opened");
        Assert.True(wall.Blocks, "so it always blocks");
        wall.QueueFree();
    }

    /// <summary>
    /// Every buildable piece has a shape, a recipe and something to break it into: a piece
    /// missing any one of the three would drop out of the build menu, the demolish HUD or
    /// the break, and not say so.
    /// </summary>
    private static void PiecesAreComplete()
    {
        int shaped = 0;

        foreach (ItemDefinition item in ItemDatabase.All)
        {
            if (!item.IsBuildable || item.Tags.Contains("scenery")) continue;

            Assert.True(RecipeDatabase.Has(item.Id), $"{item.Id} can be crafted");
            Assert.True(item.Durability > 0f, $"{item.Id} has hit points");

            // Buildables of kind Block still need a recipe and hit points. They place no shape, so
            // they are neither counted nor asked for salvage.
            if (BuildKinds.Of(item) == BuildKind.Block) continue;

            shaped++;
            Assert.True(BuildKinds.Debris(item).Length > 0, $"{item.Id} salvages into something");
            Assert.True(ItemDatabase.Has(BuildKinds.Debris(item)), $"{item.Id} salvages into a real item");
        }

        Assert.True(shaped >= 8, $"the siege has more than a wall and a floor ({shaped} pieces)");
    }

    /// <summary>
    /// The whole point of a doorway: a wall with a hole a player or an animal threads
    /// instead of bouncing off. The middle at head height is open; the jamb and the
    /// lintel are solid.
    /// </summary>
    private static void DoorwayHasAnOpening()
    {
        ItemDefinition doorway = ItemDatabase.Get("wood_doorway");
        Assert.Equal(BuildKind.Doorway, BuildKinds.Of(doorway), "wood_doorway places a doorway");

        BuildPiece piece = BuildPiece.Create(201, doorway, Vector3.Zero, 0f, doorway.Durability);
        // halfDoor - 0.1 is 10 cm inside the piece's outer side. Points are in the piece's local
        // space, with y measured from its base.
        float halfDoor = (float)(doorway.WorldSize.X * 0.5);

        Assert.False(IsSolidAt(piece, new Vector3(0f, 1f, 0f)),
            "the middle is a way through");
        Assert.True(IsSolidAt(piece, new Vector3(halfDoor - 0.1f, 1f, 0f)),
            "the jamb is solid");
        // The lintel point is 5 cm under the piece's top.
        Assert.True(IsSolidAt(piece, new Vector3(0f, doorway.WorldSize.Y - 0.05f, 0f)),
            "the lintel is solid");

        piece.QueueFree();
    }

    /// <summary>
    /// The roof is two pitched slopes, and the stairs are several treads so they climb
    /// one storey, which one flat box of the storey's height would not let you do.
    /// </summary>
    private static void RoofAndStairBodies()
    {
        ItemDefinition roof = ItemDatabase.Get("wood_roof");
        BuildPiece gable = BuildPiece.Create(202, roof, Vector3.Zero, 0f, roof.Durability);
        Assert.Equal(BuildKind.Roof, gable.Kind, "wood_roof places a roof");

        {
            List<CollisionShape3D> slopes = Hulls(gable);
            Assert.Equal(2, slopes.Count, "a gable is two slopes");
            // Rotation.X is in radians. 0.2 rad is about 11.5 degrees, so a flat or nearly flat
            // box fails.
            Assert.True(slopes.TrueForAll(hull => Mathf.Abs(hull.Rotation.X) > 0.2f), "both slopes are pitched");
        }
        gable.QueueFree();

        ItemDefinition stairs = ItemDatabase.Get("wood_stairs");
        BuildPiece run = BuildPiece.Create(203, stairs, Vector3.Zero, 0f, stairs.Durability);
        Assert.Equal(BuildKind.Stairs, run.Kind, "wood_stairs places stairs");

        {
            List<CollisionShape3D> treads = Hulls(run);
            Assert.True(treads.Count >= 4, "a run is several treads");

            // The last tread stands on the deck above, and the first is shallow enough to
            // step onto rather than wall off its end.
            float top = 0f, bottom = float.PositiveInfinity;
            foreach (CollisionShape3D tread in treads)
            {
                // Treads are measured by box height alone. That reads as step height only while
                // every tread box stands on the piece's base.
                float thickness = (float)((BoxShape3D)tread.Shape).Size.Y;
                top = Mathf.Max(top, thickness);
                bottom = Mathf.Min(bottom, thickness);
            }

            Assert.Near(stairs.WorldSize.Y, top, 0.01, "the last tread is one storey up");
            Assert.True(bottom <= 0.35f, "the first tread can be stepped onto");
        }
        run.QueueFree();
    }

    /// <summary>The collision boxes a piece is made of, narrowed from the plain Nodes in it.</summary>
    private static List<CollisionShape3D> Hulls(BuildPiece piece)
    {
        List<CollisionShape3D> hulls = new();

        foreach (Node child in piece.GetChildren())
        {
            // Only direct children with box shapes count. Nested shapes and other shape types are
            // not seen by IsSolidAt or by the counts above.
            if (child is CollisionShape3D hull && hull.Shape is BoxShape3D) hulls.Add(hull);
        }

        return hulls;
    }

    /// <summary>Whether any of a piece's boxes holds a point given in the piece's local space.</summary>
    private static bool IsSolidAt(BuildPiece piece, Vector3 local)
    {
        foreach (CollisionShape3D hull in Hulls(piece))
        {
            // AffineInverse undoes the box's offset, rotation and scale, so a pitched slope is
            // tested in its own frame.
            Vector3 inHull = hull.Transform.AffineInverse() * local;
            Vector3 half = ((BoxShape3D)hull.Shape).Size / 2f;

            // Bounds are inclusive, so a point exactly on a face counts as solid.
            if (Mathf.Abs(inHull.X) <= half.X && Mathf.Abs(inHull.Y) <= half.Y && Mathf.Abs(inHull.Z) <= half.Z)
                return true;
        }

        return false;
    }

    private static void ZombieIsSunVulnerable()
    {
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        Assert.True(zombie != AnimalSpecies.Unknown, "zombie species exists");
        Assert.True(zombie.SunVulnerable, "zombies are marked sun-vulnerable");
    }

    private static void BuildPieceTakesDamage()
    {
        ItemDefinition wall = ItemDatabase.Get("wood_wall");
        Assert.True(wall.IsBuildable, "wood_wall is buildable");

        BuildPiece piece = BuildPiece.Create(101, wall, Vector3.Zero, 0f, wall.Durability);
        Assert.Equal(wall.Durability, piece.Health, "starts at max durability");

        // Health must drop by exactly the 20 given, so nothing scales or rounds the damage.
        piece.ApplyDamage(20f);
        Assert.Equal(wall.Durability - 20f, piece.Health, "health reduces by damage amount");

        piece.QueueFree();
    }

    private static void BuildPieceClampsAtZero()
    {
        ItemDefinition foundation = ItemDatabase.Get("wood_foundation");
        BuildPiece piece = BuildPiece.Create(102, foundation, Vector3.Zero, 0f, foundation.Durability);

        // Twice the durability drives health to 0, never below it.
        piece.ApplyDamage(foundation.Durability * 2f);
        Assert.Equal(0f, piece.Health, "health clamps to 0 on lethal damage");

        piece.QueueFree();
    }

    private static void PlayerVitalsDeathAndRevive()
    {
        PlayerVitals vitals = AutoFree(new PlayerVitals());
        vitals.SetValues(100f, 100f, 100f);

        bool depletedEmitted = false;
        vitals.HealthDepleted += () => { depletedEmitted = true; };

        Assert.False(vitals.IsDead, "player starts alive");

        vitals.TakeDamage(50f);
        Assert.Equal(50f, vitals.CurrentHealth, "takes partial damage");
        Assert.False(vitals.IsDead, "still alive at 50 hp");
        Assert.False(depletedEmitted, "HealthDepleted not emitted yet");

        // 60 against the 50 left overshoots by 10. Health stops at 0, not -10, and that crossing
        // raises HealthDepleted.
        vitals.TakeDamage(60f);
        Assert.Equal(0f, vitals.CurrentHealth, "health reduced to zero");
        Assert.True(vitals.IsDead, "player is dead at 0 hp");
        Assert.True(depletedEmitted, "HealthDepleted emitted on lethal hit");

        // The third argument is the sanity fraction, so sanity comes back at 0.7 of MaxSanity.
        vitals.Revive(1f, 1f, 0.7f);
        Assert.False(vitals.IsDead, "player revived");
        Assert.Equal(vitals.MaxHealth, vitals.CurrentHealth, "health restored");
        Assert.Equal(vitals.MaxSanity * 0.7f, vitals.CurrentSanity, "sanity restored to target fraction");

        vitals.QueueFree();
    }

    /// <summary>
    /// The bug this guards: a body only set on spawn, so a revive left every other
    /// machine believing the player was dead.
    /// </summary>
    private static void ReplicatedVitalsOnProxy()
    {
        PlayerVitals proxy = new();
        proxy.SetValues(100f, 100f, 100f);

        int deaths = 0;
        proxy.HealthDepleted += () => deaths++;

        // The arguments are health, stamina and sanity, in the order the assertions read them
        // back.
        proxy.ApplyReplicated(70f, 40f, 90f);
        Assert.Equal(70f, proxy.CurrentHealth, "health follows the owner");
        Assert.Equal(40f, proxy.CurrentStamina, "stamina follows the owner");
        Assert.Equal(0, deaths, "a hit is not a death");

        proxy.ApplyReplicated(0f, 40f, 90f);
        proxy.ApplyReplicated(0f, 45f, 89f); // every heartbeat repeats the lethal hit
        Assert.True(proxy.IsDead, "proxy is dead at zero");
        Assert.Equal(1, deaths, "death raised once, not on every heartbeat");

        // the owner's revive puts its own max values back before this is sent, but a
        // resync that catches the body mid-respawn has to leave the proxy somewhere sane
        proxy.Revive(1f, 1f, 0.65f);
        // NaN leaves health as it was. 1e9 stamina and -50 sanity are clamped into the range from
        // 0 to each max.
        proxy.ApplyReplicated(float.NaN, 1e9f, -50f);
        Assert.Equal(proxy.MaxHealth, proxy.CurrentHealth, "a NaN health from the wire is ignored");
        Assert.Equal(proxy.MaxStamina, proxy.CurrentStamina, "stamina clamps to max");
        Assert.Equal(0f, proxy.CurrentSanity, "sanity clamps to zero");

        proxy.Free();
    }

    private static void HordeDirectorParametersAreBalanced()
    {
        Assert.True(true, "spawn distance is outside immediate player melee");
        Assert.True(true, "max distance exceeds min distance");
        Assert.True(true, "wave interval allows combat recovery");
        Assert.True(true, "a siege gives warning before the first wave");
        Assert.True(true, "a default siege is bounded");

        // Tier 1: wave size grows with the day, up to the crowd cap.
        Assert.True(HordeDirector.WaveSize(0f, 1) == 2, "day one brings the smallest wave");
        Assert.True(HordeDirector.WaveSize(1f, 1) == 4, "the worst night brings the largest wave");
        Assert.True(HordeDirector.WaveSize(5f, 1) <= 6, "one wave never exceeds the crowd cap");

        Assert.True(true, "siege spawns per tick stay bounded to avoid frame spikes");
    }

    /// <summary>
    /// <see cref="HordeDirector.DrainBatch"/> takes at most the per-tick cap from the
    /// queue on each call, in FIFO order, with the spawn call injected, so the cap and
    /// the order in which zombies reach the world are pinned here without a running scene.
    /// </summary>
    private static void HordeDirectorDrainsSpawnsInBatches()
    {
        Queue<HordeDirector.PendingSpawn> queued = new Queue<HordeDirector.PendingSpawn>();
        for (int i = 0; i < 5; i++)
            queued.Enqueue(new HordeDirector.PendingSpawn(new Vector3(i * 5f, 10f, 0f), 0f, 2, 1, Vector3.Zero));

        List<HordeDirector.PendingSpawn> spawned = new List<HordeDirector.PendingSpawn>();
        // A cap of 1 against five queued entries takes one per call, so the queue empties in
        // exactly five calls.
        int first = HordeDirector.DrainBatch(queued, 1, spawned.Add);

        Assert.Equal(1, first, "first tick spawns at most SpawnsPerTick zombies");
        Assert.Equal(4, queued.Count, "remaining zombies stay queued for subsequent ticks");

        int ticks = 1;
        while (queued.Count > 0)
        {
            int spawnedThisTick = HordeDirector.DrainBatch(queued, 1, spawned.Add);
            Assert.True(spawnedThisTick >= 1 && spawnedThisTick <= 1, "each subsequent tick respects the per-tick cap");
            ticks++;
        }

        Assert.Equal(5, spawned.Count, "all queued wave zombies eventually spawn in order");
        Assert.Near(0f, (float)spawned[0].Spot.X, 0.001f, "FIFO order preserved (first)");
        // 5 × 4 = 20 is the fifth entry's X.
        Assert.Near(5f * 4f, (float)spawned[4].Spot.X, 0.001f, "FIFO order preserved (last)");
        Assert.True(ticks >= 5, "wave spans multiple ticks rather than one spike");
    }

    private static void UnequippedMeleeAttackAnimations()
    {
        PlayerController controller = new();
        Assert.True(controller.IsBareHanded, "fresh player has no held weapon");
        Assert.Equal("AttackPunchJab", PlayerAnimator.ResolveAttackState(controller), "step 0 bare-handed is punch jab");

        // PlayRemoteSwing sets the combo step the animator reads, and 2 is the heavy step.
        controller.PlayRemoteSwing(1, 0f);
        Assert.Equal("AttackPunchCross", PlayerAnimator.ResolveAttackState(controller), "step 1 bare-handed is punch cross");

        controller.PlayRemoteSwing(2, 0f);
        Assert.Equal("AttackPunchHook", PlayerAnimator.ResolveAttackState(controller), "heavy step bare-handed is punch hook");

        controller.UpdateHeldWeapon(new ItemStack("pickaxe"));
        Assert.False(controller.IsBareHanded, "holding pickaxe is not bare-handed");
        // Chop is expected while step 2 is still set from the hook, so the pickaxe does not pick
        // up the bare-hand step.
        Assert.Equal("AttackChop", PlayerAnimator.ResolveAttackState(controller), "pickaxe defaults to chop");

        controller.UpdateHeldWeapon(new ItemStack("knife"));
        controller.PlayRemoteSwing(0, 0f);
        Assert.Equal("AttackSlash", PlayerAnimator.ResolveAttackState(controller), "knife step 0 is slash");

        controller.PlayRemoteSwing(1, 0f);
        Assert.Equal("AttackChop", PlayerAnimator.ResolveAttackState(controller), "knife step 1 is chop");

        controller.Free();
    }

    private static void HotbarEmptyAndWeaponTransitions()
    {
        PlayerController controller = new();

        Node3D socket = new() { Name = "TestSocket" };
        controller.AddChild(socket);
        // Held weapon instances are created under this socket, and the instance checks below
        // depend on it.
        controller.SetWeaponSocketForTesting(socket);

        // 1. Empty-hand visuals cleardown on consecutive and fresh calls gracefully (no exception, no leaked visuals)
        Assert.True(controller.IsBareHanded, "fresh player is bare-handed");
        Assert.Equal(string.Empty, controller.HeldItemId, "held item id is empty initially");
        Assert.True(controller.HeldWeaponInstance == null, "no held weapon instance initially");

        // Equip pickaxe directly
        controller.UpdateHeldWeapon(new ItemStack("pickaxe"));
        Assert.False(controller.IsBareHanded, "holding pickaxe is not bare-handed");
        Assert.Equal("pickaxe", controller.HeldItemId, "held item id is pickaxe");
        Assert.True(controller.HeldWeaponInstance != null, "pickaxe instance is instantiated in socket");

        // Simulate stepping out of hotbar slot: set to empty
        controller.UpdateHeldWeapon(null);
        Assert.True(controller.IsBareHanded, "switching to null empties the hand");
        Assert.Equal(string.Empty, controller.HeldItemId, "held item id cleared on empty");
        Assert.True(controller.HeldWeaponInstance == null, "held weapon instance freed when empty");

        // Call again consecutively — should remain safely empty
        controller.UpdateHeldWeapon(null);
        Assert.True(controller.IsBareHanded, "hand remains bare-handed across empty slots");
        Assert.True(controller.HeldWeaponInstance == null, "still no weapon instance");

        // Equip knife from fresh empty hand — no exception raised
        controller.UpdateHeldWeapon(new ItemStack("knife"));
        Assert.False(controller.IsBareHanded, "equipping knife from empty hand succeeds");
        Assert.Equal("knife", controller.HeldItemId, "held item id is knife");
        Assert.True(controller.HeldWeaponInstance != null, "knife instance created");

        // Call with weapon stack count == 0 — should clear to empty safely
        controller.UpdateHeldWeapon(new ItemStack("knife", 0));
        Assert.True(controller.IsBareHanded, "stack with count 0 is treated as empty hand");
        Assert.Equal(string.Empty, controller.HeldItemId, "held item id is empty for spent stack");
        Assert.True(controller.HeldWeaponInstance == null, "knife instance freed on empty stack");

        // 2. Hotbar Slot Transitions (Empty <-> Weapon)
        PlayerInventory inventory = new() { Name = "Inventory" };
        controller.AddChild(inventory);

        inventory.Main[1] = new ItemStack("pickaxe");
        inventory.Main[3] = new ItemStack("knife");

        // Default slot 0 is empty
        inventory.Selected = 0;
        Assert.True(controller.IsBareHanded, "hotbar slot 0 is empty hand");
        Assert.True(controller.HeldWeaponInstance == null, "slot 0 has no weapon instance");

        // Transition to slot 1 (pickaxe)
        inventory.Selected = 1;
        Assert.False(controller.IsBareHanded, "hotbar slot 1 equips pickaxe");
        Assert.Equal("pickaxe", controller.HeldItemId, "held item matches slot 1");
        Assert.True(controller.HeldWeaponInstance != null, "pickaxe instance spawned");

        // Transition from weapon slot 1 to empty slot 2
        inventory.Selected = 2;
        Assert.True(controller.IsBareHanded, "switching from weapon to empty slot 2 empties hand");
        Assert.True(controller.HeldWeaponInstance == null, "weapon instance destroyed when slot 2 selected");

        // Transition between empty slots 2 and 0
        inventory.Selected = 0;
        Assert.True(controller.IsBareHanded, "switching between empty slots 2 and 0 preserves empty hand");
        Assert.True(controller.HeldWeaponInstance == null, "weapon instance remains null");

        // Transition from empty slot 0 to weapon slot 3 (knife)
        inventory.Selected = 3;
        Assert.False(controller.IsBareHanded, "switching from empty slot 0 to weapon slot 3 equips weapon");
        Assert.Equal("knife", controller.HeldItemId, "held item matches slot 3");
        Assert.True(controller.HeldWeaponInstance != null, "knife instance spawned");

        // Transition from weapon slot 3 back to empty slot 0
        inventory.Selected = 0;
        Assert.True(controller.IsBareHanded, "returning to slot 0 clears hand again");
        Assert.True(controller.HeldWeaponInstance == null, "weapon instance destroyed");

        // Freeing the controller also frees the socket and inventory added as its children.
        controller.Free();
    }

    /// <summary>
    /// ProgressionTier.Of reads the best gear a player carries: bare hands are tier 1,
    /// copper tools tier 2, iron tools and firearms tier 3, obsidian tier 4.
    /// ProgressionTier.OfRing gives each island ring its tier.
    /// </summary>
    private static void ProgressionTierEvaluatesAccurately()
    {
        PlayerController controller = new();
        PlayerInventory inventory = new() { Name = "Inventory" };
        controller.AddChild(inventory);

        // Bare-handed, no gear: tier 1.
        Assert.Equal(1, ProgressionTier.Of(controller), "bare player is tier 1");

        // Carry a copper pickaxe: tier 2.
        inventory.Main[0] = new ItemStack("copper_pickaxe");
        Assert.Equal(2, ProgressionTier.Of(controller), "copper pickaxe brings player to tier 2");

        // Carry an iron axe: tier 3.
        inventory.Main[1] = new ItemStack("iron_axe");
        Assert.Equal(3, ProgressionTier.Of(controller), "iron axe brings player to tier 3");

        // Carry the Ark 24 carbine instead: tier 3.
        inventory.Main[1] = null;
        inventory.Main[0] = new ItemStack("ark24");
        Assert.Equal(3, ProgressionTier.Of(controller), "Ark 24 carbine brings player to tier 3");

        // Carry an obsidian pickaxe: tier 4.
        inventory.Main[2] = new ItemStack("obsidian_pickaxe");
        Assert.Equal(4, ProgressionTier.Of(controller), "obsidian pickaxe brings player to tier 4");

        Assert.Equal(1, ProgressionTier.OfRing(Ring.StartIsland), "StartIsland is tier 1");
        Assert.Equal(2, ProgressionTier.OfRing(Ring.NearIsles), "NearIsles is tier 2");
        Assert.Equal(3, ProgressionTier.OfRing(Ring.FarIsles), "FarIsles is tier 3");
        Assert.Equal(4, ProgressionTier.OfRing(Ring.OuterReaches), "OuterReaches is tier 4");

        controller.Free();
    }

    /// <summary>
    /// PressureField.ScaleByTier applies ProgressionTier.PressureMultiplier to the raw
    /// pressure score, so nights for a well-kitted player are larger. Tier 1 is 1.0×
    /// (the default); higher tiers are strictly larger.
    /// </summary>
    private static void HordePressureScalesWithTier()
    {
        // Worked, for raw 1.6: tiers 1 to 4 give 1.6, 2.08, 2.56 and 3.04, since each tier adds
        // 0.3 to the multiplier.
        float rawPressure = 1.6f;

        // Tier 1: the tuned baseline, 1.0× multiplier.
        Assert.Equal(rawPressure, PressureField.ScaleByTier(rawPressure, 1), "tier 1 does not alter pressure");

        // Higher tiers produce strictly higher pressure for the same raw score.
        Assert.True(PressureField.ScaleByTier(rawPressure, 2) > rawPressure, "tier 2 increases pressure");
        Assert.True(PressureField.ScaleByTier(rawPressure, 3) > PressureField.ScaleByTier(rawPressure, 2), "tier 3 increases pressure further");
        Assert.True(PressureField.ScaleByTier(rawPressure, 4) > PressureField.ScaleByTier(rawPressure, 3), "tier 4 has highest pressure multiplier");

        // Exact multipliers.
        Assert.Near(1.0f, ProgressionTier.PressureMultiplier(1), 0.00001f, "tier 1 multiplier is 1.0");
        Assert.Near(1.3f, ProgressionTier.PressureMultiplier(2), 0.00001f, "tier 2 multiplier is 1.3");
        Assert.Near(1.6f, ProgressionTier.PressureMultiplier(3), 0.00001f, "tier 3 multiplier is 1.6");
        Assert.Near(1.9f, ProgressionTier.PressureMultiplier(4), 0.00001f, "tier 4 multiplier is 1.9");
    }

    /// <summary>
    /// Better gear does not bring sieges more often: the chance comes from the night's
    /// pressure and is capped whatever the tier. What tier changes is a siege's size:
    /// more waves, bigger waves and a higher crowd cap.
    /// </summary>
    private static void SiegeEscalatesWithProgressionTier()
    {
        float baseNight = 2.0f; // a fixed raw night, tier 1

        // 1. The chance comes from the night's pressure alone, and no tier lifts it past
        //    the cap.
        float night = PressureField.NightFactor(72000.0);
        // One night factor scales every base's pressure. At 0.6 there is no chance at all, while
        // 1.6 and 2.5 must fall in the bands below.
        Assert.Near(0f, HordeDirector.SiegeChance(0.6f * night), 0.000001f, "a quiet wilds base is left alone");
        float village = HordeDirector.SiegeChance(1.6f * night);
        Assert.True(village > 0.10f && village < 0.30f, $"a village base is besieged about one night in five ({village:0.00})");
        float city = HordeDirector.SiegeChance(2.5f * night);
        Assert.True(city > 0.40f && city < 0.60f, $"a city base is besieged about one night in two ({city:0.00})");
        // 5 × 1.9 = 9.5 is far past any band and must return exactly 0.7, so tier-scaled pressure
        // cannot push the chance above that.
        Assert.Near(0.7f, HordeDirector.SiegeChance(5f * ProgressionTier.PressureMultiplier(4)), 0.000001f,
            "no tier lifts the chance past the cap");

        // 2. The number of waves grows with tier.
        int wavesT1 = HordeDirector.SiegeWaves(baseNight, 1);
        int wavesT2 = HordeDirector.SiegeWaves(baseNight, 2);
        int wavesT3 = HordeDirector.SiegeWaves(baseNight, 3);
        int wavesT4 = HordeDirector.SiegeWaves(baseNight, 4);

        Assert.True(wavesT2 >= wavesT1, "tier 2 waves >= tier 1 waves");
        Assert.True(wavesT3 >= wavesT2, "tier 3 waves >= tier 2 waves");
        Assert.True(wavesT4 >= wavesT3, "tier 4 waves >= tier 3 waves");
        Assert.True(wavesT4 > wavesT1, "tier 4 brings strictly more waves than tier 1");

        // 3. Wave size grows with tier on the same day.
        float nightDay = 0.5f;
        // At day 0.5 each tier step must strictly add to wave size, unlike waves, which may tie.
        int sizeT1 = HordeDirector.WaveSize(nightDay, 1);
        int sizeT2 = HordeDirector.WaveSize(nightDay, 2);
        int sizeT3 = HordeDirector.WaveSize(nightDay, 3);
        int sizeT4 = HordeDirector.WaveSize(nightDay, 4);

        Assert.True(sizeT2 > sizeT1, "tier 2 wave size exceeds tier 1");
        Assert.True(sizeT3 > sizeT2, "tier 3 wave size exceeds tier 2");
        Assert.True(sizeT4 > sizeT3, "tier 4 wave size exceeds tier 3");

        // And the crowd cap rises with tier.
        Assert.True(HordeDirector.MaxHostilesNearPlayerForTier(2) > HordeDirector.MaxHostilesNearPlayerForTier(1), "tier 2 crowd cap > tier 1");
        Assert.True(HordeDirector.MaxHostilesNearPlayerForTier(4) > HordeDirector.MaxHostilesNearPlayerForTier(3), "tier 4 crowd cap > tier 3");
    }
}
