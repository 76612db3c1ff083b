using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// Eases a streamed world node in and out.
/// <para>
/// A mesh fades in one of three ways. If its shader declares `instance uniform float stream_fade`,
/// that per-instance value is driven. If its material is a plain `BaseMaterial3D` with no distance
/// fade and no next pass, the mesh gets a private copy with object-dither distance fade, and the
/// fade band slides across the camera distance. Anything else falls back to the mesh's own
/// `visibility_range_end`, faded through `visibility_range_fade_mode`.
/// </para>
/// </summary>
public sealed partial class StreamFade : Node
{
    public const float Seconds = 0.45f;

    /// Width of the distance-fade band, metres.
    private const float Band = 4f;

    /// One mesh surface's part in a fade, so the fade never repaints the material every mesh
    /// shares. A null `Twin` and `Instance == false` is a mesh fading its own `visibility_range`
    /// instead.
    private sealed class Surface
    {
        public required GeometryInstance3D Mesh;
        public int Index;
        public Material? Original;          // The override we replaced (null if there was none).
        public BaseMaterial3D? Twin;        // A private copy with `DistanceFadeMode` = ObjectDither.
        public bool Instance;               // Per-instance `stream_fade` uniform instead of a `Twin`.
        public bool Blended;                // Fading the mesh's own `visibility_range_end` instead.
        public float End;                   // Its original `visibility_range_end`, and …
        public float Margin;                //   … its `visibility_range_end_margin`, and …
        public GeometryInstance3D.VisibilityRangeFadeModeEnum Mode;   //   … `visibility_range_fade_mode`.
    }

    private sealed class Fade
    {
        public required Node3D Root;
        public required List<Surface> Surfaces;
        public required bool Out;
        public float Elapsed;
    }

    private static readonly StringName FadeParameter = "stream_fade";
    /// Memoised `instance uniform float stream_fade` per shader instance: `String.Contains` on a
    /// multi-KB shader per node adds up under travel.
    private static readonly Dictionary<ulong, bool> TakesFade = [];
    private static StreamFade? _instance;
    private readonly List<Fade> _fades = [];

    /// Fade a node in from transparent (a fresh load).
    public static void In(Node3D node) => Start(node, false);

    /// Fade a node out, then free it (an unload). A node that can't be faded goes straight.
    public static void OutAndFree(Node3D node)
    {
        if (!GodotObject.IsInstanceValid(node) || node.IsQueuedForDeletion()) return;
        if (!Start(node, true)) node.QueueFree();
    }

    private static bool Start(Node3D node, bool fadingOut)
    {
        if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree() ||
            node.GetViewport()?.GetCamera3D() is null) return false;

        if (_instance is null || !GodotObject.IsInstanceValid(_instance))
        {
            // The viewport vanishes on a scene change, which takes this node with it;
            // the next fade rebuilds it.
            _instance = new StreamFade { Name = nameof(StreamFade) };
            ((SceneTree)Engine.GetMainLoop()).Root.AddChild(_instance);
        }

        // A node already fading is put back to its own materials first, so a new fade never copies
        // an earlier fade's twin as its original.
        int old = _instance._fades.FindIndex(f => f.Root == node);
        if (old >= 0) { Restore(_instance._fades[old]); _instance._fades.RemoveAt(old); }

        var surfaces = new List<Surface>();
        Collect(node, surfaces);
        // Nothing visible to fade: the caller frees an unloading node at once.
        if (surfaces.Count == 0) return false;

