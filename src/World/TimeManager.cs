/*
 * Runs an in-game clock held as a count of seconds, derives year, day of year, season, hour,
 * minute and time phase from it, and raises an event when one of these changes. The host advances
 * the clock and broadcasts it by RPC at a set interval and after every manual change. Clients
 * advance their own copy and ease it toward the last value received. The static and instance
 * parsers turn typed text into clock times or signed second offsets, the units that RequestSetTime
 * and RequestShiftTime accept.
 */
using Godot;
using System;
using System.Globalization;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Server;

namespace Zalteno.Core.World;

public partial class TimeManager : Node
{
	/// <summary>
	/// Real seconds one full 86400-second in-game day lasts; the default 1800 runs the clock 48
	/// times faster than real time.
	/// </summary>
	[ExportGroup("Time Configuration")]
	[Export(PropertyHint.Range, "10,3600")]
	public float RealSecondsPerInGameDay { get; set; } = 1800f;

	[Export]
	public int DaysPerSeason { get; set; } = 30;

	/// <summary>
	/// Four seasons per year, so the default 30 days per season gives a 120-day year.
	/// </summary>
	public int DaysPerYear => DaysPerSeason * 4;

	[ExportGroup("Networking")]
	[Export]
	public float SyncIntervalSeconds { get; set; } = 5.0f;

	/// <summary>
	/// Real seconds since the last periodic broadcast, counted only on the host.
	/// </summary>
	private float _syncTimer = 0.0f;

	// Authoritative runtime properties
	public double TotalInGameSeconds { get; private set; }
	public int Year { get; private set; } = 1;
	/// <summary>
	/// Year and DayOfYear start at 1, matching what CalculateTimeComponents yields for zero elapsed
	/// days.
	/// </summary>
	public int DayOfYear { get; private set; } = 1;
	public Season CurrentSeason { get; private set; }
	public int Hour { get; private set; }
	public int Minute { get; private set; } = 0;
	public TimePhase CurrentPhase { get; private set; }

	// Smooth client prediction targets for Lerp
	private double _targetServerSeconds;

	// Events
	public event Action<int> OnYearChanged;
	public event Action<int> OnDayOfYearChanged;
	public event Action<Season> OnSeasonChanged;
	public event Action<int> OnHourChanged;
	public event Action<TimePhase> OnTimePhaseChanged;

	public static TimeManager Instance { get; private set; }

	/// <summary>
	/// Start time comes from the launch options in hours, so 6.5 becomes 23400 seconds. A negative
	/// value means none was given, and the default is used. The forced calculation fires every
	/// event once so listeners get initial values.
	/// </summary>
	public override void _Ready()
	{
		Instance = this;

		// Load command-line options
		LaunchOptions.Parse();

		float initHour = LaunchOptions.TimeOfDay;
		if (initHour >= 0f)
		{
			TotalInGameSeconds = initHour * 3600.0;
		}
		else
		{
			TotalInGameSeconds = 14400.0; // Default 04:00
		}

		_targetServerSeconds = TotalInGameSeconds;
		CalculateTimeComponents(TotalInGameSeconds, true);
	}

	/// <summary>
	/// Also true in single-player or disconnected play, so the clock still runs locally and
	/// host-only logging still happens.
	/// </summary>
	private bool IsHost()
	{
		return Multiplayer.MultiplayerPeer == null || Multiplayer.MultiplayerPeer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected || Multiplayer.IsServer();
	}

	/// <summary>
	/// Godot reports sender 0 for a direct call; with CallLocal the host's own RPC reports its own
	/// id. Calls arriving from any other peer are refused.
	/// </summary>
	private bool IsLocalOrHostSender()
	{
		int sender = Multiplayer.GetRemoteSenderId();
		return sender == 0 || sender == Multiplayer.GetUniqueId();
	}

