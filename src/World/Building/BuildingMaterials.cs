using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The house's surface language. Imported surfaces are matched on the tex_
/// name of the Blender material they were built with, and each is given a
/// shared, tinted shader material:
///   tex_boards   -> boards
///   tex_frame    -> boards (not anchored, not paintable)
///   tex_stone    -> stone
///   tex_shingles -> shingles
/// Surfaces named glass get the shared glass material and are split off into
/// their own instance. Stone and shingle surfaces also get a snow shell.
/// </summary>
public static class BuildingMaterials
{
    private static readonly StringName Prepared = "zalteno_building_materials";
    private const string TextureDir = "res://Assets/Building/Textures/";
    private static readonly Dictionary<(string surface, Color tint, bool anchored), Material> Cache = new();
    // Stone only: which tint and mode each stone material was made with, so a
    // concrete twin of a mesh can be given matching materials.
    private static readonly Dictionary<Material, (Color tint, bool anchored)> StoneMaterials = new();
    private static readonly StringName ConcreteTwinMeta = "zalteno_concrete_twin";
    private static readonly StringName SolidPart = "zalteno_solid_part";
    private static readonly StringName GlassPart = "zalteno_glass_part";

    private static Shader _surface;
    private static Shader Surface => _surface ??=
        GD.Load<Shader>("res://Assets/Shaders/Building/BuildingSurface.gdshader");

    private static readonly StringName ParamSkyLightColor = "sky_light_color";
    private static readonly StringName ParamSkyLightEnergy = "sky_light_energy";
    private static readonly StringName ParamSunLightColor = "sun_light_color";
    private static readonly StringName ParamSunLightEnergy = "sun_light_energy";
    private static readonly StringName ParamDayness = "dayness";
    private static readonly StringName ParamIndoors = "indoors";
    private static readonly StringName ParamWeatherExposure = "weather_exposure";

    public static Material Glass
    {
        get
        {
            if (_glass != null)
                return _glass;
            _glass = new ShaderMaterial {
                ResourceName = "building_glass",
                Shader = GD.Load<Shader>("res://Assets/Shaders/Building/BuildingGlass.gdshader"),
            };
            return _glass;
        }
    }
    private static Material _glass;

    /// <summary>
    /// Set how exposed the stuff under this node is to rain and snow, from 0
    /// (indoors) to 1 (fully open). Set as an instance shader parameter so the
    /// materials stay shared. Glass instances are left out.
    /// </summary>
    public static void SetWeatherExposure(Node root, float exposure)
    {
        // The Glass child made in Apply is skipped by its name; every other mesh instance below
        // root is set.
        if (root is MeshInstance3D mi && mi.Name != "Glass")
            mi.SetInstanceShaderParameter(ParamWeatherExposure, exposure);
        foreach (var child in root.GetChildren())
            SetWeatherExposure(child, exposure);
    }

    /// <summary>
    /// Set the light the shared glass material is lit with.
    /// </summary>
    public static void UpdateGlassLighting(Color skyColor, float skyEnergy,
        Color sunColor, float sunEnergy, float dayness, float indoors)
    {
        // Glass is one shared material, so a single call relights every glass instance.
        if (Glass is not ShaderMaterial glass)
            return;
        glass.SetShaderParameter(ParamSkyLightColor, skyColor);
        glass.SetShaderParameter(ParamSkyLightEnergy, skyEnergy);
        glass.SetShaderParameter(ParamSunLightColor, sunColor);
        glass.SetShaderParameter(ParamSunLightEnergy, sunEnergy);
        glass.SetShaderParameter(ParamDayness, dayness);
        glass.SetShaderParameter(ParamIndoors, indoors);
    }

    public static void Apply(Node root, bool anchored = true)
    {
        // Taken before the glass part is added, so the new child isn't visited.
        var children = root.GetChildren();
        // Once a node named Leaf is passed, anchored stays false for everything beneath it,
        // whatever its descendants are called.
        anchored &= root.Name != "Leaf";
        if (root is MeshInstance3D instance)
        {
            var mesh = instance.Mesh;
            if (mesh != null)
            {
                // This must run before SplitGlass, which finds glass surfaces by comparing against
                // the shared Glass material that this call assigns.
                Apply(mesh, anchored);
                // Glass goes to its own instance, which casts no shadow and
                // takes no part in global illumination.
                if (SplitGlass(mesh) is (Mesh solid, Mesh glass) split &&
                    solid != null && glass != null)
                {
                    instance.Mesh = solid;
                    instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided;
                    instance.AddChild(new MeshInstance3D {
                        Name = "Glass", Mesh = glass,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                        GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                        Layers = instance.Layers,
                    });
                }
                else
                    instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided;
            }
        }
        foreach (var child in children)
            Apply(child, anchored);
    }

