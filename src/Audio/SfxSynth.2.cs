using System;

namespace Zalteno.Core.Audio
{
    /// <summary>
    /// Pure procedural sound effects.
    ///
    /// Every cue in the game is synthesised from noise and sine generators by this file. No audio
    /// asset is shipped or loaded: wav files get lost, stripped by the exporter or named
    /// inconsistently, and a missing file is silent with nothing in the log to say why. Synthesis
    /// makes the sounds exist by construction, and a new client gets them from this pack alone.
    ///
    /// The design rule is that a cue must sound exactly like what it is, and must vary every time
    /// it plays. Footsteps are filtered noise matched to the surface material — gravel hisses
    /// where wood clonks — each with its own envelope and randomised grain, so a walk is never the
    /// same sample twice.
    ///
    /// Everything is rendered to 32 kHz mono.
    ///
    /// Deterministic: Render(cue, variant) always returns the same buffer, so two clients render
    /// identical audio. Nothing here uses the wall clock or any unseeded source of randomness.
    /// </summary>
    public static class SfxSynth
    {
        /// <summary>
        /// Every time, frequency and filter coefficient in this file assumes this rate; changing it
        /// changes buffer lengths and filter tuning together.
        /// </summary>
        public const int SampleRate = 32_000;
        /// <summary>
        /// Normalise scales every cue to this level; several cues also use it as a mix gain.
        /// </summary>
        public const float Peak = 0.9f;
        const float Tau = 2 * MathF.PI;

        /// <summary>
        /// How many distinct takes a cue is rendered as. Play picks one at random, so repeated
        /// cues do not step on each other.
        /// </summary>
        public static int VariantsOf(SfxCue cue) => cue switch
        {
            SfxCue.CraftDone => 1,                                                   // a fanfare; doubling it would sound like two
            SfxCue.FootGrass or SfxCue.FootDirt or SfxCue.FootRock or SfxCue.FootSand
                or SfxCue.FootSnow or SfxCue.FootMud or SfxCue.FootWood => 6,        // footsteps are the ones that repeat all day
            SfxCue.TreeCreak or SfxCue.TreeCrash or SfxCue.PieceBreak or SfxCue.Pickup or SfxCue.UiClick => 2,
            _ => 4,
        };

        public static float[] Render(SfxCue cue, int variant)
        {
            // Seed per cue AND per take: reproducible, but no two cues or takes share a noise stream.
            var s = new Synth(new Random(unchecked((int)cue * 7919) + variant * 104729 + 17));
            var samples = cue switch
            {
                SfxCue.FootGrass => FootGrass(s),
                SfxCue.FootDirt => FootDirt(s),
                SfxCue.FootRock => FootRock(s),
                SfxCue.FootSand => FootSand(s),
                SfxCue.FootSnow => FootSnow(s),
                SfxCue.FootMud => FootMud(s),
                SfxCue.FootWood => FootWood(s),
                SfxCue.Wade => Water(s, seconds: 0.35f, fromHz: 1900, toHz: 700, attack: 0.010f, decay: 0.09f, fizzLevel: 0.25f),
                SfxCue.SwimStroke => Water(s, seconds: 0.55f, fromHz: 1200, toHz: 500, attack: 0.080f, decay: 0.14f, fizzLevel: 0.12f),
                SfxCue.Splash => Splash(s),
                SfxCue.Land => Land(s),
                SfxCue.SwingLight => Swing(s, seconds: 0.22f, lowHz: 450, highHz: 1500, q: 2.6f),
                SfxCue.SwingHeavy => Swing(s, seconds: 0.38f, lowHz: 260, highHz: 1050, q: 2.0f),
                SfxCue.HitFlesh => HitFlesh(s),
                SfxCue.HitWood => Wood(s, fundamental: 520, seconds: 0.30f, click: 0.9f),
                SfxCue.HitDull => Wood(s, fundamental: 300, seconds: 0.22f, click: 0.15f, decay: 0.55f),
                SfxCue.TreeCreak => TreeCreak(s),
                SfxCue.TreeCrash => TreeCrash(s),
                SfxCue.Place => Place(s),
                SfxCue.PieceHit => Wood(s, fundamental: 360, seconds: 0.28f, click: 0.5f, decay: 0.8f),
                SfxCue.PieceBreak => PieceBreak(s),
                SfxCue.Pickup => Pickup(s),
                SfxCue.CraftDone => CraftDone(s),
                SfxCue.UiClick => UiClick(s),
                SfxCue.Hurt => Hurt(s),
                SfxCue.ZombieGroan => Voice(s, seconds: 1.4f + s.Unit() * 0.6f, fromHz: 68, toHz: 88, f1From: 520, f1To: 430, f2From: 900, f2To: 780, breath: 0.25f),
                SfxCue.ZombieSnarl => Voice(s, seconds: 0.6f, fromHz: 105, toHz: 150, f1From: 700, f1To: 640, f2From: 1250, f2To: 1100, breath: 0.6f),
                SfxCue.Gunshot => Gunshot(s),
                SfxCue.DryFire => Metal(s, seconds: 0.08f, ringHz: 3400, ringDecay: 0.004f, click: 1.0f, secondAt: 0f),
                SfxCue.MagOut => Metal(s, seconds: 0.22f, ringHz: 1900, ringDecay: 0.020f, click: 0.7f, secondAt: 0.35f),
                SfxCue.MagIn => Metal(s, seconds: 0.18f, ringHz: 1500, ringDecay: 0.012f, click: 1.0f, secondAt: 0.6f),
                SfxCue.SlideRack => SlideRack(s),
                SfxCue.BulletImpact => BulletImpact(s),
                SfxCue.HeartLub => Heart(s, seconds: 0.26f, hz: 46, decay: 0.075f, body: 0.6f),
                SfxCue.HeartDub => Heart(s, seconds: 0.18f, hz: 64, decay: 0.045f, body: 0.35f),
                SfxCue.BreathIn => Breath(s, seconds: 0.55f, throat: 1350, mouth: 2500, whistle: 0.18f),
                SfxCue.BreathOut => Breath(s, seconds: 0.75f, throat: 780, mouth: 1600, whistle: 0.04f),
                _ => new float[1],
            };
            // Every path, including the one-sample fallback for an unknown cue, goes through
            // Normalise, so callers always get a finite buffer peaking at Peak or silence.
            Normalise(samples);
            return samples;
        }

