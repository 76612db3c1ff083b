using Godot;
using System.Collections.Generic;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Verifies what joints actually do under gravity — console only, no graphics.
/// Each joint holds a 1 m bar horizontally against a wall. After 3 s it measures the droop
/// and prints whether the limits hold.
/// </summary>
public partial class JointProbe : Node3D
{
    private readonly List<(string name, RigidBody3D bar, Node3D wall, float expected)> _cases = new();
    private float _time;

    public override void _Ready()
    {
        float x = 0;

        Add("cone swing16 twist10", ref x, 16, _ => new ConeTwistJoint3D(),
            (j, s) => { j.Set("swing_span", Mathf.DegToRad(s)); j.Set("twist_span", Mathf.DegToRad(10)); });

        Add("cone swing45 twist10", ref x, 45, _ => new ConeTwistJoint3D(),
            (j, s) => { j.Set("swing_span", Mathf.DegToRad(s)); j.Set("twist_span", Mathf.DegToRad(10)); });

        Add("6dof ±16", ref x, 16, _ => new Generic6DofJoint3D(),
            (j, s) =>
        {
            foreach (var axis in new[] { "x", "y", "z" })
            {
                j.Set("angular_limit_" + axis + "/enabled", true);
                j.Set("angular_limit_" + axis + "/upper_angle", Mathf.DegToRad(s));
                j.Set("angular_limit_" + axis + "/lower_angle", Mathf.DegToRad(-s));
            }
        });
    }

    private void Add(string name, ref float x, float expected, System.Func<RigidBody3D, Joint3D> make, System.Action<Joint3D, float> limit)
    {
        // Layers and masks are zero so nothing collides: only the joint holds the bar up.
        var wall = new StaticBody3D { Position = new Vector3(x, 3f, 0), CollisionLayer = 0, CollisionMask = 0 };
        AddChild(wall);

        // Centre sits 0.5 m out, so the 1 m bar's inner end meets the joint at the wall.
        var bar = new RigidBody3D { Position = new Vector3(x + 0.5f, 3f, 0), Mass = 5, CollisionLayer = 0, CollisionMask = 0 };
        bar.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(1.0f, 0.10f, 0.10f) } });
        AddChild(bar);

        var joint = make(bar);
        joint.Position = new Vector3(x, 3f, 0);
        AddChild(joint);
        limit(joint, expected);
        joint.NodeA = joint.GetPathTo(wall);
        joint.NodeB = joint.GetPathTo(bar);

        _cases.Add((name, bar, wall, expected));
        x += 3f; // spazi le coppie
    }

    public override void _PhysicsProcess(double delta)
    {
        _time += (float)delta;
        if (_time < 3f)
            return;

        foreach (var (name, bar, wall, expected) in _cases)
        {
            // Droop = angle between the bar's long axis (local X) and the horizontal,
            // read from where the physics put it — not from the initial pose.
            Vector3 axis = bar.GlobalTransform.Basis.X;
            // Positive when the free end hangs below the anchor, e.g. axis Y = -0.5 gives 30°. The
            // clamp keeps rounding past ±1 from turning Asin into NaN.
            float droop = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(-axis.Normalized().Y, -1f, 1f)));
            // Allows 5° slack over the limit, so 21° against a 16° limit still counts as holding.
            GD.Print($"JOINT-PROBE {name}: droop {droop:0}° (limit {expected:0}°) {(droop <= expected + 5 ? "HOLDS" : "DOES NOT HOLD")}");
        }

        GetTree().Quit(0);
        // Stops the report from printing again before the quit takes effect.
        SetPhysicsProcess(false);
    }
}
