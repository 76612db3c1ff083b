using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Sky;

/// <summary>
/// Colour grading for the sky. This is what actually changes the look of the
/// land: the same trees and roads read nothing like morning in summer and
/// nothing like dusk under winter cloud, and almost all of that difference is
/// tint, fog colour, and how much the tonemapper is allowed to compress.
/// <para>
/// Everything is read from res://Data/Atmosphere.json. If the file is missing
/// every look is neutral and the sky renders ungraded.
/// </para>
/// <para>
/// Looks compose: tints and exposure multiply, the other terms add, and a
/// neutral look costs nothing, so OVERCAST and SUMMER are chosen
/// independently instead of one of them overwriting the other.
/// </para>
/// </summary>
public static class AtmosphereGrade
{
    /// <summary>
    /// One complete grade.
    /// </summary>
    public readonly record struct Look(
        Vector3 Sun,
        Vector3 Ambient,
        Vector3 Fog,
        float FogSun,
        float Saturation,
        float Contrast,
        float Exposure,
        float Ao)
    {
        /// <summary>No change at all. Composing with this leaves a look as it was.</summary>
        public static readonly Look Neutral = new(
            Vector3.One,
            Vector3.One,
            Vector3.One,
            0f,
            0f,
            0f,
            1f,
            1f);

        /// <summary>The sun tint as a colour, which is what the renderer wants.</summary>
        public Color SunColor => new((float)Sun.X, (float)Sun.Y, (float)Sun.Z, 1f);
        /// <summary>The ambient light tint as a colour.</summary>
        public Color AmbientColor => new((float)Ambient.X, (float)Ambient.Y, (float)Ambient.Z, 1f);
        /// <summary>The fog colour as a colour.</summary>
        public Color FogColor => new((float)Fog.X, (float)Fog.Y, (float)Fog.Z, 1f);

        /// <summary>Interpolate between two looks; <paramref name="t"/> 0 is <paramref name="a"/>, 1 is <paramref name="b"/>.</summary>
        public static Look Lerp(Look a, Look b, float t) => new(
            a.Sun.Lerp(b.Sun, t),
            a.Ambient.Lerp(b.Ambient, t),
            a.Fog.Lerp(b.Fog, t),
            Mathf.Lerp(a.FogSun, b.FogSun, t),
            Mathf.Lerp(a.Saturation, b.Saturation, t),
            Mathf.Lerp(a.Contrast, b.Contrast, t),
            Mathf.Lerp(a.Exposure, b.Exposure, t),
            Mathf.Lerp(a.Ao, b.Ao, t));

        /// <summary>
        /// Compose two gradings. Multiplicative terms multiply and everything
        /// else adds, all of which make <see cref="Neutral"/> the identity.
        /// </summary>
        public static Look operator *(Look a, Look b) => new(
            a.Sun * b.Sun,
            a.Ambient * b.Ambient,
            a.Fog * b.Fog,
            a.FogSun + b.FogSun,
            a.Saturation + b.Saturation,
            a.Contrast + b.Contrast,
            a.Exposure * b.Exposure,
            a.Ao * b.Ao);
    }

    /// <summary>
    /// Where the sky is in the two cycles. <paramref name="YearFraction"/> runs
    /// from 0 to 1 over the year.
    /// </summary>
    public readonly record struct Input(
        float SunHeight,
        bool Morning,
        float YearFraction,
        float Overcast,
        float Rain,
        float Snow,
        float Fog,
        float Storm);

    /// <summary>
    /// How strongly each of the eight grades applies.
    /// </summary>
    public readonly record struct Weights(
        float Night,
        float Dawn,
        float Day,
        float Dusk,
        float Winter,
        float Spring,
        float Summer,
        float Autumn);

    // Centres of winter, spring, summer and autumn as fractions of the year.
    private static readonly float[] SeasonCentres = { 0.04f, 0.29f, 0.54f, 0.79f };

    /// <summary>
    /// The grade for one frame. The maths is in <see cref="WeightsFor"/> where
    /// a test can reach it rather than behind the Godot objects the sky is handed.
    /// </summary>
    public static Look Evaluate(in Input input)
    {
        // The first call reads and parses the file.
        Table set = Data;
        Weights w = WeightsFor(input);

        Look timeOfDay = Blend(
            (set.Night, w.Night), (set.Dawn, w.Dawn), (set.Day, w.Day), (set.Dusk, w.Dusk));
        Look season = Blend(
            (set.Winter, w.Winter), (set.Spring, w.Spring), (set.Summer, w.Summer), (set.Autumn, w.Autumn));

        // Season tints the warm and mid tones, which carry the water and the
        // fields and most of what the winter or summer brightness actually is.
        // Down at night the countryside is LIT, not painted: the same
        // streetlamps and fire-glows are there in every season, only the
        // light's weight in the total changes, and a season applied at full
        // strength then turned a spring night into a winter one whenever
        // winter won the single weight that night calls its own. Under
        // moonlight the tint reaches about a third of its strength, so a spring
        // night looks spring and a winter night winter whichever season number
        // is biggest.
        season = Look.Lerp(Look.Neutral, season, Mathf.Lerp(0.35f, 1f, 1f - w.Night));

        // Each weather look fades in from Neutral by its clamped strength, so a strength of 0
        // costs nothing. For example, rain at half strength with exposure 0.5 gives exposure 0.75.
        // Composition works term by term by multiplying or adding, so the order of the factors
        // does not matter.
        Look weather = Look.Lerp(Look.Neutral, set.Overcast, Clamp01(input.Overcast))
                     * Look.Lerp(Look.Neutral, set.Rain, Clamp01(input.Rain))
                     * Look.Lerp(Look.Neutral, set.Snow, Clamp01(input.Snow))
                     * Look.Lerp(Look.Neutral, set.FogLook, Clamp01(input.Fog))
                     * Look.Lerp(Look.Neutral, set.Storm, Clamp01(input.Storm));

        // The order does not matter here either. The clamps in ReadLook bound each look as it is
        // read, not the product: two looks at exposure 4 compose to 16.
        return timeOfDay * season * weather;
    }