        // === footsteps ======================================================================
        // Each surface is a filtered noise burst with its own decay, several with a grain
        // envelope that roughens the tail so no two steps are alike. On the firmer surfaces a
        // low sine under the noise is the heel strike.

        static float[] FootGrass(Synth s)
        {
            var n = s.Buffer(0.17f);
            var bp = new Svf();
            var hiss = new Svf();
            float center = 850f * s.Vary(0.25f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float body = bp.Band(s.Noise(), center, 0.7f) * Env(t, 0.004f, 0.035f);
                float blades = hiss.High(s.Noise(), 3200, 0.7f) * Env(t, 0.012f, 0.060f) * s.Grain(i, 90, 0.6f) * 0.4f;
                float thud = MathF.Sin(Tau * 80 * t) * Env(t, 0.002f, 0.020f) * 0.3f;
                n[i] = body + blades + thud;
            }
            return n;
        }

        static float[] FootDirt(Synth s)
        {
            var n = s.Buffer(0.15f);
            var body = new Svf();
            var grit = new Svf();
            float center = 650f * s.Vary(0.2f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float thump = body.Low(s.Noise(), center, 0.8f) * Env(t, 0.003f, 0.030f);
                float crunch = grit.High(s.Noise(), 2600, 0.7f) * Env(t, 0.004f, 0.025f) * s.Grain(i, 60, 0.7f) * 0.2f;
                float thud = MathF.Sin(Tau * 70 * t) * Env(t, 0.002f, 0.025f) * 0.55f;
                n[i] = thump + crunch + thud;
            }
            return n;
        }

        static float[] FootRock(Synth s)
        {
            var n = s.Buffer(0.12f);
            var clack = new Svf();
            var body = new Svf();
            float center = 2200f * s.Vary(0.2f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float hard = clack.High(raw, 1500, 0.7f) * Env(t, 0.0008f, 0.010f);
                float ring = body.Band(raw, center, 4f) * Env(t, 0.001f, 0.030f) * 0.6f;
                float thud = MathF.Sin(Tau * 110 * t) * Env(t, 0.001f, 0.015f) * 0.3f;
                n[i] = hard + ring + thud;
            }
            return n;
        }

        static float[] FootSand(Synth s)
        {
            var n = s.Buffer(0.22f);
            var grain = new Svf();
            var thump = new Svf();
            float center = 1800f * s.Vary(0.2f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float shuffle = grain.High(s.Noise(), center, 0.7f) * Env(t, 0.020f, 0.060f) * s.Grain(i, 100, 1.0f);
                float sink = thump.Low(s.Noise(), 400, 0.7f) * Env(t, 0.006f, 0.030f) * 0.5f;
                n[i] = shuffle + sink;
            }
            return n;
        }

        /// Fresh snow squeaks: the highest band is rare, independent grains that must fire for
        /// it to be audible at all.
        static float[] FootSnow(Synth s)
        {
            var n = s.Buffer(0.24f);
            var squeak = new Svf();
            var body = new Svf();
            var thump = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float burst = Env(t, 0.030f, 0.070f);
                // Impulses fire with probability up to 6% per sample while the burst envelope is
                // high, and are zero otherwise, so the squeak is sparse.
                float hi = s.Unit() < burst * 0.06f ? s.Noise() * 4f : 0f;
                float crunch = (squeak.Band(hi, 1400, 2f) + body.Band(hi, 3500, 3f) * 0.6f) * burst;
                float foot = thump.Low(s.Noise(), 500, 0.7f) * Env(t, 0.010f, 0.050f) * 0.3f;
                n[i] = crunch + foot;
            }
            return n;
        }

