using System.Collections.Generic;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// One page of help. Carries the plain elements the screen is built from; it
/// knows nothing about Godot, so the content can be counted and tested.
/// </summary>
public sealed record HelpTopic(string Title, string Summary, IReadOnlyList<HelpBlock> Blocks);
