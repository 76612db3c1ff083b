using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// World-space damage numbers — every pain you take and every kill you score floats off as a
/// number that rises, drifts and fades, so combat has weight and reads at a glance. Hits pop
/// out big and bright then settle; a hit flagged heavy (the killing blow) is drawn heavier.
/// The view projects each stored (not live) world position, so a number holds the spot your
/// target died on while you run on. Call <see cref="Spawn"/> statically; the one HUD instance
/// draws every number on the screen.
/// </summary>
public sealed partial class DamageNumbersView : Control
{
    private struct Entry
    {
        public Vector3 Position;
        public Vector3 Drift;
        public float Amount;
        public bool Heavy;
        public float Age;
    }

    private const float Lifetime = 0.90f,
        Rise = 0.90f;
    private const int MaxNumbers = 32;

    /// <summary>
    /// Static so Spawn needs no reference to the view; the list outlives the view and is cleared on
    /// exit.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    private static readonly RandomNumberGenerator Rng = new();

    /// <summary>Floats <paramref name="amount"/> — clamped at zero — off over
    /// <paramref name="worldPosition"/>. <paramref name="heavy"/> for the killing blow.</summary>
    public static void Spawn(Vector3 worldPosition, float amount, bool heavy = false)
    {
        // At 32 numbers the oldest (index 0, since Add appends) is dropped to make room.
        if (Entries.Count >= MaxNumbers)
            Entries.RemoveAt(0);
        Entries.Add(
            new Entry
            {
                Position = worldPosition,
                Drift = new Vector3(
                    Rng.RandfRange(-0.25f, 0.25f),
                    0f,
                    Rng.RandfRange(-0.25f, 0.25f)
                ),
                Amount = Mathf.Max(0f, amount),
                Heavy = heavy,
            }
        );
    }

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Clears pending numbers so they don't reappear in the next view that enters the tree.
    /// </summary>
    public override void _ExitTree() => Entries.Clear();

    public override void _Process(double delta)
    {
        if (Entries.Count == 0)
            return;
        var dt = (float)delta;
        // Walks backwards so RemoveAt doesn't shift entries not yet visited.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            // Entry is a struct, so the aged copy must be written back.
            var e = Entries[i];
            e.Age += dt;
            if (e.Age >= Lifetime)
                Entries.RemoveAt(i);
            else
                Entries[i] = e;
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var font = UiKit.FontHud;
        var camera = GetViewport()?.GetCamera3D();
        if (font == null || camera == null)
            return;
        foreach (var entry in Entries)
        {
            var t = entry.Age / Lifetime;
            var eased = 1f - (1f - t) * (1f - t); // ease-out: the number races up, then settles
            // Drift and rise both follow the eased curve: at t = 0.5, eased = 0.75, so the number
            // has risen 0.675 of its 0.9.
            var world = entry.Position + entry.Drift * eased + Vector3.Up * Rise * eased;
            // Checked before unprojecting, which gives a mirrored screen point for positions
            // behind the camera.
            if (camera.IsPositionBehind(world))
                continue;
            // Fully opaque for the first 60% of life, then a linear fade: t = 0.8 gives alpha 0.5.
            var alpha = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
            // A real hit pops out big and bright, then settles to its resting size.
            var pop = t < 0.12f ? Mathf.Lerp(1.5f, 1f, t / 0.12f) : 1f;
            // A normal hit is 24 × 1.5 × 1.15 ≈ 41 px at spawn and 28 px at rest.
            var fontSize = Mathf.RoundToInt((entry.Heavy ? 30f : 24f) * pop * 1f * 1.15f);
            // Below 0.05 reads as "0"; under 10 shows one optional decimal (3.4, 4); from 10 up,
            // whole numbers (12.6 becomes "13").
            var text = entry.Amount < 0.05f ? "0" : entry.Amount.ToString(entry.Amount < 10f ? "0.#" : "0");
            var fill =
                entry.Amount < 0.05f ? new Color(0.7f, 0.71f, 0.74f, 1f)
                : entry.Heavy ? new Color(1f, 0.62f, 0.22f, 1f)
                : new Color(1f, 0.95f, 0.85f, 1f);
            fill.A = alpha;
            var size = font.GetStringSize(
                text,
                HorizontalAlignment.Left,
                -1f,
                fontSize
            );
            var anchor = camera.UnprojectPosition(world) - new Vector2(size.X * 0.5f, 0f);
            // The outline goes first so the fill is drawn over it.
            DrawStringOutline(
                font,
                anchor,
                text,
                HorizontalAlignment.Left,
                -1f,
                fontSize,
                Mathf.RoundToInt(5f),
                new Color(0.05f, 0.05f, 0.06f, 0.9f * alpha)
            );
            DrawString(
                font,
                anchor,
                text,
                HorizontalAlignment.Left,
                -1f,
                fontSize,
                fill
            );
        }
    }
}
