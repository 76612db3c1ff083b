using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Server;

/// <summary>
/// Tab completion for the server console line.
///
/// A Tab with several candidates first completes their shared prefix
/// and shows the candidate strip. When that prefix is already typed,
/// it selects the first candidate instead. Further Tabs, or Shift+Tab,
/// then cycle through the candidates and wrap around at either end.
/// A lone candidate is completed with a trailing space.
/// </summary>
public sealed class TabCompleter
{
	private readonly ConsoleCommands _commands;

	private IReadOnlyList<string> _cycle;
	private int _index;

	private string _anchorText = string.Empty;
	private string _queryText = string.Empty;

	public TabCompleter(ConsoleCommands commands)
	{
		_commands = commands;
	}

	public void Reset()
	{
		_cycle = null;
		_index = 0;
		_anchorText = string.Empty;
		_queryText = string.Empty;
	}

	/// <summary>
	/// Handles one Tab press. When the line still shows the last
	/// completion, the press steps through the current candidates:
	/// forward for Tab, backward when <paramref name="reverse"/> is set.
	/// Otherwise it computes the completions for the typed text afresh.
	/// </summary>
	public void HandleTab(LineEdit input, Action<string> showSuggestions, bool reverse = false)
	{
		string text = input.Text;

		// Cycling only continues while the line still equals the text the last Tab wrote; any edit
		// in between falls through and recomputes candidates from the new text.
		if (_cycle is { Count: > 1 } && text == _anchorText)
		{
			_index = Wrap(_index + (reverse ? -1 : 1), _cycle.Count);
			ApplyCandidate(input, _cycle[_index], showSuggestions);
			return;
		}

		IReadOnlyList<string> candidates = _commands.GetCompletions(text);

		if (candidates.Count == 0)
		{
			Reset();
			return;
		}
		if (candidates.Count == 1)
		{
			// A lone candidate completes the word with a trailing space
			// and ends any cycle.
			string only = candidates[0];
			SetText(input, only.EndsWith(' ') ? only : only + " ");
			Reset();
			return;
		}

		string common = ConsoleCommands.LongestCommonPrefix(candidates);
		if (common.Length > text.Length)
		{
			// Park at the common prefix instead of advancing the strip:
			// completion stops at the uncertain word, so a second Tab
			// walks its candidates rather than replacing the word
			// piecewise. Shift+Tab enters from the end so the first push
			// selects the last candidate, matching plain Tab wrapping.
			SetText(input, common);
			_cycle = candidates;
			_queryText = text;
			_anchorText = common;
			// The index sits one outside the list, so the next Tab's Wrap lands on the first
			// candidate (-1 + 1 = 0), or Shift+Tab on the last (Count - 1).
			_index = reverse ? candidates.Count : -1;
			// Index -1 highlights no entry, since nothing is selected yet while parked at the
			// prefix.
			Echo(showSuggestions, ConsoleCommands.FormatCandidateStrip(candidates, text, -1));
			return;
		}

		// The typed text already equals the shared prefix, so the press selects a candidate at
		// once.
		_cycle = candidates;
		_queryText = text;
		_index = reverse ? candidates.Count - 1 : 0;
		ApplyCandidate(input, candidates[_index], showSuggestions);
	}

	private void ApplyCandidate(LineEdit input, string candidate, Action<string> showSuggestions)
	{
		SetText(input, candidate.EndsWith(' ') ? candidate : candidate + " ");
		// The anchor is read back from the LineEdit after writing, so the next comparison matches
		// what the control actually holds.
		_anchorText = input.Text;
		if (_cycle is { Count: > 1 })
		{
			Echo(showSuggestions, ConsoleCommands.FormatCandidateStrip(_cycle, _queryText, _index));
		}
	}

	private static void Echo(Action<string> sink, string line)
	{
		if (!string.IsNullOrEmpty(line))
			sink(line);
	}

	private static void SetText(LineEdit input, string text)
	{
		input.Text = text;
		input.CaretColumn = text.Length;
	}

	/// <summary>
	/// C# % keeps the sign of the dividend, so the extra + count maps negatives into range:
	/// Wrap(-1, 3) = ((-1 % 3) + 3) % 3 = 2.
	/// </summary>
	private static int Wrap(int value, int count)
		=> ((value % count) + count) % count;
}
