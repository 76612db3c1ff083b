using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Bots;
using Zalteno.Core.Net;
using Zalteno.Core.World.Weather;

#nullable enable
namespace Zalteno.Core.Server
{
	/// <summary>
	/// Registers every built-in console command as an inspectable <see cref="ConsoleCommand"/>.
	/// <para>
	/// <b>This is the place to extend the console.</b> Add a command by calling
	/// <c>ConsoleCommandRegistry.Register(...)</c> with a name, an argument spec, and a handler —
	/// the autocomplete, <c>help</c>, in-line usage and <c>--help</c> flags all pick it up from this
	/// single declaration. Names may be multi-word (<c>spawn mesh</c>) and may carry aliases.
	/// </para>
	/// <para>
	/// Every command is registered ahead of time, so arguments get proper sub-completions rather
	/// than a generic "any token" fallback. For deep behaviour (opening a UI, querying a subsystem)
	/// prefer the focused helper classes — <see cref="Talk"/> drives Echelon — and keep the handler
	/// here as a thin front end.
	/// </para>
	/// <b>Conventions for new commands:</b>
	/// <list type="bullet">
	///   <item>Write results to the console through the event bus (<c>_bus.AddTextEvent</c>), never with <c>GD.Print</c>.</item>
	///   <item>Structured non-text output (image/attachment) uses <see cref="Output"/>.</item>
	///   <item>UI-heavy commands are plugins so they can ship signed source.</item>
	///   <item>Declare aliases with <c>aliases:</c>, completions with runtime sources or plain value lists.</item>
	/// </list>
	/// </summary>
	public sealed partial class ConsoleCommands
	{

		// Autocomplete vocabularies — one constant per kit flag (`arm`, `nobuild`, …), shared by
		// `spawn bot` and `spawn clone` so the two never disagree.
		static readonly string[] BotSubcommands     = { "list", "land", "info", "idle", "kick", "goto", "move", "mine", "make", "hunt", "heal", "halt", "chop", "exit", "sail", "stop", "free", "auto", "raid", "ls", "rm", "tp", "go", "ai", "iq", "status", "remove", "follow", "patrol", "engage", "forage", "stance", "gather", "pickup", "defend", "bubble", "despawn", "persist", "harvest", "dropoff", "deliver", "deposit", "kit", "fly", "say", "guard", "route", "craft", "build", "board", "enter", "leave", "fetch", "drive", "debug", "medic", "intel", "construct", "disembark", "intelligence" };
		static readonly string[] RouteSubcommands   = { "set", "add", "mine", "medic", "forum", "shop", "skills", "hang", "arena", "stop" };
		static readonly string[] HuntSubcommands    = { "deer", "rabbit" };
		static readonly string[] StanceNames        = { "passive", "neutral", "aggressive", "hold" };
		static readonly string[] DropoffSubcommands = { "clear", "off" };
		/// <summary>
		/// Build-mode keyword forms returned: <c>spawn build [free|peaceful|gather]</c>. These exist so
		/// tests, scripts, and saved defaults can pass a keyword where the raw byte would be unreadable
		/// — byte semantics: 0=free (autonomous), nonzero=peaceful, 2=gather.
		/// </summary>
		static readonly string[] BuildModeKeywords  = { "free", "peaceful", "gather" };
		static readonly string[] BubbleKeywords     = { "enable", "disable", "skip", "now" };
		/// <summary>Accepted forms for <c>spawn vehicle type &lt;n&gt;</c>: symbolic keywords, not a
		/// brittle byte to memorize — resolved by <see cref="ParseVehicleType"/>.</summary>
		static readonly string[] VehicleTypeKeywords = { "car", "gyro", "heavycanon", "stealthcanon", "jobjet", "chainsword" };
		// The chat-line commands (confirm / say / bot) carry no fieldspec: they append to or take the
		// rest of the line as free text, which the schema-driven handler sets up directly.

		readonly Action _requestShutdown;
		readonly Action _requestQuit;

