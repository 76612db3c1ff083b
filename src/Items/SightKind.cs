/*
 * Four sight kinds; Irons is the zero default value.
 */
namespace Zalteno.Core.Items;

public enum SightKind { Irons, RedDot, Holo, Scope }
