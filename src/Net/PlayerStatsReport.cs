/*
 * Immutable record bundling player and character ids and names with stats; ServerCounted defaults
 * to false when omitted.
 */
namespace Zalteno.Core.Net;

public sealed record PlayerStatsReport(
    string PlayerId,
    string PlayerName,
    string CharacterId,
    string CharacterName,
    Zalteno.Core.Stats.CharacterStats Stats,
    bool ServerCounted = false
);
