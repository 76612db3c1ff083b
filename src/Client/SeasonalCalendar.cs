/*
 * Maps a date to a season, an optional seasonal event and the display strings built from them.
 * Evaluate takes the season from the month and swaps it when the local time zone looks southern.
 * It then tests fixed day ranges and, only if none match, an Easter window from CalculateEaster.
 * The season and event then feed GetGlyph and GetTagline to build a SeasonalInfo. GetPreset
 * returns fixed SeasonalInfo values by id and falls back to Evaluate, and GetNextPreset steps
 * through PresetIds in their listed order.
 */
using System;

namespace Zalteno.Core.Client
{
	public static class SeasonalCalendar
	{
		/// <summary>
		/// Equals PresetIds[0]. GetPreset has no arm for it, so this id reaches the fallback that
		/// calls Evaluate.
		/// </summary>
		public const string AutoPreset = "auto";

		/// <summary>
		/// Computus algorithm: calculates the Gregorian date of Easter Sunday for a given year.
		/// </summary>
		public static DateTime CalculateEaster(int year)
		{
			// The steps are integer-only, and each later step relies on the truncated results of
			// earlier ones, so no single step can be changed on its own.
			int a = year % 19;
			int b = year / 100;
			int c = year % 100;
			int d = b / 4;
			int e = b % 4;
			int f = (b + 8) / 25;
			int g = (b - f + 1) / 3;
			int h = (19 * a + b - d - g + 15) % 30;
			int i = c / 4;
			int k = c % 4;
			int l = (32 + 2 * e + 2 * i - h - k) % 7;
			int m = (a + 11 * h + 22 * l) / 451;
			int n = (h + l - 7 * m + 114) / 31;
			// n is the month and p the day. h ranges over 0..29, l over 0..6 and m is 0 or 1, so
			// h+l-7m lies in -7..35 and the sum lies in 107..149, which gives n of 3 or 4. For
			// example, h+l-7m = 20 gives 134, so n = 134 / 31 = 4 and p = 10 + 1 = 11.
			int p = (h + l - 7 * m + 114) % 31 + 1;

			// DateTime throws ArgumentOutOfRangeException for a year outside 1..9999.
			return new DateTime(year, n, p);
		}

