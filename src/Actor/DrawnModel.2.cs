using Godot;

namespace Zalteno.Core.Actor;

/// <summary>
/// Draws a body's model between physics ticks without the model's own
/// physics interpolation.
///
/// The model is set to top level. At the end of every physics step it is
/// placed on the body's transform combined with its local pose. On every
/// rendered frame it is drawn at the body's interpolated transform, combined
/// with a local pose blended between the last two steps by the physics
/// interpolation fraction. Transforms written to the model from outside are
/// adopted as its new local pose.
/// </summary>
public sealed partial class DrawnModel : Node
{
	private Node3D _body = null!;
	private Node3D _model = null!;

	private Transform3D _localPrev;
	private Transform3D _localNow;

	/// <summary>The body transform captured at the last restore.</summary>
	private Transform3D _restoredBody;

	/// <summary>
	/// The transform last written to the model by this class. A different model transform means
	/// someone else moved it.
	/// </summary>
	private Transform3D _drawn;

	/// <summary>The body transform <see cref="_drawn"/> was taken against.</summary>
	private Transform3D _drawnBody;

	/// <summary>Physics frame of the last draw; starts out of range so the first draw counts as a new step.</summary>
	private ulong _tick = ulong.MaxValue;

	/// <summary>
	/// The model's pose relative to the body. Setting it places the model
	/// there at once, without blending.
	/// </summary>
	public Transform3D Local
	{
		get => _localNow;
		set
		{
			// Both poses are set to the same value so the next draw has nothing to blend from and
			// does not sweep from the old pose.
			_localPrev = _localNow = value;

			if (!_model.TopLevel)
			{
				// Not yet top level: the model still rides the body directly.
				_model.Transform = value;
				return;
			}

			// Top level: the drawn value is composed from the body's transform.
			if (GodotObject.IsInstanceValid(_body) && GodotObject.IsInstanceValid(_model))
			{
				// The body transform is refreshed as well, because a later AdoptOutsideChange or
				// the next draw composes against it.
				_restoredBody = _drawnBody = _body.GlobalTransform;
				_drawn = _restoredBody * value;
				_model.GlobalTransform = _drawn;
			}
		}
	}

	/// <summary>
	/// Creates a <see cref="DrawnModel"/> that draws <paramref name="model"/>
	/// as the visual of <paramref name="body"/>, and adds it as a child of the body.
	/// </summary>
	public static DrawnModel Attach(Node3D body, Node3D model)
	{
		var child = new DrawnModel
		{
			Name = nameof(DrawnModel),
			_body = body,
			_model = model,
		};
		// Keeps Local meaningful before _Ready runs, while the model is not yet top level.
		child._localPrev = child._localNow = model.Transform;
		body.AddChild(child);
		return child;
	}

	public override void _Ready()
	{
		// Capture the model's local pose before it is set to top level.
		var localCapture = _model.Transform;

		// Godot's own interpolation would blend toward the values written here on each frame and
		// fight the blend done in this class.
		_model.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
		_model.TopLevel = true;
		_localPrev = _localNow = localCapture;
		_restoredBody = _drawnBody = _body.GlobalTransform;
		_drawn = _restoredBody * localCapture;
		_model.GlobalTransform = _drawn;

		GetTree().PhysicsFrame += Restore;
	}

	public override void _ExitTree()
	{
		// Unsubscribes only while the tree is still reachable. Restore also checks both nodes, in
		// case either was freed first.
		if (IsInsideTree())
			GetTree().PhysicsFrame -= Restore;
	}

	private void Restore()
	{
		// Runs after each physics step: adopt outside writes, then place the
		// model on the body's settled transform.
		if (!GodotObject.IsInstanceValid(_model) || !GodotObject.IsInstanceValid(_body))
			return;

		// Runs before the model is placed again, so a write made since the last draw is kept
		// instead of overwritten.
		AdoptOutsideChange();

		_restoredBody = _body.GlobalTransform;
		_drawn = _restoredBody * _localNow;
		_drawnBody = _restoredBody;
		_model.GlobalTransform = _drawn;
	}

