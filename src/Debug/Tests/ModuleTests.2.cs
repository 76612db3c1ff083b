/*
 * Tests firearm modules end to end. A stack built without a module string gets its gun's defaults,
 * and the item database decides which attachment fits which gun. Fitted modules change the firearm
 * spec, and the module string survives the Godot array form and clones, while unfit entries are
 * stripped when the stack is built. Inventory attach and detach move modules between gun and bag,
 * and the held weapon mounts module models and takes its sight and fire point from them. The last
 * two tests need a host node and return early without asserting when there is none; each frees the
 * node it added in a finally block.
 */
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The modular firearm. A gun comes with its modules already fitted (so a bare
/// Ark 24 still has the red dot it always had), a module only sets on a firearm
/// it was made for, the fit survives the wire, and fitting a scope puts an actual
/// scope on the gun in the hand rather than changing a number on the inventory.
/// </summary>
public static class ModuleTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a gun comes with its default modules, and they set its sight", DefaultsApply);
        suite.Test("modules only fit the slots and guns they are made for", FitRules);
        suite.Test("fitted modules change how the gun shoots", StatsApply);
        suite.Test("the fit survives the wire and an old save reads as issued", WireRoundTrip);
        suite.Test("unknown or misfitting modules are dropped on the way in", Sanitised);
        suite.Test("fitting swaps the old module back into the bag; removing takes it off", AttachAndDetach);
        suite.Test("the held gun draws its modules on their mounts and aims through the optic", HeldModel);
    }

    private static void DefaultsApply()
    {
        // Leaving off the sixth argument gives the gun its default fit, here a single optic. The
        // fit is written as slot=item pairs joined by semicolons.
        var ark = new ItemStack("ark24", 1, 1f, -1, FireMode.Single);
        SelfTest.Assert.Equal("optic=reflex_sight", ark.Mods, "a new Ark 24 comes with its red dot");
        SelfTest.Assert.Equal(SightKind.RedDot, ark.Firearm.Sight.Kind, "the red dot is what the Ark aims through");

        // An explicit empty string is kept as no modules rather than replaced by the defaults,
        // which is how a bare gun is made.
        var bare = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "");
        SelfTest.Assert.Equal(SightKind.Irons, bare.Firearm.Sight.Kind, "with the optic off the Ark aims on its irons");
        SelfTest.Assert.Equal(string.Empty, new ItemStack("axe", 1, 1f, -1, FireMode.Single).Mods, "an axe has no modules");
    }

    private static void FitRules()
    {
        ItemDefinition ark = ItemDatabase.Get("ark24");
        ItemDefinition pistol = ItemDatabase.Get("kloc7");
        // Fit is checked on definitions, not stacks, so these lines test only the pairing of
        // attachment and gun.
        SelfTest.Assert.True(ItemDatabase.Get("scope_4x").Attachment!.FitsOn(ark), "a scope fits the Ark's rail");
        SelfTest.Assert.False(ItemDatabase.Get("scope_4x").Attachment!.FitsOn(pistol), "a scope does not fit the pistol");
        SelfTest.Assert.True(ItemDatabase.Get("suppressor_9mm").Attachment!.FitsOn(pistol), "the 9mm can fits the Kloc");
        SelfTest.Assert.False(ItemDatabase.Get("suppressor_9mm").Attachment!.FitsOn(ark), "the 9mm can does not fit a 5.56 muzzle");
        SelfTest.Assert.True(ItemDatabase.Get("suppressor_556").Attachment!.FitsOn(ark), "the 5.56 can fits the Ark");
        SelfTest.Assert.False(ItemDatabase.Get("vertical_grip").Attachment!.FitsOn(pistol), "the pistol has no underbarrel slot");
    }

    private static void StatsApply()
    {
        // The base comes from the definition's spec, and each assertion below compares the fitted
        // stack's spec to it.
        FirearmSpec bare = ItemDatabase.Get("ark24").Firearm!;
        var fitted = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "muzzle=suppressor_556;optic=scope_4x;underbarrel=vertical_grip");
        FirearmSpec spec = fitted.Firearm!;
        // Loudness must drop below half the base, so a base of 100 would need the suppressed value
        // under 50.
        SelfTest.Assert.True(spec.Loudness < bare.Loudness * 0.5f, $"a suppressed Ark is still loud: {spec.Loudness} vs {bare.Loudness}");
        SelfTest.Assert.True(spec.Suppressed && !spec.Flash, "a suppressed Ark still flashes");
        SelfTest.Assert.True(spec.Recoil < bare.Recoil, "the grip and can do not tame the recoil");
        SelfTest.Assert.True(spec.AimSpread < bare.AimSpread, "the scope does not tighten the aimed spread");
        SelfTest.Assert.Equal(SightKind.Scope, spec.Sight.Kind, "the scope is not what the Ark aims through");
        SelfTest.Assert.Near(4f, spec.Sight.Zoom, 0.01f, "the scope is not 4x");
    }

    private static void WireRoundTrip()
    {
        var stack = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "optic=holo_sight;muzzle=suppressor_556");
        var back = ItemStack.FromVariant(stack.ToArray());
        SelfTest.Assert.Equal(stack.Mods, back.Mods, "the fit did not survive the wire");

        // This five-element array has no module entry. Reading it must fill in the Ark's default
        // red dot rather than leave the gun bare.
        var old = new Godot.Collections.Array { "ark24", 1, 1f, 30, 0 };
        SelfTest.Assert.Equal("optic=reflex_sight", ItemStack.FromVariant(old).Mods, "an old Ark lost its red dot");
        SelfTest.Assert.Equal(stack.Mods, stack.Clone().Mods, "a clone lost the fit");
    }

    private static void Sanitised()
    {
        // An axe for an optic, a word on no slot, a can for the wrong gun: all dropped.
        var stack = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "optic=axe;muzzle=suppressor_9mm;grip=vertical_grip;underbarrel=vertical_grip");
        // Of the four pairs only the underbarrel grip survives: an axe is no optic, the Ark's
        // muzzle refuses the 9mm can, and grip names no slot on the gun.
        SelfTest.Assert.Equal("underbarrel=vertical_grip", stack.Mods, "a module that does not fit got onto the gun");
    }

    private static void AttachAndDetach()
    {
        Node? tree = SelfTest.Host;
        // With no host node the test returns having asserted nothing, so it passes without
        // running.
        if (tree == null) return;

        var inventory = new PlayerInventory { Name = "Inventory" };
        tree.AddChild(inventory);
        try
        {
            inventory.Main[0] = new ItemStack("ark24", 1, 1f, -1, FireMode.Single);
            inventory.Main[10] = new ItemStack("scope_4x", 1, 1f, -1, FireMode.Single);

            SlotRef scopeSlot = SlotRef.Main(10);
            // Attach moves the item in the first slot onto the gun in the second. The optic it
            // displaces goes back into the scope's old slot 10, which the next assertion checks.
            inventory.Perform(InventoryOp.Attach, scopeSlot, SlotRef.Main(0));
            SelfTest.Assert.Equal("scope_4x", inventory.Main[0].ModIn("optic"), "the scope did not go on");
            SelfTest.Assert.Equal("reflex_sight", inventory.Main[10]?.ItemId ?? "", "the red dot did not come back where the scope was");

            // Detach takes only the gun slot and leaves the inventory to choose where the module
            // lands, so the check counts scope_4x across the whole bag instead of looking in one
            // slot.
            inventory.Perform(InventoryOp.Detach, SlotRef.Main(0), default);
            SelfTest.Assert.Equal(string.Empty, inventory.Main[0].ModIn("optic"), "the scope did not come off");
            SelfTest.Assert.Equal(1, inventory.Main.CountOf("scope_4x"), "the scope did not land in the bag");

            inventory.Main[11] = new ItemStack("suppressor_9mm", 1, 1f, -1, FireMode.Single);
            // A refused attach must change nothing: the muzzle stays empty and the can stays in
            // slot 11.
            inventory.Perform(InventoryOp.Attach, SlotRef.Main(11), SlotRef.Main(0));
            SelfTest.Assert.Equal(string.Empty, inventory.Main[0].ModIn("muzzle"), "a 9mm can went onto the Ark");
            SelfTest.Assert.Equal("suppressor_9mm", inventory.Main[11]?.ItemId ?? "", "the refused can left its slot");
        }
        finally
        {
            inventory.QueueFree();
        }
    }

    private static void HeldModel()
    {
        Node? tree = SelfTest.Host;
        if (tree == null) return;

        // The whole player scene is loaded so the held-weapon code runs with its real child nodes.
        var controller = GD.Load<PackedScene>("res://Scenes/Player/Player.tscn").Instantiate<PlayerController>();
        tree.AddChild(controller);
        try
        {
            controller.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "muzzle=suppressor_556;optic=scope_4x"));
            Node3D gun = controller.HeldWeaponInstance;
            SelfTest.Assert.True(WeaponModules.In(gun, "optic") != null, "the scope is not drawn on the gun");
            SelfTest.Assert.True(WeaponModules.In(gun, "muzzle") != null, "the can is not drawn on the gun");

            // The player aims through the fitted scope.
            SelfTest.Assert.Equal(SightKind.Scope, controller.Sight.Kind, "the player does not aim through the scope");
            Node3D sightMarker = WeaponModules.SightMarker(gun);
            // The sight marker must sit under the fitted optic's node, so the aim line follows the
            // scope rather than the base gun.
            SelfTest.Assert.True(WeaponModules.In(gun, "optic")!.IsAncestorOf(sightMarker), "the eye lines up on something other than the scope");
            // And the shot leaves from the end of the can, not the end of the base.
            Node3D muzzle = (Node3D)gun.FindChild("Mount_muzzle", true, false)!;
            Node3D firePoint = WeaponModules.Muzzle(gun);
            SelfTest.Assert.True(WeaponModules.In(gun, "muzzle")!.IsAncestorOf(firePoint), "shots still leave from the bare muzzle");
            // A gap of more than 0.15 between the bare mount and the fire point shows the fire
            // point has moved out to the end of the fitted can.
            SelfTest.Assert.True(firePoint.GlobalPosition.DistanceTo(muzzle.GlobalPosition) > 0.15f, "the suppressor adds no length");

            // An empty module string rebuilds the held gun with nothing fitted, so both the optic
            // node and the scope sight must go.
            controller.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, -1, FireMode.Single, ""));
            SelfTest.Assert.True(WeaponModules.In(controller.HeldWeaponInstance, "optic") == null, "the scope stayed on after it came off");
            SelfTest.Assert.Equal(SightKind.Irons, controller.Sight.Kind, "with nothing on, the Ark is not on its irons");
        }
        finally
        {
            controller.QueueFree();
        }
    }
}