	/// <summary>
	/// With the default 1800, scale is 48 in-game seconds per real second.
	/// </summary>
	public override void _Process(double delta)
	{
		double cycleDurationSeconds = 86400.0;
		double scale = cycleDurationSeconds / RealSecondsPerInGameDay;

		if (IsHost())
		{
			// Authoritative host updates time normally
			TotalInGameSeconds += delta * scale;
			_targetServerSeconds = TotalInGameSeconds;

			_syncTimer += (float)delta;
			if (_syncTimer >= SyncIntervalSeconds)
			{
				_syncTimer = 0.0f;
				if (Multiplayer.MultiplayerPeer != null && Multiplayer.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected)
				{
					// Sent unreliably, so a lost packet is covered by the next broadcast.
					Rpc(MethodName.SyncTimeClient, TotalInGameSeconds);
				}
			}
		}
		else
		{
			// Clients do local flowing prediction
			TotalInGameSeconds += delta * scale;
			// The target keeps moving between packets so the ease below chases a moving estimate
			// and does not hold the client back.
			_targetServerSeconds += delta * scale;

			// Smoothly barely interpolate towards the actual server time to stay synced without jitter
			TotalInGameSeconds = Mathf.Lerp(TotalInGameSeconds, _targetServerSeconds, 0.05);
		}

		// Runs every frame on both sides; only values that changed raise events.
		CalculateTimeComponents(TotalInGameSeconds);
	}

