using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Puts worn equipment on a rigged body. Each garment is a glTF rigged the
/// same way the body was, so it is simply bound to the same Skeleton3D and,
/// where the bind counts agree, skins with the body's own Skin. No
/// retargeting, because both were built against the same rig.
///
/// Garments live at Assets/Clothing/&lt;id&gt;/&lt;body&gt;.glb, with an optional
/// &lt;body&gt;.hides.json beside them naming the body vertices they cover.
/// </summary>
public sealed partial class Outfit : Node
{
	public const string ClothingFolder = "res://Assets/Clothing";

	// Hidden vertices are keyed by position, quantised to a tenth of a millimetre.
	private const float KeyScale = 10000f;
	/// <summary>
	/// 2^20, which shifts each quantised axis into 0..2^21-1 so it packs into 21 bits; positions
	/// must stay within about ±104.8 m of the mesh origin (2^20 / 10000).
	/// </summary>
	private const long KeyBias = 1048576L;
	private const float PackMaxWidth = 0.4f;
	private const float PackTopAboveBoneFallback = 0.35f;
	private const float PackExtraLeanDegrees = 5f;

	private readonly List<MeshInstance3D>		_garments		= new();
	/// <summary>
	/// Things this wearer carries rather than wears. They hang from a bone of
	/// their own rather than skinning to the rig, so they are kept apart from
	/// _garments.
	/// </summary>
	private readonly List<Node3D>				_packs			= new();
	public float Grime { get; set; } = 0f;

	private Skeleton3D				_skeleton;
	private string					_body			= "";		// e.g. "MaleBody"
	private string					_wornKey		= "";		// the sorted ids Wear() last chose
	private List<ItemDefinition>	_items			= new();	// what Wear() last chose, for rebuilding when hair changes
	// What is styled, and the colour this body's hair is.
	private string					_hair			= "";
	private string					_beard			= "";
	private string					_brows			= "";
	private Color					_hairColour		= HairStyles.DefaultColour;
	// The mesh each surface had before worn garments took their cut out of
	// it, kept so a smaller outfit can put the rest back.
	private readonly Dictionary<MeshInstance3D, Mesh> _originals = new();
	// The deepest any worn garment stands off the thigh; below zero until measured.
	private float _lapStandoff = -1f;
	private readonly List<(string What, MeshInstance3D Mesh)> _worn = new();
	// Hide-trims waiting to be applied, one a frame, so a burst of them — a
	// crowd appearing fully dressed — does not land in a single frame. Held by
	// instance, since a body can be freed while it is still in the queue.
	private readonly Queue<(MeshInstance3D Mesh, ArrayMesh Source, string Target, List<string> Wears, string Key)> _pendingHides
		= new();
	private bool _deferHides;
	private bool _batching;   // while dressing a stranger, so Rebuild runs once

	/// <summary>Find an Actor's outfit, making one bound to its body if it
	/// has none. Callers creating bodies have no reason to know this exists.</summary>
	public static Outfit For(Node3D model)
	{
		// A null model or one with no Skeleton3D anywhere beneath it gets no outfit, so callers
		// must allow for null.
		if (model == null) return null;
		// Exactly one child, because callers go through here.
		var existing = model.GetNodeOrNull<Outfit>(Interned.Path("Outfit"));
		if (existing != null) return existing;

		var skeleton = FindSkeleton(model);
		if (skeleton == null) return null;

		var outfit = new Outfit { Name = "Outfit" };
		outfit.Bind(skeleton);
		model.AddChild(outfit);
		return outfit;
	}

	private void Bind(Skeleton3D skeleton)
	{
		_skeleton		= skeleton;
		string body		= skeleton.GetParent()?.Name ?? "";
		// The rig node's name less a trailing "Rig" names the body, so "MaleBodyRig" gives
		// "MaleBody"; that name picks both the body mesh and every garment file.
		_body			= body.EndsWith("Rig", StringComparison.Ordinal) ? body[..^3] : body;
	}

	private static readonly (EquipSlot Slot, float Chance)[] StrangerSlots =
	{
		(EquipSlot.Torso, 0.85f), (EquipSlot.Legs, 0.92f), (EquipSlot.Socks, 0.45f),
		(EquipSlot.Feet, 0.7f), (EquipSlot.Chest, 0.35f), (EquipSlot.Hands, 0.08f),
		(EquipSlot.Head, 0.15f),
	};

	/// <summary>
	/// The items a passer-by wears, drawn slot by slot. What a stranger can
	/// wear is decided by each item's tags, so nothing tagged `armour` is
	/// ever drawn.
	/// </summary>
	public static List<string> Stranger(Func<int, float> draw)
	{
		var worn = new List<string>();
		for (int s = 0; s < StrangerSlots.Length; s++)
		{
			// Slot s takes draws 2s and 2s+1: one for whether it is worn, one for which item, so
			// adding a slot at the end moves no earlier draw.
			if (draw(s * 2) >= StrangerSlots[s].Chance) continue;
			var choices = StrangerChoices(StrangerSlots[s].Slot);
			if (choices.Count == 0) continue;
			// Math.Min guards a draw of exactly 1, which would index one past the end; with 4
			// choices, 0.99 gives index 3.
			int index = Math.Min(choices.Count - 1, (int)(draw(s * 2 + 1) * choices.Count));
			worn.Add(choices[index].Id);
		}
		return worn;
	}

	// Choices per slot, rebuilt whenever the item database hands out a new
	// collection.
	private static IReadOnlyCollection<ItemDefinition> _strangerSource;
	private static readonly Dictionary<EquipSlot, List<ItemDefinition>> _strangerChoices = new();

