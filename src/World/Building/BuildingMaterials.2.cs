/*
 * Rewrites the materials of displayed building meshes so that named surfaces use shared shader
 * materials. Apply walks a node tree and handles each mesh: surfaces named glass get the single
 * shared Glass material, and surfaces whose name maps to a texture get a cached surface-shader
 * material. Each mesh that mixes glass with other surfaces is then split into an opaque mesh and a
 * glass child. Results are stored as mesh metadata, so repeated calls on shared meshes reuse the
 * earlier work. Stone materials are recorded as they are made, which lets ConcreteTwin swap them
 * for concrete later.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Decorates displayed building meshes with the shared surface shader. Surfaces are matched
/// by material name so the GLB stays free of textures: a plain material wearing tex_stone
/// reads as stone, one wearing tex_boards as boards, and only flat colour remains in the file.
/// </summary>
public static class BuildingMaterials
{
    private const string TextureDir = "res://Assets/Building/Textures/";

    /// <summary>
    /// Created on first use and then reused, so every glass surface holds this one instance;
    /// SplitGlass and MaterialFor's callers find glass surfaces by comparing against it.
    /// </summary>
    public static Godot.Material Glass => _glass ??= new ShaderMaterial
    {
        ResourceName = "building_glass",
        Shader = GD.Load<Shader>("res://Assets/Shaders/Building/BuildingGlass.gdshader")
    };

    private static Shader _surface;
    private static Godot.Material _glass;
    private static Shader Surface => _surface ??=
        GD.Load<Shader>("res://Assets/Shaders/Building/BuildingSurface.gdshader");
    private static readonly StringName Prepared = "zalteno_building_materials";
    /// <summary>
    /// One material per surface name, tint and anchored flag. tex_frame and tex_boards load the
    /// same texture but still get separate entries, since their paintable setting differs.
    /// </summary>
    private static readonly Dictionary<(string texture, Color tint, bool anchored), Godot.Material> Cache = new();
    /// <summary>
    /// Maps each tex_stone material to the tint and anchored flag it was built with. It is filled
    /// only by MaterialFor, so ConcreteTwin finds stone only on meshes that Apply has already
    /// processed.
    /// </summary>
    private static readonly Dictionary<Godot.Material, (Color ground, bool anchored)> StoneMaterials = new();
    private static readonly StringName ConcreteTwinMeta = "zalteno_concrete_twin";
    private static readonly StringName ParamSkyLightColor = "sky_light_color";
    private static readonly StringName ParamSkyLightEnergy = "sky_light_energy";
    private static readonly StringName ParamSunLightColor = "sun_light_color";
    private static readonly StringName ParamSunLightEnergy = "sun_light_energy";
    private static readonly StringName ParamDayness = "dayness";
    private static readonly StringName ParamIndoors = "indoors";

    /// <summary>
    /// Push the current sky and sun lighting onto the glass, so windows light the same way as
    /// the rest of the building.
    /// </summary>
    public static void UpdateGlassLighting(Color skyColor, float skyEnergy, Color sunColor, float sunEnergy,
        float dayness, float indoors)
    {
        // Reading Glass here creates the material if nothing has used it yet, so lighting can be
        // set before any window exists.
        if (Glass is ShaderMaterial glass)
        {
            glass.SetShaderParameter(ParamSkyLightColor, skyColor);
            glass.SetShaderParameter(ParamSkyLightEnergy, skyEnergy);
            glass.SetShaderParameter(ParamSunLightColor, sunColor);
            glass.SetShaderParameter(ParamSunLightEnergy, sunEnergy);
            glass.SetShaderParameter(ParamDayness, dayness);
            glass.SetShaderParameter(ParamIndoors, indoors);
        }
    }
    private static readonly StringName SolidPart = "zalteno_solid_part";
    private static readonly StringName GlassPart = "zalteno_glass_part";

    public static void Apply(Node root, bool anchored = true)
    {
        // The child list is read before this node may gain a Glass child below, so the recursion
        // at the end does not walk into the new glass node.
        var children = root.GetChildren();
        // A node named Leaf and everything beneath it is treated as free rather than anchored. The
        // flag can only turn from true to false on the way down.
        anchored &= root.Name != "Leaf";
        if (root is MeshInstance3D instance && instance.Mesh != null)
        {
            // Materials are replaced first, because SplitGlass only counts surfaces that already
            // hold the shared Glass material.
            Apply(instance.Mesh, anchored);
            // Only a mesh with both glass and non-glass surfaces is split. The glass part goes to
            // a child that casts no shadow, is left out of GI and shares the parent's render
            // layers.
            if (SplitGlass(instance.Mesh) is { opaque: not null, transparent: not null } split)
            {
                instance.Mesh = split.opaque;
                instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided;
                instance.AddChild(new MeshInstance3D
                {
                    Name = "Glass",
                    Mesh = split.transparent,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                    Layers = instance.Layers
                });
            }
            else
            {
                instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.DoubleSided;
            }
        }
        foreach (var child in children) Apply(child, anchored);
    }

    public static (Mesh opaque, Mesh transparent)? SplitGlass(Mesh mesh)
    {
        // Both metadata entries are written together, so a mesh that was split once returns the
        // same pair to every instance that uses it.
        if (mesh.HasMeta(GlassPart)) return (mesh.GetMeta(SolidPart).As<Mesh>(), mesh.GetMeta(GlassPart).As<Mesh>());
        var glassy = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            if (mesh.SurfaceGetMaterial(surface) == Glass) glassy++;
        // Returns null when there is no glass, when all surfaces are glass, or when the mesh is
        // not an ArrayMesh. A three-surface mesh with one glass surface becomes a two-surface
        // solid mesh and a one-surface glass mesh.
        if (glassy == 0 || glassy == mesh.GetSurfaceCount() || mesh is not ArrayMesh source) return null;

        var solidMesh = new ArrayMesh { ResourceName = mesh.ResourceName };
        var glassMesh = new ArrayMesh { ResourceName = mesh.ResourceName + "_glass" };
        for (var surface = 0; surface < source.GetSurfaceCount(); surface++)
        {
            var material = source.SurfaceGetMaterial(surface);
            var target = material == Glass ? glassMesh : solidMesh;
            target.AddSurfaceFromArrays(
                source.SurfaceGetPrimitiveType(surface),
                source.SurfaceGetArrays(surface));
            // Surfaces are appended in order, so the one just added is always the last index of
            // its target mesh.
            target.SurfaceSetMaterial(target.GetSurfaceCount() - 1, material);
        }
        mesh.SetMeta(SolidPart, solidMesh);
        mesh.SetMeta(GlassPart, glassMesh);
        return (solidMesh, glassMesh);
    }

    public static void Apply(Mesh mesh, bool anchored = true)
    {
        // Runs once per mesh. A later call with a different anchored flag changes nothing, so the
        // first caller's flag stays.
        if (mesh.HasMeta(Prepared))
            return;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            if (mesh.SurfaceGetMaterial(surface) is not StandardMaterial3D material)
                continue;
            var name = material.ResourceName;
            var dot = name.IndexOf('.');
            // Only the part before the first dot is kept, so tex_stone.002 is matched as
            // tex_stone.
            var surfaceName = dot < 0 ? name : name[..dot];
            if (surfaceName == "glass")
            {
                mesh.SurfaceSetMaterial(surface, Glass);
                continue;
            }
            var texture = TextureFor(surfaceName);
            // A surface with no mapped texture keeps its original StandardMaterial3D and stays a
            // flat colour.
            if (texture != null) mesh.SurfaceSetMaterial(surface,
                MaterialFor(surfaceName, texture, material.AlbedoColor, anchored));
        }
        mesh.SetMeta(Prepared, true);
    }

    /// <summary>The concrete twin of a mesh - the same shape, with its stone surfaces
    /// retextured as concrete. Cached on the original so every mesh shares one conversion.
    /// Only an ArrayMesh is converted; any other mesh is its own twin.</summary>
    public static Mesh ConcreteTwin(Mesh mesh)
    {
        if (mesh.HasMeta(ConcreteTwinMeta)) return mesh.GetMeta(ConcreteTwinMeta).As<Mesh>();
        Mesh twin = mesh;
        if (mesh is ArrayMesh source)
        {
            var concrete = new ArrayMesh { ResourceName = source.ResourceName + "_concrete" };
            for (var surface = 0; surface < source.GetSurfaceCount(); surface++)
            {
                var material = source.SurfaceGetMaterial(surface);
                concrete.AddSurfaceFromArrays(
                    source.SurfaceGetPrimitiveType(surface),
                    source.SurfaceGetArrays(surface));
                // Indices line up because surfaces are copied in source order. Each stone material
                // becomes concrete with the stone's tint and anchored flag, and every other
                // material is shared unchanged with the original.
                concrete.SurfaceSetMaterial(surface,
                    material is not null && StoneMaterials.TryGetValue(material, out var stone)
                        ? MaterialFor("tex_concrete", "concrete", stone.ground, stone.anchored)
                        : material);
            }
            twin = concrete;
        }
        mesh.SetMeta(ConcreteTwinMeta, twin);
        return twin;
    }

    /// Which texture a building surface material means, or null for a flat colour. Suffixes
    /// ("tex_frame.003") are ignored so Blender never needs renaming per surface.
    private static string TextureFor(string surface) => surface switch
    {
        "tex_boards" => "boards",
        // Frames, jambs and lintels wear boards too: they are the wall's wood, and outlining
        // openings in a flat colour against boarded walls read as stripes.
        "tex_frame" => "boards",
        "tex_stone" => "stone",
        "tex_shingles" => "shingles",
        _ => null
    };

    private static Godot.Material MaterialFor(string surface, string texture, Color tint, bool anchored)
    {
        var key = (surface, tint, anchored);
        // Repeated requests return the same instance, which keeps the StoneMaterials lookup and
        // material sharing consistent.
        if (Cache.TryGetValue(key, out var cached)) return cached;
        var material = new ShaderMaterial
        {
            ResourceName = $"{surface}_{tint.ToHtml(false)}{(anchored ? "" : "_free")}",
            Shader = Surface
        };
        material.SetShaderParameter("albedo", tint);
        material.SetShaderParameter("texture_albedo",
            GD.Load<Texture2D>(TextureDir + texture + "_albedo.png"));
        material.SetShaderParameter("texture_normal",
            GD.Load<Texture2D>(TextureDir + texture + "_normal.png"));
        material.SetShaderParameter("normal_scale", 0.8f);
        // Shingles are slightly rougher than every other surface.
        material.SetShaderParameter("roughness", surface == "tex_shingles" ? 0.9f : 0.85f);
        // Only concrete sets its own texture span; every other surface keeps the shader's setting.
        if (surface == "tex_concrete")
            material.SetShaderParameter("texture_span", new Vector2(1.8f, 1.35f));
        material.SetShaderParameter("paintable", surface != "tex_frame");
        // Free objects fit the world they land in.
        material.SetShaderParameter("anchored", anchored);
        Cache[key] = material;
        // Only stone is registered, so ConcreteTwin converts stone surfaces and nothing else.
        if (surface == "tex_stone") StoneMaterials[material] = (tint, anchored);
        return material;
    }
}
