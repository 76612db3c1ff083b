/*
 * Any caller can queue a damage number through the static Spawn, without holding a reference to
 * this node. The queue is static, so every view shares it. Each frame _Process ages the entries,
 * drops expired ones and asks for a redraw. _Draw then projects each remaining number to the
 * screen as it rises and drifts, pops in at spawn and fades near the end of its life.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Floating damage numbers above a creature the player has just hit.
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

    private static readonly List<Entry> Entries = [];
    private static readonly RandomNumberGenerator Rng = new();
    private const float Lifetime = 0.9f;
    private const float Rise = 0.9f;
    private const int MaxNumbers = 32;

    public static void Spawn(Vector3 worldPosition, float amount, bool heavy = false)
    {
        // At the cap of 32 the oldest entry, at index 0, is dropped so the newest hit always
        // shows.
        if (Entries.Count >= MaxNumbers) Entries.RemoveAt(0);
        Entries.Add(new Entry
        {
            Position = worldPosition,
            Drift = new Vector3(Rng.RandfRange(-0.25f, 0.25f), 0f, Rng.RandfRange(-0.25f, 0.25f)),
            Amount = Mathf.Max(0f, amount),
            Heavy = heavy,
        });
    }

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Because the list is static, clearing it here stops numbers left over from this view
    /// appearing in the next one.
    /// </summary>
    public override void _ExitTree() => Entries.Clear();

    public override void _Process(double delta)
    {
        if (Entries.Count == 0) return;
        var dt = (float)delta;
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (var index = Entries.Count - 1; index >= 0; index--)
        {
            var entry = Entries[index];
            entry.Age += dt;
            if (entry.Age >= Lifetime)
            {
                Entries.RemoveAt(index);
            }
            else
            {
                // Entry is a struct, so the aged copy must be written back or Age would never
                // grow.
                Entries[index] = entry;
            }
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var font = UiKit.FontHud;
        var camera = GetViewport()?.GetCamera3D();
        if (font is null || camera is null) return;
        var viewScale = Mathf.Max(0.5f, GetViewportRect().Size.Y / 1080f);
        foreach (var entry in Entries)
        {
            var t = entry.Age / Lifetime;
            // Rise eases out so the bulk of the climb happens early.
            var ease = 1f - (1f - t) * (1f - t);
            // At half life, t=0.5 gives ease 0.75, so the number has risen 0.675 of its 0.9 climb.
            var worldAt = entry.Position + entry.Drift * ease + Vector3.Up * (Rise * ease);
            if (camera.IsPositionBehind(worldAt)) continue;
            // Hold most of the life, then fade.
            var fade = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.4f;
            // A brief pop at spawn.
            var scalePop = t < 0.12f ? Mathf.Lerp(1.5f, 1f, t / 0.12f) : 1f;
            var size = Mathf.RoundToInt((entry.Heavy ? 30f : 24f) * scalePop * viewScale);
            // Amounts below 0.05 show as "0" in grey. Below 10 one decimal is kept, so 4.0 shows
            // "4", and 12.6 shows "13".
            var text = entry.Amount < 0.05f ? "0" : entry.Amount.ToString(entry.Amount < 10f ? "0.#" : "0");
            var colour = entry.Amount < 0.05f
                ? new Color(0.7f, 0.71f, 0.74f, 1f)
                : entry.Heavy
                    ? new Color(1f, 0.62f, 0.22f, 1f)
                    : new Color(1f, 0.95f, 0.85f, 1f);
            colour.A = fade;
            var screenAt = camera.UnprojectPosition(worldAt);
            var width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            var anchor = screenAt - new Vector2(width * 0.5f, 0f);
            DrawStringOutline(font, anchor, text, HorizontalAlignment.Left, -1, size, Mathf.RoundToInt(5f * viewScale),
                new Color(0.05f, 0.05f, 0.06f, 0.9f * fade));
            DrawString(font, anchor, text, HorizontalAlignment.Left, -1, size, colour);
        }
    }
}
