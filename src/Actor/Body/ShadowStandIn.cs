using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// The one-shadow body — the single slot pattern.
///
/// The visible skinned parts under a skeleton are merged into ONE cached
/// ArrayMesh (one vertex buffer, one material slot) and THAT is the body's
/// only shadow-caster: it is added as a shadows-only sibling of the parts,
/// bound to the same skeleton and skin. The parts meanwhile cast nothing
/// (castShadow = Off, remembered in metadata). Removing the stand-in restores
/// the remembered parts in the same frame the merged mesh goes.
/// </summary>
public static class ShadowStandIn
{
    /// <summary>
    /// `--oneshadow=off` on the command line turns the stand-in off.
    /// </summary>
    public static bool Enabled { get; } =
        !Array.Exists(OS.GetCmdlineUserArgs(), static a => a == "--oneshadow=off");

    public const string NodeName = "ShadowStandIn";

    /// <summary>
    /// Material shared across every stand-in surface; never mutated after creation.
    /// </summary>
    private static StandardMaterial3D? _material;
    private static StandardMaterial3D Material => _material ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    // Merged meshes, built once per process: the same parts always produce the
    // same mesh, so a repeated apply reuses it instead of merging again.
    // Keyed by the skin's and the parts' mesh RIDs, not the names.
    // Memory-only: process-static, re-derived next launch.
    private static readonly Dictionary<string, ArrayMesh> Merged = new(StringComparer.Ordinal);

    // Remembers which parts a single retired, so Remove can let them cast again.
    private static readonly StringName QuietMeta = "shadow_stand_in_for";

    public static MeshInstance3D? Apply(Skeleton3D skeleton, Skin skin)
    {
        // This must run first. It sets the old parts back to On, and Parts admits only parts that
        // cast On, so without it a second Apply would find nothing to merge.
        Remove(skeleton);

        var parts = Parts(skeleton, skin);
        ArrayMesh? mesh = MergedFor(parts, skin);
        if (mesh is null)
            return null;

        var standIn = new MeshInstance3D
        {
            Name = NodeName,
            Mesh = mesh,
            Skin = skin,
            // The merged mesh is the ONE thing that throws a shadow.
            CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
        };
        skeleton.AddChild(standIn);
        standIn.Skeleton = new NodePath(".."); // sibling of its Skeleton3D

        var quieted = new Godot.Collections.Array<MeshInstance3D>();
        foreach (MeshInstance3D part in parts)
        {
            // Every part reaching here was On, so Remove's reset to On returns each one to its
            // prior setting.
            part.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            quieted.Add(part);
        }
        standIn.SetMeta(QuietMeta, quieted);
        return standIn;
    }

    /// <summary>
    /// Merges a body's shadow union into the process cache with NOTHING
    /// attached, so a later <see cref="Apply"/> finds it ready.
    /// </summary>
    public static void Warm(Skeleton3D skeleton, Skin skin) =>
        _ = MergedFor(Parts(skeleton, skin), skin);

    /// <summary>How many merged unions are cached.</summary>
    public static int CachedCount => Merged.Count;

    private static List<MeshInstance3D> Parts(Skeleton3D skeleton, Skin skin)
    {
        var parts = new List<MeshInstance3D>();
        foreach (Node child in skeleton.GetChildren(includeInternal: false))
        {
            if (child is not MeshInstance3D m
                || !m.Visible || m.Mesh is not ArrayMesh
                || m.Skin != skin
                || m.CastShadow != GeometryInstance3D.ShadowCastingSetting.On)
                continue; // already quieted = already merged
            parts.Add(m);
        }
        return parts;
    }

    private static ArrayMesh? MergedFor(List<MeshInstance3D> parts, Skin skin)
    {
        if (parts.Count < 2)
            return null; // one part, nothing to merge

        // The key is the skin RID followed by each part's mesh RID in child order, e.g.
        // "12,34,56". The same meshes in another order merge again, and a mesh edited in place
        // keeps its key.
        var builder = new StringBuilder().Append(skin.GetRid().Id);
        foreach (MeshInstance3D part in parts)
            builder.Append(',').Append(part.Mesh!.GetRid().Id);
        string key = builder.ToString();

        // A null merge is stored too, so the same key returns null later without merging again.
        if (!Merged.TryGetValue(key, out ArrayMesh? mesh))
        {
            mesh = Merge(parts);
            Merged[key] = mesh;
        }
        return mesh;
    }

    /// <summary>
    /// Remove the single and hand the light back to the body: every part casts
    /// again, and the node is gone this frame.
    /// </summary>
    public static void Remove(Skeleton3D skeleton)
    {
        var standIn = skeleton.GetNodeOrNull<MeshInstance3D>(NodeName);
        if (standIn is null)
            return;

        if (standIn.HasMeta(QuietMeta))
        {
            Godot.Collections.Array<MeshInstance3D> quieted =
                standIn.GetMeta(QuietMeta).AsGodotArray<MeshInstance3D>();
            foreach (MeshInstance3D part in quieted)
            {
                // Parts freed since Apply are skipped.
                if (!GodotObject.IsInstanceValid(part))
                    continue;
                part.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
            }
        }

        // The node is detached before the deferred free so its name is released at once. An Apply
        // right after can then add a new node under NodeName, and a repeated Remove finds nothing.
        skeleton.RemoveChild(standIn);
        standIn.QueueFree();
    }

