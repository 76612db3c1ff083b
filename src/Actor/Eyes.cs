namespace Zalteno.Core.Actor;

using System.Collections.Generic;
using Godot;

/// <summary>Finding the eyes of a fitted model and deciding their colour.</summary>
public static class Eyes
{
    /// <summary>
    /// Names of the iris and limbus materials, matched as prefixes of
    /// <c>ResourceName</c>.
    /// </summary>
    public const string IrisMaterial = "EyeIris";
    public const string LimbusMaterial = "EyeLimbus";

    /// <summary>The named iris colours. A colour that is not here is still
    /// accepted.</summary>
    public static readonly (string Name, Color Iris)[] Presets =
    {
        ("Ice Blue",    Color.FromHtml("9cc3d9")),
        ("Sky Blue",    Color.FromHtml("5b8fc7")),
        ("Deep Blue",   Color.FromHtml("2e5a8c")),
        ("Grey-Blue",   Color.FromHtml("6f8797")),
        ("Grey",        Color.FromHtml("8c9499")),
        ("Green",       Color.FromHtml("5e8a4e")),
        ("Grey-Green",  Color.FromHtml("7a8c6a")),
        ("Hazel",       Color.FromHtml("8a6e3a")),
        ("Amber",       Color.FromHtml("b07a2a")),
        ("Light Brown", Color.FromHtml("7a5230")),
        ("Brown",       Color.FromHtml("55341c")),
        ("Dark Brown",  Color.FromHtml("2e1c10")),
    };

    /// <summary>
    /// Sky Blue, so reordering Presets changes the default.
    /// </summary>
    public static Color Default => Presets[1].Iris;

    /// <summary>The name of a preset, or the colour itself in hex, so that a
    /// bespoke eye that landed exactly on one of these still reads sanely.</summary>
    public static string NameOf(Color colour)
    {
        foreach (var (name, iris) in Presets)
            if (iris.IsEqualApprox(colour)) return name;
        // Alpha is left out, giving "#RRGGBB".
        return "#" + colour.ToHtml(false).ToUpperInvariant();
    }

    /// <summary>The colour made fully opaque.</summary>
    public static Color Sanitise(Color colour) =>
        new(colour.R, colour.G, colour.B, 1f);

    /// <summary>
    /// Recolours the iris and limbus materials of <paramref name="model"/>'s
    /// eye meshes in place and returns how many surfaces were tinted.
    /// </summary>
    public static int Apply(Node model, Color iris)
    {
        // Made opaque first so the cache key and the material never differ by alpha alone.
        iris = Sanitise(iris);
        var tinted = 0;
        foreach (var m in EyeMeshes(model))
            for (var i = 0; i < m.Mesh.GetSurfaceCount(); i++)
            {
                // A surface without a material gets an empty name and matches neither prefix.
                var name = ((Resource)m.Mesh.SurfaceGetMaterial(i))?.ResourceName ?? string.Empty;
                var isIris = name.StartsWith(IrisMaterial, System.StringComparison.Ordinal);
                var isLimbus = name.StartsWith(LimbusMaterial, System.StringComparison.Ordinal);
                if (isIris || isLimbus)
                {
                    // One material per colour and part, reused on every call.
                    m.SetSurfaceOverrideMaterial(i, Material(iris, isLimbus));
                    tinted++;
                }
            }
        return tinted;
    }

    /// <summary>One material per iris colour and part, kept for the life of
    /// the process.</summary>
    private static readonly Dictionary<(Color Iris, bool Limbus), StandardMaterial3D> Cache = new();

    private static StandardMaterial3D Material(Color iris, bool limbus)
    {
        // Colour keys are exact, so two nearly equal colours make two materials; the cache never
        // shrinks.
        if (!Cache.TryGetValue((iris, limbus), out var material))
        {
            material = new StandardMaterial3D
            {
                AlbedoColor = limbus ? iris.Darkened(.55f) : iris,
                Roughness = .18f,
                MetallicSpecular = .6f,
            };
            Cache[(iris, limbus)] = material;
        }
        return material;
    }

    private static IEnumerable<MeshInstance3D> EyeMeshes(Node node)
    {
        // Only meshes whose node name ends in "Eyes" count; the whole tree under the model is
        // searched, the root included.
        if (node is MeshInstance3D m && m.Mesh is not null && m.Name.ToString().EndsWith("Eyes", System.StringComparison.Ordinal))
            yield return m;
        foreach (var child in node.GetChildren(false))
            foreach (var inner in EyeMeshes(child))
                yield return inner;
    }
}
