using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// What a deep contract asks of the runner:
///   ClearPassage — kill the mobs of one of the monument's nests.
///   DefendSurge — stay near the monument and survive the waves for a number of seconds.
/// </summary>
public enum ContractKind { ClearPassage, DefendSurge }

/// <summary>
/// One offered contract, derived deterministically from (world seed, monument, round); its Id is its
/// stable identity.
/// </summary>
public readonly record struct DeepContract(
    long Id,
    MonolithId Node,
    int Round,
    ContractKind Kind,
    int Target,                       // ClearPassage: mobs to slay. DefendSurge: seconds to survive.
    long EdgeId,                      // ClearPassage: which nest this contract clears. 0 = none.
    System.Collections.Generic.IReadOnlyList<RootCost> Reward);
