using Godot;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.World.Life;

public sealed partial class AnimalField : Node, IAnimalHabitat, ISightWorld
{
}
