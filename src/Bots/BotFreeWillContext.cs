/*
 * Immutable snapshot of one bot's situation that BotFreeWill.ScoreAll reads to score every action;
 * as a readonly record struct it compares by value.
 */
using System.Collections.Generic;

namespace Zalteno.Core.Bots;

/// <summary>
/// The optional trailing fields switch features off by default: null MatesOnWork or zero Listening
/// skips crew adjustments, GaveUpOn None zeroes nothing, and CanImproveGear false leaves CraftGear
/// at 0.
/// </summary>
public readonly record struct BotFreeWillContext(
    float HealthFraction,
    float Hunger,
    float Thirst,
    float PackFillFraction,
    int FoodCount,
    int WoodCount,
    int StoneCount,
    int MedicalCount,
    bool HasFirearm,
    bool IsNight,
    bool IsPvP,
    int ActiveTeams,
    float NearestEnemyDist,
    float NearestZombieDist,
    float NearestAnimalDist,
    bool HasNearbyCampfire,
    bool HasNearbyShelter,
    bool HasWoundedTeammate,
    float WoundedTeammateDist,
    float DistFromOwnCamp,
    IReadOnlyDictionary<BotFreeWillAction, int>? MatesOnWork = null,
    float Listening = 0f,
    float Intelligence = 0.5f,
    bool Bleeding = false,
    BotFreeWillAction GaveUpOn = BotFreeWillAction.None,
    bool CanImproveGear = false);
