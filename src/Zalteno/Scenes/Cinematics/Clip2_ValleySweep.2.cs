/*
 * Sets up a fixed valley camera clip on the same preset and seed as the coastal clip, with a
 * different time and anchor. _Ready fills in the config before handing over to the base director.
 * SetupShots adds three four-second shots, each with start and end position, target and field of
 * view. No actors or props are spawned.
 */
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Scenes.Cinematics;

/// <summary>
/// Clip 2: Valley Sweep.
/// </summary>
public partial class Clip2_ValleySweep : RealWorldCinematicDirector
{
	public override void _Ready()
	{
		// ---- Edit config here ----
		WorldPresetId   = "small_archipelago";
		WorldSeed       = 1337;
		TimeOfDay       = 11f;
		AnchorPosition   = new Vector3(-425f, 15f, 600f);
		PreWarmDuration  = 1.6f;
		// This matches the shot durations: 4 + 4 + 4 = 12 seconds.
		TotalDuration    = 12f;
		// ---------------------------

		base._Ready();
	}

	/// <summary>
	/// Shots are added in play order. The last shot raises the camera from y 30 to y 75 while its
	/// target climbs from y 120 to y 180, so the view tilts upward.
	/// </summary>
	protected override void SetupShots()
	{
		// Shot 1: High approach (0-4s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-460f, 45f, 530f),
			PosEnd      = new Vector3(-435f, 32f, 570f),
			TargetStart = new Vector3(-410f, 16f, 630f),
			TargetEnd   = new Vector3(-390f, 20f, 670f),
			FovStart    = 50f, FovEnd = 55f,
			Duration    = 4f,
			TransitionType = "flash"
		});

		// Shot 2: Low orbit (4-8s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-430f, 26f, 580f),
			PosEnd      = new Vector3(-405f, 28f, 630f),
			TargetStart = new Vector3(-370f, 22f, 690f),
			TargetEnd   = new Vector3(-340f, 35f, 740f),
			FovStart    = 48f, FovEnd = 54f,
			Duration    = 4f,
			TransitionType = "crossfade"
		});

		// Shot 3: Final rise (8-12s)
		Shots.Add(new CinematicShot
		{
			PosStart    = new Vector3(-400f, 30f, 635f),
			PosEnd      = new Vector3(-360f, 75f, 690f),
			TargetStart = new Vector3(-250f, 120f, 500f),
			TargetEnd   = new Vector3(-100f, 180f, 300f),
			FovStart    = 52f, FovEnd = 62f,
			Duration    = 4f,
			TransitionType = "flash"
		});
	}

	protected override void SpawnActorsAndProps(WorldRuntime world)
	{
		// No actors spawned in this clip
	}
}