	private static List<ItemDefinition> StrangerChoices(EquipSlot slot)
	{
		var all = ItemDatabase.All;
		// A new collection means the wardrobe changed.
		if (!ReferenceEquals(all, _strangerSource))
		{
			_strangerSource = all;
			_strangerChoices.Clear();
		}
		if (_strangerChoices.TryGetValue(slot, out var choices)) return choices;
		choices = all
			.Where(item => item.Slot == slot && item.Wear.Length > 0
				&& !item.Tags.Contains("armour"))
			.OrderBy(item => item.Id, StringComparer.Ordinal)
			.ToList();
		_strangerChoices[slot] = choices;
		return choices;
	}

	/// <summary>
	/// The garment scenes Stranger() and StrangerHair() can put on one body,
	/// for warming.
	/// </summary>
	public static List<string> StrangerGarmentPaths(Node3D model)
	{
		var paths = new List<string>();
		var outfit = For(model);
		if (outfit == null) return paths;
		foreach (var (slot, _) in StrangerSlots)
			foreach (var item in StrangerChoices(slot))
				paths.Add($"{ClothingFolder}/{item.Wear}/{outfit._body}.glb");
		// Everything StrangerHair can draw.
		foreach (var styles in new[] { HairStyles.Styles, HairStyles.Beards, HairStyles.Brows })
			for (int i = 0; i < styles.Length; i++)
				if (styles[i].Id.Length > 0)
					paths.Add(HairStyles.PathFor(styles[i].Id, outfit._body));
		return paths;
	}

	/// <summary>
	/// Fit one scene now, into the cache, so that wearing it later finds it.
	/// </summary>
	public static void WarmGarment(string path) => Fitted(path);

	// Absence is cached too, so a missing scene is looked for only once.
	private static readonly Dictionary<string, (Mesh mesh, Skin skin)?> FittedCache = new(StringComparer.Ordinal);
	private static readonly HashSet<string> WarnedMissing = new(StringComparer.Ordinal);
	private static readonly string[] OwnMaterials = { "Sole", "Trim", "Webbing", "Glow", "Suit" };
	private static readonly Dictionary<string, Dictionary<string, HashSet<long>>> HideCache = new();
	// Trimmed meshes by body, surface, source mesh and the garments that cut it.
	private static readonly Dictionary<string, Mesh> FilteredCache = new();
	private static readonly HashSet<Rid> FullyBuriedMeshes = new();
	// Materials by colour and snapped grime, shared between bodies.
	private static readonly Dictionary<(Color, float), StandardMaterial3D> ClothCache = new();
	private static readonly Dictionary<(Color, float), StandardMaterial3D> HairCache = new();
	private static readonly Dictionary<string, float> StandoffCache = new(StringComparer.Ordinal);
	private static readonly Dictionary<Rid, SourceSurface[]> SourceCache = new();
	private static readonly Dictionary<(Rid, string, string), bool[][]> BuriedCache = new();
	// The frame the last queued trim ran on, across all outfits.
	private static ulong _trimmedOnFrame = ulong.MaxValue;
	public string WornKey => _wornKey;
	public string Body => _body;
	public IReadOnlyList<Node3D> Packs => _packs;
	public IReadOnlyList<MeshInstance3D> Garments => _garments;

	public float LapStandoff
	{
		get
		{
			// Below zero means not yet measured since the last rebuild.
			if (_lapStandoff < 0f)
			{
				// Measured once per outfit: the deepest any worn garment
				// stands off the thigh.
				var body = _skeleton?.GetNodeOrNull<MeshInstance3D>(_body);
				_lapStandoff = 0f;
				foreach (var (wear, garment) in _worn)
					_lapStandoff = Mathf.Max(_lapStandoff, Standoff(wear, body, garment));
			}
			return _lapStandoff;
		}
	}

	/// <summary>
	/// How far a garment's own mesh comes out in front of the body's thigh,
	/// in metres: the thickness of the layer above the surface it clothes,
	/// read between hip and knee on both legs and capped at 0.15.
	/// </summary>
	private float Standoff(string wear, MeshInstance3D body, MeshInstance3D garment)
	{
		// Cached by body and garment across all outfits, since the measure depends only on those
		// two meshes.
		var key = _body + "/" + wear;
		if (StandoffCache.TryGetValue(key, out var cached)) return cached;
		// The untrimmed mesh is measured, since the cut version has lost the thigh under the
		// garment.
		var source = body == null ? null
			: (_originals.TryGetValue(body, out var original) ? original : body.Mesh);
		float depth = 0f;
		if (source != null && body.Skin != null && garment?.Mesh != null)
		{
			foreach (var bone in new[] { "Left", "Right" })
			{
				// The thigh, not the knee.
				var upper = BindOrigin(body.Skin, bone + "UpperLeg");
				var lower = BindOrigin(body.Skin, bone + "LowerLeg");
				if (upper == null || lower == null) continue;
				// Y is read from 30% to 75% of the way from hip to knee, on the leg's centre line.
				float top    = Mathf.Lerp(upper.Value.Y, lower.Value.Y, 0.3f);
				float bottom = Mathf.Lerp(upper.Value.Y, lower.Value.Y, 0.75f);
				float x      = Mathf.Lerp(upper.Value.X, lower.Value.X, 0.5f);
				// The untrimmed body against the garment over the same strip.
				float under = Foremost(source, x, top, bottom);
				float over  = Foremost(garment.Mesh, x, top, bottom);
				// Only a leg where both meshes have vertices in the strip counts; otherwise depth
				// stays 0.
				if (under > float.MinValue && over > float.MinValue)
					depth = Mathf.Max(depth, over - under);
			}
		}
		// A garment that sits behind the body gives a negative depth, clamped here to 0; the cap
		// is 0.15 m.
		depth = Mathf.Clamp(depth, 0f, 0.15f);
		StandoffCache[key] = depth;
		return depth;
	}

