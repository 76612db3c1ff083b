using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor;

/// Outfit is what the player sees a body wearing: it turns worn item IDs into meshes parented
/// under the visible model's Skeleton3D.
public sealed partial class Outfit : Node
{
	public const string ClothingFolder = "res://Assets/Clothing";
	private const float KeyScale = 10000f;
	private const long KeyBias = 1048576L;
	private readonly List<MeshInstance3D> _garments = new();
	private readonly Dictionary<MeshInstance3D, Mesh> _originals = new();
	private Skeleton3D _skeleton;
	private string _body = string.Empty;   // "...ExportedMale": the targets this body's wares are cut for
	private string _wornKey = string.Empty;   // detects a change of state
	private List<ItemDefinition> _items = new();
	private string _hair = string.Empty, _beard = string.Empty, _brows = string.Empty;
	private Color _hairColour = HairStyles.DefaultColour;

	/// How dirty the clothes and hair look, 0..1. Snapped before it keys a shared material, so
	/// bodies of nearly the same grime share one.
	public float Grime { get; set; }

	public string WornKey => _wornKey;

	public string Body => _body;

	public IReadOnlyList<MeshInstance3D> Garments => _garments;

	// hides.json path -> body mesh -> hidden vertex keys. Each file is parsed once, so changing
	// clothes doesn't read and hash it again.
	private static readonly Dictionary<string, Dictionary<string, HashSet<long>>> HideCache = new();
	private static readonly Dictionary<string, Mesh> FilteredCache = new();
	// Filtered geometry depends only on body, resource identity + sorted item IDs, so bodies
	// wearing the same things share one filtered mesh.
	private static readonly Dictionary<(Color Tint, float Grime), StandardMaterial3D> ClothCache = new();
	private static readonly (EquipSlot Slot, float Chance)[] StrangerSlots =
	{
		(EquipSlot.Torso, 0.85f), (EquipSlot.Legs, 0.92f), (EquipSlot.Socks, 0.45f),
		(EquipSlot.Feet, 0.70f), (EquipSlot.Chest, 0.35f), (EquipSlot.Hands, 0.08f),
		(EquipSlot.Head, 0.15f),   // some strangers wear hats; head targets hide the hair they replace
	};
	private static readonly Dictionary<(Color Colour, float Grime), StandardMaterial3D> HairCache = new();

	/// The body's Outfit node. Created on first need as a child of the model, bound to the first
	/// Skeleton3D found under it.
	public static Outfit For(Node3D model)
	{
		// A node named "Outfit" is reused, so repeated calls return one instance per model.
		// Returns null when the model has no Skeleton3D.
		if (model.GetNodeOrNull<Outfit>(nameof(Outfit)) is { } existing) return existing;
		if (FindSkeleton(model) is not { } skeleton) return null;
		var outfit = new Outfit { Name = nameof(Outfit) };
		outfit.Bind(skeleton);
		model.AddChild(outfit);
		return outfit;
	}

	public void Wear(IEnumerable<string> itemIds)
	{
		// Blank and unknown IDs and items with no Wear are dropped. Duplicates are kept. Ordinal
		// sorting makes the same set in any order give the same key.
		var items = itemIds
			.Where(id => id.Length > 0 && ItemDatabase.Has(id))
			.Select(ItemDatabase.Get)
			.Where(item => item.Wear.Length > 0)
			.OrderBy(item => item.Id, StringComparer.Ordinal)
			.ToList();
		string key = string.Join(",", items.Select(item => item.Id));
		// Only an identical item list on a bound skeleton skips the rebuild, so a Grime change
		// alone shows up only at the next rebuild.
		if (key == _wornKey && _skeleton is not null) return;   // nothing changed since last framed

		_wornKey = key;
		_items = items;
		Rebuild(items);
	}