    /// <summary>
    /// One part's mesh, divided in two: the solid shell, and its glass.
    /// Null when the mesh has no glass, only glass, or isn't an ArrayMesh.
    /// </summary>
    public static (Mesh solid, Mesh glass)? SplitGlass(Mesh mesh)
    {
        // The result is kept on the mesh, so every instance sharing it gets
        // the same two halves.
        if (mesh.HasMeta(GlassPart))
            return (mesh.GetMeta(SolidPart).As<Mesh>(), mesh.GetMeta(GlassPart).As<Mesh>());

        int glass = 0;
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            if (mesh.SurfaceGetMaterial(i) == Glass)
                glass++;
        // A null result is not stored in meta, so meshes without a split are recounted on every
        // call.
        if (glass == 0 || glass == mesh.GetSurfaceCount() || mesh is not ArrayMesh arrays)
            return null;

        var solid = new ArrayMesh { ResourceName = mesh.ResourceName };
        var windows = new ArrayMesh { ResourceName = mesh.ResourceName + "_glass" };
        for (int i = 0; i < arrays.GetSurfaceCount(); i++)
        {
            var material = arrays.SurfaceGetMaterial(i);
            // Each half keeps the surfaces in their original order, but their indices are
            // renumbered.
            var target = material == Glass ? windows : solid;
            target.AddSurfaceFromArrays(arrays.SurfaceGetPrimitiveType(i),
                arrays.SurfaceGetArrays(i));
            target.SurfaceSetMaterial(target.GetSurfaceCount() - 1, material);
        }
        mesh.SetMeta(SolidPart, solid);
        mesh.SetMeta(GlassPart, windows);
        return (solid, windows);
    }

    /// <summary>
    /// A vertex as a set key, rounded to the millimetre on each axis.
    /// </summary>
    internal static Vector3I SeamCell(Vector3 p) => new(
        Mathf.RoundToInt(p.X * 1000),
        Mathf.RoundToInt(p.Y * 1000),
        Mathf.RoundToInt(p.Z * 1000));

    /// <summary>
    /// One edge's two endpoints in a canonical order, so the key is the same
    /// whichever way the edge is walked.
    /// </summary>
    internal static (Vector3I, Vector3I) SeamKey(Vector3 a, Vector3 b)
    {
        // Endpoints within half a millimetre of each other can share a cell, for example 0.0014
        // and 0.0011 both round to 1.
        var ka = SeamCell(a);
        var kb = SeamCell(b);
        // The endpoints are ordered by X, then Y, then Z, so for example (0,0,0)-(1,0,0) and
        // (1,0,0)-(0,0,0) give the same key.
        return ka.X != kb.X ? (ka.X < kb.X ? (ka, kb) : (kb, ka))
            : ka.Y != kb.Y ? (ka.Y < kb.Y ? (ka, kb) : (kb, ka))
            : ka.Z < kb.Z ? (ka, kb) : (kb, ka);
    }

