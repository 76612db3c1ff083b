using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Gives a wild animal's state to the render framework. It reads <see cref="AnimalRecord"/> only to
/// <em>translate</em> it into an indicator the player can see.
///
/// Three levels (<see cref="Level"/>): <b>near</b>, <b>aware</b>, or <b>hunting</b>. Aware collapses
/// investigating, alert and stalking without intent, because at this distance all of them mean "it knows
/// you are there"; reaching <i>hunting</i> is the dramatic change and is easy to see.
///
/// Whether an animal is actually hunting the player is decided by <see cref="Dread"/>.
/// </summary>
public sealed partial class ThreatIndicatorView : Control
{
    // ---- escalation ---------------------------------------------------------------------------------
    /// <summary>inside this, a stalking, charging, alert or investigating hunter is at least <b>aware</b>.</summary>
    private const float AwareRange = 80;

    /// <summary>inside this, any other hunter is <b>near</b>.</summary>
    private const float NearRange = 25;

    /// <summary>an animal attacking inside this is <b>hunting</b>.</summary>
    private const float MeleeRange = 4;

    // ---- geometry -----------------------------------------------------------------------------------
    /// <summary>pixels from the exact centre, on the side it is on.</summary>
    private const float RingRadius = 120;

    private const float FarSize = 12;
    private const float NearSize = 21;
    private const int MaxShown = 10;

    /// <summary>alpha per second, in either direction.</summary>
    private const float FadeSpeed = 6;

    // ---- colour -------------------------------
    private static readonly Color HuntingColour = new(1.00f, 0.24f, 0.20f);
    private static readonly Color AwareColour = new(1.00f, 0.72f, 0.22f);
    private static readonly Color NearColour = new(0.88f, 0.90f, 0.92f);

    private readonly Dictionary<int, Track> _tracks = [];

    // Reused every frame and ordered by threat each time. The comparison below is static and cached, so
    // this allocates nothing in steady state.
    private readonly List<(int Key, Level Level, float Distance, float Angle)> _candidates = [];
    private readonly List<int> _gone = [];

    // Scratch for DrawChevron: two shapes are built per chevron (outline, then fill), one array each, and
    // nothing survives into the next frame.
    private readonly Vector2[] _shape = new Vector2[4];
    private readonly Vector2[] _rim = new Vector2[4];

    private float _pulse;
    private bool _wasShowing;

    /// <summary>
    /// <b>Set every frame</b>: true while the most threatening animal on the compass is
    /// <see cref="Level.Hunting"/> the local player.
    /// </summary>
    public static bool Hunted { get; private set; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        // This full-screen overlay must not take clicks meant for controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        float d = (float)delta;
        _pulse += d;

        Recount();

        // Everything is led into and out of view instead of snapping. `Seen` makes a track go when the
        // animal does, while `Alpha` keeps it on screen until the fade has finished.
        bool showing = false;
        _gone.Clear();
        foreach (KeyValuePair<int, Track> pair in _tracks)
        {
            Track track = pair.Value;
            // At 6 per second a full fade takes about 1/6 s, which is 0.1 per frame at 60 fps.
            track.Alpha = Mathf.MoveToward(track.Alpha, track.Seen ? 1 : 0, d * FadeSpeed);
            // Removal is deferred to _gone because removing from a Dictionary while enumerating it
            // throws.
            if (track.Alpha <= 0 && !track.Seen) _gone.Add(pair.Key);
            else showing = true;
        }

        foreach (int key in _gone) _tracks.Remove(key);

        // Only ever redraws while there is something to show: always drawing an empty marker would cost
        // every frame, on a control that exists for the whole game, to depict nothing.
        if (showing || _wasShowing) QueueRedraw();
        // The extra redraw after the last track goes lets _Draw run once with nothing in _tracks,
        // which clears the final marker from the screen.
        _wasShowing = showing;
    }

