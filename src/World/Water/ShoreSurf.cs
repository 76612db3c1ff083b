/*
 * Builds and samples a shoaling surf layer for shallow water. TravelTime runs a Dijkstra-style
 * front over an n×n grid and gives each open cell the time a wave needs to get there, starting
 * from deep cells or from seeded edge times. EvaluateAt reads such a field through the caller's
 * sampleAt tuple. It turns the travel-time gradient into a direction and a wavelength, then shapes
 * a lopsided crest whose height grows with shoaling and is capped at BreakRatio times depth. Share
 * fades the surf in between StartDepth and FullDepth.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Water
{
    public static class ShoreSurf
    {
        /// <summary>
        /// Seconds between crests; it turns travel time into crest phase and a travel-time gradient
        /// into a wavelength.
        /// </summary>
        public const float Period = 9f;

        /// <summary>
        /// At or below this depth EvaluateAt returns 0, and Share is already 0 here.
        /// </summary>
        public const float StartDepth = 9f;

        public const float FullDepth = 5f;

        /// <summary>
        /// Cells at least this deep start TravelTime at time 0; this is also the reference depth
        /// for the shoaling factor.
        /// </summary>
        public const float SeedDepth = 8f;

        public const float CalmHeight = 0.08f;
        public const float StormHeight = 1.0f;

        public const float BreakRatio = 0.7f;

        /// <summary>
        /// Keeps speed finite on very shallow or dry ground: sqrt(9.81 × 0.3) ≈ 1.72 m/s.
        /// </summary>
        public const float MinSpeedDepth = 0.3f;

        /// <summary>
        /// A travel time at this value means the cell was never reached.
        /// </summary>
        public const float MaxTravel = 600f;

        private const float Gravity = 9.81f;

        /// <summary>
        /// Cells with depth below −6 (ground more than 6 above water) block the front.
        /// </summary>
        public const float LandRise = 6f;

        public static float Height(float windMs)
        {
            return Mathf.Lerp(CalmHeight, StormHeight, ShoreSwash.Swell(windMs));
        }

        public static float Speed(float depth)
        {
            // Shallow-water speed sqrt(g·h); at depth 4 this gives sqrt(39.24) ≈ 6.26 m/s.
            return Mathf.Sqrt(Gravity * Mathf.Max(depth, MinSpeedDepth));
        }

        /// A wave's height once the bottom orders it: Green's law, growing as depth runs out, capped to the depth it is in.
        public static float Shoal(float height, float depth)
        {
            if (depth <= 0f)
            {
                return 0f;
            }

            // At height 0.5 and depth 0.5 the factor is (8/0.5)^0.25 = 2, giving 1.0, which the
            // cap cuts to 0.35.
            return Mathf.Min(height * Mathf.Pow(SeedDepth / Mathf.Max(depth, MinSpeedDepth), 0.25f), BreakRatio * depth);
        }

        public static float Share(float depth, float open)
        {
            // Full between depths 0.25 and 5, and zero at 0 and at 9. At depth 7 the middle term
            // is 0.5, so the result is half of open.
            return open * (1f - Mathf.SmoothStep(FullDepth, StartDepth, depth)) * Mathf.SmoothStep(0f, 0.25f, depth);
        }

        /// The sea's swell alone — no swash.
        public static float EvaluateAt(Vector2 worldXZ, float depth, float time, float surfHeight, float cell, Func<Vector2, (float Arrival, float Amount, float Travel)> sampleAt, float probe, out Vector2 slope, out Vector2 surgeVelocity)
        {
            slope = Vector2.Zero;
            surgeVelocity = Vector2.Zero;
            // The outs are zeroed first, so every early return reports no slope and no surge.
            if (surfHeight <= 0f || depth <= 0f || depth >= StartDepth)
            {
                return 0f;
            }

            (float arrival, float amount, float travel) center = sampleAt(worldXZ);
            float amount = center.amount;
            float travel = center.travel;
            float share = Share(depth, amount);
            if (share <= 0f || travel >= MaxTravel - 1f)
            {
                return 0f;
            }

            // Central differences of travel time. The gradient points toward later arrival, which
            // is shoreward, and its length is the slowness, 1/speed.
            float eastT = sampleAt(worldXZ + new Vector2(probe, 0f)).Travel;
            float westT = sampleAt(worldXZ - new Vector2(probe, 0f)).Travel;
            float northT = sampleAt(worldXZ + new Vector2(0f, probe)).Travel;
            float southT = sampleAt(worldXZ - new Vector2(0f, probe)).Travel;
            Vector2 travelSlope = new Vector2((eastT - westT) / (2f * probe), (northT - southT) / (2f * probe));
            float speedHere = Speed(depth);
            float legalSlope = 1f / speedHere;
            float travelSlopeLength = (float)travelSlope.Length();
            // A gradient over three times 1/speed, which can happen when probes reach unreached
            // cells, is rescaled to exactly 1/speed. A gradient near zero becomes zero.
            if (travelSlopeLength > legalSlope * 3f || travelSlopeLength < 0.0001f)
            {
                travelSlope = travelSlopeLength < 0.0001f ? Vector2.Zero : travelSlope / travelSlopeLength * legalSlope;
                travelSlopeLength = (float)travelSlope.Length();
            }

            // Equals Period × speed; at depth 4 that is 9 × 6.26 ≈ 56 m.
            float wavelength = Period / Mathf.Max(travelSlopeLength, 0.001f);
            float since = (time - travel) / Period;
            float crest = Mathf.Floor(since + 0.5f);
            Vector2 crestAxis = travelSlopeLength > 0f ? new Vector2(-travelSlope.Y, travelSlope.X) / travelSlopeLength : new Vector2(1f, 0f);
            // A factor between 0.5 and 1.0 that varies with the crest index and with position
            // along the crest line.
            float alongCrest = 0.75f + 0.25f * Mathf.Sin(crest * 2.399f + (float)worldXZ.Dot(crestAxis) * 0.031f);
            float height = Mathf.Min(surfHeight * alongCrest * Mathf.Pow(SeedDepth / Mathf.Max(depth, MinSpeedDepth), 0.25f), BreakRatio * depth);
            float steepness = height / Mathf.Max(depth, 0.05f);
            // Steepness from 0.42 to 0.68 narrows the front face from 0.22 to 0.07 of a period.
            float sharpness = Mathf.SmoothStep(0.42f, 0.68f, steepness);
            float phase = since - Mathf.Floor(since);
            float frontWidth = Mathf.Lerp(0.22f, 0.07f, sharpness);
            // Each width is kept at least two grid cells wide in phase units, so the peak is not
            // lost between samples.
            frontWidth = Mathf.Max(frontWidth, 2f * cell / wavelength);
            float backWidth = Mathf.Max(0.42f, 2f * cell / wavelength);
            float offset = phase < 0.5f ? phase / frontWidth : (1f - phase) / backWidth;
            // A Gaussian bump that peaks at phase 0, with the front and back sides scaled by their
            // own widths.
            float rise = Mathf.Exp(-2f * offset * offset);
            // The derivative of rise with respect to phase.
            float kink = -4f * offset * rise * (phase < 0.5f ? 1f / frontWidth : -1f / backWidth);
            // The integral of exp(−2u²) over u ≥ 0 is about 0.627. Subtracting this mean of the
            // bump keeps the surface centred on zero.
            float wavelengthNormalisation = 0.627f * (frontWidth + backWidth);
            float contribution = height * (rise - wavelengthNormalisation) * share;

            // By the chain rule, phase changes with position at −travelSlope/Period.
            slope = travelSlope * (-(height * kink * share) / Period);
            if (travelSlopeLength > 0.0001f)
            {
                Vector2 shoreward = travelSlope / travelSlopeLength;
                // Horizontal surge scales with speed × height/depth and peaks at the crest.
                float surge = 0.45f * speedHere * (height / Mathf.Max(depth, MinSpeedDepth)) * rise * share;
                surgeVelocity = shoreward * surge;
            }

            return contribution;
        }

        /// <summary>
        /// The first four entries are axial steps, the next four diagonal, and the last eight (2,1)
        /// knight moves, which cut the grid's angle bias.
        /// </summary>
        private static readonly int[] StencilX = new int[] { 1, -1, 0, 0, 1, 1, -1, -1, 2, 2, -2, -2, 1, 1, -1, -1 };
        private static readonly int[] StencilY = new int[] { 0, 0, 1, -1, 1, -1, 1, -1, 1, -1, 1, -1, 2, -2, 2, -2 };

        public static float[] TravelTime(float[] depths, float[] open, int n, float step, float[] seedTravel = null, float[] into = null)
        {
            // A supplied into must hold n×n values; each cell is reset to MaxTravel.
            float[] travel = into ?? new float[n * n];
            PriorityQueue<int, float> queue = new PriorityQueue<int, float>();
            for (int i = 0; i < travel.Length; i++)
            {
                travel[i] = MaxTravel;
                if (open[i] <= 0f)
                {
                    continue;
                }

                if (depths[i] >= SeedDepth)
                {
                    travel[i] = 0f;
                    queue.Enqueue(i, 0f);
                }
                else if (seedTravel != null && seedTravel[i] < MaxTravel)
                {
                    int cellX = i % n;
                    int cellZ = i / n;
                    // Only wet cells on the grid border take seed times, so a front can carry on
                    // from times given for those edge cells.
                    if ((cellX == 0 || cellZ == 0 || cellX == n - 1 || cellZ == n - 1) && depths[i] > 0f)
                    {
                        travel[i] = seedTravel[i];
                        queue.Enqueue(i, seedTravel[i]);
                    }
                }
            }

            float[] stepLength = new float[StencilX.Length];
            for (int k = 0; k < stepLength.Length; k++)
            {
                stepLength[k] = step * Mathf.Sqrt(StencilX[k] * StencilX[k] + StencilY[k] * StencilY[k]);
            }

            // Lazy deletion: an entry that is worse than the cell's current best is skipped.
            while (queue.TryDequeue(out int index, out float time))
            {
                if (time > travel[index])
                {
                    continue;
                }

                // The front may climb onto land, but once there it does not return into water.
                bool fromLand = depths[index] <= 0f;
                int x = index % n;
                int y = index / n;
                float speedFrom = Speed(depths[index]);
                for (int neighbor = 0; neighbor < StencilX.Length; neighbor++)
                {
                    int nx = x + StencilX[neighbor];
                    int ny = y + StencilY[neighbor];
                    if (nx < 0 || ny < 0 || nx >= n || ny >= n)
                    {
                        continue;
                    }

                    int nextIndex = ny * n + nx;
                    if (open[nextIndex] <= 0f || depths[nextIndex] < -LandRise)
                    {
                        continue;
                    }
                    if (fromLand && depths[nextIndex] > 0f)
                    {
                        continue;
                    }

                    // A knight move checks the two cells it crosses; for (2,1) these are (x+1,y)
                    // and (x+1,y+1). If both are dry, the move is skipped so the front cannot hop
                    // over a thin strip of land.
                    if (neighbor >= 8)
                    {
                        int stepX = StencilX[neighbor];
                        int stepY = StencilY[neighbor];
                        int near = (y + stepY / 2) * n + x + stepX / 2;
                        int far = (y + stepY - stepY / 2) * n + x + stepX - stepX / 2;
                        if (depths[near] <= 0f && depths[far] <= 0f)
                        {
                            continue;
                        }
                    }

                    // The cost is the distance divided by the mean of the two cells' speeds.
                    float candidate = time + stepLength[neighbor] * 2f / (speedFrom + Speed(depths[nextIndex]));
                    if (candidate < travel[nextIndex] && candidate < MaxTravel)
                    {
                        travel[nextIndex] = candidate;
                        queue.Enqueue(nextIndex, candidate);
                    }
                }
            }

            return travel;
        }

    }
}
