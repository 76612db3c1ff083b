namespace Zalteno.Core.Debug.Tests
{
    using Godot;
    using Zalteno.Core.Actor.Mind;
    using Zalteno.Core.Bots;
    using Zalteno.Core.Stats.Skills;
    using Zalteno.Core.World;
    using Zalteno.Core.World.Fx;
    using Zalteno.Core.World.Life;

    /// <summary>Aggression, tracks and trails, wits and instincts.</summary>
    public static class TrackingTests
    {
        /// <summary>Adds the tracking and scent tests to <paramref name="suite"/>.</summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("the aggression meter settles to its baseline, rises in sight of prey, jumps when hurt and runs warmer at night", MeterMoves);
            suite.Test("a zombie prefers players to bots, and turns on an animal only when frenzied", ZombiePreference);
            suite.Test("an angrier hunter thinks again sooner and switches prey more readily", AngerRethinks);
            suite.Test("a temper starts at its baseline, a blow before that only counts with a starting level, and rethinks come due", TemperPart);
            suite.Test("a track fades with age and holds best in soft ground; a skilled reader makes out fainter ones", SpoorLegibility);
            suite.Test("following a trail finds the freshest readable mark, then newer marks of the same animal", SpoorFollows);
            suite.Test("old marks are pruned", SpoorPrunes);
            suite.Test("a trail follower picks up a trail, walks it mark by mark to the newest, then loses it", FollowerWalksTrail);
            suite.Test(
                "wits: one sharpness for animals and bots, the same numbers either reads",
                WitsPart);
            suite.Test(
                "instincts: a runner flees straight away, but round the sea and not up a cliff",
                EscapeInstinct);

            suite.Test("faint tracks on firm ground show only to a trained eye, stronger and longer the more skilled", FaintTracks);
            suite.Test("the Tracking skill trains on trails and sharpens the eye", TrackingSkill);
            suite.Test("a bot's stance sets its temper; anger widens its look round and lengthens its chases", BotTemper);
            suite.Test(
                "a bot sees and hears by the shared senses: daylight, dark, crouching, facing and the ground in the way",
                BotSeesLikeAnyone);
        }

        private static void MeterMoves()
        {
            var baseline = 0.3f;

            // With nothing about it, it settles to its baseline
            var level = 0.9f;
            // 600 steps of 0.1 s make a minute, long enough to fall from 0.9 to within 1e-4 of the
            // baseline.
            for (var i = 0; i < 600; i++)
            {
                level = Aggression.Step(level, baseline, 0.1f, false, false);
            }

            SelfTest.Assert.Near(baseline, level, 1e-4f, "with nothing about it settles to its baseline");

            // Ten seconds in sight of prey works it up, a blow more so
            var riled = Aggression.Step(baseline, baseline, 10f, true, false);
            SelfTest.Assert.True(riled > baseline + 0.3f, $"ten seconds in sight of prey works it up ({riled:0.00})");
            // A blow adds 0.3: from 0.3 it goes to 0.6.
            SelfTest.Assert.Near(baseline + 0.3f, Aggression.Hurt(baseline), 1e-5f, "a blow jumps it at once");
            // 0.9 + 0.3 would be 1.2. It is capped at 1.
            SelfTest.Assert.Near(1f, Aggression.Hurt(0.9f), 1e-5f, "never past 1");

            // At night it rests warmer
            var night = baseline;
            // The same minute, but at night. The resting level is then baseline + 0.12 = 0.42.
            for (var i = 0; i < 600; i++)
            {
                night = Aggression.Step(night, baseline, 0.1f, false, true);
            }

            SelfTest.Assert.Near(baseline + 0.12f, night, 1e-4f, "at night it rests warmer");
        }

        private static void ZombiePreference()
        {
            var species = AnimalDatabase.Get("zombie");
            SelfTest.Assert.True(AnimalBrain.HasTemper(species), "zombies have an aggression meter");
            SelfTest.Assert.True(
                species.AggressionBase > 0f && species.AggressionBase < species.AnimalsFromAggression,
                "a zombie at rest is calmer than the frenzy that takes animals");

            // The order holds at any real aggression: a player over a bot over an animal (-inf = won't)
            foreach (var level in new[] { 0f, species.AggressionBase, 1f })
            {
                var player = Aggression.PreyWeight(PreyKind.Player, level, species.AnimalsFromAggression);
                var bot = Aggression.PreyWeight(PreyKind.Bot, level, species.AnimalsFromAggression);
                var animal = Aggression.PreyWeight(PreyKind.Animal, level, species.AnimalsFromAggression);
                SelfTest.Assert.True(player > bot, $"at {level:0.00} a player beats a bot");
                SelfTest.Assert.True(bot > animal, $"at {level:0.00} a bot beats an animal");

                // a sense decides among like targets; preference only orders them
                SelfTest.Assert.True(
                    player - bot < 1f,
                    "preference orders, it does not overrule a sense: a seen bot (3) beats a heard player (2 + preference)");
            }

            // A zombie at rest does not want to eat a deer, however close it stands, but a frenzied one will
            SelfTest.Assert.True(
                float.IsNegativeInfinity(Aggression.PreyWeight(PreyKind.Animal, species.AggressionBase, species.AnimalsFromAggression)),
                "a zombie at rest ignores animals altogether");
            SelfTest.Assert.True(Aggression.TakesAnimals(1f, species.AnimalsFromAggression), "a frenzied one goes for them");
            // Aggression never goes past 1, so a threshold of 2 can never be reached. That makes 2
            // stand for a species that never takes animals.
            SelfTest.Assert.False(Aggression.TakesAnimals(1f, 2f), "a species without the setting never does");

            // Aggression is a zombie setting only: a deer has none
            SelfTest.Assert.False(
                AnimalBrain.HasTemper(AnimalDatabase.Get("deer")),
                "a deer has no aggression meter");
        }

        private static void AngerRethinks()
        {
            // An angrier hunter thinks again sooner, and jitter keeps a horde's members
            // from all breaking off together
            SelfTest.Assert.True(
                Aggression.RethinkSeconds(1f, 0.5f) < Aggression.RethinkSeconds(0f, 0.5f),
                "a frenzied hunter thinks again sooner");
            // The second argument is the jitter. A larger one must lengthen the wait, so members
            // of a horde fall out of step.
            SelfTest.Assert.True(
                Aggression.RethinkSeconds(0.5f, 0f) < Aggression.RethinkSeconds(0.5f, 1f),
                "the jitter spreads a horde's rethinks");

            // And a frenzied one needs a smaller margin to take up a better target
            SelfTest.Assert.True(
                Aggression.SwitchMargin(1f) < Aggression.SwitchMargin(0f),
                "and needs less of a better target to switch");
            // A margin of zero would let two equal targets swap at every rethink.
            SelfTest.Assert.True(
                Aggression.SwitchMargin(1f) > 0f,
                "but some, so it does not flicker between two equals");
        }

        private static void SpoorLegibility()
        {
            var snow = Spoor.GroundEase(SurfaceKind.Snow);
            var grass = Spoor.GroundEase(SurfaceKind.Grass);
            var road = Spoor.GroundEase(SurfaceKind.Tarmac);
            SelfTest.Assert.True(snow > grass && grass > road, "snow keeps a track better than grass, grass better than a road");

            // Fresh marks are plain, old ones faded, and at the end there is nothing
            SelfTest.Assert.True(
                Spoor.Legibility(0, grass) > Spoor.Legibility(300, grass),
                "a mark fades with age");
            // 900 seconds is old enough to fade even in snow, where marks hold best.
            SelfTest.Assert.Near(0f, Spoor.Legibility(900, snow), 1e-6f, "and is gone at the end");

            // Anyone reads a fresh print in snow; an untrained eye misses one in grass; a master reads an old one there
            SelfTest.Assert.True(Spoor.Readable(Spoor.Legibility(10, snow), 0f), "anyone reads a fresh print in snow");
            SelfTest.Assert.False(Spoor.Readable(Spoor.Legibility(10, grass), 0f), "an untrained eye misses one in grass");
            // 300 seconds is the five minutes in the message.
            SelfTest.Assert.True(Spoor.Readable(Spoor.Legibility(300, grass), 1f), "a master tracker reads a five-minute-old one in grass");
            SelfTest.Assert.False(Spoor.Readable(Spoor.Legibility(10, road), 1f), "nobody follows a track over tarmac");
        }

        private static void SpoorFollows()
        {
            var deer = AnimalDatabase.Get("deer");
            var wolf = AnimalDatabase.Get("wolf");
            var spoor = new Spoor();

            // A deer's trail, past a wolf that crossed it earlier nearer the hunter
            var mud = Spoor.GroundEase(SurfaceKind.Mud);
            for (var i = 0; i <= 10; i += 1)
            {
                // Deer marks lie at x = 0, 4, ..., 40, laid at times 100 to 200. At now = 220
                // their ages run from 20 to 120. Within 30 m of the origin the newest is at x =
                // 28, laid at 170.
                spoor.Add(new SpoorPoint(7, deer, new Vector3(i * 4, 0, 0), 100 + (i * 10), mud));
            }

            // The wolf mark is only about 3.6 m from the origin, nearer than any deer mark but
            // one. Laid at 50, it is 170 old at now, so freshness, not nearness, decides.
            spoor.Add(new SpoorPoint(9, wolf, new Vector3(2, 0, 3), 50, mud));
            SelfTest.Assert.Equal(12, spoor.Count, "all marks held");

            // Reading the deer's trail by a hunter at the start finds its freshest print within reach,
            // which is the last one it passed
            var now = 220.0;
            SelfTest.Assert.True(spoor.Freshest(Vector3.Zero, 30f, now, 0.5f, -1, null, out var start), "a trail is found");
            SelfTest.Assert.Equal(7, start.Animal, "the deer's, being fresher than the wolf's");
            SelfTest.Assert.True(start.Position.X > 20, $"the newest mark within reach, toward where it went (x={start.Position.X:0})");

            // Stepping its way along the trail, to the next mark further on
            var moved = spoor.Freshest(start.Position, 30f, now, 0.5f, start.Time, point => point.Animal == 7, out var onward);
            SelfTest.Assert.True(moved, "the trail goes on");
            SelfTest.Assert.True(onward.Time > start.Time && onward.Position.X > start.Position.X, "to a newer mark further on");

            // A hunter for wolves finds the wolf's, not the deer's, and none where there is nothing
            var taken = spoor.Freshest(Vector3.Zero, 30f, now, 0.5f, -1, new System.Func<SpoorPoint, bool>(point => ReferenceEquals(point.Species, wolf)), out var wolves);
            SelfTest.Assert.True(taken, "a hunt for wolves finds the wolf's");
            SelfTest.Assert.Equal(9, wolves.Animal, "and only the wolf's");
            // x = 500 is 460 m past the last deer mark, far outside the 30 m reach, so even a
            // master's eye finds nothing.
            SelfTest.Assert.False(spoor.Freshest(new Vector3(500, 0, 0), 30f, now, 1f, -1, null, out _), "nothing far from any trail");
        }

        private static void SpoorPrunes()
        {
            var spoor = new Spoor();
            var deer = AnimalDatabase.Get("deer");
            spoor.Add(new SpoorPoint(1, deer, Vector3.Zero, 0, 1f));
            spoor.Add(new SpoorPoint(1, deer, new Vector3(4, 0, 0), 900, 1f));
            // At time 940 the first mark is 940 old and the second only 40, so exactly one of them
            // is past the age limit.
            spoor.Prune(940);
            SelfTest.Assert.Equal(1, spoor.Count, "the mark past its age is gone, the fresh one kept");
        }

        private static void FaintTracks()
        {
            var dirt = Spoor.GroundEase(SurfaceKind.Dirt);
            SelfTest.Assert.Near(0f, SnowTracks.FaintStrength(0f, dirt), 1e-6f, "an untrained eye sees nothing on dirt");
            SelfTest.Assert.Near(0f, SnowTracks.FaintStrength(0.2f, Spoor.GroundEase(SurfaceKind.Tarmac)), 1e-6f, "a novice sees nothing on a road");
            var novice = SnowTracks.FaintStrength(0.25f, dirt);
            var master = SnowTracks.FaintStrength(1f, dirt);
            SelfTest.Assert.True(novice > 0 && master > novice, $"a trained eye sees them, a master more clearly ({novice:0.00} < {master:0.00})");
            SelfTest.Assert.True(master < 1f, "never as plain as a print in snow");
            SelfTest.Assert.True(SnowTracks.FaintHold(1f) > SnowTracks.FaintHold(0.1f), "and for longer");
        }

        private static void TrackingSkill()
        {
            var skill = SkillDatabase.Get("tracking");
            SelfTest.Assert.True(skill != null && skill.Xp.ContainsKey("trailMeter") && skill.Effects.ContainsKey("spoorSight"),
                "the skill is in the table, trained by trailMeter, giving spoorSight");

            var set = new SkillSet();
            SelfTest.Assert.Near(0f, set.Effect("tracking", "spoorSight"), 1e-6f, "an untrained character sees no faint tracks");
            set.Set("tracking", SkillDatabase.MaxLevel / 2, 0f);
            SelfTest.Assert.Near(0.5f, set.Effect("tracking", "spoorSight"), 0.02f, "half way, half the sight");
        }

        private static void BotTemper()
        {
            // Stance sets the resting temper and how calm the bot is
            SelfTest.Assert.True(
                BotCombat.AggressionBaseline(BotStance.Passive) < BotCombat.AggressionBaseline(BotStance.Defensive) &&
                BotCombat.AggressionBaseline(BotStance.Defensive) < BotCombat.AggressionBaseline(BotStance.Aggressive),
                "passive < defensive < aggressive");
            // 0.45 is the level at which a bot goes for wolves. A blow adds 0.3, so the defensive
            // baseline must sit between 0.15 and 0.45 for both of these checks to hold.
            SelfTest.Assert.True(
                BotCombat.AggressionBaseline(BotStance.Defensive) < 0.45f,
                "a calm defensive bot leaves wolves be");
            SelfTest.Assert.True(
                Aggression.Hurt(BotCombat.AggressionBaseline(BotStance.Defensive)) >= 0.45f,
                "until one bites it");

            // With drive: angrier looks further round and keeps at it
            SelfTest.Assert.True(BotCombat.ScanFactor(1f) > 1f && BotCombat.ScanFactor(0f) < 1f, "anger widens how far it looks for a fight");
            SelfTest.Assert.True(BotCombat.ChaseFactor(1f) > BotCombat.ChaseFactor(0f), "and how long it keeps up a chase");
        }

        private static void BotSeesLikeAnyone()
        {
            var eyes = new BotEyes();
            eyes.Place(Vector3.Zero, (float)(-Mathf.Pi / 2)); // facing +x
            var flat = new Ground(false);
            var ridge = new Ground(true);
            var noon = Ambience.Noon;
            // A copy of noon with only the daylight changed, so darkness is the one difference
            // between the two checks.
            var dark = noon with { Daylight = 0f };

            // A bot sees a walking player 100 m off; in the dark only a near one, and not past a ridge nor at its back
            SelfTest.Assert.True(Senses.CanSee(flat, eyes, PlayerAt(100f, moving: true), in noon, out _, out _), "a bot sees a walking player 100 m off at noon");
            SelfTest.Assert.False(Senses.CanSee(flat, eyes, PlayerAt(100f, moving: true), in dark, out _, out _), "but not in the dark");
            SelfTest.Assert.True(Senses.CanSee(flat, eyes, PlayerAt(25f), in dark, out _, out _), "where it still sees one 25 m off");
            SelfTest.Assert.False(Senses.CanSee(flat, eyes, PlayerAt(80f, crouched: true), in noon, out _, out _), "a crouched player 80 m off is missed");

            // Clears what the earlier checks saw, so that a past sighting cannot carry into the
            // next check.
            eyes.SightMemo.Forget();
            // The ridge, 6 m high between x = 40 and 50, stands between the bot at the origin and
            // the player at 90.
            SelfTest.Assert.False(Senses.CanSee(ridge, eyes, PlayerAt(90f, moving: true), in noon, out _, out _), "a ridge hides a player");

            eyes.SightMemo.Forget();
            eyes.Place(Vector3.Zero, (float)(Mathf.Pi / 2)); // now facing -x
            // With the bot now facing -x, the player at +30 is straight behind it.
            SelfTest.Assert.False(Senses.CanSee(flat, eyes, PlayerAt(30f), in noon, out _, out _), "nor does it see behind itself");

            // Behind it, it still hears someone walking close
            SelfTest.Assert.True(Senses.CanHear(eyes, PlayerAt(4f, moving: true), in noon), "but it hears someone walking up behind it");
        }

        private static void TemperPart()
        {
            var temper = new Temper();
            SelfTest.Assert.False(temper.IsSet, "unset until first settled");

            // A blow before the temper is set, with nothing to start from, is ignored (an animal's)
            temper.Provoke(float.NaN);
            SelfTest.Assert.False(temper.IsSet, "a blow before the first tick, with nothing to start from, is ignored (an animal's)");

            // A bot's starts from its stance baseline
            temper.Provoke(0.35f);
            SelfTest.Assert.Near(0.65f, temper.Level, 1e-5f, "a bot's starts from its stance baseline");

            // The first settle starts it at its baseline and schedules a rethink
            var fresh = new Temper();
            // 101 ticks of 0.1 s make 10.1 s in all. So the rethink interval for level 0.55 with
            // jitter 0.5 must come in under that, but be longer than the first tick.
            fresh.Settle(0.55f, 0.1f, false, false, 0.5f);
            SelfTest.Assert.Near(0.55f, fresh.Level, 0.01f, "the first tick starts it at the baseline");
            SelfTest.Assert.False(fresh.RethinkDue, "and schedules its first rethink");
            for (var i = 0; i < 100; i += 1)
            {
                fresh.Settle(0.55f, 0.1f, false, false, 0.5f);
            }

            SelfTest.Assert.True(fresh.RethinkDue, "ten seconds on, a rethink is due");
            fresh.Rethought(0.5f);
            SelfTest.Assert.False(fresh.RethinkDue, "until it has rethought");
            SelfTest.Assert.Near(Aggression.SwitchMargin(fresh.Level), fresh.SwitchMargin, 1e-6f, "its rules are the shared ones");
        }

        private static void FollowerWalksTrail()
        {
            var deer = AnimalDatabase.Get("deer");
            var spoor = new Spoor();

            // A deer's marks, lying east
            for (var index = 0; index <= 20; index += 1)
            {
                // Marks at x = 0 to 80 every 4 m, laid at times 100 to 200 every 5. The last one,
                // at x = 80, is where the walk has to end.
                spoor.Add(new SpoorPoint(-7, deer, new Vector3(index * 4f, 0, 0), 100 + (index * 5.0), 1f));
            }

            var follower = new TrailFollower();
            var at = Vector3.Zero;
            SelfTest.Assert.Equal(TrailStep.PickedUp, follower.Advance(spoor, at, 30f, 220, 0.5f, _ => true, out var first), "the trail is picked up");
            SelfTest.Assert.True(follower.Following && follower.Animal == -7, "on the deer's trail (ids are negative west and south of the origin)");

            // Following it to the last print and onward until there is nothing newer
            var steps = 0;
            TrailStep step;
            do
            {
                at = first.Position;
                step = follower.Advance(spoor, at, 30f, 220, 0.5f, _ => true, out first);
                steps += 1;
            }
            while (step == TrailStep.Onward && steps < 50);

            SelfTest.Assert.True(steps > 1, "walked on mark by mark, not picked up afresh at every look");
            SelfTest.Assert.Equal(TrailStep.Lost, step, "it runs out at the newest mark");
            // 20 marks times 4 m gives 80, the newest print.
            SelfTest.Assert.Near(80f, (float)at.X, 0.01f, "having walked to where the deer was last");
            SelfTest.Assert.False(follower.Following, "and is off the trail");

            // And with no tracks about at all there is nothing to follow
            SelfTest.Assert.Equal(TrailStep.None, follower.Advance(new Spoor(), Vector3.Zero, 30f, 220, 0.5f, _ => true, out _), "with no tracks about, nothing");
        }

        private static void WitsPart()
        {
            // One scale for both animals and bots
            var zombie = AnimalDatabase.Get("zombie");
            var wolf = AnimalDatabase.Get("wolf");
            // The one named animal holds the zombie's wits, and the one named bot holds the
            // wolf's.
            var animal = new Wits(zombie.Wits);
            var bot = new Wits(wolf.Wits);

            // Sharper wits look further ahead and more often
            SelfTest.Assert.True(bot.SteerReach(0.4f) > animal.SteerReach(0.4f), "a wolf looks further ahead than a zombie");
            SelfTest.Assert.True(bot.SteerRecheck < animal.SteerRecheck, "and looks again sooner");

            // With the 0.4 step, a wits level of 0.5 would give 1.2 + 2 = 3.2 m.
            SelfTest.Assert.Near(1.2f + (4f * wolf.Wits), bot.SteerReach(0.4f), 1e-5f, "reach: body, a step, up to 4 m more");

            var none = 0f;
            var animalUnset = new Wits(0f);
            // Three fixed points of the scale: 0 at wits 0, 1 at 0.5 and 1.45 at 1.
            SelfTest.Assert.Near(none, animalUnset.AvoidScale, 1e-6f, "a dull bot does not look ahead");
            var normal = 1f;
            animalUnset = new Wits(0.5f);
            SelfTest.Assert.Near(normal, animalUnset.AvoidScale, 1e-5f, "an ordinary one looks ahead normally");
            var sharpestScale = 1.45f;
            animalUnset = new Wits(1f);
            SelfTest.Assert.Near(sharpestScale, animalUnset.AvoidScale, 1e-5f, "the sharpest, half as much again");
            var mid = 0.3f;
            animalUnset = new Wits(mid);
            SelfTest.Assert.Near(BotIntelligence.ObstacleAvoidanceScale(0.3f), animalUnset.AvoidScale, 1e-6f, "bot intelligence reads through the part");
            var midlevel = 0.5f;
            var absent = float.NaN;
            animalUnset = new Wits(absent);
            // NaN counts as unset and reads as 0.5.
            SelfTest.Assert.Near(midlevel, animalUnset.Level, 1e-6f, "an unset level reads as ordinary");
            var sharpest = 1f;
            var overreach = 3f;
            animalUnset = new Wits(overreach);
            // 3 is clamped to the top of the 0 to 1 range.
            SelfTest.Assert.Near(sharpest, animalUnset.Level, 1e-6f, "and is clamped");

            animalUnset = new Wits(0.04f);
            // 0.04 and 0.06 lie on either side of the 0.05 cut-off.
            var dullThenSteers = animalUnset.IsDull && !animalUnset.Steers && new Wits(0.06f).Steers;
            SelfTest.Assert.True(dullThenSteers, "below 0.05 an animal walks into things");
        }

        private static void EscapeInstinct()
        {
            var us = new Vector3(0, 5, 0);
            var nearAt = new Vector3(0, 5, 10);
            System.Func<float, float, float> flatGround = (_, _) => 5f;
            // The runner stands at height 5 with the threat 10 m to +z, so straight away is -z on
            // flat ground at the same height. The fourth argument picks the side it turns to; -1
            // below turns it the other way.
            var plain = Instincts.EscapeHeading(us, nearAt, 8f, 1f, 0, flatGround, 0f);
            SelfTest.Assert.Near(-1f, (float)plain.Z, 1e-4f, "open ground: straight away");

            // North there is only the sea and a bank: it skirts one way, and the other turns the other
            System.Func<float, float, float> shore = (_, z) => z < -4f ? -2f : 5f;
            var coast = Instincts.EscapeHeading(us, nearAt, 8f, 1f, 0, shore, 0f);
            SelfTest.Assert.True(coast.Z > -0.5f, "the sea behind: it turns along the shore");
            SelfTest.Assert.True(Mathf.Abs((float)coast.X) > 0.8f, "sideways");
            var other = Instincts.EscapeHeading(us, nearAt, 8f, -1f, 0, shore, 0f);
            SelfTest.Assert.True(Mathf.Sign((float)coast.X) != Mathf.Sign((float)other.X), "the other runner breaks the other way");

            // A cliff the way it would run is no better than the sea
            System.Func<float, float, float> cliff = (x, z) => z < -2f && Mathf.Abs(x) < 3f ? 15f : 5f;
            SelfTest.Assert.True(Mathf.Abs((float)Instincts.EscapeHeading(us, nearAt, 8f, 1f, 0, cliff, 0f).X) > 0.3f, "not up the cliff");

            // Water to every side: there is nothing to skirt and no dry way out, so straight away after all
            System.Func<float, float, float> sea = (_, _) => -5f;
            var wet = Instincts.EscapeHeading(us, nearAt, 8f, 1f, 0, sea, 0f);
            SelfTest.Assert.Near(-1f, (float)wet.Z, 1e-4f, "nowhere dry: straight away after all");

            // Standing on the threat, some direction
            var onIt = Instincts.EscapeHeading(us, us, 8f, 1f, 0.25f, flatGround, 0f);
            SelfTest.Assert.Near(1f, (float)onIt.Length(), 1e-4f, "standing on the threat, some direction");
        }

        internal static Presence PlayerAt(float x, bool crouched = false, bool moving = false)
            => Senses.PlayerPresence(7, new Vector3(x, 0, 0), moving ? new Vector3(1.4f, 0, 0) : Vector3.Zero, false, crouched, false, false, false, false, false, 1f);

        /// <summary>A patch of flat ground, with or without one ridge.</summary>
        private sealed class Ground : ISightWorld
        {
            private readonly bool ridge;

            public Ground(bool ridge) => this.ridge = ridge;

            public float Height(float x, float z)
            {
                // A ridge 6 m high, 10 m wide, across x = 40 to 50. Everywhere else the ground is
                // flat at height 0.
                return this.ridge && x > 40 && x < 50 ? 6f : 0f;
            }
        }
    }
}
