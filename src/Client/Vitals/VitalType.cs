/*
 * Numbers seven vitals starting from Health at 0; VitalStat gives the same names different
 * numbers.
 */
namespace Zalteno.Core.Client.Vitals;

public enum VitalType
{
    Health  = 0,
    Stamina = 1,
    Sanity  = 2,
    Comfort = 3,
    Hunger  = 4,
    Thirst  = 5,
    Air     = 6,
}
