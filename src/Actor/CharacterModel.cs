namespace Zalteno.Core.Actor;

using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;

/// <summary>
/// The two bodies the game comes with, and how a character is put on.
/// </summary>
public static class CharacterModel
{
    public static string BodyPath(BodyType body) => body switch
    {
        BodyType.Female => "res://Assets/Characters/PlayerFemale.glb",
        _ => "res://Assets/Characters/PlayerMale.glb",
    };

    /// <summary>The model for a sex, unposed and with its face as the
    /// artist made it.</summary>
    public static Node3D Instantiate(BodyType body)
    {
        var path = BodyPath(body);
        // Null when the scene file is missing; callers must handle a null model.
        if (!ResourceLoader.Exists(path)) return null;
        return ResourceLoader.Load<PackedScene>(path)?.Instantiate<Node3D>();
    }

    /// <summary>A character ready to be put on: the body of its sex, the
    /// face it has been given and the clothing it was saved in.</summary>
    public static Node3D Build(CharacterProfile profile)
    {
        var model = Instantiate(profile.Body);
        // The face is applied before the clothing, in that order in Present.
        if (model is not null) Present(model, profile.Look, SavedWorn(profile));
        return model;
    }

    /// <summary>Put a model up as a character, on the spot.</summary>
    public static void Present(Node3D model, Appearance look,
        IEnumerable<string> worn)
    {
        look.ApplyTo(model);
        Wear(model, worn);
    }

    /// <summary>Put items, by id, on a model.</summary>
    public static void Wear(Node3D model, IEnumerable<string> worn) =>
        Outfit.For(model)?.Wear(worn);

    /// <summary>What a character was last wearing, as item ids. A character
    /// without a saved inventory takes the starting kit.</summary>
    public static List<string> SavedWorn(CharacterProfile profile)
    {
        // Inventories are stored per player id and character id.
        var file = InventoryFile.Load(CharacterStore.Player.Id, profile.Id);
        if (file is null) return StartingKit.Worn(null);

        var ids = new List<string>();
        // Only entries that parse as item stacks are kept; a stack that fails is dropped without
        // an error.
        foreach (var item in file["equipment"].AsGodotArray())
        {
            var stack = ItemStack.FromVariant(item);
            if (stack is not null) ids.Add(stack.ItemId);
        }
        return ids;
    }
}
