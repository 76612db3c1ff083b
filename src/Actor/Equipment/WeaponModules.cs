using Godot;
using System.Linq;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment
{
    /// Fits a weapon's module meshes from its mods string and finds its named hardpoints.
    /// Every read navigates node names with FindChild, so it finds the nodes wherever they sit
    /// under the gun rather than relying on a fixed path. A weapon without such nodes simply has none.
    public static class WeaponModules
    {
        /// <summary>
        /// Fitted modules carry this prefix so the next Fit can find and remove them, and In can
        /// look one up by slot.
        /// </summary>
        private const string Prefix = "Mod_";

        public static void Fit(Node3D gun, string mods)
        {
            foreach (var old in gun.FindChildren(Prefix + "*", "Node3D", recursive: true, owned: false))
            {
                // Detaching now matters because QueueFree only frees at the end of the frame. A
                // stale module would otherwise still match the lookups, and a new module added
                // beside it under the same name would be renamed by Godot.
                old.GetParent().RemoveChild(old);
                old.QueueFree();
            }

            var parsed = WeaponMods.Parse(mods);

            // Iron sights hide whenever the mods string names an optic, even if that optic is
            // skipped below.
            bool scoped = parsed.ContainsKey("optic");
            foreach (Node node in gun.FindChildren("Irons*", "Node3D", recursive: true, owned: false))
                if (node is Node3D n) n.Visible = !scoped;

            bool suppressed = parsed.ContainsKey("muzzle");
            foreach (Node node in gun.FindChildren("MuzzleDevice*", "Node3D", recursive: true, owned: false))
                if (node is Node3D n) n.Visible = !suppressed;

            foreach (var (slot, moduleId) in parsed)
            {
                // Unknown module ids and items without a loadable model are skipped silently; only
                // a missing mount logs a warning.
                if (!ItemDatabase.Has(moduleId)) continue;

                string path = ItemDatabase.Get(moduleId).ModelPath;
                if (string.IsNullOrEmpty(path) || !ResourceLoader.Exists(path)) continue;

                var mount = gun.FindChild("Mount_" + slot, recursive: true, owned: false) as Node3D;
                if (mount == null) { GD.PushWarning($"[items] {gun.Name} has no Mount_{slot} for {moduleId}"); continue; }

                var scene = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse);
                var module = scene.Instantiate<Node3D>();
                // The per-slot name is what In, Muzzle, SightMarker and the next refit rely on.
                module.Name = Prefix + slot;
                // The module gets the item skin applied like any other item.
                ItemSkin.Apply(module);
                mount.AddChild(module);
            }
        }

        /// The fitted module in a given slot, or null.
        public static Node3D In(Node3D gun, string slot) => gun.FindChild(Prefix + slot, recursive: true, owned: false) as Node3D;

        /// Muzzle is an attachment point, not a module: the node named "Muzzle".
        /// A fitted muzzle module's own Muzzle node is searched first, then the gun's.
        public static Node3D Muzzle(Node3D gun) => In(gun, "muzzle")?.FindChild("Muzzle", recursive: true, owned: false) as Node3D
                                                  ?? gun.FindChild("Muzzle", recursive: true, owned: false) as Node3D;

        /// The sight marker: a fitted optic's "Sight" node first, then the gun's "IronSight",
        /// then any "Sight" node under the gun.
        public static Node3D SightMarker(Node3D gun)
            => In(gun, "optic")?.FindChild("Sight", recursive: true, owned: false) as Node3D
               ?? gun.FindChild("IronSight", recursive: true, owned: false) as Node3D
               ?? gun.FindChild("Sight", recursive: true, owned: false) as Node3D;
    }
}