		/// The subcommands `vehicle` takes.
		static readonly string[] VehicleCommands = { "spawn", "list", "board", "engine", "cloak", "fix", "fit", "unfit", "wreck", "lift", "remove", "wrecks" };
		/// Quick-pick item counts: small <see cref="ItemSpawner"/> batches and large
		/// <see cref="CraftableSpawner"/> batches.
		static readonly string[] SmallQuantities = { "1", "5", "10" };
		static readonly string[] LargeQuantities = { "1", "5", "10", "50" };
		/// Day and year mutation options
		static readonly string[] DayYearOffsets = { "+1", "-1", "+100" };
		static readonly string[] SiegeCommands = { "start", "stop" };
		static readonly string[] KillTargets = { "mobs", "animals", "zombies" };
		static readonly string[] KillRadii = { "25", "75", "150", "300" };
		static readonly string[] UpdateCommands = { "check", "status", "enable", "disable" };
		static readonly string[] BirdCommands = { "pass", "lift" };
		static readonly string[] MapCommands = { "reveal", "reset" };
		static readonly string[] SkillsSwitch = { "on", "off" };

		/// <summary>Color tags for console help text.</summary>
		public const string CommandColor   = "#7dd3fc"; // sky blue — the command token
		public const string ParameterColor = "#e6c07b"; // accent tan — arguments, options, values
		public const string DescriptionColor = "#94a3b8"; // quiet grey — help/description text
		public const string HeaderColor    = "#6cb6d9"; // muted blue — table/section headers
		public const string MutedColor     = "#64748b"; // deep gray — table placeholders, "enabled" labels

		/// <summary>Max visible column widths for the scriptable-command help table. Usage sits in its own column so a
		/// long signature ("medic target &lt;handle&gt;") no longer shares a line with its own description and pushes it
		/// off screen — longer text word-wraps inside the column instead.</summary>
		internal const int HelpUsageMax = 24;
		internal const int HelpSummaryMax = 60;

		// `music` takes a mood, then an optional sky: the names of MusicMood and MusicSky, completed locally.
		static readonly string[] MusicMoods     = Enum.GetNames<Audio.MusicMood>().Select(n => n.ToLowerInvariant()).ToArray();
		static readonly string[] MusicSkies = Enum.GetNames<Audio.MusicSky>().Select(n => n.ToLowerInvariant()).ToArray();
		static readonly string[] DuskFogPresets = { "on", "off", "toggle", "event" };
		/// <summary>
		/// "set" is offered only as a first word; after it the second list completes the preset names.
		/// </summary>
		static readonly string[] TimePresets = { "afternoon", "dawn", "day", "dusk", "midnight",
			"morning", "night", "noon", "set", "sunrise", "sunset" };
		static readonly string[] TimeSetPresets = { "afternoon", "dawn", "day", "dusk", "midnight",
			"morning", "night", "noon", "sunrise", "sunset" };
		/// <summary>Default kill radius (m) when the command omits one.</summary>
		const float DefaultKillRadius = 150.0f;
		/// <summary>Built-in <c>tp</c> destinations. Game-specific places and prefab spots are appended
		/// per-world from <c>world.json</c>; none are hardcoded any more.</summary>
		static readonly string[] TpPlaces = { "base", "spawn" };

		/// <summary>
		/// Case-insensitive test that accepts the same words as BotSubcommands, so a verb added to
		/// one list should be added to the other.
		/// </summary>
		static bool IsBotVerb(string token) => token.ToLowerInvariant() switch
		{
			"list" or "ls" or "remove" or "status" or "info" or "free" or "auto" or "raid" or "idle" or "kick"
				or "goto" or "move" or "hunt" or "follow" or "patrol" or "engage" or "forage" or "stance"
				or "gather" or "pickup" or "defend" or "guard" or "bubble" or "despawn" or "persist"
				or "harvest" or "dropoff" or "deliver" or "deposit" or "kit" or "fly" or "say" or "tp" or "go"
				or "ai" or "iq" or "route" or "rm" or "craft" or "build" or "board" or "enter" or "leave"
				or "fetch" or "drive" or "mine" or "make" or "medic" or "heal" or "halt" or "chop"
				or "exit" or "sail" or "stop"
				or "debug" or "land" or "intel" or "construct" or "disembark" or "intelligence" => true,
			_ => false,
		};

