using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// What a body is wearing, as a child of the rig it belongs to.
/// </summary>
/// 
/// <remarks>
/// <para> Each garment is its own mesh, skinned to the same skeleton, rather than an extra
/// surface welded onto the naked one. Body surfaces a garment covers are trimmed away. </para>
/// </remarks>
public sealed partial class Outfit : Node
{
    /// <summary>Root folder of the fitted garment models and their hide files.</summary>
    public const string ClothingFolder = "res://Assets/Clothing";

    /// <summary>Hide coordinates are stored as positions scaled by this and rounded.</summary>
    private const float KeyScale = 10000f;

    /// <summary>Offset that keeps each packed coordinate positive within its 21 bits.</summary>
    private const long KeyBias = 1048576L;

    /// <summary>The widest a pack may be scaled to, front to back.</summary>
    private const float PackMaxWidth = 0.4f;

    /// <summary>How far above the chest bone the pack's top sits when the skin has no neck bone.</summary>
    private const float PackTopAboveBoneFallback = 0.35f;

    /// <summary>Extra forward lean given to every pack on top of the back's own slope.</summary>
    private const float PackExtraLeanDegrees = 5f;

    /// <summary>
    /// Parsed <c>hides.json</c> contents per path, or <c>null</c> when no such file was shipped.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, HashSet<long>>?> HideCache = new();

    /// <summary>
    /// <see cref="Filter"/> results keyed by body, target surface, source mesh RID and the
    /// hiding garments, so two actors wearing the same combination reference one mesh.
    /// </summary>
    private static readonly Dictionary<string, Mesh> FilteredCache = new();

    /// <summary>
    /// Filtered meshes whose every triangle is hidden; the instance showing one is made invisible.
    /// </summary>
    private static readonly HashSet<Rid> FullyBuriedMeshes = new();

    /// <summary>Cloth materials keyed by (tint, grime, fabric).</summary>
    private static readonly Dictionary<(Color, float, ClothFabric), StandardMaterial3D> ClothCache = new();

    /// <summary>The slots a stranger may be dressed in, with the chance of each being worn.</summary>
    private static readonly (EquipSlot, float)[] StrangerSlots =
    [
        (EquipSlot.Torso, 0.85f),
        (EquipSlot.Legs, 0.92f),
        (EquipSlot.Socks, 0.45f),
        (EquipSlot.Feet, 0.7f),
        (EquipSlot.Chest, 0.35f),
        (EquipSlot.Hands, 0.08f),
        (EquipSlot.Head, 0.15f),
    ];

    /// <summary>
    /// Eviction resets both halves of the filtered-mesh cache. Without it a long session that
    /// wears many distinct cuts grows the map without bound; clearing only the map would
    /// leave FullyBuriedMeshes holding RIDs nothing reports for.
    /// </summary>
    private const int FilteredCacheLimit = 192;

    /// <summary>
    /// Garments frequently UV onto flesh. Those surfaces take the tint instead of a material of
    /// their own. Surfaces whose own material name starts with one of these are kept.
    /// </summary>
    private static readonly string[] OwnMaterials = ["Sole", "Trim", "Webbing", "Glow", "Suit"];

    /// <summary>The ingredients checked against the cache before building a material.</summary>
    private static readonly Dictionary<(Color, float), StandardMaterial3D> HairCache = new();

    /// <summary>Trimmed copies of each source surface, keyed by the source surface RID.</summary>
    private static readonly Dictionary<Rid, SourceSurface[]> SourceCache = new();

    /// <summary>Which vertices of each surface are buried, keyed by (source, target, garment).</summary>
    /// <remarks>
    /// Depends only on geometry, so every customer wearing the same combination reuses it.
    /// </remarks>
    private static readonly Dictionary<(Rid, string, string), bool[][]> BuriedCache = new();

    /// <summary>
    /// Garment choices for a stranger, by slot. Only items with wear art and without the
    /// "armour" tag are eligible.
    ///
    /// <para> The list is a function of <see cref="ItemDatabase.All"/>, so it is rebuilt only
    /// when that reference changes.</para>
    /// </summary>
    private static readonly Dictionary<EquipSlot, List<ItemDefinition>> _strangerChoices = new();
    private static IReadOnlyCollection<ItemDefinition>? _strangerSource;

    /// <summary>Fitted mesh and skin per garment model path, or <c>null</c> when nothing was found.</summary>
    private static readonly Dictionary<string, (Mesh Mesh, Skin? Skin)?> FittedCache = new(StringComparer.Ordinal);

    /// <summary>Paths already reported as missing, so each is logged once.</summary>
    private static readonly HashSet<string> WarnedMissing = new(StringComparer.Ordinal);

    /// <summary>
    /// Measurements for <see cref="Standoff"/>, keyed by <c>body/wear</c>. Mesh and skin data
    /// are immutable per process (see <see cref="FittedCache"/>), so the measurement is a
    /// function of its inputs alone.
    /// </summary>
    private static readonly Dictionary<string, float> StandoffCache = new(StringComparer.Ordinal);

    /// <summary>The last frame on which <see cref="_Process"/> built a filtered mesh.</summary>
    private static ulong _trimmedOnFrame = ulong.MaxValue;

    private readonly List<MeshInstance3D> _garments = new();
    private readonly List<MeshInstance3D> _headMeshes = new();
    private readonly List<Node3D> _packs = new();
    /// <summary>
    /// This holds each trimmed instance's mesh from before trimming, restored on the next Rebuild.
    /// </summary>
    private readonly Dictionary<MeshInstance3D, Mesh?> _originals = new();

    private Skeleton3D? _skeleton;
    private string _body = string.Empty;
    private string _wornKey = string.Empty;
    private List<ItemDefinition> _items = new();
    private string _hair = string.Empty;
    private string _beard = string.Empty;
    private string _brows = string.Empty;
    private Color _hairColour = HairStyles.DefaultColour;
    private float _lapStandoff = -1f;
    private bool _deferHides;
    private bool _batching;
    private bool _oneShadow;

    /// <summary>
    /// Grime is only read when meshes are built. Setting it alone does not recolour what is already
    /// worn.
    /// </summary>
    public float Grime { get; set; }

    /// <summary>
    /// Hide filters still to build, in the order they were requested. Rebuild's own filter
    /// cache is checked per request; anything not served from it is queued instead of
    /// computed in-line when hides are deferred, so no frame builds more than one.
    /// </summary>
    private readonly Queue<(MeshInstance3D Mesh, ArrayMesh Source, string Target,
        List<string> Wears, string Key)> _pendingHides = new();

