using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// The player's eye colour — a direct model tint, not an outfit slot: a head has one pair
/// (<see cref="Appearance.EyeColour"/>).
/// </summary>
/// <remarks>
/// Surfaces whose material is <see cref="IrisMaterial"/> or <see cref="LimbusMaterial"/> get
/// a shared colour material as an override, <b>never by mutating the imported one</b>, so the
/// rest of the eye keeps its authored look. The limbus takes a darker shade of the iris.
/// </remarks>
public static class Eyes
{
    public const string IrisMaterial = "EyeIris";
    public const string LimbusMaterial = "EyeLimbus";

    /// <summary>The default eye colour.</summary>
    public static Color Default => Presets[1].Colour;

    /// <summary>
    /// The preset a colour is, for naming it — otherwise the hex code, which is still a
    /// colour and still accepted.
    /// </summary>
    public static string NameOf(Color colour)
    {
        // The match is approximate, so a colour that has been through float rounding still names
        // its preset.
        foreach (var (name, value) in Presets)
            if (value.IsEqualApprox(colour)) return name;

        // Alpha is dropped, giving a form such as "#5B8FC7".
        return "#" + colour.ToHtml(includeAlpha: false).ToUpperInvariant();
    }

    /// <summary>
    /// The colour made opaque: red, green and blue are kept, alpha is set to one.
    /// </summary>
    public static Color Sanitise(Color colour) => new(colour.R, colour.G, colour.B, 1f);

    public static int Apply(Node model, Color iris)
    {
        // The colour is made opaque first, so cache keys and materials never differ only by alpha.
        iris = Sanitise(iris);

        int painted = 0;
        foreach (var mesh in EyeMeshes(model))
        {
            for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
            {
                // A surface with no material matches neither name and is left alone.
                string name = mesh.Mesh.SurfaceGetMaterial(i)?.ResourceName ?? string.Empty;
                // This is a prefix match, so suffixed copies such as "EyeIris.001" are painted
                // too.
                bool limbus = name.StartsWith(LimbusMaterial, StringComparison.Ordinal);
                bool iris_ = name.StartsWith(IrisMaterial, StringComparison.Ordinal);
                if (!iris_ && !limbus) continue;

                mesh.SetSurfaceOverrideMaterial(i, Material(iris, limbus));
                painted++;
            }
        }
        // Zero means no eye surfaces were found.
        return painted;
    }

    private static StandardMaterial3D Material(Color iris, bool limbus)
    {
        // There is one material per colour and role, shared by every eye that uses it. The cache
        // only grows, by one entry per distinct colour.
        if (!Cache.TryGetValue((iris, limbus), out var material))
        {
            // Darkened(0.55) keeps 45% of each channel for the limbus.
            material = new StandardMaterial3D
            {
                AlbedoColor = limbus ? iris.Darkened(0.55f) : iris,
                Roughness = 0.18f,
                MetallicSpecular = 0.6f,
            };
            Cache[(iris, limbus)] = material;
        }
        return material;
    }

    private static IEnumerable<MeshInstance3D> EyeMeshes(Node node)
    {
        // Only mesh nodes whose name ends in "Eyes" (case-sensitive) are painted. The walk covers
        // the whole subtree, including children of a match.
        if (node is MeshInstance3D mesh && mesh.Mesh != null && node.Name.ToString().EndsWith("Eyes", StringComparison.Ordinal))
            yield return mesh;

        foreach (Node child in node.GetChildren())
            foreach (var m in EyeMeshes(child)) yield return m;
    }

    /// <summary>The named eye colours a player can pick from.</summary>
    public static readonly (string Name, Color Colour)[] Presets =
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
        ("Dark Brown", Color.FromHtml("2e1c10")),
    };

    private static readonly Dictionary<(Color, bool), StandardMaterial3D> Cache = new();
}
