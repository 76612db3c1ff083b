/*
 * Holds a console command's help text, category and aliases with delegates that run it or complete
 * its arguments.
 */
using System;
using System.Collections.Generic;

namespace Zalteno.Core.Server;

public sealed record ConsoleCommand(
    string Name,
    string Usage,
    string Summary,
    Func<string[], string> Run,
    Func<string[], int, string, IEnumerable<string>> CompleteArg = null,
    string Category = "General",
    string[] Aliases = null);