		/// <summary>
		/// Spawns one or more persistent AI-controlled <see cref="PlayerController"/> entries.
		/// <c>spawn bot</c> spawns one in a neutral clothing mix; <c>spawn 6</c> spawns six, staggered in a
		/// ring so none spawn inside another or the player. A bot is tracked ahead of any fake friend so it
		/// uses a distinct <see cref="BotNameGenerator"/> handle and joins no friend list ("fake friends" were
		/// removed). It loads zalteno's AI and an idle/wander autonomy loop (<see cref="BotEntry.FreeWillEnabled"/>),
		/// so a stray on-demand bot wanders on one mote of free will instead of standing still — it joins the
		/// same distance-gated tick as persistent bots and stops ticking once you move a full bubble away, so
		/// standing around takes no ongoing CPU. <c>spawn bot &lt;name&gt;</c> names it (numbered when
		/// staggered); <c>spawn bot persist</c> keeps it across sessions with its tamed/wander state;
		/// <c>spawn bot &lt;n&gt; goto|follow|guard [args]</c> directs it. If the player body is absent (dead or
		/// mid-transition) the bot is still tracked and spawned later.
		/// </summary>
		static string SpawnBotCmd(string[] args)
		{
			GameSession? session = GameSession.Current;
			// Only the authority's host may spawn, so clients get the refusal message.
			GameHost? host = session?.IsAuthority == true ? session.Host : null;
			if (host == null) return "Only the host can spawn bots.";
			BotField field = session!.Bots;

			int count = 1;
			string? baseName = null;
			int? presetTeam = null;
			string? presetKit = null;
			float? presetIntelligence = null;
			bool persist = false;
			bool atCamp = false;
			Vector3? exactPlace = null;
			string[]? directive = null;

			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				string lower = a.ToLowerInvariant();
				// Checked before every option, so from the first order word on the rest of the
				// line is the order and its arguments, never a name or option. `persist` and `kit`
				// are not in this list, so they stay spawn options.
				if (lower is "goto" or "hunt" or "heal" or "land" or "free" or "auto" or "raid" or "idle" or "stop" or "follow" or "engage"
					or "stance" or "gather" or "pickup" or "defend" or "guard" or "craft" or "build" or "board" or "drive" or "dropoff" or "fly")
				{
					directive = args[i..];
					break;
				}
				if (lower is "persist" or "save" or "--persist")
				{
					persist = true;
				}
				else if (lower == "camp")
				{
					atCamp = true;
				}
				else if (lower.StartsWith("team=", StringComparison.Ordinal))
				{
					string raw = a["team=".Length..];
					if (!int.TryParse(raw, out int t)) return $"Invalid team '{raw}'.";
					presetTeam = t;
				}
				else if (lower == "team" && i + 1 < args.Length)
				{
					if (!int.TryParse(args[++i], out int t)) return $"Invalid team '{args[i]}'.";
					presetTeam = t;
				}
				else if (lower.StartsWith("kit=", StringComparison.Ordinal))
				{
					presetKit = a["kit=".Length..];
				}
				else if (lower == "kit" && i + 1 < args.Length)
				{
					presetKit = args[++i];
				}
				else if (lower.StartsWith("intel=", StringComparison.Ordinal) || lower.StartsWith("iq=", StringComparison.Ordinal))
				{
					// Takes the text after the first '=' and parses it culture-invariantly, so
					// "0.5" reads the same under any locale. Out-of-range values are clamped, not
					// rejected.
					if (!float.TryParse(a[(a.IndexOf('=') + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out float iv))
						return $"Invalid intelligence '{a[(a.IndexOf('=') + 1)..]}'. Use 0.0 to 1.0.";
					presetIntelligence = BotIntelligence.Clamp(iv);
				}
				else if (lower is "intel" or "iq" or "intelligence" && i + 1 < args.Length)
				{
					if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out float iv))
						return $"Invalid intelligence '{args[i]}'. Use 0.0 to 1.0.";
					presetIntelligence = BotIntelligence.Clamp(iv);
				}
				else if (a.StartsWith('@'))
				{
					// Only the first two fields are read and y is set to 0. Empty fields are
					// dropped, so "@12.5,-40" gives (12.5, 0, -40) and "@1,,2" gives (1, 0, 2).
					string[] xz = a[1..].Split(',', StringSplitOptions.RemoveEmptyEntries);
					if (xz.Length >= 2 && float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
						&& float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
					{
						exactPlace = new Vector3(x, 0f, z);
					}
					else
					{
						return $"Invalid coordinates '{a}'. Use @x,z.";
					}
				}
				else if (i == 0 && int.TryParse(a, out int n))
				{
					if (n < 1 || n > field.MaxBots) return $"Bot count must be between 1 and {field.MaxBots}.";
					count = n;
				}
				else if (baseName == null)
				{
					baseName = a;
				}
				else
				{
					return $"Unknown option '{a}'. Usage: spawn bot [count|name] [team <1-3>] [kit <id>] [persist] [camp|@x,z] [goto|follow|guard ...]";
				}
			}

			PlayerSession? user = DefaultPlayer(host);

			// Stagger around the first bot's anchor so none spawn overlapping another or the player. An
			// `@x,z` anchor places the whole batch there instead.
			Vector3? anchor = null;
			float? anchorYaw = null;
			// `@x,z` wins over `camp`. With `camp`, or with no valid body, the anchor stays null,
			// so no ring offset or yaw is applied and placement is left to field.Spawn.
			if (exactPlace != null)
			{
				anchor = exactPlace;
			}
			else if (!atCamp && user?.Body3D is PlayerController ru && GodotObject.IsInstanceValid(ru))
			{
				// Godot nodes face -Z, so this is the body's forward.
				Vector3 front = -ru.Basis.Z;
				// Spawn the bot in front of wherever the body faces — the model yaw on a posed model,
				// the body's own yaw on the plain character (see ModelYaw).
				if (ru.GetNodeOrNull<Node3D>(ru.ModelPath) is not null)
				{
					float fy = ru.ModelYaw;
					// Yaw to a flat forward vector: yaw 0 gives (0,0,-1).
					front = new Vector3(-Mathf.Sin(fy), 0f, -Mathf.Cos(fy));
				}
				anchor = ru.GlobalPosition + front * 3.5f;
				// Faces the bot back at the player under the same yaw convention as above, where
				// forward is (-sin, 0, -cos): the yaw is atan2 of the anchor-to-player vector plus
				// π. Body at the origin, anchor at (0,0,-3.5): atan2(0, 3.5) + π = π, so the bot's
				// forward is (0,0,+1), toward the player.
				anchorYaw = (float)(Mathf.Atan2(ru.GlobalPosition.X - anchor.Value.X, ru.GlobalPosition.Z - anchor.Value.Z) + Math.PI);
			}

			var spawnedEntries = new List<BotEntry>();
			// Only a batch is spread on a ring of radius 1.6 around the anchor, with an `@x,z`
			// anchor too. For count 4 the angles are 0, 90, 180 and 270 degrees, giving offsets
			// (0,1.6), (1.6,0), (0,-1.6) and (-1.6,0). A single bot sits on the anchor itself.
			for (int i = 0; i < count; i++)
			{
				Vector3? place = anchor;
				if (place != null && count > 1)
				{
					float ang = (float)(i * Math.PI * 2.0 / count);
					const float radius = 1.6f;
					place = place.Value + new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius);
				}
				// One bot takes the name as given. A batch gets " 1", " 2", … appended, and no
				// name passes null.
				string? n = count == 1 ? baseName : baseName != null ? $"{baseName} {i + 1}" : null;
				// Stops at the first failure. Bots already spawned are kept and the message
				// reports how many got through.
				if (!field.Spawn(n, presetTeam, presetKit, persist, place, anchorYaw, out BotEntry? entry, out string failure,
						intelligence: presetIntelligence))
					return spawnedEntries.Count == 0 ? failure : $"Spawned {spawnedEntries.Count} bot(s), then stopped: {failure}";
				spawnedEntries.Add(entry!);
			}

