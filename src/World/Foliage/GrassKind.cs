/*
 * Names five grass kinds, numbered 0–4, with Fine as the default.
 */
namespace Zalteno.Core.World.Foliage;

public enum GrassKind
{
    Fine    = 0,
    Broad   = 1,
    Wispy   = 2,
    Reed    = 3,
    Tussock = 4,
}
