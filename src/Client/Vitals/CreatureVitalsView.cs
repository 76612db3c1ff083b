using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
///     Floating health bars over the few living creatures nearest the crosshair,
///     anchored just above each body, plus a small mark over animals whose state
///     shows intent: hunting, fleeing or alert.
/// </summary>
public sealed partial class CreatureVitalsView : Control
{
    private const float MaxDistance = 40f;

    // Bars fade out over the last stretch before MaxDistance rather than popping.
    const float FadeStartDistance = 30f;

    // A bar appears once the body comes within this many pixels of the screen
    // centre, and only goes again once it drifts past the wider hide distance.
    const float RevealPixels = 30f;
    const float HidePixels = 90f;

    const float FadeSpeed = 7f;
    const float BarWidth = 48f;
    const float BarHeight = 5f;
    const float BarLift = 10f;

    /// <summary>
    /// Fade level per packed animal id. An entry exists from the first frame an animal is ranked
    /// until it has faded fully out.
    /// </summary>
    private readonly Dictionary<int, float> _alpha = [];
    private readonly HashSet<int> _seen = [];
    private bool _wasShowing;

    public override void _Ready()
    {
        this.Fill();
        // The overlay covers the whole screen, so it must let mouse input pass through to what
        // lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        Recount();
        // Only the nearest few animals are worth a bar, so the seen set is ranked
        // and cut, and anything that lost its slot fades out rather than snapping away.
        Ease((float)delta);

        // Marks alone keep the view redrawing, even when no bar is showing.
        bool showing = _alpha.Count > 0 || _awareness.Count > 0;
        if (showing || _wasShowing)
        {
            // One more redraw after everything empties, so the last bars and
            // marks are cleared instead of staying on screen.
            QueueRedraw();
            _wasShowing = showing;
        }
    }

    /// The most bars drawn at once, nearest the crosshair first. Far more
    /// animals than this can be alive at once (a flock being the ordinary case),
    /// so nothing on that scale reaches the HUD.
    const int MaxBars = 3;

    /// How close an animal has to be for its intent mark to show.
    const float AwarenessDistance = 45f;
    readonly List<(int Packed, float Pixels)> _candidates = [];

    /// Ids fading back out this frame, collected before the dictionary is
    /// mutated — removing entries while walking its keys throws.
    readonly List<int> _fading = [];

    readonly List<(Vector3 Position, float Distance, string Sign, Color Colour)> _awareness = [];

    private void Recount()
    {
        _seen.Clear();
        _awareness.Clear();

        var field = AnimalField.Current;
        var camera = GetViewport()?.GetCamera3D();
        if (field is null || camera is null)
        {
            // Both sets have already been cleared, so without a field or camera every bar fades
            // out and every mark goes.
            return;
        }

        var screenCentre = GetViewportRect().Size * 0.5f;
        var cameraPos = camera.GlobalPosition;

        _candidates.Clear();
        foreach (var animal in field.Animals)
        {
            if (animal.IsDead)
            {
                continue;
            }

            var head = HeadOf(animal);
            float distance = (float)cameraPos.DistanceTo(head);
            bool behind = camera.IsPositionBehind(head);

            // One occlusion test serves both the mark and the bar.
            bool? occluded = null;

            // What an animal intends, shown over it: a hunter's bearing, a flock's
            // scatter, a curious glance aside. Gated on the awareness range.
            if (!behind && distance <= AwarenessDistance
                && AwarenessMark(animal) is (string sign, Color awarenessColour)
                && !(occluded = Occluded(camera, cameraPos, head)).Value)
            {
                _awareness.Add((head, distance, sign, awarenessColour));
            }
            // The mark check above runs before this gate, so a creature with no health pool, or
            // one too close or too far for a bar, can still show its mark.
            if (animal.Species.MaxHealth <= 0f || behind || distance > MaxDistance || distance < 0.05f)
            {
                continue;
            }

            // A bar already showing keeps going until the body drifts further from
            // the crosshair than it had to come for the bar to appear.
            float BarMax = _alpha.TryGetValue(animal.Id.Packed, out float shown) && shown > 0.01f
                ? HidePixels
                : RevealPixels;
            float pixels = PixelsFromBody(camera, animal, screenCentre, distance);
            // This reuses the occlusion result from the mark check when that check got far enough
            // to run, and only casts a fresh ray otherwise.
            if (pixels > BarMax || (occluded ?? Occluded(camera, cameraPos, head)))
            {
                continue;
            }

            // Only the nearest few bars are worth anything — past that it is a wall
            // of red over a mid-range flock.
            _candidates.Add((animal.Id.Packed, pixels));
        }

        _candidates.Sort((l, r) => l.Pixels.CompareTo(r.Pixels));
        // At most MaxBars animals are kept, and fewer when fewer qualified. The rest fade out in
        // Ease.
        for (int i = 0; i < _candidates.Count && i < MaxBars; i++)
        {
            _seen.Add(_candidates[i].Packed);
        }
    }

