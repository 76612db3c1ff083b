using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

namespace Zalteno.Core.Bots {
    // ==================================================================
    // BotReflexes
    // ==================================================================
    // BEFORE THE PUSH FIGHT THE BODY. Bleeding, pain, empty stomach.  what
    // you can't do if you can't see it coming but your body can. A bot at
    // 7% hp with the push queued dies here because survival simulated hp
    // DRAINING but nobody cared enough to spend a bandage. a 4-bandage kit
    // sitting in the inventory doing nothing while a body bleeds out in
    // five-minute increments.

    public static class BotReflexes {

        // the stats reused to measure "is it bad enough to use one".
        // mirrored, named, greppable.
        public const float HealHealthFraction = 0.65f;
        public const float EatHungerThreshold = 35f;
        public const float DrinkThirstThreshold = 35f;
        public const float CalmSanityThreshold = 40f;
        public const float ReliefPainThreshold = 40f;
        // one use per this long so bleeding and hp have time to feed back
        // into the TAKE EFFECT decision before the bot pops something else
        // when one kind of relief would clear the urge to eat/drink/calm.
        public const float UseCooldownSeconds = 4f;
        /// <summary>
        /// Uses at most one item per call, trying medical first, then food or drink, then sanity.
        /// If the bag holds nothing suitable for a need, the call falls through to the next need.
        /// Returns the used item's Id, or null when the bot is dead or nothing was used.
        /// </summary>
        public static string TrySurvive(PlayerVitals vitals, Inventory bag) {
            if (vitals.IsDead) {
                return null;
            }
            // Medical need means bleeding above 0.5, health under 65% of max (under 65 at a max of
            // 100), or pain above 40.
            bool needMedical = vitals.CurrentBleeding > 0.5f
                || vitals.CurrentHealth < vitals.MaxHealth * HealHealthFraction
                || vitals.CurrentPain > ReliefPainThreshold;
            bool needFood = vitals.CurrentHunger < EatHungerThreshold;
            bool needDrink = vitals.CurrentThirst < DrinkThirstThreshold;
            bool needCalm = vitals.CurrentSanity < CalmSanityThreshold;
            if (needMedical) {
                int medIndex = FindBestConsumable(bag, vitals,
                    needMedical: true, needFood: false, needDrink: false);
                if (medIndex >= 0) {
                    return ConsumeSlot(bag, vitals, medIndex);
                }
            }
            if (needFood || needDrink) {
                // Food and drink are scored in one pass, so an item that meets both needs adds
                // both amounts: hunger 30 plus thirst 10 scores 40.
                int edIndex = FindBestConsumable(bag, vitals,
                    needMedical: false, needFood, needDrink);
                if (edIndex >= 0) {
                    return ConsumeSlot(bag, vitals, edIndex);
                }
            }
            if (needCalm) {
                int calmIndex = FindBestConsumable(bag, vitals,
                    needMedical: false, needFood: false, needDrink: false, needSanity: true);
                if (calmIndex >= 0) {
                    return ConsumeSlot(bag, vitals, calmIndex);
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the slot with the highest positive score, or -1 when nothing scores above zero.
        /// On a tie the lowest slot wins, because only a strictly higher score replaces the current
        /// best.
        /// </summary>
        public static int FindBestConsumable(Inventory bag, PlayerVitals vitals,
                bool needMedical, bool needFood, bool needDrink, bool needSanity = false) {
            int bestIndex = -1;
            float bestScore = 0f;
            for (int i = 0; i < bag.Size; i++) {
                ItemStack stack = bag[i];
                if (stack == null || stack.IsEmpty) {
                    continue;
                }

                ItemDefinition def = stack.Definition;
                if (!def.IsConsumable) {
                    continue;
                }

                // what does it DO. an item with no effects at all shouldn't
                // be in the consumable pile but cans happen. it never scores.
                float hpRestore = 0f, hungerRestore = 0f, thirstRestore = 0f;
                float bleedRestore = 0f, painRelief = 0f, sanityGain = 0f;
                foreach (ItemEffect e in def.Effects) {
                    switch (e.Stat) {
                        case VitalStat.Health: hpRestore += e.Amount; break;
                        case VitalStat.Hunger: hungerRestore += e.Amount; break;
                        case VitalStat.Thirst: thirstRestore += e.Amount; break;
                        case VitalStat.Bleeding: bleedRestore += e.Amount; break;
                        case VitalStat.Pain: painRelief += e.Amount; break;
                        case VitalStat.Sanity: sanityGain += e.Amount; break;
                    }
                }
                // Never chosen if it lowers health at all or lowers sanity by more than 10,
                // whatever else it does.
                bool actuallyHurts = hpRestore < 0f || sanityGain < -10f;
                if (actuallyHurts) {
                    continue;
                }

                // can actually TAKE it. no point picking something
                // PlayerVitals.CanConsume would just REJECT.
                if (vitals != null && !vitals.CanConsume(def)) {
                    continue;
                }

                float score = 0f;
                if (needMedical) {
                    // Bleeding and pain only count when the effect amount is negative. Either that
                    // or one of these Ids earns the flat 60, so a bandage with Health 15 and
                    // Bleeding -5 scores 75.
                    if (bleedRestore < 0f
                        || def.Id == "bandage" || def.Id == "herbal_poultice"
                        || def.Id == "healing_salve") {
                        score += 60f; // WHOLE point of these, is to stop a bleed or heal
                    }
                    if (hpRestore > 0f) {
                        score += hpRestore;
                    }
                    if (painRelief < 0f) {
                        score += 20f; // pain is drained by that and it's never bad to have
                    }
                }
                if (needFood && hungerRestore > 0f) {
                    score += hungerRestore;
                }
                if (needDrink && thirstRestore > 0f) {
                    score += thirstRestore;
                }
                if (needSanity && sanityGain > 0f) {
                    // pills/chocolate actually RAISE this, twice the weight:
                    // a calm is its whole purpose
                    score += sanityGain * 2f;
                }

                if (score > bestScore) {
                    bestScore = score;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }
        private static string ConsumeSlot(Inventory bag, PlayerVitals vitals, int slot) {
            ItemStack stack = bag[slot];
            if (stack == null || stack.IsEmpty) {
                return null;
            }
            ItemDefinition def = stack.Definition;
            // Rechecked here, so nothing is consumed or removed from the bag if the vitals reject
            // it.
            if (!vitals.CanConsume(def)) {
                return null;
            }
            vitals.Consume(def);
            // The count only drops after Consume. An emptied slot is set to null so later scans
            // skip it.
            stack.Count--;
            if (stack.Count <= 0) {
                bag[slot] = null;
            }
            bag.NotifyChanged();
            return def.Id;
        }
    }
}