		/// <summary>
		/// Checks if the system timezone corresponds to a Southern Hemisphere region.
		/// </summary>
		public static bool IsSouthernHemisphere()
		{
			// Any failure reading the local zone counts as northern, so no exception leaves this
			// method.
			try
			{
				// Lower-casing the id lets one lower-case substring list match ids of any casing.
				// An id containing any of these names counts as southern.
				var zone = TimeZoneInfo.Local.Id.ToLowerInvariant();
				return zone.Contains("australia") ||
					   zone.Contains("sydney") || zone.Contains("melbourne") ||
					   zone.Contains("auckland") || zone.Contains("new zealand") ||
					   zone.Contains("argentina") || zone.Contains("brazil") ||
					   zone.Contains("santiago") || zone.Contains("johannesburg") ||
					   zone.Contains("south africa") || zone.Contains("perth") ||
					   zone.Contains("adelaide") || zone.Contains("brisbane") ||
					   zone.Contains("tasmania");
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Evaluates the season and seasonal event for a given date.
		/// </summary>
		public static SeasonalInfo Evaluate(DateTime dt, bool allowSouthernHemisphere = true)
		{
			var m = dt.Month;
			var d = dt.Day;

			// 1. Base meteorological season (Northern Hemisphere)
			SeasonType northSeason;
			// September to November reach the default arm. DateTime.Month is always 1..12, so no
			// other value arrives here.
			switch (m)
			{
				case 1: case 2: case 12:
					northSeason = SeasonType.Winter;
					break;
				case 3: case 4: case 5:
					northSeason = SeasonType.Spring;
					break;
				case 6: case 7: case 8:
					northSeason = SeasonType.Summer;
					break;
				default:
					northSeason = SeasonType.Autumn;
					break;
			}

			// Apply hemisphere reversal
			var season = northSeason;
			// The time-zone lookup runs on every call unless the caller passes false. Only the
			// season flips; the event ranges below stay on the same calendar dates in either
			// hemisphere.
			if (allowSouthernHemisphere && IsSouthernHemisphere())
			{
				switch (northSeason)
				{
					case SeasonType.Winter: season = SeasonType.Summer; break;
					case SeasonType.Summer: season = SeasonType.Winter; break;
					case SeasonType.Spring: season = SeasonType.Autumn; break;
					case SeasonType.Autumn: season = SeasonType.Spring; break;
				}
			}

			// 2. Seasonal traditions
			var evt = SeasonalEventType.None;

			// The tests run in order and the first match wins. The fixed ranges do not overlap one
			// another, and Easter is tried only after all of them fail. For example, 12 December
			// matches only Lucia. 17 and 18 December fall through to the Easter test, which cannot
			// match in December because the month is 3 or 4, so evt stays None.
			if ((m == 12 && d >= 31) || (m == 1 && d <= 2))
			{
				evt = SeasonalEventType.NewYear;
			}
			else if (m == 1 && d >= 4 && d <= 12)
			{
				evt = SeasonalEventType.PolarNight;
			}
			else if (m == 12 && d >= 11 && d <= 16)
			{
				evt = SeasonalEventType.Lucia;
			}
			else if (m == 12 && d >= 19 && d <= 28)
			{
				evt = SeasonalEventType.Christmas;
			}
			else if ((m == 10 && d >= 24) || (m == 11 && d <= 2))
			{
				evt = SeasonalEventType.Halloween;
			}
			else if (m == 9 && d >= 19 && d <= 25)
			{
				evt = SeasonalEventType.Harvest;
			}
			else if (m == 8 && d >= 9 && d <= 15)
			{
				evt = SeasonalEventType.Perseids;
			}
			else if (m == 6 && d >= 19 && d <= 26)
			{
				evt = SeasonalEventType.Midsummer;
			}
			else if ((m == 4 && d >= 29) || (m == 5 && d <= 2))
			{
				evt = SeasonalEventType.Valborg;
			}
			else
			{
				// Easter (Computus algorithm check)
				var easterSunday = CalculateEaster(dt.Year);
				// dt.Date drops the time of day, so a moment late on the last day still counts.
				// The window runs from four days before Easter Sunday to three days after, eight
				// days inclusive.
				if (dt.Date >= easterSunday.AddDays(-4) && dt.Date <= easterSunday.AddDays(3))
				{
					evt = SeasonalEventType.Easter;
				}
			}

			// With no event, the name falls back to the season's enum name in upper case, e.g.
			// Summer becomes SUMMER.
			var seasonName = evt switch
			{
				SeasonalEventType.Christmas => "CHRISTMAS",
				SeasonalEventType.Easter => "EASTER",
				SeasonalEventType.Halloween => "HALLOWEEN",
				SeasonalEventType.Midsummer => "MIDSUMMER",
				SeasonalEventType.NewYear => "NEW YEAR",
				SeasonalEventType.Lucia => "LUCIA",
				SeasonalEventType.Valborg => "VALBORG",
				SeasonalEventType.Perseids => "PERSEIDS",
				SeasonalEventType.Harvest => "HÖSTBLÓT",
				SeasonalEventType.PolarNight => "POLAR NIGHT",
				_ => season.ToString().ToUpperInvariant()
			};

			// With no event, the glyph follows the possibly reversed season, so January in a
			// southern zone gets the summer glyph. Only evaluated titles carry the REAL-TIME
			// suffix; the preset titles do not.
			var glyph = GetGlyph(season, evt);
			var title = $"{glyph} {seasonName} (REAL-TIME)";
			var tagline = GetTagline(season, evt);
			return new SeasonalInfo(season, evt, title, tagline, glyph);
		}

		/// <summary>
		/// Retrieves a specific seasonal preset corresponding to its ID.
		/// </summary>
		public static SeasonalInfo GetPreset(string preset, DateTime? referenceTime = null)
		{
			// Computed up front but used only by the fallback arm.
			var referenceDate = referenceTime ?? DateTime.Now;
			// Ids match case-insensitively, and a null id throws here. Named presets fix their
			// season whatever the hemisphere. Any other id, auto included, is evaluated live from
			// referenceDate with hemisphere reversal enabled.
			return preset.ToLowerInvariant() switch
			{
				"winter" => new SeasonalInfo(SeasonType.Winter, SeasonalEventType.None, "❄ WINTER", GetTagline(SeasonType.Winter, SeasonalEventType.None), "❄"),
				"lucia" => new SeasonalInfo(SeasonType.Winter, SeasonalEventType.Lucia, "✧ LUCIA", GetTagline(SeasonType.Winter, SeasonalEventType.Lucia), "✧"),
				"christmas" => new SeasonalInfo(SeasonType.Winter, SeasonalEventType.Christmas, "✦ CHRISTMAS", GetTagline(SeasonType.Winter, SeasonalEventType.Christmas), "✦"),
				"newyear" => new SeasonalInfo(SeasonType.Winter, SeasonalEventType.NewYear, "✦ NEW YEAR", GetTagline(SeasonType.Winter, SeasonalEventType.NewYear), "✦"),
				"polarnight" => new SeasonalInfo(SeasonType.Winter, SeasonalEventType.PolarNight, "☽ POLAR NIGHT", GetTagline(SeasonType.Winter, SeasonalEventType.PolarNight), "☽"),
				
				"spring" => new SeasonalInfo(SeasonType.Spring, SeasonalEventType.None, "❋ SPRING", GetTagline(SeasonType.Spring, SeasonalEventType.None), "❋"),
				"easter" => new SeasonalInfo(SeasonType.Spring, SeasonalEventType.Easter, "◆ EASTER", GetTagline(SeasonType.Spring, SeasonalEventType.Easter), "◆"),
				"valborg" => new SeasonalInfo(SeasonType.Spring, SeasonalEventType.Valborg, "✳ VALBORG", GetTagline(SeasonType.Spring, SeasonalEventType.Valborg), "✳"),

				"summer" => new SeasonalInfo(SeasonType.Summer, SeasonalEventType.None, "☼ SUMMER", GetTagline(SeasonType.Summer, SeasonalEventType.None), "☼"),
				"midsummer" => new SeasonalInfo(SeasonType.Summer, SeasonalEventType.Midsummer, "★ MIDSUMMER", GetTagline(SeasonType.Summer, SeasonalEventType.Midsummer), "★"),
				"perseids" => new SeasonalInfo(SeasonType.Summer, SeasonalEventType.Perseids, "☄ PERSEIDS", GetTagline(SeasonType.Summer, SeasonalEventType.Perseids), "☄"),

				"autumn" => new SeasonalInfo(SeasonType.Autumn, SeasonalEventType.None, "▲ AUTUMN", GetTagline(SeasonType.Autumn, SeasonalEventType.None), "▲"),
				"harvest" => new SeasonalInfo(SeasonType.Autumn, SeasonalEventType.Harvest, "◈ HÖSTBLÓT", GetTagline(SeasonType.Autumn, SeasonalEventType.Harvest), "◈"),
				"halloween" => new SeasonalInfo(SeasonType.Autumn, SeasonalEventType.Halloween, "❖ HALLOWEEN", GetTagline(SeasonType.Autumn, SeasonalEventType.Halloween), "❖"),

				_ => Evaluate(referenceDate, true),
			};
		}

		/// <summary>
		/// This order is the cycling order for GetNextPreset. Index 0 must stay auto, because
		/// unknown ids reset to it.
		/// </summary>
		public static readonly string[] PresetIds = [
			"auto", "winter", "lucia", "christmas", "newyear", "polarnight",
			"spring", "easter", "valborg",
			"summer", "midsummer", "perseids",
			"autumn", "harvest", "halloween"
		];

		/// <summary>
		/// Gets the next preset in the sequence, wrapping back to Auto.
		/// </summary>
		public static string GetNextPreset(string current)
		{
			// For example, halloween sits at index 14, so (14 + 1) % 15 = 0 wraps to auto. An id
			// missing from the list also yields auto.
			int idx = Array.IndexOf(PresetIds, current.ToLowerInvariant());
			if (idx < 0) return PresetIds[0];
			return PresetIds[(idx + 1) % PresetIds.Length];
		}

		/// <summary>
		/// Maps a seasonal state to a beautiful minimalist Unicode glyph (no emojis).
		/// </summary>
		public static string GetGlyph(SeasonType season, SeasonalEventType evt)
		{
			// An event glyph takes precedence, and Christmas and NewYear share one. Without an
			// event, Autumn and any value outside the three named seasons fall to the last arm.
			return evt switch
			{
				SeasonalEventType.Christmas => "✦",
				SeasonalEventType.Easter => "◆",
				SeasonalEventType.Halloween => "❖",
				SeasonalEventType.Midsummer => "★",
				SeasonalEventType.NewYear => "✦",
				SeasonalEventType.Lucia => "✧",
				SeasonalEventType.Valborg => "✳",
				SeasonalEventType.Perseids => "☄",
				SeasonalEventType.Harvest => "◈",
				SeasonalEventType.PolarNight => "☽",
				_ => season switch
				{
					SeasonType.Winter => "❄",
					SeasonType.Spring => "❋",
					SeasonType.Summer => "☼",
					_ => "▲",
				},
			};
		}

		/// <summary>
		/// Computes the dynamic subtitle tagline based on current seasonal event or season.
		/// </summary>
		public static string GetTagline(SeasonType season, SeasonalEventType evt)
		{
			// Uses the same precedence as GetGlyph: the event tagline wins, otherwise the
			// season's. A generic line covers any season value outside the four named ones.
			return evt switch
			{
				SeasonalEventType.Christmas => "SURVIVAL LOG // WINTER SOLSTICE BEACON",
				SeasonalEventType.Easter => "SURVIVAL LOG // VERNAL EQUINOX TRANSMISSION",
				SeasonalEventType.Halloween => "SURVIVAL LOG // THE VEIL THINS",
				SeasonalEventType.Midsummer => "SURVIVAL LOG // MIDSUMMER RADIANCE PROTOCOL",
				SeasonalEventType.NewYear => "SURVIVAL LOG // CELESTIAL ALIGNMENT",
				SeasonalEventType.Lucia => "SURVIVAL LOG // CANDLELIGHT PROCESSION IN DEEP FROST",
				SeasonalEventType.Valborg => "SURVIVAL LOG // SPRING WARDING PYRES IGNITED",
				SeasonalEventType.Perseids => "SURVIVAL LOG // IONOSPHERIC METEOR TRANSIT RECORDED",
				SeasonalEventType.Harvest => "SURVIVAL LOG // ASTRONOMICAL EQUINOX & HARVEST EQUILIBRIUM",
				SeasonalEventType.PolarNight => "SURVIVAL LOG // POLAR NIGHT PROTOCOL — DIAMOND DUST REFRACTION",
				_ => season switch
				{
					SeasonType.Winter => "SURVIVAL LOG // SUB-ZERO ARCTIC PROTOCOL",
					SeasonType.Spring => "SURVIVAL LOG // THAW FRONT & SPORE BURST",
					SeasonType.Summer => "SURVIVAL LOG // MIDNIGHT SUN EXPEDITION",
					SeasonType.Autumn => "SURVIVAL LOG // BOREAL AUTUMN DRIFT",
					_ => "SURVIVAL LOG // ARCHIVAL FRAGMENT",
				},
			};
		}

		/// <summary>
		/// Returns the sanitized concept title for lore and journals (ALL CAPS, No emojis).
		/// </summary>
		public static string GetLoreConceptTitle(SeasonType season, SeasonalEventType evt)
		{
			// Several states share a title: Christmas with NewYear, Easter with plain spring, and
			// Midsummer with plain summer. Autumn without an event reaches the default arm.
			return evt switch
			{
				SeasonalEventType.Christmas or SeasonalEventType.NewYear => "THE YULE BEACON",
				SeasonalEventType.Halloween => "SAMHAIN VEIL ANOMALY",
				SeasonalEventType.Easter => "THE VERNAL AWAKENING",
				SeasonalEventType.Midsummer => "THE MIDNIGHT SUN",
				SeasonalEventType.Lucia => "FEAST OF LIGHT",
				SeasonalEventType.Valborg => "THE VALBORG PYRES",
				SeasonalEventType.Perseids => "THE PERSEID TRANSIT",
				SeasonalEventType.Harvest => "HÖSTBLÓT EQUINOX",
				SeasonalEventType.PolarNight => "THE POLAR NIGHT",
				_ => season switch
				{
					SeasonType.Winter => "ARCTIC POLAR FRONT",
					SeasonType.Spring => "THE VERNAL AWAKENING",
					SeasonType.Summer => "THE MIDNIGHT SUN",
					_ => "CANOPY SENESCENCE",
				},
			};
		}
	}
}
