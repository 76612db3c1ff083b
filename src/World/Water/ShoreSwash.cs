using System;
using Godot;

namespace Zalteno.Core.World.Water
{
    public static class ShoreSwash
    {
        public const float CalmWindMs = 6f;
        public const float StormWindMs = 20f;

        public const float CalmAmount = 0.06f;
        public const float StormAmount = 1.3f;

        public const float CalmFadeDepth = 5f;
        public const float StormFadeDepth = 2.2f;

        public const float DrySeconds = 300f;

        public const float Period = 34f;

        public const float RiseShare = 0.44f;

        public const float MaxRun = 10f;

        public const float FlatWetReach = 0.06f;

        public const float MinWetFeather = 0.04f;

        /// The fastest the water climbs the sand.
        public const float MaxRunUpSpeed = 4f;

        /// A beach shallower than this is gentle enough that it reads as flooded rather than swelling.
        public const float GentleBeach = 30f;

        /// <summary>
        /// Run is capped at ten times the slope: amount 1.3 on slope 0.05 reaches 0.5, and a flat
        /// or negative slope reaches nothing.
        /// </summary>
        public static float ReachOn(float amount, float slope)
        {
            return Mathf.Min(amount, MaxRun * Mathf.Max(slope, 0f));
        }

        /// Where the slope alone puts the waterline is kept too: on flat ground the slope can clamp the reach short, and then there would be a band the runup covers with nothing showing it wet.
        public static float WetReachOn(float washReach, float slope)
        {
            return Mathf.Max(ReachOn(washReach, slope), Mathf.Min(washReach, FlatWetReach));
        }

        public static float WetBand(float reach, float height)
        {
            if (reach <= 0f)
            {
                return 0f;
            }

            // Feather is half the reach, kept between 0.04 and 0.35: reach 0.2 blends over 0.1,
            // reach 0.05 over 0.04.
            float feather = Mathf.Max(Mathf.Min(0.35f, reach * 0.5f), MinWetFeather);
            return 1f - Mathf.SmoothStep(reach - feather, reach, height);
        }

        public static float Rush(float s, float rise)
        {
            // Zero at s = 0 and s = 1, climbing until rise and falling after it.
            return Mathf.SmoothStep(0f, rise, s) * (1f - Mathf.SmoothStep(rise, 1f, s));
        }

        /// Peak rate of climb (m per second) of the wash curve.
        public static float PeakRate(float amount)
        {
            // 1.5 is the steepest slope of a smoothstep. The climb lasts Period * RiseShare, about
            // 15 s, so a storm amount of 1.3 climbs at most about 0.13 m/s.
            return amount * 1.5f / (Period * Mathf.Min(RiseShare, 0.56f));
        }

        public static float WaterlineSpeed(float amount, float run)
        {
            return PeakRate(amount) * run;
        }

        public static float Swell(float windMs)
        {
            // Clamped to 0 at or below 6 m/s and to 1 at or above 20 m/s. At 13 m/s it is 0.5,
            // giving surf height 0.54, wash amount 0.68 and fade depth 3.6.
            return Mathf.SmoothStep(CalmWindMs, StormWindMs, windMs);
        }

        public static float Amount(float windMs)
        {
            return Mathf.Lerp(CalmAmount, StormAmount, Swell(windMs));
        }

        public static float FadeDepth(float windMs)
        {
            return Mathf.Lerp(CalmFadeDepth, StormFadeDepth, Swell(windMs));
        }

        /// Never falls faster than a storm's wash dries over the drying time, so a near miss keeps its wash for a while; it only decays with time, never spatially.
        public static float Reach(float previous, float amountNow, float delta)
        {
            // Falls by at most 1.3 / 300, about 0.0043 per second, while a larger amountNow takes
            // over at once.
            return Mathf.Max(previous - StormAmount / DrySeconds * delta, amountNow);
        }

        public static float EvaluateAt(Vector2 worldXZ, float depth, float time, float swashAmount, float surfHeight, Func<Vector2, (float Arrival, float Amount, float Travel)> sampleAt, float probe)
        {
            // Fades out between 1.5 m and 5 m of depth, and stops below the highest the wash can reach.
            float drainGate = 1f - Mathf.SmoothStep(1.5f, 5f, depth);
            // Ground more than half a metre above the wash amount never gets wet.
            if (drainGate <= 0f || swashAmount <= 0f || depth <= -(swashAmount + 0.5f))
            {
                return 0f;
            }

            (float arrival, float amount, float travel) center = sampleAt(worldXZ);
            float waveHeight = center.amount;
            float travelTime = center.travel;
            drainGate *= waveHeight;
            // A point with no sampled amount gets no wash.
            if (drainGate <= 0f)
            {
                return 0f;
            }

            float east = sampleAt(worldXZ + new Vector2(probe, 0f)).Arrival;
            float west = sampleAt(worldXZ - new Vector2(probe, 0f)).Arrival;
            float north = sampleAt(worldXZ + new Vector2(0f, probe)).Arrival;
            float south = sampleAt(worldXZ - new Vector2(0f, probe)).Arrival;
            Vector2 surfSlope = new Vector2((east - west) / (2f * probe), (north - south) / (2f * probe));
            float run = ReachOn(swashAmount, (float)surfSlope.Length());
            // Unreached points count as arriving at time zero.
            float arrived = travelTime >= 599f ? 0f : travelTime;
            float x = (float)worldXZ.X;
            float z = (float)worldXZ.Y;
            // Different points of a strip come in at different times, so sheets in step and sheets out of step run side by side.
            float chance = 0.14f * Mathf.Sin(x * 0.083f + z * 0.067f + 0.7f) + 0.08f * Mathf.Sin(x * 0.21f - z * 0.17f + 2.3f);
            // A slow drift along the beach spreads the sets apart over long stretches of shore.
            float drift = 0.35f * Mathf.Sin(x * 0.0071f + 1.3f) + 0.35f * Mathf.Sin(z * 0.0053f + 4.1f);
            // chance shifts the phase by at most 0.055 periods, drift by up to 0.7.
            float phase = (time - arrived) / Period + drift + chance * 0.25f;
            float chunk = Rush(phase - Mathf.Floor(phase), RiseShare);
            // Each set gets its own strength, so the wash does not come in evenly every time.
            float travel = Mathf.Floor(phase);
            // Between 0.4 and 1.
            float epoch = 0.7f + 0.3f * Mathf.Sin(travel * 2.399f + x * 0.031f + z * 0.023f);
            float g = chunk * epoch;
            if (surfHeight > 0.01f)
            {
                // Where there is surf, its breaking sets join the swash's own beat.
                float waveChance = chance;
                // Nine seconds matches ShoreSurf.Period.
                float phase2 = (time - arrived) / 9f + waveChance;
                float fraction = phase2 - Mathf.Floor(phase2);
                float set = Mathf.Floor(phase2);
                float epoch2 = 0.72f + 0.28f * Mathf.Sin(set * 2.399f + x * 0.047f - z * 0.039f);
                float cut = Rush(fraction, 0.28f);
                // The weights can add up to 1.04, hence the clamp.
                g = Mathf.Clamp(g * 0.62f + cut * epoch2 * 0.42f, 0f, 1f);
            }
            // The wash's amplitude tracks what its run reaches; the chunk carries the lap's strength.
            return swashAmount * g * (run / swashAmount) * drainGate;
        }
    }
}
