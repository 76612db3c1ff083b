using System;
using System.Runtime.InteropServices;
using Godot;

namespace Zalteno.Core.World.Weather
{
    /// <summary>
    /// Live precipitation: rain is particles, and every particle streaks along its own velocity, away
    /// from the camera, so one column of rain reads as a sheet of water. Snow settles flakes, the wind
    /// runs them slant-wise on its way down, and a hill past the ring stops one. The particles explode on
    /// the floor through a short-lived vertex shader of their own; the splashes are the rings seen first.
    /// </summary>
    public sealed partial class Precipitation : Node3D
    {
        enum Facing
        {
            /// <summary>Streaks along the particle's own velocity.</summary>
            Own,
            /// <summary>Streaks along the camera-to-drop line.</summary>
            Particle,
            /// <summary>Spreads across the view.</summary>
            Billboard,
            /// <summary>Along the particle's own velocity, drawn from an atlas.</summary>
            OwnAtlas,
        }

        /// <summary>A process shader, its draw shader and the node holding them.</summary>
        [StructLayout(LayoutKind.Auto)]
        struct EmitterShaders
        {
            public Shader process;
            public Shader draw;
            public Node3D holder;
        }
    }

    /// <summary>
    /// Which of the six river ambience loops a stretch of water plays, by its cross-section,
    /// its slope, the season, the daylight and the rain.
    /// </summary>
    public static class RiverSound
    {
        /// <summary>The number of loops in <see cref="Files"/>.</summary>
        public const int LoopCount = 6;

        /// <summary>The six source files, indexed by <see cref="Loop"/>.</summary>
        public static readonly string[] Files =
        {
            "res://Assets/Audio/Ambience/River/stream_calm.ogg",
            "res://Assets/Audio/Ambience/River/river_rushing.ogg",
            "res://Assets/Audio/Ambience/River/river_seamless.ogg",
            "res://Assets/Audio/Ambience/River/river_wide.ogg",
            "res://Assets/Audio/Ambience/River/waterfall_ribeira.ogg",
            "res://Assets/Audio/Ambience/River/waterfall_loop.ogg",
        };

        /// <summary>The file it plays, by the regime a run's cross-section and slope put it in.</summary>
        public enum Loop { StreamCalm, RiverRushing, RiverSeamless, RiverWide, WaterfallRibeira, WaterfallLoop }

        /// <summary>The half-width under which a run reads as a calm stream.</summary>
        public const float NarrowWidth = 2.8f;
        /// <summary>The half-width over which a run reads as a wide river.</summary>
        public const float BroadWidth = 6f;
        /// <summary>The slope over which a run starts to read as rushing water.</summary>
        public const float RushSlope = 0.05f;
        /// <summary>The slope at and over which a run reads as rushing water in full.</summary>
        public const float FullRushSlope = 0.14f;
        /// <summary>The slope at and over which a run reads as a waterfall.</summary>
        public const float CascadeSlope = 0.3f;

        /// <summary>
        /// Fills <paramref name="weights"/> with the six <see cref="Loop"/>s' weights, in order, scaled
        /// along the constant-power line so the weights squared sum to one. The return is the level:
        /// the season's trim times 1 + 0.5 x clamp(rain mm/h / 6, 0, 1).
        /// </summary>
        public static float Mix(float halfWidth, float slope, Sky.Season season, float sunAltitude,
            float rainMmH, float variant, Span<float> weights)
        {
            // Every slot below is added to with +=, so stale values must be cleared first. The
            // span needs at least six entries, and any beyond that stay zero.
            weights.Clear();
            float broad = Mathf.SmoothStep(NarrowWidth, BroadWidth, halfWidth);
            float slab = Mathf.SmoothStep(RushSlope, FullRushSlope, slope);
            float roar = Mathf.SmoothStep(FullRushSlope, CascadeSlope, slope);
            float day = Mathf.SmoothStep(-2f, 12f, sunAltitude);

            float calm = (1f - broad) * (1f - slab);
            float narrow = broad * (1f - slab);
            weights[variant < 0.5f ? (int)Loop.StreamCalm : (int)Loop.RiverSeamless] += calm;
            weights[(int)Loop.RiverWide] += narrow;
            float flow = slab * (1f - roar);
            weights[(int)Loop.RiverRushing] += flow * day;
            // Below the dark end of the daylight ramp, all flowing water moves to RiverWide.
            weights[(int)Loop.RiverWide] += flow * (1f - day);

            weights[variant < 0.5f ? (int)Loop.WaterfallRibeira : (int)Loop.WaterfallLoop] += slab * roar;

            // The raw shares always sum to one, because each split is complementary: (1 - slab)
            // goes to the calm loop and RiverWide, and slab goes to flowing water and the
            // waterfall. Square roots then make the squares sum to one. Half-width 4.4 on flat
            // ground gives shares of 0.5 and 0.5, which play at about 0.707 each.
            for (int k = 0; k < weights.Length; k++)
                weights[k] = MathF.Sqrt(weights[k]);
            // Rain past 6 mm/h adds nothing more. 3 mm/h in spring gives 1.25 x 1.25 = 1.5625.
            return SeasonGain(season) * (1f + 0.5f * Mathf.Clamp(rainMmH / 6f, 0f, 1f));
        }

