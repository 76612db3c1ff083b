/*
 * Keeps the world clock as one running count of in-game seconds and derives the year, day of year,
 * season, hour, minute and phase from it, raising an event when each changes. The host, or a game
 * with no live connection, advances the count every frame unless its session has no players, and
 * broadcasts the count, scale and year length every sync interval and after every jump. Clients
 * advance on their own and ease toward the host's value, snapping when far off. Host-only methods
 * set, shift, start or load the time and recompute with forced events. Static parsers turn command
 * text into hours and minutes or into second deltas.
 */
using Godot;
using System;
using System.Globalization;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Server;

namespace Zalteno.Core.World.Sky
{
    public partial class TimeManager : Node
    {
        /// <summary>
        /// Set in _Ready, so it stays null until this node is ready.
        /// </summary>
        public static TimeManager Instance { get; internal set; }

        // Time Configuration
        [ExportGroup("Time Configuration")]
        [Export(PropertyHint.Range, "10,3600")]
        public float RealSecondsPerInGameDay { get; set; } = 1800.0f;

        /// <summary>
        /// Clients replace this with the host's value in SyncTimeClient, raised to at least 1 there
        /// because the day and year math divides by it.
        /// </summary>
        [Export] public int DaysPerYear { get; set; } = 365;

        /// <summary>
        /// Kept as a float so years that don't split evenly keep their remainder: 365 days gives
        /// 91.25 days per season.
        /// </summary>
        public float DaysPerSeason => DaysPerYear / 4f;
        /// <summary>
        /// Scales day 59 of a 365-day year to any year length: 365 gives 59, and a 100-day year
        /// gives about 16.16.
        /// </summary>
        public float SpringStartDay => DaysPerYear * (59f / 365f);


        /// <summary>The season held all year round, or null while the calendar runs free.</summary>
        public Season? LockedSeason { get; private set; }

        /// <summary>
        /// The one-based day the sky, the stars and the growing things read: the middle of a
        /// locked season, else the calendar's day.
        /// </summary>
        public int EffectiveDayOfYear => LockedSeason is Season season
            ? 1 + (int)Mathf.PosMod(SpringStartDay + MidSeasonPosition(season) * DaysPerSeason, DaysPerYear)
            : DayOfYear;

        /// <summary>Holds the season (null lets it run again) and tells the listeners at once.</summary>
        public void SetLockedSeason(Season? season)
        {
            // Set before the recompute so that CalculateTimeComponents reads the new lock.
            LockedSeason = season;
            // Forced so every listener hears the held or released season at once, even when no
            // hour or day has changed.
            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
        }

        /// <summary>Lets the season follow the calendar again.</summary>
        public void ClearLockedSeason() => SetLockedSeason(null);

        /// <summary>The middle of a season in seasons from the spring equinox: spring is 0.5.</summary>
        public static float MidSeasonPosition(Season season) => (int)season + 0.5f;

        /// <summary>
        /// The middle of a season as a share of the year from its first day, the equinox falling
        /// 59 days in as it does for every year length.
        /// </summary>
        public static float MidSeasonYearProgress(Season season) =>
            Mathf.PosMod(59f / 365f + MidSeasonPosition(season) / 4f, 1f);

        /// <summary>
        /// Takes a zero-based day, so CalculateTimeComponents passes DayOfYear - 1. With 365 days,
        /// index 104 gives t = 45 and 45 / 91.25 = 0.49, so the result is season 0. Index 0 gives t
        /// = 306 and the result is season 3, the last of the four.
        /// </summary>
        public Season SeasonOfDay(int dayIndex)
        {
            // Days since spring began, wrapped into 0 to DaysPerYear so that days before the
            // equinox count from the end of the previous year.
            float t = Mathf.PosMod(dayIndex - SpringStartDay, DaysPerYear);
            // The Min keeps the index within 0 to 3 if float rounding leaves t at the very end of
            // the year.
            return (Season)Math.Min(3, (int)(t / DaysPerSeason));
        }

        // Networking
        [ExportGroup("Networking")]
        [Export] public float SyncIntervalSeconds { get; set; } = 5.0f;

