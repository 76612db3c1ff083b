using Godot;

namespace Zalteno.Core.Client;

// The panorama's capture camera. A TopLevel Camera3D that follows the source camera
// every frame: the source's world position with a per-face, yaw-only basis
// (Face = one of the PanoramaStitcher face presets, world Y up, no roll), so each
// face renders with the source's own optics and post stage.
public sealed partial class PanoramaCamera : Camera3D
{
	// the drawn vertical FOV; each 90-degree face is the centred square cut out of it
	private const float DrawnFov = 100f;
	private readonly Camera3D _source;

	public int Face { get; set; }

	public PanoramaCamera(Camera3D source)
	{
		_source = source;
		Name = "PanoramaCamera";
		TopLevel = true;
		// Interpolating this camera on top of the interpolated source would lag it behind the view
		// it copies.
		PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off; // the source is interpolated

		// processed after the source camera, so the follow always reads its finished transform
		ProcessPriority = 10000;

		// alias the source's clip planes, cull mask, environment, camera attributes and
		// compositor so the capture renders like the view it stands in for.
		Fov = DrawnFov;
		// With Height kept, the 100-degree FOV is vertical, which FaceRegion's square cut relies
		// on.
		KeepAspect = KeepAspectEnum.Height; // the FOV is the vertical one at any aspect
		Near = source.Near;
		Far = source.Far;
		CullMask = source.CullMask;
		Environment = source.Environment;
		Attributes = source.Attributes;
		Compositor = source.Compositor;
	}

	// the centred square spanning 90 degrees of the 100-degree vertical view: its side
	// is height / tan(50 deg), at any aspect.
	public static Rect2I FaceRegion(int width, int height)
	{
		// Example: height 1080 gives side 906; the cut stays inside the frame whenever width is at
		// least height.
		var side = Mathf.RoundToInt(height / Mathf.Tan(Mathf.DegToRad(DrawnFov * 0.5f)));
		return new Rect2I((width - side) / 2, (height - side) / 2, side, side);
	}

	public override void _Ready()
	{
		Follow();
	}

	public override void _Process(double delta)
	{
		Follow();
	}

	private void Follow()
	{
		if (!IsInstanceValid(_source))
		{
			return;
		}
		var cursor = _source.GlobalTransform;
		// Uses the source's look direction only; FaceBasis drops its pitch and roll, so the faces
		// stay level.
		GlobalTransform = new(PanoramaStitcher.FaceBasis(Face, -cursor.Basis.Z), cursor.Origin);
	}
}