    /// <summary>
    /// Concatenate the parts' triangle surfaces into one mesh, vertex for vertex
    /// (no transform is applied). Bone indices and weights are widened to the
    /// largest influence count among the parts (at least four); the bone indices
    /// stay as the parts recorded them. Surfaces without vertices or with
    /// mismatched bone/weight arrays are skipped.
    /// </summary>
    internal static ArrayMesh? Merge(IReadOnlyList<MeshInstance3D> parts)
    {
        var runs = new List<(Vector3[] v, Vector3[] n, int[] b, float[] w, int[] ix, int k)>();
        int k = 4;
        int verts = 0, inds = 0;
        foreach (MeshInstance3D part in parts)
        {
            // Callers must pass only ArrayMesh parts, as Parts ensures.
            var src = (ArrayMesh)part.Mesh!;
            for (int s = 0; s < src.GetSurfaceCount(); s++)
            {
                if (src.SurfaceGetPrimitiveType(s) != Mesh.PrimitiveType.Triangles)
                    continue;
                Godot.Collections.Array a = src.SurfaceGetArrays(s);
                var v = a[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var b = a[(int)Mesh.ArrayType.Bones].AsInt32Array();
                var w = a[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                // Bones must hold a whole number of influences per vertex, and Weights must have
                // the same length as Bones.
                if (v.Length == 0 || b.Length == 0 || b.Length % v.Length != 0 || w.Length != b.Length)
                    continue;
                // Normals whose count differs from the vertex count are replaced by zeros when the
                // run is added.
                var n = a[(int)Mesh.ArrayType.Normal].AsVector3Array();
                var ix = a[(int)Mesh.ArrayType.Index].AsInt32Array();
                // For a non-indexed surface, an identity index list 0..n-1 keeps the same
                // triangles.
                if (ix.Length == 0)
                {
                    ix = new int[v.Length];
                    for (int i = 0; i < ix.Length; i++)
                        ix[i] = i;
                }
                // For example, 400 bone entries over 100 vertices give 4 influences.
                int kk = b.Length / v.Length;
                k = Math.Max(k, kk);
                runs.Add((v, n.Length == v.Length ? n : new Vector3[v.Length], b, w, ix, kk));
                verts += v.Length;
                inds += ix.Length;
            }
        }
        if (runs.Count == 0)
            return null;

        var mv = new Vector3[verts];
        var mn = new Vector3[verts];
        // Slots beyond a run's own influence count stay at bone 0 with weight 0.
        var mb = new int[verts * k];
        var mw = new float[verts * k];
        var mi = new int[inds];
        int v0 = 0, i0 = 0;
        foreach ((Vector3[] v, Vector3[] n, int[] b, float[] w, int[] ix, int kk) in runs)
        {
            Array.Copy(v, 0, mv, v0, v.Length);
            Array.Copy(n, 0, mn, v0, n.Length);
            for (int i = 0; i < v.Length; i++)
            {
                // Copied per vertex because the strides differ. With k 8 and kk 4, vertex i of a
                // run fills slots (v0+i)*8 through (v0+i)*8+3.
                Array.Copy(b, i * kk, mb, (v0 + i) * k, kk);
                Array.Copy(w, i * kk, mw, (v0 + i) * k, kk);
            }
            for (int i = 0; i < ix.Length; i++)
                mi[i0 + i] = ix[i] + v0;
            v0 += v.Length;
            i0 += ix.Length;
        }

        var arrays = new Godot.Collections.Array();
        // Entries left unset stay null, so those arrays are absent from the surface.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = mv;
        arrays[(int)Mesh.ArrayType.Normal] = mn;
        arrays[(int)Mesh.ArrayType.Bones] = mb;
        arrays[(int)Mesh.ArrayType.Weights] = mw;
        arrays[(int)Mesh.ArrayType.Index] = mi;
        var importer = new ImporterMesh();
        importer.AddSurface(Mesh.PrimitiveType.Triangles, arrays,
            blendShapes: null,
            lods: null, material: Material, name: string.Empty,
            flags: k == 8 ? (ulong)Mesh.ArrayFormat.FlagUse8BoneWeights : 0);

        // The stand-in's own LOD chain.
        importer.GenerateLods(25.0f, 60.0f,
            new Godot.Collections.Array());
        // Read after GenerateLods so the returned mesh carries the generated detail levels.
        ArrayMesh mesh = importer.GetMesh();
        mesh.ResourceName = NodeName;
        return mesh;
    }
}
