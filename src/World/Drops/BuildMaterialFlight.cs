/*
 * Animates up to four copies of an item flying in an arc from a build pile to a target point, then
 * shows a dust puff and frees each copy. Spawn sizes every copy's duration and arc from the
 * distance, fans the copies sideways and upward, and staggers their starts. A static counter
 * shared by all instances limits how many flights exist at once. Each frame, Step advances a
 * flight through Evaluate. The counter drops exactly once per flight, on finishing or on leaving
 * the tree, guarded by _done.
 */
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.App;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Drops;

/// <summary>Material visuals pulled from a build pile toward a target position.</summary>
public sealed partial class BuildMaterialFlight : Node3D
{
    public const int MaxVisualsPerPile = 4;
    public const int MaxActiveFlights = 32;
    public const float StaggerSeconds = 0.05f;
    public const float EndScale = 0.22f;
    /// <summary>
    /// Process-wide count of live flights, raised in Spawn and lowered once per flight.
    /// </summary>
    static int _activeCount;

    Vector3 _from;
    Vector3 _to;
    Vector3 _startRotation;
    Vector3 _spin;
    Color _dustTint;
    float _delay;
    float _elapsed;
    float _duration;
    float _arcHeight;
    bool _done;

    public static int ActiveCount => _activeCount;

    public static int VisualCountFor(int taken)
    {
        // For example, taken 10 gives 4 visuals, and zero or negative gives none.
        return taken <= 0 ? 0 : Mathf.Min(taken, MaxVisualsPerPile);
    }

    public static float DurationFor(float distance)
    {
        // For example, distance 5 gives 0.24 + 0.175 = 0.415 seconds; the 0.52 cap is reached at 8
        // units.
        return Mathf.Clamp(0.24f + Mathf.Max(0f, distance) * 0.035f, 0.24f, 0.52f);
    }

    public static float ArcHeightFor(float distance)
    {
        // For example, distance 5 gives 0.35 + 0.7 = 1.05; the 1.45 cap is reached near 7.9 units.
        return Mathf.Clamp(0.35f + Mathf.Max(0f, distance) * 0.14f, 0.35f, 1.45f);
    }

    public static void Evaluate(Vector3 from, Vector3 to, float t, float arcHeight,
        out Vector3 position, out float scale)
    {
        float u = Mathf.Clamp(t, 0f, 1f);
        // Blends smoothstep with a quadratic ease-in at 35% weight, so the motion speeds up into
        // the target.
        float eased = Mathf.Lerp(u * u * (3f - 2f * u), u * u, 0.35f);
        // Parabola that is zero at both ends and peaks at arcHeight when u is 0.5.
        float lift = arcHeight * 4f * u * (1f - u);
        position = from.Lerp(to, eased) + Vector3.Up * lift;
        // Shrinks linearly over the last quarter; for example, u 0.875 gives scale 0.61.
        scale = u <= 0.75f ? 1f : Mathf.Lerp(1f, EndScale, (u - 0.75f) / 0.25f);
    }

    public static int Spawn(Node parent, ItemDefinition item, Vector3 fromPosition,
        Vector3 fromRotation, Vector3 targetPosition, int taken, bool allowHeadless = false)
    {
        // Returns how many flights were created, which may be fewer than count once
        // MaxActiveFlights is reached.
        if ((LaunchOptions.Headless && !allowHeadless) || !parent.IsInsideTree())
            return 0;
        int count = VisualCountFor(taken);
        if (count <= 0)
            return 0;

        float distance = (float)fromPosition.DistanceTo(targetPosition);
        float duration = DurationFor(distance);
        float arc = ArcHeightFor(distance);
        Vector3 toTarget = targetPosition - fromPosition;
        Vector3 flatDir = new Vector3(toTarget.X, 0f, toTarget.Z);
        // Horizontal perpendicular to the travel direction; falls back to Right when the target is
        // straight above or below.
        Vector3 side = flatDir.LengthSquared() > 0.0001f
            ? flatDir.Normalized().Cross(Vector3.Up).Normalized()
            : Vector3.Right;

        int spawned = 0;
        for (int i = 0; i < count; i++)
        {
            if (_activeCount >= MaxActiveFlights)
                break;
            // Alternating offsets: i 1 gives -0.07, i 2 gives +0.07, i 3 gives -0.14.
            float fan = i == 0 ? 0f : (i % 2 == 0 ? 1f : -1f) * 0.07f * ((i + 1) / 2);
            Vector3 from = fromPosition + side * fan + Vector3.Up * (i * 0.03f);
            Vector3 spin = new Vector3(
                (i % 2 == 0 ? 1f : -1f) * 1.4f,
                1.8f + i * 0.45f,
                (i % 2 == 0 ? -1f : 1f) * 1.1f);
            // Only the first copy starts visible; the others appear when their stagger delay runs
            // out.
            var flight = new BuildMaterialFlight
            {
                Name = "BuildPull_" + item.Id,
                _from = from,
                _to = targetPosition,
                _startRotation = fromRotation,
                _spin = spin,
                _dustTint = item.Tint.Lightened(0.18f),
                _delay = i * StaggerSeconds,
                _duration = duration,
                _arcHeight = arc + i * 0.08f,
                Position = from,
                Rotation = fromRotation,
                Visible = i == 0,
            };
            Node3D visual = DroppedItem.CreateVisual(item);
            DisableLightingOverhead(visual);
            flight.AddChild(visual);
            // Counted before the flight enters the tree, so the decrement in _ExitTree or Step
            // balances it.
            _activeCount++;
            parent.AddChild(flight);
            spawned++;
        }
        return spawned;
    }

    public override void _ExitTree()
    {
        // A flight that finished in Step has already decremented, so QueueFree's tree exit must
        // not decrement again.
        if (!_done)
        {
            _done = true;
            _activeCount = Mathf.Max(0, _activeCount - 1);
        }
    }

    public override void _Process(double delta) => Step((float)delta);

    internal void Step(float delta)
    {
        if (_done || delta <= 0f)
            return;
        if (_delay > 0f)
        {
            _delay -= delta;
            if (_delay > 0f)
                return;
            Visible = true;
            // Carries leftover time forward; for example, delay 0.01 and delta 0.016 leave 0.006
            // of movement this frame.
            delta = -_delay;
            _delay = 0f;
        }

        _elapsed += delta;
        // A non-positive duration jumps straight to the end.
        float t = _duration > 0f ? _elapsed / _duration : 1f;
        Evaluate(_from, _to, t, _arcHeight, out Vector3 pos, out float scale);
        Position = pos;
        float spinT = Mathf.Clamp(t, 0f, 1f);
        // Spin grows quadratically, so rotation speeds up near arrival.
        Rotation = _startRotation + _spin * (spinT * spinT);
        Scale = Vector3.One * scale;
        if (t < 1f)
            return;

        _done = true;
        _activeCount = Mathf.Max(0, _activeCount - 1);
        if (!LaunchOptions.Headless && IsInsideTree())
        {
            ImpactFX.Dust(_to, Vector3.Up, _dustTint, 0.35f, 2, 0.45f, 0.9f, 0.15f, 0.4f);
        }
        QueueFree();
    }

    /// <summary>
    /// Walks the whole visual subtree so that nested meshes also skip shadows and global
    /// illumination.
    /// </summary>
    static void DisableLightingOverhead(Node root)
    {
        if (root is GeometryInstance3D geometry)
        {
            geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            geometry.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
        }
        foreach (Node child in root.GetChildren())
            DisableLightingOverhead(child);
    }
}
