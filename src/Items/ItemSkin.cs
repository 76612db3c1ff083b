using System;
using System.Collections.Generic;
using Godot;

using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Items;

// Give inventory items the same material treatment the world uses, so like-named surfaces read as one material. By convention a model's surface takes the Blender material's name, and an item reads that name first, then reduces it to its trailing kind. A texture already on the surface - one the model was authored to carry - is never replaced. Everything routes through the world's own builders, shader and textures, so an item and the ground it lies on share their scale and their stone. The kinds and their scales live in data rather than a switch, so a material comes in without an engine rebuild.
public static class ItemSkin {
    public const string DataPath = "res://Data/item_surfaces.json";

    private static readonly StringName Prepared = "zalteno_item_skin";
    private static readonly Dictionary<(Material Source, Vector3 Scale, Vector3 Offset), Material> DiscCache = new();
    private static Table _table;

    /// <summary>
    /// A set with exactly this name, matched case-sensitively, is laid as a disc instead of wrapped
    /// triplanar. It still needs an entry under "sets", or the lookup rejects it.
    /// </summary>
    public const string EndGrain = "EndGrain";

    // The set a material name belongs to and how big its pattern should be, or nothing when it is not a material the world has. The whole name is tried first, then its trailing word.
    internal static (string Set, float Tile, float Strength)? SurfaceFor(string materialName) {
        // The table is read once. A missing or unreadable file leaves an empty table cached, so
        // every later lookup misses.
        Table table = _table ??= Read();
        string material = materialName;
        // A copy suffix is cut at the first dot, so "Oak.001" is looked up as "oak". A name that
        // starts with a dot is kept whole.
        int dot = material.IndexOf('.');
        if (dot > 0) {
            material = material[..dot];
        }
        material = material.ToLowerInvariant();
        string set;
        if (!table.Names.TryGetValue(material, out set)) {
            // Only the word after the last underscore is tried, so "chair_dark_oak" falls back to
            // "oak", never to "dark_oak".
            int tail = material.LastIndexOf('_');
            if (tail < 0 || !table.Names.TryGetValue(material[(tail + 1)..], out set)) {
                return null;
            }
        }
        // A name mapped to an empty set, or to a set missing from "sets", counts as no match.
        return set.Length > 0 && table.Sets.TryGetValue(set, out var look) ? (set, look.Tile, look.Strength) : null;
    }

    // Each mesh is marked once it has been handled, so every item built from it afterwards comes free. Returns how many materials it gave a surface.
    public static int Apply(Node model) {
        if (model == null) {
            return 0;
        }
        int applied = model is MeshInstance3D root && root.Mesh is { } own ? Apply(own) : 0;
        foreach (Node child in model.FindChildren("*", nameof(MeshInstance3D), true, false)) {
            if (child is MeshInstance3D instance && instance.Mesh is { } mesh) {
                applied += Apply(mesh);
            }
        }
        return applied;
    }

