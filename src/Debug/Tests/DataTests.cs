/*
 * Registers self-tests that check the game's bundled data and a few of the models and poses built
 * from it, so that a broken file or a mismatched name shows up as a failed assertion rather than
 * in play. Item, recipe and species files are loaded through the static ItemDatabase,
 * RecipeDatabase and AnimalDatabase, then cross-checked against one another and against the data
 * folders on disk. Some checks reload a database first, while others only read whatever an earlier
 * check loaded. Checks that need a live scene tree read SelfTest.Host and return without asserting
 * when it is null. Models are instantiated outside the tree and freed before the check ends, and
 * player scenes are queued for freeing in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

// Make sure the bundled data still loads. Cheap, but it catches a folder renamed in one place.
public static class DataTests
{
    /// <summary>
    /// Each entry pairs the message shown for a check with the method that asserts it. Several
    /// methods below do not reload the database they read, so they see whatever ItemsLoad,
    /// RecipesLoad or SpeciesLoad left behind.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every item file loads", ItemsLoad);
        suite.Test("item ids match their file names", ItemIdsMatchFiles);
        suite.Test("item numbers are sane", ItemNumbersAreSane);
        suite.Test("item assets exist", ItemAssetsExist);
        suite.Test("firearms name ammunition and magazines that exist", FirearmsNameRealItems);
        suite.Test("a gun's rounds survive the wire", GunRoundsSurviveTheWire);
        suite.Test("the Ark 24 is an automatic rifle its clips can hold", RifleIsHeldAsARifle);
        suite.Test("starting kits name real items and can be carried", StartingKitsAreSound);
        suite.Test("packs carry far more than their pockets", PacksCarryTheirWeight);
        suite.Test("every recipe file loads", RecipesLoad);
        suite.Test("recipes only name items that exist", RecipeItemsExist);
        suite.Test("recipes only name stations that exist", RecipeStationsExist);
        suite.Test("recipe craft times are sane", RecipeTimesAreSane);
        suite.Test("stations are placeable pieces", StationsArePlaceable);
        suite.Test("buildable items carry durability", BuildablesHaveDurability);
        suite.Test("every species file loads", SpeciesLoad);
        suite.Test("species assets exist", SpeciesAssetsExist);
        suite.Test("species drops only name items that exist", SpeciesDropsExist);
        suite.Test("species prey names another species", SpeciesPreyExists);
        suite.Test("every species can spawn somewhere", SpeciesHaveABiome);
        suite.Test("every tree variant is measured", TreeVariantsAreMeasured);
        suite.Test("a falling tree hurts most where it is moving fastest", FallingTreeDamageScales);
        suite.Test("the flashlight model, grip and lens are sane", FlashlightModelAndGripAreSane);
        suite.Test("the claw hammer's head crosses the haft and strikes the way the axe bit cuts", HammerHeadFacesLikeTheAxe);
        suite.Test("the flashlight beam aligns with view direction", FlashlightBeamAlignsWithView);
        suite.Test("the flashlight sits across the closed left fist when lowered and raised",
            FlashlightHeldAcrossFistWhenLoweredAndRaised);
        suite.Test("the flashlight follows the ragdolled hand when tripped",
            FlashlightFollowsRagdolledHandWhenTripped);
    }

    /// <summary>
    /// Each listed pack must declare exactly the expected CarryKg, and that figure must beat the
    /// 0.6 kg-per-slot fallback. For example, the satchel's 15 kg only passes while it has fewer
    /// than 25 extra slots, because 25 × 0.6 = 15.
    /// </summary>
    static void PacksCarryTheirWeight()
    {
        ItemDatabase.Reload();

        // The tuple is deconstructed by position, so its element names play no part in the loop.
        foreach (var (id, kg) in new (string Path, float Kg)[] {
            ("satchel", 15f), ("hiking_pack", 35f), ("military_pack", 50f) })
        {
            var definition = ItemDatabase.Get(id);
            // IsEqualApprox is used rather than == because CarryKg is a float read from data.
            SelfTest.Assert.True(Mathf.IsEqualApprox(definition.CarryKg, kg),
                $"{id} carries {definition.CarryKg:0.#} kg, expected {kg:0.#}");
            SelfTest.Assert.True(definition.CarryKg > definition.ExtraSlots * 0.6f,
                $"{id} carries no more than its slots");
        }

        // An undeclared one earns its headroom the old way: 0.6 kg a slot.
        var coat = ItemDatabase.Get("field_jacket_olive");
        // A jacket with 5 extra slots and no carry_kg would have to report 3 kg to pass.
        SelfTest.Assert.True(Mathf.IsEqualApprox(coat.CarryKg, coat.ExtraSlots * 0.6f),
            "an item without carry_kg falls back to 0.6 kg per extra slot");
    }

    // The kits are read by the game, not tested against it, so keep them honest here: what is
    // carried weighs what the rule says it may, and the worn straps answer with what they carry.
    static void StartingKitsAreSound()
    {
        // Reloaded first so that ItemDatabase.Has and Get see the current item files while each
        // kit entry is resolved.
        ItemDatabase.Reload();

        foreach (string path in new[] { "res://Data/StartingKit.json", "res://Data/StartingKit.Dev.json" })
        {
            // Each kit file is expected to be a JSON array of objects, each holding an "item" id
            // and an optional "count".
            var held = Json.ParseString(FileAccess.GetFileAsString(path));
            SelfTest.Assert.True(held.VariantType == Variant.Type.Array, $"{path} is not a list of items");

            float carried = 0f;
            // 25 kg is the carry limit before anything is worn. Every entry that
            // StartingKit.IsWorn accepts raises the limit by its own CarryKg.
            float limit = 25f;
            // A fresh set is made for each file, so one kit's worn slots never affect the next.
            // Within one kit, the same set is handed to IsWorn for every entry.
            var wornStacks = new HashSet<EquipSlot>();
            foreach (var entry in held.AsGodotArray())
            {
                var row = entry.AsGodotDictionary();
                string id = row["item"].AsString();
                // An entry without "count" stands for a single item.
                int count = row.TryGetValue("count", out var c) ? c.AsInt32() : 1;
                SelfTest.Assert.True(ItemDatabase.Has(id), $"{path} names unknown item '{id}'");

                var definition = ItemDatabase.Get(id);
                // Weight is multiplied by count, so three 0.5 kg items add 1.5 kg.
                carried += definition.Weight * count;
                if (StartingKit.IsWorn(definition, wornStacks))
                    limit += definition.CarryKg;
            }

            // A kit carrying 40 kg passes only when worn gear raises the limit past 40. For
            // example, the hiking pack's 35 kg takes the limit to 60.
            SelfTest.Assert.True(carried <= limit, $"{path} weighs {carried:0.#} kg against a {limit:0.#} kg carry limit");
        }
    }

    /// <summary>
    /// Walks every item, skips the ones without a Firearm block, and checks that each gun's
    /// ammunition and magazine ids resolve, that it does not stack, and that its capacity is
    /// positive.
    /// </summary>
    static void FirearmsNameRealItems()
    {
        ItemDatabase.Reload();

        int firearms = 0;
        foreach (var item in ItemDatabase.All)
        {
            var gun = item.Firearm;
            if (gun == null)
                continue;

            firearms++;
            SelfTest.Assert.True(ItemDatabase.Has(gun.AmmoItem), $"{item.Id}: ammo '{gun.AmmoItem}' is not an item");
            // The short-circuit means a gun that does not use a magazine is never asked to name
            // one.
            SelfTest.Assert.True(!gun.UsesMagazine || ItemDatabase.Has(gun.MagazineItem),
                $"{item.Id}: magazine '{gun.MagazineItem}' is not an item");
            SelfTest.Assert.True(item.MaxStack == 1, $"{item.Id}: a gun must not stack, or two would share one magazine");
            SelfTest.Assert.True(gun.Capacity > 0, $"{item.Id}: capacity {gun.Capacity}");
        }

        // Counting guns keeps this check from passing trivially when no item has a firearm block
        // at all.
        SelfTest.Assert.True(firearms > 0, "no item carries a firearm block; kloc7.json lost it");
    }

    // The same gate for the automatic carbine: its modes, its way of being charged, and the
    // hold and action timing that used to describe only the pistol.
    static void RifleIsHeldAsARifle()
    {
        // Reloaded so the ark24 and kloc7 definitions come straight from their current files.
        ItemDatabase.Reload();

        SelfTest.Assert.True(ItemDatabase.Has("ark24"), "ark24.json is missing");
        var rifle = ItemDatabase.Get("ark24").Firearm;
        SelfTest.Assert.True(rifle != null, "ark24 has no firearm block");

        // Single, a burst of three, automatic, in that order.
        SelfTest.Assert.True(rifle.Automatic, "ark24 should be automatic");
        // The list pattern needs exactly three modes in exactly this order. An extra mode or a
        // swapped pair fails.
        SelfTest.Assert.True(rifle.Modes is [FireMode.Single, FireMode.Burst, FireMode.Auto],
            $"ark24 fire modes, got {string.Join(",", rifle.Modes)}");
        SelfTest.Assert.Equal(3, rifle.BurstCount, "ark24 burst length");
        SelfTest.Assert.Equal(FirearmHold.Rifle, rifle.Hold, "ark24 hold");
        // kloc7 is checked alongside the rifle so that a change to the shared defaults shows up on
        // the pistol.
        SelfTest.Assert.Equal(FirearmHold.Pistol, ItemDatabase.Get("kloc7").Firearm.Hold, "kloc7 hold (the default)");
        // The explicit SfxCue? type argument lets a plain enum value be compared with the nullable
        // RackSound.
        SelfTest.Assert.Equal<SfxCue?>(SfxCue.ChargingHandle, rifle.RackSound, "ark24 works a charging handle, not a slide");
        SelfTest.Assert.Equal<SfxCue?>(SfxCue.RifleShot, rifle.ShotSound, "ark24 names its report");
        // A RackSound with no value is how kloc7 is expected to fall back to the default slide
        // sound.
        SelfTest.Assert.True(!ItemDatabase.Get("kloc7").Firearm.RackSound.HasValue,
            "kloc7 keeps the default slide");

        // Nothing else may change underneath it.
        SelfTest.Assert.True(!ItemDatabase.Get("kloc7").Firearm.Automatic, "kloc7 should stay semi-automatic");
        SelfTest.Assert.True(ItemDatabase.Get("kloc7").Firearm.Modes is [FireMode.Single], "kloc7 has no selector");

        // Both hands every beat, the whole magazine moved, and the beats in order.
        var rifleHold = GunHold.For(rifle);
        SelfTest.Assert.True(rifleHold.TwoHanded && rifleHold.GrabsMagazine,
            "the rifle hold should be two-handed and pull its magazine");
        // The beats are positions within the reload, and each must come strictly after the one
        // before and before 1. For example, 0.1, 0.3, 0.5, 0.7, 0.9 passes, but two equal beats
        // fail.
        SelfTest.Assert.True(
            rifleHold.SupportLetGo < rifleHold.MagOut && rifleHold.MagOut < rifleHold.MagIn
            && rifleHold.MagIn < rifleHold.Rack && rifleHold.Rack < rifleHold.SupportRegrip
            && rifleHold.SupportRegrip < 1f,
            $"rifle reload beats out of order: let go {rifleHold.SupportLetGo}, out {rifleHold.MagOut}, in {rifleHold.MagIn}, "
            + $"catch {rifleHold.Rack}, regrip {rifleHold.SupportRegrip}");

        // The model has to carry the points it is held by.
        var packed = ResourceLoader.Load<PackedScene>(ItemDatabase.Get("ark24").ModelPath, null, ResourceLoader.CacheMode.Reuse);
        // The null-conditional call makes a failed load yield a null model, which the next
        // assertion reports.
        var model = packed?.Instantiate<Node3D>();
        SelfTest.Assert.True(model != null, "ark24.glb does not load");
        // owned: false searches every descendant, whatever its owner, so markers inside the
        // imported hierarchy are still found.
        foreach (string name in new[] { "Handle", "Muzzle", "MagazineSocket", "SupportWrist" })
            SelfTest.Assert.True(model.FindChild(name, recursive: true, owned: false) is Node3D, $"ark24.glb has no {name}");

        // The model was never added to the tree, so it is freed directly rather than queued.
        model.Free();
    }

    /// <summary>
    /// Checks the flashlight's equip slot and tag, that the model's Handle marker sits below its
    /// origin, and that the Flashlight node built from the definition puts its lens ahead of its
    /// grip along +Y.
    /// </summary>
    static void FlashlightModelAndGripAreSane()
    {
        ItemDatabase.Reload();

        SelfTest.Assert.True(ItemDatabase.Has("flashlight"), "flashlight item definition missing");
        var def = ItemDatabase.Get("flashlight");
        SelfTest.Assert.Equal(EquipSlot.OffHand, def.Slot, "flashlight equip slot");
        SelfTest.Assert.True(def.Tags.Contains("flashlight"), "flashlight tag missing");

        var packed = ResourceLoader.Load<PackedScene>(def.ModelPath, null, ResourceLoader.CacheMode.Reuse);
        var model = packed?.Instantiate<Node3D>();
        SelfTest.Assert.True(model != null, "flashlight.glb does not load");

        // The null-forgiving operator only silences the compiler. The assertion above is what
        // reports a missing model.
        var handle = model!.FindChild("Handle", recursive: true, owned: false) as Node3D;
        SelfTest.Assert.True(handle != null, "flashlight.glb has no Handle marker");
        SelfTest.Assert.True(handle!.Position.Y < 0, "flashlight handle should be in lower half of barrel");

        var flashlight = Flashlight.Create(def, false);
        SelfTest.Assert.True(flashlight != null, "Flashlight.Create failed");
        // Lens and Grip are compared only along Y, the axis the beam is read from elsewhere in
        // this class.
        SelfTest.Assert.True(flashlight!.Lens.Y > flashlight.Grip.Y, "flashlight lens should be forward (+Y) of grip");
        SelfTest.Assert.True(flashlight.Lens.Y > 0.1f, "flashlight lens should be at far end of barrel");

        // Both nodes live outside the tree, so each is freed directly.
        flashlight.Free();
        model.Free();
    }

    // The head reads off the model rather than off a tolerance written next to it.
    static void HammerHeadFacesLikeTheAxe()
    {
        ItemDatabase.Reload();
        var bounds = HeldModelPoints("hammer");
        var axe = HeldModelPoints("iron_axe");

        // The head is everything clear of the haft, read straight off the model before any
        // item- or state-level offsets.
        var head = bounds.Where(p => DistanceFromHaft(p) > 0.03f).ToArray();
        SelfTest.Assert.True(head.Length > 0, "hammer.glb has nothing clear of the haft");
        double top = bounds.Max(p => p.Y);
        // Every head point must lie within 12 cm of the model's highest point.
        SelfTest.Assert.True(head.All(p => p.Y > top - 0.12f), "the hammer's head sits at the top of the haft");

        // The claw is the lowest head point. Its horizontal direction from the haft is the axis
        // the head runs along.
        var claw = head.MinBy(p => p.Y);
        // The claw is a head point, so it stands at least 3 cm off the haft, and its horizontal
        // part is never zero when normalized.
        var clawAxis = new Vector3(claw.X, 0, claw.Z).Normalized();
        // Head points at +0.08 m and -0.06 m along the claw axis give a span of 0.14 m, which
        // passes the 0.12 m test.
        double span = head.Max(p => new Vector3(p.X, 0, p.Z).Dot(clawAxis))
                    - head.Min(p => new Vector3(p.X, 0, p.Z).Dot(clawAxis));
        SelfTest.Assert.True(span > 0.12f, $"the hammer's head runs across the haft (span {span:0.000} m)");
        // The claw must reach more than 5 cm below the top, the curl back toward the grip.
        SelfTest.Assert.True(claw.Y < top - 0.05f, "the claw curls back toward the grip");

        // The axe strikes with its bit; the hammer's claw points the other way, so its face strikes where the bit does.
        var bit = axe.MaxBy(DistanceFromHaft);
        var bitAxis = new Vector3(bit.X, 0, bit.Z).Normalized();
        // A dot below -0.9 means the claw and the bit point within about 26 degrees of opposite
        // directions, so the hammer's face lands where the axe's bit does.
        SelfTest.Assert.True(clawAxis.Dot(bitAxis) < -0.9f,
            $"the striking face points where the axe's bit does (claw . bit = {clawAxis.Dot(bitAxis):0.00})");
    }

    // How far a model point stands off the haft, which runs along Y.
    internal static double DistanceFromHaft(Vector3 p)
    {
        // This is the horizontal distance from the Y axis. For example, (0.03, 0.5, 0.04) is 0.05
        // m off the haft at any height.
        return new Vector2(p.X, p.Z).Length();
    }

    // Every model point, moved onto the Handle marker's frame (grip at the origin).
    static List<Vector3> HeldModelPoints(string id)
    {
        var def = ItemDatabase.Get(id);
        var packed = ResourceLoader.Load<PackedScene>(def.ModelPath, null, ResourceLoader.CacheMode.Reuse);
        var model = packed?.Instantiate<Node3D>();
        SelfTest.Assert.True(model != null, $"{id}.glb does not load");

        var handle = model!.FindChild("Handle", recursive: true, owned: false) as Node3D;
        SelfTest.Assert.True(handle != null, $"{id}.glb has no Handle marker");
        // ToRoot gives the Handle's pose within the model. AffineInverse turns that into a map
        // from model space onto the Handle, and it also handles scaled nodes.
        var onHandle = ToRoot(handle!, model).AffineInverse();

        var points = new List<Vector3>();
        foreach (var mesh in model.FindChildren("*", "MeshInstance3D", recursive: true, owned: false).Cast<MeshInstance3D>())
        {
            // Order matters here: the mesh is first taken up to the model root, and then into the
            // Handle's frame.
            var toModel = onHandle * ToRoot(mesh, model);
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                // Only the vertex positions are read from each surface. Normals, UVs and indices
                // are ignored.
                var arrays = (Vector3[])mesh.Mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex];
                points.AddRange(arrays.Select(v => toModel * v));
            }
        }

        // The points are plain vectors, so the model can be freed before they are returned.
        model.Free();
        return points;

        // Composes local transforms from the node up to the root, not including the root's own
        // transform.
        static Transform3D ToRoot(Node3D node, Node3D root)
        {
            var transform = Transform3D.Identity;
            // Each parent's transform is multiplied on the left. A mesh at local (0, 0.1, 0) under
            // a node at (0, 0.2, 0) therefore ends at (0, 0.3, 0) in root space. The walk also
            // stops at the first parent that is not a Node3D.
            for (var current = node; current != null && current != root; current = current.GetParent() as Node3D)
                transform = current.Transform * transform;
            return transform;
        }
    }

    /// <summary>
    /// Places a flashlight under a bare skeleton in the live tree, then checks that its +Y axis
    /// follows the requested forward direction and that its grip lands on the target point.
    /// </summary>
    static void FlashlightBeamAlignsWithView()
    {
        var host = SelfTest.Host;
        // Without a host there is no tree for global transforms, so the check returns without
        // asserting.
        if (host == null) return;

        ItemDatabase.Reload();

        var flashlight = Flashlight.Create(ItemDatabase.Get("flashlight"), false);
        SelfTest.Assert.True(flashlight != null, "Flashlight.Create failed");

        var parent = new Skeleton3D();
        // The parent is added to the host so that the flashlight's GlobalTransform reflects real
        // placement.
        host.AddChild(parent);
        parent.AddChild(flashlight!);
        try
        {
            var gun = new Vector3(0.12f, 1.25f, 0.45f);
            // Normalizing keeps the dot product below a pure cosine, so the 0.001 tolerance means
            // an angle of about 2.6 degrees.
            var forward = new Vector3(0, 0.1f, 0.99f).Normalized();

            flashlight.Place(parent, gun, forward);

            var global = flashlight.GlobalTransform;
            var beam = global.Basis.Y.Normalized();
            SelfTest.Assert.Near(1.0, beam.Dot(forward), 0.001, "flashlight beam must align with forward aim");

            // Grip is a local point, so it is carried into world space before being measured
            // against the target.
            var grip = flashlight.GlobalTransform * flashlight.Grip;
            SelfTest.Assert.Near(0.0, grip.DistanceTo(gun), 0.001, "flashlight grip must sit on palm target");
        }
        finally
        {
            // The finally block queues both nodes for freeing whether the try finishes or an
            // assertion leaves it early.
            flashlight!.QueueFree();
            parent.QueueFree();
        }
    }

    // Lowered, the beam runs across the fist along the hand's -X; raised, along +X, with the
    // fingers wrapped across it.
    static void FlashlightHeldAcrossFistWhenLoweredAndRaised()
    {
        var host = SelfTest.Host;
        if (host == null) return;

        ItemDatabase.Reload();
        var player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();
        // Simulated is switched off before the player enters the tree, so the check drives every
        // update itself.
        player.Simulated = false;
        host.AddChild(player);
        try
        {
            player.Dress(new[] { "flashlight" });
            SelfTest.Assert.True(player.OffHandFlashlight != null, "flashlight was not equipped in off hand");

            var skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            var flashlightPose = skeleton?.FindChild("FlashlightPose", recursive: true, owned: false) as FlashlightPose;
            SelfTest.Assert.True(skeleton != null && flashlightPose != null, "player must have skeleton and FlashlightPose");

            // FindBone returns -1 for a missing bone, which the next assertion catches.
            int hand = skeleton!.FindBone("LeftHand");
            SelfTest.Assert.True(hand >= 0, "skeleton must have LeftHand bone");

            player.SetFlashlightOn(false);
            flashlightPose!.Raise = 0f;
            flashlightPose._ProcessModificationWithDelta(0.016);
            skeleton.EmitSignal(Skeleton3D.SignalName.SkeletonUpdated);

            var flashlight = player.OffHandFlashlight!;
            var handPose = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(hand);
            // The grip axis is the hand's -X. A dot above 0.95 allows about 18 degrees of drift.
            var gripAxis = -handPose.Basis.X.Normalized();
            var fingerAxis = handPose.Basis.Y.Normalized();
            var beamLowered = flashlight.GlobalTransform.Basis.Y.Normalized();
            SelfTest.Assert.True(beamLowered.Dot(gripAxis) > 0.95f,
                $"lowered flashlight must point across fist (-X), got dot={beamLowered.Dot(gripAxis):0.00}");
            // Close to zero against the fingers means the beam lies across the fist rather than
            // along it. 0.15 allows about 9 degrees either way.
            SelfTest.Assert.True(Mathf.Abs(beamLowered.Dot(fingerAxis)) < 0.15f,
                $"lowered flashlight must not point along fingers (+Y), got dot={beamLowered.Dot(fingerAxis):0.00}");

            // Turning the light on and setting Raise to 1 moves the pose to its raised end. The
            // same two-step update follows.
            player.SetFlashlightOn(true);
            flashlightPose.Raise = 1f;
            flashlightPose._ProcessModificationWithDelta(0.016);
            skeleton.EmitSignal(Skeleton3D.SignalName.SkeletonUpdated);

            int lowerArm = skeleton.FindBone("LeftLowerArm");
            var wrist = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(hand);
            var forearm = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(lowerArm);

            // Raised, the beam is compared with the hand's +X, the opposite axis from the lowered
            // case, and with looser bounds: 0.9 and 0.25.
            var raisedGripAxis = wrist.Basis.X.Normalized();
            var raisedFingerAxis = wrist.Basis.Y.Normalized();
            var beamRaised = flashlight.GlobalTransform.Basis.Y.Normalized();
            SelfTest.Assert.True(beamRaised.Dot(raisedGripAxis) > 0.9f,
                $"raised fist must align +X with beam, got dot={beamRaised.Dot(raisedGripAxis):0.00}");
            SelfTest.Assert.True(Mathf.Abs(beamRaised.Dot(raisedFingerAxis)) < 0.25f,
                $"raised fingers must wrap across beam, got dot={beamRaised.Dot(raisedFingerAxis):0.00}");

            // Wrapping the fist around the barrel must not twist the wrist against the forearm.
            var handPalm = wrist.Basis.Z.Normalized();
            var forearmPalm = forearm.Basis.Z.Normalized();
            // The Z axes of the hand and the forearm are compared. A dot above 0.35 keeps their
            // palms within about 70 degrees of each other.
            float palmForearmDot = (float)handPalm.Dot(forearmPalm);
            SelfTest.Assert.True(palmForearmDot > 0.35f,
                $"raised wrist must not twist opposite the forearm, palm dot={palmForearmDot:0.00}");

            float yaw = Mathf.DegToRad(35f);
            float pitch = Mathf.DegToRad(-15f);
            player.SyncFirstPersonFacing(yaw, pitch);
            // The expected view is forward (0, 0, -1) turned by yaw and pitch. At 35 and -15
            // degrees it comes to about (-0.554, -0.259, -0.791).
            var expectedView = new Vector3(
                -Mathf.Sin(yaw) * Mathf.Cos(pitch),
                Mathf.Sin(pitch),
                -Mathf.Cos(yaw) * Mathf.Cos(pitch));
            SelfTest.Assert.True(player.ViewDirection.Dot(expectedView) > 0.999f,
                "SyncFirstPersonFacing must update ViewDirection on the render frame");
        }
        finally
        {
            player.QueueFree();
        }
    }

    // Tripped, the fist is the ragdolled hand's, and the flashlight has to ride it.
    static void FlashlightFollowsRagdolledHandWhenTripped()
    {
        // Without a host the player cannot enter the tree, so the check ends here.
        var host = SelfTest.Host;
        if (host == null) return;

        ItemDatabase.Reload();
        var player = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn", null, ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();
        player.Simulated = false;
        host.AddChild(player);
        try
        {
            // The light is switched on first, so the trip has a raised flashlight to lower.
            player.Dress(new[] { "flashlight" });
            player.SetFlashlightOn(true);
            SelfTest.Assert.True(player.FlashlightRaised, "lit flashlight should be raised on foot");

            var skeleton = player.FindChild("GeneralSkeleton", recursive: true, owned: false) as Skeleton3D;
            var flashlightPose = skeleton?.FindChild("FlashlightPose", recursive: true, owned: false) as FlashlightPose;
            SelfTest.Assert.True(skeleton != null && flashlightPose != null, "player must have skeleton and FlashlightPose");

            // Both the return value of Trip and IsTripped must report the ragdoll before the hand
            // is moved.
            SelfTest.Assert.True(player.Trip(new Vector3(3, -1, 0), player.GlobalPosition, TripHazard.HazardKind.Stone, true)
                && player.IsTripped,
                "forced trip should enter ragdoll");
            SelfTest.Assert.False(player.FlashlightRaised, "flashlight must not stay raised while tripped");

            // One modification step lets the pose react to the trip before the hand bone is
            // overwritten.
            flashlightPose!._ProcessModificationWithDelta(0.016);

            int hand = skeleton!.FindBone("LeftHand");
            // A known palm pose with an identity basis, in skeleton space, gives the flashlight a
            // fixed point to follow.
            var palm = new Transform3D(Basis.Identity, new Vector3(1.2f, -0.7f, 0.8f));
            skeleton.SetBoneGlobalPose(hand, palm);
            skeleton.EmitSignal(Skeleton3D.SignalName.SkeletonUpdated);

            var flashlight = player.OffHandFlashlight!;
            var grip = flashlight.GlobalTransform * flashlight.Grip;
            // The palm is set in skeleton space, so it is carried into world space to sit in the
            // same space as the grip.
            var tripHand = (skeleton.GlobalTransform * palm).Origin;
            float gap = (float)grip.DistanceTo(tripHand);
            // 15 cm of slack allows for the grip's own offset from the palm.
            SelfTest.Assert.True(gap < 0.15f,
                $"tripped flashlight grip must follow ragdolled LeftHand, was {gap:0.000} m away");
        }
        finally
        {
            player.QueueFree();
        }
    }

    /// <summary>
    /// Serializes kloc7 stacks with several loaded counts and ark24 stacks in each fire mode. Each
    /// must come back the same through ToArray and FromVariant, and through Clone. Shorter arrays,
    /// as older saves hold, must load with defaults.
    /// </summary>
    static void GunRoundsSurviveTheWire()
    {
        ItemDatabase.Reload();

        // The values -1, 0, 9 and 17 cover no magazine, an empty one and two non-zero counts.
        foreach (int loaded in new[] { -1, 0, 9, 17 })
        {
            var gun = new ItemStack("kloc7", 1, 0.8f, loaded);
            var copy = ItemStack.FromVariant(gun.ToArray());
            SelfTest.Assert.True(copy != null, "kloc7 did not come back off the wire");
            SelfTest.Assert.Equal(loaded, copy!.Loaded, $"kloc7 loaded {loaded}");
            SelfTest.Assert.Equal(loaded, gun.Clone().Loaded, $"clone of kloc7 loaded {loaded}");
        }

        // Every mode a rifle can be in must come back off the wire, and out of a clone, as itself.
        foreach (var mode in new[] { FireMode.Single, FireMode.Burst, FireMode.Auto })
        {
            var rifle = new ItemStack("ark24", 1, 1f, 30, mode);
            SelfTest.Assert.Equal(mode, ItemStack.FromVariant(rifle.ToArray()).Mode, $"ark24 mode {mode} off the wire");
            SelfTest.Assert.Equal(mode, rifle.Clone().Mode, $"clone of ark24 mode {mode}");
        }

        // A four-value rifle array carries no mode, so FromVariant must fall back to the first
        // mode, Single.
        SelfTest.Assert.Equal(FireMode.Single,
            ItemStack.FromVariant(new Godot.Collections.Array { "ark24", 1, 1f, 30 }).Mode,
            "an old save's rifle should be on its first mode");

        // A stack that is not a gun must not have grown a fourth wire value.
        SelfTest.Assert.Equal(3,
            new ItemStack("stone", 5, 1f, -1).ToArray().Count, "a stone grew a fourth wire value");

        // An old save, which never heard of the field, loads the gun with no magazine.
        SelfTest.Assert.Equal(-1,
            ItemStack.FromVariant(new Godot.Collections.Array { "kloc7", 1, 1.0f }).Loaded,
            "an old save's gun should have no magazine");
    }

    static void TreeVariantsAreMeasured()
    {
        // Every variant, not just the one a test happens to roll.
        for (int variant = 0; variant < 26; variant++)
        {
            float height = TreeMaterial.HeightOf(variant);
            float radius = TreeMaterial.TrunkRadiusOf(variant);
            SelfTest.Assert.InRange(height, 1.5f, 30f, $"tree variant {variant} height");
            SelfTest.Assert.InRange(radius, 0.05f, 1.5f, $"tree variant {variant} trunk radius");
            // A trunk is a thin thing standing on a tall thing.
            SelfTest.Assert.True(radius < height * 0.25f, $"tree variant {variant} is {radius:0.00} m thick and only {height:0.00} m tall");
        }
    }

    static void FallingTreeDamageScales()
    {
        // Blows along a falling trunk: the further from the pivot, the faster the contact moves.
        float pivot = 5.6f * FallingTree.PivotFraction;

        // Turns a fraction of the trunk into a blow. At 0.5 the contact is at 2.8 m, its distance
        // from the pivot is |2.8 - pivot|, and the last argument is 5.6. The first two arguments
        // stay the same for every blow.
        float Blow(float along)
        {
            float height = 5.6f * along;
            return FallingTree.ImpactDamage(737f, 5.6f,
                Mathf.Abs(height - pivot), 2f * height);
        }

        // Up to three quarters of the way out, each blow hurts more than the one further in.
        float previous = 0f;
        // Each blow in the series must be larger than the one before it. previous starts at 0, so
        // the first blow only has to be positive.
        foreach (float along in new[] { 0.25f, 0.5f, 0.75f })
        {
            float damage = Blow(along);
            SelfTest.Assert.True(damage > previous, $"a blow {along * 5.6f:0.0} m along the trunk ({damage:0.0}) should hurt more " +
                $"than one further in ({previous:0.0})");
            previous = damage;
        }

        float most = Blow(0.75f);
        float crown = Blow(1f);
        float stump = Blow(0.25f);
        // The tip blow has to exceed three times the blow at a quarter of the way out.
        SelfTest.Assert.True(crown > stump * 3f, $"the crown ({crown:0.0}) should hurt several times as much as the stump end ({stump:0.0})");
        // Past three quarters the lever still grows, but the effective mass falls faster.
        SelfTest.Assert.True(most > crown, $"the hardest blow ({most:0.0} at three quarters) should beat the tip ({crown:0.0}) " +
            "— speed grows with the lever arm but effective mass falls with its square");

        // Any speed below ImpactThreshold must deal exactly zero, even at a 1 m lever.
        SelfTest.Assert.Equal(0f, FallingTree.ImpactDamage(737f, 5.6f, 1f, FallingTree.ImpactThreshold - 0.1f),
            "a contact below the impact threshold");
        SelfTest.Assert.Equal(0f, FallingTree.ImpactDamage(737f, 5.6f, 1f, 0f), "a resting contact");
    }

    static void ItemsLoad()
    {
        // Reloaded so that the count compared below reflects the files on disk now.
        ItemDatabase.Reload();

        SelfTest.Assert.NotEmpty(ItemDatabase.All, "ItemDatabase loaded no items");
        // JsonFiles folds remapped names into their .json names, so the count matches in an
        // exported build as well.
        SelfTest.Assert.Equal(JsonFiles("res://Data/Items").Count, ItemDatabase.Count,
            "ItemDatabase item count does not match the number of JSON files");
    }

    // An item's file is named after its id; a file called something else is an item nobody can find.
    static void ItemIdsMatchFiles()
    {
        // This check does not reload and relies on the items ItemsLoad read.
        foreach (string file in JsonFiles("res://Data/Items"))
        {
            // The range strips the extension, so "ark24.json" becomes "ark24".
            string id = file[..^".json".Length];
            SelfTest.Assert.True(ItemDatabase.Has(id), $"res://Data/Items/{file} does not define an item with id '{id}'");
        }
    }

    // The rest of the game trusts these numbers.
    static void ItemNumbersAreSane()
    {
        // Every loaded item must have a non-empty id, a MaxStack of at least 1, non-negative
        // weight, damage and durability, and a world size with all three axes positive.
        foreach (var item in ItemDatabase.All)
        {
            SelfTest.Assert.True(item.Id.Length > 0, "an item has an empty id");
            SelfTest.Assert.True(item.MaxStack >= 1, $"{item.Id}: MaxStack is {item.MaxStack}");
            SelfTest.Assert.True(item.Weight >= 0, $"{item.Id}: negative weight {item.Weight}");
            SelfTest.Assert.True(item.Damage >= 0, $"{item.Id}: negative damage {item.Damage}");
            SelfTest.Assert.True(item.Durability >= 0, $"{item.Id}: negative durability {item.Durability}");
            SelfTest.Assert.True(item.WorldSize.X > 0 && item.WorldSize.Y > 0 && item.WorldSize.Z > 0,
                $"{item.Id}: WorldSize has a non-positive axis ({item.WorldSize})");
        }
    }

    // An empty path means "use the generated one", which is fine. A non-empty one has to resolve.
    static void ItemAssetsExist()
    {
        // Each of the three paths goes through AssetExists, which skips empty ones.
        foreach (var item in ItemDatabase.All)
        {
            AssetExists(item.IconPath, $"{item.Id} icon");
            AssetExists(item.ScenePath, $"{item.Id} scene");
            AssetExists(item.ModelPath, $"{item.Id} model");
        }
    }

    // ----- Recipes ------------------------------------------------------------------------------

    static void RecipesLoad()
    {
        // Reloads recipes only. Item lookups are left to the checks that follow.
        RecipeDatabase.Reload();

        SelfTest.Assert.NotEmpty(RecipeDatabase.All, "RecipeDatabase loaded no recipes");
        // The recipe count must equal the number of recipe files found in the folder.
        SelfTest.Assert.Equal(JsonFiles("res://Data/Recipes").Count, RecipeDatabase.All.Count,
            "RecipeDatabase recipe count does not match the number of JSON files");
    }

    // A recipe for an item that does not exist is a silent no-op at craft time: the ingredients are
    // gone and nothing appears.
    static void RecipeItemsExist()
    {
        // Only items are reloaded. The recipes are the ones RecipesLoad read.
        ItemDatabase.Reload();

        foreach (var recipe in RecipeDatabase.All)
        {
            SelfTest.Assert.True(ItemDatabase.Has(recipe.Output.ItemId),
                $"recipe '{recipe.Id}' outputs unknown item '{recipe.Output.ItemId}'");
            // Output count and every ingredient count must be positive, and a recipe must have at
            // least one ingredient.
            SelfTest.Assert.True(recipe.Output.Count > 0, $"recipe '{recipe.Id}' outputs {recipe.Output.Count} items");
            SelfTest.Assert.NotEmpty(recipe.Ingredients, $"recipe '{recipe.Id}' has no ingredients");
            foreach (var ingredient in recipe.Ingredients)
            {
                SelfTest.Assert.True(ItemDatabase.Has(ingredient.ItemId),
                    $"recipe '{recipe.Id}' wants unknown item '{ingredient.ItemId}'");
                SelfTest.Assert.True(ingredient.Count > 0, $"recipe '{recipe.Id}' wants {ingredient.Count} of '{ingredient.ItemId}'");
            }
        }
    }

    // A recipe that names a station nothing provides can never be crafted, and the first sign of
    // that is a player standing next to a table wondering why the button stays greyed out.
    static void RecipeStationsExist()
    {
        ItemDatabase.Reload();
        // The set of station ids that any item provides. A recipe's station must appear in it.
        var stations = ItemDatabase.Stations.Select(item => item.StationId).ToHashSet();

        foreach (var recipe in RecipeDatabase.All)
        {
            // Recipes that need no station are skipped, so their StationId is never checked.
            if (recipe.NeedsStation)
                SelfTest.Assert.True(stations.Contains(recipe.StationId),
                    $"recipe '{recipe.Id}' needs station '{recipe.StationId}', which no item provides");
        }
    }

    static void RecipeTimesAreSane()
    {
        foreach (var recipe in RecipeDatabase.All)
        {
            // Zero seconds is allowed, so an instant recipe passes the lower bound.
            SelfTest.Assert.True(recipe.CraftSeconds >= 0, $"recipe '{recipe.Id}' takes {recipe.CraftSeconds}s");
            // Ten minutes is the most a recipe should take.
            SelfTest.Assert.True(recipe.CraftSeconds <= 600f, $"recipe '{recipe.Id}' takes {recipe.CraftSeconds}s, over ten minutes");
        }
    }

    // ----- Stations -----------------------------------------------------------------------------

    // A crafting table is an item as well as a station, and only a placed one does the job.
    static void StationsArePlaceable()
    {
        // Each station item must be buildable and have a positive craft reach, and its build reach
        // must be at least its craft reach.
        foreach (var station in ItemDatabase.Stations)
        {
            SelfTest.Assert.True(station.IsBuildable, $"'{station.Id}' provides station '{station.StationId}' but is not a building item");
            SelfTest.Assert.True(station.StationRange > 0, $"station '{station.Id}' has reach {station.StationRange}");

            // Build reach must be at least craft reach.
            SelfTest.Assert.True(station.StationBuildRange >= station.StationRange,
                $"station '{station.Id}' has build reach {station.StationBuildRange} < craft reach {station.StationRange}");
        }

        // The workbench reaches further to build than to craft.
        var workbench = ItemDatabase.Get("workbench");
        // For the workbench the build reach must be strictly greater, where equality passes for
        // other stations.
        SelfTest.Assert.True(workbench.StationBuildRange > workbench.StationRange,
            $"workbench build reach ({workbench.StationBuildRange} m) should exceed craft reach ({workbench.StationRange} m)");
    }

    static void BuildablesHaveDurability()
    {
        // Only items in the Building category are checked, and each needs durability above zero.
        foreach (var item in ItemDatabase.InCategory(ItemCategory.Building))
            SelfTest.Assert.True(item.Durability > 0, $"buildable '{item.Id}' has no durability");
    }

    // ----- Species ------------------------------------------------------------------------------

    static void SpeciesLoad()
    {
        // Species are reloaded here. The later species checks read what this one loads.
        AnimalDatabase.Reload();

        SelfTest.Assert.NotEmpty(AnimalDatabase.All, "AnimalDatabase loaded no species");

        // Each file is named after the species it defines; one that disagrees can't be found by id.
        foreach (string file in JsonFiles("res://Data/Animals"))
        {
            // The file name minus ".json" must be a known species id. Unlike the items, the
            // species count is not compared with the number of files.
            string id = file[..^".json".Length];
            SelfTest.Assert.True(AnimalDatabase.Has(id), $"res://Data/Animals/{file} does not define a species with id '{id}'");
        }
    }

    // A species whose model or clip source is missing would load and then fail to spawn.
    static void SpeciesAssetsExist()
    {
        foreach (var species in AnimalDatabase.All)
        {
            // Every model path and clip source goes through AssetExists, so empty entries are
            // skipped.
            foreach (string path in species.ModelPaths)
                AssetExists(path, $"{species.Id} model");
            // ClipSources is deconstructed into pairs, and the clip name is used only in the
            // failure message.
            foreach (var (clip, source) in species.ClipSources)
                AssetExists(source, $"{species.Id} clip source '{clip}'");
        }
    }

    // An unknown drop gives the player nothing.
    static void SpeciesDropsExist()
    {
        ItemDatabase.Reload();

        foreach (var species in AnimalDatabase.All)
        {
            foreach (var drop in species.Drops)
            {
                SelfTest.Assert.True(ItemDatabase.Has(drop.ItemId), $"species '{species.Id}' drops unknown item '{drop.ItemId}'");
                // A range of 2..2 passes, while 3..1 or a negative minimum fails.
                SelfTest.Assert.True(drop.Min >= 0 && drop.Max >= drop.Min, $"species '{species.Id}' drops {drop.ItemId} {drop.Min}..{drop.Max}");
            }
        }
    }

    static void SpeciesPreyExists()
    {
        foreach (var species in AnimalDatabase.All)
        {
            // Prey names are matched against species ids in AnimalDatabase.
            foreach (string prey in species.Prey)
                SelfTest.Assert.True(AnimalDatabase.Has(prey), $"species '{species.Id}' hunts unknown species '{prey}'");
        }
    }

    // A kind nothing can be spawned from is one the world never raises — configured, ticked,
    // and still not there.
    static void SpeciesHaveABiome()
    {
        foreach (var species in AnimalDatabase.All)
        {
            // At least one biome weight must be above zero. A list of all zeros fails, and so does
            // an empty one.
            SelfTest.Assert.True(species.BiomeWeights.Any(weight => weight > 0), $"species '{species.Id}' has no biome with a non-zero weight");
            SelfTest.Assert.True(species.Density > 0, $"species '{species.Id}' has density {species.Density}");
            // Group size needs a minimum of at least 1 and a maximum no smaller than it, so 1..1
            // passes.
            SelfTest.Assert.True(species.GroupMin >= 1 && species.GroupMax >= species.GroupMin, $"species '{species.Id}' has group size {species.GroupMin}..{species.GroupMax}");
        }
    }

    // ----- Helpers ------------------------------------------------------------------------------

    static void AssetExists(string path, string what)
    {
        if (path.Length == 0)
            return; // unset: the fallback is the intended behaviour

        // ResourceLoader.Exists covers imported resources, and FileAccess.FileExists catches files
        // that are read raw.
        SelfTest.Assert.True(ResourceLoader.Exists(path) || FileAccess.FileExists(path), $"{what}: '{path}' does not exist");
    }

    /// <summary>
    /// Lists the JSON file names in a folder. If the folder cannot be opened, it records a failure
    /// and returns an empty list.
    /// </summary>
    static List<string> JsonFiles(string folder)
    {
        // using disposes the DirAccess handle when the method returns.
        using var dir = DirAccess.Open(folder);
        if (dir == null)
        {
            SelfTest.Assert.Fail($"cannot open data folder '{folder}'");
            return new List<string>();
        }

        var files = new List<string>();
        // Remapped entries such as "ark24.json.remap" are folded to "ark24.json", and Distinct
        // keeps a file that is listed both ways from being counted twice.
        files.AddRange(dir.GetFiles()
            .Select(name => name.EndsWith(".remap") ? name[..^".remap".Length] : name)
            .Where(name => name.EndsWith(".json"))
            .Distinct());

        return files;
    }
}
