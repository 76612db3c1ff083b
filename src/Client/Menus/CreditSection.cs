using System;
using System.Collections.Generic;

namespace Zalteno.Core.Client.Menus;

/// <summary>One page of the credits: its title and summary, the credits it lists, any paragraphs
/// of text, and the attribution files under Assets that it sums up.</summary>
public sealed record CreditSection
{
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<CreditEntry> Entries { get; init; } = Array.Empty<CreditEntry>();
    public IReadOnlyList<string> Paragraphs { get; init; } = Array.Empty<string>();
    /// <summary>Project-relative paths of the attribution files this page sums up.</summary>
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
}

/// <summary>One credit: what was used, who made it, and under which licence, with a link.</summary>
public sealed record CreditEntry
{
    public string What { get; init; } = string.Empty;
    public string Who { get; init; } = string.Empty;
    public string Licence { get; init; } = string.Empty;
    public string Link { get; init; } = string.Empty;
}