	/// <summary>
	/// Keeps the current day and replaces only the time within it. With 100000 seconds elapsed (day
	/// index 1) and 43200 requested, the result is 86400 + 43200 = 129600.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	public void RequestSetTime(double newSecondsIntoDay)
	{
		if (!IsHost()) return;
		if (!IsLocalOrHostSender()) return;

		double daysElapsed = Math.Floor(TotalInGameSeconds / 86400.0);
		TotalInGameSeconds = (daysElapsed * 86400.0) + newSecondsIntoDay;
		_targetServerSeconds = TotalInGameSeconds;
		CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
		Rpc(MethodName.SyncTimeClient, TotalInGameSeconds);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	public void RequestShiftTime(double deltaSeconds)
	{
		if (!IsHost()) return;
		// NaN is refused because Math.Clamp would pass it through and corrupt every derived value.
		if (!IsLocalOrHostSender() || double.IsNaN(deltaSeconds)) return;

		// The upper bound keeps the day count within int range for the cast in
		// CalculateTimeComponents.
		TotalInGameSeconds = Math.Clamp(TotalInGameSeconds + deltaSeconds, 0.0, int.MaxValue * 86400.0);
		_targetServerSeconds = TotalInGameSeconds;
		CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
		Rpc(MethodName.SyncTimeClient, TotalInGameSeconds);
	}

	/// <summary>
	/// Carries no RPC attribute, so it only takes effect when called on the host itself.
	/// </summary>
	public void LoadSavedTime(double savedSeconds)
	{
		if (!IsHost()) return;

		TotalInGameSeconds = savedSeconds;
		_targetServerSeconds = savedSeconds;
		CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
		Rpc(MethodName.SyncTimeClient, TotalInGameSeconds);
	}

	/// <summary>
	/// Sends to a single peer only, unlike the broadcasts elsewhere.
	/// </summary>
	public void SyncToClient(long peerId)
	{
		if (IsHost() && Multiplayer.MultiplayerPeer != null && Multiplayer.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected)
		{
			RpcId(peerId, MethodName.SyncTimeClient, TotalInGameSeconds);
		}
	}

	/// <summary>
	/// Authority mode means only calls from the multiplayer authority are accepted; CallLocal is
	/// false, so the host never runs this on itself.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void SyncTimeClient(double serverTotalSeconds)
	{
		// Measured against the moving target, not the eased display value.
		double diff = Math.Abs(_targetServerSeconds - serverTotalSeconds);
		// If the error exceeds 5 real seconds' worth of in-game time (e.g. after network lag or after the initial sync drag), snap instantly
		double snapThreshold = (86400.0 / RealSecondsPerInGameDay) * 5.0;
		if (diff > snapThreshold)
		{
			TotalInGameSeconds = serverTotalSeconds;
			_targetServerSeconds = serverTotalSeconds;
		}
		else
		{
			_targetServerSeconds = serverTotalSeconds;
		}
	}

	/// <summary>
	/// Example with 120-day years: 11251800 seconds is 130 whole days plus 19800 seconds, so year
	/// 2, day 11, season index 0, 05:30, phase Dawn. With forceTriggerEvents every event fires even
	/// if nothing changed; Minute never raises one.
	/// </summary>
	private void CalculateTimeComponents(double totalSeconds, bool forceTriggerEvents = false)
	{
		int absoluteDays = (int)(totalSeconds / 86400.0);
		double secondsIntoDay = totalSeconds % 86400.0;

		int newYear = 1 + (absoluteDays / DaysPerYear);
		int newDayOfYear = 1 + (absoluteDays % DaysPerYear);

		int h = (int)(secondsIntoDay / 3600.0);
		int m = (int)((secondsIntoDay % 3600.0) / 60.0);

		// (day − 1) lies within 0..DaysPerYear−1, so dividing by DaysPerSeason gives an index from
		// 0 to 3.
		Season newSeason = (Season)((newDayOfYear - 1) / DaysPerSeason);
		TimePhase newPhase = DetermineTimePhase(h);

		if (newYear != Year || forceTriggerEvents)
		{
			Year = newYear;
			OnYearChanged?.Invoke(Year);
		}

		if (newDayOfYear != DayOfYear || forceTriggerEvents)
		{
			DayOfYear = newDayOfYear;
			OnDayOfYearChanged?.Invoke(DayOfYear);
		}

		if (newSeason != CurrentSeason || forceTriggerEvents)
		{
			CurrentSeason = newSeason;
			OnSeasonChanged?.Invoke(CurrentSeason);
		}

		if (h != Hour || forceTriggerEvents)
		{
			Hour = h;
			OnHourChanged?.Invoke(Hour);
		}

		if (newPhase != CurrentPhase || forceTriggerEvents)
		{
			CurrentPhase = newPhase;
			OnTimePhaseChanged?.Invoke(CurrentPhase);
			// Also runs on forced recalculations, so setting, shifting or loading the time repeats
			// the log line for the current phase.
			TriggerWorldEventsForPhase(CurrentPhase);
		}

		Minute = m;
	}

	private static TimePhase DetermineTimePhase(int h)
	{
		if (h >= 0 && h < 4) return TimePhase.Midnight; // 00:00-03:59
		if (h >= 4 && h < 6) return TimePhase.Dawn;     // 04:00-05:59
		if (h >= 6 && h < 12) return TimePhase.Morning;
		if (h >= 12 && h < 18) return TimePhase.Afternoon;
		if (h >= 18 && h < 20) return TimePhase.Dusk;   // 18:00-19:59
		return TimePhase.Night;                         // 20:00-23:59
	}

	private void TriggerWorldEventsForPhase(TimePhase phase)
	{
		// Clients see the phase events but never print these lines.
		if (!IsHost()) return;

		switch (phase)
		{
			case TimePhase.Dusk:
				GD.Print(ServerConsole.FormatLine("Dusk approaches. The fog thickens. Spawning scouts..."));
				break;
			case TimePhase.Night:
				GD.Print(ServerConsole.FormatLine("Night has fallen. Beginning horde assault."));
				break;
			case TimePhase.Dawn:
				GD.Print(ServerConsole.FormatLine("The sun rises. Undead weaken and slow down. Surviving players gain a sanity boost."));
				break;
		}
	}

	/// <summary>
	/// Minute resolution only: 13:45 returns 13.75.
	/// </summary>
	public float GetTimeOfDayFloat()
	{
		return (float)Hour + ((float)Minute / 60.0f);
	}

	public float GetYearProgress()
	{
		// Day 1 gives 0 and the last day gives (DaysPerYear − 1) / DaysPerYear, so the result
		// never reaches 1.
		return (float)(DayOfYear - 1) / (float)DaysPerYear;
	}

	/// <summary>
	/// Tries the forms in a fixed order: optional "set " prefix, signed offsets from the current
	/// time, named times, am/pm suffixes, bare minutes, "h"-style input, then TryParseTimePart.
	/// Input is lowercased first, so every match ignores case.
	/// </summary>
	public static bool TryParseTime(string timeStr, out int hours, out int minutes, int currentHour = 0, int currentMinute = 0)
	{
		hours = 0;
		minutes = 0;
		if (string.IsNullOrWhiteSpace(timeStr))
		{
			return false;
		}

		string s = timeStr.Trim().ToLowerInvariant();
		if (s.StartsWith("set ") && s.Length > 4)
		{
			s = s[4..].TrimStart();
		}

		if (s.StartsWith('+') || s.StartsWith('-'))
		{
			int sign = s[0] == '+' ? 1 : -1;
			// The magnitude is parsed as a clock time with current time 0, so "+45m" or "+1:30"
			// work.
			if (TryParseTime(s[1..].Trim(), out int h, out int m))
			{
				int totalMinutes = (currentHour * 60) + currentMinute + (sign * (h * 60 + m));
				// Wraps within one day. From 23:30, "+1:15" gives 1485 → 45 → 00:45; from 00:30,
				// "-1" gives −30 → 1410 → 23:30.
				totalMinutes %= 1440;
				if (totalMinutes < 0) totalMinutes += 1440;
				hours = totalMinutes / 60;
				minutes = totalMinutes % 60;
				return true;
			}
			return false;
		}

		// Friendly scene aliases
		switch (s)
		{
			case "midnight": hours = 0; minutes = 0; return true;
			case "daybreak":
			case "dawn": hours = 4; minutes = 0; return true;
			case "sunrise":
			case "morning": hours = 6; minutes = 0; return true;
			case "noon":
			case "day":
			case "midday": hours = 12; minutes = 0; return true;
			case "afternoon": hours = 14; minutes = 0; return true;
			case "dusk":
			case "sunset": hours = 18; minutes = 0; return true;
			case "nightfall":
			case "night": hours = 20; minutes = 0; return true;
		}

		// Meridiem suffix parsing (AM/PM)
		bool isPm = false, isAm = false;
		if (s.EndsWith("am"))
		{
			isAm = true;
			s = s[..^2].TrimEnd();
		}
		else if (s.EndsWith("pm"))
		{
			isPm = true;
			s = s[..^2].TrimEnd();
		}
		else if (s.EndsWith("a.m."))
		{
			isAm = true;
			s = s[..^4].TrimEnd();
		}
		else if (s.EndsWith("p.m."))
		{
			isPm = true;
			s = s[..^4].TrimEnd();
		}
		else if (s.Length > 1 && s.EndsWith('p') && (char.IsDigit(s[^2]) || s[^2] == ' '))
		{
			isPm = true;
			s = s[..^1].TrimEnd();
		}
		else if (s.Length > 1 && s.EndsWith('a') && (char.IsDigit(s[^2]) || s[^2] == ' '))
		{
			isAm = true;
			s = s[..^1].TrimEnd();
		}

		if (isAm || isPm)
		{
			if (!TryParseTimePart(s, out int h, out int m))
			{
				return false;
			}
			// Twelve-hour input only; 12am maps to 00 and 12pm to 12, so "7:30pm" becomes 19:30.
			if (h < 0 || h > 12 || m < 0 || m >= 60)
			{
				return false;
			}
			if (h == 0 || h == 12)
			{
				hours = isAm ? 0 : 12;
			}
			else
			{
				hours = isPm ? h + 12 : h;
			}
			minutes = m;
			return true;
		}

		// Floating minute fallback, e.g. "45m"
		if (s.EndsWith('m') && !s.Contains('h'))
		{
			if (int.TryParse(s[..^1].TrimEnd(), CultureInfo.InvariantCulture, out int mOnly) && mOnly >= 0 && mOnly < 60)
			{
				hours = 0;
				minutes = mOnly;
				return true;
			}
		}

		// Suffix parsing (e.g. "7h", "7h30", "7h30m", "14h45")
		if (s.Contains('h'))
		{
			// More than one "h" fails the length check, and any input with an "h" that does not
			// match returns false without trying other forms.
			string[] hParts = s.Split('h');
			if (hParts.Length == 2)
			{
				string hPart = hParts[0].Trim();
				string mPart = hParts[1].Trim().TrimEnd('m').Trim();

				if (int.TryParse(hPart, CultureInfo.InvariantCulture, out int hVal))
				{
					int mVal = 0;
					if (mPart.Length == 0 || int.TryParse(mPart, CultureInfo.InvariantCulture, out mVal))
					{
						// "24h" is accepted as the following midnight, 00:00.
						if (hVal == 24 && mVal == 0)
						{
							hours = 0;
							minutes = 0;
							return true;
						}
						if (hVal >= 0 && hVal < 24 && mVal >= 0 && mVal < 60)
						{
							hours = hVal;
							minutes = mVal;
							return true;
						}
					}
				}
			}
			return false;
		}

		return TryParseTimePart(s, out hours, out minutes);
	}

	public static bool TryParseTimeShift(string arg, out double deltaSeconds)
	{
		deltaSeconds = 0;
		if (string.IsNullOrWhiteSpace(arg))
		{
			return false;
		}

		string s = arg.Trim();
		// A sign and at least one more character are required.
		if (s.Length < 2 || (s[0] != '+' && s[0] != '-'))
		{
			return false;
		}

		int sign = s[0] == '+' ? 1 : -1;
		// The magnitude must parse as a clock time, so it ranges up to 23:59; "+1:30" yields 5400
		// seconds.
		if (!TryParseTime(s[1..].Trim(), out int h, out int m))
		{
			return false;
		}

		deltaSeconds = sign * ((h * 3600.0) + (m * 60.0));
		return true;
	}

	public bool TryParseDayShift(string arg, out double deltaSeconds)
	{
		deltaSeconds = 0;
		if (string.IsNullOrWhiteSpace(arg))
		{
			return false;
		}

		string s = arg.Trim();
		// int.TryParse accepts the leading sign itself, so "+3" and "-3" read directly as day
		// counts.
		if (s[0] == '+' || s[0] == '-')
		{
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d))
			{
				return false;
			}
			deltaSeconds = d * 86400.0;
			return true;
		}
		else
		{
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d) || d < 1 || d > DaysPerYear)
			{
				return false;
			}
			// An unsigned number names a day of the current year; the result is the offset to
			// reach it. On day 11, "1" gives −10 days, −864000 seconds.
			deltaSeconds = (d - DayOfYear) * 86400.0;
			return true;
		}
	}

	public bool TryParseYearShift(string arg, out double deltaSeconds)
	{
		deltaSeconds = 0;
		if (string.IsNullOrWhiteSpace(arg))
		{
			return false;
		}

		string s = arg.Trim();
		double secondsPerYear = DaysPerYear * 86400.0;
		if (s[0] == '+' || s[0] == '-')
		{
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
			{
				return false;
			}
			deltaSeconds = y * secondsPerYear;
			return true;
		}
		else
		{
			// With a 120-day year, "5" in year 2 gives 3 × 120 × 86400 = 31104000 seconds.
			if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y) || y < 1)
			{
				return false;
			}
			deltaSeconds = (y - Year) * secondsPerYear;
			return true;
		}
	}

	/// <summary>
	/// Chooses a form from the first separator present, in the order colon, space, dot; then plain
	/// digits; then the platform TimeOnly parser.
	/// </summary>
	private static bool TryParseTimePart(string s, out int hours, out int minutes)
	{
		hours = 0;
		minutes = 0;
		if (string.IsNullOrWhiteSpace(s))
		{
			return false;
		}

		if (s.Contains(':'))
		{
			string[] parts = s.Split(':');
			// The third, seconds part is never read, even for its format.
			if (parts.Length == 2 || parts.Length == 3)
			{
				// Allow only HH:MM or HH:MM:SS formats (seconds are parsed but ignored)
				string hPart = parts[0].Trim();
				string mPart = parts[1].Trim();

				bool hParsed = int.TryParse(hPart, CultureInfo.InvariantCulture, out int h);
				// An empty hour reads as 0, so ":30" means 00:30.
				if (hPart.Length == 0)
				{
					h = 0;
					hParsed = true;
				}

				bool mParsed = int.TryParse(mPart, CultureInfo.InvariantCulture, out int mVal);
				if (hParsed && mParsed)
				{
					if (h == 24 && mVal == 0)
					{
						hours = 0;
						minutes = 0;
						return true;
					}
					if (h >= 0 && h < 24 && mVal >= 0 && mVal < 60)
					{
						hours = h;
						minutes = mVal;
						return true;
					}
				}
			}
			return false;
		}
		else if (s.Contains(' '))
		{
			string[] parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2 && int.TryParse(parts[0], CultureInfo.InvariantCulture, out int h) && int.TryParse(parts[1], CultureInfo.InvariantCulture, out int mVal))
			{
				if (h == 24 && mVal == 0)
				{
					hours = 0;
					minutes = 0;
					return true;
				}
				if (h >= 0 && h < 24 && mVal >= 0 && mVal < 60)
				{
					hours = h;
					minutes = mVal;
					return true;
				}
			}
			return false;
		}
		else if (s.Contains('.'))
		{
			// Accept "HH.MM" e.g. "12.30", otherwise decimal hours e.g. "14.5"
			string[] parts = s.Split('.');
			if (parts.Length == 2)
			{
				string hPart = parts[0].Trim();
				string mPart = parts[1].Trim();

				// Exactly two minute digits select HH.MM, so "14.50" is 14:50 while "14.5" falls
				// to decimal hours.
				if (int.TryParse(hPart, CultureInfo.InvariantCulture, out int h) && mPart.Length == 2 && int.TryParse(mPart, CultureInfo.InvariantCulture, out int mVal))
				{
					if (h == 24 && mVal == 0)
					{
						hours = 0;
						minutes = 0;
						return true;
					}
					if (h >= 0 && h < 24 && mVal >= 0 && mVal < 60)
					{
						hours = h;
						minutes = mVal;
						return true;
					}
				}
				if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float totalHours))
				{
					if (totalHours >= 0.0f && totalHours <= 24.0f)
					{
						// "14.5" gives 870 minutes, 14:30; rounding can reach 1440, and the modulo
						// turns that into 00:00.
						int totalMinutes = (int)Math.Round(totalHours * 60.0f);
						totalMinutes %= 1440;
						hours = totalMinutes / 60;
						minutes = totalMinutes % 60;
						return true;
					}
				}
			}
			return false;
		}
		else if (s.Length > 0 && s.All(char.IsDigit))
		{
			if (s.Length <= 2)
			{
				if (int.TryParse(s, CultureInfo.InvariantCulture, out int h))
				{
					if (h == 24)
					{
						hours = 0;
						minutes = 0;
						return true;
					}
					if (h >= 0 && h < 24)
					{
						hours = h;
						minutes = 0;
						return true;
					}
				}
			}
			else if (s.Length == 3)
			{
				// Three digits are one hour digit plus two minute digits, so "730" is 07:30.
				int h = s[0] - '0';
				if (int.TryParse(s[1..], CultureInfo.InvariantCulture, out int mVal) && mVal >= 0 && mVal < 60)
				{
					hours = h;
					minutes = mVal;
					return true;
				}
			}
			else if (s.Length == 4 && int.TryParse(s[0..2], CultureInfo.InvariantCulture, out int h) && int.TryParse(s[2..], CultureInfo.InvariantCulture, out int mVal))
			{
				if (h == 24 && mVal == 0)
				{
					hours = 0;
					minutes = 0;
					return true;
				}
				if (h >= 0 && h < 24 && mVal >= 0 && mVal < 60)
				{
					hours = h;
					minutes = mVal;
					return true;
				}
			}

			return false;
		}

		// Falls back to the platform's invariant-culture time parsing for any other form.
		if (TimeOnly.TryParse(s, CultureInfo.InvariantCulture, out TimeOnly t))
		{
			hours = t.Hour;
			minutes = t.Minute;
			return true;
		}

		return false;
	}
}