    /// <summary>
    /// The eight raw weights the whole thing is built from. Public so the
    /// tests can check the sun-to-moon transition and the season wrap against
    /// the same numbers the sky renders from.
    /// </summary>
    public static Weights WeightsFor(in Input input)
    {
        // Rises from 0 with the sun at -0.2 or lower to 1 at -0.02 and above. The Night weight
        // returned below is one minus this, so night has faded out just before the sun reaches the
        // horizon.
        float night = Mathf.SmoothStep(-0.2f, -0.02f, input.SunHeight);
        // Rises from 0 at sun height 0.1 to 1 at 0.3. At 0.2 it is 0.5, so with the sun well up,
        // dawn (or dusk) and day each get 0.5.
        float day = Mathf.SmoothStep(0.1f, 0.3f, input.SunHeight);
        float twilight = 1f - night;

        // Whatever is not night is split into the two warm phases instead of
        // one warm phase plus a day that sat at half weight the whole time: a
        // noon painted half in the morning light the player is leaving and
        // half in the warm light that has not arrived.
        float notNight = night * (1f - day);
        float warm = night * day;

        // Shifted so winter's centre lands on 0 and each season spans one unit of 0..4. PosMod
        // wraps the start of the year: a year fraction of 0 gives 3.84, which is autumn blending
        // into winter with mix about 0.93.
        float season = Mathf.PosMod((input.YearFraction - SeasonCentres[0]) * 4f, 4f);
        // The % 4 covers PosMod rounding up to exactly 4 for a tiny negative input. That case then
        // reads as pure winter, which is the same as the limit.
        int from = (int)season % 4;
        int to = (from + 1) % 4;
        float mix = Mathf.SmoothStep(0f, 1f, season - Mathf.Floor(season));
        // The += writes rely on the four slots starting at zero. Since from and to always differ,
        // the two season weights sum to 1.
        Span<float> seasonWeights = stackalloc float[4];
        seasonWeights[from] += 1f - mix;
        seasonWeights[to] += mix;

        // Only one of Dawn and Dusk is ever non-zero. Morning decides which side of the day the
        // warm phase belongs to.
        return new Weights(
            twilight,
            input.Morning ? notNight : 0f,
            warm,
            input.Morning ? 0f : notNight,
            seasonWeights[0], seasonWeights[1], seasonWeights[2], seasonWeights[3]);
    }

    private static float Clamp01(float v) => Mathf.Clamp(v, 0f, 1f);

    /// <summary>
    /// This is a running weighted average. Lerping by weight / accumulated keeps the result equal
    /// to the weighted mean of every part so far; for example, weights 0.5 and 0.5 give t = 0.5 at
    /// the second part.
    /// </summary>
    private static Look Blend(params (Look look, float weight)[] parts)
    {
        Look result = parts[0].look;
        float accumulated = parts[0].weight;

        for (int i = 1; i < parts.Length; i++)
        {
            accumulated += parts[i].weight;
            // Skips parts while nothing has weight yet, which avoids a division by zero. If every
            // weight is zero, the first part's look comes back unchanged.
            if (accumulated > 1e-6f)
            {
                result = Look.Lerp(result, parts[i].look, parts[i].weight / accumulated);
            }
        }

        return result;
    }

    /// <summary>Forget the cached file so the next read is fresh (tests).</summary>
    public static void Reload() => _table = null;

    // ------------------------------------------------------------------ data

    /// <summary>Path the renderer reads.</summary>
    public const string FilePath = "res://Data/Atmosphere.json";

    private static Table? _table;
    /// <summary>
    /// The table loads on first use and stays cached, including the all-neutral table from a
    /// missing or unreadable file. The warning or error therefore appears once, until Reload clears
    /// the cache.
    /// </summary>
    private static Table Data => _table ?? (_table = Load());

