/*
 * Sets up a fixed coastal camera clip. _Ready fills in the world preset, seed, time of day, anchor
 * and timing, then hands over to the base director. SetupShots adds three four-second shots, each
 * with start and end camera position, look target and field of view. No actors or props are
 * spawned.
 */
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Scenes.Cinematics;

/// <summary>
/// Clip 1: Coastal Sweep.
/// </summary>
public partial class Clip1_CoastSweep : RealWorldCinematicDirector
{
	/// <summary>
	/// The config is written before base._Ready(), so the base director already has these values
	/// when it runs.
	/// </summary>
	public override void _Ready()
	{
		// ---- Edit config here ----
		WorldPresetId   = "small_archipelago";
		WorldSeed       = 1337;
		TimeOfDay       = 15.5f;
		AnchorPosition   = new Vector3(-540f, 15f, 200f);
		PreWarmDuration  = 1.6f;
		// Twelve seconds matches the three four-second shots added in SetupShots: 4 + 4 + 4 = 12.
		TotalDuration    = 12f;
		// ---------------------------

		base._Ready();
	}

	protected override void SetupShots()
	{
		// Shot 1: High approach (0-4s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-505f, 52f, 245f),
			PosEnd      = new Vector3(-532f, 38f, 218f),
			TargetStart = new Vector3(-580f, 6f, 160f),
			TargetEnd   = new Vector3(-620f, 1f, 120f),
			FovStart    = 50f, FovEnd = 55f,
			Duration    = 4f,
			TransitionType = "flare"
		});

		// Shot 2: Low orbit (4-8s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-528f, 22f, 194f),
			PosEnd      = new Vector3(-546f, 23.5f, 216f),
			TargetStart = new Vector3(-538f, 18f, 205f),
			TargetEnd   = new Vector3(-570f, 12f, 175f),
			FovStart    = 44f, FovEnd = 48f,
			Duration    = 4f,
			TransitionType = "flare"
		});

		// Shot 3: 3/4 drift (8-12s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-562f, 6.5f, 172f),
			PosEnd      = new Vector3(-592f, 11.5f, 128f),
			TargetStart = new Vector3(-650f, 8f, 60f),
			TargetEnd   = new Vector3(-680f, 12f, 30f),
			FovStart    = 54f, FovEnd = 62f,
			Duration    = 4f,
			TransitionType = "crossfade"
		});
	}

	protected override void SpawnActorsAndProps(WorldRuntime world)
	{
		// No actors spawned in this clip
	}
}