	/// <summary>The bone's rest position in the skin's mesh space, if the
	/// skin binds it.</summary>
	private Vector3? BindOrigin(Skin skin, string bone)
	{
		int id = _skeleton?.FindBone(bone) ?? -1;
		for (int i = 0; i < skin.GetBindCount(); i++)
			if (skin.GetBindName(i) == bone || (id >= 0 && skin.GetBindBone(i) == id))
				return skin.GetBindPose(i).AffineInverse().Origin;
		return null;
	}

	/// <summary>How far forward a mesh reaches within a height band near x;
	/// float.MinValue where it has no vertex there.</summary>
	private static float Foremost(Mesh mesh, float x, float top, float bottom)
	{
		float most = float.MinValue;
		for (int s = 0; s < mesh.GetSurfaceCount(); s++)
		{
			var verts = mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			if (verts == null) continue;
			foreach (var vertex in verts)
				if (vertex.Y <= top && vertex.Y >= bottom
					&& Mathf.Abs(vertex.X - x) < 0.045f)
					most = Mathf.Max(most, vertex.Z);
		}
		return most;
	}

	public void DressStranger(Func<int, float> draw)
	{
		// Garments and hair are chosen before the one rebuild.
		_batching = true;
		Wear(Stranger(draw));
		StrangerHair(draw);
		_batching = false;
		// Queued, not cut: a crowd's trims are spread over frames.
		_deferHides = true;
		Rebuild(_items);
	}

	// Processing only runs while something is waiting, so a finished body
	// costs nothing for the rest of its life.
	public override void _Ready() => SetProcess(_pendingHides.Count > 0);

	public override void _Process(double delta)
	{
		if (_pendingHides.Count == 0) { SetProcess(false); return; }
		// At most one trim a frame across all outfits.
		ulong frame = Engine.GetProcessFrames();
		if (frame == _trimmedOnFrame) return;
		var (mesh, source, target, wears, key) = _pendingHides.Dequeue();
		// The entry is stale if the body was freed or a later rebuild already swapped its mesh; it
		// is dropped without using this frame's slot.
		if (!GodotObject.IsInstanceValid(mesh) || mesh.Mesh != source) return;
		// A cache hit costs no cutting, so it does not claim the frame; only a real trim stamps
		// _trimmedOnFrame.
		if (!FilteredCache.TryGetValue(key, out var trimmed))
		{
			_trimmedOnFrame = frame;
			trimmed = Trim(source, target, wears, key);
		}
		// TryAdd keeps the first original, so a later trim never records an already-cut mesh as
		// the one to restore.
		_originals.TryAdd(mesh, mesh.Mesh);
		mesh.Mesh = trimmed;
		mesh.Visible = !FullyBuriedMeshes.Contains(trimmed.GetRid());
	}

	/// <summary>Cut a surface and cache the result; the cache is emptied
	/// when it reaches its limit so it cannot grow without bound.</summary>
	private Mesh Trim(ArrayMesh source, string target,
		List<string> wears, string key)
	{
		// Clearing FullyBuriedMeshes with the cache keeps the two in step; a fully buried mesh cut
		// again is re-noted by Filter.
		if (FilteredCache.Count >= FilteredCacheLimit)
		{
			FilteredCache.Clear();
			FullyBuriedMeshes.Clear();
		}
		var mesh = Filter(source, target, wears);
		FilteredCache[key] = mesh;
		return mesh;
	}
	private const int FilteredCacheLimit = 192;

	/// <summary>
	/// Wear a set of items by id. Ids that are not in the database are
	/// skipped, and nothing is built until there is a skeleton.
	/// </summary>
	public void Wear(IEnumerable<string> itemIds)
	{
		var items = itemIds
			.Where(id => id.Length > 0 && ItemDatabase.Has(id))
			.Select(ItemDatabase.Get)
			.Where(item => item.Wear.Length > 0 || IsPack(item))
			.OrderBy(item => item.Id, StringComparer.Ordinal)
			.ToList();
		// The sorted ids are the key, so the same outfit in another order
		// rebuilds nothing.
		var key = string.Join(",", from item in items select item.Id);
		// A matching key skips the rebuild only once bound to a skeleton, so the first call after
		// binding always builds.
		if (key == _wornKey && _skeleton != null) return;
		_wornKey = key;
		_items = items;
		Rebuild(items);
	}

	/// <summary>
	/// Style this body's hair, beard and brows. Already equal means nothing
	/// to do, which keeps asking free.
	/// </summary>
	public void SetHair(string hair, string beard, Color colour, string brows = "")
	{
		// Ids no longer in the catalogue resolve to none.
		hair  = HairStyles.SanitiseStyle(hair);
		beard = HairStyles.SanitiseBeard(beard);
		brows = HairStyles.SanitiseBrows(brows);
		if (hair == _hair && beard == _beard && brows == _brows
			&& colour.IsEqualApprox(_hairColour) && _skeleton != null) return;
		_hair = hair;
		_beard = beard;
		_brows = brows;
		_hairColour = colour;
		Rebuild(_items);
	}

