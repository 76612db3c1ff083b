using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// One Zalteno fragment.
/// </summary>
public sealed record JournalNote
{
    /// <summary>
    /// Id is the lookup key in JournalCatalog. Matching ignores case, so ids must differ by more
    /// than letter case.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required NoteCategory Category { get; init; }
    public required string Quote { get; init; }
    public required string Content { get; init; }

    public required string LocationHint { get; init; }

    /// <summary>
    /// The kind of landmark the note points the player towards. Several notes
    /// share a preference.
    /// </summary>
    public required LandmarkKind LandmarkPreference { get; init; }
}
