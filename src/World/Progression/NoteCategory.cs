/*
 * Four note categories; Protocol holds the zero default value.
 */
namespace Zalteno.Core.World.Progression;

public enum NoteCategory { Protocol, Survival, FieldNote, Anomaly, }