	public override void _Process(double delta)
	{
		if (!GodotObject.IsInstanceValid(_model) || !GodotObject.IsInstanceValid(_body))
			return;

		// On the first draw after a new physics step, the pose is re-read
		// relative to the body restored in that step, and the previous pose
		// becomes the start of the blend. Later draws in the same step only
		// adopt outside writes.
		var physicsFrame = Engine.GetPhysicsFrames();
		if (physicsFrame != _tick)
		{
			_tick = physicsFrame;
			_localPrev = _localNow;
			// Re-reads the pose relative to the body from the last Restore, so writes made during
			// the physics step become the new pose, and the pose from the previous step becomes
			// the start of the blend.
			if (!_model.GlobalTransform.IsEqualApprox(_drawn))
				_localNow = _restoredBody.AffineInverse() * _model.GlobalTransform;
		}
		else
		{
			AdoptOutsideChange();
		}

		var bodyNow = _body.IsPhysicsInterpolatedAndEnabled()
			? _body.GetGlobalTransformInterpolated()
			: _body.GlobalTransform;

		// Visual-only vertical offset for step-ups; lives in the render layer
		// so physics contacts stay on the true body center.
		if (_body is Zalteno.Core.Actor.Player.PlayerController pc)
			bodyNow = bodyNow with
			{
				Origin = bodyNow.Origin with { Y = bodyNow.Origin.Y + pc.StepVisualOffset }
			};

		var weight = (float)Engine.GetPhysicsInterpolationFraction();
		// The fraction runs from 0 to 1 between physics steps. For example, 0.25 draws the pose a
		// quarter of the way from the previous step to the current one.
		var localDraw = Blend(_localPrev, _localNow, weight);

		// First person draws the current rotation unblended; only the offset is smoothed.
		if (_body is Zalteno.Core.Actor.Player.PlayerController pfp && pfp.IsFirstPersonVisuals)
			localDraw = new Transform3D(_localNow.Basis, localDraw.Origin);

		_drawn = bodyNow * localDraw;
		_drawnBody = bodyNow;
		_model.GlobalTransform = _drawn;
	}

	/// <summary>
	/// Turns the drawn model about a point in world space without changing
	/// its local pose; the next restore or draw places it again.
	/// </summary>
	public void TurnAbout(Vector3 pivot, Basis turn)
	{
		if (!GodotObject.IsInstanceValid(_model) || !_model.TopLevel)
			return;
		var transform = _model.GlobalTransform;
		transform.Basis = turn * transform.Basis;
		transform.Origin = pivot + turn * (transform.Origin - pivot);
		_model.GlobalTransform = transform;
		// Recorded as drawn so the turn is not adopted as a new local pose. The next Restore or
		// draw replaces it.
		_drawn = transform;
	}

	/// <summary>
	/// Adopts a transform that was written to the model from outside since it
	/// was last drawn. It becomes the new local pose, relative to the body it
	/// was drawn against.
	/// </summary>
	private void AdoptOutsideChange()
	{
		var written = _model.GlobalTransform;
		// Approximate comparison, so float error from composing transforms is not mistaken for a
		// write from outside.
		if (written.IsEqualApprox(_drawn))
			return;

		_localNow = _drawnBody.AffineInverse() * written;
		// The previous pose is set to match, so an adopted write appears immediately instead of
		// being blended in.
		_localPrev = _localNow;
		_drawn = written;
	}


	/// <summary>
	/// Blends two local poses by <paramref name="weight"/>: rotation by
	/// quaternion slerp, scale and origin by lerp.
	/// </summary>
	private static Transform3D Blend(Transform3D from, Transform3D to, float weight)
	{
		if (weight <= 0f)
			return from;
		if (weight >= 1f)
			return to;

		// Rotation goes through a quaternion; scale is lerped separately.
		var scale = from.Basis.Scale.Lerp(to.Basis.Scale, weight);
		// Slerp operates on unit rotations, so the scale is stripped by GetRotationQuaternion and
		// put back afterwards.
		return new Transform3D(
			new Basis(from.Basis.GetRotationQuaternion().Slerp(to.Basis.GetRotationQuaternion(), weight))
				* Basis.FromScale(scale),
			from.Origin.Lerp(to.Origin, weight));
	}
}
