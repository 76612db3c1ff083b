/*
 * A console command registry that turns a typed line into tokens, looks up the first token
 * case-insensitively by name or alias, and runs that command's handler on the remaining tokens.
 * Any exception the handler throws becomes a one-line message. The same tokenising feeds tab
 * completion. ParseLine splits the line into a command name, the index of the argument being typed
 * and the partial text. Then either command names are matched or the command's own completer is
 * asked, and each suggestion is prefixed with the text typed before the partial token. Most
 * built-in handlers reach the world through GameSession.Current and its Host, reply "No world is
 * running." when there is none, and fall back to the local host player, or else the first player,
 * when no player is named.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Weather;
using Environment = System.Environment;

namespace Zalteno.Core.Server;

/// <summary>
/// Keeps two views of the same commands. _all holds them in registration order and feeds help and
/// All. _byName maps every name and alias to its command. Register and Drop are the only places
/// that change either view, and they keep the two in step.
/// </summary>
public sealed class ConsoleCommands
{
	
	/// <summary>
	/// Invoked only by the stop command. This class never shuts anything down on its own.
	/// </summary>
	private readonly Action _requestShutdown;

	
	/// <summary>
	/// Used by kill when no radius argument is given. It then goes through the same 1–2000 m clamp
	/// as a typed radius.
	/// </summary>
	private const float DefaultKillRadius = 150f;

	
	/// <summary>
	/// The ordinal-ignore-case comparer lets "HELP", "Help" and "help" reach one command. These
	/// keys are also the pool that command-name completion searches.
	/// </summary>
	private readonly Dictionary<string, ConsoleCommand> _byName =
		new(StringComparer.OrdinalIgnoreCase);

	private readonly List<ConsoleCommand> _all = new();

	/// <summary>
	/// The built-ins are registered from the constructor, before any caller could subscribe to
	/// CommandsChanged, so those registrations raise no event.
	/// </summary>
	public ConsoleCommands(Action requestShutdown)
	{
		_requestShutdown = requestShutdown;
		RegisterBuiltIns();
	}

	
	/// <summary>
	/// Returns the live list, so it reflects any later Register or Unregister.
	/// </summary>
	public IReadOnlyList<ConsoleCommand> All => _all;

	
	/// <summary>
	/// Raised after each Register and after each Unregister that actually removed something.
	/// </summary>
	public event Action CommandsChanged;

	
	/// <summary>
	/// Replaces only by primary Name. If one of the new command's aliases equals another command's
	/// key, the loop below overwrites that one key. The older command stays in _all under its
	/// remaining names.
	/// </summary>
	public void Register(ConsoleCommand command)
	{
		ArgumentNullException.ThrowIfNull(command);

		if (_byName.TryGetValue(command.Name, out ConsoleCommand existing))
			Drop(existing);

		_all.Add(command);
		// Later writes win, so a name or alias shared with an earlier command now resolves to this
		// one.
		foreach (string id in NamesOf(command)) _byName[id] = command;

		CommandsChanged?.Invoke();
	}

	
	/// <summary>
	/// Accepts a name or an alias. A null or unknown name returns false and raises no event.
	/// </summary>
	public bool Unregister(string name)
	{
		if (name == null || !_byName.TryGetValue(name, out ConsoleCommand command))
			return false;

		Drop(command);
		CommandsChanged?.Invoke();
		return true;
	}

	/// <summary>
	/// Removes the command from _all. Only keys that still point at this command are removed, so a
	/// name since taken over by another command keeps working.
	/// </summary>
	private void Drop(ConsoleCommand command)
	{
		_all.Remove(command);
		foreach (string id in NamesOf(command))
		{
			if (_byName.TryGetValue(id, out ConsoleCommand owner) && owner == command)
				_byName.Remove(id);
		}
	}

	/// <summary>
	/// Yields the primary name first, then each alias. A null Aliases array is treated as no
	/// aliases.
	/// </summary>
	private static IEnumerable<string> NamesOf(ConsoleCommand command)
	{
		yield return command.Name;
		string[] aliases = command.Aliases;
		if (aliases != null)
			foreach (string alias in aliases) yield return alias;
	}

	
	/// <summary>
	/// The line goes through Split, so a quoted argument with spaces reaches the handler as one
	/// token. A blank line returns an empty string. A lookup by alias still reports failures under
	/// the command's primary Name.
	/// </summary>
	public string Execute(string line)
	{
		string[] tokens = Split(line);
		if (tokens.Length == 0) return string.Empty;

		if (!_byName.TryGetValue(tokens[0], out ConsoleCommand command))
			return $"Unknown command '{tokens[0]}'. Type 'help' for the list.";

		try
		{
			// With only the command word typed, the range is empty, so handlers see args.Length ==
			// 0.
			return command.Run(tokens[1..]);
		}
		catch (Exception error)
		{
			return $"'{command.Name}' failed: {error.Message}";
		}
	}


	
	/// <summary>
	/// A leading '/' is stripped before parsing and put back on every suggestion, so the chat-style
	/// form completes in place. For example, "/he" parses to argIndex -1 with prefix "he" and
	/// yields "/help".
	/// </summary>
	public IReadOnlyList<string> GetCompletions(string line)
	{
		if (line == null) return Array.Empty<string>();

		bool hasSlash = line.StartsWith('/');
		string raw = hasSlash ? line[1..] : line;

		ParseLine(raw, out string cmdName, out int argIndex, out string argPrefix,
			out string lineBeforeToken);

		// Completing the command word itself. Prefix matches come first. Only when none exist does
		// it fall back to substring matches: "mina" matches no name's start, so "stamina" is
		// offered because it contains it.
		if (argIndex < 0)
		{
			string[] candidates = _byName.Keys
				.Where(name => name.StartsWith(argPrefix, StringComparison.OrdinalIgnoreCase))
				.ToArray();

			IEnumerable<string> picked = candidates.Length > 0
				? candidates
				: _byName.Keys.Where(name => name.Contains(argPrefix, StringComparison.OrdinalIgnoreCase));

			return picked
				.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
				.Select(name => (hasSlash ? "/" : "") + name)
				.ToList();
		}

		// Completing an argument. argsSoFar includes the partial token when there is no trailing
		// space. Each suggestion is appended to lineBeforeToken, so the result is a whole
		// replacement line. For "give Ann wo", lineBeforeToken is "give Ann ", argIndex is 1 and
		// the prefix is "wo".
		if (_byName.TryGetValue(cmdName, out ConsoleCommand command) && command.CompleteArg != null)
		{
			string[] subtokens = Split(raw);
			string[] argsSoFar = subtokens.Length > 1 ? subtokens[1..] : Array.Empty<string>();
			string prefix = (hasSlash ? "/" : "") + lineBeforeToken;

			return command.CompleteArg(argsSoFar, argIndex, argPrefix)
				.Select(arg => prefix + arg)
				.ToList();
		}

		return Array.Empty<string>();
	}

	
	/// <summary>
	/// With no candidates the line comes back unchanged. With one, it gets a trailing space so the
	/// next argument can be typed straight away. With several, the line grows only as far as every
	/// candidate agrees.
	/// </summary>
	public string Complete(string line)
	{
		IReadOnlyList<string> completions = GetCompletions(line);
		if (completions.Count == 0) return line;
		if (completions.Count == 1)
		{
			string only = completions[0];
			return only.EndsWith(' ') ? only : only + " ";
		}

		return LongestCommonPrefix(completions);
	}

	/// <summary>
	/// Starts from the first item and trims its last character until every item starts with it. For
	/// "status", "stop" and "stamina" the result is "st". The comparison ignores case, but the
	/// result keeps the first item's casing. If nothing is shared, it returns an empty string.
	/// </summary>
	public static string LongestCommonPrefix(IReadOnlyList<string> items)
	{
		if (items.Count == 0) return string.Empty;
		string common = items[0];
		foreach (string item in items)
		{
			while (!item.StartsWith(common, StringComparison.OrdinalIgnoreCase))
			{
				common = common[..^1];
				if (common.Length == 0) return string.Empty;
			}
		}

		return common;
	}

	/// <summary>
	/// Passes -1, which never equals a list index, so no entry is bracketed.
	/// </summary>
	public static string FormatCandidateSummary(IReadOnlyList<string> completions, string currentText)
	{
		return FormatCandidateStrip(completions, currentText, -1);
	}

	/// <summary>
	/// Cuts the shared text before the partial token off each completion, so only the differing
	/// word is shown. Entries are separated by three spaces, and the one at activeIndex is
	/// bracketed. For "/give Ann wo", the completion "/give Ann wood" is shown as "wood". Entries
	/// that reduce to nothing are skipped, but i still counts them, so activeIndex refers to
	/// positions in completions.
	/// </summary>
	public static string FormatCandidateStrip(IReadOnlyList<string> completions, string currentText, int activeIndex)
	{
		if (completions.Count == 0) return string.Empty;

		bool hasSlash = currentText.StartsWith('/');
		string raw = hasSlash ? currentText[1..] : currentText;
		ParseLine(raw, out _, out _, out _, out string lineBeforeToken);

		string activeToken = (hasSlash ? "/" : "") + lineBeforeToken;
		var parts = new List<string>(completions.Count);
		for (int i = 0; i < completions.Count; i++)
		{
			string comp = completions[i];
			string display = comp.StartsWith(activeToken, StringComparison.OrdinalIgnoreCase)
				? comp[activeToken.Length..].Trim()
				: comp;

			if (display.Length == 0) continue;
			parts.Add(i == activeIndex ? $"[{display}]" : display);
		}

		return string.Join("   ", parts);
	}

	/// <summary>
	/// Whether raw ends in a space decides if the last token is finished. "ki" gives argIndex -1
	/// with prefix "ki". "kick Bo" gives cmdName "kick", argIndex 0, prefix "Bo" and
	/// lineBeforeToken "kick ". "kick " gives argIndex 0 with an empty prefix, and lineBeforeToken
	/// is the whole line.
	/// </summary>
	private static void ParseLine(string raw, out string cmdName, out int argIndex, out string argPrefix,
		out string lineBeforeToken)
	{
		bool trailingSpace = raw.EndsWith(' ');
		string[] tokens = Split(raw);

		if (tokens.Length == 0)
		{
			cmdName = string.Empty;
			argIndex = -1;
			argPrefix = string.Empty;
			lineBeforeToken = string.Empty;
			return;
		}

		if (!trailingSpace)
		{
			if (tokens.Length == 1)
			{
				cmdName = tokens[0];
				argIndex = -1;
				argPrefix = tokens[0];
				lineBeforeToken = string.Empty;
				return;
			}

			cmdName = tokens[0];
			argIndex = tokens.Length - 2;
			argPrefix = tokens[^1];
			// The prefix is cut off the end of raw, so the suggestion replaces just the partial
			// token.
			lineBeforeToken = raw[..^argPrefix.Length];
			return;
		}

		cmdName = tokens[0];
		argIndex = tokens.Length - 1;
		argPrefix = string.Empty;
		lineBeforeToken = raw;
	}


	/// <summary>
	/// The last argument of each call is the category that help groups under. The completer, where
	/// one is given, drives tab completion for that command.
	/// </summary>
	private void RegisterBuiltIns()
	{
		Add("help", "[command]", "List the commands, or explain one.", Help, CompleteHelp, "Console");
		Add("status", "", "World, uptime, port and player count.", _ => Status(), null, "Server");
		Add("players", "", "Everyone connected, with peer id and ping.", _ => PlayersList(),
			null, "Server");
		Add("say", "<message>", "Send a message to every player.", Say, null, "Server");
		Add("kick", "<player> [reason]", "Disconnect a player by name or peer id.", Kick,
			CompleteKick, "Server");
		Add("world", "", "The world this server is running.", _ => WorldInfo(), null, "Server");
		Add("spawn", "<item> [count] [player]", "Drop items into the world at a player's feet.", SpawnCmd, CompleteSpawn,
			"Items");
		Add("spawnanimal", "<species> [count] [player]", "Place wildlife (or a mob) at a player's feet.", SpawnAnimalCmd, CompleteSpawnAnimal,
			"World");
		Add("give", "[player] <item> [count]", "Put items into a player's bag.", Give, CompleteGive,
			"Items");
		Add("items", "[filter]", "List the item ids this build knows.", ItemList, CompleteItems,
			"Items");
		Add("drops", "", "How many items are lying on the ground.", _ => Drops(), null,
			"Items");
		Add("version", "", "Build and protocol version.", _ => VersionInfo(), null, "Server");
		Add("save", "", "Write the world to disk now and snapshot a backup.", _ => SaveCmd(), null, "Server");
		Add("stop", "", "Shut the server down.", _ => Stop(), null, "Server");
		Add("time", "[time|+N|-N]", "Get or set the time of day.", Time, CompleteTime, "World");
		Add("day", "[1-N|+N|-N]", "Get or set the day of the year.", DayCmd, CompleteDayYear, "World");
		Add("year", "[year|+N|-N]", "Get or set the year.", YearCmd, CompleteDayYear, "World");
		Add("weather", "[type]", "Get or set the current weather.", Weather, CompleteWeather, "World");
		Add("vitals", "[player]", "View current vital metrics.", VitalsCmd, null, "Vitals");
		Add("screenfx", "[channel <0-1|auto> | preset | auto]", "Show or force the screen effects (this machine only).", ScreenEffects.Command, CompleteScreenFx, "Vitals");
		Add("heal", "[amount] [player]", "Restore health.", HealCmd, null, "Vitals");
		Add("damage", "<amount> [player] [raw]", "Land a blow. Armour, pain and bleeding apply unless 'raw'.", DamageCmd, null, "Vitals");
		Add("stamina", "<amount> [player]", "Set or restore stamina.", StaminaCmd, null, "Vitals");
		Add("sanity", "<amount> [player]", "Set or adjust sanity.", SanityCmd, null, "Vitals");
		Add("die", "", "Kill your own character (you can respawn from the death screen).", _ => DieCmd(), null, "Vitals");
		Add("kill", "<mobs|animals|zombies|species|player> [radius]", "Kill creatures within a radius of the players (default 150 m), or a player by name or peer id.", KillCmd, CompleteKill, "World");
	}

	/// <summary>
	/// A shorthand for Register with no aliases passed. The completer and the category are
	/// optional.
	/// </summary>
	private void Add(string name, string usage, string summary, Func<string[], string> run,
		Func<string[], int, string, IEnumerable<string>> completeArg = null, string category = "General")
	{
		Register(new ConsoleCommand(name, usage, summary, run, completeArg, category: category));
	}

	/// <summary>
	/// With an argument, it looks up a name or alias and shows usage, summary and any aliases.
	/// Without one, width is the longest "name usage" pair so that every summary column lines up.
	/// Categories and the names inside them are sorted case-insensitively.
	/// </summary>
	private string Help(string[] args)
	{
		if (args.Length > 0)
		{
			if (!_byName.TryGetValue(args[0], out ConsoleCommand c))
				return $"No command called '{args[0]}'. Type 'help' for the list.";

			string text = $"{c.Name}{(c.Usage.Length > 0 ? " " + c.Usage : "")}\n  {c.Summary}";
			return c.Aliases is { Length: > 0 }
				? text + "\n  aliases: " + string.Join(", ", c.Aliases)
				: text;
		}

		int width = _all.Max(c => c.Name.Length + c.Usage.Length + 1);

		// Grouped under category headings rather than one flat list.
		var lines = new List<string>();
		foreach (IGrouping<string, ConsoleCommand> group in _all.GroupBy(c => c.Category)
					 .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
		{
			lines.Add($"[{group.Key}]");
			lines.AddRange(group.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
				.Select(c => $"  {$"{c.Name} {c.Usage}".PadRight(width)}   {c.Summary}"));
		}

		return string.Join('\n', lines);
	}


	/// <summary>
	/// A null Host means this process is not running a world as host, even if a session exists.
	/// </summary>
	private static string Status()
	{
		GameSession session = GameSession.Current;
		GameHost host = session?.Host;
		if (host == null) return "No world is running.";

		return
			$"session   {session.SessionName}\n" +
			$"world     {session.World.Title} ({session.World.Id})\n" +
			$"port      {NetworkService.Instance.Port}\n" +
			$"players   {host.Players.Count}/{session.MaxPlayers}\n" +
			$"uptime    {FormatDuration(host.UptimeSeconds)}";
	}

	/// <summary>
	/// Rows are ordered by peer id. The ping column reads "host" for the local host player and "?"
	/// when PingTo returns a negative value; otherwise it shows milliseconds.
	/// </summary>
	private static string PlayersList()
	{
		GameHost host = GameSession.Current?.Host;
		if (host == null) return "No world is running.";
		if (host.Players.Count == 0) return "Nobody is connected.";

		var lines = host.Players.OrderBy(p => p.PeerId).Select(p =>
		{
			int ping = NetworkService.Instance.PingTo(p.PeerId);
			string pingText = p.IsLocalHost ? "host" : ping < 0 ? "?" : $"{ping} ms";
			return $"  {p.PeerId,-6} {p.DisplayName,-26} {p.Body,-7} {pingText,-8} " +
				   $"{FormatDuration(p.ConnectedSeconds)}";
		});

		return $"  {"peer",-6} {"name",-26} {"body",-7} {"ping",-8} connected\n" +
			   string.Join('\n', lines);
	}

	/// <summary>
	/// Puts items on the ground at a player's position, split into piles no larger than the item's
	/// MaxStack.
	/// </summary>
	private static string SpawnCmd(string[] args)
	{
		if (args.Length == 0)
		{
			return "Usage: spawn <item> [count] [player]";
		}

		GameSession session = GameSession.Current;
		GameHost host = session?.Host;
		if (host == null)
		{
			return "No world is running.";
		}

		string itemId = args[0];
		if (!ItemDatabase.Has(itemId))
		{
			return $"No item called '{itemId}'. Try 'items {itemId}'.";
		}

		// args[1] is a count when it is a number; anything else is the player.
		int count = 1;
		string targetName = null;
		if (args.Length == 2)
		{
			if (int.TryParse(args[1], out int number)) count = number;
			else targetName = args[1];
		}
		else if (args.Length >= 3)
		{
			if (int.TryParse(args[1], out int number))
			{
				count = number;
				targetName = args[2];
			}
			else if (int.TryParse(args[2], out int other))
			{
				targetName = args[1];
				count = other;
			}
			else
			{
				return $"'{args[1]}' is not a number.";
			}
		}

		// Clamping to 1–999 turns 0 or a negative count into 1.
		count = Math.Clamp(count, 1, 999);

		PlayerSession target;
		if (!string.IsNullOrEmpty(targetName))
		{
			target = host.Resolve(targetName);
			if (target == null) return $"No player called '{targetName}'.";
		}
		else
		{
			// With no name given, the local host player is preferred, and otherwise the first
			// connected player is used.
			target = host.Players.FirstOrDefault(p => p.IsLocalHost) ?? host.Players.FirstOrDefault();
		}

		if (target == null)
		{
			return "No player is connected to spawn the item at.";
		}

		Node3D body = target.Body3D;
		if (body == null)
		{
			return $"{target.DisplayName} does not have a spawned body yet.";
		}

		Vector3 position = body.GlobalPosition;
		// Only a PlayerController supplies a facing; any other body throws the drop with yaw 0.
		float facing = body is PlayerController controller ? controller.ModelYaw : 0f;

		ItemDefinition definition = ItemDatabase.Get(itemId);
		// Math.Max guards against a MaxStack of 0, which would make thisPile 0 and leave remaining
		// unchanged forever.
		int maxStack = Math.Max(1, definition.MaxStack);

		int remaining = count;
		int piles = 0;
		// For a count of 150 and MaxStack 64, the piles are 64, 64 and 22, so piles ends at 3. The
		// loop also stops after 50 piles.
		while (remaining > 0 && piles < 50)
		{
			int thisPile = Math.Min(remaining, maxStack);
			session.Drops.ServerThrow(new ItemStack(itemId, thisPile), position, facing);
			remaining -= thisPile;
			piles++;
		}

		return count != 1
			? $"Spawned {count} × {definition.DisplayName} ({piles} pile{(piles > 1 ? "s" : "")}) at {target.DisplayName}."
			: $"Spawned {definition.DisplayName} at {target.DisplayName}.";
	}


	/// <summary>
	/// Uses the same argument parsing as spawn, but the count is capped at 24. The reply counts
	/// only the spawns that ServerSpawn accepted.
	/// </summary>
	private static string SpawnAnimalCmd(string[] args)
	{
		if (args.Length == 0) return "Usage: spawnanimal <species> [count] [player]";

		GameSession session = GameSession.Current;
		GameHost host = session?.Host;
		if (host == null) return "No world is running.";

		string speciesId = args[0];
		if (!AnimalDatabase.Has(speciesId)) return $"No species called '{speciesId}'.";

		// args[1] is a count when it is a number; anything else is the player.
		int count = 1;
		string targetName = null;
		if (args.Length == 2)
		{
			if (int.TryParse(args[1], out int n)) count = n;
			else targetName = args[1];
		}
		else if (args.Length >= 3)
		{
			if (int.TryParse(args[1], out int n))
			{
				count = n;
				targetName = args[2];
			}
			else if (int.TryParse(args[2], out int other))
			{
				targetName = args[1];
				count = other;
			}
			else return $"'{args[1]}' is not a number.";
		}

		count = Math.Clamp(count, 1, 24);

		PlayerSession target;
		if (!string.IsNullOrEmpty(targetName))
		{
			target = host.Resolve(targetName);
			if (target == null) return $"No player called '{targetName}'.";
		}
		else
		{
			target = host.Players.FirstOrDefault(p => p.IsLocalHost) ?? host.Players.FirstOrDefault();
		}

		// The null-conditional covers both "no player" and "player without a body" with one
		// message.
		Node3D body = target?.Body3D;
		if (body == null) return "No player is connected to spawn the animal near.";

		AnimalField animals = session.Animals;
		if (animals == null) return "Wildlife is not running in this session.";

		// A ring around the target so a dozen of them do not stack inside each
		// other, and nothing spawns on top of the player.
		Vector3 origin = body.GlobalPosition;
		int made = 0;
		for (int i = 0; i < count; i++)
		{
			// The angles are spread evenly around a 3 m ring. A count of 4 puts animals at 0°,
			// 90°, 180° and 270°. A count of 1 puts the single animal 3 m along +X.
			float angle = i * Mathf.Tau / Mathf.Max(1, count);
			Vector3 spawnAt = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f;
			if (animals.ServerSpawn(speciesId, spawnAt, 0f)) made++;
		}

		string name = AnimalDatabase.Get(speciesId).DisplayName;
		return made != 1
			? $"Spawned {made} × {name} at {target.DisplayName}."
			: $"Spawned {name} at {target.DisplayName}.";
	}

	/// <summary>
	/// The second position offers both counts and player names, because spawnanimal accepts either
	/// there.
	/// </summary>
	private static IEnumerable<string> CompleteSpawnAnimal(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return AnimalDatabase.All.Select(s => s.Id)
				.Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.OrderBy(id => id, StringComparer.OrdinalIgnoreCase);
		if (argIndex == 1)
			return new[] { "1", "2", "3", "5", "10" }
				.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.Concat(GetPlayerCandidates(prefix));
		if (argIndex == 2)
			return GetPlayerCandidates(prefix);
		return Enumerable.Empty<string>();
	}


	
	/// <summary>
	/// Accepts three shapes. One argument is an item for the default player. Two arguments are
	/// either "item count" or "player item". Three or more are "player item count", and any later
	/// tokens are ignored.
	/// </summary>
	private static string Give(string[] args)
	{
		if (args.Length < 1) return "Usage: give [player] <item> [count]";

		GameHost host = GameSession.Current?.Host;
		if (host == null) return "No world is running.";

		PlayerSession target;
		string itemId;
		int count = 1;

		if (args.Length == 1)
		{
			itemId = args[0];
			target = host.Players.FirstOrDefault(p => p.IsLocalHost) ?? host.Players.FirstOrDefault();
		}
		else if (args.Length == 2)
		{
			// Either 'give <item> <count>' with yourself as the recipient, or
			// 'give <player> <item>'. The first is what you type at a single
			// player console, so it is tried first.
			if (ItemDatabase.Has(args[0]) && int.TryParse(args[1], out int shortCount))
			{
				itemId = args[0];
				count = shortCount;
				target = host.Players.FirstOrDefault(p => p.IsLocalHost) ?? host.Players.FirstOrDefault();
			}
			else
			{
				target = host.Resolve(args[0]);
				itemId = args[1];
			}
		}
		else
		{
			target = host.Resolve(args[0]);
			itemId = args[1];
			// A failed parse returns straight away, so the zeroed count is never used.
			if (!int.TryParse(args[2], out count)) return $"'{args[2]}' is not a number.";
		}

		if (target == null)
		{
			// Picks the message. If the first token was an item or a known player, the failure
			// means there was no default recipient; otherwise it was an unknown player name.
			return args.Length == 0 || ItemDatabase.Has(args[0]) || host.Resolve(args[0]) != null
				? "No player is connected to receive items."
				: $"No player called '{args[0]}'.";
		}

		Node3D body = target.Body3D;
		if (body == null)
		{
			return $"{target.DisplayName} does not have a spawned body yet.";
		}

		if (!ItemDatabase.Has(itemId))
		{
			return $"No item called '{itemId}'. Try 'items {itemId}'.";
		}

		// The clamp runs only after the item has been validated, so 0 or a negative count becomes
		// 1.
		count = Math.Clamp(count, 1, 999);

		// The inventory is looked up as the child node named "Inventory" under the player's body.
		PlayerInventory inventory = body.GetNodeOrNull<PlayerInventory>("Inventory");
		if (inventory == null)
		{
			return $"{target.DisplayName} has no inventory.";
		}

		ItemStack given = new ItemStack(itemId, count);
		if (!inventory.ServerGive(given))
		{
			return "Nothing was given.";
		}

		return $"Gave {target.DisplayName} {count} × {ItemDatabase.Get(itemId).DisplayName}.";
	}

	/// <summary>
	/// The filter matches as a case-insensitive substring of either the id or the display name. No
	/// filter lists everything. The final line reports how many items matched.
	/// </summary>
	private static string ItemList(string[] args)
	{
		string filter = args.Length > 0 ? args[0] : string.Empty;
		var lines = new List<string>();
		lines.AddRange(ItemDatabase.All
			.Where(item => filter.Length == 0 ||
						   item.Id.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
						   item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
			.OrderBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
			.Select(item => $"  {item.Id,-18} {item.DisplayName,-22} {item.Category}"));

		string[] matches = lines.ToArray();
		return matches.Length > 0
			? string.Concat(string.Join('\n', matches), $"\n{matches.Length} items.")
			: $"Nothing matches '{filter}'.";
	}

	/// <summary>
	/// Groups ground piles by item id, with the item that has the most piles first. Each row shows
	/// the summed quantity and the pile count for that item.
	/// </summary>
	private static string Drops()
	{
		GameSession session = GameSession.Current;
		if (session?.Host == null) return "No world is running.";

		IEnumerable<string> lines = session.Drops.Items
			.GroupBy(drop => drop.Stack.ItemId)
			.OrderByDescending(group => group.Count())
			.Select(group => $"  {group.Key,-18} {group.Sum(d => d.Stack.Count),5} in {group.Count()} piles");

		return session.Drops.Items.Count > 0
			? string.Concat(string.Join('\n', lines), $"\n{session.Drops.Items.Count} piles in total.")
			: "Nothing is lying on the ground.";
	}

	private static string Say(string[] args)
	{
		GameSession session = GameSession.Current;
		if (session?.Host == null) return "No world is running.";

		// Split has already removed quotes and collapsed whitespace, so the message is rebuilt
		// with single spaces.
		string text = string.Join(' ', args).Trim();
		if (text.Length == 0) return "Usage: say <message>";

		session.BroadcastChat("Server", GameSession.Sanitise(text, 240));
		// An empty reply leaves the console silent; the broadcast itself is the visible result.
		return string.Empty;
	}

	private static string Kick(string[] args)
	{
		GameHost host = GameSession.Current?.Host;
		if (host == null) return "No world is running.";
		if (args.Length == 0) return "Usage: kick <player> [reason]";

		// Everything after the first token becomes the reason, joined with single spaces.
		string reason = args.Length > 1
			? string.Join(' ', args[1..])
			: "Kicked by an administrator.";

		// The first token is handed to host.Kick unchanged, and its true or false result chooses
		// the reply.
		return host.Kick(args[0], reason)
			? $"Kicked {args[0]}: {reason}"
			: $"No connected player matches '{args[0]}'.";
	}

	/// <summary>
	/// Needs only a session, not a host, unlike most other commands here.
	/// </summary>
	private static string WorldInfo()
	{
		GameSession session = GameSession.Current;
		if (session == null) return "No world is running.";

		return $"{session.World.Title} ({session.World.Id}) from {session.World.ScenePath}";
	}

	private static string VersionInfo()
	{
		// The engine version is read from the "string" entry of Godot's version-info dictionary.
		return $"Zalteno {AppVersion.Version} — network protocol 1, " +
			   $"Godot {Godot.Engine.GetVersionInfo()["string"]}";
	}

	/// <summary>
	/// Tries a relative shift first and only then an absolute time. TryParseTime receives the
	/// current hour and minute to fall back on. An absolute 14:30 becomes 14*3600 + 30*60 = 52200
	/// seconds.
	/// </summary>
	private static string Time(string[] args)
	{
		TimeManager tm = TimeManager.Instance;
		if (tm == null) return "TimeManager not found.";

		if (args.Length == 0)
		{
			return $"Current time is {tm.Hour:D2}:{tm.Minute:D2} ({tm.CurrentPhase}) on Year {tm.Year} Day {tm.DayOfYear}.";
		}

		string timeStr = string.Join(" ", args);

		if (TimeManager.TryParseTimeShift(timeStr, out double shiftSeconds))
		{
			tm.RequestShiftTime(shiftSeconds);
			// The reported clock is read immediately after the request is made.
			return $"Time changed to {tm.Hour:D2}:{tm.Minute:D2} on Year {tm.Year} Day {tm.DayOfYear}.";
		}

		if (TimeManager.TryParseTime(timeStr, out int hours, out int minutes, tm.Hour, tm.Minute))
		{
			double targetSeconds = hours * 3600 + minutes * 60;
			tm.RequestSetTime(targetSeconds);
			return $"Time changed to {hours:D2}:{minutes:D2}.";
		}

		return $"Could not parse time: {timeStr}";
	}

	/// <summary>
	/// TryParseDayShift turns the argument into a shift in seconds, which goes through the same
	/// RequestShiftTime used by the time command.
	/// </summary>
	private static string DayCmd(string[] args)
	{
		TimeManager tm = TimeManager.Instance;
		if (tm == null) return "TimeManager not found.";

		if (args.Length == 0)
			return $"It is Year {tm.Year}, Day {tm.DayOfYear} of {tm.DaysPerYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";

		string dayStr = string.Join(" ", args);
		if (tm.TryParseDayShift(dayStr, out double secs))
		{
			tm.RequestShiftTime(secs);
			return $"Date changed to Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";
		}

		return $"Could not parse day: {dayStr}. Use 1-{tm.DaysPerYear}, or +N / -N.";
	}

	/// <summary>
	/// Works like DayCmd, with the year parser converting the argument into a shift in seconds.
	/// </summary>
	private static string YearCmd(string[] args)
	{
		TimeManager tm = TimeManager.Instance;
		if (tm == null) return "TimeManager not found.";

		if (args.Length == 0)
			return $"It is Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";

		string yearStr = string.Join(" ", args);
		if (tm.TryParseYearShift(yearStr, out double secs))
		{
			tm.RequestShiftTime(secs);
			return $"Date changed to Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";
		}

		return $"Could not parse year: {yearStr}. Use a year >= 1, or +N / -N.";
	}

	private static bool TryParseTime(string timeStr, out int hours, out int minutes)
	{
		return TimeManager.TryParseTime(timeStr, out hours, out minutes, 0, 0);
	}

	/// <summary>
	/// With no arguments it prints the manager's description and the local sample. Humidity and
	/// cloud cover are 0–1 fractions shown as percentages, so 0.63 prints as 63%. Snow depth is
	/// multiplied by 100 and printed as centimetres. "auto" and "release" clear the override. Any
	/// other word is parsed against WeatherType, ignoring case.
	/// </summary>
	private static string Weather(string[] args)
	{
		WeatherManager manager = WeatherManager.Instance;
		if (manager == null) return "No weather is running.";

		if (args.Length == 0)
		{
			WeatherSample sample = manager.Local;
			return string.Join('\n', new[]
			{
				manager.Describe(),
				$"  humidity  {sample.Humidity * 100f:F0}%   " +
					$"dew point {WeatherSample.DewPointC(sample.TemperatureC, sample.Humidity):F1} °C",
				$"  cloud     {sample.CloudCover * 100f:F0}% cover, base {sample.CloudBaseM:F0} m",
				$"  fog       {sample.FogDensity:F2}   instability {sample.Instability:F2}   " +
					$"lightning {sample.LightningPerMinute:F1}/min",
				$"  ground    wetness {manager.SurfaceWetness:F2}, " +
					$"lying snow {manager.SnowDepth * 100f:F0} cm",
			});
		}

		if (args[0].Equals("auto", StringComparison.OrdinalIgnoreCase) ||
			args[0].Equals("release", StringComparison.OrdinalIgnoreCase))
		{
			manager.ClearOverride();
			return "Weather released; the world has it back.";
		}

		if (Enum.TryParse(args[0], ignoreCase: true, out WeatherType parsed))
		{
			manager.SetWeatherType(parsed, true);
			return $"Weather forced to {parsed}. Use 'weather auto' to release it.";
		}

		string valid = string.Join(", ", Enum.GetNames<WeatherType>());
		return $"Unknown weather type '{args[0]}'. Valid types: auto, {valid}";
	}

	private string Stop()
	{
		_requestShutdown();
		return string.Empty;
	}

	/// <summary>
	/// Only the process whose runtime reports IsAuthority may save; others get a refusal. After
	/// saving, the current clock is appended to the reply when a TimeManager exists.
	/// </summary>
	private static string SaveCmd()
	{
		WorldRuntime runtime = GameSession.Current?.Runtime;
		if (runtime == null) return "No world is running.";
		if (!runtime.IsAuthority)
		{
			return "This process does not own the world; only the host can save it.";
		}

		runtime.Save("manual");

		// Worth confirming the clock actually went somewhere, because a save
		// that lost the time would quietly roll the dawn forward on every
		// restart.
		TimeManager time = TimeManager.Instance;
		string clock = time == null
			? string.Empty
			: $" ({time.Hour:D2}:{time.Minute:D2}, Year {time.Year} Day {time.DayOfYear})";
		return $"World saved{clock}.";
	}

	
	/// <summary>
	/// Trims the line and splits it on whitespace outside double quotes. Each quote toggles quoting
	/// and is dropped. So kick "Big Al" afk becomes kick, Big Al and afk. Empty quotes add no
	/// token. An unmatched quote keeps the rest of the line together as one token.
	/// </summary>
	private static string[] Split(string line)
	{
		var tokens = new List<string>();
		var current = new StringBuilder();
		bool quoted = false;

		string trimmed = line.Trim();
		for (int i = 0; i < trimmed.Length; i++)
		{
			char c = trimmed[i];

			if (c == '"')
			{
				quoted = !quoted;
				continue;
			}

			if (char.IsWhiteSpace(c) && !quoted)
			{
				if (current.Length > 0)
				{
					tokens.Add(current.ToString());
					current.Clear();
				}

				continue;
			}

			current.Append(c);
		}

		if (current.Length > 0) tokens.Add(current.ToString());
		return tokens.ToArray();
	}

	/// <summary>
	/// Lengths under an hour print as m:ss, so 125 s is "2:05". Longer ones print as h:mm:ss, so
	/// 3725 s is "1:02:05".
	/// </summary>
	private static string FormatDuration(double seconds)
	{
		TimeSpan span = TimeSpan.FromSeconds(seconds);
		return span.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss",
			System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The first position also offers "set", so that subcommand can be completed. The second list
	/// drops it and is offered only after "set".
	/// </summary>
	private static readonly string[] TimePresets = { "afternoon", "dawn", "day", "dusk", "midnight",
		"morning", "night", "noon", "set", "sunrise", "sunset" };

	private static readonly string[] TimeSetPresets = { "afternoon", "dawn", "day", "dusk", "midnight",
		"morning", "night", "noon", "sunrise", "sunset" };

	private static IEnumerable<string> CompleteTime(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return TimePresets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

		if (argIndex == 1 && args.Length > 0 && args[0].Equals("set", StringComparison.OrdinalIgnoreCase))
			return TimeSetPresets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// Offers one-step and seven-step shifts in both directions; the same list serves day and year.
	/// </summary>
	private static IEnumerable<string> CompleteDayYear(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return new[] { "+1", "-1", "+7", "-7" }
				.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// "auto" is put in front of the enum names because Weather accepts it as a release.
	/// </summary>
	private static IEnumerable<string> CompleteWeather(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return Enum.GetNames<WeatherType>()
				.Prepend("auto")
				.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// The second position offers counts and player names, because spawn accepts either order.
	/// </summary>
	private static IEnumerable<string> CompleteSpawn(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return GetItemCandidates(prefix);
		if (argIndex == 1)
			return new[] { "1", "5", "10", "20", "50", "64", "100" }
				.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.Concat(GetPlayerCandidates(prefix));
		if (argIndex == 2)
			return GetPlayerCandidates(prefix);
		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// The first position offers both players and items, because give accepts "give &lt;item&gt;
	/// ..." and "give &lt;player&gt; ...".
	/// </summary>
	private static IEnumerable<string> CompleteGive(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return GetPlayerCandidates(prefix).Concat(GetItemCandidates(prefix));
		if (argIndex == 1)
		{
			// Two-arg form with yourself: 'give <item> 64' is the common one,
			// so complete counts once the first token is an item.
			if (args.Length > 0 && ItemDatabase.Has(args[0]))
				return new[] { "1", "5", "10", "20", "50", "64", "100" }
					.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			return GetItemCandidates(prefix);
		}

		if (argIndex == 2)
			return new[] { "1", "5", "10", "20", "50", "64", "100" }
				.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		return Enumerable.Empty<string>();
	}

	private static IEnumerable<string> CompleteItems(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return GetItemCandidates(prefix);
		return Enumerable.Empty<string>();
	}

	private static IEnumerable<string> CompleteKick(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0) return GetPlayerCandidates(prefix);
		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// An instance method because it reads _byName, so aliases are offered along with names.
	/// </summary>
	private IEnumerable<string> CompleteHelp(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return _byName.Keys
				.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.OrderBy(k => k, StringComparer.OrdinalIgnoreCase);
		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// A host offers every connected player's name. Without a host, only the local name is offered.
	/// Names containing a space are wrapped in quotes so Split keeps them as one token.
	/// </summary>
	private static IEnumerable<string> GetPlayerCandidates(string prefix)
	{
		var names = new List<string>();
		GameHost host = GameSession.Current?.Host;
		if (host != null)
		{
			names.AddRange(host.Players.Select(p => p.DisplayName));
		}
		else
		{
			GameSession session = GameSession.Current;
			if (session != null) names.Add(session.LocalDisplayName());
		}

		return names
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
			.Select(n => n.Contains(' ') ? "\"" + n + "\"" : n);
	}


	private static IEnumerable<string> GetItemCandidates(string prefix)
	{
		return ItemDatabase.All.Select(i => i.Id)
			.Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			.OrderBy(id => id, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// With no name, it returns the local client's vitals, else those of the host's first player. A
	/// name is resolved only through the host, so naming a player in a process without a host gives
	/// null.
	/// </summary>
	private static PlayerVitals ResolveVitals(string playerName)
	{
		GameSession session = GameSession.Current;
		if (session == null) return null;

		if (string.IsNullOrEmpty(playerName))
		{
			PlayerVitals local = session.LocalClient?.Vitals;
			if (local != null) return local;

			GameHost host = session.Host;
			if (host == null) return null;
			PlayerSession s = host.Players.FirstOrDefault();
			if (s == null) return null;
			Node3D body = s.Body3D;
			return body?.GetNodeOrNull<PlayerVitals>("Vitals");
		}

		PlayerSession playerSession = session.Host?.Resolve(playerName);
		Node3D body2 = playerSession?.Body3D;
		return body2?.GetNodeOrNull<PlayerVitals>("Vitals");
	}

	/// <summary>
	/// The first argument, if any, picks the player through ResolveVitals.
	/// </summary>
	private static string VitalsCmd(string[] args)
	{
		PlayerVitals v = ResolveVitals(args.Length > 0 ? args[0] : null);
		if (v == null) return "No player vitals found.";

		string baseText =
			$"Health:  {v.CurrentHealth:F1} / {v.MaxHealth:F1}\n" +
			$"Stamina: {v.CurrentStamina:F1} / {v.MaxStamina:F1}\n" +
			$"Sanity:  {v.CurrentSanity:F1} / {v.MaxSanity:F1}";

		// When needs are not modelled, printing hunger, thirst, pain and
		// bleeding would be telling you about a need the game is ignoring.
		// Say that instead.
		if (!PlayerVitals.NeedsModelled)
			return baseText + $"\n[{DifficultyRules.Name(DifficultyRules.Active)}: needs not modelled]";

		return baseText + $"\n" +
			$"Hunger:  {v.CurrentHunger:F1} / {v.MaxHunger:F1}\n" +
			$"Thirst:  {v.CurrentThirst:F1} / {v.MaxThirst:F1}\n" +
			$"Bleed:   {v.CurrentBleeding:F1}\n" +
			$"Pain:    {v.CurrentPain:F1}";
	}

	/// <summary>
	/// A numeric first argument is the amount, which defaults to 100, and the next token is the
	/// player. A non-numeric first argument is taken as the player name. Invariant culture makes
	/// "2.5" parse the same on any locale.
	/// </summary>
	private static string HealCmd(string[] args)
	{
		float amount = 100f;
		string playerName = null;
		if (args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
		{
			amount = parsed;
			if (args.Length > 1) playerName = args[1];
		}
		else if (args.Length > 0)
		{
			playerName = args[0];
		}

		PlayerVitals v = ResolveVitals(playerName);
		if (v == null) return "No player vitals found.";

		v.Heal(amount);

		return $"Healed {amount:F0} HP. Health is now {v.CurrentHealth:F1}/{v.MaxHealth:F1}.";
	}

	/// <summary>
	/// "raw" may appear anywhere after the amount. The first other token is the player, and later
	/// tokens are ignored. Damage dealt is measured as the drop in health. A hit of 30 that takes
	/// health from 100 to 82 reports 18 with "(30 blunted by armour)".
	/// </summary>
	private static string DamageCmd(string[] args)
	{
		if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
			return "Usage: damage <amount> [player]";

		bool raw = false;
		string playerName = null;
		for (int i = 1; i < args.Length; i++)
		{
			if (string.Equals(args[i], "raw", StringComparison.OrdinalIgnoreCase))
				raw = true;
			else if (playerName == null)
				playerName = args[i];
		}

		PlayerVitals v = ResolveVitals(playerName);
		if (v == null) return "No player vitals found.";

		float before = v.CurrentHealth;
		if (raw)
			v.TakeDamage(amount);
		else
			v.TakeHit(amount);

		float dealt = before - v.CurrentHealth;
		string note = raw
			? " (raw)"
			: dealt < amount - 0.05f ? $" ({amount:F0} blunted by armour)" : string.Empty;

		return $"Dealt {dealt:F1} damage{note}. Health is now {v.CurrentHealth:F1}/{v.MaxHealth:F1}.";
	}

	/// <summary>
	/// Sets stamina to the given value clamped to 0–MaxStamina; it is not added to the current
	/// value.
	/// </summary>
	private static string StaminaCmd(string[] args)
	{
		if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
			return "Usage: stamina <amount> [player]";

		string playerName = args.Length > 1 ? args[1] : null;
		PlayerVitals v = ResolveVitals(playerName);
		if (v == null) return "No player vitals found.";

		v.CurrentStamina = Mathf.Clamp(amount, 0f, v.MaxStamina);
		return $"Stamina set to {v.CurrentStamina:F1}/{v.MaxStamina:F1}.";
	}

	/// <summary>
	/// Works only on this process's own client, never on another player.
	/// </summary>
	private static string DieCmd()
	{
		PlayerVitals v = GameSession.Current?.LocalClient?.Vitals;
		if (v == null) return "No local character to kill (this is a console with no player of its own).";

		if (v.IsDead) return "You are already dead.";

		v.Kill();
		return "You died.";
	}


	/// <summary>
	/// A first argument of mobs, animals or zombies is a group, checked before species ids. An
	/// argument that is neither a group nor a species id is treated as a player. The radius
	/// defaults to 150 and is clamped to 1–2000, so 0.5 becomes 1.
	/// </summary>
	private static string KillCmd(string[] args)
	{
		if (args.Length == 0) return "Usage: kill <mobs|animals|zombies|species|player> [radius]";

		GameSession session = GameSession.Current;
		if (session == null) return "No world is running.";

		string group = args[0];

		// No host in this process: the only thing it can reach is its own
		// character, and naming that group or player is how you ask for it.
		GameHost host = session.Host;
		if (host == null)
		{
			PlayerController body = session.LocalClient?.Body;
			string own = body != null ? GameSession.DisplayNameOf(body) : null;
			// A process without a host may only name its own display name or its own peer id, and
			// that is handled as die.
			bool self = own != null &&
						(string.Equals(group, own, StringComparison.OrdinalIgnoreCase) ||
						 group == NetworkService.Instance.LocalPeerId.ToString(CultureInfo.InvariantCulture));
			if (!self) return "Only the host can kill creatures or other players. Use /die for yourself.";
			return DieCmd();
		}

		string lower = group.ToLowerInvariant();
		bool isGroup = lower is "mobs" or "animals" or "zombies";
		bool isSpecies = !isGroup && AnimalDatabase.Has(lower);

		if (!isGroup && !isSpecies)
		{
			// Not a group and not a species, so it has to be a player.
			PlayerSession target = host.Resolve(group);
			if (target == null)
				return $"No player, creature group or species called '{group}'. Try mobs, animals, zombies or a species id.";

			PlayerVitals vitals = target.Body3D?.GetNodeOrNull<PlayerVitals>("Vitals");
			if (vitals == null) return target.DisplayName + " has no body to kill.";
			if (vitals.IsDead) return target.DisplayName + " is already dead.";

			vitals.Kill();
			return $"Killed {target.DisplayName}.";
		}

		float radius = DefaultKillRadius;
		if (args.Length > 1 &&
			!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
			return $"'{args[1]}' is not a radius in metres.";
		radius = Mathf.Clamp(radius, 1f, 2000f);

		AnimalField animals = session.Animals;
		if (animals == null) return "Wildlife is not running in this session.";

		// Measured flat: a player jumping or standing on a rock should not let a
		// deer a few metres below out of the kill.
		List<Vector3> centres = host.Players.Select(p => p.Body3D)
			.Where(b => b != null && GodotObject.IsInstanceValid(b))
			.Select(b => b.GlobalPosition)
			.ToList();
		if (centres.Count == 0) return "No player is in the world to measure the radius from.";

		// The matching animals are collected into a list before any damage is dealt, so kills made
		// during the loop do not change which animals were chosen.
		List<AnimalRecord> caught = animals.Animals
			.Where(a => !a.IsDead && Matches(a.Species, lower, isSpecies))
			.Where(a => centres.Any(c => FlatDistance(c, a.Position) <= radius))
			.ToList();

		int killed = 0;
		foreach (AnimalRecord victim in caught)
		{
			// Each victim is pushed away from the nearest player, flat on the ground and with
			// length 4. Offsets of 0.1 m or less get no push, so a near-zero vector is never
			// normalised.
			Vector3 centre = centres
				.OrderBy(c => FlatDistance(c, victim.Position))
				.First();

			Vector3 push = victim.Position - centre;
			push.Y = 0f;
			Vector3 direction = push.LengthSquared() > 0.01f ? push.Normalized() * 4f : Vector3.Zero;

			// More than its whole pool in one go, so this is death and not a
			// wound a heal could carry it past.
			if (animals.ServerDamage(victim.Id, victim.Species.MaxHealth * 10f,
				    Quarry.None, direction, HitZone.Body))
				killed++;
		}

		string noun = isSpecies ? AnimalDatabase.Get(lower).DisplayName : lower;
		return killed > 0
			? $"Killed {killed} {noun} within {radius:0} m of a player."
			: $"No {noun} within {radius:0} m of a player.";
	}

	/// <summary>
	/// A species argument matches its exact id, ignoring case. "zombies" takes ids containing
	/// "zombie", "animals" takes every other id, and "mobs" takes them all.
	/// </summary>
	private static bool Matches(AnimalSpecies species, string group, bool isSpecies)
	{
		bool zombie = species.Id.Contains("zombie", StringComparison.OrdinalIgnoreCase);
		return isSpecies ? string.Equals(species.Id, group, StringComparison.OrdinalIgnoreCase)
			: group switch
			{
				"zombies" => zombie,
				"animals" => !zombie,
				_ => true,
			};
	}

	
	/// <summary>
	/// Ignores height, so (0,5,0) and (3,0,4) are 5 apart.
	/// </summary>
	private static float FlatDistance(Vector3 a, Vector3 b)
	{
		var delta = new Vector2(a.X - b.X, a.Z - b.Z);
		return delta.Length();
	}

	/// <summary>
	/// The first position offers the groups, the species ids and player names. The second offers a
	/// few preset radii.
	/// </summary>
	private static IEnumerable<string> CompleteKill(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
			return new[] { "mobs", "animals", "zombies" }
				.Concat(AnimalDatabase.All.Select(s => s.Id).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
				.Where(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.Concat(GetPlayerCandidates(prefix));
		if (argIndex == 1)
			return new[] { "25", "50", "150", "500" }
				.Where(r => r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		return Enumerable.Empty<string>();
	}

	/// <summary>
	/// The first position offers channel names, preset keys and the three extra words; the array is
	/// sized for exactly those. Every later position offers the same four values, whatever the
	/// index.
	/// </summary>
	private static IEnumerable<string> CompleteScreenFx(string[] args, int argIndex, string prefix)
	{
		if (argIndex == 0)
		{
			string[] channels = ScreenEffects.ChannelNames;
			var presets = ScreenEffects.Presets.Keys;
			string[] combined = new string[channels.Length + presets.Count + 3];
			int i = 0;
			foreach (string ch in channels) combined[i++] = ch;
			foreach (string pr in presets) combined[i++] = pr;
			combined[i++] = "heart";
			combined[i++] = "lungs";
			combined[i++] = "auto";
			
			return combined
				.Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}
		
		return new[] { "0", "0.5", "1", "auto" }
			.Where(o => o.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Sets sanity to the given value clamped to 0–MaxSanity, like the stamina command.
	/// </summary>
	private static string SanityCmd(string[] args)
	{
		if (args.Length == 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
			return "Usage: sanity <amount> [player]";

		string playerName = args.Length > 1 ? args[1] : null;
		PlayerVitals v = ResolveVitals(playerName);
		if (v == null) return "No player vitals found.";

		v.CurrentSanity = Mathf.Clamp(amount, 0f, v.MaxSanity);
		return $"Sanity set to {v.CurrentSanity:F1}/{v.MaxSanity:F1}.";
	}
}
