using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Server;

/// <summary>
/// Tab-completion for the console input, run through <see cref="ConsoleCommands.GetCompletions"/>.
/// A single match is filled in; several fill in their common prefix first and then cycle in
/// place, forward or backward, with the candidates listed.
/// </summary>
public sealed class TabCompleter
{
    private ConsoleCommands _commands;

    private IReadOnlyList<string>? _cycle;
    private int _index;
    private string _anchorText;
    private string _queryText;

    public TabCompleter(ConsoleCommands commands)
    {
        _commands = commands;
        _anchorText = string.Empty;
        _queryText = string.Empty;
    }

    /// <summary>True for a field that completes only lines starting with '/'.</summary>
    public bool RequireSlash { get; init; }

    /// <summary>Forgets any cycle in progress.</summary>
    public void Reset()
    {
        _cycle = null;
        _index = 0;
        _anchorText = string.Empty;
        _queryText = string.Empty;
    }

    /// <summary>Completes the text in <paramref name="input"/>; <paramref name="reverse"/> cycles backward.</summary>
    public void HandleTab(LineEdit input, Action<string> showSuggestions, bool reverse = false)
    {
        var text = input.Text;
        if (RequireSlash && !text.StartsWith('/'))
        {
            Reset();
            return;
        }

        // Cycling goes on only while the text is exactly what was last filled in; any edit starts
        // a fresh completion.
        if (_cycle is { Count: > 1 } && text == _anchorText)
        {
            _index = Wrap(_index + (reverse ? -1 : 1), _cycle.Count);
            ApplyCandidate(input, _cycle[_index], showSuggestions);
            return;
        }

        var candidates = _commands.GetCompletions(text);
        if (candidates.Count == 0)
        {
            Reset();
            return;
        }

        if (candidates.Count == 1)
        {
            var only = candidates[0];
            SetText(input, only.EndsWith(' ') ? only : only + " ");
            Reset();
            return;
        }

        var prefix = ConsoleCommands.LongestCommonPrefix(candidates);
        if (prefix.Length > text.Length)
        {
            SetText(input, prefix);
            _cycle = candidates;
            // Keeps the typed text so the strip is always formatted against it, not the filled-in
            // candidate.
            _queryText = text;
            _anchorText = prefix;
            // Parked one step outside the range so the next Tab lands on an end. With 3
            // candidates, forward -1 becomes 0 and reverse 3 becomes 2.
            _index = reverse ? candidates.Count : -1;
            Echo(showSuggestions, ConsoleCommands.FormatCandidateStrip(candidates, text, -1));
            return;
        }

        _cycle = candidates;
        _queryText = text;
        _index = reverse ? candidates.Count - 1 : 0;
        ApplyCandidate(input, candidates[_index], showSuggestions);
    }

    private void ApplyCandidate(LineEdit input, string candidate, Action<string> showSuggestions)
    {
        SetText(input, candidate.EndsWith(' ') ? candidate : candidate + " ");
        // Taken after SetText so the appended space is part of what the next Tab compares against.
        _anchorText = input.Text;
        if (_cycle is { Count: > 1 })
        {
            Echo(showSuggestions, ConsoleCommands.FormatCandidateStrip(_cycle, _queryText, _index));
        }
    }

    private static void Echo(Action<string> sink, string line)
    {
        if (!string.IsNullOrEmpty(line))
        {
            sink(line);
        }
    }

    private static void SetText(LineEdit input, string text)
    {
        input.Text = text;
        // Puts the caret at the end so typing continues after the completion.
        input.CaretColumn = text.Length;
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so -1 % 3 is -1; adding count first gives 2.
    /// </summary>
    private static int Wrap(int value, int count) => (value % count + count) % count;
}
