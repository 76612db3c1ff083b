using System;
using System.IO;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Item-model contact sheets: each item with a model, in a world of its own, framed from a corner,
/// rendered at <see cref="RenderSize"/>, PNG. A coordinator, not a test: it has
/// nothing to assert. Each item is captured once as designed and once with the item skin
/// applied, and both land side by side in {id}_skin.png. When all are written the game quits,
/// with exit code 1 if any failed.
///
/// --item-shots=                      every item with a model, into user://itemshots
/// --item-shots=/absolute/dir         the same, into that directory
/// --item-shots=/absolute/dir,id,...  only the listed ids
///
/// Ids starting with '@' are not items but loose deadwood pieces, for looking at what
/// is scattered on the forest floor: "@stump", "@log", "@trunk". They get a single
/// capture, saved as {name}.png.
/// </summary>
public sealed partial class ItemShots : Node
{
	private const string Prefix = "--item-shots=";
	private const int RenderSize = 768;
	// Frames to wait after a subject or the skin changes before capturing.
	private const int SettleFrames = 12;

	private string _dir = "";
	private string[] _ids = Array.Empty<string>();
	/// <summary>
	/// Starts at -1 so the first Next moves to index 0.
	/// </summary>
	private int _job = -1;
	private int _frames;
	private int _failures;

	// The first capture of the current item, taken before the skin is applied.
	private Image _flat;

	/// <summary>The own-world viewport every subject is rendered into.</summary>
	private SubViewport _viewport;
	private Node3D _subject;
	private Camera3D _camera;

	public static bool TryStart(Node host)
	{
		var arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith(Prefix, StringComparison.Ordinal));
		if (arg == null) return false;

		// Empty entries are dropped, so the first non-empty entry is always taken as the
		// directory.
		var parts = arg[Prefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		host.AddChild(new ItemShots
		{
			Name = nameof(ItemShots),
			_dir = parts.Length > 0 ? parts[0] : ProjectSettings.GlobalizePath("user://itemshots"),
			_ids = parts.Length > 1 ? parts[1..] : ItemDatabase.All.Where(i => i.ModelPath.Length > 0 && ResourceLoader.Exists(i.ModelPath)).Select(i => i.Id).OrderBy(id => id, StringComparer.Ordinal).ToArray()
		});
		return true;
	}

