/*
 * Three hit zones stored as a byte; Body is zero.
 */
namespace Zalteno.Core.Combat;

public enum HitZone : byte
{
    Body,
    Head,
    Limb,
}
