using System;
using Godot;

namespace Zalteno.Core.World.Building
{
	/// <summary>
	/// Where the sun is and how much of it a span of time holds — pure arithmetic on the hour, the date
	/// and the year's length. The day's length swings around twelve hours across the year, and the sun
	/// rises and sets as a half sine across it.
	/// </summary>
	public static class SolarCharging
	{
		const double SecondsPerDay = 86400.0;

		/// <summary>At an equinox: twelve hours of day.</summary>
		public const double EquinoxDayHours = 12.0;

		/// <summary>The day swings four hours either side of twelve.</summary>
		public const double DayLengthSwingHours = 4.0;

		/// <summary>
		/// The spring equinox, as a fraction of a year past new year: 79 days of 365. Written as a fraction
		/// so a year of a different length uses exactly the same sine.
		/// </summary>
		public const double SpringEquinoxYearFraction = 79.0 / 365.0;

		/// <summary>
		/// No further back than this many days, whatever gap is asked about: each day costs a step, so a
		/// very long gap must not be able to buy one per day.
		/// </summary>
		public const int MaxDaysPerSpan = 400;

		/// <summary>
		/// The day's length on a date: a smooth sine across the year around twelve hours, at its longest a
		/// quarter of a year after the spring equinox.
		/// </summary>
		public static double DayLengthHours(int dayOfYear, int daysPerYear)
		{
			// A year length of zero or less is treated as one day, so the division never fails.
			double year = Math.Max(daysPerYear, 1);
			// DayOfYear is 1-based. On day 80 of 365 the position is 0, giving 12 hours. It peaks
			// at 16 hours a quarter year later and bottoms out at 8.
			double position = (dayOfYear - 1) / year - SpringEquinoxYearFraction;
			return EquinoxDayHours + DayLengthSwingHours * Math.Sin(2.0 * Math.PI * position);
		}

		/// <summary>The sun's strength at an hour of a day of the given length: a half sine centred on noon.</summary>
		public static double SunAt(double hour, double dayHours)
		{
			// Sunrise sits symmetric about hour 12, so a 16-hour day runs from 4 to 20.
			double sinceSunrise = hour - (EquinoxDayHours - dayHours * 0.5);
			if (sinceSunrise <= 0.0 || sinceSunrise >= dayHours)
			{
				return 0.0;
			}
			return Math.Sin(Math.PI * sinceSunrise / dayHours);
		}

		/// <summary>The sun gathered from sunrise up to an hour — the integral of <see cref="SunAt"/>.</summary>
		public static double SunHoursBefore(double hour, double dayHours)
		{
			// The clamp gives 0 before sunrise and the whole day's total after sunset. For a
			// 12-hour day that total is 24/π, about 7.64 sun-hours.
			double sinceSunrise = Math.Clamp(hour - (EquinoxDayHours - dayHours * 0.5), 0.0, dayHours);
			return dayHours / Math.PI * (1.0 - Math.Cos(Math.PI * sinceSunrise / dayHours));
		}

		/// <summary>
		/// The sun gathered between two instants, day by day, each day with its own length; no more than
		/// <see cref="MaxDaysPerSpan"/> days back from the end.
		/// </summary>
		/// <param name="dayOfYear">The date of a day, counted from the epoch.</param>
		/// <param name="daysPerYear">The year's length, in days.</param>
		public static double SunHours(double fromSeconds, double toSeconds, Func<long, int> dayOfYear,
			int daysPerYear)
		{
			// Written negated so a NaN bound also answers zero.
			if (!(toSeconds > fromSeconds))
			{
				return 0.0;
			}
			long firstDay = (long)Math.Floor(fromSeconds / SecondsPerDay);
			long lastDay = (long)Math.Floor(toSeconds / SecondsPerDay);
			// For a gap of 1000 days, only the sun from the latest 400 days before the end day
			// counts. The start moves to midnight of that day.
			if (lastDay - firstDay > MaxDaysPerSpan)
			{
				firstDay = lastDay - MaxDaysPerSpan;
				fromSeconds = firstDay * SecondsPerDay;
			}
			double sun = 0.0;
			for (long day = firstDay; day <= lastDay; day++)
			{
				double dayStart = day * SecondsPerDay;
				// The span is clipped to this day and taken as seconds since midnight, so the
				// first and last days count only in part.
				double from = Math.Max(fromSeconds, dayStart) - dayStart;
				double to = Math.Min(toSeconds, dayStart + SecondsPerDay) - dayStart;
				// An end falling exactly on midnight leaves its last day empty.
				if (to <= from)
				{
					continue;
				}
				// The callback gets the day counted from the epoch, not from the year's start.
				double dayHours = DayLengthHours(dayOfYear(day), daysPerYear);
				sun += SunHoursBefore(to / 3600.0, dayHours) - SunHoursBefore(from / 3600.0, dayHours);
			}
			return sun;
		}