	/// What a body on the map looks like: a style and a colour each. Equal values keep the
	/// meshes, so callers may set this on every refresh.
	public void SetHair(string hair, string beard, Color colour, string brows = "")
	{
		hair = HairStyles.SanitiseStyle(hair);
		beard = HairStyles.SanitiseBeard(beard);
		brows = HairStyles.SanitiseBrows(brows);
		if (hair == _hair && beard == _beard && brows == _brows && colour.IsEqualApprox(_hairColour)
			&& _skeleton is not null) return;
		_hair = hair;
		_beard = beard;
		_brows = brows;
		_hairColour = colour;
		Rebuild(_items);
	}

	/// A spawned extra gets a look of the same odds. `draw(n)` is called at even indices (the
	/// roll) and odd (which). Some draw no hair at all; brows are always worn.
	public void StrangerHair(Func<int, float> draw)
	{
		var styles = HairStyles.Styles;
		// Draws 100..105 sit above the 0..13 that Stranger uses, so one draw function can serve
		// both without sharing a roll.
		string hair = draw(100) < 0.12f ? string.Empty
			: styles[1 + Math.Min(styles.Length - 2, (int)(draw(101) * (styles.Length - 1)))].Id;
		string beard = _body.EndsWith("Male", StringComparison.Ordinal)
				&& !_body.EndsWith("Female", StringComparison.Ordinal)
				&& draw(102) < 0.35f
			? HairStyles.Beards[1 + Math.Min(HairStyles.Beards.Length - 2, (int)(draw(103) * (HairStyles.Beards.Length - 1)))].Id
			: string.Empty;
		// Unlike styles, colours may pick index 0.
		Color colour = HairStyles.Colours[Math.Min(HairStyles.Colours.Length - 1, (int)(draw(104) * HairStyles.Colours.Length))].Colour;
		string brows = HairStyles.Brows[1 + Math.Min(HairStyles.Brows.Length - 2, (int)(draw(105) * (HairStyles.Brows.Length - 1)))].Id;
		SetHair(hair, beard, colour, brows);
	}

	public void Clear() => Wear(Array.Empty<string>());

	/// The item IDs a spawned stranger wears: each slot rolls its chance, then picks one
	/// wearable item for that slot.
	public static List<string> Stranger(Func<int, float> draw)
	{
		var outfit = new List<string>();
		for (int i = 0; i < StrangerSlots.Length; i++)
		{
			var (slot, chance) = StrangerSlots[i];
			// Slot i rolls draw(2i) and picks with draw(2i+1).
			if (draw(i * 2) >= chance) continue;
			// Sorted so the same draws give the same outfit whatever order the database lists
			// items in.
			var options = ItemDatabase.All.Where(item => item.Slot == slot && item.Wear.Length > 0)
				.OrderBy(item => item.Id, StringComparer.Ordinal).ToList();
			if (options.Count == 0) continue;
			int pick = Math.Min(options.Count - 1, (int)(draw(i * 2 + 1) * options.Count));
			outfit.Add(options[pick].Id);
		}
		return outfit;
	}

	private void Bind(Skeleton3D skeleton)
	{
		_skeleton = skeleton;
		string body = skeleton.GetParent()?.Name ?? string.Empty;   // a skeleton lives under its Rig node
		// "ExportedMaleRig" becomes "ExportedMale". That name picks both the body mesh and every
		// file path.
		_body = body.EndsWith("Rig", StringComparison.Ordinal) ? body[..^3] : body;
	}

