using System.Globalization;
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// `ZALTENO_SLOPE=<degrees>` puts the body on a pad that slopes up ahead of it, at the spawn, so the controller can be walked up on
/// something of a known steepness rather than on whatever the ground happens to roll. The pad is a real collider on the collision
/// layer the player's ground checks walk, raised above the ground so it stays under the body, and the body is lifted onto it.
/// </summary>
public static class SlopePad
{
    /// <summary>Horizontal extent, metres. Big enough to run a walk along, thin enough that reaching the top is the test.</summary>
    private const float Size = 40f;

    /// <summary>Slab thickness, metres.</summary>
    private const float Thick = 0.5f;

    /// <summary>Metres of clearance the whole pad sits above the player's position.</summary>
    private const float Lift = 2.5f;

    /// <summary>
    /// An unset or unparsable value means no pad, and so does anything at or below 0.5 degrees. The
    /// invariant culture makes "12.5" parse whatever the locale.
    /// </summary>
    public static bool Wanted(out float degrees) =>
        float.TryParse(OS.GetEnvironment("ZALTENO_SLOPE"), NumberStyles.Float, CultureInfo.InvariantCulture, out degrees) && degrees > 0.5f;

    /// <summary>Builds the pad under the player, sloping up along its facing, and lifts the player onto it.</summary>
    public static void Build(Node host, PlayerController player, float degrees)
    {
        var radians = Mathf.DegToRad(degrees);
        var origin = player.GlobalPosition + Vector3.Up * Lift;
        // Straight ahead of the model: a Godot node looks down its own -Z.
        var ahead = new Vector3(-Mathf.Sin(player.ModelYaw), 0f, -Mathf.Cos(player.ModelYaw));
        // ZALTENO_SLOPE_DOWN=1 tilts the same pad the other way, so the walk ahead goes down it.
        var travel = OS.GetEnvironment("ZALTENO_SLOPE_DOWN") == "1" ? -ahead : ahead;

        // Yawed to the travel direction, then pitched about its own x axis, so the face rises along the travel.
        var heading = Mathf.Atan2(travel.X, travel.Z);
        // The right-hand factor acts first: pitch about local x, then yaw. The negative pitch
        // leans the normal back toward -Z, so the face climbs toward +Z. The yaw then turns +Z
        // onto the travel direction.
        var basis = new Basis(Vector3.Up, heading) * new Basis(Vector3.Right, -radians);
        var normalWorld = basis * Vector3.Up;
        // Shifting the centre half a thickness down the normal puts the top face through origin.
        var transform = new Transform3D(basis, origin - normalWorld * (Thick * 0.5f));

        var size = new Vector3(Size, Thick, Size);
        // Layer 1 lets the player's ground checks hit the pad. Mask 0 means the pad itself detects
        // nothing.
        var body = new StaticBody3D { Name = "SlopePad", CollisionLayer = 1, CollisionMask = 0 };
        // The pad is parented to the current scene, not to host.
        host.GetTree().CurrentScene.AddChild(body);
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = transform });
        body.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Transform = transform });

        // Just above the pad's top face, so the body settles onto it.
        player.GlobalPosition = origin + Vector3.Up * 0.15f;

        GD.Print($"SLOPEPAD {degrees:0} degrees at {origin}");
    }
}
