using System.Text.Json;
using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One kind of thing a kill can give: enough of one, for <see cref="AnimalSpecies.RollDrops"/> to
/// turn into however much of it is falling out.
/// </summary>
public readonly record struct AnimalDrop(string ItemId, int Min, int Max);
