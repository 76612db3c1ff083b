using System;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Audio;

/// What the music reads from the world: the hour, the season, where the player is,
/// how they travel, threat, sanity, the sky and the event flags.
public readonly record struct MusicSituation(
    float Hour, Season Season, bool InDungeon, bool Sheltered,
    MusicTravel Travel, float Threat, float Sanity,
    MusicSky Sky = MusicSky.Fair, bool InCity = false, bool InContract = false,
    bool InSiege = false, bool InSurge = false, MusicSession Session = default)
{
    /// A quiet noon on foot, for tests and for the first frames of a run.
    public static MusicSituation Calm(float hour = 12f) => new(hour, Season.Summer, false, false, MusicTravel.OnFoot, 0f, 1f);
}

/// The rules for choosing a mood, moving between moods and timing the next piece.
/// No node, no playback, no random state of its own.
public static class MusicPlan
{
    /// Wait before the first piece, and between later pieces, in seconds.
    public const float FirstDelayMin = 25f;
    public const float FirstDelayMax = 60f;
    public const float GapMin = 90f;
    public const float GapMax = 240f;

    /// The day's hour boundaries, and the threat and sanity thresholds of the danger moods.
    public const float DawnHour = 5f;
    public const float MorningHour = 8f;
    public const float DuskHour = 20f;
    public const float ThreatOn = 0.3f;
    public const float DreadBelow = 0.3f;

    /// The sky the music hears for a weather; anything unlisted is Fair.
    public static MusicSky SkyOf(WeatherType weather) => weather switch
    {
        WeatherType.Cloudy or WeatherType.Overcast => MusicSky.Grey,
        WeatherType.Fog => MusicSky.Fog,
        WeatherType.Rain or WeatherType.HeavyRain => MusicSky.Rain,
        WeatherType.Storm => MusicSky.Storm,
        WeatherType.Snow => MusicSky.Snow,
        WeatherType.Blizzard => MusicSky.Blizzard,
        _ => MusicSky.Fair,
    };

    /// What the hour alone calls for, before any event has its say.
    public static MusicMood MoodAt(float hour)
    {
        // Wraps any hour into 0–24, so -1 becomes 23 (Night) and 25 becomes 1.
        var h = ((hour % 24f) + 24f) % 24f;
        // Dawn is 5–8, Day is 8–20, and Night covers 20 through to 5.
        if (h is >= DawnHour and < MorningHour) return MusicMood.Dawn;
        return h is >= MorningHour and < DuskHour ? MusicMood.Day : MusicMood.Night;
    }

    /// First match wins: surge, siege, contract, threat, dread, then dungeon, flight,
    /// sea, hearth and city, otherwise the hour.
    public static MusicMood Choose(in MusicSituation s)
    {
        if (s.InSurge) return MusicMood.Surge;
        if (s.InSiege) return MusicMood.Siege;
        if (s.InContract) return MusicMood.Contract;
        // Threat starts at exactly 0.3, while dread needs sanity strictly below 0.3.
        if (s.Threat >= ThreatOn) return MusicMood.Threat;
        if (s.Sanity < DreadBelow) return MusicMood.Dread;
        if (s.InDungeon) return MusicMood.Dungeon;
        if (s.Travel == MusicTravel.Flying) return MusicMood.Flight;
        if (s.Travel == MusicTravel.Sailing) return MusicMood.Sea;
        if (s.Sheltered) return MusicMood.Hearth;
        if (s.InCity) return MusicMood.City;

        return MoodAt(s.Hour);
    }

    /// The hour's own moods: day, night and dawn.
    public static bool IsAmbient(MusicMood mood) =>
        mood is MusicMood.Day or MusicMood.Night or MusicMood.Dawn;

    /// The moods that cut in over the rest: threat, contract, siege and surge.
    public static bool IsEvent(MusicMood mood) =>
        mood is MusicMood.Threat or MusicMood.Contract
            or MusicMood.Siege or MusicMood.Surge;

    /// How long a candidate mood must hold before it becomes the one chosen, so a
    /// passing flicker does not switch the music. Danger settles in a second, a
    /// contract in a second and a half; leaving danger takes ten seconds, leaving a
    /// contract eight, entering dread three, leaving dread eight, all else five.
    public static float Settle(MusicMood from, MusicMood to)
    {
        // Entering danger is checked before leaving a contract, so going from contract to threat
        // takes 1 s, not 8.
        if (to is MusicMood.Threat or MusicMood.Siege or MusicMood.Surge) return 1f;
        if (to == MusicMood.Contract) return 1.5f;
        if (from is MusicMood.Threat or MusicMood.Siege or MusicMood.Surge) return 10f;
        if (from == MusicMood.Contract) return 8f;
        if (to == MusicMood.Dread) return 3f;
        if (from == MusicMood.Dread) return 8f;
        return 5f;
    }

    /// Whether a track already sounding must end to make way for another. A change
    /// between two of the hour's moods lets the track play on.
    public static bool Interrupts(MusicMood playing, MusicMood next) =>
        playing != next && (!IsAmbient(playing) || !IsAmbient(next));

