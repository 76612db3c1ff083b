using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A vehicle's instrument displays, electronic and analogue alike.
///
/// Each flat screen FACE in the hull model is found by its material, with its plane, size
/// and centre worked out from the mesh itself; a raster page is rendered into its
/// own SubViewport and laid onto the face as a quad that faces the screen exactly.
/// Analogue dials use the SAME page renderer: for a car the panel is placed from a
/// dash node in the model, or else from the driver's seat and the steering wheel.
///
/// The quad wears a shader with no lighting at all, so a page shows as it was drawn.
/// Rendering is paid only while a seated player can actually see this vehicle's
/// screens, and [Vehicle] is told when that is.
/// </summary>
public sealed partial class CockpitScreens : Node
{
	/// <summary>Metres from the seat within which the pilot is taken to be reading the panel.</summary>
	private const float ReadingRange = 3f;

	/// <summary>Vertical resolution of a cockpit page, in pixels; the width follows the panel's aspect.</summary>
	private const int ViewHeight = 360;

	private const float Bezel = 0.045f;

	private static Shader _shader;

	/// <inheritdoc cref="Vehicle.AddInstrumentScreens"/>
	public static CockpitScreens Attach(Vehicle vehicle, Node3D model)
	{
		var screens = new CockpitScreens(vehicle);
		screens.Build(model);
		if (vehicle is Car) screens.BuildCarDials(model);
		// With no screens the node is freed at once, since it never entered the tree, and callers
		// get null.
		if (screens._screens.Count == 0) { screens.Free(); return null; }
		vehicle.AddChild(screens);
		return screens;
	}

	// ------------------------------------------------------------------
	// Detection
	// ------------------------------------------------------------------

	/// <summary>The face materials of the electronic screens.</summary>
	private static readonly HashSet<string> ScreenMaterials = new() { "IR_Mfd", "Lom_Screen", "Gad_Screen", "HK_Screen", "LB_Screen", "FK_Screen" };

	private readonly Vehicle _vehicle;
	private readonly List<Screen> _screens = new();

	private CockpitScreens(Vehicle vehicle)
	{
		_vehicle = vehicle;
		Name = nameof(CockpitScreens);
	}

	private void Build(Node3D model)
	{
		var found = new List<(MeshInstance3D Holder, Panel Panel)>();
		Collect(model, found);

		// Read left to right across the panel, as the crew reads it.
		found.Sort((a, b) => a.Panel.Centre.X.CompareTo(b.Panel.Centre.X));
		for (var i = 0; i < found.Count; i++)
		{
			var (holder, panel) = found[i];
			Add(holder, panel, CockpitScreenView.RoleFor(_vehicle, i, found.Count));
		}
	}