	public override void _Ready()
	{
		Directory.CreateDirectory(_dir);

		// A world of its own keeps the game's scene and lights out of the shots.
		_viewport = new SubViewport { Size = new Vector2I(RenderSize, RenderSize), OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa8X, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
		AddChild(_viewport);

		_viewport.AddChild(new WorldEnvironment { Environment = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0.16f, 0.17f, 0.19f),
			AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color(0.78f, 0.81f, 0.88f), AmbientLightEnergy = 0.50f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic
		} });
		_viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-45f, 35f, 0f), LightEnergy = 1.3f, ShadowEnabled = true });
		_viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-15f, -140f, 0f), LightEnergy = 0.35f });

		Next();
	}

	private void Next()
	{
		_subject?.QueueFree();
		_subject = null;
		_camera?.QueueFree();
		_camera = null;
		_flat = null;
		_job++;

		if (_job >= _ids.Length)
		{
			GD.Print($"[itemshots] done, {_ids.Length - _failures}/{_ids.Length} written to {_dir}");
			GetTree().Quit(_failures == 0 ? 0 : 1);
			return;
		}

		var id = _ids[_job];
		if (id.StartsWith('@'))
		{
			_subject = Wood(id);
			// Each failed id calls Next again at once, so consecutive failures nest that deep.
			if (_subject == null) { GD.PrintErr($"[itemshots] {id}: not a subject (@stump, @log, @trunk)"); _failures++; Next(); return; }
			_viewport.AddChild(_subject);

			Frame(_subject, new Vector3(0.9f, 0.8f, 0.6f));
			return;
		}

		if (ItemDatabase.Has(id) && ItemDatabase.Get(id).ModelPath is { Length: > 0 } path && ResourceLoader.Load<PackedScene>(path) is { } scene)
		{
			_subject = scene.Instantiate<Node3D>();
			_viewport.AddChild(_subject);

			Frame(_subject, new Vector3(0.9f, 0.55f, 0.75f));
			return;
		}

		GD.PrintErr($"[itemshots] {id}: no such item or model");
		_failures++;
		Next();
	}

	private void Frame(Node3D subject, Vector3 from)
	{
		// Starting from Identity still applies the subject's own transform, so the trunk's
		// rotation is in its bounds.
		var box = Bounds(subject, Transform3D.Identity);
		var center = box.GetCenter();
		// The diagonal sets distance and clip planes. A 1×1×1 box gives about 1.73, so the camera
		// sits about 3.64 away, Near about 0.017, Far about 34.6. The floor keeps the planes
		// non-zero for an empty subject.
		var extent = Mathf.Max(box.Size.Length(), 0.02f);

		_camera = new Camera3D { Fov = 30f, Near = extent * 0.01f, Far = extent * 20f };
		_viewport.AddChild(_camera);
		_camera.LookAtFromPosition(center + from.Normalized() * extent * 2.1f, center);
		_camera.Current = true;

		_frames = 0;
	}

	/// <summary>
	/// The deadwood piece an '@' id names, or null for an unknown id.
	/// </summary>
	private static Node3D Wood(string id) => id switch
	{
		"@stump" => new MeshInstance3D { Mesh = Deadwood.MeshOf(21), MaterialOverride = PropMaterial.DeadwoodMaterial },
		"@log" => new MeshInstance3D { Mesh = Deadwood.MeshOf(23) },
		// Rotated to lie on its side.
		"@trunk" => new MeshInstance3D { Mesh = TreeStemMesh.GetOrCreateStemMesh(20, 0.32f, 0.29f, 1.4f), MaterialOverride = TreeMaterial.LogMaterial(20), RotationDegrees = new Vector3(0f, 0f, -90f) },
		_ => null
	};


	public override void _Process(double delta)
	{
		// A null subject means nothing is on stage, including after Quit is requested. Otherwise
		// the capture waits SettleFrames frames so the new subject, camera and freed nodes have
		// been drawn.
		if (_subject == null || ++_frames < SettleFrames) return;

		var id = _ids[_job];
		if (id.StartsWith('@'))
		{
			var wood = Path.Combine(_dir, $"{id[1..]}.png");
			if (_viewport.GetTexture().GetImage().SavePng(wood) != Error.Ok) { GD.PrintErr($"[itemshots] {id}: save failed"); _failures++; }
			Next();
			return;
		}

		// Two captures: the model as designed, then with the item skin applied, saved side by side.
		if (_flat == null)
		{
			_flat = _viewport.GetTexture().GetImage();
			var skinned = ItemSkin.Apply(_subject);
			GD.Print($"[itemshots] {id}: {skinned} surface(s) scanned");
			// Restarting the count gives the skinned materials the same settle time before the
			// second capture.
			_frames = 0;
			return;
		}

		var after = _viewport.GetTexture().GetImage();
		var sheet = Image.CreateEmpty(RenderSize * 2, RenderSize, false, after.GetFormat());
		// BlitRect needs both images in the same format, so the first capture is matched to the
		// second.
		_flat.Convert(after.GetFormat());
		sheet.BlitRect(_flat, new Rect2I(0, 0, RenderSize, RenderSize), Vector2I.Zero);
		sheet.BlitRect(after, new Rect2I(0, 0, RenderSize, RenderSize), new Vector2I(RenderSize, 0));

		var path = Path.Combine(_dir, $"{id}_skin.png");
		if (sheet.SavePng(path) != Error.Ok) { GD.PrintErr($"[itemshots] {id}: save failed"); _failures++; }
		Next();
	}

	private static Aabb Bounds(Node node, Transform3D parent)
	{
		var xf = node is Node3D n3 ? parent * n3.Transform : parent;
		var local = node is MeshInstance3D m && m.Mesh is { } mesh ? xf * mesh.GetAabb() : new Aabb();

		foreach (var child in node.GetChildren())
		{
			var b = Bounds(child, xf);
			// Mesh-less nodes yield an empty box at the origin. Merging one would stretch the
			// bounds to include the origin, so only non-empty boxes count.
			if (b.Size != Vector3.Zero) local = local.Size == Vector3.Zero ? b : local.Merge(b);
		}

		return local;
	}
}
