using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// Spent brass: a small case thrown out to the right of the gun, up and a little back, carried
/// along by the shooter's own motion, and heard where it lands.
/// </summary>
public static class CasingFx
{
    /// <summary>How long a case lies before it is cleared.</summary>
    private const double LieSeconds = 4.0;

    /// <summary>When the case is heard landing, after the shot.</summary>
    private const double LandSeconds = 0.28;

    private static RandomNumberGenerator _rng;
    private static readonly Dictionary<Vector2, CylinderMesh> Meshes = new();
    private static StandardMaterial3D _brass;

    /// <summary>A cartridge's case: X its length and Y its diameter, in metres. Unknown ammo is a 9 mm case.</summary>
    public static Vector2 CaseSize(string ammoItem) => ammoItem switch
    {
        "rifle_ammo" => new Vector2(0.045f, 0.0096f),
        "hunting_ammo" => new Vector2(0.051f, 0.012f),
        "sniper_ammo" => new Vector2(0.070f, 0.015f),
        "shotgun_ammo" => new Vector2(0.070f, 0.020f),
        _ => new Vector2(0.019f, 0.0099f),
    };

    /// <summary>
    /// The throw: 2.5 to 4 m/s to the right, 1 to 2 up and up to 0.8 back, in the gun's frame,
    /// plus the carrier's own velocity.
    /// </summary>
    public static Vector3 EjectVelocity(Basis basis, Vector3 carrier, RandomNumberGenerator rng)
    {
        var local = new Vector3(rng.RandfRange(2.5f, 4f), rng.RandfRange(1f, 2f), rng.RandfRange(0f, 0.8f));
        return carrier + basis * local;
    }

    /// <summary>
    /// Throws one case of <paramref name="ammoItem"/> from the gun, in <paramref name="basis"/>
    /// (the gun's own when none is given), and plays <paramref name="landCue"/> where it falls.
    /// </summary>
    public static void Eject(Node3D gun, Vector3 carrierVelocity, string ammoItem, SfxCue landCue, Basis? basis = null)
    {
        if (gun == null || !gun.IsInsideTree()) return;
        SceneTree tree = gun.GetTree();
        _rng ??= new RandomNumberGenerator();
        Node world = tree.CurrentScene ?? tree.Root;
        Vector2 size = CaseSize(ammoItem);
        if (!Meshes.TryGetValue(size, out var mesh))
            Meshes[size] = mesh = new CylinderMesh
            {
                TopRadius = size.Y * 0.5f, BottomRadius = size.Y * 0.5f, Height = size.X,
                RadialSegments = 8, Rings = 1,
            };
        _brass ??= new StandardMaterial3D
        {
            AlbedoColor = new Color(0.78f, 0.6f, 0.26f),
            Metallic = 0.9f,
            Roughness = 0.35f,
        };

        var body = new RigidBody3D
        {
            Name = "Casing",
            Mass = 0.01f,
            CollisionLayer = 0u,
            CollisionMask = 1u,
        };
        body.AddChild(new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = _brass,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = size.Y * 0.5f, Height = size.X } });
        world.AddChild(body);
        Basis frame = basis ?? gun.GlobalTransform.Basis.Orthonormalized();
        body.GlobalTransform = new Transform3D(frame * new Basis(Vector3.Back, Mathf.Pi * 0.5f), gun.GlobalPosition);
        body.LinearVelocity = EjectVelocity(frame, carrierVelocity, _rng);
        body.AngularVelocity = new Vector3(_rng.RandfRange(-20f, 20f), _rng.RandfRange(-20f, 20f), _rng.RandfRange(-20f, 20f));

        Vector3 from = gun.GlobalPosition;
        tree.CreateTimer(LandSeconds).Timeout += () =>
            Sfx.Play(landCue, GodotObject.IsInstanceValid(body) && body.IsInsideTree() ? body.GlobalPosition : from);
        tree.CreateTimer(LieSeconds).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(body)) body.QueueFree();
        };
    }
}
