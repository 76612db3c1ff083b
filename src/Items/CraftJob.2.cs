namespace Zalteno.Core.Items;

/// <summary>
/// A craft in progress: the recipe and how much of its duration is left.
/// Pure data — no Node, no scene tree — so the same type serves the local
/// queue UI and, later, the authoritative queue on the server.
/// </summary>
public sealed class CraftJob
{
    required public string RecipeId { get; init; }

    /// <summary>Authoritative duration in seconds.</summary>
    required public float TotalSeconds { get; init; }

    public float Remaining { get; set; }

    /// <summary>True while starved of materials.</summary>
    public bool Stalled { get; set; }

    /// <summary>
    /// Looks the recipe up on every access rather than caching it.
    /// </summary>
    public RecipeDefinition Recipe => RecipeDatabase.Get(RecipeId);

    /// <summary>
    /// Falls back to the raw id when the lookup returns null.
    /// </summary>
    public string DisplayName => Recipe?.DisplayName ?? RecipeId;

    /// <summary>
    /// A zero or negative duration reads as complete; e.g. 10 s total with 2.5 s left gives 0.75,
    /// and a Remaining outside 0..TotalSeconds is clamped.
    /// </summary>
    public float Progress =>
        TotalSeconds <= 0.0f ? 1.0f : Godot.Mathf.Clamp(1.0f - Remaining / TotalSeconds, 0.0f, 1.0f);
}