		/// <summary>A unit vector toward the sun at an hour of a date, seen from the given latitude.</summary>
		public static Vector3 SunDirectionAt(double hour, int dayOfYear, int daysPerYear, float latitudeDeg = 60f)
		{
			double year = Math.Max(daysPerYear, 1);
			// Orbit is zero at the spring equinox and advances within the day by the hour.
			double orbit = (dayOfYear - 1.0 + hour / 24.0 - SpringEquinoxYearFraction * year) / year * Math.Tau;
			// The axial tilt, 23.44 degrees.
			double sinDeclination = Math.Sin(0.40910517666747087) * Math.Sin(orbit);
			// The clamp keeps Asin from seeing rounding past ±1.
			double cosDeclination = Math.Cos(Math.Asin(Math.Clamp(sinDeclination, -1.0, 1.0)));
			double latitude = latitudeDeg * Math.PI / 180.0;
			double sinLatitude = Math.Sin(latitude);
			double cosLatitude = Math.Cos(latitude);
			// Zero at hour 12, turning 15 degrees an hour.
			double hourAngle = (hour - EquinoxDayHours) * (Math.PI / 12.0);
			// Y is up. At northern latitudes the morning sun lies toward +X and the noon sun
			// toward -Z.
			double x = -cosDeclination * Math.Sin(hourAngle);
			double y = sinLatitude * sinDeclination + cosLatitude * cosDeclination * Math.Cos(hourAngle);
			double z = cosLatitude * sinDeclination - sinLatitude * cosDeclination * Math.Cos(hourAngle);
			return new Vector3((float)x, (float)y, (float)z).Normalized();
		}

		/// <summary>
		/// How much of the sun gets through: cloud cover times its opacity takes up to four fifths of it away.
		/// </summary>
		public static double CloudFactor(float cloudCover, float cloudOpacity) =>
			1.0 - 0.8 * Math.Clamp(cloudCover, 0f, 1f) * Math.Clamp(cloudOpacity, 0f, 1f);

		/// <summary>Charges the cells in order; whether any cell took charge.</summary>
		public static bool Charge(Span<float> charges, double sunHours, double hoursToFull)
		{
			// The leftover sun is dropped.
			ChargeWithRemainder(charges, sunHours, hoursToFull, out bool any);
			return any;
		}

		/// <summary>Splits one draw of sun between two pools of cells, passing what one cannot take to the other.</summary>
		/// <param name="sunHours">The hour-length of the gap's sun, as <see cref="SunHours"/> answers it.</param>
		/// <param name="hoursToFull">The hours of full sun a cell needs to go from empty to full.</param>
		public static (bool Panels, bool Magifridge) SplitCharge(Span<float> panelCharges,
			Span<float> totemCharges, double sunHours, double hoursToFull)
		{
			static bool HasRoom(ReadOnlySpan<float> cells)
			{
				for (int i = 0; i < cells.Length; i++)
				{
					// Cells within rounding of full count as full, so a float stuck just under 1
					// is not refilled forever.
					if (cells[i] < 0.999999f)
					{
						return true;
					}
				}
				return false;
			}
			if (sunHours <= 0 || hoursToFull <= 0)
			{
				return (false, false);
			}
			bool panelsRoom = HasRoom(panelCharges);
			bool magifridgeRoom = HasRoom(totemCharges);
			if (!panelsRoom && !magifridgeRoom)
			{
				return (false, false);
			}
			if (panelsRoom && !magifridgeRoom)
			{
				ChargeWithRemainder(panelCharges, sunHours, hoursToFull, out bool panels);
				return (panels, false);
			}
			if (!panelsRoom && magifridgeRoom)
			{
				ChargeWithRemainder(totemCharges, sunHours, hoursToFull, out bool magifridge);
				return (false, magifridge);
			}
			// When both pools have room, each takes half. What one pool cannot take passes to the
			// other, in only one direction, because two leftovers mean both pools are full.
			double half = sunHours * 0.5;
			double panelRemainder = ChargeWithRemainder(panelCharges, half, hoursToFull, out bool panelsAny);
			double magifridgeRemainder = ChargeWithRemainder(totemCharges, half, hoursToFull, out bool magifridgeAny);
			// Room is checked again because the first pass may have filled these cells.
			if (panelRemainder > 1e-9 && HasRoom(totemCharges))
			{
				ChargeWithRemainder(totemCharges, panelRemainder, hoursToFull, out bool more);
				magifridgeAny |= more;
			}
			else if (magifridgeRemainder > 1e-9 && HasRoom(panelCharges))
			{
				ChargeWithRemainder(panelCharges, magifridgeRemainder, hoursToFull, out bool more);
				panelsAny |= more;
			}
			return (panelsAny, magifridgeAny);
		}

		/// <summary>
		/// Fills the cells in order from the sun given, and answers the sun-hours left over once every cell
		/// is full.
		/// </summary>
		/// <param name="changed">Whether any cell took charge.</param>
		public static double ChargeWithRemainder(Span<float> charges, double sunHours, double hoursToFull,
			out bool changed)
		{
			changed = false;
			if (sunHours <= 0 || hoursToFull <= 0)
			{
				// Sun that cannot charge anything is handed back whole, and a negative amount
				// comes back as zero.
				return Math.Max(0, sunHours);
			}
			// Measured in whole cells: 3 sun-hours at 2 hours to full is 1.5, filling one empty
			// cell and half of the next.
			double toFull = sunHours / hoursToFull;
			for (int i = 0; i < charges.Length && toFull > 0; i++)
			{
				double room = 1.0 - charges[i];
				if (room <= 0)
				{
					continue;
				}
				double hours = Math.Min(room, toFull);
				charges[i] = (float)Math.Min(1.0, charges[i] + hours);
				toFull -= hours;
				changed = true;
			}
			// The whole cells left are turned back into sun-hours.
			return toFull * hoursToFull;
		}
	}
}