        /// <summary>
        /// Counts real seconds, not game seconds, between the host's periodic broadcasts. It resets
        /// on each send.
        /// </summary>
        private float _syncTimer = 0.0f;
        /// <summary>
        /// Remembers the last empty or occupied state so the log line prints only when that state
        /// flips.
        /// </summary>
        private bool _pausedEmpty = false;

        // State Variables
        public double TimeScale { get; private set; } = 1.0;
        // How fast the day moves (game-seconds per real-second), from the
        // configured day length and the scale.
        public double InGameSecondsPerRealSecond => (86400.0 / RealSecondsPerInGameDay) * TimeScale;

        /// <summary>
        /// The only stored time. Everything else is derived from it, and zero is 00:00 on day 1 of
        /// year 1.
        /// </summary>
        public double TotalInGameSeconds { get; private set; } = 0.0;
        /// <summary>
        /// On a client this is the host's last value, pushed forward locally each frame. On the
        /// host it mirrors TotalInGameSeconds.
        /// </summary>
        private double _targetServerSeconds = 0.0;

        /// <summary>
        /// These fields are written only by CalculateTimeComponents. DayOfYear runs from 1 to
        /// DaysPerYear.
        /// </summary>
        public int Year { get; private set; } = 1;
        public int DayOfYear { get; private set; } = 1; // 1 to 365
        public Season CurrentSeason { get; private set; } = Season.Spring;
        public int Hour { get; private set; } = 0;
        public int Minute { get; private set; } = 0;
        public TimePhase CurrentPhase { get; private set; } = TimePhase.Dawn;

        /// <summary>
        /// Fired in this order: year, day, season, hour, phase. Each property is updated just
        /// before its own event, so a handler for an earlier event still sees old values for the
        /// later ones. Minute has no event.
        /// </summary>
        public event Action<int> OnYearChanged;
        public event Action<int> OnDayOfYearChanged;
        public event Action<Season> OnSeasonChanged;
        public event Action<int> OnHourChanged;
        public event Action<TimePhase> OnTimePhaseChanged;

        /// <summary>
        /// Day 105 at 07:00 gives NewWorldSeconds = 104 * 86400 + 7 * 3600 = 9,010,800.
        /// </summary>
        public const double NewWorldHour = 7.0;
        public const int NewWorldDay = 1 + 31 + 28 + 31 + 14; // day 105: April 15, Year 1
        private const double NewWorldSeconds = (NewWorldDay - 1) * 86400.0 + NewWorldHour * 3600.0;

        /// <summary>
        /// Runs when the node enters the scene. A launch time of 0 or more counts as hours on day 1
        /// of year 1: 18.5 gives 66,600 seconds, which is 18:30. A negative value means no launch
        /// time was given.
        /// </summary>
        public override void _Ready()
        {
            Instance = this;

            // If the worlds options has a time, use it.
            LaunchOptions.Parse();
            float time = LaunchOptions.TimeOfDay;

            if (time >= 0f)
                TotalInGameSeconds = time * 3600.0;
            else
                TotalInGameSeconds = NewWorldSeconds; // Default to morning

            // Aligns the target with the clock so that a client does not ease away from its
            // starting point.
            _targetServerSeconds = TotalInGameSeconds;
            // Forced so listeners that are already subscribed receive the full starting state.
            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
        }

        /// <summary>
        /// Counts no tree, no peer, or a disconnected peer as host. That lets single-player advance
        /// the clock and use the host-only methods.
        /// </summary>
        private bool IsHost()
        {
            if (!IsInsideTree() || Multiplayer == null || Multiplayer.MultiplayerPeer == null ||
                Multiplayer.MultiplayerPeer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected)
            {
                return true; // Standalone host
            }
            return Multiplayer.IsServer();
        }

        /// <summary>
        /// Goes to every peer. It is skipped when offline, and because SyncTimeClient has CallLocal
        /// set to false, the host does not run it on itself.
        /// </summary>
        private void SendTimeSyncRpc()
        {
            if (IsInsideTree() && Multiplayer.MultiplayerPeer != null &&
                Multiplayer.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected)
            {
                Rpc(MethodName.SyncTimeClient, TotalInGameSeconds, TimeScale, DaysPerYear);
            }
        }