	private void Rebuild(List<ItemDefinition> items)
	{
		if (_skeleton is null || !GodotObject.IsInstanceValid(_skeleton)) return;

		foreach (var garment in _garments)
		{
			// Detached before freeing, so the new garment added under the same name isn't renamed
			// by Godot for clashing with the old one.
			garment.GetParent()?.RemoveChild(garment);
			garment.QueueFree();
		}
		_garments.Clear();
		// Originals are put back before any new filtering, so a filter never runs on an
		// already-filtered mesh and the cache key uses the unfiltered mesh's RID.
		foreach (var (mesh, mesh2) in _originals)
		{
			if (GodotObject.IsInstanceValid(mesh)) mesh.Mesh = mesh2;
		}
		_originals.Clear();

		Skin bodySkin = _skeleton.GetNodeOrNull<MeshInstance3D>(_body)?.Skin;
		var bodySurfaces = new Dictionary<string, MeshInstance3D>(StringComparer.Ordinal);
		foreach (var child in _skeleton.GetChildren())
		{
			string name = child.Name;
			if (child is MeshInstance3D mesh && name.StartsWith(_body, StringComparison.Ordinal))
				bodySurfaces[name == _body ? "body" : name[_body.Length..]] = mesh;
		}
		// Per body file, across garments: each body file has its own target geometry, so a key only
		// means something within one mesh.
		var hiddenByBody = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
		var hidersByBody = new Dictionary<string, List<string>>(StringComparer.Ordinal);

		foreach (string id in new[] { _hair, _beard, _brows })
		{
			// Brows are drawn 18% darker than the hair colour.
			Color colour = id == _brows ? _hairColour.Darkened(0.18f) : _hairColour;
			if (id.Length == 0
				|| Load(HairStyles.PathFor(id, _body), $"Hair_{id}", bodySkin, HairMaterial(colour, Grime)) is not { } hair)
				continue;
			_skeleton.AddChild(hair);
			hair.Skeleton = new NodePath("..");
			_garments.Add(hair);
			// Hair and garments join bodySurfaces too, so a garment's hides list can trim hair or
			// another garment, not just skin.
			bodySurfaces[id] = hair;
		}

		foreach (var item in items)
		{
			// Missing target: this item doesn't cover this body — skipped, not a failure.
			if (Load($"{ClothingFolder}/{item.Wear}/{_body}.glb", $"Garment_{item.Wear}", bodySkin, Cloth(item.Tint, Grime)) is not { } garment)
				continue;
			_skeleton.AddChild(garment);
			garment.Skeleton = new NodePath("..");   // deforms with the body, like a second skin
			_garments.Add(garment);
			bodySurfaces[item.Wear] = garment;
			if (Hides(item.Wear) is not { } hides) continue;   // no authored data: nothing hides
			foreach (var (bodyMesh, hiddenVertices) in hides)
			{
				if (!hiddenByBody.TryGetValue(bodyMesh, out var union))
				{
					hiddenByBody[bodyMesh] = union = new HashSet<long>();
					hidersByBody[bodyMesh] = new List<string>();
				}
				union.UnionWith(hiddenVertices);
				hidersByBody[bodyMesh].Add(item.Wear);
			}
		}

		foreach (var (bodyMesh, hiddenVertices) in hiddenByBody)
		{
			if (!bodySurfaces.TryGetValue(bodyMesh, out var target)) continue;
			if (target.Mesh is not ArrayMesh source) continue;
			// Key on the Mesh's own RID (stable while it's alive, and a replaced resource
			// gets a fresh one) rather than the instance path or reference.
			string key = $"{_body}/{bodyMesh}/{source.GetRid()}/{string.Join("+", hidersByBody[bodyMesh].OrderBy(s => s, StringComparer.Ordinal))}";
			if (!FilteredCache.TryGetValue(key, out var filtered))
			{
				filtered = Filter(source, hiddenVertices);   // only ever computed once per (body file, resource, order)
				FilteredCache[key] = filtered;
			}
			if (!_originals.ContainsKey(target)) _originals[target] = target.Mesh;   // first filter: what's here is the unfiltered source
			target.Mesh = filtered;
		}
	}

	/// `path` may not exist: not every body has a file for every item, and that's the common case,
	/// not an error. `name` becomes the instance's own name, so several garments coexist
	/// unambiguously under one skeleton.
	private MeshInstance3D Load(string path, string name, Skin bodySkin, Material tint)
	{
		PackedScene scene;
		if (ResourceLoader.Exists(path) && ResourceLoader.Load<PackedScene>(path) is { } loaded) scene = loaded;
		else
		{
			GD.PrintErr($"[outfit] nothing fitted for {_body} at {path}");
			return null;
		}
		Node instance = scene.Instantiate();
		// The instanced scene is only a carrier for its first MeshInstance3D. It is freed once
		// Mesh and Skin are copied out.
		if (FindMesh(instance) is not { } source) { instance.Free(); return null; }

		var garment = new MeshInstance3D
		{
			Name = name,
			Mesh = source.Mesh,
			// A rig fitted against a body ships that body's own bind poses; same target, same
			// palette, so if the pose count agrees the body's Skin can stand in.
			Skin = bodySkin is not null && source.Skin is not null && bodySkin.GetBindCount() == source.Skin.GetBindCount()
				? bodySkin : source.Skin,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
		};
		instance.Free();

		for (int i = 0; i < garment.Mesh.GetSurfaceCount(); i++)
		{
			// Surfaces whose material name starts with "Sole" keep their authored material.
			if (garment.Mesh.SurfaceGetMaterial(i)?.ResourceName.StartsWith("Sole", StringComparison.Ordinal) == true) continue;
			garment.SetSurfaceOverrideMaterial(i, tint);
		}
		return garment;
	}

