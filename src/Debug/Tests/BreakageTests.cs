/*
 * Checks the game's breakage numbers by counting the blows, rounds or blasts it takes to break
 * trees, walls, doors and stones. Each test gets a target's health from TreeProfiles, an item's
 * Durability or StoneScatter. It gets the damage one hit lands from Breakage, either through Swing
 * or by calling Melee, Round or Blast directly. Blows turns the two into a count, and the count is
 * held to a range. Register adds every test to the suite it is given, and Tree builds the fixed
 * tree placements those tests share.
 */
using System;

namespace Zalteno.Core.Debug.Tests;

using Items;
using Zalteno.Core.World.Foliage;
using World;

/// <summary>What things are made of, and which tool parts them with what.</summary>
public static class BreakageTests
{
    /// <summary>
    /// Rounds up, so a partial last blow still counts: 100 health at 7 per blow is 14.29, which
    /// gives 15 blows. Damage of zero or less gives int.MaxValue, so "at least N" checks pass for a
    /// hit that does nothing.
    /// </summary>
    private static int Blows(float health, float landed) =>
        landed <= 0f ? int.MaxValue : (int)Math.Ceiling(health / landed);

    /// <summary>
    /// Looks up the tool by item id and passes that item's damage, tags and tier to Breakage.Melee
    /// along with the material. The optional tier goes through unchanged as Melee's last argument.
    /// </summary>
    private static float Swing(string tool, MaterialKind material, int? tier = null)
    {
        ItemDefinition item = ItemDatabase.Get(tool);
        return Breakage.Melee(item.Damage, item.Tags, item.Tier, material, tier);
    }