	/// <summary>Hair, beard and brows for one who was not dressed by hand:
	/// most of a crowd with hair, a beard now and then on men.</summary>
	public void StrangerHair(Func<int, float> draw)
	{
		// 12% bald: a shaved head.
		var styles = HairStyles.Styles;
		// Hair uses draws 100 to 105, apart from the slot draws 0 to 13. The index is 1 plus a
		// bounded draw, so entry 0 is never picked here; with 5 styles, 0.99 gives 1 + min(3, 3) =
		// 4.
		var style = draw(100) < 0.12f ? "" : styles[1 + Math.Min(styles.Length - 2,
			(int)(draw(101) * (styles.Length - 1)))].Id;
		var beards = HairStyles.Beards;
		// A beard is drawn only for bodies whose name begins with "Male" and not "Female", at 35%.
		var beard = _body.StartsWith("Male", StringComparison.Ordinal)
			&& !_body.StartsWith("Female", StringComparison.Ordinal) && draw(102) < 0.35f
			? beards[1 + Math.Min(beards.Length - 2,
				(int)(draw(103) * (beards.Length - 1)))].Id
			: "";
		var colours = HairStyles.Colours;
		// Colour draws across the whole list, entry 0 included.
		var colour = colours[Math.Min(colours.Length - 1, (int)(draw(104) * colours.Length))].C;
		// Drawn last, so its arrival moves no draw a caller had already taken.
		var brows = HairStyles.Brows;
		var brow = brows[1 + Math.Min(brows.Length - 2,
			(int)(draw(105) * (brows.Length - 1)))].Id;
		SetHair(style, beard, colour, brow);
	}

	public void Clear()
	{
		Wear(Array.Empty<string>());
	}

	// ── Building the outfit ───────────────────────────────────────────────

	private void Rebuild(List<ItemDefinition> items)
	{
		// Nothing to do while a stranger is being dressed, or before there is
		// a live skeleton.
		if (_batching || _skeleton == null || !GodotObject.IsInstanceValid(_skeleton)) return;
		ulong t0 = Time.GetTicksUsec();
		// Trims queued for the previous outfit are dropped first; they would apply cuts for
		// garments no longer worn.
		_pendingHides.Clear();
		foreach (var g in _garments)
		{
			g.GetParent()?.RemoveChild(g);
			g.QueueFree();
		}
		_garments.Clear();
		foreach (var pack in _packs)
		{
			pack.GetParent()?.RemoveChild(pack);
			pack.QueueFree();
		}
		_packs.Clear();
		// Original meshes are put back before anything is cut again.
		foreach (var (mesh, mem) in _originals)
			if (GodotObject.IsInstanceValid(mesh)) { mesh.Mesh = mem; mesh.Visible = true; }
		_originals.Clear();
		var body = _skeleton.GetNodeOrNull<MeshInstance3D>(_body);
		var bodySkin = body?.Skin;
		_worn.Clear();
		// Reset so LapStandoff measures the new garments on next read.
		_lapStandoff = -1f;

		// Map each body surface to its name past the body's.
		var surfaceFor = new Dictionary<string, MeshInstance3D>(StringComparer.Ordinal);
		foreach (var child in _skeleton.GetChildren())
		{
			var name = (string)child.Name;
			if (child is not MeshInstance3D mesh) continue;
			if (!name.StartsWith(_body, StringComparison.Ordinal)) continue;
			// The bare body mesh is keyed "body"; others by the suffix after the body name, e.g.
			// "MaleBodyEyes" gives "Eyes". These tags are what .hides.json names.
			var tag = name == _body ? "body" : name[_body.Length..];
			surfaceFor[tag] = mesh;
			// The eyes fade out past 65 m.
			if (tag == "Eyes")
			{
				mesh.VisibilityRangeEnd = 65f;
				mesh.VisibilityRangeEndMargin = 5f;
			}
		}

		// Styling: hair, beard and brows are added the way garments are —
		// bound to the same skeleton and matched to the body by name.
		var hides = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		foreach (var style in new[] { _hair, _beard, _brows })
		{
			// Brows are drawn a shade darker than the hair.
			Color colour = style == _brows ? _hairColour.Darkened(0.18f) : _hairColour;
			if (style.Length == 0) continue;
			var child = Load(HairStyles.PathFor(style, _body),
				$"Hair_{style}", bodySkin,
				HairMaterial(colour, Grime));
			if (child == null) continue;
			if (style == _brows)
			{
				// A brow casts no shadow and fades out at 50 m.
				child.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				child.VisibilityRangeEnd = 50f;
				child.VisibilityRangeEndMargin = 5f;
			}
			else if (style == _beard)
			{
				child.VisibilityRangeEnd = 90f;
				child.VisibilityRangeEndMargin = 10f;
			}
			_skeleton.AddChild(child);
			child.Skeleton = new NodePath("..");
			_garments.Add(child);
			surfaceFor[style] = child;
		}

		foreach (var item in items)
		{
			if (item.Wear.Length == 0) continue;
			var child = Load($"{ClothingFolder}/{item.Wear}/{_body}.glb",
				$"Garment_{item.Wear}", bodySkin, Cloth(item.Tint, Grime));
			if (child == null) continue;
			_skeleton.AddChild(child);
			child.Skeleton = new NodePath("..");

			_garments.Add(child);
			surfaceFor[item.Wear] = child;
			_worn.Add((item.Wear, child));

			var hidden = Hides(item.Wear);
			if (hidden == null) continue;
			foreach (var covered in hidden.Keys)
			{
				if (!hides.TryGetValue(covered, out var by))
					hides[covered] = by = new List<string>();
				by.Add(item.Wear);
			}
		}

		// A pack is not skinned: it is carried, on a bone.
		foreach (var item in items.Where(IsPack))
			AttachPack(item, body);

		// Cut from each covered surface the vertices the worn garments bury,
		// or queue the cut when dressing a crowd.
		ulong tAssembled = Time.GetTicksUsec();
		int filtered = 0;
		foreach (var group in hides.Keys)
			if (surfaceFor.TryGetValue(group, out var doomed) && doomed.Mesh is ArrayMesh source)
			{
				var wears = hides[group];
				// The key holds the body, surface, source mesh Rid and the sorted garment ids, so
				// the same garments in any order share one cut mesh, and a changed source mesh
				// never reuses an old cut.
				string key = $"{_body}/{group}/{source.GetRid()}/{string.Join("+", wears.OrderBy(wear => wear, StringComparer.Ordinal))}";
				if (!FilteredCache.TryGetValue(key, out var trimmed))
				{
					if (_deferHides)
					{
						_pendingHides.Enqueue((doomed, source, group, wears, key));
						continue;
					}
					trimmed = Trim(source, group, wears, key);
					filtered++;
				}
				if (!_originals.ContainsKey(doomed)) _originals[doomed] = doomed.Mesh;
				doomed.Mesh = trimmed;
				doomed.Visible = !FullyBuriedMeshes.Contains(trimmed.GetRid());
			}
		if (Animal.TraceSpawn)
			GD.Print($"SPAWNTRACE outfit {_body}: garments {(tAssembled - t0) / 1000.0:0.0} ms ({_garments.Count}), " +
				$"hide {(Time.GetTicksUsec() - tAssembled) / 1000.0:0.0} ms ({filtered} of {hides.Count} filtered, {_pendingHides.Count} queued)");
		// Queued trims are applied one a frame from _Process.
		if (_pendingHides.Count > 0 && IsInsideTree()) SetProcess(true);
	}