	/// <summary>
	/// The car's analogue gauges. A dash screen node in the model places them directly;
	/// otherwise the panel sits above the steering wheel, facing the driver's eye,
	/// which is taken from the height of the driver's seat.
	/// </summary>
	private void BuildCarDials(Node3D model)
	{
		// A dash with its own screen node: put the page on its outward face.
		if (model.FindChild("Dash_Screen", true, false) is Node3D finishDash)
		{
			// The dash node's transform is expressed in model space, because the quad becomes a
			// child of the model.
			var local = model.GlobalTransform.AffineInverse() * finishDash.GlobalTransform;
			// Orthonormalising strips scale, so the panel axes come out at unit length.
			var fromRig = local.Basis.Orthonormalized();
			Add(model, new Panel(local.Origin, fromRig.Z, fromRig.X, fromRig.Y, DashFace), CockpitScreenView.Role.Dials);
			return;
		}

		if (!(model.FindChild("SteeringWheel", true, false) is Node3D wheel)
			|| !(model.FindChild("Seat_Driver", true, false) is Node3D seat)) return;

		var localByWorld = model.GlobalTransform.AffineInverse();
		var eye = localByWorld * seat.GlobalPosition + new Vector3(0, 0.62f, 0);
		var rim = localByWorld * wheel.GlobalPosition + new Vector3(0, 0.24f, -0.32f);

		var toward = eye - rim;
		var normal = toward.Normalized();
		// World up has its component along the normal removed, so the panel stays upright while
		// tilting to face the eye.
		var up = (Vector3.Up - normal * Vector3.Up.Dot(normal)).Normalized();
		var right = up.Cross(normal).Normalized();

		// A dark binnacle set just behind the page, facing the driver's eye.
		var gauges = new MeshInstance3D
		{
			Name = "Binnacle",
			Mesh = new BoxMesh { Size = new Vector3(0.36f, 0.19f, 0.10f) },
		};
		gauges.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.025f, 0.03f, 0.035f), Roughness = 0.55f };
		// The box is centred 5 cm behind the page and is 10 cm deep, so its front sits on the rim
		// and the glass lies 2.5 mm in front of it.
		gauges.Transform = new Transform3D(new Basis(right, up, normal), rim - normal * 0.05f);
		model.AddChild(gauges);
		Add(model, new Panel(rim, normal, right, up, new Vector2(0.36f, 0.19f)), CockpitScreenView.Role.Dials);
	}

	/// <summary>
	/// Every surface wearing one of <see cref="ScreenMaterials"/>, split into the
	/// flat panels its triangles make.
	/// </summary>
	private static void Collect(Node node, List<(MeshInstance3D, Panel)> into)
	{
		if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
		{
			for (var s = 0; s < mesh.GetSurfaceCount(); s++)
			{
				// A surface with no material never matches.
				if (!ScreenMaterials.Contains(mesh.SurfaceGetMaterial(s)?.ResourceName ?? string.Empty)) continue;
				foreach (var panel in Panel.Find(mesh.SurfaceGetArrays(s)))
					into.Add((instance, panel));
			}
		}

		foreach (var child in node.GetChildren()) Collect(child, into);
	}

	// ------------------------------------------------------------------
	// Building
	// ------------------------------------------------------------------

	/// <summary>The outward-facing side of the analogue dash's screen panel.</summary>
	private static readonly Vector2 DashFace = new(0.40f, 0.20f);

	/// <summary>The direction the pilot is taken to be facing - out past the nose and a little upward.</summary>
	private static readonly Vector3 Toward = new(0, 0.35f, 1f);

	/// <summary>How far off the face, toward the viewer, the glass is laid.</summary>
	private const float ScreenInset = 0.0025f;

	private readonly record struct Panel(Vector3 Centre, Vector3 Normal, Vector3 Right, Vector3 Up, Vector2 Size)
	{
		public static List<Panel> Find(Godot.Collections.Array arrays)
		{
			var panels = new List<Panel>();
			var points = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			if (points == null || points.Length <= 2) return panels;
			var triangles = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
			// A surface without indices is read as consecutive vertex triples.
			if (triangles == null || triangles.Length == 0) { triangles = new int[points.Length]; for (var i = 0; i < triangles.Length; i++) triangles[i] = i; }

			// Weld seams by position, then group triangles into connected pieces.
			var ids = new Dictionary<(int, int, int), int>();
			var vertex = new int[points.Length];
			for (var i = 0; i < points.Length; i++)
			{
				// Positions are rounded to the millimetre, so vertices split at UV or normal seams
				// but sitting at the same spot share one id; for example, X = 0.1234 gives a key
				// of 123.
				var key = ((int)MathF.Round((float)(points[i].X * 1000)), (int)MathF.Round((float)(points[i].Y * 1000)), (int)MathF.Round((float)(points[i].Z * 1000)));
				if (!ids.TryGetValue(key, out var id)) ids[key] = id = ids.Count;
				vertex[i] = id;
			}
			var parent = new int[ids.Count];
			// This is a union-find root with path halving, which keeps later lookups short.
			int Root(int by) { while (parent[by] != by) { parent[by] = parent[parent[by]]; by = parent[by]; } return by; }
			for (var i = 0; i < parent.Length; i++) parent[i] = i;
			for (var n = 0; n + 2 < triangles.Length; n += 3)
			{
				// All three corners of a triangle join one set, so every connected piece ends with
				// a single root.
				parent[Root(vertex[triangles[n + 1]])] = Root(vertex[triangles[n]]);
				parent[Root(vertex[triangles[n + 2]])] = Root(vertex[triangles[n]]);
			}
			var normals = new Dictionary<int, Dictionary<(int, int, int), List<int>>>();
			for (var n = 0; n + 2 < triangles.Length; n += 3)
			{
				var cross = points[triangles[n + 1]] - points[triangles[n]];
				var normal = cross.Cross(points[triangles[n + 2]] - points[triangles[n]]);
				// Degenerate triangles are skipped, since normalising a zero vector would give
				// NaN.
				if (normal.Length() < 1e-9f) continue;
				normal = normal.Normalized();
				// The normal is bucketed at a step of 1/20 per axis, so nearly parallel triangles
				// group together; for example, (0, 0.02, -1) gives the key (0, 0, -20).
				var key = ((int)MathF.Round((float)(normal.X * 20)), (int)MathF.Round((float)(normal.Y * 20)), (int)MathF.Round((float)(normal.Z * 20)));
				var band = Root(vertex[triangles[n]]);
				if (!normals.TryGetValue(band, out var by)) normals[band] = by = new Dictionary<(int, int, int), List<int>>();
				if (!by.TryGetValue(key, out var bucket)) by[key] = bucket = new List<int>();
				bucket.Add(n);
			}
			foreach (var band in normals.Values)
			{
				List<int> inward = null;
				var best = 0f;
				// Of the sides facing back against the view direction, the largest by area is the face.
				foreach (var ((x, y, z), sides) in band)
				{
					// Keys keep the sign of the wound normal, which points behind the face, so this
					// dot product rejects any side whose key does not lie along the view direction.
					if (new Vector3(x, y, z).Dot(Toward) <= 0) continue;
					var area = 0f;
					// This sum is twice the true area, which is harmless because it is only
					// compared between sides.
					foreach (var n in sides) area += (float)(points[triangles[n + 1]] - points[triangles[n]]).Cross(points[triangles[n + 2]] - points[triangles[n]]).Length();
					if (area > best) { best = area; inward = sides; }
				}
				if (inward != null && TryFace(points, triangles, inward, out var flat)) panels.Add(flat);
			}
			return panels;
		}

		private static bool TryFace(Vector3[] verts, int[] index, List<int> triangles, out Panel panel)
		{
			panel = default;
			var meanNormal = Vector3.Zero;
			var corners = new HashSet<int>();
			foreach (var n in triangles)
			{
				meanNormal += (verts[index[n + 1]] - verts[index[n]]).Cross(verts[index[n + 2]] - verts[index[n]]);
				for (var c = 0; c < 3; c++) corners.Add(index[n + c]);
			}
			// Godot treats clockwise winding as the front face, so the summed cross products point
			// behind the face; negating turns the normal toward the viewer.
			var normal = -meanNormal.Normalized();
			// On a near-level face, world up is almost parallel to the normal and would collapse
			// when projected out, so -Z is used as the reference instead.
			var upRef = MathF.Abs((float)normal.Y) > 0.95f ? new Vector3(0, 0, -1) : Vector3.Up;
			var up = (upRef - normal * upRef.Dot(normal)).Normalized();
			var right = up.Cross(normal).Normalized();
			var centre = Vector3.Zero;
			foreach (var corner in corners) centre += verts[corner];
			centre /= corners.Count;
			var lo = float.MaxValue; var hi = float.MinValue; var plo = float.MaxValue; var phi = float.MinValue;
			foreach (var corner in corners)
			{
				var d = verts[corner] - centre;
				var a = (float)d.Dot(right); var b = (float)d.Dot(up);
				lo = MathF.Min(lo, a); hi = MathF.Max(hi, a);
				plo = MathF.Min(plo, b); phi = MathF.Max(phi, b);
			}
			// Faces narrower than 2 cm in either direction are dropped.
			if (hi - lo < 0.02f || phi - plo < 0.02f) return false;
			// The centre moves to the middle of the face's extent, because the mean of its corners
			// leans toward wherever vertices are dense.
			var c0 = centre + right * ((lo + hi) / 2) + up * ((plo + phi) / 2);
			panel = new Panel(c0, normal, right, up, new Vector2(hi - lo, phi - plo));
			return true;
		}
	}

	private sealed record Screen(SubViewport Viewport, CockpitScreenView View, MeshInstance3D Quad);

	private void Add(Node3D parent, Panel panel, CockpitScreenView.Role role)
	{
		// A page's proportions follow the panel it is laid onto.
		var aspect = (float)Math.Clamp(panel.Size.X / Math.Max(panel.Size.Y, 0.01f), 0.5, 3.5);
		var size = new Vector2I(Mathf.RoundToInt(ViewHeight * aspect), ViewHeight);

		// The viewport starts with updates disabled, and _Process switches rendering on only while
		// a screen is being watched.
		var viewport = new SubViewport
		{
			Name = $"Screen{_screens.Count}",
			Size = size,
			Disable3D = true,
			TransparentBg = false,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
			RenderTargetClearMode = SubViewport.ClearMode.Always,
		};
		var view = new CockpitScreenView { Vehicle = _vehicle, ScreenRole = role };
		viewport.AddChild(view);
		AddChild(viewport);

		// Unshaded, so a page shows as it was drawn whatever the lighting.
		_shader ??= new Shader { Code = ScreenShader };
		var material = new ShaderMaterial { Shader = _shader };
		material.SetShaderParameter("screen_tex", viewport.GetTexture());

		var quad = new MeshInstance3D
		{
			Name = $"ScreenFace{_screens.Count}",
			Mesh = new QuadMesh { Size = panel.Size * 0.91f }, // a little inside the bezel
			MaterialOverride = material,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		// If the holder is not a visual instance, the quad falls back to layer 1.
		quad.Layers = (parent as VisualInstance3D)?.Layers ?? 1u; // on the same render layers as its holder
		quad.Transform = new Transform3D(new Basis(panel.Right, panel.Up, panel.Normal), panel.Centre + panel.Normal * ScreenInset);
		parent.AddChild(quad);

		_screens.Add(new Screen(viewport, view, quad));
	}

	// ------------------------------------------------------------------
	// Rendering on demand
	// ------------------------------------------------------------------

	public override void _Process(double delta)
	{
		var camera = GetViewport()?.GetCamera3D();
		var pilot = PlayerController.Local;
		var reading = pilot?.CurrentSeat is { } seat && seat.Vehicle == _vehicle;

		// Close enough to read, plus the distance the vehicle covers in a couple of frames.
		var range = (float)(ReadingRange + _vehicle.Motion.Length() * 2 * delta);
		var any = false;
		foreach (var screen in _screens)
		{
			var watching = reading && camera != null && screen.Quad.IsVisibleInTree()
				&& camera.GlobalPosition.DistanceTo(screen.Quad.GlobalPosition) < range;
			any |= watching;

			var want = watching ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
			// Each property is written only when it changes, so an unchanged frame costs nothing.
			if (screen.Viewport.RenderTargetUpdateMode != want) screen.Viewport.RenderTargetUpdateMode = want;
			if (screen.View.IsProcessing() != watching) screen.View.SetProcess(watching);
		}

		// The flag is true while at least one screen on this vehicle is rendering.
		_vehicle.ScreensShowHud = any;
	}

	public override void _ExitTree()
	{
		// The flag is cleared on removal so the vehicle is not left showing screens that are gone.
		_vehicle.ScreensShowHud = false;
	}

	private const string ScreenShader = """

		shader_type spatial;
		render_mode unshaded, fog_disabled;
		uniform sampler2D screen_tex : source_color, filter_linear_mipmap, repeat_disable;
		void fragment() {
			ALBEDO = texture(screen_tex, UV).rgb;
		}

		""";
}
