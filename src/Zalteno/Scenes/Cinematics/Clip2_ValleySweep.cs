/*
 * Sets up a valley cinematic on the same director base, with the same preset, seed, pre-warm and
 * total length as the coast clip but a different time of day and anchor. _Ready assigns these
 * values and then calls the base. SetupShots appends three 4-second shots in order, and their
 * durations add up to the 12-second total.
 */
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Scenes.Cinematics;

/// <summary>
/// Clip 2 — Valley Sweep / Terrain Compression
///   Preset: small_archipelago | Seed: 1337 | Time: 11 (warm side-light)
///   Anchor: (-425, 15, 600)
/// </summary>
public partial class Clip2_ValleySweep : RealWorldCinematicDirector
{
    public override void _Ready()
    {
        WorldPresetId    = "small_archipelago";
        WorldSeed        = 1337;
        TimeOfDay        = 11f;
        AnchorPosition   = new Vector3(-425, 15, 600);
        PreWarmDuration  = 1.6f;
        TotalDuration    = 12f;
        // Comes last so that every setting above is already assigned when the base _Ready runs.
        base._Ready();
    }

    protected override void SetupShots()
    {
        // Shot 1 (0–4s): Wide descent over the valley
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-460, 45, 530), PosEnd    = new Vector3(-435, 32, 570),
            TargetStart = new Vector3(-410, 16, 630), TargetEnd = new Vector3(-390, 20, 670),
            FovStart    = 50f,  FovEnd = 55f,
            Duration    = 4f,
            TransitionType = "flash"
        });

        // Shot 2 (4–8s): Push along the valley
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-430, 26, 580), PosEnd    = new Vector3(-405, 28, 630),
            TargetStart = new Vector3(-370, 22, 690), TargetEnd = new Vector3(-340, 35, 740),
            FovStart    = 48f,  FovEnd = 54f,
            Duration    = 4f,
            TransitionType = "crossfade"
        });

        // Shot 3 (8–12s): Rise out to a wide view
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-400, 30, 635), PosEnd    = new Vector3(-360, 75, 690),
            TargetStart = new Vector3(-250, 120, 500), TargetEnd = new Vector3(-100, 180, 300),
            FovStart    = 52f,  FovEnd = 62f,
            Duration    = 4f,
            TransitionType = "flash"
        });
    }

    /// <summary>
    /// The empty override places no actors or props.
    /// </summary>
    protected override void SpawnActorsAndProps(WorldRuntime world)
    {
    }
}
