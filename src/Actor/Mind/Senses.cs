using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// What comes through the senses, given the world at this moment: sight,
/// hearing and smell, as plain functions of positions, bodies and weather.
/// </summary>
public static class Senses
{
    /// <summary>
    /// How close a body is felt rather than seen, beyond the looker's own
    /// radius and height.
    /// </summary>
    public const float FeelDistance = 1.8f;


    /// How loud a player is, by how they move.
    public static float PlayerNoise(float speed, bool sprinting, bool crouching, bool swimming, bool flying, bool attacking)
    {
        // Flying is checked first, so a flyer is silent even while attacking.
        if (flying) return 0f;

        // Order decides ties. Standing still beats every mode, swimming beats crouching, and
        // crouching beats sprinting, so a crouched sprint makes 2.5.
        float noise = speed < 0.3f ? 0f
            : swimming ? 10f
            : crouching ? 2.5f
            : sprinting ? 28f
            : speed > 3f ? 14f
            : 7f;
        // An attack lifts noise to at least 12 but never lowers a sprint's 28.
        return attacking ? Mathf.Max(noise, 12f) : noise;
    }

    /// <summary>
    /// The player as a mind hears and sees them. Crouching lowers both noise
    /// and ease by `stealth`; standing still and swimming lower ease further.
    /// </summary>
    public static Presence PlayerPresence(long peerId, Vector3 position, Vector3 velocity,
        bool sprinting, bool crouching, bool swimming, bool flying, bool attacking, bool holdingLight,
        bool sheltered = false, float stealth = 1f)
    {
        // Only horizontal speed counts, so falling or climbing alone makes no noise.
        float speed = (float)new Vector2(velocity.X, velocity.Z).Length();
        // Stealth is clamped so a crouch is never fully silent (at least 0.1), and stealth above 1
        // adds nothing.
        float quiet = crouching ? Mathf.Clamp(stealth, 0.1f, 1f) : 1f;
        // Example: crouched at stealth 0.5 gives step 0.275, and standing still as well gives
        // 0.22.
        float step = crouching ? 0.55f * quiet : 1f;
        if (speed < 0.3f) step *= 0.8f;
        if (swimming) step *= 0.6f;

        // Noise is multiplied by quiet after PlayerNoise, so a crouch at stealth 0.5 makes 2.5 *
        // 0.5 = 1.25.
        return new Presence(
            Quarry.Player(peerId), position, velocity,
            Height: crouching ? 1.0f : 1.6f,
            Noise: PlayerNoise(speed, sprinting, crouching, swimming, flying, attacking) * quiet,
            Visibility: step,
            Lit: holdingLight,
            Species: null,
            Sheltered: sheltered);
    }

    /// <summary>
    /// What an animal presents as: its noise by speed and body size, its ease
    /// by body height.
    /// </summary>
    public static Presence AnimalPresence(AnimalRecord animal, Vector3 velocity, bool sheltered = false)
    {
        AnimalSpecies species = animal.Species;
        float speed = animal.Speed;
        // Scale is relative to a 0.4 m body radius and clamped: radius 0.2 gives 0.5, and 1.2
        // gives 2.
        float scale = Mathf.Clamp(species.BodyRadius / 0.4f, 0.5f, 2f);
        // A speed above 1.8 times walking counts as the loud case.
        float noise =
            speed < 0.3f ? 0f
          : speed > animal.WalkSpeed * 1.8f ? 20f * scale
          : 5f * scale;

        return new Presence(
            Quarry.Creature(animal.Id), animal.Position, velocity,
            Height: species.BodyHeight * 0.85f,
            Noise: noise,
            Visibility: Mathf.Clamp(species.BodyHeight / 1.0f, 0.6f, 1.4f),
            Lit: false,
            Species: species,
            Sheltered: sheltered);
    }

    /// <summary>
    /// Daylight by hour: 0.12 at night, 1 by day, with a smooth step around sunrise and sunset.
    /// </summary>
    public static float DaylightAt(float hourOfDay)
    {
        // The sine is 0 at 6 and 18 o'clock, 1 at noon and -1 at midnight. The smooth step holds
        // 0.12 until about 5:30, reaches full light near 7:10, and mirrors that in the evening.
        float sun = (float)Mathf.Sin((hourOfDay - 6f) / 12f * Mathf.Pi);
        return Mathf.Lerp(0.12f, 1f, Mathf.SmoothStep(-0.12f, 0.3f, sun));
    }

