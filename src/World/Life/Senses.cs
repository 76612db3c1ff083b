namespace Zalteno.Core.World.Life;

using Godot;

/// <summary>How animals notice things: the sources of presence, and the readings a mind makes of
/// it: line of sight, hearing, scent.</summary>
public static class Senses
{
    /// <summary>Standing on someone is always felt.</summary>
    public const float FeelDistance = 1.8f;

    private const float SightStep = 4f;
    private const int MaxSightSamples = 16;
    private const float SightTolerance = 0.15f;
    private const float MemoSlack = 1f;
    private const int MemoUses = 10;

    /// <summary>How loud a player is, in metres of hearing: that much, times the listener's hearing,
    /// is how far an animal hears them.</summary>
    public static float PlayerNoise(float speed, bool sprinting, bool crouching, bool swimming,
        bool flying, bool attacking)
    {
        if (flying)
            return 0f;
        // Swimming outranks crouching, and crouching outranks sprinting. Flying stays silent even
        // while attacking.
        float noise = speed < 0.3f
            ? 0f
            : swimming
                ? 10f
                : crouching
                    ? 2.5f
                    : sprinting
                        ? 28f
                        : speed > 3f
                            ? 14f
                            : 7f;
        return attacking ? Mathf.Max(noise, 12f) : noise;
    }

    public static Presence PlayerPresence(long peerId, Vector3 position, Vector3 velocity,
        bool sprinting, bool crouching, bool swimming, bool flying, bool attacking, bool holdingLight)
    {
        // Only horizontal speed counts, so falling makes no noise.
        float horizontal = new Vector2(velocity.X, velocity.Z).Length();
        float visibility = crouching ? 0.55f : 1f;
        if (horizontal < 0.3f)
            visibility *= 0.8f;
        if (swimming)
            visibility *= 0.6f;
        return new Presence(
            Quarry.Player(peerId), position, velocity,
            Height: crouching ? 1f : 1.6f,
            Noise: PlayerNoise(horizontal, sprinting, crouching, swimming, flying, attacking),
            Visibility: visibility, Lit: holdingLight, null);
    }

    public static Presence AnimalPresence(AnimalRecord animal, Vector3 velocity)
    {
        var s = animal.Species;
        float speed = animal.Speed;
        float scale = Mathf.Clamp(s.BodyRadius / 0.4f, 0.5f, 2f);
        // Faster than 1.8 times walk speed counts as running. The noise scales with body radius
        // relative to 0.4, held to the range 0.5–2.
        float noise = speed < 0.3f
            ? 0f
            : speed > s.WalkSpeed * FeelDistance
                ? 20f * scale
                : 5f * scale;
        return new Presence(
            Quarry.Creature(animal.Id), animal.Position, velocity,
            Height: s.BodyHeight * 0.85f, Noise: noise,
            Visibility: Mathf.Clamp(s.BodyHeight / 1f, 0.6f, 1.4f), Lit: false, s);
    }

    /// <summary>Daylight at an hour of day: 0 at midnight, 1 at noon.</summary>
    public static float DaylightAt(float hourOfDay)
    {
        const float dayStarts = 6f;
        const float dayLength = 12f;
        float sun = Mathf.Sin((hourOfDay - dayStarts) / dayLength * Mathf.Pi);
        // Night never drops below 0.12. The sine is positive only between 6 and 18 o'clock, so
        // noon gives 1.
        return Mathf.Lerp(0.12f, 1f, Mathf.SmoothStep(-0.12f, 0.3f, sun));
    }

    /// <summary>Farthest this animal keeps something in view.
    /// <list type="bullet">
    /// <item>Night vision closes the gap between species: at night a high-night-vision species sees
    /// nearly as far in darkness as by day, while a poor one's sight nearly shuts off.</item>
    /// <item>The target's own visibility decides how easy the target is to pick out.</item>
    /// <item>A lit target is seen farther, the more so the darker it is.</item>
    /// <item>Fog cuts sight down.</item>
    /// </list></summary>
    public static float SightReach(AnimalSpecies species, in Presence target, in Ambience ambient)
    {
        float dark = target.Lit ? 1f : ambient.Daylight;
        float vision = Mathf.Lerp(species.NightVision, 1f, dark);
        float fog = Mathf.Lerp(1f, 0.4f, Mathf.Clamp(ambient.Fog, 0f, 1f));
        float light = target.Lit ? Mathf.Lerp(1.6f, 1f, ambient.Daylight) : 1f;
        return species.SightRange * vision * fog * target.Visibility * light;
    }

    /// <summary>Interest from sight over a second, for a target this far away.</summary>
    public static float SightGain(float distance, float reach, bool moving)
    {
        float near = 1f - Mathf.Clamp(distance / Mathf.Max(reach, 0.01f), 0f, 1f);
        // The gain runs from 0.8 at the edge of reach to 6.8 at zero distance. At half reach it is
        // 2.3, or 3.45 when the target is moving.
        float gain = 0.8f + 6f * near * near;
        return moving ? gain * 1.5f : gain;
    }

    public static bool InView(AnimalRecord looker, Vector3 target)
    {
        Vector3 to = target - looker.Position;
        to.Y = 0f;
        float distance = to.LengthSquared();
        if (distance < 0.0001f)
            return true;
        Vector3 forward = new(-Mathf.Sin(looker.Yaw), 0f, -Mathf.Cos(looker.Yaw));
        float fov = Mathf.DegToRad(looker.Species.SightFov);
        // Yaw 0 faces -Z. A 180° field of view accepts anything with a dot product of 0 or more,
        // which is the front half.
        return forward.Dot(to / Mathf.Sqrt(distance)) >= Mathf.Cos(fov * 0.5f);
    }

