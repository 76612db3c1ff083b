using System.Collections.Generic;
using Godot;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The thermal picture of the world: living bodies, animals, fires and running engines within
/// range wear heat overlays; everything else sits under a dark, flat atmosphere.
/// </summary>
public sealed class ThermalScene(Node Host)
{
    private const float BodyHeat = 1F;
    private const float ZombieHeat = 0.55F;  // Colder than a living body
    private const float FireHeat = 1F;
    private const float ExhaustHeat = 0.95F;
    private const float HeatRange = 2500F;   // m

    // Dark background, flat ambient light at the zombie glow, no post-processing.
    public Godot.Environment? Environment { get; } = new()
    {
        BackgroundMode = Godot.Environment.BGMode.Color,
        BackgroundColor = new Color(0.02F, 0.02F, 0.02F),
        AmbientLightSource = Godot.Environment.AmbientSource.Color,
        AmbientLightColor = new Color(ZombieHeat, ZombieHeat, ZombieHeat),
        AmbientLightEnergy = 1F,
        ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
        TonemapMode = Godot.Environment.ToneMapper.Linear,
        TonemapExposure = 1F,
        FogEnabled = false,
        VolumetricFogEnabled = false,
        GlowEnabled = false,
        SsaoEnabled = false,
        SsilEnabled = false,
        SsrEnabled = false,
        SdfgiEnabled = false,
    };

    // Shared heat materials; each running engine gets its own copy for its exhaust.
    private readonly ShaderMaterial _bodyHeat = HeatMaterial(GD.Load<Shader>("res://Assets/Shaders/Ui/FlirHeat.gdshader"), BodyHeat);
    /// <summary>
    /// There is one material per heat level, because heat is a parameter of the material, not of
    /// the mesh.
    /// </summary>
    private readonly ShaderMaterial _zombieHeat = HeatMaterial(GD.Load<Shader>("res://Assets/Shaders/Ui/FlirHeat.gdshader"), ZombieHeat);
    private readonly ShaderMaterial _fireHeat = HeatMaterial(GD.Load<Shader>("res://Assets/Shaders/Ui/FlirHeat.gdshader"), FireHeat);

    /// <summary>
    /// Each mesh dressed so far, mapped to the overlay it wore before (null included), so it can be
    /// handed back.
    /// </summary>
    private readonly Dictionary<GeometryInstance3D, Material?> _heated = [];
    /// <summary>
    /// Each engine needs its own copy because hot_point differs per vehicle.
    /// </summary>
    private readonly Dictionary<Vehicle, ShaderMaterial> _exhausts = [];

    private static ShaderMaterial HeatMaterial(Shader Shader, float Heat)
    {
        ShaderMaterial Material = new() { Shader = Shader };
        Material.SetShaderParameter("heat", Heat);
        return Material;
    }

    /// <summary>
    /// Heats every body, animal, fire and running engine within range of <paramref name="Eye"/>,
    /// and hands every mesh that left range back its own overlay.
    /// </summary>
    public void Refresh(Vector3 Eye)
    {
        // The range is squared so it can be compared against squared distances: 6,250,000 m².
        const float Range = HeatRange * HeatRange;
        Dictionary<GeometryInstance3D, Material?> Wanted = [];

        // Every player body, remote ones included.
        if (Core.Net.GameSession.Current is { } Session)
        {
            foreach (Node3D Controller in Session.Bodies.Values)
            {
                // Freed and out-of-tree bodies are skipped before GlobalPosition is read.
                if (!GodotObject.IsInstanceValid(Controller) || !Controller.IsInsideTree() || Controller.GlobalPosition.DistanceSquaredTo(Eye) >= Range) continue;
                // Dead players drop out of Wanted, so the next Restore hands their meshes back.
                if (Controller is Actor.Player.PlayerController { IsDead: true }) continue;
                Collect(Controller, _bodyHeat, Wanted);
            }
        }

        // Every animal the field holds; zombies are told apart by species.
        if (AnimalField.Current is { } Field)
        {
            foreach (Node Child in Field.GetChildren(false))
            {
                if (Child is not Animal Live || Live.Record.IsDead || Live.GlobalPosition.DistanceSquaredTo(Eye) >= Range) continue;
                Collect(Live, Live.Record.Species.Id == "zombie" ? _zombieHeat : _bodyHeat, Wanted);
            }
        }

        // Fires: every visible geometry, not only meshes.
        SceneTree Tree = Host.GetTree();
        foreach (Node Point in Tree.GetNodesInGroup(Interned.Name("screenfx_fire")))
        {
            if (Point is not Node3D Spot || Spot.GlobalPosition.DistanceSquaredTo(Eye) >= Range) continue;
            // Fires may be drawn by geometry that is not a mesh, so every GeometryInstance3D
            // counts.
            Collect(Spot, _fireHeat, Wanted, false);
        }

        // Running engines, each with its own exhaust material.
        HashSet<Vehicle> Running = [];
        foreach (Node Spawn in Tree.GetNodesInGroup(Interned.Name("vehicles")))
        {
            if (Spawn is not Vehicle Car || !Car.EngineOn || Car.GlobalPosition.DistanceSquaredTo(Eye) >= Range) continue;
            Running.Add(Car);
            if (!_exhausts.TryGetValue(Car, out ShaderMaterial? Exhaust))
            {
                // The copy is taken from body heat to share its shader, then given exhaust heat
                // and a hot_radius of 1.4.
                Exhaust = (ShaderMaterial)_bodyHeat.Duplicate();
                Exhaust.SetShaderParameter("heat", ExhaustHeat);
                Exhaust.SetShaderParameter("hot_radius", 1.4F);
                _exhausts[Car] = Exhaust;
            }
            Collect(Car, Exhaust, Wanted);
        }

        // Meshes that are no longer wanted are handed back before the new overlays go on, and
        // before stopped engines lose their copy, so IsHeat still knows it as ours.
        Restore(Wanted);

        // Engines that stopped or left range lose their copy; a later start gets a fresh one.
        foreach (Vehicle Car in new List<Vehicle>(_exhausts.Keys))
        {
            if (!Running.Contains(Car)) _exhausts.Remove(Car);
        }
        foreach ((GeometryInstance3D Mesh, Material? Heat) in Wanted)
        {
            // A mesh already wearing this heat needs nothing. TryAdd keeps the first recorded
            // overlay, so a mesh that moves between our materials never records one of ours as its
            // own.
            if (Mesh.MaterialOverlay == Heat) continue;
            _heated.TryAdd(Mesh, Mesh.MaterialOverlay);     // Keep the mesh's own overlay to hand back
            Mesh.MaterialOverlay = Heat;
        }
    }

