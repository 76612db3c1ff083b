/*
 * Self-tests over the firearm and ammunition content. Each test that reads item data reloads
 * ItemDatabase, then checks definitions and FirearmSpec values against fixed numbers or against
 * another gun's values. The model checks load a gun's PackedScene and instantiate it, often under
 * a rotated helper Node3D. They then look up named marker nodes, or compare directions and
 * distances between them, and free the instance afterwards. Register adds each check to a Suite
 * under a readable name, and the Assert helpers True, Equal, Near and InRange report failures with
 * the messages built here.
 */
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using static Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Content checks + invariants for the firearm and ammunition items: data and
/// asset checks over ItemDatabase, plus marker, ballistics and hold checks on
/// the loaded gun models.
/// </summary>
public static class FirearmItemTests
{
    /// <summary>
    /// The four guns whose data and asset checks run together. Each entry names the item, the ammo
    /// item its spec must name, and the hold it must declare. All four are also required to load
    /// without a magazine and to fire only Single mode, so adding a magazine-fed or multi-mode gun
    /// here breaks those checks.
    /// </summary>
    private static readonly GunExpectation[] Guns =
    {
        new("shotgun", "shotgun_ammo", FirearmHold.Rifle),
        new("tika3x", "hunting_ammo", FirearmHold.Rifle),
        new("flare_pistol", "flare_round", FirearmHold.Pistol),
        new("revolver", "revolver_ammo", FirearmHold.Pistol),
    };
    /// <summary>
    /// Ammo items checked for stack size, weight and tag. It includes sniper_ammo, which no entry
    /// in Guns names, so this list is kept apart rather than derived from Guns.
    /// </summary>
    private static readonly string[] AmmoIds = { "shotgun_ammo", "hunting_ammo", "sniper_ammo", "flare_round", "revolver_ammo" };

    private sealed record GunExpectation(string Id, string AmmoId, FirearmHold ExpectedHold);