	private static bool IsPack(ItemDefinition item)
		=> item.Slot == EquipSlot.Back && item.ModelPath.Length > 0;

	private void AttachPack(ItemDefinition item, MeshInstance3D body)
	{
		// A pack that will not load is left off: drawing nothing is what not
		// wearing one looks like.
		if (_skeleton == null || !ResourceLoader.Exists(item.ModelPath)) return;
		var model = ResourceLoader.Load<PackedScene>(
			item.ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse)
			?.Instantiate<Node3D>();
		if (model == null) return;

		// Hung from the upper chest where the rig has one, else the chest.
		var chestName = _skeleton.FindBone("UpperChest") >= 0 ? "UpperChest" : "Chest";
		int chestBone  = _skeleton.FindBone(chestName);
		// The instance is freed here since it was never added to the tree.
		if (chestBone < 0) { model.Free(); return; }
		var chestRest	= _skeleton.GetBoneGlobalRest(chestBone);

		// Everything in the file counts, not just its top-level surfaces.
		var bounds = new Aabb();
		bool any = false;
		foreach (var node in model.FindChildren("*", "MeshInstance3D", true, false))
			if (node is MeshInstance3D m && m.Mesh != null)
			{
				var a = m.Transform * m.Mesh.GetAabb();
				bounds = any ? bounds.Merge(a) : a;
				any = true;
			}

		var bindPose	= body?.Skin != null ? BindPose(body.Skin, chestName) : null;
		// Falls back to the inverse global rest when the skin has no bind for the chest bone.
		var bindToBone	= bindPose ?? chestRest.AffineInverse();
		var bone		= bindToBone.AffineInverse().Origin;
		// The strap's top: the neck where the skin binds one, otherwise a
		// fixed height above the chest bone.
		float strapTop = bone.Y + PackTopAboveBoneFallback;
		if (body?.Skin != null)
		{
			var neck = BindOrigin(body.Skin, "Neck");
			if (neck != null) strapTop = neck.Value.Y;
		}

		// Scaled to the item's claimed height, then narrowed so it is never
		// wider across the back than PackMaxWidth.
		float height = Mathf.Clamp(item.WorldSize.Y / Mathf.Max(0.01f, bounds.Size.Y), 0.5f, 1.3f);
		height = Mathf.Min(height, PackMaxWidth
			/ Mathf.Max(0.01f, bounds.Size.Z));
		var center = bounds.GetCenter();
		float hWorld  = bounds.Size.Y * height;
		// The pack hangs down from the strap top: its top is there, its middle half its height
		// lower, its base a full height lower.
		float bearing = strapTop;
		float topY    = bearing;
		float lowY    = bearing - hWorld * 0.5f;
		float baseY   = bearing - hWorld;

		// How far back the body and everything on it reaches, over the
		// pack's upper half and over its lower half.
		float upperZ	= bone.Z;
		float lowerZ	= bone.Z;
		// Garments are measured from their uncut meshes so the pack clears cloth and skin alike;
		// the result never lies in front of the bone.
		foreach (var mesh in _garments.Prepend(body))
		{
			if (mesh?.Mesh == null) continue;
			var source = _originals.TryGetValue(mesh, out var original) ? original : mesh.Mesh;
			upperZ = Mathf.Min(upperZ, Rearmost(source, bone.X, topY, lowY));
			lowerZ = Mathf.Min(lowerZ, Rearmost(source, bone.X, lowY, baseY));
		}
		// Leaned by as much as the back slopes between the two halves,
		// within 25°, plus a few degrees more.
		float angle    = Mathf.Clamp(Mathf.Atan2(lowerZ - upperZ, hWorld * 0.5f),
			0f, Mathf.DegToRad(25f)) + Mathf.DegToRad(PackExtraLeanDegrees);
		var basis = new Basis(Vector3.Right, -angle)
			* new Basis(Vector3.Up, Mathf.Pi / 2).Scaled(Vector3.One * height);
		var at    = new Vector3(bone.X, topY, upperZ);
		// This corner of the scaled, turned bounds is placed at the strap top against the rearmost
		// body line.
		var pivot = basis * new Vector3(bounds.Position.X, bounds.End.Y, center.Z);
		var placement = new Transform3D(basis, at - pivot);

		var anchor = new BoneAttachment3D
		{
			Name		= $"Pack_{item.Id}",
			BoneName	= chestName,
		};
		// Under the skeleton, like garments.
		_skeleton.AddChild(anchor);
		model.Name = "Model";
		// Expressed in the bone's local frame.
		model.Transform = bindToBone * placement;
		anchor.AddChild(model);
		_packs.Add(anchor);
	}

