using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// The glass of a gun's sight: every lens or glass mesh on the held model gets a clear, faintly
/// tinted pane, darker the more lens the optic has.
/// </summary>
public static class SightGlass
{
    private static readonly Dictionary<float, StandardMaterial3D> Panes = new();

    /// <summary>Puts the sight's glass on the lens meshes of <paramref name="gun"/>.</summary>
    public static void Dress(Node3D gun, SightSpec sight)
    {
        if (gun == null || sight == null) return;
        float lens = Mathf.Clamp(sight.Lens, 0f, 1f);
        if (!Panes.TryGetValue(lens, out var pane))
            Panes[lens] = pane = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.62f, 0.74f, 0.82f, 0.18f + 0.5f * lens),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Metallic = 0.2f,
                Roughness = 0.05f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
        Dress(gun, pane);
    }

    private static void Dress(Node node, StandardMaterial3D pane)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is MeshInstance3D mesh)
            {
                string name = mesh.Name.ToString();
                if (name.Contains("Lens", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Glass", System.StringComparison.OrdinalIgnoreCase))
                    mesh.MaterialOverride = pane;
            }
            Dress(child, pane);
        }
    }
}
