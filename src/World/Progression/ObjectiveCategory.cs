/*
 * Six objective categories; Survival is the zero default value.
 */
namespace Zalteno.Core.World.Progression;

public enum ObjectiveCategory { Survival, Gathering, Crafting, Defense, Exploration, Engineering }
