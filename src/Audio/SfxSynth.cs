using System;

namespace Zalteno.Core.Audio;

/// <summary>
/// Renders the fixed <see cref="SfxCue"/> catalogue into mono floats.
///
/// Nothing here reads a sample file. Every cue is computed from the primitives at the bottom
/// of this class - a state-variable filter, a few oscillators, some exponential decays - so a
/// clip is just arithmetic over its own length.
///
/// Rendering is deterministic for a given (cue, variant): the generator for a clip is seeded
/// from those two numbers alone. Every clip is normalised to <see cref="Peak"/> and faded out
/// over its last few samples so it never stops on a click.
/// </summary>
public static class SfxSynth
{
    /// <summary>
    /// Every duration in seconds is converted to samples against this, so 1 s is 32000 samples. The
    /// filter's upper cutoff clamp is set relative to it.
    /// </summary>
    public const int SampleRate = 32000;
    /// <summary>
    /// This is the final absolute peak of every non-silent clip, leaving 10% headroom below full
    /// scale.
    /// </summary>
    public const float Peak = 0.9f;

    /// <summary>
    /// One full cycle in radians, used wherever a frequency in Hz and a time in seconds become a
    /// sine argument.
    /// </summary>
    private const float Tau = MathF.PI * 2f;

    // -- catalogue ------------------------------------------------------------------------------

    /// <summary>
    /// How many independently voiced takes a cue should keep around. A footstep reads as honest
    /// footage instead of a looping demo disc once consecutive steps differ in tiny ways; a UI
    /// click would only stop being playable if clip boundaries were audible, but a single take is
    /// enough for it to feel deliberate.
    /// </summary>
    public static int VariantsOf(SfxCue cue) => cue switch
    {
        SfxCue.CraftDone => 1,
        SfxCue.FootGrass or SfxCue.FootDirt or SfxCue.FootRock or SfxCue.FootSand
            or SfxCue.FootSnow or SfxCue.FootMud or SfxCue.FootWood
            or SfxCue.FootLeaves or SfxCue.FootGravel or SfxCue.FootIce => 6,
        SfxCue.TreeCreak or SfxCue.TreeCrash or SfxCue.PieceBreak or SfxCue.Pickup or
            SfxCue.UiClick or SfxCue.Explosion => 2,
        SfxCue.StoneCrumble or SfxCue.Eat or SfxCue.Drink or
            SfxCue.PickupWood or SfxCue.PickupStone or SfxCue.PickupMetal or
            SfxCue.PickupFabric or SfxCue.PickupOrganic => 3,
        SfxCue.CraftWorkbench or SfxCue.CraftForge or SfxCue.CraftCampfire => 2,
        SfxCue.FoliageBrush => 4,
        _ => 4,
    };

    /// <summary>
    /// variant is not range-checked. Any int gives a repeatable take, and VariantsOf only says how
    /// many distinct takes a cue keeps. An unknown cue yields one silent sample.
    /// </summary>
    public static float[] Render(SfxCue cue, int variant)
    {
        // The seed depends only on the cue's enum value and the variant, so the same pair always
        // rebuilds the same clip. Renumbering SfxCue changes a cue's takes. So does adding,
        // removing or reordering any draw from s inside a cue, because it shifts every later draw.
        // Example: cue value 3 and variant 1 give 3*7919 + 104729 + 17 = 128503.
        var s = new Synth(new Random((int)cue * 7919 + variant * 104729 + 17));

        // Cues that share a render function still differ take for take, because the seed carries
        // each cue's own value: FootLeaves and FootDirt, for example. Arguments are evaluated
        // before the call. So the s.Unit() in the ZombieGroan arm is the first draw of that
        // stream, and it sets a length of 1.4-2.0 s before Voice draws anything.
        float[] samples = cue switch
        {
            SfxCue.FootGrass => FootGrass(s),
            SfxCue.FootDirt => FootDirt(s),
            SfxCue.FootRock => FootRock(s),
            SfxCue.FootSand => FootSand(s),
            SfxCue.FootSnow => FootSnow(s),
            SfxCue.FootMud => FootMud(s),
            SfxCue.FootWood => FootWood(s),
            SfxCue.FootLeaves => FootDirt(s),
            SfxCue.FootGravel => FootRock(s),
            SfxCue.FootIce => FootSnow(s),
            SfxCue.Wade => Water(s, 0.35f, 1900f, 700f, 0.010f, 0.09f, 0.25f),
            SfxCue.SwimStroke => Water(s, 0.55f, 1200f, 500f, 0.080f, 0.14f, 0.12f),
            SfxCue.Splash => Splash(s),
            SfxCue.Land => Land(s),
            SfxCue.SwingLight => Swing(s, 0.22f, 450f, 1500f, 2.6f),
            SfxCue.SwingHeavy => Swing(s, 0.38f, 260f, 1050f, 2.0f),
            SfxCue.HitFlesh => HitFlesh(s),
            SfxCue.HitWood => Wood(s, 520f, 0.300f, 0.9f, 1.00f),
            SfxCue.HitDull => Wood(s, 300f, 0.220f, 0.15f, 0.55f),
            SfxCue.TreeCreak => TreeCreak(s),
            SfxCue.TreeCrash => TreeCrash(s),
            SfxCue.Place => Place(s),
            SfxCue.PieceHit => Wood(s, 360f, 0.280f, 0.50f, 0.80f),
            SfxCue.PieceBreak => PieceBreak(s),
            SfxCue.Pickup => Pickup(s),
            SfxCue.CraftDone => CraftDone(s),
            SfxCue.UiClick => UiClick(s),
            SfxCue.Hurt or SfxCue.HurtFemale => Hurt(s),
            SfxCue.ZombieGroan => Voice(s, 1.4f + s.Unit() * 0.6f, 68f, 88f, 520f, 430f, 900f, 780f, breath: 0.25f),
            SfxCue.ZombieSnarl => Voice(s, 0.6f, 105f, 150, 700f, 640f, 1250f, 1100f, breath: 0.6f),
            SfxCue.Gunshot => Gunshot(s),
            SfxCue.RifleShot => RifleShot(s),
            SfxCue.ShotgunShot or SfxCue.HuntingRifleShot => RifleShot(s),   // a shotgun/hunting rifle fires with the same report by ear
            SfxCue.RevolverShot => Gunshot(s),               // handgun calibre, same report by ear
            SfxCue.BoltCycle => ChargingHandle(s),
            SfxCue.DryFire => Metal(s, 0.08f, 3400f, 0.004f, 1.0f, 0f),
            SfxCue.MagOut => Metal(s, 0.22f, 1900f, 0.020f, 0.7f, 0.35f),
            SfxCue.MagIn => Metal(s, 0.18f, 1500f, 0.012f, 1.0f, 0.60f),
            SfxCue.SlideRack => SlideRack(s),
            SfxCue.BulletImpact => BulletImpact(s),
            SfxCue.HeartLub => Heart(s, 0.26f, 46f, 0.075f, 0.6f),
            SfxCue.HeartDub => Heart(s, 0.18f, 64f, 0.045f, 0.35f),
            SfxCue.BreathIn or SfxCue.BreathInFemale => Breath(s, 0.55f, 1350f, 2500f, 0.18f),
            SfxCue.BreathOut or SfxCue.BreathOutFemale => Breath(s, 0.75f, 780f, 1600f, 0.04f),
            SfxCue.Explosion => Explosion(s),
            SfxCue.MetalCrash => MetalCrash(s),
            SfxCue.Ricochet => Ricochet(s),
            SfxCue.BulletWhiz => BulletWhiz(s),
            SfxCue.BrassHard => Brass(s, hard: true),
            SfxCue.BrassSoft => Brass(s, hard: false),
            SfxCue.BulletMetal => MaterialImpact(s, 0.14f, 900, 3200f, 0.10f),
            SfxCue.BulletWood => MaterialImpact(s, 0.00f, 220, 1800f, 0.25f),
            SfxCue.BulletStone => MaterialImpact(s, 0.03f, 600, 4200f, 0.60f),
            SfxCue.BulletDirt => MaterialImpact(s, 0.00f, 140, 900f, 0.35f),
            SfxCue.GunDraw => GunHandling(s, clicks: 2),
            SfxCue.GunHolster => GunHandling(s, clicks: 1),
            SfxCue.BoltLock => BoltLock(s),
            SfxCue.BulletSnow => MaterialImpact(s, 0.00f, 110, 700f, 0.15f),
            SfxCue.BulletWater => Water(s, 0.30f, 2600f, 900f, 0.001f, 0.07f, 0.50f),
            SfxCue.ChargingHandle => ChargingHandle(s),
            SfxCue.RifleMagOut => Metal(s, 0.30f, 1250f, 0.030f, 0.8f, 0.42f),
            SfxCue.RifleMagIn => Metal(s, 0.27f, 1000f, 0.022f, 1.1f, 0.68f),
            SfxCue.RifleDryFire => Metal(s, 0.12f, 2300f, 0.007f, 1.0f, 0f),
            SfxCue.AimCloth => AimCloth(s),
            SfxCue.RoundIn => Metal(s, 0.06f, 4300f, 0.004f, 0.7f, 0f),
            SfxCue.GunshotFar => DistantShot(s, rifle: false),
            SfxCue.RifleShotFar => DistantShot(s, rifle: true),
            SfxCue.StoneCrumble => StoneCrumble(s),
            SfxCue.Eat => Eat(s),
            SfxCue.Drink => Drink(s),
            SfxCue.PickupWood => PickupWood(s),
            SfxCue.PickupStone => PickupStone(s),
            SfxCue.PickupMetal => PickupMetal(s),
            SfxCue.PickupFabric => PickupFabric(s),
            SfxCue.PickupOrganic => PickupOrganic(s),
            SfxCue.CraftWorkbench => CraftWorkbench(s),
            SfxCue.CraftForge => CraftForge(s),
            SfxCue.CraftCampfire => CraftCampfire(s),
            SfxCue.FoliageBrush => FoliageBrush(s),
            SfxCue.WolfHowl => WolfHowl(s),
            SfxCue.WolfSnarl => WolfSnarl(s),
            SfxCue.BovineMoo => BovineMoo(s),
            SfxCue.BovineBellow => BovineBellow(s),
            SfxCue.HorseWhinny => HorseWhinny(s),
            SfxCue.HorseSnort => HorseSnort(s),
            SfxCue.DonkeyBray => DonkeyBray(s),
            SfxCue.DeerBleat => DeerBleat(s),
            SfxCue.DeerSnort => DeerSnort(s),
            SfxCue.StagBugle => StagBugle(s),
            SfxCue.CanineBark => CanineBark(s),
            SfxCue.CanineYip => CanineYip(s),
            SfxCue.FoxBark => FoxBark(s),
            SfxCue.AlpacaHum => AlpacaHum(s),
            SfxCue.BowDraw => BowDraw(s),
            SfxCue.BowRelease => BowRelease(s),
            SfxCue.BowNock => BowNock(s),
            SfxCue.CrossbowRelease => CrossbowRelease(s),
            SfxCue.CrossbowSpan => CrossbowSpan(s),
            SfxCue.ArrowHit => ArrowHit(s),
            SfxCue.JetEject => JetEject(s),
            SfxCue.ParachuteOpen => ParachuteOpen(s),
            SfxCue.ParachuteClose => ParachuteClose(s),
            SfxCue.BirdFlush => BirdFlush(s),
            SfxCue.BirdAlarm => BirdAlarm(s),
            SfxCue.GooseCall => GooseCall(s),
            SfxCue.FuelPour => FuelPour(s),
            SfxCue.MatchStrike => MatchStrike(s),
            SfxCue.FuelIgnite => FuelIgnite(s),
            SfxCue.BossRoar => BossRoar(s),
            SfxCue.BossStomp => BossStomp(s),
            SfxCue.AcidSpit => AcidSpit(s),
            SfxCue.AcidSizzle => AcidSizzle(s),
            // A tag that lost its clip to a catalogue change must not take the game down, so the
            // fallback is the shortest thing the engine will play rather than a throw.
            _ => new float[1],
        };

        // Every cue passes through here, so level and end fade are applied in one place. Cue
        // functions may return samples at any scale.
        Normalise(samples);
        return samples;
    }

    // -- cues -----------------------------------------------------------------------------------

    private static float[] FootGrass(Synth s)
    {
        float[] a = s.Buffer(0.17f);
        var body = new Svf(); var hiss = new Svf();
        float blades = 850f * s.Vary(0.25f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float thud = body.Band(s.Noise(), blades, 0.7f) * Env(t, 0.004f, 0.035f);
            float grass = hiss.High(s.Noise(), 3200f, 0.7f) * Env(t, 0.012f, 0.06f) * s.Grain(i, 90, 0.6f) * 0.4f;
            float flesh = MathF.Sin(Tau * 80f * t) * Env(t, 0.002f, 0.020f) * 0.3f;
            a[i] = thud + grass + flesh;
        }
        return a;
    }

    private static float[] FootDirt(Synth s)
    {
        float[] a = s.Buffer(0.15f);
        var body = new Svf(); var grit = new Svf();
        float shape = 650f * s.Vary(0.2f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float thud = body.Low(s.Noise(), shape, 0.8f) * Env(t, 0.003f, 0.030f);
            float gritty = grit.High(s.Noise(), 2600f, 0.7f) * Env(t, 0.004f, 0.025f) * s.Grain(i, 60, 0.7f) * 0.2f;
            float leather = MathF.Sin(Tau * 70f * t) * Env(t, 0.002f, 0.025f) * 0.55f;
            a[i] = thud + gritty + leather;
        }
        return a;
    }

    private static float[] FootRock(Synth s)
    {
        float[] a = s.Buffer(0.12f);
        var snap = new Svf(); var ring = new Svf();
        float pebble = 2200f * s.Vary(0.2f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // One noise value feeds both filters, so the click and the tap share the same
            // excitation.
            float n = s.Noise();
            float click = snap.High(n, 1500f, 0.7f) * Env(t, 0.0008f, 0.010f);
            float tap = ring.Band(n, pebble, 4f) * Env(t, 0.001f, 0.030f) * 0.6f;
            float knock = MathF.Sin(Tau * 110f * t) * Env(t, 0.001f, 0.015f) * 0.3f;
            a[i] = click + tap + knock;
        }
        return a;
    }

    private static float[] FootSand(Synth s)
    {
        float[] a = s.Buffer(0.22f);
        var grind = new Svf(); var slump = new Svf();
        float grains = 1800f * s.Vary(0.2f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // The surface giving way: a high sizzle that's mostly the air being pushed aside.
            float sizzle = grind.High(s.Noise(), grains, 0.7f) * Env(t, 0.020f, 0.060f) * s.Grain(i, 100, 1f);
            // The body underneath settling: duller and shorter than the sizzle.
            float settle = slump.Low(s.Noise(), 400f, 0.7f) * Env(t, 0.006f, 0.030f) * 0.5f;
            a[i] = sizzle + settle;
        }
        return a;
    }

