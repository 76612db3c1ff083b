using Zalteno.Core.Stats;

namespace Zalteno.Core.Net;

/// <summary>One remote player's character sheet, as shown on this client.</summary>
public sealed record PlayerStatsReport(
    string PlayerId,
    string PlayerName,
    string CharacterId,
    string CharacterName,
    CharacterStats Stats);