    /// <summary>Every grade the file defines, all neutral until it is parsed.</summary>
    private sealed class Table
    {
        public Look Night = Look.Neutral;
        public Look Dawn = Look.Neutral;
        public Look Day = Look.Neutral;
        public Look Dusk = Look.Neutral;
        public Look Winter = Look.Neutral;
        public Look Spring = Look.Neutral;
        public Look Summer = Look.Neutral;
        public Look Autumn = Look.Neutral;
        public Look Overcast = Look.Neutral;
        public Look Rain = Look.Neutral;
        public Look Snow = Look.Neutral;
        public Look FogLook = Look.Neutral;
        public Look Storm = Look.Neutral;
    }

    private static Table Load()
    {
        // A missing file raises a warning rather than an error and leaves every look neutral.
        if (!FileAccess.FileExists(FilePath))
        {
            GD.PushWarning(
                "AtmosphereGrade: res://Data/Atmosphere.json is missing; the sky is ungraded");
            return new Table();
        }

        return Parse(FileAccess.GetFileAsString(FilePath));
    }

    private static Table Parse(string text)
    {
        Table table = new();
        Json json = new();
        // Invalid JSON, or a root that is not an object, leaves the whole table neutral.
        if (json.Parse(text) != Error.Ok || json.Data.VariantType != Variant.Type.Dictionary)
        {
            GD.PushError(
                $"AtmosphereGrade: cannot parse {FilePath}: {json.GetErrorMessage()}");
            return table;
        }

        Dictionary root = json.Data.AsGodotDictionary();
        Dictionary time = Group(root, "time");
        Dictionary season = Group(root, "season");
        Dictionary weather = Group(root, "weather");

        table.Night = ReadLook(time, "night");
        table.Dawn = ReadLook(time, "dawn");
        table.Day = ReadLook(time, "day");
        table.Dusk = ReadLook(time, "dusk");
        table.Winter = ReadLook(season, "winter");
        table.Spring = ReadLook(season, "spring");
        table.Summer = ReadLook(season, "summer");
        table.Autumn = ReadLook(season, "autumn");
        table.Overcast = ReadLook(weather, "overcast");
        table.Rain = ReadLook(weather, "rain");
        table.Snow = ReadLook(weather, "snow");
        table.FogLook = ReadLook(weather, "fog");
        table.Storm = ReadLook(weather, "storm");
        return table;
    }

    /// <summary>
    /// A top-level group that has been removed or was never generated reads as
    /// empty, so a file that touches one group does not take out the other two.
    /// </summary>
    private static Dictionary Group(Dictionary root, string key)
    {
        // A group that is present but is not an object is treated the same as an absent one.
        if (!root.TryGetValue(key, out Variant v) || v.VariantType != Variant.Type.Dictionary)
        {
            return new Dictionary();
        }

        return v.AsGodotDictionary();
    }

    /// <summary>
    /// Missing keys read as <see cref="Look.Neutral"/> at every level. A mod
    /// that changes only the fog colour three levels down still composes with
    /// the defaults, and that falling-back contract is what keeps a single
    /// mistyped hue from blanking the game.
    /// </summary>
    private static Look ReadLook(Dictionary group, string key)
    {
        // A look that is absent or is not an object becomes Neutral as a whole. Inside a look,
        // each field falls back on its own.
        if (!group.TryGetValue(key, out Variant value) || value.VariantType != Variant.Type.Dictionary)
        {
            return Look.Neutral;
        }

        Dictionary d = value.AsGodotDictionary();
        // Exposure is kept to 0.25..4 and Ao to 0..4 per look. FogSun, saturation and contrast are
        // not clamped.
        return new Look(
            Tint(d, "sun"),
            Tint(d, "ambient"),
            Tint(d, "fog"),
            Number(d, "fogSun", 0f),
            Number(d, "saturation", 0f),
            Number(d, "contrast", 0f),
            Mathf.Clamp(Number(d, "exposure", 1f), 0.25f, 4f),
            Mathf.Clamp(Number(d, "ao", 1f), 0f, 4f));
    }

    private static float Number(Dictionary d, string key, float fallback)
    {
        // Only integer and float values count. A string or bool falls back just like a missing
        // key.
        return d.TryGetValue(key, out Variant v)
            && v.VariantType is Variant.Type.Int or Variant.Type.Float
                ? (float)v.AsDouble()
                : fallback;
    }

    private static Vector3 Tint(Dictionary d, string key)
    {
        // A value that is not an array, or has fewer than three entries, gives white (no tint).
        // Entries past the third are ignored, and a negative channel clamps to 0.
        if (d.TryGetValue(key, out Variant v) && v.VariantType == Variant.Type.Array)
        {
            Godot.Collections.Array a = v.AsGodotArray();
            if (a.Count >= 3)
            {
                // Clamp into a range exposure can absorb.
                const float Ceiling = 4f; // two stops, the same cap the exposure field uses
                Vector3 tint = new(
                    (float)a[0].AsDouble(),
                    (float)a[1].AsDouble(),
                    (float)a[2].AsDouble());

                // A colour grade: each channel is its own coefficient.
                return tint.Clamp(Vector3.Zero, new Vector3(Ceiling, Ceiling, Ceiling));
            }
        }

        return Vector3.One;
    }
}
