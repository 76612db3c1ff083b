using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Screen-space awareness of the nearest creatures that might kill you.
///
/// A ring of chevrons around the crosshair shows which way they are. Colour
/// and size show how much each matters and how close it is. The bearing
/// follows them as you turn.
///
/// <para><b>It is drawn, not floated in the world.</b> Screen space keeps the
/// chevrons the same shape at any distance. Crowding is capped: at most
/// <see cref="MaxShown"/> are tracked, the most dangerous and nearest first.</para>
/// </summary>
public sealed partial class ThreatIndicatorView : Control
{
    private const float AwareRange = 80f;
    private const float NearRange = 25f;
    private const float MeleeRange = 4f;

    /// <summary>The ring's radius. Fixed, readable "more of these, more danger";
    /// it never reaches into the reticle.</summary>
    private const float RingRadius = 120f;

    /// <summary>Chevron size at awareness range and at arm's reach.</summary>
    private const float FarSize = 12f;
    private const float NearSize = 21f;
    private const int MaxShown = 10;

    /// <summary>How fast a chevron's alpha follows whether it is in the latest
    /// scan, per second.</summary>
    private const float FadeSpeed = 6f;

    private readonly Dictionary<int, Track> _tracks = new();
    private readonly List<(int Id, Level Level, float Range, float Bearing)> _candidates = new();
    private readonly List<int> _gone = new();

    private float _pulse;

    /// <summary>True while <i>something hunts you outright</i>. Static, so the
    /// heartbeat can read it without holding a reference.</summary>
    public static bool Hunted { get; private set; }

    private static readonly Color HuntingColour = new(1.00f, 0.24f, 0.20f, 1f);
    private static readonly Color AwareColour = new(1.00f, 0.72f, 0.22f, 1f);
    private static readonly Color NearColour = new(0.88f, 0.90f, 0.92f, 1f);

    private enum Level
    {
        Near,
        Aware,
        Hunting
    }

    private sealed class Track
    {
        public Level Level;
        public float Bearing;     // radians, clockwise from up, toward the threat
        public float Closeness;   // 1 at arm's reach, 0 at awareness range
        public float Alpha;       // 0 nothing, 1 fully drawn
        public bool Seen;         // in the latest scan
    }

    public override void _Ready()
    {
        UiKit.Fill(this);
        // Decorative, and positioning it over the world would otherwise steal
        // clicks from the HUD behind it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        _pulse += dt;

        Recount();

        var any = false;
        _gone.Clear();
        foreach (var (id, track) in _tracks)
        {
            // Alpha eases toward 1 while the track is in the latest scan and toward 0 once it
            // drops out. At FadeSpeed 6 a full fade takes about a sixth of a second, so a threat
            // that slips past the cap fades rather than popping.
            track.Alpha = Mathf.MoveToward(track.Alpha, track.Seen ? 1f : 0f, dt * FadeSpeed);
            if (track.Alpha <= 0f && !track.Seen)
                _gone.Add(id);
            else
                any = true;
        }
        // Removal happens after the loop because a dictionary cannot be modified while it is being
        // enumerated.
        foreach (var id in _gone)
            _tracks.Remove(id);

        // Repaint while anything is on screen, and once more after, to clear
        // the last frame.
        if (any || _wasShowing)
            QueueRedraw();
        _wasShowing = any;
    }

    /// <summary>
    /// Records whether last frame drew anything, so that one extra redraw can clear the final
    /// chevrons after every track has gone.
    /// </summary>
    private bool _wasShowing;

