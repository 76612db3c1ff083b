/*
 * Six socket kinds; Edge is the zero default value.
 */
namespace Zalteno.Core.World.Building;

public enum SocketKind { Edge, Deck, Stack, Beside, Span, Doorstep }
