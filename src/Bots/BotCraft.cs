using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Bots;

/// <summary>
/// Next actionable crafting step. <see cref="Nothing"/> = no progress possible (stall).
/// </summary>
public readonly record struct BotCraftStep(
    BotCraftStepKind Kind,
    string Item,
    int Count,
    string Goal,
    int StoreId = 0,
    Godot.Vector3 StorePosition = default,
    IReadOnlyDictionary<string, int>? Fetch = null)
{
    /// <summary>
    /// Only Kind decides this, so Nothing is false regardless of its other fields.
    /// </summary>
    public bool IsSomething => Kind != BotCraftStepKind.None;

    /// <summary>Kind+item+goal signature.</summary>
    public string Signature => $"{Kind}:{Item}>{Goal}";

    /// <summary>
    /// Shared stall value. StoreId, StorePosition and Fetch keep their defaults.
    /// </summary>
    public static readonly BotCraftStep Nothing = new(BotCraftStepKind.None, string.Empty, 0, string.Empty);
}

/// <summary>
/// Live picture for step selection: intelligence, carried items, stores, stations,
/// shunned entries and whether the bot can hunt.
/// </summary>
public sealed record BotCraftSituation(
    float Intelligence,
    IReadOnlyDictionary<string, int> Carried,
    IReadOnlyList<BotRideStore> Stores,
    IReadOnlyCollection<string> Stations,
    IReadOnlyCollection<string>? Shunned = null,
    bool CanHunt = false);