        /// <summary>The season's trim on the river loops' level.</summary>
        public static float SeasonGain(Sky.Season season) => season switch
        {
            Sky.Season.Spring => 1.25f,
            Sky.Season.Summer => 0.8f,
            Sky.Season.Autumn => 1f,
            _ => 0.55f,
        };

        /// <summary>
        /// A stable value in [0, 1) for the 160 m cell holding a point, choosing between
        /// a regime's two loops.
        /// </summary>
        public static float VariantAt(float x, float z)
        {
            // Floor rather than a cast keeps x = -1 in cell -1 instead of sharing cell 0 with x =
            // 159.
            int cx = (int)MathF.Floor(x / 160f);
            int cz = (int)MathF.Floor(z / 160f);
            int h = unchecked(cx * 73856093 ^ cz * 19349663);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1540483477);
            // Sixteen bits divided by 65536 keeps the result under one.
            return (float)(uint)((h ^ (int)((uint)h >> 15)) & 0xFFFF) / 65536f;
        }
    }
    /// <summary>
    /// The four seasons as one shader reads them: Weights is, in order,
    /// spring summer autumn winter, the shader's X constant to its W.
    /// A locked season outranks the clock.
    /// </summary>
    public static class SeasonField
    {
        /// <summary>Summer alone, for when no season can be read.</summary>
        public static readonly Vector4 Summer = new Vector4(0f, 1f, 0f, 0f);

        const float Blend = 0.13f;

        public static Vector4 Weights(Sky.TimeManager time)
        {
            if (time == null || time.DaysPerYear <= 0)
                return Summer;
            if (time.LockedSeason is Sky.Season season)
                return Weights(Sky.TimeManager.MidSeasonPosition(season));
            // DayOfYear counts from one, so day 10 at 18:00 gives 9.75.
            float day = time.DayOfYear - 1 + (time.Hour * 60f + time.Minute) / 1440f;
            return Weights((day - time.SpringStartDay) / time.DaysPerSeason);
        }

        /// <summary>
        /// Shares about each season's middle, a quarter of a year apart, so adjacent
        /// seasons overlap by Blend either side of their border and the four are
        /// normalised to sum to one wherever the position lands.
        /// </summary>
        public static Vector4 Weights(float position)
        {
            // Negative positions and ones past a year wrap into [0, 4).
            position = Mathf.PosMod(position, 4f);
            Span<float> raw = stackalloc float[4];
            float total = 0f;
            for (int season = 0; season < 4; season++)
            {
                float d = Mathf.Abs(position - (season + 0.5f));
                // Wrapping the distance makes winter and spring neighbours across position 0.
                d = Mathf.Min(d, 4f - d);
                // A season has full weight within 0.37 of its middle and none past 0.63. Position
                // 1.0 gives spring and summer 0.5 each.
                raw[season] = 1f - Mathf.SmoothStep(0.5f - Blend, 0.5f + Blend, d);
                total += raw[season];
            }
            // For a finite position the nearest middle is at most 0.5 away, so the total is never
            // below 0.5.
            return total <= 0f ? Summer
                : new Vector4(raw[0] / total, raw[1] / total, raw[2] / total, raw[3] / total);
        }
    }
}
