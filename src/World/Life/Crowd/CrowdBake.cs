/*
 * Builds the crowd meshes for each species, one baked look per step, so a species' looks are
 * spread over several calls. Each step builds a hidden model under the host, collects its visible
 * triangle surfaces, and turns every distinct bone-or-fixed transform into a matrix slot. The slot
 * matrices for all idle, walk and run frames go into one float texture. The surfaces become a near
 * and a far mesh whose custom channels name slots and weights. Bakes are kept per species id, and
 * sampled poses are kept per model inside a bake, so looks sharing a model reuse one sampling.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life.Crowd;

    
/// <summary>
/// Bakes the looks of a species' crowd. Each look is dressed once, its idle, walk and run clips are sampled into rows of skeleton-space matrices (one row per frame, three texels per matrix) held in a float texture, and its shown meshes are rebuilt as a near and a cut far surface that read those rows through their custom channels.
/// </summary>
public sealed partial class CrowdBake
{
    /// <summary>
    /// The three clips are stacked as rows of one texture: idle takes rows 0–11, walk 12–35 and run
    /// 36–51, so Rows is 52.
    /// </summary>
    public const int IdleRows = 12;
    public const int WalkRows = 24;
    public const int RunRows = 16;
    public const int MaxClipRows = 128;
    /// <summary>
    /// The share of triangles the far surface keeps.
    /// </summary>
    public const float KeepTriangles = 0.30f;
    /// <summary>
    /// Each vertex carries four slot/weight pairs, matching the four floats of one RGBA custom
    /// channel.
    /// </summary>
    public const int Influences = 4;

    public AnimalSpecies Species { get; }
    /// <summary>
    /// Every look a species is ever drawn in, built in its own step, and kept under its index.
    /// </summary>
    public Look[] Looks { get; }
    /// <summary>
    /// Also the number of texture rows and of sampled poses; PosesFor fills exactly this many.
    /// </summary>
    public static int Rows => IdleRows + WalkRows + RunRows;
    public bool Ready { get; private set; }
    public Clip Idle { get; } = new(0, IdleRows, 1f);
    /// <summary>
    /// Overwritten by every successful Bake with that look's walk length, so it holds the length
    /// from the last look baked.
    /// </summary>
    public Clip Walk { get; private set; } = new(IdleRows, WalkRows, 1f);
    public Clip Run { get; private set; } = new(IdleRows + WalkRows, RunRows, 1f);

    /// <summary>
    /// Registry keyed by species id; Steps fills it and For reads it, returning null for a species
    /// never taken on.
    /// </summary>
    static readonly Dictionary<string, CrowdBake> BySpecies = new();
    /// <summary>
    /// Read once from the user command-line arguments; when set, each bake prints timings and
    /// sizes.
    /// </summary>
    static readonly bool Trace = Array.IndexOf(OS.GetCmdlineUserArgs(), "--crowdtrace") >= 0;

    /// <summary>
    /// Sampled pose rows keyed by model name, shared by every look of this bake that uses the same
    /// model.
    /// </summary>
    private readonly Dictionary<string, Transform3D[][]> _poses = new();

    private CrowdBake(AnimalSpecies species)
    {
        Species = species;
        // Entries stay null until their look bakes; a look that fails or returns null stays null.
        Looks = new Look[species.CrowdLooks];
    }

    public static CrowdBake For(AnimalSpecies species) =>
        BySpecies.GetValueOrDefault(species.Id);

    /// <summary>
    /// One step per look the species keeps, each baking its own index. Nothing is yielded for a species without looks or one already taken on.
    /// </summary>
    public static IEnumerable<Action> Steps(AnimalSpecies species, Node host)
    {
        // Steps is a lazy iterator, so this check and the registration below happen only once
        // enumeration starts.
        if (species.CrowdLooks <= 0 || BySpecies.ContainsKey(species.Id))
            yield break;
        var bake = new CrowdBake(species);
        // Registered before any look is baked, so For can return a bake whose Ready is still
        // false.
        BySpecies[species.Id] = bake;
        for (int index = 0; index < species.CrowdLooks; index++)
        {
            // Copied so each closure bakes its own index rather than the loop's final value.
            int look = index;
            yield return () => bake.BakeLook(look, host);
        }
    }

    private void BakeLook(int index, Node host)
    {
        ulong started = Time.GetTicksUsec();
        try
        {
            // Bake may return null, which is stored like a failure.
            Looks[index] = Bake(index, host);
        }
        catch (Exception e)
        {
            GD.PrintErr($"[crowd] baking look {index} of '{Species.Id}' failed: {e.Message}");
        }
        // Recomputed after every step: it turns true only when all looks are non-null, so one
        // failed look keeps it false for good.
        Ready = Array.TrueForAll(Looks, look => look != null);
        if (Trace)
            GD.Print($"CROWD look {index} of '{Species.Id}' baked in " +
                $"{(Time.GetTicksUsec() - started) / 1000.0:0} ms");
        if (Ready && Trace)
        {
            int vertices = 0, matrices = 0;
            // Safe to read every look here because Ready guarantees none is null.
            foreach (var look in Looks) { vertices += look.Vertices; matrices += look.Matrices; }
            GD.Print($"CROWD baked {Looks.Length} looks of '{Species.Id}', " +
                $"{vertices / Looks.Length} vertices and {matrices / Looks.Length} matrices each, {Rows} rows");
        }
    }

    ulong _bakeStarted;

    Look Bake(int index, Node host)
    {
        _bakeStarted = Time.GetTicksUsec();
        // The look is a marker id from CrowdLooks, so the model is dressed the same way each time
        // that index is baked.
        AnimalId look = CrowdLooks.Look(index);
        Node3D holder = Animal.BuildModel(Species, look, 1f);
        // Kept hidden while it sits under the host; ShownIn stops below the holder, so this does
        // not hide its parts from collection.
        holder.Visible = false;
        host.AddChild(holder);
        try
        {
            var outfit = Outfit.For(holder);
            outfit?.TrimNow();
            outfit?.WarmOneShadow();
            var player = Animal.ClipsFor(holder, Species, look);
            var skeleton = FindSkeleton(holder);
            if (player == null || skeleton == null)
                return null;
            // With no blend time, each Play and Seek in PosesFor shows the sampled frame and not a
            // mix with the previous one.
            player.PlaybackDefaultBlendTime = 0;

            ulong dressed = Time.GetTicksUsec();
            var slots = new List<Slot>();
            var parts = Parts(holder, skeleton, slots);
            ulong collected = Time.GetTicksUsec();
            // A model with no triangle surfaces or no slots yields no look.
            if (parts.Count == 0 || slots.Count == 0)
                return null;

            int vertices = 0;
            foreach (var part in parts)
                vertices += part.Kept.Length;
            // Clip lengths come from this look's player; idle is copied with its length only in
            // the local table, so the Idle property stays at 1 second.
            Walk = new(IdleRows, WalkRows, ClipLength(player, Species.Clip("walk")));
            Run = new(IdleRows + WalkRows, RunRows, ClipLength(player, Species.Clip("run")));
            var clips = new (string Name, Clip Range)[]
            {
                (Species.Clip("idle"), Idle with { Seconds = ClipLength(player, Species.Clip("idle")) }),
                (Species.Clip("walk"), Walk),
                (Species.Clip("run"), Run),
            };
            // When the model was sampled for an earlier look, the cached rows are reused and this
            // look's clip table is not consulted.
            var poses = PosesFor(Animal.ModelFor(Species, look), player, skeleton, clips);
            // Three RGBA texels hold one 3×4 matrix, so 20 slots give 60 columns and 60 × 52 × 4 =
            // 12480 floats.
            int columns = slots.Count * 3;
            var data = new float[columns * Rows * 4];
            var row = new Transform3D[slots.Count];
            Aabb bounds = default(Aabb);
            bool first = true;
            for (int frame = 0; frame < Rows; frame++)
            {
                var pose = poses[frame];
                for (int slot = 0; slot < slots.Count; slot++)
                {
                    var s = slots[slot];
                    // A slot with no bone, or a bone outside this pose, keeps the fixed Left·Right
                    // transform in every frame.
                    row[slot] = s.Bone >= 0 && s.Bone < pose.Length
                        ? s.Left * pose[s.Bone] * s.Right : s.Left * s.Right;
                    // Frame 1, slot 2 with 5 slots: (1 × 15 + 6) × 4 = 84, the first float of that
                    // matrix.
                    Store(data, (frame * columns + slot * 3) * 4, row[slot]);
                }
                foreach (var part in parts)
                    Bound(part, row, ref bounds, ref first);
            }
            ulong posed = Time.GetTicksUsec();

            var bytes = new byte[data.Length * 4];
            // Four bytes per float, laid out as the Rgbaf image expects: one RGBA texel per four
            // floats, row after row.
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            var texture = ImageTexture.CreateFromImage(
                Image.CreateFromData(columns, Rows, false, Image.Format.Rgbaf, bytes));
            var near = new ArrayMesh();
            var far = new ArrayMesh();
            foreach (var part in parts)
            {
                var material = CrowdShader.For(part.Material, texture);
                AddSurface(near, part, part.Indices, material);
                // Near and far share the part's vertex arrays and material; only the index list
                // differs.
                AddSurface(far, part, part.CutIndices, material);
            }
            // The bounds come from a sample of the vertices; a margin keeps
            // a body from being culled while still on screen.
            near.CustomAabb = bounds.Grow(0.10f);
            far.CustomAabb = bounds.Grow(0.10f);
            if (Trace)
                GD.Print($"CROWD look {index}: dress {(dressed - _bakeStarted) / 1000.0:0} ms, " +
                    $"cut {(collected - dressed) / 1000.0:0} ms, " +
                    $"pose {(posed - collected) / 1000.0:0} ms, " +
                    $"upload {(Time.GetTicksUsec() - posed) / 1000.0:0} ms, " +
                    $"{vertices} vertices, {slots.Count} matrices");
            return new Look
            {
                Near = near, Far = far, Vertices = vertices,
                Matrices = slots.Count, Bounds = bounds,
            };
        }
        finally
        {
            host.RemoveChild(holder);
            // Runs on every path, whether the look is returned, null is returned or an exception
            // is thrown.
            holder.Free();
        }
    }

    Transform3D[][] PosesFor(string model, AnimationPlayer player, Skeleton3D skeleton,
        (string Name, Clip Range)[] clips)
    {
        // The skeleton and clip lengths passed in are ignored when the model is already cached.
        if (_poses.TryGetValue(model, out var cached))
            return cached;

        int bones = skeleton.GetBoneCount();
        var rows = new Transform3D[Rows][];
        // Every look of one model shares these poses, so they are sampled
        // once per model.
        foreach (var (name, clip) in clips)
        {
            // A clip the player lacks is sampled from idle instead; if idle is missing too, the
            // skeleton's current pose is taken as is.
            string animation = player.HasAnimation(name) ? name : Species.Clip("idle");
            for (int frame = 0; frame < clip.Rows; frame++)
            {
                if (player.HasAnimation(animation))
                {
                    player.Play(animation, 0);
                    // Frames cover the clip from 0 up to just before its end: a 1.2 s walk in 24
                    // rows samples frame 6 at 0.3 s, so a loop has no doubled frame.
                    player.Seek(clip.Seconds * frame / clip.Rows, true);
                }
                // Forces the bone transforms to be recomputed after the seek, before the global
                // poses are read.
                skeleton.ForceUpdateAllBoneTransforms();
                var pose = new Transform3D[bones];
                for (int bone = 0; bone < bones; bone++)
                    pose[bone] = skeleton.GetBoneGlobalPose(bone);
                // Each clip fills its own row range, so the three ranges together fill all Rows
                // entries.
                rows[clip.Start + frame] = pose;
            }
        }

        _poses[model] = rows;
        return rows;
    }

    static float ClipLength(AnimationPlayer player, string name) =>
        player.HasAnimation(name)
            ? Mathf.Max(0.05f, (float)player.GetAnimation(name).Length) : 1f;

    /// <summary>
    /// Mesh nodes whose own name contains any of these words, in any case, are skipped; their
    /// children are still visited.
    /// </summary>
    static readonly string[] LeftOut = { "Eye", "Brow", "Lash" };

    // One triangle surface of a shown mesh: the vertices it keeps, its full
    // and cut indices, and the slots its vertices are skinned to.
    sealed class Part
    {
        public required MeshInstance3D Instance;
        public required Material Material;
        public required Godot.Collections.Array Arrays;
        public int[] Kept = Array.Empty<int>();
        public int[] Indices = Array.Empty<int>();
        public int[] CutIndices = Array.Empty<int>();
        public float[] SlotIndices = Array.Empty<float>();
        public float[] SlotWeights = Array.Empty<float>();
    }

    /// <summary>
    /// One triangle surface as a part: the vertices its triangles use, renumbered; every triangle,
    /// and a KeepTriangles share of them spread evenly for the far cut; and each kept vertex's
    /// influences as matrix slots. A skinned surface rides its skin's binds; one hung on a bone
    /// attachment rides that bone; anything else stands fixed under the holder.
    /// </summary>
    static Part MakePart(Node3D holder, Skeleton3D skeleton, MeshInstance3D instance, ArrayMesh mesh,
        int surface, List<Slot> slots)
    {
        var arrays = mesh.SurfaceGetArrays(surface);
        var points = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        if (points.Length == 0)
            return null;
        // A surface without an index array is treated as if its vertices were listed in order.
        var source = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
            ? Enumerable.Range(0, points.Length).ToArray()
            : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        var numbering = new Renumbering { renumber = new Dictionary<int, int>(), kept = new List<int>() };
        // Renumbering keeps only vertices the triangles use, numbered by first use.
        int[] indices = Renumber(source, ref numbering);
        var cut = new List<int>();
        int triangles = indices.Length / 3;
        for (int t = 0; t < triangles; t++)
        {
            // Whenever the running share passes a whole triangle, this one is kept.
            if (Mathf.FloorToInt((t + 1) * KeepTriangles) > Mathf.FloorToInt(t * KeepTriangles))
                cut.AddRange(indices.AsSpan(t * 3, 3).ToArray());
        }

        int kept = numbering.kept.Count;
        var slotIndices = new float[kept * Influences];
        var slotWeights = new float[kept * Influences];
        var bones = arrays[(int)Mesh.ArrayType.Bones];
        var weights = arrays[(int)Mesh.ArrayType.Weights];
        if (skeleton != null && instance.Skin is { } skin
            && bones.VariantType != Variant.Type.Nil && weights.VariantType != Variant.Type.Nil)
        {
            int[] bind = bones.AsInt32Array();
            float[] weight = weights.AsFloat32Array();
            // Influences stored per source vertex, such as 4 or 8; only the first four at most are
            // used.
            int per = Math.Max(1, bind.Length / points.Length);
            var skeletonToHolder = Below(holder, skeleton);
            var slotOfBind = new Dictionary<int, int>();
            for (int v = 0; v < kept; v++)
            {
                // Weights are read through the source vertex index, because the arrays are not
                // renumbered.
                int at = numbering.kept[v] * per;
                float total = 0f;
                for (int j = 0; j < Math.Min(per, Influences); j++)
                    total += weight[at + j];
                // A vertex whose used weights sum to zero keeps all-zero weights.
                if (total <= 0f)
                    continue;
                for (int j = 0; j < Math.Min(per, Influences); j++)
                {
                    float w = weight[at + j];
                    if (w <= 0f)
                        continue;
                    int b = bind[at + j];
                    if (!slotOfBind.TryGetValue(b, out int slot))
                    {
                        int bone = skin.GetBindBone(b);
                        // A bind with no bone index is matched to a skeleton bone by its name.
                        if (bone < 0)
                            bone = skeleton.FindBone(skin.GetBindName(b));
                        // Left carries skeleton space into holder space and Right is the bind
                        // pose, so the vertex is moved by the bone's posed transform.
                        slot = SlotFor(slots, new Slot(skeletonToHolder, bone, skin.GetBindPose(b)));
                        slotOfBind[b] = slot;
                    }
                    slotIndices[v * Influences + j] = slot;
                    // The used weights are scaled to sum to one: 0.5 and 0.3 become 0.625 and
                    // 0.375.
                    slotWeights[v * Influences + j] = w / total;
                }
            }
        }
        else
        {
            var attachment = AttachmentOf(holder, instance);
            int bone = attachment != null && skeleton != null ? skeleton.FindBone(attachment.BoneName) : -1;
            // A mesh under a bone attachment follows that bone, with its offset below the
            // attachment as Right; otherwise its holder-space transform is fixed.
            var fixedSlot = bone >= 0
                ? new Slot(Below(holder, skeleton), bone, Below(attachment, instance))
                : new Slot(Below(holder, instance), -1, Transform3D.Identity);
            int slot = SlotFor(slots, fixedSlot);
            for (int v = 0; v < kept; v++)
            {
                // Only the first pair carries weight; the other three stay at slot 0 with weight
                // 0.
                slotIndices[v * Influences] = slot;
                slotWeights[v * Influences] = 1f;
            }
        }

        return new Part
        {
            Instance = instance,
            Material = instance.GetActiveMaterial(surface) ?? new StandardMaterial3D(),
            Arrays = arrays,
            Kept = numbering.kept.ToArray(),
            Indices = indices,
            CutIndices = cut.ToArray(),
            SlotIndices = slotIndices,
            SlotWeights = slotWeights,
        };
    }

    static List<Part> Parts(Node3D holder, Skeleton3D skeleton, List<Slot> slots)
    {
        var parts = new List<Part>();
        // Depth-first walk; children are pushed before the checks, so a skipped node's descendants
        // are still examined.
        var todo = new Stack<Node>();
        todo.Push(holder);
        while (todo.Count > 0)
        {
            var node = todo.Pop();
            foreach (var child in node.GetChildren())
                todo.Push(child);
            if (node is not MeshInstance3D instance || instance.Mesh is not ArrayMesh mesh ||
                !ShownIn(holder, instance) || Array.Exists(LeftOut,
                    word => node.Name.ToString().Contains(word, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Each triangle surface becomes its own part; other primitive types are left out.
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                if (mesh.SurfaceGetPrimitiveType(i) != Mesh.PrimitiveType.Triangles)
                    continue;
                var part = MakePart(holder, skeleton, instance, mesh, i, slots);
                if (part != null)
                    parts.Add(part);
            }
        }
        return parts;
    }

    /// <summary>
    /// Linear search with approximate matrix equality, so parts of one look that ride the same bone
    /// with the same transforms share one texture column group.
    /// </summary>
    static int SlotFor(List<Slot> slots, Slot wanted)
    {
        for (int i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (slot.Bone == wanted.Bone && slot.Left.IsEqualApprox(wanted.Left) &&
                slot.Right.IsEqualApprox(wanted.Right))
                return i;
        }
        slots.Add(wanted);
        return slots.Count - 1;
    }

    /// <summary>
    /// Grows the bounds by every seventh kept vertex of the part, skinned
    /// through the row's matrices by the influences that carry weight.
    /// </summary>
    static void Bound(Part part, Transform3D[] row, ref Aabb bounds, ref bool first)
    {
        // Index 0 is the vertex array.
        var points = part.Arrays[0].AsVector3Array();
        // Every seventh kept vertex is sampled, starting with the first, to keep the per-frame
        // cost down.
        for (int i = 0; i < part.Kept.Length; i += 7)
        {
            var vertex = points[part.Kept[i]];
            var moved = Vector3.Zero;
            for (int j = 0; j < Influences; j++)
            {
                // Weights and slots are stored per kept vertex, so the loop index addresses them
                // directly.
                float weight = part.SlotWeights[i * Influences + j];
                if (weight > 0)
                    moved += row[(int)part.SlotIndices[i * Influences + j]] *
                        vertex * weight;
            }
            if (first)
            {
                // The first sampled point starts an empty box; later ones expand it.
                bounds = new Aabb(moved, Vector3.Zero);
                first = false;
            }
            else
                bounds = bounds.Expand(moved);
        }
    }

    static void Store(float[] into, int at, Transform3D t)
    {
        // The matrix is stored row by row, each texel holding one row's three basis components
        // followed by that row's origin component.
        into[at] = (float)t.Basis.X.X; into[at + 1] = (float)t.Basis.Y.X;
        into[at + 2] = (float)t.Basis.Z.X; into[at + 3] = (float)t.Origin.X;
        into[at + 4] = (float)t.Basis.X.Y; into[at + 5] = (float)t.Basis.Y.Y;
        into[at + 6] = (float)t.Basis.Z.Y; into[at + 7] = (float)t.Origin.Y;
        into[at + 8] = (float)t.Basis.X.Z; into[at + 9] = (float)t.Basis.Y.Z;
        into[at + 10] = (float)t.Basis.Z.Z; into[at + 11] = (float)t.Origin.Z;
    }

    static void AddSurface(ArrayMesh mesh, Part part, int[] indices,
        Material material)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        var points = part.Arrays[0].AsVector3Array();
        // Index 1 is the normal array; missing normals become Vector3.Up.
        var normals = part.Arrays[1].VariantType == Variant.Type.Nil ? null
            : part.Arrays[1].AsVector3Array();
        var uvs = part.Arrays[4].VariantType == Variant.Type.Nil ? null
            : part.Arrays[4].AsVector2Array();
        // Index 2 is the tangent array, copied four floats per kept vertex into the new tangent
        // channel.
        var colors = part.Arrays[2].VariantType == Variant.Type.Nil ? null
            : part.Arrays[2].AsFloat32Array();
        var verts = new Vector3[part.Kept.Length];
        var norms = new Vector3[part.Kept.Length];
        var texels = uvs == null ? null : new Vector2[part.Kept.Length];
        var paint = colors == null ? null : new float[part.Kept.Length * 4];
        for (int i = 0; i < part.Kept.Length; i++)
        {
            int source = part.Kept[i];
            verts[i] = points[source];
            norms[i] = normals == null ? Vector3.Up : normals[source];
            if (texels != null) texels[i] = uvs[source];
            if (paint != null) Array.Copy(colors, source * 4, paint, i * 4, 4);
        }
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Normal] = norms;
        if (texels != null) arrays[(int)Mesh.ArrayType.TexUV] = texels;
        if (paint != null) arrays[(int)Mesh.ArrayType.Tangent] = paint;
        // Slot numbers travel as floats beside their weights, four of each per vertex.
        arrays[(int)Mesh.ArrayType.Custom0] = part.SlotIndices;
        arrays[(int)Mesh.ArrayType.Custom1] = part.SlotWeights;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        // Both custom channels are declared RGBA float, so each takes exactly four floats per kept
        // vertex.
        var format =
            (Mesh.ArrayFormat)((int)Mesh.ArrayCustomFormat.RgbaFloat
                << (int)Mesh.ArrayFormat.FormatCustom0Shift) |
            (Mesh.ArrayFormat)((int)Mesh.ArrayCustomFormat.RgbaFloat
                << (int)Mesh.ArrayFormat.FormatCustom1Shift);
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, format);
        // The material goes onto the surface just added, the last one.
        mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
    }

    static bool ShownIn(Node3D holder, Node3D node)
    {
        // Checks the node and its ancestors up to, but not including, the holder.
        for (Node walk = node; walk != null && walk != holder; walk = walk.GetParent())
            if (walk is Node3D three && !three.Visible) return false;
        return true;
    }

    static Transform3D Below(Node above, Node3D node)
    {
        var offset = Transform3D.Identity;
        // Multiplies parent transforms on the left, so the result maps node-local points into the
        // space of the given ancestor; if that node is not an ancestor, it runs to the root.
        for (Node walk = node; walk != null && walk != above; walk = walk.GetParent())
            if (walk is Node3D three) offset = three.Transform * offset;
        return offset;
    }

    static BoneAttachment3D AttachmentOf(Node3D holder, Node3D node)
    {
        // Starts at the parent and returns the nearest attachment below the holder.
        for (var walk = node.GetParent(); walk != null && walk != holder; walk = walk.GetParent())
            if (walk is BoneAttachment3D attachment) return attachment;
        return null;
    }

    static Skeleton3D FindSkeleton(Node root)
    {
        // Pre-order search: the first skeleton met depth-first is used.
        if (root is Skeleton3D skeleton) return skeleton;
        foreach (var child in root.GetChildren())
        {
            var found = FindSkeleton(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <param name="Seconds">
    /// The clip's own length.
    /// </param>
    public readonly record struct Clip(int Start, int Rows, float Seconds);

    /// <summary>
    /// One baked look: the near and the cut far surface, what they weigh,
    /// and the bounds the pose swings through.
    /// </summary>
    public sealed class Look
    {
        public required ArrayMesh Near { get; init; }
        public required ArrayMesh Far { get; init; }
        public required int Vertices { get; init; }
        public required int Matrices { get; init; }
        public required Aabb Bounds { get; init; }
    }

    // One posed matrix the shader applies: everything between the two
    // transforms rides the bone it slots onto.
    readonly record struct Slot(Transform3D Left, int Bone, Transform3D Right);

    /// <summary>
    /// Holds the map from source vertex to new number and the source vertices in new order; passed
    /// by ref so Renumber fills both.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct Renumbering
    {
        public Dictionary<int, int> renumber;
        public List<int> kept;
    }

    /// <summary>
    /// The bones a plank reads rewired to matrix slots.
    /// </summary>
    static int[] Renumber(int[] from, ref Renumbering a)
    {
        // Each source index is replaced by its new number, and a vertex met for the first time
        // takes the next free number: indices 7, 3, 7 become 0, 1, 0 and keep 7 and 3.
        var into = new int[from.Length];
        for (int i = 0; i < from.Length; i++)
        {
            if (!a.renumber.TryGetValue(from[i], out int slot))
            {
                slot = a.kept.Count;
                a.renumber[from[i]] = slot;
                a.kept.Add(from[i]);
            }
            into[i] = slot;
        }
        return into;
    }
}