			string dirs = string.Empty;
			if (directive is { Length: > 0 })
			{
				Node3D? actor = user?.Body3D;
				// spawnedEntries is never empty here, because a failure on the first bot returns
				// earlier. Order targets fall back to the first bot's position, then to the
				// origin, when the player body is gone.
				Vector3 playerPos = actor != null && GodotObject.IsInstanceValid(actor) ? actor.GlobalPosition : (spawnedEntries[0].Body?.GlobalPosition ?? Vector3.Zero);
				string dirResult = ApplyBotOrder(session, host, field, spawnedEntries, directive[0].ToLowerInvariant(),
					directive[1..], user, playerPos);
				dirs = " " + dirResult;
			}

			if (spawnedEntries.Count == 1)
			{
				BotEntry entry = spawnedEntries[0];
				// Reads the team back from session.Teams instead of presetTeam, so it shows what
				// the spawn actually assigned.
				int team = session.Teams.TeamOf(entry.PeerId);
				string tag = entry.Persist ? ", persist" : string.Empty;
				string state = entry.FreeWillEnabled ? ", free" : ", idle";
				return $"Spawned bot {entry.Session.DisplayName} (peer {entry.PeerId}, {SessionRules.TeamName(team)}, kit {entry.KitId}, intel {entry.Intelligence:0.00}{state}{tag}).{dirs}";
			}
			string names = string.Join(", ", spawnedEntries.Select(b => $"{b.Session.DisplayName} (T{session.Teams.TeamOf(b.PeerId)})"));
			return $"Spawned {spawnedEntries.Count} bots: {names}.{dirs}";
		}
	}
}
