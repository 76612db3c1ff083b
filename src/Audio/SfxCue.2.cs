namespace Zalteno.Core.Audio;

/// <summary>The ground under the feet — which surface a footfall lands on. AudioManager
/// resolves a body's position to one of these from the terrain and its cover.</summary>
public enum Surface
{
    /// <summary>
    /// Grass is value 0, so an unset Surface reads as Grass.
    /// </summary>
    Grass,
    Dirt,
    Rock,
    Sand,
    Snow,
    Mud,
    Wood,
}

/// <summary>Every sound effect the game knows, named so a caller says *what happened*
/// (a footfall on rock, a swing, a bullet landing) and never which take plays —
/// AudioManager owns the cue-to-sample map, so retakes or new variants re-point
/// there with no caller change.</summary>
public enum SfxCue
{
    // Footfalls, one per surface.
    FootGrass,
    FootDirt,
    FootRock,
    FootSand,
    FootSnow,
    FootMud,
    /// <summary>
    /// Each Surface member has a Foot cue of the same name. A new surface means a new footfall cue
    /// here as well.
    /// </summary>
    FootWood,

    // Water — wading, swimming strokes, splashing in and landing.
    Wade,
    SwimStroke,
    Splash,
    Land,

    // Melee: what the swing sounds like, and what it lands on.
    SwingLight,
    SwingHeavy,
    HitFlesh,
    HitWood,
    HitDull,

    // Chopping a trunk.
    TreeCreak,
    TreeCrash,

    // Building: placing a piece, striking a placed one, smashing it.
    Place,
    PieceHit,
    PieceBreak,

    // Inventory and crafting.
    Pickup,
    CraftDone,

    // Interface.
    UiClick,

    // Taking a wound.
    Hurt,

    // Zombies — groan and snarl.
    ZombieGroan,
    ZombieSnarl,

    // Firearms — the shot, dry fire, reload handling, and the bullet striking a surface.
    Gunshot,
    DryFire,
    MagOut,
    MagIn,
    SlideRack,
    BulletImpact,

    // Heartbeat and breathing.
    HeartLub,
    HeartDub,
    BreathIn,
    BreathOut,
}