    /// Fading, not snapping: a bar that vanishes between frames reads as a HUD
    /// bug rather than a creature going out of sight.
    private void Ease(float delta)
    {
        float step = FadeSpeed * delta;
        _fading.Clear();
        _fading.AddRange(_alpha.Keys);
        foreach (int key in _fading)
        {
            float target = _seen.Contains(key) ? 1f : 0f;
            // At FadeSpeed 7 a full fade takes about 1/7 s, so at 60 fps it takes roughly nine
            // frames.
            float alpha = Mathf.MoveToward(_alpha[key], target, step);
            // A key is dropped only once it has faded to nothing while unseen, so a ranked animal
            // never loses its entry.
            if (alpha <= 0.001f && target == 0f)
            {
                _alpha.Remove(key);
            }
            else
            {
                _alpha[key] = alpha;
            }
        }

        foreach (int key in _seen)
        {
            // A newly ranked animal starts one step in rather than at zero, so it is visible in
            // the frame it appears. TryAdd leaves bars already fading in or out untouched.
            _alpha.TryAdd(key, step);
        }
    }

    public override void _Draw()
    {
        var field = AnimalField.Current;
        var camera = GetViewport()?.GetCamera3D();
        if (field is null || camera is null)
        {
            return;
        }

        var font = UiKit.FontHud;
        DrawAwareness(camera, font);

        if (_alpha.Count == 0)
        {
            return;
        }

        var cameraPos = camera.GlobalPosition;

        // _alpha is only mutated in _Process; drawing reads it alone.
        foreach (var animal in field.Animals)
        {
            // Bars that are all but faded skip the projection and drawing altogether.
            if (!_alpha.TryGetValue(animal.Id.Packed, out float opacity) || opacity <= 0.01f)
            {
                continue;
            }

            var head = HeadOf(animal);
            if (camera.IsPositionBehind(head))
            {
                continue;
            }

            // Fade out over the last stretch before MaxDistance.
            float distance = (float)cameraPos.DistanceTo(head);
            // At 30 m the bar is at full strength, at 35 m it is at half, and at 40 m it is gone.
            float distanceFade = 1f - Mathf.Clamp((distance - FadeStartDistance) / 10f, 0f, 1f);
            float fade = opacity * distanceFade;
            if (fade <= 0.01f)
            {
                continue;
            }

            float fraction = Mathf.Clamp(animal.Health / animal.MaxHealth, 0f, 1f);
            var anchor = camera.UnprojectPosition(head);
            DrawBar(anchor, fraction, animal.IsBoss ? "Warden" : animal.Species.DisplayName, fade, font);
        }
    }

    /// What a creature seems to be doing, as a sign and its colour; null when
    /// it shows nothing.
    internal static (string Sign, Color Colour)? AwarenessMark(AnimalRecord animal)
    {
        if (animal.IsDead)
        {
            return null;
        }

        // A hunter stalking or attacking is the sharpest warning.
        if (animal.Species.IsHunter && animal.State is AnimalState.Stalk or AnimalState.Attack)
        {
            return ("!", new Color(1f, 0.28f, 0.22f));
        }

        if (animal.State == AnimalState.Flee)
        {
            return ("!", new Color(1f, 0.56f, 0.18f));
        }

        return animal.State is AnimalState.Alert or AnimalState.Investigate
            ? ("?", new Color(1f, 0.84f, 0.3f))
            : null;
    }

    private void DrawBar(Vector2 anchor, float fraction, string name, float alpha, Font font)
    {
        // Lifted above the anchor, with the name just above the bar.
        var origin = new Vector2(anchor.X - BarWidth / 2f, anchor.Y - BarLift - BarHeight);

        // A translucent frame one pixel wider on every side sits behind the bar.
        DrawRect(new Rect2(origin - Vector2.One, new Vector2(BarWidth + 2, BarHeight + 2)),
            new Color(0f, 0f, 0f, 0.5f * alpha));
        DrawRect(new Rect2(origin, new Vector2(BarWidth, BarHeight)),
            new Color(0.09f, 0.1f, 0.12f, 0.85f * alpha));
        // No fill is drawn at near-zero health, so an empty bar shows no sliver.
        if (fraction > 0.001f)
        {
            var fill = HealthColour(fraction);
            fill.A = 0.92f * alpha;
            DrawRect(new Rect2(origin, new Vector2(BarWidth * fraction, BarHeight)), fill);
        }

        DrawRect(new Rect2(origin, new Vector2(BarWidth, BarHeight)),
            new Color(0.02f, 0.02f, 0.03f, 0.7f * alpha), filled: false, width: 1f);

        if (font is null || name.Length == 0)
        {
            return;
        }

        int textSize = UiKit.Px(15);
        var size = font.GetStringSize(name, HorizontalAlignment.Left, -1, textSize);
        var pos = new Vector2(anchor.X - size.X * 0.5f, origin.Y - 5);
        // A shadow is drawn one pixel down and right before the text, so the name stays legible
        // over bright terrain.
        DrawString(font, pos + Vector2.One, name, HorizontalAlignment.Left, -1, textSize, new Color(0f, 0f, 0f, 0.7f * alpha));
        DrawString(font, pos, name, HorizontalAlignment.Left, -1, textSize, new Color(0.9f, 0.91f, 0.93f, alpha));
    }

