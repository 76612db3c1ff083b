using System;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.World;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Client;

/// <summary>
/// The title page's sky. The celestial bodies and the weather follow this machine's wall clock,
/// its coordinate, and its date.
/// </summary>
public partial class MenuSky : Node
{
	// Stockholm.
	[Export] public float Latitude { get; set; } = 59.3f;
	[Export] public float Longitude { get; set; } = 18.1f;

	private WorldEnvironment? _environment;
	private MenuTerrain? _terrain;
	private DirectionalLight3D? _light;
	private CpuParticles3D? _precipitation;
	private Mesh? _snowMesh;
	private Mesh? _rainMesh;
	private Vector3 _snowDirection;
	private float _snowGravity;
	private float _snowVelocityMin;
	private float _snowVelocityMax;
	private float _snowLifetime;
	private int _snowAmount;
	private string _precipKey = string.Empty;

	// `--menu-clock=2026-09-19T08:00` pins the sky; without it the sky is today's.
	private DateTime? _pinnedLocal;
	private float _aurora;
	private bool _logged;

	public override void _Ready()
	{
		// Higher ProcessPriority values run later, so these writes to the light, environment and
		// particles come after default-priority nodes in the same frame.
		ProcessPriority = 1_000;
		var root = GetParent();
		_environment = root?.GetNodeOrNull<WorldEnvironment>("WorldEnvironment");
		_light = root?.GetNodeOrNull<DirectionalLight3D>("DirectionalLight3D");
		_precipitation = root?.GetNodeOrNull<CpuParticles3D>("SnowParticles3D");
		_terrain = root?.GetNodeOrNull<MenuTerrain>("MenuTerrain");
		if (_precipitation != null)
		{
			// The scene's snow settings are kept so that snowfall can be restored after rain.
			_snowMesh = _precipitation.Mesh;
			_snowDirection = _precipitation.Direction;
			// Only the Y component is kept; restoring snow rebuilds gravity as (0, Y, 0).
			_snowGravity = _precipitation.Gravity.Y;
			_snowVelocityMin = _precipitation.InitialVelocityMin;
			_snowVelocityMax = _precipitation.InitialVelocityMax;
			_snowLifetime = (float)_precipitation.Lifetime;
			_snowAmount = _precipitation.Amount;
			// The rain mesh is built once and swapped in by ApplyPrecipitation.
			_rainMesh = BuildRainMesh();
		}

		// `--menu-clock=` pins the local time the sky is computed for.
		foreach (var arg in OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()))
			if (arg.StartsWith("--menu-clock=")
				&& DateTime.TryParse(arg["--menu-clock=".Length..], CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeLocal, out var pinned))
				_pinnedLocal = pinned;
	}

	public override void _Process(double delta)
	{
		var local = _pinnedLocal ?? DateTime.Now;
		// The sky needs an absolute instant, so it takes UTC. Weather is keyed to the local wall
		// clock, so the seasons and the daily cycle follow local time.
		var sky = ComputeSky(local.ToUniversalTime());
		var weather = ComputeWeather(local);
		ApplySky(sky, weather, local, (float)delta);
		ApplyLight(sky, weather);
		ApplyEnvironment(sky, weather);
		ApplyGround(weather);
		ApplyPrecipitation(weather);
		// The summary is printed on the first frame only.
		if (!_logged)
		{
			_logged = true;
			GD.Print($"[menu-sky] {local:yyyy-MM-dd HH:mm} {SeasonOf(local)}: "
				+ $"sun {Mathf.RadToDeg(Mathf.Asin(sky.Sun.Y)):0}°, "
				+ $"moon phase {sky.MoonPhase:0.00}, {weather.Temperature:0}°C, cloud {weather.Cloud:0.00}, "
				+ $"{(weather.Snowing ? "snow" : "rain")} {weather.Precipitation:0.00}, "
				+ $"fog {weather.Fog:0.00}, ground snow {weather.GroundSnow:0.00}");
		}
	}

	private readonly record struct Sky(
		Vector3 Sun,
		Vector3 Moon,
		float MoonPhase,
		float StarRotation);

	private readonly record struct Weather(
		float Temperature,
		float Cloud,
		float Precipitation,
		bool Snowing,
		float Fog,
		float GroundSnow,
		float Wetness,
		float Wind);

	// Mean synodic month in days, and the Julian day of a known new moon.
	private const double SynodicMonth = 29.530588853;
	private const double KnownNewMoonJd = 2_451_550.26;

	/// <summary>
	/// Only the month decides the season (northern meteorological); Latitude has no effect on it.
	/// </summary>
	private static Season SeasonOf(DateTime local) => local.Month switch
	{
		12 or 1 or 2 => Season.Winter,
		3 or 4 or 5 => Season.Spring,
		6 or 7 or 8 => Season.Summer,
		_ => Season.Autumn,
	};
}
