using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Human eyes: the eyeball's ``EyeIris`` / ``EyeLimbus`` materials. An eye colour override
/// recolours both disc materials with the chosen colour -- the iris itself, and its darkened
/// ring (the limbus). A template without those material names leaves the colour unused.
/// </summary>
public static class Eyes
{
    public const string IrisMaterial = "EyeIris";
    public const string LimbusMaterial = "EyeLimbus";

    /// <summary>
    /// The iris colour a new human starts on: the second preset.
    /// </summary>
    public static Color Default => Presets[1].colour;

    // —————————————————————————————————————————————————————————————————
    //  Iris colour
    // —————————————————————————————————————————————————————————————————

    /// <summary>Swatch display order: blues, greys, greens, then hazel through to dark brown.</summary>
    public static readonly (string name, Color colour)[] Presets =
    {
        ("Ice Blue", Color.FromHtml("9cc3d9")),
        ("Sky Blue", Color.FromHtml("5b8fc7")),
        ("Deep Blue", Color.FromHtml("2e5a8c")),
        ("Grey-Blue", Color.FromHtml("6f8797")),
        ("Grey", Color.FromHtml("8c9499")),
        ("Green", Color.FromHtml("5e8a4e")),
        ("Grey-Green", Color.FromHtml("7a8c6a")),
        ("Hazel", Color.FromHtml("8a6e3a")),
        ("Amber", Color.FromHtml("b07a2a")),
        ("Light Brown", Color.FromHtml("7a5230")),
        ("Brown", Color.FromHtml("55341c")),
        ("Dark Brown", Color.FromHtml("2e1c10"))
    };

    /// <summary>Display name for a chosen iris colour: its preset's name, else a hex fallback.</summary>
    public static string NameOf(Color colour)
    {
        // Exact equality would miss a preset after a float round trip, so matching is approximate;
        // the first preset in display order wins.
        foreach (var (name, preset) in Presets)
            if (preset.IsEqualApprox(colour)) return name;
        // Colours off the presets fall back to six hex digits without alpha, e.g. "#5B8FC7".
        return "#" + colour.ToHtml(false).ToUpperInvariant();
    }

    // A chosen iris colour with no alpha, because an eye is never transparent.
    public static Color Sanitise(Color colour) => new(colour.R, colour.G, colour.B, 1f);

    // —————————————————————————————————————————————————————————————————
    //  Eye materials (surface overrides, so the shared eye meshes stay intact)
    // —————————————————————————————————————————————————————————————————

    // One material per distinct (colour, limbus) pair, shared by every eye copy wearing it.
    private static readonly Dictionary<(Color, bool), StandardMaterial3D> Cache = new();

    /// <summary>
    /// Recolours every eye mesh's iris and limbus surfaces with override materials -- the iris
    /// colour itself, and a darkened ring for the limbus. A model without those materials
    /// changes nothing. Returns the number of surfaces changed.
    /// </summary>
    public static int Apply(Node model, Color iris)
    {
        // Sanitising first means colours differing only in alpha share a cache key and one
        // material.
        var colour = Sanitise(iris);
        var applied = 0;

        foreach (var mesh in EyeMeshes(model))
            for (var i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
            {
                // A surface without a material yields an empty name, which neither prefix matches,
                // so it is skipped.
                var name = ((Resource)mesh.Mesh.SurfaceGetMaterial(i))?.ResourceName ?? string.Empty;
                // Prefix rather than exact match, so materials named e.g. "EyeIris.001" are still
                // recoloured.
                var iris_ = name.StartsWith(IrisMaterial, StringComparison.Ordinal);
                var limbus = name.StartsWith(LimbusMaterial, StringComparison.Ordinal);
                if (!(iris_ || limbus)) continue;

                // Setting an override rather than editing the surface material leaves the shared
                // mesh's own material untouched for other instances.
                mesh.SetSurfaceOverrideMaterial(i, Material(colour, limbus));
                applied++;
            }

        return applied;
    }

    private static StandardMaterial3D Material(Color iris, bool limbus)
    {
        // The cache is never pruned, so every distinct colour chosen keeps its two materials
        // alive.
        if (!Cache.TryGetValue((iris, limbus), out var material))
        {
            // The limbus takes the iris colour darkened by 55 percent, so it keeps the same hue.
            Cache[(iris, limbus)] = material = new()
            {
                AlbedoColor = limbus ? iris.Darkened(.55f) : iris,
                Roughness = .18f,  // wet, like the ball above it
                MetallicSpecular = .6f,
            };
        }

        return material;
    }

    // Depth-first walk for the meshes whose node name ends in ``Eyes``.
    private static IEnumerable<MeshInstance3D> EyeMeshes(Node node)
    {
        // The name check is ordinal and case-sensitive; a node named "eyes" is not found.
        if (node is MeshInstance3D { Mesh: not null } mesh && mesh.Name.ToString().EndsWith("Eyes", StringComparison.Ordinal))
            yield return mesh;
        foreach (var child in node.GetChildren())
            foreach (var found in EyeMeshes(child))
                yield return found;
    }
}
