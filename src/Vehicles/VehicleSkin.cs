using System;
using System.Linq;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Gives wrecks their metal back. Their models are the shared kit rendered with PLAIN colors —
/// <c>Metal_Paint_Red</c> is a flat red box, deliberately: the real parts get the real look from a
/// MATERIAL ASSET (base_color / Normal_OpenGL / arm, ambientCG), the wrecks reuse exactly that
/// mechanism, and the look improves without a single model being remade. And EFFICIENTLY: several
/// THOUSAND wrecks mount the kit, so a first version with five textures per wreck (15,000 texture
/// resources) loaded for half a second on every entry into a region. What really happens is two
/// textures — colour and normal — PER KIND OF SURFACE: the metal or paint, the rubber of a tyre,
/// the canvas of a rope. Metal's arm lands in the NORMAL'S ALPHA rather than in a second ORM
/// texture (see <see cref="SurfaceTextures.Triplanar"/> — Godot reads roughness from the normal's
/// alpha when a material has none of its own, so one fetch does all three channels).
/// </summary>
public static class VehicleSkin
{
    /// <summary>Which material set a kit surface takes, by its name: the prefix is the part (see
    /// scripts/build_wrecks.py), the suffix the material — STANDARD_TEXTURE_SET in
    /// tools/check_assets.py. ONE face of a wreck is ~0.7 × 1.6 m and must stay readable, so the
    /// scale is set here per material rather than borrowed wholesale.</summary>
    internal static (string Folder, float Metres)? SurfaceFor(string materialName)
    {
        // Example: "Tank_Hull.001" becomes the stem "Tank_Hull", then the suffix "Hull", which
        // maps to ("Paint", 1.6). A name starting with '.' is kept whole.
        var stem = materialName;
        int dot = stem.IndexOf('.');
        if (dot > 0)
            stem = stem[..dot]; // a repeat of the same material: "Metal_Paint_Red.001" — Godot NAMES the twin
        int cut = stem.LastIndexOf('_');
        // With no underscore the whole stem is the suffix, so a surface named just "Rope" maps to
        // canvas.
        string suffix = cut < 0 ? stem : stem[(cut + 1)..];
        // The match is case-sensitive; an unmatched suffix gives null and the surface stays a
        // plain colour.
        return suffix switch
        {
            // Paint reads as BIG smooth plates (it is stretched across them); metal reads as rivets.
            "Paint" or "Red" or "Hull" or "Roof" or "Fender" or "Bottom" => ("Paint", 1.6f),
            "Black" or "Steel" or "Metal" or "Frame" or "Dark" or "Grey" or "Engine" or "Chrome"
                or "Radome" or "Rim" or "Exhaust" => ("Sheet", 1f),
            // Tube names a BOAT's pneumatic fender, and a forgotten ring found floating in a harbour
            // is closer to rubber than to anything the sheet did to it.
            "Tyre" or "Tube" or "Deck" or "Rubber" or "Rub" => ("Rubber", 0.6f),
            // Rope is what the rigging and carriage lashings are made of; Webbing the fan-hitch
            // straps and canopy tie-downs (which named a METAL set, until v15.3.8 — straps are not steel).
            "Rope" or "Canvas" or "Webbing" or "Harness" => ("Canvas", 0.8f),
            // Seat is LEATHER, not fabric (v15.3.4): woven canvas tightens around a back like a
            // bag — both floats reported "rynkige seter med 45 grader" — and creases on an
            // organic seat are an asset property, not a bigger repeat.
            "Seat" => ("Leather", 0.8f),
            "Plank" => ("Planks", 2f),
            _ => null,
        };
    }

    /// <summary>
    /// Skins every kit surface that is still a bare colour. Idempotent, and safely repeated: anything
    /// already textured is left alone. Returns how many surfaces were skinned.
    /// </summary>
    public static int Apply(Node model)
    {
        int skinned = 0;
        // Recursive, and owned = false also finds meshes not owned by the scene root, such as
        // those inside instanced sub-scenes.
        foreach (var mi in model.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
        {
            if (mi.Mesh is null)
                continue;

            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                // This is what makes repeated calls harmless: a surface skinned by an earlier call
                // already carries the override set below.
                if (mi.GetSurfaceOverrideMaterial(s) is not null)
                    continue; // already skinned, or given a material of its own

                // Only BaseMaterial3D surfaces are mapped; shader materials and surfaces with no
                // material are skipped.
                if (mi.Mesh.SurfaceGetMaterial(s) is not BaseMaterial3D flat)
                    continue;

                // Only the plain kit colours: a bare part, no emission (coals are molten, the
                // lantern and forge are fires), no transparency (glass).
                if (flat.AlbedoTexture is not null || flat.EmissionEnabled || flat.Transparency != BaseMaterial3D.TransparencyEnum.Disabled)
                    continue;

                // Named by the ENGINE, not by whoever made the kit: Godot writes a DUPLICATE material
                // resource as `Metal_Paint_Red.001`, and SurfaceFor strips that twin suffix so the
                // surface still finds its material set.
                var mapped = SurfaceFor(flat.ResourceName);
                if (mapped is not { } tex)
                    continue;

                var skin = SurfaceTextures.Triplanar(flat, tex.Folder, tex.Metres, 1f, false);
                // With no skin set the surface keeps no override, so a later Apply tries it again.
                if (skin is null)
                    continue;

                // Overridden per instance: the mesh and its flat material are shared resources,
                // and other users of them stay unchanged.
                mi.SetSurfaceOverrideMaterial(s, skin);
                skinned++;
            }
        }

        return skinned;
    }
}