    /// <summary>The garment item ids currently worn, comma-joined.</summary>
    /// <remarks>
    /// Sorted, so a wear list given in any order gives one key and a reordering is not
    /// mistaken for a change.
    /// </remarks>
    public string WornKey => _wornKey;

    /// <summary>Which body these models were built for, as the art names it.</summary>
    public string Body => _body;

    /// <summary>Packs attached as accessories, outside the naked rig.</summary>
    public IReadOnlyList<Node3D> Packs => _packs;

    /// <summary>Each garment's mesh, for a light inspection.</summary>
    public IReadOnlyList<MeshInstance3D> Garments => _garments;

    /// <summary>The hair, brow and beard meshes and headgear, so a light inspection can recolour them.</summary>
    public IReadOnlyList<MeshInstance3D> HeadMeshes => _headMeshes;

    /// <summary>
    /// How far the worn clothing stands off the front of the thighs: for each worn garment,
    /// the largest forward distance between the garment and the bare body between hip and
    /// knee, clamped to 0.15. A body that wears nothing measures 0.
    /// </summary>
    public float LapStandoff
    {
        get
        {
            // -1 means not yet measured. Rebuild resets it so the value follows what is worn.
            if (_lapStandoff < 0f)
            {
                var body = _skeleton?.GetNodeOrNull<MeshInstance3D>(_body);
                _lapStandoff = 0f;
                foreach (    var (wear, garment) in _worn)
                    _lapStandoff = Mathf.Max(_lapStandoff, Standoff(wear, body, garment));
            }
            return _lapStandoff;
        }
    }

    /// <summary>The worn garments by wear name, for <see cref="LapStandoff"/>.</summary>
    private readonly List<(string Wear, MeshInstance3D Garment)> _worn = new();

    /// <summary>
    /// The outfit attached to a model, created on first use.
    /// </summary>
    /// <remarks>
    /// Lazy, so callers need no separate bind step; returns <c>null</c> when the model has no skeleton.
    /// </remarks>
    public static Outfit? For(Node3D model)
    {
        if (model.GetNodeOrNull<Outfit>(Interned.Path("Outfit")) is { } existing)
            return existing;

        var skeleton = FindSkeleton(model);
        if (skeleton is null)
            return null;

        var outfit = new Outfit { Name = "Outfit" };
        outfit.Bind(skeleton);
        model.AddChild(outfit);
        return outfit;
    }

    /// <summary>
    /// Tears every piece of worn gear back off.
    /// </summary>
    public void Clear() => Wear([]);

    /// <summary>
    /// Dresses this body as a random stranger: garments and hair from <paramref name="draw"/>,
    /// built in one rebuild with the hide filters deferred.
    /// </summary>
    /// <remarks>
    /// Each slot is rolled independently, so across a batch of strangers every garment keeps roughly
    /// its own frequency.
    /// </remarks>
    public void DressStranger(Func<int, float> draw)
    {
        // _batching makes the Rebuild calls inside Wear and SetHair return early, so the outfit is
        // built once below. _deferHides is never cleared in this class, so later rebuilds of this
        // outfit also queue their filters.
        _batching = true;
        Wear(Stranger(draw));
        StrangerHair(draw);
        _batching = false;
        _deferHides = true;
        Rebuild(_items);
    }

    /// <summary>Any hide filters queued while we were not in the tree, so they get worked off.</summary>
    public override void _Ready() => SetProcess(_pendingHides.Count > 0);

    /// <summary>
    /// Works off queued hide filters, building at most one per frame across all outfits.
    /// Stops processing once the queue is empty.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_pendingHides.Count == 0)
        {
            SetProcess(false);
            return;
        }

        ulong frame = Engine.GetProcessFrames();
        // _trimmedOnFrame is static, so one build per frame is shared by every outfit. Cache hits
        // below do not claim the frame. The start value ulong.MaxValue matches no real frame.
        if (frame == _trimmedOnFrame)
            return;

        var (instance, source, target, wears, key) = _pendingHides.Dequeue();

        // The actor may have re-dressed by the time this comes round; the queued
        // job is then simply dropped rather than pasted onto whatever is there now.
        if (!GodotObject.IsInstanceValid(instance) || instance.Mesh != source)
            return;

        // Another outfit may have built this key since it was queued. A hit then costs nothing and
        // leaves the frame free.
        if (!FilteredCache.TryGetValue(key, out var filtered))
        {
            _trimmedOnFrame = frame;
            filtered = Trim(source, target, wears, key);
        }