	/// <summary>The bone's bind matrix if the skin has one.</summary>
	private Transform3D? BindPose(Skin skin, string bone)
	{
		int id = _skeleton?.FindBone(bone) ?? -1;
		for (int i = 0; i < skin.GetBindCount(); i++)
			if (skin.GetBindName(i) == bone || (id >= 0 && skin.GetBindBone(i) == id))
				return skin.GetBindPose(i);
		return null;
	}

	/// <summary>
	/// How far back a mesh reaches within a height band near x;
	/// float.MaxValue where it has no vertex there.
	/// </summary>
	private static float Rearmost(Mesh mesh, float x, float top, float bottom)
	{
		float most = float.MaxValue;
		for (int s = 0; s < mesh.GetSurfaceCount(); s++)
		{
			var verts = mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			if (verts == null) continue;
			foreach (var vertex in verts)
				if (vertex.Y <= top && vertex.Y >= bottom && Mathf.Abs(vertex.X - x) < 0.12f)
					most = Mathf.Min(most, vertex.Z);
		}
		return most;
	}

	/// <summary>The mesh and skin a garment scene holds, loaded once; null
	/// where there is no such scene or it holds no mesh.</summary>
	private static (Mesh mesh, Skin skin)? Fitted(string path)
	{
		if (FittedCache.TryGetValue(path, out var cached)) return cached;
		(Mesh mesh, Skin skin)? fitted = null;
		if (ResourceLoader.Exists(path))
		{
			var scene = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
			if (scene != null)
			{
				var root = scene.Instantiate();
				var found = FindMesh(root);
				if (found?.Mesh != null) fitted = (found.Mesh, found.Skin);
				// The scene is instantiated only to find its mesh and skin, then freed; only those
				// resources are kept.
				root.Free();
			}
		}
		// A null result is cached too, so a missing scene is not searched for again.
		FittedCache[path] = fitted;
		return fitted;
	}

	/// <summary>
	/// Graft a garment onto a rig. The garment's own skeleton is discarded:
	/// its vertices are expressed in bone space, so rebinding them to ours is
	/// all that is needed for them to deform as this body does.
	/// </summary>
	private MeshInstance3D Load(string path, string name, Skin bodySkin, Material tint)
	{
		var fitted = Fitted(path);
		if (fitted == null)
		{
			// Warn once per garment: this is called for every garment on
			// every rebuild.
			if (WarnedMissing.Add(path))
				GD.PrintErr($"[outfit] nothing fitted for {_body} at {path}");
			return null;
		}

		var (mesh, fit) = fitted.Value;
		var node = new MeshInstance3D
		{
			Name		= name,
			Mesh		= mesh,
			Skin		= bodySkin != null && fit?.GetBindCount() == bodySkin.GetBindCount()
						? bodySkin : fit,
			CastShadow	= GeometryInstance3D.ShadowCastingSetting.On,
		};
		// A surface whose material is on the keep-list keeps it; every other
		// surface takes the tint.
		for (int s = 0; s < node.Mesh.GetSurfaceCount(); s++)
		{
			var built = node.Mesh.SurfaceGetMaterial(s);
			if (built != null && KeepsOwnMaterial(built.ResourceName)) continue;
			node.SetSurfaceOverrideMaterial(s, tint);
		}
		return node;
	}

	private static bool KeepsOwnMaterial(string name)
	{
		foreach (var prefix in OwnMaterials)
			if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
		return false;
	}

	/// <summary>
	/// The material for hair of a colour, dulled and roughened by grime.
	/// </summary>
	private static StandardMaterial3D HairMaterial(Color colour, float grime)
	{
		// Grime is snapped to steps of 0.05 and clamped to 0..1, so each colour has at most 21
		// cached materials.
		grime = Mathf.Clamp(Mathf.Snapped(grime, 0.05f), 0f, 1f);
		if (!HairCache.TryGetValue((colour, grime), out var mat))
			HairCache[(colour, grime)] = mat = new StandardMaterial3D
			{
				// Matted with grease and dust, the more the grimier.
				AlbedoColor = colour.Lerp(new Color(0.30f, 0.28f, 0.24f, 1f), grime * 0.4f),
				Roughness = Mathf.Lerp(0.55f, 0.9f, grime),
				CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			};
		return mat;
	}