        var fade = new Fade { Root = node, Surfaces = surfaces, Out = fadingOut };
        _instance._fades.Add(fade);
        // Step at 0 right away, so a fading-in node never shows opaque for one frame before its
        // first process.
        _instance.Step(fade, 0f);
        return true;
    }

    private static void Collect(Node node, List<Surface> into)
    {
        if (node is GeometryInstance3D mesh && mesh.Visible) Take(mesh, into);
        foreach (Node child in node.GetChildren())
            Collect(child, into);
    }

    private static void Take(GeometryInstance3D mesh, List<Surface> into)
    {
        Material? over = mesh.MaterialOverride;
        if (over is not null)
        {
            // A single override covers every surface, so one twin or one fallback stands for the
            // whole mesh.
            if (!TryTwin(mesh, -1, over, into)) Blend(mesh, into);
            return;
        }
        if (mesh is not MeshInstance3D instance || instance.Mesh is null)
        {
            Blend(mesh, into);
            return;
        }
        int count = instance.GetSurfaceOverrideMaterialCount();
        var mine = new List<Surface>(count);
        for (int i = 0; i < count; i++)
        {
            Material? material = instance.GetActiveMaterial(i);
            // Any surface that can't be faded sends the whole mesh to the fallback; surfaces
            // already twinned are put back first so no half-swapped mesh is left.
            if (material is null || !TryTwin(mesh, i, material, mine))
            {
                foreach (Surface s in mine) Put(s);
                Blend(mesh, into);
                return;
            }
        }
        into.AddRange(mine);
    }

    /// A per-instance fade where the shader supports it; a duplicated material's own
    /// distance-fade range otherwise. Anything else keeps the `visibility_range` fallback.
    private static bool TryTwin(GeometryInstance3D mesh, int index, Material material, List<Surface> into)
    {
        if (material is ShaderMaterial sm)
        {
            Shader? shader = sm.Shader;
            if (shader is not null && Takes(shader))
            {
                // The instance uniform is per mesh, not per surface, so several surfaces sharing
                // such a shader add one entry only.
                if (!into.Exists(s => s.Mesh == mesh && s.Instance))
                    into.Add(new Surface { Mesh = mesh, Index = index, Instance = true });
                return true;
            }
        }
        // A material that already distance-fades or has a next pass would lose that behaviour if
        // its fade range were driven here.
        if (material is not BaseMaterial3D { DistanceFadeMode: BaseMaterial3D.DistanceFadeModeEnum.Disabled,
                                              NextPass: null } fadeable) return false;

        var twin = (BaseMaterial3D)fadeable.Duplicate();
        twin.DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.ObjectDither;
        var taken = new Surface
        {
            Mesh = mesh, Index = index,
            Original = index < 0 ? mesh.MaterialOverride : ((MeshInstance3D)mesh).GetSurfaceOverrideMaterial(index),
            Twin = twin
        };
        if (index < 0) mesh.MaterialOverride = twin;
        else ((MeshInstance3D)mesh).SetSurfaceOverrideMaterial(index, twin);
        into.Add(taken);
        return true;
    }

    private static bool Takes(Shader shader)
    {
        // Keyed by instance id, so an edited shader keeps its first answer until the process ends.
        ulong id = shader.GetInstanceId();
        if (!TakesFade.TryGetValue(id, out bool takes))
        {
            takes = shader.Code.Contains($"instance uniform float {FadeParameter}");
            TakesFade[id] = takes;
        }
        return takes;
    }

    /// Fallback for a mesh with nothing we could copy.
    private static void Blend(GeometryInstance3D mesh, List<Surface> into)
    {
        into.Add(new Surface
        {
            Mesh = mesh, Blended = true, End = mesh.VisibilityRangeEnd,
            Margin = mesh.VisibilityRangeEndMargin, Mode = mesh.VisibilityRangeFadeMode
        });
        mesh.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
        // Gives the range fade a 2 m band to blend over while the end moves.
        mesh.VisibilityRangeEndMargin = 2f;
    }

    public override void _Process(double delta)
    {
        // Runs backwards so removing a finished fade doesn't skip the next.
        for (int i = _fades.Count - 1; i >= 0; i--)
        {
            Fade fade = _fades[i];
            if (!GodotObject.IsInstanceValid(fade.Root) || fade.Root.IsQueuedForDeletion())
            {
                _fades.RemoveAt(i);                             // Gone on its own.
                continue;
            }

            fade.Elapsed += (float)delta;
            if (fade.Elapsed < Seconds) { Step(fade, fade.Elapsed / Seconds); continue; }

            _fades.RemoveAt(i);
            // Freeing the root takes its twins with it; a finished fade-in restores the shared
            // materials.
            if (fade.Out) fade.Root.QueueFree();
            else Restore(fade);
        }
    }

    private void Step(Fade fade, float t)
    {
        Vector3 camera = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;

        // fade_t is opacity: it runs 0 to 1 when fading in and 1 to 0 when fading out.
        float fade_t = fade.Out ? 1f - t : t;
        foreach (Surface surface in fade.Surfaces)
        {
            if (!GodotObject.IsInstanceValid(surface.Mesh)) continue;

            if (surface.Instance)
            {
                surface.Mesh.SetInstanceShaderParameter(FadeParameter, fade_t);
                continue;
            }

            BaseMaterial3D? twin = surface.Twin;
            if (twin is not null)
            {
                // Slide the fade band across the mesh's distance: at `fade_t` 1 the mesh sits at
                // the band's opaque end, at 0 at its transparent end.
                float solid = camera.DistanceTo(surface.Mesh.GlobalPosition) - Band * fade_t;
                twin.DistanceFadeMinDistance = Mathf.Max(0f, solid);
                // Max stays above min even when the camera sits inside the mesh.
                twin.DistanceFadeMaxDistance = Mathf.Max(0.01f, solid + Band);
            }
            else if (surface.Blended)
            {
                // Move the range end across the mesh's centre so Godot's own range fade blends it.
                float center = camera.DistanceTo(surface.Mesh.GlobalTransform *
                    ((VisualInstance3D)surface.Mesh).GetAabb().GetCenter());
                // Example: centre 20 m away gives an end of 18 m at fade_t 0 and 22 m at fade_t 1,
                // two metres either side of the centre.
                surface.Mesh.VisibilityRangeEnd = Mathf.Max(0.01f,
                    center + Band * (fade_t - 0.5f));
            }
        }
    }

    private static void Restore(Fade fade)
    {
        foreach (Surface surface in fade.Surfaces) Put(surface);
    }

    private static void Put(Surface surface)
    {
        if (!GodotObject.IsInstanceValid(surface.Mesh)) return;
        if (surface.Instance)
        {
            // 1 is full opacity, so a restored mesh is fully shown.
            surface.Mesh.SetInstanceShaderParameter(FadeParameter, 1f);
            return;
        }
        if (surface.Twin is not null)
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

    public override void _ExitTree()
    {
        // Only the live singleton clears the static, so an older instance leaving late doesn't
        // orphan a newer one.
        if (_instance == this) _instance = null;
        _fades.Clear();             // Node meshes go with the tree.
    }
}
