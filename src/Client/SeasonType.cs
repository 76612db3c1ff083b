/*
 * Four seasons starting at Winter, unlike Sky's Season, which starts at Spring.
 */
namespace Zalteno.Core.Client;

public enum SeasonType
{
    Winter,
    Spring,
    Summer,
    Autumn
}
