using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// Wearing things is what this guards. A wearable item is only any use if
/// there is a garment for every body, together with a hide list that says
/// which skin the garment covers.
///
/// The regression that shows in screenshots is the hiding: too much of the
/// body deleted, or skin still poking through a garment.
public static class ClothingTests
{
    /// <summary>
    /// These names are used both as asset file names and as the mesh name that Outfit reads from
    /// the rig.
    /// </summary>
    private static readonly string[] Bodies = { "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale" };

    public static void Register(Suite suite)
    {
        suite.Test("every wearable has a garment for every body", GarmentsExist);
        suite.Test("every wearable has an icon and a ground model", IconsExist);
        suite.Test("equipment slots are listed once each", SlotsAreConsistent);
        suite.Test("dressing hangs garments on the body skeleton", DressingAttaches);
        suite.Test("a worn garment hides the skin beneath it", HidesMatchTheBody);
        suite.Test("a stranger's outfit is stable and wearable", StrangerIsDeterministic);
        suite.Test("player scenes use the shared character model", PlayerScenesUseCharacterModel);
        suite.Test("a new character is shown in the starting kit", StartingKitDressesTheBody);
    }

    private static IEnumerable<ItemDefinition> Wearables()
        => ItemDatabase.All.Where(item => item.Wear.Length > 0);

    private static void GarmentsExist()
    {
        List<ItemDefinition> wearable = Wearables().ToList();
        // A floor of 100 catches a database that loaded partly or not at all, which would
        // otherwise pass every loop trivially.
        Assert.True(wearable.Count >= 100, $"only {wearable.Count} wearable items");
        // Several items share a garment, so what has to exist is a garment and
        // a hide list for each *garment*, once.
        foreach (var garment in wearable.Select(item => item.Wear).Distinct())
            foreach (var body in Bodies)
            {
                var path = $"res://Assets/Clothing/{garment}/{body}.glb";
                Assert.True(ResourceLoader.Exists(path), $"missing {path}");
                // The hide list is read with FileAccess because a json file is not an imported
                // resource that ResourceLoader can see.
                Assert.True(FileAccess.FileExists($"res://Assets/Clothing/{garment}/{body}.hides.json"),
                    $"missing hide list for {garment} on {body}");
            }
        foreach (ItemDefinition item in wearable)
            Assert.True(item.IsEquipment, $"{item.Id} has a garment but no equip slot");
    }

    private static void IconsExist()
    {
        foreach (ItemDefinition item in Wearables())
        {
            Assert.True(ResourceLoader.Exists(item.IconPath), $"{item.Id}: no icon at {item.IconPath}");
            Assert.True(ResourceLoader.Exists(item.ModelPath), $"{item.Id}: no model at {item.ModelPath}");
        }
    }

    private static void SlotsAreConsistent()
    {
        // A duplicate slot would make Distinct shorter than the array.
        Assert.Equal(EquipmentLayout.Order.Length, EquipmentLayout.Order.Distinct().Count(),
            "a slot listed twice in Order");
        // Sorting both lists compares them as sets, so DisplayOrder may order the slots
        // differently but must hold the same ones.
        Assert.True(EquipmentLayout.DisplayOrder.OrderBy(s => s).SequenceEqual(EquipmentLayout.Order.OrderBy(s => s)),
            "DisplayOrder and Order list different slots");
        // The list is also the save format - nothing before moves.
        EquipSlot[] original = { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.Back };
        // Only the first five positions are pinned. New slots can be appended, but an old one may
        // not move, since a save refers to slots by position.
        Assert.True(EquipmentLayout.Order.Take(5).SequenceEqual(original),
            "an existing equipment slot changed position");
    }

    private static (Node3D holder, Outfit outfit) Dressable(string body)
    {
        // The holder is named "Model", apparently to mirror the Model node the player scene uses,
        // since Outfit.For and the body name are read from beneath it.
        var holder = new Node3D { Name = "Model" };
        holder.AddChild(ResourceLoader.Load<PackedScene>($"res://Assets/Characters/{body}.glb").Instantiate());
        Outfit outfit = Outfit.For(holder);
        Assert.True(outfit != null, $"{body} has no skeleton to dress");
        // The body name has to be read from the rig so that the right garment file is chosen for
        // it.
        Assert.Equal(body, outfit.Body, "body name read from the rig");
        return (holder, outfit);
    }