	/// One per (colour, grime step): every head of hair of that colour and grime shares this
	/// Material. Grime is snapped, so a few steps cover every value.
	private static StandardMaterial3D HairMaterial(Color colour, float grime)
	{
		// Snapped to 0.05, so there are at most 21 grime steps per colour. The colour itself is
		// keyed exactly. For example, grime 0.37 becomes 0.35: albedo moves 14% toward brown and
		// roughness is 0.55+0.35*0.35 ≈ 0.67.
		grime = Mathf.Clamp(Mathf.Snapped(grime, 0.05f), 0f, 1f);
		if (!HairCache.TryGetValue((colour, grime), out var material))
		{
			material = new StandardMaterial3D
			{
				AlbedoColor = colour.Lerp(new Color(0.3f, 0.28f, 0.24f), grime * 0.4f),
				Roughness = Mathf.Lerp(0.55f, 0.9f, grime),
				CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			};
			HairCache[(colour, grime)] = material;
		}
		return material;
	}

	/// Cloth stays matte (it's dull dyed fabric, not a synthetic sheen): roughness alone, no
	/// metallic. Filth reads as browned, dulled fabric rather than a separate sheen.
	private static StandardMaterial3D Cloth(Color tint, float grime)
	{
		grime = Mathf.Clamp(Mathf.Snapped(grime, 0.05f), 0f, 1f);
		if (!ClothCache.TryGetValue((tint, grime), out var material))
		{
			var filth = new Color(0.24f, 0.21f, 0.17f);   // the stained fabric itself, before any dye setting in
			// At grime 0.5, the tint moves 27.5% toward filth, then is darkened by 0.125.
			var color = tint.Lerp(filth, grime * 0.55f).Darkened(grime * 0.25f);
			material = new StandardMaterial3D { AlbedoColor = color, Roughness = 0.88f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
			ClothCache[(tint, grime)] = material;
		}
		return material;
	}

	/// The authored hides-list for this (garment, body) pair: body mesh name -> a key per hidden
	/// vertex, packed from that vertex's position in the body's mesh.
	private Dictionary<string, HashSet<long>> Hides(string garment)
	{
		string path = $"{ClothingFolder}/{garment}/{_body}.hides.json";
		// The path includes the body, so each body is cached separately. A cached null means "no
		// hides".
		if (HideCache.TryGetValue(path, out var cached)) return cached;
		Dictionary<string, HashSet<long>> result = null;
		using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
		if (file is not null)
		{
			var data = Json.ParseString(file.GetAsText()).AsGodotDictionary();
			if (data is not null && data.TryGetValue("hides", out var piece) && piece.VariantType == Variant.Type.Dictionary)
			{
				result = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
				var meshes = piece.AsGodotDictionary();
				foreach (Variant meshName in meshes.Keys)
				{
					int[] flat = meshes[meshName].AsInt32Array();
					var keys = new HashSet<long>(flat.Length / 3);
					// The file holds positions already scaled by KeyScale and rounded. A trailing
					// 1 or 2 ints that don't complete a triple are ignored.
					for (int i = 0; i + 2 < flat.Length; i += 3) keys.Add(Pack(flat[i], flat[i + 1], flat[i + 2]));
					result[meshName.AsString()] = keys;
				}
			}
		}
		// Cached even when there is no file or no "hides" key, so a missing file is only looked
		// for once.
		HideCache[path] = result;
		return result;
	}

	/// A copy of `source`, every surface, keeping everything except triangles entirely made of
	/// hidden vertices. `source` is never mutated, since other bodies may share it. A surface
	/// without an index buffer is treated as indexed in vertex order.
	private static Mesh Filter(ArrayMesh source, HashSet<long> hidden)
	{
		var result = new ArrayMesh { ResourceName = $"{source.ResourceName}_worn" };
		for (int surface = 0; surface < source.GetSurfaceCount(); surface++)
		{
			var arrays = source.SurfaceGetArrays(surface);
			var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			int[] sourceIndices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			if (sourceIndices.Length == 0) sourceIndices = Enumerable.Range(0, vertices.Length).ToArray();
			var hiddenVertex = new bool[vertices.Length];
			for (int v = 0; v < vertices.Length; v++) hiddenVertex[v] = IsHidden(hidden, vertices[v]);
			var kept = new List<int>(sourceIndices.Length);
			for (int i = 0; i + 2 < sourceIndices.Length; i += 3)
			{
				int a = sourceIndices[i], b = sourceIndices[i + 1], c = sourceIndices[i + 2];
				// A triangle is dropped only when all three corners are hidden. A triangle on the
				// edge of the hidden area stays.
				if (!hiddenVertex[a] || !hiddenVertex[b] || !hiddenVertex[c]) { kept.Add(a); kept.Add(b); kept.Add(c); }
			}
			// An all-hidden surface keeps one degenerate triangle, so it still has indices but
			// draws nothing visible.
			if (kept.Count == 0) kept.AddRange(new[] { 0, 0, 0 });
			arrays[(int)Mesh.ArrayType.Index] = kept.ToArray();
			// Of the source format flags, only the 8-bone-weights one reaches the new surface, so
			// skinned surfaces keep their weight count.
			var format = source.SurfaceGetFormat(surface) & ~Mesh.ArrayFormat.FlagCompressAttributes;
			result.AddSurfaceFromArrays(source.SurfaceGetPrimitiveType(surface), arrays, null, default,
				format & Mesh.ArrayFormat.FlagUse8BoneWeights);
			result.SurfaceSetMaterial(surface, source.SurfaceGetMaterial(surface));
			result.SurfaceSetName(surface, source.SurfaceGetName(surface));
		}
		return result;
	}

	private static bool IsHidden(HashSet<long> hidden, Vector3 position)
	{
		// One key step is 1/10000 of a unit. The positions compared are in the mesh's own space.
		int x = Mathf.RoundToInt(position.X * KeyScale), y = Mathf.RoundToInt(position.Y * KeyScale), z = Mathf.RoundToInt(position.Z * KeyScale);
		if (hidden.Contains(Pack(x, y, z))) return true;   // exact first; the 26-cell scan below catches positions that rounded one step apart
		for (int dx = -1; dx <= 1; dx++)
			for (int dy = -1; dy <= 1; dy++)
				for (int dz = -1; dz <= 1; dz++)
					if (hidden.Contains(Pack(x + dx, y + dy, z + dz))) return true;
		return false;
	}

	/// <summary>
	/// KeyBias is 2^20, so each axis takes 21 bits, covering scaled values -1048576..1048575, which
	/// is about ±104.86 units. For example, x=0.5 → 5000 → 1053576 in bits 42..62. Values outside
	/// that range spill into a neighbouring field. KeyBias being long keeps the shifts 64-bit.
	/// </summary>
	private static long Pack(int x, int y, int z) =>
		((x + KeyBias) << 42) | ((y + KeyBias) << 21) | (z + KeyBias);

	private static Skeleton3D FindSkeleton(Node node)
	{
		if (node is Skeleton3D skeleton) return skeleton;
		foreach (var child in node.GetChildren())
			if (FindSkeleton(child) is { } found) return found;
		return null;
	}

	private static MeshInstance3D FindMesh(Node node)
	{
		if (node is MeshInstance3D mesh) return mesh;
		foreach (var child in node.GetChildren())
			if (FindMesh(child) is { } found) return found;
		return null;
	}
}
