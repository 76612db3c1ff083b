using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class PaintTests
{
    private static string Scratch => "user://saves/selftest/paint";

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("Every paint has a pot item and a recipe, suits a material, and the brush is a tool of its own", Catalog);
        suite.Test("Pieces are filed by kind and material: walls, floors, roofs, framing, doors; stone, wood; nothing else", Classes);
        suite.Test("A pot holds paint by area: it does not stack, drains as it covers, and does about nine wall sides", Pots);
        suite.Test("The brush and every pot have a model and an icon, and a pot reads as paint left, not condition", Looks);
        suite.Test("The aimed face is picked from the hit normal against the piece's axis", Faces);
        suite.Test("Two coats pack into a piece and one face changes without the other", Packing);
        suite.Test("The shader data carries both coats exactly, and a bare piece is all zeros", ShaderData);
        suite.Test("Coats ride the late-join batch codec", Codec);
        suite.Test("Coats are saved by paint id and survive a reordered catalog", Saved);
        suite.Test("The wallpaper roller lays only patterns, the brush only colours, each on its own faces and from rolls", Roller);
    }

    private static void Catalog()
    {
        // Reloading makes each test read the data files afresh, whatever ran before it.
        ItemDatabase.Reload();
        RecipeDatabase.Reload();
        PaintCatalog.Reload();

        Assert.True(PaintCatalog.All.Count > 0, "Data/Paints.json has no paints");
        // Index 0 means bare, so a byte per face leaves 1..255 for paints, and no more than 255
        // can exist.
        Assert.True(PaintCatalog.All.Count <= byte.MaxValue, "more paints than a byte per face can name");

        foreach (var paint in PaintCatalog.All)
        {
            // A paint whose pot does not exist or cannot be made cannot be had.
            Assert.True(ItemDatabase.Has(paint.PotItemId), $"{paint.Id}: pot item {paint.PotItemId} does not exist");
            // Pots are resources because pots lying on the ground are only drawn on when they are.
            Assert.True(ItemDatabase.Get(paint.PotItemId).Category == ItemCategory.Resource,
                $"{paint.Id}: a pot must be a resource, or pots on the ground are not drawn on");
            Assert.True(RecipeDatabase.Has(paint.PotItemId), $"{paint.Id}: no recipe makes {paint.PotItemId}");
            Assert.True(paint.On.Count > 0, $"{paint.Id} suits no material");

            // Each paint must be found again both by its index and by its id.
            Assert.Equal(paint, PaintCatalog.At(paint.Index), $"{paint.Id}: its index does not find it");
            Assert.Equal(paint, PaintCatalog.Find(paint.Id), $"{paint.Id}: its id does not find it");
        }

        Assert.True(PaintCatalog.For(PaintMaterial.Wood).Any() && PaintCatalog.For(PaintMaterial.Stone).Any(),
            "both wood and stone need paints of their own");
        // Packing and scraping use 0 for an unpainted face, so no paint may ever sit at index 0.
        Assert.True(PaintCatalog.At(0) is null, "index 0 is bare, not a paint");

        Assert.True(ItemDatabase.Has("paintbrush"), "there is no paintbrush item");
        var brush = ItemDatabase.Get("paintbrush");
        Assert.True(brush.IsPaintbrush, "the paintbrush is not a paintbrush");
        Assert.False(brush.IsHammer, "the paintbrush opens the build menu");
        Assert.False(ItemDatabase.Get("hammer").IsPaintbrush, "the hammer paints");
        Assert.True(RecipeDatabase.Has("paintbrush"), "nothing makes a paintbrush");
    }

    private static void Looks()
    {
        ItemDatabase.Reload();
        PaintCatalog.Reload();

        // They are pictured in the world and in slots, so each needs a model and an icon.
        var looked = PaintCatalog.All.Select(p => p.PotItemId).Append("paintbrush").Append("wallpaper_roller");
        foreach (var id in looked)
        {
            var def = ItemDatabase.Get(id);
            Assert.True(def.ModelPath.Length > 0 && ResourceLoader.Exists(def.ModelPath), $"{id}: no model ({def.ModelPath})");
            Assert.True(def.IconPath.Length > 0 && ResourceLoader.Exists(def.IconPath), $"{id}: no icon ({def.IconPath})");
        }

        // The brush and the roller are held by a Handle the hand places them by.
        var brushModel = ResourceLoader.Load<PackedScene>(ItemDatabase.Get("paintbrush").ModelPath)?.Instantiate<Node3D>();
        // With owned false, the search does not skip nodes that have no owner.
        Assert.True(brushModel?.FindChild("Handle", true, false) is Node3D,
            "the paintbrush has no Handle to hold it by");
        // A node that was never added to the tree is not freed with it, so it is freed here.
        brushModel?.Free();

        var rollerModel = ResourceLoader.Load<PackedScene>(ItemDatabase.Get("wallpaper_roller").ModelPath)?.Instantiate<Node3D>();
        Assert.True(rollerModel?.FindChild("Handle", true, false) is Node3D,
            "the wallpaper roller has no Handle to hold it by");
        rollerModel?.Free();

        // The roller has a cursor of its own.
        Assert.True(ResourceLoader.Exists("res://Assets/Cursors/tool_roller.png"), "the roller has no cursor");

        // What a shelf reads for a pot: paint left, not condition.
        Assert.Equal("44%  (about 16 m²)", ItemTooltip.PaintLeft(0.44f, 36), "a pot's reading");
        // Zero reads as EMPTY rather than 0%. The line above is 0.44 × 36 = 15.84 m², shown
        // rounded as about 16.
        Assert.Equal("EMPTY", ItemTooltip.PaintLeft(0f, 36), "an empty pot's reading");

        // The brush cursor shows the colour chosen for the face it is aimed at.
        var player = new PlayerController();
        var wood = ItemDatabase.Get("wood_wall");
        var page = PaintSurface.ClassOf(wood);
        var aimed = new PaintAim(1, wood, page, PaintMaterial.Wood, PaintSide.Front, PaintSlot.Outer, 0);
        var red = PaintCatalog.Find("falu_red");
        Assert.Equal(Colors.White, SessionHud.PaintCursorColour(aimed, player), "nothing chosen: a white brush");
        // The key is the same page, material and slot the aim carries. Any other key would leave
        // the cursor white.
        player.PaintChoices[(page, PaintMaterial.Wood, PaintSlot.Outer)] = red.Index;
        Assert.Equal(red.Colour, SessionHud.PaintCursorColour(aimed, player), "the chosen colour on the brush");
        Assert.Equal(Colors.White, SessionHud.PaintCursorColour(null, player), "aimed at nothing: a white brush");
        // The controller was never added to the tree, so it must be freed by hand.
        player.Free();
    }

    private static void Pots()
    {
        ItemDatabase.Reload();
        PaintCatalog.Reload();

        ItemDefinition Piece(string id) => ItemDatabase.Get(id);

        // They drain as they are used, so they are worn goods — not stacked, and not fresh the moment they land.
        foreach (var paint in PaintCatalog.All)
        {
            var def = ItemDatabase.Get(paint.PotItemId);
            Assert.False(def.Stackable, $"{paint.Id}: a pot stacks, so it cannot keep what is left in it");
            Assert.True(def.Uses > 0, $"{paint.Id}: a pot needs uses (the m² it covers)");
            // TracksCondition is what lets a single pot keep how much paint it has left.
            Assert.True(new ItemStack(def.Id).TracksCondition, $"{paint.Id}: a pot does not track what is left in it");
            // Condition is spent in square metres, so the pot's uses and its cover must be the
            // same number.
            Assert.Equal(def.Uses, paint.PotCovers, $"{paint.Id}: the pot's cover is not its uses");
            // And it keeps: a pot left on the ground does not lose paint to the weather.
            Assert.True(Weathering.Of(def).WearPerDay <= 0f && !Weathering.Of(def).Perishes,
                $"{paint.Id}: a pot left on the ground loses paint to the weather");
        }

        // Wall and floor pieces are 2 m by 2 m on a face. A door is painted all round, so it carries its edges.
        Assert.Near(4f, PaintSurface.FaceArea(Piece("wood_wall")), 0.01f, "one side of a 2 x 2 m wall is 4 m²");
        Assert.Near(4f, PaintSurface.FaceArea(Piece("wood_floor")), 0.01f, "one side of a 2 x 2 m floor is 4 m²");
        Assert.True(PaintSurface.FaceArea(Piece("wood_roof")) > PaintSurface.FaceArea(Piece("wood_floor")),
            "a sloped roof takes more paint than a floor of the same footprint");
        // The 0.01 allows for float error when the door is exactly two wall sides.
        Assert.True(PaintSurface.FaceArea(Piece("wood_door")) > 2f * PaintSurface.FaceArea(Piece("wood_wall")) - 0.01f,
            "a door is painted all round, both sides and the edges");
        Assert.True(PaintSurface.FaceArea(Piece("wood_pillar")) >= 0.5f, "a post still takes a brushful");

        // About nine wall sides to a pot.
        var redSides = PaintCatalog.Find("falu_red").PotCovers / PaintSurface.FaceArea(Piece("wood_wall"));
        Assert.True(redSides >= 8f && redSides < 12f, $"a pot of Falu red does {redSides:0.#} wall sides; about nine was the plan");
    }

    private static void Classes()
    {
        ItemDatabase.Reload();

        // Each piece is filed under one page and one material; pieces that take no paint are filed under neither.
        var filed = new[]
        {
            ("wood_wall", PaintClass.Walls, PaintMaterial.Wood),
            ("stone_wall", PaintClass.Walls, PaintMaterial.Stone),
            ("wood_window", PaintClass.Walls, PaintMaterial.Wood), // a window frame is wall woodwork
            ("wood_floor", PaintClass.Floors, PaintMaterial.Wood),
            ("stone_floor", PaintClass.Floors, PaintMaterial.Stone),
            ("wood_roof_26", PaintClass.Roofs, PaintMaterial.Wood),
            ("wood_pillar", PaintClass.Framing, PaintMaterial.Wood),
            ("wood_door", PaintClass.Doors, PaintMaterial.Wood),
            ("storage_chest", PaintClass.None, PaintMaterial.None),
            ("workbench", PaintClass.None, PaintMaterial.None),
            ("hedge_small", PaintClass.None, PaintMaterial.None),
        };

        foreach (var (id, page, material) in filed)
        {
            Assert.True(ItemDatabase.Has(id), $"{id} is missing");
            var def = ItemDatabase.Get(id);
            Assert.Equal(page, PaintSurface.ClassOf(def), $"{id}: page");
            Assert.Equal(material, PaintSurface.MaterialOf(def), $"{id}: material");
        }

        // Only the material is checked here, so iron needs no page entry in the table.
        Assert.Equal(PaintMaterial.None, PaintSurface.MaterialOf(ItemDatabase.Get("iron_beam_2m")), "iron takes no paint");

        // The menu's rows are pages and materials a piece is filed under; none of them is unpaintable.
        var rows = Zalteno.Core.Client.Inventory.PaintMenu.OfferedRows();
        Assert.True(rows.Contains((PaintClass.Walls, PaintMaterial.Wood)) && rows.Contains((PaintClass.Walls, PaintMaterial.Stone)),
            "the menu offers no timber or no stone walls");
        // Item1 is the page and Item2 is the material.
        Assert.True(rows.All(row => row.Item2 != PaintMaterial.None && row.Item1 != PaintClass.None),
            "the menu offers an unpaintable row");
    }

    private static void Faces()
    {
        // An unturned wall's front faces +Z.
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Walls, 0f, Vector3.Back), "wall +Z face");
        Assert.Equal(PaintSide.Back, PaintSurface.SideOf(PaintClass.Walls, 0f, Vector3.Forward), "wall -Z face");
        // Its end edge, which is neither of its faces, reads as the front.
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Walls, 0f, Vector3.Right), "wall end edge");
        // Turned a quarter-turn, its front is the one that faces the turn: (sin 90, cos 90) = +X.
        var quarter = Mathf.Pi * 0.5f;
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Walls, quarter, Vector3.Right), "turned wall front");
        Assert.Equal(PaintSide.Back, PaintSurface.SideOf(PaintClass.Walls, quarter, Vector3.Left), "turned wall back");

        // A floor has a top and a bottom and nothing to turn.
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Floors, 1.3f, Vector3.Up), "floor top");
        Assert.Equal(PaintSide.Back, PaintSurface.SideOf(PaintClass.Floors, 1.3f, Vector3.Down), "floor underside");

        // A roof leans, so its underside points down and back along its pitch.
        var underside = new Vector3(0f, -0.9f, 0.44f).Normalized();
        Assert.Equal(PaintSide.Back, PaintSurface.SideOf(PaintClass.Roofs, 0f, underside), "roof underside");

        // A door's coat is on its forward face.
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Doors, 0f, Vector3.Forward), "a door has one coat");

        // A beam reads the same any way up and any way round.
        Assert.Equal(PaintSide.Front, PaintSurface.SideOf(PaintClass.Framing, 0f, Vector3.Down), "a beam has one coat");

        // The two coats a wall keeps: the indoor face is inner, the outdoor face is outer; a floor's underside is
        // the ceiling and a roof's top is the outer roof.
        Assert.Equal(PaintSlot.Inner, PaintSurface.SlotOf(PaintClass.Walls, PaintSide.Front, true), "a wall face indoors");
        Assert.Equal(PaintSlot.Outer, PaintSurface.SlotOf(PaintClass.Walls, PaintSide.Back, false), "a wall face outdoors");
        // For floors and roofs the slot follows the side alone. The indoors flag only decides it
        // for walls.
        Assert.Equal(PaintSlot.Inner, PaintSurface.SlotOf(PaintClass.Floors, PaintSide.Back, false), "a floor's underside is the ceiling");
        Assert.Equal(PaintSlot.Outer, PaintSurface.SlotOf(PaintClass.Roofs, PaintSide.Front, true), "a roof's top is the outer roof");
    }

    private static void Packing()
    {
        // Two 0..255 coats, and a face painted on its own leaves the other alone.
        var packed = PaintSurface.Pack(3, 7);
        // PaintSurface.On with a side must agree with Front and Back.
        Assert.Equal(3, PaintSurface.Front(packed), "front");
        Assert.Equal(7, PaintSurface.Back(packed), "back");
        Assert.Equal(7, PaintSurface.On(packed, PaintSide.Back), "on the back");

        var repainted = PaintSurface.With(packed, PaintSide.Front, 9);
        Assert.Equal(9, PaintSurface.Front(repainted), "the front did not take the new coat");
        Assert.Equal(7, PaintSurface.Back(repainted), "painting the front touched the back");

        var scraped = PaintSurface.With(repainted, PaintSide.Back, 0);
        Assert.Equal(0, PaintSurface.Back(scraped), "the back did not scrape bare");
        Assert.Equal(9, PaintSurface.Front(scraped), "scraping the back touched the front");
        // A piece scraped on both faces must equal a piece never painted, so saves and the codec
        // can treat 0 as bare.
        Assert.Equal((ushort)0, PaintSurface.With(PaintSurface.With(scraped, PaintSide.Front, 0), PaintSide.Back, 0), "fully scraped is not 0");
    }

    private static void ShaderData()
    {
        ItemDatabase.Reload();
        PaintCatalog.Reload();

        var wall = ItemDatabase.Get("wood_wall");

        // A bare piece is all zeros.
        var bare = PaintSurface.ShaderData(0, wall, 1f);
        // Zeros are exact in a float, so an exact comparison is sound here.
        Assert.True(bare.R == 0f && bare.G == 0f && bare.B == 0f && bare.A == 0f, "a bare piece's data is not all zeros");

        var red = PaintCatalog.Find("falu_red");
        var lime = PaintCatalog.Find("limewash");

        // With R, G and B each scaled to 0..255, the largest packed value is 255 << 16 | 255 << 8
        // | 255 = 16777215, one short of 2^24, so a float holds every colour exactly. For example
        // (1, 0.5, 0) packs as 255 << 16 | 128 << 8 = 16744448.
        var data = PaintSurface.ShaderData(PaintSurface.Pack(red.Index, lime.Index), wall, Mathf.Pi * 0.5f);

        // The front colour rides in x as a packed RGB number.
        Assert.Equal(Mathf.RoundToInt(red.Colour.R * 255f) << 16 | Mathf.RoundToInt(red.Colour.G * 255f) << 8 | Mathf.RoundToInt(red.Colour.B * 255f),
            (int)data.R, "the front colour did not survive as a float");

        // Bits 0-1 and 2 are flags, bits 3-4 the axis and bits 5-14 the turn in 1024ths. Bits 15
        // and 16 are left free for the pattern flags the Roller test reads, and the whole mode
        // stays far below 2^24.
        var mode = (int)data.B;
        Assert.Equal(3, mode & 3, "both faces should read as painted");
        Assert.Equal(0, mode & 4, "a wall's trim should stay bare");
        Assert.Equal(2, (mode >> 3) & 3, "a wall's axis is Z");
        // π/2 is a quarter of a full turn, and a quarter of 1024 is 256. Ten bits hold 0..1023, so
        // one full turn wraps to 0.
        Assert.Equal(256, (mode >> 5) & 1023, "a quarter turn is 256 of 1024");

        // The cover of both coats rides in w, a byte each.
        var cover = (int)data.A;
        // Cover is a fraction of 0..1, scaled to a byte.
        Assert.Equal(Mathf.RoundToInt(red.Cover * 255f), cover & 0xff, "front cover");
        Assert.Equal(Mathf.RoundToInt(lime.Cover * 255f), (cover >> 8) & 0xff, "back cover");

        // A float is exact only below 2^24.
        Assert.True(data.R < 16777216f && data.G < 16777216f && data.B < 16777216f && data.A < 16777216f,
            "a value past 2^24 loses bits in a float");

        var door = PaintSurface.ShaderData(PaintSurface.Pack(red.Index, lime.Index), ItemDatabase.Get("wood_door"), 0f);
        Assert.Equal(1, (int)door.B & 3, "a door reads a back coat");
        Assert.Equal(4, (int)door.B & 4, "a door's trim stays bare");
        // The cast binds first, then the shift, then the mask, so this reads ((int)door.B >> 3) &
        // 3.
        Assert.Equal(0, (int)door.B >> 3 & 3, "a door has no axis");
    }

    private static void Codec()
    {
        // These cases cover two coats, a bare piece, a front coat over a bare back, and the open
        // flag set.
        var pieces = new List<(int id, BuildRecord rec)>
        {
            (1, new BuildRecord("wood_wall", new Vector3(1, 2, 3), 0.5f, 90f, false, PaintSurface.Pack(1, 2))),
            (2, new BuildRecord("wood_floor", new Vector3(4, 5, 6), 0f, 80f, false, 0)), // bare
            (3, new BuildRecord("wood_door", new Vector3(7, 8, 9), 1f, 70f, true, PaintSurface.Pack(5, 0))),
        };

        // Pack returns a sequence of batches. Each batch is unpacked and the results flattened in
        // order, so the loop below can compare by position. 1 << 15 is 32768.
        var back = BuildBatchCodec.Pack(pieces, 1 << 15).SelectMany(BuildBatchCodec.Unpack).ToList();

        Assert.Equal(pieces.Count, back.Count, "pieces lost on the wire");
        for (var i = 0; i < pieces.Count; i++)
        {
            // Only the coats and the open flag are checked. Position and rotation are not.
            Assert.Equal(pieces[i].rec.Paint, back[i].Item2.Paint, $"piece {pieces[i].id}: coats changed on the wire");
            Assert.Equal(pieces[i].rec.Open, back[i].Item2.Open, $"piece {pieces[i].id}: open flag changed on the wire");
        }
    }

    private static void Saved()
    {
        ItemDatabase.Reload();
        PaintCatalog.Reload();
        // The tree is cleared first so a file from an earlier run cannot feed LoadFrom.
        UserPaths.RemoveTree(Scratch);
        Assert.True(UserPaths.Ensure(Scratch), $"cannot create {Scratch}");

        var red = PaintCatalog.Find("falu_red");
        var lime = PaintCatalog.Find("limewash");

        var wall = new BuildRecord("wood_wall", Vector3.Zero, 0f, 100f, false, PaintSurface.Pack(red.Index, lime.Index));
        var floor = new BuildRecord("wood_floor", new Vector3(2, 0, 0), 0f, 100f, false, 0); // bare

        var store = BuildStore.LoadFrom(Scratch);
        store.Capture(new[] { wall, floor });
        Assert.True(store.Save(), "nothing was written");

        var back = BuildStore.LoadFrom(Scratch);
        // Restored keeps the order that Capture was given.
        Assert.Equal(wall.Paint, back.Restored[0].Paint, "the wall's coats did not come back");
        Assert.Equal((ushort)0, back.Restored[1].Paint, "a bare floor came back painted");

        // And by id, not catalog order: rewrite the names with the two swapped and one paint that is gone.
        var path = Scratch + "/buildings.json";
        var document = Json.ParseString(FileAccess.GetFileAsString(path)).AsGodotDictionary();
        document["paints"] = new Godot.Collections.Array { "gone_paint", "limewash", "falu_red" };
        var list = document["pieces"].AsGodotArray();
        var saved = list[0].AsGodotArray();
        // Field 7 holds the wall's coats. 515 is 2 × 256 + 3, two positions in the rewritten name
        // list counted from 1, with 0 left for bare. Read by name, they must come back as Falu red
        // and limewash at their live indices.
        saved[7] = 515;
        list[0] = saved;
        var savedFloor = list[1].AsGodotArray();
        // The floor now names position 1, a paint the catalog no longer has. It must load bare
        // rather than fail or take whatever paint holds that index now.
        savedFloor.Add(1);
        list[1] = savedFloor;
        document["pieces"] = list;
        // The using block closes the file before it is reloaded. Write mode truncates, so only the
        // rewritten document is read back.
        using (var stream = FileAccess.Open(path, FileAccess.ModeFlags.Write))
            stream.StoreString(Json.Stringify(document, indent: "", sortKeys: true, fullPrecision: false));

        var reloaded = BuildStore.LoadFrom(Scratch);
        Assert.Equal(red.Index, PaintSurface.Front(reloaded.Restored[0].Paint), "front did not map to Falu red by id");
        Assert.Equal(lime.Index, PaintSurface.Back(reloaded.Restored[0].Paint), "back did not map to limewash by id");
        Assert.Equal((ushort)0, reloaded.Restored[1].Paint, "a removed paint did not read as bare");
    }

    private static void Roller()
    {
        ItemDatabase.Reload();
        RecipeDatabase.Reload();
        PaintCatalog.Reload();

        // It is a tool in its own right: its own item, its own recipe, and not a brush wearing another name.
        Assert.True(ItemDatabase.Has("wallpaper_roller"), "there is no wallpaper roller");
        var roller = ItemDatabase.Get("wallpaper_roller");
        var brush = ItemDatabase.Get("paintbrush");
        Assert.True(roller.IsWallpaperRoller && roller.IsPaintTool, "the roller is not a painting tool");
        Assert.False(roller.IsPaintbrush, "the roller is taken for a brush");
        Assert.False(brush.IsWallpaperRoller, "the brush is taken for a roller");
        Assert.True(brush.IsPaintTool, "the brush is no longer a painting tool");
        Assert.True(RecipeDatabase.Has("wallpaper_roller"), "nothing makes a wallpaper roller");

        // The roller lays patterns from rolls, the brush colours from pots.
        var patterns = PaintCatalog.All.Where(p => p.IsPattern).ToList();
        Assert.True(patterns.Count > 0, "no wallpapers in Data/Paints.json");
        foreach (var paint in PaintCatalog.All)
        {
            // Every paint must be laid by exactly one of the two tools.
            Assert.Equal(paint.IsPattern, paint.LaidBy(roller), $"{paint.Id}: the roller should lay patterns and only patterns");
            Assert.Equal(!paint.IsPattern, paint.LaidBy(brush), $"{paint.Id}: the brush should lay colours and only colours");
            Assert.Equal(paint.IsPattern, ItemDatabase.Get(paint.PotItemId).IsWallpaperRoll,
                $"{paint.Id}: a pattern comes on a roll and a colour in a pot");
        }

        // Every pattern names the faces it goes on and has a picture.
        foreach (var paint in patterns)
        {
            Assert.True(paint.Faces.Count > 0, $"{paint.Id}: a pattern should say which faces it goes on");
            Assert.True(ResourceLoader.Exists(paint.Pattern), $"{paint.Id}: no picture at {paint.Pattern}");
        }

        // A damask is for a wall, flagstones are for a floor, and the brush's row for walls offers no pattern.
        var damask = PaintCatalog.Find("ochre_damask");
        var cloth = PaintCatalog.Find("flagstones");
        Assert.True(damask.SuitsFace(PaintClass.Walls) && !damask.SuitsFace(PaintClass.Floors), "damask is wallpaper");
        Assert.True(cloth.SuitsFace(PaintClass.Floors) && !cloth.SuitsFace(PaintClass.Walls), "flagstones are floorcloth");
        // The roller's offer is filtered by face as well as by material.
        Assert.True(PaintCatalog.For(PaintMaterial.Wood, PaintClass.Walls, roller).Contains(damask), "the roller offers damask for walls");
        Assert.False(PaintCatalog.For(PaintMaterial.Wood, PaintClass.Walls, roller).Contains(cloth), "the roller offers floorcloth for walls");
        Assert.False(PaintCatalog.For(PaintMaterial.Wood, PaintClass.Roofs, roller).Any(), "the roller offers something for roofs");
        Assert.False(PaintCatalog.For(PaintMaterial.Wood, PaintClass.Walls, brush).Any(p => p.IsPattern), "the brush offers wallpaper");

        // A colour without 'faces' goes everywhere, as it always did.
        Assert.True(PaintCatalog.Find("falu_red").SuitsFace(PaintClass.Roofs), "a colour without 'faces' goes everywhere");

        // A roll does about five wall sides.
        var rolled = damask.PotCovers / PaintSurface.FaceArea(ItemDatabase.Get("wood_wall"));
        Assert.True(rolled >= 4f && rolled < 6f, $"a roll of damask does {rolled:0.#} wall sides; about five was the plan");

        // The brush's choice and the roller's choice for the same face are kept apart.
        var player = new PlayerController();
        var key = (PaintClass.Walls, PaintMaterial.Wood, PaintSlot.Inner);
        // The brush's choice and the roller's choice share a key but live in separate maps.
        player.PaintChoices[key] = PaintCatalog.Find("falu_red").Index;
        player.WallpaperChoices[key] = damask.Index;
        // PaintChoiceFor returns a nullable int, so the expected value is cast to match it.
        Assert.Equal((int?)PaintCatalog.Find("falu_red").Index, player.PaintChoiceFor(key.Item1, key.Item2, key.Item3),
            "with no roller in hand the brush's choice is the one used");
        Assert.Equal(damask.Index, player.WallpaperChoices[key], "the roller's choice is kept apart");
        player.Free();

        // On the wall itself: the pattern's own layer rides in x and the flag bit is set.
        var data = PaintSurface.ShaderData(PaintSurface.Pack(damask.Index, 0), ItemDatabase.Get("wood_wall"), 0f);
        // For a pattern, x carries the layer number instead of a packed colour.
        Assert.Equal(damask.PatternLayer, data.R, "the front's pattern layer rides in x");
        Assert.True(((int)data.B & 0x8000) != 0, "the front is flagged as a pattern");
        Assert.True(((int)data.B & 0x10000) == 0, "the bare back is not");
    }
}
