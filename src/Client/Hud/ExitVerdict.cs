/*
 * Three verdicts, declared Safe, Caution, Danger; Safe is the default.
 */
namespace Zalteno.Core.Client.Hud;

public enum ExitVerdict
{
    Safe,
    Caution,
    Danger
}
