/*
 * Fades streamed nodes in, or out and then frees them, over a fixed time, picking one technique
 * per visible mesh beneath the node. Start gathers Surface records, each remembering what it
 * changed: a shader instance parameter, a dither-fade twin swapped into an override slot, or
 * visibility-range settings. One lazily created StreamFade under the tree root keeps the active
 * Fade list and steps each fade's progress every frame. A finished fade-in puts every Surface
 * back, while a finished fade-out disposes the twins and queues the root for freeing. Static
 * caches remember which shaders take the parameter and hold twins built ahead of time by Prepare.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// Fades a streamed world-space node in, or out and then frees it, over <see cref="Seconds"/>.
/// Shader materials that declare an instance uniform <c>stream_fade</c> get that parameter
/// driven; standard materials are swapped for a dither-fade twin; anything else falls back
/// to a visibility-range fade. One tiny node plays all active groups, and each original
/// material or visibility setting is restored afterwards.
/// </summary>
public sealed partial class StreamFade : Node
{
	public const float Seconds = 0.45f;
	/// <summary>
	/// Width in metres of the moving fade band. A dither fade slides by up to Band over the whole
	/// fade, and a visibility-range fade moves its end from Band/2 inside the mesh distance to
	/// Band/2 beyond it.
	/// </summary>
	private const float Band = 4f;
	private static readonly StringName FadeParameter = "stream_fade";
	/// <summary>
	/// Keyed by shader instance id, so each shader's source is searched only once.
	/// </summary>
	private static readonly Dictionary<ulong, bool> TakesFade = new();
	private static readonly Dictionary<ulong, BaseMaterial3D> Kept = new();
	private static StreamFade _instance;
	/// <summary>
	/// Once this many twins are kept, Prepare stops adding more.
	/// </summary>
	private const int MaxKept = 512;

	/// <summary>Build and keep dither-fade twins for the standard materials of every
	/// GeometryInstance3D beneath <paramref name="node"/>, before it becomes visible.</summary>
	public static void Prepare(Node node)
	{
		if (LaunchOptions.Headless) return;
		if (node is GeometryInstance3D geometry)
		{
			// An override replaces every surface, so only it is considered. Otherwise each
			// surface's active material is used.
			if (geometry.MaterialOverride is BaseMaterial3D single) Prepare(single);
			else if (geometry is MeshInstance3D mesh && mesh.Mesh != null)
				for (int i = 0; i < mesh.GetSurfaceOverrideMaterialCount(); i++)
					if (mesh.GetActiveMaterial(i) is BaseMaterial3D material) Prepare(material);
		}
		foreach (Node child in node.GetChildren()) Prepare(child);
	}

	public static void Prepare(BaseMaterial3D material)
	{
		// Materials that already fade by distance or chain a next pass are skipped, as are ones
		// already kept.
		if (material.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled ||
			material.NextPass != null || Kept.Count >= MaxKept || Kept.ContainsKey(material.GetInstanceId())) return;
		var twin = (BaseMaterial3D)material.Duplicate();
		twin.DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.ObjectDither;
		twin.GetRid();
		Kept[material.GetInstanceId()] = twin;
	}

	internal static bool IsKept(Material material) => Kept.ContainsKey(material.GetInstanceId());

	private readonly List<Fade> _fades = new();

	/// <summary>
	/// One change made to a mesh. Instance, Twin and Blended pick its kind, and Put checks them in
	/// that order.
	/// </summary>
	private sealed class Surface
	{
		public required GeometryInstance3D Mesh;
		public int Index; // -1 means MaterialOverride
		public Material Original;
		public BaseMaterial3D Twin;
		public bool Instance;
		public bool Blended;
		public float End, Margin;
		public GeometryInstance3D.VisibilityRangeFadeModeEnum Mode;
	}

	private sealed class Fade
	{
		public required Node3D Root;
		public required List<Surface> Surfaces;
		public required bool Out;
		public float Elapsed;
	}

	/// <summary>
	/// Processing stays off until Start adds a fade.
	/// </summary>
	public override void _Ready() => SetProcess(false);

	public static void In(Node3D node)
	{
		// When no fade can start, one still running on the node is undone, so a fade-out does not
		// free a node meant to stay.
		if (!Start(node, fadingOut: false) && GodotObject.IsInstanceValid(_instance) &&
			_instance._fades.FindIndex(f => f.Root == node) is var existing and >= 0)
		{ Restore(_instance._fades[existing]); _instance._fades.RemoveAt(existing); }
	}

	public static void OutAndFree(Node3D node)
	{
		// A node already queued for deletion is left alone.
		if (!GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion()) return;
		if (!Start(node, fadingOut: true)) node.QueueFree();
	}

	private static bool Start(Node3D node, bool fadingOut)
	{
		// A fade needs a camera to measure distance from, so without one Start returns false.
		if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(node) ||
			!node.IsInsideTree() || node.GetViewport()?.GetCamera3D() is not { } camera) return false;
		// Fast or high viewers get no fade. In leaves the node as it is, once any fade on it is
		// undone, and OutAndFree frees it at once.
		if (TravelDetail.Speed > 35f || TravelDetail.Aloft > 0.75f) return false;
		if (_instance == null || !GodotObject.IsInstanceValid(_instance))
		{
			_instance = new StreamFade { Name = "StreamFade" };
			((SceneTree)Engine.GetMainLoop()).Root.AddChild(_instance, false, InternalMode.Disabled);
		}
		int existing = _instance._fades.FindIndex(f => f.Root == node);
		// A running fade on the same node is undone first, so Collect records the real materials
		// rather than earlier twins.
		if (existing >= 0) { Restore(_instance._fades[existing]); _instance._fades.RemoveAt(existing); }
		var surfaces = new List<Surface>();
		Collect(node, surfaces);
		// With nothing visible to fade, Start returns false, and OutAndFree then frees the node at
		// once.
		if (surfaces.Count == 0) return false;
		var fade = new Fade { Root = node, Surfaces = surfaces, Out = fadingOut };
		_instance._fades.Add(fade);
		_instance.SetProcess(true);
		// The t=0 state is applied at once, so the node starts the fade from its start state
		// rather than its current look.
		Step(fade, 0, camera.GlobalPosition);
		return true;
	}

	private static void Collect(Node node, List<Surface> into)
	{
		// Hidden meshes are skipped, but their children are still searched.
		if (node is GeometryInstance3D mesh && mesh.Visible) Take(mesh, into);
		foreach (Node child in node.GetChildren()) Collect(child, into);
	}

	private static void Take(GeometryInstance3D mesh, List<Surface> into)
	{
		if (mesh.MaterialOverride is { } material)
		{
			if (!TryTwin(mesh, -1, material, into)) Blend(mesh, into);
			return;
		}
		if (mesh is not MeshInstance3D surfaced || surfaced.Mesh == null) { Blend(mesh, into); return; }
		int count = surfaced.GetSurfaceOverrideMaterialCount();
		var twins = new List<Surface>(count);
		for (int i = 0; i < count; i++)
		{
			var active = surfaced.GetActiveMaterial(i);
			// Twinning is all or nothing per mesh: if any surface fails, the twins already swapped
			// in are put back and the whole mesh falls back to a visibility-range fade.
			if (active == null || !TryTwin(mesh, i, active, twins))
			{
				foreach (var twin in twins) Put(twin);
				Blend(mesh, into); return;
			}
		}
		into.AddRange(twins);
	}

	private static bool TryTwin(GeometryInstance3D mesh, int index, Material material, List<Surface> into)
	{
		if (material is ShaderMaterial { Shader: { } shader } && Takes(shader))
		{
			// An instance parameter applies to the whole GeometryInstance3D, so only one Surface
			// is added per mesh.
			if (!into.Exists(s => s.Mesh == mesh && s.Instance))
				into.Add(new Surface { Mesh = mesh, Index = index, Instance = true });
			return true;
		}
		if (material is not BaseMaterial3D original || original.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled ||
			original.NextPass != null) return false;
		Prepare(original);
		var twin = (BaseMaterial3D)original.Duplicate();
		twin.DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.ObjectDither;
		var surface = new Surface
		{
			Mesh = mesh, Index = index,
			Original = index < 0 ? mesh.MaterialOverride : ((MeshInstance3D)mesh).GetSurfaceOverrideMaterial(index),
			Twin = twin
		};
		if (index < 0) mesh.MaterialOverride = twin;
		else ((MeshInstance3D)mesh).SetSurfaceOverrideMaterial(index, twin);
		into.Add(surface);
		return true;
	}

	private static bool Takes(Shader shader)
	{
		ulong id = shader.GetInstanceId();
		if (!TakesFade.TryGetValue(id, out bool takes))
			TakesFade[id] = takes = shader.Code.Contains("instance uniform float stream_fade");
		return takes;
	}

	private static void Blend(GeometryInstance3D mesh, List<Surface> into)
	{
		into.Add(new Surface
		{
			Mesh = mesh, Blended = true,
			End = mesh.VisibilityRangeEnd, Margin = mesh.VisibilityRangeEndMargin,
			Mode = mesh.VisibilityRangeFadeMode
		});
		mesh.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
		// With fade mode Self and a margin of Band/2 = 2 m, Step's moving end gives a 2 m fade
		// region.
		mesh.VisibilityRangeEndMargin = Band / 2f;
	}

	public override void _Process(double delta)
	{
		if (_fades.Count == 0) { SetProcess(false); return; }
		// Without a camera, distances are measured from the origin.
		Vector3 eye = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
		// Iterates backwards because finished fades are removed in place.
		for (int i = _fades.Count - 1; i >= 0; i--)
		{
			Fade fade = _fades[i];
			// A root freed elsewhere only has its twins dropped, since there is nothing left to
			// restore.
			if (!GodotObject.IsInstanceValid(fade.Root) || fade.Root.IsQueuedForDeletion())
			{
				DisposeTwins(fade);
				_fades.RemoveAt(i);
				continue;
			}
			fade.Elapsed += (float)delta;
			if (fade.Elapsed < Seconds) { Step(fade, fade.Elapsed / Seconds, eye); continue; }
			_fades.RemoveAt(i);
			// A fade-out disposes the twins and frees the root without putting materials back.
			if (fade.Out) { DisposeTwins(fade); fade.Root.QueueFree(); }
			else Restore(fade);
		}
		if (_fades.Count == 0) SetProcess(false);
	}

	private static void Step(Fade fade, float t, Vector3 eye)
	{
		// Progress 1 means fully shown, so a fade-out runs from 1 down to 0.
		float progress = fade.Out ? 1 - t : t;
		foreach (Surface surface in fade.Surfaces)
		{
			if (!GodotObject.IsInstanceValid(surface.Mesh)) continue;
			if (surface.Instance) { surface.Mesh.SetInstanceShaderParameter(FadeParameter, progress); continue; }
			if (surface.Twin is { } material)
			{
				// Example: mesh 20 m away, Band 4. At progress 0 min=20 and max=24, and at
				// progress 1 min=16 and max=20, so the mesh moves from the min edge to the max
				// edge.
				float centre = (float)eye.DistanceTo(surface.Mesh.GlobalPosition) - Band * progress;
				material.DistanceFadeMinDistance = Mathf.Max(0, centre);
				material.DistanceFadeMaxDistance = Mathf.Max(0.01f, centre + Band);
			}
			else if (surface.Blended)
			{
				float f = (float)eye.DistanceTo(surface.Mesh.GlobalTransform * surface.Mesh.GetAabb().GetCenter());
				// Example: f=30 gives an end of 28 at progress 0 and 32 at progress 1.
				surface.Mesh.VisibilityRangeEnd = Mathf.Max(0.01f, f + Band * (progress - 0.5f));
			}
		}
	}

	private static void Restore(Fade fade)
	{
		foreach (Surface surface in fade.Surfaces) Put(surface);
	}

	private static void DisposeTwins(Fade fade)
	{
		foreach (Surface surface in fade.Surfaces) { surface.Twin?.Dispose(); surface.Twin = null; }
	}

	private static void Put(Surface surface)
	{
		if (GodotObject.IsInstanceValid(surface.Mesh))
		{
			if (surface.Instance) surface.Mesh.SetInstanceShaderParameter(FadeParameter, 1f);
			else if (surface.Twin != null)
			{
				if (surface.Index < 0) surface.Mesh.MaterialOverride = surface.Original;
				else ((MeshInstance3D)surface.Mesh).SetSurfaceOverrideMaterial(surface.Index, surface.Original);
			}
			else if (surface.Blended)
			{
				surface.Mesh.VisibilityRangeEnd = surface.End;
				surface.Mesh.VisibilityRangeEndMargin = surface.Margin;
				surface.Mesh.VisibilityRangeFadeMode = surface.Mode;
			}
		}
		// The twin is disposed even when the mesh is gone, so no Surface keeps one alive.
		surface.Twin?.Dispose();
		surface.Twin = null;
	}

	public override void _ExitTree()
	{
		// Clearing the static lets the next Start create a fresh node.
		if (_instance == this) _instance = null;
		foreach (Fade fade in _fades) DisposeTwins(fade);
		_fades.Clear();
	}
}
