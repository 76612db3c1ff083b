/*
 * Two callout levels, Warning and Critical; Warning is the zero value.
 */
namespace Zalteno.Core.Client.Hud;

public enum CalloutLevel
{
    Warning,
    Critical
}