    private void Recount()
    {
        // Every track starts unseen, and only those refreshed below stay lit. Hunted also resets,
        // so an early return leaves it false.
        foreach (var track in _tracks.Values)
            track.Seen = false;
        Hunted = false;

        var field = AnimalField.Current;
        var camera = GetViewport()?.GetCamera3D();
        if (field is null || camera is null)
            return;
        if (GameSession.Current?.LocalClient?.Body is not PlayerController player || player.IsDead)
            return;

        var here = player.GlobalPosition;
        var me = player.GetMultiplayerAuthority();

        // The basis is taken from the camera itself, not from a player axis,
        // because this is "toward the screen", which is what the ring means,
        // whichever way the body is facing.
        var forward = new Vector2(-camera.GlobalTransform.Basis.Z.X, -camera.GlobalTransform.Basis.Z.Z);
        var right = new Vector2(camera.GlobalTransform.Basis.X.X, camera.GlobalTransform.Basis.X.Z);
        // When the camera looks straight up or down, its flattened forward or right axis collapses
        // toward zero, and normalising it would give no usable direction.
        if (forward.LengthSquared() < 1e-6f || right.LengthSquared() < 1e-6f)
            return;
        forward = forward.Normalized();
        right = right.Normalized();

        _candidates.Clear();
        foreach (var animal in field.Animals)
        {
            if (animal.IsDead)
                continue;

            var level = Classify(animal, here, me, field.IsAuthority);
            if (level is null)
                continue;

            var offset = new Vector2(animal.Position.X - here.X, animal.Position.Z - here.Z);
            var range = offset.Length();
            // Atan2 of the sideways part against the forward part gives 0 straight ahead and +π/2
            // to the right, matching the clockwise-from-up convention of DrawChevron.
            var bearing = Mathf.Atan2(offset.Dot(right), offset.Dot(forward));

            // Animals are keyed by their packed id, so the same animal keeps its track and fade
            // across frames.
            _candidates.Add((animal.Id.Packed, level.Value, range, bearing));
        }

        // The nearest most dangerous, so the cap never hides the one that
        // matters.
        _candidates.Sort((a, b) => a.Level != b.Level ? b.Level.CompareTo(a.Level) : a.Range.CompareTo(b.Range));

        // The heartbeat covers the threat that could end the round, not the
        // common one with its own chevron colour.
        Hunted = _candidates.Count > 0 && _candidates[0].Level == Level.Hunting;

        // Only the first MaxShown candidates get a track, which is why the sort order decides who
        // is dropped.
        for (var i = 0; i < _candidates.Count && i < MaxShown; i++)
        {
            var (id, level, range, bearing) = _candidates[i];

            if (!_tracks.TryGetValue(id, out var track))
            {
                track = new Track();
                _tracks[id] = track;
            }

            // Near-tier animals are only listed inside NearRange, so closeness is scaled to that
            // horizon. For example, at 10 units a Near animal gets 1 − 10/25 = 0.6, while an Aware
            // one gets 1 − 10/80 = 0.875.
            var horizon = level == Level.Near ? NearRange : AwareRange;
            track.Seen = true;
            track.Level = level;
            track.Bearing = bearing;
            track.Closeness = 1f - Mathf.Clamp(range / horizon, 0f, 1f);
        }
    }

    /// <summary>
    /// Which tier an animal belongs in, or null if it shouldn't be shown at all.
    ///
    /// An attack within melee range is always hunting. For hunters, a stalk or
    /// attack inside awareness range is <i>hunting</i> when
    /// <see cref="Dread.IsHunting"/> says so and <i>awareness</i> otherwise.
    /// </summary>
    private static Level? Classify(AnimalRecord animal, Vector3 me, long peerId, bool authority)
    {
        // This is measured on the ground plane, so height difference doesn't count toward melee or
        // awareness range.
        var offset = me - animal.Position;
        offset.Y = 0f;
        var range = offset.Length();

        // This check comes before the hunter test, so even a non-hunter that is attacking at arm's
        // reach is shown as hunting.
        if (animal.State == AnimalState.Attack && range < MeleeRange)
            return Level.Hunting;

        if (!animal.Species.IsHunter)
            return null;

        switch (animal.State)
        {
            case AnimalState.Stalk:
            case AnimalState.Attack:
                return range < AwareRange ? (Dread.IsHunting(animal, me, peerId, authority) ? Level.Hunting : Level.Aware) : null;
            case AnimalState.Alert:
            case AnimalState.Investigate:
                return range < AwareRange ? Level.Aware : null;
        }

        // Any other state of a hunter is shown only within NearRange.
        return range < NearRange ? Level.Near : null;
    }