    /// <summary>
    /// How far this species sees the target under this sky, capped by the sky's sight limit.
    /// </summary>
    public static float SightReach(in SenseProfile species, in Presence target, in Ambience ambient)
    {
        // A lit target is seen as in full daylight whatever the hour.
        float seen = target.Lit ? 1f : ambient.Daylight;
        // A lit target is seen as in daylight, and a carried light reaches further through murk.
        float low = Mathf.Lerp(species.NightVision, 1f, seen);
        // Full fog cuts reach to 40%.
        float weather = Mathf.Lerp(1f, 0.4f, Mathf.Clamp(ambient.Fog, 0f, 1f));
        // A carried light counts 1.6x in darkness, fading to 1x in full daylight.
        float carried = target.Lit ? Mathf.Lerp(1.6f, 1f, ambient.Daylight) : 1f;
        // Example: SightRange 40, NightVision 0.3, daylight 0.12, unlit: low is 0.384, so reach is
        // 15.36 times Visibility.
        float eyes = species.SightRange * low * weather * target.Visibility * carried;
        // An infinite SightLimit stays infinite, so a clear sky leaves only the eyes as the cap.
        float light = ambient.SightLimit * (target.Lit ? LitThroughMurk : 1f);
        return Mathf.Min(eyes, light);
    }

    /// <summary>
    /// The sight cap in metres that dusk fog and a whiteout close the world down to.
    /// +Infinity when nothing is closing in.
    /// </summary>
    public static float MurkSight(float duskFog, float whiteout)
    {
        float limit = float.PositiveInfinity;
        // 400 m * 0.045^dusk: dusk 1 gives 18 m, matching DuskFogSight, and dusk 0.5 gives about
        // 85 m. The 0.001 floor keeps the result infinite for negligible fog.
        float dusk = Mathf.Clamp(duskFog, 0f, 1f);
        if (dusk > 0.001f)
            limit = MurkClearSight * Mathf.Pow(0.045f, dusk);

        float storm = Mathf.Clamp(whiteout, 0f, 1f);
        // A full whiteout gives 400 * 0.035 = 14 m, matching WhiteoutSight. The tighter of the two
        // limits wins.
        if (storm > 0.001f)
            limit = Mathf.Min(limit, MurkClearSight * Mathf.Pow(0.035f, storm));

        return limit;
    }

    /// <summary>
    /// How much sight of a target builds in a tick: 0.8 at the edge of reach,
    /// 6.8 up close, and half again as much when the target moves.
    /// </summary>
    public static float SightGain(float distance, float reach, bool moving)
    {
        // Reach is floored at 0.01 so it never divides by zero. Beyond reach, gain stays at the
        // 0.8 floor.
        float closeness = 1f - Mathf.Clamp(distance / Mathf.Max(reach, 0.01f), 0f, 1f);
        // Example: at half reach, closeness is 0.5 and gain is 0.8 + 1.5 = 2.3, or 3.45 when
        // moving.
        float gain = 0.8f + 6f * closeness * closeness;
        return moving ? gain * 1.5f : gain;
    }

    /// <summary>
    /// Whether a target lies within the looker's field of view and a plausible vertical angle.
    /// </summary>
    public static bool InView(IPerceiver looker, Vector3 target)
    {
        Vector3 eye = looker.Position + Vector3.Up * looker.Perception.EyeHeight;
        Vector3 flat = target - eye;
        float dist = (float)new Vector2(flat.X, flat.Z).Length();
        // A target straight above or below has no horizontal direction and is never in view.
        if (dist < 0.0001f) return false;
        // The target may be up to 45° above the eye (rise no more than the flat distance) and
        // about 65° below (drop up to 2.2 times the flat distance).
        if (flat.Y > dist * 1.0f || flat.Y < -dist * 2.2f) return false;

        Vector3 toTarget = new(flat.X, 0, flat.Z);
        // Yaw 0 faces -Z, Godot's forward.
        Vector3 forward = new(-Mathf.Sin(looker.Yaw), 0, -Mathf.Cos(looker.Yaw));
        // Half the field of view is compared by cosine: a 120° FOV accepts a dot product of 0.5 or
        // more.
        return (float)forward.Dot(toTarget / dist) >= Mathf.Cos(Mathf.DegToRad(looker.Perception.SightFov * 0.5f));
    }