    /// The fade when a track is cut for another: 1.5 s for an event, 4 s otherwise.
    public static float FadeFor(MusicMood next) => IsEvent(next) ? 1.5f : 4f;

    /// The first piece within 25–60 seconds, every one after it 90–240 seconds after
    /// the previous ends. The roll is a parameter so the bounds are tested.
    public static float Gap(float roll, bool first)
    {
        // The roll is clamped to 0–1. A roll of 0.5 gives 165 s, or 42.5 s for the first piece.
        if (!first) return GapMin + Math.Clamp(roll, 0f, 1f) * (GapMax - GapMin);
        return FirstDelayMin + Math.Clamp(roll, 0f, 1f) * (FirstDelayMax - FirstDelayMin);
    }

    /// The gap after a piece of a mood ends: danger 2–5 s, contract 3–8 s, dread
    /// 8–20 s, menu 10–25 s, sea and flight 20–50 s, hearth, dungeon and city
    /// 45–120 s, everything else 90–240 s.
    public static float Gap(float roll, MusicMood mood)
    {
        var (lo, hi) = mood switch
        {
            MusicMood.Threat or MusicMood.Siege or MusicMood.Surge => (2f, 5f),
            MusicMood.Contract => (3f, 8f),
            MusicMood.Dread => (8f, 20f),
            MusicMood.Menu => (10f, 25f),
            MusicMood.Sea or MusicMood.Flight => (20f, 50f),
            _ when mood is MusicMood.Hearth or MusicMood.Dungeon or MusicMood.City => (45f, 120f),
            _ => (90f, 240f),
        };
        // For example, Dread with a roll of 0.25 gives 8 + 0.25 × 12 = 11 s.
        return lo + Math.Clamp(roll, 0f, 1f) * (hi - lo);
    }

    /// The wait before the first piece of a newly settled mood: events 0.3–1.5 s,
    /// dread 2–6 s, menu 1.5–3 s, the hour's moods 20–45 s, the rest 4–12 s.
    public static float EntryGap(float roll, MusicMood mood)
    {
        var (lo, hi) = mood switch
        {
            MusicMood.Threat or MusicMood.Contract or MusicMood.Siege or MusicMood.Surge => (0.3f, 1.5f),
            MusicMood.Dread => (2f, 6f),
            MusicMood.Menu => (1.5f, 3f),
            _ when IsAmbient(mood) => (20f, 45f),
            _ => (4f, 12f),
        };
        return lo + Math.Clamp(roll, 0f, 1f) * (hi - lo);
    }

    /// Gains of the low, mid and high tension stems. Threat brings them in one after
    /// another as it rises; Siege and Surge start loud and rise to full with the
    /// threat; Contract uses mid and high only. Other moods silence all three.
    public static (float Low, float Mid, float High) StemGains(MusicMood mood, float threat) => mood switch
    {
        MusicMood.Threat => (Math.Clamp(0.35f + 0.65f * Math.Clamp((Math.Clamp(threat, 0f, 1f) - 0.15f) / 0.7f, 0f, 1f), 0f, 1f), Math.Clamp((Math.Clamp(threat, 0f, 1f) - 0.25f) / 0.45f, 0f, 1f), Math.Clamp((Math.Clamp(threat, 0f, 1f) - 0.45f) / 0.45f, 0f, 1f)),
        MusicMood.Siege => (0.7f + 0.3f * Math.Clamp(threat, 0f, 1f), 0.55f + 0.45f * Math.Clamp(threat, 0f, 1f), 0.4f + 0.6f * Math.Clamp(threat, 0f, 1f)),
        MusicMood.Surge => (0.85f + 0.15f * Math.Clamp(threat, 0f, 1f), 0.75f + 0.25f * Math.Clamp(threat, 0f, 1f), 0.65f + 0.35f * Math.Clamp(threat, 0f, 1f)),
        MusicMood.Contract => (0f, 0.5f + 0.5f * Math.Clamp(threat, 0f, 1f), 0.45f + 0.55f * Math.Clamp(threat, 0f, 1f)),
        _ => (0f, 0f, 0f),
    };

    /// A non-negative seed from the roll, bumped by one when it would repeat the
    /// previous seed.
    public static int NextSeed(int previous, int roll)
    {
        // The mask clears the sign bit, so a roll of -1 becomes int.MaxValue. The previous seed is
        // masked the same way before the two are compared.
        var seed = roll & int.MaxValue;
        return seed == (previous & int.MaxValue) ? seed + 1 : seed;
    }
}

/// The music's moods: the hour's own (dawn, day, night), the places and ways of
/// travel, the menu, and the dangers and events that cut in over the rest.
public enum MusicMood
{
    Dawn,
    Day,
    Night,
    Hearth,
    Sea,
    Flight,
    Dungeon,
    Dread,
    Threat,
    Menu,
    City,
    Contract,
    Siege,
    Surge,
}

/// The sky as the music hears it (see <see cref="MusicPlan.SkyOf"/>).
public enum MusicSky
{
    Fair,
    Grey,
    Fog,
    Rain,
    Storm,
    Snow,
    Blizzard,
}

/// How the player is travelling, for the flight and sea moods.
public enum MusicTravel
{
    OnFoot,
    Sailing,
    Flying,
}
