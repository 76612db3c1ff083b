/*
 * Registers self-tests for gun modules, which an ItemStack carries as a string of slot=item pairs
 * joined by semicolons. The pure data checks build stacks and read the firearm stats, sight and
 * mods string they expose. They also cover fit rules from ItemDatabase attachment specs, the wire
 * array round trip and inventory attach and detach. Scene checks load the player scene or a gun
 * model, fit modules through WeaponModules, then inspect the nodes that result. The MuzzleFits
 * table feeds both the muzzle roster and the muzzle model checks, so a row added there is tested
 * for stats, fit, recipe and model. Checks that need a scene tree skip silently when SelfTest.Host
 * is null.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The gun modules in isolation, the held gun wearing them, and the wire format.
/// </summary>
public static class ModuleTests
{
    /// <summary>
    /// Hands each check to the suite with the sentence it proves; the string describes the passing
    /// case, while each assertion message inside a check describes the failure.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a gun comes with its default modules, and they set its sight", DefaultsApply);
        suite.Test("modules only fit the slots and guns they are made for", FitRules);
        suite.Test("fitted modules change how the gun shoots", StatsApply);
        suite.Test("the fit survives the wire and an old save reads as issued", WireRoundTrip);
        suite.Test("unknown or misfitting modules are dropped on the way in", Sanitised);
        suite.Test("fitting swaps the old module back into the bag; removing takes it off", AttachAndDetach);
        suite.Test("the held gun draws its modules on their mounts and aims through the optic", HeldModel);
        suite.Test("expanded optic roster provides varied magnifications and battlefield sights", OpticsRoster);
        suite.Test("every gun with a muzzle slot has muzzle devices, each with its own trade", MuzzleRoster);
        suite.Test("a muzzle device replaces the gun's own brake and carries the muzzle out to its end", MuzzleDeviceModels);
        suite.Test("only a slow action shows the fire-ready meter, and a fresh gun is ready", FireReadyMeterShows);
    }

    private static void DefaultsApply()
    {
        // An unspecified kit is the issued kit: the red dot an Ark rides out with, the irons a
        // pistol always had. An explicitly empty string is the soldier who stripped the gun.
        var issued = new ItemStack("ark24");
        // Built with no mods argument, the stack is expected to fill in the gun's issued kit; a
        // wrong default would change every freshly made or looted Ark.
        SelfTest.Assert.Equal(
            "optic=reflex_sight", issued.Mods, "a new Ark 24 comes with its red dot");
        SelfTest.Assert.Equal(
            SightKind.RedDot, issued.Firearm.Sight.Kind, "the red dot is what the Ark aims through");

        // With the optic removed the gun aims on its iron sights.
        var stripped = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "");
        // The sixth constructor argument is the mods string; passing an empty one must not fall
        // back to the issued kit, or a stripped gun could never be told apart from a new one.
        SelfTest.Assert.Equal(
            SightKind.Irons, stripped.Firearm.Sight.Kind,
            "with the optic off the Ark aims on its irons");

        // Items that are not guns carry an empty mods string, not null, so callers can compare or
        // concatenate it without a check.
        SelfTest.Assert.Equal(
            string.Empty, new ItemStack("axe").Mods, "an axe has no modules");
    }

    private static void FitRules()
    {
        // Fit is asked of the attachment spec with the gun's item definition, so these checks need
        // no stack or scene.
        var rifle  = ItemDatabase.Get("ark24");
        var pistol = ItemDatabase.Get("kloc7");

        SelfTest.Assert.True(ItemDatabase.Get("scope_4x").Attachment.FitsOn(rifle), "a scope fits the Ark's rail");
        SelfTest.Assert.False(ItemDatabase.Get("scope_4x").Attachment.FitsOn(pistol), "a scope does not fit the pistol");

        // The suppressors are split by cartridge, so a can must match both the slot and the bore;
        // the pair on the next lines checks both directions.
        SelfTest.Assert.True (ItemDatabase.Get("suppressor_9mm").Attachment.FitsOn(pistol), "the 9mm can fits the Kloc");
        SelfTest.Assert.False(ItemDatabase.Get("suppressor_9mm").Attachment.FitsOn(rifle), "the 9mm can does not fit a 5.56 muzzle");
        SelfTest.Assert.True (ItemDatabase.Get("suppressor_556").Attachment.FitsOn(rifle), "the 5.56 can fits the Ark");

        // A module whose slot the gun lacks must be refused even though the item is a valid
        // attachment.
        SelfTest.Assert.False(ItemDatabase.Get("vertical_grip").Attachment.FitsOn(pistol), "the pistol has no underbarrel slot");
    }

    private static void StatsApply()
    {
        // The bare stats come straight from the database definition, which has no modules fitted,
        // so they are the baseline the kitted stack is compared against.
        var bare = ItemDatabase.Get("ark24").Firearm;
        var kit  = new ItemStack("ark24", 1, 1f, -1, FireMode.Single,
            "muzzle=suppressor_556;optic=scope_4x;underbarrel=vertical_grip").Firearm;
        // The suppressor must cut loudness below half; for example a bare 100 must come out under
        // 50 with the can on.
        SelfTest.Assert.True(kit.Loudness < bare.Loudness * 0.5f,
            $"a suppressed Ark is still loud: {kit.Loudness} vs {bare.Loudness}");
        SelfTest.Assert.True(kit.Suppressed && !kit.Flash, "a suppressed Ark still flashes");
        // Recoil is only required to drop, so either the grip or the can alone could satisfy it;
        // the muzzle roster checks each device on its own.
        SelfTest.Assert.True(kit.Recoil < bare.Recoil, "the grip and can do not tame the recoil");
        SelfTest.Assert.True(kit.AimSpread < bare.AimSpread, "the scope does not tighten the aimed spread");
        // The fitted optic replaces the gun's own sight, so both the kind and the 4x zoom come
        // from the scope's spec.
        SelfTest.Assert.Equal(SightKind.Scope, kit.Sight.Kind, "the scope is not what the Ark aims through");
        SelfTest.Assert.Near(4f, kit.Sight.Zoom, 0.01f, "the scope is not 4x");
    }

    private static void WireRoundTrip()
    {
        var stack = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "optic=holo_sight;muzzle=suppressor_556");
        // ToArray gives the wire form and FromVariant reads it back; the mods string must come
        // back identical, order included.
        var back  = ItemStack.FromVariant(stack.ToArray());
        SelfTest.Assert.Equal(stack.Mods, back.Mods, "the fit did not survive the wire");

        // Pre-module wire format: five fields, and the gun comes back with what it shipped with.
        var old = new Godot.Collections.Array { "ark24", 1, 1f, 30, (int)FireMode.Single };
        // A missing mods entry is read as the issued kit rather than as stripped, so old Arks keep
        // their red dot.
        SelfTest.Assert.Equal("optic=reflex_sight", ItemStack.FromVariant(old).Mods,
            "an old Ark lost its red dot");

        // Clone must copy the mods too, or splitting or moving a stack would quietly strip the
        // gun.
        SelfTest.Assert.Equal(stack.Mods, stack.Clone().Mods, "a clone lost the fit");
    }

    private static void Sanitised()
    {
        // Each pair shows a different refusal: axe is no attachment, the 9mm can does not fit the
        // Ark's bore, and grip is not a slot the vertical grip goes in; only the underbarrel pair
        // survives.
        var stack = new ItemStack("ark24", 1, 1f, -1, FireMode.Single,
            "optic=axe;muzzle=suppressor_9mm;grip=vertical_grip;underbarrel=vertical_grip");
        // The sanitising happens in the constructor, so every path that builds a stack gets the
        // same filtering.
        SelfTest.Assert.Equal("underbarrel=vertical_grip", stack.Mods,
            "a module that does not fit got onto the gun");
    }

    private static void AttachAndDetach()
    {
        // Inventory operations need a live node in the tree; without a host the whole check is
        // skipped rather than failed.
        var host = SelfTest.Host;
        if (host is null)
        {
            return;
        }
        // The inventory is added under the host so it is in the tree while Perform runs.
        var inventory = new PlayerInventory { Name = "Inventory" };
        host.AddChild(inventory);
        try
        {
            inventory.Main[0] = new ItemStack("ark24");
            inventory.Main[10] = new ItemStack("scope_4x");
            // Attach takes the module from the first slot and fits it on the gun in the second;
            // the displaced module must go back to the slot the new one came from.
            inventory.Perform(InventoryOp.Attach, SlotRef.Main(10), SlotRef.Main(0));

            SelfTest.Assert.Equal("scope_4x", inventory.Main[0].ModIn("optic"), "the scope did not go on");
            // The null-conditional guards the case where the old optic was lost, so the assertion
            // fails with its message instead of throwing.
            SelfTest.Assert.Equal("reflex_sight", inventory.Main[10]?.ItemId ?? "",
                "the red dot did not come back where the scope was");

            // Detach needs only the gun's slot; the second reference is left at its default, and
            // the removed module lands somewhere in the bag.
            inventory.Perform(InventoryOp.Detach, SlotRef.Main(0), default);
            SelfTest.Assert.Equal(string.Empty, inventory.Main[0].ModIn("optic"),
                "the scope did not come off");
            // CountOf scans the whole main bag, so the check holds wherever Detach put the scope.
            SelfTest.Assert.Equal(1, inventory.Main.CountOf("scope_4x"), "the scope did not land in the bag");

            // The Ark's muzzle takes the rifle can, and refuses the pistol one.
            inventory.Main[11] = new ItemStack("suppressor_9mm");
            // A refused attach must leave both slots as they were: the gun's muzzle empty and the
            // can still in slot 11.
            inventory.Perform(InventoryOp.Attach, SlotRef.Main(11), SlotRef.Main(0));
            SelfTest.Assert.Equal(string.Empty, inventory.Main[0].ModIn("muzzle"),
                "a 9mm can went onto the Ark");
            SelfTest.Assert.Equal("suppressor_9mm", inventory.Main[11]?.ItemId ?? "",
                "the refused can left its slot");
        }
        finally
        {
            // QueueFree in finally removes the test inventory even when an assertion throws, so
            // later checks start from a clean host.
            inventory.QueueFree();
        }
    }

    /// <summary>
    /// The held gun draws the fitted optic and muzzle device on their mounts, the player aims
    /// through the optic, and shots leave from the end of the muzzle device.
    /// </summary>
    private static void HeldModel()
    {
        var host = SelfTest.Host;
        if (host is null)
        {
            return;
        }
        // CacheMode.Reuse shares the loaded PackedScene across checks; each Instantiate still
        // builds a fresh player.
        var scene = ResourceLoader.Load<PackedScene>(
            "res://Scenes/Player/Player.tscn", cacheMode: ResourceLoader.CacheMode.Reuse);
        var player = scene.Instantiate<PlayerController>();
        host.AddChild(player);
        try
        {
            // UpdateHeldWeapon rebuilds the held model from the stack, so the modules named in its
            // mods string are what should appear on it.
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, -1, FireMode.Single,
                "muzzle=suppressor_556;optic=scope_4x"));
            var held = player.HeldWeaponInstance;

            SelfTest.Assert.True(WeaponModules.In(held, "optic") is not null, "the scope is not drawn on the gun");
            SelfTest.Assert.True(WeaponModules.In(held, "muzzle") is not null, "the can is not drawn on the gun");
            // Player.Sight is expected to follow the fitted optic, not the gun's base sight.
            SelfTest.Assert.Equal(SightKind.Scope, player.Sight.Kind, "the player does not aim through the scope");

            // The eye lands inside the optic, and the round leaves from within the can, clear of
            // the bare muzzle.
            var marker = WeaponModules.SightMarker(held);
            // The sight marker must sit inside the optic's node tree; if it sat on the gun body
            // the camera would line up on the irons behind the scope.
            SelfTest.Assert.True(WeaponModules.In(held, "optic").IsAncestorOf(marker), "the eye lines up on something other than the scope");
            // The named mount marks where the bare barrel ends; owned:false also matches nodes
            // with no owner, such as any added at runtime.
            var barrel = (Node3D)held.FindChild("Mount_muzzle", recursive: true, owned: false);
            var muzzle = WeaponModules.Muzzle(held);
            SelfTest.Assert.True(WeaponModules.In(held, "muzzle").IsAncestorOf(muzzle), "shots still leave from the bare muzzle");
            // The exit must sit more than 0.15 from the bare mount, so a can whose exit node sits
            // at the thread fails this even though it is drawn.
            SelfTest.Assert.True(muzzle.GlobalPosition.DistanceTo(barrel.GlobalPosition) > 0.15f, "the suppressor adds no length");

            // Stripping the gun takes the optic off.
            player.UpdateHeldWeapon(new ItemStack("ark24", 1, 1f, -1, FireMode.Single, ""));
            // The second update must clear the optic node the first one drew, not just stop
            // drawing new ones.
            SelfTest.Assert.True(WeaponModules.In(player.HeldWeaponInstance, "optic") is null, "the scope stayed on after it came off");
            SelfTest.Assert.Equal(SightKind.Irons, player.Sight.Kind, "with nothing on, the Ark is not on its irons");
        }
        finally
        {
            player.QueueFree();
        }
    }

    private static void OpticsRoster()
    {
        // Every optic is checked against the Ark's rail, since it is the rifle with an optic slot
        // used throughout these checks.
        var rifle = ItemDatabase.Get("ark24");

        var reflex = ItemDatabase.Get("reflex_sight");
        SelfTest.Assert.True(reflex.Attachment.FitsOn(rifle), "reflex sight fits rifle");
        // Close-eye sights are pinned at 0.10 eye relief, which the aim picture tests rely on to
        // fill the view with the window.
        SelfTest.Assert.Near(0.1f, reflex.Attachment.Sight.EyeRelief, 0.001f,
            "reflex sight eye relief should be 0.10m (close enough that the window fills the view, AimPictureTests)");
        SelfTest.Assert.Near(1.4f, reflex.Attachment.Sight.Zoom, 0.01f, "reflex sight zoom should be 1.4x");
        SelfTest.Assert.Equal(SightKind.RedDot, reflex.Attachment.Sight.Kind, "reflex sight kind should be RedDot");

        var kobra = ItemDatabase.Get("kobra_sight");
        SelfTest.Assert.True(kobra.Attachment.FitsOn(rifle), "kobra sight fits rifle");
        SelfTest.Assert.Near(0.1f, kobra.Attachment.Sight.EyeRelief, 0.001f, "kobra sight eye relief should be 0.10m");
        SelfTest.Assert.Near(1.35f, kobra.Attachment.Sight.Zoom, 0.01f, "kobra sight zoom should be 1.35x");
        SelfTest.Assert.Equal(SightKind.RedDot, kobra.Attachment.Sight.Kind, "kobra sight kind should be RedDot");

        var holo = ItemDatabase.Get("holo_sight");
        SelfTest.Assert.True(holo.Attachment.FitsOn(rifle), "holo sight fits rifle");
        SelfTest.Assert.Near(0.1f, holo.Attachment.Sight.EyeRelief, 0.001f, "holo sight eye relief should be 0.10m");
        SelfTest.Assert.Near(1.4f, holo.Attachment.Sight.Zoom, 0.01f, "holo sight zoom should be 1.4x");
        SelfTest.Assert.Equal(SightKind.Holo, holo.Attachment.Sight.Kind, "holo sight kind should be Holo");

        var prism = ItemDatabase.Get("prism_2x");
        SelfTest.Assert.True(prism.Attachment.FitsOn(rifle), "prism 2.5x fits rifle");
        // Magnified optics report Scope as their kind whatever their power, so the zoom value is
        // what tells them apart.
        SelfTest.Assert.Equal(SightKind.Scope, prism.Attachment.Sight.Kind, "prism 2.5x kind should be Scope");
        SelfTest.Assert.Near(2.5f, prism.Attachment.Sight.Zoom, 0.01f, "prism zoom should be 2.5x");

        var combat = ItemDatabase.Get("scope_34x");
        SelfTest.Assert.True(combat.Attachment.FitsOn(rifle), "3.4x combat scope fits rifle");
        SelfTest.Assert.Equal(SightKind.Scope, combat.Attachment.Sight.Kind, "3.4x combat scope kind should be Scope");
        SelfTest.Assert.Near(3.4f, combat.Attachment.Sight.Zoom, 0.01f, "3.4x scope zoom should be 3.4x");

        var sniper = ItemDatabase.Get("scope_8x");
        SelfTest.Assert.True(sniper.Attachment.FitsOn(rifle), "8x sniper scope fits rifle");
        SelfTest.Assert.Equal(SightKind.Scope, sniper.Attachment.Sight.Kind, "8x sniper scope kind should be Scope");
        SelfTest.Assert.Near(8f, sniper.Attachment.Sight.Zoom, 0.01f, "8x sniper scope zoom should be 8.0x");

        // Fitted on the gun, the optic sets what it aims through.
        var prismKit = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "optic=prism_2x");
        // Fitting the prism must carry its kind and 2.5x zoom onto the gun's Firearm, not only
        // onto the attachment spec.
        SelfTest.Assert.Equal(SightKind.Scope, prismKit.Firearm.Sight.Kind, "kitted prism has scope kind");
        SelfTest.Assert.Near(2.5f, prismKit.Firearm.Sight.Zoom, 0.01f, "kitted prism has 2.5x zoom");

        var sniperKit = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "optic=scope_8x");
        SelfTest.Assert.Equal(SightKind.Scope, sniperKit.Firearm.Sight.Kind, "kitted sniper has scope kind");
        SelfTest.Assert.Near(8f, sniperKit.Firearm.Sight.Zoom, 0.01f, "kitted sniper has 8.0x zoom");
        // Aimed spread is compared between two kitted guns rather than to fixed values, so only
        // the order of the two is pinned.
        SelfTest.Assert.True(sniperKit.Firearm.AimSpread < prismKit.Firearm.AimSpread,
            "sniper scope tightens aimed spread more than prism");
    }

    /// <summary>
    /// The muzzle roster: per device, the guns it belongs on and the guns it does not.
    /// </summary>
    private static readonly (string Device, string[] Fits, string[] NotFits)[] MuzzleFits =
    {
        ("flash_hider", new[] { "ark24", "tika3x", "psk23" }, new[] { "kloc7", "shotgun" }),
        ("rifle_compensator", new[] { "ark24", "tika3x" }, new[] { "psk23", "kloc7", "shotgun" }),
        ("muzzle_brake", new[] { "tika3x", "psk23" }, new[] { "ark24", "kloc7", "shotgun" }),
        ("suppressor_556", new[] { "ark24" }, new[] { "tika3x", "psk23" }),
        ("suppressor_308", new[] { "tika3x" }, new[] { "ark24", "psk23" }),
        ("suppressor_338", new[] { "psk23" }, new[] { "ark24", "tika3x" }),
        ("suppressor_9mm", new[] { "kloc7" }, new[] { "ark24" }),
        ("pistol_compensator", new[] { "kloc7" }, new[] { "ark24", "revolver" }),
        ("shotgun_choke", new[] { "shotgun" }, new[] { "ark24", "tika3x" }),
    };

    /// <summary>
    /// Every gun with a muzzle slot has the devices its bore takes, each with a trade of its own,
    /// and each can be made at the forge.
    /// </summary>
    private static void MuzzleRoster()
    {
        // Each row of MuzzleFits names a device, the guns it must fit and the guns it must not;
        // rows need not list every gun in either column.
        foreach (var (device, fits, notFits) in MuzzleFits)
        {
            var spec = ItemDatabase.Get(device).Attachment;
            // Every entry in the table must occupy the muzzle slot, so the table cannot hold a
            // misfiled optic or grip.
            SelfTest.Assert.Equal("muzzle", spec.Slot, $"{device} is not a muzzle device");
            foreach (var gun in fits)
            {
                SelfTest.Assert.True(spec.FitsOn(ItemDatabase.Get(gun)), $"{device} does not fit the {gun}");
            }
            foreach (var gun in notFits)
            {
                SelfTest.Assert.False(spec.FitsOn(ItemDatabase.Get(gun)), $"{device} fits the {gun}, which it is not made for");
            }
            // Each device must also have a forge recipe, so a device added to the table without
            // one fails here.
            SelfTest.Assert.True(RecipeDatabase.Has(device), $"{device} cannot be made at the forge");
        }

        // The trades, one outcome each.
        var tika = ItemDatabase.Get("tika3x").Firearm;
        // Each device is fitted alone on one gun and compared with the bare gun, so every outcome
        // below is credited to that device only.
        var hidden = new ItemStack("tika3x", 1, 1f, -1, FireMode.Single, "muzzle=flash_hider").Firearm;
        SelfTest.Assert.True(!hidden.Flash && !hidden.Suppressed, "a flash hider must hide the flash without suppressing");
        // A flash hider may change the flash but must leave loudness within 0.01 of the bare Tika.
        SelfTest.Assert.Near(tika.Loudness, hidden.Loudness, 0.01f, "a flash hider changed how loud the Tika is");

        var psk = ItemDatabase.Get("psk23").Firearm;
        var brake = new ItemStack("psk23", 1, 1f, -1, FireMode.Single, "muzzle=muzzle_brake").Firearm;
        // The brake must cut recoil below 0.65 of the bare gun; with a bare recoil of 10, 6.5 or
        // more fails.
        SelfTest.Assert.True(brake.Recoil < psk.Recoil * 0.65f,
            $"the brake hardly tames the Psk: {brake.Recoil} vs {psk.Recoil}");
        // The brake's cost is shown as more noise and a flash scale above 1, a bigger flash than
        // the bare gun.
        SelfTest.Assert.True(brake.Loudness > psk.Loudness && brake.FlashScale > 1f, "a brake should be louder and flash bigger");

        var ark = ItemDatabase.Get("ark24").Firearm;
        var comp = new ItemStack("ark24", 1, 1f, -1, FireMode.Single, "muzzle=rifle_compensator").Firearm;
        // The compensator sits in a band: recoil below the bare Ark but above 0.6 of it, so with a
        // bare 10 it must land between 6 and 10.
        SelfTest.Assert.True(comp.Recoil < ark.Recoil && comp.Recoil > ark.Recoil * 0.6f,
            "a compensator should tame some recoil, less than a brake");
        SelfTest.Assert.True(comp.Loudness > ark.Loudness && comp.Flash, "a compensator should be louder and still flash");

        // A cartridge's suppressor lands on its own family's gun and tames it.
        (string Gun, string Device)[] suppressors =
        {
            ("tika3x", "suppressor_308"),
            ("psk23", "suppressor_338"),
        };
        // Each cartridge's can is tried on the gun of its own family; the cross-fits are refused
        // in the MuzzleFits table.
        foreach (var (gun, device) in suppressors)
        {
            var bare = ItemDatabase.Get(gun).Firearm;
            var quiet = new ItemStack(gun, 1, 1f, -1, FireMode.Single, $"muzzle={device}").Firearm;
            SelfTest.Assert.True(quiet.Suppressed && !quiet.Flash && quiet.Loudness < bare.Loudness * 0.5f,
                $"{device} does not suppress the {gun}");
        }

        var kloc = ItemDatabase.Get("kloc7").Firearm;
        // The pistol compensator must bring the Kloc's recoil under 0.8 of bare.
        SelfTest.Assert.True(new ItemStack("kloc7", 1, 1f, -1, FireMode.Single, "muzzle=pistol_compensator")
            .Firearm.Recoil < kloc.Recoil * 0.8f, "the pistol compensator hardly tames the Kloc");

        var shotgun = ItemDatabase.Get("shotgun").Firearm;
        var choked = new ItemStack("shotgun", 1, 1f, -1, FireMode.Single, "muzzle=shotgun_choke").Firearm;
        // The choke must tighten the pellet spread below 0.7 of the bare shotgun while leaving the
        // pellet count untouched.
        SelfTest.Assert.True(choked.PelletSpread < shotgun.PelletSpread * 0.7f,
            $"the choke does not tighten the pattern: {choked.PelletSpread} vs {shotgun.PelletSpread}");
        SelfTest.Assert.Equal(shotgun.Pellets, choked.Pellets, "the choke changed the pellet count");
    }

    /// <summary>
    /// The device is drawn on the gun's model, the muzzle moves out to its end, and the gun's own
    /// muzzle device (nodes named MuzzleDevice*) is hidden while it is fitted and shown again when
    /// it comes off.
    /// </summary>
    private static void MuzzleDeviceModels()
    {
        // Only the guns each device fits are drawn; the refusals are covered by the roster check.
        foreach (var (device, fits, _) in MuzzleFits)
        {
            foreach (var gun in fits)
            {
                // The model is instantiated outside the scene tree, so it is freed directly rather
                // than queued.
                var model = ResourceLoader
                    .Load<PackedScene>(ItemDatabase.Get(gun).ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse)
                    .Instantiate<Node3D>();
                try
                {
                    // The cast keeps the comparison in float even when the engine's vectors hold
                    // doubles; both positions come from the same FrameOf call, so they share one
                    // frame.
                    var barrelY = (float)AimPicture.FrameOf(model, (Node3D)model.FindChild("Mount_muzzle", recursive: true, owned: false)).Origin.Y;
                    // Fit is called on the bare model with a mods string, the same form a stack
                    // carries.
                    WeaponModules.Fit(model, $"muzzle={device}");
                    var mounted = (Node)WeaponModules.In(model, "muzzle");
                    SelfTest.Assert.True(mounted is not null, $"{device} is not drawn on the {gun}");
                    var exit = WeaponModules.Muzzle(model);
                    // The exit node has to sit inside the fitted device, so shots leave from its
                    // end.
                    SelfTest.Assert.True(mounted.IsAncestorOf(exit), $"shots from the {gun} do not leave from the {device}'s end");

                    var deviceY = (float)AimPicture.FrameOf(model, exit).Origin.Y;
                    // The exit must stand more than 0.03 past the thread on Y; with barrelY 0.400,
                    // a device ending at 0.420 fails and the message prints 0.020.
                    SelfTest.Assert.True(deviceY > barrelY + 0.03f,
                        $"the {device} stands only {deviceY - barrelY:0.000} m out of the {gun}'s thread");

                    // The gun's built-in device nodes, named MuzzleDevice with any suffix, must
                    // all be hidden while a device is fitted, or the two would overlap.
                    foreach (var own in model.FindChildren("MuzzleDevice*", "Node3D", recursive: true, owned: false))
                    {
                        SelfTest.Assert.False(((Node3D)own).Visible, $"the {gun}'s own muzzle device is still drawn under the {device}");
                    }
                    // Fitting an empty string strips the model, and every built-in device node
                    // must become visible again.
                    WeaponModules.Fit(model, "");
                    foreach (var own in model.FindChildren("MuzzleDevice*", "Node3D", recursive: true, owned: false))
                    {
                        SelfTest.Assert.True(((Node3D)own).Visible, $"the {gun}'s own muzzle device did not come back");
                    }
                }
                finally
                {
                    // Free in finally releases the model even when an assertion throws, since it
                    // was never added to the tree.
                    model.Free();
                }
            }
        }

        // Each rifle model carries its own muzzle device.
        foreach (var gun in new[] { "ark24", "psk23", "tika3x" })
        {
            // This free sits outside any try, so a failing assertion here that throws would leave
            // the model allocated.
            var model = ResourceLoader
                .Load<PackedScene>(ItemDatabase.Get(gun).ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse)
                .Instantiate<Node3D>();
            // The match is by name pattern across the whole model; a node with the right name but
            // a non-3D type fails the check.
            SelfTest.Assert.True(model.FindChild("MuzzleDevice*", recursive: true, owned: false) is Node3D,
                $"the {gun}'s own muzzle device is not a part of its own");
            model.Free();
        }
    }

    /// <summary>
    /// Only a slow action shows the fire-ready meter: an automatic is ready again between every
    /// shot, and the strip would never stop flickering.
    /// </summary>
    private static void FireReadyMeterShows()
    {
        // 0.25 is the fire interval cut-off: at or above it the gun counts as a slow action that
        // shows the meter.
        foreach (var gun in new[] { "tika3x", "psk23", "shotgun", "revolver" })
        {
            SelfTest.Assert.True(ItemDatabase.Get(gun).Firearm.FireInterval >= 0.25f,
                $"the {gun}'s action is slow enough to show the meter");
        }
        // The Ark fires faster than the cut-off, so it must stay below 0.25.
        SelfTest.Assert.True(ItemDatabase.Get("ark24").Firearm.FireInterval < 0.25f,
            "an automatic would flicker the meter");

        // The table checks run without a host; only the live fire-cycle check below needs one.
        var host = SelfTest.Host;
        if (host is null)
        {
            return;
        }
        var scene = ResourceLoader.Load<PackedScene>(
            "res://Scenes/Player/Player.tscn", cacheMode: ResourceLoader.CacheMode.Reuse);
        var player = scene.Instantiate<PlayerController>();
        host.AddChild(player);
        try
        {
            player.UpdateHeldWeapon(new ItemStack("tika3x"));
            // A freshly held gun must report a full fire cycle of 1, so the meter does not start
            // empty before the first shot.
            SelfTest.Assert.Near(1f, player.FireCycle, 0.0001f, "a gun that has not fired is not ready");
        }
        finally
        {
            // The player is queued for freeing even when the assertion throws, as in the held
            // model check.
            player.QueueFree();
        }
    }
}
