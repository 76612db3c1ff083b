namespace Zalteno.Core.World.Life;

/// <summary>
/// What the store keeps for an animal the player changed, so the change outlives the scene. Only
/// the moving fields appear here; anything else a spawn would get wrong is dropped. A value so the
/// store can compare it wholesale and skip an unchanged write.
/// </summary>
public readonly record struct AnimalOverride(
	string Species,
	Godot.Vector3 Position,
	float Yaw,
	float Health,
	AnimalState Awake = AnimalState.Idle,
	Godot.Vector3 LastKnown = default,
	float Fatigue = 0f);

/// <summary>One animal's pending wake: the state it is in and where it last knew its
/// target. Enough to put a bear that was chasing something back how it was running.</summary>
public readonly record struct SavedWake(AnimalState State, Godot.Vector3 LastKnown);

/// <summary>
/// A warden of the Burrow, found when the world goes away. The overrides file only
/// ever holds a warden a JSON save had already touched; the scripted cell is where every one the
/// player has not met yet — all of them, in the first ever burn — is actually written, out of its
/// registry row. Everything a spawn would not redo from that row is here: where it stands, where
/// its home is, how hard it was tuned, and whether a boss's phase survived the last visit. A warden
/// walks while you are not there, so its position is the thing this exists to keep.
/// </summary>
public readonly record struct ScriptedAnimal(int Packed, AnimalOverride State, Godot.Vector3 Home,
	float Toughness, WardenArchetype Archetype, int BossTier, int BossPhase);