    /// <summary>Classify every animal and reconcile <see cref="_tracks"/> with them.</summary>
    private void Recount()
    {
        // Everything is cleared first and only marked again below, so anything not re-marked this frame
        // is on its way out.
        foreach (Track track in _tracks.Values) track.Seen = false;
        // This is reset before any early return, so Hunted is false whenever there is no body,
        // field or camera.
        Hunted = false;

        AnimalField? field = AnimalField.Current;
        Camera3D? camera = GetViewport()?.GetCamera3D();

        // Which way is up the screen, and which way is right. The camera is rotated, so this is NOT
        // simply world -Z and +X.
        if (field == null || camera == null || GameSession.Current?.LocalClient is not { Body: { } body } || body.IsDead) return;

        Vector3 me = body.GlobalPosition;
        // Who this client is, for Dread's judgement of whom an animal is hunting.
        long peerId = body.GetMultiplayerAuthority();
        Basis basis = camera.GlobalTransform.Basis;
        Vector2 up = new(-basis.Z.X, -basis.Z.Z);
        Vector2 right = new(basis.X.X, basis.X.Z);
        // When the camera looks straight down, its forward axis has no ground component, so this
        // frame is skipped. Because Seen was already cleared, the markers fade out instead of
        // freezing.
        if (up.LengthSquared() < 1e-6f || right.LengthSquared() < 1e-6f) return;
        up = up.Normalized();
        right = right.Normalized();

        _candidates.Clear();
        foreach (AnimalRecord animal in field.Animals)
        {
            if (animal.IsDead) continue;

            if (Classify(animal, me, peerId, field.IsAuthority) is not { } level) continue;

            Vector2 toward = new(animal.Position.X - me.X, animal.Position.Z - me.Z);
            float distance = (float)toward.Length();
            // Bearing 0 is straight up the screen and grows clockwise: an animal due right of the
            // camera gives π/2, one directly behind gives ±π. DrawChevron relies on this
            // convention.
            float angle = (float)Mathf.Atan2(toward.Dot(right), toward.Dot(up));
            _candidates.Add((animal.Id.Packed, level, distance, angle));
        }

        // Most threatening first, then nearest first, so the cap below can only ever drop the least
        // important markers and never the ones that matter.
        _candidates.Sort(static (l, r) => l.Level != r.Level ? r.Level.CompareTo(l.Level) : l.Distance.CompareTo(r.Distance));
        Hunted = _candidates.Count > 0 && _candidates[0].Level == Level.Hunting;

        // Candidates past the cap are never re-marked, so any existing track for them fades out.
        for (int i = 0; i < _candidates.Count && i < MaxShown; i++)
        {
            (int key, Level level, float distance, float angle) = _candidates[i];
            // A new track starts at Alpha 0, so it fades in rather than popping up.
            if (!_tracks.TryGetValue(key, out Track track))
            {
                track = new Track();
                _tracks[key] = track;
            }

            float range = level == Level.Near ? NearRange : AwareRange;
            track.Seen = true;
            track.Level = level;
            track.Bearing = angle;
            // Hunting and aware tracks scale against 80 and near tracks against 25. For example, a
            // near animal at 10 gives 1 - 10/25 = 0.6, and a hunter at 20 gives 0.75.
            track.Closeness = 1 - Mathf.Clamp(distance / range, 0, 1);
        }
    }

    /// <summary>
    /// What an animal amounts to from here: <b>hunting</b>, <b>aware</b>, <b>near</b>, or not worth a thing.
    ///
    /// Any animal attacking within <see cref="MeleeRange"/> is hunting. Beyond that only hunters count: a
    /// stalking or attacking one is hunting if <see cref="Dread.IsHunting"/> says so and aware otherwise.
    /// </summary>
    private static Level? Classify(AnimalRecord animal, Vector3 me, long peerId, bool authority)
    {
        Vector3 away = me - animal.Position;
        // Only ground distance counts. An animal directly above or below the player is as close as
        // one beside them.
        away.Y = 0;
        float distance = (float)away.Length();

        // An attacking animal within reach is hunting, whatever its species.
        if (animal.State == AnimalState.Attack && distance < MeleeRange) return Level.Hunting;

        // Past that, only hunters are worth marking.
        if (!animal.Species.IsHunter) return null;

        switch (animal.State)
        {
            // The `when` guard covers both states. A stalker beyond AwareRange falls through to
            // the Near check, which fails because NearRange is smaller, so it returns null.
            case AnimalState.Stalk or AnimalState.Attack when distance < AwareRange:
                return Dread.IsHunting(animal, me, peerId, authority) ? Level.Hunting : Level.Aware;

            case AnimalState.Alert or AnimalState.Investigate when distance < AwareRange:
                return Level.Aware;
        }

        // A hunter that is close but neither stalking nor alert is only near.
        if (distance < NearRange) return Level.Near;
        return null;
    }

