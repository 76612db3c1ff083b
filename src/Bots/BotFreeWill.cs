using System;
using System.Collections.Generic;

namespace Zalteno.Core.Bots;

public static class BotFreeWill
{
    /// <summary>
    /// Added only to the current action, and only if it scores above 5. A challenger must beat it
    /// by more than 14, so the ±2 jitter alone never causes a switch.
    /// </summary>
    public const float CurrentActionMomentum = 14f;
    public const float TendWoundsHealth = 0.6f;
    public const float CrowdPenalty = 0.80f;
    // crew intel — взрослый бот, слушающий соратников на своей цели, охотнее пойдёт с ними.
    public const float JoinBonus = 9f;

    public static bool IsSharedWork(BotFreeWillAction action) => action is
        BotFreeWillAction.GatherFood or BotFreeWillAction.GatherWood or BotFreeWillAction.GatherStone or
        BotFreeWillAction.HuntAnimals or BotFreeWillAction.BuildCamp or BotFreeWillAction.BuildShelter or
        BotFreeWillAction.ExploreLandmark or BotFreeWillAction.HealTeammate;

    /// <summary>Target-missions where more bots help (no crowding penalty) — joining is
    /// the whole point of having the intel.</summary>
    public static bool IsJoinableMission(BotFreeWillAction action) => action is
        BotFreeWillAction.HuntZombies or BotFreeWillAction.DefendCamp or BotFreeWillAction.HuntEnemyTeam;

    /// <summary>How much a bot listens to other bots' in-game callouts. Ушастый — ведомый,
    /// дурак — всех игнорит на корню.</summary>
    public static float Listening(float intelligence) => Math.Clamp((BotIntelligence.Clamp(intelligence) - 0.2f) / 0.4f, 0f, 1f);

    /// <summary>Speech bubble that belongs to an action — so a bot says aloud what it decided to do.</summary>
    public static BotBubbleKind CalloutFor(BotFreeWillAction action) => action switch
    {
        BotFreeWillAction.GatherWood => BotBubbleKind.Wood,
        BotFreeWillAction.GatherStone => BotBubbleKind.Stone,
        BotFreeWillAction.GatherFood => BotBubbleKind.Forage,
        BotFreeWillAction.HuntAnimals => BotBubbleKind.Hunt,
        BotFreeWillAction.BuildCamp or BotFreeWillAction.BuildShelter or BotFreeWillAction.CraftGear => BotBubbleKind.Build,
        BotFreeWillAction.HuntZombies or BotFreeWillAction.HuntEnemyTeam => BotBubbleKind.Attack,
        BotFreeWillAction.DefendCamp => BotBubbleKind.Defense,
        BotFreeWillAction.TendWounds => BotBubbleKind.Hurt,
        BotFreeWillAction.ExploreLandmark => BotBubbleKind.Follow,
        _ => BotBubbleKind.None,
    };

