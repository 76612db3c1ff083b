using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// World-space health bars over the creatures nearest the crosshair, at most a few at a time.
/// A bar fades in once a creature is close to the middle of the screen, fades with distance,
/// and is not drawn through the ground. Creatures that have noticed the player or are hunting
/// get a mark above them as well.
/// </summary>
public sealed partial class CreatureVitalsView : Control
{
    private const float MaxDistance = 100f;
    private const float FadeStartDistance = 75f;

    // A bar is harder to summon than to keep, so it does not flicker at the edge of reach.
    private const float RevealPixels = 150f;
    private const float HidePixels = 260f;
    private const int MaxBars = 6;
    private const float FadeSpeed = 7f;

    private const float BarWidth = 78f;
    private const float BarHeight = 6f;

    // Range within which a creature's awareness of the player is marked.
    private const float AwarenessDistance = 45f;

    // Current opacity of each bar, keyed by packed creature id, and the ids chosen this frame.
    private readonly Dictionary<int, float> _alpha = new();
    private readonly HashSet<int> _seen = new();

    // Scratch lists reused every frame; only _seen and _alpha carry over between frames.
    private readonly List<(int Id, float Distance)> _candidates = [];
    private readonly List<int> _fading = [];

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        Recount();
        Ease((float)delta);
        QueueRedraw();
    }

    /// <summary>Which creatures sit within reach of the eye, and which have just drifted out of it.</summary>
    private void Recount()
    {
        _seen.Clear();

        var field = AnimalField.Current;
        var camera = GetViewport()?.GetCamera3D();
        if (field is null || camera is null) return;

        // Measured from the middle of the screen, where the crosshair sits; the reach scales
        // with the window height.
        var anchor = GetViewportRect().Size * 0.5f;
        // Reach is sized for a 1080-pixel-tall window and scaled by height, but never below half,
        // so a 540-pixel window still gets 75 pixels to reveal a bar.
        var scale = Mathf.Max(0.5f, GetViewportRect().Size.Y / 1080f);
        var eye = camera.GlobalPosition;

        _candidates.Clear();
        foreach (var animal in field.Animals)
        {
            if (animal.IsDead || animal.Species.MaxHealth <= 0f) continue;

            var head = HeadOf(animal);
            var distance = eye.DistanceTo(head);
            // Skipping a head closer than 0.05 keeps a creature standing in the eye from
            // projecting to a meaningless screen point.
            if (distance > MaxDistance || distance < 0.05f || camera.IsPositionBehind(head)) continue;

            // Harder to summon than to keep.
            var reach = (_alpha.TryGetValue(animal.Id.Packed, out var shown) && shown > 0.01f ? HidePixels : RevealPixels) * scale;
            var miss = camera.UnprojectPosition(head).DistanceTo(anchor);
            if (miss > reach || Occluded(camera, eye, head)) continue;

            _candidates.Add((animal.Id.Packed, miss));
        }

        // Nearest to the crosshair first, at most MaxBars of them.
        _candidates.Sort((left, right) => left.Distance.CompareTo(right.Distance));
        // Only these ids get a bar target of 1; anything left out fades toward 0 in Ease instead
        // of vanishing at once.
        for (var index = 0; index < _candidates.Count && index < MaxBars; index++)
            _seen.Add(_candidates[index].Id);
    }

    /// <summary>
    /// Fades each bar toward shown or hidden and drops those that have fully faded out.
    /// A newly seen creature starts one step in.
    /// </summary>
    private void Ease(float delta)
    {
        var step = FadeSpeed * delta;

        _fading.Clear();
        // The keys are copied first because the loop below removes or rewrites entries in _alpha,
        // which would break a live enumeration.
        _fading.AddRange(_alpha.Keys);

        foreach (var id in _fading)
        {
            var target = _seen.Contains(id) ? 1f : 0f;
            var value = Mathf.MoveToward(_alpha[id], target, step);
            // An id is removed only once it is both fading out and near zero, so _alpha holds just
            // bars that are visible or still fading.
            if (value <= 0.001f && target == 0f) _alpha.Remove(id);
            else _alpha[id] = value;
        }

        foreach (var id in _seen)
            if (!_alpha.ContainsKey(id)) _alpha[id] = step;
    }

    public override void _Draw()
    {
        var field = AnimalField.Current;
        var camera = GetViewport()?.GetCamera3D();
        if (field is null || camera is null) return;

        var font = UiKit.FontHud;

        // Awareness marks are drawn even when no bar is shown.
        DrawAwareness(field, camera, font);

        // With no bars fading or shown, nothing below would draw, so the creature loop is skipped.
        if (_alpha.Count == 0) return;

        var eye = camera.GlobalPosition;

        foreach (var animal in field.Animals)
        {
            if (!_alpha.TryGetValue(animal.Id.Packed, out var shown) || shown <= 0.01f) continue;

            var head = HeadOf(animal);
            if (camera.IsPositionBehind(head)) continue;

            var distance = eye.DistanceTo(head);

            // Fades out between FadeStartDistance and MaxDistance.
            var near = 1f - Mathf.Clamp((distance - FadeStartDistance) / (MaxDistance - FadeStartDistance), 0f, 1f);

            var mark = shown * near;
            if (mark <= 0.01f) continue;

            // Dividing is safe here only because Recount never admits a creature whose MaxHealth
            // is zero or less.
            var fraction = Mathf.Clamp(animal.Health / animal.Species.MaxHealth, 0f, 1f);
            DrawBar(camera.UnprojectPosition(head), fraction, animal.Species.DisplayName, mark, font);
        }
    }

    /// <summary>
    /// A "!" above a hunter that is stalking or lunging and a "?" above a creature that is alert
    /// or investigating, when it is within reach and not hidden. Fades near the edge of reach.
    /// </summary>
    private void DrawAwareness(AnimalField field, Camera3D camera, Font? font)
    {
        if (font is null) return;

        var eye = camera.GlobalPosition;
        var scale = Mathf.Max(0.5f, GetViewportRect().Size.Y / 1080f);
        var size = Mathf.RoundToInt(30f * scale);

        foreach (var animal in field.Animals)
        {
            if (animal.IsDead) continue;

            var hunting = animal.Species.IsHunter && animal.State is AnimalState.Stalking or AnimalState.Lunging;
            var noticed = animal.State is AnimalState.Alert or AnimalState.Investigate;
            if (!hunting && !noticed) continue;

            var head = HeadOf(animal);
            var distance = eye.DistanceTo(head);
            // Awareness marks ignore the crosshair and the MaxBars cap; distance, facing and cover
            // are the only limits.
            if (distance > AwarenessDistance || camera.IsPositionBehind(head) || Occluded(camera, eye, head)) continue;

            var mark = hunting ? "!" : "?";
            var colour = hunting
                ? new Color(1f, 0.28f, 0.22f, 1f)
                : new Color(1f, 0.84f, 0.30f, 1f);

            // Fades over the outer 30% of the range.
            var near = 1f - Mathf.Clamp((distance - AwarenessDistance * 0.7f) / (AwarenessDistance * 0.3f), 0f, 1f);
            colour.A = near;

            var width = font.GetStringSize(mark, HorizontalAlignment.Left, -1, size).X;
            // The mark is centred on the head and lifted 20 pixels, scaled with the window.
            var anchor = camera.UnprojectPosition(head) - new Vector2(width * 0.5f, 20f * scale);

            DrawStringOutline(font, anchor, mark, HorizontalAlignment.Left, -1, size, Mathf.RoundToInt(5f * scale),
                new Color(0.05f, 0.05f, 0.06f, 0.9f * near));
            DrawString(font, anchor, mark, HorizontalAlignment.Left, -1, size, colour);
        }
    }

    private void DrawBar(Vector2 anchor, float fraction, string name, float alpha, Font? font)
    {
        var origin = new Vector2(anchor.X - BarWidth * 0.5f, anchor.Y);

        DrawRect(new Rect2(origin - Vector2.One, new Vector2(BarWidth + 2f, BarHeight + 2f)),
            new Color(0f, 0f, 0f, 0.5f * alpha));
        DrawRect(new Rect2(origin, new Vector2(BarWidth, BarHeight)),
            new Color(0.09f, 0.10f, 0.12f, 0.85f * alpha));

        // A fill narrower than about a thousandth of the bar is skipped, so an empty bar shows
        // only its background.
        if (fraction > 0.001f)
        {
            var fill = HealthColour(fraction);
            fill.A = 0.92f * alpha;
            DrawRect(new Rect2(origin, new Vector2(BarWidth * fraction, BarHeight)), fill);
        }

        DrawRect(new Rect2(origin, new Vector2(BarWidth, BarHeight)),
            new Color(0.02f, 0.02f, 0.03f, 0.7f * alpha), false, 1f);

        if (font is null || name.Length == 0) return;

        var size = font.GetStringSize(name, HorizontalAlignment.Left, -1, 15);
        var textAt = new Vector2(anchor.X - size.X * 0.5f, anchor.Y - 5f);

        DrawString(font, textAt + Vector2.One, name, HorizontalAlignment.Left, -1, 15,
            new Color(0f, 0f, 0f, 0.7f * alpha));
        DrawString(font, textAt, name, HorizontalAlignment.Left, -1, 15,
            new Color(0.90f, 0.91f, 0.93f, alpha));
    }

    private static Vector3 HeadOf(AnimalRecord animal)
    {
        return animal.Position + Vector3.Up * (animal.Species.BodyHeight + 0.35f);
    }

    private static Color HealthColour(float fraction)
    {
        var green = new Color(0.52f, 0.77f, 0.34f, 1f);
        var amber = new Color(0.95f, 0.80f, 0.32f, 1f);
        var red = new Color(0.90f, 0.30f, 0.26f, 1f);
        // At 0.75 the colour is halfway from green to amber; at 0.25 halfway from amber to red; at
        // 0.5 both branches give pure amber.
        return fraction > 0.5f ? green.Lerp(amber, (1f - fraction) * 2f) : amber.Lerp(red, (0.5f - fraction) * 2f);
    }

    /// <summary>A wall or a hillside between the eye and the creature stops it counting as seen.</summary>
    private static bool Occluded(Camera3D camera, Vector3 from, Vector3 to)
    {
        var space = camera.GetWorld3D()?.DirectSpaceState;
        if (space is null) return false;

        // Only collision layer 1 blocks sight, and areas are excluded, so triggers and other
        // layers never hide a bar.
        var query = PhysicsRayQueryParameters3D.Create(from, to, 1u);
        query.CollideWithAreas = false;
        var hit = space.IntersectRay(query);
        if (hit.Count == 0 || !hit.TryGetValue("position", out var at)) return false;

        // Hits right at the eye, or within a metre of the creature, do not count.
        var beforeIt = from.DistanceTo(at.AsVector3());
        // Hits within 0.33 of the eye are ignored, and so is anything in the last metre before the
        // head, which lies inside the creature's own body. With the head 10 metres away, only a
        // hit between 0.33 and 9 metres hides it.
        return beforeIt > 0.33f && beforeIt < from.DistanceTo(to) - 1f;
    }
}
