using System;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Client;

// The physical model split from the node: MenuSky.cs wires it to the engine,
// this is the math.
public partial class MenuSky
{
	private Sky ComputeSky(DateTime utc)
	{
		// Julian day from the Unix epoch.
		var day = (utc - DateTime.UnixEpoch).TotalDays + 2_440_587.5;
		// Days since J2000.
		var century = day - 2_451_545.0;

		// ---- Sun: mean solar longitude plus the equation of the centre --------------------
		var sunLongitude = 280.46 + 0.9856474 * century;
		// The angle is reduced modulo 360 in double before the float cast, so many years of days
		// since J2000 do not cost float precision.
		var sunAnomaly = Mathf.DegToRad((float)((357.528 + 0.9856003 * century) % 360.0));
		// Equation of the centre: at an anomaly of 90° the true longitude is the mean plus 1.915°.
		var ecliptic = sunLongitude + 1.915 * Math.Sin(sunAnomaly)
			+ 0.020 * Math.Sin(2.0 * sunAnomaly);

		// ---- Moon: elongation from the Sun gives both the phase and where it is ------------
		var synodic = ((day - KnownNewMoonJd) / SynodicMonth) % 1.0;
		if (synodic < 0)
			synodic += 1.0;
		// The moon is placed on the ecliptic at its elongation from the sun, with no latitude of
		// its own. At a phase of 0.5 it sits 180° from the sun.
		var moonLongitude = ecliptic + synodic * 360.0;

		// ---- Where in the sky: right ascension against sidereal time -----------------------
		// GMST is 18.697374558 + 24.06570982441908 * (day - 2451545.0) hours; the local
		// sidereal time adds the longitude.
		var lstDeg = (((18.697374558 + 24.06570982441908 * century) % 24.0) * 15.0 + Longitude) % 360.0;
		var sun = FromEcliptic(ecliptic, lstDeg);
		var moon = FromEcliptic(moonLongitude, lstDeg);

		// ---- The starfield turns on its own axis - sidereal, in the same terms -------------
		var starRotation = (float)((lstDeg / 360.0 - 0.25) * Math.Tau);

		// MoonPhase is the synodic fraction, not the lit fraction.
		return new Sky(sun, moon, (float)synodic, starRotation);
	}

