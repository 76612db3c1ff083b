/*
 * Pairs a season and seasonal event with their display name, tagline and glyph.
 */
namespace Zalteno.Core.Client;

public readonly record struct SeasonalInfo(
    SeasonType Season,
    SeasonalEventType Event,
    string DisplayName,
    string StatusTagline,
    string Glyph);
