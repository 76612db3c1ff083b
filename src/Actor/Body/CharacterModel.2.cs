using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Body
{
    /// <summary>Builds the model of a person: body, look and clothing.</summary>
    public static class CharacterModel
    {
        /// <summary>The body model a character selected at creation.
        /// Female bodies get the female model, every other body type the
        /// male one.</summary>
        public static string BodyPath(BodyType body)
        {
            // Only Female chooses the female model; any other BodyType, including values added
            // later, gets the male one.
            return body == BodyType.Female
                ? "res://Assets/Models/Characters/PlayerFemale.glb"
                : "res://Assets/Models/Characters/PlayerMale.glb";
        }

        public static Node3D Instantiate(BodyType body)
        {
            string path = BodyPath(body);
            // Checked first so a missing model file returns null instead of failing inside Load.
            if (!ResourceLoader.Exists(path)) return null;
            return ResourceLoader.Load<PackedScene>(path)?.Instantiate<Node3D>();
        }

        /// <summary>The avatar a player is BUILT as: body, look, and whatever
        /// clothing the last save had them wearing. Null when the body model
        /// is missing.</summary>
        public static Node3D Build(CharacterProfile profile)
        {
            Node3D model = Instantiate(profile.Body);
            if (model == null) return null;
            // Clothing is dressed after the look is applied, so the look is not painted over the
            // clothes.
            Present(model, profile.Look, SavedWorn(profile));
            return model;
        }

        /// <summary>Paints the look onto a model, then puts the clothing on —
        /// CLOTHING AFTER LOOK.</summary>
        public static void Present(Node3D model, Appearance look, IEnumerable<string> worn)
        {
            look.ApplyTo(model);
            Wear(model, worn);
        }

        public static void Wear(Node3D model, IEnumerable<string> worn)
        {
            // A model with no Outfit is left undressed, without error.
            Outfit.For(model)?.Wear(worn);
        }

        /// <summary>What a character was last dressed in, read from THEIR save.
        /// Absent → the starting kit, never nothing.</summary>
        public static List<string> SavedWorn(CharacterProfile profile)
        {
            // The save is read under the current player's id together with this character's id.
            var state = InventoryFile.Load(CharacterStore.Player.Id, profile.Id);
            if (state == null) return StartingKit.Worn();
            var worn = new List<string>();
            // Entries that don't parse as an ItemStack are skipped; an empty equipment array
            // yields an empty list, not the starting kit.
            foreach (var v in state["equipment"].AsGodotArray())
            {
                var stack = ItemStack.FromVariant(v);
                if (stack != null) worn.Add(stack.ItemId);
            }
            return worn;
        }
    }
}
