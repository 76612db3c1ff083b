/*
 * Animates a furniture panel between closed and open: drawers translate along local Z, while doors
 * rotate about one vertical side edge. Create attaches the given art and a thin box collider, then
 * snaps both to the starting state. SetOpen either snaps at once or turns on per-frame processing.
 * That processing moves a 0-to-1 progress value toward the target and switches itself off on
 * arrival.
 */
using Godot;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Furniture;

/// <summary>One <see cref="Compartment"/>. Drawers slide on Z; doors hinge.</summary>
public sealed partial class FurnitureCompartment : StaticBody3D
{
	public long CompartmentId { get; private init; }
	public CompartmentMotion Motion { get; private init; }
	public string Noun { get; private init; } = "Drawer";
	public bool IsOpen { get; private set; }
	public float Depth { get; private init; }
	public Vector2 PanelSize { get; private init; }
	public Vector3 PanelSize3D => new(PanelSize.X, PanelSize.Y, 0.03f);
	public Transform3D PanelGlobalTransform =>
		_shape is not null && GodotObject.IsInstanceValid(_shape) ? _shape.GlobalTransform : GlobalTransform;

	private float _slide, _width;
	private float _t;
	private Node3D _moving = null!;
	private CollisionShape3D _shape = null!;

	private const float DoorSwing = 1.75f;
	private const float Speed = 3.5f;

	public static FurnitureCompartment Create(
		long id, Compartment part, string noun, Vector3 at, float depth, Node3D art, bool open)
	{
		// Slide distance is three quarters of the depth, capped at 0.42: depth 0.4 gives 0.3,
		// depth 1 gives 0.42.
		var n = new FurnitureCompartment
		{
			Name = $"Compartment{id & 0xF}",
			CompartmentId = id,
			Motion = part.Motion,
			Noun = noun,
			Position = at,
			CollisionLayer = 16385u,
			CollisionMask = 0,
			Depth = depth,
			PanelSize = new Vector2(part.Width, part.Height),
			_slide = Mathf.Min(depth * 0.75f, 0.42f),
			_width = part.Width,
			_moving = art,
		};
		n.AddChild(art);
		n._shape = new CollisionShape3D { Shape = new BoxShape3D { Size = n.PanelSize3D } };
		n.AddChild(n._shape);
		n.SetOpen(open, immediate: true);
		return n;
	}

	public void SetOpen(bool open, bool immediate = false)
	{
		IsOpen = open;
		if (immediate)
		{
			_t = open ? 1 : 0;
			Apply();
			SetProcess(false);
			return;
		}
		SetProcess(true);
	}

	public override void _Process(double delta)
	{
		float target = IsOpen ? 1f : 0f;
		// At 3.5 per second, a full open or close takes about 0.29 seconds.
		_t = Mathf.MoveToward(_t, target, Speed * (float)delta);
		Apply();
		if (Mathf.IsEqualApprox(_t, target)) SetProcess(false);
	}

	private void Apply()
	{
		// Smoothstep easing: progress 0.25 gives 0.15625, and 0.5 gives 0.5.
		float e = _t * _t * (3 - 2 * _t);
		Transform3D t = Motion == CompartmentMotion.Drawer
			? new Transform3D(Basis.Identity, new Vector3(0, 0, _slide * e))
			: Hinged(Motion == CompartmentMotion.DoorLeft ? -1f : 1f, e);
		// The collider takes the art's transform so it follows the visible panel.
		_moving.Transform = t;
		_shape.Transform = t;
	}

	/// <summary>Rotate about the jamb (±X edge).</summary>
	private Transform3D Hinged(float side, float eased)
	{
		var hinge = new Vector3(side * _width * 0.5f, 0, 0);
		// The angle is in radians, so a full swing of 1.75 is about 100 degrees.
		var basis = new Basis(Vector3.Up, side * DoorSwing * eased);
		// Rotating about the origin would move the hinge point, so subtracting basis times hinge
		// from hinge puts it back in place.
		return new Transform3D(basis, hinge - basis * hinge);
	}
}
