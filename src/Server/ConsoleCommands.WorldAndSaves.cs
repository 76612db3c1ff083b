/*
 * Console command handlers for music, the map fog, world systems, the clock and calendar, dusk
 * fog, weather, world cycles, terrain digging, tree growth, saves and backups, and Root chambers,
 * plus tab-completion helpers, an argument splitter and a duration formatter. Each handler returns
 * the reply text for the console. Most handlers reach live state through static accessors such as
 * GameSession.Current, TimeManager.Instance or WeatherManager.Instance, and return an explanatory
 * message instead of acting when that state is absent. Commands that change the shared world first
 * check that this process is the host or the authority. Each completer takes the index of the word
 * being typed and its partial text, and filters a candidate list by case-insensitive prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World.Foliage;
using Godot;

namespace Zalteno.Core.Server
{
	public sealed partial class ConsoleCommands
	{
		/// <summary>
		/// Choose the music by hand: which mood, on which weather. Without
		/// <c>next</c> the change waits for a natural cut, so a song in progress
		/// finishes first.
		/// </summary>
		static string MusicCmd(string[] args)
		{
			// With no music director the command only replies; nothing else is touched.
			var director = Audio.MusicDirector.Instance;
			if (director == null) return "No music here: this machine is silent.";
			// A bare `music` only reports the director's state.
			if (args.Length == 0) return director.Describe();
			// Lowercasing lets the keywords below match in any case; the mood parse below ignores
			// case on its own.
			string first = args[0].ToLowerInvariant();
			if (first == "next" || first == "skip" || first == "change")
				return director.PlayNow();
			if (first == "stop" || first == "off" || first == "silence")
				return director.StopNow();
			// Enum.TryParse also accepts numeric text and can return an undefined value, so
			// IsDefined drops undefined numbers and the int.TryParse check refuses numeric words
			// outright: "0" parses as a mood but is still rejected, and only mood names get
			// through.
			if (!Enum.TryParse<Audio.MusicMood>(first, true, out var mood) ||
				!Enum.IsDefined(typeof(Audio.MusicMood), mood) || int.TryParse(first, out _))
				return "Usage: music [next|stop|<mood> [seed] [sky]] (moods: " + string.Join(", ", MusicMoods) + ")";
			// Both stay null unless given, so PlayNow receives null for whatever the user left
			// out; a later word overwrites an earlier one, so "music calm 3 5" plays with seed 5.
			int? seed = null;
			Audio.MusicSky? sky = null;
			foreach (var arg in args[1..])
			{
				// Each trailing word is tried as a seed before a sky, so any word that parses as
				// an int is taken as a seed and never as a sky.
				if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
					seed = n;
				else if (Enum.TryParse<Audio.MusicSky>(arg, true, out var built) &&
						Enum.IsDefined(typeof(Audio.MusicSky), built))
					sky = built;
				else return $"'{arg}' is neither a seed (a whole number) nor a sky ({string.Join(", ", MusicSkies)}).";
			}
			// Passes the mood and the optional seed and sky in a single call to the director.
			return director.PlayNow(mood, seed, sky);
		}

		/// <summary>
		/// argIndex is the position of the word being completed and prefix is what has been typed
		/// of it so far.
		/// </summary>
		static IEnumerable<string> CompleteMusic(string[] args, int argIndex, string prefix)
		{
			// The first word offers "next", "stop" and the moods; the aliases skip, change, off
			// and silence are accepted by MusicCmd but not offered here.
			if (argIndex == 0)
				return new[] { "next", "stop" }.Concat(MusicMoods)
					.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			// After the first word, only a mood makes a seed or a sky make sense.
			if (args.Length == 0 || !MusicMoods.Contains(args[0].ToLowerInvariant()))
				return Array.Empty<string>();
			// Every position after a mood offers skies; seeds are free numbers, so none are
			// suggested.
			return MusicSkies.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		static IEnumerable<string> CompleteBirds(string[] args, int argIndex, string prefix)
		{
			// Only the first word has candidates; later words complete to nothing.
			if (argIndex != 0) return Array.Empty<string>();
			return BirdCommands.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		static IEnumerable<string> CompleteUpdate(string[] args, int argIndex, string prefix)
		{
			// As with birds, only the first word completes.
			if (argIndex != 0) return Array.Empty<string>();
			return UpdateCommands.Where(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		// --- /map (the operator lever) -----------------------------------------
		//
		// The fog in MapFog is normally cleared casually: every settlement
		// reveals a radius of it as you stand in it. These two commands exist
		// for testing and for an admin who wants the map open.
		static string MapCmd(string[] args)
		{
			// The local client and its MapFog child node are both looked up null-safely, and
			// either one missing gives the same reply.
			GameClient client = GameSession.Current?.LocalClient;
			Client.Map.MapFog fog = client?.GetNodeOrNull<Client.Map.MapFog>("MapFog");
			if (client == null || fog == null) return "No map here: there is no local character.";
			// With no argument the empty word falls through to the usage line.
			string sub = args.Length == 0 ? string.Empty : args[0].ToLowerInvariant();
			switch (sub)
			{
				case "reveal":
				{
					// One timestamp from Catchup.Now goes to RevealChunks in both the radius and
					// the whole-map branches.
					double now = Catchup.Now;
					if (args.Length > 1)
					{
						// `/map reveal <radius in metres>`: uncover a round area around
						// this character, the same walk a settlement does passively.
						if (!float.TryParse(args[1], NumberStyles.Float,
								CultureInfo.InvariantCulture, out float asked) || asked <= 0f)
							return "Usage: map reveal [radius in metres]";
						// The body's X and Z become the 2D map point, since in Godot Y is up and
						// the map lies on the ground plane.
						PlayerController body = client.Body;
						if (body == null) return "No character to reveal around.";
						// The reply reports the count returned by RevealChunks as new chunks.
						int newly = fog.RevealChunks(
							new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z), asked, now);
						// The radius is printed with no decimals, so 250.6 shows as "251 m".
						return $"Revealed the map within {asked:0} m of you ({newly} new chunks).";
					}
					// `/map reveal` on its own: the whole landmass, for the test
					// and admin case. This sets the local fog only.
					float radius = (World.WorldRuntime.Current?.Preset.WorldRadius ?? 20000f) + 2000f;
					// No heightfield in hand here, so the walk is the bounding
					// square (the accepted fallback): a client with no
					// authority to ask has nothing to trim the disc against.
					int revealed = fog.RevealChunks(Vector2.Zero, radius, now);
					return $"Revealed the whole map ({revealed} new chunks).";
				}
				case "reset":
				{
					// The count is read before ResetAll so the reply can say how many chunks were
					// forgotten.
					int revealed = fog.RevealedChunks;
					fog.ResetAll();
					return $"The map is back under fog ({revealed} chunks forgotten).";
				}
				default:
					return "Usage: map <reveal [radius]|reset>";
			}
		}

		static IEnumerable<string> CompleteMap(string[] args, int argIndex, string prefix)
		{
			if (argIndex != 0) return Array.Empty<string>();
			return MapCommands.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		static string WorldCmd(string[] args)
		{
			// A bare `world` prints information even when no runtime exists.
			if (args.Length == 0) return WorldInfo();
			var runtime = World.WorldRuntime.Current;
			if (runtime == null)
			{
				var session = GameSession.Current;
				// A session that exists but is not Running is reported as loading, with its
				// current step, or "loading..." when the step is empty.
				if (session != null && session.State != GameSession.SessionState.Running)
				{
					string step = string.IsNullOrEmpty(session.LoadingStep) ? "loading..." : session.LoadingStep;
					return $"World '{session.SessionName}' ({session.WorldPresetId}) is still loading: {step}";
				}
				return "No world is running.";
			}
			// Exactly two words are needed, and "on" or "off" must be lowercase: "ON" gets the
			// usage line.
			if (args.Length != 2 || (args[1] != "on" && args[1] != "off"))
				return "Usage: world [<system> <on|off>]";
			// The runtime's reply to the toggle is passed straight back.
			return runtime.SetSystemActive(args[0], args[1] == "on");
		}

		static string Time(string[] args)
		{
			var tm = TimeManager.Instance; if (tm == null) return "TimeManager not found.";
			// D2 pads the clock, so 7:05 prints as "07:05".
			if (args.Length == 0) return $"Current time is {tm.Hour:D2}:{tm.Minute:D2} ({tm.CurrentPhase}) on Year {tm.Year} Day {tm.DayOfYear}.";
			// The words are rejoined so that a multi-word phrase is parsed as one string.
			string input = string.Join(" ", args);
			// A relative shift is tried first; only input that is not a shift is read as an
			// absolute time of day.
			if (TimeManager.TryParseTimeShift(input, out double offset)) { tm.RequestShiftTime(offset); return $"Time changed to {tm.Hour:D2}:{tm.Minute:D2} on Year {tm.Year} Day {tm.DayOfYear}."; }
			// The current hour and minute are handed to the parser as defaults; the target is
			// seconds since midnight, so 14:30 gives 14*3600 + 30*60 = 52200.
			if (TimeManager.TryParseTime(input, out int h, out int m, tm.Hour, tm.Minute)) { double target = (h * 3600) + (m * 60); tm.RequestSetTime(target); return $"Time changed to {h:D2}:{m:D2}."; }
			return "Could not parse time: " + input;
		}

		static IEnumerable<string> CompleteDuskFog(string[] args, int argIndex, string prefix)
		{
			// Only the first word has presets.
			if (argIndex == 0)
				return DuskFogPresets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			return Array.Empty<string>();
		}

		static string DuskFogCmd(string[] args)
		{
			var celestial = CelestialController.Instance;
			if (celestial == null) return "CelestialController not found.";

			// No argument: the state of play, readable without changing it.
			if (args.Length == 0)
			{
				// The game clock's time of day is used when a TimeManager exists, otherwise the
				// celestial controller's editor time; the reply prints it in hours.
				float time = TimeManager.Instance?.GetTimeOfDayFloat() ?? celestial.EditorTimeOfDay;
				float factor = celestial.ComputeDuskFogFactor(time);
				int day = celestial.GetCurrentDayIndex();
				int seed = celestial.GetWorldSeed();
				bool today = celestial.IsSpecialDuskFogActiveToday;
				// The countdown comes from the day index and the world seed; zero or less reads
				// "none soon", and an event scheduled today takes precedence over the countdown.
				int nextIn = CelestialController.GetDaysUntilNextEvent(day, seed);
				string next = today ? "SCHEDULED TODAY" : nextIn > 0 ? $"in {nextIn} day(s)" : "none soon";
				// Precedence: a forced override first, then an active special event, then an event
				// scheduled for today, then inactive.
				string state = celestial.ForceDuskFog ? "FORCED ON"
					: celestial.IsSpecialDuskFogActive ? "ACTIVE SPECIAL EVENT"
					: today ? "SCHEDULED TODAY (awaiting dusk)" : "INACTIVE";
				return $"Special Dusk Fog: {state} | Event Day: {next} | Factor: {factor:0.00} | Intensity: {celestial.DuskFogIntensity:0.00} | Time: {time:0.00}h.";
			}

			string sub = args[0].ToLowerInvariant();
			switch (sub)
			{
				case "event":
					// `event` flips only ForceSpecialEvent and leaves ForceDuskFog and the
					// intensity untouched.
					celestial.ForceSpecialEvent = !celestial.ForceSpecialEvent;
					return "Special Dusk Fog Event override toggled: " + (celestial.ForceSpecialEvent ? "FORCED TODAY" : "AUTOMATIC SCHEDULE") + ".";
				case "on" or "enable" or "true" or "1":
					celestial.ForceDuskFog = true;
					// An optional second word sets the intensity clamped to 0..1, so "on 1.7"
					// gives 1.00; a missing or unparsable value gives 1.0.
					celestial.DuskFogIntensity = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float iOn) ? Mathf.Clamp(iOn, 0f, 1f) : 1.0f;
					return $"Dusk volumetric fog forced ON (intensity: {celestial.DuskFogIntensity:0.00}).";
				// Both overrides are cleared. "0" matches here before the numeric default, so
				// "/duskfog 0" turns the fog off, while "0.0" falls to the default and forces it
				// on at intensity 0.00.
				case "false" or "off" or "disable" or "0":
					celestial.ForceDuskFog = false;
					celestial.ForceSpecialEvent = false;
					return "Dusk volumetric fog override disabled (resumed clock-driven schedule).";
				case "toggle":
					// `toggle` flips only the force flag and keeps the last intensity.
					celestial.ForceDuskFog = !celestial.ForceDuskFog;
					return "Dusk volumetric fog override toggled: " + (celestial.ForceDuskFog ? "ON" : "OFF") + ".";
				default:
					// Any other number forces the fog on with that value clamped, so "0.4" gives
					// 0.40 and "3" gives 1.00.
					if (float.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
					{
						celestial.ForceDuskFog = true;
						celestial.DuskFogIntensity = Mathf.Clamp(val, 0f, 1f);
						return $"Dusk volumetric fog forced ON with intensity {celestial.DuskFogIntensity:0.00}.";
					}
					return "Usage: /duskfog [on|off|toggle|event|<0.0-1.0>]";
			}
		}

		static string DayCmd(string[] args)
		{
			var tm = TimeManager.Instance; if (tm == null) return "TimeManager not found.";
			if (args.Length == 0) return $"It is Year {tm.Year}, Day {tm.DayOfYear} of {tm.DaysPerYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";
			string input = string.Join(" ", args);
			// The day parser turns the input into an offset in seconds, which goes through the
			// same RequestShiftTime path that `time` uses.
			if (tm.TryParseDayShift(input, out double offset)) { tm.RequestShiftTime(offset); return $"Date changed to Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}."; }
			return $"Could not parse day: {input}. Use 1-{tm.DaysPerYear}, or +N / -N.";
		}

		static string YearCmd(string[] args)
		{
			var tm = TimeManager.Instance; if (tm == null) return "TimeManager not found.";
			if (args.Length == 0) return $"It is Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}.";
			string input = string.Join(" ", args);
			// Years follow the same path as days: the parsed offset is handed to RequestShiftTime.
			if (tm.TryParseYearShift(input, out double offset)) { tm.RequestShiftTime(offset); return $"Date changed to Year {tm.Year}, Day {tm.DayOfYear} ({tm.CurrentSeason}), {tm.Hour:D2}:{tm.Minute:D2}."; }
			return "Could not parse year: " + input + ". Use a year >= 1, or +N / -N.";
		}

		static string SeasonCmd(string[] args)
		{
			var clock = TimeManager.Instance;
			if (clock == null) return "TimeManager not found.";

			if (args.Length == 0)
			{
				// A null LockedSeason means the season follows the calendar automatically.
				Season? locked = clock.LockedSeason;
				return locked is Season season
					? $"Season is locked to {season} all year around (Year {clock.Year} Day {clock.DayOfYear})."
					: $"Season is {clock.CurrentSeason} (auto, Year {clock.Year} Day {clock.DayOfYear} of {clock.DaysPerYear}).";
			}

			// The season belongs to the world, so it is the host's to choose: every
			// body on this server shares this clock.
			var session = GameSession.Current;
			// Anyone may read the season, but only the hosting process may change it.
			if (session == null || !session.IsHosting) return "Only the host can change the season lock.";

			string word = args[0].Trim().ToLowerInvariant();
			// Both the unlock words and unknown words map to null here; the check below tells the
			// two apart.
			Season? chosen = word switch
			{
				"auto" or "dynamic" or "off" or "unlock" => null,
				"spring" => Season.Spring,
				"summer" => Season.Summer,
				"fall" or "autumn" => Season.Autumn,
				"winter" => Season.Winter,
				_ => null,
			};
			// Null from an unlock word means "clear the lock"; null from any other word is a usage
			// error.
			if (chosen == null && word is not ("auto" or "dynamic" or "off" or "unlock"))
				return "Usage: season [auto|spring|summer|autumn|winter]";

			// Passing null clears the lock and passing a season sets it.
			session.ServerSetLockedSeason(chosen);

			string summary = chosen is Season set
				? $"locked to {set} all year around"
				: $"set to Auto (currently {clock.CurrentSeason})";
			// The change is announced in chat as "Server", so every player on the server sees it.
			session.BroadcastChat("Server", $"Season {summary}.");
			// The saved note is added only when the session reports its rules as saved.
			return session.RulesSaved ? $"Season {summary}. Saved with the world." : $"Season {summary}.";
		}

		/// <summary>
		/// Unlike Time, which supplies the current clock as defaults, this wrapper parses against
		/// 00:00.
		/// </summary>
		static bool TryParseTime(string timeStr, out int hours, out int minutes) =>
			TimeManager.TryParseTime(timeStr, out hours, out minutes, 0, 0);

		/// <summary>
		/// The sky's weather, read and steered. Bare, it prints the state and the
		/// numbers behind it; with a type, it is <i>forced</i> to blow: the
		/// regime follows it over the next half minute, so a blizzard opens on
		/// the fields rather than popping on (<c>now</c> cuts to it). It stays
		/// until <c>auto</c> releases it.
		/// </summary>
		static string Weather(string[] args)
		{
			var weather = WeatherManager.Instance;
			if (weather == null) return "No weather is running.";
			if (args.Length == 0)
			{
				// The readout is built from the local weather sample plus the manager's ground
				// state.
				var s = weather.Local;
				// Fractions are shown as percent, so humidity 0.634 prints "63%"; snow depth in
				// metres is shown in cm, so 0.12 prints "12 cm".
				return string.Join('\n',
					weather.Describe(),
					$"  humidity  {s.Humidity * 100f:F0}%   " +
						$"dew point {WeatherSample.DewPointC(s.TemperatureC, s.Humidity):F1} °C",
					$"  cloud     {s.CloudCover * 100f:F0}% cover, base {s.CloudBaseM:F0} m",
					$"  fog       {s.FogDensity:F2}   instability {s.Instability:F2}   " +
						$"lightning {s.LightningPerMinute:F1}/min",
					$"  ground    wetness {weather.SurfaceWetness:F2}, " +
						$"lying snow {weather.SnowDepth * 100f:F0} cm");
			}
			// "auto" and "release" are matched in any case and drop the override.
			if (args[0].Equals("auto", StringComparison.OrdinalIgnoreCase)
				|| args[0].Equals("release", StringComparison.OrdinalIgnoreCase))
			{
				weather.ClearOverride();
				return "Weather released; the world has it back.";
			}
			// Type names match in any case.
			if (Enum.TryParse<WeatherType>(args[0], true, out var type))
			{
				// Only a second word of "now" cuts over at once; anything else, or no second word,
				// turns the weather gradually.
				bool now = args.Length > 1 && args[1].Equals("now", StringComparison.OrdinalIgnoreCase);
				weather.SetWeatherType(type, now);
				return now ? $"Weather forced to {type}. Use 'weather auto' to release it."
					: $"Weather turning to {type} over the next half minute ('weather {args[0]} now' for at once). Use 'weather auto' to release it.";
			}
			// The valid names are read from the enum, so the list follows WeatherType as it
			// stands.
			var names = string.Join(", ", Enum.GetNames<WeatherType>());
			return $"Unknown weather type '{args[0]}'. Valid types: auto, {names}";
		}

		/// <summary>
		/// Instance method, because it uses the _requestShutdown delegate.
		/// </summary>
		string NewCycleCmd()
		{
			var session = GameSession.Current;
			var runtime = session?.Runtime;
			// Only a running runtime that holds authority over the world can end a cycle.
			if (session == null || runtime == null || !runtime.IsAuthority)
				return "No world of this server is running.";

			// A default Ending means the Convergence was never chosen; a lookup that finds no
			// record also leaves outgoing null.
			WorldRecord outgoing = session.Roots.Ending == default
				? null
				: WorldLibrary.Find(session.WorldPresetId, session.WorldSeed);
			if (outgoing == null)
				return "The Convergence has not been chosen in this world, so there is no cycle to end.";

			// Finish the outgoing world on disk before opening its successor.
			runtime.Save("newcycle");
			// The successor record is derived from the outgoing one and marked as played before
			// the shutdown is requested.
			WorldRecord next = WorldLibrary.NextCycle(outgoing);
			WorldLibrary.MarkPlayed(next);
			_requestShutdown();
			// Cycle is shown plus one, so a record with Cycle 1 is announced as "Cycle 2".
			return $"Cycle {next.Cycle + 1} is ready ('{next.Name}', seed {next.Seed}). " +
				"Shutting down: start the server again to open it.";
		}

		string Stop()
		{
			_requestShutdown();
			return string.Empty;       // the shutdown has its own lines
		}

		string Quit()
		{
			_requestQuit();            // the session ends, then the process exits
			return string.Empty;       // the shutdown has its own lines
		}

		// --- terrain and trees -------------------------------------------------

		static string TerrainCmd()
		{
			var runtime = GameSession.Current?.Runtime;
			if (runtime == null) return "No world is running.";
			// X16 prints the checksum as sixteen zero-padded hex digits.
			return $"{runtime.Overlay.TileCount} edited tile(s), checksum {runtime.Overlay.Checksum():X16}.";
		}

		/// <summary>
		/// <c>dig &lt;x&gt; &lt;z&gt; [strokes]</c>: one server-side dig at a
		/// point, 1 to 50 strokes.
		/// </summary>
		static string DigCmd(string[] args)
		{
			var session = GameSession.Current;
			// Digging edits the shared terrain, so only the authority may do it.
			if (session == null || !session.IsAuthority) return "Only the host can dig from the console.";
			CultureInfo inv = CultureInfo.InvariantCulture;
			if (args.Length < 2
				|| !float.TryParse(args[0], NumberStyles.Float, inv, out float x)
				|| !float.TryParse(args[1], NumberStyles.Float, inv, out float z))
				return "Usage: dig <x> <z> [strokes]";
			// Strokes default to 1 and are clamped: "80" gives 50, "0" gives 1, and an unparsable
			// third word gives 1.
			int strokes = args.Length > 2 && int.TryParse(args[2], out int s) ? Math.Clamp(s, 1, 50) : 1;

			// AdminDig returns the number of strokes applied; zero is reported as protected
			// ground.
			int dug = session.Mining.AdminDig(x, z, strokes, MiningMode.Dig);
			// A successful dig appends the terrain summary, so the edited tile count and checksum
			// after the dig are shown.
			return dug != 0
				? $"Dug {dug} stroke(s) at ({x:0.#}, {z:0.#}). {TerrainCmd()}"
				: $"({x:0.#}, {z:0.#}) is protected ground (spawn or a landmark); nothing dug.";
		}

		static IEnumerable<string> CompleteGrow(string[] args, int argIndex, string prefix)
		{
			if (argIndex != 0) return Array.Empty<string>();
			// The first word completes to player names.
			return GetPlayerCandidates(prefix);
		}

		/// <summary>
		/// <c>grow [name]</c>: make the nearest standing tree to a player
		/// (default the host) take its next stage now.
		/// </summary>
		static string GrowCmd(string[] args)
		{
			var session = GameSession.Current;
			GameHost host;
			// host is assigned inside the condition, so it is read only when the session exists
			// and holds authority.
			if (session == null || !session.IsAuthority || (host = session.Host) == null)
				return "Only the host can grow trees from the console.";
			var fells = FellField.Current;
			var runtime = World.WorldRuntime.Current;
			if (fells == null || runtime == null) return "No world is running.";

			PlayerSession subject;
			// A missing or blank name falls back to the default player.
			if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
			{
				subject = host.Resolve(args[0]);
				if (subject == null) return "No player called '" + args[0] + "'.";
			}
			else subject = DefaultPlayer(host);

			// DefaultPlayer may return null, which the null-conditional turns into the "no player"
			// reply.
			Node3D body = subject?.Body3D;
			if (body == null) return "No player to grow trees near.";

			Vector3 at = body.GlobalPosition;
			// The search is limited to 100 m around the player and uses the fell ledger.
			TreePlacement? nearest = TreeIndex.Nearest(runtime.Surface, at, 100f, fells.Ledger);
			if (nearest is not TreePlacement tree) return "No standing tree near " + subject.DisplayName + ".";
			if (tree.IsDead || tree.Stage == TreeStage.Dead) return $"{tree.DisplayName} is already dead.";

			// The next stage and the old name are taken before the grow call changes the tree.
			TreeStage next = TreeLifecycle.NextStage(tree.Stage);
			string was = tree.DisplayName;
			fells.ServerGrowTree(tree.Id, next);
			// The tree is looked up again by id within 1 m to read its name after growth; if that
			// fails, the name is built from the new stage and the mesh index.
			string now = TreeIndex.At(runtime.Surface, tree.Id, 1f, out TreePlacement fresh, fells.Ledger)
				? fresh.DisplayName
				: TreeLifecycle.DisplayName(next, tree.MeshIndex);
			return $"{was} -> {now} at {tree.Position.X:0.#},{tree.Position.Z:0.#}";
		}

		// --- save and backups -------------------------------------------------

		static string SaveCmd()
		{
			var runtime = GameSession.Current?.Runtime;
			if (runtime == null) return "No world is running.";
			// Only the authority writes the save.
			if (!runtime.IsAuthority) return "This process does not own the world; only the host can save it.";
			runtime.Save("manual");
			var clock = World.Sky.TimeManager.Instance;
			// The clock is optional; without it the reply omits the time.
			string when = clock == null ? string.Empty
				: $" ({clock.Hour:D2}:{clock.Minute:D2}, Year {clock.Year} Day {clock.DayOfYear})";
			return "World saved" + when + ".";
		}

		/// <summary>
		/// Returns null and sets error when no world runs or this process lacks authority; callers
		/// must check for null before using the path.
		/// </summary>
		static string OwnedWorldDir(out string error)
		{
			error = string.Empty;
			var session = GameSession.Current;
			var runtime = session?.Runtime;
			if (runtime == null) { error = "No world is running."; return null; }
			if (!runtime.IsAuthority)
			{
				error = "This process does not own the world; only the host has its backups.";
				return null;
			}
			// The world's folder is keyed by preset id and seed.
			return UserPaths.World(session.WorldPresetId, session.WorldSeed);
		}

		static string BackupsCmd()
		{
			string dir = OwnedWorldDir(out string error);
			if (dir == null) return error;
			var backups = WorldBackups.List(dir);
			if (backups.Count == 0) return "No backups yet; 'save' takes one.";
			var sb = new StringBuilder();
			// Numbers are 1-based and right-aligned to width 3, so the first line reads "  1. "
			// followed by the snapshot.
			for (int i = 0; i < backups.Count; i++) sb.Append($"{i + 1,3}. {backups[i]}\n");
			string pending = WorldBackups.PendingRestore(dir);
			// A pending restore is listed after the backups, with the way to drop it.
			if (pending != null)
				sb.Append($"Restore pending: {pending} (applied when the world next starts; 'restore cancel' drops it).\n");
			return sb.Append("'restore <number>' puts one back the next time the world starts.").ToString();
		}

		static string RestoreCmd(string[] args)
		{
			string dir = OwnedWorldDir(out string error);
			if (dir == null) return error;
			if (args.Length == 0) return "Usage: restore <number|snapshot|cancel>; 'backups' lists them.";
			// "cancel" is matched exactly, in lowercase.
			if (args[0] == "cancel")
				return WorldBackups.CancelRestore(dir) ? "Pending restore cancelled." : "No restore was pending.";

			var backups = WorldBackups.List(dir);
			// A number from 1 to Count selects that listed backup; anything else, including an
			// out-of-range number such as "9" with three backups, is passed on as a snapshot name
			// as written.
			string snapshot = int.TryParse(args[0], out int n) && n >= 1 && n <= backups.Count
				? backups[n - 1] : args[0];
			// RequestRestore returns null when it accepts the request, otherwise the reason it
			// refused.
			string refused = WorldBackups.RequestRestore(dir, snapshot);
			return refused != null
				? $"Cannot restore: {refused}."
				: $"Will restore {snapshot} when the world next starts (the current save is kept as a 'prerestore' backup). Stop the server or leave the world, then start it again.";
		}

		/// <summary>
		/// Splits a line into arguments the way a shell does well enough: on
		/// whitespace, double quotes keeping their contents together.
		/// </summary>
		static string[] Split(string line)
		{
			// args collects finished words, cur the word being built, and quoted whether the scan
			// is inside double quotes.
			var args = new List<string>();
			var cur = new StringBuilder();
			bool quoted = false;
			string text = line.Trim();
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				// Quote marks are dropped and only toggle grouping: `say "hi there" x` gives say,
				// hi there, x, and `a""b` gives ab; an unclosed quote keeps the rest of the line
				// together.
				if (c == '"') { quoted = !quoted; continue; }
				if (char.IsWhiteSpace(c) && !quoted)
				{
					// Runs of whitespace add no empty words, and a quoted empty string adds
					// nothing either.
					if (cur.Length > 0) { args.Add(cur.ToString()); cur.Clear(); }
					continue;
				}
				cur.Append(c);
			}
			// Flushes the last word, which has no whitespace after it.
			if (cur.Length > 0) args.Add(cur.ToString());
			return args.ToArray();
		}

		static string FormatDuration(double seconds)
		{
			var t = TimeSpan.FromSeconds(seconds);
			// Under an hour the format is m:ss, so 125 gives "2:05"; from 3600 on it is h:mm:ss,
			// so 3725 gives "1:02:05".
			return t.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The second word completes only after "set"; every other position gets nothing.
		/// </summary>
		static IEnumerable<string> CompleteTime(string[] args, int argIndex, string prefix) =>
			argIndex switch
			{
				0 => TimePresets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
				1 when args.Length >= 1 && args[0].Equals("set", StringComparison.OrdinalIgnoreCase) =>
					TimeSetPresets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)),
				_ => Array.Empty<string>()
			};

		/// <summary>
		/// Only the first word offers the day and year offsets.
		/// </summary>
		static IEnumerable<string> CompleteDayYear(string[] args, int argIndex, string prefix) =>
			argIndex == 0
				? DayYearOffsets.Where(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				: Array.Empty<string>();

		/// <summary>
		/// <c>chamber</c>: read every Root chamber, or move this world's host into
		/// or out of one.
		///
		/// The arguments, by position:
		/// <list type="bullet">
		/// <item><c>down [boss]</c> / <c>up [surface]</c>: enter the nearest
		/// chamber (<c>boss</c> for its boss) or leave it.</item>
		/// <item><c>&lt;node&gt; [boss]</c>: the same destinations by number.</item>
		/// <item><c>reset [node | all]</c>: reset one chamber, or all of them.</item>
		/// </list>
		/// </summary>
		static string ChamberCmd(string[] args)
		{
			var session = GameSession.Current;
			World.Roots.RootField roots;
			// roots is assigned inside the condition, so chambers are reached only from the
			// authority.
			if (session == null || !session.IsAuthority || (roots = session.Roots) == null)
				return "Only the host can use the chambers.";
			// A bare `chamber` lists every chamber.
			if (args.Length == 0) return roots.DescribeChambers();

			// "up" leaves the nearest chamber; a second word "surface" is passed on as true.
			bool wantsSurface = args[0].Equals("up", StringComparison.OrdinalIgnoreCase);
			if (wantsSurface)
				return roots.LeaveNearestChamber(
					args.Length > 1 && args[1].Equals("surface", StringComparison.OrdinalIgnoreCase));

			// "down" enters the nearest chamber; a second word "boss" is passed on as true.
			if (args[0].Equals("down", StringComparison.OrdinalIgnoreCase))
				return roots.EnterNearestChamber(
					args.Length > 1 && args[1].Equals("boss", StringComparison.OrdinalIgnoreCase));

			if (args[0].Equals("reset", StringComparison.OrdinalIgnoreCase))
			{
				// No node number, or "all", passes -1, which ResetChamber receives as the request
				// to reset every chamber.
				if (args.Length == 1 || args[1].Equals("all", StringComparison.OrdinalIgnoreCase))
					return roots.ResetChamber(-1);
				// A single reset needs a number of 0 or more; anything else gets the usage line.
				return int.TryParse(args[1], out int single) && single >= 0
					? roots.ResetChamber(single)
					: "Usage: chamber reset [node number | all]";
			}

			// Any other first word must be a node number; it is handed to EnterChamber with the
			// optional boss flag.
			if (!int.TryParse(args[0], out int node))
				return "Usage: chamber [node number [boss] | down [boss] | up | reset [node number | all]]";
			return roots.EnterChamber(node,
				args.Length > 1 && args[1].Equals("boss", StringComparison.OrdinalIgnoreCase));
		}
	}
}
