using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;

// Rain on the PLACE, not just the actors.
//
// World meshes registered here wear a wet-look MATERIAL OVERLAY while the surface is
// wet. The overlay goes on when wetness crosses DryBelow and comes off again when it
// drops back; meshes that already carry some other overlay are left alone.
namespace Zalteno.Core.World.Weather;

/// <summary>
/// Process-wide state. Meshes are held by reference, and a freed mesh stays a key until a prune
/// runs.
/// </summary>
public static class WorldWetLook
{
    /// <summary>Surface wetness below this counts as dry.</summary>
    public const float DryBelow = 0.02f;

    /// <summary>
    /// A struct, so a change to a value read through TryGetValue must be written back into the
    /// dictionary.
    /// </summary>
    private struct Entry { public WetLook.SurfaceKind Kind; public bool Suppressed; }

    private static readonly Dictionary<MeshInstance3D, Entry> Meshes = new();
    /// <summary>
    /// One cached material per SurfaceKind, indexed by (int)kind, so the enum values must run from
    /// 0 without gaps.
    /// </summary>
    private static readonly ShaderMaterial?[] Materials = new ShaderMaterial?[Enum.GetValues<WetLook.SurfaceKind>().Length];

    private static bool _wet;
    /// <summary>
    /// When the count reaches this, freed meshes are dropped and the threshold becomes twice the
    /// surviving count, never below 256. Example: 256 entries with 100 freed leave 156, and the
    /// next prune comes at 312.
    /// </summary>
    private static int _pruneAt = 256;

    /// <summary>Whether the world is currently wet enough to wear the overlay.</summary>
    public static bool IsWet => _wet;

    /// <summary>
    /// Includes freed meshes that no prune has dropped yet.
    /// </summary>
    public static int TrackedCount => Meshes.Count;

    // ------------------------------------------------------------------
    // Activity
    // ------------------------------------------------------------------

    /// <summary>Called every frame this world pass runs; toggles the overlays in and out only on the DryBelow threshold crossing.</summary>
    public static void Step(float surfaceWetness)
    {
        bool wet = surfaceWetness >= DryBelow;
        // Only a crossing does work; a steady state costs one comparison per frame.
        if (wet == _wet) return;
        _wet = wet;
        // Freed meshes must go before the loops below touch their MaterialOverlay.
        PruneInvalid();
        if (wet)
        {
            EnsureMaterials();
            foreach (var (mesh, entry) in Meshes)
                if (!entry.Suppressed) ApplyOverlay(mesh, entry.Kind);
        }
        else
        {
            // Suppressed meshes are cleared too; ClearOverlay removes only this class's materials,
            // so other overlays survive.
            foreach (var mesh in Meshes.Keys) ClearOverlay(mesh);
        }
    }

    // ------------------------------------------------------------------
    // Registration
    // ------------------------------------------------------------------

    /// <summary>
    /// Registers a mesh instance whose lifecycle this registry does not own.
    /// Re-registering the same instance just updates its kind; either way the instance
    /// gets the overlay right now if it's currently wet and not suppressed.
    /// </summary>
    public static void Register(MeshInstance3D mesh, WetLook.SurfaceKind kind)
    {
        if (!GodotObject.IsInstanceValid(mesh)) return;
        if (Meshes.Count >= _pruneAt)
        {
            PruneInvalid();
            _pruneAt = Math.Max(256, Meshes.Count * 2);
        }
        // Suppression survives re-registration; a new mesh starts unsuppressed.
        bool wasSuppressed = Meshes.TryGetValue(mesh, out var existing) && existing.Suppressed;
        Meshes[mesh] = new Entry { Kind = kind, Suppressed = wasSuppressed };
        if (_wet && !wasSuppressed)
        {
            EnsureMaterials();
            ApplyOverlay(mesh, kind);
        }
    }

    /// <summary>
    /// Suppresses or resumes the overlay for every registered mesh under `root`.
    /// Suppressed meshes stay registered but lose the overlay until resumed.
    /// </summary>
    public static void SetSuppressed(Node root, bool suppressed)
    {
        if (root == null || !GodotObject.IsInstanceValid(root)) return;
        Walk(root, mesh =>
        {
            if (!Meshes.TryGetValue(mesh, out var entry) || entry.Suppressed == suppressed) return;
            entry.Suppressed = suppressed;
            // Writes the copy back; without this the flag change is lost.
            Meshes[mesh] = entry;
            if (suppressed) ClearOverlay(mesh);
            else if (_wet)
            {
                EnsureMaterials();
                ApplyOverlay(mesh, entry.Kind);
            }
        });
    }

