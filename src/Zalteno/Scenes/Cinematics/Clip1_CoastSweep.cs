/*
 * Sets up a coast cinematic on the shared director base. _Ready fills in the world preset, seed,
 * time of day, anchor and timing, then hands off to the base. SetupShots appends three camera
 * shots in playing order, each with start and end camera positions, look-at targets and field of
 * view. No actors or props are spawned.
 */
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Scenes.Cinematics;

/// <summary>
/// Clip 1 — Coast Sweep / Landing
///   Preset: small_archipelago | Seed: 1337 | Time: 15.5 (gold hour)
///   Anchor: (-540, 15, 200)
/// </summary>
public partial class Clip1_CoastSweep : RealWorldCinematicDirector
{
    public override void _Ready()
    {
        WorldPresetId    = "small_archipelago";
        WorldSeed        = 1337;
        TimeOfDay        = 15.5f;
        AnchorPosition   = new Vector3(-540, 15, 200);
        PreWarmDuration  = 1.6f;
        TotalDuration    = 12f;
        // Runs after the assignments above so that the base class already has these values when
        // its own _Ready executes.
        base._Ready();
    }

    /// <summary>
    /// The three Duration values of 4 seconds add up to 12, the TotalDuration set in _Ready.
    /// Changing one shot's length without changing the total breaks that match.
    /// </summary>
    protected override void SetupShots()
    {
        // Shot 1 (0–4s): Wide aerial descent toward the beach
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-505, 52, 245), PosEnd    = new Vector3(-532, 38, 218),
            TargetStart = new Vector3(-580,  6, 160), TargetEnd = new Vector3(-620,  1, 120),
            FovStart    = 50f,  FovEnd = 55f,
            Duration    = 4f,
            TransitionType = "flare"
        });

        // Shot 2 (4–8s): Beach arrival, slow push
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-528, 22, 194), PosEnd    = new Vector3(-546, 23.5f, 216),
            TargetStart = new Vector3(-538, 18, 205), TargetEnd = new Vector3(-570, 12, 175),
            FovStart    = 44f,  FovEnd = 48f,
            Duration    = 4f,
            TransitionType = "flare"
        });

        // Shot 3 (8–12s): Rise + pull back
        Shots.Add(new CinematicShot
        {
            PosStart    = new Vector3(-562, 6.5f, 172), PosEnd    = new Vector3(-592, 11.5f, 128),
            TargetStart = new Vector3(-650, 8, 60),  TargetEnd = new Vector3(-680, 12, 30),
            FovStart    = 54f,  FovEnd = 62f,
            Duration    = 4f,
            TransitionType = "crossfade"
        });
    }

    /// <summary>
    /// Overridden with an empty body, so this clip adds nothing to the world.
    /// </summary>
    protected override void SpawnActorsAndProps(WorldRuntime world)
    {
    }
}