    private static void DressingAttaches()
    {
        (Node3D holder, Outfit outfit) = Dressable("PlayerMale");
        try
        {
            // One of the five is not an item at all.
            outfit.Wear(new[] { "tshirt_white", "jeans_blue", "boots", "no_such_item", "satchel" });
            // The unknown id is skipped without failing, and the satchel draws no garment, so five
            // ids give three garments.
            Assert.Equal(3, outfit.Garments.Count, "garments drawn for a shirt, jeans and boots");

            var body = holder.FindChild("PlayerMale", recursive: true, owned: false) as MeshInstance3D
                       ?? throw new AssertionException("no body mesh");
            foreach (MeshInstance3D garment in outfit.Garments)
            {
                Assert.True(garment.GetParent() is Skeleton3D, $"{garment.Name} is not on the skeleton");
                // A garment has to share the body's Skin, because otherwise its bind poses would
                // not follow the body's bones.
                Assert.True(garment.Skin == body.Skin, $"{garment.Name} does not share the body's skin");
                Assert.True(garment.GetNodeOrNull<Skeleton3D>(garment.Skeleton) != null,
                    $"{garment.Name} is not bound to a skeleton - it would never animate");
            }

            outfit.Wear(new[] { "tshirt_white" });
            // Wear replaces the whole outfit instead of adding to it, so the jeans and boots go.
            Assert.Equal(1, outfit.Garments.Count, "garments left after taking off the jeans and boots");
        }
        finally
        {
            // The holder is never in the tree, so it is freed at once even when an assertion
            // throws.
            holder.Free();
        }
    }

    private static void PlayerScenesUseCharacterModel()
    {
        foreach (BodyType body in new[] { BodyType.Male, BodyType.Female })
        {
            string path = new CharacterProfile { Body = body }.ScenePath;
            Node instance = ResourceLoader.Load<PackedScene>(path).Instantiate();
            try
            {
                Node node = instance.GetNodeOrNull("Model/Character");
                Assert.True(node != null, $"{path} has no Model/Character");
                Assert.Equal(CharacterModel.BodyPath(body), node.SceneFilePath, $"{path} body model");
            }
            finally
            {
                instance.Free();
            }
        }
    }

    /// A new character has to come out dressed in the starting kit: the worn
    /// items are read from the kit and presented on a fresh body, and at least
    /// one garment has to be drawn for them.
    private static void StartingKitDressesTheBody()
    {
        ItemDatabase.Reload();
        List<string> worn = StartingKit.Worn("res://Data/StartingKit.json");
        Assert.True(worn.Count > 0, "the starting kit puts nothing on the body");

        Node3D body = CharacterModel.Instantiate(BodyType.Male) ?? throw new AssertionException("no male body");
        try
        {
            CharacterModel.Present(body, new Appearance(), worn);
            Outfit outfit = Outfit.For(body)
                            ?? throw new AssertionException("no outfit");
            Assert.True(outfit.Garments.Count > 0, "nothing drawn for " + string.Join(", ", worn));
        }
        finally
        {
            body.Free();
        }
    }

    private static void HidesMatchTheBody()
    {
        // Every body is dressed in a jacket, jeans and boots, which must hide
        // most of its skin but not all of it.
        foreach (var body in Bodies)
        {
            (Node3D holder, Outfit outfit) = Dressable(body);
            try
            {
                var skin = (MeshInstance3D)holder.FindChild(body, recursive: true, owned: false);
                int bareTriangles = Triangles(skin.Mesh);

                outfit.Wear(new[] { "jacket", "jeans_blue", "boots" });
                int coveredTriangles = Triangles(skin.Mesh);

                // The outfit has to hide more than 30% of the body triangles but leave more than
                // 10% of them. Hiding is seen as triangles removed from the skin mesh.
                Assert.True(coveredTriangles < bareTriangles * 0.7f,
                    $"{body}: only {bareTriangles - coveredTriangles} of {bareTriangles} body triangles hidden");
                // The head stays uncovered, so a share of the skin must remain.
                Assert.True(coveredTriangles > bareTriangles * 0.10f,
                    $"{body}: {coveredTriangles} of {bareTriangles} body triangles left - hid the head too?");

                outfit.Clear();
                // Clear has to restore the exact triangle count, so hiding must be fully
                // reversible.
                Assert.Equal(bareTriangles, Triangles(skin.Mesh), body + ": undressing did not restore the body");
            }
            finally
            {
                holder.Free();
            }
        }
    }

    private static void StrangerIsDeterministic()
    {
        // A stranger is dressed from draws: the same draws must give the same
        // outfit, and never two things in one slot.
        for (var local = 0; local < 32; local++)
        {
            // The draws are a fixed function of the local index and the draw index, with values
            // from 0 to 0.999, so the same local index always gives the same draws.
            float Draw(int index) => (float)((local * 7919 + index * 104729) % 1000 / 1000d);

            List<string> first = Outfit.Stranger(Draw);
            List<string> again = Outfit.Stranger(Draw);
            Assert.True(first.SequenceEqual(again), "the same draws dressed a stranger twice differently");

            var slots = first.Select(id => ItemDatabase.Get(id).Slot).ToList();
            // Repeated slots shrink the Distinct count.
            Assert.Equal(slots.Count, slots.Distinct().Count(), "a stranger wears two things in one slot");
        }
    }

    private static int Triangles(Mesh mesh)
    {
        int total = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
            int[] indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // A non-indexed surface lists three vertices per triangle.
            total += indices.Length > 0
                ? indices.Length / 3
                : arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length / 3;
        }
        return total;
    }
}