        // TryAdd keeps the first, unfiltered mesh, so Rebuild restores the original rather than an
        // earlier filtered copy.
        _originals.TryAdd(instance, instance.Mesh);
        instance.Mesh = filtered;
        instance.Visible = !FullyBuriedMeshes.Contains(filtered.GetRid());
    }

    /// <summary>Builds every queued hide filter at once and stops processing.</summary>
    public void TrimNow()
    {
        while (_pendingHides.Count > 0)
        {
            var (instance, source, target, wears, key) = _pendingHides.Dequeue();
            if (!GodotObject.IsInstanceValid(instance) || instance.Mesh != source)
                continue;

            if (!FilteredCache.TryGetValue(key, out var filtered))
                filtered = Trim(source, target, wears, key);

            _originals.TryAdd(instance, instance.Mesh);
            // TrimNow ignores the per-frame budget and builds everything at once.
            instance.Mesh = filtered;
            instance.Visible = !FullyBuriedMeshes.Contains(filtered.GetRid());
        }
        SetProcess(false);
    }

    /// <summary>
    /// Builds one combination's filtered body and remembers it.
    ///
    /// <para> The <paramref name="key"/> is the full identity — body, target, the source
    /// mesh RID and the hiding garments — so one cached entry serves every customer wearing
    /// that combination. The eviction clears <see cref="FullyBuriedMeshes"/> together with
    /// the map. </para>
    /// </summary>
    private Mesh Trim(ArrayMesh source, string target, List<string> wears, string key)
    {
        // When the cache is full it is emptied entirely. The 192nd distinct key clears the cache
        // and leaves one entry. Instances already showing an evicted mesh keep it.
        if (FilteredCache.Count >= FilteredCacheLimit)
        {
            FilteredCache.Clear();
            FullyBuriedMeshes.Clear();
        }

        var filtered = Filter(source, target, wears);
        FilteredCache[key] = filtered;
        return filtered;
    }

    /// <summary>Wears exactly these garments.</summary>
    /// <paramref name="itemIds"/> may be in any order and may name ids with no database row; both are
    /// handled rather than assumed away.
    public void Wear(IEnumerable<string> itemIds)
    {
        // Only garments with wear art or packs are worn here.
        var items = itemIds
            .Where(id => id.Length > 0 && ItemDatabase.Has(id))
            .Select(ItemDatabase.Get)
            .Where(item => item.Wear.Length > 0 || IsPack(item))
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .ToList();

        string key = string.Join(",", items.Select(item => item.Id));
        // A sorted key equal to the current one means nothing changed, so no rebuild happens.
        if (key == _wornKey && _skeleton is not null)
            return;

        _wornKey = key;
        _items = items;
        Rebuild(items);
    }

    /// <summary>Dresses the head with a hair style, a brow set, a beard and a colour for all.</summary>
    public void SetHair(string hair, string beard, Color colour, string brows = "")
    {
        hair = HairStyles.SanitiseStyle(hair);
        beard = HairStyles.SanitiseBeard(beard);
        brows = HairStyles.SanitiseBrows(brows);
        if (hair == _hair && beard == _beard && brows == _brows &&
            colour.IsEqualApprox(_hairColour) && _skeleton is not null)
            return;

        _hair = hair;
        _beard = beard;
        _brows = brows;
        _hairColour = colour;
        Rebuild(_items);
    }

    /// <summary>
    /// A stranger's head, rolled independently of whatever is worn: some are bald,
    /// the rest draw a style, male bodies possibly a beard, and any colour.
    /// </summary>
    public void StrangerHair(Func<int, float> draw)
    {
        // Bald is a roll of its own; the first entry of each list is skipped. Each roll keeps
        // its own draw slot so one changing cannot shift the others.
        var styles = HairStyles.Styles;
        // Index example for a list of 5: draw 0.999 gives (int)3.996 = 3, then 1 + min(3, 3) = 4.
        // A draw of 1.0 also lands on 4. Picks therefore stay in 1..Length-1, and the list needs
        // at least two entries.
        string hair  = draw(100) < 0.12f
            ? string.Empty
            : styles[1 + Math.Min(styles.Length - 2, (int)(draw(101) * (styles.Length - 1)))].Item1;
        // The beard draws are only made when the body qualifies. Because each roll has its own
        // draw slot, skipping them shifts nothing else.
        string beard = _body.EndsWith("Male", StringComparison.Ordinal) &&
                       !_body.EndsWith("Female", StringComparison.Ordinal) &&
                       draw(102) < 0.35f
            ? HairStyles.Beards[1 + Math.Min(HairStyles.Beards.Length - 2,
                (int)(draw(103) * (HairStyles.Beards.Length - 1)))].Item1
            : string.Empty;
        // The colour is one roll across hair AND brows, so they always match.
        Color colour = HairStyles.Colours[Math.Min(HairStyles.Colours.Length - 1,
            (int)(draw(104) * HairStyles.Colours.Length))].Item2;
        // Brows are always drawn and never bald, because entry 0 is skipped.
        string brows = HairStyles.Brows[1 + Math.Min(HairStyles.Brows.Length - 2,
            (int)(draw(105) * (HairStyles.Brows.Length - 1)))].Item1;
        SetHair(hair, beard, colour, brows);
    }

    /// <summary>Which of the available garments a stranger rolls, by id, without building anything.</summary>
    /// <remarks>
    /// The roll is about which items, not about Godot.
    /// 
    /// Torso and legs are near-universal and the rest are rarer. Keeping this one-garment-per-slot
    /// is what lets the hide masks in <see cref="Filter"/> work.
    /// </remarks>
    public static List<string> Stranger(Func<int, float> draw)
    {
        var ids = new List<string>();
        for (int index = 0; index < StrangerSlots.Length; index++)
        {
            var (slot, chance) = StrangerSlots[index];
            // Slot i uses draw(2i) for whether it is worn and draw(2i+1) for which item. Legs, for
            // example, use draws 2 and 3, and the seven slots use 0 to 13, clear of hair's 100 to
            // 105.
            if (draw(index * 2) >= chance)
                continue;

            var choices = StrangerChoices(slot);
            if (choices.Count > 0)
            {
                // Math.Min keeps a draw of exactly 1.0 on the last choice.
                int pick = Math.Min(choices.Count - 1, (int)(draw(index * 2 + 1) * choices.Count));
                ids.Add(choices[pick].Id);
            }
        }
        return ids;
    }

    /// <summary>
    /// The items a stranger may wear in THIS slot, in id order so a draw by index is stable.
    /// Built once per slot per catalogue (see <see cref="_strangerChoices"/>).
    /// </summary>
    private static List<ItemDefinition> StrangerChoices(EquipSlot slot)
    {
        var all = ItemDatabase.All;
        // A catalogue object with a different reference clears every slot's cached list.
        if (!ReferenceEquals(all, _strangerSource))
        {
            _strangerSource = all;
            _strangerChoices.Clear();
        }

        if (!_strangerChoices.TryGetValue(slot, out var list))
        {
            list = all.Where(item => item.Slot == slot &&
                                     item.Wear.Length > 0 &&
                                     !item.Tags.Contains("armour"))
                       .OrderBy(item => item.Id, StringComparer.Ordinal)
                       .ToList();
            _strangerChoices[slot] = list;
        }
        return list;
    }

    /// <summary>
    /// Every garment and hair model a freshly-rolled stranger on this model's body can be
    /// dressed in — the whole per-slot rolling set, not just what one draw would pick.
    /// </summary>
    public static List<string> StrangerGarmentPaths(Node3D model)
    {
        var paths = new List<string>();
        var outfit = For(model);
        if (outfit is null)
            return paths;

        foreach (var (slot, _) in StrangerSlots)
        {
            foreach (var item in StrangerChoices(slot))
                paths.Add($"{ClothingFolder}/{item.Wear}/{outfit._body}.glb");
        }

        foreach (var list in new[] { HairStyles.Styles, HairStyles.Beards, HairStyles.Brows })
        {
            for (int index = 0; index < list.Length; index++)
            {
                string style = list[index].Item1;
                if (style.Length > 0)
                    paths.Add(HairStyles.PathFor(style, outfit._body));
            }
        }
        return paths;
    }

    /// <summary>The garment model paths these items would load on this model's body.</summary>
    public static List<string> GarmentPaths(Node3D model, IEnumerable<string> itemIds)
    {
        var outfit = For(model);
        if (outfit is null)
            return new List<string>();
        return GarmentPaths(outfit._body, itemIds);
    }

    /// <summary>The garment model paths these items would load on the named body.</summary>
    public static List<string> GarmentPaths(string body, IEnumerable<string> itemIds)
    {
        var paths = new List<string>();
        foreach (string id in itemIds)
        {
            if (id.Length == 0 || !ItemDatabase.Has(id))
                continue;

            var item = ItemDatabase.Get(id);
            if (item?.Wear is { Length: > 0 })
                paths.Add($"{ClothingFolder}/{item.Wear}/{body}.glb");
        }
        return paths;
    }

    /// <summary>Loads a garment model and its hide file into the caches ahead of use.</summary>
    public static void WarmGarment(string path)
    {
        Fitted(path);
        // The hide path is derived from the model path, for example ".../Shirt/Male.glb" becomes
        // ".../Shirt/Male.hides.json". This is the same path Hides builds.
        if (path.StartsWith(ClothingFolder, StringComparison.Ordinal) &&
            path.EndsWith(".glb", StringComparison.Ordinal))
            HidesAt(path[..^4] + ".hides.json");
    }

    /// <summary>The first mesh and its skin in the model at <paramref name="path"/>, cached per path.</summary>
    private static (Mesh Mesh, Skin? Skin)? Fitted(string path)
    {
        if (FittedCache.TryGetValue(path, out var cached))
            return cached;

        (Mesh Mesh, Skin? Skin)? fitted = null;
        if (ResourceLoader.Exists(path))
        {
            var scene = ResourceLoader.Load<PackedScene>(path);
            if (scene is not null)
            {
                var root = scene.Instantiate();
                var instance = FindMesh(root);
                if (instance?.Mesh is { } mesh)
                    fitted = (mesh, instance.Skin);
                // Only the mesh and skin resources are kept. The temporary instantiated nodes are
                // freed.
                root.Free();
            }
        }

        // A null result is cached too, so a missing model is looked up once per path.
        FittedCache[path] = fitted;
        return fitted;
    }

    /// <summary>Attaches to a skeleton; the body name is its rig's name without the "Rig" suffix.</summary>
    private void Bind(Skeleton3D skeleton)
    {
        _skeleton = skeleton;
        string rig = skeleton.GetParent()?.Name.ToString() ?? string.Empty;
        // "MaleRig" becomes body "Male". A rig name without the suffix is used as it stands.
        _body = rig.EndsWith("Rig", StringComparison.Ordinal) ? rig[..^3] : rig;
    }

    /// <summary>
    /// Throws away everything built before and builds hair, garments and packs afresh, then
    /// trims the body surfaces the garments hide.
    /// </summary>
    private void Rebuild(List<ItemDefinition> items)
    {
        if (_batching || _skeleton is null || !GodotObject.IsInstanceValid(_skeleton))
            return;

        ulong started = Time.GetTicksUsec();
        // Queued jobs from the previous dress are discarded first so none of them applies to the
        // new one.
        _pendingHides.Clear();
        ShadowStandIn.Remove(_skeleton);

        foreach (var garment in _garments)
        {
            // Removing the node before QueueFree frees its name at once. Otherwise the new
            // "Hair_"/"Garment_" node added this frame would clash with a sibling still awaiting
            // deletion and be renamed.
            garment.GetParent()?.RemoveChild(garment);
            garment.QueueFree();
        }
        _garments.Clear();
        _headMeshes.Clear();

        foreach (var pack in _packs)
        {
            pack.GetParent()?.RemoveChild(pack);
            pack.QueueFree();
        }
        _packs.Clear();

        // Originals are restored before new hides are computed, so filters always start from the
        // untrimmed mesh.
        foreach (var (instance, original) in _originals)
        {
            if (GodotObject.IsInstanceValid(instance))
            {
                instance.Mesh = original;
                instance.Visible = true;
            }
        }
        _originals.Clear();

        var body = _skeleton.GetNodeOrNull<MeshInstance3D>(_body);
        var bodySkin = body?.Skin;
        _worn.Clear();
        _lapStandoff = -1f;

        // The body's own meshes by part name ("body" for the main one), then every worn mesh by name.
        var parts = new Dictionary<string, MeshInstance3D>(StringComparer.Ordinal);
        foreach (var child in _skeleton.GetChildren())
        {
            string name = child.Name;
            if (child is MeshInstance3D mesh && name.StartsWith(_body, StringComparison.Ordinal))
            {
                // A child named "MaleEyes" on body "Male" becomes part "Eyes", and the main mesh
                // becomes "body". Hair styles and garment wear names are added to the same map
                // below, so a hide file may target another garment or hair.
                string part = name == _body ? "body" : name[_body.Length..];
                parts[part] = mesh;
                if (part == "Eyes")
                {
                    mesh.VisibilityRangeEnd = 65f;
                    mesh.VisibilityRangeEndMargin = 5f;
                }
            }
        }

        var hides = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (string style in new[] { _hair, _beard, _brows })
        {
            // Brows are drawn in a colour 18% darker than the hair.
            Color colour = style == _brows ? _hairColour.Darkened(0.18f) : _hairColour;
            if (style.Length == 0)
                continue;

            var mesh = Load(HairStyles.PathFor(style, _body), "Hair_" + style, bodySkin, HairMaterial(colour, Grime));
            if (mesh is null)
                continue;

            if (style == _brows)
            {
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                mesh.VisibilityRangeEnd = 50f;
                mesh.VisibilityRangeEndMargin = 5f;
            }
            else if (style == _beard)
            {
                mesh.VisibilityRangeEnd = 90f;
                mesh.VisibilityRangeEndMargin = 10f;
            }

            _skeleton.AddChild(mesh);
            // This is a relative path to the skeleton the mesh was just added under.
            mesh.Skeleton = new NodePath("..");
            _garments.Add(mesh);
            _headMeshes.Add(mesh);
            parts[style] = mesh;
        }

        foreach (var item in items)
        {
            if (item.Wear.Length == 0)
                continue;

            var garment = Load($"{ClothingFolder}/{item.Wear}/{_body}.glb", "Garment_" + item.Wear, bodySkin,
                Cloth(item.Tint, Grime, ClothTextures.FabricFor(item.Wear)));
            if (garment is null)
                continue;

            _skeleton.AddChild(garment);
            garment.Skeleton = new NodePath("..");
            _garments.Add(garment);
            if (item.Slot == EquipSlot.Head)
                _headMeshes.Add(garment);
            parts[item.Wear] = garment;
            _worn.Add((item.Wear, garment));

            var garmentHides = Hides(item.Wear);
            if (garmentHides is null)
                continue;

            // One garment's hide file can name several targets. Each target collects every garment
            // that hides it.
            foreach (string target in garmentHides.Keys)
            {
                if (!hides.TryGetValue(target, out var wears))
                    hides[target] = wears = new List<string>();
                wears.Add(item.Wear);
            }
        }

        // Packs come after garments because AttachPack measures the back slope from _garments.
        foreach (var item in items.Where(IsPack))
            AttachPack(item, body);

        ulong garmentsDone = Time.GetTicksUsec();
        int filteredCount = 0;
        foreach (string target in hides.Keys)
        {
            if (!parts.TryGetValue(target, out var instance) || instance.Mesh is not ArrayMesh source)
                continue;

            // The key has the form body/target/source RID/sorted wears, for example
            // "Male/body/<rid>/Pants+Shirt". Because the wears are sorted, wearing order does not
            // matter. The RID gives a different source mesh its own entry.
            string key = $"{_body}/{target}/{source.GetRid()}/" +
                         string.Join("+", hides[target].OrderBy(s => s, StringComparer.Ordinal));
            if (!FilteredCache.TryGetValue(key, out var filtered))
            {
                // When deferred, the instance keeps its unfiltered mesh until _Process or TrimNow
                // reaches the job.
                if (_deferHides)
                {
                    _pendingHides.Enqueue((instance, source, target, hides[target], key));
                    continue;
                }
                filtered = Trim(source, target, hides[target], key);
                filteredCount++;
            }

            _originals.TryAdd(instance, instance.Mesh);
            instance.Mesh = filtered;
            instance.Visible = !FullyBuriedMeshes.Contains(filtered.GetRid());
        }

        if (Zalteno.Core.World.Life.Animal.TraceSpawn)
            GD.Print($"SPAWNTRACE outfit {_body}: garments {(garmentsDone - started) / 1000d:0.0} ms ({_garments.Count}), " +
                     $"hide {(Time.GetTicksUsec() - garmentsDone) / 1000d:0.0} ms ({filteredCount} of {hides.Count} filtered, {_pendingHides.Count} queued)");

        // Outside the tree, _Ready turns processing on instead.
        if (_pendingHides.Count > 0 && IsInsideTree())
            SetProcess(true);

        if (_oneShadow)
            ApplyStandIn();
    }

    /// <summary>Lets this body cast its shadow through one stand-in, kept across rebuilds.</summary>
    public void CastOneShadow()
    {
        if (!ShadowStandIn.Enabled)
            return;

        _oneShadow = true;
        ApplyStandIn();
    }

    /// <summary>Prepares the shadow stand-in for this body without applying it.</summary>
    public void WarmOneShadow()
    {
        if (!ShadowStandIn.Enabled || _skeleton is null || !GodotObject.IsInstanceValid(_skeleton))
            return;

        var skin = _skeleton.GetNodeOrNull<MeshInstance3D>(_body)?.Skin;
        if (skin is not null)
            ShadowStandIn.Warm(_skeleton, skin);
    }

    private void ApplyStandIn()
    {
        if (_skeleton is null || !GodotObject.IsInstanceValid(_skeleton))
            return;

        var skin = _skeleton.GetNodeOrNull<MeshInstance3D>(_body)?.Skin;
        if (skin is not null)
            ShadowStandIn.Apply(_skeleton, skin);
    }

    /// <summary>A back-slot item with a model of its own is hung on the chest as a pack.</summary>
    private static bool IsPack(ItemDefinition item) =>
        item.Slot == EquipSlot.Back && item.ModelPath.Length > 0;

    /// <summary>
    /// Hangs a pack from the chest bone, scaled to the item's size, its top at the neck and
    /// leaned to follow the back of the body and whatever is worn over it.
    /// </summary>
    private void AttachPack(ItemDefinition item, MeshInstance3D? body)
    {
        if (_skeleton is null || !ResourceLoader.Exists(item.ModelPath))
            return;

        var model = ResourceLoader.Load<PackedScene>(item.ModelPath)?.Instantiate<Node3D>();
        if (model is null)
            return;

        ItemSkin.Apply(model);
        string bone = _skeleton.FindBone("UpperChest") >= 0 ? "UpperChest" : "Chest";
        int boneIndex = _skeleton.FindBone(bone);
        if (boneIndex < 0)
        {
            model.Free();
            return;
        }

        var bounds = new Aabb();
        bool any = false;
        foreach (var node in model.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
            {
                var box = instance.Transform * mesh.GetAabb();
                bounds = any ? bounds.Merge(box) : box;
                any = true;
            }
        }

        // The skin's bind pose for the bone is preferred. Without one, the inverse of the bone's
        // global rest stands in. Either way, anchor is the bone's position in mesh space.
        Transform3D? pose = body?.Skin is { } skin ? BindPose(skin, bone) : null;
        Transform3D bind = pose ?? _skeleton.GetBoneGlobalRest(boneIndex).AffineInverse();
        Vector3 anchor = bind.AffineInverse().Origin;

        // The neck bone's height overrides the fixed 0.35 above the chest bone when the skin has
        // one.
        float top = (float)(anchor.Y + PackTopAboveBoneFallback);
        if (body?.Skin is { } neckSkin && BindOrigin(neckSkin, "Neck") is { } neck)
            top = (float)neck.Y;

        // For example, WorldSize.Y 0.6 over a 0.5-tall model gives 1.2, clamped to 0.5..1.3. A
        // model 0.5 deep is then capped at 0.4 / 0.5 = 0.8.
        float scale = (float)Mathf.Clamp(item.WorldSize.Y / Mathf.Max(0.01f, bounds.Size.Y), 0.5f, 1.3f);
        scale = (float)Mathf.Min(scale, PackMaxWidth / Mathf.Max(0.01f, bounds.Size.Z));

        Vector3 centre = bounds.GetCenter();
        float height = (float)(bounds.Size.Y * scale);
        float shoulder = top;
        float middle = top - height * 0.5f;
        float bottom = top - height;
        float upperBack = (float)anchor.Z;
        float lowerBack = (float)anchor.Z;
        foreach (var instance in _garments.Prepend(body!).Where(m => m is not null && m.Mesh is not null))
        {
            // The unfiltered mesh is preferred so trimmed-away triangles still count toward the
            // back's shape.
            var geometry = _originals.TryGetValue(instance, out var original) ? original : instance.Mesh;
            upperBack = Mathf.Min(upperBack, Rearmost(geometry!, (float)anchor.X, shoulder, middle));
            lowerBack = Mathf.Min(lowerBack, Rearmost(geometry!, (float)anchor.X, middle, bottom));
        }

        // For example, upperBack -0.15, lowerBack -0.10 and height 0.5 give atan2(0.05, 0.25) ≈
        // 11.3°, plus 5° for 16.3°. When no vertex falls in a band, both stay at anchor.Z and the
        // lean is only the extra 5°.
        float lean = Mathf.Clamp(Mathf.Atan2(lowerBack - upperBack, height * 0.5f), 0f, Mathf.DegToRad(25f)) +
                     Mathf.DegToRad(PackExtraLeanDegrees);
        var basis = new Basis(Vector3.Right, -lean) *
                    new Basis(Vector3.Up, Mathf.Pi / 2f).Scaled(Vector3.One * scale);
        var hang = new Vector3(anchor.X, shoulder, upperBack);
        // This is the model's top edge at its lowest X and centre depth after rotation and scale.
        // The translation moves that point onto the hang point.
        var strapPoint = basis * new Vector3(bounds.Position.X, bounds.End.Y, centre.Z);
        var placement = new Transform3D(basis, hang - strapPoint);

        var attachment = new BoneAttachment3D { Name = "Pack_" + item.Id, BoneName = bone };
        _skeleton.AddChild(attachment);
        model.Name = "Model";
        // The placement is built in mesh (bind) space, and the bind transform converts it into the
        // bone's local space for the BoneAttachment3D.
        model.Transform = bind * placement;
        attachment.AddChild(model);
        _packs.Add(attachment);
    }

    /// <summary>The skin's bind pose for a bone, matched by name or by skeleton index.</summary>
    private Transform3D? BindPose(Skin skin, string bone)
    {
        int index = _skeleton?.FindBone(bone) ?? -1;
        for (int bind = 0; bind < skin.GetBindCount(); bind++)
        {
            // A bind matches by name, or by skeleton index when the bone exists on the skeleton.
            // The first match wins.
            if (skin.GetBindName(bind) == (StringName)bone || index >= 0 && skin.GetBindBone(bind) == index)
                return skin.GetBindPose(bind);
        }
        return null;
    }

    /// <summary>The smallest Z of any vertex between the two heights near <paramref name="x"/>.</summary>
    private static float Rearmost(Mesh mesh, float x, float top, float bottom)
    {
        float rearmost = float.MaxValue;
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Vector3[] vertices = mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            if (vertices is null)
                continue;

            foreach (var vertex in vertices)
            {
                // This window is wider than Foremost's 0.045 because it samples a whole back band
                // rather than one thigh line.
                if (vertex.Y <= top && vertex.Y >= bottom && Mathf.Abs(vertex.X - x) < 0.12f)
                    rearmost = (float)Mathf.Min(rearmost, vertex.Z);
            }
        }
        return rearmost;
    }

    /// <summary>
    /// How far one garment stands in front of the bare thighs, measured down the middle of
    /// each thigh between hip and knee; cached per body and garment.
    /// </summary>
    private float Standoff(string wear, MeshInstance3D? body, MeshInstance3D garment)
    {
        // The result is cached statically per body and wear, so it is measured once per process
        // for each pair.
        string key = _body + "/" + wear;
        if (StandoffCache.TryGetValue(key, out float cached))
            return cached;

        Mesh? bodyMesh = body is null ? null : _originals.TryGetValue(body, out var original) ? original : body.Mesh;
        float standoff = 0f;
        if (bodyMesh is not null && body?.Skin is { } skin && garment.Mesh is { } cloth)
        {
            foreach (string side in new[] { "Left", "Right" })
            {
                if (BindOrigin(skin, side + "UpperLeg") is not { } hip ||
                    BindOrigin(skin, side + "LowerLeg") is not { } knee)
                    continue;

                // The band runs from 30% to 75% of the way from hip to knee. For example, hip.Y
                // 0.9 and knee.Y 0.5 give a band from 0.78 down to 0.6.
                float top = (float)Mathf.Lerp(hip.Y, knee.Y, 0.3f);
                float bottom = (float)Mathf.Lerp(hip.Y, knee.Y, 0.75f);
                float x = (float)Mathf.Lerp(hip.X, knee.X, 0.5f);
                float bare = Foremost(bodyMesh, x, top, bottom);
                float dressed = Foremost(cloth, x, top, bottom);
                // float.MinValue means no vertex fell in the band, and that side is skipped.
                if (bare > float.MinValue && dressed > float.MinValue)
                    standoff = Mathf.Max(standoff, dressed - bare);
            }
        }

        // A garment measured behind the skin counts as 0, and anything beyond 0.15 is capped.
        standoff = Mathf.Clamp(standoff, 0f, 0.15f);
        StandoffCache[key] = standoff;
        return standoff;
    }

    /// <summary>Where a bone sits in bind space, matched by name or by skeleton index.</summary>
    private Vector3? BindOrigin(Skin skin, string bone)
    {
        // The inverse of a bind pose gives the bone's rest position in mesh space.
        int index = _skeleton?.FindBone(bone) ?? -1;
        for (int bind = 0; bind < skin.GetBindCount(); bind++)
        {
            if (skin.GetBindName(bind) == (StringName)bone || index >= 0 && skin.GetBindBone(bind) == index)
                return skin.GetBindPose(bind).AffineInverse().Origin;
        }
        return null;
    }

    /// <summary>The largest Z of any vertex between the two heights near <paramref name="x"/>.</summary>
    private static float Foremost(Mesh mesh, float x, float top, float bottom)
    {
        float foremost = float.MinValue;
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Vector3[] vertices = mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            if (vertices is null)
                continue;

            foreach (var vertex in vertices)
            {
                if (vertex.Y <= top && vertex.Y >= bottom && Mathf.Abs(vertex.X - x) < 0.045f)
                    foremost = (float)Mathf.Max(foremost, vertex.Z);
            }
        }
        return foremost;
    }

    /// <summary>
    /// A mesh instance for the fitted model at <paramref name="path"/>, skinned with the body's
    /// skin when the bind counts agree, or <c>null</c> when nothing is fitted there.
    /// </summary>
    private MeshInstance3D? Load(string path, string name, Skin? bodySkin, Material tint)
    {
        if (Fitted(path) is not { } fitted)
        {
            if (WarnedMissing.Add(path))
                GD.PrintErr("[outfit] nothing fitted for " + _body + " at " + path);
            return null;
        }

        var instance = new MeshInstance3D { Name = name, Mesh = fitted.Mesh };
        // The body's skin is shared only when bind counts agree, so bind indices map onto the same
        // bones. Otherwise the garment keeps its own skin.
        instance.Skin = bodySkin is not null && fitted.Skin is not null &&
                        bodySkin.GetBindCount() == fitted.Skin.GetBindCount()
            ? bodySkin
            : fitted.Skin;
        instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        Colour(instance, tint);
        return instance;
    }

    /// <summary>Overrides every surface with the tint, except those that keep their own material.</summary>
    internal static void Colour(MeshInstance3D garment, Material tint)
    {
        var mesh = garment.Mesh;
        if (mesh is null)
            return;

        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var material = mesh.SurfaceGetMaterial(surface);
            // Surfaces without a material, or whose material name lacks a kept prefix, take the
            // tint.
            if (material is null || !KeepsOwnMaterial(material.ResourceName))
                garment.SetSurfaceOverrideMaterial(surface, tint);
        }
    }

    private static bool KeepsOwnMaterial(string name)
    {
        foreach (string prefix in OwnMaterials)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>A shared hair material per (colour, grime), grime snapped to 0.05.</summary>
    private static StandardMaterial3D HairMaterial(Color colour, float grime)
    {
        // Snapping limits grime to 21 levels per colour. For example, 0.33 becomes 0.35. Colours
        // are keyed exactly, so every distinct colour gets its own material.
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

    internal static StandardMaterial3D Cloth(Color tint, float grime) =>
        Cloth(tint, grime, ClothFabric.PlainWeave);

    /// <summary>A shared cloth material per (tint, grime, fabric), grime snapped to 0.05.</summary>
    internal static StandardMaterial3D Cloth(Color tint, float grime, ClothFabric fabric)
    {
        grime = Mathf.Clamp(Mathf.Snapped(grime, 0.05f), 0f, 1f);
        if (!ClothCache.TryGetValue((tint, grime, fabric), out var material))
        {
            var dirt = new Color(0.24f, 0.21f, 0.17f);
            var albedo = tint.Lerp(dirt, grime * 0.55f).Darkened(grime * 0.25f);
            material = new StandardMaterial3D
            {
                AlbedoColor = albedo,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            ClothTextures.ApplyTo(material, fabric, grime);
            ClothCache[(tint, grime, fabric)] = material;
        }
        return material;
    }

    private Dictionary<string, HashSet<long>>? Hides(string garment) =>
        HidesAt($"{ClothingFolder}/{garment}/{_body}.hides.json");

    /// <summary>Whether the hide file at <paramref name="path"/> has been read yet.</summary>
    internal static bool HidesRead(string path) => HideCache.ContainsKey(path);

    /// <summary>
    /// The hidden vertex positions per target surface in a hide file, or <c>null</c> when the
    /// file is missing or has no "hides" dictionary.
    /// </summary>
    private static Dictionary<string, HashSet<long>>? HidesAt(string path)
    {
        if (HideCache.TryGetValue(path, out var cached))
            return cached;

        Dictionary<string, HashSet<long>>? hides = null;
        using (var file = FileAccess.Open(path, FileAccess.ModeFlags.Read))
        {
            if (file is not null)
            {
                var json = Json.ParseString(file.GetAsText()).AsGodotDictionary();
                if (json is not null && json.TryGetValue("hides", out var entry) &&
                    entry.VariantType == Variant.Type.Dictionary)
                {
                    hides = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
                    var targets = entry.AsGodotDictionary();
                    foreach (var target in targets.Keys)
                    {
                        // Coordinates come in x, y, z triples already scaled by KeyScale. One or
                        // two trailing values are ignored.
                        int[] coords = targets[target].AsInt32Array();
                        var set = new HashSet<long>(coords.Length / 3);
                        for (int index = 0; index + 2 < coords.Length; index += 3)
                            set.Add(Pack(coords[index], coords[index + 1], coords[index + 2]));
                        hides[target.AsString()] = set;
                    }
                }
            }
        }

        // A missing file is cached as null, so it is read once.
        HideCache[path] = hides;
        return hides;
    }

    /// <summary>Each surface's arrays, vertices, triangle indices and LODs, cached per mesh.</summary>
    private static SourceSurface[] SurfacesOf(ArrayMesh source)
    {
        Rid rid = source.GetRid();
        if (SourceCache.TryGetValue(rid, out var cached))
            return cached;

        var surfaces = new SourceSurface[source.GetSurfaceCount()];
        for (int surface = 0; surface < surfaces.Length; surface++)
        {
            var arrays = source.SurfaceGetArrays(surface);
            Vector3[] vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            int[] indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // A non-indexed surface gets identity indices so the triangle loop works. Its filtered
            // copy becomes indexed.
            if (indices.Length == 0)
                indices = Enumerable.Range(0, vertices.Length).ToArray();

            surfaces[surface] = new SourceSurface
            {
                Arrays = arrays,
                Vertices = vertices,
                Indices = indices,
                Lods = ExtractLods(source, surface, vertices.Length),
            };
        }

        SourceCache[rid] = surfaces;
        return surfaces;
    }

    /// <summary>
    /// A surface's LOD index lists keyed by edge length, read back from the rendering server
    /// and widened to ints.
    /// </summary>
    public static Godot.Collections.Dictionary ExtractLods(ArrayMesh mesh, int surface, int vertexCount = -1)
    {
        var lods = new Godot.Collections.Dictionary();
        if (!RenderingServer.MeshGetSurface(mesh.GetRid(), surface).TryGetValue("lods", out var raw) ||
            raw.VariantType != Variant.Type.Array)
            return lods;

        if (vertexCount < 0)
            vertexCount = mesh.SurfaceGetArrayLen(surface);
        // This assumes index data is 16-bit for surfaces of up to 65536 vertices and 32-bit above.
        // A 12-byte buffer therefore reads as six 16-bit indices, or as three 32-bit ones.
        bool sixteenBit = vertexCount <= 65536;

        foreach (var entry in raw.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
                continue;

            var lod = entry.AsGodotDictionary();
            if (!lod.TryGetValue("edge_length", out var edge) || !lod.TryGetValue("index_data", out var data))
                continue;

            byte[] bytes = data.AsByteArray();
            if (bytes.Length == 0)
                continue;

            int[] indices;
            if (sixteenBit)
            {
                indices = new int[bytes.Length / 2];
                for (int index = 0; index < indices.Length; index++)
                    indices[index] = BitConverter.ToUInt16(bytes, index * 2);
            }
            else
            {
                indices = new int[bytes.Length / 4];
                Buffer.BlockCopy(bytes, 0, indices, 0, indices.Length * 4);
            }
            lods[edge] = indices;
        }
        return lods;
    }

    /// <summary>Which vertices of each surface one garment hides on the target.</summary>
    private bool[][] BuriedBy(ArrayMesh source, SourceSurface[] surfaces, string target, string wear)
    {
        // Masks are cached per single garment, so a new combination of already-seen garments only
        // combines existing masks.
        var key = (source.GetRid(), target, wear);
        if (BuriedCache.TryGetValue(key, out var buried))
            return buried;

        var hides = Hides(wear);
        HashSet<long>? hidden = hides is not null && hides.TryGetValue(target, out var set) ? set : null;

        buried = new bool[surfaces.Length][];
        for (int surface = 0; surface < surfaces.Length; surface++)
        {
            Vector3[] vertices = surfaces[surface].Vertices;
            var flags = new bool[vertices.Length];
            // With no hide set for this target, every vertex stays unburied.
            if (hidden is not null)
            {
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                    flags[vertex] = IsHidden(hidden, vertices[vertex]);
            }
            buried[surface] = flags;
        }

        BuriedCache[key] = buried;
        return buried;
    }

    /// <summary>
    /// A copy of the source mesh without the triangles whose three vertices are all hidden by
    /// one or other of the garments. A surface with nothing left keeps one degenerate triangle.
    /// </summary>
    private Mesh Filter(ArrayMesh source, string target, List<string> wears)
    {
        var surfaces = SurfacesOf(source);
        // The masks are indexed as [garment][surface][vertex].
        var perGarment = new bool[wears.Count][][];
        for (int index = 0; index < wears.Count; index++)
            perGarment[index] = BuriedBy(source, surfaces, target, wears[index]);

        var filtered = new ArrayMesh { ResourceName = source.ResourceName + "_worn" };
        bool anyLeft = false;

        for (int surface = 0; surface < surfaces.Length; surface++)
        {
            bool Buried(int vertex)
            {
                foreach (var garment in perGarment)
                {
                    if (garment[surface][vertex])
                        return true;
                }
                return false;
            }

            int[] indices = surfaces[surface].Indices;
            var kept = new List<int>(indices.Length);
            // A trailing partial triangle is ignored.
            for (int index = 0; index + 2 < indices.Length; index += 3)
            {
                int a = indices[index];
                int b = indices[index + 1];
                int c = indices[index + 2];
                // A triangle is dropped only when all three corners are buried. Each corner may be
                // buried by a different garment, so a shirt and trousers can together remove a
                // triangle that neither removes alone.
                if (!Buried(a) || !Buried(b) || !Buried(c))
                {
                    kept.Add(a);
                    kept.Add(b);
                    kept.Add(c);
                }
            }

            Godot.Collections.Dictionary? lods = null;
            if (kept.Count == 0)
            {
                // An empty surface keeps one degenerate triangle so the filtered mesh has the same
                // surfaces in the same order as the source. Per-surface materials and overrides
                // then still line up by index.
                kept.AddRange([0, 0, 0]);
            }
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
                        int[] lodIndices = sourceLods[edge].AsInt32Array();
                        lodKept.Clear();
                        for (int index = 0; index + 2 < lodIndices.Length; index += 3)
                        {
                            int a = lodIndices[index];
                            int b = lodIndices[index + 1];
                            int c = lodIndices[index + 2];
                            if (!Buried(a) || !Buried(b) || !Buried(c))
                            {
                                lodKept.Add(a);
                                lodKept.Add(b);
                                lodKept.Add(c);
                            }
                        }
                        // A LOD is kept only if something survives and it is still coarser than
                        // the trimmed base list. Otherwise the renderer falls back to the base
                        // indices.
                        if (lodKept.Count != 0 && lodKept.Count < kept.Count)
                            lods[edge] = lodKept.ToArray();
                    }
                    if (lods.Count == 0)
                        lods = null;
                }
            }

            // The copy keeps the cached source arrays intact. Only the index slot is replaced.
            var arrays = surfaces[surface].Arrays.Duplicate();
            arrays[(int)Mesh.ArrayType.Index] = kept.ToArray();
            // The arrays read back are handled uncompressed. Only the 8-bone-weight flag is passed
            // on, so vertices that carry eight weights keep that layout.
            var format = source.SurfaceGetFormat(surface) & ~Mesh.ArrayFormat.FlagCompressAttributes;
            filtered.AddSurfaceFromArrays(source.SurfaceGetPrimitiveType(surface), arrays, null, lods,
                format & Mesh.ArrayFormat.FlagUse8BoneWeights);
            filtered.SurfaceSetMaterial(surface, source.SurfaceGetMaterial(surface));
            filtered.SurfaceSetName(surface, source.SurfaceGetName(surface));
        }

        // Every surface came out empty, so the instance showing this mesh is hidden rather than
        // drawing degenerate triangles.
        if (!anyLeft)
            FullyBuriedMeshes.Add(filtered.GetRid());
        return filtered;
    }

    /// <summary>Whether a position, or any of its neighbours one step away in the grid, is hidden.</summary>
    private static bool IsHidden(HashSet<long> hidden, Vector3 position)
    {
        // Positions are rounded to 0.0001 units. The 3×3×3 neighbour search lets a vertex match
        // when it rounds one step away from the stored coordinate on any axis.
        int x = Mathf.RoundToInt(position.X * KeyScale);
        int y = Mathf.RoundToInt(position.Y * KeyScale);
        int z = Mathf.RoundToInt(position.Z * KeyScale);
        if (hidden.Contains(Pack(x, y, z)))
            return true;

        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (hidden.Contains(Pack(x + dx, y + dy, z + dz)))
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Each coordinate gets 21 bits after adding the bias of 2^20, so scaled values from -1048576
    /// to 1048575 pack without overlap. At KeyScale 10000 that is about ±104.86 units. For example,
    /// x = 1.2345 scales to 12345 and packs as 1060921 in the top field.
    /// </summary>
    private static long Pack(int x, int y, int z) =>
        ((x + KeyBias) << 42) | ((y + KeyBias) << 21) | (z + KeyBias);

    private static Skeleton3D? FindSkeleton(Node node)
    {
        // The search is depth-first, and the first skeleton found is the one bound.
        if (node is Skeleton3D skeleton)
            return skeleton;

        foreach (var child in node.GetChildren())
        {
            var found = FindSkeleton(child);
            if (found is not null)
                return found;
        }
        return null;
    }

    private static MeshInstance3D? FindMesh(Node node)
    {
        // Only the first mesh found depth-first is used, so any further meshes in the model are
        // ignored.
        if (node is MeshInstance3D mesh)
            return mesh;

        foreach (var child in node.GetChildren())
        {
            var found = FindMesh(child);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>One source surface as read once for filtering.</summary>
    private sealed class SourceSurface
    {
        public required Godot.Collections.Array Arrays { get; init; }
        public required Vector3[] Vertices { get; init; }
        public required int[] Indices { get; init; }
        public required Godot.Collections.Dictionary Lods { get; init; }
    }
}