    /// <summary>Hands every mesh it took back and forgets the exhausts.</summary>
    public void Clear()
    {
        // With no keep list, every mesh is handed back.
        Restore(null);
        _exhausts.Clear();
    }

    /// <summary>
    /// Points each exhaust glow at its vehicle's `Exhaust` node, or just above the model's origin
    /// where it has none.
    /// </summary>
    public void MoveExhausts()
    {
        foreach ((Vehicle Car, ShaderMaterial Exhaust) in _exhausts)
        {
            // A freed vehicle is only skipped here; the next Refresh drops it, since it no longer
            // shows as running.
            if (!GodotObject.IsInstanceValid(Car)) continue;
            // The search covers the whole model, unowned nodes included. The fallback is 0.9 m up
            // in the model's own frame, so it follows the model's rotation and scale.
            Vector3 At = Car.Model.FindChild("Exhaust", true, false) is Node3D Tail ? Tail.GlobalPosition : Car.Model.GlobalTransform * new Vector3(0F, 0.90F, 0F);
            Exhaust.SetShaderParameter("hot_point", At);
        }
    }

    private static void Collect(Node Node, Material Heat, Dictionary<GeometryInstance3D, Material?> Into, bool MeshesOnly = true)
    {
        // Indexing overwrites, so a mesh reached twice wears the material collected last: engines
        // win over fires, and fires win over animals and bodies.
        if (Node is GeometryInstance3D Geometry && Geometry.Visible && (!MeshesOnly || Geometry is MeshInstance3D)) Into[Geometry] = Heat;
        foreach (Node Child in Node.GetChildren(false)) Collect(Child, Heat, Into, MeshesOnly);
    }

    // A mesh that left range goes back to its own overlay, but only if it still wears one of ours.
    private void Restore(Dictionary<GeometryInstance3D, Material?>? Keep)
    {
        List<GeometryInstance3D> Gone = [];
        foreach ((GeometryInstance3D Mesh, Material? Original) in _heated)
        {
            // Freed meshes are forgotten without being touched.
            if (Keep is null || !Keep.ContainsKey(Mesh) || !GodotObject.IsInstanceValid(Mesh))
            {
                Gone.Add(Mesh);
                // Only an overlay that is still one of ours is replaced, so an overlay set
                // elsewhere in the meantime stays in place.
                if (GodotObject.IsInstanceValid(Mesh) && Mesh.MaterialOverlay is ShaderMaterial Ours && IsHeat(Ours)) Mesh.MaterialOverlay = Original;
            }
        }
        foreach (GeometryInstance3D Mesh in Gone) _heated.Remove(Mesh);
    }

    private bool IsHeat(ShaderMaterial Material) => Material == _bodyHeat || Material == _zombieHeat || Material == _fireHeat || _exhausts.ContainsValue(Material);
}