    public override void _Draw()
    {
        if (_tracks.Count == 0) return;

        Vector2 centre = GetViewportRect().Size * 0.5f;
        float ring = RingRadius;
        Font? smallBold = UiKit.FontUiBold ?? UiKit.FontHud;


        // The markers are drawn at a fixed scale.
        const float scale = 1;

        // One pulse shared by everything that is hunting, so several animals beat together rather than each
        // on its own clock.
        float pulse = (float)(0.72f + 0.28f * Mathf.Sin(_pulse * Mathf.Tau * 2.2f));

        // Only the single worst grade on screen is named.
        Level worst = 0;
        float worstAlpha = 0;

        // Lowest grade first, so the more threatening chevron is the one left ON TOP wherever two overlap.
        for (int level = 0; level <= (int)Level.Hunting; level++)
        {
            foreach (Track track in _tracks.Values)
            {
                if ((int)track.Level != level || track.Alpha <= 0) continue;

                // Only seen tracks count, so a marker that is fading out cannot keep the word up.
                if (track.Seen && track.Level >= worst)
                {
                    // A higher grade replaces the alpha outright, while the same grade keeps the
                    // brightest.
                    worstAlpha = track.Level > worst ? track.Alpha : Mathf.Max(worstAlpha, track.Alpha);
                    worst = track.Level;
                }

                (Color hue, float strength) = track.Level switch
                {
                    // Pulses: see `pulse` above.
                    Level.Hunting => (HuntingColour, pulse),

                    Level.Aware => (AwareColour, 0.9f),

                    _ => (NearColour, 0.45f),
                };

                // Far markers drop to 55% of their strength. An aware track at Closeness 0 ends up
                // at 1 × 0.9 × 0.55 ≈ 0.5.
                float alpha = track.Alpha * strength * Mathf.Lerp(0.55f, 1, track.Closeness);
                float size = Mathf.Lerp(FarSize, NearSize, track.Closeness) * scale;

                DrawChevron(centre, ring, track.Bearing, size, hue, alpha, scale);
            }
        }

        // The worst grade is not left to the colour alone: aware and hunting are worded outright.
        if (worst == 0 || worstAlpha <= 0) return;
        if (smallBold is null) return;

        string word = worst == Level.Hunting ? "HUNTED" : "NOTICED";
        Color ink = worst == Level.Hunting ? HuntingColour : AwareColour;
        float shown = worstAlpha * (worst == Level.Hunting ? pulse : 0.85f);
        int wordSize = Mathf.RoundToInt(20.7f);
        Vector2 wordSize2 = smallBold.GetStringSize(word, HorizontalAlignment.Left, -1, wordSize);
        // This sits 120 + 21 + 10 = 151 px above the centre, clear of the largest upward chevron,
        // whose tip is at 141.
        Vector2 wordAt = new(centre.X - wordSize2.X * 0.5f, centre.Y - ring - NearSize - 10);
        DrawStringOutline(smallBold, wordAt, word, HorizontalAlignment.Left, -1, wordSize, Mathf.RoundToInt(4 * scale), new Color(0, 0, 0, 0.75f * shown));
        ink.A = shown;
        DrawString(smallBold, wordAt, word, HorizontalAlignment.Left, -1, wordSize, ink);
    }

    /// <summary>
    /// An arrow-head its own colour with a dark keyline around it, so it reads over bright and dark
    /// backgrounds alike.
    /// </summary>
    private void DrawChevron(Vector2 centre, float ring, float bearing, float size, Color colour, float alpha, float scale)
    {
        // Screen y points down, so bearing 0 gives (0, -1), which is up, and π/2 gives (1, 0),
        // which is right.
        Vector2 outward = new(Mathf.Sin(bearing), -Mathf.Cos(bearing));
        Vector2 across = new(-outward.Y, outward.X);

        Vector2 tip = centre + outward * (ring + size);
        Vector2 notch = centre + outward * (ring + size * 0.35f);
        Vector2 wing = centre + outward * ring + across * size * 0.75f;
        Vector2 other = centre + outward * ring - across * size * 0.75f;

        Vector2 middle = (tip + notch + wing + other) * 0.25f;
        Vector2[] rim = _rim;
        // The tip gets twice the keyline width of the other corners, 3 px against 1.5 px at scale
        // 1.
        rim[0] = tip + (tip - middle).Normalized() * 1.5f * scale * 2;
        rim[1] = wing + (wing - middle).Normalized() * 1.5f * scale;
        rim[2] = notch + (notch - middle).Normalized() * 1.5f * scale;
        rim[3] = other + (other - middle).Normalized() * 1.5f * scale;
        // The keyline goes first so the fill covers its inside and only the border shows.
        CanvasShapes.FillFan(this, rim, new Color(0, 0, 0, 0.6f * alpha));

        Vector2[] shape = _shape;
        shape[0] = tip;
        shape[1] = wing;
        shape[2] = notch;
        shape[3] = other;
        colour.A = alpha;
        CanvasShapes.FillFan(this, shape, colour);
    }

    /// <summary>One animal's marker, carried across several frames so it can fade instead of blinking.</summary>
    private sealed class Track
    {
        public float Alpha;
        public float Bearing;
        public float Closeness;
        public Level Level;
        public bool Seen;
    }

    /// <summary>
    /// Declaration order is threat order. The sort, the `&gt;=` comparisons and the draw loop all
    /// depend on it.
    /// </summary>
    private enum Level
    {
        Near = 0,
        Aware = 1,
        Hunting = 2,
    }
}
