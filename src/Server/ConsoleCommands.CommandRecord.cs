using System;
using System.Collections.Generic;

namespace Zalteno.Core.Server;

public sealed partial class ConsoleCommands
{
}

/// <summary>One console verb: its name, usage line and summary, what it runs, and how its arguments complete.</summary>
public sealed record ConsoleCommand(
    string Name,
    string Usage,
    string Summary,
    Func<string[], string> Run,
    Func<string[], int, string, IEnumerable<string>>? CompleteArg = null,
    string Category = "General",
    string[]? Aliases = null,
    bool ConsoleOnly = false);