    private const float SightStep = 4.0f;
    private const int MaxSightSamples = 16;
    private const float SightTolerance = 0.15f;

    /// <summary>
    /// Sight in metres at the thickest dusk fog.
    /// </summary>
    public const float DuskFogSight = 18f;

    /// <summary>
    /// Sight in metres in a full whiteout.
    /// </summary>
    public const float WhiteoutSight = 14f;

    /// <summary>
    /// How much further a carried light lets a target be seen through murk.
    /// </summary>
    public const float LitThroughMurk = 1.4f;

    /// How far a clear sky sees, in metres, before murk closes it down.
    private const float MurkClearSight = 400f;

    private const float MemoSlack = 1f;
    private const int MemoUses = 10;

    public static bool LineOfSight(ISightWorld habitat, Vector3 eye, Vector3 target)
    {
        Vector3 flat = target - eye;
        float dist = (float)new Vector2(flat.X, flat.Z).Length();
        // Within 2.5 m horizontally, terrain is never tested.
        if (dist < 2.5f) return true;

        // About one sample per 4 m, capped at 16, so beyond 64 m the samples spread further apart.
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / SightStep), 1, MaxSightSamples);
        // Samples skip roughly the first and last metre (measured horizontally) and never land on
        // either end. Example: at 20 m there are 5 samples at t = 0.05 + 0.9 * i / 6.
        float from = 1f / dist;
        float to = 1f - from;
        for (int i = 1; i <= steps; i++)
        {
            float t = Mathf.Lerp(from, to, i / (float)(steps + 1));
            Vector3 point = eye + flat * t;
            // Ground blocks only when it rises more than 0.15 m above the ray.
            if (habitat.Height((float)point.X, (float)point.Z) > point.Y + SightTolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the looker sees the target. A body close enough to be felt and
    /// reachable counts as seen; otherwise the target must be within reach and
    /// view, with terrain and obstacles clear between eye and target. The line
    /// test is remembered for a few uses while both ends stay put.
    /// </summary>
    public static bool CanSee(ISightWorld habitat, IPerceiver looker, in Presence target, in Ambience ambient, out float distance, out float reach)
    {
        // This distance is 3D, while InView and LineOfSight measure horizontally.
        distance = (float)looker.Position.DistanceTo(target.Position);
        SenseProfile species = looker.Perception;
        reach = SightReach(in species, in target, in ambient);

        Vector3 eye = looker.Position + Vector3.Up * species.EyeHeight;
        // Aim at 80% of the target's height, not its feet.
        Vector3 mark = target.Position + Vector3.Up * (target.Height * 0.8f);

        // Proximity is touch, not sight: a body you could stumble over is felt.
        float rise = (float)(target.Position.Y - looker.Position.Y);
        // This runs before the reach and view checks, so a felt body counts behind the looker and
        // in darkness. The bounds use the looker's own radius and height.
        if
        (
            distance <= species.BodyRadius + FeelDistance &&
            Mathf.Abs(rise) <= species.BodyHeight + FeelDistance &&
            habitat.CanReach(eye, mark)
        )
            return true;
        
        if (distance > reach || !InView(looker, target.Position))
            return false;

        // Reuse a recent line test while both ends stay within a metre of it.
        SightMemo memo = looker.SightMemo;
        // MemoSlack is compared to squared distances, so each end may move up to 1 m. A stored
        // answer is only reused while fewer than MemoUses reuses have been counted.
        if (memo.Who == target.Who && memo.Uses < MemoUses &&
            memo.From.DistanceSquaredTo(eye) < MemoSlack && memo.To.DistanceSquaredTo(mark) < MemoSlack)
        {
            memo.Uses++;
            return memo.Clear;
        }
        // The stored result covers both the terrain samples and CanReach.
        bool clear = LineOfSight(habitat, eye, mark) && habitat.CanReach(eye, mark);
        memo.Who = target.Who;
        memo.From = eye;
        memo.To = mark;
        memo.Clear = clear;
        memo.Uses = 0;
        return clear;
    }

    /// <summary>
    /// Rain deafens: up to 0.35 off a noise's reach.
    /// </summary>
    public static float HearingDamp(in Ambience ambient)
    {
        // Full rain gives 0.65.
        return 1f - 0.35f * Mathf.Clamp(ambient.Rain, 0f, 1f);
    }

    /// <summary>
    /// Noise carries in proportion to its loudness and the listener's hearing.
    /// Cover silences quiet noises and muffles loud ones.
    /// </summary>
    public static bool CanHear(IPerceiver listener, in Presence target, in Ambience ambient)
    {
        // Zero noise is never heard, whatever the cover.
        if (target.Noise <= 0f) return false;
        float noise = target.Noise;
        // Under cover, noise below 12 is silent and louder noise keeps 40%: a sprint's 28 becomes
        // 11.2.
        if (target.Sheltered) { if (noise < 12f) return false; noise *= 0.4f; }

        // Example: noise 14, hearing 2, rain 0.5 gives 14 * 2 * 0.825 = 23.1 m.
        float range = noise * listener.Perception.Hearing * HearingDamp(in ambient);
        return listener.Position.DistanceTo(target.Position) <= range;
    }

    /// <summary>
    /// Whether a sound event reaches the listener.
    /// </summary>
    public static bool CanHear(IPerceiver listener, in SoundEvent sound, in Ambience ambient)
    {
        // A sound event ignores cover; only its radius, hearing and rain count.
        float range = sound.Radius * listener.Perception.Hearing * HearingDamp(in ambient);
        return listener.Position.DistanceTo(sound.Position) <= range;
    }

    /// <summary>
    /// How far a body of this species can smell something in these conditions:
    /// further when the wind blows from the source to the smeller, much less
    /// against it, and less in rain.
    /// </summary>
    public static float ScentReach(in SenseProfile species, Vector3 source, Vector3 smeller, in Ambience ambient)
    {
        if (species.SmellRange <= 0f) return 0f;
        float wind = (float)ambient.Wind.Length();
        // Wind reaches full strength at 4 m/s.
        float windStrength = Mathf.Clamp(wind / 4f, 0f, 1f);

        Vector2 toSmeller = new(smeller.X - source.X, smeller.Z - source.Z);
        float downwind = 0f;
        // Downwind is 1 when the wind blows straight from the source toward the smeller and -1
        // when against. With no wind or no separation it stays 0.
        if (toSmeller.LengthSquared() > 0.0001f && wind > 0.01f)
            downwind = (float)toSmeller.Normalized().Dot(ambient.Wind / wind);

        // At 4 m/s: straight downwind gives 1.5, crosswind gives 0.35, and straight upwind gives
        // 0.12.
        float windFactor = downwind >= 0f
            ? Mathf.Lerp(0.35f, 1f + 0.5f * windStrength, downwind)
            : Mathf.Lerp(0.35f, 0.12f, -downwind);

        // Rain dampens scent.
        float rainFactor = 1f - 0.5f * Mathf.Clamp(ambient.Rain, 0f, 1f);

        // In still air every direction gives 0.45. Example: 2 m/s straight downwind gives a
        // windFactor of 1.25, and lerp(0.45, 1.25, 0.5) = 0.85.
        return species.SmellRange * Mathf.Lerp(0.45f, windFactor, windStrength) * rainFactor;
    }

    public static bool CanSmell(IPerceiver smeller, in Presence target, in Ambience ambient)
    {
        if (target.Sheltered) return false;                       // cover conceals scent as well as sound
        if (Mathf.Abs(target.Position.Y - smeller.Position.Y) > 12.0)
            return false;                                           // floors apart
        // Argument order sets the wind direction: the target is the source, the smeller the
        // receiver.
        return smeller.Position.DistanceTo(target.Position) <= ScentReach(smeller.Perception, target.Position, smeller.Position, in ambient);
    }

    // 2D distance: how far to go, which is what the body moves through.
    public static float Flat(Vector3 a, Vector3 b)
        => (float)new Vector2(a.X - b.X, a.Z - b.Z).Length();
}