    /// <summary>
    /// Each suite.Test call pairs a description, used as the test's name, with its body.
    /// </summary>
    public static void Register(Core.Debug.SelfTest.Suite suite)
    {
        suite.Test("the material table reads and every material has a hint", () =>
        {
            // Covers every member of the enum, so a material kind with no table entry fails here
            // rather than at play time.
            foreach (MaterialKind kind in Enum.GetValues<MaterialKind>())
            {
                // The test treats "another tool" as the text HintFor returns when a material has
                // no hint of its own.
                Core.Debug.SelfTest.Assert.True(
                    Breakage.HintFor(kind) != "another tool",
                    kind + " is in Data/Materials.json with a hint");
                // Every material must have a tier between 1 and 4.
                Core.Debug.SelfTest.Assert.InRange(
                    Breakage.TierOf(kind), 1, 4, kind + "'s tier");
            }

            // Only the first kind is checked, so a tool may have further kinds after its main one.
            Core.Debug.SelfTest.Assert.Equal<BlowKind>(
                BlowKind.Chop, Breakage.KindsOf(ItemDatabase.Get("axe").Tags)[0],
                "an axe chops");

            Core.Debug.SelfTest.Assert.Equal<BlowKind>(
                BlowKind.Crush, Breakage.KindsOf(ItemDatabase.Get("sledgehammer").Tags)[0],
                "a sledge crushes");

            // Nothing equipped, and a torch, are both bare hands.
            Core.Debug.SelfTest.Assert.Equal<BlowKind>(
                BlowKind.Bare, Breakage.KindsOf(null)[0], "an empty hand is bare");

            // The torch has tags, but none of them make it a tool, so its first kind is Bare, the
            // same as an empty hand.
            Core.Debug.SelfTest.Assert.Equal<BlowKind>(
                BlowKind.Bare, Breakage.KindsOf(ItemDatabase.Get("torch").Tags)[0],
                "a torch is no tool");
        });

        suite.Test("a grown birch is about fifteen stone-axe blows, half that with iron", () =>
        {
            // Mesh 0 at scale 1.8 is the grown birch that this test and the firearm test both use.
            TreePlacement birch = Tree(meshIndex: 0, scale: 1.8f);
            float health = TreeProfiles.HealthOf(birch);

            int stone = Blows(health, Swing("axe", MaterialKind.Softwood));
            int iron = Blows(health, Swing("iron_axe", MaterialKind.Softwood));

            // The design's numbers: fifteen by hand-made stone, seven by iron.
            Core.Debug.SelfTest.Assert.InRange(stone, 11, 18, "a grown birch, stone axe blows");
            // The ranges are loose bands around the design's fifteen and seven blows, so small
            // tuning changes don't fail them.
            Core.Debug.SelfTest.Assert.InRange(iron, 5, 9, "a grown birch, iron axe blows");
            // Example: stone 15 and iron 8 gives 13.6 ≤ 15, which passes, while iron 9 gives 15.3,
            // which fails.
            Core.Debug.SelfTest.Assert.True(
                iron * 1.7f <= stone, $"iron ({iron}) is about twice as quick as stone ({stone})");

            // Bucking the felled trunk is the easier half of a felling.
            Core.Debug.SelfTest.Assert.True(
                TreeProfiles.TrunkHealthOf(birch) < health, "bucking the felled trunk is less work than felling");
        });

        suite.Test("maple wants better than a stone axe", () =>
        {
            // Mesh 5 is the maple, and it is struck as Hardwood.
            float maple = TreeProfiles.HealthOf(Tree(meshIndex: 5, scale: 1.8f));
            int stone = Blows(maple, Swing("axe", MaterialKind.Hardwood));
            int copper = Blows(maple, Swing("copper_axe", MaterialKind.Hardwood));

            Core.Debug.SelfTest.Assert.InRange(copper, 18, 35, "a grown maple, copper axe blows");

            // The stone axe must take more than twice the copper axe's blows, yet stay under 200,
            // so a low-tier tool is slowed on hardwood without being useless.
            Core.Debug.SelfTest.Assert.True(
                stone > copper * 2, $"a stone axe ({stone}) is far slower on maple than copper ({copper})");
            Core.Debug.SelfTest.Assert.True(stone < 200,
                $"but not hopeless ({stone}): the tier rule is a slope, not a wall");
        });

        suite.Test("a thicker trunk is more work than a taller thin one", () =>
        {
            TreePlacement thickMaple = Tree(meshIndex: 5, scale: 1.8f);
            TreePlacement tallPine = Tree(meshIndex: 23, scale: 1.8f);
            // This precondition makes the next check meaningful: the thicker maple must out-weigh
            // the pine even though the pine is taller.
            Core.Debug.SelfTest.Assert.True(tallPine.Height > thickMaple.Height, "the pine is the taller");
            Core.Debug.SelfTest.Assert.True(
                TreeProfiles.HealthOf(thickMaple) > TreeProfiles.HealthOf(tallPine),
                "the thick maple is the more work");
        });

        suite.Test("a sapling is brush: a blade or bare hands take it", () =>
        {
            // The same birch mesh at scale 0.5 is placed at the Sapling stage.
            TreePlacement sapling = Tree(meshIndex: 0, scale: 0.5f);
            Core.Debug.SelfTest.Assert.Equal<TreeStage>(
                TreeStage.Sapling, sapling.Stage, "scale 0.5 is a sapling");

            // MaterialOf takes the stage as well as the mesh, which is how one mesh can be
            // Softwood grown and Brush as a sapling.
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Brush, TreeProfiles.MaterialOf(sapling.MeshIndex, sapling.Stage),
                "a sapling is brush");

            float health = TreeProfiles.HealthOf(sapling);
            Core.Debug.SelfTest.Assert.InRange(
                Blows(health, Swing("axe", MaterialKind.Brush)), 1, 2, "an axe takes a sapling");
            Core.Debug.SelfTest.Assert.InRange(
                Blows(health, Swing("knife", MaterialKind.Brush)), 1, 3, "a knife takes a sapling");
            // Damage 5, null tags and tier 1 are the bare-hand values, the same ones used for the
            // fist against stone below.
            Core.Debug.SelfTest.Assert.InRange(
                Blows(health, Breakage.Melee(5, null, 1, MaterialKind.Brush)), 5, 15, "bare hands take a sapling, slowly");
        });

