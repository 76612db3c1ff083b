/*
 * Holds the tuning values for a Deep Contract offer and checks them. Default builds an instance
 * with filled reward lists, while a plain new instance keeps empty reward lists and so fails
 * Validate until rewards are given. Validate collects every broken rule as a message rather than
 * stopping at the first one, and returns an empty list when all values pass.
 */
using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Roots;

// Tuning for the one immediate run mode. A Deep Contract is the in-place "a problem
// appears nearby" offer: ~50% clear a dormant fracture / ~50% contain its surge,
// and it expires if ignored.
public sealed class DeepContractData
{
    /// <summary>
    /// A new object is built on each access, so callers never share one instance.
    /// </summary>
    public static DeepContractData Default => new()
    {
        // ~30 min of play.
        ExpiresAfterSeconds = 1800,
        ClearWeight = 1,
        SurgeWeight = 1,
        MaxRoundScale = 10,
        MaxMobs = 16,
        SurgeSecondsBase = 60,
        SurgeSecondsPerRound = 15,
        ClearRewards =
        [
            new RootCost("resonance_cell", 1),
            new RootCost("copper_ingot", 2),
            new RootCost("bandage", 2),
        ],
        SurgeRewards =
        [
            new RootCost("resonance_cell", 2),
            new RootCost("iron_ingot", 2),
            new RootCost("bandage", 4),
        ],
    };

    public int ExpiresAfterSeconds { get; init; } = 1800;

    // clear vs contain-surge weights; equal -> ~50/50 per offer
    public int ClearWeight { get; init; } = 1;

    /// <summary>
    /// Either weight may be zero as long as the sum stays above zero, so SurgeWeight 0 with
    /// ClearWeight 1 passes Validate.
    /// </summary>
    public int SurgeWeight { get; init; } = 1;

    public int MaxRoundScale { get; init; } = 10;

    public int MaxMobs { get; init; } = 16;

    // surge base seconds must stay in the 60..300 band
    public int SurgeSecondsBase { get; init; } = 60;

    public int SurgeSecondsPerRound { get; init; } = 15;

    public IReadOnlyList<RootCost> ClearRewards { get; init; } = Array.Empty<RootCost>();

    public IReadOnlyList<RootCost> SurgeRewards { get; init; } = Array.Empty<RootCost>();

    public List<string> Validate()
    {
        var issues = new List<string>();
        if (ExpiresAfterSeconds <= 0) issues.Add("expires_after_seconds must be positive");
        // Both weights at zero fail because 0 + 0 is not above zero.
        if (ClearWeight < 0 || SurgeWeight < 0 || ClearWeight + SurgeWeight <= 0)
            issues.Add("weights must be non-negative and sum to > 0");
        if (MaxRoundScale < 0) issues.Add("max_round_scale must be non-negative");
        if (MaxMobs < 3) issues.Add("max_mobs must be >= 3");
        // Both bounds are inclusive, so 60 and 300 pass while 59 and 301 fail.
        if (SurgeSecondsBase < 60 || SurgeSecondsBase > 300) issues.Add("surge_seconds_base must be in 60..300");
        if (ClearRewards.Count == 0) issues.Add("clear_passage rewards must not be empty");
        if (SurgeRewards.Count == 0) issues.Add("defend_surge rewards must not be empty");
        // Each bad entry adds its own message, so two blank item ids give two issues on top of any
        // count errors.
        foreach (var reward in ClearRewards)
            if (string.IsNullOrWhiteSpace(reward.ItemId) || reward.Count <= 0)
                issues.Add($"invalid clear reward: item '{reward.ItemId}', count {reward.Count}");
        foreach (var reward in SurgeRewards)
            if (string.IsNullOrWhiteSpace(reward.ItemId) || reward.Count <= 0)
                issues.Add($"invalid surge reward: item '{reward.ItemId}', count {reward.Count}");
        return issues;
    }
}