    /// <summary>
    /// Each call pairs a readable name with a parameterless check method. The tests are added to
    /// the suite in the order listed here.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("new firearms load with valid specs and tags", FirearmsLoadWithValidSpecs);
        suite.Test("new firearm models and icons exist on disk", ModelAndIconPathsExist);
        suite.Test("new ammunition items load with positive stack and weight", AmmoItemsAreSound);
        suite.Test("a flare burns red for seconds, climbs about 80 m and only the flare pistol fires one",
            FlareBurnsAndClimbs);
        suite.Test("a bush slows and turns a round a little and an arrow a lot", BushesSlowRounds);
        suite.Test("a debug refit mends and loads every weapon and tops each one's ammunition up to 200",
            DebugRefitMendsAndArms);
        suite.Test("the shotgun fires a buckshot pellet pattern whose per-pellet damage sums to total damage",
            ShotgunFiresBuckshotPellets);
        suite.Test("a two-handed gun's barrel axis runs to its muzzle, so an off-hand light laid along it shines ahead",
            BarrelAxisRunsToMuzzle);
        suite.Test("the shotgun carries iron sight, muzzle and support-wrist markers for aiming and off-hand flashlight",
            ShotgunMarkersAndFlashlight);
        suite.Test("long guns, crossbow, flare pistol and revolver carry grip, sight, muzzle and mount markers",
            LongGunsCrossbowAndPistolMarkers);
        suite.Test("a pistol's support hand has a thumbs-forward grip and a Harries hold with a light, both left of the gun",
            PistolSupportPlacements);
        suite.Test("every gun's trigger is a part of its own that a shot draws back and lets out",
            TriggersPullBack);
        suite.Test("the revolver fires six .357 rounds loaded from the bag, from a muzzle at its barrel's crown",
            RevolverFiresFromTheBag);
        suite.Test("the Psk 23 precision rifle loads with 8x scope, .338 magazine, markers and top accuracy",
            Psk23PrecisionRifleSpecAndMarkers);
    }

    /// A gun fires on a trigger. Every gun that shoots has a Trigger part in
    /// its model that a shot draws back against the barrel and then lets back
    /// out to where it rests.
    private static void TriggersPullBack()
    {
        // Each test reloads before reading so that it does not depend on state an earlier test
        // left in ItemDatabase.
        ItemDatabase.Reload();
        var checked_ = new System.Collections.Generic.List<string>();
        foreach (var item in ItemDatabase.All)
        {
            // Only firearm items with a model path are checked. Items with a positive DrawTime are
            // skipped, so they never count toward the six required below. A scene that fails to
            // load is skipped without failing.
            if (item.Firearm is null || item.Firearm.DrawTime > 0f || item.ModelPath.Length == 0) continue;
            var scene = GD.Load<PackedScene>(item.ModelPath);
            if (scene is null) continue;
            // The helper arm is turned by an arbitrary mix of radians on all three axes. A model
            // whose parts happen to line up with the world axes then cannot pass by coincidence.
            // Every direction below is compared in this arm's frame.
            var arm = new Node3D { Rotation = new Vector3(0.3f, -1.1f, 0.7f) };
            var model = scene.Instantiate<Node3D>();
            arm.AddChild(model);
            // The search is recursive by exact name and ignores ownership, so a Trigger nested
            // anywhere in the imported scene is found.
            var trigger = model.FindChild("Trigger", true, false) as Node3D;
            True(trigger is not null, $"{item.Id}: the model has a Trigger part");
            // The trigger's parent is treated as the mount the pull is measured against. If there
            // is no trigger, the assertion above has already failed and the gun is not added to
            // the checked list.
            if (trigger?.GetParent() is Node3D mount)
            {
                // The mount's local down direction, taken into arm space, stands for the way the
                // trigger is drawn. A dot product below -0.97 means it points within about 14
                // degrees of straight back along the barrel.
                var restAxis = (mount.TransformOf(arm).Basis * Vector3.Down).Normalized();
                var barrelAxis = PlayerController.BarrelIn(model, arm).Normalized();
                True(restAxis.Dot(barrelAxis) < -0.97f,
                    $"{item.Id}: the trigger is drawn back against the barrel ({restAxis.Dot(barrelAxis):0.000})");
                checked_.Add(item.Id);
            }
            // Freeing the arm also frees the instantiated model under it, since Godot frees a node
            // together with its children.
            arm.Free();
        }
        // At least six guns must reach the direction check. The joined ids in the message show
        // which ones did when the count falls short.
        True(checked_.Count >= 6, "every gun that fires was checked (" + string.Join(", ", checked_) + ")");

        // TriggerPullAt maps time since the shot to a pull amount, with 0 at rest and 1 fully
        // back. The samples fix its shape: 0 at 0 s, exactly 1 at 0.05 s, 0 again by 0.2 s, and
        // strictly between at 0.12 s, so the return is gradual rather than a jump.
        float Pull(float t) => PlayerAnimator.TriggerPullAt(t);
        True(Pull(0f) == 0f && Pull(0.05f) == 1f && Pull(0.2f) == 0f, "the trigger is at rest, then through, then back");
        True(Pull(0.12f) is > 0f and < 1f, "the trigger is let back out, not snapped");
    }

    /// The batch's reference revolver: a double-action six of .357, loaded
    /// round by round from the bag, its muzzle at the crown of a 102 mm
    /// barrel ahead of the grip.
    private static void RevolverFiresFromTheBag()
    {
        ItemDatabase.Reload();
        var spec = ItemDatabase.Get("revolver").Firearm!;
        True(spec is not null, "the revolver has a firearm spec");
        Equal(6, spec.Capacity, "six chambers");
        True(!spec.UsesMagazine, "it loads from the bag, not a magazine");
        Equal("revolver_ammo", spec.AmmoItem, "it takes revolver ammo");
        // A FireInterval of at least 0.25 s caps the revolver at four shots a second.
        True(spec.FireInterval >= 0.25f, "a double-action pull is slower than the Kloc 7's");
        // The ammo must be craftable: at least one recipe in RecipeDatabase must output
        // revolver_ammo.
        True(RecipeDatabase.All.Any(r => r.Output.ItemId == "revolver_ammo"),
            "a forge recipe makes revolver ammo");

        var scene = GD.Load<PackedScene>(ItemDatabase.Get("revolver").ModelPath);
        True(scene is not null, "the revolver model loads");
        // The arm is left unrotated here, so arm space and the model's parent space coincide.
        var arm = new Node3D();
        var model = scene.Instantiate<Node3D>();
        arm.AddChild(model);
        try
        {
            var muzzle = WeaponModules.Muzzle(model);
            True(muzzle is not null, "the revolver model carries a Muzzle marker");
            var barrelAxis = PlayerController.BarrelIn(model, arm).Normalized();
            // This is the direction from the model's origin in the arm frame to the muzzle. A dot
            // above 0.9 with the barrel axis allows up to about 26 degrees between the two.
            var toward = (muzzle!.TransformOf(arm).Origin - model.Transform.Origin).Normalized();
            True(barrelAxis.Dot(toward) > 0.9f, $"the muzzle is ahead along the barrel ({barrelAxis.Dot(toward):0.000})");
            // This is the straight-line distance from the model origin to the muzzle. The range
            // 0.12 to 0.3 m brackets a 102 mm barrel plus the frame ahead of the grip.
            var off = (muzzle.TransformOf(arm).Origin - model.Transform.Origin).Length();
            True(off > 0.12f && off < 0.3f, $"the muzzle is a 4 in barrel ahead of the grip ({off:0.000} m)");
        }
        finally
        {
            arm.Free();
        }
    }

    /// The sniper's reference gun: one round at a time, down an 8x optic, with
    /// longer range, a faster bullet, a harder hit and better accuracy than
    /// the hunting rifle.
    private static void Psk23PrecisionRifleSpecAndMarkers()
    {
        ItemDatabase.Reload();
        // The magazine and ammo items are checked alongside the rifle because its spec names both
        // of them.
        True(ItemDatabase.Has("psk23"), "psk23.json is missing");
        True(ItemDatabase.Has("sniper_magazine"), "sniper_magazine.json is missing");
        True(ItemDatabase.Has("sniper_ammo"), "sniper_ammo.json is missing");

        var def = ItemDatabase.Get("psk23");
        var spec = def.Firearm;
        True(spec is not null, "psk23 has no firearm block");
        Equal(FirearmHold.Rifle, spec!.Hold, "psk23 hold");
        // SequenceEqual demands exactly one mode, Single. An extra mode fails even when Single is
        // present.
        True(spec.Modes.SequenceEqual(new[] { FireMode.Single }), "psk23 is single-shot bolt-action");
        True(spec.UsesMagazine, "psk23 feeds from a detachable box magazine");
        Equal("sniper_magazine", spec.MagazineItem, "psk23 magazine item");
        Equal("sniper_ammo", spec.AmmoItem, "psk23 ammo item");
        Equal(8, spec.Capacity, "psk23 holds 8 rounds");
        // DefaultMods is compared as one raw slot=mod string, so any change to how that text is
        // written breaks this check.
        Equal("optic=scope_8x", spec.DefaultMods, "psk23 is issued with the 8x sniper scope");

        // Each comparison is strict against tika3x's values, so tuning the hunting rifle upward
        // can break this test without touching psk23. AimSpread must be lower; range, muzzle
        // velocity and damage must be higher.
        var hunting = ItemDatabase.Get("tika3x").Firearm!;
        True(spec.AimSpread < hunting.AimSpread, "psk23 is more accurate than the hunting rifle");
        True(spec.Range > hunting.Range, "psk23 outranges the hunting rifle");
        True(spec.MuzzleVelocity > hunting.MuzzleVelocity, "psk23 has higher muzzle velocity than .308");
        True(def.Damage > ItemDatabase.Get("tika3x").Damage, "psk23 hits harder than the hunting rifle");

        // The icon and model paths of all three items must resolve, not only the rifle's.
        foreach (var id in new[] { "psk23", "sniper_magazine", "sniper_ammo" })
        {
            var item = ItemDatabase.Get(id);
            AssetExists(item.IconPath, id + " icon");
            AssetExists(item.ModelPath, id + " model");
        }

        var scene = GD.Load<PackedScene>(def.ModelPath);
        True(scene is not null, "psk23.glb must load");
        var model = scene!.Instantiate<Node3D>();
        try
        {
            // Marker names are matched exactly and recursively, and each missing one fails with
            // its own name.
            foreach (var marker in new[] { "Handle", "Muzzle", "MagazineSocket", "EjectionPort",
                "SupportWrist", "IronSight", "Mount_optic", "Mount_muzzle", "Mount_underbarrel",
                "Irons", "Trigger" })
            {
                True(model.FindChild(marker, true, false) is Node3D, "psk23.glb missing " + marker);
            }
        }
        finally
        {
            model.Free();
        }
    }

    /// A pistol's left hand holds: the thumbs-forward hold cups the grip from
    /// its left side, and the Harries hold with a handheld light turns the
    /// palm down, the back of the hand against the gun hand. Both put the
    /// wrist on the support hand's side of the gun, fingers reaching across.
    private static void PistolSupportPlacements()
    {
        // This is a pure data check, so no scene is loaded. As the messages read the signs, +Z is
        // the gun's left, -Z its right and +Y up.
        var hold = GunHold.Pistol;
        True(hold.Cupped is not null && hold.Torch is not null, "the pistol hold places the support hand with and without a light");
        foreach (var (name, placement) in new[] { ("cupped", hold.Cupped!), ("torch", hold.Torch!) })
        {
            // The wrist must sit more than 2 cm to the left, so a wrist on the centreline fails.
            True(placement.Wrist.Z > 0.02f, $"{name}: the left wrist is on the left of the gun ({placement.Wrist.Z:0.000} m)");
            var across = placement.Fingers;
            // Normalising first makes the check about direction only: the fingers must point
            // within 60 degrees of -Z.
            True(across.Normalized().Z < -0.5f, name + ": the fingers reach across to the right");
            across = placement.Fingers;
            // An absolute dot below 0.8 keeps palm and fingers at least about 37 degrees off
            // parallel, whichever way either one points.
            True(Mathf.Abs(across.Normalized().Dot(placement.Palm.Normalized())) < 0.8f,
                name + ": the palm faces across the fingers, not along them");
        }
        var palm = hold.Cupped!.Palm;
        // The two palms are told apart by axis. The cupped palm must lie within about 37 degrees
        // of -Z, and the torch palm within about 37 degrees of straight down.
        True(palm.Normalized().Z < -0.8f,
            "thumbs forward: the left palm faces the grip's left side");
        palm = hold.Torch!.Palm;
        True(palm.Normalized().Y < -0.8f,
            "Harries: the left palm faces down, the back of the hand up against the gun hand");
        // The rifle hold has no Cupped placement, so code reading a hold's placements cannot
        // assume one exists for every hold.
        True(GunHold.Rifle.Cupped is null, "a rifle's support hand goes to its own marker instead");
    }

    /// The shotgun carries markers for aiming down its bead, for its muzzle
    /// and muzzle slot, and for the support-hand wrist the off-hand
    /// flashlight rides on the forend.
    private static void ShotgunMarkersAndFlashlight()
    {
        ItemDatabase.Reload();
        var scene = GD.Load<PackedScene>(ItemDatabase.Get("shotgun").ModelPath);
        True(scene is not null, "shotgun model must load");
        var model = scene!.Instantiate<Node3D>();
        try
        {
            // These checks go through WeaponModules' lookups rather than FindChild, so they pass
            // only if those helpers find the markers. The other two checks look up a literal name.
            True(WeaponModules.SightMarker(model) is not null, "shotgun must carry an IronSight marker so ADS aligns with the bead");
            True(WeaponModules.Muzzle(model) is not null, "shotgun must carry a Muzzle marker");
            True(model.FindChild("SupportWrist", true, false) is Node3D, "shotgun must carry a SupportWrist marker so the left hand and flashlight ride the forend");
            True(model.FindChild("Mount_muzzle", true, false) is Node3D, "shotgun must carry a Mount_muzzle marker for its muzzle slot");
        }
        finally
        {
            model.Free();
        }
    }

    /// Every long gun and the crossbow carry a grip, a sight, a muzzle and a
    /// support-hand wrist, plus mounts and an ejection port where they have
    /// them; the flare pistol and revolver carry a grip centred on the grip
    /// plane, a muzzle and a sight.
    private static void LongGunsCrossbowAndPistolMarkers()
    {
        ItemDatabase.Reload();
        // The crossbow shares the four core markers with the guns even though it is not in Guns.
        // Mounts and the ejection port are checked only for the ids given below.
        foreach (var id in new[] { "shotgun", "tika3x", "crossbow" })
        {
            // The loaded scene is instantiated directly, so a model that fails to load stops the
            // test with an exception here rather than a named assertion.
            var model = GD.Load<PackedScene>(ItemDatabase.Get(id).ModelPath).Instantiate<Node3D>();
            try
            {
                True(model.FindChild("Handle", true, false) is Node3D, id + ": missing Handle marker");
                True(WeaponModules.SightMarker(model) is not null, id + ": missing IronSight marker");
                True(WeaponModules.Muzzle(model) is not null, id + ": missing Muzzle marker");
                True(model.FindChild("SupportWrist", true, false) is Node3D, id + ": missing SupportWrist marker");
                if (id == "tika3x")
                {
                    True(model.FindChild("Mount_optic", true, false) is Node3D, "tika3x: missing Mount_optic");
                    True(model.FindChild("Mount_muzzle", true, false) is Node3D, "tika3x: missing Mount_muzzle");
                    True(model.FindChild("EjectionPort", true, false) is Node3D, "tika3x: missing EjectionPort");
                }
                else if (id == "shotgun")
                {
                    True(model.FindChild("EjectionPort", true, false) is Node3D, "shotgun: missing EjectionPort");
                }
            }
            finally
            {
                model.Free();
            }
        }
        // The support-wrist marker is not checked for these two. Their Handle must sit within 1 cm
        // of z = 0 in its parent's local space, so the grip lies on the model's central plane.
        foreach (var id in new[] { "flare_pistol", "revolver" })
        {
            var model = GD.Load<PackedScene>(ItemDatabase.Get(id).ModelPath).Instantiate<Node3D>();
            try
            {
                var handle = model.FindChild("Handle", true, false) as Node3D;
                True(handle is not null, id + ": missing Handle marker");
                True(Mathf.Abs(handle!.Position.Z) < 0.01f,
                    $"{id}: Handle must be centred on the grip plane (z={handle.Position.Z:0.000})");
                True(WeaponModules.Muzzle(model) is not null, id + ": missing Muzzle marker");
                True(WeaponModules.SightMarker(model) is not null, id + ": missing IronSight marker");
            }
            finally
            {
                model.Free();
            }
        }
    }

    /// A two-handed gun points at the world along its barrel: the light
    /// carried on the off hand lies along the barrel, so the barrel axis has
    /// to run from the grip to the muzzle.
    private static void BarrelAxisRunsToMuzzle()
    {
        ItemDatabase.Reload();
        var checked_ = 0;
        foreach (var item in ItemDatabase.All)
        {
            // Only Rifle-hold firearms with a model path are checked, so pistols are left out.
            if (item.Firearm is null || item.Firearm.Hold != FirearmHold.Rifle || item.ModelPath.Length == 0) continue;
            var scene = GD.Load<PackedScene>(item.ModelPath);
            if (scene is null) continue;
            // This uses the same arbitrary rotation as the trigger check, for the same reason.
            var arm = new Node3D { Rotation = new Vector3(0.3f, -1.1f, 0.7f) };
            var model = scene.Instantiate<Node3D>();
            arm.AddChild(model);
            if (WeaponModules.Muzzle(model) is { } muzzle)
            {
                // Both the barrel axis and the two end points are carried through arm.Transform,
                // so the comparison happens in the frame the arm itself sits in.
                var axis = arm.Transform.Basis * PlayerController.BarrelIn(model, arm);
                var toMuzzle = ((arm.Transform * muzzle.TransformOf(arm)).Origin
                    - (arm.Transform * model.Transform).Origin).Normalized();
                // A dot of 0.97 allows about 14 degrees between the barrel axis and the line from
                // the model origin to the muzzle.
                True(axis.Dot(toMuzzle) > 0.97f, $"{item.Id}: the barrel axis points at the muzzle ({axis.Dot(toMuzzle):0.000})");
                checked_++;
            }
            arm.Free();
        }
        // This stops a pass where no rifle-hold model had a Muzzle and nothing was asserted.
        True(checked_ > 0, "at least one two-handed gun has a muzzle to check");
    }

    /// Buckshot: the shotgun fires a whole loaded pellet pattern, the
    /// per-pellet numbers that go out stay inside the item's advertised
    /// damage/recoil, and a single-round gun falls back to one pellet.
    private static void ShotgunFiresBuckshotPellets()
    {
        ItemDatabase.Reload();
        var shotgun = ItemDatabase.Get("shotgun");
        var spec = shotgun.Firearm!;
        // Each of the 8 pellets carries PelletDamage of the item's total. With a total of 80, that
        // is 10 per pellet, and 8 × 10 gives back 80 within 0.001; knockback is split the same
        // way.
        Equal(8, spec.Pellets, "12-gauge 00 buckshot fires 8 pellets");
        InRange(spec.PelletSpread, 1.5f, 5f, "buckshot pattern has a realistic choke cone");
        Near(shotgun.Damage, spec.Pellets * spec.PelletDamage(shotgun.Damage), 0.001f,
            "per-pellet damage sums to item damage");
        Near(shotgun.Knockback, spec.Pellets * spec.PelletKnockback(shotgun.Knockback), 0.001f,
            "per-pellet knockback sums to item knockback");
        // The shotgun's data must keep its count at 16 or below. FirearmSpec's own clamp at 32 is
        // looser and would not catch it.
        True(spec.Pellets <= 16,
            "a full point-blank blast fits under the PvP host hit rate limit");

        var rifle = ItemDatabase.Get("tika3x").Firearm!;
        Equal(1, rifle.Pellets, "a rifle fires a single round");
        // A one-pellet gun has a spread of exactly 0, and PelletDamage passes the total through
        // unchanged: 80 in, 80 out.
        Equal(0f, rifle.PelletSpread, "a single-round gun has no pellet spread");
        Near(80f, rifle.PelletDamage(80f), 0.001f, "single round carries full damage");

        // This spec is built straight from a dictionary shaped like an item entry with
        // out-of-range values. 999 pellets comes back as 32, and 99 degrees of spread as 30.
        var clamped = FirearmSpec.From(new Godot.Collections.Dictionary
        {
            ["firearm"] = new Godot.Collections.Dictionary
            {
                ["ammo"] = "shotgun_ammo",
                ["pellets"] = 999,
                ["pellet_spread"] = 99.0,
            },
        });
        Equal(32, clamped.Pellets, "pellets clamp at 32");
        Near(30f, clamped.PelletSpread, 0.001f, "pellet spread clamps at 30 deg");
    }

    /// A round moving through a bush slows by the brush it crossed and is
    /// thrown off its line in proportion to how little it weighed.
    private static void BushesSlowRounds()
    {
        ItemDatabase.Reload();
        var bullet = ItemDatabase.Get("tika3x").Firearm!;
        var arrow = ItemDatabase.Get("bow").Firearm!;
        // BushDrag returns a pair, a speed factor and a deflection, compared here between a rifle
        // round and the bow's arrow.
        var (bulletSpeed, bulletDeflect) = PlayerController.BushDrag(bullet);
        var (arrowSpeed, arrowDeflect) = PlayerController.BushDrag(arrow);

        True(arrowSpeed < bulletSpeed, "an arrow loses more in a bush than a bullet");
        True(arrowDeflect > bulletDeflect, "and is turned further off its line");
        // The bullet's deflection must fall between 0.5 and 4.
        InRange(bulletDeflect, 0.5f, 4f, "a bullet goes on near its line");

        // The checks treat the speed factor as the fraction kept per bush, so n bushes in a row
        // keep factor^n, and getting through means keeping more than 0.3. That requires a bullet
        // factor above about 0.67, since 0.67^3 ≈ 0.30, and an arrow factor between about 0.55 and
        // 0.79.
        const float Chance = 0.3f;
        True(Mathf.Pow(bulletSpeed, 3) > Chance, "a bullet goes through a hedge of three bushes");
        True(Mathf.Pow(arrowSpeed, 2) > Chance, "an arrow goes through two");
        True(Mathf.Pow(arrowSpeed, 5) < Chance, "but not a thicket of five");
    }

    /// The signal flare pistol's round: a red burn of several seconds,
    /// climbing about 80 m when fired straight up and falling back near
    /// terminal speed, stepped at 60 Hz.
    private static void FlareBurnsAndClimbs()
    {
        ItemDatabase.Reload();
        var pistol = ItemDatabase.Get("flare_pistol").Firearm!;
        // Flare is a per-spec flag. It must be true for the flare pistol and false for the rifle
        // and the other pistol checked here.
        True(pistol.Flare, "the flare pistol fires a flare");
        InRange(pistol.FlareBurn, 5f, 15f, "a signal flare burns several seconds");
        // Red means R above 0.8 and G below 0.5; blue is not checked.
        True(pistol.FlareColour.R > 0.8f && pistol.FlareColour.G < 0.5f, "and burns red");
        True(!ItemDatabase.Get("tika3x").Firearm!.Flare, "a rifle round is no flare");
        True(!ItemDatabase.Get("kloc7").Firearm!.Flare, "nor a pistol's");

        // The flare is fired straight up at MuzzleVelocity and stepped with FlareFx.Step at 9.81
        // m/s² and 60 steps a second. Height is summed here from the vertical speed that each step
        // returns.
        var velocity = Vector3.Up * pistol.MuzzleVelocity;
        float up = 0f, apex = 0f, t = 0f;
        // The loop stops after 30 simulated seconds, or once the flare is no longer rising and is
        // back at launch height or below. On the first pass up is 0 but velocity is positive, so
        // the loop starts.
        while (t < 30f && (velocity.Y > 0f || up > 0f)) // until it has come back down to where it was fired
        {
            velocity = FlareFx.Step(velocity, 9.81f, 1f / 60f);
            up += (float)(velocity.Y * (1f / 60f));
            apex = Mathf.Max(apex, up);
            t += 1f / 60f;
        }
        InRange(apex, 55f, 110f, $"a flare fired straight up climbs about 80 m (got {apex:0} m)");
        // The flight must outlast 80% of the burn, for example 7.2 s for a 9 s burn.
        True(t > pistol.FlareBurn * 0.8f, $"and is still in the air for most of its burn ({t:0.0} s)");
        // The speed is taken as an absolute value since the flare is falling when the loop ends;
        // it must lie between 20 and 25.25 m/s.
        InRange((float)Mathf.Abs(velocity.Y), 20f, 25.25f, "it falls back near terminal speed");

        // Brightness takes elapsed time and burn length. With a 9 s burn it must be 0 at ignition,
        // exactly 1 at 4 s, under 0.5 at 8.7 s, and 0 at 9 s.
        Equal(0f, FlareFx.Brightness(0f, 9f), "it catches, not starts at full");
        Equal(1f, FlareFx.Brightness(4f, 9f), "steady mid-burn");
        True(FlareFx.Brightness(8.7f, 9f) < 0.5f, "dying down at the end");
        Equal(0f, FlareFx.Brightness(9f, 9f), "out when the burn is spent");
    }

    /// <summary>
    /// This is a data-only check, so no model is loaded. Each gun's ammo item must exist and carry
    /// the ammo tag, which ties the Guns table to the ammo entries.
    /// </summary>
    private static void FirearmsLoadWithValidSpecs()
    {
        ItemDatabase.Reload();
        foreach (var g in Guns)
        {
            True(ItemDatabase.Has(g.Id), $"firearm item '{g.Id}' is missing from ItemDatabase");
            var def = ItemDatabase.Get(g.Id);
            True(def.IsFirearm, $"item '{g.Id}' is not recognised as a firearm");
            var spec = def.Firearm!;
            // Both a false UsesMagazine and an empty MagazineItem are required, so a spec that
            // names a magazine but does not use it still fails.
            True(!spec.UsesMagazine, $"gun '{g.Id}' should not use a magazine item");
            True(string.IsNullOrEmpty(spec.MagazineItem), $"gun '{g.Id}' magazine item should be empty");
            True(spec.Capacity > 0, $"gun '{g.Id}' capacity {spec.Capacity} is not > 0");
            True(spec.Range > 0f, $"gun '{g.Id}' range {spec.Range} is not > 0");
            True(spec.FireInterval > 0f, $"gun '{g.Id}' fire_interval {spec.FireInterval} is not > 0");
            Equal(g.ExpectedHold, spec.Hold, $"gun '{g.Id}' hold mismatch");
            True(spec.Modes.SequenceEqual(new[] { FireMode.Single }), $"gun '{g.Id}' Modes should be exactly [Single]");
            Equal(g.AmmoId, spec.AmmoItem, $"gun '{g.Id}' ammo item mismatch");
            True(ItemDatabase.Has(spec.AmmoItem), $"ammo item '{spec.AmmoItem}' for '{g.Id}' does not exist in ItemDatabase");
            True(ItemDatabase.Get(spec.AmmoItem).Tags.Contains("ammo"), $"ammo item '{spec.AmmoItem}' does not have tag 'ammo'");
        }
    }

    private static void ModelAndIconPathsExist()
    {
        ItemDatabase.Reload();
        foreach (var g in Guns)
        {
            True(ItemDatabase.Has(g.Id), $"firearm item '{g.Id}' is missing from ItemDatabase");
            var def = ItemDatabase.Get(g.Id);
            AssetExists(def.IconPath, g.Id + " icon");
            AssetExists(def.ModelPath, g.Id + " model");
        }
    }

    private static void AmmoItemsAreSound()
    {
        ItemDatabase.Reload();
        foreach (var id in AmmoIds)
        {
            True(ItemDatabase.Has(id), $"ammo item '{id}' is missing from ItemDatabase");
            var def = ItemDatabase.Get(id);
            // Stack size and weight must be strictly positive, so a zero value fails.
            True(def.MaxStack > 0, $"ammo '{id}' max_stack {def.MaxStack} is not > 0");
            True(def.Weight > 0f, $"ammo '{id}' weight {def.Weight} is not > 0");
            True(def.Tags.Contains("ammo"), $"ammo '{id}' is missing 'ammo' tag");
        }
    }

    /// Icons/models must actually resolve as loadable assets — Reload only
    /// records path strings, so a typo would otherwise pass silently.
    private static void AssetExists(string path, string what)
    {
        True(path.Length > 0, what + " path is empty");
        // Either lookup is enough: ResourceLoader.Exists covers resources known to the loader, and
        // FileAccess.FileExists covers a plain file at the path.
        True(ResourceLoader.Exists(path) || Godot.FileAccess.FileExists(path),
            what + $": '{path}' does not exist on disk");
    }

    /// The debug refit mends every item, loads every gun and tops each gun's
    /// ammunition up to the requested count, and a second refit adds nothing.
    private static void DebugRefitMendsAndArms()
    {
        // A bare PlayerController is created only to host the inventory and is never added to the
        // scene tree. Freeing it in finally also frees the inventory child.
        var stub = new PlayerController();
        var inv = new PlayerInventory { Name = "Inventory" };
        stub.AddChild(inv);
        try
        {
            var rifle = ItemDatabase.Get("ark24").Firearm!;
            var bow = ItemDatabase.Get("bow").Firearm!;
            // An empty worn rifle, a broken bow, some rounds and a worn axe.
            inv.Main[0] = new ItemStack("ark24", 1, 0.3f, -1, FireMode.Single);
            inv.Main[1] = new ItemStack("bow", 1, 0.0f, -1, FireMode.Single);
            // These are 50 rounds of the rifle's own ammo, so the refit has to add 150 to reach
            // 200. The bow starts with no arrows and needs all 200.
            inv.Main[2] = new ItemStack(rifle.AmmoItem, 50, 1f, -1, FireMode.Single);
            inv.Main[3] = new ItemStack("axe", 1, 0.1f, -1, FireMode.Single);
            // The argument is the target count for each gun's ammo, not an amount to add, as the
            // exact 200 checks show.
            inv.ServerDebugRefit(200);

            Equal(1f, inv.Main[0].Condition, "the rifle was not mended");
            // Loaded must equal the spec's Capacity, which means a full load.
            Equal(rifle.Capacity, inv.Main[0].Loaded, "the rifle was not loaded");
            Equal(1f, inv.Main[1].Condition, "a broken bow was not mended");
            Equal(1f, inv.Main[3].Condition, "the axe was not mended");
            Equal(200, inv.CountOf(rifle.AmmoItem), "the rifle's rounds were not topped up to 200 exactly");
            Equal(200, inv.CountOf(bow.AmmoItem), "the bow got no arrows");

            // A second refit gives no more rounds.
            inv.ServerDebugRefit(200);
            // Refitting when the ammo is already at the target leaves the count at 200, so
            // repeated refits do not pile up rounds.
            Equal(200, inv.CountOf(rifle.AmmoItem), "a second refit gave rounds again");
        }
        finally
        {
            stub.Free();
        }
    }
}