        suite.Test("a stone wall is about thirty sledge blows; a wood wall ten of an axe", () =>
        {
            // A built piece's health is its item's Durability.
            float stone = ItemDatabase.Get("stone_wall").Durability;
            float wood = ItemDatabase.Get("wood_wall").Durability;

            Core.Debug.SelfTest.Assert.InRange(
                Blows(stone, Swing("sledgehammer", MaterialKind.Masonry)), 25, 35, "a stone wall, sledge blows");
            Core.Debug.SelfTest.Assert.InRange(
                Blows(stone, Swing("iron_pickaxe", MaterialKind.Masonry)), 25, 35, "a stone wall, iron pick blows");

            // Ten swings of the stone axe, or twelve of the crowbar: a shack
            // is a raid, not a weekend.
            Core.Debug.SelfTest.Assert.InRange(
                Blows(wood, Swing("axe", MaterialKind.Timber)), 8, 14, "a wood wall, stone axe blows");
            Core.Debug.SelfTest.Assert.InRange(
                Blows(wood, Swing("sledgehammer", MaterialKind.Timber)), 8, 14, "a wood wall, sledge blows");
            // The crowbar is given a higher band than the axe and the sledge.
            Core.Debug.SelfTest.Assert.InRange(
                Blows(wood, Swing("crowbar", MaterialKind.Timber)), 12, 20, "a wood wall, crowbar blows");
        });

        suite.Test("the wrong tool lands a few percent, not nothing", () =>
        {
            float stone = ItemDatabase.Get("stone_wall").Durability;

            // A fist (the bare-hand damage is 5) and a knife both take an age.
            Core.Debug.SelfTest.Assert.True(
                Blows(stone, Breakage.Melee(5, null, 1, MaterialKind.Masonry)) > 1000,
                "a fist does next to nothing to a stone wall");
            Core.Debug.SelfTest.Assert.True(
                Blows(stone, Swing("knife", MaterialKind.Masonry)) > 500, "nor does a knife");

            // IsWrongTool decides from the tool's tags and the material alone.
            Core.Debug.SelfTest.Assert.True(
                Breakage.IsWrongTool(ItemDatabase.Get("axe").Tags, MaterialKind.Stone),
                "an axe is the wrong tool for stone");
            Core.Debug.SelfTest.Assert.True(
                Breakage.IsWrongTool(ItemDatabase.Get("pickaxe").Tags, MaterialKind.Softwood),
                "a pick is the wrong tool for a tree");
            Core.Debug.SelfTest.Assert.False(
                Breakage.IsWrongTool(ItemDatabase.Get("sledgehammer").Tags, MaterialKind.Stone),
                "a sledge breaks stone");

            // But not to zero, so nothing anywhere is ever unbreakable.
            float knife = Swing("knife", MaterialKind.Softwood);
            // Any tool must land more than zero, so no target is unbreakable.
            Core.Debug.SelfTest.Assert.True(knife > 0f, "the wrong tool still lands something");
            // The wrong tool's floor is capped at 5% of its damage: a knife of damage 20 may land
            // at most 1.
            Core.Debug.SelfTest.Assert.True(
                knife <= ItemDatabase.Get("knife").Damage * 0.05f,
                "but only a few percent");
        });

        suite.Test("a better pick breaks a boulder's stones faster", () =>
        {
            // This is the health of one stone from a large pile, the number of blows both picks
            // are measured against.
            float stone = StoneScatter.HealthOfPiece(StoneScatter.Tier.Large, 15);

            int flint = Blows(stone, Swing("flint_pickaxe", MaterialKind.Stone));
            int iron = Blows(stone, Swing("iron_pickaxe", MaterialKind.Stone));
            Core.Debug.SelfTest.Assert.True(
                flint > iron, $"a flint pick ({flint}) takes more blows to a large pile's stone than an iron one ({iron})");
            Core.Debug.SelfTest.Assert.InRange(
                flint, 2, 4, "flint pick blows to one stone of a large pile");
        });

