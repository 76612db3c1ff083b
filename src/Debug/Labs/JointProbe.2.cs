using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Debug.Labs;

// Are the two ragdoll joint types honest about the angle given up?
//
// They are not the same joint. A ConeTwistJoint3D's span is a CIRCLE of equal
// reach centred on the bone's own direction. A Generic6DofJoint3D is an
// independent lower_angle/upper_angle PAIR per axis whose range need not
// straddle zero, so ±16 genuinely means "up to 16°".
//
// So this is a property of the two joints and not of the ragdoll, and it is
// asked in isolation rather than measured on a ragdoll. A ragdoll can only
// answer "did the reach I WROTE get built" -- which is a tautology.
public partial class JointProbe : Node3D
{
    private readonly List<(string Name, RigidBody3D Bar, Node3D Anchor, float Expected)> _cases = new();
    private float _time;

    public override void _Ready()
    {
        float x = 0f;
        // Each call places its rig 3 units along x from the last, so the rigs never touch.
        Add("cone swing16 twist10", ref x, 16f, _ => new ConeTwistJoint3D(), (j, s) =>
        {
            // Cone-twist spans are set as a radian angle about the bone axis, one circle rather
            // than a pair.
            j.Set("swing_span", Mathf.DegToRad(16f));
            j.Set("twist_span", Mathf.DegToRad(10f));
        });
        Add("cone swing45 twist10", ref x, 45f, _ => new ConeTwistJoint3D(), (j, s) =>
        {
            j.Set("swing_span", Mathf.DegToRad(45f));
            j.Set("twist_span", Mathf.DegToRad(10f));
        });
        Add("6dof ±16", ref x, 16f, _ => new Generic6DofJoint3D(), (j, s) =>
        {
            foreach (var axis in new[] { "x", "y", "z" })
            {
                j.Set($"angular_limit_{axis}/enabled", true);
                j.Set($"angular_limit_{axis}/upper_angle", Mathf.DegToRad(16f));
                // Each 6DOF axis takes its own lower and upper bound; -16..16 gives up to 16°
                // either way.
                j.Set($"angular_limit_{axis}/lower_angle", Mathf.DegToRad(-16f));
            }
        });
    }

    private void Add(string name, ref float x, float expected, System.Func<RigidBody3D, Joint3D> make, System.Action<Joint3D, float> limit)
    {
        // Collision layer and mask are zero on the anchor and the bar, so only the joint acts on
        // the bar and not contact.
        var anchor = new StaticBody3D { Position = new Vector3(x, 3, 0), CollisionLayer = 0, CollisionMask = 0 };
        AddChild(anchor);

        // Bar centre sits half its 1.0 length out from the pivot, so the joint holds one end.
        var bar = new RigidBody3D { Position = new Vector3(x + 0.5f, 3, 0), Mass = 5f, CollisionLayer = 0, CollisionMask = 0 };
        bar.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(1.0f, 0.1f, 0.1f) } });
        AddChild(bar);

        var j = make(bar);
        j.Position = new Vector3(x, 3, 0);
        AddChild(j);
        // Limits go on before NodeA and NodeB are set, so the pair is bound with its limits
        // already in place.
        limit(j, expected);
        j.NodeA = j.GetPathTo(anchor);
        j.NodeB = j.GetPathTo(bar);
        _cases.Add((name, bar, anchor, expected));
        x += 3;
    }

    public override void _PhysicsProcess(double delta)
    {
        _time += (float)delta;
        // Three seconds for the bar to fall under gravity and settle against its limit before it
        // is measured.
        if (_time < 3f)
            return;

        foreach (var (name, bar, _, expected) in _cases)
        {
            var x = bar.GlobalTransform.Basis.X;
            // Droop is the angle the bar's long axis has turned below horizontal; the clamp keeps
            // Asin inside its domain against rounding.
            var droop = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(-x.Normalized().Y, -1, 1)));
            // 5° of slack is allowed for joint softness before a case counts as not holding.
            GD.Print($"JOINT-PROBE {name}: droop {droop:0}° (limit {expected:0}°) {(droop <= expected + 5 ? "HOLDS" : "DOES NOT HOLD")}");
        }
        GetTree().Quit();
        // Quit takes effect at the end of the frame, so physics processing is stopped to keep the
        // report from printing a second time.
        SetPhysicsProcess(false);
    }
}