	/// <summary>
	/// The material for cloth of a tint, dulled and darkened by grime.
	/// </summary>
	private static StandardMaterial3D Cloth(Color tint, float grime)
	{
		// Same snapping as hair: at most 21 materials per tint.
		grime = Mathf.Clamp(Mathf.Snapped(grime, 0.05f), 0f, 1f);
		if (!ClothCache.TryGetValue((tint, grime), out var mat))
		{
			var dull = new Color(0.24f, 0.21f, 0.17f, 1f);
			var shade = tint.Lerp(dull, grime * 0.55f).Darkened(grime * 0.25f);
			ClothCache[(tint, grime)] = mat = new StandardMaterial3D
			{
				AlbedoColor = shade,
				Roughness = 0.88f,
				CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			};
		}
		return mat;
	}

	/// <summary>Which body surfaces a garment covers, and the quantised
	/// positions of the vertices it buries on each, read from the garment's
	/// .hides.json. Null where the garment has none.</summary>
	private Dictionary<string, HashSet<long>> Hides(string garment)
	{
		var path = $"{ClothingFolder}/{garment}/{_body}.hides.json";
		if (HideCache.TryGetValue(path, out var cached)) return cached;
		Dictionary<string, HashSet<long>> hides = null;
		using (var file = FileAccess.Open(path, FileAccess.ModeFlags.Read))
			if (file != null
				&& Json.ParseString(file.GetAsText()).AsGodotDictionary() is { } doc)
				if (doc.TryGetValue("hides", out var raw)
					&& raw.VariantType == Variant.Type.Dictionary)
				{
					hides = new(StringComparer.Ordinal);
					var dict = raw.AsGodotDictionary();
					foreach (var key in dict.Keys)
					{
						var flat = dict[key].AsInt32Array();
						// Packed and hashed, once per garment.
						var set = new HashSet<long>(flat.Length / 3);
						for (int i = 0; i + 2 < flat.Length; i += 3)
							set.Add(Pack(flat[i], flat[i + 1], flat[i + 2]));
						hides[key.AsString()] = set;
					}
				}
		// A missing or malformed file caches null, so it is read only once.
		HideCache[path] = hides;
		return hides;
	}

	/// <summary>A body mesh's surfaces, read once per mesh.</summary>
	private static SourceSurface[] SurfacesOf(ArrayMesh source)
	{
		var rid = source.GetRid();
		if (SourceCache.TryGetValue(rid, out var surfaces)) return surfaces;
		surfaces = new SourceSurface[source.GetSurfaceCount()];
		for (int s = 0; s < surfaces.Length; s++)
		{
			var arrays = source.SurfaceGetArrays(s);
			var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			// An unindexed surface draws its vertices in order.
			if (indices.Length == 0)
				indices = Enumerable.Range(0, verts.Length).ToArray();
			surfaces[s] = new SourceSurface
			{
				Arrays		= arrays,
				Vertices	= verts,
				Indices		= indices,
				Lods		= ExtractLods(source, s, verts.Length),
			};
		}
		SourceCache[rid] = surfaces;
		return surfaces;
	}

	/// <summary>A surface's LOD index buffers by edge length, in the form
	/// AddSurfaceFromArrays takes them; empty where it has none.</summary>
	public static Godot.Collections.Dictionary ExtractLods(ArrayMesh mesh, int surface, int vertexCount = -1)
	{
		var lods = new Godot.Collections.Dictionary();
		if (!RenderingServer.MeshGetSurface(mesh.GetRid(), surface).TryGetValue("lods", out var raw)
			|| raw.VariantType != Variant.Type.Array)
			return lods;
		// With no count given, the surface's own vertex count decides the index width.
		if (vertexCount < 0) vertexCount = mesh.SurfaceGetArrayLen(surface);
		// Index data is 16-bit for meshes this small, 32-bit otherwise.
		bool shortIndices = vertexCount <= 65536;
		foreach (var entry in raw.AsGodotArray())
		{
			if (entry.VariantType != Variant.Type.Dictionary) continue;
			var lod = entry.AsGodotDictionary();
			if (!lod.TryGetValue("edge_length", out var edge)
				|| !lod.TryGetValue("index_data", out var data)) continue;
			var bytes = data.AsByteArray();
			if (bytes.Length == 0) continue;
			int[] indices;
			if (shortIndices)
			{
				// A trailing odd byte, if any, is dropped by the integer division.
				indices = new int[bytes.Length / 2];
				for (int i = 0; i < indices.Length; i++)
					indices[i] = BitConverter.ToUInt16(bytes, i * 2);
			}
			else
			{
				indices = new int[bytes.Length / 4];
				Buffer.BlockCopy(bytes, 0, indices, 0, bytes.Length);
			}
			lods[edge] = indices;
		}
		return lods;
	}

	/// <summary>For each surface and vertex of a body mesh, whether one
	/// garment buries it.</summary>
	private bool[][] BuriedBy(ArrayMesh source, SourceSurface[] surfaces, string target, string wear)
	{
		var key = (source.GetRid(), target, wear);
		if (BuriedCache.TryGetValue(key, out var buried)) return buried;
		// Keyed by mesh Rid, surface group and a single garment, so a garment's buried flags are
		// reused in any combination with others.
		var hides = Hides(wear);
		var hidden = hides != null && hides.TryGetValue(target, out var set) ? set : null;
		buried = new bool[surfaces.Length][];
		for (int s = 0; s < surfaces.Length; s++)
		{
			var verts = surfaces[s].Vertices;
			var flags = new bool[verts.Length];
			if (hidden != null)
				for (int i = 0; i < verts.Length; i++)
					flags[i] = IsHidden(hidden, verts[i]);
			buried[s] = flags;
		}
		BuriedCache[key] = buried;
		return buried;
	}

