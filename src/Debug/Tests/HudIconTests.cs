/*
 * Headless checks for the HUD's glyph drawings and for small pure helpers behind the minimap, map
 * prefetch, wind arrow, temperature tint and status timers. Register hands each check to a Suite
 * under a readable description. Glyph checks draw through a GlyphProbe, which runs a drawing
 * inside a draw notification, and Nothrow reports any exception as a failed assertion that names
 * the item. Every test that creates a probe frees it in a finally block, so a failed assertion
 * does not leave the node alive. Uniqueness checks key a dictionary on the icon or glyph name, so
 * the first clash names both owners.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Status;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Client.Widgets;
using static Zalteno.Core.Client.Widgets.UiGlyphs;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The HUD's glyphs are pure immediate-mode drawing, so they are testable headless: they
/// must draw in whatever box the caller gave, and never throw.
/// </summary>
public static partial class HudIconTests
{
    /// <summary>
    /// Each entry pairs the text shown in results with a parameterless static check.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("no two status badges share an icon", BadgeIconsAreDistinct);
        suite.Test("every badge icon has a drawing", EveryBadgeIconDraws);
        suite.Test("every vital has its own drawing", EveryVitalDraws);
        suite.Test("a glyph survives any size it is asked for", GlyphsSurviveOddSizes);
        suite.Test("the Link reads cold, mild and hot air apart", TelemetryTemperatureInk);
        suite.Test("minimap view lifecycle releases orphan controls cleanly", MinimapLifecycleReleasesControls);
        suite.Test("map views prefetch the ring of tiles just outside the view", MapPrefetchRingSurroundsView);
        suite.Test("the Link's wind arrow points where the wind blows, north up", WindArrowPointsDownwind);
        suite.Test("status badge timer formats seconds into compact countdown strings", StatusBadgeTimerFormatting);
    }

    /// <summary>
    /// Cold air must read cold and hot air hot; a mild day keeps the plain HUD ink.
    /// </summary>
    private static void TelemetryTemperatureInk()
    {
        // The expected thresholds are fixed here. At 15 degrees the colour must be exactly
        // HoloStyle.Ink. At -10 blue must beat red by more than 0.2, and at 38 red must beat blue
        // by more than 0.3.
        Color mild = LinkTelemetry.TemperatureInk(15f);
        Color cold = LinkTelemetry.TemperatureInk(-10f);
        Color hot = LinkTelemetry.TemperatureInk(38f);
        Assert.True(mild == HoloStyle.Ink, "a mild day is tinted");
        Assert.True(cold.B > cold.R + 0.2f, $"-10 degrees does not read cold ({cold})");
        Assert.True(hot.R > hot.B + 0.3f, $"38 degrees does not read hot ({hot})");
        // Exact equality at -40 means the tint must reach HoloStyle.Cold at or above 40 below.
        Assert.True(LinkTelemetry.TemperatureInk(-40f) == HoloStyle.Cold, "deep cold does not saturate to the cold ink");
    }

    private static void BadgeIconsAreDistinct()
    {
        // Maps each icon to the id of the first badge that used it, so a clash message can name
        // the earlier badge as well as the new one.
        var seen = new Dictionary<BadgeIcon, string>();
        foreach (StatusEffectsView.BadgeSpec badge in StatusEffectsView.Badges)
        {
            // TryAdd returns false when the icon is already a key, and GetValueOrDefault then
            // yields the earlier id for the message.
            Assert.True(seen.TryAdd(badge.Icon, badge.Id),
                $"'{badge.Id}' and '{seen.GetValueOrDefault(badge.Icon)}' are both drawn as {badge.Icon}");
        }
        // Final tally: the count matches only if every badge spec landed in the map.
        Assert.Equal(StatusEffectsView.Badges.Length, seen.Count, "a badge lost its icon");
    }

    /// <summary>Runs a drawing inside a draw notification of a real canvas item.</summary>
    private sealed partial class GlyphProbe : Control
    {
        private Action? _current;
        /// <summary>
        /// Stores the action and sends the draw notification so _Draw runs it inside a draw
        /// context. It then clears the field so any later draw outside Render draws nothing.
        /// </summary>
        public void Render(Action action) { _current = action; Notification((int)NotificationDraw); _current = null; }
        /// <summary>
        /// The null-conditional makes draws outside Render harmless no-ops.
        /// </summary>
        public override void _Draw() => _current?.Invoke();
    }

    /// <summary>
    /// Catches every exception type and folds its type name and message into the assertion text, so
    /// one report tells which glyph failed and how.
    /// </summary>
    private static void Nothrow(string what, Action action)
    {
        try { action(); }
        catch (Exception ex) { Assert.True(false, $"{what} threw {ex.GetType().Name}: {ex.Message}"); }
    }

    private static void EveryBadgeIconDraws()
    {
        // The probe is never added to a scene tree; it lives only for this test and is freed by
        // hand.
        GlyphProbe probe = new();
        try
        {
            // Enum.GetValues covers every declared icon, so a newly added icon is drawn here
            // without editing the test, in a 20 by 20 box.
            foreach (BadgeIcon icon in Enum.GetValues<BadgeIcon>())
                Nothrow($"the {icon} badge glyph",
                    () => probe.Render(() => Badge(probe, icon, new Vector2(20, 20), Colors.White)));
        }
        finally { probe.Free(); }
    }

    /// <summary>
    /// A vital must be recognizable on its own: no two vitals share a drawing.
    /// </summary>
    private static void EveryVitalDraws()
    {
        GlyphProbe probe = new();
        Dictionary<string, VitalType> byName = new();
        try
        {
            foreach (VitalType vital in Enum.GetValues<VitalType>())
            {
                // GlyphNameOf runs outside Nothrow, so a vital with no name mapping fails the test
                // by its own exception.
                string glyphName = GlyphNameOf(vital);
                // Two vitals mapped to one name fail here even if both still draw.
                Assert.True(byName.TryAdd(glyphName, vital),
                    $"{vital} and {byName.GetValueOrDefault(glyphName)} are both drawn as {glyphName}");
                Nothrow($"the {vital} vital glyph", () => probe.Render(() => DrawVital(probe, vital, new Vector2(18, 18))));
            }
        }
        finally { probe.Free(); }
    }

    /// <summary>
    /// This switch and the one in DrawVital must stay in step. The uniqueness check reads only
    /// these names, not the drawings themselves.
    /// </summary>
    private static string GlyphNameOf(VitalType vital) => vital switch
    {
        VitalType.Health => "Heart",
        VitalType.Stamina => "Bolt",
        VitalType.Sanity => "Mind",
        VitalType.Comfort => "Thermometer",
        VitalType.Hunger => "Morsel",
        VitalType.Thirst => "Droplet",
        VitalType.Air => "Bubbles",
        _ => throw new ArgumentOutOfRangeException(nameof(vital), vital, "no glyph for this vital"),
    };

    /// <summary>
    /// Every vital is drawn in white, because colour plays no part in these checks.
    /// </summary>
    private static void DrawVital(CanvasItem ci, VitalType vital, Vector2 size)
    {
        switch (vital)
        {
            case VitalType.Health: Heart(ci, size, Colors.White); break;
            case VitalType.Stamina: Bolt(ci, size, Colors.White); break;
            case VitalType.Sanity: Mind(ci, size, Colors.White); break;
            case VitalType.Comfort: Thermometer(ci, size, Colors.White); break;
            case VitalType.Hunger: Morsel(ci, size, Colors.White); break;
            case VitalType.Thirst: Droplet(ci, size, Colors.White); break;
            case VitalType.Air: Bubbles(ci, size, Colors.White); break;
            default: throw new ArgumentOutOfRangeException(nameof(vital), vital, "no glyph for this vital");
        }
    }

    private static void GlyphsSurviveOddSizes()
    {
        GlyphProbe probe = new();
        try
        {
            // Sizes run from a single pixel to 256. Tiny boxes stress any division or inset inside
            // a glyph, and large ones stress scaling.
            foreach (float size in new float[] { 1f, 4f, 9f, 64f, 256f })
            {
                Vector2 rect = new(size, size);
                foreach (BadgeIcon icon in Enum.GetValues<BadgeIcon>())
                    Nothrow($"{icon} at {size:0} px",
                        () => probe.Render(() => Badge(probe, icon, rect, Colors.White)));
                foreach (VitalType vital in Enum.GetValues<VitalType>())
                    Nothrow($"{vital} at {size:0} px",
                        () => probe.Render(() => DrawVital(probe, vital, rect)));
            }
            // A thin strip.
            foreach (BadgeIcon icon in Enum.GetValues<BadgeIcon>())
                Nothrow($"{icon} in a thin box",
                    () => probe.Render(() => Badge(probe, icon, new Vector2(6, 30), Colors.White)));
        }
        finally { probe.Free(); }
    }

    /// <summary>
    /// Embedded and standalone minimap views must both attach and detach cleanly; a
    /// standalone view creates its own coords and wind labels.
    /// </summary>
    private static void MinimapLifecycleReleasesControls()
    {
        // The embedded case has no assertions; it passes as long as attaching, detaching and
        // freeing do not throw.
        MinimapView embedded = new() { Standalone = false };
        Control parent = new();
        parent.AddChild(embedded);
        parent.RemoveChild(embedded);
        embedded.Free();
        parent.Free();

        MinimapView standalone = new() { Standalone = true };
        Control host = new();
        host.AddChild(standalone);
        // IsInstanceValid is false for a null or freed object, so both labels must exist while the
        // view is attached.
        Assert.True(GodotObject.IsInstanceValid(standalone.Coords), "standalone creates coords label");
        Assert.True(GodotObject.IsInstanceValid(standalone.WindControl), "standalone creates wind control label");
        // The child is removed before it is freed, and it is freed before the host, so freeing the
        // host does not touch the freed view.
        host.RemoveChild(standalone);
        standalone.Free();
        host.Free();
    }

    /// <summary>
    /// The ring must be exactly the tiles one step outside the view, and no visible tile may be in it.
    /// </summary>
    private static void MapPrefetchRingSurroundsView()
    {
        List<Vector2I> ring = new();
        // The view spans x 2..3 and y -1..0, a 2x2 block. The ring spans x 1..4 and y -2..1, which
        // is 16 tiles minus the 4 visible ones, giving 12. Its corners are (1,-2) and (4,1).
        MapView.RingAround(new Vector2I(2, -1), new Vector2I(3, 0), ring);
        Assert.True(ring.Count == 12, $"ring around a 2x2 view is 12 tiles (got {ring.Count})");
        Assert.True(ring.Contains(new Vector2I(1, -2)) && ring.Contains(new Vector2I(4, 1)),
            "ring reaches both corners");
        Assert.True(!ring.Contains(new Vector2I(2, -1)) && !ring.Contains(new Vector2I(3, 0)),
            "ring leaves the visible tiles out");

        // The same list is passed again, so a count of 8 rather than 20 means RingAround clears it
        // first. A 3x3 block minus its centre tile gives 8.
        MapView.RingAround(new Vector2I(5, 5), new Vector2I(5, 5), ring);
        Assert.True(ring.Count == 8, $"ring around a single tile is 8 tiles (got {ring.Count})");
    }

    /// <summary>
    /// The Link's wind arrow must point where the wind blows, and that has to agree with
    /// the compass word beside it.
    /// </summary>
    private static void WindArrowPointsDownwind()
    {
        (float FromDegrees, Vector2 MovingWay, string Says)[] cases =
        {
            (0f,   Vector2.Right, "east"),
            (90f,  Vector2.Down,  "south"),
            (180f, Vector2.Left,  "west"),
            (270f, Vector2.Up,    "north"),
            (135f, new Vector2(-1f, 1f).Normalized(), "south-west"),
        };
        // Screen y grows downward, so 90 degrees maps to Vector2.Down and is called south. With
        // north up, 270 maps to Vector2.Up.
        foreach ((float degrees, Vector2 movingWay, string says) in cases)
        {
            Vector2 drawn = Zalteno.Core.Client.Hud.EnvHorizonBar.WindScreenDirection(degrees);
            // For a unit-length arrow, a dot product above 0.999 allows about 2.6 degrees of
            // error.
            Assert.True(drawn.Dot(movingWay) > 0.999f,
                $"a wind toward the {says} ({degrees}°) drew its arrow at {drawn}");
            // Compass takes radians, so the degrees are converted first. Abbreviations without a
            // mapping pass through unchanged, so a mismatch shows the raw text.
            Assert.Equal(says,
                Zalteno.Core.World.Weather.WeatherSample.Compass(Mathf.DegToRad(degrees)) switch
                {
                    "E" => "east", "S" => "south", "W" => "west", "N" => "north",
                    "SW" => "south-west", var other => other,
                }, "the Link's arrow and the compass words disagree");
        }
    }

    /// <summary>
    /// The remaining-time readout stays compact. Different ranges produce different formats:
    /// - Under a minute: "0:42"
    /// - Minutes: "2:35"
    /// - Hours: "1:05:09"
    /// Always non-negative, round the seconds up.
    /// </summary>
    private static void StatusBadgeTimerFormatting()
    {
        // Zero and negative
        Assert.Equal("0:00", StatusEffectsView.FormatTimer(0f), "zero seconds");
        // Negative time clamps to the zero readout instead of showing a minus sign.
        Assert.Equal("0:00", StatusEffectsView.FormatTimer(-5f), "negative clamps to zero");

        // Fractional seconds → ceil up
        Assert.Equal("0:01", StatusEffectsView.FormatTimer(0.2f), "sub-second remainder rounds up");
        // Fractions round up: 41.3 becomes 42, which reads "0:42". Likewise 154.2 becomes 155,
        // which is 2 minutes and 35 seconds. 3909 splits as 3600 + 300 + 9, which reads "1:05:09".
        Assert.Equal("0:42", StatusEffectsView.FormatTimer(41.3f), "under one minute");

        // Exactly one minute
        Assert.Equal("1:00", StatusEffectsView.FormatTimer(60f), "exact minute");

        // Minutes and seconds
        Assert.Equal("2:35", StatusEffectsView.FormatTimer(154.2f), "minutes and seconds");

        // Hours, minutes, seconds
        Assert.Equal("1:05:09", StatusEffectsView.FormatTimer(3909f), "hours, minutes, and seconds");
    }
}
