/*
 * Renders each requested vehicle model alone in an offscreen world and writes one cropped PNG side
 * elevation per id, then quits the game with an exit code that reflects failures. TryStart reads
 * the command-line flag and attaches the node, and _Ready builds the viewport and lights once.
 * Next loads one vehicle, strips and skins it, and frames an orthographic camera on its bounds.
 * _Process waits a few frames, captures, crops, saves and calls Next again, so _job advances only
 * through Next.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Checks;

// Side view of every vehicle: an orthographic elevation along -X, so the body,
// the turrets and whether anything is missing are read straight off the
// picture. Damage probe hidden, hull segments removed, skin painted over.
public sealed partial class VehicleSideViews : Node
{
    /// <summary>
    /// Square render target in pixels; the crop later keeps only the drawn part of it.
    /// </summary>
    const int RenderSize = 2048;
    /// <summary>
    /// Transparent margin in pixels added on every side of the cropped picture.
    /// </summary>
    const int Pad = 16;
    /// <summary>
    /// Frames rendered with a new subject before the image is captured.
    /// </summary>
    const int SettleFrames = 12;

    string _dir = "";
    string[] _ids = System.Array.Empty<string>();
    /// <summary>
    /// Starts at -1 so the first Next moves to index 0.
    /// </summary>
    int _job = -1;
    int _frames;
    int _failures;
    SubViewport _viewport;
    Node3D _subject;
    Camera3D _camera;

    public static bool TryStart(Node host)
    {
        // For example, "--vehicle-sideviews=out,tank,jeep" gives directory "out" and ids tank and
        // jeep. With nothing after the equals sign, the default user directory and every spec id
        // in ordinal order are used.
        string arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--vehicle-sideviews=", System.StringComparison.Ordinal));
        if (arg == null) return false;
        string[] parts = arg["--vehicle-sideviews=".Length..].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        var checker = new VehicleSideViews
        {
            Name = "VehicleSideViews",
            _dir = parts.Length > 0 ? parts[0] : ProjectSettings.GlobalizePath("user://sideviews"),
            _ids = parts.Length > 1 ? parts[1..] : VehicleSpec.All.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray(),
        };
        host.AddChild(checker);
        return true;
    }

    public override void _Ready()
    {
        System.IO.Directory.CreateDirectory(_dir);

        // The transparent background is what lets GetUsedRect find the vehicle's pixels. Its own
        // world keeps the host scene out of the picture.
        _viewport = new SubViewport { Size = new Vector2I(RenderSize, RenderSize), TransparentBg = true, OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa8X, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_viewport);

        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.78f, 0.81f, 0.88f),
            AmbientLightEnergy = 0.55f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        _viewport.AddChild(new WorldEnvironment { Environment = environment });
        _viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-40, 55, 0), LightEnergy = 1.25f, ShadowEnabled = true });
        _viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-20, -130, 0), LightEnergy = 0.35f, LightColor = new Color(0.8f, 0.86f, 1f) });

        Next();
    }

    void Next()
    {
        // Both nodes from the previous job are queued for deletion and the fields cleared, so
        // _Process idles until the new subject is set.
        _subject?.QueueFree();
        _subject = null;
        _camera?.QueueFree();
        _camera = null;
        _job++;
        if (_job >= _ids.Length)
        {
            GD.Print($"[sideviews] done, {_ids.Length - _failures}/{_ids.Length} written to {_dir}");
            // Exit code 1 if even one id failed.
            GetTree().Quit(_failures == 0 ? 0 : 1);
            return;
        }

        string id = _ids[_job];
        var model = VehicleSpec.Has(id) ? ResourceLoader.Load<PackedScene>(VehicleSpec.Get(id).Model, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
        if (model == null)
        {
            GD.PrintErr($"[sideviews] {id}: no such vehicle or model");
            _failures++;
            // A failed id advances at once without waiting frames, so a run of failures recurses.
            Next();
            return;
        }

        var spec = VehicleSpec.Get(id);
        _subject = model.Instantiate<Node3D>();
        _viewport.AddChild(_subject);
        Repaired(_subject);
        // Vehicles of kind "craft" keep their own materials.
        if (spec.Kind != "craft") VehicleSkin.Apply(_subject);

        // The identity parent measures the subject in its own space, which matches the viewport's
        // world because the subject sits at the origin.
        Aabb box = Bounds(_subject, Transform3D.Identity);
        var center = box.GetCenter();
        // The largest extent frames any orientation. For example, a 4x2x6 box gives size 6, an
        // orthographic size of 6.6, a camera 18 units out along +X and a far plane of 46.
        float size = (float)Mathf.Max(box.Size.Z, Mathf.Max(box.Size.Y, box.Size.X));

        _camera = new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = size * 1.1f,
            Near = 0.05f,
            Far = size * 6 + 10,
        };
        _viewport.AddChild(_camera);
        // From the side (+X looks along -X): forward stays world-forward, so
        // wheels still read as wheels rather than the edges a front view gives.
        _camera.LookAtFromPosition(center + new Vector3(size * 3, 0, 0), center, Vector3.Up);
        _camera.Current = true;
        _frames = 0;
    }

    public override void _Process(double delta)
    {
        // The pre-increment counts this frame, so capture happens on the twelfth call after Next.
        if (_subject == null || ++_frames < SettleFrames) return;

        string id = _ids[_job];
        Image image = _viewport.GetTexture().GetImage();
        Rect2I used = image.GetUsedRect();
        // An all-transparent image has an empty used rectangle.
        if (used.Size.X <= 0 || used.Size.Y <= 0)
        {
            GD.PrintErr($"[sideviews] {id}: rendered nothing");
            _failures++;
        }
        else
        {
            // For example, a 300x200 used rectangle becomes a 332x232 image.
            Image cropped = Image.CreateEmpty(used.Size.X + Pad * 2, used.Size.Y + Pad * 2, false, image.GetFormat());
            cropped.BlitRect(image, used, new Vector2I(Pad, Pad));
            string file = System.IO.Path.Combine(_dir, $"{id}_side.png");
            Error error = cropped.SavePng(file);
            if (error != Error.Ok)
            {
                GD.PrintErr($"[sideviews] {id}: save failed ({error})");
                _failures++;
            }
            else
                GD.Print($"[sideviews] {file} {cropped.GetWidth()}x{cropped.GetHeight()}");
        }
        Next();
    }

    // Removes hull segments and hides damage nodes, walking the whole tree.
    static void Repaired(Node node)
    {
        // Walks backwards because removing a child shifts the indices of later ones.
        for (int index = node.GetChildCount() - 1; index >= 0; index--)
        {
            Node child = node.GetChild(index);
            string name = child.Name.ToString();
            // Removed hull meshes and hidden damage nodes are not descended into.
            if (child is MeshInstance3D && name.StartsWith("Hull_", System.StringComparison.Ordinal))
            {
                node.RemoveChild(child);
                child.Free();
            }
            else if (child is Node3D visual && name.Contains("Damage", System.StringComparison.OrdinalIgnoreCase))
                visual.Visible = false;
            else
                Repaired(child);
        }
    }

    static Aabb Bounds(Node node, Transform3D parent)
    {
        // A hidden node and its whole subtree yield a zero box, which callers skip.
        if (node is Node3D visual && !visual.Visible) return default;
        var transform = node is Node3D node3d ? parent * node3d.Transform : parent;
        Aabb box = default;
        bool has = false;
        if (node is MeshInstance3D mesh && mesh.Visible && mesh.Mesh != null)
        {
            box = transform * mesh.GetAabb();
            has = true;
        }
        foreach (Node child in node.GetChildren())
        {
            Aabb childBox = Bounds(child, transform);
            // A zero-size box means nothing visible was found under that child.
            if (childBox.Size == Vector3.Zero) continue;
            // The first non-empty box seeds the result, and later ones merge into it.
            box = has ? box.Merge(childBox) : childBox;
            has = true;
        }
        return box;
    }
}