	// Ecliptic (longitude, latitude 0) to horizon: right ascension from the
	// ecliptic longitude, hour angle from local sidereal time, altitude and
	// azimuth from latitude and declination.
	private Vector3 FromEcliptic(double eclipticLongitudeDeg, double lstDeg)
	{
		var longitude = Mathf.DegToRad((float)(eclipticLongitudeDeg % 360.0));
		var tilt = Mathf.DegToRad(23.439f);
		// Atan2 keeps right ascension in the correct quadrant, in (-π, π].
		var rightAscension = Math.Atan2(Math.Cos(tilt) * Math.Sin(longitude), Math.Cos(longitude));
		var declination = Math.Asin(Math.Sin(tilt) * Math.Sin(longitude));
		// Hour angle = LST − RA. Its sign drives east/west below.
		var hour = Mathf.DegToRad((float)(lstDeg % 360.0)) - rightAscension;
		var latitude = Mathf.DegToRad(Latitude);
		var east = -Math.Cos(declination) * Math.Sin(hour);
		var north = Math.Cos(latitude) * Math.Sin(declination)
			- Math.Sin(latitude) * Math.Cos(declination) * Math.Cos(hour);
		var up = Math.Sin(latitude) * Math.Sin(declination)
			+ Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hour);
		// The axes are x east, y up, −z north. Y is the sine of altitude, and the callers use it
		// as elevation.
		return new Vector3((float)east, (float)up, (float)-north).Normalized();
	}

	// ---- Today's weather is a function of the date and the clock, and nothing else -----------
	// A seasonal mean for temperature and cloud, with value noise at several time scales
	// for fronts, showers and drift.
	private static Weather ComputeWeather(DateTime local)
	{
		// Hours since a fixed local epoch feed the noise, so the same clock reading always gives
		// the same weather.
		var hours = (local - new DateTime(2000, 1, 1)).TotalHours;
		var dayOfYear = local.DayOfYear + (float)local.TimeOfDay.TotalHours / 24f;
		var hourOfDay = (float)local.TimeOfDay.TotalHours;
		// The phase is zero on day 20. This gives −4 °C around 20 January and 17 °C about half a
		// year later.
		var season = Mathf.Tau * (dayOfYear - 20f) / 365f;
		var seasonalTemperature = 6.5f - 10.5f * Mathf.Cos(season);
		var seasonalCloud = 0.55f + 0.15f * Mathf.Cos(season) + 0.06f * Mathf.Sin(season);

		// Each stream has its own salt so they are uncorrelated. Time scales: fronts 20 h, showers
		// 5 h, drift 30 h, fog 12 h.
		var front = SmoothNoise(hours / 20.0, 11);
		var shower = SmoothNoise(hours / 5.0, 23);
		var drift = SmoothNoise(hours / 30.0, 37);

		// A front swings cloud by up to ±0.55 around the seasonal mean.
		var cloud = Mathf.Clamp(seasonalCloud + (front - 0.5f) * 1.1f + (shower - 0.5f) * 0.25f, 0f, 1f);
		// The daily swing peaks mid-afternoon and flattens under cloud.
		var diurnal = Mathf.Cos(Mathf.Tau * (hourOfDay - 15f) / 24f) * Mathf.Lerp(4f, 1.2f, cloud);
		var temperature = seasonalTemperature + diurnal + (drift - 0.5f) * 7f;
		// Nothing falls below 0.72 cloud. At full cloud, showers scale the amount between 0.35 and
		// 1.
		var precipitation = Mathf.SmoothStep(0.72f, 0.95f, cloud) * Mathf.Lerp(0.35f, 1f, shower);
		// The threshold is 0.8 °C, not 0, so near-freezing precipitation counts as snow.
		var snowing = temperature < 0.8f;

		// Morning fog under clear skies, likelier in autumn; precipitation brings some too.
		var morning = Mathf.Clamp(1f - Mathf.Abs(hourOfDay - 6.5f) / 3.5f, 0f, 1f);
		// Peaks near day 291 (200 + 365/4).
		var autumn = 0.5f + 0.5f * Mathf.Sin(Mathf.Tau * (dayOfYear - 200f) / 365f);
		var fog = morning * (1f - Mathf.SmoothStep(0.5f, 0.85f, cloud))
			* Mathf.SmoothStep(0.35f, 0.8f, SmoothNoise(hours / 12.0, 51))
			* Mathf.Lerp(0.4f, 1f, autumn);
		// Precipitation always brings at least 35 % of its amount as fog.
		fog = Mathf.Max(fog, precipitation * 0.35f);

		// Snow cover lags the air temperature by about two weeks.
		var laggedTemperature = 6.5f - 10.5f * Mathf.Cos(Mathf.Tau * (dayOfYear - 32f) / 365f);
		// Full cover at a lagged ≤ −3.5 °C, none above 1.5 °C. The cap is 0.95, and ApplyGround
		// divides by 0.95.
		var groundSnow = Mathf.Clamp((1.5f - laggedTemperature) / 5f, 0f, 1f) * 0.95f;
		if (snowing)
			groundSnow = Mathf.Max(groundSnow, precipitation * 0.75f);

		// Snowfall keeps surfaces at a fixed low wetness.
		var wetness = snowing ? 0.1f : Mathf.Clamp(precipitation * 0.9f + fog * 0.3f + cloud * 0.1f, 0f, 1f);
		// The weights sum to 1, so wind stays within 2–11.
		var wind = Mathf.Lerp(2f, 11f, cloud * 0.4f + precipitation * 0.3f + front * 0.3f);

		return new Weather(
			temperature,
			cloud,
			precipitation,
			snowing,
			fog,
			groundSnow,
			wetness,
			wind);
	}
}
