/*
 * Keeps build pieces grouped into square chunks on the XZ plane. Each chunk has a root node, a
 * solid body that always receives the piece, and, outside headless runs, one MultiMesh batch per
 * (item id, mesh part) holding one instance slot per piece. Pieces arrive one at a time through
 * AddPiece or in bulk through StreamInChunk, which fills slots directly and uploads each touched
 * batch once. Health, exposure and paint updates find the piece's chunk through a global
 * piece-to-chunk index and then rewrite only that piece's slot in each part batch. Meshes per item
 * are cooked once and cached, and a chunk is freed when its last piece is removed.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// Renders build pieces with one pooled MultiMesh per (item id × mesh part) per chunk instead
/// of one MeshInstance3D per piece. Each batch stores transform, color and custom data per slot
/// and rewrites the MultiMesh buffer on change.
public sealed partial class BuildChunkRenderer : Node3D
{
    public const string NodeName = "BuildChunks";

    /// <summary>
    /// Edge length of a chunk in world units on both X and Z.
    /// </summary>
    public const float ChunkSize = 32f;

    const int InitialBatchCapacity = 16;
    /// <summary>
    /// Half-extent of the box added around each instance origin when growing a batch's culling
    /// bounds.
    /// </summary>
    const float BatchAabbPadding = 4.5f;
    /// <summary>
    /// A mesh node with exactly this name inside a model is treated as a pane: no shadow, no GI,
    /// and left out of ghost previews.
    /// </summary>
    const string GlassPartName = "Glass";

    readonly Dictionary<Vector2I, Chunk> _chunks = new();
    /// <summary>
    /// Global index from piece id to its chunk key; a piece is treated as present only while it has
    /// an entry here.
    /// </summary>
    readonly Dictionary<int, Vector2I> _chunkOfPiece = new();
    /// <summary>
    /// Keyed by item id and also stores null for items that yield no parts, so those are not cooked
    /// again.
    /// </summary>
    readonly Dictionary<string, PieceArt?> _artCache = new();
    /// <summary>
    /// One fallback material per tint colour, shared by every item with that tint.
    /// </summary>
    readonly Dictionary<Color, StandardMaterial3D> _fallbackMaterials = new();

    public int ActiveChunkCount => _chunks.Count;
    public int ActivePieceCount => _chunkOfPiece.Count;
    /// <summary>
    /// Sums the batches of every active chunk, so it is zero in headless runs where no batches are
    /// made.
    /// </summary>
    public int ActiveBatchCount {
        get {
            var n = 0;
            foreach (Chunk c in _chunks.Values) n += c.Batches.Count;
            return n;
        }
    }

    /// <summary>
    /// Floors each axis, so negative positions land in negative chunks: position (-1, y, 40) gives
    /// (-1, 1).
    /// </summary>
    public static Vector2I ChunkOf(Vector3 position)
        => new(Mathf.FloorToInt(position.X / ChunkSize), Mathf.FloorToInt(position.Z / ChunkSize));

    /// <summary>
    /// Returns the chunk centre, not its corner: chunk (-1, 1) gives (-16, 0, 48), and pieces are
    /// stored relative to this point.
    /// </summary>
    public static Vector3 ChunkOrigin(Vector2I chunk)
        => new((chunk.X + 0.5f) * ChunkSize, 0f, (chunk.Y + 0.5f) * ChunkSize);

    public bool HasChunk(Vector2I key) => _chunks.ContainsKey(key);

    public bool HasPiece(int pieceId) => _chunkOfPiece.ContainsKey(pieceId);

    public IEnumerable<Vector2I> ActiveChunks => _chunks.Keys;

    /// Streams a batch of related pieces (a regional fragment) into one chunk key with a single
    /// multimesh upload per (item, part) bucket — the O(n) rebuild path. Entries already present
    /// are skipped; every entry is placed into the chunk `key`.
    public void StreamInChunk(Vector2I key, IReadOnlyList<(int PieceId, BuildRecord Record, float Exposure)> entries)
    {
        // Returning early avoids creating an empty chunk node.
        if (entries.Count == 0) return;
        Chunk chunk = EnsureChunk(key);
        bool live = !LaunchOptions.Headless;
        // Collects every batch that gained slots so each one is uploaded once after the loop,
        // instead of once per piece.
        var bulked = live ? new HashSet<Batch>() : null;
        for (int i = 0; i < entries.Count; i++)
        {
            (int pieceId, BuildRecord record, float exposure) = entries[i];
            // Pieces already indexed anywhere are skipped, even if they sit in a different chunk.
            if (_chunkOfPiece.ContainsKey(pieceId)) continue;
            if (!ItemDatabase.Has(record.ItemId)) continue;

            ItemDefinition item = ItemDatabase.Get(record.ItemId);
            // The local pose is taken against this chunk's origin even if the record's position
            // falls in another chunk.
            Transform3D localAt = LocalTransform(chunk.Origin, record.Position, record.Yaw);
            // The body receives the piece before the headless check, so headless runs still keep
            // the solid side of every piece.
            chunk.Body.AddPiece(pieceId, item, localAt);
            chunk.ItemOfPiece[pieceId] = record.ItemId;
            chunk.ExposureOfPiece[pieceId] = exposure;
            float healthRatio = HealthRatio(record.Health, item.Durability);
            chunk.HealthRatioOfPiece[pieceId] = healthRatio;
            _chunkOfPiece[pieceId] = key;

            if (live)
            {
                Color color = InstanceColor(healthRatio, exposure);
                Color custom = PaintSurface.ShaderData(record.Paint, item, record.Yaw);
                PieceArt? art = ArtOf(item);
                if (art is not null)
                {
                    for (int p = 0; p < art.Parts.Count; p++)
                    {
                        (Mesh part, Transform3D xf, bool pane) = art.Parts[p];
                        Batch batch = EnsureBatch(chunk, record.ItemId, p, part, pane);
                        // Slots are appended directly without the bounds growth or buffer writes
                        // that Batch.Add does; UploadBulk does both for all slots afterwards.
                        int slot = batch.Slots.Count;
                        batch.Slots.Add((pieceId, localAt * xf, color, custom));
                        batch.SlotOf[pieceId] = slot;
                        bulked!.Add(batch);
                    }
                }
                AddWindowLightIfNeeded(chunk, pieceId, item, localAt);
            }
        }
        if (bulked is not null)
        {
            // Each touched batch rebuilds its bounds and its whole buffer, including slots it held
            // before this call.
            foreach (Batch b in bulked) b.UploadBulk();
        }
    }

    public void AddPiece(int pieceId, BuildRecord record, float exposure)
    {
        // A repeated id is ignored, so adding twice does not duplicate instances.
        if (_chunkOfPiece.ContainsKey(pieceId)) return;
        if (!ItemDatabase.Has(record.ItemId)) return;

        // The chunk comes from the piece's own position, unlike StreamInChunk where the caller
        // picks it.
        Vector2I key = ChunkOf(record.Position);
        Chunk chunk = EnsureChunk(key);

        ItemDefinition item = ItemDatabase.Get(record.ItemId);
        Transform3D localAt = LocalTransform(chunk.Origin, record.Position, record.Yaw);
        chunk.Body.AddPiece(pieceId, item, localAt);
        chunk.ItemOfPiece[pieceId] = record.ItemId;
        chunk.ExposureOfPiece[pieceId] = exposure;
        float healthRatio = HealthRatio(record.Health, item.Durability);
        chunk.HealthRatioOfPiece[pieceId] = healthRatio;
        _chunkOfPiece[pieceId] = key;

        // Headless runs stop here, after the body and bookkeeping are filled but before any batch
        // or window light is made.
        if (LaunchOptions.Headless) return;

        Color color = InstanceColor(healthRatio, exposure);
        Color custom = PaintSurface.ShaderData(record.Paint, item, record.Yaw);
        PieceArt? art = ArtOf(item);
        if (art is not null)
        {
            for (int p = 0; p < art.Parts.Count; p++)
            {
                (Mesh mesh, Transform3D xf, bool pane) = art.Parts[p];
                Batch batch = EnsureBatch(chunk, record.ItemId, p, mesh, pane);
                // Batch.Add writes a single slot in place when capacity allows and otherwise
                // reallocates the buffer.
                batch.Add(pieceId, localAt * xf, color, custom);
            }
        }
        AddWindowLightIfNeeded(chunk, pieceId, item, localAt);
    }

    public bool RemovePiece(int pieceId, Vector3 worldPos)
    {
        // Removing the index entry first makes a second call for the same id return false.
        if (!_chunkOfPiece.Remove(pieceId, out Vector2I key)) return false;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return false;

        chunk.Body.RemovePiece(pieceId);
        chunk.ExposureOfPiece.Remove(pieceId);
        chunk.HealthRatioOfPiece.Remove(pieceId);
        // The window anchor is freed only if the node is still valid, since it may already have
        // gone with the chunk root.
        if (chunk.WindowAnchors.Remove(pieceId, out Node3D? anchor) && GodotObject.IsInstanceValid(anchor))
            anchor.QueueFree();

        if (chunk.ItemOfPiece.Remove(pieceId, out string? itemId) && !LaunchOptions.Headless
            && ItemDatabase.Has(itemId))
        {
            // Part indices come from the cached art, which matches the batch keys EnsureBatch used
            // when the piece was added.
            PieceArt? art = ArtOf(ItemDatabase.Get(itemId));
            if (art is not null)
            {
                for (int p = 0; p < art.Parts.Count; p++)
                {
                    if (chunk.Batches.TryGetValue((itemId, p), out Batch? batch)) batch.Remove(pieceId);
                }
            }
        }
        // The chunk whose last piece left is freed right away, which also drops its batches and
        // body.
        if (chunk.ItemOfPiece.Count == 0) EvictChunk(key);
        return true;
    }

    public void UpdateHealth(int pieceId, float health, float maxHealth)
    {
        if (LaunchOptions.Headless) return;
        if (!_chunkOfPiece.TryGetValue(pieceId, out Vector2I key)) return;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return;
        // The item id is needed because batches are keyed by (item id, part index).
        if (!chunk.ItemOfPiece.TryGetValue(pieceId, out string? itemId)) return;

        float ratio = HealthRatio(health, maxHealth);
        chunk.HealthRatioOfPiece[pieceId] = ratio;
        // A missing exposure counts as fully exposed (1) when rebuilding the colour.
        float exposure = chunk.ExposureOfPiece.GetValueOrDefault(pieceId, 1f);
        ApplyPieceColor(chunk, pieceId, itemId, InstanceColor(ratio, exposure));
    }

    public void UpdatePaint(int pieceId, BuildRecord record)
    {
        if (LaunchOptions.Headless) return;
        if (!_chunkOfPiece.TryGetValue(pieceId, out Vector2I key)) return;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return;
        if (!chunk.ItemOfPiece.TryGetValue(pieceId, out string? itemId)) return;
        if (!ItemDatabase.Has(itemId)) return;

        PieceArt? art = ArtOf(ItemDatabase.Get(itemId));
        if (art is null) return;
        // Every part batch of the piece gets the same custom data, so all its parts show the same
        // paint.
        Color custom = PaintSurface.ShaderData(record.Paint, ItemDatabase.Get(itemId), record.Yaw);
        for (int p = 0; p < art.Parts.Count; p++)
        {
            if (chunk.Batches.TryGetValue((itemId, p), out Batch? batch)) batch.SetCustom(pieceId, custom);
        }
    }

    /// The paint custom-data word a piece currently renders with, found by searching its
    /// batch slots. False when the piece has no live batch (headless, or an unknown id).
    public bool TryGetPaintData(int pieceId, out Color paint)
    {
        paint = default;
        if (!_chunkOfPiece.TryGetValue(pieceId, out Vector2I key)) return false;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return false;
        // Any batch holding the piece will do, since paint is written to all of a piece's part
        // batches alike.
        foreach (Batch batch in chunk.Batches.Values)
        {
            if (batch.SlotOf.TryGetValue(pieceId, out int slot))
            {
                paint = batch.Slots[slot].Custom;
                return true;
            }
        }
        return false;
    }

    public void UpdateExposure(int pieceId, float exposure)
    {
        // Clamping first makes the change check below compare values in the 0..1 range the colour
        // alpha uses.
        exposure = Mathf.Clamp(exposure, 0f, 1f);
        if (LaunchOptions.Headless) return;
        if (!_chunkOfPiece.TryGetValue(pieceId, out Vector2I key)) return;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return;
        if (!chunk.ItemOfPiece.TryGetValue(pieceId, out string? itemId)) return;
        // Changes of 0.01 or less are skipped, so small exposure jitter does not rewrite the
        // colour buffer.
        if (chunk.ExposureOfPiece.TryGetValue(pieceId, out float prev) && Mathf.Abs(prev - exposure) <= 0.01f) return;

        chunk.ExposureOfPiece[pieceId] = exposure;
        // A missing health ratio counts as full health (1).
        float ratio = chunk.HealthRatioOfPiece.GetValueOrDefault(pieceId, 1f);
        ApplyPieceColor(chunk, pieceId, itemId, InstanceColor(ratio, exposure));
    }

    public void PredictDown(int pieceId)
    {
        if (!_chunkOfPiece.TryGetValue(pieceId, out Vector2I key)) return;
        if (!_chunks.TryGetValue(key, out Chunk? chunk)) return;
        // Only the body is told; batch slots and bookkeeping stay as they are.
        chunk.Body.PredictDown(pieceId);
    }

    /// Mesh instances for a single BuildRecord (ghost preview). Returns false when no live parts
    /// can be cooked, in which case into is cleared.
    public bool TryGetPieceMeshes(BuildRecord record, List<(Mesh Mesh, Transform3D At)> into)
    {
        if (!ItemDatabase.Has(record.ItemId)) { into.Clear(); return false; }
        ItemDefinition item = ItemDatabase.Get(record.ItemId);
        // Builds the world pose the same way LocalTransform does, but without subtracting a chunk
        // origin.
        var pieceWorld = new Transform3D(new Basis(Vector3.Up, record.Yaw), record.Position);
        return TryGetPieceMeshes(item, pieceWorld, into);
    }

    public bool TryGetPieceMeshes(ItemDefinition item, Transform3D pieceWorld, List<(Mesh Mesh, Transform3D At)> into)
    {
        into.Clear();
        PieceArt? art = ArtOf(item);
        if (art is null) return false;
        foreach ((Mesh mesh, Transform3D xf, bool pane) in art.Parts)
        {
            // Pane parts are left out, so an item made only of panes returns false with an empty
            // list.
            if (pane) continue;
            into.Add((mesh, pieceWorld * xf));
        }
        return into.Count > 0;
    }

    public void EvictChunk(Vector2I key)
    {
        if (!_chunks.Remove(key, out Chunk? chunk)) return;
        // Every piece of the chunk loses its index entry, so later updates and removals for them
        // are ignored.
        foreach (int piece in chunk.ItemOfPiece.Keys) _chunkOfPiece.Remove(piece);
        // Freeing the root also frees the body, every batch node and every window anchor under it.
        if (GodotObject.IsInstanceValid(chunk.Root)) chunk.Root.QueueFree();
    }

    void ApplyPieceColor(Chunk chunk, int pieceId, string itemId, Color color)
    {
        if (!ItemDatabase.Has(itemId)) return;
        PieceArt? art = ArtOf(ItemDatabase.Get(itemId));
        if (art is null) return;
        for (int p = 0; p < art.Parts.Count; p++)
        {
            // Parts with no batch in this chunk are skipped; SetColor itself skips pieces it does
            // not hold.
            if (chunk.Batches.TryGetValue((itemId, p), out Batch? batch)) batch.SetColor(pieceId, color);
        }
    }

    Chunk EnsureChunk(Vector2I key)
    {
        if (_chunks.TryGetValue(key, out Chunk? existing)) return existing;
        Vector3 origin = ChunkOrigin(key);
        // The root sits at the chunk centre, so every child uses the same local space as
        // LocalTransform.
        var root = new Node3D
        {
            Name = $"Chunk_{key.X}_{key.Y}",
            Position = origin,
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
        };
        var body = new BuildChunkBody { Name = "Solid", Chunk = key };
        root.AddChild(body);
        // The root is added under this renderer, so freeing the renderer also frees every chunk.
        AddChild(root);
        var chunk = new Chunk { Key = key, Origin = origin, Root = root, Body = body };
        _chunks[key] = chunk;
        return chunk;
    }

    Batch EnsureBatch(Chunk chunk, string itemId, int partIndex, Mesh mesh, bool pane)
    {
        var key = (itemId, partIndex);
        if (chunk.Batches.TryGetValue(key, out Batch? existing)) return existing;

        // Pane batches get no shadow and no GI; all other parts cast double-sided shadows and use
        // dynamic GI.
        var node = new MultiMeshInstance3D
        {
            Name = $"{itemId}_{partIndex}",
            CastShadow = pane ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.DoubleSided,
            GIMode = pane ? GeometryInstance3D.GIModeEnum.Disabled : GeometryInstance3D.GIModeEnum.Dynamic,
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
        };
        chunk.Root.AddChild(node);
        // Capacity starts at 0 and no MultiMesh is assigned, so the first Add or UploadBulk always
        // goes through Grow and builds the buffer.
        var batch = new Batch { Node = node, Mesh = mesh, Pane = pane, Capacity = 0 };
        chunk.Batches[key] = batch;
        return batch;
    }

    /// Window pieces get an anchor at the piece's local pose with a lit pane placed at the
    /// middle of the glazing.
    static void AddWindowLightIfNeeded(Chunk chunk, int pieceId, ItemDefinition item, Transform3D localAt)
    {
        BuildKind kind = BuildKinds.Of(item);
        // The anchor check stops a second lit pane when a window piece is streamed or added again.
        if (!BuildKinds.IsWindow(kind) || chunk.WindowAnchors.ContainsKey(pieceId)) return;

        (float panelW, float bottom, float panelH) = BuildShapes.GlazingOf(kind, item.WorldSize);
        // The pane sits halfway up the glazing: bottom 0.8 and height 1.2 give y = 1.4 above the
        // piece origin.
        float y = bottom + panelH * 0.5f;
        var anchor = new Node3D
        {
            Name = $"Win_{pieceId}",
            Transform = localAt,
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
        };
        chunk.Root.AddChild(anchor);
        // The pane pose is relative to the anchor, so it follows the piece's yaw and position.
        WindowLights.AddPane(anchor, new Transform3D(Basis.Identity, new Vector3(0f, y, 0f)));
        chunk.WindowAnchors[pieceId] = anchor;
    }

    static Transform3D LocalTransform(Vector3 chunkOrigin, Vector3 worldPos, float yaw)
        => new(new Basis(Vector3.Up, yaw), worldPos - chunkOrigin);

    static float HealthRatio(float health, float maxHealth)
        => !(maxHealth > 0f) ? 1f : Mathf.Clamp(health / maxHealth, 0f, 1f);

    /// Instance colour the buffer carries: white at full health, blending toward a dark rust
    /// tint as health drops, with the exposure level in alpha. The shader multiplies
    /// albedo × instance color.
    public static Color InstanceColor(float healthRatio, float exposure)
    {
        // Below 0.999 the tint blends toward rust by the missing share: ratio 0.25 gives about
        // (0.59, 0.42, 0.39).
        Color health = healthRatio < 0.999f
            ? Colors.White.Lerp(new Color(0.45f, 0.22f, 0.18f, 1f), 1f - healthRatio)
            : Colors.White;
        return new Color(health.R, health.G, health.B, Mathf.Clamp(exposure, 0f, 1f));
    }

    PieceArt? ArtOf(ItemDefinition item)
    {
        if (_artCache.TryGetValue(item.Id, out PieceArt? cached)) return cached;
        var parts = new List<(Mesh Mesh, Transform3D At, bool Pane)>();
        bool fromModel = false;

        // The model path is used only when non-empty and the resource exists; otherwise, or if it
        // does not instantiate as Node3D, the procedural boxes are used.
        if (item.ModelPath.Length > 0 && ResourceLoader.Exists(item.ModelPath))
        {
            var scene = GD.Load<PackedScene>(item.ModelPath);
            if (scene?.Instantiate() is Node3D root)
            {
                // Materials and skins are applied to the temporary instance so the collected
                // meshes carry them.
                BuildingMaterials.Apply(root, true);
                Zalteno.Core.Items.ItemSkin.Apply(root);
                // Walk the model's own graph so nested MeshInstance3Ds keep their accumulated
                // local transform.
                CollectMeshes(root, Transform3D.Identity, parts);
                // The instance was never added to the tree, so it is freed right away once its
                // meshes are collected.
                root.Free();
                fromModel = true;
            }
        }

        if (!fromModel)
        {
            // Procedural fallback: one box mesh per shape box, built once per item id; the
            // per-instance transform carries the placement.
            if (!_fallbackMaterials.TryGetValue(item.Tint, out StandardMaterial3D? mat))
            {
                mat = new StandardMaterial3D
                {
                    AlbedoColor = item.Tint,
                    Roughness = 0.85f,
                    VertexColorUseAsAlbedo = true,
                };
                _fallbackMaterials[item.Tint] = mat;
            }
            var parts2 = new List<(Vector3 Size, Transform3D Local)>();
            BuildShapes.Boxes(BuildKinds.Of(item), item.WorldSize, parts2);
            foreach ((Vector3 size, Transform3D local) in parts2)
            {
                var box = new BoxMesh { Size = size };
                box.Material = mat;
                parts.Add((box, local, false));
            }
        }

        // An item with no parts caches null, so every later call returns null without cooking
        // again.
        PieceArt? result = parts.Count > 0 ? new PieceArt(parts) : null;
        _artCache[item.Id] = result;
        return result;
    }

    static void CollectMeshes(Node node, Transform3D parentTransform, List<(Mesh Mesh, Transform3D At, bool Pane)> into)
    {
        // The node's transform is composed onto its parent's, so the model root's own transform is
        // included as well.
        Transform3D nodeTransform = node is Node3D n ? parentTransform * n.Transform : parentTransform;

        if (node is MeshInstance3D mi)
        {
            Mesh? mesh = mi.Mesh;
            // A mesh node without a mesh adds nothing, but its children are still visited.
            if (mesh is not null) into.Add((mesh, nodeTransform, mi.Name == GlassPartName));
        }

        Godot.Collections.Array<Node> children = node.GetChildren();
        for (int i = 0; i < children.Count; i++) CollectMeshes(children[i], nodeTransform, into);
    }

    /// One cook of a piece: per-part meshes and their accumulated local transforms.
    sealed record PieceArt(List<(Mesh Mesh, Transform3D At, bool Pane)> Parts);

    /// <summary>
    /// One MultiMesh for one (item, part) in one chunk; Slots is a dense list whose index equals
    /// the MultiMesh instance index, and SlotOf maps piece id back to it.
    /// </summary>
    sealed class Batch
    {
        /// <summary>
        /// Twelve floats of 3x4 transform, four of colour and four of custom data per instance.
        /// </summary>
        const int FloatsPerInstance = 20;

        public required MultiMeshInstance3D Node;
        public required Mesh Mesh;
        public required bool Pane;
        public int Capacity;
        public readonly List<(int PieceId, Transform3D At, Color Color, Color Custom)> Slots = new();
        public readonly Dictionary<int, int> SlotOf = new();
        public Aabb Bounds;
        public bool HasBounds;
        public int Count => Slots.Count;

        /// Expand `Bounds` to include a new origin (in chunk-local space, which equals the
        /// chunk's own node-local space). Returns true when the AABB grew so the caller knows
        /// it must write a fresh `CustomAabb`.
        public bool ExpandBounds(Vector3 origin)
        {
            // Pad 4.5 on each side gives a 9-unit cube: origin (15, 2, -8) gives position (10.5,
            // -2.5, -12.5), size (9, 9, 9).
            var pad = new Vector3(BatchAabbPadding, BatchAabbPadding, BatchAabbPadding);
            var newBox = new Aabb(origin - pad, pad * 2f);
            if (!HasBounds)
            {
                Bounds = newBox;
                HasBounds = true;
                return true;
            }
            // A box already inside the bounds leaves them unchanged, so no new CustomAabb needs
            // writing.
            if (Bounds.Encloses(newBox)) return false;
            Bounds = Bounds.Merge(newBox);
            return true;
        }

        public void Add(int pieceId, Transform3D at, Color color, Color custom)
        {
            // A piece already in this batch is ignored, which keeps one slot per piece.
            if (SlotOf.ContainsKey(pieceId)) return;
            int slot = Slots.Count;
            Slots.Add((pieceId, at, color, custom));
            SlotOf[pieceId] = slot;
            bool grew = ExpandBounds(at.Origin);
            // Past capacity the buffer is rebuilt at no less than 16 and at least double: the
            // first add gives 16, the 17th gives 32.
            if (Slots.Count > Capacity)
            {
                Grow(Math.Max(InitialBatchCapacity, Math.Max(Capacity * 2, Slots.Count)));
            }
            else if (GodotObject.IsInstanceValid(Node) && Node.Multimesh is { } mm)
            {
                mm.SetInstanceTransform(slot, at);
                mm.SetInstanceColor(slot, color);
                mm.SetInstanceCustomData(slot, custom);
                // Only the first Slots.Count instances are drawn; the rest of the allocated
                // capacity stays hidden.
                mm.VisibleInstanceCount = Slots.Count;
                if (grew)
                {
                    mm.CustomAabb = Bounds;
                    Node.CustomAabb = Bounds;
                }
                // Dispose releases only this call's managed handle; the node keeps its MultiMesh.
                mm.Dispose();
            }
        }

        public bool Remove(int pieceId)
        {
            if (!SlotOf.Remove(pieceId, out int slot)) return false;
            // Removal swaps the last slot into the gap, so slots stay dense in O(1): removing A
            // from [A, B, C] moves C to slot 0 and drops the last entry.
            int last = Slots.Count - 1;
            if (slot != last)
            {
                (int lastPiece, Transform3D lastAt, Color lastColor, Color lastCustom) = Slots[last];
                Slots[slot] = (lastPiece, lastAt, lastColor, lastCustom);
                // The moved piece's index must be updated, or later updates would write to the old
                // last slot.
                SlotOf[lastPiece] = slot;
                if (GodotObject.IsInstanceValid(Node) && Node.Multimesh is { } mm)
                {
                    mm.SetInstanceTransform(slot, lastAt);
                    mm.SetInstanceColor(slot, lastColor);
                    mm.SetInstanceCustomData(slot, lastCustom);
                    // Lowering the visible count hides the old last instance without reallocating.
                    mm.VisibleInstanceCount = last;
                    mm.Dispose();
                }
            }
            else if (GodotObject.IsInstanceValid(Node) && Node.Multimesh is { } mm)
            {
                mm.VisibleInstanceCount = last;
                mm.Dispose();
            }
            Slots.RemoveAt(last);
            return true;
        }

        public void SetColor(int pieceId, Color color)
        {
            if (!SlotOf.TryGetValue(pieceId, out int slot)) return;
            (int p, Transform3D t, Color c, Color d) = Slots[slot];
            // Near-equal colours are skipped so unchanged health or exposure causes no buffer
            // write.
            if (c.IsEqualApprox(color)) return;
            Slots[slot] = (p, t, color, d);
            if (GodotObject.IsInstanceValid(Node) && Node.Multimesh is { } mm)
            {
                mm.SetInstanceColor(slot, color);
                mm.Dispose();
            }
        }

        public void SetCustom(int pieceId, Color custom)
        {
            if (!SlotOf.TryGetValue(pieceId, out int slot)) return;
            (int p, Transform3D t, Color c, Color d) = Slots[slot];
            // Custom data is compared exactly, unlike SetColor.
            if (d == custom) return;
            Slots[slot] = (p, t, c, custom);
            if (GodotObject.IsInstanceValid(Node) && Node.Multimesh is { } mm)
            {
                mm.SetInstanceCustomData(slot, custom);
                mm.Dispose();
            }
        }

        /// Single-upload path for the regional fragment loader: the caller has already filled
        /// `Slots` and `SlotOf` directly; this recomputes `Bounds` from every slot and writes
        /// the whole MultiMesh buffer in one Grow call.
        public void UploadBulk()
        {
            if (!GodotObject.IsInstanceValid(Node) || Slots.Count == 0) return;
            // Reset bounds before re-expanding so a stale AABB from a prior upload
            // doesn't creep further each rebuild (matches a fresh batch's first add).
            HasBounds = false;
            for (int i = 0; i < Slots.Count; i++) ExpandBounds(Slots[i].At.Origin);
            // Capacity is a power of two of at least 16: 20 slots give 32, 5 slots give 16.
            int newCapacity = Math.Max(InitialBatchCapacity, NextPowerOfTwo(Slots.Count));
            Grow(newCapacity);
        }

        void Grow(int newCapacity)
        {
            // Capacity is recorded even when the node is gone, so later Adds still compare against
            // the new size.
            Capacity = newCapacity;
            if (!GodotObject.IsInstanceValid(Node)) return;
            // A fresh MultiMesh replaces the old one; setting InstanceCount is what sizes the
            // buffer to the new capacity.
            using var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = Mesh,
                CustomAabb = Bounds,
                InstanceCount = newCapacity,
                VisibleInstanceCount = Slots.Count,
            };
            if (Slots.Count > 0)
            {
                float[] buffer = PackBuffer(Slots, newCapacity);
                // The whole buffer, including unused trailing capacity, is written in a single
                // call instead of one call per instance.
                RenderingServer.MultimeshSetBuffer(mm.GetRid(), buffer);
            }
            // The node's own CustomAabb is set as well, so the instances are culled against
            // the batch bounds rather than the default AABB.
            Node.CustomAabb = Bounds;
            // The node takes the new MultiMesh before the using block disposes this managed
            // handle.
            Node.Multimesh = mm;
        }

        static float[] PackBuffer(List<(int PieceId, Transform3D At, Color Color, Color Custom)> slots, int capacity)
        {
            // Slots past the filled count stay zero and are hidden by the visible count.
            float[] buf = new float[capacity * FloatsPerInstance];
            for (int i = 0; i < slots.Count; i++)
            {
                (_, Transform3D at, Color color, Color custom) = slots[i];
                Basis b = at.Basis;
                Vector3 o = at.Origin;
                int s = i * FloatsPerInstance;
                // Each row holds one component of the three basis columns followed by the matching
                // origin component, the 3x4 row layout the 3D transform buffer uses.
                buf[s + 0] = (float)b.X.X; buf[s + 1] = (float)b.Y.X; buf[s + 2] = (float)b.Z.X; buf[s + 3] = (float)o.X;
                buf[s + 4] = (float)b.X.Y; buf[s + 5] = (float)b.Y.Y; buf[s + 6] = (float)b.Z.Y; buf[s + 7] = (float)o.Y;
                buf[s + 8] = (float)b.X.Z; buf[s + 9] = (float)b.Y.Z; buf[s + 10] = (float)b.Z.Z; buf[s + 11] = (float)o.Z;
                // Colour and custom data follow the transform for each instance, since both are
                // enabled in Grow.
                buf[s + 12] = color.R; buf[s + 13] = color.G; buf[s + 14] = color.B; buf[s + 15] = color.A;
                buf[s + 16] = custom.R; buf[s + 17] = custom.G; buf[s + 18] = custom.B; buf[s + 19] = custom.A;
            }
            return buf;
        }

        static int NextPowerOfTwo(int value)
        {
            // Starts at 1, so any value of 1 or less returns 1; UploadBulk never calls it with
            // zero.
            int v = 1;
            while (v < value) v <<= 1;
            return v;
        }
    }

    /// <summary>
    /// All state for one chunk; the per-piece dictionaries share the piece ids that the renderer's
    /// global index points at this chunk.
    /// </summary>
    sealed class Chunk
    {
        public required Vector2I Key;
        public required Vector3 Origin;
        public required Node3D Root;
        public required BuildChunkBody Body;
        /// <summary>
        /// Keyed by item id and part index, matching how ArtOf orders the parts.
        /// </summary>
        public readonly Dictionary<(string ItemId, int Part), Batch> Batches = new();
        /// <summary>
        /// Also decides when the chunk is empty and should be evicted.
        /// </summary>
        public readonly Dictionary<int, string> ItemOfPiece = new();
        public readonly Dictionary<int, float> ExposureOfPiece = new();
        public readonly Dictionary<int, float> HealthRatioOfPiece = new();
        // Lit pane anchors of window pieces, by piece id.
        public readonly Dictionary<int, Node3D> WindowAnchors = new();
    }
}
