using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Drops;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Clothes that look right on the body they are carried on.
///
/// A garment is its own mesh, bound to the body's skeleton and sharing the body's skin, so it
/// follows every pose the body plays. What this suite guards is that dressing really does that,
/// that the skin a garment covers is hidden, and that garments keep their colours and fabrics.
/// </summary>
public static class ClothingTests
{
	/// <summary>
	/// BackpackSitsOnBack repeats these four names in its own array.
	/// </summary>
	private static readonly string[] Bodies = { "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale" };

	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("every wearable has a garment for every body", GarmentsExist);
		suite.Test("every wearable has an icon and a ground model", IconsExist);
		suite.Test("every hat and helmet hides part of every hair style", HatsHideHair);
		suite.Test("equipment slots are listed once each", SlotsAreConsistent);
		suite.Test("dressing hangs garments on the body skeleton", DressingAttaches);
		suite.Test("a worn backpack sits on the back and comes off again", BackpackSitsOnBack);
		suite.Test("a worn garment hides the skin beneath it", HidesMatchTheBody);
		suite.Test("tight leggings leave no skin on the shins", LeggingsBuryTheShins);
		suite.Test("a full skirt stands further off the lap than jeans", LapStandoffFollowsTheGarment);
		suite.Test("a stranger's outfit is stable and wearable", StrangerIsDeterministic);
		suite.Test("armour keeps its trim and lights, the plates take the colour", ArmourKeepsItsOwnMaterials);
		suite.Test("the dead are never dressed in the armour set", StrangersWearNoArmour);
		suite.Test("clothing lying on the ground has the item colour", DroppedClothingIsColoured);
		suite.Test("player scenes use the shared character model", PlayerScenesUseCharacterModel);
		suite.Test("a new character is shown in the starting kit", StartingKitDressesTheBody);
		suite.Test("character bodies and underwear are high-detail MPFB meshes", CharactersAreHighDetail);
		suite.Test("trousers hide the groin skin and underwear completely", PantsHideGroinAndUnderwear);
		suite.Test("dressed characters preserve surface LODs for distance rendering", DressingPreservesLods);
		suite.Test("every wearable maps to an explicit fabric type", EveryWearableHasAFabric);
		suite.Test("cloth materials carry fabric albedo, normal and roughness", ClothMaterialsCarryFabricTextures);
	}

	private static IEnumerable<ItemDefinition> Wearables() =>
		ItemDatabase.All.Where(item => item.Wear.Length > 0);

	private static void GarmentsExist()
	{
		var items = Wearables().ToList();
		// The floor of 100 keeps an empty or half-loaded item database from passing with nothing
		// to check.
		SelfTest.Assert.True(items.Count >= 100, $"only {items.Count} wearable items");
		// Many items share one garment name, so each garment is checked once per body.
		foreach (var wear in items.Select(item => item.Wear).Distinct())
		foreach (var body in Bodies)
		{
			var path = $"res://Assets/Clothing/{wear}/{body}.glb";
			SelfTest.Assert.True(ResourceLoader.Exists(path), "missing " + path);
			// the hair it shows through has to be known before it is put on
			SelfTest.Assert.True(
				FileAccess.FileExists($"res://Assets/Clothing/{wear}/{body}.hides.json"),
				"missing hide list for " + wear + " on " + body
			);
		}
		foreach (var item in items)
		{
			// Every item with a garment must also have an equip slot.
			SelfTest.Assert.True(item.IsEquipment, item.Id + " has a garment but no equip slot");
		}
	}

	private static void HatsHideHair()
	{
		var hats = Wearables()
			.Where(item => item.Slot == EquipSlot.Head)
			.Select(item => item.Wear)
			.Distinct()
			.ToList();
		SelfTest.Assert.True(hats.Count >= 5, $"only {hats.Count} head garments");
		foreach (var wear in hats)
		foreach (var body in Bodies)
		{
			var json = Json.ParseString(FileAccess.GetFileAsString($"res://Assets/Clothing/{wear}/{body}.hides.json"));
			var hides = json.AsGodotDictionary()["hides"].AsGodotDictionary();
			// A style whose first field is empty is skipped and needs no entry.
			foreach (var style in HairStyles.Styles.Where(style => style.Item1.Length > 0))
			{
				var hidden = style.Item1;
				// Every listed style needs its own key with at least three entries in the hat's
				// hide list.
				SelfTest.Assert.True(
					hides.ContainsKey(hidden) && hides[hidden].AsGodotArray().Count >= 3,
					$"{wear} on {body} hides none of {hidden}"
				);
			}
		}
	}

	private static void IconsExist()
	{
		foreach (var item in Wearables())
		{
			SelfTest.Assert.True(ResourceLoader.Exists(item.IconPath), item.Id + ": no icon at " + item.IconPath);
			SelfTest.Assert.True(ResourceLoader.Exists(item.ModelPath), item.Id + ": no model at " + item.ModelPath);
		}
	}

	private static void SlotsAreConsistent()
	{
		SelfTest.Assert.Equal(
			EquipmentLayout.Order.Length,
			EquipmentLayout.Order.Distinct().Count(),
			"a slot listed twice in Order"
		);
		// Sorting compares the two lists as multisets. With Order already free of duplicates,
		// DisplayOrder can hold no duplicate either.
		SelfTest.Assert.True(
			EquipmentLayout.DisplayOrder.OrderBy(s => s).SequenceEqual(EquipmentLayout.Order.OrderBy(s => s)),
			"DisplayOrder and Order list different slots"
		);
		// Only the first five slots are pinned. New slots may be appended after them.
		SelfTest.Assert.True(
			EquipmentLayout.Order.Take(5).SequenceEqual(new[]
			{
				EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.Back,
			}),
			"an existing equipment slot changed position"
		);
	}

	/// <summary>
	/// The given body's rest pose, dressable. `Model` is the name dressing looks for.
	/// </summary>
	private static (Node3D model, Outfit outfit) Dressable(string body)
	{
		// Dressing looks for a node with this name.
		var model = new Node3D { Name = "Model" };
		model.AddChild(ResourceLoader.Load<PackedScene>("res://Assets/Models/Characters/" + body + ".glb").Instantiate());
		var outfit = Outfit.For(model);
		SelfTest.Assert.True(outfit is not null, body + " has no skeleton to dress");
		// The body name read from the rig must equal the model file's name.
		SelfTest.Assert.Equal(body, outfit!.Body, "body name read from the rig");
		return (model, outfit);
	}

	private static void BackpackSitsOnBack()
	{
		// every body is checked in both a shirt and a jacket - a padded top could push the
		// pack off between them
		foreach (var body in new[] { "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale" })
		foreach (var top in new[] { "tshirt_white", "field_jacket_olive" })
		{
			var (model, outfit) = Dressable(body);
			try
			{
				outfit.Wear(new[] { top, "hiking_pack" });
				// The pack is tracked in Packs, not Garments, so only the top counts here.
				SelfTest.Assert.Equal(1, outfit.Garments.Count, body + ": the pack is not a skinned garment");
				SelfTest.Assert.Equal(1, outfit.Packs.Count, body + ": one pack drawn");

				// Searching with owned set to false also finds nodes that have no owner.
				var skeleton = (Skeleton3D)model.FindChild("GeneralSkeleton", true, false)
					?? throw new SelfTest.AssertionException("no skeleton");
				SelfTest.Assert.True(outfit.Packs[0].GetParent() == skeleton, body + ": pack hangs off the skeleton");
				// where the pack has to land is measured from the bone it is attached to,
				// in the rig's rest pose
				var boneIndex = skeleton.FindBone(((BoneAttachment3D)outfit.Packs[0]).BoneName);
				var chest = skeleton.GetBoneGlobalRest(boneIndex).Origin;
				// The bone's rest transform stands in for the attachment's own transform, so this
				// is the origin of the pack's first child in skeleton space, measured in rest pose
				// and independent of any animation.
				var worn = skeleton.GetBoneGlobalRest(boneIndex) * outfit.Packs[0].GetChild<Node3D>(0).Transform * Vector3.Zero;
				// behind the spine
				SelfTest.Assert.True(worn.Z < chest.Z - 0.05f,
					$"{body} in {top}: pack should be behind the spine, was {worn.Z - chest.Z:0.00} m");
				// overlapping the ribcage, not floating over the head
				SelfTest.Assert.True(Mathf.Abs(worn.Y - chest.Y) < 0.25f,
					$"{body} in {top}: pack should hang at chest height, was {worn.Y - chest.Y:0.00} m off");

				outfit.Wear(new[] { top });
				SelfTest.Assert.Equal(0, outfit.Packs.Count, body + ": pack gone once taken off");
			}
			finally
			{
				// The model is never added to the tree, so it must be freed by hand. The finally
				// block also frees it after a failed assertion.
				model.Free();
			}
		}
	}

	private static void DressingAttaches()
	{
		var (model, outfit) = Dressable("PlayerMale");
		try
		{
			// The list mixes an unknown id and a satchel with three garments. Neither may add a
			// skinned garment, and the unknown id must not stop the rest.
			outfit.Wear(new[] { "tshirt_white", "jeans_blue", "boots", "no_such_item", "satchel" });

			// neither the unknown id nor the satchel is drawn as a skinned garment
			SelfTest.Assert.Equal(3, outfit.Garments.Count, "garments drawn for a shirt, jeans and boots");

			var body = model.FindChild("PlayerMale", true, false) as MeshInstance3D
				?? throw new SelfTest.AssertionException("no body mesh");
			foreach (var garment in outfit.Garments)
			{
				SelfTest.Assert.True(garment.GetParent() is Skeleton3D, garment.Name + " is not on the skeleton");
				// This is a reference comparison: the garment must use the body's own Skin
				// resource.
				SelfTest.Assert.True(garment.Skin == body.Skin, garment.Name + " does not share the body's skin");
				// The Skeleton path resolves relative to the garment. An empty or broken path
				// gives null here.
				SelfTest.Assert.True(
					garment.GetNodeOrNull<Skeleton3D>(garment.Skeleton) != null,
					garment.Name + " is not bound to a skeleton - it would never animate");
			}

			outfit.Wear(new[] { "tshirt_white" });
			SelfTest.Assert.Equal(1, outfit.Garments.Count, "garments left after taking off the jeans and boots");
		}
		finally
		{
			model.Free();
		}
	}

	/// <summary>
	/// Each player scene holds the shared character model under `Model/Character`, loaded from
	/// the body's own model file.
	/// </summary>
	private static void PlayerScenesUseCharacterModel()
	{
		foreach (var body in new[] { BodyType.Male, BodyType.Female })
		{
			var path = new CharacterProfile { Body = body }.ScenePath;
			var scene = ResourceLoader.Load<PackedScene>(path).Instantiate();
			try
			{
				var model = scene.GetNodeOrNull("Model/Character");
				SelfTest.Assert.True(model is not null, path + " has no Model/Character");
				SelfTest.Assert.Equal(
					CharacterModel.BodyPath(body),
					model!.SceneFilePath,
					path + " body model"
				);
			}
			finally
			{
				scene.Free();
			}
		}
	}

	/// <summary>
	/// A new character starts in the starting kit - the kit has to name garments the item
	/// database knows, and drawing them has to put something on the body.
	/// </summary>
	private static void StartingKitDressesTheBody()
	{
		// reloading here makes the test order-independent
		ItemDatabase.Reload();
		var worn = StartingKit.Worn("res://Data/StartingKit.json");
		SelfTest.Assert.True(worn.Count > 0, "the starting kit puts nothing on the body");
		var model = CharacterModel.Instantiate(BodyType.Male) as Node3D
			?? throw new SelfTest.AssertionException("no male body");
		try
		{
			CharacterModel.Present(model, new Appearance(), worn);
			SelfTest.Assert.True(
				(Outfit.For(model) ?? throw new SelfTest.AssertionException("no outfit")).Garments.Count > 0,
				"nothing drawn for " + string.Join(", ", worn));
		}
		finally
		{
			model.Free();
		}
	}

	private static void HidesMatchTheBody()
	{
		foreach (var body in Bodies)
		{
			var (model, outfit) = Dressable(body);
			try
			{
				var mesh = (MeshInstance3D)model.FindChild(body, true, false)!;
				// Hidden skin is measured as a drop in the body mesh's triangle count, so bare is
				// taken before anything is worn.
				var bare = Triangles(mesh.Mesh);

				outfit.Wear(new[] { "jacket", "jeans_blue", "boots" });

				var clothed = Triangles(mesh.Mesh);
				// a three-piece outfit buries most of the body; what is left is
				// hands, head and throat
				SelfTest.Assert.True(
					clothed < bare * 0.7f,
					$"{body}: only {bare - clothed} of {bare} body triangles hidden");
				SelfTest.Assert.True(
					clothed > bare * 0.1f,
					$"{body}: {clothed} of {bare} body triangles left - hid the head too?");

				outfit.Clear();
				// Undressing must give back the exact count, not just close to it.
				SelfTest.Assert.Equal(bare, Triangles(mesh.Mesh), body + ": undressing did not restore the body");
			}
			finally
			{
				model.Free();
			}
		}
	}

	private static void LeggingsBuryTheShins()
	{
		foreach (var body in Bodies)
		{
			var (model, outfit) = Dressable(body);
			try
			{
				var mesh = (MeshInstance3D)model.FindChild(body, true, false)!;
				outfit.Wear(new[] { "leggings_black" });

				// the shins are the thinnest gap a garment leaves between it and the leg,
				// so they are the worst place to see the body through the cloth
				var exposed = TrianglesBetween(mesh.Mesh, 0.18f, 0.42f);
				SelfTest.Assert.Equal(0, exposed, $"{body}: {exposed} skin triangles left on the shins under leggings");
			}
			finally
			{
				model.Free();
			}
		}
	}

	private static void LapStandoffFollowsTheGarment()
	{
		var (model, outfit) = Dressable("PlayerFemale");
		try
		{
			// Exactly zero is expected with nothing worn.
			SelfTest.Assert.Equal(0f, outfit.LapStandoff, "undressed, nothing stands off the thighs");

			outfit.Wear(new[] { "jeans_blue" });
			var jeans = outfit.LapStandoff;
			// Jeans must stand off the thighs by something between 0 and 3 cm.
			SelfTest.Assert.True(jeans > 0f && jeans < 0.03f, $"jeans stand {jeans:0.000} m off the thighs");

			outfit.Wear(new[] { "long_skirt_brown" });
			SelfTest.Assert.True(
				outfit.LapStandoff > 0.05f,
				$"a full skirt stands only {outfit.LapStandoff:0.000} m off the thighs");
		}
		finally
		{
			model.Free();
		}
	}

	private static int TrianglesBetween(Mesh mesh, float low, float high)
	{
		var count = 0;
		for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
		{
			var arrays = mesh.SurfaceGetArrays(surface);
			var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			// t + 2 stops before a trailing partial triangle, so an index count that is not a
			// multiple of three never reads past the end.
			for (var t = 0; t + 2 < indices.Length; t += 3)
			{
				var inside = true;
				// The loop stops at the first corner outside the band. A triangle counts only when
				// all three corners lie between low and high.
				for (var v = 0; v < 3 && inside; v++)
				{
					var y = vertices[indices[t + v]].Y;
					inside = y >= low && y <= high;
				}
				count += inside ? 1 : 0;
			}
		}
		return count;
	}

	private static void StrangerIsDeterministic()
	{
		for (var i = 0; i < 32; i++)
		{
			// the same draws always give the same garments, and never two in one slot
			var local = i;
			// Worked values: local 1, index 0 gives 7919 % 1000 = 919, so 0.919; index 1 gives
			// 112648 % 1000 = 648, so 0.648. A draw depends only on the seed and the index, so
			// both calls below get identical rolls. Every value falls in 0 to 0.999.
			float Roll(int index) => (local * 7919 + index * 104729) % 1000 / 1000f;
			var first = Outfit.Stranger(Roll);
			var second = Outfit.Stranger(Roll);
			SelfTest.Assert.True(
				first.SequenceEqual(second),
				"the same draws dressed a stranger twice differently");

			var slots = first.Select(id => ItemDatabase.Get(id).Slot).ToList();
			SelfTest.Assert.Equal(
				slots.Count,
				slots.Distinct().Count(),
				"a stranger wears two things in one slot");
		}
	}

	private static void ArmourKeepsItsOwnMaterials()
	{
		var (model, outfit) = Dressable("PlayerMale");
		try
		{
			outfit.Wear(new[] { "tac_helmet_slate" });
			SelfTest.Assert.Equal(1, outfit.Garments.Count, "the helmet was not drawn");
			var helmet = outfit.Garments[0];
			var wanted = ItemDatabase.Get("tac_helmet_slate").Tint;

			var tinted = false;
			var plain = false;
			var glows = false;
			for (var surface = 0; surface < helmet.Mesh.GetSurfaceCount(); surface++)
			{
				// Surfaces without a BaseMaterial3D count as neither tinted nor plain.
				if (helmet.GetActiveMaterial(surface) is not BaseMaterial3D material)
				{
					continue;
				}
				// Any surface not matching the tint counts as plain trim.
				var isTinted = material.AlbedoColor.IsEqualApprox(wanted);
				tinted |= isTinted;
				plain |= !isTinted;
				glows |= material.EmissionEnabled;
			}
			SelfTest.Assert.True(tinted, "no helmet surface took the item colour");
			SelfTest.Assert.True(plain, "every helmet surface was tinted - the trim lost its own colour");
			SelfTest.Assert.True(glows, "the visor does not glow");
		}
		finally
		{
			model.Free();
		}
	}

	private static void DroppedClothingIsColoured()
	{
		// the item lying in the world has to be tinted itself, or every grey garment on the
		// ground reads the same
		foreach (var id in new[] { "tac_trousers_olive", "tac_trousers_desert", "tac_helmet_slate", "jeans_blue" })
		{
			var definition = ItemDatabase.Get(id);
			// AutoFree hands the dropped item to SelfTest for freeing, so there is no try/finally
			// here.
			var node = SelfTest.AutoFree(DroppedItem.Create(77, new ItemStack(id, 1)));
			var tinted = false;
			foreach (MeshInstance3D mesh in node.FindChildren("*", "MeshInstance3D"))
			{
				// A mesh instance with no mesh contributes no surfaces.
				for (var surface = 0; surface < (mesh.Mesh?.GetSurfaceCount() ?? 0); surface++)
				{
					tinted |= mesh.GetActiveMaterial(surface) is BaseMaterial3D material
						&& material.AlbedoColor.IsEqualApprox(definition.Tint);
				}
			}
			SelfTest.Assert.True(tinted, id + " lies on the ground without its colour");
		}
	}

	private static void StrangersWearNoArmour()
	{
		// This uses more seeds than the determinism test, since one armour piece in any outfit
		// fails it.
		for (var i = 0; i < 256; i++)
		{
			var local = i;
			float Roll(int index) => (local * 7919 + index * 104729) % 1000 / 1000f;
			foreach (var id in Outfit.Stranger(Roll))
			{
				SelfTest.Assert.True(
					!ItemDatabase.Get(id).Tags.Contains("armour"),
					"a stranger was dressed in " + id);
			}
		}
	}

	/// <summary>
	/// MPFB bodies stay the exported high-detail models and the briefs are smooth subdivided
	/// meshes - the regular body must hold more than fifteen thousand triangles.
	/// </summary>
	private static void CharactersAreHighDetail()
	{
		foreach (var body in Bodies)
		{
			var (model, _) = Dressable(body);
			try
			{
				var regular = (MeshInstance3D)model.FindChild(body, true, false)!;
				var briefs = (MeshInstance3D)model.FindChild(body + "Briefs", true, false)!;
				var regularTriangles = Triangles(regular.Mesh);
				var briefsTriangles = Triangles(briefs.Mesh);
				// The body must hold more than 15000 triangles and the briefs at least 1500.
				SelfTest.Assert.True(regularTriangles > 15000,
					$"{body}: expected high-detail MPFB mesh, got {regularTriangles} triangles");
				SelfTest.Assert.True(briefsTriangles >= 1500,
					$"{body}Briefs: expected smooth subdivided mesh, got {briefsTriangles} triangles");
			}
			finally
			{
				model.Free();
			}
		}
	}

	/// <summary>
	/// Long garments bury the groin skin and the Briefs when worn below the hips. Nothing in the
	/// underwear region may poke through - trousers must hide all of it.
	/// </summary>
	private static void PantsHideGroinAndUnderwear()
	{
		// garments that reach below the hips
		string[] cover = { "jeans_blue", "leggings_black" };
		foreach (var body in Bodies)
		{
			var (model, outfit) = Dressable(body);
			try
			{
				var regular = (MeshInstance3D)model.FindChild(body, true, false)!;
				var briefs = (MeshInstance3D)model.FindChild(body + "Briefs", true, false)!;
				// the band is measured up from the feet, which stand at the floor
				var cols = regular.GetAabb().End.Y;
				var top = cols * 0.485f;
				var bottom = cols * 0.525f;
				foreach (var id in cover)
				{
					// Wear replaces the whole set, as DressingAttaches checks, so each id here is
					// tested on its own.
					outfit.Wear(new[] { id });
					// trousers hide the briefs
					SelfTest.Assert.True(!briefs.Visible, $"{body} wearing {id}: Briefs should be hidden when wearing trousers");
					var exposed = GroinTriangles(regular.Mesh, top, bottom, 0.065f);
					SelfTest.Assert.Equal(0, exposed,
						$"{body} wearing {id}: {exposed} body triangles left in the groin");
				}

				outfit.Clear();
				SelfTest.Assert.True(briefs.Visible, $"{body}: undressing should restore Briefs visibility");
			}
			finally
			{
				model.Free();
			}
		}
	}

	/// <summary>
	/// Dressing preserves the body's own surface LODs - the trimmed body mesh must keep its
	/// decimated index buffers so Godot picks a cheaper surface from the camera distance instead
	/// of always rendering full detail. Also checks the eyes have a `VisibilityRangeEnd`.
	/// </summary>
	private static void DressingPreservesLods()
	{
		var (model, outfit) = Dressable("PlayerMale");
		try
		{
			var body = (MeshInstance3D)model.FindChild("PlayerMale", true, false)!;
			var eyes = (MeshInstance3D)model.FindChild("PlayerMaleEyes", true, false)!;
			// the LOD count of the undressed body is the bar
			var imported = Outfit.ExtractLods((ArrayMesh)body.Mesh, 0);
			var lodCount = imported.Count;
			SelfTest.Assert.True(lodCount > 0, "imported character body mesh has no LODs");

			// Hair is set before the clothes go on, so the LOD check covers a body carrying hair
			// as well.
			outfit.SetHair(
				"quiff",
				"full_beard",
				Godot.Colors.Brown,
				"brows_natural"
			);
			outfit.Wear(new[] { "jacket", "jeans_blue", "boots" });

			SelfTest.Assert.Equal(lodCount, Outfit.ExtractLods((ArrayMesh)body.Mesh, 0).Count,
				"trimmed character body lost its surface LODs");
			SelfTest.Assert.True(eyes.VisibilityRangeEnd > 0f,
				"character eyes have no distance culling range");
		}
		finally
		{
			model.Free();
		}
	}

	/// <summary>
	/// Every wearable's garment name has to be one `ClothTextures` maps to a fabric, and a few
	/// known garments have to map to their expected fabric.
	/// </summary>
	private static void EveryWearableHasAFabric()
	{
		foreach (var wear in Wearables().Select(i => i.Wear).Distinct())
		{
			SelfTest.Assert.True(ClothTextures.TryFabricFor(wear, out _),
				$"wearable '{wear}' is missing from ClothTextures");
		}
		SelfTest.Assert.Equal(ClothFabric.Knit, ClothTextures.FabricFor("wool_sweater"), "wool sweater is knit");
		SelfTest.Assert.Equal(ClothFabric.Denim, ClothTextures.FabricFor("jeans"), "jeans are denim");
		SelfTest.Assert.Equal(ClothFabric.Leather, ClothTextures.FabricFor("leather_boots"), "leather boots are leather");
		SelfTest.Assert.Equal(ClothFabric.Canvas, ClothTextures.FabricFor("field_jacket"), "field jacket is canvas");
		SelfTest.Assert.Equal(ClothFabric.PlainWeave, ClothTextures.FabricFor("tshirt"), "tshirt is plain weave");
		SelfTest.Assert.Equal(ClothFabric.Shell, ClothTextures.FabricFor("army_helmet"), "army helmet is shell");
	}

	/// <summary>
	/// Every fabric produces a usable garment material: an albedo image and a normal map are
	/// actually baked and bound, UVs tile across the garment, and the weave has contrast so it
	/// reads as cloth - not a flat slab - from a third-person camera.
	/// </summary>
	private static void ClothMaterialsCarryFabricTextures()
	{
		foreach (var fabric in Enum.GetValues<ClothFabric>())
		{
			// White and zero grime leave the albedo showing only the fabric's own pattern, which
			// the mean check below relies on.
			var material = Outfit.Cloth(Godot.Colors.White, 0f, fabric);
			SelfTest.Assert.True(material.AlbedoTexture != null, $"{fabric} has an albedo texture");
			SelfTest.Assert.True(material.NormalEnabled && material.NormalTexture != null, $"{fabric} has a normal map");
			// the weave repeats across a garment rather than stretching over it once
			SelfTest.Assert.True(material.Uv1Scale.X > 1.0 && material.Uv1Scale.Y > 1.0,
				$"{fabric} tiles across garment UVs");

			var albedo = material.AlbedoTexture?.GetImage();
			SelfTest.Assert.True(albedo != null, $"{fabric} albedo image readable");
			if (albedo != null)
			{
				// GetPixel cannot read a compressed image, so the image is decompressed first.
				if (albedo.IsCompressed())
				{
					albedo.Decompress();
				}
				float sum = 0f;
				var samples = 0;
				// Each row and column gets about 16 samples. For a 512 px image the step is 32.
				// The floor of 1 keeps an image under 16 px from looping forever on a zero step.
				var stepX = Mathf.Max(1, albedo.GetWidth() / 16);
				var stepY = Mathf.Max(1, albedo.GetHeight() / 16);
				for (var y = 0; y < albedo.GetHeight(); y += stepY)
				{
					for (var x = 0; x < albedo.GetWidth(); x += stepX)
					{
						var pixel = albedo.GetPixel(x, y);
						sum += (pixel.R + pixel.G + pixel.B) / 3f;
						samples++;
					}
				}
				// An empty image leaves samples at 0 and mean at NaN. NaN fails both comparisons
				// below, so the assertion fails rather than passing.
				var mean = sum / samples;
				// white means the item tint stays true; the weave dips, never blows out
				SelfTest.Assert.True(mean > 0.75f && mean < 0.995f,
					$"{fabric} albedo mean {mean:0.00} stays near white with weave contrast");
			}
		}

		// knit stays duller than leather, and grime dulls leather further
		var wool = Outfit.Cloth(Godot.Colors.White, 0f, ClothFabric.Knit);
		var leather = Outfit.Cloth(Godot.Colors.White, 0f, ClothFabric.Leather);
		var dirtyLeather = Outfit.Cloth(Godot.Colors.White, 1f, ClothFabric.Leather);
		// The margins are in roughness units: leather must be at least 0.25 shinier than knit, and
		// full grime must add more than 0.15.
		SelfTest.Assert.True(leather.Roughness < wool.Roughness - 0.25f, "leather has more sheen than wool knit");
		SelfTest.Assert.True(dirtyLeather.Roughness > leather.Roughness + 0.15f, "grime dulls leather toward matte");
	}

	/// <summary>
	/// Counts triangles of `mesh` that sit in a horizontal band between `lowY` and `highY`
	/// (model-local space) and within `halfWidthX` of the midline.
	/// </summary>
	private static int GroinTriangles(Mesh mesh, float lowY, float highY, float halfWidthX)
	{
		var count = 0;
		for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
		{
			var arrays = mesh.SurfaceGetArrays(surface);
			var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			for (var t = 0; t + 2 < indices.Length; t += 3)
			{
				// a triangle hidden by a garment has all three corners on one vertex
				if (indices[t] == indices[t + 1] && indices[t + 1] == indices[t + 2])
				{
					continue;
				}
				var inside = true;
				for (var v = 0; v < 3 && inside; v++)
				{
					var p = vertices[indices[t + v]];
					inside = p.Y >= lowY && p.Y <= highY && Mathf.Abs(p.X) <= halfWidthX;
				}
				count += inside ? 1 : 0;
			}
		}
		return count;
	}

	/// <summary>For non-indexed meshes the triangle count is just vertices / 3.</summary>
	private static int Triangles(Mesh mesh)
	{
		var count = 0;
		for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
		{
			var arrays = mesh.SurfaceGetArrays(surface);
			var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			// An indexed surface counts indices / 3. A surface without indices falls back to
			// vertices / 3.
			count += indices.Length > 0
				? indices.Length / 3
				: arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length / 3;
		}
		return count;
	}
}