    /// <summary>
    /// Ситуационная оценка всех миссий. Числа в одной шкале (0…100):
    /// срочная нужда (раненый рядом, не хватает ресурса, ночь) выигрывает у долгой задачи
    /// (рейд на чужую команду). Профиль масштабирует оценки своими весами.
    /// </summary>
    public static Dictionary<BotFreeWillAction, float> ScoreAll(BotProfile profile, BotFreeWillContext ctx, BotFreeWillAction currentAction = BotFreeWillAction.None)
    {
        var scores = new Dictionary<BotFreeWillAction, float>(12);

        // Лечить напарника — только с аптечкой и когда раненый близко; чем ближе, тем срочнее.
        float healScore = 0f;
        if (ctx.HasWoundedTeammate && ctx.MedicalCount > 0 && ctx.WoundedTeammateDist < 65f)
        {
            // Heal is possible only within 65 units, and urgency is floored at 0.25. At distance 0
            // the score is 90 × SupportWeight; at 60 it is 66 × SupportWeight.
            float urgency = Math.Clamp(1f - ctx.WoundedTeammateDist / 75f, 0.25f, 1f);
            healScore = (58f + urgency * 32f) * profile.SupportWeight;
        }
        scores[BotFreeWillAction.HealTeammate] = healScore;

        // Сумка заполнена на 72% и больше — полезнее сдать добычу и тянуть ещё, чем бегать с полной.
        float dropoff = ctx.PackFillFraction >= 0.72f ? 55f + (ctx.PackFillFraction - 0.72f) * 140f : 0f;
        scores[BotFreeWillAction.DropoffHaul] = dropoff;

        // A lower Hunger value means hungrier. Hunger of 65 or more gives 0, and 0 gives 1.
        float hunger = Math.Clamp((65f - ctx.Hunger) / 65f, 0f, 1f);
        float foodUrgency = ctx.FoodCount == 0 ? 28f : ctx.FoodCount < 3 ? 12f : 0f;
        // GatherWeight is floored at 0.6, so even a bot with a low weight still forages when
        // starving.
        scores[BotFreeWillAction.GatherFood] = (hunger * 58f + foodUrgency) * Math.Max(0.6f, profile.GatherWeight);

        // At 0 wood the need is 34, and at 15 it drops to 13. From 16 wood it is a flat 6; stone
        // works the same way, flat 4 from 10.
        float woodNeed = ctx.WoodCount < 16 ? 34f - ctx.WoodCount * 1.4f : 6f;
        float stoneNeed = ctx.StoneCount < 10 ? 28f - ctx.StoneCount * 1.8f : 4f;
        scores[BotFreeWillAction.GatherWood] = Math.Max(0f, woodNeed) * profile.GatherWeight;
        scores[BotFreeWillAction.GatherStone] = Math.Max(0f, stoneNeed) * profile.GatherWeight;

        float animalNear = ctx.NearestAnimalDist < 120f ? 22f : 10f;
        float huntScore = (18f + animalNear + hunger * 25f + (ctx.HasFirearm ? 10f : 0f)) * profile.HuntAnimalsWeight;
        scores[BotFreeWillAction.HuntAnimals] = ctx.IsNight ? huntScore * 0.45f : huntScore;

        float zombieScore = 0f;
        if (ctx.NearestZombieDist < 90f) zombieScore = 42f;
        else if (ctx.IsNight) zombieScore = 28f;
        else zombieScore = 8f;
        scores[BotFreeWillAction.HuntZombies] = zombieScore * profile.HuntZombiesWeight;

        float defend = 10f;
        if (ctx.IsNight) defend += 34f;
        if (ctx.NearestZombieDist < 55f) defend += 22f;
        if (ctx.IsPvP && ctx.NearestEnemyDist < 65f) defend += 26f;
        if (ctx.DistFromOwnCamp > 140f && ctx.IsNight) defend += 12f;
        // The raw defend score reaches at most 104 at night, far from camp, with zombies and
        // enemies close. The weight is floored at 0.7.
        scores[BotFreeWillAction.DefendCamp] = defend * Math.Max(0.7f, (profile.PvpWeight + profile.HuntZombiesWeight) * 0.5f);

        float enemyTeamScore = 0f;
        if (ctx.IsPvP && ctx.ActiveTeams >= 2)
        {
            float distBonus = ctx.NearestEnemyDist < 140f ? 30f : 12f;
            float armed = ctx.HasFirearm ? 1.2f : 0.75f;
            enemyTeamScore = (22f + distBonus) * armed * profile.PvpWeight;
        }
        scores[BotFreeWillAction.HuntEnemyTeam] = enemyTeamScore;

        float buildCamp = !ctx.HasNearbyCampfire && ctx.WoodCount >= 7 && ctx.StoneCount >= 8 ? 36f * profile.BuildWeight : 0f;
        float buildShelter = !ctx.HasNearbyShelter && ctx.WoodCount >= 12 ? 42f * profile.BuildWeight : 0f;
        scores[BotFreeWillAction.BuildCamp] = buildCamp;
        scores[BotFreeWillAction.BuildShelter] = buildShelter;

        // Разведка: днём охотнее, чем ночью; здоровый идёт охотно, потрёпанный — неохотно.
        float explore = (ctx.IsNight ? 10f : 26f) * profile.ExploreWeight * (ctx.HealthFraction >= 0.7f ? 1.15f : 0.5f);
        scores[BotFreeWillAction.ExploreLandmark] = explore;

        // лечиться — читать себя: кровит ИЛИ оскудел здоровьем. Только если аптечек нет.
        // ум 0.6 — бот замечает что плох, 0.3 — забивает, не сдаёт.
        var ui = Math.Clamp((BotIntelligence.Clamp(ctx.Intelligence) - 0.3f) / 0.3f, 0f, 1f);
        float tendWounds = 0f;
        // Self-tending applies only without medkits. Intelligence maps 0.3 to no effect and 0.6 to
        // full effect.
        if (ui > 0f && ctx.MedicalCount == 0 && (ctx.HealthFraction < TendWoundsHealth || ctx.Bleeding))
        {
            // At health 0.3 the hurt factor is 0.5, giving 67. Bleeding adds 24, for 91, before
            // scaling by intelligence.
            var hurt = Math.Clamp((TendWoundsHealth - ctx.HealthFraction) / TendWoundsHealth, 0f, 1f);
            tendWounds = (44f + hurt * 46f + (ctx.Bleeding ? 24f : 0f)) * ui;
        }
        scores[BotFreeWillAction.TendWounds] = tendWounds;

        // доделать вещь сейчас — улучшить снаряжение из того что уже в руках.
        // Умный бот улучшает охотнее; когда зомби рядом — не лезет, ночью — реже.
        float craftGear = 0f;
        // Uses the same 55-unit zombie threshold that adds the defend bonus.
        if (ctx.CanImproveGear && ctx.NearestZombieDist >= 55f)
        {
            craftGear = (30f + 32f * BotIntelligence.Clamp(ctx.Intelligence)) * Math.Max(0.7f, profile.GatherWeight);
            craftGear *= ctx.IsNight ? 0.7f : 1f;
        }
        scores[BotFreeWillAction.CraftGear] = craftGear;

        // crew intel — карта «кто на чём» у bots на слухе → общую работу не дублируем,
        // к миссиям соратников пристраиваемся.
        if (ctx.MatesOnWork != null && ctx.MatesOnWork.Count > 0 && ctx.Listening > 0f)
        {
            // Shared work is divided by 1 + 0.8·Listening·count. With full listening and two
            // mates, 60 becomes 60/2.6 ≈ 23. Joinable missions instead gain up to 9·Listening for
            // each mate, counting at most three mates, so at most +27.
            foreach (var (mateAction, count) in ctx.MatesOnWork)
            {
                if (count <= 0) continue;
                // Scores of 5 or less are left alone, so teammate reports can only adjust a job
                // the bot already has some reason to take.
                if (!scores.TryGetValue(mateAction, out var s) || s <= 5f) continue;
                if (IsSharedWork(mateAction))
                    scores[mateAction] = s / (1f + CrowdPenalty * ctx.Listening * count);
                else if (IsJoinableMission(mateAction))
                    scores[mateAction] = s + JoinBonus * ctx.Listening * Math.Min(count, 3);
            }
        }

        // Брошенное дело не берём снова.
        if (ctx.GaveUpOn != BotFreeWillAction.None)
            scores[ctx.GaveUpOn] = 0f;

        // Hysteresis: continuing the current sensible job wins a tick-borderline rematch against
        // a challenger (no flicker between ties; big urgency swings still flip).
        if (currentAction != BotFreeWillAction.None && scores.TryGetValue(currentAction, out var cur) && cur > 5f)
            scores[currentAction] = cur + CurrentActionMomentum;

        return scores;
    }

    public static BotFreeWillAction PickBestAction(BotProfile profile, BotFreeWillContext ctx, BotFreeWillAction currentAction = BotFreeWillAction.None, int jitterSeed = 0)
    {
        var scores = ScoreAll(profile, ctx, currentAction);
        // This default is returned when every score is 0.01 or less.
        BotFreeWillAction best = BotFreeWillAction.ExploreLandmark;
        float bestScore = -1f;
        foreach (var (action, rawScore) in scores)
        {
            if (rawScore <= 0.01f) continue;
            // Jitter stays within ±2, and a seed of 0 turns it off. For example, seed 1 with an
            // action value of 0 gives 31 & 0xFF = 31, and (31/255 − 0.5)·4 ≈ −1.51.
            float jitter = jitterSeed != 0 ? (((jitterSeed * 31 + (int)action * 17) & 0xFF) / 255f - 0.5f) * 4f : 0f;
            float s = rawScore + jitter;
            // A strict comparison means ties keep whichever action was enumerated first.
            if (s > bestScore)
            {
                bestScore = s;
                best = action;
            }
        }
        return best;
    }
}
