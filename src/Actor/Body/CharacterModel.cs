using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// The player's body as the game shows it — one model file per body, everything else applied
/// live. The body is built once; the face and the clothes go ON it as materials, never by
/// rebuilding, so changing the look of the person costs nothing and loses no frame
/// (<see cref="Appearance"/>, <see cref="Outfit"/>).
/// </summary>
public static class CharacterModel
{
    /// <summary>
    /// Any body type other than Female gets the male model.
    /// </summary>
    public static string BodyPath(BodyType body) => body == BodyType.Female
        ? "res://Assets/Models/Characters/PlayerFemale.glb"
        : "res://Assets/Models/Characters/PlayerMale.glb";

    /// <summary>
    /// An unbuilt body of this <see cref="BodyType"/>, or null if its model does not exist.
    /// </summary>
    public static Node3D Instantiate(BodyType body)
    {
        string path = BodyPath(body);
        // Reuse keeps one loaded scene per path, so each call instances the same cached
        // PackedScene. The Exists check returns null instead of letting Load fail on a missing
        // file.
        return ResourceLoader.Exists(path)
            ? ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse)?.Instantiate<Node3D>()
            : null;
    }

    /// <summary>The player as saved: their body, their looks, and what they're wearing.</summary>
    public static Node3D Build(CharacterProfile profile)
    {
        var model = Instantiate(profile.Body);
        // With no model, nothing is applied and null is passed back.
        if (model != null) Present(model, profile.Look, SavedWorn(profile));
        return model;
    }

    /// <summary>
    /// Put a look and a set of clothes on a body that already exists.
    /// </summary>
    public static void Present(Node3D model, Appearance look, IEnumerable<string> worn)
    {
        look.ApplyTo(model);
        Wear(model, worn);
    }

    /// <summary>Dress a body we already have, with a set of item ids.</summary>
    public static void Wear(Node3D model, IEnumerable<string> worn) => Outfit.For(model)?.Wear(worn);

    /// <summary>What this profile is wearing. Their saved inventory if they have one, else the starting kit.</summary>
    public static List<string> SavedWorn(CharacterProfile profile)
    {
        var inv = InventoryFile.Load(CharacterStore.Player.Id, profile.Id);
        // Only a missing inventory falls back to the starting kit. A saved one with an empty
        // equipment list wears nothing.
        if (inv == null) return StartingKit.Worn(null);

        var worn = new List<string>();
        foreach (var entry in inv["equipment"].AsGodotArray())
        {
            var stack = ItemStack.FromVariant(entry);
            // Entries that don't read as a stack are dropped; repeated ids are kept.
            if (stack != null) worn.Add(stack.ItemId);
        }
        return worn;
    }
}
