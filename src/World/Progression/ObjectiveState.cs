/*
 * Three objective states, declared Locked, InProgress, Completed; Locked is default.
 */
namespace Zalteno.Core.World.Progression;

public enum ObjectiveState { Locked, InProgress, Completed, }