    private static float[] FootSnow(Synth s)
    {
        float[] a = s.Buffer(0.24f);
        var crust1 = new Svf(); var crust2 = new Svf(); var fluff = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Grain here is a coverage test on the noise rather than a gain ramp on a continuous
            // carrier, so the crunch keeps its teeth between grains instead of filling them in.
            float d = Env(t, 0.03f, 0.070f);
            // Each sample has a d*0.06 chance of a 4x noise spike. At the envelope peak that is 6%
            // of samples, about 1900 a second. Otherwise the crust filters get silence and ring
            // down on their own. Noise is only drawn on a hit, so the number of draws varies.
            float n = s.Unit() < d * 0.06f ? s.Noise() * 4f : 0f;
            float crunch = (crust1.Band(n, 1400f, 2f) + crust2.Band(n, 3500f, 3f) * 0.6f) * d;
            float drag = fluff.Low(s.Noise(), 500f, 0.7f) * Env(t, 0.010f, 0.050f) * 0.3f;
            a[i] = crunch + drag;
        }
        return a;
    }

    private static float[] FootMud(Synth s)
    {
        float[] a = s.Buffer(0.20f);
        var suck = new Svf(); var squelch = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float body = suck.Low(s.Noise(), 350f, 0.8f) * Env(t, 0.010f, 0.070f);
            // The air being forced out as the foot comes up: a descending band, so the sound reads
            // as something leaving rather than something arriving.
            float f = Lerp(650f, 240f, t / 0.20f);
            // The 0.20 in the sweep above matches the buffer length, so the band reaches 240 Hz as
            // the clip ends.
            float release = squelch.Band(s.Noise(), f, 3f) * Env(t, 0.04f, 0.05f) * 0.5f;
            a[i] = body + release;
        }
        return a;
    }

    private static float[] FootWood(Synth s)
    {
        float[] hollow = s.Buffer(0.16f);
        var thud = new Svf(); var shell = new Svf();
        float floor = 420f * s.Vary(0.15f);

        for (int i = 0; i < hollow.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            // A plank dropping a little in pitch before it dies: the board giving way a fraction
            // under the weight instead of ringing at its pitch.
            float drop = Lerp(155f, 120f, MathF.Min(t / 0.05f, 1f));
            float thump = MathF.Sin(Tau * drop * t) * Env(t, 0.001f, 0.045f) * 0.7f;
            float flesh = thud.Band(n, 900f, 1.5f) * Env(t, 0.001f, 0.020f) * 0.4f;
            // Only the first 40 samples (1.25 ms) feed the shell filter. After that its Q of 9
            // rings on the stored energy alone.
            float lift = i < 40 ? n : 0f;
            float wood = shell.Band(lift, floor, 9f) * 1.8f;                 // the board ringing out
            hollow[i] = thump + flesh + wood;
        }
        return hollow;
    }

    private static float[] Land(Synth s)
    {
        float[] a = s.Buffer(0.28f);
        var weight = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Falls from 75 to 45 Hz over the first 100 ms, then holds.
            float drop = Lerp(75f, 45f, MathF.Min(t / 0.10f, 1f));
            float body = MathF.Sin(Tau * drop * t) * Env(t, 0.002f, 0.06f);
            float thud = weight.Low(s.Noise(), 600f, 0.7f) * Env(t, 0.002f, 0.05f) * 0.7f;
            a[i] = body + thud;
        }
        return a;
    }

    private static float[] Water(Synth s, float seconds, float fromHz, float toHz,
        float attack, float decay, float fizzLevel)
    {
        float[] a = s.Buffer(seconds);
        var body = new Svf();
        var fizz = new Svf();
        float shape = s.Vary(0.15f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // The band slides from fromHz to toHz across the whole clip, times one take factor.
            // BulletWater, for example, runs 2600 → 900 Hz over 0.3 s.
            float f = Lerp(fromHz, toHz, t / seconds) * shape;

            float slap = body.Band(s.Noise(), f, 1.2f) * Env(t, attack, decay);
            float spray = fizz.High(s.Noise(), 4000f, 0.7f) * Env(t, attack * 2, decay * 1.6f)
                          * s.Grain(i, 50, 1f) * fizzLevel;

            a[i] = slap + spray;
        }
        return a;
    }

    private static float[] Splash(Synth s)
    {
        float[] a = s.Buffer(0.95f);
        var burst = new Svf();
        var fall = new Svf();
        var spray = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);

            // The entry: a bright pop whose band sinks as the water closes.
            float hit = Lerp(1300f, 380f, MathF.Min(t / 0.5f, 1f));
            // The pop's band reaches 380 Hz at 0.5 s and holds there for the rest of the clip.
            float pop = burst.Band(s.Noise(), hit, 1f) * Env(t, 0.003f, 0.20f);

            // Then a dull body rings out under the surface while the volume hangs in the air.
            float body = fall.Low(s.Noise(), 250f, 0.8f) * Env(t, 0.003f, 0.28f) * 0.8f;

            // And the drops come back down onto the water, late and quiet.
            float drops = spray.High(s.Noise(), 3800f, 0.7f) * Env(t, 0.05f, 0.30f)
                          * s.Grain(i, 70, 1f) * 0.25f;

            a[i] = pop + body + drops;
        }
        return a;
    }

    /// <summary>
    /// A swing has no peak like a hit does - it rises and falls with the body that moved it - so
    /// it has to be shaped over its own envelope instead of decaying from a single instant.
    /// </summary>
    private static float[] Swing(Synth s, float seconds, float lowHz, float highHz, float q)
    {
        float[] a = s.Buffer(seconds);
        var body = new Svf();
        var weight = new Svf();
        float shape = s.Vary(0.12f);

        for (int i = 0; i < a.Length; i++)
        {
            float u = s.T(i) / seconds;

            // Fast attack into release, which reads as a clean arc.
            float contour = MathF.Sin(MathF.PI * MathF.Pow(u, 0.8f));

            // The band follows the contour up and back down, which is what gives the noise any
            // tonal character at all.
            float f = (lowHz + (highHz - lowHz) * contour) * shape;

            // For SwingLight the band runs 450 → 1500 → 450 Hz, times a take factor of 0.88-1.12.
            // sin(pi*u^0.8) peaks at u ≈ 0.42, so the swing crests before its midpoint.
            float n = s.Noise();
            // Squaring the contour makes the level rise and fall more steeply than the band centre
            // does.
            float whoosh = body.Band(n, f, q) * contour * contour;
            float chest = weight.Low(n, f * 0.5f, 0.7f) * contour * contour * 0.35f;

            a[i] = whoosh + chest;
        }
        return a;
    }

    private static float[] HitFlesh(Synth s)
    {
        float[] a = s.Buffer(0.24f);
        var impact = new Svf();
        var slap = new Svf();

        // A few semitones of variation reads as a different body being hit rather than the same
        // one twice.
        float fleshTone = 115f * s.Vary(0.15f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);

            // The pitch falls from where it met the hand to the tone it settles at.
            float drop = 45f + (fleshTone - 45f) * MathF.Exp(-t / 0.040f);
            // drop starts at fleshTone and falls toward 45 Hz with a 40 ms time constant. With 115
            // Hz it is about 71 Hz at 40 ms.
            float center = MathF.Sin(Tau * drop * t) * Env(t, 0.001f, 0.05f) * 0.9f;

            // The thing giving way under it.
            float skin = s.Noise();
            float meat = impact.Low(skin, 900f, 0.8f) * Env(t, 0.001f, 0.03f) * 0.6f;

            // The contact itself - fast enough that a one-frame click is honest.
            float click = slap.Band(skin, 1800f, 1f) * Env(t, 0.0008f, 0.012f) * 0.45f;

            a[i] = center + meat + click;
        }
        return a;
    }

    private static float[] Wood(Synth s, float fundamental, float seconds, float click, float decay)
    {
        float[] a = s.Buffer(seconds);
        var snap = new Svf();
        var harmonics = new Svf();

        float tone = fundamental * s.Vary(0.12f);
        // These are three draws after the Vary above. Place and PieceBreak call Wood with their
        // own Synth, so these draws come out of the caller's stream and shift its later draws.
        float p1 = s.Unit() * Tau, p2 = s.Unit() * Tau, p3 = s.Unit() * Tau;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // A dry tap: a sharp initial crack with a faint wooden ring under it.
            float crack = snap.High(n, 2500f, 0.7f) * Env(t, 0.0004f, 0.004f) * click;

            // The body is three partials that die at different rates, so the note changes colour
            // while it holds rather than just getting quieter.
            float ring =
                MathF.Sin(Tau * tone * t + p1) * MathF.Exp(-t / (0.090f * decay)) * 0.6f +
                MathF.Sin(Tau * tone * 2.3f * t + p2) * MathF.Exp(-t / (0.050f * decay)) * 0.35f +
                MathF.Sin(Tau * tone * 3.9f * t + p3) * MathF.Exp(-t / (0.030f * decay)) * 0.20f;

            float thud = harmonics.Band(n, 1200f, 1f) * Env(t, 0.001f, 0.020f) * 0.3f;

            // p1 to p3 are random phases, so the partials start away from zero. The 0.5 ms ramp
            // removes that step. Its 10 s decay keeps it close to 1 for the clip: at 0.3 s it is
            // exp(-0.03), about 0.97.
            a[i] = crack + ring * Env(t, 0.0005f, 10f) + thud;
        }
        return a;
    }

    private static float[] Hurt(Synth s)
    {
        float[] a = s.Buffer(0.36f);
        var mouth = new Svf();
        var formant = new Svf();
        float cry = s.Vary(0.1f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);

            // A sudden drop under the cry - this is an involuntary sound, so there's a getting-
            // hit component with no mouth shape behind it at all.
            float blow = 50f + 45f * MathF.Exp(-t / 0.040f);
            float reflex = MathF.Sin(Tau * blow * t) * Env(t, 0.001f, 0.06f) * 0.8f;

            // The cry itself slides down as the breath runs out: a sawtooth with breath noise on
            // it, shaped by two formant bands.
            float pitch = Lerp(150f, 100f, t / 0.36f) * cry;
            phase += pitch / SampleRate;
            // Keeping the phase in [0, 1) holds the saw 2*phase - 1 in [-1, 1).
            phase -= MathF.Floor(phase);
            float source = 2f * phase - 1f + s.Noise() * 0.35f;
            float voice = (mouth.Band(source, 650f, 5f) +
                           formant.Band(source, 1100f, 6f) * 0.7f) *
                          Env(t, 0.030f, 0.100f) * 0.9f;

            a[i] = reflex + voice;
        }
        return a;
    }

    private static float[] Gunshot(Synth s)
    {
        float[] gun = s.Buffer(1.1f);
        var crackFilter = new Svf();
        var muzzleFilter = new Svf();
        var body = new Svf();
        var echo = new Svf();

        // Differs a little per shot so back-to-back rounds don't phase against each other.
        float shape = s.Vary(0.08f);

        for (int i = 0; i < gun.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // The crack is what a fired round sounds like from in front of the gun.
            float crack = crackFilter.High(n, 1800f, 0.7f) * Env(t, 0.0002f, 0.0025f) * 1.6f;

            // A body of "boom" under it, falling in frequency as the gas expands into the open.
            float tone = (55f + 110f * MathF.Exp(-t / 0.012f)) * shape;
            // The boom's pitch falls from 165 Hz toward 55 Hz with a 12 ms time constant, scaled
            // by the take factor.
            float boom = MathF.Sin(Tau * tone * t) * Env(t, 0.0006f, 0.045f) * 1.3f;

            // Low thump of the report leaving the barrel.
            float muzzle = muzzleFilter.Low(n, 900f, 0.7f) * Env(t, 0.0004f, 0.030f) * 1.1f;

            // Around the gun: a soft tail that spreads over a quarter of a second.
            float air = body.Band(n, 700f, 0.6f) * Env(t, 0.010f, 0.28f) * 0.28f;

            // One reflection off something some way off - what makes it sound like an outdoor
            // shot rather than a fired object in a studio.
            float reflect = t > 0.32f
                ? echo.Band(n, 1100f, 0.8f) * Env(t - 0.32f, 0.004f, 0.09f) * 0.22f
                : 0f;

            // The reflection's filter is only stepped from 0.32 s onward, so it starts cold rather
            // than carrying state from the shot.
            float shot = crack + boom + muzzle + air + reflect;
            // Tanh bounds the summed layers to (-1, 1) and rounds off the loud start. The final
            // level still comes from Normalise.
            gun[i] = MathF.Tanh(shot * 1.4f);
        }
        return gun;
    }

    /// <summary>
    /// A service rifle: the same crack and report as <see cref="Gunshot"/> but sharper and carrying
    /// further, with a longer tail. The hunting rifle and the shotgun take this voice too.
    /// </summary>
    private static float[] RifleShot(Synth s)
    {
        float[] gun = s.Buffer(1.4f);
        var crackFilter = new Svf();
        var muzzleFilter = new Svf();
        var body = new Svf();
        var echo = new Svf();
        float shape = s.Vary(0.06f);

        for (int i = 0; i < gun.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // A higher, flatter crack than a pistol's - the bullet's own supersonic bow shock.
            float crack = crackFilter.High(n, 2600f, 0.8f) * Env(t, 0.0001f, 0.0018f) * 2.1f;
            // Falls from 230 Hz toward 70 Hz with an 8 ms time constant.
            float tone = (70f + 160f * MathF.Exp(-t / 0.008f)) * shape;
            float boom = MathF.Sin(Tau * tone * t) * Env(t, 0.0004f, 0.030f) * 1.1f;
            float muzzle = muzzleFilter.Low(n, 1300f, 0.7f) * Env(t, 0.0003f, 0.022f) * 1.3f;

            // Around the gun, and a longer tail than a pistol leaves behind.
            float air = body.Band(n, 850f, 0.6f) * Env(t, 0.008f, 0.38f) * 0.34f;

            // A later reflection than the pistol's, since a rifle report travels further.
            float far = t > 0.41f
                ? echo.Band(n, 1300f, 0.8f) * Env(t - 0.41f, 0.004f, 0.12f) * 0.26f
                : 0f;

            gun[i] = MathF.Tanh((crack + boom + muzzle + air + far) * 1.5f);
        }
        return gun;
    }

    /// <summary>
    /// A short metallic contact - the building block most of the hardware cues share, with each
    /// one choosing its own ring pitch and length instead of inventing a new signal graph.
    /// <paramref name="ringHz"/> sets the brief metallic ping at the start, and
    /// <paramref name="secondAt"/> (as a fraction of the clip) adds a second seating click.
    /// </summary>
    private static float[] Metal(Synth s, float seconds, float ringHz, float ringDecay, float click, float secondAt)
    {
        float[] a = s.Buffer(seconds);
        var contact = new Svf();
        var resonance = new Svf();
        var low = new Svf();
        float tone = ringHz * s.Vary(0.08f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // Contact: every cue here starts with something being grabbed, pressed, or laid down, so
            // a sharp attack at t=0 is part of the identity rather than a transient bug.
            float impulse = Env(t, 0.0003f, 0.003f) * click;
            // secondAt is a fraction of the clip, and 0 turns the seating click off. MagOut's 0.35
            // of 0.22 s puts the click at 77 ms.
            if (secondAt > 0f && t >= secondAt * seconds)
            {
                impulse += Env(t - secondAt * seconds, 0.0003f, 0.004f) * 0.9f;   // the part seating
            }

            float crisp = contact.High(n, 3000f, 0.7f) * impulse;

            // A short metallic ring at the start - the metal itself resonating, as opposed to the
            // hand touching it.
            float ping = MathF.Exp(-t / MathF.Max(ringDecay, 0.001f));
            // The resonator only receives input while an impulse is sounding, so its Q of 18
            // carries the ring and ping sets how fast it dies. The 1 ms floor above keeps a zero
            // ringDecay from dividing by zero.
            float bell = resonance.Band(n * impulse * 6f, tone, 18f) * ping * 0.8f;

            float body = low.Band(n, 600f, 1f) * Env(t, 0.001f, 0.012f) * 0.25f;

            a[i] = crisp + bell + body;
        }
        return a;
    }

    /// <summary>
    /// Racking a slide: first the slide travelling along its rails, then the stop at the end of
    /// travel - two events with a real gap between them rather than one single contact.
    /// </summary>
    private static float[] SlideRack(Synth s)
    {
        float[] a = s.Buffer(0.30f);
        var rails = new Svf();    // the slide sliding rearward along the frame
        var contact = new Svf();  // ...and reaching its stop

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // Slide moving: a brief sustained band while it travels, gated to the first 0.12s.
            float travel = t < 0.12f
                ? rails.Band(n, Lerp(2200f, 3200f, t / 0.12f), 2f) * 0.35f * MathF.Sin(MathF.PI * (t / 0.12f))
                : 0f;

            // Contact at the end of travel.
            float latch = t >= 0.16f ? Env(t - 0.16f, 0.0003f, 0.006f) : 0f;
            // The contact filter is stepped every sample, even before 0.16 s while its output is
            // multiplied by 0. Its state has therefore already settled on 0.4x noise when the stop
            // begins. Before 0.16 s the Max holds the decay at exp(0) = 1.
            float stop = contact.Band(n * (0.4f + latch * 6f), 1700f, 6f) * MathF.Exp(-Math.Max(0f, t - 0.16f) / 0.030f) * (t >= 0.16f ? 1f : 0f);

            a[i] = travel + stop + s.Noise() * latch * 0.6f;
        }
        return a;
    }

    /// <summary>
    /// Pulling a charging handle: a gritty rearward pull, a knock at the back, then the handle
    /// slamming home.
    /// </summary>
    private static float[] ChargingHandle(Synth s)
    {
        float[] a = s.Buffer(0.42f);
        var pull = new Svf();
        var back = new Svf();
        var home = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float stroke = t < 0.17f ? MathF.Sin(MathF.PI * t / 0.17f) : 0f;
            float drag = pull.Band(n, Lerp(1100f, 1900f, t / 0.17f), 1.5f) * stroke * s.Grain(i, 30, 0.6f) * 0.5f;

            // The knock filter is only stepped from 0.17 s onward, so it starts cold. The slam
            // filter below runs from the start and starts already settled.
            float knock = t >= 0.17f ? back.Band(n, 700f, 4f) * Env(t - 0.17f, 0.0003f, 0.015f) * 0.7f : 0f;

            float latch = t >= 0.27f ? Env(t - 0.27f, 0.0003f, 0.008f) : 0f;
            // Same arrangement as SlideRack's stop. The home filter runs from the start on 0.4x
            // noise and is only let through from 0.27 s.
            float slam = home.Band(n * (0.4f + latch * 6f), 1400f, 5f) * MathF.Exp(-Math.Max(0f, t - 0.27f) / 0.04f) * (t >= 0.27f ? 1f : 0f);

            a[i] = drag + knock + slam + s.Noise() * latch * 0.5f;
        }
        return a;
    }

    /// <summary>A generic round landing: a hard snap, some debris and a low thud.</summary>
    private static float[] BulletImpact(Synth s)
    {
        float[] a = s.Buffer(0.25f);
        var snap = new Svf();
        var debris = new Svf();
        var thud = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float crack = snap.High(n, 2200f, 0.7f) * Env(t, 0.0003f, 0.004f);
            float scatter = debris.High(n, 4200f, 0.7f) * Env(t, 0.004f, 0.05f) * s.Grain(i, 40, 0.9f) * 0.35f;
            float body = thud.Low(n, 400f, 0.8f) * Env(t, 0.001f, 0.02f) * 0.6f;
            a[i] = crack + scatter + body;
        }
        return a;
    }

    /// <summary>
    /// Drawing or holstering a weapon - a rubbing body with one or two snagging clicks rather
    /// than a single contact.
    /// </summary>
    private static float[] GunHandling(Synth s, int clicks)
    {
        float[] a = s.Buffer(0.32f);
        var scrape = new Svf();
        var rattle = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // The rub's centre rises from 1400 to 2300 Hz at 70 ms and is back at 1400 Hz by 0.14
            // s, where it stays.
            float rub = scrape.Band(n, 1400f + 900f * MathF.Sin(MathF.Min(t / 0.14f, 1f) * MathF.PI),
                                    0.8f) * Env(t, 0.03f, 0.08f) * 0.7f;

            float snag = 0f;
            for (int c = 0; c < clicks; c++)
            {
                float at = 0.10f + c * 0.070f;
                if (t >= at)
                {
                    // Clicks fall at 0.10 s and 0.17 s. The second is 500 Hz higher, and the first
                    // is 1.4x louder. While both are active the shared rattle filter is stepped
                    // twice per sample.
                    snag += rattle.Band(n, 3100f + c * 500f, 5f) * Env(t - at, 0.0003f, 0.012f)
                            * (c == 0 ? 1.4f : 1f);
                }
            }

            a[i] = rub + snag;
        }
        return a;
    }

    /// <summary>
    /// Clothing shifting as the weapon comes up to aim - a soft, grainy rustle with a low body,
    /// eased in and out rather than a hard start and stop.
    /// </summary>
    private static float[] AimCloth(Synth s)
    {
        float[] a = s.Buffer(0.28f);
        var fabric = new Svf();
        var soften = new Svf();
        var body = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // A band centre rising across the early part of the cue as the cloth pulls tight.
            float loosen = Lerp(900f, 1700f, MathF.Min(t / 0.20f, 1f));
            float rustle = soften.Low(fabric.Band(n, loosen, 0.7f), 1500f, 0.7f) * Env(t, 0.05f, 0.09f) * s.Grain(i, 25, 0.5f) * 1.6f;

            float weight = body.Low(n, 300f, 0.8f) * Env(t, 0.06f, 0.05f) * 0.25f;

            a[i] = rustle + weight;
        }
        return a;
    }

    /// <summary>
    /// A distance shape borrowed from thunder: a short low crack arrives first, the deep body
    /// lags and lasts far longer, and very little of the middle frequencies make it to you at all.
    /// </summary>
    private static float[] DistantShot(Synth s, bool rifle)
    {
        float seconds = rifle ? 2.4f : 1.7f;
        float[] a = s.Buffer(seconds);
        var top = new Svf();
        var body = new Svf();
        var chest = new Svf();
        // The crossover is 260 Hz for a rifle and 340 Hz for a pistol. The boom's cutoff is 1.8x
        // that (468 or 612 Hz), and its decay is 0.3 of the clip: 0.72 s or 0.51 s.
        float crossover = rifle ? 260f : 340f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // Low-passed, then falling off quickly - the crack, already far away.
            float crack = top.Low(n, crossover, 0.8f) * Env(t, 0.012f, rifle ? 0.16f : 0.12f) * 1.6f;

            // The body of the report, slower and deeper to match a long air path.
            float boom = body.Low(n, crossover * 1.8f, 0.6f) * Env(t, 0.06f, seconds * 0.30f)
                         * s.Grain(i, 90, 0.5f) * 0.9f;

            // A thump that just keeps coming over the horizon for a moment.
            float roll = chest.Band(n, 800f, 0.5f) * Env(t, 0.02f, 0.18f) * 0.18f;

            a[i] = crack + boom + roll;
        }
        return a;
    }

    /// <summary>A bolt locking into place: one bright metallic clack over a short low knock.</summary>
    private static float[] BoltLock(Synth s)
    {
        float[] a = s.Buffer(0.16f);
        var clack = new Svf();
        var knock = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float metal = clack.Band(n, 2400f * s.Vary(0.05f), 4f) * Env(t, 0.0002f, 0.02f) * 1.6f;
            float body = knock.Low(n, 500f, 0.8f) * Env(t, 0.0005f, 0.03f) * 0.5f;
            a[i] = metal + body;
        }
        return a;
    }

    /// <summary>
    /// Impact with whatever the rounds landed on: a band-limited body plus, for metal, a ringing
    /// component that dies away - the part the ear reads as "hit iron".
    /// </summary>
    private static float[] MaterialImpact(Synth s, float ring, float body, float snap, float grit)
    {
        // ring is both the extra clip length and the decay time of the metallic partials, and 0
        // turns the partials off. BulletMetal's 0.14 gives 0.39 s, 12480 samples.
        float[] a = s.Buffer(0.15f + ring + 0.10f);
        var crack = new Svf();
        var thud = new Svf();
        var debris = new Svf();
        float shape = s.Vary(0.10f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float report = crack.High(n, snap * shape, 0.7f) * Env(t, 0.0002f, 0.004f);
            float impact = thud.Low(n, body, 0.8f) * Env(t, 0.0008f, 0.025f) * 0.9f;

            // Skittering afterwards - fragments, dirt, little chips.
            float scatter = debris.High(n, 3800f, 0.7f) * Env(t, 0.004f, 0.06f) * s.Grain(i, 40, 0.9f) * grit;

            // Metal keeps talking after it's hit, at its own pitch, and dies inside half a second.
            float song = 0f;
            if (ring > 0f)
            {
                float decay = MathF.Exp(-t / ring);
                // Three fixed inharmonic partials, all scaled by the same take factor so their
                // ratios hold.
                song = (MathF.Sin(Tau * 1250f * shape * t) + 0.7f * MathF.Sin(Tau * 2890f * shape * t)
                     + 0.4f * MathF.Sin(Tau * 4730f * shape * t)) * decay * 0.3f;
            }

            a[i] = report + impact + scatter + song;
        }
        return a;
    }

    /// <summary>
    /// A round deflecting rather than sticking - a high, narrow band that falls as the energy
    /// drains out of it.
    /// </summary>
    private static float[] Ricochet(Synth s)
    {
        float[] a = s.Buffer(0.45f);
        var crack = new Svf();
        var sing = new Svf();
        float top = 2600f + s.Unit() * 1800f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float snap = crack.High(n, 3000f, 0.7f) * Env(t, 0.0002f, 0.003f) * 1.4f;
            // The whine falls exponentially from a top of 2600-4400 Hz with a 0.35 s time
            // constant, through a Q 24 band.
            float f = top * MathF.Exp(-t / 0.35f);
            float whine = sing.Band(n, f, 24f) * Env(t, 0.006f, 0.16f) * 3.0f;

            a[i] = snap + whine;
        }
        return a;
    }

    /// <summary>
    /// A round passing close overhead: a sharp crack and a quickly falling whine, both well
    /// inside a third of a second.
    /// </summary>
    private static float[] BulletWhiz(Synth s)
    {
        float[] a = s.Buffer(0.30f);
        var snap = new Svf();
        var sing = new Svf();
        float top = 4200f + s.Unit() * 1200f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float crack = snap.High(n, 4500f, 0.7f) * Env(t, 0.0001f, 0.004f) * 1.5f;
            // The top is 4200-5400 Hz and falls with a 90 ms time constant, so by 90 ms it is at
            // about 37% of the top.
            float f = top * MathF.Exp(-t / 0.090f);
            float whine = sing.Band(n, f, 14f) * Env(t, 0.010f, 0.10f) * 2.6f;
            a[i] = crack + whine;
        }
        return a;
    }

    /// <summary>
    /// A cartridge case hitting the floor: one hard strike, plus a couple of progressively weaker
    /// re-bounds. <paramref name="hard"/> suits metal or wood, <paramref name="hard"/>=false the
    /// deeper thud of a fall into dirt or snow, which shares one implementation rather than two
    /// unrelated synthesis paths for the same event.
    /// </summary>
    private static float[] Brass(Synth s, bool hard)
    {
        float[] a = s.Buffer(hard ? 0.5f : 0.15f);
        var ping = new Svf();
        float toneTop = 4800f * s.Vary(0.12f);
        // hitAt and gain are indexed together, so they must keep the same length. Hard cases
        // strike at 0, 85 and 145 ms with falling gains. Soft ones strike once.
        float[] hitAt = hard ? new[] { 0f, 0.085f, 0.145f } : new[] { 0f };
        float[] gain = hard ? new[] { 1f, 0.55f, 0.30f } : new[] { 0.6f };

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float body = 0f;
            for (int k = 0; k < hitAt.Length; k++)
            {
                float dt = t - hitAt[k];
                if (dt < 0f) { continue; }
                float strike = (MathF.Sin(Tau * toneTop * dt) + 0.5f * MathF.Sin(Tau * toneTop * 1.52f * dt))
                               * MathF.Exp(-dt / (hard ? 0.05f : 0.008f));
                body += strike * gain[k];
            }

            // Hard strikes ring with a 50 ms decay plus a partial at 1.52x. Soft ones die in 8 ms.
            float hit = ping.Band(s.Noise(), hard ? 6500f : 900f, 1.5f) * Env(t, 0.0002f, 0.004f);
            a[i] = body * (hard ? 0.7f : 0.25f) + hit * 0.5f;
        }
        return a;
    }

    /// <summary>
    /// Drawing a bow: irregular creaks from the limbs while the draw lasts, under a rising
    /// scrape of the string and a low body.
    /// </summary>
    private static float[] BowDraw(Synth s)
    {
        float[] a = s.Buffer(0.62f);
        var limb = new Svf();
        var groan = new Svf();
        var scrape = new Svf();
        var low = new Svf();
        float pitch = s.Vary(0.08f);
        float nextCreak = 0.06f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // The limbs creak in irregular kicks until the draw is held.
            float kick = 0f;
            // nextCreak is re-armed 25-70 ms after each kick. Draws only happen on kicks, so their
            // count depends on the timing.
            if (t >= nextCreak && t < 0.54f)
            {
                kick = 0.5f + s.Unit() * 0.8f;
                nextCreak = t + (0.025f + s.Unit() * 0.045f);
            }
            float creak = limb.Band(kick, 280f * pitch, 10f) * 2.2f + groan.Band(kick, 580f * pitch, 8f) * 1.1f;
            // The creaks stop after 0.54 s and the swell reaches 0 at 0.58 s, shortly before the
            // 0.62 s clip ends.
            float swell = MathF.Sin(MathF.PI * Math.Clamp(t / 0.58f, 0f, 1f));

            // The string sliding over the hand, brightening as the draw goes on.
            float scrapeHz = Lerp(850f, 2100f, Math.Clamp(t / 0.55f, 0f, 1f)) * s.Vary(0.06f);
            float rub = scrape.Band(n, scrapeHz, 2.5f) * Env(t, 0.08f, 0.32f) * s.Grain(i, 35, 0.6f) * 0.65f;

            float weight = low.Low(n, 340f, 1f) * Env(t, 0.05f, 0.3f) * 0.3f;

            a[i] = creak * swell + rub + weight;
        }
        return a;
    }

    /// <summary>
    /// Loosing an arrow: a falling thump as the limbs spring back, the string ringing out in three
    /// partials, and a short hiss of the arrow leaving.
    /// </summary>
    private static float[] BowRelease(Synth s)
    {
        float[] a = s.Buffer(0.3f);
        var thud = new Svf();
        var hiss = new Svf();
        float ring = 240f * s.Vary(0.05f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float drop = 85f + 55f * MathF.Exp(-t / 0.018f);
            float thump = MathF.Sin(Tau * drop * t) * Env(t, 0.0008f, 0.045f) * 1.2f;
            float body = thud.Low(n, 300f, 0.8f) * Env(t, 0.0008f, 0.035f) * 0.8f;

            float twang = (MathF.Sin(Tau * ring * t) + 0.45f * MathF.Sin(Tau * ring * 2f * t)
                           + 0.2f * MathF.Sin(Tau * ring * 3f * t))
                          * MathF.Exp(-t / 0.075f) * Env(t, 0.0005f, 10f) * 0.95f;

            float whoosh = hiss.Band(n, 1750f * s.Vary(0.1f), 1.2f) * Env(t, 0.002f, 0.03f) * 0.6f;

            a[i] = thump + body + twang + whoosh;
        }
        return a;
    }

    /// <summary>
    /// Nocking an arrow: a tiny click of the nock, a short seat, then a faint ring of the string.
    /// </summary>
    private static float[] BowNock(Synth s)
    {
        float[] a = s.Buffer(0.1f);
        var click = new Svf();
        var seat = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float snap = click.High(n, 3200f * s.Vary(0.08f), 0.8f) * Env(t, 0.0003f, 0.0035f) * 1.2f;
            float body = seat.Band(n, 1150f * s.Vary(0.06f), 3f) * Env(t, 0.0005f, 0.012f) * 0.8f;

            float dt = t - 0.008f;
            float ring = 0f;
            if (dt >= 0f)
            {
                float hz = 420f * s.Vary(0.05f);
                ring = (MathF.Sin(Tau * hz * dt) + 0.3f * MathF.Sin(Tau * hz * 2f * dt)) * MathF.Exp(-dt / 0.016f) * 0.7f;
            }

            a[i] = snap + body + ring;
        }
        return a;
    }

    /// <summary>
    /// A crossbow letting go: the trigger's snap, the mechanism ringing, a heavy falling thump
    /// of the prod, the string's buzz and the bolt clearing the nock.
    /// </summary>
    private static float[] CrossbowRelease(Synth s)
    {
        float[] a = s.Buffer(0.35f);
        var snap = new Svf();
        var mechanism = new Svf();
        var between = new Svf();
        var clear = new Svf();
        var stock = new Svf();
        float buzz = 195f * s.Vary(0.05f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float click = snap.High(n, 3600f * s.Vary(0.06f), 0.8f) * Env(t, 0.0002f, 0.004f) * 1.3f;

            // The trigger mechanism ringing down to silence.
            float din = mechanism.Band(n, 2400f, 6f) * MathF.Exp(-t / 0.018f) * 0.6f;

            // The prod springing forward: a heavy, falling thump.
            float spring = 90f + 100f * MathF.Exp(-t / 0.015f);
            // The prod's pitch falls from 190 Hz toward 90 Hz with a 15 ms time constant.
            float dead = MathF.Sin(Tau * spring * t) * Env(t, 0.0005f, 0.055f) * 1.3f;

            // The string's buzz in three inharmonic partials.
            float strings = (MathF.Sin(Tau * buzz * t) + 0.55f * MathF.Sin(Tau * buzz * 2.25f * t)
                             + 0.25f * MathF.Sin(Tau * buzz * 3.7f * t))
                            * MathF.Exp(-t / 0.055f) * Env(t, 0.0004f, 10f) * 1f;

            // Nock release: the string clearing the bolt.
            float dt = t - 0.006f;
            float nock = 0f;
            if (dt >= 0f)
            {
                // The nock starts 6 ms after the trigger.
                nock = between.Band(n, 1500f * s.Vary(0.08f), 2.2f) * Env(dt, 0.0003f, 0.015f) * 1.4f
                       + clear.High(n, 2800f, 0.7f) * Env(dt, 0.0002f, 0.006f) * 0.9f;
            }

            float body = stock.Low(n, 450f, 0.9f) * Env(t, 0.0008f, 0.04f) * 0.8f;

            // Tanh at 1.3x gain bounds the combined transient, and Normalise sets the level.
            a[i] = MathF.Tanh((click + din + dead + strings + nock + body) * 1.3f);
        }
        return a;
    }

    /// <summary>
    /// Spanning a crossbow: the winding resistance building across the wind, the ratchet ticking
    /// over tooth by tooth, then the string locking into the catch.
    /// </summary>
    private static float[] CrossbowSpan(Synth s)
    {
        float[] a = s.Buffer(1.1f);
        var resistance = new Svf();
        var creak = new Svf();
        var ratchet = new Svf();
        var lockClack = new Svf();
        var lockSnap = new Svf();
        var lockThud = new Svf();

        // Tooth times in seconds. Each entry adds one tick that sounds from that point on.
        float[] toothOffsets = { 0.2f, 0.33f, 0.46f, 0.58f, 0.7f };
        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // Winding load builds across the whole wind.
            float load = Env(t, 0.15f, 0.55f) * (t < 0.8f ? 1f : 0f);
            // The winding load stops dead at 0.8 s, just before the lock at 0.84 s.
            float windF = Lerp(320f, 580f, Math.Clamp(t / 0.8f, 0f, 1f)) * s.Vary(0.08f);
            float wind = resistance.Band(n, windF, 4f) * load * s.Grain(i, 40, 0.7f) * 0.85f;

            float hum = creak.Low(n, 260f, 1f) * load * 0.35f;

            // Each tooth of the ratchet ticking over, a little higher each time.
            float ticks = 0f;
            for (int k = 0; k < toothOffsets.Length; k++)
            {
                float d = t - toothOffsets[k];
                if (d >= 0f)
                {
                    // Each tooth is 160 Hz above the last. All teeth share one filter, which is
                    // stepped once per started tooth in each sample.
                    ticks += ratchet.Band(n, 2700f + k * 160f, 4.5f) * Env(d, 0.0003f, 0.008f) * 0.75f;
                }
            }

            // The string dropping into the catch.
            float dl = t - 0.84f;
            float lockSound = 0f;
            if (dl >= 0f)
            {
                float snap = lockSnap.High(n, 3400f * s.Vary(0.05f), 0.7f) * Env(dl, 0.0002f, 0.006f) * 1.5f;
                float clack = lockClack.Band(n, 1850f * s.Vary(0.06f), 3.5f) * Env(dl, 0.0004f, 0.022f) * 1.6f;
                float thud = lockThud.Low(n, 520f, 0.8f) * Env(dl, 0.0006f, 0.035f) * 0.9f;
                float ring = MathF.Sin(Tau * 2200f * dl) * MathF.Exp(-dl / 0.025f) * 0.4f;
                lockSound = snap + clack + thud + ring;
            }

            a[i] = wind + hum + ticks + lockSound;
        }
        return a;
    }

    /// <summary>An arrow striking: a falling thump, a woody body and a brief quiver of the shaft.</summary>
    private static float[] ArrowHit(Synth s)
    {
        float[] a = s.Buffer(0.12f);
        var body = new Svf();
        var crack = new Svf();
        float shaft = 270f * s.Vary(0.06f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float drop = 75f + 85f * MathF.Exp(-t / 0.016f);
            float thump = MathF.Sin(Tau * drop * t) * Env(t, 0.0006f, 0.032f) * 1.1f;
            float wood = body.Band(n, 510f * s.Vary(0.08f), 2.5f) * Env(t, 0.0004f, 0.022f) * 1.4f;
            float hit = crack.Low(n, 1350f * s.Vary(0.08f), 0.8f) * Env(t, 0.0003f, 0.008f) * 0.8f;
            float quiver = MathF.Sin(Tau * shaft * t) * MathF.Exp(-t / 0.028f) * 0.5f;
            a[i] = thump + wood + hit + quiver;
        }
        return a;
    }

    /// <summary>
    /// An explosion: a crack, a deep falling boom and a long rumble, with scattered debris
    /// landing afterwards.
    /// </summary>
    private static float[] Explosion(Synth s)
    {
        float[] a = s.Buffer(2.8f);
        var crackFilter = new Svf();
        var blast = new Svf();
        var rumble = new Svf();
        var debris = new Svf();
        var tail = new Svf();
        float shape = s.Vary(0.1f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float crack = crackFilter.High(n, 1500f, 0.7f) * Env(t, 0.0003f, 0.012f) * 1.4f;
            float tone = (28f + 70f * MathF.Exp(-t / 0.06f)) * shape;
            float boom = MathF.Sin(Tau * tone * t) * Env(t, 0.002f, 0.35f) * 1.6f;
            float body = blast.Low(n, 600f, 0.7f) * Env(t, 0.002f, 0.18f) * 1.5f;
            float roll = rumble.Low(n, 140f, 0.9f) * Env(t, 0.03f, 0.9f) * 1.3f;

            // Sparse debris pattering down after the first quarter second.
            float grit = s.Unit() < Env(t - 0.25f, 0.2f, 0.5f) * 0.004f * (t > 0.25f ? 1f : 0f) ? s.Noise() * 3f : 0f;
            float patter = debris.Band(grit, 1400f, 1.5f) * 0.6f;

            float settle = t > 0.55f ? tail.Low(n, 400f, 0.8f) * Env(t - 0.55f, 0.02f, 0.4f) * 0.4f : 0f;

            a[i] = MathF.Tanh((crack + boom + body + roll + patter + settle) * 1.3f);
        }
        return a;
    }

    /// <summary>
    /// Something big and metal going down: a falling thump, a crunch, a ringing panel and a few
    /// late rattles.
    /// </summary>
    private static float[] MetalCrash(Synth s)
    {
        float[] a = s.Buffer(1f);
        var thud = new Svf();
        var crunch = new Svf();
        var panel = new Svf();
        var rattle = new Svf();
        float ring = 420f * s.Vary(0.15f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float drop = 48f + 60f * MathF.Exp(-t / 0.03f);
            float body = MathF.Sin(Tau * drop * t) * Env(t, 0.001f, 0.12f) * 1.2f;
            float grind = crunch.Band(n, 1800f, 0.8f) * Env(t, 0.002f, 0.09f) * s.Grain(i, 90, 0.95f) * 1.2f;
            // The panel is struck only by the first few milliseconds of noise (0.5 ms attack, 10
            // ms decay, 8x gain). It then rings at its own pitch on Q 14 with a 0.25 s decay.
            float bell = panel.Band(n * Env(t, 0.0005f, 0.01f) * 8f, ring, 14f) * MathF.Exp(-t / 0.25f) * 0.7f;
            float low = thud.Low(n, 500f, 0.8f) * Env(t, 0.002f, 0.06f) * 0.8f;

            // At most 0.3% of samples after 0.12 s carry a rattle spike, about 96 a second. The &&
            // short-circuits before 0.12 s, so the Unit draw is skipped and the stream advances
            // less early on.
            float bits = t > 0.12f && s.Unit() < Env(t - 0.12f, 0.05f, 0.25f) * 0.003f ? s.Noise() * 3f : 0f;
            float clatter = rattle.Band(bits, 2600f, 4f) * 0.5f;

            a[i] = MathF.Tanh((body + grind + bell + low + clatter) * 1.2f);
        }
        return a;
    }

    /// <summary>
    /// A trunk giving way: creaks that come faster and faster as it leans, with a few early
    /// splinters.
    /// </summary>
    private static float[] TreeCreak(Synth s)
    {
        float[] a = s.Buffer(1.8f);
        var fibre = new Svf();
        var groan = new Svf();
        var splinter = new Svf();
        float pitch = s.Vary(0.12f);
        float nextCreak = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);

            float kick = 0f;
            // Each creak is a single-sample kick of 0.5-1.5 into two narrow bands. The high-Q
            // filters turn that impulse into the tone.
            if (t >= nextCreak)
            {
                kick = 0.5f + s.Unit();
                // The creak rate rises linearly from 14 to 69 per second across the clip. Each gap
                // is 1/rate times 0.6-1.4, so the first gaps are about 43-100 ms.
                float rate = 14f + 55f * (t / 1.8f);
                nextCreak = t + 1f / rate * (0.6f + s.Unit() * 0.8f);
            }

            float creak = (fibre.Band(kick, 230f * pitch, 14f) + groan.Band(kick, 610f * pitch, 10f) * 0.6f) * 3f;
            // Fades in over 0.2 s and out over the last 0.35 s, reaching 0 at 1.8 s. The 1.8 here
            // must match the buffer length above.
            float shape = MathF.Min(t / 0.2f, 1f) * MathF.Min((1.8f - t) / 0.35f, 1f);

            float crack = s.Unit() < MathF.Exp(-t / 0.12f) * 0.02f ? s.Noise() * 3f : 0f;
            float snap = splinter.Band(crack, 2800f, 2f);

            a[i] = creak * shape + snap;
        }
        return a;
    }

    /// <summary>A tree hitting the ground: a deep thud, a falling boom and the crown's crackle.</summary>
    private static float[] TreeCrash(Synth s)
    {
        float[] a = s.Buffer(2.4f);
        var weight = new Svf();
        var body = new Svf();
        var branches = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float thud = weight.Low(n, 180f, 0.8f) * Env(t, 0.005f, 0.5f) * 1.4f;
            float drop = 30f + 18f * MathF.Exp(-t / 0.15f);
            float boom = MathF.Sin(Tau * drop * t) * Env(t, 0.002f, 0.25f) * 0.9f;
            float mid = body.Band(n, 700f, 1f) * Env(t, 0.005f, 0.22f) * 0.5f;

            float crack = s.Unit() < Env(t, 0.01f, 0.3f) * 0.03f ? s.Noise() * 3f : 0f;
            float snapping = branches.Band(crack, 2400f, 2f) * 0.7f;

            a[i] = thud + boom + mid + snapping;
        }
        return a;
    }

    /// <summary>Setting a piece down: a low wooden knock with a thump and a puff of dust under it.</summary>
    private static float[] Place(Synth s)
    {
        // Wood fixes this clip's length at 0.36 s and draws from s first. The thump and the dust
        // are then added on top of its samples in place.
        float[] a = Wood(s, 210f, 0.36f, 0.2f, 1.4f);
        var dust = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float drop = 70f + 25f * MathF.Exp(-t / 0.05f);
            float thump = MathF.Sin(Tau * drop * t) * Env(t, 0.001f, 0.08f) * 0.9f;
            float puff = dust.Low(s.Noise(), 1500f, 0.7f) * Env(t, 0.001f, 0.03f) * 0.3f;
            a[i] += thump + puff;
        }
        return a;
    }

    /// <summary>A built piece falling apart: a low rumble with five wooden knocks scattered over it.</summary>
    private static float[] PieceBreak(Synth s)
    {
        float[] a = s.Buffer(1f);
        var rumble = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            a[i] = rumble.Low(s.Noise(), 300f, 0.8f) * Env(t, 0.003f, 0.25f);
        }

        for (int k = 0; k < 5; k++)
        {
            // Each piece is a raw, unnormalised Wood clip of 0.3 s (9600 samples), pitched at
            // 250-600 Hz and drawn from the shared stream. Starts fall within the first 0.4 s
            // (12800 samples), so the latest piece ends by sample 22400, inside the 32000-sample
            // buffer.
            float[] piece = Wood(s, 250f + s.Unit() * 350f, 0.3f, 1f, 0.8f);
            int start = (int)(s.Unit() * 0.4f * SampleRate);
            float gain = 0.5f + s.Unit() * 0.5f;
            for (int j = 0; j < piece.Length && start + j < a.Length; j++)
            {
                a[start + j] += piece[j] * gain;
            }
        }
        return a;
    }

    /// <summary>
    /// Stone breaking up: a dull falling body, a grinding band and bright grit, with a handful of
    /// short flakes breaking off at random points.
    /// </summary>
    private static float[] StoneCrumble(Synth s)
    {
        float[] a = s.Buffer(0.85f);
        var body = new Svf();
        var jaw = new Svf();
        var grit = new Svf();
        float mass = s.Vary(0.12f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // The body: a dull low tone bending down, with a grinding band riding brighter than it.
            float drop = 35f + 40f * MathF.Exp(-t / 0.12f);
            float tone = MathF.Sin(Tau * drop * t) * Env(t, 0.003f, 0.28f) * 1.1f;
            float rumble = body.Low(n, 160f * mass, 0.9f) * Env(t, 0.005f, 0.45f) * 0.9f;
            float crown = jaw.Band(n, 750f * mass, 2.5f) * Env(t, 0.01f, 0.22f) * s.Grain(i, 45, 0.7f) * 0.7f;
            float brightLand = grit.High(n, 2200f * mass, 1.2f) * Env(t, 0.008f, 0.18f) * s.Grain(i, 80, 0.8f) * 0.45f;
            a[i] = tone + rumble + crown + brightLand;
        }

        // The rock's own flake-off: several short bursts at different points, each riding its own
        // sub-window rather than one continuous roll.
        for (int k = 0; k < 6; k++)
        {
            // Flakes start between 0.06 and 0.51 s. Each lasts four of its own decay times, 60-160
            // ms, by which point its envelope is down to about exp(-4) ≈ 0.02. Even the latest
            // flake ends before the 0.85 s buffer does.
            int at = (int)((0.06f + s.Unit() * 0.45f) * SampleRate);
            float pitch = (1400f + s.Unit() * 1800f) * mass;
            float flakeLength = 0.015f + s.Unit() * 0.025f;
            float loudness = 0.3f + s.Unit() * 0.45f;
            // A new filter per flake, so no flake inherits ringing from the one before.
            var flake = new Svf();
            for (int j = 0; at + j < a.Length && j < (int)(flakeLength * 4f * SampleRate); j++)
            {
                // s.T(j) is time since this flake began, not since the clip began.
                float v = Env(s.T(j), 0.001f, flakeLength);
                a[at + j] += flake.Band(s.Noise(), pitch, 4f) * v * loudness;
            }
        }
        return a;
    }

    /// <summary>
    /// Biting into food - a sharp click where the teeth meet resistance, a wet tear as it gives
    /// way and a low chewing beat underneath, then a second, softer bite.
    /// </summary>
    private static float[] Eat(Synth s)
    {
        float[] a = s.Buffer(0.48f);
        var click = new Svf();
        var tear = new Svf();
        var chew = new Svf();
        float bite = s.Vary(0.08f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            // First bite: a click, a grainy tear and a low chew, all starting at 0.
            float snap = click.Band(n, 2400f * bite, 2f) * Env(t, 0.002f, 0.035f) * 0.9f + tear.Band(n, 950f * bite, 3f) * Env(t, 0.008f, 0.09f) * s.Grain(i, 60, 0.75f) * 0.8f + chew.Low(n, 380f, 1.2f) * Env(t, 0.005f, 0.08f) * 0.5f;
            float localT = t - 0.2f;
            // The second bite starts at 0.2 s and reuses the tear and chew filters, so from then
            // on each is stepped twice per sample.
            float second = localT <= 0 ? 0 : tear.Band(n, 700f * bite, 2.5f) * Env(localT, 0.012f, 0.1f) * s.Grain(i, 70, 0.65f) * 0.65f + chew.Low(n, 320f, 1f) * Env(localT, 0.01f, 0.09f) * 0.45f;
            a[i] = snap + second;
        }
        return a;
    }

    /// <summary>
    /// Drinking: a slurp at the lip, a gulp with a falling tone, then a wobbling bubble.
    /// </summary>
    private static float[] Drink(Synth s)
    {
        float[] a = s.Buffer(0.42f);
        var gulpBand = new Svf();
        var slurpBand = new Svf();
        var bubbleBand = new Svf();
        float rush = s.Vary(0.06f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float slurp = slurpBand.Band(n, 1100f * rush, 2.5f) * Env(t, 0.01f, 0.08f) * 0.45f;

            // The gulp starts at 80 ms with its tone falling from 185 toward 95 Hz. The bubble
            // starts at 0.18 s and wobbles ±140 Hz around 520 Hz at 22 Hz.
            float gt = t - 0.08f;
            float gulp = 0f;
            if (gt > 0f)
            {
                float drop = 95f + 90f * MathF.Exp(-gt / 0.06f);
                float tone = MathF.Sin(Tau * drop * gt) * Env(gt, 0.006f, 0.11f) * 0.85f;
                float body = gulpBand.Band(n, 340f * rush, 3.5f) * Env(gt, 0.008f, 0.12f) * 0.5f;
                gulp = tone + body;
            }

            float bt = t - 0.18f;
            float bubble = 0f;
            if (bt > 0f)
            {
                float hz = 520f + 140f * MathF.Sin(Tau * 22f * bt);
                bubble = bubbleBand.Band(n, hz * rush, 5f) * Env(bt, 0.005f, 0.07f) * 0.4f;
            }

            a[i] = slurp + gulp + bubble;
        }
        return a;
    }

    /// <summary>
    /// A generic pickup: two quick blips, the second a fifth above the first.
    /// </summary>
    private static float[] Pickup(Synth s)
    {
        float[] a = s.Buffer(0.2f);
        float tone = 820f * s.Vary(0.04f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float first = Blip(t, tone, 0f, 0.03f);
            // The second blip starts at 65 ms at 1.5x the first's pitch, 820 → 1230 Hz before the
            // take factor.
            float second = Blip(t, tone * 1.5f, 0.065f, 0.045f);
            a[i] = first + second;
        }
        return a;
    }

    /// <summary>
    /// A dry wooden pickup: a short knock with a splintery tick and a soft body.
    /// </summary>
    private static float[] PickupWood(Synth s)
    {
        float[] a = s.Buffer(0.14f);
        var body = new Svf();
        var splinter = new Svf();
        float tone = 320f * s.Vary(0.08f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float knock = MathF.Sin(Tau * tone * t) * MathF.Exp(-t / 0.025f) * 0.8f;
            float tick = splinter.Band(n, 2200f * s.Vary(0.1f), 3f) * Env(t, 0.001f, 0.015f) * 0.5f;
            float thud = body.Low(n, 420f, 1.2f) * Env(t, 0.002f, 0.035f) * 0.6f;
            a[i] = knock + tick + thud;
        }
        return a;
    }

    /// <summary>
    /// A hard stone pickup: a short high clink, a sharp tap and a little grit.
    /// </summary>
    private static float[] PickupStone(Synth s)
    {
        float[] a = s.Buffer(0.14f);
        var tap = new Svf();
        var grit = new Svf();
        float tone = 1750f * s.Vary(0.1f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float clink = MathF.Sin(Tau * tone * t) * MathF.Exp(-t / 0.02f) * 0.7f;
            float hit = tap.Band(n, 2800f * s.Vary(0.12f), 4f) * Env(t, 0.001f, 0.018f) * 0.6f;
            float scrape = grit.High(n, 1200f, 1.5f) * Env(t, 0.002f, 0.04f) * s.Grain(i, 40, 0.6f) * 0.5f;
            a[i] = clink + hit + scrape;
        }
        return a;
    }

    /// <summary>
    /// A metal pickup: a ringing tone with an inharmonic overtone and a bright contact tick.
    /// </summary>
    private static float[] PickupMetal(Synth s)
    {
        float[] a = s.Buffer(0.18f);
        var contact = new Svf();
        float tone = 1450f * s.Vary(0.06f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float ring = MathF.Sin(Tau * tone * t) * MathF.Exp(-t / 0.055f);
            float overtone = MathF.Sin(Tau * tone * 2.72f * t) * 0.45f * MathF.Exp(-t / 0.035f);
            float tick = contact.High(n, 3800f, 2f) * Env(t, 0.001f, 0.012f) * 0.5f;
            a[i] = ring + overtone + tick;
        }
        return a;
    }

    /// <summary>
    /// A soft fabric pickup - a brief rustle with no ring, since folding cloth doesn't ring.
    /// </summary>
    private static float[] PickupFabric(Synth s)
    {
        float[] a = s.Buffer(0.16f);
        var body = new Svf();
        var rustle = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float fold = body.Band(n, 1400f * s.Vary(0.1f), 1.8f) * Env(t, 0.012f, 0.06f) * 0.7f;
            float brush = rustle.High(n, 2800f * s.Vary(0.15f), 1.2f) * Env(t, 0.018f, 0.08f) * s.Grain(i, 55, 0.65f) * 0.5f;
            a[i] = fold + brush;
        }
        return a;
    }

    /// <summary>
    /// An organic pickup - a soft, damp tick with a short leafy rustle behind it.
    /// </summary>
    private static float[] PickupOrganic(Synth s)
    {
        float[] a = s.Buffer(0.14f);
        var tick = new Svf();
        var rustle = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float body = tick.Band(n, 920f * s.Vary(0.1f), 3f) * Env(t, 0.002f, 0.025f) * 0.8f;
            float leaves = rustle.Band(n, 1800f * s.Vary(0.15f), 1.5f) * Env(t, 0.008f, 0.05f) * s.Grain(i, 35, 0.7f) * 0.5f;
            a[i] = body + leaves;
        }
        return a;
    }

    /// <summary>
    /// A craft finishing: two bell-like notes arriving one after the other, each built from four
    /// partials that die at different rates.
    /// </summary>
    private static float[] CraftDone(Synth s)
    {
        float[] a = s.Buffer(1f);
        float[] ratios = { 1f, 2f, 2.76f, 5.4f };
        float[] gains = { 1f, 0.5f, 0.35f, 0.15f };
        float[] decays = { 0.5f, 0.3f, 0.2f, 0.08f };

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float sum = 0f;
            // Notes at 587 Hz from 0 and 880 Hz from 0.13 s. With the 5.4 ratio, the top partial
            // of the second note lands near 4750 Hz.
            foreach (var (hz, at) in new[] { (587f, 0f), (880f, 0.13f) })
            {
                float dt = t - at;
                if (dt < 0f) { continue; }
                for (int k = 0; k < ratios.Length; k++)
                {
                    sum += MathF.Sin(Tau * hz * ratios[k] * dt) * gains[k] * Env(dt, 0.002f, decays[k]);
                }
            }
            a[i] = sum;
        }
        return a;
    }

    /// <summary>
    /// Work at the bench: two hammer knocks, then a rasp of tooling.
    /// </summary>
    private static float[] CraftWorkbench(Synth s)
    {
        float[] a = s.Buffer(0.75f);
        var rasp = new Svf();
        var knockBand = new Svf();
        float tone = 240f * s.Vary(0.06f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float sum = 0f;

            // Knocks at 0 and 0.16 s share knockBand, so during the second knock it is stepped
            // twice per sample. The rasp starts at 0.28 s.
            foreach (float at in new[] { 0f, 0.16f })
            {
                float dt = t - at;
                if (dt >= 0f)
                {
                    float knock = MathF.Sin(Tau * tone * dt) * MathF.Exp(-dt / 0.035f);
                    float thud = knockBand.Band(n, 650f, 2.5f) * Env(dt, 0.001f, 0.02f) * 0.7f;
                    sum += knock + thud;
                }
            }

            float rt = t - 0.28f;
            if (rt >= 0f)
            {
                sum += rasp.Band(n, 1200f * s.Vary(0.1f), 2.2f) * Env(rt, 0.02f, 0.28f) * s.Grain(i, 45, 0.75f) * 0.55f;
            }

            a[i] = sum;
        }
        return a;
    }

    /// <summary>
    /// Work at the forge: a ringing anvil strike, then the hiss and roar of the fire behind it.
    /// </summary>
    private static float[] CraftForge(Synth s)
    {
        float[] a = s.Buffer(0.85f);
        var hot = new Svf();
        var air = new Svf();
        float anvil = 1180f * s.Vary(0.05f);
        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float tone1 = MathF.Sin(Tau * anvil * t) * MathF.Exp(-t / 0.08f);
            float tone2 = MathF.Sin(Tau * anvil * 2.38f * t) * 0.5f * MathF.Exp(-t / 0.05f);
            float strike = (tone1 + tone2) * Env(t, 0.001f, 0.18f);
            // The fire starts 0.20 s after the strike, and its filters are only stepped from then
            // on.
            float dn = t - 0.20f;
            float fire = 0f;
            if (dn >= 0f)
            {
                float hiss = hot.High(n, 3200f * s.Vary(0.08f), 1.2f) * Env(dn, 0.015f, 0.35f) * 0.65f;
                float roar = air.Band(n, 980f, 3f) * Env(dn, 0.025f, 0.25f) * s.Grain(i, 60, 0.8f) * 0.4f;
                fire = hiss + roar;
            }
            a[i] = strike + fire;
        }
        return a;
    }

    /// <summary>
    /// A campfire catching: a soft whoosh, crackle on top and a spitting band.
    /// </summary>
    private static float[] CraftCampfire(Synth s)
    {
        float[] a = s.Buffer(0.8f);
        var whoosh = new Svf();
        var crackle = new Svf();
        var spitBand = new Svf();
        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float burst = whoosh.Band(n, 1600f * s.Vary(0.10f), 1.5f) * Env(t, 0.030f, 0.45f) * 0.55f;
            float flame = crackle.High(n, 3400f, 1.8f) * Env(t, 0.020f, 0.38f) * s.Grain(i, 40, 0.7f) * 0.45f;
            float spit = spitBand.Band(n, 2400f, 4f) * s.Grain(i, 90, 0.9f) * Env(t, 0.010f, 0.40f) * 0.35f;
            a[i] = burst + flame + spit;
        }
        return a;
    }

    /// <summary>
    /// Pushing through foliage - a grainy rustle, a brittle snap of leaves on top and a light
    /// airy settle.
    /// </summary>
    private static float[] FoliageBrush(Synth s)
    {
        float[] a = s.Buffer(0.32f);
        var leaf1 = new Svf();
        var leaf2 = new Svf();
        var shake = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float rustle = leaf1.Band(n, 1950f * s.Vary(0.12f), 1.6f) * Env(t, 0.02f, 0.14f) * s.Grain(i, 50, 0.75f) * 0.65f;
            float snap = leaf2.Band(n, 3100f * s.Vary(0.15f), 3f) * Env(t, 0.01f, 0.08f) * s.Grain(i, 80, 0.85f) * 0.35f;
            float settle = shake.High(n, 1200f, 1f) * Env(t, 0.015f, 0.16f) * 0.4f;
            a[i] = rustle + snap + settle;
        }
        return a;
    }

    private static float[] UiClick(Synth s)
    {
        float[] a = s.Buffer(0.05f);
        var hiss = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Pitched far above anything a body makes, with a fast initial attack so the tap lands
            // at once rather than ramping into view.
            float tone = MathF.Sin(Tau * 1900f * t) * Env(t, 0.0005f, 0.008f) * 0.6f;
            // The clip is 1600 samples, so Normalise's 160-sample fade covers its last tenth.
            float tick = hiss.High(s.Noise(), 4000f, 0.7f) * Env(t, 0.0003f, 0.003f) * 0.4f;
            a[i] = tone + tick;
        }
        return a;
    }

    /// <summary>
    /// A rough vocal sound with no actual speech: a wavering sawtooth with an irregular edge on
    /// each cycle, breath noise on top, and two formant bands gliding between vowel regions.
    /// </summary>
    private static float[] Voice(Synth s, float seconds, float fromHz, float toHz,
        float f1From, float f1To, float f2From, float f2To, float breath)
    {
        float[] a = s.Buffer(seconds);
        var f1b = new Svf();
        var f2b = new Svf();
        var breathBand = new Svf();

        float pitch = s.Vary(0.12f);
        float phase = 0f;
        float rasp = 1f;
        float wobble = s.Unit() * Tau;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            // The rate glides from fromHz to toHz and back, peaking mid-clip. ZombieGroan, for
            // example, runs 68 → 88 → 68 Hz times the take's pitch factor, with a 4% vibrato at
            // 0.7 Hz.
            float rate = Lerp(fromHz, toHz, MathF.Sin(MathF.PI * u)) * pitch
                         * (1f + 0.04f * MathF.Sin(Tau * 0.7f * t + wobble));

            // Each new cycle gets its own level, which gives the voice its rasp.
            float previous = phase;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
                // Redrawn only on a wrap, so once per cycle, in [0.35, 1.25).
                // The number of draws this loop takes therefore depends on the pitch.
                rasp = 0.35f + s.Unit() * 0.9f;
            }
            float n = (2f * previous - 1f) * rasp + s.Noise() * breath;

            float voice = f1b.Band(n, Lerp(f1From, f1To, u), 6f) +
                          f2b.Band(n, Lerp(f2From, f2To, u), 7f) * 0.6f +
                          breathBand.Band(s.Noise(), 1300f, 1f) * breath * 0.3f;

            // Ramps up over the first 20% of the clip and down over the last 30%, reaching 0 at
            // the very end. The ramps do not overlap, so the half of the clip from 20% to 70%
            // holds at 1.
            float louden = MathF.Min(t / (seconds * 0.2f), 1f) * MathF.Min((seconds - t) / (seconds * 0.3f), 1f);
            a[i] = MathF.Tanh(voice * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A wolf howl: a long, smooth glide that rises, holds and falls away, with two formant bands
    /// over a pitch line that holds for most of its length.
    /// </summary>
    private static float[] WolfHowl(Synth s)
    {
        float seconds = 2.1f;
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();
        var breathBand = new Svf();

        float pitch = s.Vary(0.06f);
        float phase = 0f;
        float vibratoPhase = s.Unit() * Tau;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            // Rises from 0 to 1 over the first 35% along a quarter sine, holds at 1 until 70%,
            // then falls back to 0 along a quarter cosine. The pitch follows as 260 → 440 → 260
            // Hz, and both formants track the same curve.
            float pitchExcursion = u < 0.35f ? MathF.Sin(u / 0.35f * MathF.PI * 0.5f) : u < 0.7f ? 1f : MathF.Cos((u - 0.7f) / 0.3f * MathF.PI * 0.5f);

            float rate = Lerp(260f, 440f, pitchExcursion) * pitch * (1f + 0.025f * MathF.Sin(Tau * 5.2f * t + vibratoPhase));
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            // Three harmonics rather than a single pure tone, so the formant bands below have
            // something to pass.
            float howl = MathF.Sin(Tau * phase) + 0.35f * MathF.Sin(Tau * phase * 2f) + 0.15f * MathF.Sin(Tau * phase * 3f);

            float o1f = Lerp(450f, 620f, pitchExcursion);
            float o2f = Lerp(1020f, 1350f, pitchExcursion);
            float o1 = formant1.Band(howl, o1f, 5f);
            float o2 = formant2.Band(howl, o2f, 6f) * 0.5f;
            float hiss = breathBand.Band(s.Noise(), 1800f, 1.2f) * 0.08f;

            // Fades in over 0.35 s and out over the last 0.45 s of the 2.1 s clip.
            float louden = MathF.Min(t / 0.35f, 1f) * MathF.Min((seconds - t) / 0.45f, 1f);
            a[i] = MathF.Tanh((o1 + o2 + hiss) * 2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A wolf snarl: a short, harsher, more irregular relative of <see cref="WolfHowl"/> - a
    /// rough sawtooth with a fresh level each cycle and a fast flutter, plus noise.
    /// </summary>
    private static float[] WolfSnarl(Synth s)
    {
        float seconds = 0.65f;
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();
        var rumble = new Svf();

        float pitch = s.Vary(0.08f);
        float phase = 0f;
        float cycleLevel = 1f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float rate = Lerp(90f, 135f, u) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
                cycleLevel = 0.3f + s.Unit() * 0.8f;
            }

            // A fast flutter over the carrier rather than a sustained tone.
            float flutter = 1f + 0.5f * MathF.Sin(Tau * 32f * t);
            // The flutter swings the saw's level between 0.5 and 1.5 at 32 Hz, on top of a
            // per-cycle level of 0.3-1.1.
            float source = (2f * phase - 1f) * cycleLevel * flutter + s.Noise() * 0.45f;

            float formant1Hz = Lerp(680f, 850f, u);
            float formant2Hz = 1420f;
            float voice = formant1.Band(source, formant1Hz, 4.5f) + formant2.Band(source, formant2Hz, 5f) * 0.5f;
            float lowRumble = rumble.Low(s.Noise(), 320f, 1.5f) * 0.35f;

            float louden = MathF.Min(t / 0.05f, 1f) * MathF.Min((seconds - t) / 0.12f, 1f);
            a[i] = MathF.Tanh((voice + lowRumble) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A cow's moo: one long, low, slow-swelling note - rounder and warmer than
    /// <see cref="BovineBellow"/>'s harsher pulling-against-resistance voice, the two deliberately
    /// sharing a synthesis shape but a different set of constants, not the same constants shifted.
    /// </summary>
    private static float[] BovineMoo(Synth s)
    {
        // The length varies per take, 1.6-1.9 s, and the swell and fades are measured against it.
        float seconds = 1.6f + s.Unit() * 0.3f;
        float[] a = s.Buffer(seconds);
        var low1 = new Svf();
        var low2 = new Svf();
        var breathBand = new Svf();

        float pitch = s.Vary(0.07f);
        float phase = 0f;
        float vibratoPhase = s.Unit() * Tau;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float swell = MathF.Sin(MathF.PI * u);
            float rate = (95f + 30f * swell) * pitch * (1f + 0.02f * MathF.Sin(Tau * 4.2f * t + vibratoPhase));
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            // A sine, its octave and a small ramp for edge.
            float bovine = MathF.Sin(Tau * phase) + 0.4f * MathF.Sin(Tau * phase * 2f) + 0.2f * (2f * phase - 1f);
            float m1 = low1.Band(bovine, Lerp(400f, 480f, swell), 5.5f);
            float m2 = low2.Band(bovine, Lerp(780f, 920f, swell), 6f) * 0.5f;
            float breathy = breathBand.Low(bovine, 220f, 1.2f) * 0.4f;

            float louden = MathF.Min(t / 0.18f, 1f) * MathF.Min((seconds - t) / 0.35f, 1f);
            a[i] = MathF.Tanh((m1 + m2 + breathy) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A bawl: shorter and harsher than <see cref="BovineMoo"/> - heavier breath over a flatter,
    /// less melodic glide, the sound of the chest pushing against something rather than a calm
    /// contented call.
    /// </summary>
    private static float[] BovineBellow(Synth s)
    {
        float seconds = 0.95f;
        float[] a = s.Buffer(seconds);
        var o1c = new Svf();
        var o2c = new Svf();
        var o3c = new Svf();

        float pitch = s.Vary(0.08f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            // Falling rather than swelling - the push easing off as the effort drains.
            float rate = Lerp(145f, 100f, u) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            // 2*phase - 1 is a rising ramp, roughened by noise at 0.55.
            float tri = 2f * phase - 1f + s.Noise() * 0.55f;
            float g1 = o1c.Band(tri, Lerp(620f, 480f, u), 4f);
            float g2 = o2c.Band(tri, 1150f, 5f) * 0.45f;
            float breathy = o3c.Low(s.Noise(), 350f, 1.2f) * 0.4f;

            float louden = MathF.Min(t / 0.03f, 1f) * MathF.Min((seconds - t) / 0.18f, 1f);
            a[i] = MathF.Tanh((g1 + g2 + breathy) * 2.4f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A whinny: a moo with a clearly swinging pitch line and unvoiced transitions instead of
    /// one steady envelope - the up-down melodic call horses make that cattle don't.
    /// </summary>
    private static float[] HorseWhinny(Synth s)
    {
        float seconds = 1.35f;
        float[] a = s.Buffer(seconds);
        var e1c = new Svf();
        var e2c = new Svf();
        var breath = new Svf();

        float instability = s.Vary(0.06f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            // Sharper wobble than BovineMoo's steady bawl - this is a melodic call, not a held one.
            float wobble = MathF.Sin(Tau * 11.5f * t) * (u < 0.65f ? 60f : 25f);
            float pitchExcursion = u < 0.2f ? Lerp(420f, 740f, u / 0.2f)
                                  : u < 0.7f ? 740f
                                  : Lerp(740f, 320f, (u - 0.7f) / 0.3f);

            // The pitch line climbs 420 → 740 Hz over the first 20%, holds, then falls to 320 Hz
            // over the last 30%. The wobble is ±60 Hz at 11.5 Hz until 65% and ±25 Hz after. The
            // rate never goes below 120 Hz.
            float rate = MathF.Max(120f, (pitchExcursion + wobble) * instability);
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float neigh = MathF.Sin(Tau * phase) + 0.3f * MathF.Sin(Tau * phase * 2f) + s.Noise() * 0.15f;
            float e1 = e1c.Band(neigh, Lerp(980f, 1400f, u < 0.5f ? u * 2f : (1f - u) * 2f), 5f);
            float e2 = e2c.Band(neigh, 2100f, 4.5f) * 0.4f;
            // Unvoiced air - stronger as the call falls away at the end.
            float unvoiced = breath.High(s.Noise(), 2800f, 1f) * (u > 0.65f ? 0.25f : 0.08f);

            float louden = MathF.Min(t / 0.08f, 1f) * MathF.Min((seconds - t) / 0.22f, 1f);
            a[i] = MathF.Tanh((e1 + e2 + unvoiced) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A snort: rough, irregular, mostly noise with a low breathy fundamental - nothing here is
    /// melodic, which is what separates it from both cousins above at a glance.
    /// </summary>
    private static float[] HorseSnort(Synth s)
    {
        float seconds = 0.45f;
        float[] a = s.Buffer(seconds);
        var e1b = new Svf();
        var snortBand = new Svf();
        float throat = 38f * s.Vary(0.1f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float rough = 1f + 0.7f * MathF.Sin(Tau * throat * t);
            float blast = s.Noise() * rough;

            float e1 = e1b.Band(blast, Lerp(1300f, 750f, u), 1.5f) * 0.8f;
            float low = snortBand.Low(blast, 220f, 1f) * 0.5f;

            float louden = MathF.Min(t / 0.02f, 1f) * MathF.Min((seconds - t) / 0.12f, 1f);
            a[i] = MathF.Tanh((e1 + low) * 2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A donkey's hee-haw: two clearly separate in-and-out phases rather than one sustained note,
    /// which is the one thing to get right about a bray.
    /// </summary>
    private static float[] DonkeyBray(Synth s)
    {
        float seconds = 1.45f;
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();

        float pitch = s.Vary(0.07f);
        float phase = 0f;
        float half = seconds * 0.42f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            bool draw = t < half;
            // u restarts at 0 for the second phase, so each pitch glide runs over its own half.
            float u = draw ? t / half : (t - half) / (seconds - half);
            float pitchExcursion = (draw ? Lerp(320f, 420f, u) : Lerp(160f, 110f, u)) * pitch;

            phase += pitchExcursion / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float source = 2f * phase - 1f + s.Noise() * (draw ? 0.4f : 0.55f);
            float formant1Hz = draw ? 820f : 510f;
            float formant2Hz = draw ? 1750f : 950f;
            float m1 = formant1.Band(source, formant1Hz, 4.5f);
            float m2 = formant2.Band(source, formant2Hz, 5f) * 0.5f;

            // Each half has its own ramps. The draw fades to exactly 0 at half (0.609 s) and the
            // exhale rises again over 40 ms, and that dip separates the two phases. The formant
            // filters are shared, so their ringing carries across the switch.
            float envelope = draw
                ? MathF.Min(t / 0.08f, 1f) * MathF.Min((half - t) / 0.06f, 1f)
                : MathF.Min((t - half) / 0.04f, 1f) * MathF.Min((seconds - t) / 0.22f, 1f);
            a[i] = MathF.Tanh((m1 + m2) * 2.3f) * envelope;
        }
        return a;
    }

    /// <summary>
    /// A doe's bleat: a short falling call, neither a cow's resonance nor a horse's melodic
    /// whinny - just the plain grunted call.
    /// </summary>
    private static float[] DeerBleat(Synth s)
    {
        float seconds = 0.55f;
        float[] a = s.Buffer(seconds);
        var o1c = new Svf();
        var o2c = new Svf();

        float pitch = s.Vary(0.08f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float rate = Lerp(195f, 145f, u) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float deer = MathF.Sin(Tau * phase) + 0.35f * (2f * phase - 1f) + s.Noise() * 0.18f;
            float close1 = o1c.Band(deer, Lerp(620f, 540f, u), 5f);
            float close2 = o2c.Band(deer, 1220f, 5.5f) * 0.45f;

            float louden = MathF.Min(t / 0.04f, 1f) * MathF.Min((seconds - t) / 0.15f, 1f);
            a[i] = MathF.Tanh((close1 + close2) * 2.2f) * louden;
        }
        return a;
    }

    private static float[] DeerSnort(Synth s)
    {
        float seconds = 0.32f;
        float[] a = s.Buffer(seconds);
        var o1c = new Svf();
        var o2c = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;
            float n = s.Noise();

            float thrust = o1c.Band(n, Lerp(2600f, 1100f, u), 2.2f);
            float low = o2c.Low(n, 220f, 1f) * 0.35f;

            float louden = MathF.Min(t / 0.015f, 1f) * MathF.Min((seconds - t) / 0.08f, 1f);
            a[i] = MathF.Tanh((thrust + low) * 2.4f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A stag's bugle: a long call that climbs steeply, holds high and drops away - with a
    /// nasal band that only sounds across the held middle.
    /// </summary>
    private static float[] StagBugle(Synth s)
    {
        float seconds = 1.85f;
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();
        var nasal = new Svf();

        float pitch = s.Vary(0.06f);
        float phase = 0f;
        float vibratoPhase = s.Unit() * Tau;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float pitchExcursion = u < 0.25f ? Lerp(120f, 780f, u / 0.25f)
                                  : u < 0.72f ? 820f
                                  : Lerp(820f, 95f, (u - 0.72f) / 0.28f);
            float rate = pitchExcursion * pitch * (1f + 0.02f * MathF.Sin(6f * MathF.Tau * t + vibratoPhase));

            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float bugle = MathF.Sin(Tau * phase) + 0.25f * (2f * phase - 1f) + s.Noise() * 0.2f;
            float b1 = formant1.Band(bugle, Lerp(700f, 1200f, u < 0.5f ? u * 2f : (1f - u) * 2f), 5f);
            float b2 = formant2.Band(bugle, 2200f, 5f) * 0.4f;
            // The nasal stress - only active across the held middle of the call.
            float b3 = nasal.Band(bugle, 1600f, 7f) * (u > 0.25f && u < 0.75f ? 0.5f : 0f);

            float louden = MathF.Min(t / 0.12f, 1f) * MathF.Min((seconds - t) / 0.28f, 1f);
            a[i] = MathF.Tanh((b1 + b2 + b3) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A bark: a single sharp burst, not a held or melodic call at all - a fast attack and a
    /// steep decay over well under a second, the staccato counterpart of every cue above.
    /// </summary>
    private static float[] CanineBark(Synth s)
    {
        float seconds = 0.28f;
        float[] a = s.Buffer(seconds);
        var o1c = new Svf();
        var o2c = new Svf();
        var hiss = new Svf();

        float pitch = s.Vary(0.08f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float rate = Lerp(320f, 180f, u) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float bark = 2f * phase - 1f + s.Noise() * 0.35f;
            float o1 = o1c.Band(bark, Lerp(780f, 540f, u), 4.2f);
            float o2 = o2c.Band(bark, 1450f, 4.8f) * 0.45f;
            float snap = hiss.High(s.Noise(), 2400f, 1.2f) * Env(t, 0.001f, 0.015f) * 0.5f;

            float louden = MathF.Min(t / 0.012f, 1f) * MathF.Min((seconds - t) / 0.08f, 1f);
            a[i] = MathF.Tanh((o1 + o2 + snap) * 2.3f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A yip: a shorter, higher-pitched burst than <see cref="CanineBark"/>'s adult bark, with a
    /// pitch that arcs up and back rather than falling.
    /// </summary>
    private static float[] CanineYip(Synth s)
    {
        float seconds = 0.22f;
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();

        float pitch = s.Vary(0.08f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float pitchExcursion = Lerp(480f, 660f, MathF.Sin(MathF.PI * u)) * pitch;
            phase += pitchExcursion / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float yip = MathF.Sin(Tau * phase) + 0.3f * MathF.Sin(Tau * phase * 2f) + s.Noise() * 0.15f;
            float s1 = formant1.Band(yip, 1100f, 5f);
            float s2 = formant2.Band(yip, 2300f, 4.5f) * 0.4f;

            float louden = MathF.Min(t / 0.015f, 1f) * MathF.Min((seconds - t) / 0.06f, 1f);
            a[i] = MathF.Tanh((s1 + s2) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// A fox's bark: a sharper, higher and lighter single burst than <see cref="CanineBark"/>,
    /// with a shrill noise edge on top.
    /// </summary>
    private static float[] FoxBark(Synth s)
    {
        float seconds = 0.32f;
        float[] a = s.Buffer(seconds);
        var vixen1 = new Svf();
        var vixen2 = new Svf();
        var vixen3 = new Svf();

        float pitch = s.Vary(0.09f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float rate = Lerp(620f, 520f, u) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float yap = 2f * phase - 1f + s.Noise() * 0.45f;
            float v1 = vixen1.Band(yap, 1250f, 4f);
            float v2 = vixen2.Band(yap, 2600f, 4.5f) * 0.5f;
            float shriek = vixen3.High(s.Noise(), 3200f, 1f) * 0.3f;

            float louden = MathF.Min(t / 0.012f, 1f) * MathF.Min((seconds - t) / 0.07f, 1f);
            a[i] = MathF.Tanh((v1 + v2 + shriek) * 2.4f) * louden;
        }
        return a;
    }

    /// <summary>
    /// An alpaca hum: lower and softer than <see cref="BovineMoo"/> - a contented small-animal
    /// sound rather than a cow's or a horse's heavier call.
    /// </summary>
    private static float[] AlpacaHum(Synth s)
    {
        float seconds = 0.85f;
        float[] a = s.Buffer(seconds);
        var b1 = new Svf();
        var b2 = new Svf();

        float pitch = s.Vary(0.05f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;

            float hum = MathF.Sin(MathF.PI * u);
            float rate = (155f + 25f * hum) * pitch;
            phase += rate / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float hummed = MathF.Sin(Tau * phase) + 0.25f * MathF.Sin(Tau * phase * 2f) + s.Noise() * 0.04f;
            float band1 = b1.Band(hummed, 360f, 6f);
            float band2 = b2.Band(hummed, 740f, 6.5f) * 0.4f;

            float louden = MathF.Min(t / 0.12f, 1f) * MathF.Min((seconds - t) / 0.22f, 1f);
            a[i] = MathF.Tanh((band1 + band2) * 2.2f) * louden;
        }
        return a;
    }

    /// <summary>
    /// One heartbeat sound: a low tone that sags in pitch as it sounds, with a muffled thud
    /// under it.
    /// </summary>
    private static float[] Heart(Synth s, float seconds, float hz, float decay, float body)
    {
        float[] a = s.Buffer(seconds);
        var thud = new Svf();
        float tone = hz * s.Vary(0.05f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Pitch sags by up to 25% with a 50 ms time constant. A 46 Hz tone settles near 34.5
            // Hz.
            float f = tone * (1f - 0.25f * (1f - MathF.Exp(-t / 0.05f)));
            // phase is accumulated and never wrapped. For the 0.26 s lub it only reaches about 10,
            // well within float precision.
            phase += f / SampleRate;
            float env = Env(t, 0.006f, decay);
            float beat = (MathF.Sin(Tau * phase) + 0.45f * MathF.Sin(Tau * 2f * phase)) * env;
            float muffle = thud.Low(s.Noise(), 160f, 0.9f) * Env(t, 0.003f, decay * 0.6f) * body * 4f;
            a[i] = MathF.Tanh((beat + muffle) * 1.4f);
        }
        return a;
    }

    /// <summary>
    /// One breath - almost all noise through a couple of throat and mouth bands, with an optional
    /// narrow whistle. Each variant is scaled a little differently so back-to-back breaths don't
    /// read as one looped sample.
    /// </summary>
    private static float[] Breath(Synth s, float seconds, float throat, float mouth, float whistle)
    {
        float[] a = s.Buffer(seconds);
        var cs1 = new Svf();
        var cs2 = new Svf();
        var cs3 = new Svf();
        var gs = new Svf();

        float scale = s.Vary(0.08f);
        // One choice for the whole clip, not per-sample: the breath either swells early and
        // evenly or late with a falling tail.
        bool whistled = whistle > 0.1f;

        for (int i = 0; i < a.Length; i++)
        {
            // t here is the position in the clip, from 0 to 1, not seconds.
            float t = s.T(i) / seconds;

            // Slow rise and fall across the whole breath.
            float swell = whistled
                ? MathF.Pow(MathF.Sin(MathF.PI * MathF.Pow(t, 0.7f)), 1.5f)
                : MathF.Pow(MathF.Sin(MathF.PI * MathF.Pow(t, 1.8f)), 1.2f) * MathF.Exp(-t * 0.8f);

            // Grain just thins the texture a touch so it isn't pure white noise.
            float n = s.Noise() * s.Grain(i, 40, 0.3f);

            // The whistle band sits at 1.6x the mouth band with Q 18. Against the 0.1 threshold,
            // BreathIn's 0.18 takes the early, even swell and BreathOut's 0.04 takes the late,
            // decaying one.
            float band = cs1.Band(n, throat * scale, 3f) + cs2.Band(n, mouth * scale, 4f) * 0.6f
                         + cs3.High(n, 4500f, 0.7f) * 0.15f
                         + gs.Band(n, mouth * 1.6f * scale, 18f) * whistle * 2f;

            a[i] = band * swell;
        }
        return a;
    }

    /// <summary>
    /// An ejection seat firing: a sharp charge, then a roaring rocket whose pitch sinks as it
    /// burns out.
    /// </summary>
    private static float[] JetEject(Synth s)
    {
        float[] a = s.Buffer(1.05f);
        var charge = new Svf();
        var roarLow = new Svf();
        var roarMid = new Svf();
        float shape = s.Vary(0.06f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float blastEnv = Env(t, 0.002f, 0.045f);
            float blast = charge.Band(n, 1650f * shape, 1.1f) * 0.9f
                          + MathF.Sin(Tau * 72f * t * (1f - 0.3f * MathF.Min(t * 5f, 1f))) * blastEnv * 0.85f;

            float burn = MathF.Max(0f, t - 0.025f);
            // The burn starts at 25 ms, ramps up over 45 ms and holds until 0.42 s into the burn.
            // It then decays with a 0.24 s time constant.
            float burnEnv = burn <= 0f ? 0f : MathF.Min(1f, burn / 0.045f) * MathF.Exp(-MathF.Max(0f, burn - 0.42f) / 0.24f);
            // Roar cutoff and drone pitch both slide down over the first 0.9 s of burn and then
            // hold: 420 → 210 Hz and 115 → 68 Hz.
            float roarHz = Lerp(420f, 210f, Math.Clamp(burn / 0.9f, 0f, 1f)) * shape;
            float roar = roarLow.Low(n, roarHz, 0.85f) * 1.4f;
            float hiss = roarMid.Band(n, 2400f * shape, 0.7f) * 0.65f;
            phase += Lerp(115f, 68f, Math.Clamp(burn / 0.9f, 0f, 1f)) / SampleRate;
            float drone = MathF.Sin(Tau * phase) * 0.22f;

            a[i] = MathF.Tanh((blast * blastEnv * 1.5f + (roar + hiss + drone) * burnEnv) * 1.35f);
        }
        return a;
    }

    /// <summary>
    /// A parachute opening: a rustle of fabric, a heavy snap as the canopy fills, then a falling
    /// whoosh of air.
    /// </summary>
    private static float[] ParachuteOpen(Synth s)
    {
        float[] a = s.Buffer(0.82f);
        var snapBand = new Svf();
        var airBand = new Svf();
        var rustleBand = new Svf();
        float shape = s.Vary(0.08f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();

            float rustle = rustleBand.Band(n, 2200f * shape, 1.2f) * Env(t, 0.015f, 0.08f) * 0.45f;

            float st = MathF.Max(0f, t - 0.11f);
            // The snap begins at 0.11 s and the whoosh at 0.12 s. Both envelopes are held at 0
            // before then.
            float snapEnv = st <= 0f ? 0f : Env(st, 0.008f, 0.09f);
            float snap = snapBand.Band(n, 680f * shape, 0.9f) * 1.15f + MathF.Sin(Tau * 58f * st) * MathF.Exp(-st / 0.06f) * 0.65f;

            float wt = MathF.Max(0f, t - 0.12f);
            float whooshEnv = wt <= 0f ? 0f : MathF.Min(1f, wt / 0.08f) * MathF.Exp(-wt / 0.26f);
            // The whoosh falls from 1450 to 380 Hz over 0.65 s.
            float whooshHz = Lerp(1450f, 380f, Math.Clamp(wt / 0.65f, 0f, 1f)) * shape;
            float whoosh = airBand.Band(n, whooshHz, 0.85f) * 0.9f;

            a[i] = MathF.Tanh((rustle + snap * snapEnv * 1.25f + whoosh * whooshEnv) * 1.3f);
        }
        return a;
    }

    /// <summary>A parachute collapsing: a short falling rustle with a soft low flop.</summary>
    private static float[] ParachuteClose(Synth s)
    {
        float[] a = s.Buffer(0.38f);
        var fabric = new Svf();
        var flop = new Svf();
        float shape = s.Vary(0.1f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise() * s.Grain(i, 70, 0.55f);
            float env = Env(t, 0.025f, 0.12f);
            float rustle = fabric.Band(n, Lerp(1900f, 900f, t / 0.38f) * shape, 1.1f) * 0.85f;
            float body = flop.Low(n, 260f, 0.8f) * Env(t, 0.015f, 0.07f) * 0.55f;
            a[i] = (rustle + body) * env;
        }
        return a;
    }

    /// <summary>
    /// A flock taking off: a burst of rustle, then a crowd of wingbeats, each bird with its own
    /// start, rate and pitch, all fading out together.
    /// </summary>
    private static float[] BirdFlush(Synth s)
    {
        float seconds = 1.6f + s.Unit() * 0.35f;
        float[] a = s.Buffer(seconds);
        var takeoff = new Svf();
        float takeoffHz = 1800f * s.Vary(0.15f);

        // The takeoff burst covers at most the first 14400 samples, 0.45 s. The Min keeps it
        // inside a buffer that is always at least 1.6 s long here.
        int burst = Math.Min(a.Length, 14400);
        for (int i = 0; i < burst; i++)
        {
            float t = s.T(i);
            a[i] += takeoff.Band(s.Noise(), takeoffHz, 1.3f) * Env(t, 0.012f, 0.11f) * s.Grain(i, 45, 0.7f) * 0.35f;
        }

        int birds = 14 + (int)(s.Unit() * 14f);
        for (int k = 0; k < birds; k++)
        {
            // Raising Unit to the power 1.3 pulls starts toward the beginning of the 0.6 s window,
            // so most birds leave early.
            float start = MathF.Pow(s.Unit(), 1.3f) * 0.6f;
            float length = 0.45f + s.Unit() * 0.85f;
            float beatHz = 12f + s.Unit() * 8f;
            float beatPhase = s.Unit() * Tau;
            float centre = 550f + s.Unit() * 950f;
            float q = 1.3f + s.Unit() * 0.9f;
            float gain = 0.5f + s.Unit() * 0.6f;
            int offset = (int)(start * SampleRate);
            // Each bird is cut to whatever remains of the buffer. Starts are under 0.6 s and the
            // buffer is at least 1.6 s, so count stays positive, and the guard skips the bird if
            // it does not.
            int count = Math.Min(a.Length - offset, (int)(length * SampleRate));
            if (count <= 0) { continue; }

            var wing = new Svf();
            float decay = length * 0.42f;
            for (int j = 0; j < count; j++)
            {
                float t = s.T(j);
                float u = t / length;
                float flap = 0.5f + 0.5f * MathF.Sin(Tau * beatHz * t + beatPhase);
                // Cubing the flap sharpens each wingbeat into a short peak. The 0.1 floor keeps
                // some noise between beats.
                float level = 0.1f + 0.9f * flap * flap * flap;
                // The second factor drops each bird linearly to 0 over its last 20%, so a bird cut
                // at its own length ends silent.
                float env = Env(t, 0.02f, decay) * MathF.Min(1f, (1f - u) * 5f);
                a[offset + j] += wing.Band(s.Noise(), centre, q) * level * env * gain;
            }
        }

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Applied after all birds are mixed. Everything past 0.3 s decays with a 0.55 s time
            // constant, and the last 0.25 s ramps to zero at the clip's end.
            float tail = MathF.Exp(-MathF.Max(0f, t - 0.3f) / 0.55f);
            float end = MathF.Min(1f, (seconds - t) / 0.25f);
            a[i] *= tail * end;
        }
        return a;
    }

    /// <summary>
    /// A bird's alarm call: a short run of high chirps, each rising quickly then falling, spaced
    /// tighter the more of them there are.
    /// </summary>
    private static float[] BirdAlarm(Synth s)
    {
        // Three to six notes. The count sizes the two stack buffers below, so it has to stay
        // small.
        int notes = 3 + (int)(s.Unit() * 4f);
        Span<float> starts = stackalloc float[notes];
        Span<float> lengths = stackalloc float[notes];
        float at = 0.01f + s.Unit() * 0.02f;
        float end = 0f;

        for (int i = 0; i < notes; i++)
        {
            float length = 0.03f + s.Unit() * 0.05f;
            starts[i] = at;
            lengths[i] = length;
            end = MathF.Max(end, at + length);
            // Gaps shrink as the note count grows: the factor 4/notes is 1.33 for three notes and
            // 0.67 for six.
            float gap = (0.02f + s.Unit() * 0.045f) * (4f / notes);
            at += length + gap;
        }

        // The clip is sized to the last note's end plus 30 ms. All timing is drawn before the
        // buffer exists, and the pitch and gain draws come afterwards in the render loop.
        float seconds = end + 0.03f;
        float[] a = s.Buffer(seconds);

        for (int k = 0; k < notes; k++)
        {
            float length = lengths[k];
            int offset = (int)(starts[k] * SampleRate);
            int count = Math.Min(a.Length - offset, (int)(length * SampleRate));
            if (count <= 0) { continue; }

            float top = 5600f + s.Unit() * 2200f;
            // Both ends of the chirp are floored at 4000 Hz. The start sits 400-1100 Hz below the
            // top and the end 900-2300 Hz below it.
            float from = MathF.Max(4000f, top - (400f + s.Unit() * 700f));
            float to = MathF.Max(4000f, top - (900f + s.Unit() * 1400f));
            float gain = 0.65f + s.Unit() * 0.35f;
            float phase = 0f;
            var click = new Svf();

            for (int j = 0; j < count; j++)
            {
                float t = s.T(j);
                float u = t / length;
                float hz = u < 0.2f ? Lerp(from, top, u / 0.2f) : Lerp(top, to, (u - 0.2f) / 0.8f);
                phase += hz / SampleRate;
                if (phase >= 1f)
                {
                    phase -= 1f;
                }

                // The second harmonic only where it stays below the filter's ceiling.
                float second = hz * 2f < 14080f ? 0.16f : 0f;
                float tone = MathF.Sin(Tau * phase) + second * MathF.Sin(Tau * 2f * phase);
                float attack = MathF.Min(t / 0.003f, 1f);
                float fade = MathF.Pow(MathF.Max(0f, 1f - u), 1.3f);
                float tick = click.Band(s.Noise(), MathF.Min(top, 7800f), 3f) * Env(t, 0.001f, 0.006f) * 0.28f;
                a[offset + j] += (tone * attack * fade + tick) * gain;
            }
        }
        return a;
    }

    /// <summary>
    /// A goose's honk: a quieter rising lead-in, then a louder, brighter honk that sags as it
    /// ends, over a buzzy stack of odd-leaning harmonics.
    /// </summary>
    private static float[] GooseCall(Synth s)
    {
        float seconds = 0.17f + s.Unit() * 0.07f;
        float[] a = s.Buffer(seconds);
        var pitchBand = new Svf();
        var formant1 = new Svf();
        var formant2 = new Svf();

        float low = 300f + s.Unit() * 35f;
        // The honk sits 16-28% above the lead-in but never above 400 Hz.
        float high = MathF.Min(400f, low * (1.16f + s.Unit() * 0.12f));
        float formant = s.Vary(0.08f);
        float split = 0.3f + s.Unit() * 0.08f;
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float u = s.T(i) / seconds;
            bool honk = u >= split;
            float v = honk ? (u - split) / (1f - split) : u / split;
            float hz = honk ? Lerp(high, high * 0.92f, MathF.Pow(v, 1.6f)) : Lerp(low * 0.94f, low * 1.05f, v);

            phase += hz / SampleRate;
            if (phase >= 1f)
            {
                phase -= 1f;
            }

            float source = MathF.Sin(Tau * phase) + 0.2f * MathF.Sin(Tau * 2f * phase) + 0.72f * MathF.Sin(Tau * 3f * phase)
                           + 0.12f * MathF.Sin(Tau * 4f * phase) + 0.48f * MathF.Sin(Tau * 5f * phase)
                           + 0.26f * MathF.Sin(Tau * 7f * phase) + s.Noise() * 0.08f;

            float f1 = (honk ? 1180f : 920f) * formant;
            float f2 = (honk ? 2350f : 1900f) * formant;
            float voice = pitchBand.Band(source, hz, 2.5f) * 0.45f + formant1.Band(source, f1, 4.5f) * 1.15f
                          + formant2.Band(source, f2, 5f) * 0.55f;

            // The lead-in is held to 0.72 of full level and eases to about 0.2 at its end. The
            // honk then ramps up from 0 over its first 12% and fades over its last 28%.
            float louden = honk
                ? MathF.Min(v / 0.12f, 1f) * MathF.Min((1f - v) / 0.28f, 1f)
                : 0.72f * MathF.Min(v / 0.18f, 1f) * (0.28f + 0.72f * MathF.Min((1f - v) / 0.25f, 1f));
            a[i] = MathF.Tanh(voice * 1.9f) * louden;
        }
        return a;
    }

    // -- primitives -----------------------------------------------------------------------------

    /// <summary>A linear attack into an exponential decay.</summary>
    private static float Env(float t, float attack, float decay)
        => t < attack ? t / attack : MathF.Exp(-(t - attack) / decay);

    /// <summary>
    /// t is clamped to [0, 1]. A sweep driven by t/duration therefore holds its end value once time
    /// passes the duration and never extrapolates.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

    /// <summary>A short tone with a touch of its octave, starting at <paramref name="start"/>.</summary>
    private static float Blip(float t, float hz, float start, float decay)
    {
        float dt = t - start;
        if (dt < 0f) { return 0f; }
        // A 3 ms linear attack, with the octave at a fifth of the fundamental's level.
        return (MathF.Sin(Tau * hz * dt) + MathF.Sin(Tau * hz * 2f * dt) * 0.2f) * Env(dt, 0.003f, decay);
    }

    /// <summary>Fuel being poured: a glugging, pulsing liquid band over a splashy hiss.</summary>
    private static float[] FuelPour(Synth s)
    {
        float[] a = s.Buffer(0.32f);
        var splash = new Svf();
        var glug = new Svf();
        float body = 360f * s.Vary(0.15f);
        float pulse = 7.5f * s.Vary(0.18f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float env = Env(t, 0.025f, 0.22f);
            float n = s.Noise();
            // wave moves between 0.1 and 1.0 at about 7.5 Hz, pulsing both the hiss centre and the
            // glug level.
            float wave = 0.55f + 0.45f * MathF.Sin(Tau * pulse * t);
            float hiss = splash.Band(n, 1650f + 500f * wave, 1.4f) * s.Grain(i, 75, 0.45f) * 0.65f;
            float liquid = glug.Band(n, body + 140f * wave, 3.6f) * wave * 0.55f;
            a[i] = (hiss + liquid) * env;
        }
        return a;
    }

    /// <summary>A match being struck: a gritty scrape, then the flare catching.</summary>
    private static float[] MatchStrike(Synth s)
    {
        float[] a = s.Buffer(0.36f);
        var scrape = new Svf();
        var flare = new Svf();
        float tone = 4200f * s.Vary(0.14f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            float strike = scrape.Band(n, tone, 1.8f) * Env(t, 0.004f, 0.055f) * s.Grain(i, 42, 0.65f) * 0.9f;
            // The flare starts at 45 ms, and its filter is only stepped from then on.
            float ft = MathF.Max(0f, t - 0.045f);
            float flame = t >= 0.045f ? flare.High(n, 2400f, 0.9f) * Env(ft, 0.012f, 0.19f) * 0.75f : 0f;
            a[i] = strike + flame;
        }
        return a;
    }

    /// <summary>Fuel going up: a deep falling whump with a sweeping roar and a short low tone.</summary>
    private static float[] FuelIgnite(Synth s)
    {
        float[] a = s.Buffer(0.62f);
        var whump = new Svf();
        var roar = new Svf();
        float body = 145f * s.Vary(0.15f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float n = s.Noise();
            // The cutoff starts at 2.4x body, about 348 Hz for 145 Hz, and settles to body at a
            // rate of 9 per second.
            float low = whump.Low(n, body * (1f + 1.4f * MathF.Exp(-t * 9f)), 1.1f) * Env(t, 0.014f, 0.24f) * 1.1f;
            float sweep = 340f + 1150f * MathF.Exp(-t * 5.2f);
            float flames = roar.Band(n, sweep, 0.85f) * Env(t, 0.028f, 0.42f) * 0.85f;
            float tone = MathF.Sin(Tau * 68f * t) * Env(t, 0.006f, 0.08f) * 0.45f;
            a[i] = low + flames + tone;
        }
        return a;
    }

    /// <summary>
    /// Scrubs non-finite samples, scales the clip to <see cref="Peak"/> and fades out its last
    /// few samples so the end never clicks.
    /// </summary>
    private static void Normalise(float[] samples)
    {
        float max = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float v = samples[i];
            // NaN or infinity, for example from 0/0 inside an Env whose decay is 0, is replaced
            // with silence before the peak is measured. A single bad sample therefore cannot turn
            // the gain into 0 or NaN.
            if (!float.IsFinite(v))
            {
                samples[i] = v = 0f;
            }
            max = MathF.Max(max, MathF.Abs(v));
        }

        // An all-silent or near-silent clip is returned as it is, with no gain and no fade. The
        // one-sample fallback from Render always takes this path.
        if (max <= 1e-6f)
        {
            return;
        }

        // This scales the clip so its largest magnitude becomes exactly Peak, scaling up as well
        // as down. The Tanh stages in many cues only shape the timbre, and the final level is
        // always decided here.
        float gain = Peak / max;
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] *= gain;
        }

        // The fade covers the last 160 samples, which is 5 ms at 32000 Hz, or the whole clip if
        // that is shorter. The final sample is scaled by 0 and the one 159 before it by 159/160.
        // The fade runs after the gain and the peak is measured before it. A clip whose peak falls
        // inside those samples therefore ends up below Peak.
        int fade = Math.Min(samples.Length, 160);
        for (int i = 0; i < fade; i++)
        {
            samples[samples.Length - 1 - i] *= (float)i / fade;
        }
    }

    /// <summary>
    /// A boss's roar: a deep, sinking saw-and-sub voice through two formants that close as it
    /// goes, with a breath band over it.
    /// </summary>
    private static float[] BossRoar(Synth s)
    {
        // The length varies by ±8% per take. Everything below is timed against this seconds value
        // rather than a constant, so pitch glide and envelope stretch with it.
        float seconds = 1.25f * s.Vary(0.08f);
        float[] a = s.Buffer(seconds);
        var formant1 = new Svf();
        var formant2 = new Svf();
        var breathBand = new Svf();
        float startHz = 76f * s.Vary(0.08f);
        float endHz = 44f * s.Vary(0.08f);
        float phase = 0f;

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;
            float hz = startHz + (endHz - startHz) * u * u + MathF.Sin(Tau * 24f * t) * 5f;
            phase += hz / SampleRate;
            // phase is never wrapped, and the sub depends on that. The sub runs at half the phase,
            // so wrapping phase to [0, 1) would fold it back at every wrap instead of letting it
            // finish its cycle. The saw takes its own fractional part instead.
            float saw = 2f * (phase - MathF.Floor(phase)) - 1f;
            float sub = MathF.Sin(Tau * phase * 0.5f);
            float source = saw * 0.7f + sub * 0.55f + s.Noise() * 0.35f;

            float o1 = formant1.Band(source, 290f - 90f * u, 2.4f);
            float o2 = formant2.Band(source, 720f - 240f * u, 2f) * 0.65f;
            float breath = breathBand.Band(s.Noise(), 1100f, 1.4f) * 0.32f;

            // Fades in over 80 ms and holds until 35% of the clip. After that it decays as
            // exp(-2.2*(u - 0.35)), which still leaves about 0.24 at the end. Normalise's final
            // fade takes it the rest of the way to zero.
            float env = MathF.Min(1f, t / 0.08f) * MathF.Exp(-2.2f * MathF.Max(0f, u - 0.35f));
            a[i] = MathF.Tanh((o1 + o2 + breath) * 2.2f) * env;
        }
        return a;
    }

    /// <summary>A boss's stomp: a deep falling thump, a rumble and a short impact crack.</summary>
    private static float[] BossStomp(Synth s)
    {
        float seconds = 0.82f * s.Vary(0.08f);
        float[] a = s.Buffer(seconds);
        var rumbleBand = new Svf();
        var crackBand = new Svf();
        float phase = 0f;
        float startHz = 115f * s.Vary(0.08f);

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            // Pitch falls from about 115 Hz toward 34 Hz at a rate of 16 per second.
            float hz = 34f + (startHz - 34f) * MathF.Exp(-t * 16f);
            phase += hz / SampleRate;
            float thump = MathF.Sin(Tau * phase) * Env(t, 0.004f, 0.24f) * 1.15f;
            float rumble = rumbleBand.Low(s.Noise(), 180f, 1.1f) * Env(t, 0.008f, 0.32f) * 0.75f;
            float crack = crackBand.Band(s.Noise(), 820f * s.Vary(0.12f), 1.6f) * Env(t, 0.002f, 0.07f) * 0.65f;
            a[i] = MathF.Tanh((thump + rumble + crack) * 1.5f);
        }
        return a;
    }

    /// <summary>Spitting acid: a swelling spray with a gurgling wobble under it.</summary>
    private static float[] AcidSpit(Synth s)
    {
        float seconds = 0.46f * s.Vary(0.1f);
        float[] a = s.Buffer(seconds);
        var sprayBand = new Svf();
        var gurgleBand = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float u = t / seconds;
            // The spray centre climbs from 900 to 2700 Hz at u ≈ 0.45, returns to 900 Hz by u ≈
            // 0.91 and stays there.
            float hz = 900f + 1800f * MathF.Sin(MathF.PI * MathF.Min(1f, u * 1.1f));
            float spray = sprayBand.Band(s.Noise(), hz, 1.8f) * Env(t, 0.015f, 0.14f);
            float gurgle = gurgleBand.Band(s.Noise(), 380f + 160f * MathF.Sin(Tau * 18f * t), 3.2f) * Env(t, 0.01f, 0.12f) * s.Grain(i, 120, 0.7f) * 0.75f;
            a[i] = spray + gurgle;
        }
        return a;
    }

    /// <summary>Acid eating into something: a bright hiss with popping bubbles.</summary>
    private static float[] AcidSizzle(Synth s)
    {
        float seconds = 0.52f * s.Vary(0.1f);
        float[] a = s.Buffer(seconds);
        var hissBand = new Svf();
        var popBand = new Svf();

        for (int i = 0; i < a.Length; i++)
        {
            float t = s.T(i);
            float hiss = hissBand.High(s.Noise(), 3400f * s.Vary(0.12f), 0.9f) * Env(t, 0.015f, 0.22f) * 0.85f;
            float pops = popBand.Band(s.Noise(), 1500f, 3f) * s.Grain(i, 95, 0.85f) * Env(t, 0.02f, 0.2f) * 0.55f;
            a[i] = hiss + pops;
        }
        return a;
    }

    /// <summary>The per-clip random source and the helpers every cue uses.</summary>
    private sealed class Synth
    {
        private readonly Random _rng;
        private float _grain;

        public Synth(Random rng)
        {
            _rng = rng;
            // This is only a starting value. Any Grain call with i = 0 overwrites it before it is
            // used.
            _grain = 1f;
        }

        /// <summary>
        /// The length is truncated to whole samples and is never less than one, so a zero or
        /// negative duration still yields a one-sample buffer. For example, 0.17 s gives 0.17*32000
        /// = 5440 samples.
        /// </summary>
        public float[] Buffer(float seconds) => new float[Math.Max(1, (int)(seconds * SampleRate))];

        /// <summary>
        /// Time of sample i in seconds. Sub-events pass their own local index, so the result is
        /// relative to wherever that index starts counting.
        /// </summary>
        public float T(int i) => i / (float)SampleRate;

        /// <summary>
        /// Uniform in [-1, 1). Each call advances the clip's random stream, so conditional calls
        /// change how far the stream has moved.
        /// </summary>
        public float Noise() => (float)(_rng.NextDouble() * 2.0 - 1.0);

        public float Unit() => (float)_rng.NextDouble();

        /// <summary>
        /// Returns a factor in [1 - amount, 1 + amount), so Vary(0.25) spans 0.75 to 1.25. Every
        /// call draws a new value. A Vary inside a per-sample loop therefore jitters on every
        /// sample, while one taken before the loop holds for the whole take.
        /// </summary>
        public float Vary(float amount) => 1f + Noise() * amount;

        /// <summary>
        /// A gain held for <paramref name="length"/> samples, then redrawn; <paramref name="depth"/>
        /// sets how far below 1 it may fall.
        /// </summary>
        public float Grain(int i, int length, float depth)
        {
            // The held gain is redrawn whenever i is a multiple of length. Length must therefore
            // be positive, since i % 0 throws, and a call at i = 0 always draws. The held value
            // lives on the Synth, not per call site. Two Grain calls with different lengths in one
            // loop share the value and overwrite each other's.
            if (i % length == 0)
            {
                float r = Unit();
                // r is uniform in [0, 1), so the gain lies in (1 - depth, 1], and squaring r leans
                // it toward the low end. With depth 0.6 and r = 0.5 the gain is 1 - 0.6*0.75 =
                // 0.55.
                _grain = 1f - depth * (1f - r * r);
            }
            return _grain;
        }
    }

    /// <summary>A trapezoidal state-variable filter giving low, band and high outputs.</summary>
    private struct Svf
    {
        /// <summary>
        /// These are the two integrator states. Svf is a mutable struct, so it has to live in a
        /// local or a non-readonly field and be called in place. A copy, a readonly field or a
        /// by-value argument would step a throwaway copy, and the state would be lost after every
        /// sample.
        /// </summary>
        private float _ic1;
        private float _ic2;

        public float Low(float x, float hz, float q) => Run(x, hz, q).Low;

        public float Band(float x, float hz, float q) => Run(x, hz, q).Band;

        public float High(float x, float hz, float q) => Run(x, hz, q).High;

        /// <summary>
        /// Each call advances the filter by exactly one sample, whichever output is read. An
        /// instance has to be stepped once per sample to behave at the sample rate. Stepping it
        /// twice in one sample changes how fast it responds and rings, and so does skipping
        /// samples.
        /// </summary>
        private (float Low, float Band, float High) Run(float x, float hz, float q)
        {
            // tan(pi*fc/fs) is the prewarped integrator gain. It grows without bound as fc nears
            // fs/2, which is 16000 Hz here. The cutoff is therefore clamped to 10-14400 Hz, and
            // 14400 is 0.45 of SampleRate. At 8000 Hz, g = tan(pi/4) = 1. If SampleRate changes,
            // the upper clamp has to stay below half of it.
            float g = MathF.Tan(MathF.PI * Math.Clamp(hz, 10f, 14400f) / SampleRate);
            // k is the damping, 1/q. The 0.05 floor on q caps k at 20, so a zero or negative q
            // still gives a finite, heavily damped filter. For example, q = 0.7 gives k of about
            // 1.43.
            float k = 1f / MathF.Max(q, 0.05f);
            float a1 = 1f / (1f + g * (g + k));
            float a2 = g * a1;
            float a3 = g * a2;
            float v3 = x - _ic2;
            float v1 = a1 * _ic1 + a2 * v3;
            float v2 = _ic2 + a2 * _ic1 + a3 * v3;
            _ic1 = 2f * v1 - _ic1;
            _ic2 = 2f * v2 - _ic2;
            // Low is v2 and band is v1. High is whatever of the input is left after both: x -
            // k*band - low.
            return (v2, v1, x - k * v1 - v2);
        }
    }
}