        /// <summary>
        /// A negative scale is raised to 0, which stops the clock. Calls from clients and calls
        /// that would not change the scale return before any broadcast.
        /// </summary>
        public void SetTimeScale(double scale)
        {
            scale = Math.Max(0, scale);
            if (!IsHost() || scale == TimeScale) return;

            TimeScale = scale;
            SendTimeSyncRpc();
        }

        /// <summary>
        /// Runs every frame. The host owns the count, and a client predicts it and then corrects
        /// toward the host.
        /// </summary>
        public override void _Process(double delta)
        {
            // Read once per frame. With a 1800-second day at scale 1, this is 86400 / 1800 = 48
            // game seconds per real second.
            double secondsPerRealSecond = InGameSecondsPerRealSecond;
            if (IsHost())
            {
                // A local session with nobody connected runs on no clock. Shown
                // when that changes, so the test host knows why the day hasn't moved.
                bool empty = GameSession.Current?.Host is { } host && host.Players.Count == 0;
                if (empty != _pausedEmpty)
                {
                    _pausedEmpty = empty;
                    GD.Print(empty
                        ? $"[time] nobody is connected; the clock stops at Year {Year} Day {DayOfYear} {Hour:D2}:{Minute:D2}"
                        : $"[time] a player is here; the clock runs again from {Hour:D2}:{Minute:D2}");
                }
                // Returning here also skips CalculateTimeComponents, so the time and every derived
                // field stay frozen.
                if (empty) return;

                // Host advances time normally.
                TotalInGameSeconds += delta * secondsPerRealSecond;
                // Kept equal to the clock on the host so the value is right if this peer later
                // runs the client branch.
                _targetServerSeconds = TotalInGameSeconds;

                // Resetting to 0 drops any overshoot, so sends are spaced by at least
                // SyncIntervalSeconds of real time.
                _syncTimer += (float)delta;
                if (_syncTimer >= SyncIntervalSeconds)
                {
                    _syncTimer = 0f;
                    SendTimeSyncRpc();
                }
            }
            else
            {
                // Client advances time smoothly and interpolates towards target
                TotalInGameSeconds += delta * secondsPerRealSecond;
                // Both values move at the same rate, so a prediction that matches the host creates
                // no gap.
                _targetServerSeconds += delta * secondsPerRealSecond;

                // Closes 5% of the remaining gap each frame, for example a gap of 100 becomes 95.
                // Because the step is per frame, the gap closes faster in real time at higher
                // frame rates.
                TotalInGameSeconds = Mathf.Lerp(TotalInGameSeconds, _targetServerSeconds, 0.05);
            }

            // Not forced, so only values that actually changed raise events.
            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: false);
        }

        // Request server to set time to exact time of day.
        public void RequestSetTime(double newSecondsIntoDay)
        {
            // Clients are ignored without any message.
            if (!IsHost()) return;

            // Keep the current date and change seconds into day.
            double currentDayStart = Math.Floor(TotalInGameSeconds / 86400.0) * 86400.0;
            // At a clock of 100,000 the day starts at 86,400, and a new value of 3,600 gives
            // 90,000, which is day 2 at 01:00. Values of 86,400 or more roll into later days.
            TotalInGameSeconds = currentDayStart + newSecondsIntoDay;
            _targetServerSeconds = TotalInGameSeconds;

            // Forced so listeners refresh even when the new hour equals the old one. It also
            // reprints the current phase's host message.
            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
            SendTimeSyncRpc();
        }

        // Request server to shift time by delta seconds
        public void RequestShiftTime(double deltaSeconds)
        {
            // Clients are ignored without any message.
            if (!IsHost()) return;

            // Clamped at zero so a large backward shift stops at 00:00 on day 1 of year 1, and at
            // int.MaxValue days so a huge forward shift cannot overflow the day count.
            TotalInGameSeconds = Math.Clamp(TotalInGameSeconds + deltaSeconds, 0.0, int.MaxValue * 86400.0);
            // Moved along with the clock so the host never eases toward an old value.
            _targetServerSeconds = TotalInGameSeconds;

            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
            SendTimeSyncRpc();
        }

