using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Zalteno.Core.Client.Menus;

/// <summary>The credits, as data: what the credits screen reads from res://Data/Credits.json, so that the attribution
/// the project owes for its open-source parts can be read, and corrected, without touching code.</summary>
public sealed record CreditsBook
{
    public const string Path = "res://Data/Credits.json";

    /// <summary>
    /// Camel case maps JSON keys like "sections" onto these properties, and comments in the file
    /// are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// A file without a sections key gives zero sections, not null.
    /// </summary>
    public IReadOnlyList<CreditSection> Sections { get; init; } = Array.Empty<CreditSection>();

    /// <summary>The file, read; an empty book if it is missing or unreadable, with the reason in the console.</summary>
    public static CreditsBook Load()
    {
        try { return Parse(Godot.FileAccess.GetFileAsString(Path)); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            Godot.GD.PushWarning($"[credits] {Path} unreadable: {e.Message}");
            return new CreditsBook();
        }
    }

    public static CreditsBook Parse(string json) =>
        JsonSerializer.Deserialize<CreditsBook>(json, Options) ?? throw new InvalidOperationException("empty credits file");
}