    public static int Apply(Mesh mesh) {
        // The mark is set before any surface is looked at, even when none end up changed, so a
        // mesh is never tried twice.
        if (mesh.HasMeta(Prepared)) {
            return 0;
        }
        mesh.SetMeta(Prepared, true);
        int applied = 0;
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++) {
            // Surfaces that are textured, glowing or see-through keep their authored look.
            if (mesh.SurfaceGetMaterial(surface) is not BaseMaterial3D source || source.AlbedoTexture != null || source.EmissionEnabled || source.Transparency != BaseMaterial3D.TransparencyEnum.Disabled) {
                continue;
            }
            (string Set, float Tile, float Strength)? look = SurfaceFor(source.ResourceName);
            if (look is not { } resolved) {
                continue;
            }
            // Rings read across the grain, not along it, so the endgrain picture is laid on the model rather than off it.
            Material material = resolved.Set == EndGrain ? Disc(mesh, surface, source) : SurfaceTextures.Triplanar(source, resolved.Set, resolved.Tile, resolved.Strength, source.CullMode == BaseMaterial3D.CullModeEnum.Disabled);
            // A null from either builder leaves the original material in place.
            if (material != null) {
                mesh.SurfaceSetMaterial(surface, material);
                applied++;
            }
        }
        return applied;
    }

    // The same material laid flat on its ends instead of wrapped round, which is how a lathe turned piece reads - diameter rings across the middle, grain on the sides. Triplanar's dominant axis varies across one surface, so left alone it would streak the grain over a stick lying down and flip the rings over one that was dropped standing on end.
    private static Material Disc(Mesh mesh, int surface, BaseMaterial3D source) {
        if (TreeMaterial.EndGrain is not { } texture || mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex].AsVector3Array() is not { Length: > 0 } vertices) {
            return null;
        }
        Aabb box = new(vertices[0], Vector3.Zero);
        foreach (Vector3 vertex in vertices) {
            box = box.Expand(vertex);
        }
        Vector3 size = box.Size;
        // The longest axis is taken as the grain; ties go to X, then Y.
        int along = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
        // With size (0.1, 1.2, 0.08), along is 1 and across is 0.1, so scale is 10 and one texture
        // width spans the section.
        float across = (float)Mathf.Max(along == 0 ? size.Y : size.X, along == 2 ? size.Y : size.Z);
        // The floor keeps a flat surface from dividing by zero.
        float scale = 1f / Mathf.Max(across, 1e-4f);
        Vector3 center = box.GetCenter();
        Vector3 uvScale = new(scale, scale, scale);
        // This puts the box centre at UV 0.5, so the rings centre on the piece.
        Vector3 uvOffset = new(0.5f - (float)center.X * scale, 0.5f - (float)center.Y * scale, 0.5f - (float)center.Z * scale);
        (Material Source, Vector3 Scale, Vector3 Offset) key = (source, uvScale, uvOffset);
        // Surfaces with the same source material and the same bounds share one prepared material.
        if (!DiscCache.TryGetValue(key, out Material prepared)) {
            BaseMaterial3D replacement = (BaseMaterial3D)source.Duplicate();
            Color tint = source.AlbedoColor;
            // The tint is scaled so its brightest channel is 1, then taken halfway to white: (0.4,
            // 0.2, 0.1) becomes (1, 0.5, 0.25), then (1, 0.75, 0.625). The 0.001 floor covers
            // black, and alpha is forced to 1.
            float brightest = Mathf.Max(tint.R, Mathf.Max(tint.G, Mathf.Max(tint.B, 0.001f)));
            replacement.AlbedoColor = Colors.White.Lerp(new Color(tint.R / brightest, tint.G / brightest, tint.B / brightest, 1f), 0.5f);
            replacement.AlbedoTexture = texture;
            replacement.Uv1Triplanar = true;
            // Object space keeps the rings on the ends however the item is turned.
            replacement.Uv1WorldTriplanar = false;
            replacement.Uv1TriplanarSharpness = 8f;
            replacement.Uv1Scale = uvScale;
            replacement.Uv1Offset = uvOffset;
            replacement.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
            DiscCache[key] = prepared = replacement;
        }
        return prepared;
    }

    // The texture sets and the way each surface sits in the world, both from the dataset: tile is how big one turn of the material is in metres, strength how much of the picture shows through.
    private static Table Read() {
        if (!FileAccess.FileExists(DataPath) || Json.ParseString(FileAccess.GetFileAsString(DataPath)).AsGodotDictionary() is not { } root) {
            GD.PrintErr("ItemSkin: cannot read ", DataPath, "; items stay flat-coloured.");
            return new Table(new Dictionary<string, (float, float)>(), new Dictionary<string, string>());
        }
        var sets = new Dictionary<string, (float Tile, float Strength)>();
        var names = new Dictionary<string, string>();
        if (root.TryGetValue("sets", out Variant setsValue)) {
            foreach (KeyValuePair<Variant, Variant> entry in setsValue.AsGodotDictionary()) {
                Godot.Collections.Dictionary fields = entry.Value.AsGodotDictionary();
                // Tile defaults to 0.3 and never drops below 0.02. Strength defaults to 1 and is
                // held within 0 to 2.
                float tile = fields.TryGetValue("tile", out Variant tileValue) ? (float)tileValue.AsDouble() : 0.3f;
                float strength = fields.TryGetValue("strength", out Variant strengthValue) ? (float)strengthValue.AsDouble() : 1f;
                sets[entry.Key.AsString()] = (Mathf.Max(tile, 0.02f), Mathf.Clamp(strength, 0f, 2f));
            }
        }
        if (root.TryGetValue("names", out Variant namesValue)) {
            foreach (KeyValuePair<Variant, Variant> entry in namesValue.AsGodotDictionary()) {
                // Keys are lowercased to match lookups, but values are not, so each value must
                // spell a "sets" key exactly.
                names[entry.Key.AsString().ToLowerInvariant()] = entry.Value.AsString();
            }
        }
        return new Table(sets, names);
    }

    private sealed record Table(Dictionary<string, (float Tile, float Strength)> Sets, Dictionary<string, string> Names);
}