        // Starts a brand new world at Year 1, day 105, 7:00 a.m. at normal speed.
        public void StartNewWorld()
        {
            if (!IsHost()) return;

            // Resets the speed as well, and the broadcast that follows carries the scale of 1 to
            // clients.
            TotalInGameSeconds = NewWorldSeconds;
            TimeScale = 1.0;
            _targetServerSeconds = TotalInGameSeconds;

            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
            SendTimeSyncRpc();
        }

        // Resumes a saved world's place on the clock. Like StartNewWorld, this puts
        // the clock back at normal speed.
        public void LoadSavedTime(double savedSeconds)
        {
            if (!IsHost()) return;

            // The saved count is used as given and is not clamped.
            TotalInGameSeconds = savedSeconds;
            TimeScale = 1.0;
            _targetServerSeconds = savedSeconds;

            CalculateTimeComponents(TotalInGameSeconds, forceTriggerEvents: true);
            SendTimeSyncRpc();
        }

        // Sends the current time to a single peer.
        public void SyncToClient(long peerId)
        {
            // Sends the same payload as the broadcast. A receiving client more than the snap
            // threshold away jumps straight to it.
            if (IsHost() && Multiplayer.MultiplayerPeer != null && Multiplayer.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected)
            {
                RpcId(peerId, MethodName.SyncTimeClient, TotalInGameSeconds, TimeScale, DaysPerYear);
            }
        }