        suite.Test("hand guns do nothing to stone and next to nothing to a tree", () =>
        {
            // Scans the whole item database and skips items with no Firearm spec, so any gun added
            // later is held to these rules automatically.
            foreach (ItemDefinition gun in ItemDatabase.All)
            {
                if (gun.Firearm is not { } spec) continue;
                // A gun's structure damage is its Damage scaled by the spec's Structural fraction,
                // which is at most 0.03 by the check below.
                float structural = gun.Damage * spec.Structural;

                // For each of these natural or heavy materials, Round must return exactly zero at
                // the gun's structural tier.
                foreach (MaterialKind kind in new[]
                {
                    MaterialKind.Stone, MaterialKind.Ore, MaterialKind.Earth,
                    MaterialKind.Masonry, MaterialKind.Metal, MaterialKind.Wreck,
                })
                    Core.Debug.SelfTest.Assert.Equal(
                        0f, Breakage.Round(structural, spec.StructuralTier, kind),
                        $"{gun.Id} does nothing to {kind}");

                // Each gun must need at least 100 rounds to fell the same grown birch used by the
                // axe test.
                float birch = TreeProfiles.HealthOf(Tree(meshIndex: 0, scale: 1.8f));
                float per = Breakage.Round(structural, spec.StructuralTier, MaterialKind.Softwood);
                Core.Debug.SelfTest.Assert.True(
                    Blows(birch, per) >= 100,
                    $"{gun.Id} takes at least a hundred shots to fell a grown birch ({Blows(birch, per)})");

                Core.Debug.SelfTest.Assert.True(
                    spec.Structural <= 0.03f,
                    $"carried gun {gun.Id} does only a little structure damage");
            }
        });

        suite.Test("a mounted gun chews wood and reaches laid stone, not boulders", () =>
        {
            // A fixed structural damage, paired with tier 2 in every Round call in this test.
            float structural = 19.800001f;

            // A wood door falls in a handful of rounds…
            Core.Debug.SelfTest.Assert.InRange(
                Blows(ItemDatabase.Get("wood_door").Durability,
                    Breakage.Round(structural, 2, MaterialKind.Timber)), 5, 20,
                "a mounted gun's rounds through a wood door");

            // …laid stone takes it, a boulder does not even notice.
            Core.Debug.SelfTest.Assert.True(
                Breakage.Round(structural, 2, MaterialKind.Masonry) > 0f,
                "a mounted gun reaches laid stone");
            // At tier 2, Round reaches Masonry but gives exactly zero on Stone and Metal.
            Core.Debug.SelfTest.Assert.Equal(0f,
                Breakage.Round(structural, 2, MaterialKind.Stone), "but does nothing to a boulder");
            Core.Debug.SelfTest.Assert.Equal(0f,
                Breakage.Round(structural, 2, MaterialKind.Metal), "nor to iron");
        });

        suite.Test("a close blast flattens timber and takes most of a stone wall", () =>
        {
            // One blast of 320 must do at least a wood wall's full Durability.
            Core.Debug.SelfTest.Assert.True(
                Breakage.Blast(320f, MaterialKind.Timber) >= ItemDatabase.Get("wood_wall").Durability,
                "a close blast takes a wood wall");

            // The same blast must take between half and nine tenths of a stone wall's Durability.
            Core.Debug.SelfTest.Assert.InRange(
                Breakage.Blast(320f, MaterialKind.Masonry) / ItemDatabase.Get("stone_wall").Durability, 0.5f, 0.9f,
                "a close blast's share of a stone wall");
        });

        // OfPiece reads a material from the item's tags, whatever the item's name or id suggests.
        suite.Test("a piece is made of what its tags say", () =>
        {
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Masonry, Breakage.OfPiece(ItemDatabase.Get("stone_wall")), "a stone wall is masonry");
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Masonry, Breakage.OfPiece(ItemDatabase.Get("concrete_window")), "concrete is masonry");
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Masonry, Breakage.OfPiece(ItemDatabase.Get("forge")), "a forge says it is masonry");
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Timber, Breakage.OfPiece(ItemDatabase.Get("wood_wall")), "a wood wall is timber");
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Metal, Breakage.OfPiece(ItemDatabase.Get("stove")), "a stove is metal");
            Core.Debug.SelfTest.Assert.Equal<MaterialKind>(
                MaterialKind.Brush, Breakage.OfPiece(ItemDatabase.Get("hedge_small")), "a hedge is brush");
        });
    }

    /// <summary>
    /// Only the mesh and the scale vary; every other constructor argument is the same for each tree
    /// built here. That leaves mesh and scale as the only source of stage and health differences
    /// between the test trees.
    /// </summary>
    private static TreePlacement Tree(int meshIndex, float scale) =>
        new(new TreeId(1, 2), Godot.Vector3.Zero, meshIndex, 0f, scale, (1f, 1f, 1f), 1f, 0f);
}