    /// <summary>Whether a material is one of this class's own overlay materials.</summary>
    public static bool IsOurs(Material? material)
    {
        if (material == null) return false;
        // Reference identity: a copy of one of these materials does not count as ours.
        for (int i = 0; i < Materials.Length; i++)
            if (!ReferenceEquals(Materials[i], material)) continue;
            else return true;
        return false;
    }

    /// <summary>Scene/headless teardown only: drops every registration and clears the wet state.</summary>
    public static void Reset()
    {
        // No prune ran first, so freed meshes are skipped here. The cached materials are kept
        // across Reset.
        foreach (var mesh in Meshes.Keys)
            if (GodotObject.IsInstanceValid(mesh)) ClearOverlay(mesh);
        Meshes.Clear();
        _wet = false;
        _pruneAt = 256;
    }

    /// <summary>
    /// Registers every opaque-unlit MeshInstance3D under `root` with `kind`, skipping
    /// meshes whose name ends in "Eyes". Returns how many meshes were registered.
    /// </summary>
    public static int RegisterTree(Node root, WetLook.SurfaceKind kind, bool skipCustomShaders = true)
    {
        if (root == null || !GodotObject.IsInstanceValid(root)) return 0;
        int added = 0;
        Walk(root, mesh =>
        {
            if (mesh.Name.ToString().EndsWith("Eyes", StringComparison.Ordinal)) return;
            if (!WetLook.IsOpaqueUnlitMesh(mesh, skipCustomShaders)) return;
            Register(mesh, kind);
            // Counts meshes that were already registered as well.
            added++;
        });
        return added;
    }

    /// <summary>Registers the skinned meshes of a humanoid model (skipping "*Eyes"), each with the kind classified for it against the outfit's body mesh; re-registering an already-known mesh just updates its kind.</summary>
    public static int RegisterHumanoid(Node3D model)
    {
        if (model == null || !GodotObject.IsInstanceValid(model)) return 0;
        var outfit = Outfit.For(model);
        // body stays null when the model has no outfit or no matching child.
        var body = outfit != null ? model.FindChild(outfit.Body, true, false) as MeshInstance3D : null;
        int added = 0;
        Walk(model, mesh =>
        {
            // Only skinned meshes are taken.
            if (mesh.Skin == null || mesh.Name.ToString().EndsWith("Eyes", StringComparison.Ordinal))
                return;
            Register(mesh, WetLook.ClassifyHumanoidMesh(mesh, body));
            added++;
        });
        return added;
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private static void EnsureMaterials()
    {
        // Slot 0 stands for the whole array. If the shader fails to load, every slot stays null,
        // the load is tried again on the next call, and ApplyOverlay does nothing.
        if (Materials[0] != null) return;
        var shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Fx/WetSheen.gdshader", null, ResourceLoader.CacheMode.Reuse);
        if (shader == null) return;
        foreach (WetLook.SurfaceKind kind in Enum.GetValues<WetLook.SurfaceKind>())
        {
            Materials[(int)kind] = WetLook.CreateMaterial(shader, kind, true);
        }
    }

    /// <summary>
    /// Puts this class's overlay for `kind` on the mesh, unless the mesh already carries
    /// some other overlay.
    /// </summary>
    private static void ApplyOverlay(MeshInstance3D mesh, WetLook.SurfaceKind kind)
    {
        var material = Materials[(int)kind];
        if (material == null) return;
        // Another overlay already owns this surface - leave it.
        if (mesh.MaterialOverlay != null && !IsOurs(mesh.MaterialOverlay)) return;
        // Our overlay of another kind gets replaced; the reference check skips reassigning the
        // same material.
        if (!ReferenceEquals(mesh.MaterialOverlay, material)) mesh.MaterialOverlay = material;
    }

    private static void ClearOverlay(MeshInstance3D mesh)
    {
        if (IsOurs(mesh.MaterialOverlay)) mesh.MaterialOverlay = null;
    }

    private static void PruneInvalid()
    {
        List<MeshInstance3D>? stale = null;
        // Collected first, because removing keys while enumerating the dictionary throws.
        foreach (var mesh in Meshes.Keys)
            if (!GodotObject.IsInstanceValid(mesh)) (stale ??= []).Add(mesh);
        if (stale == null) return;
        foreach (var mesh in stale) Meshes.Remove(mesh);
    }

    /// <summary>
    /// Depth-first. It visits the root itself and also descends into the children of meshes.
    /// </summary>
    private static void Walk(Node node, Action<MeshInstance3D> visit)
    {
        if (node is MeshInstance3D mesh) visit(mesh);
        foreach (var child in node.GetChildren())
            Walk(child, visit);
    }
}