    public static void Apply(Mesh mesh, bool anchored = true)
    {
        // A shared mesh is prepared only once, so the anchored value of the first call wins and a
        // second call adds no second snow shell.
        if (mesh.HasMeta(Prepared))
            return;
        // Shells are appended only after the loop, so the surface indices recorded here stay valid
        // and the loop never visits a shell.
        var vertical = new List<(ArrayMesh mesh, int surface, bool stone)>();
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            if (mesh.SurfaceGetMaterial(i) is not StandardMaterial3D m)
                continue;
            // Slot names may carry a dotted suffix (tex_boards.003); the part
            // before the first dot is the material.
            var material = m.ResourceName;
            int dot = material.IndexOf('.');
            var surface = dot >= 0 ? material[..dot] : material;
            // The dotted suffix is already stripped here, so glass.001 counts as glass too.
            if (surface == "glass")
            {
                mesh.SurfaceSetMaterial(i, Glass);
                continue;
            }
            var texture = TextureFor(surface);
            // Names with no texture keep their imported material.
            if (texture == null)
                continue;
            // tex_frame is never anchored, whatever the caller passes.
            mesh.SurfaceSetMaterial(i, MaterialFor(surface, texture, m.AlbedoColor,
                anchored && surface != "tex_frame"));
            // Shingle and stone surfaces get a snow shell.
            if (mesh is ArrayMesh arrays && (surface == "tex_shingles" || surface == "tex_stone"))
                vertical.Add((arrays, i, surface == "tex_stone"));
        }
        foreach (var (arrays, surface, stone) in vertical)
            AddSnowShell(arrays, surface, stone);
        mesh.SetMeta(Prepared, true);
    }

    /// <summary>
    /// The snow shell's material: one for chimneys (narrow only), one for roofs.
    /// </summary>
    private static Material ShellMaterial(bool narrowOnly)
    {
        // Each shell material is created once and shared by every mesh.
        if (narrowOnly && _chimneyShell == null)
        {
            _chimneyShell = new ShaderMaterial {
                ResourceName = "snow_shell_chimney",
                Shader = GD.Load<Shader>("res://Assets/Shaders/Building/SnowShell.gdshader"),
            };
            ((ShaderMaterial)_chimneyShell).SetShaderParameter("narrow_only", true);
        }
        else if (!narrowOnly && _roofShell == null)
        {
            _roofShell = new ShaderMaterial {
                ResourceName = "snow_shell_roof",
                Shader = GD.Load<Shader>("res://Assets/Shaders/Building/SnowShell.gdshader"),
            };
            ((ShaderMaterial)_roofShell).SetShaderParameter("narrow_only", false);
        }
        return narrowOnly ? _chimneyShell : _roofShell;
    }
    private static Material _roofShell;
    private static Material _chimneyShell;

    /// <summary>
    /// Snow shell for a surface, added as a further surface of the same mesh:
    /// the faces that point up far enough, plus a strip along each open edge.
    /// The vertex colour's red channel carries the lift weight.
    /// </summary>
    /// <param name="stone">
    /// Stone needs a steeper face (normal.Y of 0.95 rather than 0.3) to hold
    /// snow, and uses the chimney shell material.
    /// </param>
    private static void AddSnowShell(ArrayMesh mesh, int surfaceIndex, bool stone)
    {
        if (mesh.SurfaceGetPrimitiveType(surfaceIndex) != Mesh.PrimitiveType.Triangles)
            return;
        var arrays = mesh.SurfaceGetArrays(surfaceIndex);
        var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
        var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        if (vertices == null || vertices.Length == 0)
            return;
        // Meshes without indices are read as consecutive vertex triples.
        int Corner(int ai) => indices != null && indices.Length > 0 ? indices[ai] : ai;
        float liftThreshold = stone ? 0.95f : 0.3f;
        var faces = new List<Vector3[]>(); // a, b, c, lift normal
        var halfEdges = new Dictionary<(Vector3I, Vector3I), int>();
        // A trailing group of fewer than three corners is skipped.
        for (int i = 0; i + 2 < (indices != null && indices.Length > 0 ? indices.Length : vertices.Length); i += 3)
        {
            var a = vertices[Corner(i)];
            var b = vertices[Corner(i + 1)];
            var c = vertices[Corner(i + 2)];
            var cross = (b - a).Cross(c - a);
            // This skips faces whose cross product is shorter than 1e-5.
            if (cross.LengthSquared() < 1e-10f)
                continue; // degenerate
            var normal = cross.Normalized();
            // Face the same way as the mesh's own normal.
            if (normals != null && normals.Length > 0 &&
                normal.Dot(normals[Corner(i)]) < 0f)
                normal = -normal;
            // A normal.Y of 0.95 keeps faces within about 18 degrees of level; 0.3 allows up to
            // about 72 degrees.
            if (normal.Y < liftThreshold)
                continue;
            var lift = new[] { a, b, c, normal };
            faces.Add(lift);
            // Count each edge; an edge seen once is an open edge of the shell.
            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                var ek = SeamKey(p, q);
                // An edge shared by two or more upward faces is counted more than once and gets no
                // strip; edges next to steeper or missing faces count once.
                halfEdges[ek] = halfEdges.GetValueOrDefault(ek) + 1;
            }
        }
        if (faces.Count == 0)
            return;
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var colours = new List<Color>();
        void Vertex(Vector3 at, Vector3 along, float lift)
        {
            verts.Add(at);
            norms.Add(along);
            colours.Add(new Color(lift, 0f, 0f, 1f));
        }
        foreach (var f in faces)
        {
            var centroid = (f[0] + f[1] + f[2]) / 3f;
            // Shell faces take the flat face normal, not the mesh's smoothed normals.
            Vertex(f[0], f[3], 1f);
            Vertex(f[1], f[3], 1f);
            Vertex(f[2], f[3], 1f);
            for (int k = 0; k < 3; k++)
            {
                var p = f[k];
                var q = f[(k + 1) % 3];
                if (halfEdges[SeamKey(p, q)] != 1)
                    continue;
                // The seam direction is horizontal and at right angles to the edge.
                var seam = (q - p).Cross(Vector3.Up);
                // This skips edges whose cross product with up is shorter than 1e-4.
                if (seam.LengthSquared() < 1e-8f)
                    continue; // edge along Y
                seam = seam.Normalized();
                // Point away from the face's centroid.
                if (seam.Dot((p + q) * 0.5f - centroid) < 0f)
                    seam = -seam;
                // The strip's six corners sit only at p and q, so it has no area until the lift
                // weight in red raises the top edge.
                Vertex(p, seam, 0f);
                Vertex(q, seam, 0f);
                Vertex(q, seam, 1f);
                Vertex(p, seam, 0f);
                Vertex(q, seam, 1f);
                Vertex(p, seam, 1f);
            }
        }
        // There is no index array: each face gives 3 vertices and each open edge 6, so a lone
        // triangle gives 3 + 18 = 21.
        var arrays2 = new Godot.Collections.Array();
        arrays2.Resize((int)Mesh.ArrayType.Max);
        arrays2[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays2[(int)Mesh.ArrayType.Normal] = norms.ToArray();
        arrays2[(int)Mesh.ArrayType.Color] = colours.ToArray();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays2);
        mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, ShellMaterial(stone));
    }

    /// <summary>
    /// A copy of the mesh with every stone material swapped for concrete of the
    /// same tint and mode. Kept on the mesh, so it is made once.
    /// </summary>
    public static Mesh ConcreteTwin(Mesh mesh)
    {
        // A mesh that isn't an ArrayMesh is stored as its own twin and comes back unchanged.
        if (mesh.HasMeta(ConcreteTwinMeta))
            return mesh.GetMeta(ConcreteTwinMeta).As<Mesh>();
        Mesh twin = mesh;
        if (mesh is ArrayMesh arrays)
        {
            var concrete = new ArrayMesh { ResourceName = arrays.ResourceName + "_concrete" };
            for (int i = 0; i < arrays.GetSurfaceCount(); i++)
            {
                // Only materials made by MaterialFor for tex_stone are found, so the mesh must
                // have been through Apply first.
                var material = arrays.SurfaceGetMaterial(i);
                concrete.AddSurfaceFromArrays(arrays.SurfaceGetPrimitiveType(i),
                    arrays.SurfaceGetArrays(i));
                // Surfaces are copied in order, so index i in the twin matches index i in the
                // source.
                concrete.SurfaceSetMaterial(i,
                    material != null && StoneMaterials.TryGetValue(material, out var stone)
                        ? MaterialFor("tex_concrete", "concrete", stone.tint, stone.anchored)
                        : material);
            }
            twin = concrete;
        }
        mesh.SetMeta(ConcreteTwinMeta, twin);
        return twin;
    }

    /// <summary>
    /// This shares the cache entry of tex_frame surfaces that have the same tint and are anchored;
    /// it is never paintable.
    /// </summary>
    public static Material Boards(Color tint) => MaterialFor("tex_frame", "boards", tint, true);

    /// <summary>
    /// Tag-shaped material names only.
    /// </summary>
    private static string TextureFor(string surface) => surface switch
    {
        "tex_boards" => "boards",
        "tex_frame" => "boards",
        "tex_stone" => "stone",
        "tex_shingles" => "shingles",
        _ => null,
    };

    private static Material MaterialFor(string surface, string texture, Color tint, bool anchored)
    {
        // The key uses the exact Color, so tints that differ even slightly get separate materials.
        if (Cache.TryGetValue((surface, tint, anchored), out var cached))
            return cached;
        var material = new ShaderMaterial {
            ResourceName = surface + "_" + tint.ToHtml(false) + (anchored ? "" : "_free"),
            Shader = Surface,
        };
        material.SetShaderParameter("albedo", tint);
        material.SetShaderParameter("texture_albedo",
            GD.Load<Texture2D>($"{TextureDir}{texture}_albedo.png"));
        material.SetShaderParameter("texture_normal",
            GD.Load<Texture2D>($"{TextureDir}{texture}_normal.png"));
        material.SetShaderParameter("normal_scale", 0.8f);
        // Shingles are a little rougher than the walls.
        material.SetShaderParameter("roughness", surface == "tex_shingles" ? 0.9f : 0.85f);
        if (surface == "tex_concrete")
            material.SetShaderParameter("texture_span", new Vector2(1.8f, 1.35f));
        material.SetShaderParameter("paintable", surface != "tex_frame");
        material.SetShaderParameter("anchored", anchored);
        PaintPatterns.Apply(material);
        Cache[(surface, tint, anchored)] = material;
        // Only stone is recorded, so ConcreteTwin swaps stone surfaces and leaves every other
        // material as it is.
        if (surface == "tex_stone")
            StoneMaterials[material] = (tint, anchored);
        return material;
    }
}
