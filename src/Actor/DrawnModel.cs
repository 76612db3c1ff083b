using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor;

/// <summary>
/// Keeps a model smooth between physics ticks. The model is made
/// <see cref="Node3D.TopLevel"/> and drawn each frame at the body's
/// (interpolated) transform times a blend of the last two captured local poses.
/// Once per physics frame the logical pose is composed back onto the body.
/// </summary>
public sealed partial class DrawnModel : Node
{
	private Node3D _body;
	private Node3D _model;

	// Local poses relative to the body at the previous and current physics
	// tick, plus the body transforms used by the last restore and last paint.
	private Transform3D _localPrev;
	private Transform3D _localNow;
	private Transform3D _restoredBody;
	private Transform3D _drawn;
	private Transform3D _drawnBody;
	/// <summary>
	/// Starts at ulong.MaxValue so the first _Process sees a new tick and captures.
	/// </summary>
	private ulong _tick = ulong.MaxValue;

	// Authored local transform, relative to the body.
	public Transform3D Local
	{
		get => _localNow;
		set
		{
			// Setting both ends keeps the next frames from blending out of the old pose.
			_localPrev = _localNow = value;

			// Not yet reparented: just set the local pose.
			if (!_model.TopLevel)
			{
				_model.Transform = value;
				return;
			}

			// Recompute and apply the drawn pose immediately so the change shows
			// without waiting for a physics tick.
			if (IsInstanceValid(_body) && IsInstanceValid(_model))
			{
				_restoredBody = _drawnBody = _body.GlobalTransform;
				_drawn = _restoredBody * value;
				_model.GlobalTransform = _drawn;
			}
		}
	}

	/// <summary>Creates the node for <paramref name="model"/> and adds it under <paramref name="body"/>.</summary>
	public static DrawnModel Attach(Node3D body, Node3D model)
	{
		var drawn = new DrawnModel { Name = nameof(DrawnModel), _body = body, _model = model };
		drawn._localPrev = drawn._localNow = model.Transform;
		body.AddChild(drawn);
		return drawn;
	}

	public override void _Ready()
	{
		// Read before TopLevel is set, because afterwards Transform is in world space.
		Transform3D local = _model.Transform;
		_model.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
		_model.TopLevel = true;
		_localPrev = _localNow = local;
		_restoredBody = _drawnBody = _body.GlobalTransform;
		_drawn = _restoredBody * local;
		_model.GlobalTransform = _drawn;

		GetTree().PhysicsFrame += Restore;
	}

	public override void _ExitTree()
	{
		// Only disconnect while still in the tree.
		if (IsInsideTree())
			GetTree().PhysicsFrame -= Restore;
	}

	// Once per physics frame: compose the logical pose back on top of _body's
	// current global transform and paint it.
	private void Restore()
	{
		if (!IsInstanceValid(_model) || !IsInstanceValid(_body))
			return;

		// Adopt any change made since the last paint before it is recomposed.
		AdoptOutsideChange();
		_restoredBody = _body.GlobalTransform;
		_drawn = _restoredBody * _localNow;
		// _drawnBody matches the body just used, so an outside write is measured against the body
		// it was painted on.
		_drawnBody = _restoredBody;
		Place();
	}

	public override void _Process(double delta)
	{
		if (!IsInstanceValid(_model) || !IsInstanceValid(_body))
			return;

		// Capture once per physics tick. A repeat _Process in that tick must
		// not shift the window again; it only adopts outside writes.
		ulong tick = Engine.GetPhysicsFrames();
		if (tick != _tick)
		{
			_tick = tick;
			_localPrev = _localNow;
			// Measured against the body from the last restore, so whatever moved the model since
			// that paint becomes the new local pose.
			_localNow = _restoredBody.AffineInverse() * _model.GlobalTransform;
		}
		else
		{
			AdoptOutsideChange();
		}

		Transform3D body = _body.IsPhysicsInterpolatedAndEnabled()
			? _body.GetGlobalTransformInterpolated()
			: _body.GlobalTransform;

		// The step offset only shifts the drawn body. Captures use _restoredBody, so the offset
		// never leaks into the local pose.
		if (_body is PlayerController player)
			body.Origin.Y += player.StepVisualOffset;

		float f = (float)Engine.GetPhysicsInterpolationFraction();
		Transform3D local = Blend(_localPrev, _localNow, f);
		if (_body is PlayerController visualPlayer
			&& visualPlayer.IsFirstPersonVisuals
			&& !visualPlayer.IsSeated)
		{
			// First person keeps the blended origin but takes the latest
			// rotation unblended.
			local = new Transform3D(_localNow.Basis, local.Origin);
		}
		_drawn = body * local;
		_drawnBody = body;
		Place();
	}

	// Paint the resolved pose only when it differs from the current one.
	private void Place()
	{
		// Exact comparison, so the write is skipped only when nothing changed.
		if (_model.GlobalTransform != _drawn)
			_model.GlobalTransform = _drawn;
	}

	/// <summary>
	/// Rotate the model by <paramref name="turn"/> about
	/// <paramref name="pivot"/> (world space).
	/// </summary>
	public void TurnAbout(Vector3 pivot, Basis turn)
	{
		if (!IsInstanceValid(_model) || !_model.TopLevel)
			return;

		Transform3D t = _model.GlobalTransform;
		t.Basis = turn * t.Basis;
		t.Origin = pivot + turn * (t.Origin - pivot);
		_model.GlobalTransform = t;
		// Recorded as drawn so the turn is not adopted again as an outside write. The next tick's
		// capture takes it into the local pose.
		_drawn = t;
	}

	// Some other script set the model's transform since the last paint: take
	// that pose as it stands now instead of overwriting it with what was drawn.
	private void AdoptOutsideChange()
	{
		Transform3D g = _model.GlobalTransform;
		// Approximate, so float drift from reading back the painted transform is not mistaken for
		// an outside write.
		if (g.IsEqualApprox(_drawn))
			return;

		_localNow = _drawnBody.AffineInverse() * g;
		// Collapsing the window keeps the blend from sliding from the old pose into the adopted
		// one.
		_localPrev = _localNow;
		_drawn = g;
	}

	private static Transform3D Blend(Transform3D from, Transform3D to, float weight)
	{
		// The endpoints return the input unchanged, with no quaternion round-off at 0 or 1.
		if (weight <= 0f)
			return from;
		if (weight >= 1f)
			return to;

		// Scale is lerped apart from rotation so the slerp sees pure rotations. For example, scale
		// 1 to 2 at weight 0.5 gives 1.5.
		Vector3 scale = from.Basis.Scale.Lerp(to.Basis.Scale, weight);
		return new Transform3D(
			new Basis(
				from.Basis.GetRotationQuaternion()
					.Slerp(to.Basis.GetRotationQuaternion(), weight))
				* Basis.FromScale(scale),
			from.Origin.Lerp(to.Origin, weight)
		);
	}
}
