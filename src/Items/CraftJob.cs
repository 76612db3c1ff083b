using System;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// An in-progress timed craft: the recipe, its total time, the seconds remaining,
/// and whether it is stalled (paused, keeping progress).
/// </summary>
public sealed class CraftJob
{
    public required string RecipeId { get; init; }
    public required float TotalSeconds { get; init; }
    public float Remaining { get; set; }
    public bool Stalled { get; set; }

    /// <summary>
    /// Looked up on each access. An unknown id yields null, and DisplayName then shows the raw id.
    /// </summary>
    public RecipeDefinition? Recipe => RecipeDatabase.Get(RecipeId);
    public string DisplayName => Recipe?.DisplayName ?? RecipeId;

    /// <summary>0.0-1.0 completion fraction.</summary>
    public float Progress
    {
        get
        {
            // A zero or negative total counts as done and avoids dividing by zero.
            if (TotalSeconds <= 0f) return 1f;
            // Total 10 and remaining 2.5 give 0.75. Remaining below 0 or above the total is
            // clamped.
            return Mathf.Clamp(1f - Remaining / TotalSeconds, 0f, 1f);
        }
    }
}
