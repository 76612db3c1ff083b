/*
 * Four seasons from Spring; equal integers name different seasons in Client's SeasonType.
 */
namespace Zalteno.Core.World.Sky;

public enum Season
{
    Spring,
    Summer,
    Autumn,
    Winter,
}