    /// Draws each intent mark above its animal's head, outlined, fading out
    /// across the outer part of the awareness range.
    void DrawAwareness(Camera3D camera, Font font)
    {
        if (font is null || _awareness.Count == 0)
        {
            return;
        }

        int size = Mathf.RoundToInt(34.5f);
        foreach (var (position, distance, sign, colour) in _awareness)
        {
            // Marks are solid up to 31.5 m and fade to nothing at 45 m. At about 38.25 m they are
            // at half strength.
            float fade = 1f - Mathf.Clamp((distance - (AwarenessDistance - 13.5f)) / (AwarenessDistance - (AwarenessDistance - 13.5f)), 0f, 1f);
            var tinted = colour;
            tinted.A = fade;
            var textWidth = font.GetStringSize(sign, HorizontalAlignment.Left, -1f, size);
            var at = camera.UnprojectPosition(position) - new Vector2(textWidth.X * 0.5f, 38);
            DrawStringOutline(font, at, sign, HorizontalAlignment.Left, -1f, size,
                5, new Color(0.05f, 0.05f, 0.06f, 0.9f * fade));
            DrawString(font, at, sign, HorizontalAlignment.Left, -1f, size, tinted);
        }
    }

    /// A point just above the animal's body, where its bar and mark are anchored.
    static Vector3 HeadOf(AnimalRecord animal) =>
        animal.Position + Vector3.Up * (animal.Species.BodyHeight * animal.Size + 0.35f);

    /// How many screen pixels lie between the screen centre and the edge of the
    /// animal's body, zero when the centre is already on it. The body is taken
    /// as its feet-to-top segment on screen, widened by its radius scaled to
    /// pixels at its current distance.
    private float PixelsFromBody(Camera3D camera, AnimalRecord animal, Vector2 centre, float distance)
    {
        var feet = animal.Position + Vector3.Up * 0.10f;
        var top = animal.Position + Vector3.Up * animal.Species.BodyHeight * animal.Size;

        // An end behind the camera would project to nonsense, so the other end
        // stands in for it.
        bool feetBehind = camera.IsPositionBehind(feet);
        bool topBehind = camera.IsPositionBehind(top);
        var screenFeet = camera.UnprojectPosition(feetBehind ? top : feet);
        var screenHead = camera.UnprojectPosition(topBehind ? feet : top);

        var closest = Geometry2D.GetClosestPointToSegment(centre, screenFeet, screenHead);

        float height = (float)(Mathf.DegToRad(camera.Fov) * 0.5f);
        // Pixels per metre at this distance. With a 90° field of view (tan 45° = 1), a 1080 px
        // tall viewport and a body 10 m away, this gives 1080 / (2 × 10) = 54 px. The distance is
        // floored at 0.5 m so very near bodies do not inflate the radius without limit.
        float pxPerMetre = (float)(GetViewportRect().Size.Y / (2f * Mathf.Tan(height) * Mathf.Max(distance, 0.5f)));
        float radiusPx = animal.Species.BodyRadius * animal.Size * pxPerMetre;

        // This is zero when the centre falls within the body's radius of its segment.
        return (float)Mathf.Max(0, centre.DistanceTo(closest) - radiusPx);
    }

    private static Color HealthColour(float fraction)
    {
        if (fraction > 0.5f)
        {
            // Above half health the fill runs from the half-health colour to the full-health
            // colour. At 0.75 it sits midway between them. Below half it runs from the empty
            // colour up to the half-health colour.
            return new Color(0.95f, 0.8f, 0.32f).Lerp(new Color(0.52f, 0.77f, 0.34f), (fraction - 0.5f) * 2f);
        }

        return new Color(0.9f, 0.3f, 0.26f).Lerp(new Color(0.95f, 0.8f, 0.32f), fraction * 2f);
    }

    /// Whether world geometry blocks the line from the camera to the point.
    private static bool Occluded(Camera3D camera, Vector3 from, Vector3 to)
    {
        var space = camera.GetWorld3D()?.DirectSpaceState;
        if (space is null)
        {
            return false;
        }

        var hit = Rays.Cast(space, from, to, 1u);
        if (!hit.Collided)
        {
            return false;
        }

        // A hit right at the camera or within a metre of the point is the ground
        // the camera stands on or the animal's own footing, not something in between.
        float hitDistance = (float)from.DistanceTo(hit.Position);
        // For a point 20 m away, only hits between 0.33 m and 19 m count as blocking.
        return hitDistance > 0.33f && hitDistance < from.DistanceTo(to) - 1d;
    }
}
