using System.Collections.Generic;
using Zalteno.Core.Items;

namespace Zalteno.Core.Vehicles;

/// <summary>One step of rebuilding a wreck, with the ingredients it costs.</summary>
public sealed record RepairStage(
    string Id,
    string Name,
    IReadOnlyList<RecipeIngredient> Cost);