    /// <summary>Whether the straight line between the eyes passes over any ground.</summary>
    public static bool LineOfSight(IAnimalHabitat habitat, Vector3 eye, Vector3 target)
    {
        Vector3 delta = target - eye;
        float horizontal = new Vector2(delta.X, delta.Z).Length();
        // Besides the feel rule, this keeps start = 1/horizontal below 1 and away from a division
        // by near zero.
        if (horizontal < 2.5f)
            return true;      // At your feet: not being able to see someone you are on top of would be absurd
        // One sample per 4 m, capped at 16, so beyond 64 m the samples spread farther apart.
        int samples = Mathf.Clamp(Mathf.CeilToInt(horizontal / SightStep), 1, MaxSightSamples);
        // Skip the first and last metre of the trip: the eye sits in its own body, and the target's
        // centre is the middle of a body that spans them.
        float start = 1f / horizontal, span = 1f - start;
        for (int i = 1; i <= samples; i++)
        {
            float along = Mathf.Lerp(start, span, i / (float)(samples + 1));
            var point = eye + delta * along;
            // Ground must rise more than 0.15 above the ray to block, so grazing slopes don't hide
            // targets.
            if (habitat.Height(point.X, point.Z) > point.Y + SightTolerance)
                return false;
        }
        return true;
    }

    public static bool CanSee(
        IAnimalHabitat habitat, AnimalRecord looker, in Presence target, in Ambience ambient,
        out float distance, out float reach)
    {
        distance = Flat(looker.Position, target.Position);
        reach = SightReach(looker.Species, in target, in ambient);
        // Within this range the target counts as seen whatever the fog, facing or darkness; reach
        // is still filled in for the caller.
        if (distance <= looker.Species.BodyRadius + FeelDistance)
            return true;            // On top of it
        if (distance > reach || !InView(looker, target.Position))
            return false;

        var eye = looker.Position + Vector3.Up * (looker.Species.BodyHeight * 0.9f);
        var to = target.Position + Vector3.Up * (target.Height * 0.8f);
        // Reuse the last line-of-sight answer for the same target up to MemoUses times, while the
        // eye and the aim point have each moved less than one metre (MemoSlack is compared with
        // squared distances). The memo holds a single target, so a looker switching between two
        // targets re-traces every time.
        if (looker.SightMemoWho == target.Who
            && looker.SightMemoUses < MemoUses
            && looker.SightMemoFrom.DistanceSquaredTo(eye) < MemoSlack
            && looker.SightMemoTo.DistanceSquaredTo(to) < MemoSlack)
        {
            looker.SightMemoUses++;
            return looker.SightMemoClear;
        }

        bool clear = LineOfSight(habitat, eye, to);
        looker.SightMemoWho = target.Who;
        looker.SightMemoFrom = eye;
        looker.SightMemoTo = to;
        looker.SightMemoClear = clear;
        looker.SightMemoUses = 0;
        return clear;
    }

    /// <summary>How much rain muffles sound.</summary>
    public static float HearingDamp(in Ambience ambient) => 1f - 0.35f * Mathf.Clamp(ambient.Rain, 0f, 1f);

    public static bool CanHear(AnimalRecord listener, in Presence target, in Ambience ambient)
    {
        // A silent target is never heard, even at zero distance.
        if (target.Noise <= 0f)
            return false;
        float range = target.Noise * listener.Species.Hearing * HearingDamp(in ambient);
        return Flat(listener.Position, target.Position) <= range;
    }

    public static bool CanHear(AnimalRecord listener, in SoundEvent sound, in Ambience ambient)
    {
        float range = sound.Radius * listener.Species.Hearing * HearingDamp(in ambient);
        return Flat(listener.Position, sound.Position) <= range;
    }

    /// <summary>How far something carries its smell. Wind is what gives a scent a direction: it
    /// reaches farther to an animal downwind of its source, the more so in a breeze, and almost
    /// stops where the wind drives it away.</summary>
    public static float ScentReach(
        AnimalSpecies species, Vector3 source, Vector3 smeller, in Ambience ambient)
    {
        if (species.SmellRange <= 0f)
            return 0f;              // No sense of smell
        // How strongly the wind blows at all, as 0-1: on still air a scent barely moves
        float strength = ambient.Wind.Length();
        float blowing = Mathf.Clamp(strength / 4f, 0f, 1f);    // Four metres a second is a good breeze
        var offshore = new Vector2(smeller.X - source.X, smeller.Z - source.Z);
        float alignment = 0f;
        // With no wind, or with the smeller on the source, alignment stays 0 and counts as
        // crosswind.
        if (offshore.LengthSquared() > 0.0001f && strength > 0.01f)
            alignment = offshore.Normalized().Dot(ambient.Wind / strength);
        float blow = alignment >= 0f
            ? Mathf.Lerp(0.35f, 1f + 0.5f * blowing, alignment)     // Downwind: farther, more so with a breeze
            : Mathf.Lerp(0.35f, 0.12f, -alignment);         // Upwind: barely anything
        float damp = 1f - 0.5f * Mathf.Clamp(ambient.Rain, 0f, 1f);
        // On still air the reach is 0.45 of SmellRange in every direction. With a 3 m/s wind
        // (blowing 0.75) it is about 1.14 straight downwind, 0.375 crosswind and 0.20 straight
        // upwind.
        return species.SmellRange * Mathf.Lerp(0.45f, blow, blowing) * damp;
    }

    public static bool CanSmell(AnimalRecord smeller, in Presence target, in Ambience ambient)
        => Flat(smeller.Position, target.Position) <= ScentReach(smeller.Species, target.Position, smeller.Position, in ambient);

    public static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();
}
