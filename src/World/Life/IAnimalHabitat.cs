using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.World.Life;

/// <summary>
/// The scene-level things an animal needs that are not its own: the terrain under it.
/// </summary>
public interface IAnimalHabitat : ISightWorld
{
    /// <summary>The rain and wind and how cold the ground is at a place, from the ambience the
    /// whole scene shares.</summary>
    Ambience AmbientAt(Vector3 position);

    /// <summary>Whether it is light out at a place.</summary>
    bool IsDaytime(Vector3 position);

    /// <summary>How loud the scene is being made right now.</summary>
    float Menace { get; }

    /// <summary>Everything present near an animal, within a radius.</summary>
    void Gather(AnimalRecord record, float radius, List<Presence> into);

    /// <summary>Where a specific memory is, if it is still there to be seen.</summary>
    bool Locate(Quarry who, out Presence presence);

    /// <summary>
    /// Read-only to animals. Sounds enter the scene through MakeSound.
    /// </summary>
    IReadOnlyList<SoundEvent> Sounds { get; }
    void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy);

    Vector3 HerdCentre(AnimalRecord record);
    Vector3 Separation(AnimalRecord record);
    /// <summary>
    /// Herd mates are handed to the callback one at a time rather than returned as a collection.
    /// </summary>
    void ForEachHerdMate(AnimalRecord record, System.Action<AnimalRecord> visit);

    bool Strike(AnimalRecord record, Quarry target);

    /// <summary>The world mind's path step; by default the straight way to the target.</summary>
    Vector3 RouteStep(Vector3 from, Vector3 to) => to;

    /// <summary>The world mind's steering for the animal's stride along a desired heading; by
    /// default the heading as given.</summary>
    Vector3 SteerAround(AnimalRecord record, Vector3 desired, float delta) => desired;

    /// <summary>Whether a place is under a roof other than the sky.</summary>
    bool IsSheltered(Vector3 position) => false;

    // ---------- the sun, and the woodwork that keeps the light out ----------

    /// <summary>The building piece nearest a place, inside <paramref name="radius"/>, as its
    /// placement id — 0 when none is there.</summary>
    int NearestBuildPiece(Vector3 position, float radius) => 0;

    /// <summary>
    /// Members with a body, like this one, are default implementations. A habitat that leaves them
    /// out gets these results, and they are reached through an IAnimalHabitat reference, not
    /// through the implementing class. Callers must expect null here from any habitat that keeps
    /// this default.
    /// </summary>
    PlayerTrail TrailOf(Quarry who) => null;

    /// <summary>Strike a building tile, through the same doorway the player's own blows use.</summary>
    void StrikeBuilding(AnimalRecord record, int pieceId) { }

    /// <summary>Damage from the sun.</summary>
    void ApplySunDamage(AnimalRecord record, float damage) { }

    /// <summary>Whether the way between two places is clear of standing floor pieces.</summary>
    bool IsFloorClear(Vector3 from, Vector3 to) => true;

    // ---------- Boss attack helpers ----------

    /// <summary>Grant a boss its next phase.</summary>
    void BossPhaseShift(AnimalRecord record, int newPhase) { }

    /// <summary>Area-of-effect ground stomp.</summary>
    void BossStomp(AnimalRecord record, float radius, float damage, float knockback, bool corrosive) { }

    /// <summary>Smashing impact at a point.</summary>
    void BossSmash(AnimalRecord record, Vector3 impactPoint, float radius, float damage, float knockback) { }

    /// <summary>Sweeping charge: whether it strikes the player.</summary>
    bool BossCheckChargeHit(AnimalRecord record, Vector3 direction, float damage, float knockback) => false;

    /// <summary>Charge crash: the boss struck something and reeled.</summary>
    void BossWallCrash(AnimalRecord record, Vector3 impactPoint, Vector3 direction) { }

    /// <summary>Launch an acid projectile arc.</summary>
    void BossLaunchAcid(AnimalRecord record, Vector3 origin, Vector3 target, float poolRadius, float directDamage, bool isVomit) { }

    /// <summary>Direct spawn of an acid pool at a location.</summary>
    void BossSpawnAcidPool(Vector3 at, float radius, float duration, int tier) { }

    /// <summary>A transient callout for the boss player UI (acid vomited, tile destroyed, etc.).</summary>
    void BossFx(AnimalRecord record, BossFxKind kind, Vector3 at, Vector3 dir, float radius) { }
}