    public override void _Draw()
    {
        if (_tracks.Count == 0)
            return;

        var centre = GetViewportRect().Size * 0.5f;
        var ring = RingRadius;
        // This oscillates between 0.44 and 1.0 at 2.2 cycles per second.
        var pulse = 0.72f + 0.28f * Mathf.Sin(_pulse * Mathf.Tau * 2.2f);

        // While drawing, this tracks the highest tier among tracks that are still seen, along with
        // the strongest alpha in that tier, to choose the word.
        var top = Level.Near;
        var topAlpha = 0f;
        for (var band = (int)Level.Near; band <= (int)Level.Hunting; band++)
        {
            // Least dangerous first, so the most urgent chevron is on top if two overlap.
            foreach (var track in _tracks.Values)
            {
                if ((int)track.Level != band || track.Alpha <= 0f)
                    continue;

                if (track.Seen && track.Level >= top)
                {
                    // A higher tier replaces the stored alpha outright, while the same tier keeps
                    // the larger value.
                    topAlpha = track.Level > top ? track.Alpha : Mathf.Max(topAlpha, track.Alpha);
                    top = track.Level;
                }

                var (colour, intensity) = track.Level switch
                {
                    Level.Hunting => (HuntingColour, pulse),
                    Level.Aware => (AwareColour, 0.9f),
                    _ => (NearColour, 0.45f)
                };

                // Far chevrons are drawn at 55% of their alpha and close ones at full, on top of
                // the tier's intensity.
                var alpha = track.Alpha * intensity * Mathf.Lerp(0.55f, 1f, track.Closeness);
                var size = Mathf.Lerp(FarSize, NearSize, track.Closeness);
                DrawChevron(centre, ring, track.Bearing, size, colour, alpha, 1f);
            }
        }

        // The word, centred above the top of the ring, beside the crosshair.
        if (top == Level.Near || topAlpha <= 0f)
            return;

        var font = UiKit.FontUiBold ?? UiKit.FontHud;
        if (font is null)
            return;

        var label = top == Level.Hunting ? "HUNTED" : "NOTICED";
        var labelColour = top == Level.Hunting ? HuntingColour : AwareColour;
        var fade = topAlpha * (top == Level.Hunting ? pulse : 0.85f);
        var fontSize = Mathf.RoundToInt(20.7f);

        var size2 = font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize);
        // The word sits above the largest possible chevron tip (ring + NearSize) with a 10 px gap,
        // so it never overlaps the ring.
        var at = new Vector2(centre.X - size2.X * 0.5f, centre.Y - ring - NearSize - 10f);
        DrawStringOutline(font, at, label, HorizontalAlignment.Left, -1, fontSize, 4, new Color(0, 0, 0, 0.75f * fade));
        labelColour.A = fade;
        DrawString(font, at, label, HorizontalAlignment.Left, -1, fontSize, labelColour);
    }

    /// <summary>One chevron on the ring, pointing outward toward the threat.</summary>
    private void DrawChevron(Vector2 centre, float ring, float bearing, float size, Color colour, float alpha, float scale)
    {
        // Up the screen for zero, clockwise to the right.
        var heading = new Vector2(Mathf.Sin(bearing), -Mathf.Cos(bearing));
        var across = new Vector2(-heading.Y, heading.X);

        var tip = centre + heading * (ring + size);
        // The back notch sits 35% of the way out, which gives the chevron its arrow cut.
        var back = centre + heading * (ring + size * 0.35f);
        var leftWing = centre + heading * ring + across * (size * 0.75f);
        var rightWing = centre + heading * ring - across * (size * 0.75f);

        // The order tip, wing, notch, wing traces the outline without self-crossing.
        var shape = new[] { tip, leftWing, back, rightWing };

        // A dark keyline, so the chevron still reads against a pale background.
        DrawPolyline(new[] { tip, leftWing, back, rightWing, tip }, new Color(0, 0, 0, 0.6f * alpha), 3f * scale, true);
        colour.A = alpha;
        DrawColoredPolygon(shape, colour);
    }
}