        // Run on clients to sync time from the host
        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false)]
        private void SyncTimeClient(double serverTotalSeconds, double timeScale, int daysPerYear)
        {
            // The scale and year length are applied first because the snap threshold below depends
            // on the new scale.
            TimeScale = Math.Max(0, timeScale);
            DaysPerYear = Math.Max(daysPerYear, 1); // Minimum 1 day per year to prevent division by zero

            // Compares against the target rather than the shown clock, so a correction that is
            // still being eased in is not counted twice.
            double diff = Math.Abs(_targetServerSeconds - serverTotalSeconds);
            // If difference is larger than 5 real seconds' worth of game time, snap immediately.
            double diffThreshold = InGameSecondsPerRealSecond * 5.0;

            // At 48 game seconds per real second the threshold is 240. At scale 0 it is 0, so any
            // difference snaps.
            if (diff > diffThreshold)
            {
                TotalInGameSeconds = serverTotalSeconds;
                _targetServerSeconds = serverTotalSeconds;
            }
            else
            {
                // Only the target moves here, and _Process eases the clock toward it over the next
                // frames.
                _targetServerSeconds = serverTotalSeconds;
            }
        }

        /// <summary>
        /// Traced with 9,010,800 seconds and 365 days: 104 whole days, 25,200 seconds into the day,
        /// year 1, day 105, 07:00, season 0 and phase Morning.
        /// </summary>
        private void CalculateTimeComponents(double totalSeconds, bool forceTriggerEvents = false)
        {
            // The int cast truncates toward zero. The clamp in RequestShiftTime keeps the day
            // count within int range.
            int daysElapsed = (int)(totalSeconds / 86400.0);
            double secondsIntoDay = totalSeconds % 86400.0;

            int newYear = (daysElapsed / DaysPerYear) + 1;
            int newDayOfYear = (daysElapsed % DaysPerYear) + 1;

            int newHour = (int)(secondsIntoDay / 3600.0);
            int newMinute = (int)((secondsIntoDay % 3600.0) / 60.0);

            // A locked season overrides the calendar for the season only. The year and day still
            // follow the clock.
            Season newSeason = LockedSeason ?? SeasonOfDay(newDayOfYear - 1);
            TimePhase newPhase = DetermineTimePhase(newHour);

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

            if (newHour != Hour || forceTriggerEvents)
            {
                Hour = newHour;
                OnHourChanged?.Invoke(Hour);
            }

            // The phase goes last among the events, so its handlers see the updated year, day,
            // season and hour.
            if (newPhase != CurrentPhase || forceTriggerEvents)
            {
                CurrentPhase = newPhase;
                OnTimePhaseChanged?.Invoke(CurrentPhase);

                // Trigger specialized world events at beginning of Phases
                TriggerWorldEventsForPhase(CurrentPhase);
            }

            // Updated after all events, so any handler still reads the previous minute.
            Minute = newMinute;
        }

        // Decides daytime by given hours.
        private static TimePhase DetermineTimePhase(int h)
        {
            if (h >= 0 && h < 4) return TimePhase.Midnight;
            if (h >= 4 && h < 6) return TimePhase.Dawn;
            if (h >= 6 && h < 12) return TimePhase.Morning;
            if (h >= 12 && h < 18) return TimePhase.Afternoon;
            if (h >= 18 && h < 20) return TimePhase.Dusk;
            return TimePhase.Night;
        }

        /// <summary>
        /// Writes console lines only for Dusk, Night and Dawn. Midnight, Morning and Afternoon
        /// print nothing.
        /// </summary>
        private void TriggerWorldEventsForPhase(TimePhase phase)
        {
            // Only announce phase events on host
            if (!IsHost()) return;

            switch (phase)
            {
                case TimePhase.Dusk:
                    if (CelestialController.Instance?.IsSpecialDuskFogActiveToday == true)
                    {
                        GD.Print(ServerConsole.FormatLine("[EVENT] A supernatural dusk descends... The mysterious fog rolls in across the realm."));
                    }
                    else
                    {
                        GD.Print(ServerConsole.FormatLine("Dusk approaches. Shadows lengthen..."));
                    }
                    break;
                case TimePhase.Night:
                    GD.Print(ServerConsole.FormatLine("Night has fallen. Beginning horde assault."));
                    break;
                case TimePhase.Dawn:
                    // Dawn reads yesterday's fog flag, because the dusk that came before it
                    // belongs to the previous day.
                    if (CelestialController.Instance?.IsSpecialDuskFogActiveYesterday == true)
                    {
                        GD.Print(ServerConsole.FormatLine("[EVENT] The sun rises... The mysterious fog dissipates into the morning light. Surviving players gain a sanity boost."));
                    }
                    else
                    {
                        GD.Print(ServerConsole.FormatLine("The sun rises. Undead weaken and slow down. Surviving players gain a sanity boost."));
                    }
                    break;
            }
        }

        /// <summary>
        /// Seconds are dropped, so 07:30:59 gives 7.5.
        /// </summary>
        public float GetTimeOfDayFloat()
        {
            return Hour + (Minute / 60.0f);
        }

        /// <summary>
        /// Uses the calendar day, not EffectiveDayOfYear, so it ignores a locked season. Day 105 of
        /// 365 gives 104 / 365 ≈ 0.285.
        /// </summary>
        public float GetYearProgress()
        {
            return (float)(DayOfYear - 1) / DaysPerYear;
        }

        // Parses a human-friendly time of day string (like 1am, 2:23:32, 20.54, +1am, -2:30, midnight) into hours and minutes.
        public static bool TryParseTime(string timeStr, out int hours, out int minutes, int currentHour = 0, int currentMinute = 0)
        {
            // Set before any return, so a failed parse leaves 0:00 in the outputs.
            hours = 0;
            minutes = 0;

            if (string.IsNullOrWhiteSpace(timeStr)) return false;

            // Lowercased with the invariant culture so the aliases and suffixes below match
            // regardless of input case.
            string s = timeStr.Trim().ToLowerInvariant();

            // Strip the leading "set" keyword if present -- `/setTime set 12am` should
            // read the same as `/setTime 12am`.
            if (s.StartsWith("set ") && s.Length > 4)
                s = s[4..].TrimStart();

            // Handle offset shifts (+1:00, -20 mins, etc)
            if (s.StartsWith('+') || s.StartsWith('-'))
            {
                // The rest of the text is parsed as a plain time and added to the current time,
                // wrapping at 1440 minutes. At 23:30, "+1am" gives 1470 % 1440 = 30, which is
                // 00:30.
                int sign = s[0] == '+' ? 1 : -1;
                if (TryParseTime(s[1..].Trim(), out int offH, out int offM, 0, 0))
                {
                    int currentTotalMins = currentHour * 60 + currentMinute;
                    int offsetMins = sign * (offH * 60 + offM);
                    int targetTotalMins = (currentTotalMins + offsetMins) % 1440;
                    // In C# the % operator keeps the sign, so at 01:00 "-2:30" gives -90 first,
                    // and adding 1440 gives 1350, which is 22:30.
                    if (targetTotalMins < 0) targetTotalMins += 1440;
                    hours = targetTotalMins / 60;
                    minutes = targetTotalMins % 60;
                    return true;
                }
                return false;
            }

            // Handle textual aliases
            switch (s)
            {
                // The alias hours match the phase starts in DetermineTimePhase: dawn at 4, morning
                // at 6, dusk at 18 and night at 20.
                case "midnight":
                    hours = 0; minutes = 0; return true;
                case "daybreak":
                case "dawn":
                    hours = 4; minutes = 0; return true;
                case "sunrise":
                case "morning":
                    hours = 6; minutes = 0; return true;
                case "noon":
                case "day":
                case "midday":
                    hours = 12; minutes = 0; return true;
                case "afternoon":
                    hours = 14; minutes = 0; return true;
                case "dusk":
                case "sunset":
                    hours = 18; minutes = 0; return true;
                case "nightfall":
                case "night":
                    hours = 20; minutes = 0; return true;
            }

            // Check 12-hour AM/PM suffix (with or without spaces or dots)
            bool isPm = false;
            // The checks run in order, so "am" and "pm" win before the dotted forms. A lone "a" or
            // "p" counts only after a digit or space, as in "7p" or "7 p".
            bool isAm = false;
            if (s.EndsWith("am")) { isAm = true; s = s[..^2].TrimEnd(); }
            else if (s.EndsWith("pm")) { isPm = true; s = s[..^2].TrimEnd(); }
            else if (s.EndsWith("a.m.")) { isAm = true; s = s[..^4].TrimEnd(); }
            else if (s.EndsWith("p.m.")) { isPm = true; s = s[..^4].TrimEnd(); }
            else if (s.Length > 1 && s.EndsWith("p") && (char.IsDigit(s[^2]) || s[^2] == ' '))
            {
                isPm = true; s = s[..^1].TrimEnd();
            }
            else if (s.Length > 1 && s.EndsWith("a") && (char.IsDigit(s[^2]) || s[^2] == ' '))
            {
                isAm = true; s = s[..^1].TrimEnd();
            }

            if (isPm || isAm)
            {
                // The remaining text goes through the same component parser, so "730pm" reads as
                // 7:30 and becomes 19:30.
                if (!TryParseTimePart(s, out int h, out int m)) return false;
                if (h < 0 || h > 12 || m < 0 || m >= 60) return false;

                // Maps 12-hour times to 24-hour ones: 12am and 0am become 0, 12pm and 0pm become
                // 12, and 3pm becomes 15. Hours above 12, such as "13pm", were already rejected.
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

            // Handle minutes-only input (e.g. 54m => 0:54)
            if (s.EndsWith("m") && !s.Contains('h'))
            {
                if (int.TryParse(s[..^1].TrimEnd(), CultureInfo.InvariantCulture, out int m))
                {
                    if (m >= 0 && m < 60)
                    {
                        hours = 0;
                        minutes = m;
                        return true;
                    }
                }
            }

            // Handle 1h10m or 10h30m shorthands
            if (s.Contains('h'))
            {
                // "1h10m" splits into "1" and "10m" and gives 1:10. "2h" has an empty minute part
                // and gives 2:00. "24h" wraps to 0:00.
                string[] parts = s.Split('h');
                if (parts.Length == 2)
                {
                    string hPart = parts[0].Trim();
                    string mPart = parts[1].Trim().TrimEnd('m').Trim();

                    if (int.TryParse(hPart, CultureInfo.InvariantCulture, out int h))
                    {
                        int m = 0;
                        if (mPart.Length == 0 || int.TryParse(mPart, CultureInfo.InvariantCulture, out m))
                        {
                            if (h == 24 && m == 0) { hours = 0; minutes = 0; return true; }
                            if (h >= 0 && h < 24 && m >= 0 && m < 60) { hours = h; minutes = m; return true; }
                        }
                    }
                }
                // Any other text containing 'h' fails here without trying the general parser. The
                // aliases containing 'h' were already matched above.
                return false;
            }

            // Handle standard timestamps without AM/PM
            return TryParseTimePart(s, out hours, out minutes);
        }

        /// <summary>
        /// The sign is required, and the size is parsed as a time from 0:00, so "+1h30m" gives
        /// 5,400 seconds. Because hours stay below 24, "+24h" reads as 0:00 and gives a shift of 0.
        /// </summary>
        public static bool TryParseTimeShift(string arg, out double deltaSeconds)
        {
            deltaSeconds = 0.0;
            if (string.IsNullOrWhiteSpace(arg)) return false;
            string s = arg.Trim();

            // Must start with + or -
            if (s.Length < 2 || (s[0] != '+' && s[0] != '-')) return false;

            int sign = s[0] == '+' ? 1 : -1;
            string rest = s[1..].Trim();

            if (TryParseTime(rest, out int h, out int m, 0, 0))
            {
                deltaSeconds = sign * (h * 3600.0 + m * 60.0);
                return true;
            }

            return false;
        }

        // Parses a day-of-year argument: absolute "123" (1..DaysPerYear, within
        // the current year) or a relative shift "+2" / "-2".
        public bool TryParseDayShift(string arg, out double deltaSeconds)
        {
            deltaSeconds = 0.0;
            if (string.IsNullOrWhiteSpace(arg)) return false;
            string s = arg.Trim();

            if (s[0] == '+' || s[0] == '-')
            {
                // Relative shift by a number of days.
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int relativeDays))
                    return false;
                // The parse keeps the leading sign, so "-2" gives -172,800 seconds.
                deltaSeconds = relativeDays * 86400.0;
                return true;
            }

            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int day))
                return false;
            if (day < 1 || day > DaysPerYear) return false;

            // A delta from the current calendar day keeps both the year and the time of day. Going
            // from day 105 to "100" gives -432,000.
            deltaSeconds = (day - DayOfYear) * 86400.0;
            return true;
        }

        // Parses a year argument: absolute ("12") or a relative shift ("+2", "-2").
        public bool TryParseYearShift(string arg, out double deltaSeconds)
        {
            deltaSeconds = 0.0;
            if (string.IsNullOrWhiteSpace(arg)) return false;
            string s = arg.Trim();
            double secondsPerYear = DaysPerYear * 86400.0;

            if (s[0] == '+' || s[0] == '-')
            {
                // Relative shift by a number of years.
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int relativeYears))
                    return false;
                deltaSeconds = relativeYears * secondsPerYear;
                return true;
            }

            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int year))
                return false;
            if (year < 1) return false;

            // An absolute year becomes a delta from the current one. Going from year 1 to "3"
            // gives 2 * 365 * 86400 = 63,072,000.
            deltaSeconds = (year - Year) * secondsPerYear;
            return true;
        }

        // Helper to parse hour:minute, "hour minute", hour.minute, digit-only or standard components
        private static bool TryParseTimePart(string s, out int hours, out int minutes)
        {
            hours = 0;
            minutes = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;

            if (s.Contains(':'))
            {
                string[] parts = s.Split(':');
                // A third colon part is allowed but not parsed, so "2:23:32" gives 2:23. An empty
                // hour part, as in ":30", counts as hour 0.
                if (parts.Length == 2 || parts.Length == 3)
                {
                    string hPart = parts[0].Trim();
                    string mPart = parts[1].Trim();

                    int h = 0;
                    bool hOk = string.IsNullOrEmpty(hPart) || int.TryParse(hPart, CultureInfo.InvariantCulture, out h);
                    bool mOk = int.TryParse(mPart, CultureInfo.InvariantCulture, out int m);
                    if (hOk && mOk)
                    {
                        if (h == 24 && m == 0) { hours = 0; minutes = 0; return true; }
                        if (h >= 0 && h < 24 && m >= 0 && m < 60) { hours = h; minutes = m; return true; }
                    }
                }
                return false;
            }

            if (s.Contains(' '))
            {
                // "7 30" gives 7:30. Runs of spaces are collapsed by RemoveEmptyEntries.
                string[] parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    if (int.TryParse(parts[0], CultureInfo.InvariantCulture, out int h) &&
                        int.TryParse(parts[1], CultureInfo.InvariantCulture, out int m))
                    {
                        if (h == 24 && m == 0) { hours = 0; minutes = 0; return true; }
                        if (h >= 0 && h < 24 && m >= 0 && m < 60) { hours = h; minutes = m; return true; }
                    }
                }
                return false;
            }

            if (s.Contains('.'))
            {
                string[] parts = s.Split('.');
                if (parts.Length == 2)
                {
                    string hPart = parts[0].Trim();
                    string mPart = parts[1].Trim();

                    // A two-digit part after the dot is read as minutes, so "20.54" gives 20:54.
                    if (int.TryParse(hPart, CultureInfo.InvariantCulture, out int h) &&
                        mPart.Length == 2 &&
                        int.TryParse(mPart, CultureInfo.InvariantCulture, out int m))
                    {
                        if (h == 24 && m == 0) { hours = 0; minutes = 0; return true; }
                        if (h >= 0 && h < 24 && m >= 0 && m < 60) { hours = h; minutes = m; return true; }
                    }

                    // Otherwise the text is read as decimal hours: "7.5" gives 450 minutes, or
                    // 7:30. "20.75" fails the minute range above and gives 20:45 here. "24.0"
                    // wraps to 0:00.
                    if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    {
                        if (f >= 0 && f <= 24.0f)
                        {
                            int totalMins = (int)System.Math.Round(f * 60f);
                            totalMins %= 1440;
                            hours = totalMins / 60;
                            minutes = totalMins % 60;
                            return true;
                        }
                    }
                }
                return false;
            }

            if (s.Length > 0)
            {
                if (s.All(char.IsDigit))
                {
                    // One or two digits are whole hours: "7" gives 7:00, and "24" gives 0:00.
                    if (s.Length <= 2)
                    {
                        if (int.TryParse(s, CultureInfo.InvariantCulture, out int h))
                        {
                            if (h == 24) { hours = 0; minutes = 0; return true; }
                            if (h >= 0 && h < 24) { hours = h; minutes = 0; return true; }
                        }
                    }
                    else if (s.Length == 3)
                    {
                        // With three digits the first is the hour and the rest are minutes, so
                        // "730" gives 7:30.
                        int h1 = s[0] - '0';
                        if (int.TryParse(s[1..], CultureInfo.InvariantCulture, out int m) && m >= 0 && m < 60)
                        {
                            hours = h1;
                            minutes = m;
                            return true;
                        }
                    }
                    else if (s.Length == 4)
                    {
                        // Four digits are HHMM, so "0730" gives 7:30 and "2400" gives 0:00. Five
                        // or more digits fail.
                        if (int.TryParse(s[..2], CultureInfo.InvariantCulture, out int h))
                        {
                            if (int.TryParse(s[2..], CultureInfo.InvariantCulture, out int m))
                            {
                                if (h == 24 && m == 0) { hours = 0; minutes = 0; return true; }
                                if (h >= 0 && h < 24 && m >= 0 && m < 60) { hours = h; minutes = m; return true; }
                            }
                        }
                    }
                    return false;
                }
            }

            // Reached only by text with no colon, space or dot that is not all digits.
            if (TimeOnly.TryParse(s, CultureInfo.InvariantCulture, out TimeOnly time))
            {
                hours = time.Hour;
                minutes = time.Minute;
                return true;
            }

            return false;
        }
    }
}