        /// Wet mud slurps downward: the band-passed noise sweeps from 650 Hz to 240 Hz.
        static float[] FootMud(Synth s)
        {
            var n = s.Buffer(0.20f);
            var body = new Svf();
            var gurgle = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float squelch = body.Low(s.Noise(), 350, 0.8f) * Env(t, 0.010f, 0.070f);
                // The centre follows t over the full 0.20 s buffer, clamped by Lerp at the end.
                float center = Lerp(650, 240, t / 0.20f);
                float slurp = gurgle.Band(s.Noise(), center, 3f) * Env(t, 0.040f, 0.050f) * 0.5f;
                n[i] = squelch + slurp;
            }
            return n;
        }

        static float[] FootWood(Synth s)
        {
            var n = s.Buffer(0.16f);
            var body = new Svf();
            var boards = new Svf();
            float center = 420f * s.Vary(0.15f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                // The heel pitch glides from 155 to 120 Hz over the first 50 ms and holds.
                float hz = Lerp(155, 120, MathF.Min(t / 0.05f, 1f));
                float thud = MathF.Sin(Tau * hz * t) * Env(t, 0.001f, 0.045f) * 0.7f;
                float knock = body.Band(raw, 900, 1.5f) * Env(t, 0.001f, 0.020f) * 0.4f;
                // Only the first 40 samples (1.25 ms) of noise excite the Q 9 board resonance;
                // after that it rings on its own.
                float grain = i < 40 ? raw : 0f;
                float boardWood = boards.Band(grain, center, 9f) * 1.8f;
                n[i] = thud + knock + boardWood;
            }
            return n;
        }

        static float[] Land(Synth s)
        {
            var n = s.Buffer(0.28f);
            var thump = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float hz = Lerp(75, 45, MathF.Min(t / 0.10f, 1f));
                float boom = MathF.Sin(Tau * hz * t) * Env(t, 0.002f, 0.060f);
                float impact = thump.Low(s.Noise(), 600, 0.7f) * Env(t, 0.002f, 0.050f) * 0.7f;
                n[i] = boom + impact;
            }
            return n;
        }

        /// "Wade" and "SwimStroke" share this: a noise swell with a wash of high fizz on top.
        static float[] Water(Synth s, float seconds, float fromHz, float toHz, float attack, float decay, float fizzLevel)
        {
            var n = s.Buffer(seconds);
            var body = new Svf();
            var fizz = new Svf();
            // One draw per take, so the whole sweep shifts by up to ±15%.
            float center = s.Vary(0.15f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                // center here is a jitter factor near 1, not a frequency; it scales the whole
                // sweep.
                float hz = Lerp(fromHz, toHz, t / seconds) * center;
                float swell = body.Band(s.Noise(), hz, 1.2f) * Env(t, attack, decay);
                float sizzle = fizz.High(s.Noise(), 4000, 0.7f) * Env(t, attack * 2f, decay * 1.6f) * s.Grain(i, 50, 1.0f) * fizzLevel;
                n[i] = swell + sizzle;
            }
            return n;
        }

        /// A body landing in water: a falling hiss, a bright smack at the start, a deep wash, and
        /// a cloud of fine drops. Deliberately nothing like the footstep cues, which are dry.
        static float[] Splash(Synth s)
        {
            var n = s.Buffer(0.95f);
            var hiss = new Svf();
            var wash = new Svf();
            var drops = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                // The hiss falls from 1300 to 380 Hz over the first half second, then holds.
                float fall = Lerp(1300, 380, MathF.Min(t / 0.50f, 1f));
                float hss = hiss.Band(s.Noise(), fall, 1.0f) * Env(t, 0.003f, 0.20f);
                float lower = wash.Low(s.Noise(), 250, 0.8f) * Env(t, 0.003f, 0.28f) * 0.8f;
                float fine = drops.High(s.Noise(), 3800, 0.7f) * Env(t, 0.050f, 0.30f) * s.Grain(i, 70, 1.0f) * 0.25f;
                n[i] = hss + lower + fine;
            }
            return n;
        }

        // === combat / tools =================================================================

        /// A swung tool or fist: noise through a band-pass whose centre rises through a half-sine.
        static float[] Swing(Synth s, float seconds, float lowHz, float highHz, float q)
        {
            var n = s.Buffer(seconds);
            var wind = new Svf();
            var heft = new Svf();
            float center = s.Vary(0.12f);
            for (int i = 0; i < n.Length; i++)
            {
                // 0 -> 1 -> 0 over the swing. The phase never goes negative: a fractional power
                // of a negative number is NaN.
                float phase = s.T(i) / seconds;
                // Pow(phase, 0.8) pulls the peak of the half-sine earlier than the midpoint, so
                // the whoosh rises quickly and trails off.
                float shape = MathF.Sin(MathF.PI * MathF.Pow(phase, 0.8f));
                float hz = (lowHz + (highHz - lowHz) * shape) * center;
                float raw = s.Noise();
                // shape is squared for loudness so the edges of the swing are near silent and the
                // sweep's extremes barely sound.
                float whoosh = wind.Band(raw, hz, q) * shape * shape;
                // Shares the same raw sample as the whoosh so the low weight and the band stay
                // correlated.
                float weight = heft.Low(raw, hz * 0.5f, 0.7f) * shape * shape * 0.35f;
                n[i] = whoosh + weight;
            }
            return n;
        }

        static float[] HitFlesh(Synth s)
        {
            var n = s.Buffer(0.24f);
            var body = new Svf();
            var crack = new Svf();
            float tone = 115f * s.Vary(0.15f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                // Pitch glides exponentially from the jittered tone down to 45 Hz with a 40 ms
                // time constant.
                float drop = 45f + (tone - 45f) * MathF.Exp(-t / 0.040f);
                float thud = MathF.Sin(Tau * drop * t) * Env(t, 0.001f, 0.050f) * Peak;
                float raw = s.Noise();
                float thump = body.Low(raw, 900, 0.8f) * Env(t, 0.001f, 0.030f) * 0.6f;
                // Band, not High(): the clack is kept well below the thud so normalisation
                // does not scale the body down.
                float clack = crack.Band(raw, 1800, 1f) * Env(t, 0.0008f, 0.012f) * 0.45f;
                n[i] = thud + thump + clack;
            }
            return n;
        }

        /// Wood struck wood: an inharmonic cluster of partials excited by a noise burst.
        static float[] Wood(Synth s, float fundamental, float seconds, float click, float decay = 1f)
        {
            var n = s.Buffer(seconds);
            var body = new Svf();
            var resonance = new Svf();
            // Inharmonic partial ratios over a jittered fundamental: a bell-like cluster, never a clean tone.
            float f = fundamental * s.Vary(0.12f);
            // Random starting phases per partial keep takes from sharing an identical onset
            // waveform.
            float p1 = s.Unit() * Tau, p2 = s.Unit() * Tau, p3 = s.Unit() * Tau;
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float ping = body.High(raw, 2500, 0.7f) * Env(t, 0.0004f, 0.004f) * click;
                float overtones = MathF.Sin(Tau * f * t + p1) * MathF.Exp(-t / (0.09f * decay)) * 0.6f
                                + MathF.Sin(Tau * f * 2.3f * t + p2) * MathF.Exp(-t / (0.05f * decay)) * 0.35f
                                + MathF.Sin(Tau * f * 3.9f * t + p3) * MathF.Exp(-t / (0.03f * decay)) * 0.20f;
                float board = resonance.Band(raw, 1200, 1f) * Env(t, 0.001f, 0.02f) * 0.3f;
                // Env with a 10 s decay is only a 0.5 ms fade-in, so the partials do not start on
                // a step from their random phases.
                n[i] = ping + overtones * Env(t, 0.0005f, 10f) + board;
            }
            return n;
        }

        /// The grunt and a low descending groan. Keep the variation small.
        static float[] Hurt(Synth s)
        {
            var n = s.Buffer(0.36f);
            var growl = new Svf();
            var rasp = new Svf();
            float tone = s.Vary(0.1f);
            float drop = 0f;
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float snap = 50 + 45 * MathF.Exp(-t / 0.040f);
                float grunt = MathF.Sin(Tau * snap * t) * Env(t, 0.001f, 0.060f) * 0.8f;

                // Sawtooth source: rich in harmonics for the band-pass formants below to act on.
                float hz = Lerp(150, 100, t / 0.36f) * tone;
                // Phase is accumulated per sample rather than computed from t, so the falling
                // pitch does not cause phase jumps.
                drop += hz / SampleRate;
                // Wraps the phase into [0, 1), making 2·drop − 1 a sawtooth in [-1, 1).
                drop -= MathF.Floor(drop);
                float saw = 2f * drop - 1f + s.Noise() * 0.35f;
                float resonance = (growl.Band(saw, 650, 5f) + rasp.Band(saw, 1100, 6f) * 0.7f)
                                   * Env(t, 0.030f, 0.100f) * Peak;
                n[i] = grunt + resonance;
            }
            return n;
        }

        /// The report: a hard crack, a falling low boom, and one late echo.
        static float[] Gunshot(Synth s)
        {
            var n = s.Buffer(1.1f);
            var crack = new Svf();
            var body = new Svf();
            var chest = new Svf();
            var echo = new Svf();
            float tick = s.Vary(0.08f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float snap = crack.High(raw, 1800, 0.7f) * Env(t, 0.0002f, 0.0025f) * 1.6f;
                // Boom pitch falls from 165 Hz toward 55 Hz (scaled by tick) with a 12 ms time
                // constant.
                float boom = (55 + 110 * MathF.Exp(-t / 0.012f)) * tick;
                float thump = MathF.Sin(Tau * boom * t) * Env(t, 0.0006f, 0.045f) * 1.3f;
                float pressure = body.Low(raw, 900, 0.7f) * Env(t, 0.0004f, 0.030f) * 1.1f;
                // A low, slow band felt in the chest rather than heard, well clear of the click.
                float thud = chest.Band(raw, 700, 0.6f) * Env(t, 0.010f, 0.280f) * 0.28f;
                // The reflection: later, quieter and darker than the crack.
                float slap = t > 0.32f ? echo.Band(raw, 1100, 0.8f) * Env(t - 0.32f, 0.004f, 0.090f) * 0.22f : 0f;
                // Tanh soft-clips the summed layers, which can exceed 1 after the 1.4 gain, before
                // normalisation.
                n[i] = MathF.Tanh((snap + thump + pressure + thud + slap) * 1.4f);
            }
            return n;
        }

        /// Metal parts: a bright transient plus a few inharmonic ringing modes. `secondAt` places
        /// a second transient, which is how a mechanical sequence sounds.
        static float[] Metal(Synth s, float seconds, float ringHz, float ringDecay, float click, float secondAt)
        {
            var n = s.Buffer(seconds);
            var pluck = new Svf();
            var ring = new Svf();
            var body = new Svf();
            float f = ringHz * s.Vary(0.08f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float env = Env(t, 0.0003f, 0.003f) * click;
                // secondAt is a fraction of the cue length; 0 disables the second transient, e.g.
                // MagOut's 0.35 × 0.22 s puts it at 77 ms.
                if (secondAt > 0 && t >= secondAt * seconds)
                {
                    float t2 = t - secondAt * seconds;
                    env += Env(t2, 0.0003f, 0.004f) * Peak;
                }
                float metallic = pluck.High(raw, 3000, 0.7f) * env;
                // Noise is gated by the transient envelope before the narrow (Q 18) band, so the
                // mode rings only after a hit; the decay is floored at 1 ms to avoid dividing by
                // zero.
                float chime = ring.Band(raw * env * 6f, f, 18f) * MathF.Exp(-t / MathF.Max(ringDecay, 0.001f)) * 0.8f;
                float body2 = body.Band(raw, 600, 1f) * Env(t, 0.001f, 0.012f) * 0.25f;
                n[i] = metallic + chime + body2;
            }
            return n;
        }

        /// The pistol's slide: a dry rake across the action, then the bolt snapping shut.
        static float[] SlideRack(Synth s)
        {
            var n = s.Buffer(0.30f);
            var rasp = new Svf();
            var snapTone = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                // The rasp swells and fades over the travel.
                float rake = t < 0.12f ? rasp.Band(raw, Lerp(2200, 3200, t / 0.12f), 2f) * 0.35f * MathF.Sin(MathF.PI * t / 0.12f) : 0f;
                // t2 is negative until 160 ms, 40 ms after the rake ends, leaving a gap before the
                // snap.
                float t2 = t - 0.16f;
                float snap = t2 >= 0 ? Env(t2, 0.0003f, 0.006f) : 0f;
                // The 0.4 floor keeps a faint band of noise under the clack; the final factor
                // silences it before the bolt lands at 160 ms.
                float clack = snapTone.Band(raw * (0.4f + snap * 6f), 1700, 6f) * MathF.Exp(-MathF.Max(0f, t - 0.16f) / 0.03f) * (t >= 0.16f ? 1f : 0f);
                n[i] = rake + clack + s.Noise() * snap * 0.6f;
            }
            return n;
        }

        static float[] BulletImpact(Synth s)
        {
            var n = s.Buffer(0.25f);
            var crack = new Svf();
            var dust = new Svf();
            var thud = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float strike = crack.High(raw, 2200, 0.7f) * Env(t, 0.0003f, 0.004f);
                float spall = dust.High(raw, 4200, 0.7f) * Env(t, 0.004f, 0.050f) * s.Grain(i, 40, 0.9f) * 0.35f;
                float wood = thud.Low(raw, 400, 0.8f) * Env(t, 0.001f, 0.020f) * 0.6f;   // nearly every prop is bark/wood
                n[i] = strike + spall + wood;
            }
            return n;
        }

        /// Timber coming down: a groaning creak and the crack of the trunk giving way.
        static float[] TreeCreak(Synth s)
        {
            var n = s.Buffer(1.8f);
            var body = new Svf();
            var board = new Svf();
            var ping = new Svf();
            float tone = s.Vary(0.12f);
            float nextPulse = 0f;
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float pulse = 0f;
                // Pulses are single-sample impulses at jittered intervals, each ringing the two
                // high-Q bands.
                if (t >= nextPulse)
                {
                    pulse = 0.5f + s.Unit();
                    // The interval shortens as the fibres go: 14 Hz opening speeding up to 70.
                    float rate = 14f + 55f * (t / 1.8f);
                    // The interval is 1/rate scaled by 0.6 .. 1.4; e.g. at t = 0.9 s rate is 41.5
                    // Hz, a gap of 14 .. 34 ms.
                    nextPulse = t + (1f / rate) * (0.6f + s.Unit() * 0.8f);
                }
                float groan = (body.Band(pulse, 230 * tone, 14f) + board.Band(pulse, 610 * tone, 10f) * 0.6f) * 3f;
                // Fades in over 200 ms and out over the last 350 ms; at t = 1.8 s the second
                // factor is 0.
                float swell = MathF.Min(t / 0.20f, 1f) * MathF.Min((1.8f - t) / 0.35f, 1f);
                // Crackle probability starts at 2% per sample and decays with a 120 ms time
                // constant.
                float sniff = s.Unit() < MathF.Exp(-t / 0.12f) * 0.02f ? s.Noise() * 3f : 0f;
                float split = ping.Band(sniff, 2800, 2f);
                n[i] = groan * swell + split;
            }
            return n;
        }

        /// The tree meeting the ground: the deepest impact in the game, then the canopy settling.
        static float[] TreeCrash(Synth s)
        {
            var n = s.Buffer(2.4f);
            var boom = new Svf();
            var canopy = new Svf();
            var settle = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float raw = s.Noise();
                float dull = boom.Low(raw, 180, 0.8f) * Env(t, 0.005f, 0.50f) * 1.4f;
                float drop = 30 + 18 * MathF.Exp(-t / 0.150f);
                float thump = MathF.Sin(Tau * drop * t) * Env(t, 0.002f, 0.25f) * Peak;
                float through = canopy.Band(raw, 700, 1f) * Env(t, 0.005f, 0.22f) * 0.5f;
                float last = s.Unit() < Env(t, 0.010f, 0.300f) * 0.03f ? s.Noise() * 3f : 0f;
                float leaves = settle.Band(last, 2400, 2f) * 0.7f;
                n[i] = dull + thump + through + leaves;
            }
            return n;
        }

        /// Planting it: a dull thud, and the ground taking the weight.
        static float[] Place(Synth s)
        {
            // Builds on the Wood render, which draws from the same Synth first, so its random
            // numbers come before the earth noise in the stream.
            var n = Wood(s, fundamental: 210, seconds: 0.36f, click: 0.2f, decay: 1.4f);
            var earth = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float pound = 70 + 25 * MathF.Exp(-t / 0.050f);
                float thump = MathF.Sin(Tau * pound * t) * Env(t, 0.001f, 0.080f) * Peak;
                float ground = earth.Low(s.Noise(), 1500, 0.7f) * Env(t, 0.001f, 0.030f) * 0.3f;
                n[i] += thump + ground;
            }
            return n;
        }

        /// The whole thing coming down at once: a low rumble and a scatter of the pieces.
        static float[] PieceBreak(Synth s)
        {
            var n = s.Buffer(1.0f);
            var rubble = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                n[i] = rubble.Low(s.Noise(), 300, 0.8f) * Env(t, 0.003f, 0.250f);
            }
            // Five independent knocks scattered over the first 400 ms: the debris settling.
            for (int k = 0; k < 5; k++)
            {
                // Each knock is a fresh Wood render with its own fundamental in 250 .. 600 Hz, all
                // drawn from this take's stream.
                var hit = Wood(s, fundamental: 250 + s.Unit() * 350, seconds: 0.30f, click: 1.0f, decay: 0.8f);
                // Knock offsets fall in the first 0.4 × 32000 = 12800 samples; a 0.30 s knock
                // starting late is cut at the buffer end by the loop bound.
                int at = (int)(s.Unit() * 0.4f * SampleRate);
                float volume = 0.5f + s.Unit() * 0.5f;
                for (int j = 0; j < hit.Length && at + j < n.Length; j++) n[at + j] += hit[j] * volume;
            }
            return n;
        }

        /// Taking something: a two-note rise.
        static float[] Pickup(Synth s)
        {
            var n = s.Buffer(0.20f);
            float basis = 820f * s.Vary(0.04f);
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float first = Blip(t, hz: basis, start: 0f, decay: 0.030f);
                // 1.5 × basis is a fifth above; the second note starts 65 ms in.
                float second = Blip(t, hz: basis * 1.5f, start: 0.065f, decay: 0.045f);
                n[i] = first + second;
            }
            return n;
        }

        /// The completion fanfare: two bell-like notes rising a fifth.
        static float[] CraftDone(Synth s)
        {
            var n = s.Buffer(1.0f);
            var ratios = new float[] { 1f, 2f, 2.76f, 5.4f };   // fundamental, octave, inharmonic, high
            var weight = new float[] { 1f, 0.5f, 0.35f, 0.15f };
            var decay = new float[] { 0.5f, 0.3f, 0.2f, 0.08f };
            var notes = new (float hz, float start)[]
            {
                (587f, 0f), (880f, 0.13f),                        // the rise: a fifth
            };
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float sum = 0f;
                foreach (var (hz, start) in notes)
                {
                    float tt = t - start;
                    // A note contributes nothing before its start, so the second bell enters 130
                    // ms in.
                    if (tt < 0f) continue;
                    for (int h = 0; h < ratios.Length; h++)
                        sum += MathF.Sin(Tau * hz * ratios[h] * tt) * weight[h] * Env(tt, 0.002f, decay[h]);
                }
                n[i] = sum;
            }
            return n;
        }

        /// A click: almost nothing, which is the point.
        static float[] UiClick(Synth s)
        {
            var n = s.Buffer(0.05f);
            var crisp = new Svf();
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float tone = MathF.Sin(Tau * 1900 * t) * Env(t, 0.0005f, 0.008f) * 0.6f;
                float snap = crisp.High(s.Noise(), 4000, 0.7f) * Env(t, 0.0003f, 0.003f) * 0.4f;
                n[i] = tone + snap;
            }
            return n;
        }

        // === voices =========================================================================
        // A voice is a sawtooth glottal source, re-levelled at random every cycle, through two
        // band-pass formants, with a little breath noise on top.

        static float[] Voice(Synth s, float seconds, float fromHz, float toHz,
                             float f1From, float f1To, float f2From, float f2To, float breath)
        {
            var n = s.Buffer(seconds);
            var formant1 = new Svf();
            var formant2 = new Svf();
            var hiss = new Svf();
            float range = s.Vary(0.12f);
            float phase = 0f;          // 0..1 within the current glottal cycle
            float amplitude = 1f;      // per-cycle jitter: a voice is never the same twice
            float tremble = s.Unit() * Tau;       // where the wavering starts in its cycle
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float progress = t / seconds;
                // Rises then falls (a half-sine), which is the arc of a zombie sound, with a
                // slow waver on top.
                float hz = Lerp(fromHz, toHz, MathF.Sin(MathF.PI * progress)) * range
                         * (1f + 0.04f * MathF.Sin(Tau * 0.7f * t + tremble));

                float previous = phase;
                phase += hz / SampleRate;
                // Amplitude is redrawn only at a cycle boundary, in 0.35 .. 1.25, so each glottal
                // pulse has its own level.
                if (phase >= 1f) { phase -= 1f; amplitude = 0.35f + s.Unit() * 0.9f; }

                // Uses the phase before the increment, so the wrap lands at the drop of the
                // sawtooth rather than one sample late.
                float glottal = (2f * previous - 1f) * amplitude + s.Noise() * breath;
                float sample = formant1.Band(glottal, Lerp(f1From, f1To, progress), 6f)
                             + formant2.Band(glottal, Lerp(f2From, f2To, progress), 7f) * 0.6f
                             + hiss.Band(s.Noise(), 1300, 1f) * breath * 0.3f;

                // Fades in over the first 20% and out over the last 30%; at t = seconds the edge
                // is 0.
                float edge = MathF.Min(t / (seconds * 0.2f), 1f) * MathF.Min((seconds - t) / (seconds * 0.3f), 1f);
                // Tanh at 2.2× gain rounds the high-Q formant peaks into a saturated growl.
                n[i] = MathF.Tanh(sample * 2.2f) * edge;
            }
            return n;
        }

        /// A heartbeat: the pump as a low sine plus its octave, then the wall of tissue as a
        /// low-passed thump that decays with the beat.
        static float[] Heart(Synth s, float seconds, float hz, float decay, float body)
        {
            var n = s.Buffer(seconds);
            var tissue = new Svf();
            float rate = hz * s.Vary(0.05f);
            float phase = 0f;                    // cycles, integrated so the pitch can fall smoothly
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                // A beat dips as it lands (the ventricle emptying) and stays low until the next one.
                float f = rate * (1f - 0.25f * (1f - MathF.Exp(-t / 0.050f)));
                // Integrated phase keeps the sine continuous while its frequency changes.
                phase += f / SampleRate;
                float pulse = Env(t, 0.006f, decay);
                float pump = (MathF.Sin(Tau * phase) + 0.45f * MathF.Sin(2 * Tau * phase)) * pulse;
                float wall = tissue.Low(s.Noise(), 160, 0.9f) * Env(t, 0.003f, decay * 0.6f) * body * 4f;
                n[i] = MathF.Tanh((pump + wall) * 1.4f);
            }
            return n;
        }

        /// Breath: FILTERED noise only, with no pitch. Inhale is wide open throat and whistles on
        /// the way in; exhale is narrower and darker.
        static float[] Breath(Synth s, float seconds, float throat, float mouth, float whistle)
        {
            var n = s.Buffer(seconds);
            var low = new Svf();
            var high = new Svf();
            var fizz = new Svf();
            var whistleSvf = new Svf();
            float shift = s.Vary(0.08f);
            // Only inhale is passed a whistle above 0.1 (0.18 against 0.04), so this picks the
            // envelope by cue.
            bool fills = whistle > 0.1f;         // inhale: a plosive onset, not a gentle swell
            for (int i = 0; i < n.Length; i++)
            {
                float t = s.T(i);
                float shape = fills
                    ? MathF.Pow(MathF.Sin(MathF.PI * MathF.Pow(t / seconds, 0.7f)), 1.5f)
                    : MathF.Pow(MathF.Sin(MathF.PI * MathF.Pow(t / seconds, 1.8f)), 1.2f) * MathF.Exp(-t / seconds * 0.8f);
                // A shallow grain depth of 0.3 keeps the gain in 0.7 .. 1.
                float raw = s.Noise() * s.Grain(i, 40, 0.3f);
                float air = low.Band(raw, throat * shift, 3f) + high.Band(raw, mouth * shift, 4f) * 0.6f
                          + fizz.High(raw, 4500, 0.7f) * 0.15f
                          + whistleSvf.Band(raw, mouth * 1.6f * shift, 18f) * whistle * 2f;  // the high breath whistles
                n[i] = air * shape;
            }
            return n;
        }

        // === building blocks ================================================================

        /// Attack-decay envelope: a linear rise over `attack`, then an exponential decay.
        static float Env(float t, float attack, float decay)
            => t < attack ? t / attack : MathF.Exp(-(t - attack) / decay);

        /// <summary>
        /// t is clamped, so sweeps hold their end value once time passes the sweep length.
        /// </summary>
        static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        /// One enveloped sine tick with a little of its octave.
        static float Blip(float t, float hz, float start, float decay)
        {
            float tt = t - start;
            return tt < 0f ? 0f
                : (MathF.Sin(Tau * hz * tt) + 0.2f * MathF.Sin(Tau * hz * 2 * tt)) * Env(tt, 0.0030f, decay);
        }

        /// Normalise to `Peak` and fade the last 5 ms so no cue ends on a step: a click at the
        /// tail of a one-shot is the single most common reason synthesised sounds come out harsh.
        static void Normalise(float[] samples)
        {
            float peak = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                // One non-finite sample would turn the whole buffer to NaN, so it is zeroed.
                if (!float.IsFinite(samples[i])) samples[i] = 0f;
                peak = MathF.Max(peak, MathF.Abs(samples[i]));
            }
            // A silent or near-silent buffer is left unscaled; dividing by a near-zero peak would
            // blow noise up to full level.
            if (peak <= 1e-6f) return;
            float gain = Peak / peak;
            for (int i = 0; i < samples.Length; i++) samples[i] *= gain;

            // SampleRate / 200 is 160 samples, 5 ms; Math.Min keeps the fade inside buffers
            // shorter than that.
            int fade = Math.Min(samples.Length, SampleRate / 200);
            // Ramps gain from 0 at the last sample up toward 1 at 160 samples from the end.
            for (int i = 0; i < fade; i++)
                samples[samples.Length - 1 - i] *= i / (float)fade;
        }

        /// State-variable filter, chosen over a naive biquad because it stays
        /// stable at the band-pass settings used here and sweeps cleanly.
        struct Svf
        {
            float _ic1, _ic2;

            public float Low(float x, float hz, float q) => Run(x, hz, q).low;
            public float Band(float x, float hz, float q) => Run(x, hz, q).band;
            public float High(float x, float hz, float q) => Run(x, hz, q).high;

            (float low, float band, float high) Run(float x, float hz, float q)
            {
                // The cutoff is clamped to 10 Hz .. 0.45 × SampleRate (14.4 kHz) because
                // tan(π·hz/SampleRate) grows without bound as hz nears Nyquist (16 kHz); e.g. 4500
                // Hz gives g = tan(π·0.1406) ≈ 0.47.
                float g = MathF.Tan(MathF.PI * Math.Clamp(hz, 10f, SampleRate * 0.45f) / SampleRate);
                // Q is floored at 0.05 so k = 1/q stays finite; a zero or negative q would
                // otherwise divide by zero or flip the damping sign.
                float k = 1f / MathF.Max(q, 0.05f);
                float a1 = 1f / (1f + g * (g + k));
                float a2 = g * a1;
                float a3 = g * a2;
                float v3 = x - _ic2;
                float v1 = a1 * _ic1 + a2 * v3;
                float v2 = _ic2 + a2 * _ic1 + a3 * v3;
                // Trapezoidal integrator state update: each state is advanced as 2·v − old, which
                // is what keeps the filter stable while hz and q change every sample.
                _ic1 = 2f * v1 - _ic1;
                _ic2 = 2f * v2 - _ic2;
                // Low, band and high come from one update, so calling Low, Band or High on the
                // same Svf steps the filter once each; every voice in this file keeps one Svf per
                // output for that reason.
                return (v2, v1, x - k * v1 - v2);
            }
        }

        /// One take's private generators, seeded so every render is exactly reproducible.
        sealed class Synth
        {
            readonly Random _rng;
            float _grain = 1f;

            public Synth(Random rng) { _rng = rng; }

            /// <summary>
            /// At least one sample, so a zero or negative duration still yields a buffer that
            /// Normalise and the loops can handle.
            /// </summary>
            public float[] Buffer(float seconds) => new float[Math.Max(1, (int)(seconds * SampleRate))];

            public float T(int i) => i / (float)SampleRate;

            /// White noise in [-1, 1].
            public float Noise() => (float)(_rng.NextDouble() * 2.0 - 1.0);

            /// Uniform in [0, 1), for jitter that must not be symmetric.
            public float Unit() => (float)_rng.NextDouble();

            /// Multiplicative jitter around 1.
            public float Vary(float amount) => 1f + Noise() * amount;

            /// Holds one amplitude for `length` samples, then draws the next: the ragged
            /// gain that makes granular sounds grainy rather than a constant hiss level.
            public float Grain(int i, int length, float depth)
            {
                // The first draw happens at i = 0, so a grain value never carries over from a
                // previous buffer that used the same Synth at a different index.
                if (i % length == 0)
                {
                    float r = Unit();
                    // r² skews the gain toward 1 − depth: with depth 0.6 and r = 0.5 the gain is 1
                    // − 0.6·0.75 = 0.55, and it only reaches 1 as r nears 1.
                    _grain = 1f - depth * (1f - r * r);
                }
                return _grain;
            }
        }
    }
}