	/// <summary>
	/// A copy of a body mesh without the triangles whose every vertex is
	/// buried under one of the worn garments, its LODs cut the same way. A
	/// surface cut to nothing keeps one empty triangle, and a mesh with
	/// nothing left at all is noted so it can be hidden.
	/// </summary>
	private Mesh Filter(ArrayMesh source, string target, List<string> wears)
	{
		var surfaces = SurfacesOf(source);
		var perGarment = new bool[wears.Count][][];
		for (int w = 0; w < wears.Count; w++)
			perGarment[w] = BuriedBy(source, surfaces, target, wears[w]);
		var result = new ArrayMesh { ResourceName = source.ResourceName + "_worn" };
		bool anyLeft = false;

		bool Buried(int surface, int vertex)
		{
			foreach (var buried in perGarment)
				if (buried[surface][vertex]) return true;
			return false;
		}

		for (int surface = 0; surface < surfaces.Length; surface++)
		{
			var indices = surfaces[surface].Indices;
			var kept = new List<int>(indices.Length);
			for (int i = 0; i + 2 < indices.Length; i += 3)
			{
				int a = indices[i], b = indices[i + 1], c = indices[i + 2];
				if (!Buried(surface, a) || !Buried(surface, b) || !Buried(surface, c))
				{
					kept.Add(a);
					kept.Add(b);
					kept.Add(c);
				}
			}
			Godot.Collections.Dictionary lods = null;
			// An emptied surface still gets one degenerate triangle so the result keeps a surface
			// for each source surface, and the material and name indices below stay aligned with
			// the source.
			if (kept.Count == 0)
				kept.AddRange(new[] { 0, 0, 0 });
			else
			{
				anyLeft = true;
				var sourceLods = surfaces[surface].Lods;
				if (sourceLods.Count > 0)
				{
					lods = new Godot.Collections.Dictionary();
					var lodKept = new List<int>(kept.Count);
					foreach (var edge in sourceLods.Keys)
					{
						var lodIndices = sourceLods[edge].AsInt32Array();
						lodKept.Clear();
						for (int i = 0; i + 2 < lodIndices.Length; i += 3)
						{
							int a = lodIndices[i], b = lodIndices[i + 1], c = lodIndices[i + 2];
							if (!Buried(surface, a) || !Buried(surface, b) || !Buried(surface, c))
							{
								lodKept.Add(a);
								lodKept.Add(b);
								lodKept.Add(c);
							}
						}
						// The same placeholder keeps an emptied LOD level valid.
						if (lodKept.Count == 0) lodKept.AddRange(new[] { 0, 0, 0 });
						lods[edge] = lodKept.ToArray();
					}
				}
			}
			var arrays = surfaces[surface].Arrays.Duplicate();
			arrays[(int)Mesh.ArrayType.Index] = kept.ToArray();
			// Compression is stripped because the arrays are rebuilt uncompressed; only the
			// 8-bone-weight flag is carried over, so skinning still reads the right weight count.
			var format = source.SurfaceGetFormat(surface) & ~Mesh.ArrayFormat.FlagCompressAttributes;
			result.AddSurfaceFromArrays(source.SurfaceGetPrimitiveType(surface), arrays, null, lods,
				format & Mesh.ArrayFormat.FlagUse8BoneWeights);
			result.SurfaceSetMaterial(surface, source.SurfaceGetMaterial(surface));
			result.SurfaceSetName(surface, source.SurfaceGetName(surface));
		}
		// Noted by the new mesh's Rid so callers can hide the instance rather than draw degenerate
		// triangles.
		if (!anyLeft) FullyBuriedMeshes.Add(result.GetRid());
		return result;
	}

	/// <summary>Whether a vertex's quantised position, or one a step from it
	/// on any axis, is in the hidden set.</summary>
	private static bool IsHidden(HashSet<long> hidden, Vector3 position)
	{
		int x = Mathf.RoundToInt(position.X * KeyScale);
		int y = Mathf.RoundToInt(position.Y * KeyScale);
		int z = Mathf.RoundToInt(position.Z * KeyScale);
		if (hidden.Contains(Pack(x, y, z))) return true;
		// The 27 cells here include the centre again; any one match counts as buried.
		for (int dx = -1; dx <= 1; dx++)
			for (int dy = -1; dy <= 1; dy++)
				for (int dz = -1; dz <= 1; dz++)
					if (hidden.Contains(Pack(x + dx, y + dy, z + dz))) return true;
		return false;
	}

	/// <summary>Three quantised coordinates in one key, 21 bits each.</summary>
	private static long Pack(int x, int y, int z)
		=> ((x + KeyBias) << 42) | ((y + KeyBias) << 21) | (z + KeyBias);

	private static Skeleton3D FindSkeleton(Node node)
	{
		if (node is Skeleton3D skeleton) return skeleton;
		foreach (var child in node.GetChildren())
		{
			var found = FindSkeleton(child);
			if (found != null) return found;
		}
		return null;
	}

	private static MeshInstance3D FindMesh(Node node)
	{
		if (node is MeshInstance3D mesh) return mesh;
		foreach (var child in node.GetChildren())
		{
			var found = FindMesh(child);
			if (found != null) return found;
		}
		return null;
	}

	private sealed class SourceSurface
	{
		public required Godot.Collections.Array Arrays { get; init; }
		public required Vector3[] Vertices { get; init; }
		public required int[] Indices { get; init; }
		public required Godot.Collections.Dictionary Lods { get; init; }
	}
}
