/*
 * Turns the model's screen surfaces into live displays, and for a car also adds a dashboard box
 * carrying one more. Attach walks the model, asks Panel to fit a flat rectangle to each matching
 * surface, and adds a sub-viewport with a CockpitScreenView and a textured quad for each
 * rectangle. The nodes exist only when at least one screen was found. Each frame _Process redraws
 * a viewport only while the local player sits in this vehicle near that screen, and reports
 * whether any screen is drawing to Vehicle.ScreensShowHud.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;

namespace Zalteno.Core.Vehicles;

// every screen material on a vehicle's model becomes a working instrument
// of it: a sub-viewport rendered by a CockpitScreenView that carries the
// vehicle's own hud role onto a quad laid over the screen, placed by reading
// the vertices the surface's own triangles point at, its shape found as the
// connected component the triangles share and its rectangle by fitting that
// plane's axes to the points.
public sealed partial class CockpitScreens : Node
{
    /// <summary>
    /// matched against each surface material's ResourceName exactly and case-sensitively; a surface
    /// with no material has the empty name and is skipped.
    /// </summary>
    static readonly HashSet<string> ScreenMaterials = new()
    {
        "IR_Mfd", "Lom_Screen", "Gad_Screen", "HK_Screen", "LB_Screen",
    };
    /// <summary>
    /// distance between the active camera and a screen face, in world units, inside which the face
    /// is redrawn.
    /// </summary>
    const float ReadingRange = 3f;
    const int ViewHeight = 360;
    /// <summary>
    /// fraction of the panel trimmed from each side of the displayed face, so the picture covers
    /// 91% of each dimension.
    /// </summary>
    const float Bezel = 0.045f;
    /// <summary>
    /// only its direction matters: a facing counts as crew-facing when its winding normal points
    /// against this vector.
    /// </summary>
    static readonly Vector3 Toward = new(0f, 0.35f, 1f);
    /// <summary>
    /// built on first use and shared by every instance, so all screens share one compiled shader.
    /// </summary>
    static Shader _shader;
    const string ScreenShader = """

        shader_type spatial;
        render_mode unshaded, fog_disabled;
        uniform sampler2D screen_tex : source_color, filter_linear_mipmap, repeat_disable;
        void fragment() {
        	ALBEDO = texture(screen_tex, UV).rgb;
        }

        """;

    readonly Vehicle _vehicle;
    readonly List<Screen> _screens = new();

    /// <summary>
    /// private, so instances come only from Attach, which frees the node again when it finds no
    /// screens.
    /// </summary>
    CockpitScreens(Vehicle vehicle)
    {
        _vehicle = vehicle;
        Name = nameof(CockpitScreens);
    }

    /// <summary>
    /// returns null, with nothing added to the vehicle, when neither the screen materials nor the
    /// car dials produced a screen; otherwise the node becomes a child of the vehicle.
    /// </summary>
    public static CockpitScreens Attach(Vehicle vehicle, Node3D model)
    {
        CockpitScreens node = new(vehicle);
        node.Build(model);
        if (vehicle is Car) node.BuildCarDials(model);
        if (node._screens.Count == 0)
        {
            node.Free();
            return null;
        }
        vehicle.AddChild(node);
        return node;
    }

    /// <summary>
    /// each panel's centre is in its own mesh's local space, so the left-to-right sort compares X
    /// across meshes as raw numbers; the index and total are handed to RoleFor to pick each
    /// screen's role.
    /// </summary>
    void Build(Node3D model)
    {
        List<(MeshInstance3D Quad, Panel Panel)> found = new();
        Collect(model, found);
        // reading order: left to right
        found.Sort((a, b) => a.Panel.Centre.X.CompareTo(b.Panel.Centre.X));
        for (int i = 0; i < found.Count; i++)
        {
            (MeshInstance3D quad, Panel panel) = found[i];
            Add(quad, panel, CockpitScreenView.RoleFor(_vehicle, i, found.Count));
        }
    }

    // a car gets its instruments rendered on a binnacle between the driver
    // and the wheel
    void BuildCarDials(Node3D model)
    {
        // both the wheel and the driver seat must be found anywhere under the model, or no dials
        // are built.
        if (model.FindChild("SteeringWheel", recursive: true, owned: false) is not Node3D wheel
            || model.FindChild("Seat_Driver", recursive: true, owned: false) is not Node3D driver)
            return;
        // positions are taken into the model's local space, where the binnacle and its face are
        // also placed.
        Transform3D inverse = model.GlobalTransform.AffineInverse();
        Vector3 eye = inverse * driver.GlobalPosition + new Vector3(0f, 0.62f, 0f); // seated head
        Vector3 wheelHub = inverse * wheel.GlobalPosition + new Vector3(0f, 0.24f, -0.32f);
        Vector3 normal = (eye - wheelHub).Normalized(); // back to eye
        // world up with its part along the normal removed, so the face tilts toward the eye but
        // its top edge stays as level as possible.
        Vector3 up = Vector3.Up - normal * Vector3.Up.Dot(normal);
        up = up.Normalized();
        Vector3 right = up.Cross(normal).Normalized();
        Basis orientation = new(right, up, normal);
        // the box sits behind the hub point, so its front face is where the
        // screen goes
        Vector3 centre = wheelHub - normal * 0.05f;
        MeshInstance3D binnacle = new()
        {
            Name = "Binnacle",
            Mesh = new BoxMesh { Size = new Vector3(0.36f, 0.19f, 0.10f) },
            Transform = new Transform3D(orientation, centre),
        };
        StandardMaterial3D casing = new();
        casing.AlbedoColor = new Color(0.025f, 0.030f, 0.035f);
        casing.Roughness = 0.55f;
        binnacle.MaterialOverride = casing;
        model.AddChild(binnacle);
        Add(model, new Panel(wheelHub, normal, right, up, new Vector2(0.36f, 0.19f)),
            CockpitScreenView.Role.Dials);
    }

    /// <summary>
    /// walks the whole subtree depth first; a mesh may give several panels, one per connected piece
    /// of each screen surface, all paired with the same mesh instance.
    /// </summary>
    static void Collect(Node node, List<(MeshInstance3D, Panel)> into)
    {
        if (node is MeshInstance3D quad && quad.Mesh is { } mesh)
        {
            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            {
                Material material = mesh.SurfaceGetMaterial(surface);
                string name = material?.ResourceName ?? string.Empty;
                if (!ScreenMaterials.Contains(name)) continue;
                foreach (Panel panel in Panel.Find(mesh.SurfaceGetArrays(surface)))
                    into.Add((quad, panel));
            }
        }
        foreach (Node child in node.GetChildren())
            Collect(child, into);
    }

    void Add(Node3D parent, Panel panel, CockpitScreenView.Role role)
    {
        // width over height, kept between 0.5 and 3.5 and guarded against a near-zero height; a
        // 0.36 by 0.19 panel gives 1.895, so the viewport is 682 by 360 pixels.
        float aspect = Mathf.Clamp(panel.Size.X / Mathf.Max(panel.Size.Y, 0.01f), 0.5f, 3.5f);
        Vector2I size = new(Mathf.RoundToInt(ViewHeight * aspect), ViewHeight);
        SubViewport viewport = new()
        {
            Name = $"Screen{_screens.Count}",
            Size = size,
            Disable3D = true,
            // a display that has just powered on shows black, not daylight
            TransparentBg = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
        };
        CockpitScreenView view = new() { Vehicle = _vehicle, ScreenRole = role };
        viewport.AddChild(view);
        AddChild(viewport);

        // the viewport texture is bound once here; the viewport keeps rendering into that same
        // texture, so the material needs no per-frame update.
        _shader ??= new Shader { Code = ScreenShader };
        ShaderMaterial displayed = new() { Shader = _shader };
        displayed.SetShaderParameter("screen_tex", viewport.GetTexture());
        Vector2 faceSize = panel.Size * (1f - 2f * Bezel);
        MeshInstance3D face = new()
        {
            Name = $"ScreenFace{_screens.Count}",
            Mesh = new QuadMesh { Size = faceSize },
            MaterialOverride = displayed,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = parent is VisualInstance3D visual ? visual.Layers : 1u,
            // the plane's own axes as given, the outward normal along
            // each panel's local +Z, the top edge along +Y
            Transform = new Transform3D(new Basis(panel.Right, panel.Up, panel.Normal),
                panel.Centre + panel.Normal * 0.0025f),
        };
        parent.AddChild(face);
        _screens.Add(new Screen(viewport, view, face));
    }

    public override void _Process(double delta)
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        // only the local player seated in this very vehicle turns screens on; a missing local
        // player counts as not seated.
        bool seated = PlayerController.Local?.CurrentSeat is { } seat && seat.Vehicle == _vehicle;
        // within reading range while seated, with a little room for the
        // vehicle's own motion over the frame
        float range = ReadingRange + _vehicle.Motion.Length() * 2f * (float)delta;
        bool anyInUse = false;
        foreach (Screen screen in _screens)
        {
            bool inUse = seated && camera != null && screen.Quad.IsVisibleInTree()
                && camera.GlobalPosition.DistanceTo(screen.Quad.GlobalPosition) < range;
            anyInUse |= inUse;
            SubViewport.UpdateMode want = inUse ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            // the mode is written only when it changes.
            if (screen.Viewport.RenderTargetUpdateMode != want) screen.Viewport.RenderTargetUpdateMode = want;
        }
        // tells the vehicle whether any of its screens is showing the hud
        _vehicle.ScreensShowHud = anyInUse;
    }

    /// <summary>
    /// clears the flag so the vehicle does not keep reporting screens that are no longer in the
    /// tree.
    /// </summary>
    public override void _ExitTree() => _vehicle.ScreensShowHud = false;

    /// <summary>
    /// all vectors are in the local space of the mesh the panel came from; Right, Up and Normal
    /// form the face's basis, and Size is its width and height along Right and Up.
    /// </summary>
    readonly record struct Panel(Vector3 Centre, Vector3 Normal, Vector3 Right, Vector3 Up, Vector2 Size)
    {
        public static List<Panel> Find(Godot.Collections.Array arrays)
        {
            List<Panel> panels = new();
            // slot 0 is Mesh.ArrayType.Vertex and slot 12 is Mesh.ArrayType.Index; fewer than
            // three vertices cannot make a triangle.
            Vector3[] vertices = arrays[0].AsVector3Array();
            if (vertices == null || vertices.Length <= 2) return panels;
            int[] index = arrays[12].AsInt32Array();
            if (index == null || index.Length == 0)
            {
                // an unindexed surface is read as consecutive vertex triples.
                index = new int[vertices.Length];
                for (int i = 0; i < index.Length; i++) index[i] = i;
            }
            // shared corners are matched to the millimetre, not exactly
            Dictionary<(int, int, int), int> keyed = new();
            int[] point = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                (int, int, int) key = ((int)System.MathF.Round(vertices[i].X * 1000f),
                    (int)System.MathF.Round(vertices[i].Y * 1000f),
                    (int)System.MathF.Round(vertices[i].Z * 1000f));
                if (!keyed.TryGetValue(key, out int canon))
                    keyed[key] = canon = keyed.Count;
                point[i] = canon;
            }
            int[] parent = new int[keyed.Count];
            // union-find lookup with path halving; every point starts as its own root.
            int Root(int ch)
            {
                for (; parent[ch] != ch; ch = parent[ch])
                    parent[ch] = parent[parent[ch]];
                return ch;
            }
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            for (int t = 0; t + 2 < index.Length; t += 3)
            {
                // joins the second and third corners into the first corner's set, so triangles
                // sharing any corner end in one component.
                parent[Root(point[index[t + 1]])] = Root(point[index[t]]);
                parent[Root(point[index[t + 2]])] = Root(point[index[t]]);
            }
            // each component's triangles are grouped by the way they face
            Dictionary<int, Dictionary<(int, int, int), List<int>>> parts = new();
            for (int t = 0; t + 2 < index.Length; t += 3)
            {
                Vector3 normal = (vertices[index[t + 1]] - vertices[index[t]])
                    .Cross(vertices[index[t + 2]] - vertices[index[t]]);
                float area0 = normal.Length();
                // zero-area triangles have no facing and are left out.
                if (area0 < 1e-9f) continue;
                normal /= area0;
                (int, int, int) facing = ((int)System.MathF.Round(normal.X * 20f),
                    (int)System.MathF.Round(normal.Y * 20f), (int)System.MathF.Round(normal.Z * 20f));
                int comp = Root(point[index[t]]);
                if (!parts.TryGetValue(comp, out Dictionary<(int, int, int), List<int>> by))
                    parts[comp] = by = new Dictionary<(int, int, int), List<int>>();
                if (!by.TryGetValue(facing, out List<int> tris))
                    by[facing] = tris = new List<int>();
                tris.Add(t);
            }
            foreach (Dictionary<(int, int, int), List<int>> by in parts.Values)
            {
                // the display is the facing turned toward the crew that
                // carries the most face area
                List<int> best = null;
                float bestWeight = 0f;
                foreach (((int, int, int) faceKey, List<int> candidate) in by)
                {
                    Vector3 candidateNormal = new(faceKey.Item1, faceKey.Item2, faceKey.Item3);
                    if (-candidateNormal.Dot(Toward) <= 0f) continue;
                    float weight = 0f;
                    foreach (int t in candidate)
                        weight += (vertices[index[t + 1]] - vertices[index[t]])
                            .Cross(vertices[index[t + 2]] - vertices[index[t]]).Length();
                    if (weight > bestWeight) { bestWeight = weight; best = candidate; }
                }
                // each connected component yields at most one panel.
                if (best != null && TryFace(vertices, index, best, out Panel panel))
                    panels.Add(panel);
            }
            return panels;
        }

        static bool TryFace(Vector3[] verts, int[] index, List<int> triangles, out Panel panel)
        {
            panel = default;
            Vector3 area = Vector3.Zero;
            HashSet<int> points = new();
            foreach (int t in triangles)
            {
                area += (verts[index[t + 1]] - verts[index[t]])
                    .Cross(verts[index[t + 2]] - verts[index[t]]);
                for (int k = 0; k < 3; k++) points.Add(index[t + k]);
            }
            // the summed cross products weigh each triangle by its area; negating the sum turns
            // the normal toward the crew, matching the way candidates were picked.
            Vector3 normal = -area.Normalized();
            // near-vertical faces take forward as the up reference, since projecting world up onto
            // them would leave almost nothing.
            Vector3 worldUp = Mathf.Abs(normal.Y) > 0.95f ? Vector3.Forward : Vector3.Up;
            Vector3 up = (worldUp - normal * ((Vector3)worldUp).Dot(normal)).Normalized();
            Vector3 right = up.Cross(normal).Normalized();
            // a mean over distinct vertex indices, so unmerged duplicates at one position count
            // more than once; only a starting point for the extents.
            Vector3 centre = Vector3.Zero;
            foreach (int p in points) centre += verts[p];
            centre /= points.Count;
            float minR = float.MaxValue, maxR = float.MinValue, minU = float.MaxValue, maxU = float.MinValue;
            foreach (int p in points)
            {
                Vector3 d = verts[p] - centre;
                float r = d.Dot(right), u = d.Dot(up);
                minR = Mathf.Min(minR, r); maxR = Mathf.Max(maxR, r);
                minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
            }
            // a piece narrower than 2 cm on either axis is not a screen.
            if (maxR - minR < 0.02f || maxU - minU < 0.02f) return false;
            // recentres on the middle of the fitted rectangle: spans of -0.1 to 0.3 along Right
            // move the centre 0.1 that way.
            Vector3 c = centre + right * ((minR + maxR) * 0.5f) + up * ((minU + maxU) * 0.5f);
            panel = new Panel(c, normal, right, up, new Vector2(maxR - minR, maxU - minU));
            return true;
        }
    }

    /// <summary>
    /// Quad is the displayed face, whose world position and visibility decide whether its viewport
    /// is redrawn.
    /// </summary>
    sealed record Screen(SubViewport Viewport, CockpitScreenView View, MeshInstance3D Quad);
}
