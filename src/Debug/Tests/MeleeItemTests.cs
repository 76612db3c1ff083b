/*
 * Loads the crafted melee weapons from ItemDatabase and RecipeDatabase and checks their data and
 * assets: damage, knockback, icon and model files, recipes, stations, tool tags, melee specs, and
 * the Handle and SupportWrist markers inside each model scene. It also calls PlayerAnimator and
 * PlayerController helpers directly to check combo state names, swing timing and stacked
 * knockback. It loads the shared animation clip scenes as well. Each data test calls
 * ItemDatabase.Reload first, so it reads freshly loaded definitions instead of whatever another
 * test left behind.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

public static class MeleeItemTests {
    public static void Register(SelfTest.Suite suite) {
        suite.Test("melee items load with positive damage and knockback", ItemsLoadWithDamageAndKnockback);
        suite.Test("melee item models and icons exist on disk", ModelAndIconPathsExist);
        suite.Test("melee recipes load with real ingredients and existing stations", RecipesAndStationsAreSound);
        suite.Test("a crowd biting at once shoves no harder than one strong blow", CrowdKnockbackIsCapped);
        suite.Test("bearded axe has chopping tag and sledgehammer has hammering tag", ToolTagsAreAssigned);
        suite.Test("crafted melee weapons carry distinct melee specs, reach and two-handed shaft markers", MeleeSpecsAndMarkers);
        suite.Test("melee styles resolve to distinct swing states, timings and authored clips", MeleeSwingStatesAndClips);
    }

    // The crafted one-hand / two-hand melee arsenal, in catalogue order.
    private static readonly string[] MeleeIds = ["machete", "seax", "spear", "club", "bearded_axe", "sledgehammer"];

    private static void ItemsLoadWithDamageAndKnockback() {
        ItemDatabase.Reload();

        foreach (var id in MeleeIds) {
            SelfTest.Assert.True(ItemDatabase.Has(id), $"item '{id}' is missing from ItemDatabase");
            ItemDefinition def = ItemDatabase.Get(id);
            SelfTest.Assert.True(def.Damage > 0f, $"melee item '{id}' has damage {def.Damage}, expected > 0");
            SelfTest.Assert.True(def.Knockback > 0f, $"melee item '{id}' has knockback {def.Knockback}, expected > 0");
        }
    }

    private static void ModelAndIconPathsExist() {
        ItemDatabase.Reload();

        foreach (var id in MeleeIds) {
            SelfTest.Assert.True(ItemDatabase.Has(id), $"item '{id}' is missing from ItemDatabase");
            ItemDefinition def = ItemDatabase.Get(id);
            AssetExists(def.IconPath, $"{id} icon");
            AssetExists(def.ModelPath, $"{id} model");
        }
    }

    private static void RecipesAndStationsAreSound() {
        ItemDatabase.Reload();
        RecipeDatabase.Reload();

        // Collects every station id that any item offers; each melee recipe's station must be in
        // this set.
        var stationIds = ItemDatabase.Stations.Select(item => item.StationId).ToHashSet();

        foreach (var id in MeleeIds) {
            SelfTest.Assert.True(RecipeDatabase.Has(id), $"recipe '{id}' is missing from RecipeDatabase");
            RecipeDefinition? recipe = RecipeDatabase.Get(id);
            // Passing Has does not rule out a null definition, so a null recipe is reported and
            // skipped instead of being dereferenced below.
            if (recipe is null) {
                SelfTest.Assert.Fail($"recipe '{id}' loaded as null");
                continue;
            }

            SelfTest.Assert.NotEmpty(recipe.Ingredients, $"recipe '{id}' has no ingredients");
            foreach (RecipeIngredient ingredient in recipe.Ingredients) {
                SelfTest.Assert.True(ItemDatabase.Has(ingredient.ItemId),
                    $"recipe '{id}' ingredient '{ingredient.ItemId}' is not a real item");
                SelfTest.Assert.True(ingredient.Count > 0,
                    $"recipe '{id}' ingredient '{ingredient.ItemId}' has non-positive count {ingredient.Count}");
            }

            // Melee recipes must name a station, and that station must be one some item provides.
            SelfTest.Assert.True(recipe.NeedsStation, $"recipe '{id}' does not specify a crafting station");
            SelfTest.Assert.True(stationIds.Contains(recipe.StationId),
                $"recipe '{id}' needs station '{recipe.StationId}', which no item provides");
        }
    }

    private static void ToolTagsAreAssigned() {
        ItemDatabase.Reload();

        SelfTest.Assert.True(ItemDatabase.Get("bearded_axe").Tags.Contains("chopping"),
            "bearded_axe is missing 'chopping' tag");
        SelfTest.Assert.True(ItemDatabase.Get("sledgehammer").Tags.Contains("hammering"),
            "sledgehammer is missing 'hammering' tag");
    }

    private static void MeleeSpecsAndMarkers() {
        ItemDatabase.Reload();

        (string id, MeleeStyle style, bool two_handed)[] expect = [
            ("seax", MeleeStyle.Knife, false),
            ("machete", MeleeStyle.Cleaver, false),
            ("spear", MeleeStyle.Spear, true),
            ("club", MeleeStyle.Club, false),
            ("bearded_axe", MeleeStyle.Axe, false),
            ("sledgehammer", MeleeStyle.Heavy, true),
        ];
        foreach ((string id, MeleeStyle style, bool two_handed) in expect) {
            // Each spec's style and two-handed flag are compared with the table above.
            MeleeSpec? spec = ItemDatabase.Get(id).Melee;
            SelfTest.Assert.True(spec is not null, $"{id}: missing melee spec");
            SelfTest.Assert.Equal(style, spec!.Style, $"{id}: melee style");
            SelfTest.Assert.Equal(two_handed, spec.TwoHanded, $"{id}: two_handed flag");

            PackedScene scene = ResourceLoader.Load<PackedScene>(ItemDatabase.Get(id).ModelPath);
            // The model scene is instantiated so its node tree can be searched recursively for
            // marker nodes. The finally block frees the instance even if an assertion inside
            // throws.
            Node3D root = scene.Instantiate<Node3D>();
            try {
                SelfTest.Assert.True(root.FindChild("Handle", true, false) is Node3D, $"{id}: missing Handle marker");
                // Only two-handed weapons need a SupportWrist marker; one-handed ones are checked
                // for Handle alone.
                if (two_handed) {
                    SelfTest.Assert.True(root.FindChild("SupportWrist", true, false) is Node3D,
                        $"{id}: two-handed melee weapon must carry a SupportWrist marker");
                }
            } finally {
                root.Free();
            }
        }

        MeleeSpec spear = ItemDatabase.Get("spear").Melee!;
        MeleeSpec knife = ItemDatabase.Get("seax").Melee!;
        MeleeSpec machete = ItemDatabase.Get("machete").Melee!;
        MeleeSpec hammer = ItemDatabase.Get("sledgehammer").Melee!;
        // Relative checks between specs: the spear must exceed 2 m and out-reach both the
        // sledgehammer and the machete. Its arc must stay under 0.8, while the machete and
        // sledgehammer exceed 1.1. The seax must be faster than the sledgehammer and cost less
        // stamina.
        SelfTest.Assert.True(spear.Reach > 2f && spear.Reach > hammer.Reach && spear.Reach > machete.Reach,
            $"spear should have the longest melee reach ({spear.Reach:0.00} m)");
        SelfTest.Assert.True(spear.Arc < 0.8f && machete.Arc > 1.1f && hammer.Arc > 1.1f,
            "spear thrusts narrow while machete and sledgehammer sweep wide");
        SelfTest.Assert.True(knife.Speed > hammer.Speed && knife.Stamina < hammer.Stamina,
            "seax swings quicker and lighter than the sledgehammer");
    }

    /// Each melee style resolves to its own combo clips; the shared authored swing scenes load and
    /// carry an animation library; and the controller's swing timing maths stays well formed for
    /// every crafted weapon, rapid or slow.
    private static void MeleeSwingStatesAndClips() {
        ItemDatabase.Reload();

        // The combo cycle: step 0 is each style's primary attack; spears alternate thrust and sweep,
        // heavy weapons smash, cutting weapons backhand on the second step.
        SelfTest.Assert.Equal("AttackSpearThrust", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Spear, 0),
            "spear step 0 thrusts");
        SelfTest.Assert.Equal("AttackBackhand", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Spear, 1),
            "spear step 1 sweeps");
        SelfTest.Assert.Equal("AttackHeavySmash", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Heavy, 0),
            "sledgehammer step 0 smashes");
        SelfTest.Assert.Equal("AttackBackhand", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Cleaver, 1),
            "machete step 1 backhands");
        SelfTest.Assert.Equal("AttackCleave", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Axe, 0),
            "bearded axe step 0 cleaves");
        SelfTest.Assert.Equal("AttackCleave", PlayerAnimator.ResolveMeleeAttackState(MeleeStyle.Club, 0),
            "club step 0 cleaves");

        foreach (var id in MeleeIds) {
            MeleeSpec spec = ItemDatabase.Get(id).Melee!;
            for (int step = 0; step <= 1; step++) {
                // Both combo steps of every weapon go through the controller's timing helpers with
                // fixed base values. The duration must fall between 0.25 and 2.0 seconds. The hit
                // window must start after 0, end after it starts, and end no later than the swing
                // does.
                float duration = PlayerController.SwingDurationFor(spec, step, 0.46f, 0.92f);
                (float start, float end) = PlayerController.SwingHitWindowFor(spec, step, 0.10f, 0.32f, 0.28f, 0.55f);
                SelfTest.Assert.True(duration > 0.25f && duration < 2.0f,
                    $"{id} step {step}: duration {duration:0.00} s in sane range");
                SelfTest.Assert.True(start > 0.0f && end > start && end <= duration,
                    $"{id} step {step}: hit window [{start:0.00}, {end:0.00}] inside duration {duration:0.00}");
            }
        }

        // These are the authored clip scenes shared by the melee swing states. Each must load, and
        // an AnimationPlayer found anywhere in its tree must hold at least one animation.
        string[] scenes = [
            "res://Assets/Animation/Mesh2Motion/Spear Thrust.glb",
            "res://Assets/Animation/Mesh2Motion/Heavy Smash.glb",
            "res://Assets/Animation/Mesh2Motion/Sword Regular B.glb",
            "res://Assets/Animation/Mesh2Motion/Sword Regular C.glb",
        ];
        foreach (var path in scenes) {
            PackedScene? scene = ResourceLoader.Load<PackedScene>(path);
            SelfTest.Assert.True(scene is not null, $"melee clip scene loads: {path}");
            // The instance is freed in finally, as with the weapon models above.
            Node? root = scene!.Instantiate();
            try {
                AnimationPlayer? player = root.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
                SelfTest.Assert.True(player is not null && player.GetAnimationList().Length > 0, $"melee clip carries an animation: {path}");
            } finally {
                root.Free();
            }
        }
    }

    /// <summary>
    /// Fails on an empty path. Otherwise it accepts the path if ResourceLoader knows it as a
    /// resource or FileAccess finds a plain file there.
    /// </summary>
    private static void AssetExists(string path, string what) {
        SelfTest.Assert.True(path.Length > 0, $"{what} path is empty");
        SelfTest.Assert.True(ResourceLoader.Exists(path) || FileAccess.FileExists(path), $"{what}: '{path}' does not exist on disk");
    }

    /// A crowd lands several bites at once; stacking their shoves must stay under one blow's cap.
    private static void CrowdKnockbackIsCapped() {
        // Every bite shoves roughly away from where it stands.
        Vector3 shove = Vector3.Zero;
        // Thirty bites come from directions near -x: x ranges from -1.2 to -0.8 and z from -0.2 to
        // 0.2. At i = 0 the vector is (-0.8, 0, 0).
        for (int i = 0; i < 30; i++) {
            Vector3 away = new Vector3(Mathf.Cos(i * 0.4f) * 0.2f - 1.0f, 0.0f, Mathf.Sin(i * 0.4f) * 0.2f);
            Vector3 impulse = Knockback.Impulse(away, Vector3.Zero, 12.0f, Vector3.Forward);
            // Each impulse, built with strength 12, is folded into the running shove through
            // StackKnockback.
            shove = PlayerController.StackKnockback(shove, impulse);
        }
        // A single blow from straight -x gives the reference lift. The stacked shove may not
        // exceed 12 across the ground in x and z, nor exceed this blow's y.
        Vector3 one_blow = Knockback.Impulse(new Vector3(-1, 0, 0), Vector3.Zero, 12.0f, Vector3.Forward);
        SelfTest.Assert.True(new Vector2(shove.X, shove.Z).Length() <= 12.0f + 0.001f,
            $"across the ground at most one blow's top speed ({shove})");
        SelfTest.Assert.True(shove.Y <= one_blow.Y + 0.001f,
            $"and lifted no higher than one blow ({shove.Y:0.0} m/s, one blow {one_blow.Y:0.0})");

        // An ordinary blow already inside the cap passes through untouched.
        Vector3 small = PlayerController.StackKnockback(new Vector3(3.0f, 0.0f, 0.0f), new Vector3(0.0f, 0.0f, 3.0f));
        // (3, 0, 0) plus (0, 0, 3) has a ground length of about 4.24, below 12, so the sum must
        // come back as (3, 0, 3) unchanged.
        SelfTest.Assert.True(Mathf.Abs(small.X - 3.0f) < 0.0001f && Mathf.Abs(small.Z - 3.0f) < 0.0001f,
            "two light shoves still add up");
    }

}
