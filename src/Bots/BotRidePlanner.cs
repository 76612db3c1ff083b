/*
 * Decides whether a bot should drive rather than walk to a destination, and which vehicle to use.
 * Choose measures ground-plane distances and keeps vehicles inside a search radius that grows with
 * intelligence. It prices each one as the walk to the car, plus boarding, plus a road-stretched
 * drive. A vehicle still missing parts also gets repair time and, if what the bot carries isn't
 * enough, a walk via the store that covers the rest. The fastest vehicle is returned only if it
 * saves enough time, both in seconds and as a share of the walk; the planner only plans and
 * changes nothing.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Bots {
    // ==================================================================
    // BotRideCandidate — the Ids a caller asks us about.
    // ==================================================================

    public readonly record struct BotRideCandidate(
        long Id, Vector3 Position, IReadOnlyDictionary<string, int> Need, int RepairStages = 0
    ) {
        /// <summary>
        /// Ready only checks for outstanding parts; RepairStages plays no part here.
        /// </summary>
        public bool Ready => Need.Count == 0;
    }

    /// <summary>
    /// Item counts on offer at a store, keyed the same way as a candidate's Need.
    /// </summary>
    public readonly record struct BotRideStore(
        int Id, Vector3 Position, IReadOnlyDictionary<string, int> Items
    );

    // ==================================================================
    // BotRideChoice — what the caller turns into orders.
    // ==================================================================
    // Seconds is the whole ride estimate, repair included.

    public readonly record struct BotRideChoice(
        long VehicleId,
        int StoreId,
        Vector3 StorePosition,
        bool Fix,
        float Seconds,
        float WalkSeconds
    );

    // ==================================================================
    // BotRidePlanner — one call whether to drive. Dispatch executes.
    // ==================================================================
    // Choose returns null when walking is as good. Every knob starts with
    // its tuning value parked here, nowhere else.

    public static class BotRidePlanner {

        public const float MinRideMetres = 300f;
        public const float VeryFarMetres = 1200f;

        public const float MinIntelligence = 0.25f;
        public const float RepairIntelligence = 0.55f;

        public const float FootSpeed = 4.6f;
        public const float DriveSpeed = 9.5f;
        public const float RoadDetour = 1.25f;

        public const float BoardSeconds = 16f;
        public const float StageSeconds = 6f;
        public const float CanSeconds = 3f;

        public const float MinSavedSeconds = 40f;

        /// <summary>
        /// Metres from the bot: a clamped value of 0.5 gives 120 + 165 = 285.
        /// </summary>
        public static float SearchRadius(float intelligence) {
            return 120f + 330f * BotIntelligence.Clamp(intelligence);
        }

        /// <summary>
        /// Smarter bots accept a smaller saving: a clamped 0 needs 35% of the walk time saved, and
        /// 0.5 needs 27.5%.
        /// </summary>
        public static float MinSavingShare(float intelligence) {
            return 0.35f - 0.15f * BotIntelligence.Clamp(intelligence);
        }

        public static BotRideChoice? Choose(
            float intelligence,
            Vector3 from, Vector3 dest,
            IEnumerable<BotRideCandidate> candidates,
            IReadOnlyDictionary<string, int> carried,
            IReadOnlyList<BotRideStore> stores
        ) {
            intelligence = BotIntelligence.Clamp(intelligence);
            float walk = Flat(from, dest);
            // Below the intelligence floor or under 300 m, no vehicle is looked at.
            if (intelligence < MinIntelligence || walk < MinRideMetres) {
                return null;
            }

            float walkSeconds = walk / FootSpeed;
            // Repairs are only planned for long trips by smart enough bots; otherwise any vehicle
            // that isn't ready is skipped.
            bool canFix = intelligence >= RepairIntelligence && walk >= VeryFarMetres;
            float search = SearchRadius(intelligence);

            BotRideChoice? best = null;
            foreach (BotRideCandidate car in candidates) {
                float toCar = Flat(from, car.Position);
                if (toCar > search) {
                    continue;
                }

                // A car 1000 m from the destination drives 1250 road metres, about 131.6 s at 9.5
                // m/s.
                float driveSeconds = Flat(car.Position, dest) * RoadDetour / DriveSpeed;

                BotRideChoice choice;
                if (car.Ready) {
                    choice = new BotRideChoice(
                        car.Id, 0, Vector3.Zero, false,
                        Seconds: toCar / FootSpeed + BoardSeconds + driveSeconds,
                        walkSeconds
                    );
                }
                else {
                    if (!canFix || !TryFixPlan(from, car, carried, stores,
                            out int storeId, out Vector3 storePos, out float legs)) {
                        continue;
                    }

                    int canCount = 0;
                    foreach (KeyValuePair<string, int> part in car.Need) {
                        (string item, int count) = part;
                        // Only Need keys containing "fuel" count as cans, each adding CanSeconds;
                        // other parts cost time only through RepairStages.
                        canCount += item.Contains("fuel", System.StringComparison.Ordinal) ? count : 0;
                    }

                    // For example, 2 stages and 3 fuel cans give 12 + 9 = 21 s.
                    float repairSeconds =
                        car.RepairStages * StageSeconds + canCount * CanSeconds;
                    choice = new BotRideChoice(
                        car.Id, storeId, storePos, true,
                        Seconds: legs / FootSpeed + repairSeconds + BoardSeconds + driveSeconds,
                        walkSeconds
                    );
                }

                // Strict less-than keeps the first-seen vehicle when times tie.
                if (best is { } b && choice.Seconds >= b.Seconds) {
                    continue;
                }

                best = choice;
            }

            if (best is not { } pick) {
                return null;
            }

            float saved = walkSeconds - pick.Seconds;
            // Both gates must pass. A 1500 m walk takes about 326 s; at intelligence 0.6 the share
            // is 0.26, about 84.8 s, above the 40 s floor, so the ride must take at most about 241
            // s.
            if (saved < MinSavedSeconds || saved < walkSeconds * MinSavingShare(intelligence)) {
                return null;
            }

            return pick;
        }

        private static bool TryFixPlan(
            Vector3 from,
            BotRideCandidate car,
            IReadOnlyDictionary<string, int> carried,
            IReadOnlyList<BotRideStore> stores,
            out int storeId, out Vector3 storePos, out float legs
        ) {
            // These defaults mean no store stop, with the straight walk to the car as the only
            // leg.
            storeId = 0;
            storePos = Vector3.Zero;
            legs = Flat(from, car.Position);

            // If carried items already cover every need, storeId stays 0 and no store is visited.
            if (Covers(car.Need, carried, null)) {
                return true;
            }

            bool found = false;
            float best = float.MaxValue;
            foreach (BotRideStore store in stores) {
                if (!Covers(car.Need, carried, store.Items)) {
                    continue;
                }
                // The leg is bot to store, then store to car; equal detours keep the first store
                // found.
                float via = Flat(from, store.Position) + Flat(store.Position, car.Position);
                if (via >= best) {
                    continue;
                }
                best = via;
                storeId = store.Id;
                storePos = store.Position;
                found = true;
            }

            // With no covering store, legs keeps the direct distance, but returning false makes
            // Choose skip this car.
            if (found) {
                legs = best;
            }

            return found;
        }

        /// <summary>
        /// Each needed item must be met by held plus extra counts. Missing keys count as zero, a
        /// null extra adds nothing, and an empty need is always covered.
        /// </summary>
        public static bool Covers(
            IReadOnlyDictionary<string, int> need,
            IReadOnlyDictionary<string, int> have,
            IReadOnlyDictionary<string, int> extra
        ) {
            foreach (KeyValuePair<string, int> part in need) {
                (string item, int count) = part;
                int held = have.TryGetValue(item, out int h) ? h : 0;
                int more = extra != null && extra.TryGetValue(item, out int e) ? e : 0;
                if (held + more < count) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Distance on the X–Z plane only, so height differences don't change any estimate.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) {
            return new Vector2(a.X - b.X, a.Z - b.Z).Length();
        }
    }
}
