/*
 * Registers checks that the JSON data folders and the game's item, recipe and animal definitions
 * agree with each other. It also sanity-checks two tree and falling-tree calculations. Each test
 * either reloads a database or reads whatever an earlier Reload left in it. It then compares the
 * loaded definitions with the file list from JsonFiles, with the other databases, or with fixed
 * limits, and reports each broken rule through an Assert message naming the offending id. Asset
 * paths are only tested for existence through AssetExists, so nothing they name is ever
 * instantiated.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Items;
using Zalteno.Core.World.Life;

//
// Sanity checks over the JSON data folders and the assets they point at.
//
// They only ever use ResourceLoader.Exists / FileAccess.FileExists and the
// files' text; no scene or model a definition points at is loaded.
//
namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Holds no state of its own; every test is a static method that reads the shared databases, so
    /// the order in which the suite runs them decides which Reload each one sees.
    /// </summary>
    public static class DataTests
    {
        /// <summary>
        /// The strings are the names the suite reports. Tests that do not call Reload, such as the
        /// numbers, assets, times and species checks, read whatever data the loading tests
        /// registered before them left behind.
        /// </summary>
        public static void Register(Suite suite)
        {
            suite.Test("every item file loads", ItemsLoad);
            suite.Test("item ids match their file names", ItemIdsMatchFiles);
            suite.Test("item numbers are sane", ItemNumbersAreSane);
            suite.Test("item assets exist", ItemAssetsExist);
            suite.Test("firearms name ammunition and magazines that exist", FirearmsNameRealItems);
            suite.Test("a gun's rounds survive the wire", GunRoundsSurviveTheWire);
            suite.Test("starting kits name real items and can be carried", StartingKitsAreSound);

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
        }

        /// <summary>
        /// Everything a fresh character is given has to be a known item, and the
        /// whole kit, weight × count, has to fit the carry limit: a base of 25 kg
        /// plus the allowance of whatever packs are worn.
        /// </summary>
        private static void StartingKitsAreSound()
        {
            // Reload first, so the kit is checked against the item files as they are now and not
            // against a copy left by an earlier test.
            ItemDatabase.Reload();
            // The same rules hold for the normal kit and the dev kit, and each gets a fresh weight
            // total, capacity and worn set.
            foreach (string path in new[] { "res://Data/StartingKit.json", "res://Data/StartingKit.Dev.json" })
            {
                // The whole file has to parse to a JSON array of entries; anything else fails the
                // next assert before any entry is read.
                Variant list = Json.ParseString(FileAccess.GetFileAsString(path));
                Assert.True(list.VariantType == Variant.Type.Array, $"{path} is not a list of items");

                float carried = 0f;
                float capacity = 25f;
                // New per file, so a pack worn in one kit never counts toward the other. It is
                // handed to IsWorn so that entries within one kit are judged against each other.
                var worn = new HashSet<EquipSlot>();
                foreach (Variant entry in list.AsGodotArray())
                {
                    var pair = entry.AsGodotDictionary();
                    string itemId = pair["item"].AsString();
                    // An entry without "count" stands for a single item, matching how the weight
                    // total below multiplies by count.
                    int count = pair.TryGetValue("count", out Variant c) ? c.AsInt32() : 1;
                    Assert.True(ItemDatabase.Has(itemId), $"{path} names unknown item '{itemId}'");

                    ItemDefinition definition = ItemDatabase.Get(itemId);
                    // Weight × count: three items of 1.5 kg add 4.5 kg.
                    carried += definition.Weight * count;
                    if (StartingKit.IsWorn(definition, worn))
                    {
                        // Each worn pack raises the limit by 0.6 kg per extra slot. For example,
                        // 20 extra slots give 25 + 12 = 37 kg against which the summed weight is
                        // compared.
                        capacity += definition.ExtraSlots * 0.6f;
                    }
                }
                // The limit is inclusive, so a kit that weighs exactly the capacity passes.
                Assert.True(carried <= capacity,
                            $"{path} weighs {carried:0.#} kg against a {capacity:0.#} kg carry limit");
            }
        }

        /// <summary>
        /// Every firearm has to name ammunition, and a magazine if it uses one,
        /// that are items; it must not stack and must hold at least one round.
        /// </summary>
        private static void FirearmsNameRealItems()
        {
            ItemDatabase.Reload();

            // Counts the items that actually have a firearm block, so the final assert can tell an
            // empty check from a passing one.
            int guns = 0;
            foreach (var item in ItemDatabase.All)
            {
                var firearm = item.Firearm;
                // Items without a firearm block are skipped entirely; only firearms are held to
                // these rules.
                if (firearm is null) continue;
                guns++;

                Assert.True(ItemDatabase.Has(firearm.AmmoItem),
                            $"{item.Id}: ammo '{firearm.AmmoItem}' is not an item");
                // The magazine id is only looked up when UsesMagazine is set; a gun fed directly
                // may name anything there.
                Assert.True(!firearm.UsesMagazine || ItemDatabase.Has(firearm.MagazineItem),
                            $"{item.Id}: magazine '{firearm.MagazineItem}' is not an item");
                Assert.True(item.MaxStack == 1,
                            $"{item.Id}: a gun must not stack, or two would share one magazine");
                // Zero or negative capacity fails; one round is the smallest accepted magazine.
                Assert.True(firearm.Capacity > 0, $"{item.Id}: capacity {firearm.Capacity}");
            }

            // Without this, losing every firearm block from the data would let the loop pass
            // vacuously.
            Assert.True(guns > 0, "no item carries a firearm block; kloc7.json lost it");
        }

        /// <summary>
        /// Loaded survives the trip to the wire form and back, and a clone.
        /// </summary>
        private static void GunRoundsSurviveTheWire()
        {
            ItemDatabase.Reload();

            // -1 is the "nothing loaded" value that the old-save case below expects, 0 is an empty
            // magazine, and 9 and 17 are ordinary loads; each must come back unchanged.
            foreach (int rounds in new[] { -1, 0, 9, 17 })
            {
                // A kloc7 stack of one with condition 0.8 and the given round count; kloc7 has to
                // exist after the Reload above.
                var gun = new ItemStack("kloc7", 1, 0.8f, rounds);

                // ToArray produces the wire form and FromVariant reads it back, so this checks
                // both directions in one step.
                ItemStack viaCopy = ItemStack.FromVariant(gun.ToArray());
                Assert.True(viaCopy != null, "kloc7 did not come back off the wire");
                Assert.Equal(rounds, viaCopy.Loaded, $"kloc7 loaded {rounds}");

                // Clone is checked separately because it does not go through the wire form.
                Assert.Equal(rounds, gun.Clone().Loaded, $"clone of kloc7 loaded {rounds}");
            }

            // a stack with nothing loaded still writes the three-element form,
            // and that form, as an old save holds it, still loads
            Assert.Equal(3, new ItemStack("stone", 5, 1f, -1).ToArray().Count,
                         "a stone grew a fourth wire value");

            // Written by hand with only id, count and condition, the way a save made before loaded
            // rounds existed stores a stack; FromVariant must accept it and report -1.
            var fromOldSave = new Godot.Collections.Array { "kloc7", 1, 1.0f };
            Assert.Equal(-1, ItemStack.FromVariant(fromOldSave).Loaded,
                         "an old save's gun should have no magazine");
        }

        /// <summary>
        /// Every tree variant has to report a plausible height and trunk radius.
        /// </summary>
        private static void TreeVariantsAreMeasured()
        {
            // Variants 0 through 19 are checked; each must give a height in 1.5..30 m and a trunk
            // radius in 0.05..1.5 m.
            for (int v = 0; v < 20; v++)
            {
                float height = Core.World.Foliage.TreeMaterial.HeightOf(v);
                float radius = Core.World.Foliage.TreeMaterial.TrunkRadiusOf(v);

                Assert.InRange(height, 1.5f, 30f, $"tree variant {v} height");
                Assert.InRange(radius, 0.05f, 1.5f, $"tree variant {v} trunk radius");

                // the trunk has to be clearly thinner than the tree is tall
                Assert.True(radius < height * 0.25f,
                            $"tree variant {v} is {radius:0.00} m thick and only {height:0.00} m tall");
            }
        }

        /// <summary>
        /// How much a falling tree hurts depends on which part of the trunk
        /// connects: the blow grows up to three quarters of the height, the crown
        /// hurts several times as much as the stump end, and a contact below the
        /// impact threshold or at rest does no damage.
        /// </summary>
        private static void FallingTreeDamageScales()
        {
            const float height = 5.6f;
            const float mass = 737f;

            // The pivot sits at PivotFraction of the 5.6 m height; Blow measures each contact's
            // distance from it.
            float pivot = height * Core.World.Foliage.FallingTree.PivotFraction;

            // For a contact at fraction along of the height, Blow passes |height × along − pivot|
            // and 2 × height × along to ImpactDamage. At 0.75 the second value is 2 × 4.2 = 8.4.
            float Blow(float along)
            {
                // Despite the name, this is the contact's distance up the trunk, e.g. 5.6 × 0.5 =
                // 2.8 m.
                float speedAtContact = height * along;
                return Core.World.Foliage.FallingTree.ImpactDamage(
                    mass, height,
                    Mathf.Abs(speedAtContact - pivot), 2f * speedAtContact);
            }

            // Starting at zero means the first blow, at a quarter of the height, only has to do
            // some damage.
            float previous = 0f;
            // Damage must rise strictly from a quarter to half to three quarters of the height;
            // equal damage fails.
            foreach (float along in new[] { 0.25f, 0.5f, 0.75f })
            {
                float damage = Blow(along);
                Assert.True(damage > previous,
                            $"a blow {along * height:0.0} m along the trunk ({damage:0.0}) should hurt more " +
                            $"than one further in ({previous:0.0})");
                previous = damage;
            }

            // The same value the loop ended on; it is recomputed so the later asserts can name it.
            float max = Blow(0.75f);

            float stump = Blow(0.25f);
            float tip = Blow(1f);

            // Strictly more than three times the quarter-height blow; exactly three times fails.
            Assert.True(tip > stump * 3f,
                        $"the crown ({tip:0.0}) should hurt several times as much as the stump end ({stump:0.0})");
            // The tip, at the full height, must do less than the three-quarter blow, so damage
            // peaks before the end of the trunk.
            Assert.True(max > tip,
                        $"the hardest blow ({max:0.0} at three quarters) should beat the tip ({tip:0.0}) " +
                        "— speed grows with the lever arm but effective mass falls with its square");

            // The fourth argument is set 0.1 under ImpactThreshold, and the result must be exactly
            // zero, not just small.
            Assert.Equal(0f,
                         Core.World.Foliage.FallingTree.ImpactDamage(mass, height, 1f,
                                                                     Core.World.Foliage.FallingTree.ImpactThreshold - 0.1f),
                         "a contact below the impact threshold");

            // A fourth argument of zero must also give exactly zero damage.
            Assert.Equal(0f,
                         Core.World.Foliage.FallingTree.ImpactDamage(mass, height, 1f, 0f),
                         "a resting contact");
        }

        private static void ItemsLoad()
        {
            ItemDatabase.Reload();
            // one per file, so a file that does not parse to an entry fails this
            // and not a later test
            Assert.NotEmpty(ItemDatabase.All, "ItemDatabase loaded no items");
            // Holds only while every item file defines exactly one item: a file that parses to
            // nothing, or two files with the same id, changes the count.
            Assert.Equal(JsonFiles("res://Data/Items").Count, ItemDatabase.Count,
                         "ItemDatabase item count does not match the number of JSON files");
        }

        private static void ItemIdsMatchFiles()
        {
            foreach (string file in JsonFiles("res://Data/Items"))
            {
                // Drops the ".json" suffix, so "kloc7.json" must define the id "kloc7".
                string id = file[..^".json".Length];
                Assert.True(ItemDatabase.Has(id),
                            $"res://Data/Items/{file} does not define an item with id '{id}'");
            }
        }

        private static void ItemNumbersAreSane()
        {
            foreach (var item in ItemDatabase.All)
            {
                // An empty id fails here, because the messages below would have no id to name.
                Assert.True(item.Id.Length > 0, "an item has an empty id");
                // MaxStack has to be at least one; zero would make the item impossible to hold.
                Assert.True(item.MaxStack >= 1, $"{item.Id}: MaxStack is {item.MaxStack}");
                Assert.True(item.Weight >= 0f, $"{item.Id}: negative weight {item.Weight}");
                Assert.True(item.Damage >= 0f, $"{item.Id}: negative damage {item.Damage}");
                Assert.True(item.Durability >= 0f, $"{item.Id}: negative durability {item.Durability}");
                // All three axes have to be strictly positive; a flat or zero-size item fails.
                Assert.True(item.WorldSize.X > 0f && item.WorldSize.Y > 0f && item.WorldSize.Z > 0f,
                            $"{item.Id}: WorldSize has a non-positive axis ({item.WorldSize})");
            }
        }

        /// <summary>
        /// An empty path is allowed and means the item has none.
        /// </summary>
        private static void ItemAssetsExist()
        {
            // Icon, scene and model are checked independently; any of them may be empty and is
            // then skipped inside AssetExists.
            foreach (var item in ItemDatabase.All)
            {
                AssetExists(item.IconPath, $"{item.Id} icon");
                AssetExists(item.ScenePath, $"{item.Id} scene");
                AssetExists(item.ModelPath, $"{item.Id} model");
            }
        }

        private static void RecipesLoad()
        {
            RecipeDatabase.Reload();
            // An empty database fails here first, with a clearer message than the count mismatch
            // would give.
            Assert.NotEmpty(RecipeDatabase.All, "RecipeDatabase loaded no recipes");
            // the count check is what turns "a file was ignored" into a failure
            Assert.Equal(JsonFiles("res://Data/Recipes").Count, RecipeDatabase.All.Count,
                         "RecipeDatabase recipe count does not match the number of JSON files");
        }

        private static void RecipeItemsExist()
        {
            // Items are reloaded, but recipes are used as RecipesLoad left them.
            ItemDatabase.Reload();
            foreach (var recipe in RecipeDatabase.All)
            {
                Assert.True(ItemDatabase.Has(recipe.Output.ItemId),
                            $"recipe '{recipe.Id}' outputs unknown item '{recipe.Output.ItemId}'");
                // The output count and every ingredient count have to be strictly positive.
                Assert.True(recipe.Output.Count > 0, $"recipe '{recipe.Id}' outputs {recipe.Output.Count} items");

                // A recipe with no ingredients fails even if its output is valid.
                Assert.NotEmpty(recipe.Ingredients, $"recipe '{recipe.Id}' has no ingredients");
                foreach (var ingredient in recipe.Ingredients)
                {
                    Assert.True(ItemDatabase.Has(ingredient.ItemId),
                                $"recipe '{recipe.Id}' wants unknown item '{ingredient.ItemId}'");
                    Assert.True(ingredient.Count > 0,
                                $"recipe '{recipe.Id}' wants {ingredient.Count} of '{ingredient.ItemId}'");
                }
            }
        }

        private static void RecipeStationsExist()
        {
            // Reloaded so that the station set is built from the current item files.
            ItemDatabase.Reload();

            // the stations the game can offer: the station ids of station items
            var stations = ItemDatabase.Stations
                .Select(item => item.StationId)
                .ToHashSet();

            // Recipes whose NeedsStation is false are not checked, whatever their StationId holds.
            foreach (var recipe in RecipeDatabase.All)
            {
                if (recipe.NeedsStation)
                {
                    Assert.True(stations.Contains(recipe.StationId),
                                $"recipe '{recipe.Id}' needs station '{recipe.StationId}', which no item provides");
                }
            }
        }

        private static void RecipeTimesAreSane()
        {
            foreach (var recipe in RecipeDatabase.All)
            {
                // Zero seconds is accepted, so instant recipes pass.
                Assert.True(recipe.CraftSeconds >= 0f,
                            $"recipe '{recipe.Id}' takes {recipe.CraftSeconds}s");

                // not a range the data is checked against, just a ceiling of ten
                // minutes that no recipe should need
                Assert.True(recipe.CraftSeconds <= 600f,
                            $"recipe '{recipe.Id}' takes {recipe.CraftSeconds}s, over ten minutes");
            }
        }

        private static void StationsArePlaceable()
        {
            foreach (var item in ItemDatabase.Stations)
            {
                // Every item listed as a station has to be buildable as well, so it can be placed
                // in the world.
                Assert.True(item.IsBuildable, $"'{item.Id}' provides station '{item.StationId}' but is not a building item");
                // A station reach of zero or less fails, since nothing could then use the station.
                Assert.True(item.StationRange > 0f, $"station '{item.Id}' has reach {item.StationRange}");
            }
        }

        private static void BuildablesHaveDurability()
        {
            foreach (var item in ItemDatabase.InCategory(ItemCategory.Building))
            {
                // Strictly positive for building items, while ItemNumbersAreSane allows zero
                // durability for items in general.
                Assert.True(item.Durability > 0f, $"buildable '{item.Id}' has no durability");
            }
        }

        private static void SpeciesLoad()
        {
            // Unlike items and recipes, species are not counted against the files; only each
            // file's id is required, so extra species defined elsewhere pass.
            AnimalDatabase.Reload();
            Assert.NotEmpty(AnimalDatabase.All, "AnimalDatabase loaded no species");

            foreach (string file in JsonFiles("res://Data/Animals"))
            {
                // Same suffix strip as for items: "x.json" must define species "x".
                string id = file[..^".json".Length];
                Assert.True(AnimalDatabase.Has(id),
                            $"res://Data/Animals/{file} does not define a species with id '{id}'");
            }
        }

        private static void SpeciesAssetsExist()
        {
            foreach (var species in AnimalDatabase.All)
            {
                foreach (string model in species.ModelPaths)
                    AssetExists(model, $"{species.Id} model");
                // Each clip source pairs a clip name with a path; only the path is checked, and
                // the name appears only in the message.
                foreach ((string clip, string path) in species.ClipSources)
                    AssetExists(path, $"{species.Id} clip source '{clip}'");
            }
        }

        private static void SpeciesDropsExist()
        {
            ItemDatabase.Reload();
            foreach (var species in AnimalDatabase.All)
            {
                foreach (var drop in species.Drops)
                {
                    Assert.True(ItemDatabase.Has(drop.ItemId),
                                $"species '{species.Id}' drops unknown item '{drop.ItemId}'");
                    // Min may be zero and Max may equal Min, so a fixed drop such as 2..2 passes
                    // while 3..1 fails.
                    Assert.True(drop.Min >= 0 && drop.Max >= drop.Min,
                                $"species '{species.Id}' drops {drop.ItemId} {drop.Min}..{drop.Max}");
                }
            }
        }

        private static void SpeciesPreyExists()
        {
            foreach (var species in AnimalDatabase.All)
            {
                foreach (string prey in species.Prey)
                    Assert.True(AnimalDatabase.Has(prey), $"species '{species.Id}' hunts unknown species '{prey}'");
            }
        }

        /// <summary>
        /// A species with no non-zero biome weight spawns nothing, and says nothing
        /// about it.
        /// </summary>
        private static void SpeciesHaveABiome()
        {
            foreach (var species in AnimalDatabase.All)
            {
                // Any is false on an empty weight list, so a species with no biome weights fails
                // the same way as one whose weights are all zero.
                Assert.True(species.BiomeWeights.Any(weight => weight > 0f),
                            $"species '{species.Id}' has no biome with a non-zero weight");
                Assert.True(species.Density > 0f, $"species '{species.Id}' has density {species.Density}");
                // A group of exactly one (1..1) is allowed; a minimum of zero or a maximum below
                // the minimum fails.
                Assert.True(species.GroupMin >= 1 && species.GroupMax >= species.GroupMin,
                            $"species '{species.Id}' has group size {species.GroupMin}..{species.GroupMax}");
            }
        }

        private static void AssetExists(string path, string what)
        {
            // An empty path means "none" and is skipped.
            if (path.Length == 0) return;
            // ResourceLoader.Exists for imported resources, FileExists for plain files
            Assert.True(ResourceLoader.Exists(path) || FileAccess.FileExists(path),
                        $"{what}: '{path}' does not exist");
        }

        private static List<string> JsonFiles(string folder)
        {
            // The using declaration disposes the directory handle when the method returns.
            using var dir = DirAccess.Open(folder);
            if (dir is null)
            {
                // A folder that cannot be opened is reported as a failure; an empty list is then
                // returned, so callers get zero files rather than null.
                Assert.Fail($"cannot open data folder '{folder}'");
                return new List<string>();
            }
            var list = new List<string>();
            // A name ending in ".remap" is listed under the name it stands for, so "a.json.remap"
            // counts as "a.json". Distinct then keeps a file listed both ways from being counted
            // twice.
            list.AddRange(dir.GetFiles()
                             .Select(name => name.EndsWith(".remap") ? name[..^".remap".Length] : name)
                             .Where(name => name.EndsWith(".json"))
                             .Distinct());
            return list;
        }
    }
}
